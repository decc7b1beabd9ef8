/*
 * Turns a PrintModelList, either passed in or parsed from JSON, into PDF bytes with SkiaSharp.
 * Fixed-size layouts are paged, barcode layouts tile labels in a grid, and continuous layouts are
 * recorded onto one tall picture that is replayed on a single page sized to its content. Every
 * element passes through RenderElement, which dispatches on datatype to the text, checkbox, image,
 * code, shape, line, table, dynamic or list renderer; the renderers return a bottom Y that callers
 * use to stack later elements. The table pagination list, PrintDataModel.cx,
 * PrintDesignModel.LastY1 and the design-rect list are plain statics, so the public entry points
 * reset them first.
 */
using DeviceId;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.PrintDesignModel;
using static ZendeRix.Models.PrintDataModel;
using SkiaSharp;

namespace ZendeRix.cs
{
    public static class PrintDocumentBuilder
    {
        // ================================================================
        // CreatePdfDocument - Build PDF from PrintModelList
        // ================================================================

        // When enabled, element geometry is captured from the same render path
        // that printing and preview use.
        public static readonly System.Threading.AsyncLocal<bool> PdfOutput = new();
        /// <summary>
        /// When true, RecordDesignRect appends an entry to DesignRects after each RenderElement
        /// call at depth 1 or 2. It also makes preview-only elements render, and NothingPrintedEnd
        /// then reports the nominal box height instead of 0.
        /// </summary>
        public static bool CaptureDesignRects { get; set; }
        // One entry per visible element: absolute rect in current page pixels + the
        // model that drove it. This is the same object rendering used (after dt/width
        // overrides), so helper boxes can never drift away from printed output.
        public static List<DesignRenderRect> DesignRects { get; } = new();

        // Optional raster mode: while active on this async flow, BeginPage draws into
        // a record-only canvas and FinishRaster rasterizes each recorded page at the
        // capture DPI. Used by the preview only; PDF/print paths never activate it.
        private static readonly System.Threading.AsyncLocal<RasterCapture> _raster = new();

        /// <summary>
        /// RenderList sets this to true while it renders the first bordered table among several
        /// list children, and clears it in a finally block once that child returns or throws.
        /// </summary>
        [ThreadStatic]
        private static bool _tableSkipBorderForListExtended;

        /// <summary>
        /// One captured element box. X and Y already include the canvas translation that was active
        /// when it was captured, so they are page coordinates. Parent is the top-level list when
        /// the item was a direct list child (depth 2), and null for a top-level element.
        /// </summary>
        public sealed class DesignRenderRect
        {
            public PrintModel Item { get; init; }
            public PrintModel Parent { get; init; }
            public int Page { get; init; }
            public float X { get; init; }
            public float Y { get; init; }
            public float W { get; init; }
            public float H { get; init; }
        }

        private class PageRenderInfo
        {
            public int PageNo { get; set; }
            public float MaxY { get; set; }
            public List<ElementRenderInfo> Elements { get; set; } = new List<ElementRenderInfo>();
        }

        private class ElementRenderInfo
        {
            public PrintModel Print { get; set; }
            public float X { get; set; }
            public float Y { get; set; }
            public float W { get; set; }
            public float H { get; set; }
            public int FontSize { get; set; }
        }

        /// <summary>
        /// One recorder is queued for each page started while this capture is active, together with
        /// the page size and PageWidthMM. FinishRaster empties Recording and appends one PNG per
        /// page to Pages, in the order the pages were started. Dpi is fixed when the capture is
        /// constructed.
        /// </summary>
        public sealed class RasterCapture
        {
            public List<byte[]> Pages { get; } = new();
            internal readonly List<(SKPictureRecorder Recorder, float W, float H, int PageWidthMM)> Recording = new();
            public RasterCapture(float dpi) => Dpi = dpi;
            public float Dpi { get; }
        }

        /// <summary>
        /// Restores the capture that was current before PushRasterCapture. The _disposed flag turns
        /// a second Dispose into a no-op, so a repeated dispose cannot overwrite a capture that was
        /// pushed later.
        /// </summary>
        private sealed class RasterScope : IDisposable
        {
            private RasterCapture _prev;
            private bool _disposed;
            public RasterScope(RasterCapture previous) => _prev = previous;
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _raster.Value = _prev;
            }
        }

        /// <summary>
        /// Pagination state for one table, found by the id from GetTablePaginationGroupId.
        /// LastRowCount is the first row not yet completed, and the next page resumes there.
        /// RowsRemaing tells the page loops that another page is needed. RowsCount is captured when
        /// the entry is created. FooterRendered stops a second footer, and indices, when filled,
        /// maps draw order to source rows.
        /// </summary>
        private class PrintTableRowsSingle
        {
            public int LastRowCount { get; set; }
            public bool RowsRemaing { get; set; }
            public int RowsCount { get; set; }
            public bool FooterRendered { get; set; }
            public string id { get; set; } = "";
            public List<int> indices { get; set; } = new List<int>();
            /// <summary>
            /// PartialRowSlNo is the row that was split at the bottom of the previous page, or -1
            /// when none is pending. PartialLines maps each cell key to the first layout line that
            /// is still undrawn.
            /// </summary>
            public int PartialRowSlNo { get; set; } = -1;
            public Dictionary<string, int> PartialLines { get; set; } = new Dictionary<string, int>();
        }

        /// <summary>
        /// Measurement for one cell of the row being drawn. Skip and Take select the slice of
        /// layout lines drawn on this page. AboveH and BelowH sum the heights of the above and
        /// below components, with a gap added after each. LeftW and RightW sum side widths the same
        /// way and narrow the text area. SideH is the tallest side component.
        /// </summary>
        private sealed class TableCellRender
        {
            public TableColumns Col;
            public float ColWidth;
            public float Pad;
            public CellLayout Layout;
            public int Skip;
            public int Take;
            public string ImagePath;
            public float ImageHeight;
            public float AboveH;
            public float BelowH;
            public float LeftW;
            public float RightW;
            public float SideH;
            public bool TextEmpty;
            public string Key = "";
            public List<CellComp> Comps = new List<CellComp>();
        }

        /// <summary>
        /// A resolved cell component. Def is its definition, and W and H are its slot size after a
        /// qrcode slot has been squared. Bitmap is null when the data was blank or loading failed;
        /// DrawCellComp then draws nothing, but the slot still takes up its space.
        /// </summary>
        private sealed class CellComp
        {
            public TableCellComponent Def;
            public SKBitmap Bitmap;
            public float W;
            public float H;
        }

        /// <summary>
        /// Makes the capture current on this async flow and returns a scope that restores the
        /// previous one when disposed. FinishRaster reads _raster.Value, so call it before
        /// disposing the scope; after the scope is disposed, FinishRaster finds nothing to
        /// rasterize.
        /// </summary>
        public static IDisposable PushRasterCapture(RasterCapture capture)
        {
            var prev = _raster.Value;
            _raster.Value = capture;
            return new RasterScope(prev);
        }

        /// <summary>
        /// Gap in canvas units that follows each cell component. It is counted in the AboveH,
        /// BelowH, LeftW and RightW totals and also spaces the components when they are drawn, so
        /// measuring and drawing agree.
        /// </summary>
        private const float CellCompGap = 2f;
        /// <summary>
        /// Holds one state entry per table id for the current document. The entry points clear it,
        /// and the page loops check RowsRemaing across all entries to decide whether another page
        /// or pass is needed.
        /// </summary>
        private static List<PrintTableRowsSingle> _printedTablesList = new List<PrintTableRowsSingle>();

        /// <summary>
        /// Runs after every RenderElement call with the bottom that the renderer reported. It
        /// converts the requested box to page coordinates by adding the canvas translation
        /// (margins, plus any offsets applied by callers) and appends it to DesignRects. Any
        /// exception is caught, so a failed capture does not stop rendering.
        /// </summary>
        static void RecordDesignRect(SKCanvas canvas, PrintModel print, int pageNo, float x, float y, float width, float height, float endY)
        {
            if (!CaptureDesignRects) return;
            // Depth 1 = top-level element (includes list children rendered via RenderElement);
            // depth 2 = direct children of a list, resolved back to the list itself.
            if (_renderDepth != 1 && _renderDepth != 2) return;
            // At depth 2 the parent is the element that entered RenderElement at depth 1. A
            // depth-2 call with no such element records nothing.
            var parent = _renderDepth == 2 ? _designTopLevel : null;
            if (_renderDepth == 2 && parent == null) return;

            try
            {
                // Only the translation parts of the matrix are added. A rotation or scale on the
                // canvas is not applied to the recorded box.
                var matrix = canvas.TotalMatrix;
                float tx = matrix.TransX, ty = matrix.TransY;
                float absX = x, absY = y, absW = width, absH = height;

                // These renderers position explicitly from matrix origin/last endpoint and
                // do not reliably advance a meaningful caller-supplied height.
                switch ((print.datatype ?? "").ToLowerInvariant())
                {
                    case "line":
                    {
                        float pw = 1f;
                        float ph = print.pensize > 0 ? print.pensize : 1f;
                        float span = System.Math.Max(pw, ph);
                        bool horiz = (print.orientation ?? "horizontal").ToLowerInvariant() != "vertical";
                        // RenderLine doubles the coordinates it receives, so the box is doubled in
                        // the same way. Example: a horizontal line with x = 10, y = 20, w = 100
                        // and pensize 2 gives a 100 x 2 box at (20, 38), because y is doubled to
                        // 40 and then raised by the pen size.
                        absX = x * 2f;
                        absY = y * 2f;
                        if (horiz)
                        {
                            absW = System.Math.Max(1, print.w);
                            absH = span;
                            absY -= span;
                        }
                        else
                        {
                            absW = span;
                            absH = System.Math.Max(1, print.w);
                            absX -= span;
                        }
                        break;
                    }
                    // The QR renderers draw a print.size square whatever w and h are, so the box
                    // takes that side, with a minimum of 1.
                    case "qrcode":
                    case "qrcodedb":
                    case "upiqrcode":
                        absW = System.Math.Max(1, print.size);
                        absH = System.Math.Max(1, print.size);
                        break;
                    default:
                        // Most renderers advance LastY to the element's actual painted
                        // bottom. Prefer that so wrapped/rotated content is not
                        // understated by the requested rectangle height.
                        if (endY > y) absH = System.Math.Max(height, endY - y);
                        // An element with no height that did not advance gets 1.5 times its font
                        // size, the same fallback that the default branch of RenderElementCore
                        // uses. A non-positive width becomes 1 so the box still shows.
                        if (absH <= 0) absH = System.Math.Max(1, print.fontsize * 1.5f);
                        if (absW <= 0) absW = 1;
                        break;
                }

                // The item is stored as the same PrintModel object that was rendered, so any later
                // change to that model also appears in the captured entry.
                DesignRects.Add(new DesignRenderRect
                {
                    Item = print,
                    Parent = parent,
                    Page = pageNo,
                    X = absX + tx,
                    Y = absY + ty,
                    W = absW,
                    H = absH
                });
            }
            catch { }
        }

        // ================================================================
        // CreatePdfDocument - Entry point: parse JSON and build PDF from PrintModelList
        // ================================================================
        public static async Task<(byte[] Pdf, PrintModelList printModelList)> CreatePdfDocument(string jsonx, PrintModelList? printModelList = null)
        {
            
            // Shared static state from any earlier document is reset before parsing. Table
            // pagination, captured rects, render depth, cx and LastY1 are all read by the
            // renderers, and a stale value would shift or cut the new output.
            _printedTablesList.Clear();
            DesignRects.Clear();
            _renderDepth = 0;
            PrintDataModel.cx = 0;
            PrintDesignModel.LastY1 = 0;

            // Parse the print model list
            if (printModelList is null && ZendeRixHelper.IsValidJson(jsonx))
            {
                try
                {
                    // The JSON is parsed only when no list was passed in and the string passes
                    // IsValidJson. A deserialization exception returns (null, null), the same
                    // result as invalid JSON, so callers must check Pdf for null.
                    printModelList = JsonConvert.DeserializeObject<PrintModelList>(jsonx);
                }
                catch (Exception ex)
                {
                    return (null, null);
                }
            }

            if (printModelList is null)
            {
                return (null, null);
            }

            // Continuous layouts take a separate path that builds one page of variable height. The
            // fixed-page document below is never created for them.
            if (printModelList.PageType == "continues")
            {
                return await CreatePdfDocumentContinues(printModelList);
            }

            // The document writes into ms. ms.ToArray is read only after doc.Close, so the
            // finished PDF is complete when it is copied.
            using var ms = new MemoryStream();
            using var doc = SKDocument.CreatePdf(ms);

            float maxY = 0;
            // pageNo is zero-based. ApplyPagePlaceholder prints pageNo + 1, and a pageNo above 0
            // turns on the *NextPage overrides.
            int pageNo = 0;
            int i = 0;
            bool lastElementWasDynamic = false;
            float maxYRelative = 0f;
            float dynamicElementY1 = 0f;
            float dynamicElementMaxY = 0f;

            float pageHeight;
            // The first page is opened before the loop, and each later page is opened with
            // ++pageNo. Every new canvas is translated by the margins, so element coordinates are
            // measured from the printable area and not from the paper edge.
            var canvas = StartPage(doc, printModelList, pageNo, out pageHeight);
            float marginLeft = PrintBulid.mm2pix(printModelList.marginLeft);
            float marginTop = PrintBulid.mm2pix(printModelList.marginTop);
            canvas.Translate(marginLeft, marginTop);

            // Each pass renders every element not marked lastPage onto the current page once, then
            // decides whether another page follows. With Rows != 1 a pass handles one data row and
            // advances cx. With Rows == 1 passes repeat only while some table reports RowsRemaing.
            while (true)
            {
                // ---- Render elements on current page ----
                // Stop once the data rows are exhausted and no table still has rows left.
                if (printModelList.Rows != 1)
                {
                    // Example: with 3 rows in dt1 and cx = 3, Count - 1 = 2 is below 3, so the
                    // loop ends, unless a table still has rows left to carry onto a new page.
                    bool tablesRemainingAtLoopStart = _printedTablesList.Any(t => t.RowsRemaing);
                    if (((PrintDesignModel._PrintDataTablelList.isSales && PrintDesignModel._PrintDataTablelList.sales.dt1.Count - 1 < PrintDataModel.cx)
                        || (PrintDesignModel._PrintDataTablelList.isBarcode && PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count - 1 < PrintDataModel.cx)
                        || PrintDesignModel._PrintDataTablelList.dt1.Rows.Count - 1 < PrintDataModel.cx)
                        && !tablesRemainingAtLoopStart)
                    { break; }
                }

                foreach (var print in printModelList.Data)
                {
                    // lastPage elements are skipped here; they are drawn once after the loop, on
                    // the final canvas.
                    if (print.lastPage) { continue; }

                    // In fixedsize mode, once LastY1 passes the page height, a new page starts
                    // before any element whose y is zero or less or whose y1 is set. The page's
                    // relative-placement state is reset along with it. Other elements stay on the
                    // current page.
                    if (PrintDesignModel.LastY1 > printModelList.PageHeight && printModelList.PageType == "fixedsize")
                    {
                        if (print.y <= 0 || print.y1 != 0)
                        {
                            canvas = StartPage(doc, printModelList, ++pageNo, out pageHeight);
                            canvas.Translate(marginLeft, marginTop);
                            maxYRelative = 0;
                            PrintDesignModel.LastY1 = 0;
                            lastElementWasDynamic = false;
                            dynamicElementY1 = 0f;
                            dynamicElementMaxY = 0f;
                        }
                    }

                    float x = print.x;
                    float y = print.y;
                    float width = print.w;
                    float height = print.h;
                    int fontsize = print.fontsize;

                    if (lastElementWasDynamic)
                    {
                        maxYRelative = PrintDesignModel.LastY1;
                    }
                    // An element with y == 0 and a non-zero y1 is placed relative to
                    // PrintDesignModel.LastY1. Example: LastY1 = 240 and y1 = 8 give y = 248. Any
                    // other element keeps its design y.
                    if (print.y == 0 && print.y1 != 0)
                    {
                        if (lastElementWasDynamic)
                        {
                            y = dynamicElementY1 + dynamicElementMaxY + print.y1;
                        }
                        else
                        {
                            y = print.y1 + PrintDesignModel.LastY1;
                        }
                    }
                    else
                    {
                        y = print.y;
                    }

                    // firstPage elements render only while pageNo is 0; all other elements render
                    // on every page.
                    if (!print.firstPage || pageNo <= 0)
                    {
                        if (pageNo > 0)
                        {
                            // On later pages each *NextPage override replaces the design value,
                            // except that an override of 0 keeps a non-zero design value. Example:
                            // x = 15 with xNextPage = 0 stays 15, xNextPage = 40 gives 40, and a
                            // null override leaves 15.
                            x = print.xNextPage.HasValue ? (print.xNextPage.Value == 0 && x != 0 ? x : print.xNextPage.Value) : x;
                            y = print.yNextPage.HasValue ? (print.yNextPage.Value == 0 && y != 0 ? y : print.yNextPage.Value) : y;
                            width = print.wNextPage.HasValue ? (print.wNextPage.Value == 0 && width != 0 ? width : print.wNextPage.Value) : width;
                            height = print.hNextPage.HasValue ? (print.hNextPage.Value == 0 && height != 0 ? height : print.hNextPage.Value) : height;
                        }

                        // The renderer returns the bottom it reached, and maxYRelative keeps the
                        // largest bottom seen so far.
                        float printMaxY = await RenderElement(canvas, print, pageNo, x, y, width, height, fontsize);
                        maxYRelative = (printMaxY) > (maxYRelative) ? (printMaxY) : (maxYRelative);

                        if (printModelList.PageType == "continues")
                        {
                            float absoluteY = printMaxY + marginTop;
                            maxY = (absoluteY) > (maxY) ? (absoluteY) : (maxY);
                        }
                    }

                }

                // ---- table remaining? ----
                bool tablesRemaining = _printedTablesList.Any(t => t.RowsRemaing);

                // ---- more sales/barcode rows? ----
                bool moreRows = false;
                // This check uses > where the loop-top check uses <, so moreRows is true only
                // while a row after cx exists. Example: with 3 rows, cx = 1 passes (2 > 1) and cx
                // becomes 2; at cx = 2 the test fails. Only the first matching source branch is
                // tested.
                if (printModelList.Rows != 1)
                {
                    if (PrintDesignModel._PrintDataTablelList.isSales && PrintDesignModel._PrintDataTablelList.sales.dt1.Count - 1 > PrintDataModel.cx)
                        moreRows = true;
                    else if (PrintDesignModel._PrintDataTablelList.isBarcode && PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count - 1 > PrintDataModel.cx)
                        moreRows = true;
                    else if (PrintDesignModel._PrintDataTablelList.dt1.Rows.Count - 1 > PrintDataModel.cx)
                        moreRows = true;
                }

                // Single-row layouts continue only while a table still has rows;
                // multi-row layouts advance to the next data row.
                if (printModelList.Rows == 1)
                {
                    // With Rows == 1, cx is never advanced, so only tables can carry the document
                    // onto more pages.
                    if (!tablesRemaining) break;
                }
                else if (moreRows)
                    PrintDataModel.cx++;

                i++;
                // Pass cap: 10 with the Debug setting and 100 otherwise. The loop also ends when
                // neither data rows nor table rows remain.
                if (i == (SettingsModel._PelbevanSet.Debug ? 10 : 100) || !(moreRows || tablesRemaining)) break;

                // New page for next row
                canvas = StartPage(doc, printModelList, ++pageNo, out pageHeight);
                canvas.Translate(marginLeft, marginTop);
                // Each new page restarts LastY1 and the dynamic offsets at 0, so relative elements
                // begin again at the top margin.
                PrintDesignModel.LastY1 = 0;
                dynamicElementY1 = 0f;
                dynamicElementMaxY = 0f;
            }

            // ---- Additional last page ----
            if (printModelList.AdditionalLastPage)
            {
                // With AdditionalLastPage set, the lastPage elements go onto a fresh blank page
                // instead of the last page that was rendered.
                canvas = StartPage(doc, printModelList, ++pageNo, out pageHeight);
                canvas.Translate(marginLeft, marginTop);
                PrintDesignModel.LastY1 = 0;                
            }

            // ---- Last-page-only elements ----
            foreach (var print in printModelList.Data)
            {
                // Only lastPage elements are drawn here. They follow the same y/y1 rule as the
                // main loop but get no *NextPage overrides.
                if (!print.lastPage) continue;

                float x = print.x;
                float y = print.y;
                float width = print.w;
                float height = print.h;
                int fontsize = print.fontsize;

                if (print.y == 0 && print.y1 != 0)
                {
                    if (lastElementWasDynamic) { y = dynamicElementY1 + dynamicElementMaxY + print.y1; }
                    else { y = print.y1 + PrintDesignModel.LastY1; }
                }
                else { y = print.y; }

                float lastMaxY = await RenderElement(canvas, print, pageNo, x, y, width, height, fontsize);
                maxYRelative = (lastMaxY) > (maxYRelative) ? (lastMaxY) : (maxYRelative);
            }

            // Close finishes the PDF stream. Both using declarations dispose only after ToArray
            // has copied the bytes.
            doc.Close();
            return (ms.ToArray(), printModelList);
        }

        // ================================================================
        // CreateBarcodePdfDocument - Barcode label printing mode
        // Renders barcode labels in a grid layout (multiple labels per page)
        // ================================================================
        public static async Task<(byte[] Pdf, PrintModelList printModelList)> CreateBarcodePdfDocument(string jsonx, bool test = false, PrintModelList printModelList = null)
        {
            
            // The passed list is used when given. Otherwise the JSON must validate and
            // deserialize; an exception thrown by JsonConvert here reaches the caller.
            PrintModelList mainPrintModeltList = printModelList;
            if (mainPrintModeltList is null)
            {
                if (!ZendeRixHelper.IsValidJson(jsonx)) return (null, null);
                mainPrintModeltList = JsonConvert.DeserializeObject<PrintModelList>(jsonx);
            }
            if (mainPrintModeltList is null) return (null, null);

            // The same shared state is reset as in CreatePdfDocument, except LastY1.
            _printedTablesList.Clear();
            DesignRects.Clear();
            _renderDepth = 0;
            PrintDataModel.cx = 0;

            using var ms = new MemoryStream();
            using var doc = SKDocument.CreatePdf(ms);

            float maxY = 0;
            // pageNo starts at -1 because the only StartPage call in this method uses ++pageNo,
            // which makes the first page 0.
            int pageNo = -1;
            int pageRowNo = 0;
            int pageColNo = 1;

            // Calculate page layout grid for fixed-size barcode pages
            if (mainPrintModeltList.PageType == "fixedsize")
            {
                // In fixedsize mode pageColNo becomes the page count: labels divided by Rows, then
                // by tt, rounded up. With at least one sticker but fewer than Rows, one page is
                // used. Other page types keep a single page.
                if (PrintDesignModel._PrintDataTablelList is not null && PrintDesignModel._PrintDataTablelList.stickerDt is not null)
                {
                    if (PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count < mainPrintModeltList.Rows && PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count > 0)
                        pageColNo = 1;
                    else
                    {
                        decimal rowc = decimal.Divide(
                            decimal.Divide((decimal)PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count, (decimal)mainPrintModeltList.Rows),
                            (decimal)mainPrintModeltList.tt);
                        // Example: 25 stickers, Rows = 3 and tt = 4 give 25 / 3 / 4 = 2.08, so 3
                        // pages. A Rows or tt of 0 in the division branch makes decimal.Divide
                        // throw DivideByZeroException.
                        pageColNo = (int)System.Math.Ceiling((double)rowc);
                    }
                }
                pageRowNo = 0;
            }

            float marginLeft = PrintBulid.mm2pix(mainPrintModeltList.marginLeft);
            float marginTop = PrintBulid.mm2pix(mainPrintModeltList.marginTop);
            // The three nested loops cover pages (pg), label rows (pr, up to tt) and labels per
            // row (cols, up to Rows). barcodeDataDone ends all three once cx reaches the sticker
            // count.
            bool barcodeDataDone = false;

            // Iterate over page columns and rows
            for (int pg = 1; pg <= pageColNo && !barcodeDataDone; pg++)
            {
                float pageHeight;
                var canvas = StartPage(doc, mainPrintModeltList, ++pageNo, out pageHeight);
                canvas.Translate(marginLeft, marginTop);
                pageRowNo = 0;

                for (int pr = 1; pr <= mainPrintModeltList.tt && !barcodeDataDone; pr++)
                {
                    ++pageRowNo;

                    for (int cols = 1; cols <= mainPrintModeltList.Rows && !barcodeDataDone; cols++)
                    {
                        // Checked before each label, so a partly filled last page leaves its
                        // remaining cells empty.
                        if (PrintDesignModel._PrintDataTablelList?.stickerDt is not null && PrintDataModel.cx >= PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count)
                        {
                            barcodeDataDone = true; break;
                        }

                        foreach (var print in mainPrintModeltList.Data)
                        {
                            // Offset element position by the current label column/row cell
                            float x = ((cols - 1) * mainPrintModeltList.LabelWidth) + print.x;
                            // Each element is offset by its label cell. Example: cols = 2,
                            // pageRowNo = 3, LabelWidth = 200, LabelHeight = 120, print.x = 10 and
                            // print.y = 5 give (210, 245).
                            float y = ((pageRowNo - 1) * mainPrintModeltList.LabelHeight) + print.y;
                            float width = print.w;
                            float height = print.h;
                            int fontsize = print.fontsize;

                            float printMaxY = await RenderElement(canvas, print, pageNo, x, y, width, height, fontsize);

                            if (mainPrintModeltList.PageType == "continues")
                                maxY = (printMaxY) > (maxY) ? (printMaxY) : (maxY);
                        }

                        // In test mode cx stays 0, so every cell shows the first row's data and
                        // the data-done check cannot trip; every cell on every page is filled.
                        if (!test)
                            PrintDataModel.cx++;
                    }
                }
            }

            // cx is reset so later renders on the same statics do not start from the last label.
            PrintDataModel.cx = 0;
            doc.Close();
            return (ms.ToArray(), mainPrintModeltList);
        }

        // ================================================================
        // CreatePdfDocumentContinues - Continues (receipt/thermal mode)
        // prints full invoice then cuts, repeating per row if rows>1
        // ================================================================
        private static async Task<(byte[] Pdf, PrintModelList printModelList)> CreatePdfDocumentContinues(PrintModelList printModelList)
        {
            // Validate input
            if (printModelList == null)
            {
                throw new System.ArgumentNullException(nameof(printModelList));
            }
            if (printModelList.Data == null)
            {
                throw new System.InvalidOperationException("printModelList.Data cannot be null");
            }

            // Record all element positions at once, before creating the PDF
            float marginLeft = PrintBulid.mm2pix(printModelList.marginLeft);
            float marginTop = PrintBulid.mm2pix(printModelList.marginTop);
            float pageWidth = printModelList.PageWidth;

            using var recorder = new SKPictureRecorder();
            // The recording canvas is the page width wide and 50000 tall, so every pass fits on
            // one strip. The real page height comes from maxY after recording.
            var recordingCanvas = recorder.BeginRecording(new SKRect(0, 0, pageWidth, 50000));
            recordingCanvas.Translate(marginLeft, marginTop);

            _printedTablesList.Clear();
            PrintDataModel.cx = 0;
            int i = 0;
            // maxY starts at the top margin and tracks the lowest absolute bottom, meaning the
            // renderer's bottom plus marginTop.
            float maxY = marginTop;
            bool lastElementWasDynamic = false;
            float maxYRelative = 0f;
            float dynamicElementY1 = 0f;
            float dynamicElementMaxY = 0f;

            // Each pass renders every element not marked lastPage onto the same recording canvas,
            // always with page number 0. With Rows != 1 each pass moves cx to the next data row.
            do
            {
                // Stop once the data rows are exhausted and no table still has rows left.
                bool tablesRemainingContinues = _printedTablesList != null && _printedTablesList.Any(t => t.RowsRemaing);
                // The stop test mirrors the fixed-page loop, but it null-checks each source first.
                // A source whose rows are exhausted stops the loop only when no table still has
                // rows.
                if (printModelList.Rows != 1)
                {
                    bool stop = false;
                    if (PrintDesignModel._PrintDataTablelList != null
                        && PrintDesignModel._PrintDataTablelList.isSales
                        && PrintDesignModel._PrintDataTablelList.sales?.dt1 != null
                        && PrintDesignModel._PrintDataTablelList.sales.dt1.Count - 1 < PrintDataModel.cx)
                        stop = !tablesRemainingContinues;
                    else if (PrintDesignModel._PrintDataTablelList != null && PrintDesignModel._PrintDataTablelList.isBarcode
                        && PrintDesignModel._PrintDataTablelList.stickerDt != null
                        && PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count - 1 < PrintDataModel.cx)
                        stop = !tablesRemainingContinues;
                    else if (PrintDesignModel._PrintDataTablelList != null && PrintDesignModel._PrintDataTablelList.dt1 != null
                        && PrintDesignModel._PrintDataTablelList.dt1.Rows.Count - 1 < PrintDataModel.cx)
                        stop = !tablesRemainingContinues;
                    if (stop) break;
                }

                foreach (var print in printModelList.Data)
                {
                    if (print.lastPage) { continue; }

                    float x = print.x;
                    float y = print.y;
                    float width = print.w;
                    float height = print.h;
                    int fontsize = print.fontsize;

                    if (print.y == 0 && print.y1 != 0)
                    {
                        if (lastElementWasDynamic) { y = dynamicElementY1 + dynamicElementMaxY + print.y1; }
                        else { y = print.y1 + PrintDesignModel.LastY1; }
                    }
                    else { y = print.y; }

                    // firstPage elements are drawn only on the first pass (i == 0).
                    if (!print.firstPage || i <= 0)
                    {
                        float printMaxY = await RenderElement(recordingCanvas, print, 0, x, y, width, height, fontsize);
                        maxYRelative = (printMaxY) > (maxYRelative) ? (printMaxY) : (maxYRelative);

                        float absoluteY = printMaxY + marginTop;
                        maxY = (absoluteY) > (maxY) ? (absoluteY) : (maxY);
                    }
                }

                // Single-row layouts repeat only while a table still has rows;
                // multi-row layouts advance to the next data row.
                if (printModelList.Rows == 1)
                {
                    // The i != 0 guard lets the first pass skip this test. The tablesRemaining
                    // check further down then ends the loop in the same way when no table has rows
                    // left.
                    if (i != 0 && !(_printedTablesList != null && _printedTablesList.Any(t => t.RowsRemaing))) break;
                }
                else
                {
                    PrintDataModel.cx++;
                }

                i++;
                // Pass cap: 10 with the Debug setting and 100 otherwise.
                if (i == (SettingsModel._PelbevanSet.Debug ? 10 : 100)) break;

                bool tablesRemaining = _printedTablesList != null && _printedTablesList.Any(t => t.RowsRemaing);

                // Does data remain?
                bool hasData = false;
                // Uses >= because cx has already been advanced. Example: with 3 rows and cx now 2,
                // 2 >= 2 means row 2 still needs a pass; at cx = 3 the loop ends unless a table
                // still has rows.
                if (printModelList.Rows != 1)
                {
                    if (PrintDesignModel._PrintDataTablelList != null && PrintDesignModel._PrintDataTablelList.isSales
                        && PrintDesignModel._PrintDataTablelList.sales?.dt1 != null && PrintDesignModel._PrintDataTablelList.sales.dt1.Count - 1 >= PrintDataModel.cx)
                        hasData = true;
                    else if (PrintDesignModel._PrintDataTablelList != null && PrintDesignModel._PrintDataTablelList.isBarcode
                        && PrintDesignModel._PrintDataTablelList.stickerDt != null && PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count - 1 >= PrintDataModel.cx)
                        hasData = true;
                    else if (PrintDesignModel._PrintDataTablelList != null && PrintDesignModel._PrintDataTablelList.dt1 != null
                        && PrintDesignModel._PrintDataTablelList.dt1.Rows.Count - 1 >= PrintDataModel.cx)
                        hasData = true;
                }

                if (!hasData && !tablesRemaining) break;

            } while (true);

            // Render last elements; a continuous layout has one page, so they always follow the flow.
            {
                foreach (var print in printModelList.Data)
                {
                    if (print.lastPage)
                    {
                        float x = print.x;
                        float y = print.y;
                        float width = print.w;
                        float height = print.h;
                        int fontsize = print.fontsize;

                        // A last element with y == 0 is placed at LastY1 + y1 even when y1 is 0.
                        // The pass loop, by contrast, treats an element as relative only when y1
                        // != 0.
                        if (print.y == 0) { y = print.y1 + PrintDesignModel.LastY1; }
                        else { y = print.y; }

                        float printMaxY = await RenderElement(recordingCanvas, print, 0, x, y, width, height, fontsize);
                        maxY = (printMaxY) > (maxY) ? (printMaxY) : (maxY);
                    }
                }
            }

            // Finish recording
            using var picture = recorder.EndRecording();

            // Calculate actual page height (add bottom margin)
            float pageHeight = maxY + PrintBulid.mm2pix(printModelList.marginBottom);
            // Minimum page height guard
            float minHeight = marginTop + PrintBulid.mm2pix(printModelList.marginBottom) + 10;
            // A floor of both margins plus 10 keeps the page valid for empty output. Example: if
            // mm2pix gives 20 for each margin, the floor is 50.
            if (pageHeight < minHeight) pageHeight = minHeight;

            // Create PDF and replay the picture
            using var ms = new MemoryStream();
            using var doc = SKDocument.CreatePdf(ms);
            float finalPageHeight = pageHeight;
            // Uses the StartPage overload that takes an explicit height. The margin translation is
            // already inside the picture, so the picture is drawn at the page origin.
            var pageCanvas = StartPage(doc, printModelList, 0, finalPageHeight);
            pageCanvas.DrawPicture(picture);
            doc.Close();
            return (ms.ToArray(), printModelList);
        }

        // ================================================================
        // RenderElement - Dispatch: render a single element based on datatype
        // ================================================================
        private static int _renderDepth;
        /// <summary>
        /// The element that entered RenderElement at depth 1; RecordDesignRect uses it as Parent
        /// for depth-2 entries. _renderDepth counts nested RenderElement calls, and a finally block
        /// restores it.
        /// </summary>
        private static PrintModel _designTopLevel;

        // ================================================================
        // BeginPage / FinishRaster
        //   BeginPage returns the page canvas. In raster mode (preview) it is a
        //   record-only canvas; FinishRaster then rasterizes every recorded page into
        //   RasterCapture.Pages as PNG at the capture DPI.
        // ================================================================
        private static SKCanvas BeginPage(SKDocument doc, PrintModelList printModelList, float width, float pageHeight)
        {
            // With no active capture the page goes straight into the PDF document. With one, doc
            // gets no page: a recorder is queued instead, and the returned canvas only records
            // until FinishRaster replays it.
            var capture = _raster.Value;
            if (capture == null) return doc.BeginPage(width, pageHeight);

            var recorder = new SKPictureRecorder();
            capture.Recording.Add((recorder, width, pageHeight, printModelList.PageWidthMM));
            return recorder.BeginRecording(new SKRect(0, 0, width, pageHeight));
        }

        /// <summary>
        /// Does nothing unless a capture is current on this async flow. After it runs, every page
        /// started under the capture is in Pages as a PNG and Recording is empty.
        /// </summary>
        public static void FinishRaster()
        {
            var capture = _raster.Value;
            if (capture == null) return;
            foreach (var (recorder, w, h, pageWidthMM) in capture.Recording)
            {
                using var picture = recorder.EndRecording();
                // The picture is taken first and the recorder is then disposed; Recording is
                // cleared after the loop, so its stale entries are not replayed.
                recorder.Dispose();

                // Scale by the physical page width when known, otherwise by the
                // capture DPI.
                float scale = pageWidthMM > 0
                    ? ((pageWidthMM / 25.4f) * capture.Dpi) / w
                    : (capture.Dpi / 96f);
                // Example: a page recorded 800 wide with PageWidthMM = 80 at 300 dpi gives 80 /
                // 25.4 * 300 = 944.9 pixels, so scale is 1.181 and pw = 945. Without PageWidthMM,
                // 300 dpi scales by 300 / 96 = 3.125.
                int pw = System.Math.Max(1, (int)System.Math.Ceiling(w * scale));
                int ph = System.Math.Max(1, (int)System.Math.Ceiling(h * scale));
                using var surface = SKSurface.Create(new SKImageInfo(pw, ph));
                var canvas = surface.Canvas;
                // The surface is cleared to white so the PNG has an opaque background.
                canvas.Clear(SKColors.White);
                // The scale is applied before drawing so the page-unit content fills the pw x ph
                // pixel surface.
                canvas.Scale(scale);
                canvas.DrawPicture(picture);

                using var img = surface.Snapshot();
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                capture.Pages.Add(data.ToArray());
            }
            capture.Recording.Clear();
        }

        /// <summary>
        /// Throws InvalidOperationException when the width or height is not positive. Both page
        /// types use PageHeight as given. Every page gets a white fill and, for cancelled sales
        /// documents, the watermark; the watermark is drawn before any element, so content paints
        /// over it.
        /// </summary>
        private static SKCanvas StartPage(SKDocument doc, PrintModelList printModelList, int pageNo, out float pageHeight)
        {
            if (printModelList == null)
            {
                throw new System.ArgumentNullException(nameof(printModelList));
            }

            float width = printModelList.PageWidth;
            if (width <= 0)
            {
                throw new System.InvalidOperationException($"PageWidth must be greater than 0. Current value: {width}");
            }

            if (printModelList.PageType == "fixedsize")
            {
                pageHeight = printModelList.PageHeight;
            }
            else
            {
                // For continues type, height is determined separately
                pageHeight = printModelList.PageHeight;
            }

            if (pageHeight <= 0)
            {
                throw new System.InvalidOperationException($"PageHeight must be greater than 0. Current value: {pageHeight}");
            }

            var canvas = BeginPage(doc, printModelList, width, pageHeight);

            // White background
            canvas.DrawRect(new SKRect(0, 0, width, pageHeight),
                new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill });

            DrawCancelledWatermark(canvas, width, pageHeight);

            return canvas;
        }

        // Continues (receipt) variant: same white background + watermark, with a
        // minimum height guard.
        private static SKCanvas StartPage(SKDocument doc, PrintModelList printModelList, int pageNo, float pageHeight)
        {
            if (printModelList == null)
            {
                throw new System.ArgumentNullException(nameof(printModelList));
            }

            float width = printModelList.PageWidth;
            if (width <= 0)
            {
                throw new System.InvalidOperationException($"PageWidth must be greater than 0. Current value: {width}");
            }

            // A zero or negative height falls back to both margins plus 10, or to 100 when that
            // sum is not positive.
            if (pageHeight <= 0)
            {
                // Minimum height guard for continues mode
                float minHeight = PrintBulid.mm2pix(printModelList.marginTop) + PrintBulid.mm2pix(printModelList.marginBottom) + 10;
                pageHeight = minHeight > 0 ? minHeight : 100;
            }

            var canvas = BeginPage(doc, printModelList, width, pageHeight);

            // White background
            canvas.DrawRect(new SKRect(0, 0, width, pageHeight),
                new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill });

            DrawCancelledWatermark(canvas, width, pageHeight);

            return canvas;
        }

        /// <summary>
        /// Reads the cancelled flag from sales dt2 when dt2 is present, otherwise from the first
        /// dt1 row. Non-sales data never gets the watermark.
        /// </summary>
        private static void DrawCancelledWatermark(SKCanvas canvas, float width, float pageHeight)
        {
            bool cancelled = false;
            if (PrintDesignModel._PrintDataTablelList != null && PrintDesignModel._PrintDataTablelList.isSales
                && PrintDesignModel._PrintDataTablelList.sales != null && PrintDesignModel._PrintDataTablelList.sales.dt2 != null)
            {
                cancelled = PrintDesignModel._PrintDataTablelList.sales.dt2.Cancelled;
            }
            else if (PrintDesignModel._PrintDataTablelList != null && PrintDesignModel._PrintDataTablelList.isSales
                && PrintDesignModel._PrintDataTablelList.sales != null && PrintDesignModel._PrintDataTablelList.sales.dt1 != null && PrintDesignModel._PrintDataTablelList.sales.dt1.Count > 0)
            {
                cancelled = PrintDesignModel._PrintDataTablelList.sales.dt1[0].Cancelled;
            }

            if (cancelled)
            {
                using var watermarkPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
                using var watermarkFont = new SKFont(PrintFonts.Default, 18f, 1f, 0f);

                // Top and bottom horizontal watermark (centered)
                float offset = 20;
                // Both horizontal labels are centred on the page width, with baselines 20 units in
                // from the top and bottom edges.
                canvas.DrawText("CANCELLED", width / 2f, offset, SKTextAlign.Center, watermarkFont, watermarkPaint);
                canvas.DrawText("CANCELLED", width / 2f, pageHeight - offset, SKTextAlign.Center, watermarkFont, watermarkPaint);

                // Left and right vertical watermark (rotated 90 degrees, centered)
                // For -90 degree rotation: text should read from bottom to top
                canvas.Save();
                // The origin moves to the midpoint of the left edge before rotating, so the text
                // centres on the page height.
                canvas.Translate(offset, pageHeight / 2f);
                canvas.RotateDegrees(-90);
                canvas.DrawText("CANCELLED", 0, 0, SKTextAlign.Center, watermarkFont, watermarkPaint);
                canvas.Restore();

                canvas.Save();
                // The right edge mirrors the left with a +90 degree turn, so this label reads top
                // to bottom.
                canvas.Translate(width - offset, pageHeight / 2f);
                canvas.RotateDegrees(90);
                canvas.DrawText("CANCELLED", 0, 0, SKTextAlign.Center, watermarkFont, watermarkPaint);
                canvas.Restore();
            }
        }

        /// <summary>
        /// Every element goes through here, including list children and table footer items.
        /// _renderDepth is raised around RenderElementCore so RecordDesignRect knows the nesting
        /// level, and the finally block restores the depth even when a renderer throws.
        /// </summary>
        private static async Task<float> RenderElement(SKCanvas canvas, PrintModel print, int pageNo,
            float x, float y, float width, float height, int fontsize)
        {
            // Preview-only elements are skipped unless design rects are being
            // captured or the element is marked for PDF output.
            if (print.previewOnly && !CaptureDesignRects)
            {
                // A skipped preview-only element reports y when it is nested, so a list keeps its
                // cursor. At top level it reports 0, which leaves the page loops' running maximum
                // unchanged.
                if (!(print.previewPdf && PdfOutput.Value))
                    return _renderDepth > 0 ? y : 0;
            }

            _renderDepth++;
            // Depth 1 marks a top-level element, which becomes the Parent of the rects recorded
            // for its direct children.
            if (_renderDepth == 1) _designTopLevel = print;

            try
            {
                float bottom = await RenderElementCore(canvas, print, pageNo, x, y, width, height, fontsize);
                // The rect is recorded after rendering, so the painted bottom is known.
                RecordDesignRect(canvas, print, pageNo, x, y, width, height, bottom);
                return bottom;
            }
            finally
            {
                _renderDepth--;
            }
        }

        private static async Task<float> RenderElementCore(SKCanvas canvas, PrintModel print, int pageNo,
            float x, float y, float width, float height, int fontsize)
        {
            // datatype must be non-null. The cases match lowercase names.
            string datatype = print.datatype.ToLower();

            switch (datatype)
            {
                case "text":
                case "fixed":
                    {
                        string textData = print.data;
                        if (PrintDesignModel._PrintDataTablelList != null && PrintDesignModel._PrintDataTablelList.isSales && PrintDesignModel._PrintDataTablelList.sales?.dt1 != null && PrintDesignModel._PrintDataTablelList.sales.dt1.Count > 0)
                        {
                            // For sales data, literal heading text follows the invoice type of the
                            // first dt1 row. Return or Schema Credit Note turns TAX INVOICE or
                            // INVOICE into CREDIT NOTE, and any other type turns CREDIT NOTE into
                            // TAX INVOICE. The match trims and ignores case; other text passes
                            // through unchanged.
                            string _invType = (PrintDesignModel._PrintDataTablelList.sales.dt1[0].invoicetype ?? "").Trim();
                            bool isReturn = string.Equals(_invType, "Return", System.StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(_invType, "Schema Credit Note", System.StringComparison.OrdinalIgnoreCase);

                            if (!isReturn && string.Equals(textData?.Trim(), "CREDIT NOTE", System.StringComparison.OrdinalIgnoreCase))
                            {
                                textData = "TAX INVOICE";
                            }
                            else if (isReturn && (string.Equals(textData?.Trim(), "TAX INVOICE", System.StringComparison.OrdinalIgnoreCase) ||
                                                  string.Equals(textData?.Trim(), "INVOICE", System.StringComparison.OrdinalIgnoreCase)))
                            {
                                textData = "CREDIT NOTE";
                            }
                        }
                        // data1 and data2 wrap the value as prefix and suffix. Only text, fixed
                        // and customtext get the {PAGE} substitution.
                        return RenderText(canvas, print, ApplyPagePlaceholder(print.data1 + textData + print.data2, pageNo), x, y, width, height, fontsize);
                    }

                case "customtext":
                    {
                        return RenderText(canvas, print,
                            ApplyPagePlaceholder(print.data1 + PelbeVanPrintHelper.dtCustomText(print.data, print) + print.data2, pageNo),
                            x, y, width, height, fontsize);
                    }

                case "static":
                    {
                        // static, staffname and amountwords resolve data against print.dt at the
                        // current cx through async helpers, then draw the result as plain text.
                        return RenderText(canvas, print,
                            print.data1 + await PelbeVanPrintHelper.dtdata(print.data, print.dt, PrintDataModel.cx, print) + print.data2,
                            x, y, width, height, fontsize);
                    }

                case "staffname":
                    {
                        return RenderText(canvas, print,
                            print.data1 + await PelbeVanPrintHelper.staffIdSearch(print.data, print.dt, PrintDataModel.cx, print) + print.data2,
                            x, y, width, height, fontsize);
                    }

                case "amountwords":
                    {
                        return RenderText(canvas, print,
                            print.data1 + await PelbeVanPrintHelper.AmountWords(print.data, print.dt, print, PrintDataModel.cx) + print.data2,
                            x, y, width, height, fontsize);
                    }

                case "checkbox":
                    {
                        return await RenderCheckbox(canvas, print, x, y, width, height, fontsize);
                    }

                case "image":
                case "staticimg":
                    {
                        return await RenderImage(canvas, print, x, y, width, height);
                    }

                case "barcodes":
                case "barcode":
                    {
                        return await RenderBarcode(canvas, print, x, y, width, height);
                    }

                case "qrcode":
                case "qrcodedb":
                    {
                        return await RenderQrCode(canvas, print, x, y, width, height);
                    }

                case "upiqrcode":
                    {
                        return await RenderUPIQrCode(canvas, print, x, y, width, height);
                    }

                case "line":
                    {
                        // RenderLine gets no width or height; it reads print.w, orientation and
                        // pensize directly.
                        return RenderLine(canvas, print, x, y);
                    }

                case "rectangle":
                    {
                        return RenderShape(canvas, print, x, y, width, height, circle: false);
                    }

                case "circle":
                    {
                        return RenderShape(canvas, print, x, y, width, height, circle: true);
                    }

                case "table":
                    {
                        return await RenderTable(canvas, print, x, y, width, height, fontsize);
                    }

                case "dynamic":
                    {
                        return await RenderDynamic(canvas, print, x, y, width, height, fontsize);
                    }

                case "list":
                    {
                        return await RenderList(canvas, print, pageNo, x, y, width, height, fontsize);
                    }

                default:
                    // Return y + height so template elements with unknown datatypes
                    // don't push LastY1 backward
                    return height > 0 ? y + height : y + (float)fontsize * 1.5f;
            }
        }

        /// <summary>
        /// Replaces every {PAGE}, ignoring case, with the one-based page number, so pageNo 0 prints
        /// 1. The IndexOf test skips the regex for text that has no token.
        /// </summary>
        private static string ApplyPagePlaceholder(string text, int pageNo)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf("{PAGE}", StringComparison.OrdinalIgnoreCase) < 0)
                return text;

            return System.Text.RegularExpressions.Regex.Replace(
                text,
                @"\{PAGE\}",
                (pageNo + 1).ToString(),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        // ================================================================
        // Arabic / RTL text support
        // ================================================================
        private static bool ContainsArabic(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
            {
                if ((c >= 0x0600 && c <= 0x06FF) || // Arabic
                    (c >= 0x0750 && c <= 0x077F) || // Arabic Supplement
                    (c >= 0x08A0 && c <= 0x08FF) || // Arabic Extended-A
                    (c >= 0xFB50 && c <= 0xFDFF) || // Arabic Presentation Forms-A
                    (c >= 0xFE70 && c <= 0xFEFF))   // Arabic Presentation Forms-B
                    return true;
            }
            return false;
        }

        // Malayalam script (U+0D00 - U+0D7F). Covers both the language and its native digits.
        private static bool ContainsMalayalam(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
            {
                if (c >= 0x0D00 && c <= 0x0D7F) return true;
            }
            return false;
        }

        // Tamil script (U+0B80 - U+0BFF). Covers both the language and its native digits.
        private static bool ContainsTamil(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
            {
                if (c >= 0x0B80 && c <= 0x0BFF) return true;
            }
            return false;
        }

        // Telugu script (U+0C00 - U+0C7F). Covers both the language and its native digits.
        private static bool ContainsTelugu(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
            {
                if (c >= 0x0C00 && c <= 0x0C7F) return true;
            }
            return false;
        }

        // Kannada script (U+0C80 - U+0CFF). Covers both the language and its native digits.
        private static bool ContainsKannada(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char c in text)
            {
                if (c >= 0x0C80 && c <= 0x0CFF) return true;
            }
            return false;
        }

        /// <summary>
        /// Text anchor for an element box. "right" anchors the text END at the right
        /// edge, "center" anchors the middle; other alignments keep the left anchor.
        /// </summary>
        private static void GetPrintTextAnchor(float boxLeft, float boxWidth, string alignRaw,
            out float anchorX, out SKTextAlign skAlign)
        {
            // A null alignment counts as left. centre and end are accepted as spellings of center
            // and right.
            string a = (alignRaw ?? "left").Trim().ToLowerInvariant();
            if (a == "center" || a == "centre")
            {
                anchorX = boxLeft + boxWidth * 0.5f;
                skAlign = SKTextAlign.Center;
                return;
            }
            if (a == "right" || a == "end")
            {
                anchorX = boxLeft + boxWidth;
                skAlign = SKTextAlign.Right;
                return;
            }
            anchorX = boxLeft;
            skAlign = SKTextAlign.Left;
        }

        /// <summary>
        /// Matches a prefix of the lowercased code, so ar-SA and ur both count as right-to-left;
        /// null or empty counts as left-to-right.
        /// </summary>
        private static bool IsRtlLanguage(string lang)
        {
            if (string.IsNullOrEmpty(lang)) return false;
            lang = lang.ToLower();
            return lang.StartsWith("ar") || lang.StartsWith("he") || lang.StartsWith("fa") || lang.StartsWith("ur");
        }
        // =========================
        // ARABIC MIXED-TEXT RENDER (SkiaSharp-safe)
        // =========================

        // Neutral chars that can sit between Arabic runs.
        private static bool IsNeutral(char c) =>
            char.IsWhiteSpace(c) || c == '/' || c == '-' || c == ':' || c == '(' || c == ')';

        /// <summary>
        /// Covers Western and Arabic-Indic digits (U+0660 to U+0669) plus . , and %. SplitRuns
        /// keeps these characters in left-to-right runs even inside Arabic text.
        /// </summary>
        private static bool IsDigitOrSeparator(char c) =>
            char.IsDigit(c) || (c >= 0x0660 && c <= 0x0669) ||
            c == '.' || c == ',' || c == '%';

        // Split text into LTR/RTL runs, absorbing interior neutrals (e.g. "123/AB 09").
        private static List<(string text, bool isRtl)> SplitRuns(string text)
        {
            // Example, writing A for an Arabic letter: "xy AA AA 12" gives "xy " as LTR, "AA AA"
            // as RTL and " 12" as LTR. The space before 12 stays LTR because a digit follows it.
            var runs = new List<(string, bool)>();
            if (string.IsNullOrEmpty(text)) return runs;

            var sb = new StringBuilder();
            bool? current = null;

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];

                // A character joins an RTL run if it is an Arabic non-digit, or if it is a neutral
                // whose neighbours on both sides are Arabic non-digits. Neutrals at either end of
                // the text are always LTR.
                bool isRtl =
                    (ContainsArabic(ch.ToString()) && !IsDigitOrSeparator(ch)) ||
                    (IsNeutral(ch) &&
                     i > 0 && i < text.Length - 1 &&
                     ContainsArabic(text[i - 1].ToString()) &&
                     !IsDigitOrSeparator(text[i - 1]) &&
                     ContainsArabic(text[i + 1].ToString()) &&
                     !IsDigitOrSeparator(text[i + 1]));

                if (current == null)
                {
                    current = isRtl;
                    sb.Append(ch);
                }
                else if (current.Value == isRtl)
                {
                    sb.Append(ch);
                }
                else
                {
                    runs.Add((sb.ToString(), current.Value));
                    sb.Clear();
                    sb.Append(ch);
                    current = isRtl;
                }
            }

            // Adds the final run. Empty input has already returned an empty list.
            if (sb.Length > 0 && current != null)
                runs.Add((sb.ToString(), current.Value));

            return runs;
        }

        // Reorder one Arabic run word-by-word (keeps "dd-MM-yyyy" as one unbreakable token).
        private static string ReorderArabicRun(string text)
        {
            // The tokens are Arabic-block words, digit groups, other non-space sequences and
            // whitespace. Only tokens that contain Arabic are reversed among themselves; the
            // others keep their slots. Example: A1 " " 2024 " " A2 becomes A2 " " 2024 " " A1.
            if (string.IsNullOrWhiteSpace(text)) return text;

            var tokens = Regex.Matches(text, @"[\u0600-\u06FF]+|\d+|[^\s]+|\s+");
            var arabicWords = new List<string>();
            foreach (Match m in tokens)
                if (ContainsArabic(m.Value)) arabicWords.Add(m.Value);
            arabicWords.Reverse();

            int idx = 0;
            var sb = new StringBuilder();
            foreach (Match m in tokens)
            {
                if (ContainsArabic(m.Value)) sb.Append(arabicWords[idx++]);
                else sb.Append(m.Value);
            }
            return sb.ToString();
        }

        // Detect real LTR content (Latin/other non-Arabic letters).
        private static bool ContainsStrongLtr(string text)
        {
            // Any letter outside the Arabic ranges counts as strong left-to-right; digits and
            // punctuation do not.
            foreach (char c in text)
                if (char.IsLetter(c) && !ContainsArabic(c.ToString())) return true;
            return false;
        }

        // Reverse a pure-Arabic run as a unit (words AND whitespace tokens).
        private static string ReorderPureArabic(string text)
        {
            // Reverses the whole token sequence, so whitespace moves with the words. Example: A1 "
            // " A2 "  " A3 becomes A3 "  " A2 " " A1.
            if (string.IsNullOrWhiteSpace(text)) return text;
            var tokens = Regex.Matches(text, @"\s+|[^\s]+").Select(m => m.Value).ToList();
            tokens.Reverse();
            return string.Concat(tokens);
        }

        private static string ReorderArabicWords(string text)
        {
            // Arabic letters from all listed blocks form word tokens, whitespace runs form tokens,
            // and every other character is a token of its own. CreateTextBlob applies this to the
            // whole line before SplitRuns, and the per-run reordering then works on the already
            // reordered text.
            if (string.IsNullOrWhiteSpace(text)) return text;

            var tokens = Regex.Matches(
               text,
               @"[\u0600-\u06FF\u0750-\u077F\u08A0-\u08FF\uFB50-\uFDFF\uFE70-\uFEFF]+|\s+|[^\s]"
            ).Select(m => m.Value).ToList();

            var arabicWords = tokens
                .Where(t => ContainsArabic(t) && !t.All(c => IsDigitOrSeparator(c)))
                .ToList();

            arabicWords.Reverse();

            int idx = 0;
            var sb = new StringBuilder();
            foreach (var token in tokens)
            {
                if (ContainsArabic(token) && !token.All(c => IsDigitOrSeparator(c)))
                    sb.Append(arabicWords[idx++]);
                else
                    sb.Append(token);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the preferred face unless some character maps to glyph 0 in it. The first such
        /// character chooses the fallback: same family and style, then any family, then PrintFonts.
        /// The rest of the text is not rechecked against the fallback face.
        /// </summary>
        private static SKTypeface GetTypefaceForText(SKTypeface preferred, string text)
        {
            if (string.IsNullOrEmpty(text)) return preferred;

            using var probeFont = new SKFont(preferred, 12f);
            foreach (var rune in text.EnumerateRunes())
            {
                // Control characters and the space (U+0020 and below) are not probed.
                if (rune.Value <= 0x20) continue;
                ushort[] glyphs = probeFont.GetGlyphs(rune.ToString());
                if (glyphs.Length == 0 || glyphs[0] == 0)
                {
                    var fallback = SKFontManager.Default.MatchCharacter(preferred.FamilyName, preferred.FontStyle, null, rune.Value)
                        ?? SKFontManager.Default.MatchCharacter(null, preferred.FontStyle, null, rune.Value)
                        ?? PrintFonts.MatchCharacter(rune.Value, preferred.FontStyle);
                    // MatchCharacter can return a weight-capped face in
                    // environments whose font coverage comes from multiple
                    // families. Keep the requested glyph but honor the                    // requested weight with a family lookup.
                    if (fallback is not null && fallback.FontWeight < preferred.FontWeight)
                    {
                        var weighted = SKFontManager.Default.MatchFamily(fallback.FamilyName, preferred.FontStyle);
                        if (weighted is not null && weighted.FontWeight > fallback.FontWeight) fallback = weighted;
                    }
                    if (fallback is not null) return fallback;
                }
            }
            return preferred;
        }

        /// <summary>
        /// Keeps the requested size, and asks for synthetic bold when the requested face weighs 600
        /// or more but the substituted face is lighter. Example: a Bold (700) request served by a
        /// 400 fallback sets Embolden. A null requested typeface counts as 400.
        /// </summary>
        private static SKFont CreateRunFont(SKTypeface typeface, SKFont requested)
            => new SKFont(typeface, requested.Size, 1f, 0f)
            {
                Embolden = (requested.Typeface?.FontWeight ?? 400) >= 600 && typeface.FontWeight < 600
            };

        private static bool ContainsIndic(string text)
            => ContainsMalayalam(text) || ContainsTamil(text)
            || ContainsTelugu(text) || ContainsKannada(text);

        private static float MeasureShapedText(string text, SKFont font, SKPaint paint)
        {
            // Only Indic text is measured through the shaper; everything else
            // uses the font's own measurement.
            if (string.IsNullOrEmpty(text)) return 0f;
            // Text that mixes Indic and Arabic also takes the plain measurement path.
            if (!ContainsIndic(text) || ContainsArabic(text))
                return font.MeasureText(text);
            var typeface = GetTypefaceForText(font.Typeface, text);
            using var runFont = CreateRunFont(typeface, font);
            using var shaper = new SkiaSharp.HarfBuzz.SKShaper(typeface);
            var shaped = shaper.Shape(text, paint);
            if (shaped?.Codepoints == null || shaped.Codepoints.Length == 0)
                return runFont.MeasureText(text);
            // The shaper's Codepoints hold glyph ids, so the width is the sum of the advances of
            // the glyphs that will actually be drawn.
            var shapedGlyphs = new ushort[shaped.Codepoints.Length];
            for (int i = 0; i < shapedGlyphs.Length; i++) shapedGlyphs[i] = (ushort)shaped.Codepoints[i];
            float width = 0f;
            foreach (var advance in runFont.GetGlyphWidths(shapedGlyphs)) width += advance;
            return width;
        }

        /// <summary>
        /// Splits the word into grapheme clusters, then glues each cluster to the next one when it
        /// ends in a joiner. BreakLongWord only breaks between these merged clusters.
        /// </summary>
        private static List<string> GetBreakClusters(string word)
        {
            var clusters = new List<string>();
            var elements = System.Globalization.StringInfo.GetTextElementEnumerator(word);
            while (elements.MoveNext())
            {
                string cluster = elements.GetTextElement();
                if (clusters.Count > 0)
                {
                    string previous = clusters[^1];
                    if (JoinsWithNext(previous[^1]))
                    {
                        clusters[^1] += cluster;
                        continue;
                    }
                }
                clusters.Add(cluster);
            }
            return clusters;
        }

        /// <summary>
        /// The Malayalam, Tamil, Telugu and Kannada viramas, plus ZWNJ and ZWJ. A break after one
        /// of these would separate it from the letter it joins.
        /// </summary>
        private static bool JoinsWithNext(char c) =>
            c is '\u0D4D' or '\u0BCD' or '\u0C4D' or '\u0CCD' or '\u200C' or '\u200D';

        /// <summary>
        /// Takes one of three paths. Text with no Arabic or Indic characters becomes a plain blob
        /// in the fallback-aware font. Indic text without Arabic is shaped as a single run. Any
        /// text containing Arabic is reordered, split into LTR and RTL runs, and laid out left to
        /// right run by run. Blank text yields a one-space blob.
        /// </summary>
        private static SKTextBlob CreateTextBlob(string text, SKFont font, SKPaint paint)
        {
            if (string.IsNullOrWhiteSpace(text)) return SKTextBlob.Create(" ", font);
            var preferredTypeface = GetTypefaceForText(font.Typeface, text);
            using var preferredFont = CreateRunFont(preferredTypeface, font);
            // Plain text needs no shaping or run splitting.
            if (!ContainsArabic(text) && !ContainsMalayalam(text) && !ContainsTamil(text)
                && !ContainsTelugu(text) && !ContainsKannada(text))
                return SKTextBlob.Create(text, preferredFont);

            if (ContainsMalayalam(text) || ContainsTamil(text)
                || ContainsTelugu(text) || ContainsKannada(text))
            {
                // Indic text without Arabic is shaped as a single run.
                if (!ContainsArabic(text))
                {
                    using var indicShaper = new SkiaSharp.HarfBuzz.SKShaper(preferredTypeface);
                    var shaped = indicShaper.Shape(text, paint);
                    if (shaped != null && shaped.Codepoints != null && shaped.Codepoints.Length > 0)
                    {
                        using var indicBuilder = new SKTextBlobBuilder();
                        // The shaped glyph ids go into one run that starts at the origin and uses
                        // the font's advances.
                        var indicPositioned = indicBuilder.AllocateRun(preferredFont, shaped.Codepoints.Length, 0f, 0f);
                        var indicGlyphs = indicPositioned.Glyphs;
                        for (int i = 0; i < shaped.Codepoints.Length; i++)
                            indicGlyphs[i] = (ushort)shaped.Codepoints[i];
                        return indicBuilder.Build();
                    }
                    return SKTextBlob.Create(text, preferredFont);
                }
            }
            // Arabic path: words are reordered first, then the text is split into directional
            // runs.
            text = ReorderArabicWords(text);

            var runs = SplitRuns(text);
            using var builder = new SKTextBlobBuilder();
            float offsetX = 0;

            foreach (var run in runs)
            {
                string runText = run.text;

                if (run.isRtl)
                {
                    // RTL runs that still contain Latin letters are reordered word by word, with
                    // digits and Latin words kept in place. Pure Arabic runs are reversed as a
                    // whole, spaces included.
                    runText = ContainsStrongLtr(runText)
                        ? ReorderArabicRun(runText)
                        : ReorderPureArabic(runText);
                }

                var runTypeface = GetTypefaceForText(preferredTypeface, runText);
                using var runFont = CreateRunFont(runTypeface, font);

                // LTR run: SkiaSharp handles natural order correctly.
                if (!run.isRtl)
                {
                    using var blob = SKTextBlob.Create(runText, runFont);
                    if (blob == null) continue;
                    int ltrCount = runFont.CountGlyphs(runText);
                    if (ltrCount <= 0) continue;
                    ushort[] glyphs = runFont.GetGlyphs(runText);
                    var positioned = builder.AllocateRun(runFont, glyphs.Length, offsetX, 0);
                    glyphs.CopyTo(positioned.Glyphs);
                    // offsetX advances by each run's measured width, so the next run begins where
                    // this one ended, in visual left-to-right order.
                    float runW = runFont.MeasureText(runText, paint);
                    offsetX += runW;
                    continue;
                }

                // RTL run: shape with HarfBuzz, then draw glyphs LEFT-TO-RIGHT in the
                // visual (already-reversed) order. Do NOT use RightToLeft anchoring,
                // and do NOT rely on HarfBuzz cluster values (unreliable in SkiaSharp).
                using var shaper = new SkiaSharp.HarfBuzz.SKShaper(runTypeface);
                var shaped = shaper.Shape(runText, paint);

                if (shaped == null || shaped.Codepoints == null || shaped.Codepoints.Length == 0)
                    continue;

                var rtlPositioned = builder.AllocateRun(runFont, shaped.Codepoints.Length, offsetX, 0);
                var rtlGlyphs = rtlPositioned.Glyphs;

                for (int i = 0; i < shaped.Codepoints.Length; i++)
                    rtlGlyphs[i] = (ushort)shaped.Codepoints[i];

                // The RTL advance uses MeasureText of the reordered run text rather than the
                // shaped glyph advances.
                float rtlW = runFont.MeasureText(runText, paint);

                offsetX += rtlW;
            }

            return builder.Build();
        }

        // Public wrapper around CreateTextBlob
        public static SKTextBlob CreateTextBlobForDisplay(string text, SKFont font, SKPaint paint)
        {
            // Public entry for drawing from outside this class; blank or null text yields a
            // one-space blob.
            if (string.IsNullOrWhiteSpace(text)) return SKTextBlob.Create(" ", font);
            return CreateTextBlob(text ?? "", font, paint);
        }

        // Helper: Generate Stream from string
        public static Stream GenerateStreamFromString(string s)
        {
            // Writes with StreamWriter's default UTF-8 encoding, flushes, and rewinds to position
            // 0 so a reader starts at the first byte. The writer is not disposed, which keeps the
            // returned MemoryStream open; the caller owns it.
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        // ================================================================
        // Helper: Parse color string to SKColor
        // ================================================================
        private static SKColor ParseColor(string colorName)
        {
            // Null or empty input, unknown names and parse failures all give black. Strings
            // starting with # go through SKColor.Parse. Other strings go through System.Drawing
            // named colors, where an unknown name has alpha 0, so Transparent also maps to black.
            if (string.IsNullOrEmpty(colorName)) return SKColors.Black;
            try
            {
                if (colorName.StartsWith("#"))
                    return SKColor.Parse(colorName);
                
                // Try parsing as KnownColor name
                var color = System.Drawing.Color.FromName(colorName);
                if (color.A > 0) // KnownColor
                    return new SKColor(color.R, color.G, color.B, color.A);
                
                return SKColors.Black;
            }
            catch { return SKColors.Black; }
        }

        /// <summary>
        /// Same lookup as ParseColor, scaled to 0..1 floats for the barcode encoder.
        /// </summary>
        private static SKColorF ParseSKColor(string colorName)
        {
            var c = ParseColor(colorName);
            return new SKColorF(c.Red / 255f, c.Green / 255f, c.Blue / 255f, c.Alpha / 255f);
        }

        // ================================================================
        // RenderText - Full featured text rendering
        // ================================================================
        private static float RenderText(SKCanvas canvas, PrintModel print, string text, float x, float y, float width, float height, int fontsize)
        {
            // Determine font style
            var fontStyle = SKFontStyle.Normal;
            // Only bold and semibold change the weight; italic and every other style render
            // upright at normal weight here.
            if (print.fontstyle?.ToLower() == "bold") fontStyle = SKFontStyle.Bold;
            else if (print.fontstyle?.ToLower() == "semibold") fontStyle = new SKFontStyle(SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);

            // A missing font name falls back to Arial. Embolden is set when
            // PrintFonts.NeedsEmbolden reports that the face needs it.
            var typeface = PrintFonts.FromFamily(print.font ?? "Arial", fontStyle);
            using var font = new SKFont(typeface, fontsize, 1f, 0f)
            {
                Embolden = PrintFonts.NeedsEmbolden(typeface, fontStyle),
            };
            using var paint = new SKPaint
            {
                Color = ParseColor(print.color),
                IsAntialias = true
            };

            // Apply rotation
            if (print.rotate != 0)
            {
                // Rotation is about the box centre. This Save pairs with the Restore after the
                // border, so text, clip and border rotate together.
                canvas.Save();
                canvas.Translate(x + width / 2, y + height / 2);
                canvas.RotateDegrees(print.rotate);
                canvas.Translate(-(x + width / 2), -(y + height / 2));
            }

            // Handle newline markers
            string displayText = text.Replace("\\n", "\n");

            // Use native digits for RTL languages
            if (!string.IsNullOrEmpty(print.lang) && IsRtlLanguage(print.lang))
            {
                // Runs after the literal backslash-n pairs have become real line breaks, so the
                // digit conversion sees the final text.
                displayText = LocaleDigitHelper.ToNativeDigitString(displayText, print.lang);
            }

            bool isRtl = ContainsArabic(displayText) || IsRtlLanguage(print.lang);

            // Text wrapping
            var lines = WrapText(displayText, width, font, paint);
            // A lineHeight of 0 or less uses the font size. Example: y = 100, fontsize 12 and no
            // lineHeight give baselines at 112, 124 and 136.
            float lineHeight = print.lineHeight > 0 ? print.lineHeight : fontsize;
            bool rtlClipped = false;

            // Clip text to element bounds so text that exceeds the element width
            // does not spill into adjacent elements
            if (height > 0)
            {
                // Only boxes with a height are clipped; text in a zero-height box can run downward
                // without limit.
                canvas.Save();
                canvas.ClipRect(new SKRect(x, y, x + width, y + height));
                rtlClipped = true;
            }

            float lastLineY = y; // Track the Y of the last rendered line
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                // Empty lines are skipped but still use up their slot, because lineY depends on
                // the line index i.
                if (string.IsNullOrEmpty(line)) continue;
                float lineY = y + (i * lineHeight) + fontsize;

                // Plain text is drawn with Skia's own alignment at the anchor. Shaped scripts are
                // drawn as a blob and aligned by the blob's ink bounds.
                if (!ContainsArabic(line) && !ContainsMalayalam(line)
                    && !ContainsTamil(line) && !ContainsTelugu(line) && !ContainsKannada(line))
                {
                    GetPrintTextAnchor(x, width, print.a, out var anchorX, out var plainAlign);
                    canvas.DrawText(line, anchorX, lineY, plainAlign, font, paint);
                    lastLineY = lineY;
                    continue;
                }

                using var blob = CreateTextBlob(line, font, paint);
                float measured = MeasureShapedText(line, font, paint);
                var bounds = blob.Bounds;
                // Bounds width is preferred for alignment, and the measured width is the fallback
                // when the blob has no bounds.
                if (measured <= 0 && bounds.Width > 0) measured = bounds.Width;

                GetPrintTextAnchor(x, width, print.a, out _, out var skAlign);
                float drawX = x;
                if (skAlign == SKTextAlign.Center)
                {
                    // Centring subtracts bounds.Left so that the ink, not the origin, is centred.
                    // Example: x = 0, width = 100 and bounds 4..64 give drawX = 20 - 4 = 16, so
                    // the ink spans 20..80.
                    drawX = bounds.Width > 0
                        ? x + (width - bounds.Width) / 2 - bounds.Left
                        : x + (width - measured) / 2;
                }
                else if (skAlign == SKTextAlign.Right)
                {
                    // The right edge of the ink lands on x + width.
                    drawX = bounds.Width > 0 ? (x + width) - bounds.Right : (x + width) - measured;
                }

                canvas.DrawText(blob, drawX, lineY, paint);
                lastLineY = lineY;
            }

            if (rtlClipped)
            {
                canvas.Restore();
            }

            // Border rectangle
            if (print.border > 0)
            {
                using var borderPaint = new SKPaint
                {
                    Color = ParseColor(print.color),
                    Style = SKPaintStyle.Stroke,
                    IsStroke = true,
                    StrokeWidth = print.border,
                    IsAntialias = true
                };
                // The border is drawn after the clip is removed, so its stroke straddles the box
                // edge without being trimmed.
                canvas.DrawRect(new SKRect(x, y, x + width, y + height), borderPaint);
            }

            if (print.rotate != 0) { canvas.Restore(); }

            // Without a fixed height the element ends at the baseline of the last
            // painted line.
            float result;
            // A fixed height reports y + height whatever the text length. Without one, the result
            // is the last painted baseline, or y if no line was painted.
            if (height > 0)
                result = y + height;
            else
                result = lastLineY;
            return result;
        }

        // ================================================================
        // RenderCheckbox - Renderer-native fast path
        // ================================================================
        private static async Task<float> RenderCheckbox(SKCanvas canvas, PrintModel print,
            float x, float y, float width, float height, int fontsize)
        {
            // checkValue names the "selected" option. For a dt=jobcard field, resolve
            // that option's selected state via the job card delegate; otherwise fall
            // back to the generic data-vs-value comparison.
            string option = (print.checkValue ?? "").Trim();
            string style = (print.checkStyle ?? "").Trim().ToLowerInvariant();
            bool textMark = style == "text" || style == "dbtext";
            // Mark styles default to a square fontsize tall when height is 0. The text styles keep
            // height 0 and size themselves by their text.
            if (height <= 0 && !textMark) height = fontsize;

            bool isChecked;
            // For dt jobcard with a named option, _JobCardOptionChecked decides. A null result, or
            // a null _PrintDataTablelList, falls through to the generic comparison below.
            if (option.Length > 0 && string.Equals(print.dt, "jobcard", System.StringComparison.OrdinalIgnoreCase)
                && PrintDesignModel._PrintDataTablelList?._JobCardOptionChecked(print.data, option) is { } jcOverride)
            {
                isChecked = jcOverride;
            }
            else
            {
                string raw = (await PelbeVanPrintHelper.dtdata(print.data, print.dt, PrintDataModel.cx, print) ?? "").Trim();
                if (option.Length > 0)
                {
                    // With an option, the raw value matches when it equals the option or when any
                    // separator-split part does, trimmed and ignoring case; the separator defaults
                    // to a comma. Example: raw "Wash, Polish" with option "polish" is checked.
                    string sep = string.IsNullOrEmpty(print.seperator?.Trim()) ? "," : print.seperator.Trim();
                    isChecked = string.Equals(raw, option, System.StringComparison.OrdinalIgnoreCase)
                        || raw.Split(sep).Any(v => string.Equals(v.Trim(), option, System.StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // Without an option the raw value is a flag: true, yes or y in any case, or 1.
                    isChecked = raw.Equals("true", System.StringComparison.OrdinalIgnoreCase)
                        || raw.Equals("yes", System.StringComparison.OrdinalIgnoreCase)
                        || raw.Equals("y", System.StringComparison.OrdinalIgnoreCase)
                        || raw == "1";
                }
            }

            if (textMark)
            {
                // The text styles print nothing when unchecked. text prints the literal markText;
                // dbtext resolves markData through markDt at the current cx.
                if (!isChecked) return NothingPrintedEnd(y, height);
                string markText;
                if (style == "text")
                    markText = print.markText ?? "";
                else
                    markText = await PelbeVanPrintHelper.dtdata(print.markData, print.markDt, PrintDataModel.cx, print) ?? "";
                // Blank source means the option is selected but has no printable
                // value in the current document — emit nothing.
                if (string.IsNullOrWhiteSpace(markText)) return NothingPrintedEnd(y, height);
                return RenderText(canvas, print, (print.data1 ?? "") + markText + (print.data2 ?? ""), x, y, width, height, fontsize);
            }

            // Either data1 or data2 makes the element a labelled mark, drawn as a square with the
            // labels beside it.
            bool isLabel = !string.IsNullOrEmpty(print.data1) || !string.IsNullOrEmpty(print.data2);
            bool drawWhenOff = option.Length == 0;   // a value-match checkbox keeps its empty marker
            // A mark element whose source is unselected and that has no label or
            // border prints nothing.
            if (!isChecked && !drawWhenOff && !isLabel && print.border <= 0)
                return NothingPrintedEnd(y, height);
            float markX = x;
            float markW = width;
            if (isLabel)
            {
                using var lblFont = new SKFont(PrintFonts.FromFamily(print.font ?? "Arial", print.fontstyle?.ToLower() == "bold" ? SKFontStyle.Bold : SKFontStyle.Normal), fontsize, 1f, 0f);
                using var lblPaint = new SKPaint { Color = ParseColor(print.color), IsAntialias = true };
                // The label baseline sits (height + 0.7 x fontsize) / 2 below y. Example: height
                // 20 and fontsize 10 give y + 13.5.
                float lblY = y + (height + fontsize * 0.7f) / 2;
                // The mark occupies a height x height square; data1/data2 flank it.
                markW = System.Math.Min(height, width);
                if (!string.IsNullOrEmpty(print.data1))
                {
                    canvas.DrawText(print.data1, x, lblY, SKTextAlign.Left, lblFont, lblPaint);
                    // The mark moves right by data1's width plus 3, and data2 starts 3 units past
                    // the mark.
                    markX = x + MeasureShapedText(print.data1, lblFont, lblPaint) + 3;
                }
                if (!string.IsNullOrEmpty(print.data2))
                    canvas.DrawText(print.data2, markX + markW + 3, lblY, SKTextAlign.Left, lblFont, lblPaint);
            }

            if (isChecked || drawWhenOff)
            {
                string tickStyle = isChecked ? style : "cross";
                // Tick marks are sized as fractions of the square drawn inside the mark rect.
                float d = System.Math.Min(markW, height);
                // The stroke is pensize when pensize is above 1, otherwise 13% of the mark side
                // with a floor of 1.2. Example: d = 20 gives 2.6.
                float stroke = print.pensize > 1 ? print.pensize : System.Math.Max(1.2f, d * 0.13f);
                using var mPaint = new SKPaint
                {
                    Color = ParseColor(print.color),
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = stroke,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round,
                    IsAntialias = true
                };
                if (tickStyle == "circle")
                {
                    // Circle style is an ellipse fit to the full mark rect.
                    float inset = stroke / 2f;
                    canvas.DrawOval(new SKRect(markX + inset, y + inset, markX + markW - inset, y + height - inset), mPaint);
                }
                else
                {
                    // ox and oy centre the d x d square inside the mark rect; the path points are
                    // fractions of d.
                    float ox = markX + (markW - d) / 2;
                    float oy = y + (height - d) / 2;
                    using var p = new SKPath();
                    if (tickStyle == "cross")
                    {
                        p.MoveTo(ox + d * 0.2f, oy + d * 0.2f); p.LineTo(ox + d * 0.8f, oy + d * 0.8f);
                        p.MoveTo(ox + d * 0.8f, oy + d * 0.2f); p.LineTo(ox + d * 0.2f, oy + d * 0.8f);
                    }
                    else
                    {
                        // Check mark drawn inside the mark square.
                        p.MoveTo(ox + d * 0.15f, oy + d * 0.55f);
                        p.LineTo(ox + d * 0.42f, oy + d * 0.82f);
                        p.LineTo(ox + d * 0.92f, oy + d * 0.08f);
                    }
                    canvas.DrawPath(p, mPaint);
                }
            }

            if (print.border > 0)
            {
                using var bPaint = new SKPaint { Color = ParseColor(print.color), Style = SKPaintStyle.Stroke, StrokeWidth = print.border, IsAntialias = true };
                canvas.DrawRect(new SKRect(markX, y, markX + markW, y + height), bPaint);
            }
            // Drawn marks report the full box bottom, including unchecked boxes that drew only a
            // border or label.
            return y + height;
        }

        // End position when nothing was printed: design capture keeps the nominal
        // row height; nested elements keep the cursor; top-level elements report 0.
        private static float NothingPrintedEnd(float y, float height)
            => CaptureDesignRects
                ? (height > 0f ? y + height : y)
                : (_renderDepth > 1 ? y : 0f);

        // ================================================================
        // WrapText - Text wrapping helper with letter-level wrapping for long words
        // ================================================================
        private static List<string> WrapText(string? text, float maxWidth, SKFont font, SKPaint paint)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text)) { lines.Add(""); return lines; }

            // Always returns at least one line. Empty text and blank paragraphs yield empty
            // strings, which RenderText skips but still counts for spacing. Words split on single
            // spaces with empty entries removed, so runs of spaces collapse to one.
            var paragraphs = text.Replace("\r", "").Split('\n');
            foreach (var paragraph in paragraphs)
            {
                if (string.IsNullOrEmpty(paragraph)) { lines.Add(""); continue; }
                var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string currentLine = "";

                foreach (var word in words)
                {
                    string testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
                    float testWidth = MeasureShapedText(testLine, font, paint);

                    // Example: with maxWidth 100, "alpha beta" measuring 95 fits; adding " gamma"
                    // reaches 140, so "alpha beta" is emitted and gamma starts the next line.
                    if (testWidth <= maxWidth)
                    {
                        currentLine = testLine;
                    }
                    else
                    {
                        // Current line is full, save it
                        if (!string.IsNullOrEmpty(currentLine))
                            lines.Add(currentLine);

                        // Check if the word itself exceeds maxWidth
                        float wordWidth = MeasureShapedText(word, font, paint);
                        // A word wider than the line is split into chunks that fit. The last chunk
                        // is also emitted as its own line, so the next word starts on a fresh
                        // line.
                        if (wordWidth > maxWidth)
                        {
                            // Break long word letter by letter
                            var brokenWordLines = BreakLongWord(word, maxWidth, font, paint);
                            lines.AddRange(brokenWordLines);
                            currentLine = "";
                        }
                        else
                        {
                            currentLine = word;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(currentLine))
                    lines.Add(currentLine);
            }

            return lines.Count == 0 ? new List<string> { "" } : lines;
        }

        // Helper: Break a long word letter-by-letter
        private static List<string> BreakLongWord(string word, float maxWidth, SKFont font, SKPaint paint)
        {
            // Greedy: clusters accumulate while the chunk fits. A single cluster wider than
            // maxWidth still becomes a chunk of its own, so the loop always moves forward.
            var lines = new List<string>();
            string currentChunk = "";

            foreach (var cluster in GetBreakClusters(word))
            {
                string testChunk = currentChunk + cluster;
                float testWidth = MeasureShapedText(testChunk, font, paint);

                if (testWidth <= maxWidth)
                {
                    currentChunk = testChunk;
                }
                else
                {
                    if (!string.IsNullOrEmpty(currentChunk))
                        lines.Add(currentChunk);
                    currentChunk = cluster;
                }
            }

            if (!string.IsNullOrEmpty(currentChunk))
                lines.Add(currentChunk);

            return lines;
        }

        // ================================================================
        // RenderImage - Print image from file path (async, no .Result)
        // ================================================================
        // Resolve a print image by its file name: registered asset source first,
        // then the known on-disk locations. Null means "not found".
        private static async Task<SKBitmap?> LoadPrintImageAsync(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;

            // Registered asset root, independent of the process working directory.
            var assetSource = PrintAssetSource.Current;
            // When an asset source is registered it is the only lookup: the decoded bytes or null
            // are returned, and disk paths are not tried.
            if (assetSource != null)
            {
                // Only the bare file name is passed on, after backslashes are turned into slashes,
                // so any directory parts of the stored path are dropped.
                var bytes = await assetSource.Image(System.IO.Path.GetFileName(fileName.Replace('\\', '/')));
                return bytes != null && bytes.Length > 0 ? SKBitmap.Decode(bytes) : null;
            }

            string path = "";
            // Disk lookup order: a print folder under the working directory (with any \print\
            // segment removed from the name), then the name as given, then a pics folder under
            // LocalApplicationData.
            if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "print",
                    fileName.Replace(@"\print\", ""))))
                path = Path.Combine(Directory.GetCurrentDirectory(), "print",
                    fileName.Replace(@"\print\", ""));
            else if (File.Exists(fileName))
                path = fileName;

            if (!File.Exists(path))
            {
                // Fallback: the picture store under the local app data folder.
                string localAppPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PelbeVan", "pics", Path.GetFileName(fileName.Replace('\\', '/')));
                if (File.Exists(localAppPath)) path = localAppPath;
            }

            // SKBitmap.Decode returns null for undecodable files, and callers treat that the same
            // as a missing image.
            return File.Exists(path) ? SKBitmap.Decode(path) : null;
        }

        private static async Task<float> RenderImage(SKCanvas canvas, PrintModel print,
            float x, float y, float width, float height)
        {
            try
            {
                string imagePath;
                // staticimg resolves the path through dtdata, with data1 and data2 as prefix and
                // suffix; image uses the literal data path.
                if (print.datatype.ToLower() == "staticimg")
                    imagePath = print.data1 + await PelbeVanPrintHelper.dtdata(print.data, print.dt, PrintDataModel.cx, print) + print.data2;
                else
                    imagePath = print.data;

                using var bitmap = await LoadPrintImageAsync(imagePath);
                // A missing image still reports the full box bottom, so following elements stay
                // where the design put them.
                if (bitmap == null) return y + height;

                // Scale to fit within element bounds while maintaining aspect ratio
                float scaleX = width / bitmap.Width;
                float scaleY = height / bitmap.Height;
                // Fits inside the box keeping the aspect ratio, then centres. Example: a 400x200
                // bitmap in a 100x100 box gives scale 0.25, drawn 100x50 with offsetY 25.
                float scale = Math.Min(scaleX, scaleY);

                float drawW = bitmap.Width * scale;
                float drawH = bitmap.Height * scale;

                // Center the image within the element
                float offsetX = (width - drawW) / 2;
                float offsetY = (height - drawH) / 2;

                var destRect = new SKRect(x + offsetX, y + offsetY, x + offsetX + drawW, y + offsetY + drawH);

                if (print.rotate != 0)
                {
                    canvas.Save();
                    canvas.Translate(x + width / 2, y + height / 2);
                    canvas.RotateDegrees(print.rotate);
                    canvas.Translate(-(x + width / 2), -(y + height / 2));
                }

                canvas.DrawBitmap(bitmap, destRect);

                if (print.rotate != 0) { canvas.Restore(); }

                float result;
                if (height > 0)
                    result = y + height;
                else
                    result = y + drawH;
                return result;
            }
            catch
            {
                // Any exception from resolving, decoding or drawing reports the box bottom, or y
                // when the box has no height.
                if (height > 0) { return y + height; } else { return y; }
            }
        }

        // ================================================================
        // RenderBarcode - Generate barcode using BarcodeStandard
        // ================================================================
        private static async Task<float> RenderBarcode(SKCanvas canvas, PrintModel print,
            float x, float y, float width, float height)
        {
            string barcodeData;

            // barcodes prints the literal data. barcode uses the sticker scan value when data
            // names that field, otherwise it resolves data against dt at cx.
            if (print.datatype.ToLower() == "barcodes")
                barcodeData = print.data;
            else
            {
                barcodeData = PelbeVanPrintHelper.IsStickerScanField(print.data)
                    ? PelbeVanPrintHelper.StickerScanValue(PrintDataModel.cx)
                    : await PelbeVanPrintHelper.dtdata(print.data, print.dt, PrintDataModel.cx, print);
            }

            // Empty data draws nothing and reports y, so the element takes no height.
            if (string.IsNullOrEmpty(barcodeData)) return y;

            // Generate barcode using BarcodeStandard
            var barcode = new BarcodeStandard.Barcode();
            barcode.Alignment = BarcodeStandard.AlignmentPositions.Center;
            barcode.AlternateLabel = barcodeData;
            // Encoded at ten times the box size and then drawn into the width x height box. The
            // cast applies before the multiply: width 45.7 gives 45 * 10 = 450 pixels.
            barcode.Width = (int)width * 10;
            barcode.Height = (int)height * 10;

            var barcodeType = PelbeVanPrintHelper.getBarcodeType(print.data1);
            // An unknown type name in data1 falls back to Code 128.
            if (barcodeType == BarcodeStandard.Type.Unspecified)
                barcodeType = BarcodeStandard.Type.Code128;

            if (print.showData)
            {
                // The label font is scaled by 10 as well, so after the bitmap is shrunk into the
                // box the text appears at the element's font size.
                barcode.LabelFont = new SKFont(PrintFonts.Default, (float)(print.fontsize * 10), 1f, 0f);
                barcode.IncludeLabel = true;
            }
            else barcode.IncludeLabel = false;

            var barcodeColor = ParseSKColor(print.color);
            var backgroundColor = (SKColorF)SKColors.White;

            var encoded = barcode.Encode(barcodeType, barcodeData, barcodeColor, backgroundColor, (int)width * 10, (int)height * 10);
            byte[] barcodeBytes = barcode.GetImageData(BarcodeStandard.SaveTypes.Png);

            float result = y + height;

            if (print.rotate != 0)
            {
                canvas.Save();
                canvas.Translate(x + width / 2, y + height / 2);
                canvas.RotateDegrees(print.rotate);
                canvas.Translate(-(x + width / 2), -(y + height / 2));
            }

            // Try to render the PNG
            using var bitmap = SKBitmap.Decode(barcodeBytes);
            if (bitmap != null)
            {
                var destRect = new SKRect(x, y, x + width, y + height);
                canvas.DrawBitmap(bitmap, destRect);
            }

            if (print.rotate != 0) { canvas.Restore(); }

            return result;
        }

        // ================================================================
        // RenderQrCode - Generate QR code using QRCoder
        // ================================================================
        private static async Task<float> RenderQrCode(SKCanvas canvas, PrintModel print,
            float x, float y, float width, float height, string _QrContent = "")
        {
            string qrContent;

            if (print.datatype.ToLower() == "qrcodedb")
                qrContent = await PelbeVanPrintHelper.dtdata(print.data, print.dt, PrintDataModel.cx, print);
            else
                qrContent = print.data;

            // UPI QR support
            if (!string.IsNullOrEmpty(_QrContent))
                qrContent = _QrContent;

            // No content reports y + height using the caller's height; the drawn case reports y +
            // size.
            if (string.IsNullOrEmpty(qrContent)) return y + height;

            // Generate QR code using QRCoder
            var qrGenerator = new QRCoder.QRCodeGenerator();
            // Error-correction level L with 20 pixels per module. BitmapByteQRCode returns BMP
            // bytes, which Skia decodes before drawing.
            var qrCodeData = qrGenerator.CreateQrCode(qrContent, QRCoder.QRCodeGenerator.ECCLevel.L);
            var qrCode = new QRCoder.BitmapByteQRCode(qrCodeData);
            byte[] qrBytes = qrCode.GetGraphic(20);

            // The QR block is a fixed side x side square drawn at the element's
            // top-left, so it is never stretched by the element bounds.
            width = print.size;
            height = print.size;

            using var bitmap = SKBitmap.Decode(qrBytes);
            if (bitmap != null)
            {
                var destRect = new SKRect(x, y, x + width, y + height);
                canvas.DrawBitmap(bitmap, destRect);
            }

            return y + height;
        }

        // ================================================================
        // RenderUPIQrCode - Generate UPI-enabled QR code
        // ================================================================
        private static async Task<float> RenderUPIQrCode(SKCanvas canvas, PrintModel print,
            float x, float y, float width, float height)
        {
            // The amount is resolved from data and the remark from data1, both against dt at cx.
            string amountData = await PelbeVanPrintHelper.dtdata(print.data, print.dt, PrintDataModel.cx, print);
            double amount = ZendeRixHelper.ToDouble(amountData);
            string remark = await PelbeVanPrintHelper.dtdata(print.data1, print.dt, PrintDataModel.cx, print);

            // The payload from GenerateShopUpiData replaces the QR content through the optional
            // parameter of RenderQrCode. An empty payload draws nothing and reports y.
            string upiData = PelbeVanHelper1.GenerateShopUpiData(amount, remark, "");
            if (string.IsNullOrEmpty(upiData)) return y;

            // Reuse RenderQrCode with the UPI content
            return await RenderQrCode(canvas, print, x, y, width, height, upiData);
        }

        // ================================================================
        // RenderShape - Rectangle and Circle
        // ================================================================
        private static float RenderShape(SKCanvas canvas, PrintModel print,
            float x, float y, float width, float height, bool circle)
        {
            // A zero or negative width or height draws nothing and reports y.
            if (width <= 0 || height <= 0) return y;

            float stroke = Math.Max(0, print.pensize);
            var outerRect = new SKRect(x, y, x + width, y + height);
            // The stroke is inset by half its width so the outline's outer edge lies on the box,
            // while the fill covers the full box. Example: a box from 0 to 50 with pensize 4
            // strokes the rect 2..48, covering 0..50.
            var rect = new SKRect(x + stroke / 2, y + stroke / 2,
                                  x + width - stroke / 2, y + height - stroke / 2);

            if (print.rotate != 0)
            {
                canvas.Save();
                canvas.Translate(x + width / 2, y + height / 2);
                canvas.RotateDegrees(print.rotate);
                canvas.Translate(-(x + width / 2), -(y + height / 2));
            }

            if (!string.IsNullOrWhiteSpace(print.fillColor))
            {
                using var fill = new SKPaint { Color = ParseColor(print.fillColor), Style = SKPaintStyle.Fill, IsAntialias = true };
                if (circle) canvas.DrawOval(outerRect, fill); else canvas.DrawRect(outerRect, fill);
            }

            if (stroke > 0)
            {
                using var paint = new SKPaint
                {
                    Color = ParseColor(print.color),
                    StrokeWidth = stroke,
                    Style = SKPaintStyle.Stroke,
                    IsAntialias = true
                };
                if (circle) canvas.DrawOval(rect, paint); else canvas.DrawRect(rect, paint);
            }

            if (print.rotate != 0) { canvas.Restore(); }

            return y + height;
        }

        // ================================================================
        // RenderLine - Horizontal or Vertical lines
        // ================================================================
        private static float RenderLine(SKCanvas canvas, PrintModel print,
            float x, float y)
        {
            // A pensize of 0 or less draws a 1-unit line.
            float strokeWidth = print.pensize > 0 ? print.pensize : 1f;
            var paint = new SKPaint
            {
                Color = ParseColor(print.color),
                StrokeWidth = strokeWidth,
                Style = SKPaintStyle.Stroke,
                IsAntialias = false
            };

            // Coordinates are doubled here; lists and table footers halve theirs before calling.
            // Example: a horizontal line with x = 10, y = 30, w = 80 and pensize 2 runs from (20,
            // 59) to (100, 59).
            float left = x * 2;
            float top = y * 2;

            // orientation must be non-null. Any value other than vertical draws horizontally.
            bool isHorizontal = print.orientation.ToLower() != "vertical";
            float right, bottom;

            // The stroke is shifted by half its width off the design coordinate.
            float halfW = strokeWidth / 2f;
            if (isHorizontal)
            {
                right = left + print.w;
                top -= halfW;
                bottom = top;
            }
            else
            {
                left -= halfW;
                right = left;
                bottom = y * 2 + print.w;
            }

            var p1 = new SKPoint(left, top);
            var p2 = new SKPoint(right, bottom);

            if (print.rotate != 0)
            {
                canvas.Save();
                canvas.Translate(x, y);
                canvas.RotateDegrees(print.rotate);
                canvas.Translate(-x, -y);
                canvas.DrawLine(p1, p2, paint);
                canvas.Restore();
            }
            else
            {
                canvas.DrawLine(p1, p2, paint);
            }

            // Reports the doubled end Y: the raised top for a horizontal line, and y * 2 + w for a
            // vertical one.
            return Math.Max(top, bottom);
        }

        // ================================================================
        // RenderDynamic - Dynamic row-based loop
        // ================================================================
        private static async Task<float> RenderDynamic(SKCanvas canvas, PrintModel print,
            float x, float y, float width, float height, int fontsize)
        {
            // Draws one text line per data row, each print.y1 tall. It starts at y, or at LastY1
            // plus last when last is set. Example: y = 100, y1 = 15 and 3 rows draw at 100, 115
            // and 130 and return 145, with LastY1 = 145 + h.
            int rowsCount = PelbeVanPrintHelper.getRowCount(print);
            float yStart = y;
            if (!string.IsNullOrEmpty(print.last))
                yStart = PrintDesignModel.LastY1 + print.last.ConvertToInt();

            float _w = width;
            float _h = height;
            float _x = x;
            int _fontsize = fontsize;
            float currentY = yStart;

            if (rowsCount > 0)
            {
                for (int j = 0; j < rowsCount; j++)
                {
                    // Stops early once Lastdt1RowIndex has reached the row count.
                    if (PrintDesignModel.Lastdt1RowIndex >= rowsCount) break;
                    string currentValue = "";

                    // Data # prints the row number starting at 1; any other data is resolved for
                    // row j and formatted by Douc.
                    if (print.data == "#") currentValue = (j + 1).ToString();
                    else
                    {
                        currentValue = PelbeVanPrintHelper.Douc(await PelbeVanPrintHelper.dtdata(print.data, print.dt, j, print), print);
                    }

                    var fullText = print.data1 + currentValue + print.data2;
                    RenderText(canvas, print, fullText, _x, currentY, _w, print.y1, _fontsize);
                    currentY += print.y1;
                }
            }

            // LastY1 is set to the end plus the element's h, which moves later relative elements
            // below the block.
            PrintDesignModel.LastY1 = currentY + _h;
            return currentY;
        }

        // ================================================================
        // RenderList - Sub-element positioning with components
        // ================================================================
        private static async Task<float> RenderList(SKCanvas canvas, PrintModel print, int pageNo,
            float x, float y, float width, float height, int fontsize)
        {
            // An empty component list reserves the box height when there is one, otherwise
            // nothing.
            if (print.ComponentList == null || print.ComponentList.Data == null || print.ComponentList.Data.Count == 0)
                return height > 0 ? y + height : y;

            float maxEndpoint = y;
            float? tableChildX = null;
            float? tableChildY = null;
            float? tableChildW = null;
            ZendeRix.Models.PrintDesignModel.PrintModel? tableChild = null;

            foreach (var _item in print.ComponentList.Data)
            {
                float _x = x + _item.x;
                // Children are stacked: each one starts at the lowest bottom reached so far, not
                // at its own y; only x is offset by the child's x. Example: for a list at y 100
                // whose first child ends at 130, the second child starts at 130.
                float _y = maxEndpoint;
                float _width = _item.w > 0 ? _item.w : width;
                float _height = _item.h;
                int _fontsize = _item.fontsize > 0 ? _item.fontsize : fontsize;

                // The first table child with a border, among several children, whose rows paginate
                // or that has a footer is remembered. The list then draws one border around it,
                // from its top to the lowest bottom plus 2, instead of the list's own border.
                bool isTableWithBorderInListWithSiblings = _item.datatype?.ToLower() == "table" && _item.border > 0 && print.ComponentList.Data.Count > 1 && (_item.rowType != "continues" || (_item.Footer?.Data != null && _item.Footer.Data.Any()));
                if (isTableWithBorderInListWithSiblings && tableChild == null)
                {
                    tableChild = _item;
                    tableChildX = _x;
                    tableChildY = _y;
                    tableChildW = _width;
                    _tableSkipBorderForListExtended = true;
                }

                float tableChildXForRender = _x;
                float tableChildYForRender = _y;
                if (IsLineElement(_item))
                {
                    // RenderLine doubles coordinates, so the list x and the current Y are halved
                    // here; the child's own x stays at half scale.
                    tableChildXForRender = x / 2 + _item.x;
                    tableChildYForRender = _y / 2;
                }

                float _maxTableChildPosition;
                try
                {
                    _maxTableChildPosition = await RenderElement(canvas, _item, pageNo, tableChildXForRender, tableChildYForRender, _width, _height, _fontsize);
                }
                finally
                {
                    // Cleared in finally, so a throwing child does not leave the flag set.
                    if (isTableWithBorderInListWithSiblings) _tableSkipBorderForListExtended = false;
                }
                if (_maxTableChildPosition > maxEndpoint) maxEndpoint = _maxTableChildPosition;
            }

            if (tableChild is not null && tableChildX is not null && tableChildY is not null && tableChildW is not null && maxEndpoint > tableChildY.Value)
            {
                using var zPaint = new SKPaint { Color = ParseColor(tableChild.color), Style = SKPaintStyle.Stroke, StrokeWidth = tableChild.border, IsAntialias = false };
                canvas.DrawRect(new SKRect(tableChildX.Value, tableChildY.Value, tableChildX.Value + tableChildW.Value, maxEndpoint + 2), zPaint);
            }
            else if (print.border > 0)
            {
                using var zListPaint = new SKPaint { Color = ParseColor(print.color), Style = SKPaintStyle.Stroke, StrokeWidth = print.border, IsAntialias = false };
                // The list border uses the box height, or the stacked content height when there is
                // no box height.
                float endY = height > 0 ? height : maxEndpoint - y;
                canvas.DrawRect(new SKRect(x, y, x + width, y + endY), zListPaint);
            }

            return height > 0 ? y + height : maxEndpoint;
        }

        // ================================================================
        // RenderTable cell-component helpers
        // ================================================================
        private static bool IsBeforeText(TableCellComponent c)
        {
            var p = c.Position;
            return p == "left" || p == "above";
        }

        // Vertical extent of the lines [skip, skip+take) inside a cell: the first
        // visible line carries its own size, later lines 1.2x line spacing.
        private static float CellLinesHeight(CellLayout layout, int from, int count)
        {
            float h = 0;
            for (int k = from; k < from + count && k < layout.Lines.Count; k++)
                h += k == from ? layout.Lines[k].MaxSize : layout.Lines[k].MaxSize * 1.2f;
            return h;
        }

        // Vertical extent a cell's content needs for a text [skip, skip+take)
        // slice: lines plus the above/side/below component stack.
        private static float CellContentHeight(TableCellRender cell, int skip, int take)
        {
            if (cell.Layout is null || take <= 0) return 0;
            // Text-empty cells count no line height, so only their components set the height.
            float h = cell.TextEmpty ? 0 : CellLinesHeight(cell.Layout, skip, take);
            // The head slice adds AboveH and takes the taller of the text and the side components;
            // the slice holding the last line adds BelowH. Example: text 36.4, SideH 40, AboveH 22
            // and no below components give 62 for the whole cell.
            if (skip == 0) h = cell.AboveH + System.Math.Max(h, cell.SideH);
            if (skip + take >= cell.Layout.Lines.Count) h += cell.BelowH;
            return h;
        }

        // Resolve a component into a drawable bitmap sized to its column slot.
        // dbimage/imagepath components name an image file; barcode/qrcode encode
        // their literal or dt-bound data. Any failure returns null.
        private static async Task<SKBitmap?> CreateCellComponentBitmapAsync(
            TableCellComponent comp, PrintModel print, int rowIndex, float w, float h)
        {
            // FromDB resolves comp.Data against print.dt at rowIndex. Blank data yields null, so
            // the slot stays empty but still takes its measured space.
            string data = comp.FromDB
                ? (await PelbeVanPrintHelper.dtdata(comp.Data, print.dt, rowIndex, print))?.Trim() ?? ""
                : comp.Data;
            if (string.IsNullOrWhiteSpace(data)) return null;

            try
            {
                switch (comp.Kind?.ToLowerInvariant())
                {
                    case "barcode":
                    {
                        var barcode = new BarcodeStandard.Barcode();
                        barcode.Alignment = BarcodeStandard.AlignmentPositions.Center;
                        barcode.AlternateLabel = data;
                        // Barcode pixels are ten times the slot, with a minimum of 1. The label
                        // font is a fifth of the pixel height (that is, 2 x h) with a floor of 6.
                        int bw = System.Math.Max(1, (int)(w * 10));
                        int bh = System.Math.Max(1, (int)(h * 10));
                        barcode.IncludeLabel = comp.ShowText;
                        if (comp.ShowText)
                            barcode.LabelFont = new SKFont(PrintFonts.Default,
                                System.Math.Max(6f, h * 10 / 5), 1f, 0f);
                        barcode.Encode(PelbeVanPrintHelper.getBarcodeType(comp.BarcodeType), data,
                            SKColors.Black, SKColors.White, bw, bh);
                        return SKBitmap.Decode(barcode.GetImageData(BarcodeStandard.SaveTypes.Png));
                    }
                    case "qrcode":
                    {
                        var qrGenerator = new QRCoder.QRCodeGenerator();
                        var qrCodeData = qrGenerator.CreateQrCode(data, QRCoder.QRCodeGenerator.ECCLevel.L);
                        var qrCode = new QRCoder.BitmapByteQRCode(qrCodeData);
                        return SKBitmap.Decode(qrCode.GetGraphic(20));
                    }
                    default: // dbimage / imagepath
                        return await LoadPrintImageAsync(data);
                }
            }
            catch { return null; }
        }

        // Draw a cell-flow component. Barcodes fill their slot; other images keep
        // their own aspect ratio.
        private static void DrawCellComp(SKCanvas canvas, CellComp comp, float left, float top)
        {
            if (comp.Bitmap is null) return;

            float drawW = comp.W, drawH = comp.H;
            // Example: a 60x30 slot and a 100x100 image give scale 0.3, drawn 30x30 at left + 15.
            if (!comp.Def.IsBarcode)
            {
                float scale = System.Math.Min(comp.W / comp.Bitmap.Width, comp.H / comp.Bitmap.Height);
                drawW = comp.Bitmap.Width * scale;
                drawH = comp.Bitmap.Height * scale;
            }
            float left0 = left + (comp.W - drawW) / 2f;
            float top0 = top + (comp.H - drawH) / 2f;
            canvas.DrawBitmap(comp.Bitmap, new SKRect(left0, top0, left0 + drawW, top0 + drawH));
        }

        // Left edge of a right-aligned (or centered) component so it hugs the
        // column's right padding / centers in the cell.
        private static float CompLeft(TableColumns col, float cellX, float colWidth, float compW)
        {
            // Anything other than center or right aligns to the left padding. Centre ignores
            // padding; right stops at the right padding.
            var a = col.Align?.ToLowerInvariant() ?? "";
            if (a == "center") return cellX + (colWidth - compW) / 2f;
            if (a == "right") return cellX + colWidth - (float)col.PaddingRight - compW;
            return cellX + (float)col.PaddingLeft;
        }

        // Draw the components of one slice: `above`, `left` and `right` only with
        // the slice head, `below` only on the final slice.
        private static void DrawCellComponents(
            SKCanvas canvas, TableCellRender cell, float cellX, float textTop,
            bool drawHead, bool drawTail, float linesHeight)
        {
            if (cell.Comps.Count == 0) return;
            var col = cell.Col;

            if (drawHead)
            {
                // Stack the upper band downward from the cell top: each component
                // starts where the previous one ended.
                float aboveY = textTop - cell.AboveH;
                foreach (var c in cell.Comps.Where(c => c.Def.Position == "above"))
                {
                    DrawCellComp(canvas, c, CompLeft(col, cellX, cell.ColWidth, c.W), aboveY);
                    aboveY += c.H + CellCompGap;
                }

                float lx = cellX + (float)col.PaddingLeft;
                foreach (var c in cell.Comps.Where(c => c.Def.Position == "left"))
                {
                    DrawCellComp(canvas, c, lx, textTop);
                    lx += c.W + CellCompGap;
                }

                // Right components are placed from the right padding inward, with the first one
                // outermost.
                float rx = cellX + cell.ColWidth - (float)col.PaddingRight;
                foreach (var c in cell.Comps.Where(c => c.Def.Position == "right"))
                {
                    rx -= c.W;
                    DrawCellComp(canvas, c, rx, textTop);
                    rx -= CellCompGap;
                }
            }

            if (drawTail)
            {
                // Below components start after the text, or after the taller side stack when this
                // slice also holds the head, plus one gap.
                float belowY = textTop + (drawHead ? System.Math.Max(linesHeight, cell.SideH) : linesHeight) + CellCompGap;
                foreach (var c in cell.Comps.Where(c => c.Def.Position == "below"))
                {
                    DrawCellComp(canvas, c, CompLeft(col, cellX, cell.ColWidth, c.W), belowY);
                    belowY += c.H + CellCompGap;
                }
            }
        }

        // ================================================================
        // RenderTable - Table with columns, header, rows, footer, pagination
        // ================================================================
        private static bool UsesItemThumb(TableColumns col)
            => IsTableImageColumn(col)
               || col.CellItems.Any(c => c.FromDB && string.Equals(
                   c.Data?.Trim(), "ItemThumbPath", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A column whose value is ItemThumbPath draws the resolved path as an image instead of
        /// text.
        /// </summary>
        private static bool IsTableImageColumn(TableColumns col) =>
            string.Equals(col.Value, "ItemThumbPath", StringComparison.OrdinalIgnoreCase);

        private static void DrawTableCellImage(SKCanvas canvas, string? imagePath,
            float cellX, float cellY, float rowHeight, TableColumns col, float colWidth)
        {
            // Reads local files only; a missing or undecodable path leaves the cell blank. The
            // image fits inside the padded cell, is aligned per column and is centred vertically.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) return;
            using var bitmap = SKBitmap.Decode(imagePath);
            if (bitmap is null) return;

            float availableW = Math.Max(1, colWidth - (float)(col.PaddingLeft + col.PaddingRight));
            float availableH = Math.Max(1, rowHeight - (float)(col.PaddingTop + col.PaddingBottom));
            float scale = Math.Min(availableW / bitmap.Width, availableH / bitmap.Height);
            float drawW = bitmap.Width * scale;
            float drawH = bitmap.Height * scale;
            float drawX = cellX + (float)col.PaddingLeft;
            if (string.Equals(col.Align, "center", StringComparison.OrdinalIgnoreCase))
                drawX = cellX + (colWidth - drawW) / 2f;
            else if (string.Equals(col.Align, "right", StringComparison.OrdinalIgnoreCase))
                drawX = cellX + colWidth - (float)col.PaddingRight - drawW;
            float drawY = cellY + (float)col.PaddingTop + Math.Max(0, (availableH - drawH) / 2f);
            canvas.DrawBitmap(bitmap, new SKRect(drawX, drawY, drawX + drawW, drawY + drawH));
        }

        private static string GetTablePaginationGroupId(PrintModel print)
        {
            // Tables bound to the same dt share one pagination state, so two table elements on
            // that dt continue from the same row. Otherwise uniqueId is used, and then the
            // instance's GetHashCode.
            if (!string.IsNullOrWhiteSpace(print.dt))
                return "dt:" + print.dt.Trim();

            if (!string.IsNullOrWhiteSpace(print.uniqueId))
                return print.uniqueId;

            return "uid:" + print.GetHashCode().ToString();
        }

        /// <summary>
        /// Resolved per-cell font spec; owns and disposes its font and paint.
        /// </summary>
        private sealed class CellRunStyle : IDisposable
        {
            public SKFont Font = null!;
            public SKPaint Paint = null!;
            public float Size;
            public bool Underline;
            public bool Strikeout;
            public void Dispose()
            {
                Font?.Dispose();
                Paint?.Dispose();
            }
        }

        // Shared cell text layout (measure + draw). Data 1 / value / data 2 are
        // styled independently; Data1NewLine/Data2NewLine force line breaks.
        private sealed class CellPiece
        {
            public string Text = "";
            public CellRunStyle Style = null!;
            public float Width;
        }

        private sealed class CellLine
        {
            public List<CellPiece> Pieces = new();
            public float Width;
            public float MaxSize;
        }

        /// <summary>
        /// TextHeight is the first line's size plus 1.2 times each later line's size. Styles owns
        /// every run style the pieces point to, so disposing the layout frees the fonts and paints
        /// of all lines.
        /// </summary>
        private sealed class CellLayout : IDisposable
        {
            public List<CellLine> Lines = new();
            public List<CellRunStyle> Styles = new();
            public float TextHeight;
            public void Dispose()
            {
                foreach (var s in Styles) s.Dispose();
            }
        }

        /// <summary>
        /// Build one table cell's run style (disposed with the layout).
        /// </summary>
        private static CellRunStyle CreateCellRunStyle(PrintModel print, int size, string? style, string? color, int fallbackSize)
        {
            // The style falls back to the element's fontstyle. Only weight names change the
            // weight, italic slants, and underline or strikeout set a decoration at normal weight.
            // A size of 0 or less uses fallbackSize.
            var s = (string.IsNullOrWhiteSpace(style) ? print.fontstyle : style)?.Trim().ToLowerInvariant() ?? "";
            var weight = s switch { "bold" => SKFontStyleWeight.Bold, "semibold" => SKFontStyleWeight.SemiBold, "extrabold" or "ultrabold" => SKFontStyleWeight.ExtraBold, "black" or "extrablack" or "ultrablack" => SKFontStyleWeight.Black, _ => SKFontStyleWeight.Normal };
            var slant = s == "italic" ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
            float sz = size > 0 ? size : fallbackSize;
            var fontStyle = new SKFontStyle(weight, SKFontStyleWidth.Normal, slant);
            var typeface = PrintFonts.FromFamily(print.font ?? "Arial", fontStyle);
            return new CellRunStyle
            {
                Font = new SKFont(typeface, sz, 1f, 0f)
                {
                    Embolden = PrintFonts.NeedsEmbolden(typeface, fontStyle)
                },
                Paint = new SKPaint { Color = ParseColor(string.IsNullOrWhiteSpace(color) ? print.color : color), IsAntialias = true },
                Size = sz,
                Underline = s == "underline",
                Strikeout = s == "strikeout" || s == "strikethrough"
            };
        }

        /// <summary>
        /// Lays out data1, value and data2 as separately styled sections on shared lines, wrapping
        /// greedily at maxWidth. Data1NewLine puts the value on a new line only when data1 is
        /// present; Data2NewLine likewise needs a value.
        /// </summary>
        private static CellLayout LayoutTableCell(PrintModel print, TableColumns col,
            string data1Text, string valueText, string data2Text, float maxWidth, int fontsize)
        {
            var layout = new CellLayout();
            CellRunStyle AddStyle(CellRunStyle s) { layout.Styles.Add(s); return s; }

            CellLine line = null!;
            void NewLine() { line = new CellLine(); layout.Lines.Add(line); }

            // Adds one word to the current line, with a leading space when asked and the line is
            // not empty. It wraps when the word would overflow a non-empty line and splits by
            // clusters any word wider than the whole width.
            void Place(string word, CellRunStyle style, bool spaceBefore)
            {
                var last = line.Pieces.Count > 0 ? line.Pieces[^1] : null;
                string text = spaceBefore && line.Pieces.Count > 0 ? " " + word : word;
                float w = MeasureShapedText(text, style.Font, style.Paint);
                if (line.Pieces.Count > 0 && line.Width + w > maxWidth)
                {
                    NewLine();
                    last = null;
                    text = word;
                    w = MeasureShapedText(word, style.Font, style.Paint);
                }
                if (line.Pieces.Count == 0 && w > maxWidth)
                {
                    // A single word wider than the column is broken letter-by-letter
                    // so it never bleeds into the next cell.
                    var broken = BreakLongWord(word, maxWidth, style.Font, style.Paint);
                    for (int k = 0; k < broken.Count; k++)
                    {
                        if (k > 0) NewLine();
                        float bw = MeasureShapedText(broken[k], style.Font, style.Paint);
                        line.Pieces.Add(new CellPiece { Text = broken[k], Style = style, Width = bw });
                        line.Width += bw;
                        line.MaxSize = System.Math.Max(line.MaxSize, style.Size);
                    }
                    return;
                }
                // A word in the same style as the last piece merges into it, so each style run
                // draws as one blob.
                if (last != null && last.Style == style)
                {
                    last.Text += text;
                    // The merged text is remeasured as a whole, and the line width is adjusted by
                    // the difference.
                    float nw = MeasureShapedText(last.Text, style.Font, style.Paint);
                    line.Width += nw - last.Width;
                    last.Width = nw;
                }
                else
                {
                    line.Pieces.Add(new CellPiece { Text = text, Style = style, Width = w });
                    line.Width += w;
                }
                line.MaxSize = System.Math.Max(line.MaxSize, style.Size);
            }

            // Every cell has a guaranteed first line.
            var sections = new List<(string Text, CellRunStyle Run, bool NewLine)>();
            if (!string.IsNullOrEmpty(data1Text))
                sections.Add((data1Text, AddStyle(CreateCellRunStyle(print, col.Data1FontSize, col.Data1FontStyle, col.Data1Color, fontsize)), false));
            if (!string.IsNullOrEmpty(valueText))
                sections.Add((valueText, AddStyle(CreateCellRunStyle(print, col.ValueFontSize, col.ValueFontStyle, col.ValueColor, fontsize)), col.Data1NewLine && !string.IsNullOrEmpty(data1Text)));
            if (!string.IsNullOrEmpty(data2Text))
                sections.Add((data2Text, AddStyle(CreateCellRunStyle(print, col.Data2FontSize, col.Data2FontStyle, col.Data2Color, fontsize)), col.Data2NewLine && !string.IsNullOrEmpty(valueText)));

            // The width is kept at 1 or more so the wrap tests stay meaningful for a zero-width
            // column.
            maxWidth = System.Math.Max(1f, maxWidth);
            line = new CellLine();
            layout.Lines.Add(line);
            bool pendingGap = false;
            foreach (var sec in sections)
            {
                if (sec.NewLine && line.Pieces.Count > 0) { NewLine(); pendingGap = false; }
                var paragraphs = sec.Text.Replace("\r", "").Split('\n');
                for (int p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0)
                        { NewLine(); pendingGap = false; }
                    // A space is a word boundary; the gap is placed before the next word.
                    var word = new System.Text.StringBuilder();
                    foreach (char ch in paragraphs[p])
                    {
                        if (ch == ' ')
                        {
                            if (word.Length > 0) { Place(word.ToString(), sec.Run, pendingGap); word.Clear(); pendingGap = false; }
                            // Consecutive spaces collapse into a single pending gap.
                            pendingGap = true;
                        }
                        else
                            word.Append(ch);
                    }
                    if (word.Length > 0) { Place(word.ToString(), sec.Run, pendingGap); pendingGap = false; }
                    // A paragraph with no words still gives its line the section's size, so blank
                    // lines keep their height.
                    if (line.Pieces.Count == 0) line.MaxSize = System.Math.Max(line.MaxSize, sec.Run.Size);
                }
            }

            for (int k = 0; k < layout.Lines.Count; k++)
            {
                // A line with no size takes the table font size.
                float size = layout.Lines[k].MaxSize > 0 ? layout.Lines[k].MaxSize : fontsize;
                layout.Lines[k].MaxSize = size;
                layout.TextHeight += k == 0 ? size : size * 1.2f;
            }
            return layout;
        }

        private static void DrawTableCellLayout(SKCanvas canvas, CellLayout layout,
            TableColumns col, float cellX, float colWidth, float topY, int fromLine = 0, int count = int.MaxValue)
        {
            var align = col.Align?.ToLower() ?? "";
            // A column with no alignment whose header is # or No is centred.
            bool center = align == "center" || (string.IsNullOrEmpty(align) && (col.Header?.Trim() == "#" || string.Equals(col.Header?.Trim(), "No", StringComparison.OrdinalIgnoreCase)));
            float lineY = topY;
            int end = (int)System.Math.Min((long)fromLine + count, layout.Lines.Count);
            for (int i = fromLine; i < end; i++)
            {
                var l = layout.Lines[i];
                // The baseline advances before drawing: the first line by its size and later lines
                // by 1.2 times theirs, the same as CellLinesHeight, so the drawn text matches the
                // measured height.
                lineY += i == fromLine ? l.MaxSize : l.MaxSize * 1.2f;
                if (l.Pieces.Count == 0) continue;
                // Centred lines ignore padding, right-aligned lines subtract PaddingRight, and
                // left-aligned lines add PaddingLeft.
                float x = center ? cellX + (colWidth - l.Width) / 2f
                    : align == "right" ? (float)(cellX + colWidth - l.Width - col.PaddingRight)
                    : (float)(cellX + col.PaddingLeft);
                foreach (var p in l.Pieces)
                {
                    using var blob = CreateTextBlob(p.Text, p.Style.Font, p.Style.Paint);
                    canvas.DrawText(blob, x, lineY, p.Style.Paint);
                    if (p.Style.Underline || p.Style.Strikeout)
                    {
                        using var decoPaint = new SKPaint { Color = p.Style.Paint.Color, Style = SKPaintStyle.Stroke, StrokeWidth = System.Math.Max(1, p.Style.Size / 15), IsAntialias = true };
                        // Decoration starts after a leading space so the gap is not underlined.
                        // The underline sits 0.12 of the size below the baseline, and the
                        // strikeout 0.30 of the size above it.
                        float leadingSpaceW = p.Text.StartsWith(" ") ? p.Style.Font.MeasureText(" ") : 0;
                        float decoY = p.Style.Underline ? lineY + p.Style.Size * 0.12f : lineY - p.Style.Size * 0.30f;
                        canvas.DrawLine(x + leadingSpaceW, decoY, x + p.Width, decoY, decoPaint);
                    }
                    x += p.Width;
                }
            }
            return;
        }

        private static async Task<float> RenderTable(SKCanvas canvas, PrintModel print,
            float x, float y, float width, float height, int fontsize)
        {
            // With no columns nothing is drawn and y is reported.
            if (print.tableColumns == null || !print.tableColumns.Any()) return y;

            string tableStateId = GetTablePaginationGroupId(print);
            if (PrintDesignModel._PrintDataTablelList.isSales)
            {
                // For sales data, item thumbnails for every dt1 item are prefetched once before
                // any row renders, when some column uses ItemThumbPath.
                if (print.tableColumns.Any(UsesItemThumb))
                    await SalesDt1Model.PrefetchItemThumbsAsync(
                        PrintDesignModel._PrintDataTablelList.sales.dt1.Select(r => r.ItemID));
            }
            // The state entry is created the first time the table is seen and reused when the
            // element renders again on later pages; RowsCount is captured once, at creation.
            if (!_printedTablesList.Any(x0 => x0.id == tableStateId))
            {
                _printedTablesList.Add(new PrintTableRowsSingle { id = tableStateId, LastRowCount = 0, RowsRemaing = false, RowsCount = PelbeVanPrintHelper.getRowCount(print), indices = new List<int>() });
            }
            var tblState = _printedTablesList.First(x0 => x0.id == tableStateId);

            // Column widths are percentages of the table width. Example: Width 25 on a 400-wide
            // table is 100.
            double widthPercentage = width / 100;
            float currentY = y;
            float tableX = x;
            double maxPaddingTop = print.tableColumns.Any() ? print.tableColumns.Max(c => c.PaddingTop) : 0;
            double maxPaddingBottom = print.tableColumns.Any() ? print.tableColumns.Max(c => c.PaddingBottom) : 0;
            // The base row height is the font size plus the largest top and bottom padding over
            // all columns, plus 6. Example: fontsize 10 with paddings 2 and 3 gives 21.
            float rowHeight = (float)(fontsize + maxPaddingTop + maxPaddingBottom + 6);

            var font = PrintFonts.FromFamily(
                print.font ?? "Arial", SKFontStyle.Bold);
            using var headerFont = new SKFont(font, fontsize, 1f, 0f);
            using var tablePaint = new SKPaint
            {
                Color = ParseColor(print.color),
                IsAntialias = true
            };

            // --- Pre-calculate wrapped header heights ---
            var columnHeaderLines = new List<List<string>>();
            float headerHeight = (float)fontsize;
            foreach (var col in print.tableColumns)
            {
                // Headers wrap within the column width minus padding. The header height is the
                // largest line count times fontsize, and at least fontsize.
                float availableW = (float)(widthPercentage * col.Width) - (float)col.PaddingLeft - (float)col.PaddingRight;
                var lines = WrapText(col.Header ?? "", Math.Max(1, availableW), headerFont, tablePaint);
                columnHeaderLines.Add(lines);
                float hH = lines.Count * fontsize;
                if (hH > headerHeight) headerHeight = hH;
            }

            {
                // Draw table header
                using var headerBgPaint = new SKPaint
                {
                    Color = SKColors.Empty,
                    Style = SKPaintStyle.Fill,
                    IsAntialias = true
                };

                tableX = x;
                for (int ci = 0; ci < print.tableColumns.Count; ci++)
                {
                    var col = print.tableColumns[ci];
                    float colWidth = (float)(widthPercentage * col.Width);
                    var headerLines = columnHeaderLines[ci];

                    canvas.DrawRect(new SKRect(tableX, currentY, tableX + colWidth, currentY + headerHeight), headerBgPaint);

                    if (print.border > 0)
                    {
                        using var borderPaint = new SKPaint
                        {
                            Color = ParseColor(print.color),
                            Style = SKPaintStyle.Stroke,
                            StrokeWidth = print.border,
                            IsAntialias = false
                        };
                        canvas.DrawRect(new SKRect(tableX, currentY, tableX + colWidth, currentY + headerHeight), borderPaint);
                    }

                    // Center the text block vertically within headerHeight
                    float blockH = headerLines.Count(l => !string.IsNullOrEmpty(l)) * fontsize;
                    // The header text is centred vertically. Example: with headerHeight 30, a
                    // one-line header at fontsize 10 gets its baseline at top + 10 + 10 = top +
                    // 20.
                    float startY = currentY + (headerHeight - blockH) / 2f + fontsize; // baseline

                    foreach (var hLine in headerLines)
                    {
                        if (string.IsNullOrEmpty(hLine)) { startY += fontsize; continue; }
                        using var headerBlob = CreateTextBlob(hLine, headerFont, tablePaint);
                        var b = headerBlob.Bounds;
                        // Each header line is centred on its ink bounds.
                        float drawX = tableX + (colWidth - b.Width) / 2f - b.Left;
                        canvas.DrawText(headerBlob, drawX, startY, tablePaint);
                        startY += fontsize;
                    }

                    tableX += colWidth;
                }

                currentY += headerHeight;

                // The header is drawn on every page the table appears on, before any rows.
                int rowsCount = tblState.RowsCount;

                // Handle empty tables
                if (rowsCount == 0)
                {
                    tblState.RowsRemaing = false;
                    // Fill remaining whitespace only when there's no footer
                    bool hasFooterEmpty = print.Footer != null && print.Footer.Data != null && print.Footer.Data.Any();
                    // The fill runs only when there is no footer, the table is not continues, the
                    // box has a height and space is left below the header.
                    if (!hasFooterEmpty && print.rowType != "continues"
                        && height > 0 && currentY < y + height - 0.01f)
                    {
                        DrawTableFillVerticalColumnExtensions(canvas, print, x, currentY, y + height, widthPercentage);
                    }

                    // Draw table border around empty table
                    if (print.border > 0)
                    {
                        using var borderPaint = new SKPaint
                        {
                            Color = ParseColor(print.color),
                            Style = SKPaintStyle.Stroke,
                            StrokeWidth = print.border,
                            IsAntialias = false
                        };
                        // The border reaches at least the box bottom, or 2 units past the header
                        // when the box has no height.
                        float borderEndY = height > 0 ? Math.Max(y + height, currentY + 2) : currentY + 2;
                        canvas.DrawRect(new SKRect(x, y, x + width, borderEndY), borderPaint);
                    }

                    return height > 0 ? Math.Max(currentY, y + height) : currentY;
                }

                // Sort indices if needed
                if (tblState.indices == null || !tblState.indices.Any())
                {
                    // Rows are sorted by PorcItem only for sales dt 1 with more than one row;
                    // indices then maps draw position to source row index.
                    if (print.sortByPorc && PrintDesignModel._PrintDataTablelList.isSales && print.dt == "1" && PrintDesignModel._PrintDataTablelList.sales.dt1.Count > 1)
                    {
                        tblState.indices = PrintDesignModel._PrintDataTablelList.sales.dt1
                            .OrderBy(x => x.PorcItem)
                            .Select(item => item.index)
                            .ToList();
                    }
                }

                string porcPrev = "";
                float contentHeight = headerHeight;
                // slNo resumes at LastRowCount, so on a later page the loop continues from the
                // first row that was not completed.
                int slNo = tblState.LastRowCount;
                while (slNo < rowsCount)
                {
                    int realRowIdx = slNo;
                    if (tblState.indices != null && tblState.indices.Count > slNo)
                    {
                        realRowIdx = tblState.indices[slNo];
                    }

                    // filter must be non-null. A filter prefix selects one PorcItem category; rows
                    // of other categories get zero height but still advance LastRowCount.
                    string porc = (await PelbeVanPrintHelper.dtdata("PorcItem", print.dt, realRowIdx, print)).ToLower();

                    bool shouldRender = true;

                    if (print.filter.ToLower().StartsWith("outsideservice")) { shouldRender = porc == "outsideservice"; }
                    else if (print.filter.ToLower().StartsWith("service")) { shouldRender = porc == "service"; }
                    else if (print.filter.ToLower().StartsWith("good")) { shouldRender = porc == "goods"; }
                    else if (print.filter.ToLower().StartsWith("package")) { shouldRender = porc == "package"; }
                    else if (print.filter.ToLower().StartsWith("product")) { shouldRender = porc == "production"; }

                    // True when this row was split at the bottom of the previous page and is being
                    // resumed.
                    bool isContinuation = tblState.PartialRowSlNo == slNo;
                    // Resume tokens are keyed per table and column so a row split
                    // across pages resumes each cell where it stopped.
                    string cellKeyPrefix = (!string.IsNullOrWhiteSpace(print.uniqueId)
                        ? print.uniqueId
                        : print.GetHashCode().ToString()) + "|";

                    // ---- MEASURE: lay out every cell once ----------
                    var cells = new List<TableCellRender>(print.tableColumns.Count);
                    try
                    {
                        for (int colIdx = 0; colIdx < print.tableColumns.Count; colIdx++)
                        {
                            var col = print.tableColumns[colIdx];
                            var cell = new TableCellRender
                            {
                                Col = col,
                                Key = cellKeyPrefix + colIdx,
                                ColWidth = (float)(widthPercentage * col.Width),
                                Pad = (float)(col.PaddingTop + col.PaddingBottom + 6)
                            };
                            cells.Add(cell);
                            if (!shouldRender) continue;
                            // Reformat numeric column values by the column's own style.
                            string data1Text = col.Data1DB
                                ? PelbeVanPrintHelper.DoubleStyle(await PelbeVanPrintHelper.dtdata(col.Data1, print.dt, realRowIdx, print), col.DoubleStyle)
                                : col.Data1;
                            string data2Text = col.Data2DB
                                ? PelbeVanPrintHelper.DoubleStyle(await PelbeVanPrintHelper.dtdata(col.Data2, print.dt, realRowIdx, print), col.DoubleStyle)
                                : col.Data2;
                            // # prints the draw position plus one, not the source row index.
                            string valueText = col.Value == "#"
                                ? (slNo + 1).ToString()
                                : PelbeVanPrintHelper.DoubleStyle(await PelbeVanPrintHelper.dtdata(col.Value, print.dt, realRowIdx, print), col.DoubleStyle);
                            if (IsTableImageColumn(col))
                            {
                                cell.ImagePath = (await PelbeVanPrintHelper.dtdata(col.Value, print.dt, realRowIdx, print))?.Trim();
                                // Image cells are 44 units tall. On a continuation Skip is 1, so
                                // the image is not drawn again.
                                cell.ImageHeight = 44f;
                                cell.Layout = new CellLayout();
                                cell.Skip = isContinuation ? 1 : 0;
                                cell.Take = 0;
                            }
                            else
                            {
                                foreach (var def in col.CellItems)
                                {
                                    float cw = (float)Math.Max(1, def.Width);
                                    float ch = (float)Math.Max(1, def.Height);
                                    // qrcode is square: collapse a non-square slot
                                    // to its smaller side.
                                    if (string.Equals(def.Kind, "qrcode", StringComparison.OrdinalIgnoreCase))
                                        cw = ch = cw < ch ? cw : ch;
                                    cell.Comps.Add(new CellComp { Def = def, W = cw, H = ch,
                                        Bitmap = await CreateCellComponentBitmapAsync(def, print, realRowIdx, cw, ch) });
                                    // Positions add to the component stacks; anything other than
                                    // above, below or right counts as left.
                                    switch (def.Position)
                                    {
                                        case "above": cell.AboveH += ch + CellCompGap; break;
                                        case "below": cell.BelowH += ch + CellCompGap; break;
                                        case "right": cell.RightW += cw + CellCompGap; cell.SideH = System.Math.Max(cell.SideH, ch); break;
                                        default: cell.LeftW += cw + CellCompGap; cell.SideH = System.Math.Max(cell.SideH, ch); break;
                                    }
                                }
                                // The text width is the column width minus padding, minus the
                                // widths of the side components.
                                float textWidth = (float)(cell.ColWidth - col.PaddingLeft - col.PaddingRight) - cell.LeftW - cell.RightW;
                                cell.Layout = LayoutTableCell(print, col, data1Text, valueText, data2Text, textWidth, fontsize);
                                // A cell with components and no text draws only the components.
                                cell.TextEmpty = cell.Comps.Count > 0 && cell.Layout.Lines.All(l => l.Pieces.Count == 0);

                                // Resume offset comes from the per-cell store of a
                                // row that was split across pages.
                                cell.Skip = isContinuation && tblState.PartialLines.TryGetValue(cell.Key, out int storedLineOff)
                                    ? Math.Min(storedLineOff, cell.Layout.Lines.Count)
                                    : 0;
                                // Take covers every line from the resume point to the end.
                                cell.Take = cell.Layout.Lines.Count - cell.Skip;
                            }
                        }

                        // ---- MEASURE: row height = tallest slice ----
                        float thisRowHeight = shouldRender ? rowHeight : 0f;
                        // The row height is the larger of the base height and the tallest cell
                        // slice plus its Pad. Filtered-out rows start at 0.
                        foreach (var cell in cells)
                        {
                            if (!string.IsNullOrEmpty(cell.ImagePath) && cell.Skip == 0)
                                thisRowHeight = Math.Max(thisRowHeight, cell.Pad + cell.ImageHeight);
                            else if (cell.Layout != null)
                                thisRowHeight = Math.Max(thisRowHeight, cell.Pad + CellContentHeight(cell, cell.Skip, cell.Take));
                        }

                        // ---- PAGE-FIT: if the row overflows, fit each cell's lines to
                        // the page and carry the rest to the next one. ----
                        bool splitRow = false;
                        // The fit check applies only to paged tables with a box height.
                        // contentHeight starts at headerHeight and grows with every row, and a row
                        // overflows when contentHeight plus the row height passes height -
                        // headerHeight.
                        if (print.rowType != "continues" && height > 0)
                        {
                            float limitForPage = height - headerHeight;
                            if (contentHeight + thisRowHeight > limitForPage)
                            {
                                float availH = limitForPage - contentHeight;
                                bool emptyPage = contentHeight <= headerHeight + 0.01f;
                                int fitLines = 0;
                                var fit = new int[cells.Count];
                                for (int k = 0; k < cells.Count; k++)
                                {
                                    var cell = cells[k];
                                    if (cell.Layout == null) continue;
                                    // Lines are counted one at a time until the next one would
                                    // push the cell past the space that is left.
                                    int f = 0;
                                    while (f < cell.Take && cell.Pad + CellContentHeight(cell, cell.Skip, f + 1) <= availH) f++;
                                    fit[k] = f;
                                    fitLines += f;
                                }

                                // Never strand fewer than 2 lines of a cell on either
                                // side of a split; otherwise carry the whole row.
                                if (!emptyPage)
                                {
                                    for (int k = 0; k < cells.Count; k++)
                                    {
                                        var cell = cells[k];
                                        if (cell.Layout == null) continue;
                                        if (fit[k] >= cell.Take) continue;
                                        // Example: a cell with 6 lines left where 5 fit is cut to
                                        // 4, which carries 2 to the next page. If only 1 line
                                        // fits, fitLines becomes 0 and the whole row moves on.
                                        int f = Math.Min(fit[k], cell.Take - 2);
                                        if (f < 2)
                                        {
                                            fitLines = 0;
                                            break;
                                        }
                                        fitLines -= fit[k] - f;
                                        fit[k] = f;
                                    }
                                }

                                if (fitLines == 0 && emptyPage)
                                {
                                    // Not even one line fits on a fresh page: force one
                                    // line per cell so the table always advances.
                                    for (int k = 0; k < cells.Count; k++)
                                        if (cells[k].Layout != null && cells[k].Take > 0) { fit[k] = 1; fitLines++; }
                                }
                                // Nothing fits on a page that already has rows: the loop stops
                                // with RowsRemaing set, so this row starts the next page.
                                if (fitLines == 0)
                                {
                                    tblState.RowsRemaing = true;
                                    break;
                                }

                                thisRowHeight = rowHeight;
                                for (int k = 0; k < cells.Count; k++)
                                {
                                    var cell = cells[k];
                                    if (cell.Layout == null) continue;
                                    if (fit[k] < cell.Take)
                                        splitRow = true; // an element still flows on
                                    cell.Take = fit[k];
                                    thisRowHeight = Math.Max(thisRowHeight, cell.Pad + CellContentHeight(cell, cell.Skip, cell.Take));
                                }
                                // A split row stretches to the rest of the page so its cell
                                // borders reach the page bottom.
                                if (splitRow)
                                    thisRowHeight = Math.Max(thisRowHeight, availH);
                            }
                        }

                        // Group header line before the first row of each item group
                        // when rows are sorted by group.
                        if (tblState.indices != null && tblState.indices.Any() && !isContinuation)
                        {
                            // A PorcItem heading with a rule above it comes before the first row
                            // of each group. It needs fontsize x 1.2, and if that overflows the
                            // page the loop stops and the row waits for the next page.
                            string groupPorc = (await PelbeVanPrintHelper.dtdata("PorcItem", print.dt, realRowIdx, print)).ToUpper();
                            if (porcPrev.ToUpper() != groupPorc && print.sortByPorc)
                            {
                                porcPrev = groupPorc;

                                // Check if this header row fits on the current page
                                float extraH = fontsize * 1.2f;
                                if (print.rowType != "continues" && height > 0)
                                {
                                    // Only on the table's first page does the limit subtract the
                                    // header height.
                                    float limitForPage = height - (tblState.LastRowCount == 0 ? headerHeight : 0);
                                    if (contentHeight + extraH > limitForPage)
                                    {
                                        tblState.RowsRemaing = true;
                                        break;
                                    }
                                }

                                using var hBorder = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true };
                                canvas.DrawLine(x, currentY, x + width, currentY, hBorder);

                                using var hFont = new SKFont(PrintFonts.FromFamily(print.font ?? "Arial", null), fontsize, 1f, 0f);
                                using var hPaint = new SKPaint { Color = ParseColor(print.color), IsAntialias = true };
                                float hX = x;
                                // addDb chooses the heading alignment: center, right, or left when
                                // unset.
                                if (print.addDb?.ToLower() == "center")
                                {
                                    hFont.MeasureText(porcPrev, out var hR, null);
                                    hX = x + (width - hR.Width) / 2f;
                                }
                                else if (print.addDb?.ToLower() == "right")
                                {
                                    hFont.MeasureText(porcPrev, out var hR, null);
                                    hX = x + width - hR.Width;
                                }
                                canvas.DrawText(porcPrev, hX, currentY + fontsize, hFont, hPaint);

                                currentY += extraH;
                                contentHeight += extraH;
                            }
                        }

                        // ---- DRAW: cell borders, slices, components ----
                        tableX = x;
                        foreach (var cell in cells)
                        {
                            var col = cell.Col;
                            float colWidth = cell.ColWidth;

                            // Image cells draw only on the slice that starts the row.
                            if (!string.IsNullOrEmpty(cell.ImagePath) && cell.Skip == 0)
                            {
                                if (col.BorderLeft > 0 || col.BorderTop > 0 || col.BorderRight > 0 || col.BorderBottom > 0)
                                {
                                    using var cellBorder = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = false };
                                    if (col.BorderLeft > 0) canvas.DrawLine(tableX, currentY, tableX, currentY + thisRowHeight, cellBorder);
                                    if (col.BorderTop > 0) canvas.DrawLine(tableX, currentY, tableX + colWidth, currentY, cellBorder);
                                    if (col.BorderRight > 0) canvas.DrawLine(tableX + colWidth, currentY, tableX + colWidth, currentY + thisRowHeight, cellBorder);
                                    if (col.BorderBottom > 0) canvas.DrawLine(tableX, currentY + thisRowHeight, tableX + colWidth, currentY + thisRowHeight, cellBorder);
                                }
                                DrawTableCellImage(canvas, cell.ImagePath, tableX, currentY, thisRowHeight, col, colWidth);
                            }
                            else if (cell.Layout != null)
                            {
                                if (col.BorderLeft > 0 || col.BorderTop > 0 || col.BorderRight > 0 || col.BorderBottom > 0)
                                {
                                    using var cellBorder = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = false };
                                    if (col.BorderLeft > 0) canvas.DrawLine(tableX, currentY, tableX, currentY + thisRowHeight, cellBorder);
                                    if (col.BorderTop > 0) canvas.DrawLine(tableX, currentY, tableX + colWidth, currentY, cellBorder);
                                    if (col.BorderRight > 0) canvas.DrawLine(tableX + colWidth, currentY, tableX + colWidth, currentY + thisRowHeight, cellBorder);
                                    if (col.BorderBottom > 0) canvas.DrawLine(tableX, currentY + thisRowHeight, tableX + colWidth, currentY + thisRowHeight, cellBorder);
                                }

                                // Text starts 3 units plus PaddingTop below the row top, which is
                                // half of the 6 extra units included in Pad.
                                float lineY = (float)(currentY + 3 + col.PaddingTop);
                                // The head components come with the slice holding the first line,
                                // and AboveH pushes the text down by the upper band.
                                bool drawHead = cell.Skip == 0 && cell.Take > 0;
                                if (drawHead) lineY += cell.AboveH;
                                if (!cell.TextEmpty)
                                    DrawTableCellLayout(canvas, cell.Layout, col, tableX + cell.LeftW, colWidth - cell.LeftW - cell.RightW, lineY, cell.Skip, cell.Take);
                                // The tail components come only with the slice that ends at the
                                // last line.
                                bool drawTail = cell.Take > 0 && cell.Skip + cell.Take >= cell.Layout.Lines.Count;
                                DrawCellComponents(canvas, cell, tableX, lineY, drawHead, drawTail,
                                    cell.TextEmpty ? 0f : CellLinesHeight(cell.Layout, cell.Skip, cell.Take));
                            }
                            tableX += colWidth;
                        }

                        currentY += thisRowHeight;
                        contentHeight += thisRowHeight;

                        if (splitRow)
                        {
                            // Remember where each cell resumes on the next page.
                            tblState.PartialRowSlNo = slNo;
                            foreach (var cell in cells)
                            {
                                if (cell.Layout == null) continue;
                                // The resume offset for each cell is the first line that has not
                                // been drawn.
                                tblState.PartialLines[cell.Key] = cell.Skip + cell.Take;
                            }
                            tblState.RowsRemaing = true;
                            // break leaves LastRowCount at this row, so the next page resumes it
                            // as a continuation.
                            break;
                        }

                        // Row completed
                        tblState.PartialRowSlNo = -1;
                        tblState.PartialLines.Clear();

                        // The row is complete; RowsRemaing clears once the last row is done.
                        tblState.LastRowCount = slNo + 1;
                        if (tblState.LastRowCount >= tblState.RowsCount)
                        {
                            tblState.RowsRemaing = false;
                        }
                    }
                    finally
                    {
                        // Layouts and component bitmaps are rebuilt for each row and page, and
                        // disposed here even when the loop breaks.
                        foreach (var cell in cells)
                        {
                            cell.Layout?.Dispose();
                            foreach (var comp in cell.Comps)
                                comp.Bitmap?.Dispose();
                        }
                    }

                    slNo++;
                }

                // Any row not yet completed, including one held back by a page break, keeps the
                // table asking for another page.
                if (tblState.LastRowCount < tblState.RowsCount)
                {
                    tblState.RowsRemaing = true;
                }

                // Fill remaining vertical space for standard tables
                // (Skip if there's a footer — it fills the remaining space)
                bool hasFooterAfterRows = print.Footer != null && print.Footer.Data != null && print.Footer.Data.Any();
                if (!tblState.RowsRemaing && !hasFooterAfterRows && print.rowType != "continues"
                    && height > 0 && currentY < y + height - 0.01f)
                {
                    DrawTableFillVerticalColumnExtensions(canvas, print, x, currentY, y + height, widthPercentage);
                }

                float headerEndY = currentY;

                // Pagination indicator if rows remaining
                if (tblState.RowsRemaing && print.rowType != "continues")
                {
                    // The 12-unit notice sits 5 units below the last row, and currentY moves just
                    // past it so the border encloses it.
                    int indicatorFontSize = 12;
                    var indicatorFont = PrintFonts.FromFamily(print.font ?? "Arial", SKFontStyle.Normal);
                    using var indicatorP = new SKFont(indicatorFont, indicatorFontSize, 1f, 0f);
                    using var indPaint = new SKPaint { Color = ParseColor(print.color), IsAntialias = true };
                    float gap = 5f;
                    float indTextY = headerEndY + gap + indicatorFontSize;
                    canvas.DrawText("Continued on Next Page...", x, indTextY, indicatorP, indPaint);
                    currentY = indTextY + indicatorFontSize * 0.3f;
                }

                // Footer - Only if no rows remaining and footer hasn't been rendered yet
                if (!tblState.RowsRemaing && !tblState.FooterRendered)
                {
                    // The footer renders once, on the page where the last row finished;
                    // FooterRendered blocks a repeat when the element is drawn again.
                    if (print.Footer != null && print.Footer.Data != null && print.Footer.Data.Any())
                    {
                        // Paged tables place footer items relative to the topmost item, so the
                        // footer starts right under the rows; continues tables add the stored y as
                        // it is. Example: items at y 500 and 520 with currentY 300 land at 300 and
                        // 320.
                        bool isContinuation = print.rowType != "continues";
                        float firstPrintY = 0f;
                        if (isContinuation && print.Footer.Data.Any())
                        {
                            firstPrintY = print.Footer.Data.Min(f => f.y);
                        }

                        float currentMaxPageEndY = currentY;
                        float absoluteMaxEndY = currentY;

                        // Footer items are drawn top-to-bottom, left-to-right.
                        var footerItems = print.Footer.Data.OrderBy(f => f.y).ThenBy(f => f.x).ToList();

                        // Items whose value resolves to zero are hidden, and the rows
                        // they leave empty are collapsed.
                        var hiddenFooterItems = new HashSet<PrintModel>();
                        foreach (var fi in footerItems)
                            if (await PelbeVanPrintHelper.ShouldHideIfZero(fi, 0)) hiddenFooterItems.Add(fi);
                        // Example: rows at 0, 20 and 40 with the row at 20 fully hidden give the
                        // span (20, 40), so the row at 40 moves up by 20.
                        var hideZeroSpans = FooterHideZeroSpans(footerItems, hiddenFooterItems);

                        foreach (var print1 in footerItems)
                        {
                            if (hiddenFooterItems.Contains(print1)) continue;
                            float x1 = print1.x;
                            // Line elements use their doubled y for the collapse lookup, the same
                            // scale FooterHideZeroSpans used for visible rows.
                            float y1 = print1.y - FooterHideZeroCollapse(hideZeroSpans, FooterRowY(print1));
                            float h1 = print1.h;
                            float w1 = print1.w;
                            int fs1 = print1.fontsize > 0 ? print1.fontsize : fontsize;

                            float printY1;
                            if (isContinuation)
                            {
                                printY1 = currentY + (y1 - firstPrintY);
                            }
                            else
                            {
                                printY1 = currentY + y1;
                            }

                            float renderX = x + x1;
                            float renderY = printY1;
                            float renderEnd = 0f;
                            if (IsLineElement(print1))
                            {
                                // RenderLine doubles both values, so x is halved and Y is the
                                // midpoint of the placed Y and the stored y.
                                renderX = x1 + x / 2f;
                                renderY = (printY1 + print1.y) / 2f;
                            }
                            renderEnd = await RenderElement(canvas, print1, 0, renderX, renderY, w1, h1, fs1);

                            if (renderEnd > currentMaxPageEndY) currentMaxPageEndY = renderEnd;

                            // The bottom is estimated from the box height, or from the font size
                            // when there is none, in case the renderer reports less.
                            float actualEndY = renderY + (h1 > 0 ? h1 : System.Math.Max(fs1, 1));
                            if (actualEndY > absoluteMaxEndY) absoluteMaxEndY = actualEndY;
                        }

                        // The table continues from the lower of the reported and estimated footer
                        // bottoms.
                        currentY = System.Math.Max(currentMaxPageEndY, absoluteMaxEndY);
                        tblState.FooterRendered = true;
                    }
                }

                // Draw table outer border around entire table.
                if (print.border > 0)
                {
                    using var borderPaint = new SKPaint
                    {
                        Color = ParseColor(print.color),
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = print.border,
                        IsAntialias = false
                    };
                    // The outer border runs from the table top to the box bottom or just past the
                    // content, whichever is lower.
                    float borderEndY = height > 0 ? Math.Max(y + height, currentY + 2) : currentY + 2;
                    canvas.DrawRect(new SKRect(x, y, x + width, borderEndY), borderPaint);
                }

                return height > 0 ? Math.Max(currentY, y + height) : currentY;
            }
        }

        // Returns true for elements that should be rendered as horizontal/vertical lines
        private static bool IsLineElement(PrintModel print)
        {
            return string.Equals(print.datatype, "line", StringComparison.OrdinalIgnoreCase);
        }

        // Design row of a footer item; line elements are stored at half scale.
        private static float FooterRowY(PrintModel print)
        {
            return IsLineElement(print) ? print.y * 2f : print.y;
        }

        // Vertical spans left empty by hidden footer rows: each span runs from a
        // fully hidden row to the next visible row below it.
        private static List<(float Start, float End)> FooterHideZeroSpans(List<PrintModel> items, HashSet<PrintModel> hidden)
        {
            var spans = new List<(float Start, float End)>();
            if (hidden.Count == 0) return spans;

            // Visible rows include line elements at doubled y. Hidden line elements never open a
            // span, and a row that has any visible non-line item is not treated as hidden.
            var visibleRows = items.Where(f => !hidden.Contains(f))
                .Select(FooterRowY)
                .Distinct()
                .OrderBy(v => v)
                .ToList();

            var hiddenRows = items.Where(f => hidden.Contains(f) && !IsLineElement(f))
                .Select(f => (float)f.y)
                .Distinct()
                .Where(r => !items.Any(f => !hidden.Contains(f) && !IsLineElement(f) && f.y == r))
                .OrderBy(r => r);

            foreach (var row in hiddenRows)
            {
                int next = visibleRows.FindIndex(v => v > row);
                // A hidden row with no visible row below it is not collapsed.
                if (next < 0) continue;
                float nextRow = visibleRows[next];
                // A hidden row that starts inside the previous span extends it. Example: with rows
                // at 20 and 30 hidden and 40 visible, the span stays (20, 40), so the collapse is
                // 20, not 30.
                if (spans.Count > 0 && row < spans[^1].End)
                    spans[^1] = (spans[^1].Start, System.Math.Max(spans[^1].End, nextRow));
                else
                    spans.Add((row, nextRow));
            }
            return spans;
        }

        // Total height removed above a footer row by hidden spans.
        private static float FooterHideZeroCollapse(List<(float Start, float End)> spans, float rowY)
        {
            float collapse = 0f;
            foreach (var span in spans)
            {
                // Only spans that end at or above the row count toward its collapse.
                if (span.End <= rowY) collapse += span.End - span.Start;
            }
            return collapse;
        }

        // Helper: extend the left/right borders of columns marked FillVertically
        // through the remaining whitespace below the data rows.
        private static void DrawTableFillVerticalColumnExtensions(SKCanvas canvas, PrintModel print,
            float tableX, float fromY, float toY, double widthPercentage)
        {
            // Nothing is drawn when less than 0.01 of space remains.
            if (toY <= fromY + 0.01f) return;

            if (print.tableColumns != null && print.tableColumns.Count > 0)
            {
                float cx = tableX;
                foreach (var col in print.tableColumns)
                {
                    float w = (float)(widthPercentage * col.Width);
                    // Columns that are not filled still advance x, so later columns line up with
                    // the rows above.
                    if (!col.FillVertically)
                    {
                        cx += w;
                        continue;
                    }

                    using var colPaint = new SKPaint
                    {
                        Color = SKColors.Black,
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = 1f,
                        IsAntialias = false
                    };

                    if (col.BorderLeft > 0)
                        canvas.DrawLine(cx, fromY, cx, toY, colPaint);

                    if (col.BorderRight > 0)
                        canvas.DrawLine(cx + w, fromY, cx + w, toY, colPaint);

                    cx += w;
                }
            }
        }
    


















}
}

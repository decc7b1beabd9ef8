/*
 * Builds PDF documents from a JSON print design with SkiaSharp. CreatePdfDocument and
 * CreateBarcodePdfDocument deserialize a PrintModelList, open an SKDocument over a MemoryStream
 * and draw the design's elements once per record or label through RenderElement. RenderElement
 * picks a renderer by datatype: text, image, barcode, QR, line, table, dynamic or list. Each
 * renderer returns the Y of its bottom edge, and the page loops use it to stack relatively placed
 * elements. Shared static state links the passes: PrintDataModel.cx selects the current record,
 * PrintDesignModel.LastY1 carries the flow position, and _printedTablesList keeps per-table row
 * progress so a table can continue on the next page. Text is word-wrapped, and Arabic and several
 * Indic scripts go through typeface fallback and HarfBuzz shaping into text blobs.
 */
using DeviceId;
using QRCoder;
using ZendeRix.Constants;
using ZendeRix.Models;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace ZendeRix.cs
{
   /// <summary>
   /// All members are static, so the table progress list and the record index in PrintDataModel are
   /// shared by every caller in the process; one document build should finish before the next one
   /// starts.
   /// </summary>
   public static class PrintDocumentBuilder
   {
      /// <summary>
      /// Groups a page number, the lowest Y reached on that page and the elements placed on it.
      /// </summary>
      private class PageRenderInfo
      {
         public int PageNo { get; set; }
         public float MaxY { get; set; }
         public List<ElementRenderInfo> Elements { get; set; } = new List<ElementRenderInfo>();
      }

      /// <summary>
      /// Pairs one print element with a resolved position, size and font size.
      /// </summary>
      private class ElementRenderInfo
      {
         public ZendeRix.Models.PrintDesignModel.PrintModel Print { get; set; }
         public float X { get; set; }
         public float Y { get; set; }
         public float W { get; set; }
         public float H { get; set; }
         public int FontSize { get; set; }
      }
      /// <summary>
      /// Row progress for each table drawn in the current build, keyed by PrintTableRowsSingle.id.
      /// RenderTable adds and updates entries, and the page loops read RowsRemaing to decide
      /// whether another page is needed. Because it is static and survives between builds, each
      /// entry point clears it before drawing; without that, progress left by a previous document
      /// would make a new table resume mid-way or believe rows remain.
      /// </summary>
      private static List<PrintTableRowsSingle> _printedTablesList = new List<PrintTableRowsSingle>();

      /// <summary>
      /// Set by RenderList while it renders a bordered table child that shares the list with
      /// siblings, and cleared again in a finally block once that child returns. ThreadStatic gives
      /// each thread its own copy of the flag.
      /// </summary>
      [ThreadStatic]
      private static bool _tableSkipBorderForListExtended;


      /// <summary>
      /// Returns the PDF bytes and the model used, or (null, null) when no model is passed and the
      /// JSON is not valid. A model passed in takes precedence over the JSON. "continues" layouts
      /// go to CreatePdfDocumentContinues; all others are drawn page by page, one pass over Data
      /// per loop iteration, with last-page elements drawn after the loop. PrintDataModel.cx is not
      /// reset here, so rendering starts from whatever record index it already holds.
      /// </summary>
      public static async Task<(byte[], ZendeRix.Models.PrintDesignModel.PrintModelList)> CreatePdfDocument(string jsonx, ZendeRix.Models.PrintDesignModel.PrintModelList? printModelList = null)
      {
         // Cleared before any early return so table state from an earlier document cannot leak
         // into this one.
         _printedTablesList.Clear();
         if (printModelList == null && ZendeRixHelper.IsValidJson(jsonx))
         {
            printModelList = JsonConvert.DeserializeObject<ZendeRix.Models.PrintDesignModel.PrintModelList>(jsonx);
         }
         if (printModelList == null)
         {
            return (null, null);
         }
         // Continuous layouts need a page height measured from the content, which the paged path
         // below cannot give, so they take a separate route.
         if (printModelList.PageType == "continues")
         {
            return await CreatePdfDocumentContinues(printModelList);
         }

         // The document writes into ms; the inner using disposes doc before ms, and ms.ToArray is
         // read only after doc.Close has flushed the PDF.
         using (MemoryStream ms = new MemoryStream())
         using (SKDocument doc = SKDocument.CreatePdf(ms))
         {
            float maxY = 0;
            int pageNo = 0;
            int i = 0;

            // Treat page bottom as scroll: previous element's bottom edge defines Y for next elements.
            // Do not round; keep fractional Y so the next element's top = exact previous bottom.
            bool lastElementWasDynamic = false;
            // Largest bottom edge returned by RenderElement on the current page, in
            // margin-relative coordinates.
            float maxYRelative = 0;
            // Anchor values for elements placed after a dynamic element; both are reset to zero
            // whenever a new page starts.
            float dynamicElementY1 = 0;
            float dynamicElementMaxY = 0;

            // StartPage throws InvalidOperationException when PageWidth or PageHeight is not
            // positive, so a bad design fails before any element is drawn.
            var canvas = StartPage(doc, printModelList, pageNo, out var pageHeight);
            float marginLeft = PrintBulid.mm2pix(printModelList.marginLeft);
            float marginTop = PrintBulid.mm2pix(printModelList.marginTop);
            // After this translate every element coordinate is relative to the top-left margin
            // corner; each canvas returned by StartPage needs the same translate, which is why it
            // is repeated after every StartPage call below.
            canvas.Translate(marginLeft, marginTop);

            // Each iteration draws one record onto one page. The loop ends when the record index
            // has passed the end of the data and no table has rows left, after one pass for
            // single-row designs with nothing pending, or at the iteration cap.
            while (true)
            {
               // For multi-record designs the source is chosen in order: sales list, then sticker
               // table, then dt1. Once cx is past its last row the loop stops, unless a table
               // still has rows pending. Example: a sales list with 3 rows and cx 3 gives 2 < 3,
               // so the build ends if nothing remains.
               if (printModelList.Rows != 1)
               {
                  var hasRemaining = _printedTablesList.Any(t => t.RowsRemaing);
                  bool shouldExit = false;

                  if (ZendeRix.Models.PrintDesignModel._PrintDataTablelList.isSales &&
                      ZendeRix.Models.PrintDesignModel._PrintDataTablelList.sales.dt1.Count - 1 < ZendeRix.Models.PrintDataModel.cx)
                  {
                     if (!hasRemaining)
                     {
                        shouldExit = true;
                     }
                  }
                  else if (ZendeRix.Models.PrintDesignModel._PrintDataTablelList.isBarcode &&
                           ZendeRix.Models.PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count - 1 < ZendeRix.Models.PrintDataModel.cx)
                  {
                     if (!hasRemaining)
                     {
                        shouldExit = true;
                     }
                  }
                  else if (ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1.Rows.Count - 1 < ZendeRix.Models.PrintDataModel.cx && !hasRemaining)
                  {
                     shouldExit = true;
                  }

                  if (shouldExit)
                  {
                     break;
                  }
               }

               // Elements marked lastPage are skipped here and drawn by the loop after the pages.
               foreach (var print in printModelList.Data)
               {
                  if (print.lastPage) continue; // Last-page elements are rendered after the loop

                  // On fixed-size pages, once the flow position LastY1 passes PageHeight a new
                  // page is started before this element. An absolutely placed element (y > 0 with
                  // y1 == 0) keeps its spot on the current page instead. Starting a page resets
                  // the flow so relative elements begin again at the top margin.
                  if (PrintDesignModel.LastY1 > printModelList.PageHeight && printModelList.PageType == "fixedsize")
                  {
                     if (print.y > 0 && print.y1 == 0)
                     {

                     }
                     else
                     {
                        canvas = StartPage(doc, printModelList, ++pageNo, out pageHeight);
                        canvas.Translate(marginLeft, marginTop);
                        maxYRelative = 0;
                        PrintDesignModel.LastY1 = 0; // Continuous as in XAML: next element directly after prev
                        lastElementWasDynamic = false;
                        dynamicElementY1 = 0;
                        dynamicElementMaxY = 0;
                     }
                  }
                  float x = print.x;
                  float y = print.y;
                  float w = print.w;
                  float h = print.h;
                  int fs = print.fontsize;

                  if (lastElementWasDynamic)
                  {
                     maxYRelative = PrintDesignModel.LastY1;
                  }

                  // A zero y with a non-zero y1 places the element y1 below the previous element's
                  // bottom, read from LastY1; any other combination uses y as an absolute
                  // position. Example: LastY1 120 and y1 8 give y = 128.
                  if (print.y == 0 && print.y1 != 0)
                  {
                     if (lastElementWasDynamic)
                     {
                        // If last element was dynamic, anchor to Dynamic element's TOP, then add y1 offset
                        y = dynamicElementY1 + dynamicElementMaxY + print.y1;
                     }
                     else
                     {
                        // XAML newline: Margin.Top = Prev.Bottom + y1 with no extra margins
                        y = print.y1 + PrintDesignModel.LastY1;
                     }
                  }
                  else
                  {
                     y = print.y;
                  }

                  // Next-page overrides
                  if (print.firstPage && pageNo > 0)
                     continue;

                  // On pages after the first, the NextPage values replace position and size. An
                  // override of 0 is ignored when the first-page value is non-zero, so 0 means
                  // keep the value. Example: y 40 with yNextPage 0 stays 40, and with yNextPage 15
                  // becomes 15. Elements marked firstPage were skipped just above.
                  if (pageNo > 0)
                  {
                     x = print.xNextPage.HasValue ? ((print.xNextPage.Value == 0 && x != 0 ? x : print.xNextPage.Value)) : x;
                     y = print.yNextPage.HasValue ? ((print.yNextPage.Value == 0 && y != 0 ? y : print.yNextPage.Value)) : y;
                     w = print.wNextPage.HasValue ? ((print.wNextPage.Value == 0 && w != 0 ? w : print.wNextPage.Value)) : w;
                     h = print.hNextPage.HasValue ? ((print.hNextPage.Value == 0 && h != 0 ? h : print.hNextPage.Value)) : h;
                  }

                  // RenderElement returns the element's bottom edge in the same margin-relative
                  // coordinates that were passed in.
                  float elementY = await RenderElement(canvas, print, pageNo, x, y, w, h, fs);

                  maxYRelative = elementY > maxYRelative ? elementY : maxYRelative;

                  // Ensure the continuous page height is at least the bottom of all elements (includes marginTop)
                  if (printModelList.PageType == "continues")
                  {
                     float absoluteBottom = elementY + marginTop;
                     maxY = (absoluteBottom > maxY) ? absoluteBottom : maxY;
                  }
               }

               // Sampled after the pass, because RenderTable updates RowsRemaing while drawing.
               var isRemaing = _printedTablesList.Any(t => t.RowsRemaing);
               bool isExists = false;
               // Whether another record follows the current cx, tested before cx moves on.
               if (printModelList.Rows != 1)
               {
                  // Strict comparisons against the index that was just drawn. Example: dt1 with 3
                  // rows and cx 1 gives 2 > 1, so another record exists; with cx 2 it gives 2 > 2,
                  // which is false.
                  if (ZendeRix.Models.PrintDesignModel._PrintDataTablelList.isSales &&
                      ZendeRix.Models.PrintDesignModel._PrintDataTablelList.sales.dt1.Count - 1 > ZendeRix.Models.PrintDataModel.cx)
                  {
                     isExists = true;
                  }
                  else if (ZendeRix.Models.PrintDesignModel._PrintDataTablelList.isBarcode &&
                           ZendeRix.Models.PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count - 1 > ZendeRix.Models.PrintDataModel.cx)
                  {
                     isExists = true;
                  }
                  else if (ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1.Rows.Count - 1 > ZendeRix.Models.PrintDataModel.cx)
                  {
                     isExists = true;
                  }
               }

               // A single-row design stops after one pass unless a table overflowed. In that case
               // the same elements are drawn again on a new page, and each table resumes from its
               // saved LastRowCount.
               if (printModelList.Rows == 1 && !isRemaing)
               {
                  break; // single-row report done
               }

               // Count-based pagination fallback
               if (isExists)
               {
                  // cx advances only when another record exists, so a page added only to continue
                  // a table draws the same record again.
                  ZendeRix.Models.PrintDataModel.cx++;
               }

               // The cap is 10 iterations when the Debug setting is on and 100 otherwise; the loop
               // also stops when no record follows and no table has rows pending.
               if (++i == (ZendeRix.Models.SettingsModel._PelbevanSet.Debug ? 10 : 100) || !(isExists || isRemaing))
                  break;

               // A new page for the next record or for table continuation, with the flow position
               // and dynamic anchors reset to the top margin.
               canvas = StartPage(doc, printModelList, ++pageNo, out pageHeight);
               canvas.Translate(marginLeft, marginTop);
               // Keep screen semantics: elements are statically positioned; reset at page start
               PrintDesignModel.LastY1 = 0; // reset for continuous flow
               dynamicElementY1 = 0;
               dynamicElementMaxY = 0;
            }

            // Ensure print the last page items in a correct location after all middle pages are completed
            if (printModelList.AdditionalLastPage)
            {
               // With AdditionalLastPage the last-page elements get a page of their own that
               // starts at the top margin; otherwise they are drawn on the final page, continuing
               // from its current LastY1.
               canvas = StartPage(doc, printModelList, ++pageNo, out pageHeight);
               canvas.Translate(marginLeft, marginTop);
               // Keep screen semantics: elements flow from top; do not jump by PageHeight
               PrintDesignModel.LastY1 = 0; // reset for continuous flow
            }

            foreach (var print in printModelList.Data)
            {
               // Only the elements skipped in the main loop are drawn here, using the same
               // relative-placement rule and the page number reached at the end.
               if (print.lastPage)
               {
                  float x = (float)print.x;
                  float y = print.y;
                  float w = (float)print.w;
                  float h = (float)print.h;
                  int fs = print.fontsize;

                  // Same relative rule for last-page elements:
                  // if y==0 and y1!=0, anchor to previous element's BOTTOM (Margin semantics)
                  if (print.y == 0 && print.y1 != 0)
                  {
                     // lastElementWasDynamic is false from the start of this method and is not set
                     // to true in it, so the relative case here uses y1 + LastY1.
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
                  float elementY = await RenderElement(canvas, print, pageNo, x, y, w, h, fs);
                  maxYRelative = elementY > maxYRelative ? elementY : maxYRelative;
               }
            }

            // Close finishes the PDF into ms; ToArray reads the finished bytes only after this
            // call.
            doc.Close();
            return (ms.ToArray(), printModelList);
         }
      }

      /// <summary>
      /// Lays barcode labels out in a grid. Each page holds tt rows of Rows labels, and each label
      /// draws every design element offset by its cell and consumes one sticker record through cx.
      /// With test set, cx does not advance, so every label shows the same record. Returns (null,
      /// null) for invalid JSON or a null model, and resets cx to 0 when done.
      /// </summary>
      public static async Task<(byte[], ZendeRix.Models.PrintDesignModel.PrintModelList?)> CreateBarcodePdfDocument(string jsonx, bool test = false)
      {
         if (!ZendeRixHelper.IsValidJson(jsonx))
         {
            return (null, null);
         }
         ZendeRix.Models.PrintDesignModel.PrintModelList? mainPrintModeltList = JsonConvert.DeserializeObject<ZendeRix.Models.PrintDesignModel.PrintModelList>(jsonx);
         if (mainPrintModeltList == null)
         {
            return (null, null);
         }

         _printedTablesList.Clear();
         // Labels start at the first sticker record whatever index an earlier build left behind.
         ZendeRix.Models.PrintDataModel.cx = 0;

         using (MemoryStream ms = new MemoryStream())
         using (SKDocument doc = SKDocument.CreatePdf(ms))
         {
            float maxY = 0;
            // Starts at -1 because StartPage receives ++pageNo, so the first page is numbered 0.
            int pageNo = -1;
            int pageRowNo = 0;
            int pageColNo = 1;

            // On fixed-size pages the page count is derived from the sticker count; any other page
            // type keeps a single page.
            if (mainPrintModeltList.PageType == "fixedsize")
            {
               if (ZendeRix.Models.PrintDesignModel._PrintDataTablelList != null && ZendeRix.Models.PrintDesignModel._PrintDataTablelList.stickerDt != null)
               {
                  // Fewer stickers than one row of labels still gets one page.
                  if (ZendeRix.Models.PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count < mainPrintModeltList.Rows && ZendeRix.Models.PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count > 0)
                     pageColNo = 1;
                  else
                  {
                     // Pages = ceiling(count / Rows / tt). Example: 25 stickers, 4 labels per row
                     // and 3 rows per page give 25 / 4 = 6.25, then 6.25 / 3 ≈ 2.08, so 3 pages.
                     // An empty sticker table gives 0 and no page is emitted. Rows or tt of 0
                     // makes decimal.Divide throw DivideByZeroException.
                     decimal temp = decimal.Divide(decimal.Divide(ZendeRix.Models.PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count, mainPrintModeltList.Rows), mainPrintModeltList.tt);
                     pageColNo = (int)Math.Ceiling(temp);
                  }
               }
               pageRowNo = 0;
            }

            float marginLeft = PrintBulid.mm2pix(mainPrintModeltList.marginLeft);
            float marginTop = PrintBulid.mm2pix(mainPrintModeltList.marginTop);

            // One page per iteration; pageRowNo restarts so label rows on each page begin at the
            // top margin.
            for (int pageCol = 1; pageCol <= pageColNo; pageCol++)
            {
               var canvas = StartPage(doc, mainPrintModeltList, ++pageNo, out float pageHeight);
               canvas.Translate(marginLeft, marginTop);
               pageRowNo = 0;

               // tt is the number of label rows per page; pageRowNo is the 1-based row used in the
               // Y offset below.
               for (int tt = 1; tt <= mainPrintModeltList.tt; tt++)
               {
                  pageRowNo++;
                  // Rows is the number of labels across one row; col is the 1-based position
                  // within it.
                  for (int col = 1; col <= mainPrintModeltList.Rows; col++)
                  {
                     if (mainPrintModeltList.Rows != 1)
                     {
                        // Once cx is past the last sticker record this break ends the current row.
                        // The outer loops keep iterating, but each new row hits the same break, so
                        // no further labels are drawn.
                        if (ZendeRix.Models.PrintDesignModel._PrintDataTablelList != null &&
                            ZendeRix.Models.PrintDesignModel._PrintDataTablelList.stickerDt != null &&
                            ZendeRix.Models.PrintDesignModel._PrintDataTablelList.stickerDt.Rows.Count - 1 < ZendeRix.Models.PrintDataModel.cx)
                           break;
                     }

                     foreach (var print in mainPrintModeltList.Data)
                     {
                        // Cell offset plus the element's own position. Example: LabelWidth 50, col
                        // 3 and print.x 4 give x = 104; LabelHeight 30, row 2 and print.y 5 give y
                        // = 35.
                        float x = (col - 1) * mainPrintModeltList.LabelWidth + print.x;
                        float y = (pageRowNo - 1) * mainPrintModeltList.LabelHeight + print.y;
                        float w = print.w;
                        float h = print.h;
                        int fs = print.fontsize;

                        float elementY = await RenderElement(canvas, print, pageNo, x, y, w, h, fs);
                        if (mainPrintModeltList.PageType == "continues")
                        {
                           maxY = (elementY > maxY) ? elementY : maxY;
                        }
                     }
                     // One record per label; every element of the label has already read the
                     // current record.
                     if (!test)
                     {
                        ZendeRix.Models.PrintDataModel.cx++;
                     }
                  }
               }
            }
            // Reset so later builds start from the first record.
            ZendeRix.Models.PrintDataModel.cx = 0;

            doc.Close();
            return (ms.ToArray(), mainPrintModeltList);
         }
      }

      // Renders the whole document onto one tall recording, then emits a single page sized to the content.
      private static async Task<(byte[], ZendeRix.Models.PrintDesignModel.PrintModelList)> CreatePdfDocumentContinues(ZendeRix.Models.PrintDesignModel.PrintModelList printModelList)
      {
         // Both checks run before any drawing, so a missing model or element list fails with an
         // exception rather than an empty PDF.
         if (printModelList == null)
         {
            throw new ArgumentNullException(nameof(printModelList));
         }
         if (printModelList.Data == null)
         {
            throw new InvalidOperationException("printModelList.Data cannot be null");
         }

         float marginLeft = PrintBulid.mm2pix(printModelList.marginLeft);
         float marginTop = PrintBulid.mm2pix(printModelList.marginTop);
         float pageWidth = printModelList.PageWidth;

         // The page height is unknown until every element has been drawn, so the content is
         // recorded into a picture first. Its bounds are PageWidth wide and a fixed large height,
         // and the picture is later replayed onto one page cut to the measured height.
         using var recorder = new SKPictureRecorder();
         var recordingCanvas = recorder.BeginRecording(new SKRect(0, 0, pageWidth, 50000f));
         // The margin offset is baked into the recording, so the picture is later drawn at the
         // page origin.
         recordingCanvas.Translate(marginLeft, marginTop);

         _printedTablesList.Clear();
         // This method starts at the first record, unlike the paged path, which keeps the incoming
         // cx.
         ZendeRix.Models.PrintDataModel.cx = 0;

         int i = 0;
         // Starting at marginTop keeps the top margin even when nothing is drawn.
         float maxY = marginTop;
         bool lastElementWasDynamic = false;
         float maxYRelative = 0;
         float dynamicElementY1 = 0;
         float dynamicElementMaxY = 0;
         bool isRemaing;
         bool isExists;

         // Same record and table exit rules as the paged loop, with null checks on each data
         // source. All passes draw onto the one recording canvas.
         do
         {
            var tables = ZendeRix.Models.PrintDesignModel._PrintDataTablelList;
            // The null check on the list lets the same expression be reused at the end of the loop
            // body.
            bool hasRemaining = _printedTablesList != null && _printedTablesList.Any(t => t.RowsRemaing);

            // Before drawing, stop when cx has passed the last row of the active source and no
            // table has rows pending.
            if (printModelList.Rows != 1)
            {
               bool shouldExit = false;
               if (tables != null && tables.isSales && tables.sales?.dt1 != null &&
                   tables.sales.dt1.Count - 1 < ZendeRix.Models.PrintDataModel.cx)
               {
                  shouldExit = !hasRemaining;
               }
               else if (tables != null && tables.isBarcode && tables.stickerDt != null &&
                        tables.stickerDt.Rows.Count - 1 < ZendeRix.Models.PrintDataModel.cx)
               {
                  shouldExit = !hasRemaining;
               }
               else if (tables != null && tables.dt1 != null &&
                        tables.dt1.Rows.Count - 1 < ZendeRix.Models.PrintDataModel.cx && !hasRemaining)
               {
                  shouldExit = true;
               }

               if (shouldExit)
               {
                  break;
               }
            }

            // Last-page elements are left for the block after the loop.
            foreach (var print in printModelList.Data)
            {
               if (print.lastPage) continue;

               float x = print.x;
               float y = print.y;
               float w = print.w;
               float h = print.h;
               int fs = print.fontsize;

               // Relative placement as in the paged path: y1 below LastY1 when y is 0 and y1 is
               // not. Example: LastY1 90 and y1 6 give 96.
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

               // firstPage elements are drawn only in the first iteration; y is computed before
               // this check, but nothing is drawn for skipped elements.
               if (print.firstPage && i > 0)
                  continue;

               // Page number 0 for every element, since the whole output becomes one page.
               float elementY = await RenderElement(recordingCanvas, print, 0, x, y, w, h, fs);
               maxYRelative = elementY > maxYRelative ? elementY : maxYRelative;
               // elementY is margin-relative; adding marginTop gives the absolute bottom on the
               // final page. Example: elementY 300 with marginTop 20 gives 320.
               float absoluteBottom = elementY + marginTop;
               maxY = absoluteBottom > maxY ? absoluteBottom : maxY;
            }

            // A single-row design draws once; on later iterations it stops unless a table has rows
            // pending. Multi-record designs advance cx after every pass, unlike the paged path.
            if (printModelList.Rows == 1)
            {
               // The i != 0 test lets the first iteration continue to the bottom of the loop,
               // where the while condition decides whether a second pass is needed.
               if (i != 0 && !(_printedTablesList != null && _printedTablesList.Any(t => t.RowsRemaing)))
               {
                  break;
               }
            }
            else
            {
               ZendeRix.Models.PrintDataModel.cx++;
            }

            i++;
            // Same cap as the paged path: 10 passes when the Debug setting is on, 100 otherwise.
            if (i == (ZendeRix.Models.SettingsModel._PelbevanSet.Debug ? 10 : 100))
               break;

            // Evaluated after cx has already moved, so the test below uses >=. Example: 3 records;
            // after drawing record 2, cx becomes 3 and 2 >= 3 is false, so the loop ends unless a
            // table has rows left.
            isRemaing = _printedTablesList != null && _printedTablesList.Any(t => t.RowsRemaing);
            isExists = false;
            if (printModelList.Rows != 1)
            {
               if (tables != null && tables.isSales && tables.sales?.dt1 != null &&
                   tables.sales.dt1.Count - 1 >= ZendeRix.Models.PrintDataModel.cx)
               {
                  isExists = true;
               }
               else if (tables != null && tables.isBarcode && tables.stickerDt != null &&
                        tables.stickerDt.Rows.Count - 1 >= ZendeRix.Models.PrintDataModel.cx)
               {
                  isExists = true;
               }
               else if (tables != null && tables.dt1 != null &&
                        tables.dt1.Rows.Count - 1 >= ZendeRix.Models.PrintDataModel.cx)
               {
                  isExists = true;
               }
            }
         } while (isExists || isRemaing);

         // A continuous layout has one page, so last-page elements always follow the flow.
         {
            // Only last-page elements, continuing the flow from the current LastY1.
            foreach (var print in printModelList.Data)
            {
               if (!print.lastPage) continue;

               float x = print.x;
               float y = print.y;
               float w = print.w;
               float h = print.h;
               int fs = print.fontsize;

               // Any element with y == 0 is placed relative to LastY1, even when y1 is 0, in which
               // case it starts exactly at LastY1.
               if (print.y == 0)
               {
                  y = print.y1 + PrintDesignModel.LastY1;
               }
               else
               {
                  y = print.y;
               }

               float elementY = await RenderElement(recordingCanvas, print, 0, x, y, w, h, fs);
               // The raw elementY is compared here, without the marginTop added in the main loop.
               maxY = elementY > maxY ? elementY : maxY;
            }
         }

         // The using declaration disposes the picture after it has been drawn into the PDF below.
         using var picture = recorder.EndRecording();
         // The page height is the content bottom plus the bottom margin.
         maxY += PrintBulid.mm2pix(printModelList.marginBottom);
         // Floor height: top and bottom margins plus 10, so a nearly empty document still gets a
         // valid page.
         float minHeight = marginTop + PrintBulid.mm2pix(printModelList.marginBottom) + 10f;
         if (maxY < minHeight)
         {
            maxY = minHeight;
         }

         using var ms = new MemoryStream();
         using var doc = SKDocument.CreatePdf(ms);
         // The float overload of StartPage takes the measured height instead of PageHeight; the
         // recorded picture already includes the margin translate, so it is drawn at the origin.
         StartPage(doc, printModelList, 0, maxY).DrawPicture(picture);
         doc.Close();
         return (ms.ToArray(), printModelList);
      }

      /// <summary>
      /// Begins a page of the design's PageWidth by PageHeight, paints it white and adds the
      /// cancelled watermark. Either dimension being zero or negative throws
      /// InvalidOperationException; pageHeight is handed back so callers know the page size.
      /// </summary>
      private static SKCanvas StartPage(SKDocument doc, ZendeRix.Models.PrintDesignModel.PrintModelList printModelList, int pageNo, out float pageHeight)
      {
         if (printModelList == null)
         {
            throw new ArgumentNullException(nameof(printModelList));
         }

         float pageWidth = printModelList.PageWidth;
         if (pageWidth <= 0)
         {
            throw new InvalidOperationException($"PageWidth must be greater than 0. Current value: {pageWidth}");
         }

         pageHeight = printModelList.PageHeight;
         if (pageHeight <= 0)
         {
            throw new InvalidOperationException($"PageHeight must be greater than 0. Current value: {pageHeight}");
         }

         var canvas = doc.BeginPage(pageWidth, pageHeight);
         using var background = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill };
         canvas.DrawRect(new SKRect(0, 0, pageWidth, pageHeight), background);
         DrawCancelledWatermark(canvas, pageWidth, pageHeight);
         return canvas;
      }

      /// <summary>
      /// Same as the other overload, but the height comes from the caller. A non-positive height is
      /// replaced by the two margins plus 10, or by 100 if that sum is not positive.
      /// </summary>
      private static SKCanvas StartPage(SKDocument doc, ZendeRix.Models.PrintDesignModel.PrintModelList printModelList, int pageNo, float pageHeight)
      {
         if (printModelList == null)
         {
            throw new ArgumentNullException(nameof(printModelList));
         }

         float pageWidth = printModelList.PageWidth;
         if (pageWidth <= 0)
         {
            throw new InvalidOperationException($"PageWidth must be greater than 0. Current value: {pageWidth}");
         }

         if (pageHeight <= 0)
         {
            float marginsHeight = PrintBulid.mm2pix(printModelList.marginTop) + PrintBulid.mm2pix(printModelList.marginBottom) + 10;
            pageHeight = marginsHeight > 0 ? marginsHeight : 100f;
         }

         var canvas = doc.BeginPage(pageWidth, pageHeight);
         using var background = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill };
         canvas.DrawRect(new SKRect(0, 0, pageWidth, pageHeight), background);
         DrawCancelledWatermark(canvas, pageWidth, pageHeight);
         return canvas;
      }

      /// <summary>
      /// Draws "CANCELLED" along all four page edges when the current sales document is marked
      /// cancelled. The flag comes from the sales header dt2 when present, otherwise from the first
      /// dt1 row; non-sales data is not marked. It is called from StartPage before the margin
      /// translate, so these positions are page-absolute.
      /// </summary>
      private static void DrawCancelledWatermark(SKCanvas canvas, float width, float pageHeight)
      {
         var tables = ZendeRix.Models.PrintDesignModel._PrintDataTablelList;
         bool cancelled = false;
         if (tables != null && tables.isSales && tables.sales != null && tables.sales.dt2 != null)
         {
            cancelled = tables.sales.dt2.Cancelled;
         }
         else if (tables != null && tables.isSales && tables.sales != null && tables.sales.dt1 != null && tables.sales.dt1.Count > 0)
         {
            cancelled = tables.sales.dt1[0].Cancelled;
         }

         // Nothing is drawn for documents that are not cancelled.
         if (!cancelled) return;

         using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
         using var font = new SKFont(SKTypeface.Default, 18f, 1f, 0f);
         float margin = 20f;

         // Top and bottom edges
         canvas.DrawText("CANCELLED", width / 2f, margin, SKTextAlign.Center, font, paint);
         // Top and bottom texts are centered horizontally 20 units in from each edge, measured to
         // the baseline.
         canvas.DrawText("CANCELLED", width / 2f, pageHeight - margin, SKTextAlign.Center, font, paint);

         // Left edge
         canvas.Save();
         // The side texts are drawn at the rotated origin: -90 degrees on the left reads bottom to
         // top, 90 degrees on the right reads top to bottom. Save and Restore keep the rotation
         // from reaching later drawing.
         canvas.Translate(margin, pageHeight / 2f);
         canvas.RotateDegrees(-90f);
         canvas.DrawText("CANCELLED", 0, 0, SKTextAlign.Center, font, paint);
         canvas.Restore();

         // Right edge
         canvas.Save();
         canvas.Translate(width - margin, pageHeight / 2f);
         canvas.RotateDegrees(90f);
         canvas.DrawText("CANCELLED", 0, 0, SKTextAlign.Center, font, paint);
         canvas.Restore();
      }

      /// <summary>
      /// Picks a renderer from the lower-cased datatype and returns its bottom edge so callers can
      /// place the next element. A null datatype makes ToLower throw. Data-bound types read their
      /// values at record index PrintDataModel.cx, while list children and table footers pass their
      /// own coordinates through the same method.
      /// </summary>
      private static async Task<float> RenderElement(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, int pageNo, float x, float y, float width, float height, int fontsize)
      {
         switch (print.datatype.ToLower())
         {
            case "text":
            case "fixed":
               // Literal text: data1, data and data2 are joined as they stand.
               return RenderText(canvas, print, print.data1 + print.data + print.data2, x, y, width, height, fontsize);
            case "customtext":
               return RenderText(canvas, print, print.data1 + PelbeVanPrintHelper.dtCustomText(print.data, print) + print.data2, x, y, width, height, fontsize);
            case "static":
               {
                  // Looks up the data field in the table named by dt at the current record.
                  string value = await PelbeVanPrintHelper.dtdata(print.data, print.dt, ZendeRix.Models.PrintDataModel.cx, print);
                  return RenderText(canvas, print, print.data1 + value + print.data2, x, y, width, height, fontsize);
               }
            case "staffname":
               {
                  string staffName = await PelbeVanPrintHelper.staffIdSearch(print.data, print.dt, ZendeRix.Models.PrintDataModel.cx, print);
                  return RenderText(canvas, print, print.data1 + staffName + print.data2, x, y, width, height, fontsize);
               }
            case "amountwords":
               {
                  string words = await PelbeVanPrintHelper.AmountWords(print.data, print.dt, print, ZendeRix.Models.PrintDataModel.cx);
                  return RenderText(canvas, print, print.data1 + words + print.data2, x, y, width, height, fontsize);
               }
            case "image":
            case "staticimg":
               return await RenderImage(canvas, print, x, y, width, height);
            case "barcode":
            case "barcodes":
               return await RenderBarcode(canvas, print, x, y, width, height);
            case "qrcode":
            case "qrcodedb":
               // The empty override makes RenderQrCode take its content from the element itself.
               return await RenderQrCode(canvas, print, x, y, width, height, "");
            case "upiqrcode":
               return await RenderUPIQrCode(canvas, print, x, y, width, height);
            case "line":
               return RenderLine(canvas, print, x, y);
            case "table":
               return await RenderTable(canvas, print, x, y, width, height, fontsize);
            case "dynamic":
               return await RenderDynamic(canvas, print, x, y, width, height, fontsize);
            case "list":
               return await RenderList(canvas, print, pageNo, x, y, width, height, fontsize);
            default:
               // Unknown types draw nothing but still take space: the explicit height, or 1.5 ×
               // fontsize. Example: fontsize 10 with no height advances 15.
               return height > 0 ? y + height : y + fontsize * 1.5f;
         }
      }

      /// <summary>
      /// Writes s with StreamWriter's default UTF-8 encoding and rewinds to position 0. The writer
      /// is not disposed, so the stream stays open and the caller owns it.
      /// </summary>
      public static Stream GenerateStreamFromString(string s)
      {
         var stream = new MemoryStream();
         var writer = new StreamWriter(stream);
         writer.Write(s);
         writer.Flush();
         stream.Position = 0;
         return stream;
      }

      /// <summary>
      /// Returns black for null or empty names, for names System.Drawing does not know (they come
      /// back with alpha 0), and for hex strings SKColor.Parse rejects, whose exception is caught.
      /// Example: "Red" gives (255, 0, 0, 255).
      /// </summary>
      private static SKColor ParseColor(string? colorName)
      {
         if (string.IsNullOrEmpty(colorName)) return SKColors.Black;
         try
         {
            // Hex strings such as "#RRGGBB" go straight to SkiaSharp's parser.
            if (colorName.StartsWith("#")) return SKColor.Parse(colorName);
            var sysColor = System.Drawing.Color.FromName(colorName);
            if (sysColor.A > 0) // Unknown names come back fully transparent
               return new SKColor(sysColor.R, sysColor.G, sysColor.B, sysColor.A);

            return SKColors.Black;
         }
         catch
         {
            return SKColors.Black;
         }
      }


      private static SKColorF ParseSKColor(string? colorName)
      {
         var c = ParseColor(colorName);
         // Converts to 0..1 float channels for the barcode encoder. Example: 255 becomes 1.0 and
         // 51 becomes 0.2.
         return new SKColorF(c.Red / 255f, c.Green / 255f, c.Blue / 255f, c.Alpha / 255f);
      }

      /// <summary>
      /// Draws wrapped text in the box at (x, y) and returns where the flow continues. The first
      /// baseline is y + fontsize and each further line adds fontsize. Example: y 100 and fontsize
      /// 12 give baselines 112, 124 and 136. With an explicit height the text is clipped to the box
      /// and y + height is returned; otherwise the baseline of the last non-empty line is returned,
      /// so empty text returns y.
      /// </summary>
      private static float RenderText(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, string text, float x, float y, float width, float height, int fontsize)
      {
         SKFontStyle tempStyle = SKFontStyle.Normal;
         // Semibold is built as weight 600 at normal width and upright slant.
         if (print.fontstyle?.ToLower() == "bold") tempStyle = SKFontStyle.Bold;
         else if (print.fontstyle?.ToLower() == "semibold") tempStyle = new SKFontStyle(600, 5, SKFontStyleSlant.Upright);

         // Falls back to Arial when the element names no font.
         var typeface = SKTypeface.FromFamilyName(print.font ?? "Arial", tempStyle); // Fallback
         using var font = new SKFont(typeface, fontsize, 1, 0);
         using var paint = new SKPaint { Color = ParseColor(print.color), IsAntialias = true };

         // This Save is matched by the Restore after the border, so the rotation also applies to
         // the clip and the border.
         if (print.rotate != 0)
         {
            canvas.Save();
            // For text rotation, we rotate around the center of the element
            canvas.Translate(x + width / 2, y + height / 2);
            // The canvas is rotated about the center of the box, so rotated text stays within its
            // box's footprint.
            canvas.RotateDegrees((float)print.rotate);
            canvas.Translate(-(x + width / 2), -(y + height / 2));
         }

         // Turns the two-character sequence backslash-n from the template into a real line break
         // before wrapping.
         string displayText = text.Replace("\\n", "\n");
         // Check if we need to convert to native digits
         if (!string.IsNullOrEmpty(print.lang) && IsRtlLanguage(print.lang))
         {
            // Digits are swapped for the language's native digits only when the language code is
            // one IsRtlLanguage accepts.
            displayText = LocaleDigitHelper.ToNativeDigitString(displayText, print.lang);
         }
         bool containsArabic = ContainsArabic(displayText) || IsRtlLanguage(print.lang);

         // Word-level wrapping (aware of custom line breaks \n)
         List<string> lines = WrapText(displayText, width, font, paint);

         // Line spacing equals the font size, with no extra leading.
         float defaultLineHeight = fontsize; // Default line spacing

         bool useClip = false;
         // The clip applies only to boxes with an explicit height; auto-height text is not
         // clipped.
         if (height > 0)
         {
            canvas.Save();
            canvas.ClipRect(new SKRect(x, y, x + width, y + height));
            useClip = true;
         }

         // Track the actual Y after rendering all lines
         float actualLastY = y;

         for (int i = 0; i < lines.Count; i++)
         {
            string line = lines[i];

            // The baseline is computed from the line index, so skipped empty lines still leave a
            // gap.
            float lineY = y + (i * defaultLineHeight) + fontsize;

            // Empty lines come from blank paragraphs in WrapText; they take a line of space but
            // draw nothing.
            if (string.IsNullOrEmpty(line))
            {
               continue;
            }

            // Complex scripts (Arabic and Indic) need shaping through a text blob
            bool isComplexScript = ContainsArabic(line) || ContainsMalayalam(line) || ContainsTamil(line) ||
                                   ContainsTelugu(line) || ContainsKannada(line);

            // Text without Arabic or the checked Indic scripts is drawn directly, and SkiaSharp
            // aligns it against the anchor point.
            if (!isComplexScript)
            {
               // Latin/simple text: draw directly with anchor + alignment
               GetPrintTextAnchor(x, width, print.a, out float textAnchor, out SKTextAlign ta);
               canvas.DrawText(line, textAnchor, lineY, ta, font, paint);
               actualLastY = lineY;
            }
            else
            {
               float currentX = x;

               // Complex scripts are shaped into a blob, and a blob draws from its origin, so
               // alignment is computed by hand below.
               using var textBlob = CreateTextBlob(line, font, paint);

               float blobWidth = font.MeasureText(line, paint);
               var bounds = textBlob.Bounds;

               // Falls back to the ink bounds when the measured advance width is zero.
               if (blobWidth <= 0 && bounds.Width > 0) blobWidth = bounds.Width;

               GetPrintTextAnchor(x, width, print.a, out float textAnchor, out SKTextAlign ta);

               // Position by ink bounds when available, else by measured width.
               currentX = x;

               // Centering uses ink bounds when available: x + (width − bounds.Width) / 2 −
               // bounds.Left. Example: x 10, width 100, bounds left 2 and width 40 give 10 + 30 −
               // 2 = 38. Right alignment puts the ink's right edge on the box's right wall; left
               // alignment starts at x.
               if (ta == SKTextAlign.Center)
               {
                  currentX = (bounds.Width > 0) ? (x + (width - bounds.Width) / 2 - bounds.Left) : (x + (width - blobWidth) / 2);
               }
               else if (ta == SKTextAlign.Right)
               {
                  currentX = (bounds.Width > 0) ? (x + width - bounds.Right) : (x + width - blobWidth);
               }

               canvas.DrawText(textBlob, currentX, lineY, paint);
               actualLastY = lineY;
            }
         }

         // The clip is removed before the border so the stroke is not cut off at the box edges.
         if (useClip) canvas.Restore();

         // The border uses the element's height as given, so a border on an auto-height element is
         // drawn with zero height.
         if (print.border > 0)
         {
            using var borderPaint = new SKPaint { Color = ParseColor(print.color), Style = SKPaintStyle.Stroke, IsStroke = true, StrokeWidth = print.border, IsAntialias = true };
            canvas.DrawRect(new SKRect(x, y, x + width, y + height), borderPaint);
         }

         // Pairs with the Save made for rotation above.
         if (print.rotate != 0)
         {
            canvas.Restore();
         }

         // Return the actual Y after ALL lines have been rendered
         if (height > 0)
         {
            // If height is explicit (like bordered table cells), move Y by full height
            return y + height;
         }
         else
         {
            // If auto-height, return the actual Y after rendering all lines
            float returnY = actualLastY;
            // This is a baseline, so descenders of the last line extend below the returned Y.
            return returnY;
         }
      }

      /// <summary>
      /// Returns display lines for text. Carriage returns are dropped and the text is split into
      /// paragraphs on '\n'; each paragraph is packed greedily word by word, measured with
      /// font.MeasureText against maxWidth. Runs of spaces collapse to one, blank paragraphs become
      /// empty lines, and empty input gives a single empty line. Example: maxWidth 50 with words 20
      /// wide and a space 5 wide: "aa bb" (45) fits, "aa bb cc" (70) does not, so "cc" starts a new
      /// line.
      /// </summary>
      private static List<string> WrapText(string text, float maxWidth, SKFont font, SKPaint paint)
      {
         var lines = new List<string>();
         if (string.IsNullOrEmpty(text))
         {
            lines.Add("");
            return lines;
         }

         foreach (var paragraph in text.Replace("\r", "").Split('\n'))
         {
            if (string.IsNullOrEmpty(paragraph))
            {
               lines.Add("");
               continue;
            }

            // RemoveEmptyEntries drops the empty strings between repeated spaces, so the rebuilt
            // line has single spaces.
            var words = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string currentLine = "";
            foreach (var word in words)
            {
               string candidate = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
               if (font.MeasureText(candidate) <= maxWidth)
               {
                  currentLine = candidate;
               }
               else
               {
                  if (!string.IsNullOrEmpty(currentLine))
                     lines.Add(currentLine);

                  // A word too wide for a line on its own is split into character chunks, and the
                  // next word starts a fresh line.
                  if (font.MeasureText(word) > maxWidth)
                  {
                     lines.AddRange(BreakLongWord(word, maxWidth, font, paint));
                     currentLine = "";
                  }
                  else
                  {
                     currentLine = word;
                  }
               }
            }

            // Flushes the last partly filled line of the paragraph.
            if (!string.IsNullOrEmpty(currentLine))
               lines.Add(currentLine);
         }

         // Keeps at least one entry, so callers can index the first line.
         if (lines.Count == 0)
            lines.Add("");

         return lines;
      }

      /// <summary>
      /// Splits a word into the longest prefixes that fit maxWidth, one UTF-16 char at a time. A
      /// single char wider than maxWidth still becomes its own part. Example: with chars 12 wide
      /// and maxWidth 30, "abcde" gives "ab" and "cde" only if three fit; here it gives "ab", "cd",
      /// "e".
      /// </summary>
      private static List<string> BreakLongWord(string word, float maxWidth, SKFont font, SKPaint paint)
      {
         var parts = new List<string>();
         string currentPart = "";
         foreach (char c in word)
         {
            string candidate = currentPart + c;
            if (font.MeasureText(candidate) <= maxWidth)
            {
               currentPart = candidate;
            }
            else
            {
               if (!string.IsNullOrEmpty(currentPart))
                  parts.Add(currentPart);
               // The char that did not fit starts the next part.
               currentPart = c.ToString();
            }
         }

         if (!string.IsNullOrEmpty(currentPart))
            parts.Add(currentPart);

         return parts;
      }

      /// <summary>
      /// Horizontal anchor + alignment for a print text element.
      /// Center/centre → box center + Center; right/end → right wall + Right;
      /// anything else → box left + Left.
      /// </summary>
      private static void GetPrintTextAnchor(float boxLeft, float boxWidth, string? alignRaw, out float anchorX, out SKTextAlign skAlign)
      {
         // Null defaults to left; comparison ignores surrounding whitespace and case.
         string a = (alignRaw ?? "left").Trim().ToLowerInvariant();
         if (a == "center" || a == "centre") { anchorX = boxLeft + boxWidth * 0.5f; skAlign = SKTextAlign.Center; return; }
         if (a == "right" || a == "end")     { anchorX = boxLeft + boxWidth;          skAlign = SKTextAlign.Right; return; }
         anchorX = boxLeft; skAlign = SKTextAlign.Left;
      }


      #region Language and Font Helpers

      /// <summary>
      /// Returns true at the first UTF-16 char inside any listed Arabic block; empty or null text
      /// gives false.
      /// </summary>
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

      /// <summary>
      /// Malayalam block test on each UTF-16 char; null or empty gives false.
      /// </summary>
      private static bool ContainsMalayalam(string text)
      {
         if (string.IsNullOrEmpty(text)) return false;
         foreach (char c in text)
         {
            if (c >= 0x0D00 && c <= 0x0D7F) return true;
         }
         return false;
      }

      /// <summary>
      /// Tamil block test on each UTF-16 char; null or empty gives false.
      /// </summary>
      private static bool ContainsTamil(string text)
      {
         if (string.IsNullOrEmpty(text)) return false;
         foreach (char c in text)
         {
            if (c >= 0x0B80 && c <= 0x0BFF) return true;
         }
         return false;
      }

      /// <summary>
      /// Telugu block test on each UTF-16 char; null or empty gives false.
      /// </summary>
      private static bool ContainsTelugu(string text)
      {
         if (string.IsNullOrEmpty(text)) return false;
         foreach (char c in text)
         {
            if (c >= 0x0C00 && c <= 0x0C7F) return true;
         }
         return false;
      }

      /// <summary>
      /// Kannada block test on each UTF-16 char; null or empty gives false.
      /// </summary>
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
      /// Matches by prefix on the lower-cased code, so regional forms such as "ar-SA" count too, as
      /// does any code beginning with these letters.
      /// </summary>
      private static bool IsRtlLanguage(string? lang)
      {
         if (string.IsNullOrEmpty(lang)) return false;
         lang = lang.ToLower();
         return lang.StartsWith("ar") ||
                lang.StartsWith("he") ||
                lang.StartsWith("fa") ||
                lang.StartsWith("ur");
      }

      /// <summary>
      /// Characters that take the direction of their neighbours when SplitRuns groups text into
      /// runs.
      /// </summary>
      private static bool IsNeutral(char c)
      {
         return char.IsWhiteSpace(c) || c == '/' || c == '-' || c == ':' || c == '(' || c == ')';
      }

      /// <summary>
      /// char.IsDigit covers all Unicode decimal digits; the explicit range also names the
      /// Arabic-Indic digits, which lie inside the Arabic block. These chars are kept out of Arabic
      /// runs so numbers are not reordered with words.
      /// </summary>
      private static bool IsDigitOrSeparator(char c)
      {
         return char.IsDigit(c) || (c >= '\u0660' && c <= '\u0669') || c == '.' || c == ',' || c == '%';
      }

      /// <summary>
      /// Cuts text into maximal runs of Arabic letters and of everything else, in order. Digits and
      /// separators count as non-Arabic. Empty input gives an empty list.
      /// </summary>
      private static List<(string Text, bool IsArabic)> SplitRuns(string text)
      {
         var runs = new List<(string, bool)>();
         if (string.IsNullOrEmpty(text)) return runs;

         var currentRun = new System.Text.StringBuilder();
         bool? currentIsArabic = null;

         for (int i = 0; i < text.Length; i++)
         {
            char c = text[i];
            // An Arabic-block char counts as Arabic only if it is not a digit or separator.
            bool isArabic = ContainsArabic(c.ToString()) && !IsDigitOrSeparator(c);

            // A neutral character between two Arabic letters belongs to the Arabic run
            if (!isArabic && IsNeutral(c) && i > 0 && i < text.Length - 1)
            {
               // A neutral char joins the Arabic run only when both neighbours are Arabic letters,
               // so a space between two Arabic words stays inside the run. The first and last
               // chars have only one neighbour and keep their own classification.
               var prevChar = text[i - 1];
               var nextChar = text[i + 1];
               isArabic = ContainsArabic(prevChar.ToString()) && !IsDigitOrSeparator(prevChar) &&
                          ContainsArabic(nextChar.ToString()) && !IsDigitOrSeparator(nextChar);
            }

            // The first char opens the first run.
            if (currentIsArabic == null)
            {
               currentIsArabic = isArabic;
               currentRun.Append(c);
            }
            else if (currentIsArabic == isArabic)
            {
               currentRun.Append(c);
            }
            else
            {
               runs.Add((currentRun.ToString(), currentIsArabic.Value));
               currentRun.Clear();
               currentRun.Append(c);
               currentIsArabic = isArabic;
            }
         }

         // Flushes the final run; the null check skips empty input.
         if (currentRun.Length > 0 && currentIsArabic != null)
         {
            runs.Add((currentRun.ToString(), currentIsArabic.Value));
         }

         return runs;
      }

      /// <summary>
      /// Tokenizes the text and reverses the order of the tokens that contain Arabic, leaving every
      /// other token where it was. Example: tokens A1, space, 12, space, A2 become A2, space, 12,
      /// space, A1. Null or whitespace text is returned unchanged.
      /// </summary>
      private static string ReorderArabicRun(string text)
      {
         if (string.IsNullOrWhiteSpace(text)) return text;

         // Split to words and punctuation
         var matches = System.Text.RegularExpressions.Regex.Matches(text, @"[\u0600-\u06FF]+|\d+|[^\s]+|\s+");
         // The pattern's alternatives are tried in order: Arabic-block letters, digits, any other
         // non-space chars, then whitespace.
         var arabicSegments = new List<string>();
         foreach (System.Text.RegularExpressions.Match m in matches)
         {
            if (ContainsArabic(m.Value)) arabicSegments.Add(m.Value);
         }
         // Reversed so the substitution pass below takes the Arabic segments from last to first.
         arabicSegments.Reverse();

         int index = 0;
         var resultSb = new System.Text.StringBuilder();
         // Rebuilds the string with the same tokens in the same slots, except that the Arabic
         // slots are refilled in reverse order.
         foreach (System.Text.RegularExpressions.Match m in matches)
         {
            if (ContainsArabic(m.Value))
            {
               resultSb.Append(arabicSegments[index++]);
            }
            else
            {
               resultSb.Append(m.Value);
            }
         }
         return resultSb.ToString();
      }

      /// <summary>
      /// True when the text has any letter outside the Arabic ranges, such as a Latin letter.
      /// </summary>
      private static bool ContainsStrongLtr(string text)
      {
         foreach (char c in text)
         {
            if (char.IsLetter(c) && !ContainsArabic(c.ToString()))
               return true;
         }
         return false;
      }

      /// <summary>
      /// Reverses the order of word and whitespace tokens while keeping each token's chars as they
      /// are. Example: "A B  C" becomes "C  B A".
      /// </summary>
      private static string ReorderPureArabic(string text)
      {
         if (string.IsNullOrWhiteSpace(text)) return text;
         // Whitespace runs are kept as tokens, so spacing survives the reversal.
         var parts = System.Text.RegularExpressions.Regex.Matches(text, @"\s+|[^\s]+").Select(m => m.Value).ToList();
         parts.Reverse();
         return string.Concat(parts);
      }

      private static string ReorderArabicWords(string text)
      {
         if (string.IsNullOrWhiteSpace(text)) return text;

         // Split into Arabic words, whitespace runs and single other characters
         var tokens = System.Text.RegularExpressions.Regex.Matches(
             text, @"[\u0600-\u06FF\u0750-\u077F\u08A0-\u08FF\uFB50-\uFDFF\uFE70-\uFEFF]+|\s+|[^\s]"
         ).Select(m => m.Value).ToList();

         // Collect the segments that are Arabic words
         // We only want to reverse contiguous letters, not numbers or punctuations
         var arabicWords = tokens.Where(t => ContainsArabic(t) && !t.All(c => IsDigitOrSeparator(c))).ToList();
         // Reversed so the substitution loop below fills Arabic slots from the end. Only the
         // sequence of Arabic words changes; whitespace and other single-char tokens keep their
         // positions, which leaves Latin text and numbers in place.
         arabicWords.Reverse();

         int wordIndex = 0;
         var sb = new System.Text.StringBuilder();

         foreach (var token in tokens)
         {
            // Uses the same test as the collection above, so the number of Arabic slots equals the
            // number of collected words.
            if (ContainsArabic(token) && !token.All(c => IsDigitOrSeparator(c)))
            {
               // Substitute the next Arabic word in reversed order
               sb.Append(arabicWords[wordIndex++]);
            }
            else
            {
               sb.Append(token);
            }
         }

         return sb.ToString();
      }

      /// <summary>
      /// Returns a typeface able to draw text. It scans code points, skips controls and the space
      /// (values up to 32), and at the first code point the preferred typeface lacks (glyph id 0),
      /// asks the font manager for a match in the same family and style, then in any family. The
      /// first match is returned for the whole text; if no code point is missing or nothing
      /// matches, preferred is returned.
      /// </summary>
      private static SKTypeface GetTypefaceForText(SKTypeface preferred, string text)
      {
         if (string.IsNullOrEmpty(text)) return preferred;

         // Enumerate runes so surrogate pairs reach MatchCharacter as whole code points.
         using (var testFont = new SKFont(preferred, 12))
         {
            // EnumerateRunes gives whole code points, so characters outside the Basic Multilingual
            // Plane are checked as one value.
            foreach (var rune in text.EnumerateRunes())
            {
               if (rune.Value <= 32) continue;

               ushort[] glyphIds = testFont.GetGlyphs(rune.ToString());
               // Glyph id 0 means the typeface has no glyph for that code point.
               if (glyphIds.Length == 0 || glyphIds[0] == 0)
               {
                  var matched = SKFontManager.Default.MatchCharacter(preferred.FamilyName, preferred.FontStyle, null, rune.Value)
                                ?? SKFontManager.Default.MatchCharacter(null, preferred.FontStyle, null, rune.Value);

                  if (matched != null) return matched;
               }
            }
         }
         return preferred;
      }


      /// <summary>
      /// Builds a text blob for display; blank text yields a single-space blob.
      /// </summary>
      public static SKTextBlob? CreateTextBlobForDisplay(string? text, SKFont? font, SKPaint? paint)
      {
         // Blank text gives a one-space blob rather than no blob; any other text goes to
         // CreateTextBlob.
         if (string.IsNullOrWhiteSpace(text))
            return SKTextBlob.Create(" ", font);

         return CreateTextBlob(text ?? "", font, paint);
      }

      /// <summary>
      /// Builds a positioned text blob. Text with none of the checked scripts is laid out directly
      /// with a fallback typeface. Indic text without Arabic is shaped in one HarfBuzz pass. Text
      /// containing Arabic is reordered into visual order, split into runs, and each run is shaped
      /// or looked up and placed left to right. Blank text gives a one-space blob.
      /// </summary>
      private static SKTextBlob? CreateTextBlob(string text, SKFont? font, SKPaint? paint) {
         if (string.IsNullOrWhiteSpace(text))
            return SKTextBlob.Create(" ", font);

         // The fallback typeface is chosen once for the whole string, from its first code point
         // the requested typeface cannot draw.
         var typeface = GetTypefaceForText(font.Typeface, text);
         using var currentFont = new SKFont(typeface, font.Size);

         // Check if it contains complex scripts
         if (!ContainsArabic(text) && !ContainsMalayalam(text) && !ContainsTamil(text) && !ContainsTelugu(text) && !ContainsKannada(text))
            return SKTextBlob.Create(text, currentFont);

         // Malayalam, Tamil, Telugu and Kannada without Arabic are shaped by HarfBuzz
         // in one run.
         if (ContainsMalayalam(text) || ContainsTamil(text) || ContainsTelugu(text) || ContainsKannada(text)) {
            // Indic text that also contains Arabic falls through to the mixed-run path below.
            if (!ContainsArabic(text)) {
               using var shaper = new SkiaSharp.HarfBuzz.SKShaper(typeface);
               // The shaper takes the typeface found above, so Indic glyph substitution uses the
               // same font the blob is drawn with.
               var shapeResult = shaper.Shape(text, paint);

               // Only the glyph IDs from the shape result are copied into the run; the shaper's
               // positions are not used, and the run starts at the blob origin.
               if (shapeResult != null && shapeResult.Codepoints != null && shapeResult.Codepoints.Length > 0) {
                  // After HarfBuzz shaping, the codepoints hold the glyph IDs
                  using var builder = new SKTextBlobBuilder();
                  var glyphRun = builder.AllocateRun(currentFont, shapeResult.Codepoints.Length, 0, 0);

                  var glyphIds = glyphRun.Glyphs;
                  for (int i = 0; i < shapeResult.Codepoints.Length; i++) {
                     glyphIds[i] = (ushort)shapeResult.Codepoints[i];
                  }
                  return builder.Build();
               }
               else {
                  // When shaping yields nothing the text is laid out without shaping.
                  return SKTextBlob.Create(text, currentFont);
               }
            }
         }

         // Reorder entire string into visual words if Arabic
         text = ReorderArabicWords(text);
         // The text is reordered before being split, and each Arabic run is reordered again below.
         var runs = SplitRuns(text);
         using var builderJoint = new SKTextBlobBuilder();
         // Horizontal pen position; each run starts where the previous one ended.
         float currentX = 0;

         foreach (var run in runs)
         {
            string runText = run.Text;
            // An Arabic run with no Latin letters has its whole word order reversed; a mixed run
            // has only its Arabic segments reversed in place.
            if (run.IsArabic)
            {
               // Reorder Arabic run if it's pure Arabic (no multi-language mix)
               if (!ContainsStrongLtr(runText))
               {
                  runText = ReorderPureArabic(runText);
               }
               else
               {
                  // Mixed run: reorder only the Arabic segments in place
                  runText = ReorderArabicRun(runText);
               }
            }

            // Each run gets its own fallback typeface, so mixed scripts can use different fonts.
            var runTypeface = GetTypefaceForText(typeface, runText);
            using var runFont = new SKFont(runTypeface, font.Size);

            if (!run.IsArabic)
            {
               // Non-Arabic run: plain glyph lookup without shaping
               using var blob = SKTextBlob.Create(runText, runFont);
               // Glyphs come from a plain character lookup, without shaping, and are placed as one
               // run at the current pen position.
               if (blob != null)
               {
                  int count = runFont.CountGlyphs(runText);
                  if (count > 0)
                  {
                     ushort[] glyphs = runFont.GetGlyphs(runText);
                     var bufferRun = builderJoint.AllocateRun(runFont, glyphs.Length, currentX, 0);
                     glyphs.CopyTo(bufferRun.Glyphs);

                     float runWidth = runFont.MeasureText(runText, paint);
                     // The pen advances by the run's measured width. Example: a run 40 wide placed
                     // at 0 moves the next run to 40.
                     currentX += runWidth;
                  }
               }
            }
            else
            {
               // Arabic Shaper (Native HarfBuzz via SkiaSharp.HarfBuzz)
               using var runShaper = new SkiaSharp.HarfBuzz.SKShaper(runTypeface);
               // Arabic runs are shaped so letters take their joined forms; only the glyph IDs are
               // kept.
               var shapeResult = runShaper.Shape(runText, paint);

               // An empty shape result adds no glyphs and does not move the pen.
               if (shapeResult != null && shapeResult.Codepoints != null && shapeResult.Codepoints.Length > 0)
               {
                  // HarfBuzz returns positioned glyph IDs; the returned .Codepoints are glyph indices
                  var bufferRun = builderJoint.AllocateRun(runFont, shapeResult.Codepoints.Length, currentX, 0);

                  var glyphs = bufferRun.Glyphs;
                  for (int i = 0; i < shapeResult.Codepoints.Length; i++)
                  {
                     glyphs[i] = (ushort)shapeResult.Codepoints[i];
                  }

                  float runWidth = runFont.MeasureText(runText, paint);
                  currentX += runWidth;
               }
            }
         }

         // Returns the combined blob of all runs.
         return builderJoint.Build();
      }
      #endregion

      /// <summary>
      /// Draws a picture file into the box and returns y + height. The path is data1, the looked-up
      /// data value and data2. It is tried first under a "print" folder in the current directory,
      /// with a "\print\" segment stripped, and then as given. A missing file or undecodable image
      /// draws nothing and still returns y + height.
      /// </summary>
      private static async Task<float> RenderImage(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, float x, float y, float width, float height)
      {
         string path = print.data1 + await PelbeVanPrintHelper.dtdata(print.data, print.dt, ZendeRix.Models.PrintDataModel.cx, print) + print.data2;
         string? filePath = "";
         // Path.Combine with the current directory makes relative template paths resolve against
         // the process working directory.
         if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "print", path.Replace(@"\print\", ""))))
         {
            filePath = Path.Combine(Directory.GetCurrentDirectory(), "print", path.Replace(@"\print\", ""));
         }
         else if (File.Exists(path))
         {
            filePath = path;
         }

         if (!File.Exists(filePath)) return y + height;

         using var stream = new SKFileStream(filePath);
         using var bitmap = SKBitmap.Decode(filePath);
         // SKBitmap.Decode returns null for data it cannot read, and the element then keeps its
         // space empty.
         if (bitmap == null) return y + height;

         // Calculate display area (1x zoom)
         float imgRatio = (float)bitmap.Width / bitmap.Height;

         // If width/height are 0 (border not set in template), set target dimensions to image size!
         if (width <= 0)
         {
            // A zero or negative width or height is replaced by the image's pixel size.
            width = bitmap.Width;
         }
         if (height <= 0)
         {
            height = bitmap.Height;
         }

         // Width over height of the box, compared with the image's ratio to pick which side to
         // fit.
         float containerRatio = (float)width / height;

         float drawWidth = width;
         float drawHeight = height;
         float offsetX = x;
         float offsetY = y;

         // "aspect" fits the image inside the box and centers it on the other axis; any other fit
         // value stretches the image to fill the box. Example: a 200×100 image (ratio 2) in a
         // 100×100 box draws 100×50 at offset y + 25.
         if (print.fit == "aspect")
         {
            if (imgRatio > containerRatio)
            {
               // Image is wider than container: Fit width, letterbox vertically
               drawHeight = width / imgRatio;
               offsetY = y + (height - drawHeight) / 2;
            }
            else
            {
               // Image is taller than container: Fit height, letterbox horizontally
               drawWidth = height * imgRatio;
               offsetX = x + (width - drawWidth) / 2;
            }
         }

         var rect = new SKRect(offsetX, offsetY, offsetX + drawWidth, offsetY + drawHeight);

         // Rotation pivots on the box center, as for text.
         if (print.rotate != 0)
         {
            canvas.Save();
            canvas.Translate(x + width / 2, y + height / 2);
            canvas.RotateDegrees((float)print.rotate);
            canvas.Translate(-(x + width / 2), -(y + height / 2));
            canvas.DrawBitmap(bitmap, rect);
            canvas.Restore();
         }
         else
         {
            canvas.DrawBitmap(bitmap, rect);
         }

         // height is positive here for any decoded image, so the first branch is the one normally
         // taken.
         return height > 0 ? y + height : y + drawHeight;
      }

      /// <summary>
      /// Draws a barcode bitmap scaled into the box and returns y + height, or y when there is no
      /// data. "barcodes" encodes the data field as written; "barcode" looks it up at the current
      /// record. The symbology comes from data1, with Code128 when getBarcodeType reports
      /// Unspecified.
      /// </summary>
      private static async Task<float> RenderBarcode(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, float x, float y, float width, float height)
      {
         // Resolve data string (supports direct value or DB column lookups)
         string data;
         if (print.datatype.ToLower() == "barcodes")
         {
            data = print.data;
         }
         else
         {
            data = await PelbeVanPrintHelper.dtdata(print.data, print.dt, ZendeRix.Models.PrintDataModel.cx, print);
         }
         if (string.IsNullOrEmpty(data)) return y;

         // The bitmap is encoded at ten times the box size so it stays sharp when scaled down. The
         // cast truncates before multiplying: width 35.7 gives 350 pixels.
         var barcode = new BarcodeStandard.Barcode
         {
            Alignment = BarcodeStandard.AlignmentPositions.Center,
            AlternateLabel = data,
            Width = (int)width * 10,
            Height = (int)height * 10
         };

         var type = PelbeVanPrintHelper.getBarcodeType(print.data1);
         if (type == BarcodeStandard.Type.Unspecified)
            type = BarcodeStandard.Type.Code128;

         // With showData the human-readable label is drawn under the bars, its font also scaled
         // ten times to match the bitmap.
         if (print.showData)
         {
            barcode.LabelFont = new SKFont(SKTypeface.Default, print.fontsize * 10f);
            barcode.IncludeLabel = true;
         }
         else
         {
            barcode.IncludeLabel = false;
         }

         // Bars use the element color on a white background.
         var fg = ParseSKColor(print.color);
         SKColorF bg = SKColors.White;
         barcode.Encode(type, data, fg, bg, (int)width * 10, (int)height * 10);

         // Encoded as PNG and decoded again below into an SKBitmap for drawing.
         var imageData = barcode.GetImageData(BarcodeStandard.SaveTypes.Png);

         // The element takes its full box height in the flow even if the bitmap fails to decode.
         float nextY = y + height;

         // Rotation Logic
         if (print.rotate != 0)
         {
            // Rotation pivots on the box center; the Restore after drawing is conditional in the
            // same way.
            canvas.Save();
            canvas.Translate(x + width / 2, y + height / 2);
            canvas.RotateDegrees((float)print.rotate);
            canvas.Translate(-(x + width / 2), -(y + height / 2));
         }

         // A null decode leaves the box empty.
         using var bitmap = SKBitmap.Decode(imageData);
         if (bitmap != null)
         {
            var rect = new SKRect(x, y, x + width, y + height);
            canvas.DrawBitmap(bitmap, rect);
         }

         if (print.rotate != 0) canvas.Restore();
         return nextY;
      }

      /// <summary>
      /// Draws a square QR code print.size wide at (x, y) and returns y + print.size. Content is
      /// the data field, or its looked-up value for "qrcodedb", and a non-empty _QrContent
      /// overrides both. Empty content draws nothing and returns y + height using the height passed
      /// in.
      /// </summary>
      private static async Task<float> RenderQrCode(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, float x, float y, float width, float height, string _QrContent = "")
      {
         string qrContent;
         if (print.datatype.ToLower() == "qrcodedb")
         {
            qrContent = await PelbeVanPrintHelper.dtdata(print.data, print.dt, ZendeRix.Models.PrintDataModel.cx, print);
         }
         else
         {
            qrContent = print.data;
         }

         // RenderUPIQrCode passes its generated payload through this override.
         if (!string.IsNullOrEmpty(_QrContent))
            qrContent = _QrContent;

         if (string.IsNullOrEmpty(qrContent)) return y + height;

         var qrGenerator = new QRCodeGenerator();
         // Uses error correction level L, the lowest, which holds the most data per code size.
         var qrCodeData = qrGenerator.CreateQrCode(qrContent, QRCodeGenerator.ECCLevel.L);
         var qrCode = new BitmapByteQRCode(qrCodeData);
         // 20 pixels per module, giving a large bitmap that is scaled down into the square.
         var qrCodeImage = qrCode.GetGraphic(20);
         // The passed width and height are replaced by print.size, so the code is square whatever
         // the box size.
         width = print.size;
         height = print.size;
         using var stream = new MemoryStream(qrCodeImage);
         using var bitmap = SKBitmap.Decode(stream);
         if (bitmap != null)
         {
            var rect = new SKRect(x, y, x + width, y + height);
            canvas.DrawBitmap(bitmap, rect);
         }

         return y + height;
      }

      private static async Task<float> RenderUPIQrCode(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, float x, float y, float width, float height)
      {
         string qrContent;

         var _data1 = await PelbeVanPrintHelper.dtdata(print.data, print.dt, ZendeRix.Models.PrintDataModel.cx, print);

         double _Value = ZendeRixHelper.ToDouble(_data1);
         var _data2 = await PelbeVanPrintHelper.dtdata(print.data1, print.dt, ZendeRix.Models.PrintDataModel.cx, print);

         qrContent = PelbeVanHelper1.GenerateShopUpiData(_Value, _data2, "");

         if (string.IsNullOrEmpty(qrContent))
            return y;

         // The payload overrides the element's own content inside RenderQrCode.
         return await RenderQrCode(canvas, print, x, y, width, height, qrContent);
      }

      /// <summary>
      /// Draws a straight line in doubled coordinates: the start is (2x, 2y). A horizontal line
      /// ends at 2x + w at height 2 × y2; a vertical line ends at 2 × x2 and 2y + w. Each end is
      /// shifted by half the pen width across the line. RenderList and table footers halve their
      /// positions before calling, to match. Returns the larger end Y, also doubled.
      /// </summary>
      private static float RenderLine(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, float x, float y)
      {
         // Pen width defaults to 1 when pensize is zero or negative.
         float pensize = print.pensize > 0 ? (float)print.pensize : 1;

         using var paint = new SKPaint { Color = ParseColor(print.color), StrokeWidth = pensize, Style = SKPaintStyle.Stroke, IsAntialias = false };

         // Example: x 10, y 20, w 100, y2 20 and pen 2 horizontal give start (20, 19) and end
         // (120, 39) after the offsets.
         float t_x = x * 2;
         float t_y = y * 2;

         float t_x2 = (float)print.x2;
         float t_y2 = (float)print.y2;

         // Any orientation other than "vertical", in any case, is drawn horizontally.
         bool isHorizontal = print.orientation.ToLower() != "vertical";

         // Half the pen width, used to shift the stroke across the line's direction.
         float offset = pensize / 2.0f;

         if (isHorizontal)
         {
            t_y2 = t_y2 * 2;
            t_x2 = t_x + print.w;
            t_y = t_y - offset;
            t_y2 = t_y2 - offset;
         }
         else
         {
            // For vertical lines the x values take the half-pen shift and the end Y is the doubled
            // start Y plus w.
            t_x = t_x - offset;
            t_x2 = t_x2 * 2;
            t_x2 = t_x2 - offset;
            t_y2 = y * 2 + print.w;
         }

         var start = new SKPoint(t_x, t_y);
         var end = new SKPoint(t_x2, t_y2);

         if (print.rotate != 0)
         {
            canvas.Save();
            // The rotation pivots on (x, y) as passed in, not on the doubled start point.
            canvas.Translate(x, y);
            canvas.RotateDegrees((float)print.rotate);
            canvas.Translate(-x, -y);
            canvas.DrawLine(start, end, paint);
            canvas.Restore();
         }
         else
         {
            canvas.DrawLine(start, end, paint);
         }

         // Line consumes its endpoint height in the flow
         return Math.Max(t_y, t_y2);
      }

      /// <summary>
      /// Repeats one text element down the page, once per data row, each in a band y1 high. "#"
      /// prints the 1-based row number; any other data is looked up per row and formatted by Douc.
      /// It sets LastY1 to the content bottom plus h and returns the content bottom. Example: start
      /// 205, y1 14 and 3 rows draw at 205, 219 and 233 and return 247.
      /// </summary>
      private static async Task<float> RenderDynamic(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, float x, float y, float width, float height, int fontsize)
      {
         // The row count comes from the element's data table, not from cx.
         int rowsCount = PelbeVanPrintHelper.getRowCount(print);

         // Start at the element's Y position, or LastY1 + offset when 'last' is set
         float dynamicStartY = y;
         // With last set, the block starts that many units below LastY1 instead of at y. Example:
         // LastY1 200 and last "5" start at 205.
         if (!string.IsNullOrEmpty(print.last))
         {
            dynamicStartY = PrintDesignModel.LastY1 + ZendeRixHelper.ConvertToInt(print.last);
         }

         float currentY = dynamicStartY;
         float _w = width, _h = height, _x = x;
         int _fontsize = fontsize;

         if (rowsCount > 0)
         {
            for (int row = 0; row < rowsCount; row++)
            {
               // Rows stop once PrintDesignModel.Lastdt1RowIndex has reached the row count.
               if (PrintDesignModel.Lastdt1RowIndex >= rowsCount) break;

               string displayText = "";
               // "#" numbers rows from 1 without reading the data table.
               if (print.data == "#")
               {
                  displayText = (row + 1).ToString();
               }
               else
               {
                  displayText = PelbeVanPrintHelper.Douc(await PelbeVanPrintHelper.dtdata(print.data, print.dt, row, print), print);
               }

               string finalDisplayText = print.data1 + displayText + print.data2;
               // The band height y1 is passed as the text height, so each row is clipped to its
               // band and its returned Y is ignored.
               RenderText(canvas, print, finalDisplayText, _x, currentY, _w, print.y1, _fontsize);
               // Rows advance by the fixed band height, however many lines the text wrapped to.
               currentY += print.y1;
            }
         }

         // Update global LastY1 past the dynamic content
         PrintDesignModel.LastY1 = currentY + _h;

         // LastY1 was set to this value plus the element height, so relative elements that follow
         // leave that extra gap.
         return currentY; // Return the final Y position (bottom of dynamic content)
      }

      /// <summary>
      /// Render a List element with nested components.
      /// Child positions are relative to the list's origin (x, y).
      /// A bordered table child draws a border spanning all children; otherwise the list
      /// draws its own border only when set.
      /// </summary>
      private static async Task<float> RenderList(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, int pageNo, float x, float y, float width, float height, int fontsize)
      {
         // An empty list draws nothing and takes its height, or no space when it has no height.
         if (print.ComponentList == null || print.ComponentList.Data == null || print.ComponentList.Data.Count == 0)
         {
            return height > 0 ? y + height : y;
         }

         // childY follows the declared gaps between children, while maxEndpoint is the lowest
         // bottom edge so far; children are placed at maxEndpoint.
         float childY = y;
         float maxEndpoint = y;

         // Identify a table child that owns the list's border
         float? tableChildX = null, tableChildY = null, tableChildW = null;
         ZendeRix.Models.PrintDesignModel.PrintModel? tableChild = null;
         // Children are stacked in order, each starting at the bottom of everything drawn before
         // it; a child's own y adds space only through childY.
         foreach (var childPrint in print.ComponentList.Data)
         {
            float childX = x + childPrint.x;
            float childRenderY = childY;
            // Children without their own width or font size take the list's values.
            float childWidth = childPrint.w > 0 ? childPrint.w : width;
            float childHeight = childPrint.h;
            int childFontSize = childPrint.fontsize > 0 ? childPrint.fontsize : fontsize;

            // A table child takes over the list border when it is bordered, has siblings, and is
            // either not a "continues" table or has footer items.
            bool isTableWithBorderInListWithSiblings =
                childPrint.datatype?.ToLower() == "table" &&
                childPrint.border > 0 &&
                print.ComponentList.Data.Count > 1 &&
                (childPrint.rowType != "continues" ||
                 (childPrint.Footer != null && childPrint.Footer.Data != null &&
                  childPrint.Footer.Data.Any()));

            // Only the first qualifying table takes over the border; its position and width are
            // recorded for the rectangle drawn after all children.
            if (isTableWithBorderInListWithSiblings && tableChild == null)
            {
               tableChild = childPrint;
               tableChildX = childX;
               tableChildY = childRenderY;
               tableChildW = childWidth;
               // The flag stays set only while this child renders; the finally block below clears
               // it.
               _tableSkipBorderForListExtended = true;
            }

            // The child's own x and y are saved so they can be put back after any temporary
            // overwrite below.
            int tempY = childPrint.y, tempX = childPrint.x;
            float renderX = childX;
            float renderY = maxEndpoint;

            // Line elements use half-scaled coordinates
            if (childPrint.datatype?.ToLower() == "line")
            {
               // RenderLine doubles its inputs, so lines get halved positions: renderY =
               // maxEndpoint / 2 + childY / 2. Example: maxEndpoint 120 and childY 100 give 110,
               // drawn at 220.
               renderX = childX + x / 2f;
               renderY /= 2f;
               renderY += childRenderY / 2f;

               // Only an exact "horizontal" writes y; any other orientation writes x. The
               // overwrite is integer-truncated and restored after rendering.
               if (childPrint.orientation == "horizontal")
               {
                  tempY = childPrint.y;
                  childPrint.y = (int)renderY;
               }
               else
               {
                  tempX = childPrint.x;
                  childPrint.x = (int)renderX;
               }
            }
            float childEndpoint;
            try
            {
               // The child's model is restored right after rendering so the next list render
               // starts from the template values.
               childEndpoint = await RenderElement(canvas, childPrint, pageNo, renderX, renderY, childWidth, childHeight, childFontSize);
               childPrint.y = tempY;
               childPrint.x = tempX;
            }
            finally
            {
               // Cleared even when rendering throws, so the flag cannot stay set for later
               // elements on this thread.
               if (isTableWithBorderInListWithSiblings)
                  _tableSkipBorderForListExtended = false;
            }

            if (childEndpoint > maxEndpoint)
            {
               maxEndpoint = childEndpoint;
            }

            // Example: a child ending at 150 with y 8 moves childY to 158; negative y values count
            // as 0.
            childY = childEndpoint + Math.Max(0, childPrint.y);
         }

         // Table child owns the border; extend to the list's combined endpoint
         if (tableChild != null && tableChildX.HasValue && tableChildY.HasValue && tableChildW.HasValue
             && maxEndpoint > tableChildY.Value)
         {
            // The table child's border spans from its own top to just below the lowest child, 2
            // units past maxEndpoint, so it encloses the siblings drawn after it.
            using var paint = new SKPaint
            {
               Color = ParseColor(tableChild.color),
               Style = SKPaintStyle.Stroke,
               StrokeWidth = tableChild.border,
               IsAntialias = false
            };
            // The rectangle is as wide as the table child, not the whole list.
            canvas.DrawRect(
               new SKRect(tableChildX.Value, tableChildY.Value, tableChildX.Value + tableChildW.Value, maxEndpoint + 2),
               paint);
         }
         else if (print.border > 0)
         {
            using var paint = new SKPaint
            {
               Color = ParseColor(print.color),
               Style = SKPaintStyle.Stroke,
               StrokeWidth = print.border,
               IsAntialias = false
            };
            // Without an explicit height the list border wraps the children's combined extent.
            float listBorderHeight = height > 0 ? height : (maxEndpoint - y);
            canvas.DrawRect(new SKRect(x, y, x + width, y + listBorderHeight), paint);
         }

         // Like other renderers, an explicit height fixes the returned bottom.
         return height > 0 ? y + height : maxEndpoint;
      }

      /// <summary>
      /// Stable identity for a Table render instance, used to find the matching
      /// PrintTableRowsSingle state across page renders. Tables backed by a data table
      /// group by that dt (e.g. "dt1") so every render of the same table shares
      /// the same state; tables with no dt fall back to per-uniqueId state.
      /// </summary>
      private static string GetTablePaginationGroupId(ZendeRix.Models.PrintDesignModel.PrintModel print)
      {
         // Trimmed so " 1" and "1" share one state entry.
         if (!string.IsNullOrWhiteSpace(print.dt)) return "dt:" + print.dt.Trim();
         if (!string.IsNullOrWhiteSpace(print.uniqueId)) return print.uniqueId;
         // The hash code is per object, so this key matches only when the same model instance is
         // drawn again in the build.
         return "uid:" + print.GetHashCode().ToString();
      }

      /// <summary>
      /// Draws a table: a header row, then data rows from the saved position until the box is full,
      /// a continuation note if rows remain, the footer once all rows are done, and an outer
      /// border. Column widths are percentages of the table width, so Width 25 in a 400-wide table
      /// is 100. It returns the bottom edge, at least y + height when a height is set. Tables
      /// without columns draw nothing and return y.
      /// </summary>
      private static async Task<float> RenderTable(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, float x, float y, float width, float height, int fontsize)
      {
         if (print.tableColumns == null || !(print.tableColumns.Any())) return y;

         string tableStateId = GetTablePaginationGroupId(print);

         // Initialize state
         if (!_printedTablesList.Any(x => x.id == tableStateId))
         {
            // Created on the first render with the row count at that moment; renders on later
            // pages reuse it, so rows continue where the previous page stopped.
            _printedTablesList.Add(new PrintTableRowsSingle
            {
               id = tableStateId,
               LastRowCount = 0,
               RowsRemaing = false,
               RowsCount = PelbeVanPrintHelper.getRowCount(print),
               indices = new List<int>()
            });
         }
         // Found by id, so every render of the same group shares the one entry.
         var tblState = _printedTablesList.First(x => x.id == tableStateId);

         // One percent of the table width, multiplied by each column's Width.
         double widthPercentage = width / 100.0;
         float currentY = y;

         float currentX = x;

         // The largest top and bottom paddings across all columns set the minimum row height.
         double padding = print.tableColumns.Any() ? print.tableColumns.Max(c => c.PaddingTop) : 0;
         double paddingEnd = print.tableColumns.Any() ? print.tableColumns.Max(c => c.PaddingBottom) : 0;
         // Example: fontsize 10, paddings 2 and 2 give 10 + 2 + 2 + 6 = 20.
         float rowHeight = (float)(fontsize + padding + paddingEnd + 6);

         // Headers
         using var headerFont = new SKFont(SKTypeface.FromFamilyName(print.font ?? "Arial", SKFontStyle.Bold), fontsize);
         using var headerPaint = new SKPaint { Color = ParseColor(print.color), IsAntialias = true };
         var headerLinesList = new List<List<string>>();
         // The header row is at least one font size high and grows to the line count of the
         // tallest wrapped header times fontsize.
         float headerHeight = fontsize;

         foreach (var col in print.tableColumns)
         {
            // Header text wraps to the column width less its side paddings, with at least 1 unit
            // so the width stays positive.
            float cellW = (float)(widthPercentage * col.Width - col.PaddingLeft - col.PaddingRight);
            var wrappedLines = WrapText(col.Header ?? "", Math.Max(1, cellW), headerFont, headerPaint);
            headerLinesList.Add(wrappedLines);
            float hh = wrappedLines.Count * fontsize;
            if (hh > headerHeight) headerHeight = hh;
         }

         currentX = x;
         for (int c = 0; c < print.tableColumns.Count; c++)
         {
            var col = print.tableColumns[c];
            float cw = (float)(widthPercentage * col.Width);
            var wrappedLines = headerLinesList[c];

            // Header cell background is transparent
            using var cellBackgroundPaint = new SKPaint { Color = SKColor.Empty, Style = SKPaintStyle.Fill, IsAntialias = true };
            // SKColor.Empty is fully transparent, so this fill leaves the page as it was.
            canvas.DrawRect(new SKRect(currentX, currentY, currentX + cw, currentY + headerHeight), cellBackgroundPaint);

            // Each header cell gets its own outline when the table has a border.
            if (print.border > 0)
            {
               using var borderPaint = new SKPaint { Color = ParseColor(print.color), Style = SKPaintStyle.Stroke, StrokeWidth = print.border, IsAntialias = false };
               canvas.DrawRect(new SKRect(currentX, currentY, currentX + cw, currentY + headerHeight), borderPaint);
            }

            // Center lines vertically in header cell
            float totalTextHeight = wrappedLines.Count(l => !string.IsNullOrEmpty(l)) * fontsize;
            // Centers the non-empty lines vertically. Example: headerHeight 24 with one line at
            // fontsize 12 gives a baseline at currentY + 6 + 12.
            float currentTextY = currentY + (headerHeight - totalTextHeight) / 2 + fontsize;

            foreach (var line in wrappedLines)
            {
               if (string.IsNullOrEmpty(line))
               {
                  currentTextY += fontsize;
                  continue;
               }
               using var hBlob = CreateTextBlob(line, headerFont, headerPaint);
               var hb = hBlob.Bounds;
               // Headers are centered by the blob's ink bounds.
               float hColX = currentX + (cw - hb.Width) / 2 - hb.Left;
               canvas.DrawText(hBlob, hColX, currentTextY, headerPaint);
               currentTextY += fontsize;
            }

            currentX += cw;
         }

         // Data rows start directly under the header row.
         currentY += headerHeight;

         // Taken from the saved state, so it is the count when the state was created.
         int rowsCount = tblState.RowsCount;

         // With no rows the table is marked done and only the header, the fill-vertical rules and
         // the border are drawn.
         if (rowsCount == 0)
         {
            tblState.RowsRemaing = false;
            // With no rows, extend the fill-vertical columns to the table's bottom.
            if (!print.Footer.Data.Any() && print.rowType != "continues" && height > 0 && currentY < y + height - 0.01f)
               DrawTableFillVerticalColumnExtensions(canvas, print, x, currentY, y + height, widthPercentage);
            // The border reaches the box bottom or 2 below the header, whichever is lower.
            if (print.border > 0) {
               using var pBorder = new SKPaint { Color = ParseColor(print.color), Style = SKPaintStyle.Stroke, StrokeWidth = print.border, IsAntialias = false };
               float rowsDoneBottom = height > 0 ? Math.Max(y + height, currentY + 2) : currentY + 2;
               canvas.DrawRect(new SKRect(x, y, x + width, rowsDoneBottom), pBorder);
            }
            // Returns the header bottom, or the box bottom when that is lower.
            return height > 0 ? Math.Max(currentY, y + height) : currentY;
         }

         // The sort order is worked out once per table state and kept for later pages.
         if (tblState.indices == null || !(tblState.indices.Any()))
         {
            // Sorting applies only with sortByPorc, sales data, dt "1" and more than one row.
            if (print.sortByPorc && ZendeRix.Models.PrintDesignModel._PrintDataTablelList.isSales && print.dt == "1" &&
                ZendeRix.Models.PrintDesignModel._PrintDataTablelList.sales.dt1.Count > 1)
            {
               // indices maps each drawing position to a sales row index, ordered by PorcItem.
               tblState.indices = ZendeRix.Models.PrintDesignModel._PrintDataTablelList.sales.dt1.OrderBy(x => x.PorcItem).Select(item => item.index).ToList();
            }
         }

         // Group headings compare against this value; it restarts empty on each render, so the
         // first sorted row on each page gets a heading.
         string porcPrev = "";
         // Starts with the header height and adds each drawn row and heading; it is compared with
         // the box height to detect overflow.
         float contentHeight = headerHeight; // Track content height separately from page bottom logic

         // Resumes at LastRowCount, so a table continued on a new page skips rows already drawn.
         for (int slNo = tblState.LastRowCount; slNo < rowsCount; slNo++)
         {
            int i = slNo;
            // i is the data row index; slNo stays the position used for serial numbers.
            if (tblState.indices != null && tblState.indices.Count > slNo) i = tblState.indices[slNo];

            // First pass over the columns: measure the tallest cell before drawing anything.
            float thisRowHeight = rowHeight;
            float maxCellHeight = 0;
            float colWidth = 0;
            foreach (var col in print.tableColumns)
            {
               var tableColumn = col;
               colWidth = (float)(widthPercentage * tableColumn.Width);

               // The item type of the row, compared against the table's filter.
               string filterData = (await PelbeVanPrintHelper.dtdata("PorcItem", print.dt, i, print)).ToLower();
               bool canProceed = true;
               // The filter is matched by prefix, and "outsideservice" is tested before "service"
               // so it is not caught by the shorter prefix. A filter matching none of these
               // prefixes keeps every row.
               if (print.filter.ToLower().StartsWith("outsideservice")) { canProceed = (filterData == "outsideservice"); }
               else if (print.filter.ToLower().StartsWith("service")) { canProceed = (filterData == "service"); }
               else if (print.filter.ToLower().StartsWith("good")) { canProceed = (filterData == "goods"); }
               else if (print.filter.ToLower().StartsWith("package")) { canProceed = (filterData == "package"); }
               else if (print.filter.ToLower().StartsWith("product")) { canProceed = (filterData == "production"); }

               if (canProceed)
               {
                  // Data1 and Data2 are looked up and formatted when their DB flags are set;
                  // otherwise they are literal text.
                  string data1Text = tableColumn.Data1DB ? PelbeVanPrintHelper.DoubleStyle(await PelbeVanPrintHelper.dtdata(tableColumn.Data1, print.dt, i, print), tableColumn.DoubleStyle) : tableColumn.Data1;
                  string data2Text = tableColumn.Data2DB ? PelbeVanPrintHelper.DoubleStyle(await PelbeVanPrintHelper.dtdata(tableColumn.Data2, print.dt, i, print), tableColumn.DoubleStyle) : tableColumn.Data2;
                  string valueText = tableColumn.Value == "#" ? (slNo + 1).ToString() : PelbeVanPrintHelper.DoubleStyle(await PelbeVanPrintHelper.dtdata(tableColumn.Value, print.dt, i, print), tableColumn.DoubleStyle);

                  // Combined text logic
                  string combinedText = "";
                  // Parts are joined as Data1, value, Data2, with line breaks between them only
                  // when the NewLine flags are set and both neighbours are non-empty.
                  if (!string.IsNullOrEmpty(data1Text)) combinedText += data1Text;
                  if (tableColumn.Data1NewLine && !string.IsNullOrEmpty(data1Text) && !string.IsNullOrEmpty(valueText)) combinedText += "\n";
                  if (!string.IsNullOrEmpty(valueText)) combinedText += valueText;
                  if (tableColumn.Data2NewLine && !string.IsNullOrEmpty(valueText) && !string.IsNullOrEmpty(data2Text)) combinedText += "\n";
                  if (!string.IsNullOrEmpty(data2Text)) combinedText += data2Text;

                  // Cell height = top and bottom padding + 6, plus fontsize for the first line and
                  // 1.2 × fontsize per further line.
                  float cellPadding = (float)(tableColumn.PaddingTop + tableColumn.PaddingBottom + 6);
                  using var cellFont = new SKFont(SKTypeface.FromFamilyName(print.font ?? "Arial", SKFontStyle.Normal), fontsize);
                  using var cellPaint = new SKPaint { IsAntialias = true };

                  // Wrap and calculate height
                  float ls = fontsize * 1.2f;
                  // Text wraps to the column width less its side paddings.
                  float maxW = (float)(colWidth - tableColumn.PaddingLeft - tableColumn.PaddingRight);
                  var lines = WrapText(combinedText, maxW, cellFont, cellPaint);
                  // Example: fontsize 10, paddings 2 and 2 and 3 lines: 4 + 6 + 10 + 24 = 44.
                  cellPadding += (lines.Count - 1) * ls + fontsize;
                  if (cellPadding > maxCellHeight) maxCellHeight = cellPadding;
               }
            }

            // The row needs at least the configured row height
            thisRowHeight = maxCellHeight > 0 ? maxCellHeight : 0;
            // The row takes its tallest cell, but never less than rowHeight; a row the filter
            // leaves out takes no height.
            if (maxCellHeight > 0 && thisRowHeight < rowHeight) thisRowHeight = rowHeight;

            // Stop when the next row would not fit in the table's box; remaining rows go to the next page
            if (print.rowType != "continues" && height > 0)
            {
               // Available height is the box height less the header. Example: height 200 and
               // header 20 give 180; contentHeight already includes the 20, so rows are drawn
               // while the header plus rows stays within 180.
               float colW = height - headerHeight;

               // An overflowing row is left undrawn; LastRowCount still points at it, so the next
               // page starts there.
               if (contentHeight + thisRowHeight > colW) { tblState.RowsRemaing = true; break; }
            }

            // Group heading when the item type changes in sorted output
            if (tblState.indices != null && tblState.indices.Any()) {
               // Headings appear only when sorted indices exist and sortByPorc is set.
               string pGot = (await PelbeVanPrintHelper.dtdata("PorcItem", print.dt, i, print)).ToUpper();
               // A heading is drawn when the upper-cased item type differs from the previous one.
               if (porcPrev.ToUpper() != pGot && print.sortByPorc)
               {
                  porcPrev = pGot;
                  float pHeight = fontsize * 1.2f;

                  // Check if the group heading overflows -> continue on the next page
                  if (print.rowType != "continues" && height > 0)
                  {
                     // The header counts against the box only on the table's first page.
                     float currentPage_Y = (tblState.LastRowCount == 0) ? headerHeight : 0;

                     // A heading that would overflow moves to the next page together with its row.
                     if (contentHeight + pHeight > height - currentPage_Y)
                     {
                        tblState.RowsRemaing = true;
                        break;
                     }
                  }

                  // Divider
                  using var pBorder = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
                  // A divider line across the table width sits on top of the heading.
                  canvas.DrawLine(x + 0, currentY, x + width, currentY, pBorder);

                  using var pFont = new SKFont(SKTypeface.FromFamilyName(print.font ?? "Arial"), fontsize);
                  using var pPaint = new SKPaint { Color = ParseColor(print.color), IsAntialias = true };

                  // addDb sets the heading alignment: "center" or "right", and anything else gives
                  // left.
                  float porcX = x;
                  if (print.addDb?.ToLower() == "center")
                  {
                     pFont.MeasureText(porcPrev, out SKRect mBounds);
                     porcX = x + (width - mBounds.Width) / 2;
                  }
                  else if (print.addDb?.ToLower() == "right")
                  {
                     pFont.MeasureText(porcPrev, out SKRect mBounds);
                     porcX = x + width - mBounds.Width;
                  }

                  // The heading text is the item type in upper case, as stored in porcPrev.
                  canvas.DrawText(porcPrev, porcX, currentY + fontsize, pFont, pPaint);

                  // The heading's 1.2 × fontsize goes into both the drawing position and the
                  // overflow tally.
                  currentY += pHeight;
                  contentHeight += pHeight;
               }
            }

            // Second pass over the columns: draw each cell with the row height found above.
            currentX = x;
   
            // render cell
            foreach (var col in print.tableColumns)
            {
               var tableColumn = col;
               colWidth = (float)(widthPercentage * tableColumn.Width);

               // The same filter test as the measuring pass, so filtered rows draw nothing in any
               // column.
               string filterData = (await PelbeVanPrintHelper.dtdata("PorcItem", print.dt, i, print)).ToLower();
               bool canProceed = true;
               if (print.filter.ToLower().StartsWith("outsideservice")) { canProceed = (filterData == "outsideservice"); }
               else if (print.filter.ToLower().StartsWith("service")) { canProceed = (filterData == "service"); }
               else if (print.filter.ToLower().StartsWith("good")) { canProceed = (filterData == "goods"); }
               else if (print.filter.ToLower().StartsWith("package")) { canProceed = (filterData == "package"); }
               else if (print.filter.ToLower().StartsWith("product")) { canProceed = (filterData == "production"); }

               // A filtered row has maxCellHeight 0, so it takes no space and nothing is drawn for
               // it.
               if (canProceed)
               {
                  // Draw Borders for the cell
                  if (tableColumn.BorderLeft > 0 || tableColumn.BorderTop > 0 || tableColumn.BorderRight > 0 || tableColumn.BorderBottom > 0)
                  {
                     // Cell rules are 1-unit black lines, one for each enabled side, spanning the
                     // row height.
                     using var borderPaint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = false };
                     if (tableColumn.BorderLeft > 0)
                        canvas.DrawLine(currentX, currentY, currentX, currentY + thisRowHeight, borderPaint);
                     if (tableColumn.BorderTop > 0)
                        canvas.DrawLine(currentX, currentY, currentX + colWidth, currentY, borderPaint);
                     if (tableColumn.BorderRight > 0)
                        canvas.DrawLine(currentX + colWidth, currentY, currentX + colWidth, currentY + thisRowHeight, borderPaint);
                     if (tableColumn.BorderBottom > 0)
                        canvas.DrawLine(currentX, currentY + thisRowHeight, currentX + colWidth, currentY + thisRowHeight, borderPaint);
                  }

                  // Here data2Text holds the Data1 text and data1Text holds the Data2 text, so the
                  // joined order is Data1, value, Data2, as in the measuring pass.
                  string data2Text = tableColumn.Data1DB ? PelbeVanPrintHelper.DoubleStyle(await PelbeVanPrintHelper.dtdata(tableColumn.Data1, print.dt, i, print), tableColumn.DoubleStyle) : tableColumn.Data1;
                  string data1Text = tableColumn.Data2DB ? PelbeVanPrintHelper.DoubleStyle(await PelbeVanPrintHelper.dtdata(tableColumn.Data2, print.dt, i, print), tableColumn.DoubleStyle) : tableColumn.Data2;
                  string valueText = tableColumn.Value == "#" ? (slNo + 1).ToString() : PelbeVanPrintHelper.DoubleStyle(await PelbeVanPrintHelper.dtdata(tableColumn.Value, print.dt, i, print), tableColumn.DoubleStyle);

                  // Combined text logic
                  string combinedText = "";
                  // Empty parts are left out, and the NewLine flags add breaks only between
                  // non-empty neighbours.
                  if (!string.IsNullOrEmpty(data2Text)) combinedText += data2Text;
                  if (tableColumn.Data1NewLine && !string.IsNullOrEmpty(data2Text) && !string.IsNullOrEmpty(valueText)) combinedText += "\n";
                  if (!string.IsNullOrEmpty(valueText)) combinedText += valueText;
                  if (tableColumn.Data2NewLine && !string.IsNullOrEmpty(valueText) && !string.IsNullOrEmpty(data1Text)) combinedText += "\n";
                  if (!string.IsNullOrEmpty(data1Text)) combinedText += data1Text;

                  var cellFontStyle = SKFontStyle.Normal;
                  if (print.fontstyle?.ToLower() == "bold") cellFontStyle = SKFontStyle.Bold;

                  using var cellFont = new SKFont(SKTypeface.FromFamilyName(print.font ?? "Arial", cellFontStyle), fontsize);
                  using var cellPaint = new SKPaint { Color = ParseColor(print.color), IsAntialias = true };

                  // First baseline: row top + 3 + top padding + fontsize; later lines sit 1.2 ×
                  // fontsize apart.
                  float cy = (float)(currentY + 3 + tableColumn.PaddingTop + fontsize);
                  float maxW = (float)(colWidth - tableColumn.PaddingLeft - tableColumn.PaddingRight);

                  // Wrap into lines for rendering
                  List<string> rLines = new List<string>();
                  // Wrapped to the same width as in the measuring pass.
                  rLines = WrapText(combinedText, maxW, cellFont, cellPaint);

                  float ls = fontsize * 1.2f;
                  for (int lineIdx = 0; lineIdx < rLines.Count; lineIdx++)
                  {
                     string line = rLines[lineIdx];
                     if (string.IsNullOrEmpty(line)) continue;

                     SKRect tb = default;
                     cellFont.MeasureText(line, out tb);

                     float cellTx;
                     string align = tableColumn.Align?.ToLower() ?? "";
                     // Centers when the alignment is "center", or when no alignment is set and the
                     // header is "#" or "No" in any case.
                     if (align == "center" || (string.IsNullOrEmpty(align) && (tableColumn.Header?.Trim() == "#" || (tableColumn.Header?.Trim().Equals("No", StringComparison.OrdinalIgnoreCase) ?? false))))
                     {
                        cellTx = currentX + (colWidth - tb.Width) / 2;
                     }
                     else if (align == "right")
                     {
                        // Right-aligned text ends PaddingRight in from the column's right edge;
                        // left-aligned text starts PaddingLeft in.
                        cellTx = currentX + colWidth - tb.Width - (float)tableColumn.PaddingRight;
                     }
                     else
                     {
                        cellTx = currentX + (float)tableColumn.PaddingLeft;
                     }

                     // Example: cy 115 and fontsize 10 put the second line at 127.
                     float cellTy = cy + (lineIdx * ls);

                     // Drawn as a blob so Arabic and Indic cell text is shaped.
                     using var cellBlob = CreateTextBlob(line, cellFont, cellPaint);
                     canvas.DrawText(cellBlob, cellTx, cellTy, cellPaint);
                  }
               }
               // Columns advance by full width even when the row is filtered out.
               currentX += colWidth;
            }

            // Both the drawing position and the overflow tally move by the row height.
            currentY += thisRowHeight;
            contentHeight += thisRowHeight;

            // Progress is saved after each row, so a break leaves it at the first undrawn row.
            tblState.LastRowCount = slNo + 1; // Update progress

            // Only mark as NOT remaining when all rows are done
            if (tblState.LastRowCount >= tblState.RowsCount)
            {
               // The table is marked done once the last row has been drawn.
               tblState.RowsRemaing = false;
            }
         }

         // Check if there are still rows remaining that weren't rendered
         if (tblState.LastRowCount < tblState.RowsCount)
         {
            // Catches every early exit, so the page loops know another page is needed.
            tblState.RowsRemaing = true;
         }

         // When the table completes without a footer, extend the fill-vertical columns to the table's bottom.
         if (!tblState.RowsRemaing && !print.Footer.Data.Any() && print.rowType != "continues" && height > 0
             && currentY < y + height - 0.01f)
            DrawTableFillVerticalColumnExtensions(canvas, print, x, currentY, y + height, widthPercentage);

         // Continue indicator below the last rendered row
         float rowsBottom = currentY;
         // The note is drawn only for boxed tables, whose rows can overflow; its baseline is 5 +
         // 12 below the last row.
         if (tblState.RowsRemaing && print.rowType != "continues")
         {
            // The note uses a fixed size 12, not the table's font size.
            int continueFontSize = 12;
            using var continueFont = new SKFont(SKTypeface.FromFamilyName(print.font ?? "Arial", SKFontStyle.Normal), continueFontSize);
            using var continuePaint = new SKPaint { Color = ParseColor(print.color), IsAntialias = true };
            float continueGap = 5;
            float continueY = rowsBottom + continueGap + continueFontSize;
            canvas.DrawText("Continued on Next Page...", x, continueY, continueFont, continuePaint);
            // currentY moves just below the note so the border encloses it.
            currentY = continueY + continueFontSize * 0.3f;
         }

         // Render Footer once all rows for this table are done.
         if (!tblState.RowsRemaing && !tblState.FooterRendered && print.Footer != null && print.Footer.Data != null && print.Footer.Data.Any())
         {
            // For normal tables the smallest Footer.y is snapped to the table's body bottom;
            // for continues tables footer y is a raw offset below the body.
            bool normalizeY = print.rowType != "continues";
            // Holds the smallest footer y; it is used as the offset that shifts the footer up to
            // the body bottom.
            float maxCellHeight = 0;

            // For normal tables the footer block is shifted so its topmost item sits at the body
            // bottom. Example: footer ys 10 and 30 with currentY 300 give 300 and 320. For
            // "continues" tables each y is added to currentY as it stands.
            if (normalizeY)
            {
               var minY = print.Footer.Data.Any() ? print.Footer.Data.Min(f => f.y) : 0;
               maxCellHeight = minY;
            }

            float localEndpoint = currentY;
            // Render Footer items
            float maxItemEndpoint = currentY;

            // Footer items go through RenderElement like page elements; FooterRendered ensures
            // this happens once per table state.
            foreach (var item in print.Footer.Data)
            {
               float itemX = item.x;
               float itemY = item.y;
               float itemH = item.h;
               float itemW = item.w;
               // Items without their own font size use the table's.
               int itemFs = item.fontsize > 0 ? item.fontsize : fontsize;

               float localItemY;
               if (normalizeY)
               {
                  localItemY = currentY + (itemY - maxCellHeight);
               }
               else
               {
                  localItemY = currentY + itemY;
               }

               float renderX = x + itemX;
               float renderY = localItemY;

               int tempY = item.y;
               int tempX = item.x;
               // Footer lines are halved like list lines, because RenderLine doubles its inputs;
               // the item's x or y is overwritten during the call and restored afterwards.
               if (item.datatype.ToLower() == "line")
               {
                  renderX = itemX + x / 2f;
                  renderY /= 2f;
                  renderY += itemY / 2f;

                  if (item.orientation == "horizontal")
                  {
                     tempY = item.y;
                     item.y = (int)renderY;
                  }
                  else
                  {
                     tempX = item.x;
                     item.x = (int)renderX;
                  }
               }

               // Page number 0 is passed for footer items.
               float _itemEndpoint = await RenderElement(canvas, item, 0, renderX, renderY, itemW, itemH, itemFs);
               item.y = tempY;
               item.x = tempX;

               if (_itemEndpoint > maxItemEndpoint)
               {
                  maxItemEndpoint = _itemEndpoint;
               }

               // Track actual footer item bottom
               float itemBottom = renderY + (itemH > 0 ? itemH : Math.Max(itemFs, 1));
               // Estimated bottom: the item height, or its font size (at least 1) when it has
               // none; the larger of this and the returned endpoint is kept.
               if (itemBottom > localEndpoint)
               {
                  localEndpoint = itemBottom;
               }
            }

            // The table bottom moves below the whole footer.
            currentY = Math.Max(maxItemEndpoint, localEndpoint);
            // Marked so later renders of this table do not draw the footer again.
            tblState.FooterRendered = true;
         }

         // Draw parent border around full table (header + rows + footer)
         if (print.border > 0)
         {
            // The outer border wraps the header, rows, note and footer.
            using var borderPaint = new SKPaint { Color = ParseColor(print.color), Style = SKPaintStyle.Stroke, StrokeWidth = print.border, IsAntialias = false };
            // Border bottom: the box bottom, or 2 below the content, whichever is lower on the
            // page.
            float borderH = height > 0
                ? Math.Max(y + height, currentY + 2)
                : currentY + 2;
            canvas.DrawRect(new SKRect(x, y, x + width, borderH), borderPaint);
         }

         // With an explicit height the returned endpoint reaches at least the table's bottom
         if (height > 0)
            return Math.Max(currentY, y + height);
         else
            return currentY;
      }

      /// <summary>
      /// Draws the left/right rules of "Fill Vertically" columns from the end of the
      /// data body (<paramref name="dataBodyEndY"/>) down to <paramref name="fillBottomY"/>.
      /// </summary>
      private static void DrawTableFillVerticalColumnExtensions(SKCanvas canvas, ZendeRix.Models.PrintDesignModel.PrintModel print, float x, float dataBodyEndY, float fillBottomY, double widthPercentage)
      {
         // Nothing is drawn when the body already reaches the bottom (within 0.01) or when there
         // are no columns.
         if (dataBodyEndY >= fillBottomY - 0.01f) return;
         if (print.tableColumns == null || print.tableColumns.Count == 0) return;

         // Left edge of the current column; it advances by every column's width, including columns
         // skipped below.
         float cx = x;
         foreach (var col in print.tableColumns)
         {
            float cw = (float)(widthPercentage * col.Width);
            // Only FillVertically columns are extended, and only on the sides whose rules are
            // enabled.
            if (!col.FillVertically)
            {
               cx += cw;
               continue;
            }

            // Match the column's own left/right rules
            using var paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = false };
            if (col.BorderLeft > 0)
               canvas.DrawLine(cx, dataBodyEndY, cx, fillBottomY, paint);
            if (col.BorderRight > 0)
               canvas.DrawLine(cx + cw, dataBodyEndY, cx + cw, fillBottomY, paint);

            cx += cw;
         }
      }

      /// <summary>
      /// Pagination state for one table group: LastRowCount is the next drawing position,
      /// RowsRemaing tells the page loops more rows are pending, RowsCount is fixed when the entry
      /// is created, FooterRendered stops a second footer, and indices optionally maps positions to
      /// sorted row indices.
      /// </summary>
      private class PrintTableRowsSingle
      {
         /// <summary>
         /// Key from GetTablePaginationGroupId.
         /// </summary>
         public string id { get; set; } = "";
         public int LastRowCount { get; set; }
         public bool RowsRemaing { get; set; }
         public int RowsCount { get; set; }
         public bool FooterRendered { get; set; }
         /// <summary>
         /// Empty means rows are drawn in data order.
         /// </summary>
         public List<int> indices { get; set; } = new();
      }

   }
}

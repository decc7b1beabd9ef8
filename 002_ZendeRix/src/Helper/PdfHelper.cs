/*
 * Turns report row and footer nodes into A4 PDF bytes, then saves them through a file dialog or
 * hands them to a printer callback. Every public entry point wraps its data in one or more Section
 * records and calls Build. Build filters rows with the export settings and drives a single Writer,
 * which keeps the current page, graphics and vertical position as shared state while headings,
 * tables and footers are laid down in order. Writer.Finish must run after all content, because
 * page numbers need the final page count. The bytes then go to SaveAsync, or to PrintOrSaveAsync,
 * which falls back to saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// The PDF form of a report (the counterpart of ExcelHelper): headings, the table of row nodes
    /// (columns from the first row's children, group rows as bands) and the footer totals, laid out
    /// with the report's export settings. Saved where the user chooses, or handed to the printer.
    /// </summary>
    public static class PdfHelper
    {
        /// <summary>
        /// Prints a report PDF on the named printer; set by the application (the library has no
        /// PDF printing of its own). Unset, or false: the report is saved as a PDF instead.
        /// </summary>
        public static Func<string, byte[], Task<bool>> PrintHandler { get; set; }

        /// <summary>
        /// Runs once, before the first use of the class; it is skipped when the application has
        /// installed its own font resolver or when not on Windows.
        /// </summary>
        static PdfHelper()
        {
            // PDFsharp takes fonts from Windows only when told to.
            if (GlobalFontSettings.FontResolver == null && OperatingSystem.IsWindows())
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        }

        /// <summary>
        /// Heading is printed above the section's table only when non-blank; single-table and
        /// four-table reports pass null.
        /// </summary>
        sealed record Section(string Heading, List<ReportDataNode> Rows, List<ReportFooterNode> Footer);

        /// <summary>
        /// Build runs synchronously before the await, so the save dialog only appears once the
        /// whole document has been laid out.
        /// </summary>
        public static async void GeneratePDFReport(string heading, string subHead, List<ReportDataNode> rows, List<ReportFooterNode> footer, ReportExportSettings settings)
            => await SaveAsync(heading, subHead, Build(heading, subHead, new[] { new Section(null, rows, footer) }, settings), settings);

        public static async void GeneratePDFReportForPrint(string printerName, string heading, string subHead, List<ReportDataNode> rows, List<ReportFooterNode> footer, ReportExportSettings settings)
            => await PrintOrSaveAsync(printerName, heading, subHead, Build(heading, subHead, new[] { new Section(null, rows, footer) }, settings), settings);

        /// <summary>
        /// The two tables are not placed side by side; Build writes the left section and then the
        /// right one down the page, each with its optional heading.
        /// </summary>
        public static async void GeneratePDFReportTwoColumns(string heading, string subHead, List<ReportDataNode> rowsLeft, List<ReportDataNode> rowsRight,
            List<ReportFooterNode> footerLeft, List<ReportFooterNode> footerRight, ReportExportSettings settings, string leftHeading = null, string rightHeading = null)
            => await SaveAsync(heading, subHead, Build(heading, subHead, TwoSections(rowsLeft, rowsRight, footerLeft, footerRight, leftHeading, rightHeading), settings), settings);

        public static async void GeneratePDFReportTwoColumnsForPrint(string printerName, string heading, string subHead, List<ReportDataNode> rowsLeft, List<ReportDataNode> rowsRight,
            List<ReportFooterNode> footerLeft, List<ReportFooterNode> footerRight, ReportExportSettings settings, string leftHeading = null, string rightHeading = null)
            => await PrintOrSaveAsync(printerName, heading, subHead, Build(heading, subHead, TwoSections(rowsLeft, rowsRight, footerLeft, footerRight, leftHeading, rightHeading), settings), settings);

        /// <summary>
        /// The four sections are written one below another in the order top-left, top-right,
        /// bottom-left, bottom-right.
        /// </summary>
        public static async void GeneratePDFReportFourColumns(string heading, string subHead,
            List<ReportDataNode> rowsTopLeft, List<ReportDataNode> rowsTopRight, List<ReportDataNode> rowsBottomLeft, List<ReportDataNode> rowsBottomRight,
            List<ReportFooterNode> footerTopLeft, List<ReportFooterNode> footerTopRight, List<ReportFooterNode> footerBottomLeft, List<ReportFooterNode> footerBottomRight,
            ReportExportSettings settings)
            => await SaveAsync(heading, subHead, Build(heading, subHead, new[]
            {
                new Section(null, rowsTopLeft, footerTopLeft), new Section(null, rowsTopRight, footerTopRight),
                new Section(null, rowsBottomLeft, footerBottomLeft), new Section(null, rowsBottomRight, footerBottomRight),
            }, settings), settings);

        public static async void GeneratePDFReportFourColumnsForPrint(string printerName, string heading, string subHead,
            List<ReportDataNode> rowsTopLeft, List<ReportDataNode> rowsTopRight, List<ReportDataNode> rowsBottomLeft, List<ReportDataNode> rowsBottomRight,
            List<ReportFooterNode> footerTopLeft, List<ReportFooterNode> footerTopRight, List<ReportFooterNode> footerBottomLeft, List<ReportFooterNode> footerBottomRight,
            ReportExportSettings settings)
            => await PrintOrSaveAsync(printerName, heading, subHead, Build(heading, subHead, new[]
            {
                new Section(null, rowsTopLeft, footerTopLeft), new Section(null, rowsTopRight, footerTopRight),
                new Section(null, rowsBottomLeft, footerBottomLeft), new Section(null, rowsBottomRight, footerBottomRight),
            }, settings), settings);

        static Section[] TwoSections(List<ReportDataNode> left, List<ReportDataNode> right, List<ReportFooterNode> footerLeft,
            List<ReportFooterNode> footerRight, string leftHeading, string rightHeading) =>
            new[] { new Section(leftHeading, left, footerLeft), new Section(rightHeading, right, footerRight) };

        static async Task SaveAsync(string heading, string subHead, byte[] pdf, ReportExportSettings settings)
        {
            try
            {
                // Build returns null when every section has no rows, so this is the single place
                // the user hears about an empty report.
                if (pdf == null)
                {
                    ZendeRix.cs.MessageBox2.GetService().Alert("No data available to generate the PDF. Please search using different criteria.", "", ZendeRix.Constants.MessageType.Notification);
                    return;
                }
                // The sub-heading goes in brackets, e.g. heading "Stock" and subHead "Outlet 1"
                // give "Stock - (Outlet 1)" before ToFileName replaces unusable characters with
                // "_".
                string safeFile = ZendeRix.cs.ZendeRixHelper.ToFileName(heading + (string.IsNullOrEmpty(subHead) ? "" : " - (" + subHead + ")"), "_");
                string fileName = await ZendeRix.cs.PelbeVanHelper2.GetService().OpenSaveFileDialog("PDF|*.pdf", safeFile);
                // The file opens after saving unless the settings say otherwise; with no settings
                // it opens.
                await ExcelHelper.SaveStreamWithSafeReplace(new MemoryStream(pdf), fileName, openFile: settings?.OpenFileAfterSave ?? true);
            }
            catch (Exception ex)
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("The PDF could not be saved: " + ex.Message, "", ZendeRix.Constants.MessageType.Notification);
            }
        }

        /// <summary>
        /// A null pdf skips the printer and reaches SaveAsync, which shows the no-data alert.
        /// </summary>
        static async Task PrintOrSaveAsync(string printerName, string heading, string subHead, byte[] pdf, ReportExportSettings settings)
        {
            if (pdf != null && PrintHandler != null)
            {
                try
                {
                    // A handler that returns false or throws leaves the report to be saved as a
                    // PDF, so a print failure never loses the output.
                    if (await PrintHandler(printerName, pdf))
                        return;
                }
                catch { }
            }
            await SaveAsync(heading, subHead, pdf, settings);
        }

        /// <summary>The report as PDF bytes; null when there is no row at all.</summary>
        public static byte[] BuildReport(string heading, string subHead, List<ReportDataNode> rows, List<ReportFooterNode> footer, ReportExportSettings settings) =>
            Build(heading, subHead, new[] { new Section(null, rows, footer) }, settings);

        static byte[] Build(string heading, string subHead, IEnumerable<Section> sections, ReportExportSettings settings)
        {
            // ApplySettings gets a copy of each row list, and a null list becomes empty, so later
            // code can read Rows.Count without null checks.
            var list = sections.Select(s => s with
            {
                Rows = s.Rows == null ? new List<ReportDataNode>() : settings != null ? ReportSettingsHelper.ApplySettings(s.Rows.ToList(), settings) : s.Rows,
            }).ToList();
            // One non-empty section is enough to produce a document; empty sections still print
            // their heading and footer.
            if (list.All(s => s.Rows.Count == 0))
                return null;

            using var doc = new PdfDocument();
            doc.Info.Title = heading ?? "";
            var w = new Writer(doc, settings);
            // Top lines in order: custom heading, custom sub-heading, report heading, report
            // sub-heading, each centred; blank ones are left out.
            if (!string.IsNullOrWhiteSpace(settings?.CustomHeading)) w.Line(settings.CustomHeading, w.Title, XStringFormats.TopCenter);
            if (!string.IsNullOrWhiteSpace(settings?.CustomSubheading)) w.Line(settings.CustomSubheading, w.Small, XStringFormats.TopCenter);
            w.Line(heading ?? "", w.Title, XStringFormats.TopCenter);
            if (!string.IsNullOrWhiteSpace(subHead)) w.Line(subHead, w.Small, XStringFormats.TopCenter);
            w.Space(6);
            foreach (var s in list)
            {
                if (!string.IsNullOrWhiteSpace(s.Heading))
                {
                    w.Space(4);
                    w.Line(s.Heading, w.Bold, XStringFormats.TopLeft);
                }
                w.Table(s.Rows);
                // Footers print unless the settings turn them off; no settings means they print.
                bool footerOn = settings?.PrintIncludeReportFooter ?? true;
                if (footerOn && s.Footer != null && s.Footer.Count > 0)
                {
                    w.Space(6);
                    foreach (var f in s.Footer)
                        w.Footer(f, 0);
                }
                w.Space(8);
            }
            // Finish disposes the last page's graphics and stamps page numbers; saving before it
            // would leave those out.
            w.Finish();
            using var ms = new MemoryStream();
            // false keeps the MemoryStream open so ToArray can still read it.
            doc.Save(ms, false);
            return ms.ToArray();
        }

        /// <summary>Lays text and tables down the pages, starting a new page when one is full.</summary>
        sealed class Writer
        {
            readonly PdfDocument _doc;
            readonly ReportExportSettings _settings;
            readonly double _margin;
            readonly bool _landscape, _zebra, _verticalBorders, _repeatHeader;
            readonly XColor _headerFill, _headerText;
            public readonly XFont Title, Small, Bold, Cell, CellBold;
            PdfPage _page;
            XGraphics _gfx;
            double _y;
            readonly double _rowHeight;

            public Writer(PdfDocument doc, ReportExportSettings settings)
            {
                _doc = doc;
                _settings = settings;
                double margin = 30;
                // A margin that is missing, not a number, zero or negative leaves the 30-point
                // default.
                try { if (settings != null && Convert.ToDouble(settings.PdfMargin) > 0) margin = Convert.ToDouble(settings.PdfMargin); } catch { }
                _margin = margin;
                _landscape = settings?.IsLandscape ?? false;
                _zebra = !(settings?.DisableZebraStriping ?? false);
                _verticalBorders = settings?.DrawVerticalBorders ?? false;
                _repeatHeader = settings?.IncludeTableHeaderOnAllPages ?? true;
                _headerFill = ColorOr(settings?.CustomHeaderColor, XColors.LightGray);
                _headerText = ColorOr(settings?.CustomHeaderTextColor, XColors.Black);
                // Compact mode shrinks table text from 8.5 to 7 points; titles and footers' small
                // text keep their fixed sizes.
                double size = (settings?.CompactMode ?? false) ? 7 : 8.5;
                Title = new XFont("Arial", 13, XFontStyleEx.Bold);
                Small = new XFont("Arial", 9, XFontStyleEx.Regular);
                Bold = new XFont("Arial", 10, XFontStyleEx.Bold);
                Cell = new XFont("Arial", size, XFontStyleEx.Regular);
                CellBold = new XFont("Arial", size, XFontStyleEx.Bold);
                // Row height scales with the cell font: 8.5 × 1.9 = 16.15 points, or 13.3 in
                // compact mode.
                _rowHeight = size * 1.9;
                NewPage();
            }

            /// <summary>
            /// Accepts any string System.Drawing's HTML colour parser reads, such as "#336699" or a
            /// colour name; blank or unreadable values give the fallback.
            /// </summary>
            static XColor ColorOr(string html, XColor fallback)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(html)) return fallback;
                    var c = System.Drawing.ColorTranslator.FromHtml(html.Trim());
                    return XColor.FromArgb(c.A, c.R, c.G, c.B);
                }
                catch { return fallback; }
            }

            /// <summary>
            /// Both read the current page, so they follow its orientation; for A4 portrait (595 ×
            /// 842 points) with a 30 margin, Width is 535 and Bottom is 798.
            /// </summary>
            double Width => _page.Width.Point - 2 * _margin;
            /// <summary>
            /// The extra 14 points keep content clear of the 12-point page-number band that Finish
            /// draws at Height − margin.
            /// </summary>
            double Bottom => _page.Height.Point - _margin - 14;

            void NewPage()
            {
                // The previous page's graphics are disposed before a new page is added, since only
                // one page is drawn on at a time.
                _gfx?.Dispose();
                _page = _doc.AddPage();
                _page.Size = PageSize.A4;
                _page.Orientation = _landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
                _gfx = XGraphics.FromPdfPage(_page);
                _y = _margin;
            }

            /// <summary>
            /// Space never checks this; an overflow from spacing is caught by the next Line, Table
            /// row or Footer, which starts a new page.
            /// </summary>
            bool Fits(double height) => _y + height <= Bottom;

            public void Space(double h) => _y += h;

            public void Line(string text, XFont font, XStringFormat format)
            {
                // Line height is 1.5 × font size, e.g. 19.5 points for the 13-point title.
                double h = font.Size * 1.5;
                if (!Fits(h)) NewPage();
                _gfx.DrawString(Fit(text, font, Width), font, XBrushes.Black, new XRect(_margin, _y, Width, h), format);
                _y += h;
            }

            string Fit(string text, XFont font, double width)
            {
                text ??= "";
                // Text that already fits, or a box 4 points wide or less, is returned unchanged.
                if (width <= 4 || _gfx.MeasureString(text, font).Width <= width) return text;
                // Characters come off the end one at a time until text plus the ellipsis fits; if
                // none fits, only "…" is drawn.
                while (text.Length > 0 && _gfx.MeasureString(text + "…", font).Width > width)
                    text = text[..^1];
                return text + "…";
            }

            public void Table(List<ReportDataNode> rows)
            {
                if (rows.Count == 0) return;
                // The column set comes from the first non-group row that has children, falling
                // back to the first row; every later row is drawn against these columns.
                var first = rows.FirstOrDefault(r => !r.IsGroup && r.Children != null && r.Children.Any()) ?? rows[0];
                var columns = (first.Children ?? new List<ReportDataNode>()).OrderBy(c => c.OrderNo).ToList();
                if (columns.Count == 0) columns = new List<ReportDataNode> { new() { Title = "Data", Width = 1 } };
                // Widths are shares of the page width with each column counted as at least 1, e.g.
                // widths 2, 1, 1 on 535 points give 267.5, 133.75 and 133.75.
                double total = columns.Sum(c => Math.Max(1, c.Width));
                var widths = columns.Select(c => Width * Math.Max(1, c.Width) / total).ToList();

                void Header()
                {
                    // Each header band is 2 points inset on both sides of a column, so titles are
                    // fitted to width − 4.
                    if (!Fits(_rowHeight)) NewPage();
                    _gfx.DrawRectangle(new XSolidBrush(_headerFill), _margin, _y, Width, _rowHeight);
                    double x = _margin;
                    for (int i = 0; i < columns.Count; i++)
                    {
                        _gfx.DrawString(Fit(columns[i].Title, CellBold, widths[i] - 4), CellBold, new XSolidBrush(_headerText),
                            new XRect(x + 2, _y, widths[i] - 4, _rowHeight), XStringFormats.Center);
                        x += widths[i];
                    }
                    _y += _rowHeight;
                }

                Header();
                int index = 0;
                foreach (var row in rows)
                {
                    // Page breaks happen before a row, never within one; the header repeats on the
                    // new page only when that setting is on, which it is by default.
                    if (!Fits(_rowHeight))
                    {
                        NewPage();
                        if (_repeatHeader) Header();
                    }
                    if (row.IsGroup)
                    {
                        // Summary group rows get half a row of extra space above their band.
                        if (row.IsSummary) _y += _rowHeight / 2;
                        _gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(0x63, 0xAC, 0xFF)), _margin, _y, Width, _rowHeight);
                        _gfx.DrawString(Fit(row.Title, CellBold, Width - 4), CellBold, XBrushes.Black, new XRect(_margin + 2, _y, Width - 4, _rowHeight), XStringFormats.CenterLeft);
                        _y += _rowHeight;
                        // Resetting the count means the first data row after every group band is
                        // unshaded.
                        index = 0;
                        continue;
                    }
                    // Odd-numbered rows since the last band or table start get the light stripe.
                    if (_zebra && index % 2 == 1)
                        _gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(0xF3, 0xF4, 0xF6)), _margin, _y, Width, _rowHeight);
                    // A row with no children is drawn as one cell, using its own Value, in the
                    // first column.
                    var cells = (row.Children != null && row.Children.Any() ? row.Children.OrderBy(c => c.OrderNo).ToList() : new List<ReportDataNode> { row });
                    double x = _margin;
                    for (int i = 0; i < columns.Count; i++)
                    {
                        // Cells pair with columns by position after sorting on OrderNo, not by
                        // title; a row with fewer cells leaves the rest blank, and extra cells are
                        // not drawn.
                        var cell = i < cells.Count ? cells[i] : null;
                        if (cell != null)
                            _gfx.DrawString(Fit(cell.Value ?? "", Cell, widths[i] - 4), Cell, XBrushes.Black, new XRect(x + 2, _y, widths[i] - 4, _rowHeight),
                                cell.IsNumeric ? XStringFormats.CenterRight : XStringFormats.CenterLeft);
                        // The divider goes on each column's left edge except the first, so the
                        // outer edges have no lines.
                        if (_verticalBorders && i > 0)
                            _gfx.DrawLine(XPens.LightGray, x, _y, x, _y + _rowHeight);
                        x += widths[i];
                    }
                    // Each data row is underlined across the full table width; group bands are
                    // not.
                    _gfx.DrawLine(XPens.LightGray, _margin, _y + _rowHeight, _margin + Width, _y + _rowHeight);
                    _y += _rowHeight;
                    index++;
                }
            }

            public void Footer(ReportFooterNode node, int depth)
            {
                // Total nodes are bold; the label sits in the left half, reduced by 12 points of
                // indent per nesting level.
                var font = node.IsTotal ? CellBold : Cell;
                if (!Fits(_rowHeight)) NewPage();
                double indent = 12 * depth;
                double labelWidth = Width * 0.5 - indent;
                _gfx.DrawString(Fit(node.Title, font, labelWidth), font, XBrushes.Black, new XRect(_margin + indent, _y, labelWidth, _rowHeight), XStringFormats.CenterLeft);
                // The value is right-aligned in the third quarter of the width, from 50% to 75%,
                // and is skipped when empty.
                if (!string.IsNullOrEmpty(node.Value))
                    _gfx.DrawString(Fit(node.Value, font, Width * 0.25), font, XBrushes.Black, new XRect(_margin + Width * 0.5, _y, Width * 0.25, _rowHeight), XStringFormats.CenterRight);
                _y += _rowHeight;
                // Children follow their parent depth-first, one row each, each level indented
                // another 12 points.
                foreach (var child in node.Children ?? new List<ReportFooterNode>())
                    Footer(child, depth + 1);
            }

            public void Finish()
            {
                // The last page's graphics must be released before each page is reopened below in
                // Append mode.
                _gfx?.Dispose();
                _gfx = null;
                // Page numbers are on unless the settings turn them off.
                if (!(_settings?.IncludePageNumbers ?? true)) return;
                int count = _doc.PageCount;
                for (int i = 0; i < count; i++)
                {
                    var page = _doc.Pages[i];
                    // Append draws over each page's existing content; the text is centred in the
                    // band below Bottom, e.g. "Page 2 of 5".
                    using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                    gfx.DrawString($"Page {i + 1} of {count}", Small, XBrushes.Gray,
                        new XRect(_margin, page.Height.Point - _margin, page.Width.Point - 2 * _margin, 12), XStringFormats.Center);
                }
            }
        }
    }
}

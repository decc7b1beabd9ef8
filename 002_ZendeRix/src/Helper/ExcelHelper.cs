/*
 * Builds Excel workbooks with ClosedXML from report view-model data and writes them to a path the
 * user picks in a save dialog. Generic reports go from SaveExcelToFile through CreateExcelStream,
 * which writes heading rows, column titles taken from one node's ordered children, then group,
 * line, item and data rows, item-block boxes and an optional footer tree. The two- and
 * four-section exports place several tables side by side or in a grid through WriteDataSection.
 * The attendance chart and the VAT return build their own fixed layouts. Row positions pass
 * between helpers as ints: each writer takes a starting row and returns the next free one. All
 * saves except the VAT return go through SaveStreamWithSafeReplace, which never overwrites an
 * existing file and moves to a numbered name instead.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Dynamic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZendeRix.cs;
using ClosedXML.Excel;
using ZendeRix.Models;
using ZendeRix.VM.Hrm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Stateless static helpers. The only state is the worksheet passed between methods and the row
    /// counters each method returns, so the order of writes decides where every block lands.
    /// </summary>
    public static class ExcelHelper
    {
        #region Common Private Methods
        /// <summary>
        /// Creates an Excel workbook stream from the provided data nodes
        /// </summary>
        /// <param name="mainList">List of data nodes to export</param>
        /// <param name="footerTree">Optional footer data</param>
        /// <param name="heading">Optional report heading</param>
        /// <param name="subheading">Optional report subheading</param>
        /// <param name="sheetName">Excel worksheet name</param>
        /// <param name="includeAutoFilter">Whether to include auto-filter on headers</param>
        /// <param name="amountFormat">Number format for amount columns</param>
        /// <returns>MemoryStream containing the Excel file</returns>
        private static MemoryStream CreateExcelStream(
            IEnumerable<ReportDataNode> mainList,
            IEnumerable<ReportFooterNode> footerTree = null,
            string heading = null,
            string subheading = null,
            string sheetName = "Report",
            bool includeAutoFilter = true,
            string amountFormat = "#,##0.00",
            string customHeading = null,
            string customSubheading = null
            )

        {
            var wb = new XLWorkbook();
            // A blank or whitespace sheet name falls back to "Sheet1"; any other name is passed to
            // ClosedXML as it is.
            var ws = wb.Worksheets.Add(string.IsNullOrWhiteSpace(sheetName) ? "Sheet1" : sheetName);

            // Capture children BEFORE modifying header rows (needed for accurate header count)
            var firstChildNode = mainList.FirstOrDefault(r => !r.IsGroup && !r.IsChild && r.Children != null && r.Children.Any())
                                 ?? mainList.FirstOrDefault(r => r.Children != null && r.Children.Any())
                                 ?? mainList.First();
            // The template node is the first plain row (not group, not child) that has children,
            // then any row with children, then simply the first row; First() throws on an empty
            // list, so callers must pass at least one node. Its child count sets the table width:
            // a template with 6 children gives headerCount 6, and a childless template gives 1.
            int headerCount = Math.Max(1, firstChildNode.Children?.Count ?? 1);
            // When this is false the sheet becomes a single "Data" column, and auto-filter,
            // freezing and per-column value rows are all skipped.
            bool firstNodeHasChildren = firstChildNode.Children != null && firstChildNode.Children.Any();

            // Adjust start row based on headings
            int rowStart = 1;
            // The heading rows are merged across headerCount columns, and the call returns the
            // next free row plus one blank spacer row when any heading was written. For example,
            // starting at row 1 with a heading and a subheading, rows 1 and 2 are filled, row 3
            // stays blank and 4 is returned.
            rowStart = WriteReportHeaderRows(ws, rowStart, headerCount, customHeading, customSubheading, heading, subheading);

            // Kept separately because rowStart keeps advancing. Both the auto-filter range and the
            // frozen pane are anchored to this row.
            int headerRowIndex = rowStart;

            // Column headers from the children order
            if (firstNodeHasChildren)
            {
                // Titles are laid out in OrderNo order. Data rows are sorted by OrderNo as well,
                // so a value lines up under its title only if every row's children follow the same
                // OrderNo sequence as the template.
                var children = firstChildNode.Children.OrderBy(x => x.OrderNo).ToList();
                int colIndex = 0;
                foreach (var h in children)
                {
                    var cell = ws.Cell(headerRowIndex, colIndex + 1);
                    cell.SetValue(h.Title);
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.LightGray;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    colIndex++;
                }
                // Consumes the title row, so the first data row lands directly under the column
                // titles.
                rowStart++;
            }
            else
            {
                // The fallback header gives a single-column sheet a labelled column A.
                ws.Cell(headerRowIndex, 1).SetValue("Data");
                ws.Cell(headerRowIndex, 1).Style.Font.Bold = true;
                rowStart++;
            }

            // Line rows whose label may need wrapping (row, label length).
            var labelRows = new List<(int Row, int Length)>();
            // Track item-block spans so a box can be drawn around each full item.
            var blockRows = new List<(int First, int Last)>();
            // -1 means no block is open. Sheet rows start at 1, so the "> 0" tests below reliably
            // tell whether a block is in progress.
            int currentBlockFirst = -1;

            if (mainList != null)
            {
                foreach (var parent in mainList)
                {
                    // Detect item block start
                    if (parent.IsBlockStart)
                    {
                        // A new block start closes the previous block on the row just above it.
                        // Blocks are therefore contiguous, and the last one is closed after the
                        // loop.
                        if (currentBlockFirst > 0)
                            blockRows.Add((currentBlockFirst, rowStart - 1));
                        currentBlockFirst = rowStart;
                    }
                    if (parent.IsGroup)
                    {
                        // Summary groups get one blank row above and one below. Ordinary groups
                        // take exactly one row.
                        if (parent.IsSummary) rowStart++;// space
                        if (headerCount > 1)
                        {
                            // Only multi-column tables are merged; with headerCount 1 the title
                            // sits alone in column A.
                            ws.Range(rowStart, 1, rowStart, headerCount).Merge(); // Merge all columns for group row
                        }

                        var groupCell = ws.Cell(rowStart, 1);
                        // The prefix marks group rows visually so they stand apart from the data
                        // rows.
                        groupCell.SetValue("⨮ " + parent.Title);
                        groupCell.Style.Font.Bold = true;
                        groupCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#63ACFF");
                        groupCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        groupCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        // A fixed height gives group rows a taller band than the default row
                        // height.
                        ws.Row(rowStart).Height = 18;

                        rowStart++;
                        if (parent.IsSummary) rowStart++;
                    }
                    else if (firstNodeHasChildren && parent.IsChild)
                    {
                        // A line row without children gets an empty list, so the lookups below
                        // return null instead of throwing.
                        var ordered = (parent.Children ?? new List<ReportDataNode>())
                            .OrderBy(c => c.OrderNo).ToList();

                        // These Note values switch a line row into a compact sub-table row. The
                        // text inside it is written into fixed columns instead of as one merged
                        // label.
                        if (parent.Note == "ItemTable" || parent.Note == "ItemTableHeader")
                        {
                            if (parent.Note == "ItemTableHeader")
                            {
                                // Item-group table column header
                                rowStart++;
                                // The header marker row was already skipped by the increment just
                                // above. continue bypasses the shared rowStart++ at the end of
                                // this branch, so the marker uses exactly one blank row.
                                continue;
                            }
                            // Item row → expand across 4 data columns
                            string item = GetPropertyValueAsString(ordered.FirstOrDefault(c => c.Key == "AccountName"));
                            string reference = GetPropertyValueAsString(ordered.FirstOrDefault(c => c.Key == "Reference"));
                            string date = GetPropertyValueAsString(ordered.FirstOrDefault(c => c.Key == "Date"));
                            string amount = GetPropertyValueAsString(ordered.FirstOrDefault(c => c.Key == "DebitString"));

                            var colVals = new string[] { item ?? "", reference ?? "", date ?? "", amount ?? "" };
                            // The targets are parallel to colVals and place item in B, reference
                            // in C, date in A and amount in E. A target beyond headerCount is
                            // dropped by the range check below, so with a 4-column table the
                            // amount is not written.
                            var colTargets = new int[] { 2, 3, 1, 5 };

                            // Paint the row as a sub-table row
                            for (int c = 0; c < headerCount; c++)
                            {
                                // Every column of the row is styled, not just the filled ones, so
                                // the sub-table row shows an unbroken shaded band.
                                var cell = ws.Cell(rowStart, c + 1);
                                cell.Style.Font.FontSize = 9;
                                cell.Style.Fill.BackgroundColor = parent.Note == "ItemTableHeader"
                                    ? XLColor.FromHtml("#E8E8E8")
                                    : XLColor.FromHtml("#F7F7F7");
                            }
                            for (int i = 0; i < colVals.Length && i < colTargets.Length; i++)
                            {
                                var ci = colTargets[i];
                                if (ci >= 1 && ci <= headerCount)
                                {
                                    var cell = ws.Cell(rowStart, ci);
                                    SetCellValue(cell, colVals[i], typeof(string));
                                    if (parent.Note == "ItemTableHeader") cell.Style.Font.Bold = true;
                                    // Index 0 is the item text and stays left aligned. Reference,
                                    // date and amount are right aligned.
                                    if (i > 0) cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                                }
                            }
                        }
                        else
                        {
                            // Resolve the item/column name for this line row.
                            // AccountName → ProductionName → first non-empty value after the first → first non-empty value.
                            string lineCol = ordered.FirstOrDefault(c => c.Key == "AccountName")?.Value
                                          ?? ordered.FirstOrDefault(c => c.Key == "ProductionName")?.Value
                                          ?? ordered.Skip(1).Select(c => c.Value).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
                                          ?? ordered.Select(c => c.Value).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
                                          ?? "";
                            // A single-column table has no B..last span, so nothing is written for
                            // the line row. The row is still consumed by the increment after this
                            // block.
                            if (headerCount > 1)
                            {
                                // Column A is left empty and the label spans B through the last
                                // column, which indents it under its parent data row.
                                ws.Range(rowStart, 2, rowStart, headerCount).Merge();
                                var colCell = ws.Cell(rowStart, 2);
                                colCell.SetValue(lineCol);
                                // Wrapping is decided later, once column widths are known after
                                // AdjustToContents; here the label is forced to one line.
                                colCell.Style.Alignment.WrapText    = false;          // single line
                                colCell.Style.Alignment.Horizontal  = XLAlignmentHorizontalValues.Left;
                                colCell.Style.Font.FontSize         = 9;
                                colCell.Style.Font.Italic           = true;
                                colCell.Style.Fill.BackgroundColor  = XLColor.FromHtml("#F7F7F7");
                                // The row and label length are recorded now. Line height can only
                                // be estimated after the columns are auto-sized near the end of
                                // the method.
                                labelRows.Add((rowStart, lineCol.Length));
                            }
                        }
                        rowStart++;
                    }
                    else
                    {
                        if (firstNodeHasChildren)
                        {
                            // Plain data row: one cell per header column, filled from this node's
                            // own children in OrderNo order.
                            var childOrdered = (parent.Children ?? new List<ReportDataNode>()).OrderBy(x => x.OrderNo).ToList();
                            bool isStockVariant = parent.Note == "StockVariant";
                            for (int i = 0; i < headerCount; i++)
                            {
                                // When a row has fewer children than headerCount, the extra cells
                                // get an empty string; extra children beyond headerCount are
                                // ignored.
                                string value = i < childOrdered.Count ? childOrdered[i].Value : "";
                                var cell = ws.Cell(rowStart, i + 1);
                                // Every value is first written as text. Only the numeric branch
                                // that follows replaces it with a real number.
                                SetCellValue(cell, value, typeof(string));
                                // Only children flagged IsNumeric are converted, using invariant
                                // culture with NumberStyles.Any. "1,234.50" parses to 1234.5 and
                                // is shown with amountFormat; a value that does not parse stays as
                                // the text written above.
                                if (i < childOrdered.Count && childOrdered[i].IsNumeric && double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double numValue))
                                {
                                    cell.SetValue(numValue);
                                    cell.Style.NumberFormat.SetFormat(amountFormat);
                                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                                }
                                if (i < childOrdered.Count)
                                {
                                    // Respect node-level color and alignment hints from the VM.
                                    var childNode = childOrdered[i];
                                    // A node-level background color also makes the text bold. The
                                    // value must be something XLColor.FromHtml accepts.
                                    if (!string.IsNullOrEmpty(childNode.BackColor))
                                    {
                                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml(childNode.BackColor);
                                        cell.Style.Font.Bold = true;
                                    }
                                    if (!string.IsNullOrEmpty(childNode.TextColor))
                                    {
                                        cell.Style.Font.FontColor = XLColor.FromHtml(childNode.TextColor);
                                    }
                                    if (childNode.CenterText)
                                    {
                                        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                                    }
                                }
                                // This runs after the node's own color, so a StockVariant row's
                                // shading replaces any BackColor on its cells.
                                if (isStockVariant)
                                {
                                    // Shade variant sub-rows
                                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#FCE4D6");
                                    if (i < childOrdered.Count && childOrdered[i].Key == "Name")
                                        cell.Style.Font.Italic = true;
                                }
                                // Summary rows are bold on every cell, including padded empty
                                // ones.
                                if (parent.IsSummary)
                                {
                                    cell.Style.Font.Bold = true;
                                }
                            }
                        }
                        else
                        {
                             // With no column template, each row is written as the node's
                             // ToString() in column A.
                             ws.Cell(rowStart, 1).SetValue(parent?.ToString() ?? string.Empty);
                        }
                        rowStart++;
                    }
                }
            }

            // Close out the last block
            if (currentBlockFirst > 0)
                blockRows.Add((currentBlockFirst, rowStart - 1));

            // Draw a box around each item block.
            foreach (var (bFirst, bLast) in blockRows)
            {
                // Each block gets a medium outside border spanning all table columns, so a
                // multi-row item reads as one boxed unit.
                var blockRange = ws.Range(bFirst, 1, bLast, Math.Max(headerCount, 1));
                blockRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                blockRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#1F1F1F");
            }

            if (firstNodeHasChildren)
            {
                // Filter covers the header row and all written data rows
                int filterRowEnd = Math.Max(rowStart - 1, headerRowIndex);
                // The filter starts at the title row, so the filter drop-downs appear on the
                // column titles and not on the heading rows.
                int filterRowStart = headerRowIndex; // The row where headers are written

                // For example, titles on row 4, data up to row 20 and 6 columns give A4:F20.
                // Math.Max keeps the range valid when no data rows were written.
                var dataRange = ws.Range(filterRowStart, 1, filterRowEnd, Math.Max(headerCount, 1));
                dataRange.SetAutoFilter(includeAutoFilter);

                // FreezeRows freezes every row up to and including the title row, so the heading
                // rows stay fixed too.
                ws.SheetView.FreezeRows(headerRowIndex);
            }

            int footerStartValueColumnIndex = 1;
            // Footer labels start in column A and values go into column min(headerCount, 5). With
            // 8 columns the value lands in E and the labels are merged over A..D; with 1 column,
            // label and value share column A.
            int footerStartColumnIndex = headerCount > 5 ? 5 : headerCount;

            // -- FOOTER TREE: WRITE AFTER EXPLICIT SPACE ---
            if (footerTree != null)
            {
                // One blank row is added here, and WriteFooterTree with drawTopBorder uses one
                // more bordered empty row before the first footer line.
                rowStart++; // leave exactly one blank row between data and footer
                rowStart = WriteFooterTree(ws, footerTree, rowStart,
                            footerStartValueColumnIndex, footerStartColumnIndex, amountFormat,
                            initialIndentLevel: 0, drawTopBorder: true);
            }

            // Columns are auto-sized as far as either the table or the footer value column
            // reaches.
            int maxColLimit = Math.Max(headerCount, footerStartColumnIndex);
            for (int c = 1; c <= Math.Max(maxColLimit, 1); c++)
            {
                // Sizing comes first and wrapping is turned off right after. Labels are wrapped
                // selectively in the next step, using the widths computed here.
                ws.Column(c).AdjustToContents();
                ws.Column(c).Style.Alignment.WrapText = false;
            }

            // Wrap line-row labels that are longer than the total width of columns B onwards.
            if (headerCount > 1)
            {
                double totalExtraW = 0;
                // Column widths are in ClosedXML character-width units, so their sum approximates
                // how many characters fit in the merged B..last label.
                for (int c = 2; c <= headerCount; c++) totalExtraW += ws.Column(c).Width;
                // A floor of 20 keeps narrow tables from producing a huge line count.
                totalExtraW = Math.Max(totalExtraW, 20);

                foreach (var (labelRow, labelLen) in labelRows)
                {
                    // For example, a 90-character label over a total width of 40 needs ceil(2.25)
                    // = 3 lines. The row becomes 37.5 points tall with wrapping on; a label that
                    // fits on one line is left as written.
                    int neededLines = (int)Math.Ceiling((double)labelLen / totalExtraW);
                    if (neededLines > 1)
                    {
                        var cell = ws.Cell(labelRow, 2);
                        cell.Style.Alignment.WrapText = true;
                        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                        ws.Row(labelRow).Height = neededLines * 12.5;
                    }
                }
            }

            var stream = new MemoryStream();
            wb.SaveAs(stream);
            // The position is reset so the caller reads the saved workbook from the beginning.
            stream.Position = 0;
            return stream;

            // Returns null for a missing node. The item-row code turns that into an empty string
            // before writing.
            static string GetPropertyValueAsString(ReportDataNode node) => node?.Value;
        }
        #endregion

        /// <summary>
        /// Exports the staff attendance chart to Excel:
        /// two header rows (day numbers / weekday names, off-days highlighted),
        /// one row per staff member with a colored attendance code per date,
        /// totals columns (P/A/L/HD/OT/Late/Rate%), a daily present % footer and a summary with legend.
        /// </summary>
        internal static async Task SaveAttendanceChartToFile(
            StaffAttendenceReportVM vm, string heading, string subheading,
            ReportExportSettings settings = null)
        {
            // Both sequences are materialized once, because they are counted, indexed and averaged
            // several times below.
            var staffRows = vm.ChartStaffRows.ToList();
            var days      = vm.ChartDateHeaders.ToList();
            // An empty staff list or an empty date range shows the notice and returns before any
            // dialog opens.
            if (staffRows.Count == 0 || days.Count == 0)
            {
                ZendeRix.cs.MessageBox2.GetService().Alert(
                    "No data available to generate the Excel. Please search using different criteria.", "", ZendeRix.Constants.MessageType.Notification);
                return;
            }

            // The suggested file name is "heading - (subheading)" with a non-empty subheading, or
            // just the heading, made file-safe with "_" as the replacement.
            string safeFile = ZendeRix.cs.ZendeRixHelper.ToFileName(
                heading + (string.IsNullOrEmpty(subheading) ? "" : " - (" + subheading + ")"), "_");
            string fileName = await ZendeRix.cs.PelbeVanHelper2.GetService().OpenSaveFileDialog(
                "Excel 2007 and later|*.xlsx", safeFile);
            // A cancelled dialog returns here, before the workbook is built.
            if (string.IsNullOrWhiteSpace(fileName)) return;

            // Each total column carries its header, header text color and width. The order here
            // must match the indexes 0..6 used by WriteTotalCell for each staff row.
            var totalCols = new (string Header, string Color, double Width)[]
            {
                ("P", "#4ADE80", 6), ("A", "#F87171", 6), ("L", "#38BDF8", 6),
                ("HD", "#FBBF24", 6), ("OT (m)", "#FFFFFF", 9), ("Late (m)", "#FFFFFF", 9),
                ("Rate %", "#FFFFFF", 9),
            };
            int firstDateCol = 3;
            // The column layout follows from the day count. With 30 days, the dates fill C..AF
            // (3..32), the totals start at 33 and lastCol is 39.
            int lastDateCol  = firstDateCol + days.Count - 1;
            int firstTotalCol = lastDateCol + 1;
            int lastCol      = firstTotalCol + totalCols.Length - 1;

            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Attendance");
            // Gridlines are hidden, and the sheet-wide font and vertical centering set defaults
            // that the cell styles below build on.
            ws.ShowGridLines = false;
            ws.Style.Font.FontName = "Calibri";
            ws.Style.Font.FontSize = 10;
            ws.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Column widths: A name, B designation, date cols, total cols
            ws.Column(1).Width = 26;
            ws.Column(2).Width = 20;
            // A narrow fixed width fits a two-letter code per day; these widths are not
            // auto-adjusted later.
            for (int c = firstDateCol; c <= lastDateCol; c++) ws.Column(c).Width = 4.7;
            for (int i = 0; i < totalCols.Length; i++) ws.Column(firstTotalCol + i).Width = totalCols[i].Width;

            int row = 1;

            // ---------- 1. REPORT HEADER ----------
            if (!string.IsNullOrWhiteSpace(settings?.CustomHeading))
                WriteBanner(settings.CustomHeading, 16, true, false, "#1E293B", "#FFFFFF",30);
            // Each banner call writes at the captured row and advances it. The custom heading,
            // custom subheading, heading and subheading therefore stack in call order across the
            // full width.
            if (!string.IsNullOrWhiteSpace(settings?.CustomSubheading))
                WriteBanner(settings.CustomSubheading, 10, false, true, "#1E293B", "#CBD5E1",18);
            // The report heading banner is written even when the heading is empty. Only the other
            // three banners are conditional.
            WriteBanner(heading, 16, true, false, "#1E293B", "#FFFFFF", 30);
            if (!string.IsNullOrWhiteSpace(subheading))
                WriteBanner(subheading, 10, false, false, "#F1F5F9", "#64748B", 20);
            // The row left after the banners becomes a short spacer before the header band.
            ws.Row(row).Height = 8;
            row++;

            // ---------- 2. STICKY HEADER (2 rows: day numbers / weekday names) ----------
            int headTop = row; int headBottom = row + 1;
            // The whole two-row header band is styled first; individual header cells then override
            // font, color or alignment.
            var headRange = ws.Range(headTop, 1, headBottom, lastCol);
            headRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#334155");
            headRange.Style.Font.FontColor = XLColor.White;
            headRange.Style.Font.Bold = true;
            headRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Employee and Designation are merged vertically across both header rows and left
            // aligned with an indent.
            WriteCenteredHeader(1, "Employee", null, true);
            WriteCenteredHeader(2, "Designation", null, true);
            for (int i = 0; i < days.Count; i++)
            {
                int col = firstDateCol + i;
                // Top row: the day of the month as a number.
                ws.Cell(headTop, col).SetValue((XLCellValue)days[i].Date.Day);
                var day = ws.Cell(headBottom, col);
                // Bottom row: the weekday label in smaller, lighter text.
                day.SetValue(days[i].DayName2);
                day.Style.Font.Bold = false;
                day.Style.Font.FontSize = 8;
                day.Style.Font.FontColor = XLColor.FromHtml("#CBD5E1");
                // Off days shade both header cells of that date column. The body cells keep their
                // own code colors.
                if (days[i].IsOff) ws.Range(headTop, col, headBottom, col).Style.Fill.BackgroundColor = XLColor.FromHtml("#64748B");
            }
            for (int i = 0; i < totalCols.Length; i++)
                WriteCenteredHeader(firstTotalCol + i, totalCols[i].Header, totalCols[i].Color);

            ws.Row(headTop).Height = 18;
            ws.Row(headBottom).Height = 14;

            // ---------- 3. STAFF ROWS ----------
            row = headBottom + 1;
            // Start of the body; together with bodyEnd it sets the border ranges below.
            int bodyStart = row;

            foreach (var s in staffRows)
            {
                var nameCell = ws.Cell(row, 1);
                nameCell.SetValue(s.StaffName);
                nameCell.Style.Font.Bold = true;
                nameCell.Style.Alignment.Indent = 1;
                var desigCell = ws.Cell(row, 2);
                desigCell.SetValue(s.Designation);
                desigCell.Style.Font.FontSize = 9;
                desigCell.Style.Font.FontColor = XLColor.FromHtml("#64748B");
                desigCell.Style.Alignment.Indent = 1;

                for (int i = 0; i < days.Count; i++)
                {
                    var cell = ws.Cell(row, firstDateCol + i);
                    // If a staff row has fewer cells than there are dates, the missing dates are
                    // treated as unmarked and shown as "-".
                    var src  = i < s.Cells.Count ? s.Cells[i] : null;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    cell.Style.Font.FontSize        = 9;
                    if (src != null && src.HasCode)
                    {
                        // "WFH" is written as "WH" to match the legend; any other code is written
                        // unchanged. CodeColor must be a value XLColor.FromHtml accepts.
                        cell.SetValue((XLCellValue)(src.Code == "WFH" ? "WH" : src.Code));
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml(src.CodeColor);
                        cell.Style.Font.FontColor       = XLColor.White;
                        cell.Style.Font.Bold            = true;
                    }
                    else
                    {
                        cell.SetValue((XLCellValue)"-");
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");
                        cell.Style.Font.FontColor       = XLColor.FromHtml("#94A3B8");
                    }
                }

                // Totals columns
                WriteTotalCell(0, s.PresentTotal, "#16A34A");
                // Present, absent, leave and half-day totals fill total columns 0..3 with fixed
                // text colors.
                WriteTotalCell(1, s.AbsentTotal,  "#EF4444");
                WriteTotalCell(2, s.LeaveTotal,    "#0EA5E9");
                WriteTotalCell(3, s.HalfDayTotal,  "#F59E0B");
                // Zero or negative OT or late minutes show "-". Positive ones are boxed as int so
                // WriteTotalCell writes them as numbers.
                WriteTotalCell(4, s.OtMinutes > 0 ? (object)s.OtMinutes : "-", null);
                WriteTotalCell(5, s.LateMinutes > 0 ? (object)s.LateMinutes : "-", null);
                // The rate is written from its display string and colored with the row's own
                // RateColor.
                WriteTotalCell(6, s.RateDisplay, s.RateColor);

                ws.Row(row).Height = 21;
                row++;
            }
            // The guard at the top ensures at least one staff row, so bodyEnd is never above
            // bodyStart.
            int bodyEnd = row - 1;

            // Shared borders over body section
            var dataRange = ws.Range(bodyStart, firstDateCol, bodyEnd, lastDateCol);
            // Thin white borders inside and around the date grid separate the colored code cells.
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.InsideBorderColor = XLColor.White;
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.OutsideBorderColor = XLColor.White;

            // Background and borders for both name columns and totals columns
            foreach (var rng in new[] { ws.Range(bodyStart, 1, bodyEnd, 2), ws.Range(bodyStart, firstTotalCol, bodyEnd, lastCol) })
            {
                // The name columns and the totals columns get the same light fill and grid,
                // applied to both ranges in one loop.
                rng.Style.Fill.BackgroundColor = XLColor.FromHtml("#F8FAFC");
                rng.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                rng.Style.Border.InsideBorderColor = XLColor.FromHtml("#E2E8F0");
                rng.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                rng.Style.Border.OutsideBorderColor = XLColor.FromHtml("#E2E8F0");
            }

            // ---------- 4. DAILY PRESENT % FOOTER ----------
            var footerRng = ws.Range(row, 1, row, lastCol);
            // The footer row is shaded and gets a top rule across every column, from the names to
            // the last total.
            footerRng.Style.Fill.BackgroundColor = XLColor.FromHtml("#F1F5F9");
            footerRng.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            footerRng.Style.Border.TopBorderColor = XLColor.FromHtml("#94A3B8");

            // The label spans the two name columns so it sits alone at the left of the footer.
            ws.Range(row, 1, row, 2).Merge();
            var fLabel = ws.Cell(row, 1);
            fLabel.SetValue((XLCellValue)"Daily Present %");
            fLabel.Style.Font.Bold = true;
            fLabel.Style.Alignment.Indent = 1;

            for (int i = 0; i < days.Count; i++)
            {
                var cell = ws.Cell(row, firstDateCol + i);
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Font.FontSize = 8;
                cell.Style.Font.Bold = true;
                // Days without data show "-" in grey instead of a percentage.
                if (days[i].HasData)
                {
                    // The percentage is rounded to a whole number. 87.6 becomes 88 and, being at
                    // least 60 but under 90, gets the middle band color from DayColorHex.
                    cell.SetValue((XLCellValue)(int)Math.Round(days[i].PresentPct));
                    cell.Style.Font.FontColor = XLColor.FromHtml(DayColorHex(days[i].PresentPct));
                }
                else
                {
                    cell.SetValue((XLCellValue)"-");
                    cell.Style.Font.FontColor = XLColor.FromHtml("#94A3B8");
                }
            }

            var lastCell = ws.Cell(row, lastCol);
            // The team average goes under the Rate % column. Its color comes from the mean of each
            // staff member's RatePct, not from the written value.
            lastCell.SetValue((XLCellValue)vm.ChartTeamAverage);
            lastCell.Style.Font.Bold = true;
            // Average cannot throw here because the guard at the top rules out an empty staff
            // list.
            lastCell.Style.Font.FontColor = XLColor.FromHtml(DayColorHex(staffRows.Average(r => r.RatePct)));
            lastCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Row(row).Height = 20;

            // ---------- 5. SUMMARY + LEGEND ----------
            row += 2;
            // The summary and the legend start on the same row, side by side, two rows below the
            // footer.
            int infoTopRow = row;

            // Merges a caption over fromCol..toCol with a medium bottom rule and a fixed row
            // height.
            void WriteInfoHeader(int r, int fromCol, int toCol, string text)
            {
                var rng = ws.Range(r, fromCol, r, toCol);
                rng.Merge();
                rng.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
                rng.Style.Border.BottomBorderColor = XLColor.FromHtml("#334155");
                var cell = ws.Cell(r, fromCol);
                cell.SetValue((XLCellValue)text);
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontSize = 11;
                cell.Style.Font.FontColor = XLColor.FromHtml("#1E293B");
                ws.Row(r).Height = 20;
            }

            WriteInfoHeader(infoTopRow, 1, 2, "Summary");
            // The period is formatted as two day-month-year dates joined by a dash. The staff
            // count and the team average are passed as values.
            var summaryRows = new (string Label, object Value)[]
            {
                ("Period",        $"{vm.SearchAtt.DateFrom:dd MMM yyyy} – {vm.SearchAtt.DateTo:dd MMM yyyy}"),
                ("Total Staff",   vm.ChartTotalStaff),
                ("Team Average",  vm.ChartTeamAverage),
            };
            for (int i = 0; i < summaryRows.Length; i++)
            {
                int r = infoTopRow + 1 + i;
                var lbl = ws.Cell(r, 1);
                lbl.SetValue((XLCellValue)summaryRows[i].Label);
                lbl.Style.Font.FontColor = XLColor.FromHtml("#64748B");
                lbl.Style.Alignment.Indent = 1;

                var val = ws.Cell(r, 2);
                // Int values are written as numbers; anything else is written from ToString(). The
                // value must be non-null, because ToString() is called on it first.
                if (summaryRows[i].Value is int iv) val.SetValue((XLCellValue)iv);
                else val.SetValue((XLCellValue)(summaryRows[i].Value.ToString() ?? ""));
                val.Style.Font.Bold = true;
                val.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

                var rng = ws.Range(r, 1, r, 2);
                rng.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                rng.Style.Border.BottomBorderColor = XLColor.FromHtml("#E2E8F0");
            }

            int legTop = infoTopRow;
            int legLblCol = 3;
            // The legend starts in column C and its label spans up to 8 columns further, capped at
            // lastCol. With 30 days this gives C..K; with 1 day lastCol is 10, which caps the span
            // at J.
            int legTextCol = Math.Min(legLblCol + 8, lastCol);
            WriteInfoHeader(legTop, legLblCol, legTextCol, "Legend");

            var legendRows = new (string Code, string Label, string Color)[]
            {
                ("P",  "Present",        "#16A34A"),
                ("A",  "Absent",         "#EF4444"),
                ("L",  "Paid Leave",     "#0EA5E9"),
                ("HD", "Half Day",       "#F59E0B"),
                ("WH", "Work From Home", "#1976D2"),
                ("H",  "Holiday",        "#8B5CF6"),
                ("WO", "Week Off",       "#64748B"),
                ("-",  "Not marked",     null),
            };
            for (int i = 0; i < legendRows.Length; i++)
            {
                int r = legTop + 1 + i;
                var sw = ws.Cell(r, legLblCol);
                sw.SetValue((XLCellValue)legendRows[i].Code);
                sw.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                sw.Style.Font.FontSize = 9;
                // Codes with a color are bold white on that color. The uncolored "-" row uses grey
                // text on a light fill.
                sw.Style.Font.Bold = legendRows[i].Color != null;
                sw.Style.Font.FontColor = legendRows[i].Color != null ? XLColor.White : XLColor.FromHtml("#94A3B8");
                sw.Style.Fill.BackgroundColor = XLColor.FromHtml(legendRows[i].Color ?? "#F1F5F9");
                sw.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                sw.Style.Border.OutsideBorderColor = XLColor.White;

                // The description is merged across the remaining legend columns next to the code
                // swatch.
                ws.Range(r, legLblCol + 1, r, legTextCol).Merge();
                var tx = ws.Cell(r, legLblCol + 1);
                tx.SetValue((XLCellValue)legendRows[i].Label);
                tx.Style.Alignment.Indent = 1;
                ws.Row(r).Height = 18;
            }

            // ---------- 6. PAGE SETUP ----------
            ws.SheetView.Freeze(headBottom, 2);
            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
            // FitToPages(1, 0) fits the sheet to one page wide with no limit on height. The header
            // rows repeat on every printed page.
            ws.PageSetup.FitToPages(1, 0);
            ws.PageSetup.SetRowsToRepeatAtTop(headTop, headBottom);
            ws.PageSetup.Margins.Left = ws.PageSetup.Margins.Right = 0.3;

            // ---------- Save ----------
            var stream = new MemoryStream();
            // The workbook is saved to memory first. SaveStreamWithSafeReplace then chooses the
            // final path, and opens the file unless the settings say not to.
            wb.SaveAs(stream);
            stream.Position = 0;
            await SaveStreamWithSafeReplace(stream, fileName, openFile: settings?.OpenFileAfterSave ?? true);

            // Writes at the captured outer row and advances it. Each banner call therefore lands
            // on the next free row, and the calls must stay in heading order.
            void WriteBanner(string text, double size, bool bold, bool italic, string bg, string fg, double height)
            {
                var rng = ws.Range(row, 1, row, lastCol);
                rng.Merge();
                rng.Style.Fill.BackgroundColor = XLColor.FromHtml(bg);
                var cell = ws.Cell(row, 1);
                cell.SetValue(text);
                cell.Style.Font.Bold = bold;
                cell.Style.Font.Italic = italic;
                cell.Style.Font.FontSize = size;
                cell.Style.Font.FontColor = XLColor.FromHtml(fg);
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                cell.Style.Alignment.Indent = 1;
                ws.Row(row).Height = height;
                row++;
            }

            // Merges the two header rows for one column and sets its text. fg is optional, and
            // left switches to left alignment with an indent.
            void WriteCenteredHeader(int col, string text, string fg = null, bool left = false)
            {
                ws.Range(headTop, col, headBottom, col).Merge();
                var cell = ws.Cell(headTop, col);
                cell.SetValue(text);
                if (fg != null) cell.Style.Font.FontColor = XLColor.FromHtml(fg);
                if (left)
                {
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    cell.Style.Alignment.Indent = 1;
                }
            }

            // Writes into the current staff row at the given offset from the first total column.
            // Ints become numeric cells; other values are written from ToString(), so value must
            // not be null.
            void WriteTotalCell(int index, object value, string fg)
            {
                var cell = ws.Cell(row, firstTotalCol + index);
                if (value is int iv) cell.SetValue((XLCellValue)iv);
                else cell.SetValue((XLCellValue)(value.ToString() ?? ""));
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Font.Bold = true;
                if (fg != null) cell.Style.Font.FontColor = XLColor.FromHtml(fg);
            }

            // Bands: 90 or above, 60 up to 90, and below 60. 89.9 falls in the middle band.
            static string DayColorHex(double pct) =>
                pct >= 90 ? "#16A34A" : pct >= 60 ? "#F59E0B" : "#EF4444";
        }



        /// <summary>
        /// Exports report data nodes and an optional footer tree to an Excel file chosen by the user,
        /// with heading/subheading rows above the data.
        /// </summary>
        internal static async Task SaveExcelToFile(
            string heading = null, 
            string subheading = null, 
            IEnumerable<ReportDataNode> mainList = null, 
            IEnumerable<ReportFooterNode> footerTree = null, 
            string sheetName = "Report", 
            bool includeAutoFilter = true,
            string amountFormat = "#,##0.00",
            ZendeRix.Models.ReportExportSettings settings = null)
        {
            // An empty or missing list shows a notice and returns before any dialog or settings
            // lookup.
            if (mainList == null || !mainList.Any())
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("No data available to generate the Excel. Please search using different criteria.", "", ZendeRix.Constants.MessageType.Notification);
                return;
            }

            if (settings == null)
            {
                // When the caller passes no settings, the stored report settings are loaded.
                settings = ZendeRix.Helper.PelbeVanReportsHelper.GetSettings();
            }

            var dataList = mainList.ToList();
            // The null check still matters because GetSettings may itself return null. In that
            // case the list is exported without changes.
            if (settings != null)
            {
                // Settings are applied to the list before layout. Anything ApplySettings removes
                // or reorders is what CreateExcelStream sees.
                dataList = ZendeRix.Helper.ReportSettingsHelper.ApplySettings(dataList, settings);
            }

            string safeFile = ZendeRix.cs.ZendeRixHelper.ToFileName(heading + (string.IsNullOrEmpty(subheading) ? "" : " - (" + subheading + ")"), "_");
            // A cancelled dialog yields a blank name. The workbook is still built, and
            // SaveStreamWithSafeReplace then returns without writing anything.
            string fileName = await ZendeRix.cs.PelbeVanHelper2.GetService().OpenSaveFileDialog("Excel 2007 and later|*.xlsx", safeFile);
            var stream = CreateExcelStream(dataList, footerTree, heading, subheading, sheetName, includeAutoFilter, amountFormat, settings?.CustomHeading, settings?.CustomSubheading);
            await SaveStreamWithSafeReplace(stream, fileName, openFile: settings?.OpenFileAfterSave ?? true);
        }

        /// <summary>
        /// Writes two independent tables side by side on one sheet, each with its own column
        /// titles, rows and footer, under shared report headings.
        /// </summary>
        internal static async Task SaveExcelToFileTwoColumns(
    string heading,
    string subHead,
   List<ReportDataNode> rowsLeft,
   List<ReportDataNode> rowsRight,
   List<ReportFooterNode> footerLeft,
   List<ReportFooterNode> footerRight,
   ReportExportSettings settings = null,
   string leftSectionHeading = null,
   string rightSectionHeading = null)
        {
            // The notice appears only when both sides are empty. One populated side is enough to
            // export.
            if (rowsLeft == null || !rowsLeft.Any())
            {
                if (rowsRight == null || !rowsRight.Any())
                {
                    ZendeRix.cs.MessageBox2.GetService().Alert("No data available to generate the Excel. Please search using different criteria.", "", ZendeRix.Constants.MessageType.Notification);
                    return;
                }
            }

            string safeFile = ZendeRix.cs.ZendeRixHelper.ToFileName(heading + (string.IsNullOrEmpty(subHead) ? "" : " - (" + subHead + ")"), "_");
            string fileName = await ZendeRix.cs.PelbeVanHelper2.GetService().OpenSaveFileDialog("Excel 2007 and later|*.xlsx", safeFile);
            // Returns on cancel before any workbook is built.
            if (string.IsNullOrEmpty(fileName)) return;

            var wb = new ClosedXML.Excel.XLWorkbook();
            var ws = wb.Worksheets.Add("Report");
            int rowStart = 1;
            // Write report heading rows
            rowStart = WriteReportHeaderRows(ws, rowStart, 20, settings?.CustomHeading, settings?.CustomSubheading, heading, subHead);

            int headerRow = rowStart;

            // Compute col counts
            int colCountLeft = 0;
            // Each side's width is the child count of its first row. A side with no rows or no
            // children counts as zero columns and is not written.
            if (rowsLeft != null && rowsLeft.Any() && rowsLeft.First().Children.Any())
                colCountLeft = rowsLeft.First().Children.Count;

            int gap = 1; // Space between left and right tables
            // One empty column separates the tables. With 5 left columns, the right table starts
            // at column 7 and column 6 stays blank.
            int rightStartCol = colCountLeft + 1 + gap; // For right table
            int colCountRight = 0;
            if (rowsRight != null && rowsRight.Any() && rowsRight.First().Children.Any())
                colCountRight = rowsRight.First().Children.Count;

            int rowLeftNext = rowStart;
            int rowRightNext = rowStart;

            // If either section has a heading, write it
            if (!string.IsNullOrWhiteSpace(leftSectionHeading) || !string.IsNullOrWhiteSpace(rightSectionHeading))
            {
                // Add section headings
                if (!string.IsNullOrWhiteSpace(leftSectionHeading) && colCountLeft > 0)
                {
                    // A section heading is merged over its table's columns and is written only
                    // when that side has columns.
                    WriteSectionHeading(ws, leftSectionHeading, 1, colCountLeft, rowStart);
                }
                if (!string.IsNullOrWhiteSpace(rightSectionHeading) && colCountRight > 0)
                {
                    WriteSectionHeading(ws, rightSectionHeading, rightStartCol, colCountRight, rowStart);
                }
                // Move to next row after headings
                rowLeftNext = rowStart + 1;
                // When any section heading is written, both tables start one row lower. Their
                // title rows then stay aligned even if only one side has a heading.
                rowRightNext = rowStart + 1;
            }

            if (rowsLeft != null && rowsLeft.Any() && rowsLeft.First().Children.Any())
            {
                // Each call returns the row after its table and footer. The two sides are written
                // independently, so their lengths may differ.
                rowLeftNext = WriteDataSection(ws, rowsLeft, footerLeft, 1, rowLeftNext, colCountLeft);
            }

            if (rowsRight != null && rowsRight.Any() && rowsRight.First().Children.Any())
            {
                rowRightNext = Math.Max(rowRightNext, WriteDataSection(ws, rowsRight, footerRight, rightStartCol, rowRightNext, colCountRight));
            }

            // Auto-size reaches the last column of the right table. For example, 5 left and 4
            // right columns give max(5, 7 + 4 - 1) = 10.
            int totalCols = Math.Max(colCountLeft, rightStartCol + colCountRight - 1);
            for (int c = 1; c <= totalCols; c++)
            {
                ws.Column(c).AdjustToContents();
                ws.Column(c).Style.Alignment.WrapText = false;
            }

            var stream = new MemoryStream();
            wb.SaveAs(stream);
            stream.Position = 0;
            // This export always opens the file after saving, whatever the settings say.
            await SaveStreamWithSafeReplace(stream, fileName, openFile: true);
        }

        /// <summary>
        /// Lays out up to four tables in a two-by-two grid: top-left and top-right share a start
        /// row, and the bottom pair starts below the longer of the two top tables.
        /// </summary>
        internal static async Task SaveExcelToFileFourColumns(
                string heading,
                string subHead,
                List<ReportDataNode> rowsTopLeft,
                List<ReportDataNode> rowsTopRight,
                List<ReportDataNode> rowsBottomLeft,
                List<ReportDataNode> rowsBottomRight,
                List<ReportFooterNode> footerTopLeft,
                List<ReportFooterNode> footerTopRight,
                List<ReportFooterNode> footerBottomLeft,
                List<ReportFooterNode> footerBottomRight,                
                ReportExportSettings settings = null)
        {
            // The nested checks show the notice only when all four lists are empty.
            if (rowsTopLeft == null || !rowsTopLeft.Any())
                if (rowsTopRight == null || !rowsTopRight.Any())
                    if (rowsBottomLeft == null || !rowsBottomLeft.Any())
                        if (rowsBottomRight == null || !rowsBottomRight.Any())
                        {
                            ZendeRix.cs.MessageBox2.GetService().Alert("No data available to generate the Excel. Please search using different criteria.", "", ZendeRix.Constants.MessageType.Notification);
                            return;
                        }

            string safeFile = ZendeRix.cs.ZendeRixHelper.ToFileName(heading + (string.IsNullOrEmpty(subHead) ? "" : " - (" + subHead + ")"), "_");
            string fileName = await ZendeRix.cs.PelbeVanHelper2.GetService().OpenSaveFileDialog("Excel 2007 and later|*.xlsx", safeFile);
            if (string.IsNullOrEmpty(fileName)) return;

            var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Report");
            int rowStart = 1;

            // Write report heading rows
            rowStart = WriteReportHeaderRows(ws, rowStart, 20, settings?.CustomHeading, settings?.CustomSubheading, heading, subHead);

            int headerRow = rowStart;

            // --- Compute column counts ---

            int colCountTopLeft = 0, colCountTopRight = 0, colCountBottomLeft = 0, colCountBottomRight = 0;
            // Widths come from each list's first row's children. A missing or empty list counts as
            // zero columns.
            if (rowsTopLeft != null && rowsTopLeft.Any() && rowsTopLeft.First().Children.Any())
                colCountTopLeft = rowsTopLeft.First().Children.Count;
            int gap = 1;
            // The top-right table starts one gap column after the top-left. With 4 left columns it
            // starts at column 6.
            int tableRightStartCol = colCountTopLeft + 1 + gap;
            if (rowsTopRight != null && rowsTopRight.Any() && rowsTopRight.First().Children.Count > 0)
                colCountTopRight = rowsTopRight.First().Children.Count;
            // Bottom sections are at least as wide as the section above them. The bottom-right
            // table starts in the same column as the top-right one, or further right when the
            // bottom-left table is wider.
            colCountBottomLeft = colCountTopLeft;
            if (rowsBottomLeft != null && rowsBottomLeft.Any() && rowsBottomLeft.First().Children.Any())
                colCountBottomLeft = Math.Max(colCountBottomLeft, rowsBottomLeft.First().Children.Count);
            // For example, top-left 4 and bottom-left 6 columns give a top-right start of 6 and a
            // bottom-right start of max(6, 8) = 8. This keeps the wider bottom-left table from
            // running into its right neighbour.
            int tableRightStartColBottom = Math.Max(tableRightStartCol, colCountBottomLeft + 1 + gap);
            colCountBottomRight = colCountTopRight;
            if (rowsBottomRight != null && rowsBottomRight.Any() && rowsBottomRight.First().Children.Any())
                colCountBottomRight = Math.Max(colCountBottomRight, rowsBottomRight.First().Children.Count);

            int rowTopLeftNext = rowStart;

            if (rowsTopLeft != null && rowsTopLeft.Any() && rowsTopLeft.First().Children.Any())
            {
                // Both top tables start on the same row and each reports its own next free row.
                rowTopLeftNext = WriteDataSection(ws, rowsTopLeft, footerTopLeft, 1, rowStart, colCountTopLeft);
            }

            int rowTopRightNext = rowStart;
            if (rowsTopRight != null && rowsTopRight.Any() && rowsTopRight.First().Children.Any())
            {
                rowTopRightNext = WriteDataSection(ws, rowsTopRight, footerTopRight, tableRightStartCol, rowStart, colCountTopRight);
            }

            // blank rows before bottom sections
            const int rowGap = 2;
            // The bottom row starts two blank rows after whichever top table ends lower. With next
            // rows 20 and 25, both bottom tables start at 27.
            int bottomStartRaw = Math.Max(rowTopLeftNext, rowTopRightNext) + rowGap;
            if (rowsBottomLeft != null && rowsBottomLeft.Any() && rowsBottomLeft.First().Children.Any())
            {
                // Bottom Left Section
                WriteDataSection(ws, rowsBottomLeft, footerBottomLeft, 1, bottomStartRaw, colCountBottomLeft);
            }

            if (rowsBottomRight != null && rowsBottomRight.Any() && rowsBottomRight.First().Children.Any())
            {
                // Bottom Right Section
                WriteDataSection(ws, rowsBottomRight, footerBottomRight, tableRightStartColBottom, bottomStartRaw, colCountBottomRight);
            }

            // Auto-sizing covers the furthest column reached by either the top or the bottom pair.
            int totalColumns = Math.Max(Math.Max(colCountTopLeft, tableRightStartCol + colCountTopRight - 1),
                                       Math.Max(colCountBottomLeft, tableRightStartColBottom + colCountBottomRight - 1));
            for (int colIdx = 1; colIdx <= totalColumns; colIdx++)
            {
                ws.Column(colIdx).AdjustToContents();
                ws.Column(colIdx).Style.Alignment.WrapText = false;
            }

            var stream = new MemoryStream();
            wb.SaveAs(stream);
            stream.Position = 0;
            // Always opens the saved file, like the two-section export.
            await SaveStreamWithSafeReplace(stream, fileName, openFile: true);
        }

        /// <summary>
        /// Excel helper for VAT return reports
        /// </summary>
        /// <param name="subheading"></param>
        /// <param name="Sum_Gtotal"></param>
        /// <param name="Sum_Gst"></param>
        /// <param name="Sum_GtotalP"></param>
        /// <param name="Sum_GstP"></param>
        /// <param name="Sum_subtotal"></param>
        /// <param name="Sum_subtotalP"></param>
        /// <returns></returns>
        public static async Task ToExcelVat(string subheading, string Sum_Gtotal, string Sum_Gst, string Sum_GtotalP, string Sum_GstP, string Sum_subtotal, string Sum_subtotalP)
        {
            // The suggested file name is fixed to the VAT report title, with the period appended
            // when one is given.
            string safeFile = ZendeRix.cs.ZendeRixHelper.ToFileName("VAT Return Report" + (string.IsNullOrEmpty(subheading) ? "" : " - (" + subheading + ")"), "_");
            string fileName = await ZendeRix.cs.PelbeVanHelper2.GetService().OpenSaveFileDialog("Excel 2007 and later|*.xlsx", safeFile);
            // The save runs synchronously and handles its own errors. The file name from the
            // dialog is passed through even when it is blank.
            ExcelSaveVat(subheading, Sum_Gtotal, Sum_Gst, Sum_GtotalP, Sum_GstP, Sum_subtotal, Sum_subtotalP, fileName);
        }

        #region Common methods


        /// <summary>
        /// Save Excel stream to file and open file safely
        /// </summary>
        /// <param name="srcStream">Excel file stream</param>
        /// <param name="destPath">Destination file path</param>
        /// <param name="openFile">Open file after save</param>
        /// <param name="replaceRetries">Number of retry attempts</param>
        /// <param name="retryDelayMs">Delay between retries</param>
        /// <returns>Task</returns>
        public static async Task SaveStreamWithSafeReplace(MemoryStream srcStream, string destPath, bool openFile = true, int replaceRetries = 10, int retryDelayMs = 500)
        {
            // A null stream throws. A blank destination, such as a cancelled dialog, returns
            // without writing anything.
            if (srcStream == null) throw new ArgumentNullException(nameof(srcStream));
            if (string.IsNullOrWhiteSpace(destPath)) return;

            // The destination folder is created if needed. A path with no folder part falls back
            // to the current directory.
            Directory.CreateDirectory(Path.GetDirectoryName(destPath) ?? Environment.CurrentDirectory);

            // If destination doesn't exist, write directly.
            if (!File.Exists(destPath))
            {
                try
                {
                    // The plain path is used only when no file exists there. An IOException, such
                    // as a locked or half-written target, drops through to the numbered names
                    // below.
                    await WriteStreamToFile(srcStream, destPath, openFile);
                    return;
                }
                catch (IOException) { /* fallthrough to alternate-name approach below */ }
            }

            // prepare collision-safe path
            string folder = Path.GetDirectoryName(destPath) ?? Environment.CurrentDirectory;
            // From here on the original path is never overwritten: the first free "name (n).ext"
            // is tried, then a random suffix.
            string currentFileName = Path.GetFileNameWithoutExtension(destPath);
            string extension = Path.GetExtension(destPath);

            // Harmless for the write itself, because WriteStreamToFile uses ToArray, which copies
            // the whole buffer whatever the position is.
            if(srcStream.CanSeek) srcStream.Position = 0;

            bool FileCreated = false;

            // attempt runs from 1 to replaceRetries - 1. With the default of 10, "Report (1).xlsx"
            // through "Report (9).xlsx" are tried, and existing names are skipped without a write.
            for (int attempt = 1; attempt < replaceRetries; attempt++)
            {
                string tryPath = Path.Combine(folder, $"{currentFileName} ({attempt}){extension}");
                if (!File.Exists(tryPath))
                {
                    try
                    {
                        await WriteStreamToFile(srcStream, tryPath, openFile);
                        FileCreated = true;
                        return;
                    }
                    catch (IOException)
                    {
                        // A name that fails with an IOException moves on to the next number.
                        // Exceptions of other types propagate to the caller.
                        continue;
                    }
                }
            }

            // If the numbered attempts failed, attempt one more with a random suffix
            if (!FileCreated)
            {
                // The last attempt uses a random suffix in the same "name (suffix).ext" pattern.
                string randomTry = Path.Combine(folder, $"{currentFileName} ({ZendeRix.cs.ZendeRixHelper.RandomString(8, false, true)}){extension}");
                if (!File.Exists(randomTry))
                {
                    try
                    {
                        // An IOException here ends the method without any message, so in this case
                        // no file is written and the caller is not told.
                        await WriteStreamToFile(srcStream, randomTry, openFile);
                    }
                    catch (IOException)
                    {
                        // give up silently
                    }
                }
            }
        }

        private static async Task WriteStreamToFile(MemoryStream srcStream, string path, bool openFile = true)
        {
            // The full buffer is handed to the platform service as a byte array. The file is
            // opened only after that write completes.
            await ZendeRix.cs.PelbeVanHelper2.GetService().ToFileAsync(path, srcStream.ToArray());
            if (openFile) ZendeRix.cs.PelbeVanHelper2.GetService().OpenFile(path);
        }

        /// <summary>
        /// Returns an alternate file path using current date and time to avoid collisions.
        /// Ensures the returned path is fully qualified (folder included).
        /// </summary>
        private static string GetAvailableAlternateFileName(string destPath)
        {
            string folder = Path.GetDirectoryName(destPath) ?? Environment.CurrentDirectory;
            string name = Path.GetFileNameWithoutExtension(destPath);
            string ext = Path.GetExtension(destPath);

            string candidate;
            int attempt = 0;
            do
            {
                string suffix = $" ({DateTime.Now:yyyyMMdd_HHmmss})";
                candidate = Path.Combine(folder, name + suffix + ext);
                attempt++;
            } while (File.Exists(candidate) && attempt < 1000);

            return candidate;
        }

        #region File Nae Suggestion

        /// <summary>
        /// Writes up to four centered rows in a fixed order: custom heading, custom subheading,
        /// heading, subheading. Blank ones are skipped and take no row. Each written row is merged
        /// over mergeColumnCount columns.
        /// </summary>
        private static int WriteReportHeaderRows(IXLWorksheet ws, int currentRow, int mergeColumnCount, string customHeading, string customSubheading, string heading, string subheading)
        {
            if (!string.IsNullOrWhiteSpace(customHeading))
            {
                // Headings use bold 16-point text and subheadings italic 11-point text, matching
                // the data report headings.
                ws.Range(currentRow, 1, currentRow, mergeColumnCount).Merge();
                var cellCustomHeading = ws.Cell(currentRow, 1);
                cellCustomHeading.SetValue(customHeading);
                cellCustomHeading.Style.Font.Bold = true;
                cellCustomHeading.Style.Font.FontSize = 16;
                cellCustomHeading.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cellCustomHeading.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                currentRow++;
            }

            if (!string.IsNullOrWhiteSpace(customSubheading))
            {
                ws.Range(currentRow, 1, currentRow, mergeColumnCount).Merge();
                var cellCustomSubheading = ws.Cell(currentRow, 1);
                cellCustomSubheading.SetValue(customSubheading);
                cellCustomSubheading.Style.Font.Italic = true;
                cellCustomSubheading.Style.Font.FontSize = 11;
                cellCustomSubheading.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                currentRow++;
            }

            if (!string.IsNullOrWhiteSpace(heading))
            {
                ws.Range(currentRow, 1, currentRow, mergeColumnCount).Merge();
                var cellHeading = ws.Cell(currentRow, 1);
                cellHeading.SetValue(heading);
                cellHeading.Style.Font.Bold = true;
                cellHeading.Style.Font.FontSize = 16;
                cellHeading.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cellHeading.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                currentRow++;
            }

            if (!string.IsNullOrWhiteSpace(subheading))
            {
                ws.Range(currentRow, 1, currentRow, mergeColumnCount).Merge();
                var cellSubheading = ws.Cell(currentRow, 1);
                cellSubheading.SetValue(subheading);
                cellSubheading.Style.Font.Italic = true;
                cellSubheading.Style.Font.FontSize = 11;
                cellSubheading.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                currentRow++;
            }

            if (!string.IsNullOrWhiteSpace(customHeading) || 
                !string.IsNullOrWhiteSpace(customSubheading) || 
                !string.IsNullOrWhiteSpace(heading) || 
                !string.IsNullOrWhiteSpace(subheading))
            {
                // One spacer row follows the headings only when at least one was written. With
                // none, the returned row equals the input row and the table starts at the top.
                currentRow++;
            }

            return currentRow;
        }
        
        private static void WriteSectionHeading(IXLWorksheet ws, string heading, int startColumn, int columnCount, int row)
        {
            // The span is startColumn .. startColumn + columnCount - 1. For example, start 7 with
            // 4 columns merges G..J.
            ws.Range(row, startColumn, row, startColumn + columnCount - 1).Merge();
            var cell = ws.Cell(row, startColumn);
            cell.SetValue(heading);
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 12;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        /// <summary>
        /// Writes one table at an arbitrary column offset: a title row from the first row's ordered
        /// children, then group and data rows, then an optional footer. It returns the next free
        /// row so callers can stack or align sections.
        /// </summary>
        private static int WriteDataSection(IXLWorksheet ws, List<ReportDataNode> rows, List<ReportFooterNode> footer, int startColumn, int startRow, int columnCount, string amountFormat = "#,##0.00")
        {
            // An empty list or a childless first row writes nothing and returns startRow
            // unchanged.
            if (rows == null || !rows.Any() || !rows.First().Children.Any())
                return startRow;

            int row = startRow;
            var ordered = rows.First().Children.OrderBy(x => x.OrderNo).ToList();

            // Titles stop at whichever is smaller, columnCount or the first row's child count.
            for (int c = 0; c < columnCount && c < ordered.Count; c++)
            {
                var cell = ws.Cell(row, startColumn + c);
                cell.SetValue(ordered[c].Title);
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.LightGray;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }
            row++;

            foreach (var parent in rows)
            {
                if (parent.IsGroup)
                {
                    if (parent.IsSummary) row++;
                    var groupHeadingText = "⨮ " + parent.Title;
                    // The group row shows the last non-empty numeric child value, or the group's
                    // own Value if there is none, in the section's last column. Children "10" and
                    // "250.5" give "250.5".
                    var lastKV = parent.Children?.Where(c => c.IsNumeric && !string.IsNullOrWhiteSpace(c.Value)).Select(c => c.Value).LastOrDefault()
                                 ?? (!string.IsNullOrWhiteSpace(parent.Value) ? parent.Value : null);
                    // Group rows are not merged. Each column cell gets the group fill, the title
                    // goes in the first and the key value in the last.
                    for (int c = 0; c < columnCount; c++)
                    {
                        var cell = ws.Cell(row, startColumn + c);
                        cell.Style.Font.Bold = true;
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#63ACFF");
                        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        if (c == 0)
                        {
                            cell.SetValue(groupHeadingText);
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        }
                        else if (c == columnCount - 1 && !string.IsNullOrEmpty(lastKV))
                        {
                            SetCellValue(cell, lastKV, typeof(string));
                            // The value stays as text here; only the number format and right
                            // alignment are applied once it parses.
                            if (double.TryParse(lastKV, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _))
                            {
                                cell.Style.NumberFormat.SetFormat(amountFormat);
                                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                            }
                        }
                    }
                    ws.Row(row).Height = 18;
                    row++;
                    if (parent.IsSummary) row++;
                }
                else if (parent.Children != null && parent.Children.Any())
                {
                    // Rows with children write one cell per column in OrderNo order. A row without
                    // children falls to the final else and leaves one blank row.
                    var childOrdered = parent.Children.OrderBy(x => x.OrderNo).ToList();
                    for (int c = 0; c < columnCount && c < childOrdered.Count; c++)
                    {
                        var cell = ws.Cell(row, startColumn + c);
                        string childValue = childOrdered[c].Value;
                        SetCellValue(cell, childValue, typeof(string));
                        // Numeric children that parse in invariant culture become real numbers
                        // with amountFormat. Others stay as the text just written.
                        if (childOrdered[c].IsNumeric && double.TryParse(childValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double childNum))
                        {
                            cell.SetValue(childNum);
                            cell.Style.NumberFormat.SetFormat(amountFormat);
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                        }
                        if (parent.IsSummary) cell.Style.Font.Bold = true;
                    }
                    row++;
                }
                else { row++; }
            }

            if (footer != null && footer.Any())
            {
                // One blank row separates the table from its footer. The footer's labels start at
                // the section's first column, and its values go in the section's last column.
                row++;
                int fStart = startColumn;
                int fEnd = startColumn + columnCount - 1;
                // fEnd is passed as the value column. With drawTopBorder left at its default, the
                // footer begins with a bordered empty row.
                row = WriteFooterTree(ws, footer, row, fStart, fEnd, amountFormat);
            }

            return row;
        }

        // 🔹 Assign typed values to Excel cells
        private static void SetCellValue(IXLCell cell, object value, Type propType)
        {
            // A null value clears the cell and writes nothing else.
            if (value == null)
            {
                cell.Clear();
                return;
            }

            // Collections other than strings are written as one comma-separated string, skipping
            // null items. A list of 1, 2 and 3 becomes "1, 2, 3".
            if (value is System.Collections.IEnumerable && !(value is string))
            {
                // If it's an IEnumerable (but not string), join to comma separated values
                var items = new List<string>();
                foreach (var item in (System.Collections.IEnumerable)value)
                {
                    if (item != null)
                        items.Add(item.ToString() ?? string.Empty);
                }
                cell.SetValue(string.Join(", ", items));
                return;
            }

            // The numeric path depends on propType, not on the runtime value. The calls in this
            // class pass typeof(string), so strings reach the text branch and those callers do
            // their own number parsing.
            if (IsNumericType(propType))
            {
                try
                {
                    // A decimal is cast to double. Other IConvertible values are converted in
                    // invariant culture, and anything else is written as text.
                    if (value is decimal dec)
                        cell.SetValue((double)dec);
                    else if (value is IConvertible conv)
                        cell.SetValue(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture));
                    else
                        cell.SetValue(value.ToString() ?? string.Empty);
                }
                catch
                {
                    // A failed conversion, such as "abc" with a numeric propType, falls back to
                    // writing the text.
                    cell.SetValue(value.ToString() ?? string.Empty);
                }
            }
            else if (value is DateTime dt)
            {
                cell.SetValue(dt);
                // DateTime values get an explicit year-to-seconds format so the time part stays
                // visible.
                cell.Style.DateFormat.Format = "yyyy-MM-dd HH:mm:ss";
            }
            else if (value is bool b)
            {
                cell.SetValue(b);
            }
            else
            {
                cell.SetValue(value.ToString() ?? string.Empty);
            }
        }

        // 🔹 Check numeric types
        private static bool IsNumericType(Type type)
        {
            // Nullable types are unwrapped first, so int? counts as numeric like int.
            var t = Nullable.GetUnderlyingType(type) ?? type;
            return t == typeof(byte) || t == typeof(sbyte)
                || t == typeof(short) || t == typeof(ushort)
                || t == typeof(int) || t == typeof(uint)
                || t == typeof(long) || t == typeof(ulong)
                || t == typeof(float) || t == typeof(double)
                || t == typeof(decimal);
        }

        /// <summary>
        /// Writes a footer tree depth-first. Each node takes one row, its label indented by depth,
        /// its value in valueColumnIndex, with optional total styling; children follow their
        /// parent. The next free row is returned.
        /// </summary>
        private static int WriteFooterTree(
          IXLWorksheet ws,
          IEnumerable<ReportFooterNode> footerNodes,
          int startRow,
          int textColumnIndex = 1,
          int valueColumnIndex = 3,
          string amountFormat = "#,##0.00",
          int initialIndentLevel = 0,
          bool drawTopBorder = true)
        {
            int row = startRow;

            // Local function (closure so it can use ws, row, valueColumn etc.)
            void WriteNode(ReportFooterNode node, int level)
            {
                // --- TITLE (text area may span multiple columns) ---
                string nodeTitle = node.Title ?? string.Empty;

                // compute the maximum safe text column: one column before the value column
                int labelMaxColumn = Math.Max(textColumnIndex, valueColumnIndex - 1);
                // With text column 1 and value column 5, the label is merged over A..D. With the
                // value right next to the text column, or in the same column, the label stays in
                // one cell.
                bool hasMultipleTextCols = labelMaxColumn > textColumnIndex;

                if (hasMultipleTextCols)
                {
                    // merge horizontally from textColumnIndex .. labelMaxColumn to avoid overlapping the value column
                    ws.Range(row, textColumnIndex, row, labelMaxColumn).Merge();
                    var mergedLabelCell = ws.Cell(row, textColumnIndex);
                    mergedLabelCell.SetValue(nodeTitle);
                    mergedLabelCell.Style.Alignment.WrapText = true;
                    // The indent grows by one per tree level, so nesting shows in the label
                    // column.
                    mergedLabelCell.Style.Alignment.Indent = Math.Max(0, initialIndentLevel + level);
                    mergedLabelCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                }
                else
                {
                    // single cell (either textColumnIndex == valueColumnIndex or value is immediately next)
                    var labelCell = ws.Cell(row, textColumnIndex);
                    labelCell.SetValue(nodeTitle);

                    // wrap if the title contains a line break
                    if (nodeTitle.IndexOf('\n') >= 0)
                        labelCell.Style.Alignment.WrapText = true;

                    labelCell.Style.Alignment.Indent = Math.Max(0, initialIndentLevel + level);
                }

                // --- NOTE: put to the right of the title if there is space; otherwise inline in the label cell ---
                if (!string.IsNullOrEmpty(node.Note))
                {
                    // A note is placed in the first free column right of the label and before the
                    // value. With a merged A..D label and the value in E, the next column is the
                    // value column, so the loop stops and the fallback below is used.
                    bool placed = false;
                    // scan along textColumnIndex..valueColumnIndex-1 to find first free cell to the *right* of label
                    for (int c = textColumnIndex; c < valueColumnIndex; c++)
                    {
                        // if our label occupies merged range, skip those columns
                        if (hasMultipleTextCols)
                        {
                            int nextCol = labelMaxColumn + 1;
                            if (nextCol >= valueColumnIndex) break;
                            ws.Cell(row, nextCol).SetValue(node.Note);
                            placed = true;
                            break;
                        }
                        else
                        {
                            // If the label is in textColumnIndex, then next col is textColumnIndex+1 if < value
                            if (c == textColumnIndex)
                            {
                                // check adjacent col is free (c+1)
                                if (c + 1 < valueColumnIndex)
                                {
                                    ws.Cell(row, c + 1).SetValue(node.Note);
                                    placed = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!placed)
                    {
                        // fallback: inline the note within the label cell (wrap)
                        var fallbackLabel = ws.Cell(row, textColumnIndex);
                        // The fallback replaces the label text with the title, a newline and the
                        // note in one wrapped cell.
                        fallbackLabel.SetValue(nodeTitle + Environment.NewLine + node.Note);
                        fallbackLabel.Style.Alignment.WrapText = true;
                    }
                }

                // --- VALUE (right aligned normally) ---
                if (!string.IsNullOrEmpty(node.Value))
                {
                    var valueCell = ws.Cell(row, valueColumnIndex);
                    // Values that parse in invariant culture become numbers with amountFormat,
                    // when one is given. Other values are written as text; either way the cell is
                    // right aligned.
                    if (double.TryParse(node.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double numeric))
                    {
                        valueCell.SetValue(numeric);
                        if (!string.IsNullOrEmpty(amountFormat))
                            valueCell.Style.NumberFormat.SetFormat(amountFormat);
                    }
                    else
                    {
                        valueCell.SetValue(node.Value);
                    }
                    valueCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }

                // --- total emphasis ---
                if (node.IsTotal)
                {
                    // style the full row range: from textColumnIndex to at least valueColumnIndex
                    int valueEndCol = Math.Max(valueColumnIndex, textColumnIndex + 1);
                    // Total rows are bold and filled from the label column through the value
                    // column, and always cover at least two columns.
                    var range = ws.Range(row, textColumnIndex, row, valueEndCol);
                    range.Style.Font.Bold = true;
                    range.Style.Fill.SetBackgroundColor(XLColor.LightGray);
                }

                // Set outline level based on depth (helps hierarchical footers)
                try { ws.Row(row).OutlineLevel = Math.Min(7, Math.Max(0, level)); } catch { }

                // The row advances before the children are written, so each child appears directly
                // under its parent.
                row++;

                // --- children ---
                if (node.Children != null && node.Children.Count > 0)
                {
                    // Recursion raises the level by one for each generation, which increases both
                    // the indent and the row outline level, capped at 7.
                    foreach (var child in node.Children)
                        WriteNode(child, level + 1);
                }
            } // WriteNode

            // Draw an optional top border row to visually separate footers from main table
            if (drawTopBorder)
            {
                // The border row is an empty row carrying only a top border over the
                // label-to-value span. Footer nodes start on the row after it.
                ws.Range(row, textColumnIndex, row, Math.Max(valueColumnIndex, textColumnIndex)).Style.Border.TopBorder = XLBorderStyleValues.Thin;
                row++;
            }

            // Top-level nodes are written in the given order, starting at level 0.
            foreach (var node in footerNodes)
                WriteNode(node, 0);

            return row;
        }


        /// <summary>
        /// Writes a fixed-layout VAT return: company details from the shop settings, a sales block
        /// and a purchases block of numbered lines, net VAT lines and a refund note. It saves
        /// straight to fileName and reports any exception through a message box.
        /// </summary>
        private static void ExcelSaveVat(string subHead, string Sum_Gtotal, string Sum_Gst, string Sum_GtotalP, string Sum_GstP, string Sum_subtotal, string Sum_subtotalP, string fileName, string sss = "")
        {
            try
            {
                // A blank name becomes the relative path "Export.xlsx", resolved against the
                // process working directory.
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = "Export.xlsx";

                // ✅ Parse safe values
                double Sum_GtotalD = ZendeRix.cs.ZendeRixHelper.ToDouble(Sum_Gst);
                double Sum_GstD = ZendeRix.cs.ZendeRixHelper.ToDouble(Sum_GstP);
                double Sum_GtotalDiff = Sum_GtotalD - Sum_GstD;

                double Sum_GtotalD1 = ZendeRix.cs.ZendeRixHelper.ToDouble(Sum_Gtotal);
                double Sum_GtotalD2 = ZendeRix.cs.ZendeRixHelper.ToDouble(Sum_subtotal);
                double Sum_subTotal2D = Sum_GtotalD1 + Sum_GtotalD2;

                double Sum_GtotalD1P = ZendeRix.cs.ZendeRixHelper.ToDouble(Sum_GtotalP);
                double Sum_GtotalD2P = ZendeRix.cs.ZendeRixHelper.ToDouble(Sum_subtotalP);
                double Sum_GtotalDiffP = Sum_GtotalD1P + Sum_GtotalD2P;

                using (var workbook = new XLWorkbook())
                {
                    var sheet = workbook.Worksheets.Add("VAT Return");

                    // --- HEADER SECTION ---
                    int currRow = 1;
                    sheet.Cell(currRow, 1).Value = "Vat Return Report";
                    sheet.Range(currRow, 1, currRow, 5).Merge();
                    // The title is merged over the five table columns A..E.
                    sheet.Range(currRow, 1, currRow, 5).Style.Font.SetBold().Font.SetFontSize(14).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    currRow++;

                    sheet.Cell(currRow, 1).Value = "Company Name";
                    sheet.Cell(currRow, 2).Value = ZendeRix.Models.SettingsModel._PelbevanSet.ShopName;
                    sheet.Range(currRow, 2, currRow, 5).Merge();
                    sheet.Cell(currRow, 2).Style.Font.SetBold();
                    currRow++;

                    sheet.Cell(currRow, 1).Value = "Address";
                    var addrCell = sheet.Cell(currRow, 2);
                    StringBuilder address = new StringBuilder();
                    address.AppendLine(ZendeRix.Models.SettingsModel._PelbevanSet.SubName);
                    address.AppendLine(ZendeRix.Models.SettingsModel._PelbevanSet.address2);
                    address.Append(ZendeRix.Models.SettingsModel._PelbevanSet.address3);
                    // Shop settings fill the address: three lines joined with line breaks in one
                    // wrapped, merged cell.
                    addrCell.Value = address.ToString();
                    sheet.Range(currRow, 2, currRow, 5).Merge();
                    addrCell.Style.Alignment.SetWrapText();
                    currRow++;

                    sheet.Cell(currRow, 1).Value = "Tax Return Period";
                    sheet.Cell(currRow, 2).Value = subHead;
                    sheet.Range(currRow, 2, currRow, 5).Merge();
                    sheet.Cell(currRow, 2).Style.Font.SetBold();
                    currRow++;

                    sheet.Cell(currRow, 1).Value = "VAT Account No";
                    sheet.Cell(currRow, 2).Value = ZendeRix.Models.SettingsModel._PelbevanSet.TIN;
                    sheet.Range(currRow, 2, currRow, 5).Merge();
                    sheet.Cell(currRow, 2).Style.Font.SetBold();
                    currRow++;

                    // Three empty rows are skipped in total between the details and the table
                    // header.
                    currRow += 2; // blank row spacing
                    currRow++;

                    // --- TABLE HEADERS ---
                    sheet.Range(currRow, 1, currRow, 2).Merge();
                    sheet.Cell(currRow, 3).Value = "Amount";
                    sheet.Cell(currRow, 4).Value = "Adjustment";
                    sheet.Cell(currRow, 5).Value = "Vat Amount";
                    currRow++;

                    sheet.Range(currRow, 1, currRow, 2).Merge();
                    sheet.Cell(currRow, 3).Value = "(SAR)";
                    sheet.Cell(currRow, 4).Value = "(SAR)";
                    sheet.Cell(currRow, 5).Value = "(SAR)";
                    currRow++;

                    // --- VAT ON SALES SECTION ---
                    sheet.Range(currRow, 1, currRow + 5, 1).Merge();
                    sheet.Cell(currRow, 1).Value = "Vat On Sales";
                    sheet.Cell(currRow, 1).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

                    sheet.Cell(currRow, 2).Value = "1-Standard rated Sales";
                    sheet.Cell(currRow, 3).Value = Sum_GtotalD1;
                    sheet.Cell(currRow, 5).Value = Sum_GtotalD;
                    currRow++;

                    sheet.Cell(currRow, 2).Value = "2-Private Health Care/Private Education /First House sales to citizen";
                    sheet.Cell(currRow, 3).Value = 0.0d;
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    currRow++;

                    sheet.Cell(currRow, 2).Value = "3-Zero Rated Domestic Sales";
                    sheet.Cell(currRow, 3).Value = Sum_GtotalD2;
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    currRow++;

                    sheet.Cell(currRow, 2).Value = "4-Exports";
                    sheet.Cell(currRow, 3).Value = "";
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    currRow++;

                    sheet.Cell(currRow, 2).Value = "5-Exempt Sales";
                    sheet.Cell(currRow, 3).Value = 0.0d;
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    currRow++;

                    sheet.Cell(currRow, 2).Value = "6-Total Sales";
                    sheet.Cell(currRow, 3).Value = Sum_subTotal2D;
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    sheet.Cell(currRow, 5).Value = Sum_GtotalD;
                    currRow++;

                    currRow++;

                    // --- VAT ON PURCHASES SECTION ---
                    sheet.Range(currRow, 1, currRow + 6 - 1, 1).Merge();
                    sheet.Cell(currRow, 1).Value = "Vat On Purchases";
                    sheet.Cell(currRow, 1).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

                    sheet.Cell(currRow, 2).Value = "7-Standard rated for domestic purchases";
                    sheet.Cell(currRow, 3).Value = Sum_GtotalD1P;
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    sheet.Cell(currRow, 5).Value = Sum_GstD;
                    currRow++;

                    sheet.Cell(currRow, 2).Value = "8-Imports subject to VAT paid to customs";
                    sheet.Cell(currRow, 3).Value = 0.0d;
                    sheet.Cell(currRow, 4).Value = "";
                    sheet.Cell(currRow, 5).Value = 0.0d;
                    currRow++;

                    sheet.Cell(currRow, 2).Value = "9-Imports subject to VAT accounted for through the reverse charge mechanism";
                    sheet.Cell(currRow, 3).Value = 0.0d;
                    sheet.Cell(currRow, 4).Value = "";
                    sheet.Cell(currRow, 5).Value = 0.0d;
                    currRow++;

                    sheet.Cell(currRow, 2).Value = "10-Zero rated purchases";
                    sheet.Cell(currRow, 3).Value = Sum_GtotalD2P;
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    sheet.Cell(currRow, 5).Value = 0.0d;
                    currRow++;

                    sheet.Cell(currRow, 2).Value = "11-Exempt purchases";
                    sheet.Cell(currRow, 3).Value = 0.0d;
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    sheet.Cell(currRow, 5).Value = 0.0d;
                    currRow++;

                    sheet.Cell(currRow, 2).Value = "12-Total purchases";
                    sheet.Cell(currRow, 3).Value = Sum_GtotalDiffP;
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    sheet.Cell(currRow, 5).Value = Sum_GstD;
                    currRow++;

                    sheet.Range(currRow, 1, currRow, 3).Merge();
                    sheet.Cell(currRow, 1).Value = "13-Total VAT due for current period";
                    sheet.Cell(currRow, 4).Value = Sum_GtotalDiff;
                    currRow++;

                    sheet.Range(currRow, 1, currRow, 3).Merge();
                    sheet.Cell(currRow, 1).Value = "14- Corrections from previous period (between SAR ± 5000)";
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    currRow++;

                    sheet.Range(currRow, 1, currRow, 3).Merge();
                    sheet.Cell(currRow, 1).Value = "15- VAT credit carried forward from previous period(s)";
                    sheet.Cell(currRow, 4).Value = 0.0d;
                    currRow++;

                    sheet.Range(currRow, 1, currRow, 3).Merge();
                    sheet.Cell(currRow, 1).Value = "16- Net VAT due (or reclaimed)";
                    sheet.Cell(currRow, 4).Value = Sum_GtotalDiff;
                    currRow++;

                    currRow++; // spacing

                    // --- FOOTER / NOTE SECTION ---
                    sheet.Range(currRow, 1, currRow, 5).Merge();
                    sheet.Cell(currRow, 1).Value = "Refund Information:";
                    currRow++;

                    sheet.Range(currRow, 1, currRow, 5).Merge();
                    sheet.Cell(currRow, 1).Value =
                        "Your return form information indicate that you are in a credit position, your credit amount will be carried forward for next filing.\r\n" +
                        "If you wish to request a refund, kindly click here:NO";
                    currRow++;

                    sheet.Range(currRow, 1, currRow, 5).Merge();
                    sheet.Cell(currRow, 1).Value = "Please provide the new IBAN";

                    // ✅ Borders & Formatting
                    var rngTable = sheet.RangeUsed();
                    rngTable.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    rngTable.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                    // The three value columns share the amount format; text cells in them are
                    // unaffected.
                    sheet.Column(3).Style.NumberFormat.Format = "#,##0.00";
                    sheet.Column(4).Style.NumberFormat.Format = "#,##0.00";
                    sheet.Column(5).Style.NumberFormat.Format = "#,##0.00";

                    sheet.Columns().AdjustToContents();

                    // Saves directly to fileName without the numbered-name handling, so an
                    // existing file at that path is replaced. Errors go to the catch below.
                    workbook.SaveAs(fileName);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or saving is shown as a message instead of being
                // thrown to the caller.
                ZendeRix.cs.MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }
        #endregion
        #endregion        
    



        internal static string? NodeValue(ReportDataNode? n)
        {
            // Returns null when the node is null.
            return n?.Value;
        }
}
}

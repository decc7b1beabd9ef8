/*
 * Builds .xlsx report workbooks with ClosedXML and writes them to a file the user picks in a save
 * dialog. Report rows arrive as ReportDataNode items; the Children of each item, sorted by
 * OrderNo, become table columns. Footers arrive as ReportFooterNode trees, which a recursive
 * writer lays out as indented rows. The single-table, two-table and four-table exports each check
 * for data, ask for a file name, write heading rows, lay out their tables, auto-fit the columns
 * and save the workbook into a MemoryStream. That stream goes to SaveStreamWithSafeReplace, which
 * falls back to a numbered or random file name when the chosen one already exists or cannot be
 * written. The VAT export builds a fixed return form from summed strings and saves it straight to
 * the chosen path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Static helper with no instance state; every method builds its own workbook and worksheet,
    /// and the layout helpers pass the next free row number back to the caller as their return
    /// value.
    /// </summary>
    public static class ExcelHelper
    {
        /// <summary>
        /// Lays out one table on a single sheet. First come the heading rows, then a header row
        /// taken from a representative row's children, then one sheet row per node, then an
        /// optional footer tree. The workbook is returned as a rewound MemoryStream. mainList must
        /// hold at least one item, because the fallback to First() throws on an empty sequence;
        /// SaveExcelToFile checks this before calling.
        /// </summary>
        private static MemoryStream CreateExcelStream(IEnumerable<ReportDataNode> mainList,
            IEnumerable<ReportFooterNode>? footerTree = null,
            string? heading = null, string? subheading = null,
            string sheetName = "Report",
            bool includeAutoFilter = true,
            string amountFormat = "#,##0.00", string customHeading = null, string customSubheading = null)
        {
            var workbook = new XLWorkbook();
            // A null or whitespace sheet name becomes "Sheet1"; any other name is passed to
            // ClosedXML unchanged.
            var ws = workbook.Worksheets.Add(string.IsNullOrWhiteSpace(sheetName) ? "Sheet1" : sheetName);

            // Find representative row: prefer a plain row (neither group nor child) with children; fallback to any row with children; fallback to first.
            var repGroup = mainList.FirstOrDefault(r => !r.IsGroup && !r.IsChild && r.Children != null && r.Children.Any())
                           ?? mainList.FirstOrDefault(r => r.Children != null && r.Children.Any())
                           ?? mainList.First();

            // The column count of the representative row drives the heading merge width, the
            // group-row merge, the filter range and the footer placement. For example, a row with
            // 6 children gives mergeColCount 6 and estimatedColCount 6. A row with no children
            // gives mergeColCount 1 and estimatedColCount 0.
            int mergeColCount = Math.Max(1, repGroup.Children?.Count ?? 1);
            bool hasChildColumns = repGroup.Children != null && repGroup.Children.Any();
            // Unlike mergeColCount, this stays 0 when there are no children, so the merge, filter
            // and styling loops below skip that case.
            int estimatedColCount = repGroup.Children?.Count ?? 0;

            int currentRow = 1;

            // Write custom and default headings
            currentRow = WriteReportHeaderRows(ws, currentRow, mergeColCount, customHeading, customSubheading, heading, subheading);

            // Remembered so that the auto-filter range and the frozen pane can both start at the
            // table header once all body rows are written.
            int tableHeaderRow = currentRow;

            if (hasChildColumns)
            {
                int colIndex = 0;
                // Header titles come only from the representative row, sorted by OrderNo. Later
                // rows are matched to these columns by their own OrderNo position, not by title.
                foreach (var c in repGroup.Children.OrderBy(x => x.OrderNo))
                {
                    var cell = ws.Cell(tableHeaderRow, colIndex + 1);
                    cell.SetValue(c.Title);
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = XLColor.LightGray;
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    colIndex++;
                }
                currentRow++; // move to first data row
            }
            else
            {
                // Without child columns the table has a single "Data" header, and every non-group
                // row falls through to the flat branch, which writes one text cell per node.
                ws.Cell(tableHeaderRow, 1).SetValue("Data");
                ws.Cell(tableHeaderRow, 1).Style.Font.Bold = true;
                currentRow++;
            }

            // Rows
            if (mainList != null)
            {
                // Each branch below advances currentRow itself, so the number of sheet rows per
                // node differs by kind: group, item-table, outline-title or flat row.
                foreach (var node in mainList)
                {
                    // Group rows become a merged title band across the table. For a summary group,
                    // an empty row comes before and after the band. Example: with currentRow 10
                    // and IsSummary set, the title goes to row 11 and the next node starts at row
                    // 13.
                    if (node.IsGroup)
                    {
                        // blank row before group if summary
                        if (node.IsSummary)
                            currentRow++;

                        // merge across entire group table (child columns) if more than 1 column
                        if (estimatedColCount > 1)
                            ws.Range(currentRow, 1, currentRow, estimatedColCount).Merge();
                        // The group title is written to column 1, which is the anchor of the
                        // merged range when there is more than one column. The fixed 18-point row
                        // height keeps the band at a steady height.
                        var gcell = ws.Cell(currentRow, 1);
                        gcell.SetValue("⨮ " + node.Title);
                        gcell.Style.Font.Bold = true;
                        gcell.Style.Fill.BackgroundColor = XLColor.FromHtml("#63ACFF");
                        gcell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        gcell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        ws.Row(currentRow).Height = 18;
                        currentRow++;

                        // blank row after group name if summary
                        if (node.IsSummary)
                            currentRow++;
                    }
                    else if (hasChildColumns && node.IsChild)
                    {
                        // A child row with no Children gets an empty list, so both branches below
                        // simply find no values and write blanks instead of throwing.
                        var ordered = (node.Children ?? new List<ReportDataNode>()).OrderBy(c => c.OrderNo).ToList();
                        // Rows whose Note is ItemTable place up to four values, looked up by key,
                        // into fixed columns. Any other child row goes to the outline-title
                        // branch, which writes one merged italic cell.
                        if (node.Note == "ItemTable" || node.Note == "ItemTableHeader")
                        {
                            // Header nodes only leave an empty row
                            if (node.Note == "ItemTableHeader")
                            {
                                currentRow++;
                                continue;
                            }
                            // Extract remaining cell values by key instead of assuming only two cells
                            string colAccountName = NodeValue(ordered.FirstOrDefault(c => c.Key == nameof(TransactionProductList.AccountName)));
                            string colReference = NodeValue(ordered.FirstOrDefault(c => c.Key == nameof(TransactionProductList.Reference)));
                            string colDate = NodeValue(ordered.FirstOrDefault(c => c.Key == nameof(TransactionProductList.Date)));
                            string colDebit = NodeValue(ordered.FirstOrDefault(c => c.Key == nameof(TransactionProductList.DebitString)));

                            var values = new[]
                            {
                                colAccountName ?? string.Empty,
                                colReference ?? string.Empty,
                                colDate ?? string.Empty,
                                colDebit ?? string.Empty
                            };
                            // Maps the values array by index to sheet columns: AccountName goes to
                            // column 2, Reference to column 3, Date to column 1 and DebitString to
                            // column 5. Column 4 is left for the fill band only.
                            var targetCols = new[] { 2, 3, 1, 5 };
                            // Style entire row fill
                            for (int ci = 0; ci < estimatedColCount; ci++)
                            {
                                // Every table column in the row gets the smaller font and the
                                // light fill, including columns that receive no value, so the item
                                // line shows as one continuous band.
                                var cStyleHost = ws.Cell(currentRow, ci + 1);
                                cStyleHost.Style.Font.FontSize = 9;
                                cStyleHost.Style.Fill.BackgroundColor = node.Note == "ItemTableHeader"
                                    ? XLColor.FromHtml("#E8E8E8")
                                    : XLColor.FromHtml("#F7F7F7");
                            }
                            for (int vi = 0; vi < values.Length && vi < targetCols.Length; vi++)
                            {
                                int col = targetCols[vi];
                                // Target columns beyond the table width are skipped. For example,
                                // with 4 child columns the debit value meant for column 5 is not
                                // written, and with only 1 column just the Date value lands.
                                if (col < 1 || col > estimatedColCount) continue;
                                var cell = ws.Cell(currentRow, col);
                                // The values here are strings and propType is string, so
                                // SetCellValue stores them as text. A date or amount therefore
                                // stays text in the cell.
                                SetCellValue(cell, values[vi], typeof(string));
                                if (node.Note == "ItemTableHeader")
                                {
                                    cell.Style.Font.Bold = true;
                                }
                                // Numeric-ish columns (debit etc.) right-align
                                if (vi > 0)
                                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                            }
                        }
                        else // typical child row
                        {
                            // Find a name / title for outlining: prefer AccountName/ProductionName key
                            string childTitle = ordered.FirstOrDefault(c => c.Key == nameof(TransactionProductList.AccountName))?.Value
                                                 ?? ordered.FirstOrDefault(c => c.Key == nameof(TransactionProductList.ProductionName))?.Value
                                                 ?? ordered.Skip(1).Select(c => c.Value).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
                                                 ?? ordered.Select(c => c.Value).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
                                                 ?? string.Empty;
                            // The title goes into a merge of columns 2 through the last table
                            // column, which leaves column 1 empty as a visual indent. With a
                            // single table column nothing is written, but the row is still used.
                            if (estimatedColCount > 1)
                            {
                                ws.Range(currentRow, 2, currentRow, estimatedColCount).Merge();
                                var targetCell = ws.Cell(currentRow, 2);
                                targetCell.SetValue(childTitle);
                                targetCell.Style.Alignment.WrapText = false;
                                targetCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                                targetCell.Style.Font.FontSize = 9;
                                targetCell.Style.Font.Italic = true;
                                targetCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F7F7F7");
                            }
                        }
                        // This one increment covers both the item-table row and the outline-title
                        // row. Item-table header nodes skip it because they already advanced and
                        // continued.
                        currentRow++;
                    }
                    else
                    {
                        // flat rows fallback
                        if (hasChildColumns)
                        {
                            // Flat rows write their children by position after sorting by OrderNo.
                            // When a row has fewer children than the table has columns, the
                            // remaining cells get empty strings, and extra children beyond the
                            // column count are dropped.
                            var ordered = (node.Children ?? new List<ReportDataNode>()).OrderBy(c => c.OrderNo).ToList();
                            for (int ci = 0; ci < estimatedColCount; ci++)
                            {
                                string v = ci < ordered.Count ? ordered[ci].Value : string.Empty;
                                SetCellValue(ws.Cell(currentRow, ci + 1), v, typeof(string));
                            }
                        }
                        else
                        {
                            // The fallback for tables without child columns writes whatever
                            // ReportDataNode.ToString() returns into column 1.
                            ws.Cell(currentRow, 1).SetValue(node?.ToString() ?? string.Empty);
                        }
                        currentRow++;
                    }
                }
            }

            if (hasChildColumns)
            {
                // lastRow is never above the header row, so a table with no body rows still gets a
                // one-row filter range. Example: header at row 4 and body rows 5 to 20 give the
                // filter range A4 to the last column of row 20.
                int lastRow = Math.Max(currentRow - 1, tableHeaderRow);
                ws.Range(tableHeaderRow, 1, lastRow, estimatedColCount).SetAutoFilter(includeAutoFilter);
                // FreezeRows freezes every row from 1 through the table header, so the heading
                // rows and the column titles both stay visible while scrolling.
                ws.SheetView.FreezeRows(tableHeaderRow);
            }

            int footerLeftCol = 1;
            // The footer value column is the last table column, capped at 5, or 2 when there are
            // no child columns. Examples: 8 columns give 5, 3 columns give 3 and 0 columns give 2.
            int footerRightCol = estimatedColCount > 5 ? 5 : (estimatedColCount > 0 ? estimatedColCount : 2);
            if (footerTree != null)
            {
                currentRow++; // blank
                // One empty row is left after the table. WriteFooterTree then draws its top border
                // on the next row and writes the nodes below that border.
                currentRow = WriteFooterTree(ws, footerTree, currentRow, footerLeftCol, footerRightCol, amountFormat);
            }

            // Enough columns are fitted to cover both the table and the footer value column.
            // Example: no child columns gives max(max(0, 2), 1) = 2 columns fitted.
            int autoWidthCols = Math.Max(Math.Max(estimatedColCount, footerRightCol), 1);
            for (int col = 1; col <= autoWidthCols; col++)
            {
                ws.Column(col).AdjustToContents();
                ws.Column(col).Style.Alignment.WrapText = false;
            }

            var ms = new MemoryStream();
            workbook.SaveAs(ms);
            // The stream is rewound so the caller can read it from the start; the caller becomes
            // the owner of the stream.
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Entry point for the single-table export. It checks the data, resolves the export
        /// settings, applies them to the rows, asks for a file name, builds the workbook stream and
        /// saves it. The custom headings and the open-after-save flag come from the settings, and
        /// opening after save defaults to true when no settings exist.
        /// </summary>
        internal static async Task SaveExcelToFile(string? heading = null, string? subheading = null,
            IEnumerable<ReportDataNode>? mainList = null,
            IEnumerable<ReportFooterNode>? footerTree = null,
            string? sheetName = "Report",
            bool includeAutoFilter = true,
            string? amountFormat = "#,##0.00",
            ReportExportSettings? settings = null)
        {
            // Empty or null input only shows a notification and returns before any dialog opens,
            // which also keeps CreateExcelStream from calling First() on an empty list.
            if (mainList == null || !mainList.Any())
            {
                MessageBox2.GetService().Alert("No data available to generate the Excel. Please search using different criteria.", "", Constants.MessageType.Notification);
                return;
            }

            // Get settings if not provided
            if (settings == null)
            {
                // When the caller passes no settings, the ones loaded by
                // PelbeVanReportsHelper.GetSettings are used. Those may also be null, and then the
                // rows go through unchanged.
                settings = PelbeVanReportsHelper.GetSettings();
            }

            // Apply settings to data
            var dataList = mainList.ToList();
            if (settings != null)
            {
                // ReportSettingsHelper.ApplySettings returns the list that is exported, so
                // anything it filters or reorders is what reaches the sheet.
                dataList = ReportSettingsHelper.ApplySettings(dataList, settings);
            }


            // The suggested file name is the heading, plus " - (subheading)" when a subheading is
            // present, passed through ToFileName with "_". For example, heading "Sales" and
            // subheading "Jan" give the input "Sales - (Jan)".
            string fname = ZendeRixHelper.ToFileName(heading + (string.IsNullOrEmpty(subheading) ? "" : " - (" + subheading + ")"), "_");

            var fileName = await PelbeVanHelper2.GetService().OpenSaveFileDialog("Excel 2007 and later|*.xlsx", fname);


            // The workbook is built after the dialog returns. A blank file name is not checked
            // here: SaveStreamWithSafeReplace returns without writing when destPath is blank.
            var ms = CreateExcelStream(dataList, footerTree, heading, subheading, sheetName, includeAutoFilter, amountFormat, 
                settings?.CustomHeading, settings?.CustomSubheading);
            await SaveStreamWithSafeReplace(ms, fileName, settings?.OpenFileAfterSave ?? true, 10, 500);


        }

        /// <summary>
        /// Writes two tables side by side on one sheet, each with an optional section heading and
        /// an optional footer, separated by one empty column. The export is skipped only when both
        /// row lists are null or empty. Unlike the single-table export, no settings are applied to
        /// the rows; the settings supply only the custom heading lines.
        /// </summary>
        internal static async Task SaveExcelToFileTwoColumns(string heading, string subHead,
            List<ReportDataNode> rowsLeft, List<ReportDataNode> rowsRight, List<ReportFooterNode> footerLeft, List<ReportFooterNode> footerRight,
            ReportExportSettings? settings = null, string? leftSectionHeading = null, string? rightSectionHeading = null)
        {
            // `?.Any() != true` treats a null list and an empty list alike, so a missing side is
            // allowed as long as the other side has rows.
            if (rowsLeft?.Any() != true && rowsRight?.Any() != true)
            {
                MessageBox2.GetService().Alert("No data available to generate the Excel. Please search using different criteria.", "", Constants.MessageType.Notification);
                return;
            }

            string fname = ZendeRixHelper.ToFileName(heading + (string.IsNullOrEmpty(subHead) ? "" : " - (" + subHead + ")"), "_");

            var fileName = await PelbeVanHelper2.GetService().OpenSaveFileDialog("Excel 2007 and later|*.xlsx", fname);

            // A blank file name ends the export before any workbook is built.
            if (string.IsNullOrEmpty(fileName))
                return;


            var workbook = new XLWorkbook();
            // The heading rows merge across a fixed 20 columns here, whatever the width of the two
            // tables.
            var ws = workbook.Worksheets.Add("Report");

            int currentRow = 1;

            // Write custom and default headings
            currentRow = WriteReportHeaderRows(ws, currentRow, 20,
                settings?.CustomHeading, settings?.CustomSubheading, heading, subHead);

            int tableStartRow = currentRow;

            // Calculate column counts for left and right tables
            int leftColumnCount = 0;
            // Each side's width is the child count of its first row only. That count caps how many
            // cells WriteDataSection writes in every row of that side.
            if (rowsLeft != null && rowsLeft.Any() && rowsLeft.First().Children?.Any() == true)
            {
                leftColumnCount = rowsLeft.First().Children.Count;
            }

            // The right table starts two columns after the left table's width, which leaves one
            // blank column between them. Example: a left width of 4 puts the right table at column
            // 6, with column 5 empty. With no left table, the right one starts at column 2.
            int startColumnRight = leftColumnCount + 2; // 1 column for spacing
            int rightColumnCount = 0;
            if (rowsRight != null && rowsRight.Any() && rowsRight.First().Children?.Any() == true)
            {
                rightColumnCount = rowsRight.First().Children.Count;
            }

            // Write section headings if provided
            int currentStartRow = tableStartRow;
            // When either section heading is given, the shared heading row is used and both tables
            // move down one row, even if only one side has a heading to show there.
            if (!string.IsNullOrWhiteSpace(leftSectionHeading) || !string.IsNullOrWhiteSpace(rightSectionHeading))
            {
                if (!string.IsNullOrWhiteSpace(leftSectionHeading) && leftColumnCount > 0)
                {
                    // A section heading is written only when its side has columns; otherwise the
                    // merge range would end before it starts.
                    WriteSectionHeading(ws, leftSectionHeading, 1, leftColumnCount, tableStartRow);
                }
                if (!string.IsNullOrWhiteSpace(rightSectionHeading) && rightColumnCount > 0)
                {
                    WriteSectionHeading(ws, rightSectionHeading, startColumnRight, rightColumnCount, tableStartRow);
                }
                currentStartRow = tableStartRow + 1;
            }

            // Write left table
            if (rowsLeft != null && rowsLeft.Any() && rowsLeft.First().Children?.Any() == true)
            {
                // WriteDataSection returns the next free row after the table and its footer. The
                // max with the right side records the lower of the two ends.
                currentRow = WriteDataSection(ws, rowsLeft, footerLeft, 1, currentStartRow, leftColumnCount, "#,##0.00");
            }

            // Write right table
            if (rowsRight != null && rowsRight.Any() && rowsRight.First().Children?.Any() == true)
            {
                currentRow = Math.Max(currentRow, WriteDataSection(ws, rowsRight, footerRight, startColumnRight, currentStartRow, rightColumnCount, "#,##0.00"));
            }

            // Auto-fit columns
            int totalColumns = Math.Max(leftColumnCount, startColumnRight + rightColumnCount - 1);
            // totalColumns is the larger of the left width and the right table's last column.
            // Example: left 4 and right 3 give max(4, 6 + 3 - 1) = 8. With no right table this
            // still reaches the spacer column, left width + 1.
            for (int col = 1; col <= totalColumns; col++)
            {
                ws.Column(col).AdjustToContents();
                ws.Column(col).Style.Alignment.WrapText = false;
            }

            var ms = new MemoryStream();
            workbook.SaveAs(ms);
            ms.Position = 0;

            // The two-table export always asks to open the file after saving, whatever the
            // settings say.
            await SaveStreamWithSafeReplace(ms, fileName, true, 10, 500);
        }

        /// <summary>
        /// Writes up to four tables in a two-by-two grid. The top pair shares tableStartRow, and
        /// the bottom pair starts below the taller top table. Left tables start at column 1, and
        /// right tables start at a column shared by the top and bottom rows of the grid. No section
        /// headings are written here, and the heading rows merge across a fixed 20 columns.
        /// </summary>
        internal static async Task SaveExcelToFileFourColumns(string heading, string subHead,
            List<ReportDataNode> rowsTopLeft, List<ReportDataNode> rowsTopRight, List<ReportDataNode> rowsBottomLeft, List<ReportDataNode> rowsBottomRight,
            List<ReportFooterNode> footerTopLeft, List<ReportFooterNode> footerTopRight, List<ReportFooterNode> footerBottomLeft, List<ReportFooterNode> footerBottomRight,
            ReportExportSettings? settings = null)
        {
            // The export is skipped only when all four row lists are null or empty; any single
            // non-empty list is enough to continue.
            if ((rowsTopLeft?.Any() != true) && (rowsTopRight?.Any() != true) &&
                (rowsBottomLeft?.Any() != true) && (rowsBottomRight?.Any() != true))
            {
                MessageBox2.GetService().Alert("No data available to generate the Excel. Please search using different criteria.", "", Constants.MessageType.Notification);
                return;
            }

            string fname = ZendeRixHelper.ToFileName(heading + (string.IsNullOrEmpty(subHead) ? "" : " - (" + subHead + ")"), "_");

            var fileName = await PelbeVanHelper2.GetService().OpenSaveFileDialog("Excel 2007 and later|*.xlsx", fname);

            if (string.IsNullOrEmpty(fileName))
                return;

            var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("Report");

            int currentRow = 1;

            // Write custom and default headings
            currentRow = WriteReportHeaderRows(ws, currentRow, 20,
                settings?.CustomHeading, settings?.CustomSubheading, heading, subHead);

            int tableStartRow = currentRow;

            // Calculate column counts for all 4 tables
            int leftColumnCount = 0;
            // The left column width comes from the top-left table. The start of the right column,
            // however, takes the wider of the top-left and bottom-left first rows, so a wider
            // bottom-left table does not run into the right tables. Example: top-left 4 and
            // bottom-left 6 put both right tables at column 8.
            if (rowsTopLeft != null && rowsTopLeft.Any() && rowsTopLeft.First().Children?.Any() == true)
            {
                leftColumnCount = rowsTopLeft.First().Children.Count;
            }

            // Column spacing: minimal spacing with 1 empty column between tables
            int startColumnRight = Math.Max(leftColumnCount, rowsBottomLeft?.FirstOrDefault()?.Children?.Count ?? 0) + 2; // 1 column for spacing
            int rightColumnCount = 0;
            if (rowsTopRight != null && rowsTopRight.Any())
            {
                if (rowsTopRight.First().Children?.Count > 0)
                {
                    rightColumnCount = rowsTopRight.First().Children.Count;
                }
            }

            // Bottom widths are at least the matching top widths. Each row still writes only as
            // many cells as it has children, so a larger count here widens the footer span rather
            // than adding data cells.
            int bottomLeftColumnCount = leftColumnCount;
            if (rowsBottomLeft != null && rowsBottomLeft.Any() && rowsBottomLeft.First().Children?.Any() == true)
            {
                bottomLeftColumnCount = Math.Max(bottomLeftColumnCount, rowsBottomLeft.First().Children.Count);
            }

            int bottomRightColumnCount = rightColumnCount;
            if (rowsBottomRight != null && rowsBottomRight.Any() && rowsBottomRight.First().Children?.Any() == true)
            {
                bottomRightColumnCount = Math.Max(bottomRightColumnCount, rowsBottomRight.First().Children.Count);
            }

            // Write top tables
            int leftSectionEndRow = tableStartRow;
            // Each end row defaults to tableStartRow, so a missing top table adds no height to the
            // bottom start computed below.
            if (rowsTopLeft != null && rowsTopLeft.Any() && rowsTopLeft.First().Children?.Any() == true)
            {
                leftSectionEndRow = WriteDataSection(ws, rowsTopLeft, footerTopLeft, 1, tableStartRow, leftColumnCount, "#,##0.00");
            }

            int rightSectionEndRow = tableStartRow;
            if (rowsTopRight != null && rowsTopRight.Any() && rowsTopRight.First().Children?.Any() == true)
            {
                rightSectionEndRow = WriteDataSection(ws, rowsTopRight, footerTopRight, startColumnRight, tableStartRow, rightColumnCount, "#,##0.00");
            }

            // Write bottom tables (below top sections)
            int bottomSectionStartRow = Math.Max(leftSectionEndRow, rightSectionEndRow) + 2; // Add 2 rows spacing

            // The bottom tables start two rows after the next free row of the taller top table,
            // which leaves two empty rows between them. Example: next free rows of 20 and 15 put
            // the bottom tables at row 22. Their return values are not needed, because nothing is
            // written after them.
            if (rowsBottomLeft != null && rowsBottomLeft.Any() && rowsBottomLeft.First().Children?.Any() == true)
            {
                WriteDataSection(ws, rowsBottomLeft, footerBottomLeft, 1, bottomSectionStartRow, bottomLeftColumnCount, "#,##0.00");
            }

            if (rowsBottomRight != null && rowsBottomRight.Any() && rowsBottomRight.First().Children?.Any() == true)
            {
                WriteDataSection(ws, rowsBottomRight, footerBottomRight, startColumnRight, bottomSectionStartRow, bottomRightColumnCount, "#,##0.00");
            }

            // Auto-fit columns
            int totalColumns = Math.Max(
                Math.Max(leftColumnCount, startColumnRight + rightColumnCount - 1),
                Math.Max(bottomLeftColumnCount, startColumnRight + bottomRightColumnCount - 1)
            );
            // The fitted width covers the rightmost column reached by either the top or the bottom
            // right table, measured from the shared right start.
            for (int col = 1; col <= totalColumns; col++)
            {
                ws.Column(col).AdjustToContents();
                ws.Column(col).Style.Alignment.WrapText = false;
            }

            var ms = new MemoryStream();
            workbook.SaveAs(ms);
            ms.Position = 0;

            await SaveStreamWithSafeReplace(ms, fileName, true, 10, 500);
        }

        /// <summary>
        /// Entry point for the VAT return. It builds a file name from "VAT Return Report" and the
        /// subheading, asks for a path, and passes the summed values on as strings. The workbook
        /// itself is saved synchronously inside ExcelSaveVat.
        /// </summary>
        public static async Task ToExcelVat(string subheading, string Sum_Gtotal, string Sum_Gst, string Sum_GtotalP, string Sum_GstP, string Sum_subtotal, string Sum_subtotalP)
        {

            string fname = ZendeRixHelper.ToFileName("VAT Return Report" + (string.IsNullOrEmpty(subheading) ? "" : " - (" + subheading + ")"), "_");

            var fileName = await PelbeVanHelper2.GetService().OpenSaveFileDialog("Excel 2007 and later|*.xlsx", fname);


            // The file name from the dialog is passed on unchecked; ExcelSaveVat replaces a blank
            // name with "Export.xlsx".
            ExcelSaveVat(subheading, Sum_Gtotal, Sum_Gst, Sum_GtotalP, Sum_GstP, Sum_subtotal, Sum_subtotalP, fileName);
        }

        /// <summary>
        /// Writes the stream to destPath only when no file exists there. Otherwise, and after an
        /// IOException, it tries "name (n).ext" for n = 1 to replaceRetries - 1, and finally a name
        /// with a random 8-character suffix. The default of 10 gives the names "(1)" to "(9)". An
        /// existing file at any of these paths is never overwritten. The first successful write
        /// returns at once and, when openFile is set, opens that file.
        /// </summary>
        public static async Task SaveStreamWithSafeReplace(
            MemoryStream srcStream,
            string destPath,
            bool openFile = true,
            int replaceRetries = 10,
            int retryDelayMs = 500)

        {
            // A null stream throws, while a blank path returns quietly, so callers can hand over
            // an unchecked dialog result.
            if (srcStream == null) throw new ArgumentNullException(nameof(srcStream));
            if (string.IsNullOrWhiteSpace(destPath)) return;

            // The target folder is created first, so a path whose folder does not yet exist can
            // still be written. When GetDirectoryName returns null, the current directory is used.
            Directory.CreateDirectory(Path.GetDirectoryName(destPath) ?? Environment.CurrentDirectory);

            // Only IOException is caught on each attempt, and it moves the save on to the next
            // name. Any other exception from writing or opening reaches the caller.
            if (!File.Exists(destPath))
            {
                try
                {
                    await WriteStreamToFile(srcStream, destPath, openFile);
                    return;
                }
                catch (IOException)
                {

                }
            }

            string folder = Path.GetDirectoryName(destPath) ?? Environment.CurrentDirectory;

            string currentFileName = Path.GetFileNameWithoutExtension(destPath);
            string extension = Path.GetExtension(destPath);


            // The stream is rewound, where seekable, before the alternate names are tried.
            // WriteStreamToFile copies the whole buffer with ToArray, so the same bytes are
            // written on each attempt.
            if (srcStream.CanSeek) srcStream.Position = 0;

            bool FileCreated = false;
            // Example: when "Sales.xlsx" and "Sales (1).xlsx" exist, the loop skips attempt 1 and
            // writes "Sales (2).xlsx". A replaceRetries value of 1 or less skips the numbered
            // names entirely.
            for (int attempt = 1; attempt < replaceRetries; attempt++)
            {
                var filePath = Path.Combine(folder, $"{currentFileName} ({attempt}){extension}");
                if (!File.Exists(filePath))
                {
                    try
                    {
                        await WriteStreamToFile(srcStream, filePath, openFile);
                        FileCreated = true;
                        return;
                    }
                    catch (IOException)
                    {

                    }
                }
            }

            if (!FileCreated)
            {
                // Last fallback: one random-suffix name is tried once. When it exists or the write
                // throws an IOException, the method returns with nothing written and no message.
                var filePath = Path.Combine(folder, $"{currentFileName} ({ZendeRixHelper.RandomString(8, false, true)}){extension}");
                if (!File.Exists(filePath))
                {
                    try
                    {
                        await WriteStreamToFile(srcStream, filePath, openFile);

                    }
                    catch (IOException)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Writes the full content of the MemoryStream through PelbeVanHelper2's ToFileAsync. Only
        /// after that await completes does it ask the same service to open the file.
        /// </summary>
        private static async Task WriteStreamToFile(MemoryStream srcStream, string path, bool openFile = true)
        {
            await PelbeVanHelper2.GetService().ToFileAsync(path, srcStream.ToArray());

            if (openFile)
                PelbeVanHelper2.GetService().OpenFile(path);
        }


        /// <summary>
        /// Builds "name (yyyyMMdd_HHmmss).ext" in the folder of destPath. The loop stops as soon as
        /// a candidate does not exist, or after 1000 tries; the last candidate is returned either
        /// way.
        /// </summary>
        private static string GetAvailableAlternateFileName(string destPath)
        {
            var folder = Path.GetDirectoryName(destPath) ?? Environment.CurrentDirectory;
            var name = Path.GetFileNameWithoutExtension(destPath);
            var ext = Path.GetExtension(destPath);

            string candidate;
            int counter = 0;
            do
            {
                // The timestamp has a resolution of seconds, so all tries within the same second
                // produce the same candidate.
                var timestamp = $" ({DateTime.Now:yyyyMMdd_HHmmss})";
                candidate = Path.Combine(folder, name + timestamp + ext);
                counter++;
            } while (File.Exists(candidate) && counter < 1000);

            return candidate;
        }

        /// <summary>
        /// Writes up to four centred heading rows, each merged across columns 1 to
        /// mergeColumnCount: the custom heading, the custom subheading, the heading and the
        /// subheading. Blank values are skipped, and their rows are not used. If at least one row
        /// is written, one more empty row is added. The return value is the row where the caller's
        /// content starts.
        /// </summary>
        private static int WriteReportHeaderRows(IXLWorksheet ws, int currentRow, int mergeColumnCount,
            string customHeading, string customSubheading, string heading, string subheading)
        {
            // The custom heading rows come before the default ones, so both sets can appear
            // together, stacked in this fixed order.
            if (!string.IsNullOrWhiteSpace(customHeading))
            {
                ws.Range(currentRow, 1, currentRow, mergeColumnCount).Merge();
                var c = ws.Cell(currentRow, 1);
                c.SetValue(customHeading);
                c.Style.Font.Bold = true;
                c.Style.Font.FontSize = 16;
                c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                currentRow++;
            }

            if (!string.IsNullOrWhiteSpace(customSubheading))
            {
                ws.Range(currentRow, 1, currentRow, mergeColumnCount).Merge();
                var c = ws.Cell(currentRow, 1);
                c.SetValue(customSubheading);
                c.Style.Font.Italic = true;
                c.Style.Font.FontSize = 11;
                c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                currentRow++;
            }

            // Default headings if not empty
            if (!string.IsNullOrWhiteSpace(heading))
            {
                // Headings are bold 16 point and subheadings italic 11 point, matching the custom
                // lines above.
                ws.Range(currentRow, 1, currentRow, mergeColumnCount).Merge();
                var c = ws.Cell(currentRow, 1);
                c.SetValue(heading);
                c.Style.Font.Bold = true;
                c.Style.Font.FontSize = 16;
                c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                currentRow++;
            }

            if (!string.IsNullOrWhiteSpace(subheading))
            {
                ws.Range(currentRow, 1, currentRow, mergeColumnCount).Merge();
                var c = ws.Cell(currentRow, 1);
                c.SetValue(subheading);
                c.Style.Font.Italic = true;
                c.Style.Font.FontSize = 11;
                c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                currentRow++;
            }

            // Example: starting at row 1 with only a heading and a subheading, rows 1 and 2 are
            // written, row 3 stays empty and the method returns 4. With all four blank it returns
            // the start row unchanged.
            if (!string.IsNullOrWhiteSpace(customHeading) || !string.IsNullOrWhiteSpace(customSubheading) ||
                !string.IsNullOrWhiteSpace(heading) || !string.IsNullOrWhiteSpace(subheading))
                currentRow++;

            return currentRow;
        }

        /// <summary>
        /// Writes a section heading that spans a range of columns
        /// </summary>
        private static void WriteSectionHeading(IXLWorksheet ws, string heading, int startColumn, int columnCount, int row)
        {
            // The merge spans columnCount columns from startColumn. Example: start 6 with count 3
            // merges columns 6 to 8. The text goes into the first cell of that span.
            ws.Range(row, startColumn, row, startColumn + columnCount - 1).Merge();
            var c = ws.Cell(row, startColumn);
            c.SetValue(heading);
            c.Style.Font.Bold = true;
            c.Style.Font.FontSize = 12;
            c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        /// <summary>
        /// Writes a data section (table) to the worksheet
        /// </summary>
        private static int WriteDataSection(IXLWorksheet ws, List<ReportDataNode> rows, List<ReportFooterNode>? footer, int startColumn, int startRow, int columnCount, string amountFormat = "#,##0.00")
        {
            // A list without rows, or whose first row has no children, writes nothing and returns
            // startRow, so callers can treat the result as the next free row either way.
            if (rows == null || !rows.Any() || rows.First().Children == null || !rows.First().Children.Any())
                return startRow;

            int currentRow = startRow;

            // Write headers
            var exampleRow = rows.First();
            // The column titles come from the first row's children sorted by OrderNo. Only up to
            // columnCount of them are written, even when more exist.
            var orderedHeaders = (exampleRow.Children ?? new List<ReportDataNode>()).OrderBy(x => x.OrderNo).ToList();
            for (int hc = 0; hc < columnCount && hc < orderedHeaders.Count; hc++)
            {
                var headerCell = ws.Cell(currentRow, startColumn + hc);
                headerCell.SetValue(orderedHeaders[hc].Title);
                headerCell.Style.Font.Bold = true;
                headerCell.Style.Fill.BackgroundColor = XLColor.LightGray;
                headerCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                headerCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }
            currentRow++;

            // Write data rows
            foreach (var rw in rows)
            {
                // A row without children writes no cells but still uses a sheet row, so it shows
                // as an empty line in the table.
                if (rw.Children != null && rw.Children.Any())
                {
                    var ordered = rw.Children.OrderBy(x => x.OrderNo).ToList();
                    // Cells are filled by position after sorting by OrderNo, limited by both
                    // columnCount and the row's own child count.
                    for (int c = 0; c < columnCount && c < ordered.Count; c++)
                    {
                        var cell = ws.Cell(currentRow, startColumn + c);
                        string value = ordered[c].Value;
                        SetCellValue(cell, value, typeof(string));

                        // Try to format as number if it's numeric
                        if (ordered[c].IsNumeric && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                        {
                            // The text written just above is replaced by a number only when the
                            // child is marked IsNumeric and the value parses with the invariant
                            // culture. NumberStyles.Any accepts thousands separators, so
                            // "1,234.50" becomes 1234.5 and shows as "1,234.50" with the default
                            // format.
                            cell.SetValue(d);
                            cell.Style.NumberFormat.SetFormat(amountFormat);
                            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                        }
                    }
                }
                currentRow++;
            }

            // Add footer if provided
            if (footer != null && footer.Any())
            {
                // One empty row separates the table from its footer. The footer spans the table's
                // own columns, and its values go into the table's last column.
                currentRow++;
                int leftCol = startColumn;
                // Example: a table at column 6 with 3 columns puts footer titles from column 6 and
                // footer values in column 8.
                int rightCol = startColumn + columnCount - 1;
                currentRow = WriteFooterTree(ws, footer, currentRow, leftCol, rightCol, amountFormat);
            }

            return currentRow;
        }

        /// <summary>
        /// Sets cell value supporting enumerables, numeric, date and bool values based on the given type.
        /// </summary>
        private static void SetCellValue(IXLCell cell, object? value, Type propType)
        {
            // A null value clears the cell instead of writing an empty string, which also clears
            // the cell's formatting.
            if (value == null)
            {
                cell.Clear();
                return;
            }

            // Handle IEnumerable outside propType switch
            if (value is System.Collections.IEnumerable enumVal && !(value is string))
            {
                // Any enumerable other than a string is joined into one cell, with null items
                // skipped. Example: the items "A", null and "B" become "A, B".
                var lines = new List<string>();
                foreach (var item in enumVal)
                    if (item != null) lines.Add(item.ToString() ?? string.Empty);
                cell.SetValue(string.Join(", ", lines));
                return;
            }

            // Try numeric conversion (handle decimal nicely)
            if (IsNumericType(propType))
            {
                // The numeric path is chosen by propType, not by the runtime type of the value.
                // Any conversion failure falls back to the value's text.
                try
                {
                    if (value is decimal dec)
                    {
                        cell.SetValue(Convert.ToDouble(dec));
                    }
                    else if (value is IConvertible)
                    {
                        cell.SetValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        cell.SetValue(value.ToString() ?? string.Empty);
                    }
                }
                catch
                {
                    cell.SetValue(value.ToString() ?? string.Empty);
                }
                return;
            }

            // Dates and booleans are recognised by their runtime type, after the numeric check. A
            // DateTime passed with a numeric propType goes down the numeric path first instead.
            if (value is DateTime dt)
            {
                cell.SetValue(dt);
                cell.Style.DateFormat.Format = "yyyy-MM-dd HH:mm:ss";
                return;
            }

            if (value is bool b)
            {
                cell.SetValue(b);
                return;
            }

            // fallback
            cell.SetValue(value.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Treats the built-in integer and floating types and decimal as numeric, after unwrapping
        /// Nullable; for example, int? counts as numeric. char, string and every other type do not.
        /// </summary>
        private static bool IsNumericType(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            return t == typeof(byte) || t == typeof(sbyte) || t == typeof(short) || t == typeof(ushort)
                || t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong)
                || t == typeof(float) || t == typeof(double) || t == typeof(decimal);
        }

        /// <summary>
        /// Writes a footer tree depth first, starting at startRow, and returns the next free row.
        /// Titles go in textColumnIndex, merged up to just before valueColumnIndex, and values go
        /// in valueColumnIndex. The local WriteNode shares the row counter with the outer method,
        /// so every recursive call continues where the previous one stopped.
        /// </summary>
        private static int WriteFooterTree(IXLWorksheet ws, IEnumerable<ReportFooterNode> footerNodes, int startRow, int textColumnIndex = 1, int valueColumnIndex = 3, string amountFormat = "#,##0.00", int initialIndentLevel = 0, bool drawTopBorder = true)
        {
            int row = startRow;

            // local recursive writer
            void WriteNode(ReportFooterNode node, int level)
            {
                // A null title becomes an empty string, so the title cell is still written and
                // indented.
                string title = node.Title ?? string.Empty;

                // Merge all columns up to one before the value column for the title.
                int titleEndCol = Math.Max(textColumnIndex, valueColumnIndex - 1);
                // The title is merged only when at least one column lies between the text and
                // value columns. Example: text 1 and value 5 merge columns 1 to 4. Text 1 and
                // value 2 give a single title cell.
                bool useMerge = titleEndCol > textColumnIndex;

                if (useMerge)
                {
                    // merge range for title
                    ws.Range(row, textColumnIndex, row, titleEndCol).Merge();
                    // Indentation is initialIndentLevel plus the depth, never below 0. A child at
                    // depth 2 with an initial level of 0 gets indent 2.
                    var tc = ws.Cell(row, textColumnIndex);
                    tc.SetValue(title);
                    tc.Style.Alignment.WrapText = true;
                    tc.Style.Alignment.Indent = Math.Max(0, initialIndentLevel + level);
                    tc.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                }
                else
                {
                    // no merge (e.g., only two columns: text + value)
                    var tc = ws.Cell(row, textColumnIndex);
                    // Without a merge, wrapping is switched on only when the title itself contains
                    // a newline.
                    tc.SetValue(title);
                    if (title.IndexOf('\n') >= 0)
                        tc.Style.Alignment.WrapText = true;
                    tc.Style.Alignment.Indent = Math.Max(0, initialIndentLevel + level);
                }

                // optional note -> try writing to the cell immediately after text area (before value)
                if (!string.IsNullOrEmpty(node.Note))
                {
                    // try to place note in the cell just right of the title area (if exists and isn't the value column)
                    bool written = false;
                    for (int col = textColumnIndex; col < valueColumnIndex; col++)
                    {
                        if (useMerge)
                        {
                            // title occupies textColumnIndex..titleEndCol; pick the next cell after titleEndCol if available
                            int candidate = titleEndCol + 1;
                            if (candidate < valueColumnIndex)
                            {
                                ws.Cell(row, candidate).SetValue(node.Note);
                                written = true;
                                break;
                            }
                        }
                        else
                        {
                            // title in textColumnIndex, note in next column if available
                            if (col == textColumnIndex && (col + 1) < valueColumnIndex)
                            {
                                ws.Cell(row, col + 1).SetValue(node.Note);
                                written = true;
                                break;
                            }
                        }
                    }

                    // When the note was not placed in its own cell, it is added to the title cell
                    // on a new line and wrapping is switched on, replacing the title text written
                    // above.
                    if (!written)
                    {
                        // append note into the title cell as a new line
                        var tc = ws.Cell(row, textColumnIndex);
                        tc.SetValue(title + Environment.NewLine + node.Note);
                        tc.Style.Alignment.WrapText = true;
                    }
                }

                // value (try numeric)
                if (!string.IsNullOrEmpty(node.Value))
                {
                    var vc = ws.Cell(row, valueColumnIndex);
                    // Values are parsed with the invariant culture. When parsing succeeds, the
                    // value is stored as a number in amountFormat (an empty format leaves the
                    // number unformatted); otherwise the raw text is kept. An empty or null value
                    // leaves the value cell untouched.
                    if (double.TryParse(node.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double dv))
                    {
                        vc.SetValue(dv);
                        if (!string.IsNullOrEmpty(amountFormat)) vc.Style.NumberFormat.SetFormat(amountFormat);
                    }
                    else
                    {
                        vc.SetValue(node.Value);
                    }
                    vc.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }

                // totals emphasis
                if (node.IsTotal)
                {
                    // apply bold style across from title merge through value column
                    var totalStartCol = textColumnIndex;
                    // The total row is styled at least two columns wide, even if the value column
                    // is not to the right of the text column. Example: text 1 and value 5 style
                    // columns 1 to 5.
                    var totalEndCol = Math.Max(valueColumnIndex, totalStartCol + 1);
                    var range = ws.Range(row, totalStartCol, row, totalEndCol);
                    range.Style.Font.Bold = true;
                    range.Style.Fill.SetBackgroundColor(XLColor.LightGray);
                }

                // set outline level (safe)
                try
                {
                    // outline levels allowed 0..7
                    ws.Row(row).OutlineLevel = Math.Min(7, Math.Max(0, level));
                }
                catch { /* ignore if not applicable */ }

                // The row moves on before the children are written, so each child appears directly
                // below its parent, nested children included. The outline level clamp above turns
                // a depth of 9 into level 7.
                row++; // next row for next node

                // children
                if (node.Children != null && node.Children.Count > 0)
                {
                    // Children are written in list order, one level deeper, which both increases
                    // their indent and sets a deeper outline level.
                    foreach (var child in node.Children)
                    {
                        WriteNode(child, level + 1);
                    }
                }
            }

            // The border is drawn on an empty row, which is then skipped. Example: with startRow
            // 30, the line sits on row 30 and the first node goes to row 31.
            if (drawTopBorder)
            {
                ws.Range(row, textColumnIndex, row, Math.Max(valueColumnIndex, textColumnIndex)).Style.Border.TopBorder = XLBorderStyleValues.Thin;
                row++;
            }

            // Each top-level node starts at depth 0, and the returned row is the one after the
            // last node written.
            foreach (var node in footerNodes)
                WriteNode(node, 0);

            return row;
        }

        /// <summary>
        /// Builds the VAT return form on a sheet of five columns and saves it to fileName. Column A
        /// holds section labels, column B the line names, and columns C, D and E the amount,
        /// adjustment and VAT amount. Any exception, from parsing or saving, is caught and shown as
        /// a message, so the caller gets no error back.
        /// </summary>
        private static void ExcelSaveVat(string subHead, string Sum_Gtotal, string Sum_Gst, string Sum_GtotalP, string Sum_GstP, string Sum_subtotal, string Sum_subtotalP, string fileName, string sss = "")
        {
            try
            {
                // A blank path is replaced with "Export.xlsx", which the file save then resolves
                // against the current directory.
                if (string.IsNullOrWhiteSpace(fileName)) fileName = "Export.xlsx";

                double totalvat = ZendeRixHelper.ToDouble(Sum_Gst);
                double totalvatlp = ZendeRixHelper.ToDouble(Sum_GstP);
                double globaVatAmount = (totalvat - totalvatlp);

                double totalsal = ZendeRixHelper.ToDouble(Sum_Gtotal);
                double A3sal = ZendeRixHelper.ToDouble(Sum_subtotal);

                double G11 = totalsal + A3sal;

                double totalpur = ZendeRixHelper.ToDouble(Sum_GtotalP);
                double TotalNotVATpur = ZendeRixHelper.ToDouble(Sum_subtotalP);

                double G13 = totalpur + TotalNotVATpur;

                // The using block disposes the workbook after SaveAs, whether or not the save
                // succeeds.
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("VAT Return");

                    int row = 1;
                    // Title
                    ws.Cell(row, 1).Value = "Vat Return Report";
                    ws.Range(row, 1, row, 5).Merge();
                    ws.Range(row, 1, row, 5).Style.Font.SetBold().Font.SetFontSize(14).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    row++;

                    // Company info left aligned with label:value pairs
                    ws.Cell(row, 1).Value = "Company Name";
                    // Company details come from the static SettingsModel._PelbevanSet.
                    ws.Cell(row, 2).Value = ZendeRix.Models.SettingsModel._PelbevanSet.ShopName; ws.Range(row, 2, row, 5).Merge(); ws.Cell(row, 2).Style.Font.SetBold();
                    row++;

                    // The address cell holds SubName, address2 and address3 on separate lines, and
                    // wrapping is switched on so that all three show inside the merged B-to-E
                    // cell.
                    ws.Cell(row, 1).Value = "Address";
                    var companyCell = ws.Cell(row, 2);
                    StringBuilder sb = new();
                    sb.AppendLine(ZendeRix.Models.SettingsModel._PelbevanSet.SubName);
                    sb.AppendLine(ZendeRix.Models.SettingsModel._PelbevanSet.address2);
                    sb.Append(ZendeRix.Models.SettingsModel._PelbevanSet.address3);
                    companyCell.Value = sb.ToString();
                    ws.Range(row, 2, row, 5).Merge();
                    companyCell.Style.Alignment.SetWrapText();
                    row++;

                    ws.Cell(row, 1).Value = "Tax Return Period";
                    ws.Cell(row, 2).Value = subHead; ws.Range(row, 2, row, 5).Merge(); ws.Cell(row, 2).Style.Font.SetBold();
                    row++;

                    ws.Cell(row, 1).Value = "VAT Account No";
                    ws.Cell(row, 2).Value = ZendeRix.Models.SettingsModel._PelbevanSet.TIN; ws.Range(row, 2, row, 5).Merge(); ws.Cell(row, 2).Style.Font.SetBold();
                    // Three row increments leave two empty rows before the two-line column header,
                    // whose first two columns are merged to sit above the section labels.
                    row++; row++; row++;

                    // Table header row area: two-line headers as template
                    // First header row
                    ws.Range(row, 1, row, 2).Merge(); ws.Cell(row, 3).Value = "Amount"; ws.Cell(row, 4).Value = "Adjustment"; ws.Cell(row, 5).Value = "Vat Amount"; row++;
                    ws.Range(row, 1, row, 2).Merge(); ws.Cell(row, 3).Value = "(SAR)"; ws.Cell(row, 4).Value = "(SAR)"; ws.Cell(row, 5).Value = "(SAR)"; row++;

                    // Vat On Sales section
                    ws.Range(row, 1, row + 5, 1).Merge();
                    ws.Cell(row, 1).Value = "Vat On Sales";
                    ws.Cell(row, 1).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

                    ws.Cell(row, 2).Value = "1-Standard rated Sales";
                    ws.Cell(row, 3).Value = totalsal; ws.Cell(row, 5).Value = totalvat;
                    row++;

                    ws.Cell(row, 2).Value = "2-Private Health Care/Private Education /First House sales to citizen";
                    ws.Cell(row, 3).Value = 0.0; ws.Cell(row, 4).Value = 0.0;
                    row++;

                    ws.Cell(row, 2).Value = "3-Zero Rated Domestic Sales";
                    ws.Cell(row, 3).Value = A3sal; ws.Cell(row, 4).Value = 0.0;
                    row++;

                    ws.Cell(row, 2).Value = "4-Exports";
                    ws.Cell(row, 3).Value = ""; ws.Cell(row, 4).Value = 0.0;
                    row++;

                    ws.Cell(row, 2).Value = "5-Exempt Sales";
                    ws.Cell(row, 3).Value = 0.0; ws.Cell(row, 4).Value = 0.0;
                    row++;

                    ws.Cell(row, 2).Value = "6-Total Sales";
                    ws.Cell(row, 3).Value = G11; ws.Cell(row, 4).Value = 0.0; ws.Cell(row, 5).Value = totalvat;
                    row++; row++;

                    // Vat On Purchases grouped area
                    ws.Range(row, 1, row + 5, 1).Merge();
                    ws.Cell(row, 1).Value = "Vat On Purchases";
                    ws.Cell(row, 1).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

                    ws.Cell(row, 2).Value = "7-Standard rated for domestic purchases";
                    ws.Cell(row, 3).Value = totalpur; ws.Cell(row, 4).Value = 0.0; ws.Cell(row, 5).Value = totalvatlp;
                    row++;

                    ws.Cell(row, 2).Value = "8-Imports subject to VAT paid to customs";
                    ws.Cell(row, 3).Value = 0.0; ws.Cell(row, 4).Value = ""; ws.Cell(row, 5).Value = 0.0;
                    row++;

                    ws.Cell(row, 2).Value = "9-Imports subject to VAT accounted for through the reverse charge mechanism";
                    ws.Cell(row, 3).Value = 0.0; ws.Cell(row, 4).Value = ""; ws.Cell(row, 5).Value = 0.0;
                    row++;

                    ws.Cell(row, 2).Value = "10-Zero rated purchases";
                    ws.Cell(row, 3).Value = TotalNotVATpur; ws.Cell(row, 4).Value = 0.0; ws.Cell(row, 5).Value = 0.0;
                    row++;

                    ws.Cell(row, 2).Value = "11-Exempt purchases";
                    ws.Cell(row, 3).Value = 0.0; ws.Cell(row, 4).Value = 0.0; ws.Cell(row, 5).Value = 0.0;
                    row++;

                    ws.Cell(row, 2).Value = "12-Total purchases";
                    ws.Cell(row, 3).Value = G13; ws.Cell(row, 4).Value = 0.0; ws.Cell(row, 5).Value = totalvatlp;
                    row++;

                    // Net totals block
                    ws.Range(row, 1, row, 3).Merge();
                    ws.Cell(row, 1).Value = "13-Total VAT due for current period";
                    ws.Cell(row, 4).Value = globaVatAmount;
                    row++;

                    ws.Range(row, 1, row, 3).Merge();
                    ws.Cell(row, 1).Value = "14- Corrections from previous period (between SAR ± 5000)";
                    ws.Cell(row, 4).Value = 0.0;
                    row++;

                    ws.Range(row, 1, row, 3).Merge();
                    ws.Cell(row, 1).Value = "15- VAT credit carried forward from previous period(s)";
                    ws.Cell(row, 4).Value = 0.0;
                    row++;

                    ws.Range(row, 1, row, 3).Merge();
                    ws.Cell(row, 1).Value = "16- Net VAT due (or reclaimed)";
                    ws.Cell(row, 4).Value = globaVatAmount;
                    row++; row++;

                    // Refund info lines
                    ws.Range(row, 1, row, 5).Merge();
                    ws.Cell(row, 1).Value = "Refund Information:";
                    row++;
                    ws.Range(row, 1, row, 5).Merge();
                    ws.Cell(row, 1).Value = "Your return form information indicate that you are in a credit position, your credit amount will be carried forward for next filing.\r\nIf you wish to request a refund, kindly click here:NO";
                    row++;
                    ws.Range(row, 1, row, 5).Merge();
                    ws.Cell(row, 1).Value = "Please provide the new IBAN";

                    // box around the table area (template-like)
                    var tblRange = ws.RangeUsed();
                    // RangeUsed spans from the first to the last used cell, so the thin borders
                    // also cover the empty spacer rows inside the form.
                    tblRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    tblRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                    // format amounts in columns C,D,E
                    ws.Column(3).Style.NumberFormat.Format = "#,##0.00";
                    // The number format is set on the whole of columns C, D and E, so every amount
                    // written above, and the text cells in those columns, share the same
                    // two-decimal format.
                    ws.Column(4).Style.NumberFormat.Format = "#,##0.00";
                    ws.Column(5).Style.NumberFormat.Format = "#,##0.00";

                    // AdjustToContents runs over all used columns after the formats are applied,
                    // so the widths fit the formatted amounts.
                    ws.Columns().AdjustToContents();
                    wb.SaveAs(fileName);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and nothing is saved when any step above
                // throws.
                ZendeRix.cs.MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Returns the node's Value, or null when no matching child was found, so a lookup with
        /// FirstOrDefault can be passed in directly.
        /// </summary>
        internal static string? NodeValue(ReportDataNode? n)
        {
            return n?.Value;
        }
    }
}

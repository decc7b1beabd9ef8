/*
 * Exports tabular data so it can be opened in a spreadsheet application, in two ways. The HTML
 * path writes a table into a file with an Excel extension. That table holds the shop details from
 * the settings, a bold subheading, optional raw header markup, the column headings and one row per
 * DataRow. The public entry points show a save dialog, build or convert a DataTable and call the
 * writer. They then read the shared _exportFailed flag to decide whether to report success and
 * open the file. ToExcelNew instead builds a real workbook with ClosedXML, with one worksheet per
 * ExcelModel and an optional totals block parsed from JSON.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.cs
{
    public static class PelbeVanExcelHelper
    {
        /// <summary>
        /// Set false at the start of each HTML write and true if that write throws; callers check
        /// it right after the write so a failed export shows only the error, not the success
        /// message or the file opening. Being static, it is shared by every export.
        /// </summary>
        private static bool _exportFailed;
        #region ===========Excel======
        /// <summary>
        /// Writes the HTML table to filn, replacing any existing file. Any exception is caught,
        /// shown as an error message and recorded in _exportFailed rather than thrown, so callers
        /// must check the flag.
        /// </summary>
        public static void ExcelSave(string subHead, DataTable table, string filn, string headMarkup = "")
            {
            try
            {
                DataTable dtData = table;
                string svEpath = filn;
                _exportFailed = false;
                // Only the empty string is replaced, by the relative name Export resolved against
                // the current directory; a null filn makes File.CreateText throw, which the catch
                // turns into an error message.
                if (svEpath == "")
                {
                    svEpath = "Export";
                }
                int StartRow = 1;


                using (StreamWriter wr = File.CreateText(svEpath))
                {
                    var sb = new StringBuilder();



                    // StartRow only supplies the border attribute, so the table is drawn with
                    // border=1.
                    sb.Append("<Table border=" + StartRow + "  width=100%>");
                    sb.Append("<tr>");
                    sb.Append("<b>");
                    sb.Append(SettingsModel._PelbevanSet.ShopName);
                    sb.Append("</b>");
                    sb.Append("<br/>");
                    sb.Append(SettingsModel._PelbevanSet.SubName);
                    sb.Append("<br/>");
                    sb.Append(SettingsModel._PelbevanSet.address2);
                    sb.Append("<br/>");
                    sb.Append(SettingsModel._PelbevanSet.address3);

                    sb.Append("<br/>");
                    sb.Append("<b>");
                    sb.Append(subHead);
                    sb.Append("</b>");

                    sb.Append("</tr>");
                    // headMarkup is inserted as raw markup between the shop header and the column
                    // headings.
                    if (!string.IsNullOrEmpty(headMarkup))
                    {
                        sb.Append(headMarkup);
                    }
                    sb.Append("<tr>");
                    for (int j = 0; j < dtData.Columns.Count; j++)
                    {
                        sb.Append("<th valign=middle>" + dtData.Columns[j].ColumnName + "</th>");

                    }

                    for (int i = 0; i < dtData.Rows.Count; i++)
                    {
                        sb.Append("<tr>");
                        for (int j = 0; j < dtData.Columns.Count; j++)
                        {
                            sb.Append("<td>");
                            // Commas in each value are replaced by spaces, so for example 1,250.00
                            // is written as 1 250.00.
                            sb.Append(dtData.Rows[i][j].ToString().Replace(',', ' '));
                            sb.Append("</td>");
                        }
                        sb.Append("</tr>");

                    }

                    sb.Append("</Table>");

                    wr.Write(sb.ToString());
                }


            }
            catch (Exception ex)
            {
                _exportFailed = true;
                MessageBox1.ShowE(ex.Message, "", 2);
            }


        }

        /// <summary>
        /// Offers only the .xls filter, and Head is passed through as raw header markup. Cancelling
        /// the dialog does nothing.
        /// </summary>
        public static void ToExcel(string subHead, System.Data.DataTable table,string Head="")
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "Excel |*.xls";
            if (saveFileDialog1.ShowDialog() == true)
            {

                ExcelSave(subHead, table, saveFileDialog1.FileName, Head);
                // ExcelSave has already shown its own error, so returning here keeps the success
                // message and auto-open from following a failed write.
                if (_exportFailed) return;
                MessageBox1.ShowS("File exported to " + saveFileDialog1.FileName, "", 2);
                ZendeRixHelper.OpenExcelFile(saveFileDialog1.FileName);
               
            }






        }
        /// <summary>
        /// The VAT return of a period as a sheet: sales and purchases with their taxable amount, VAT and
        /// total, and the net VAT payable (sales VAT less purchase VAT).
        /// </summary>
        public static void toExelVat(string period, string salesTotal, string salesTax, string purchaseTotal, string purchaseTax, string salesSubtotal, string purchaseSubtotal)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Description");
            table.Columns.Add("Amount");
            table.Columns.Add("VAT");
            table.Columns.Add("Total");
            table.Rows.Add("Sales", salesSubtotal, salesTax, salesTotal);
            table.Rows.Add("Purchase", purchaseSubtotal, purchaseTax, purchaseTotal);
            table.Rows.Add("Net VAT payable", "", (ZendeRixHelper.ToDouble(salesTax) - ZendeRixHelper.ToDouble(purchaseTax)).ToString(), "");
            ToExcel("VAT Report " + period, table);
        }

        public static void toExcel(string subHead, DataGrid dg)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            // The extension in the filter comes from the ExcelFormat setting, though the written
            // content is the same HTML table whatever it is.
            saveFileDialog1.Filter = "Excel |*." + SettingsModel._PelbevanSet.ExcelFormat;

            if (saveFileDialog1.ShowDialog() == true)
            {


               

                // The grid is first converted to a DataTable by
                // PelbeVanHelper1.convertDatagridToDataTable; no header markup is added.
                ExcelSave(subHead,PelbeVanHelper1.convertDatagridToDataTable(dg), saveFileDialog1.FileName,"");
                if (_exportFailed) return;
                MessageBox1.ShowS("File exported to " + saveFileDialog1.FileName, "", 2);
                ZendeRixHelper.OpenExcelFile(saveFileDialog1.FileName);
            }
        }

        /// <summary>
        /// Like toExcel but with a fixed .xls filter, and GrndtotalAgent is a JSON list of
        /// ExelTotal key/value pairs written as bold totals rows below the data.
        /// </summary>
        public static void toExcel1(string subHead, DataGrid dg, string GrndtotalAgent)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "Excel |*.xls";

            if (saveFileDialog1.ShowDialog() == true)
            {


             

                ToExcel1(subHead, PelbeVanHelper1.convertDatagridToDataTable(dg), GrndtotalAgent,saveFileDialog1.FileName);
                if (_exportFailed) return;
                MessageBox1.ShowS("File exported to " + saveFileDialog1.FileName, "", 2);
                ZendeRixHelper.OpenExcelFile(saveFileDialog1.FileName);
            }
        }
        /// <summary>
        /// Same layout and error handling as ExcelSave, except the shop name is not bold, filn is
        /// used as given, and totals rows follow the data.
        /// </summary>
        private static void ToExcel1(string subHead, DataTable table, string totals, string filn, string headMarkup = "")
        {
            try
            {
                DataTable dtData = table;
                string svEpath = filn;
                _exportFailed = false;
                int StartRow = 1;


                using (StreamWriter wr = File.CreateText(svEpath))
                {
                    var sb = new StringBuilder();



                    sb.Append("<Table border=" + StartRow + "  width=100%>");
                    sb.Append("<tr>");
                    sb.Append(SettingsModel._PelbevanSet.ShopName);
                    sb.Append("<br/>");
                    sb.Append(SettingsModel._PelbevanSet.SubName);
                    sb.Append("<br/>");
                    sb.Append(SettingsModel._PelbevanSet.address2);
                    sb.Append("<br/>");
                    sb.Append(SettingsModel._PelbevanSet.address3);
                    sb.Append("<br/>");

                    sb.Append("<b>");
                    sb.Append(subHead);
                    sb.Append("</b>");

                    sb.Append("</tr>");
                    if (!string.IsNullOrEmpty(headMarkup))
                    {
                        sb.Append(headMarkup);
                    }
                    for (int j = 0; j < dtData.Columns.Count; j++)
                    {
                        sb.Append("<th valign=middle>" + dtData.Columns[j].ColumnName + "</th>");

                    }

                    for (int i = 0; i < dtData.Rows.Count; i++)
                    {
                        sb.Append("<tr>");
                        for (int j = 0; j < dtData.Columns.Count; j++)
                        {
                            sb.Append("<td>");
                            sb.Append(dtData.Rows[i][j].ToString().Replace(',', ' '));
                            sb.Append("</td>");
                        }
                        sb.Append("</tr>");

                    }
                    List<ExelTotal> list = new List<ExelTotal>();
                    // Totals that ZendeRixHelper.IsValidJson rejects are ignored and the list
                    // stays empty, so no totals rows are written.
                    if (ZendeRixHelper.IsValidJson(totals))
                    {
                        list = JsonConvert.DeserializeObject<List<ExelTotal>>(totals);
                    }
                    foreach (var item in list)
                    {
                        sb.Append("<tr>");
                        // The leading cell spans Columns.Count - 2 columns so the key and value
                        // fall in the last two columns; with 6 columns the span is 4, the key goes
                        // to column 5 and the value to column 6.
                        sb.Append("<td colspan=" + (dtData.Columns.Count - 2).ToString() + ">");
                        sb.Append("<td>");
                        sb.Append("<b>");
                        sb.Append(item.key);
                        sb.Append("</b>");
                        sb.Append("</td>");
                        sb.Append("<td>");
                        sb.Append("<b>");
                        sb.Append(item.value);
                        sb.Append("</b>");
                        sb.Append("</td>");
                        sb.Append("</tr>");
                    }

                    sb.Append("</Table>");

                    wr.Write(sb.ToString());
                }


            }
            catch (Exception ex)
            {
                _exportFailed = true;
                MessageBox1.ShowE(ex.Message, "", 2);
            }


        }

        /// <summary>
        /// Normalises the chosen path for ClosedXML. Blank input gives Export.xlsx in the current
        /// directory, .xlsm and .xlsx in any case are kept, and any other extension is swapped. For
        /// example, report.xls becomes report.xlsx, and a name with no extension gets .xlsx added.
        /// </summary>
        private static string EnsureXlsxSavePath(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return Path.Combine(Environment.CurrentDirectory, "Export.xlsx");

            var ext = Path.GetExtension(filePath);
            if (string.Equals(ext, ".xlsm", StringComparison.OrdinalIgnoreCase))
                return filePath;

            if (!string.Equals(ext, ".xlsx", StringComparison.OrdinalIgnoreCase))
                return Path.ChangeExtension(filePath, ".xlsx");

            return filePath;
        }

        /// <summary>
        /// Each ExcelModel becomes one worksheet in a single workbook. subHead and excelCalc are
        /// shared, so every sheet gets the same title and the same totals block. Errors are shown
        /// as messages, not rethrown.
        /// </summary>
        public static void ToExcelNew(List<ExcelModel> excelList, string subHead, string excelCalc = "")
        {
            try
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    DefaultExt = "xlsx",
                    AddExtension = true
                };
                // The dialog is owned by the active window, falling back to the main window, so it
                // opens modal over the window the user is on.
                var activeWindow = System.Windows.Application.Current?.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive)
                    ?? System.Windows.Application.Current?.MainWindow;
                // When called off the UI thread, the whole method is re-run through
                // Dispatcher.Invoke, because WPF windows and dialogs must be used on their owning
                // thread; the caller blocks until it finishes. With no window at all the check is
                // skipped.
                if (activeWindow?.Dispatcher.CheckAccess() == false)
                {
                    activeWindow.Dispatcher.Invoke(() => ToExcelNew(excelList, subHead, excelCalc));
                    return;
                }
                if (activeWindow != null ? dialog.ShowDialog(activeWindow) != true : dialog.ShowDialog() != true)
                    return;

                var savePath = EnsureXlsxSavePath(dialog.FileName);
                DataTable dtData = new DataTable();

                using (var workbook = new XLWorkbook())
                {
                    foreach (var model in excelList)
                    {
                        dtData = model.table;
                        // Excel limits sheet names to 31 characters, so longer heads are cut, and
                        // a blank head falls back to Sheet1. Two models with the same name after
                        // cutting make Worksheets.Add throw, which ends the export in the catch.
                        var sheetName = string.IsNullOrWhiteSpace(model.Head) ? "Sheet1" : model.Head;
                        if (sheetName.Length > 31)
                            sheetName = sheetName.Substring(0, 31);

                        var worksheet = workbook.Worksheets.Add(sheetName);

                        // Rows are 1-based; the shop header advances currentRow past its three
                        // lines and one blank row, so the subheading lands on row 5.
                        int currentRow = 1;
                        AddShopDetailsHeader1(worksheet, ref currentRow);

                        //  SubHead
                        worksheet.Cell(currentRow, 1).Value = subHead;
                        // The subheading is merged across as many columns as the table has, so it
                        // centres over the data.
                        worksheet.Range(currentRow, 1, currentRow, dtData.Columns.Count).Merge()
                            .Style.Font.SetBold()
                            .Font.SetFontSize(15)
                            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                        currentRow++;

                        //  Table Headers
                        for (int j = 0; j < dtData.Columns.Count; j++)
                        {
                            worksheet.Cell(currentRow, j + 1).Value = dtData.Columns[j].ColumnName;
                            worksheet.Cell(currentRow, j + 1).Style.Fill.SetBackgroundColor(XLColor.LightGray);
                            worksheet.Cell(currentRow, j + 1).Style.Font.SetBold();
                            worksheet.Cell(currentRow, j + 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                        }
                        currentRow++;

                        // Table Data
                        foreach (DataRow row in dtData.Rows)
                        {
                            for (int j = 0; j < dtData.Columns.Count; j++)
                            {
                                var cell = worksheet.Cell(currentRow, j + 1);
                                var cellText = row[j]?.ToString();
                                // Values in columns that PelbeVanHelper1.IsNumericColumn marks
                                // numeric are stored as numbers when they parse, so Excel can sum
                                // them. Everything else, including unparseable text in numeric
                                // columns, is stored as text. A DBNull value becomes an empty
                                // string.
                                if (PelbeVanHelper1.IsNumericColumn(dtData.Columns[j]) &&
                                    double.TryParse(cellText, out var amount))
                                {
                                    cell.Value = amount;
                                }
                                else
                                {
                                    cell.Value = cellText;
                                }
                            }
                            currentRow++;
                        }

                        //  Totals
                        if (ZendeRixHelper.IsValidJson(excelCalc))
                        {
                            var totals = JsonConvert.DeserializeObject<List<ExelTotal>>(excelCalc) ?? new List<ExelTotal>();
                            foreach (var item in totals)
                            {
                                // The increment comes before each totals row, so one blank row
                                // separates the data from the first total.
                                currentRow++;
                                // The key goes two columns before the last data column, and each
                                // non-blank value, value1, value2 and value3 takes the next column
                                // to its right, with blanks skipped without leaving a gap. With 5
                                // data columns, the key goes to column 3, value to 4 and value1 to
                                // 5.
                                int col = dtData.Columns.Count - 2;
                                worksheet.Cell(currentRow, col).Value = item.key;
                                worksheet.Cell(currentRow, col).Style.Alignment.SetWrapText();

                                if (!string.IsNullOrWhiteSpace(item.value))
                                {
                                    double amount;
                                    // value is written as a number when it parses and otherwise as
                                    // text; value1 to value3 are always written as text.
                                    worksheet.Cell(currentRow, ++col).Value = double.TryParse(item.value, out amount) ? amount : item.value;
                                }

                                if (!string.IsNullOrWhiteSpace(item.value1))
                                    worksheet.Cell(currentRow, ++col).Value = item.value1;

                                if (!string.IsNullOrWhiteSpace(item.value2))
                                    worksheet.Cell(currentRow, ++col).Value = item.value2;

                                if (!string.IsNullOrWhiteSpace(item.value3))
                                    worksheet.Cell(currentRow, ++col).Value = item.value3;

                                // Centres the span from the key column to the last column filled
                                // on this row.
                                worksheet.Range(currentRow, dtData.Columns.Count - 2, currentRow, col)
                                    .Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                            }
                        }

                        // Column widths are fitted only after all data and totals are written, so
                        // every cell is measured.
                        worksheet.Columns().AdjustToContents();
                    }

                    workbook.SaveAs(savePath);
                    // Checks that the file exists before announcing success and opening it.
                    if (File.Exists(savePath) == false)
                    {
                        MessageBox1.ShowE($"Excel file could not be saved to:\n{savePath}", "", 2);
                        return;
                    }

                    MessageBox1.ShowS($"File exported to {savePath}", "", 2);
                    ZendeRixHelper.OpenExcelFile(savePath);
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Writes the shop name, sub name and WhatsApp number from settings into column A on three
        /// consecutive rows, then skips one row. The ref parameter hands the next free row back to
        /// the caller, so 1 in gives 5 out.
        /// </summary>
        private static void AddShopDetailsHeader1(IXLWorksheet worksheet, ref int currentRow)
        {
            worksheet.Cell(currentRow++, 1).Value = SettingsModel._PelbevanSet.ShopName;
            worksheet.Cell(currentRow++, 1).Value = SettingsModel._PelbevanSet.SubName;
            worksheet.Cell(currentRow++, 1).Value = SettingsModel._PelbevanSet.WhatsAppNumber;
            currentRow++; // Blank line for spacing
        }
        #endregion
    }
}

/*
 * Writes one invoice to an .xlsx workbook at a path the user picks. The sheet has four header
 * rows, bold column headings on row 6 and one numbered row per line from row 7, then discount, tax
 * and total in the last two columns. Lines are read from the invoice's own table when that table
 * is in a fixed set. When it is not, or when the query finds no lines, they come from the report's
 * item list. A failure shows as an error message and is not thrown.
 */
using ClosedXML.Excel;
using ZendeRix.VM.Sales;

namespace ZendeRix.cs
{
    /// <summary>Exports one invoice of the invoice report (its header and lines) to an Excel workbook.</summary>
    public static class InvoiceExcelHelper
    {
        /// <summary>
        /// The only tables a line query may read, matched without regard to case; the name is
        /// placed into the SQL text, so anything outside this set skips the query.
        /// </summary>
        private static readonly HashSet<string> LineTables = new(StringComparer.OrdinalIgnoreCase)
        {
            "sales_items", "sales_items_temp", "orders", "estimate", "sales"
        };

        /// <summary>
        /// Asks where to save, then writes the invoice's number, date, customer and totals and one
        /// row per line (read from the invoice's table when the report holds no lines).
        /// </summary>
        public static async Task ExportSingleInvoice(InvoiceReportSingle inv)
        {
            // The invoice number keys both the line query and the suggested file name, so the
            // method does nothing without one.
            if (inv == null || string.IsNullOrEmpty(inv.InvoiceNo)) return;
            try
            {
                string path = await PelbeVanHelper2.GetService().OpenSaveFileDialog("Excel Workbook (*.xlsx)|*.xlsx", $"Invoice_{inv.InvoiceNo}.xlsx");
                if (string.IsNullOrWhiteSpace(path)) return;

                var lines = new List<(string Id, string Name, double Qty, double Price, double Tax, double Disc, double Total)>();
                // An invoice with no table is read from sales_items.
                string table = string.IsNullOrEmpty(inv.Table) ? "sales_items" : inv.Table;
                if (LineTables.Contains(table))
                {
                    await foreach (var l in PelbeVanDb.MySQLStreamAsync(
                        $"SELECT `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal` FROM `{table}` WHERE `InvoiceNo` = @no ORDER BY `slno`;",
                        r => (PelbeVanDb.SafeStr(r, "ItemID"), PelbeVanDb.SafeStr(r, "Item"),
                              ZendeRixHelper.ToDouble(r["Qty"]), ZendeRixHelper.ToDouble(r["Price"]), ZendeRixHelper.ToDouble(r["Vat"]),
                              ZendeRixHelper.ToDouble(r["Disc"]), ZendeRixHelper.ToDouble(r["GTotal"])),
                        parameters: new Dictionary<string, object?> { ["@no"] = inv.InvoiceNo }))
                        lines.Add(l);
                }
                // Fallback lines skip group headers and set the discount to 0. The price is the
                // total over the quantity: GTotal 150 at Qty 3 gives 50, and a zero quantity gives
                // 0 so nothing is divided by zero.
                if (lines.Count == 0)
                    lines.AddRange(inv.InvoiceItemList.Where(x => !x.IsGroupHeader)
                        .Select(x => (x.ItemId, x.ItemName, x.ItemQty, x.ItemQty != 0 ? x.GTotal / x.ItemQty : 0, x.Tax, 0d, x.GTotal)));

                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Invoice");
                ws.Cell(1, 1).Value = "Invoice No"; ws.Cell(1, 2).Value = inv.InvoiceNo;
                ws.Cell(2, 1).Value = "Date"; ws.Cell(2, 2).Value = inv.InvoiceDate.ToString("dd-MM-yyyy") + " " + inv.Time;
                ws.Cell(3, 1).Value = "Customer"; ws.Cell(3, 2).Value = inv.Customer;
                ws.Cell(4, 1).Value = "Type"; ws.Cell(4, 2).Value = inv.InvoiceType;

                string[] head = { "Sl", "Item Code", "Item", "Qty", "Price", "Tax %", "Discount", "Total" };
                for (int c = 0; c < head.Length; c++) ws.Cell(6, c + 1).Value = head[c];
                ws.Range(6, 1, 6, head.Length).Style.Font.Bold = true;

                int row = 7, sl = 1;
                foreach (var l in lines)
                {
                    ws.Cell(row, 1).Value = sl++;
                    ws.Cell(row, 2).Value = l.Id;
                    ws.Cell(row, 3).Value = l.Name;
                    ws.Cell(row, 4).Value = l.Qty;
                    ws.Cell(row, 5).Value = l.Price;
                    ws.Cell(row, 6).Value = l.Tax;
                    ws.Cell(row, 7).Value = l.Disc;
                    ws.Cell(row, 8).Value = l.Total;
                    row++;
                }
                // One blank row separates the lines from the totals. With two lines, rows 7 and 8
                // are filled, row is 9 here, and the discount, tax and total land on rows 10, 11
                // and 12.
                row++;
                ws.Cell(row, 7).Value = "Discount"; ws.Cell(row++, 8).Value = inv.Discount;
                ws.Cell(row, 7).Value = "Tax"; ws.Cell(row++, 8).Value = inv.Taxamd;
                ws.Cell(row, 7).Value = "Total"; ws.Cell(row, 8).Value = inv.Total;
                ws.Cell(row, 7).Style.Font.Bold = true; ws.Cell(row, 8).Style.Font.Bold = true;
                ws.Columns().AdjustToContents();

                wb.SaveAs(path);
                MessageBox2.GetService().ShowS("Exported to " + path, "", 2);
            }
            catch (Exception ex)
            {
                // Query, dialog and file errors all end here, including a workbook that is open
                // elsewhere, and the message is shown to the user.
                MessageBox2.GetService().ShowE(ex.Message, "Invoice export", 2);
            }
        }
    }
}

using ZendeRix.Constants;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>Billing a sales order: the order is opened in the sales window as the bill to save.</summary>
    public static class SalesOrderInvoicing
    {
        /// <summary>
        /// After the user confirms, loads order <paramref name="invoiceNo"/> of
        /// <paramref name="table"/> into the current bill (InvoiceStatic._CurrentInvoice, as a
        /// <paramref name="billMode"/> bill in the first bill format) and opens the sales window
        /// on it. False when there is no order number or the user declines.
        /// </summary>
        public static async Task<bool> ConvertToSalesAsync(string invoiceNo, BillMode billMode, string table)
        {
            if (string.IsNullOrWhiteSpace(invoiceNo)) return false;
            if (await MessageBox2.GetService().ShowMD("Are you sure you want to convert this order to sales invoice?", "Confirm convert", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return false;

            var invoice = InvoiceStatic._CurrentInvoice;
            invoice.InvoiceNo = invoiceNo.Trim();
            invoice.Table = string.IsNullOrWhiteSpace(table) ? "orders" : table;
            invoice.BillMode = billMode;
            invoice.BillFormat = SettingsModel._PelbevanSet.billform1;
            await invoice.LoadInvoice("", true, false, true);
            invoice.inputchenge();

            PelbeVanInvoiceHelper2.GetService().ShowSalesWindow(invoice);
            return true;
        }
    }
}

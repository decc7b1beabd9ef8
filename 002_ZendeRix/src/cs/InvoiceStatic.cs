using System.Collections.ObjectModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;

namespace ZendeRix.cs
{
    /// <summary>
    /// The bills the sales screens share: the bill being made (_CurrentInvoice), the unclosed
    /// bills window (Unclosed) and the bills put on hold (_invoiceList).
    /// </summary>
    public static class InvoiceStatic
    {
        public static InvoiceMainDatas _CurrentInvoice { get; set; } = new InvoiceMainDatas();
        public static InvoiceMainVM Unclosed { get; set; } = new InvoiceMainVM();
        public static ObservableCollection<InvoiceMainDatas> _invoiceList { get; set; } = new();

        /// <summary>Takes a held bill off the hold list.</summary>
        public static void Remove_invoiceList(InvoiceMainDatas invoice)
        {
            if (invoice != null) _invoiceList.Remove(invoice);
        }
    }
}

using System.Collections.ObjectModel;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Sales
{
    /// <summary>The bills put on hold at the counter (the hold list screen shows and recalls them).</summary>
    public class HoldInvoicesVM
    {
        /// <summary>The held bills: the one shared hold list.</summary>
        public static ObservableCollection<InvoiceMainDatas> invoiceList => InvoiceStatic._invoiceList;
    }
}

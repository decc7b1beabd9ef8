using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// A list of whole invoices loaded for a date range (check-in history): the loaded invoices
    /// (InvList), the ones shown after the type filter (InvoiceMainList) and a scratch invoice the
    /// loader refills per row.
    /// </summary>
    public partial class InvoiceModelList : ObservableObject
    {
        [ObservableProperty] public partial DateTime FromDate { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime ToDate { get; set; } = DateTime.Today;
        /// <summary>"1": invoices with check-ins; anything else: invoices with lines not checked in.</summary>
        [ObservableProperty] public partial string Type { get; set; } = "1";
        [ObservableProperty] public partial List<InvoiceMainDatas> InvoiceMainList { get; set; } = new();

        public ObservableCollection<InvoiceMainDatas> InvList { get; set; } = new();
        public InvoiceMainDatas InvoiceDtx { get; set; } = new();

        public void AddInvoiceMain(InvoiceMainDatas invoice) => InvList.Add(invoice);
    }
}

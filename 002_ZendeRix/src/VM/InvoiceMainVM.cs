using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM
{
    /// <summary>The unclosed (pay-later) bills window: the bill open in it and the search text of its list.</summary>
    public partial class InvoiceMainVM : ObservableObject
    {
        [ObservableProperty] public partial InvoiceMainDatas PayLaterBill { get; set; } = new InvoiceMainDatas();
        [ObservableProperty] public partial string UnclosedSearchKey { get; set; } = "";
    }
}

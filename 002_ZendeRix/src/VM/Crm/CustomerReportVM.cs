using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// The valuable customers report: the customers of a period ranked by what they bought
    /// (CustomerMode names the kind of ranking shown in the title, e.g. "Top").
    /// </summary>
    public partial class CustomerReportVM : ObservableObject
    {
        [ObservableProperty] public partial string CustomerMode { get; set; } = "";
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;

        public ObservableCollection<CustomerRow> CustomerList { get; set; } = new();

        public class CustomerRow
        {
            public string CustomerID { get; set; } = "";
            public string CustomerName { get; set; } = "";
            public string MobNo { get; set; } = "";
            public int TotalBills { get; set; }
            public double Gtotal { get; set; }
        }
    }
}

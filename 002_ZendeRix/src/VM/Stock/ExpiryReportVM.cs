using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Stock
{
    /// <summary>The batches expiring within FromDate..ToDate, with days left and stock.</summary>
    public partial class ExpiryReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime FromDate { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime ToDate { get; set; } = DateTime.Today.AddMonths(1);

        public ObservableCollection<ExpiryRow> ExpiryMainList { get; set; } = new();

        /// <summary>The batches whose expiry date falls in FromDate..ToDate, soonest first.</summary>
        public IEnumerable<ExpiryRow> ExpiryMainListMain =>
            ExpiryMainList.Where(x => x.Expdate.Date >= FromDate.Date && x.Expdate.Date <= ToDate.Date).OrderBy(x => x.Expdate);

        public int Itemcount => ExpiryMainListMain.Count();

        public class ExpiryRow
        {
            public string UID { get; set; } = "";
            public string Name { get; set; } = "";
            public string Nameali { get; set; } = "";
            public string Code { get; set; } = "";
            public string BatchNo { get; set; } = "";
            public string Company { get; set; } = "";
            public string Brand { get; set; } = "";
            public double Sellingprice { get; set; }
            public DateTime Mfgdate { get; set; }
            public DateTime Expdate { get; set; }
            public double Stock { get; set; }
            /// <summary>Days from today to the expiry date (negative once expired).</summary>
            public int Days => (Expdate.Date - DateTime.Today).Days;
        }
    }
}

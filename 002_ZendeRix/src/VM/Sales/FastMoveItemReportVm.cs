using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Sales
{
    /// <summary>The fast moving items of a period, most sold first.</summary>
    public partial class FastMoveItemReportVm : ObservableObject
    {
        [ObservableProperty] public partial DateTime FromDate { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime ToDate { get; set; } = DateTime.Today;

        public ObservableCollection<FastMoveItem> FastMoveitemsreportlist { get; set; } = new();

        /// <summary>The rows ordered by quantity sold, highest first.</summary>
        public IEnumerable<FastMoveItem> FastMoveitemsreportlistMain => FastMoveitemsreportlist.OrderByDescending(x => x.Qty);

        public class FastMoveItem
        {
            public string ItemID { get; set; } = "";
            public string Item { get; set; } = "";
            public double Qty { get; set; }
            public double Price { get; set; }
        }
    }
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Stock
{
    /// <summary>The stock adjustments of Datefrm..Dateto with their buying and selling totals.</summary>
    public partial class StockAdjustmentReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime Datefrm { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime Dateto { get; set; } = DateTime.Today;

        public ObservableCollection<StockAdjustRow> StockAdjustList { get; set; } = new();

        /// <summary>The adjustments dated within Datefrm..Dateto (whole days).</summary>
        public IEnumerable<StockAdjustRow> StockAdjustListMain =>
            StockAdjustList.Where(x => x.Date.Date >= Datefrm.Date && x.Date.Date <= Dateto.Date);

        public double TotalBuyingPrice => StockAdjustListMain.Sum(x => x.TotalBuyingprice);
        public double TotalSellingPrice => StockAdjustListMain.Sum(x => x.RowTotalSellingPrice);

        public class StockAdjustRow
        {
            public DateTime Date { get; set; }
            public string Itemname { get; set; } = "";
            public string Uid { get; set; } = "";
            public double Qty { get; set; }
            public double ItemBuyingPrice { get; set; }
            public double ItemSellingPrice { get; set; }
            public double TotalBuyingprice => Qty * ItemBuyingPrice;
            public double RowTotalSellingPrice => Qty * ItemSellingPrice;
        }
    }
}

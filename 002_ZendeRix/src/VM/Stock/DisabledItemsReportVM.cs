using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Stock
{
    /// <summary>The disabled items with the stock they still hold and its value.</summary>
    public partial class DisabledItemsReportVM : ObservableObject
    {
        public ObservableCollection<DisabledItemRow> DisabledItemsList { get; set; } = new();

        public int TotalItems => DisabledItemsList.Count;
        public double TotalQuantity => DisabledItemsList.Sum(x => x.CurrentStock);
        /// <summary>The stock held valued at cost (the buying price where no cost is set).</summary>
        public double TotalStockValue => DisabledItemsList.Sum(x => x.CurrentStock * (x.Item.cost > 0 ? x.Item.cost : x.Item.BuyingPrice));

        public class DisabledItemRow
        {
            public int SlNo { get; set; }
            public ItemsMain Item { get; set; } = new();
            public double StockIn { get; set; }
            public double StockOut { get; set; }
            public double CurrentStock => StockIn - StockOut;
            public DateTime? DisabledDate { get; set; }
        }
    }
}

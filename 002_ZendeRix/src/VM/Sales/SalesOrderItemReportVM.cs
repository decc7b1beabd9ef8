/*
 * Holds the date range and the list of items ordered on sales orders, one row per order line. No
 * loading code is present here, so the list stays empty until something fills it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Sales
{
    /// <summary>The items ordered on the sales orders of a period.</summary>
    public partial class SalesOrderItemReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;

        public ObservableCollection<OrderItemRow>? OrderItemList { get; set; } = new();

        /// <summary>
        /// One ordered item: the order number and date, the item and the quantity. Slno is its
        /// place in the list.
        /// </summary>
        public class OrderItemRow
        {
            public int Slno { get; set; }
            public string orderNo { get; set; } = "";
            public DateTime orderDate { get; set; }
            public string itemID { get; set; } = "";
            public string itemName { get; set; } = "";
            public double qty { get; set; }
        }
    }
}

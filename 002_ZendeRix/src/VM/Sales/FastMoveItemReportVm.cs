/*
 * Reads the sales lines of the chosen date range grouped per item ID and exposes them twice: as
 * the raw collection and as a view sorted by quantity. LoadFastMoveItems replaces the collection
 * as a whole, so it raises change notifications for both properties itself. The sorted view has no
 * storage and is worked out again each time it is read.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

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

        public ZendeRix.Models.IAsyncCommand LoadCommand => new ZendeRix.Models.RelayCommandAsync(_ => LoadFastMoveItems());

        /// <summary>Reads each item sold in FromDate..ToDate with the quantity sold and its selling price.</summary>
        public async Task LoadFastMoveItems()
        {
            // For each item the quantities are summed, and the name and price take the group's
            // maximum; e.g. sales of 2 at 10 and 3 at 12 give Qty 5 and Price 12.
            const string sql = "SELECT `ItemID`, MAX(`Item`) AS `Item`, SUM(`Qty`) AS `Qty`, MAX(`Price`) AS `Price` " +
                "FROM `sales_items` WHERE `Date` BETWEEN @from AND @to GROUP BY `ItemID`;";
            // Only the date part of both bounds is passed, so any time of day on the pickers has
            // no effect.
            var p = new Dictionary<string, object?> { ["@from"] = FromDate.Date, ["@to"] = ToDate.Date };
            var rows = await PelbeVanDb.MySQLStreamAsync(sql, r => new FastMoveItem
            {
                ItemID = r["ItemID"]?.ToString() ?? "",
                Item = r["Item"]?.ToString() ?? "",
                Qty = Convert.ToDouble(r["Qty"]),
                Price = Convert.ToDouble(r["Price"]),
            }, "", ex => MessageBox2.GetService().Debug(ex.Message, nameof(LoadFastMoveItems)), p);
            FastMoveitemsreportlist = new ObservableCollection<FastMoveItem>(rows);
            OnPropertyChanged(nameof(FastMoveitemsreportlist));
            OnPropertyChanged(nameof(FastMoveitemsreportlistMain));
        }

        public class FastMoveItem
        {
            public string ItemID { get; set; } = "";
            public string Item { get; set; } = "";
            public double Qty { get; set; }
            public double Price { get; set; }
        }
    }
}

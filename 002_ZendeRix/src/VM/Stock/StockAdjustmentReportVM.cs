/*
 * Loads the stock-adjustment lines of the inventory table for a date range and an optional search
 * text, and gives their buying and selling totals. LoadAdj builds a fresh collection, puts it in
 * StockAdjustList and then raises change notices for the list, the day-filtered view and both
 * totals, because those are computed on each read and have no notices of their own.
 * StockAdjustListMain filters the loaded rows again by whole days, and both totals sum only that
 * filtered view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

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
            /// <summary>
            /// Line value is quantity times unit price, e.g. 3 × 12.5 = 37.5; a negative Qty gives
            /// a negative line that lowers the sums.
            /// </summary>
            public double TotalBuyingprice => Qty * ItemBuyingPrice;
            public double RowTotalSellingPrice => Qty * ItemSellingPrice;
        }

        /// <summary>Item name or uid text the list is narrowed to (empty: all).</summary>
        public string SearchText { get; set; } = "";

        /// <summary>
        /// Loads the stock-adjustment lines (inventory rows of Mode 'StockAdjustment') dated
        /// Datefrm..Dateto, newest first.
        /// </summary>
        public async Task LoadAdj()
        {
            // When @q is empty, every row in the range matches; otherwise the item name or uid
            // must contain the text. Lines with the same date keep their slno order.
            const string sql =
                "SELECT `Date`, `Itemname`, `uid`, `Qty`, `ItemBuyingPrice`, `ItemSellingPrice` FROM inventory " +
                "WHERE `Mode` = 'StockAdjustment' AND DATE(`Date`) BETWEEN @from AND @to " +
                "AND (@q = '' OR `Itemname` LIKE @like OR `uid` LIKE @like) ORDER BY `Date` DESC, `slno`";
            // A null or blank search becomes empty, so it returns the whole range.
            var q = (SearchText ?? "").Trim();
            var dt = await PelbeVanDb.MySQLSelectAdaAsync(sql, true, new Dictionary<string, object?>
            {
                ["from"] = Datefrm.Date,
                ["to"] = Dateto.Date,
                ["q"] = q,
                ["like"] = "%" + q + "%",
            });
            var rows = new ObservableCollection<StockAdjustRow>();
            foreach (System.Data.DataRow r in dt.Rows)
            {
                rows.Add(new StockAdjustRow
                {
                    Date = r["Date"] != DBNull.Value ? Convert.ToDateTime(r["Date"]) : DateTime.MinValue,
                    Itemname = r["Itemname"]?.ToString() ?? "",
                    Uid = r["uid"]?.ToString() ?? "",
                    Qty = ZendeRixHelper.ToDouble(r["Qty"]?.ToString()),
                    ItemBuyingPrice = ZendeRixHelper.ToDouble(r["ItemBuyingPrice"]?.ToString()),
                    ItemSellingPrice = ZendeRixHelper.ToDouble(r["ItemSellingPrice"]?.ToString()),
                });
            }
            // The whole collection is replaced instead of refilled, so the list itself has to be
            // announced again along with its derived view and totals.
            StockAdjustList = rows;
            OnPropertyChanged(nameof(StockAdjustList));
            OnPropertyChanged(nameof(StockAdjustListMain));
            OnPropertyChanged(nameof(TotalBuyingPrice));
            OnPropertyChanged(nameof(TotalSellingPrice));
        }
    }
}

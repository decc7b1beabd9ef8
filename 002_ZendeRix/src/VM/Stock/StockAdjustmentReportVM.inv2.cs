using System.Collections.ObjectModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Stock
{
    public partial class StockAdjustmentReportVM
    {
        /// <summary>Item name or uid text the list is narrowed to (empty: all).</summary>
        public string SearchText { get; set; } = "";

        /// <summary>
        /// Loads the stock-adjustment lines (inventory rows of Mode 'StockAdjustment') dated
        /// Datefrm..Dateto, newest first.
        /// </summary>
        public async Task LoadAdj()
        {
            const string sql =
                "SELECT `Date`, `Itemname`, `uid`, `Qty`, `ItemBuyingPrice`, `ItemSellingPrice` FROM inventory " +
                "WHERE `Mode` = 'StockAdjustment' AND DATE(`Date`) BETWEEN @from AND @to " +
                "AND (@q = '' OR `Itemname` LIKE @like OR `uid` LIKE @like) ORDER BY `Date` DESC, `slno`";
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
                    Date = r["Date"] is DateTime d ? d : DateTime.MinValue,
                    Itemname = r["Itemname"]?.ToString() ?? "",
                    Uid = r["uid"]?.ToString() ?? "",
                    Qty = ZendeRixHelper.ToDouble(r["Qty"]?.ToString()),
                    ItemBuyingPrice = ZendeRixHelper.ToDouble(r["ItemBuyingPrice"]?.ToString()),
                    ItemSellingPrice = ZendeRixHelper.ToDouble(r["ItemSellingPrice"]?.ToString()),
                });
            }
            StockAdjustList = rows;
            OnPropertyChanged(nameof(StockAdjustList));
            OnPropertyChanged(nameof(StockAdjustListMain));
            OnPropertyChanged(nameof(TotalBuyingPrice));
            OnPropertyChanged(nameof(TotalSellingPrice));
        }
    }
}

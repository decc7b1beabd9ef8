using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemsMain
        {
            /// <summary>
            /// The item's stock lines as the stock report shows them: its TempStockAvailable lines
            /// (per location, batch and variant) that carry any stock in or out.
            /// </summary>
            [JsonIgnore]
            public List<StockAvailableModel> StockLinesView =>
                TempStockAvailable.Where(x => x.Stock_in != 0 || x.Stock_out != 0).ToList();

            /// <summary>
            /// Works out PurchaseAvgCost for the items that have none yet: the quantity-weighted
            /// average buying price of their purchases (returns, damage and disabled entries left
            /// out); 0 for an item never purchased.
            /// </summary>
            public static async Task LoadPurchaseAvgCostsAsync(IEnumerable<ItemsMain> items)
            {
                var pending = items?.Where(x => x != null && x.PurchaseAvgCost == null && !string.IsNullOrEmpty(x.UID))
                    .GroupBy(x => x.UID).ToDictionary(g => g.Key, g => g.ToList()) ?? new();
                if (pending.Count == 0) return;

                var parameters = new Dictionary<string, object?>();
                var names = new List<string>();
                int i = 0;
                foreach (var uid in pending.Keys)
                {
                    parameters[$"@u{i}"] = uid;
                    names.Add($"@u{i}");
                    i++;
                }
                string sql = "SELECT `uid`, SUM(`ItemBuyingPrice` * `Qty`) / NULLIF(SUM(`Qty`), 0) AS 'AvgCost' FROM `inventory` " +
                             "WHERE `Ref` != 'Disable' AND `Mode` NOT IN ('Return','Damage') AND `uid` IN (" + string.Join(",", names) + ") GROUP BY `uid`;";
                var found = new Dictionary<string, double>(StringComparer.Ordinal);
                await foreach (var (uid, avg) in PelbeVanDb.MySQLStreamAsync(sql,
                    r => (r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? 0d : Convert.ToDouble(r.GetValue(1))),
                    parameters: parameters))
                {
                    found[uid] = avg;
                }
                int dec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                foreach (var (uid, list) in pending)
                {
                    double avg = found.TryGetValue(uid, out var a) ? Math.Round(a, Math.Max(dec, 2)) : 0;
                    foreach (var item in list)
                        item.PurchaseAvgCost = avg;
                }
            }
        }
    }
}

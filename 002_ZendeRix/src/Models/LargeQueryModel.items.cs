using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel
    {
        /// <summary>The stock rows <see cref="ReloadStockAvailableForUids"/> read last.</summary>
        public List<StockAvailableModel> StockAvailableList { get; } = new();

        /// <summary>
        /// Reads the live stock of the given items (every location, batch and variant; all
        /// branches) from the stock query into <see cref="StockAvailableList"/>, without writing
        /// the `stock_available` table. Blank uids are skipped; none leaves the list empty.
        /// </summary>
        public async Task ReloadStockAvailableForUids(IEnumerable<string> uids)
        {
            StockAvailableList.Clear();
            var list = (uids ?? Enumerable.Empty<string>())
                .Where(u => !string.IsNullOrEmpty(u))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (list.Count == 0) return;

            var parameters = new Dictionary<string, object?>();
            for (int i = 0; i < list.Count; i++)
                parameters["@uid" + i] = list[i];
            string inList = string.Join(",", parameters.Keys.Select(k => PelbeVanDb.CollateUnicode(k)));

            string query = "SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `StockIn`, `StockOut`, `StockInHold`, `StockOutHold` " +
                           $"FROM ({GenerateStockAvailableQuery()})x " +
                           $"WHERE {PelbeVanDb.CollateUnicode("x.`UID`")} IN ({inList});";

            await foreach (StockAvailableModel row in PelbeVanDb.MySQLStreamAsync(query, r => new StockAvailableModel
            {
                UID = PelbeVanDb.SafeStr(r, "UID"),
                Loc_id = PelbeVanDb.SafeStr(r, "LocId"),
                Batch_id = PelbeVanDb.SafeStr(r, "BatchNo"),
                Variant_id = PelbeVanDb.SafeStr(r, "VariantId"),
                Stock_in = PelbeVanDb.SafeDouble(r, "StockIn"),
                Stock_out = PelbeVanDb.SafeDouble(r, "StockOut"),
                Stock_in_hold = PelbeVanDb.SafeDouble(r, "StockInHold"),
                Stock_out_hold = PelbeVanDb.SafeDouble(r, "StockOutHold"),
            }, "", parameters))
            {
                StockAvailableList.Add(row);
            }
        }
    }
}

using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Pushes the stock of given items to GalnoRio (cs/PelbeVanItemHelper: the items a stock
    /// update touched, sent right after the local write).
    /// </summary>
    public static class GalnorioProductSyncHelper
    {
        private const int BatchSize = 1000;

        /// <summary>
        /// Sends the current stock of each listed item that is linked to a GalnoRio product (items
        /// not linked, or not in the loaded catalogue, are skipped), in bulk requests of at most
        /// 1000 rows. Returns how many rows were sent.
        /// </summary>
        public static async Task<int> PushItemsAsync(IEnumerable<string> uids, CancellationToken cancellationToken = default)
        {
            if (uids == null || ItemsModel._itemList == null) return 0;

            var wanted = new HashSet<string>(uids.Where(u => !string.IsNullOrWhiteSpace(u)), StringComparer.OrdinalIgnoreCase);
            if (wanted.Count == 0) return 0;

            var linked = ItemsModel._itemList.ItemList
                .Where(x => x != null && wanted.Contains(x.uidx) && !string.IsNullOrWhiteSpace(x.moredetails?.ecom?.Galnorio?.id))
                .ToList();
            if (linked.Count == 0) return 0;

            var rows = new List<GalnorioProductStockPushRequest>(linked.Count);
            foreach (var item in linked)
            {
                double available = await PelbeVanItemHelper.GetCurrentStock(item.uidx);
                rows.Add(new GalnorioProductStockPushRequest
                {
                    PelbevanUid = item.uidx,
                    Stock = available
                });
            }

            for (int start = 0; start < rows.Count; start += BatchSize)
            {
                var chunk = rows.GetRange(start, Math.Min(BatchSize, rows.Count - start));
                await GalnorioHelper.BulkSetProductStockAsync(new GalnorioBulkProductStockPushRequest { Stocks = chunk }, cancellationToken);
            }
            return rows.Count;
        }
    }
}

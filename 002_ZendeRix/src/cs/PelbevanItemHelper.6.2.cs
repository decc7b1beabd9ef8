using MySqlConnector;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Helper;
using System.Data;
using System.Text;
using System.Linq;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        public async static Task<List<StockAvailableModel>> GetLiveStockOverview(string uid)
        {
            var rawRows = new List<StockAvailableModel>();
            // An empty uid returns a fresh empty list and is never cached.
            if (string.IsNullOrEmpty(uid)) return rawRows;

            // Single-entry cache: only the last queried uid is kept, so alternating between two
            // uids always misses.
            lock (_liveStockCacheLock)
            {
                if (_liveStockCacheRows != null &&
                    string.Equals(_liveStockCacheUid, uid, StringComparison.Ordinal) &&
                    DateTime.UtcNow - _liveStockCacheAtUtc < _liveStockCacheTtl)
                {
                    // The cached list instance itself is returned, so every caller within the TTL
                    // shares it, and changes made by one caller show up for the others.
                    return _liveStockCacheRows;
                }
            }

            var largeQt = new LargeQueryModel();
            // uid goes through MEs before it is inlined into the SQL text. UID is compared under
            // the unicode collation.
            var liveQuery = $@"SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `StockIn`, `StockOut`, `StockInHold`, `StockOutHold` " +
                $"FROM ({largeQt.GenerateStockAvailableQuery()})x WHERE {PelbeVanDb.CollateUnicode("`UID`")} = '{PelbeVanDb.MEs(uid)}'";
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(liveQuery, r => new StockAvailable
            {
                Uid = r.GetString("UID"),
                LocId = r.GetString("LocId"),
                BatchId = r.GetString("BatchNo"),
                VariantId = r.GetString("VariantId"),
                StockIn = r.GetDouble("StockIn"),
                StockOut = r.GetDouble("StockOut"),
                StockInHold = r.GetDouble("StockInHold"),
                StockOutHold = r.GetDouble("StockOutHold")
            }))
            {
                var locId = row.LocId ?? string.Empty;
                // Collapses repeated prefixes down to one, e.g. "LC_LC_LC_7" becomes "LC_7". A
                // single "LC_" is kept.
                while (locId.StartsWith("LC_LC_"))
                    locId = locId.Substring("LC_".Length);
                rawRows.Add(new StockAvailableModel
                {
                    UID = row.Uid ?? string.Empty,
                    Loc_id = locId,
                    Batch_id = row.BatchId ?? string.Empty,
                    Variant_id = row.VariantId ?? string.Empty,
                    Stock_in = row.StockIn ?? 0,
                    Stock_out = row.StockOut ?? 0,
                    Stock_in_hold = row.StockInHold ?? 0,
                    Stock_out_hold = row.StockOutHold ?? 0
                });
            }

            // Two concurrent misses both query the database. The last one to finish overwrites the
            // cache.
            lock (_liveStockCacheLock)
            {
                _liveStockCacheUid = uid;
                _liveStockCacheRows = rawRows;
                _liveStockCacheAtUtc = DateTime.UtcNow;
            }
            return rawRows;
        }

        /// <summary>Pushes the current stock of every Shopify-linked item to Shopify inventory levels.</summary>
        public static async void ExecuteShopifyStockUpdate(List<StockAvailableModel>? stockUpdate)
        {
            if (!ZendeRix.Models.SettingsModel._PelbevanSet.ecom.shopify.Enable) return;
            if (ItemsModel._itemList is null) return;

            // Exceptions are swallowed because this is async void. Otherwise they would escape to
            // the synchronization context, and callers cannot await this method.
            try
            {
                var itemList = ItemsModel._itemList.ItemSearchList;
                if (itemList is null) return;

                // An item is eligible if it has either a Shopify id or an inventoryItemId.
                // Variants resolve their own inventory ids below.
                var eligible = itemList.Where(x => x?.Item?.moredetails?.ecom?.Shopify != null &&
                    (!string.IsNullOrWhiteSpace(x.Item.moredetails.ecom.Shopify.id) ||
                     x.Item.moredetails.ecom.Shopify.inventoryItemId != null))
                    .ToList();
                if (eligible.Count == 0) return;

                int total = eligible.Count;
                int done = 0;
                PelbevanPref._runtime.AddProgressData("Shopify Stock", $"0/{total}");

                foreach (var item in eligible)
                {
                    if (item.IsVariant)
                    {
                        var shopifyVariantIds = GetShopifyInventoryItemIds(item.Item, item.Variant.VIdx.ToString());
                        if (shopifyVariantIds.Count == 0) continue;
                        double stockVariant = await GetCurrentStock(new ItemStockCheckMd(item.Item.uidx, null, null, item.Variant.VIdx.ToString()));
                        // Shopify takes whole units. Floor rounds down, so 4.7 becomes 4 and -2.3
                        // becomes -3.
                        int inventoryValueVariant = (int)Math.Floor(stockVariant);
                        // The same quantity is pushed to every inventory id linked to the variant.
                        foreach (var invId in shopifyVariantIds)
                        {
                            var variantResult = await ShopifySyncHelper.UpdateStockAsync(invId, inventoryValueVariant);
                            _ = variantResult.IsSuccess;
                        }
                        done++;
                        PelbevanPref._runtime.AddProgressData("Shopify Stock", $"{done}/{total}");
                        continue;
                    }

                    var ecom = item.Item.moredetails?.ecom?.Shopify;
                    // Items without a positive inventory id still count as done, so the counter
                    // can reach total. The progress text for them comes from the next reported
                    // item.
                    if (ecom?.inventoryItemId == null || ecom.inventoryItemId.Value <= 0)
                    {
                        done++;
                        continue;
                    }
                    double stock = await GetCurrentStock(item.Item.uidx);
                    int inventoryValue = (int)Math.Floor(stock);
                    var result = await ShopifySyncHelper.UpdateStockAsync(ecom.inventoryItemId.Value, inventoryValue);
                    _ = result.IsSuccess;
                    done++;
                    PelbevanPref._runtime.AddProgressData("Shopify Stock", $"{done}/{total}");
                }
                PelbevanPref._runtime.AddProgressData("Shopify Stock", $"Done ({total} items)");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Pushes stock (Stock_in and Stock_out) to Galnorio for every row in <paramref name="stockUpdate"/> that has a Galnorio id. Uses bulk batches (≤1000 per HTTP POST). Fire-and-forget.</summary>
        public static async void ExecuteGalnorioStockBulkPush(List<StockAvailableModel>? stockUpdate)
        {
            if (stockUpdate is null || stockUpdate.Count == 0) return;
            var web = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.galnorio;
            if (!web.Enable || string.IsNullOrWhiteSpace(web.ApiKey))
                return;

            try
            {
                var payload = new List<GalnorioProductStockPushRequest>();
                foreach (var s in stockUpdate)
                {
                    if (string.IsNullOrWhiteSpace(s.UID)) continue;
                    // Rows are matched against the loaded item list. A UID that is not loaded gets
                    // no Galnorio push.
                    var ec = ItemsModel._itemList?.ItemList.FirstOrDefault(x => x.uidx == s.UID);
                    if (ec?.moredetails?.ecom?.Galnorio is null) continue;
                    if (string.IsNullOrWhiteSpace(ec.moredetails.ecom.Galnorio.id)) continue;
                    payload.Add(new GalnorioProductStockPushRequest
                    {
                        PelbevanUid = s.UID,
                        Stock_in = s.Stock_in,
                        Stock_out = s.Stock_out
                    });
                }

                if (payload.Count == 0) return;

                const int chunk = 1000;
                // Each POST carries at most 1000 rows, e.g. 2500 rows are sent as 1000, 1000 and
                // 500.
                for (int i = 0; i < payload.Count; i += chunk)
                {
                    var part = payload.GetRange(i, Math.Min(chunk, payload.Count - i));
                    var result = await GalnorioHelper.BulkSetProductStockAsync(new GalnorioBulkProductStockPushRequest { Stocks = part });
                    _ = result.Ok;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

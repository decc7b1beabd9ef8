/*
 * Reads one item's stock rows from a large derived stock query and pushes current stock out to two
 * e-commerce channels. Query_LargeQueryStock streams rows for a single uid, cleans up location
 * ids, and keeps the result in shared cache fields that are guarded by a lock and keyed by uid,
 * host scope and age. SetShopifyStockAsync goes through the in-memory item list, reads current
 * stock for each linked main item or variant, and sends the floored value as an absolute quantity
 * while reporting progress. SetGalnorioStockAsync filters a caller-supplied list down to linked
 * items and sends them in bulk chunks of 1000. Both push methods are async void and swallow every
 * exception, so callers cannot await them or see failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MySqlConnector;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.Paytm;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        // -------------------------------
        // Item Stock
        // -------------------------------
        #region Item Stock

        #region Item Stock > LARGE Query Result 

        public static async Task<List<StockAvailableModel>> Query_LargeQueryStock(string uid)
        {
            List<StockAvailableModel> stockOutput = new();
            // A null or empty uid returns a fresh empty list without touching the database or the
            // cache.
            if (string.IsNullOrEmpty(uid)) return stockOutput;

            lock (_liveStockCacheLock)
            {
                // A hit needs the same uid and the same host scope (both compared ordinally) and
                // an age below the TTL. The cached list instance itself is returned, so every
                // caller that hits the cache shares one object.
                if (_liveStockCacheRows != null &&
                    string.Equals(_liveStockCacheUid, uid, StringComparison.Ordinal) &&
                    string.Equals(_liveStockCacheScope, PelbevanPref.HostScopeKey, StringComparison.Ordinal) &&
                    DateTime.UtcNow - _liveStockCacheAtUtc < _liveStockCacheTtl)
                    return _liveStockCacheRows;
            }

            var LargeQuery = new LargeQueryModel();

            // role: uid_exact
            var query = $@"SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `StockIn`, `StockOut`, `StockInHold`, `StockOutHold` " +
                        $@"FROM ({LargeQuery.GenerateStockAvailableQuery(null, null)})x WHERE {PelbeVanDb.CollateUnicode("`UID`")} = '{PelbeVanDb.MEs(uid)}'";
            // Rows are streamed one at a time. The mapped stock fields are nullable, so the loop
            // below turns missing strings into empty strings and missing numbers into zero.
            await foreach (var s in PelbeVanDb.MySQLStreamAsync<Models.Sealed.StockAvailable>(query, r => new Models.Sealed.StockAvailable
            {
                Uid = r.GetString("UID"),
                LocId = r.GetString("LocId"),
                BatchId = r.GetString("BatchNo"),
                VariantId = r.GetString("VariantId"),
                StockIn = r.GetDouble("StockIn"),
                StockOut = r.GetDouble("StockOut"),
                StockInHold = r.GetDouble("StockInHold"),
                StockOutHold = r.GetDouble("StockOutHold"),
            }))
            {
                string locId = s.LocId ?? string.Empty;
                while (locId.StartsWith("LC_LC_")) locId = locId.Substring(3);
                stockOutput.Add(new StockAvailableModel
                {
                    UID = s.Uid ?? string.Empty,
                    Loc_id = locId,
                    Batch_id = s.BatchId ?? string.Empty,
                    Variant_id = s.VariantId ?? string.Empty,
                    Stock_in = s.StockIn ?? 0,
                    Stock_out = s.StockOut ?? 0,
                    Stock_in_hold = s.StockInHold ?? 0,
                    Stock_out_hold = s.StockOutHold ?? 0,
                });
            }

            // The lock is not held while the query runs, so concurrent cache misses each run the
            // query and whichever finishes last is the one stored.
            lock (_liveStockCacheLock)
            {
                _liveStockCacheUid = uid;
                _liveStockCacheScope = PelbevanPref.HostScopeKey;
                _liveStockCacheRows = stockOutput;
                _liveStockCacheAtUtc = DateTime.UtcNow;
            }

            return stockOutput;
        }

        #endregion

        #region Item Stock > Shopify Stock

        public static async void SetShopifyStockAsync()
        {
            // Fire-and-forget Shopify sync (non-blocking)
            // Only push if Shopify is fully configured AND enabled
            if (!SettingsModel._PelbevanSet.ecom.shopify.Enable || ItemsModel._itemList == null)
                return;

            // An item qualifies when its Shopify data has a non-blank id or an inventory item id.
            // Main items are later narrowed further to a positive inventory item id.
            try
            {
                // Find items with valid Shopify ID OR inventory_item_id
                var itemsWithShopify = ItemsModel._itemList.ItemSearchList
                    .Where(x => x?.Item?.moredetails?.ecom?.Shopify != null &&
                               (!string.IsNullOrWhiteSpace(x.Item.moredetails.ecom.Shopify.id) ||
                                x.Item.moredetails.ecom.Shopify.inventoryItemId.HasValue))
                    .ToList();

                if (itemsWithShopify.Count == 0)
                    return;

                int total = itemsWithShopify.Count;
                int current = 0;

                // Progress: notify Ecom UI before starting Shopify push
                PelbevanPref._runtime.AddProgressData("Shopify Stock", $"0/{total}");

                foreach (var item in itemsWithShopify)
                {
                    try
                    {
                        // Check if it's a SubItem (Variant) or Main Item
                        if (item.IsVariant)
                        {
                            // SubItem - handle per variant
                            var mainItem = item.Item;
                            // Variant inventory ids are looked up by the variant index as a
                            // string. A variant with no ids is skipped without advancing the
                            // counter, so progress can finish below total.
                            var shopifyList = GetShopifyInventoryItemIds(mainItem, item.Variant.VIdx.ToString());

                            if (shopifyList.Count == 0)
                                continue;

                            var stock = await GetCurrentStock(new ItemStockCheckMd(item.Item.uidx, VariantId: item.Variant.VIdx.ToString()));
                            // Floors fractional stock before sending, e.g. 7.9 becomes 7 and -0.5
                            // becomes -1.
                            int stockRounded = (int)Math.Floor(stock);

                            foreach (var invId in shopifyList)
                            {
                                // The success flag is discarded. Every inventory id linked to the
                                // variant gets the same quantity, and a failed push does not stop
                                // the loop.
                                _ = (await ShopifySyncHelper.UpdateStockAsync(inventoryItemId: invId, absoluteQuantity: stockRounded)).IsSuccess;
                            }
                        }
                        else
                        {
                            // Regular Main Item
                            var ecom = item.Item.moredetails?.ecom?.Shopify;
                            // A main item that has only a Shopify id and no positive inventory
                            // item id is counted as done but never pushed.
                            if (ecom?.inventoryItemId == null || ecom.inventoryItemId.Value <= 0)
                            {
                                current++;
                                continue;
                            }

                            var stock = await GetCurrentStock(item.Item.uidx);
                            int stockRounded = (int)Math.Floor(stock);

                            _ = (await ShopifySyncHelper.UpdateStockAsync(inventoryItemId: ecom.inventoryItemId.Value, absoluteQuantity: stockRounded)).IsSuccess;
                        }

                        current++;
                        PelbevanPref._runtime.AddProgressData("Shopify Stock", $"{current}/{total}");
                    }
                    catch (Exception)
                    {
                    }
                }

                // The final progress text reports the full total, whatever was skipped or failed
                // along the way.
                PelbevanPref._runtime.AddProgressData("Shopify Stock", $"Done ({total} items)");
            }
            catch (Exception)
            {
            }
        }

        #endregion
        
        #region Item Stock > Galnorio Stock

        /// <summary>
        /// Sets stock in Galnorio for the given items — bulk API with automatic chunking.
        /// </summary>
        /// <param name="stockUpdate">List of StockAvailableModel with Stock_in/Stock_out (as positive net or raw StockIn/StockOut depending on caller)</param>
        public static async void SetGalnorioStockAsync(List<StockAvailableModel> stockUpdate)
        {
            // Returns quietly when there is nothing to send, the channel is disabled, or no API
            // key is set.
            if (stockUpdate == null || stockUpdate.Count == 0) return;
            if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable) return;
            if (string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.galnorio.ApiKey)) return;

            try
            {
                var items = new List<GalnorioProductStockPushRequest>();
                foreach (var su in stockUpdate)
                {
                    if (string.IsNullOrWhiteSpace(su.UID)) continue;
                    // Each entry runs a linear search of the item list and takes the first item
                    // whose uidx matches.
                    var item = ItemsModel._itemList?.ItemList?.FirstOrDefault(x => x.uidx == su.UID);
                    var galnorio = item?.moredetails?.ecom?.Galnorio;
                    // Only items linked to a Galnorio id are sent. If none are linked, nothing is
                    // pushed.
                    if (galnorio?.id == null || string.IsNullOrWhiteSpace(galnorio.id)) continue;
                    // Stock_in and Stock_out are passed through exactly as the caller supplied
                    // them; no net value is computed here.
                    items.Add(new GalnorioProductStockPushRequest { PelbevanUid = su.UID, Stock_in = su.Stock_in, Stock_out = su.Stock_out });
                }
                if (items.Count == 0) return;

                const int chunkSize = 1000;
                for (int i = 0; i < items.Count; i += chunkSize)
                {
                    // With 2500 items, the chunks cover indexes 0–999, 1000–1999 and 2000–2499,
                    // because Min limits the last one to 500.
                    var chunk = items.GetRange(i, Math.Min(chunkSize, items.Count - i));
                    // The Ok flag is ignored. An exception in any chunk falls through to the outer
                    // catch, so the chunks after it are not sent.
                    _ = (await GalnorioHelper.BulkSetProductStockAsync(new GalnorioBulkProductStockPushRequest { Stocks = chunk })).Ok;
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
        #endregion
    }
}

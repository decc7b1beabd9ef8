using MySqlConnector;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System.Data;
using System.Globalization;

namespace ZendeRix.cs
{

    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// A stock row matches a search entry only when the UID matches ignoring case and the batch
        /// and variant both agree. An entry with no batch accepts only an empty batch id; otherwise
        /// the batch number must be equal, case-sensitive. An entry with no variant accepts only an
        /// empty variant id.
        /// </summary>
        private static bool ItemSearchEntryMatchesStockRow(ItemsSearchLibrary x, string uidx, string variantId, string variantCode, string batchId)
        {
            if (!string.Equals(x.UID, uidx, StringComparison.OrdinalIgnoreCase))
                return false;
            if (x.Batch == null)
            {
                if (!string.IsNullOrEmpty(batchId))
                    return false;
            }
            else if (x.Batch.BatchNo != batchId)
                return false;
            if (x.Variant != null)
            {
                string entryVid = x.Variant.VIdx.ToString();
                // A single-code variant accepts only rows without a code, and a multi-code variant
                // needs an equal code ignoring case. Any other variant accepts an empty code or an
                // equal one.
                if (x.Variant.SingleCode)
                    return entryVid == variantId && string.IsNullOrEmpty(variantCode);
                if (x.Variant.MultiCode)
                    return entryVid == variantId && string.Equals(x.Variant.VCode, variantCode, StringComparison.OrdinalIgnoreCase);
                return entryVid == variantId && (string.IsNullOrEmpty(variantCode) || string.Equals(x.Variant.VCode, variantCode, StringComparison.OrdinalIgnoreCase));
            }
            return string.IsNullOrEmpty(variantId);
        }

        /// <summary>
        /// When <see cref="PelbevanSettings.stockonbill"/> is enabled, overlays in-memory <see cref="ItemsMain.TempStockAvailable"/> totals onto search
        /// library rows (grouped by item UID; main occurrence gets merged forecast and in/out hold totals).
        /// </summary>
        public static void ApplyTempStockToSearchEntries(IEnumerable<ItemsSearchLibrary>? searchEntries)
        {
            if (!SettingsModel._PelbevanSet.stockonbill || searchEntries == null)
                return;

            foreach (var itemGroup in searchEntries
                         .Where(x => x != null && !string.IsNullOrEmpty(x.UID))
                         .GroupBy(x => x.UID!, StringComparer.Ordinal))
            {
                var item = ItemsModel._itemList.GetItemByUid(itemGroup.Key);
                if (item == null)
                    continue;

                var rows = itemGroup.ToList();
                // Every row of a known item is zeroed before the overlay, so its totals come only
                // from temp stock. An item with no TempStockAvailable ends with all zeros, while
                // rows whose UID is not in the item list keep their values.
                foreach (var row in rows)
                {
                    row.Stock = 0;
                    row.StockInHold = 0;
                    row.StockOutHold = 0;
                }

                var tempList = item.TempStockAvailable;
                if (tempList == null)
                    continue;

                foreach (var stock in tempList)
                {
                    string variantId = stock.Variant_id ?? string.Empty;
                    string variantCode = string.Empty;
                    // A variant id may carry a code after "✰". For example "12✰ABC" gives variant
                    // id "12" and code "ABC"; any parts after the second are ignored.
                    if (variantId.Contains("✰"))
                    {
                        var vars = variantId.Split("✰", StringSplitOptions.None);
                        variantId = vars[0];
                        if (vars.Length > 1)
                            variantCode = vars[1];
                    }

                    string batchId = stock.Batch_id ?? string.Empty;
                    // Only the first matching row gets each stock row's totals. Several stock rows
                    // matching the same entry add up on it, and unmatched stock rows are dropped.
                    var target = rows.FirstOrDefault(x =>
                        ItemSearchEntryMatchesStockRow(x, item.uidx, variantId, variantCode, batchId));

                    if (target != null)
                    {
                        target.Stock += stock.Stock_ForeCast;
                        target.StockInHold += stock.Stock_in_hold;
                        target.StockOutHold += stock.Stock_out_hold;
                    }
                }

                // On the main row, the hold totals are overwritten with the item-level totals,
                // replacing whatever the per-row loop added there.
                var mainRow = rows.FirstOrDefault(x => x.IsMain);
                if (mainRow != null)
                {
                    mainRow.MergedStock = item.TempStockForecast;
                    mainRow.StockInHold = item.TempStockAvailableStockInHold;
                    mainRow.StockOutHold = item.TempStockAvailableStockOutHold;
                }
            }
        }

        /// <summary>
        /// Apply stock changes from a list of orders.
        /// Each change is added to the stored stock in/out and hold totals.
        /// </summary>
        public static async Task UpdateStockAvailable(List<StockAvailableModel> stockUpdate)
        {
            if (stockUpdate is null || !stockUpdate.Any())
                return;

            string batchQuery = @" INSERT INTO `stock_available` (`uid`, `loc_id`, `variant_id`, `batch_id`, `stock_in`, `stock_out`, `stock_in_hold`, `stock_out_hold`, `last_updated`) VALUES ";
            List<string> values = new List<string>();

            // One timestamp is shared by every row in this batch.
            int time = PelbeVanHelper1.TimeToEpoch(DateTime.Now);

            foreach (var dbitem in stockUpdate)
            {
                var ploc = dbitem.Loc_id;
                // A doubled prefix loses its first three characters, for example "LC_LC_5" becomes
                // "LC_5".
                if (ploc.StartsWith("LC_LC_"))
                    ploc = ploc.Substring(3); // Remove the first 'LC' prefix if it exists
                // A variant id of "0" is stored as empty, so it lands on the same key as a row
                // without a variant.
                string vid = dbitem.Variant_id == "0" ? "" : dbitem.Variant_id;
                // Text values go through MEs before being quoted. The numbers are written into the
                // SQL as they are.
                values.Add($" ('{PelbeVanDb.MEs(dbitem.UID ?? "")}', '{PelbeVanDb.MEs(ploc)}', '{PelbeVanDb.MEs(vid ?? "")}', '{PelbeVanDb.MEs(dbitem.Batch_id ?? "")}', {dbitem.Stock_in}, {dbitem.Stock_out}, {dbitem.Stock_in_hold}, {dbitem.Stock_out_hold}, '{time}') ");
            }
            // On a duplicate key the values are added to the stored totals, so each model must
            // carry a change rather than an absolute level. Rows sharing a key within one batch
            // are applied one after another, so their changes accumulate. Only last_updated is
            // replaced.
            batchQuery += string.Join(", ", values) +
                " ON DUPLICATE KEY UPDATE `stock_in` = `stock_in` + VALUES(`stock_in`), `stock_out` = `stock_out` + VALUES(`stock_out`), `stock_in_hold` = `stock_in_hold` + VALUES(`stock_in_hold`), `stock_out_hold` = `stock_out_hold` + VALUES(`stock_out_hold`), `last_updated` = VALUES(`last_updated`);";
            // The write is awaited before any push starts. The pushes below are not awaited, so
            // the reloads at the end can run while they are still in progress.
            await PelbeVanDb.MySQLWorkAsync(batchQuery);

            PelbeVanCentralSyncHelper.UpdateCentralStock(stockUpdate);

            // Galnorio: push only the signed stock delta for this bill.
            PushStockDeltasToGalnorioAsync(stockUpdate);

            // Shopify: push absolute stock levels. Fire-and-forget so POS
            // checkout isn't slowed by external API calls.
            PushStockToShopifyAsync(stockUpdate);
            // These async void calls return at their first await and catch their own exceptions,
            // so a failing store never reaches the caller.
            PushStockToEvdavexAsync(stockUpdate);
            PushStockToPelneNexAsync(stockUpdate);
            if (stockUpdate != null)
                _ = DeliveryHeroSync.PushStockChangesAllAsync(stockUpdate.Select(s => s.UID).ToList());
            
            NordatiaStockReload();
            InvalidateLiveStockCache();
            RefreshItemStock(false);
        }

        /// <summary>
        /// Whole-catalogue Galnorio absolute stock refresh. Intentionally
        /// separate from bill-time delta sync.
        /// </summary>
        private static async void PushAbsoluteStockToGalnorioAsync()
        {
            if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable
                || string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.galnorio.ApiKey)
                || ItemsModel._itemList == null)
                return;

            try
            {
                var mapped = ItemsModel._itemList.ItemList
                    .Where(x => !string.IsNullOrWhiteSpace(x?.moredetails?.ecom?.Galnorio?.id))
                    .ToList();
                if (mapped.Count == 0)
                    return;

                List<GalnorioProductStockPushRequest> rows = new(mapped.Count);
                foreach (var item in mapped)
                {
                    // Stock is read one item at a time. An exception here or in a chunk push ends
                    // the whole refresh silently, leaving later chunks unsent.
                    double available = await GetCurrentStock(item.uidx);
                    rows.Add(new GalnorioProductStockPushRequest
                    {
                        PelbevanUid = item.uidx,
                        Stock = available
                    });
                }

                // Rows are sent in chunks of at most 1000, for example 2,350 rows go as 1000, 1000
                // and 350.
                const int batchSize = 1000;
                for (int start = 0; start < rows.Count; start += batchSize)
                {
                    List<GalnorioProductStockPushRequest> chunk = rows.GetRange(start, Math.Min(batchSize, rows.Count - start));
                    await GalnorioHelper.BulkSetProductStockAsync(new()
                    {
                        Stocks = chunk
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// For each item that has a Shopify ecom entry in its moredetails,
        /// push absolute stock quantity to Shopify. Runs fire-and-forget —
        /// push failures are swallowed and never block POS.
        /// Each mapped variant gets its own Shopify inventory push with its
        /// own current stock; otherwise the item-level inventory id is used.
        /// </summary>
        private static async void PushStockToShopifyAsync(List<StockAvailableModel>? stockUpdate)
        {
            if (stockUpdate == null || stockUpdate.Count == 0)
                return;

            if (!SettingsModel._PelbevanSet.ecom.shopify.Enable)
                return;

            if (ItemsModel._itemList == null)
                return;

            try
            {
                foreach (var s in stockUpdate)
                {
                    if (string.IsNullOrWhiteSpace(s.UID))
                        continue;

                    var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == s.UID);
                    if (item is null)
                        continue;

                    var shopifyIds = GetShopifyInventoryItemIds(item, s.Variant_id);
                    if (shopifyIds.Count == 0)
                        continue; // Not a Shopify item

                    // Stock is read for this row's variant, so each variant pushes its own level.
                    // An item listed in several rows is pushed once per row.
                    double available = await GetCurrentStock(new ItemStockCheckMd(s.UID, null, null, s.Variant_id));
                    // Shopify gets a whole number rounded down, for example 4.7 becomes 4 and -0.5
                    // becomes -1.
                    int qty = (int)Math.Floor(available);

                    foreach (var invItemId in shopifyIds)
                    {
                        await ShopifySyncHelper.UpdateStockAsync(invItemId, qty);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// For each item with an evdavex ecom entry, push its absolute stock
        /// quantity. Fire-and-forget. Mirrors PushStockToShopifyAsync.
        /// </summary>
        private static async void PushStockToEvdavexAsync(List<StockAvailableModel>? stockUpdate)
        {
            if (stockUpdate == null || stockUpdate.Count == 0)
                return;

            if (!SettingsModel._PelbevanSet.ecom.EvdavexEnable)
                return;

            if (ItemsModel._itemList == null)
                return;

            try
            {
                foreach (var s in stockUpdate)
                {
                    if (string.IsNullOrWhiteSpace(s.UID))
                        continue;
                    var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == s.UID);
                    if (item is null)
                        continue;

                    var evdavex = item.moredetails?.ecom?.Evdavex;
                    if (evdavex == null)
                        continue;

                    // A missing or non-positive Evdavex id counts as unmapped.
                    if (evdavex.IdInteger == null || evdavex.IdInteger <= 0)
                        continue; // not mapped

                    int productId = evdavex.IdInteger.Value;
                    // Evdavex gets the item-level stock and ignores the variant. An item listed
                    // in several rows is pushed once per row.
                    double available = await GetCurrentStock(item.uidx);

                    await EvdavexHelper.UpdateStockAsync(new EvdavexStockUpdateRequest {
                        BranchId = 1, ProductId = productId, StockWeightKg = available, Reason = "PelbeVan stock update" });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Push absolute stock levels for ALL Evdavex-mapped items. Manual only.
        /// </summary>
        public static async void PushAbsoluteStockToEvdavexAsync()
        {
            if (!SettingsModel._PelbevanSet.ecom.EvdavexEnable)
                return;

            if (ItemsModel._itemList == null)
                return;

            try
            {
                var mapped = ItemsModel._itemList.ItemList
                    .Where(x => x.moredetails?.ecom?.Evdavex?.IdInteger > 0)
                    .ToList();

                if (mapped.Count == 0)
                    return;

                int total = mapped.Count;
                int done = 0;
                // Progress is reported under one key per item. If an exception stops the loop, the
                // last count stays shown.
                PelbevanPref._runtime.AddProgressData("Evdavex Stock", $"0/{total}");

                foreach (var item in mapped)
                {
                    int productId = item.moredetails.ecom.Evdavex.IdInteger.Value;
                    double available = await GetCurrentStock(item.uidx);

                    await EvdavexHelper.UpdateStockAsync(new EvdavexStockUpdateRequest {
                        BranchId = 1, ProductId = productId, StockWeightKg = available, Reason = "PelbeVan absolute stock sync" });
                    done++;
                    PelbevanPref._runtime.AddProgressData("Evdavex Stock", $"{done}/{total}");
                }
                PelbevanPref._runtime.AddProgressData("Evdavex Stock", $"Done ({total} items)");
            }
            catch (Exception)
            {
            }
        }

        private static async void PushStockToPelneNexAsync(List<StockAvailableModel>? stockUpdate)
        {
            if (stockUpdate == null || stockUpdate.Count == 0 || ItemsModel._itemList == null)
                return;
            if (!SettingsModel._PelbevanSet.ecom.pelneNex.AutoPushStock || !PelneNexSync.Active)
                return;

            try
            {
                // UIDs are de-duplicated so each item is pushed once, and only as a change
                // (absolute: false).
                var uids = stockUpdate.Select(s => s.UID).Where(u => !string.IsNullOrWhiteSpace(u)).ToHashSet();
                var items = ItemsModel._itemList.ItemList.Where(x => uids.Contains(x.uidx));
                await PelneNexSync.PushStockAsync(items, absolute: false);
            }
            catch (Exception)
            {
            }
        }

        public static async void PushAbsoluteStockToPelneNexAsync()
        {
            if (ItemsModel._itemList == null)
                return;
            if (!SettingsModel._PelbevanSet.ecom.pelneNex.AutoPushStock || !PelneNexSync.Active)
                return;

            try
            {
                await PelneNexSync.PushStockAsync(ItemsModel._itemList.ItemList.ToList(), absolute: true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shopify ids for a stock row: variant stock-details mapping when Variant_id is set,
        /// else item-level Shopify inventory id.
        /// </summary>
        private static List<long> GetShopifyInventoryItemIds(ItemsMain item, string? variantId)
        {
            var ids = new List<long>();
            var shopify = item.moredetails?.ecom?.Shopify;
            if (shopify == null)
                return ids;

            // A variant mapping is used only when its idx text equals the variant id and its
            // inventory id is positive. Otherwise the item-level id is used, so at most one id is
            // returned.
            if (!string.IsNullOrWhiteSpace(variantId))
            {
                var variant = item.moredetails?.itemVariant?.Variants?
                    .FirstOrDefault(v => v.idx.ToString() == variantId && v.ShopifyInventoryItemId > 0);
                if (variant != null)
                {
                    ids.Add(variant.ShopifyInventoryItemId);
                    return ids;
                }
            }

            if (shopify.inventoryItemId is > 0)
                ids.Add(shopify.inventoryItemId.Value);

            return ids;
        }

        /// <summary>
        /// The item-level id comes first, followed by each positive variant id not already listed.
        /// </summary>
        private static List<long> GetAllShopifyInventoryItemIds(ItemsMain item)
        {
            var ids = new List<long>();
            var shopify = item.moredetails?.ecom?.Shopify;
            if (shopify == null)
                return ids;

            if (shopify.inventoryItemId is > 0)
                ids.Add(shopify.inventoryItemId.Value);

            foreach (var variant in item.moredetails?.itemVariant?.Variants ?? new())
            {
                if (variant.ShopifyInventoryItemId > 0 && !ids.Contains(variant.ShopifyInventoryItemId))
                    ids.Add(variant.ShopifyInventoryItemId);
            }

            return ids;
        }

        public static async Task LoadStockAvailable()
        {
            string stockAvailableQuery = " SELECT * FROM stock_available ";
            // The list is cleared first so it holds only rows from this read. The hold columns are
            // not loaded.
            ItemsModel._stockAvailable.StockAvailable.Clear();
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(stockAvailableQuery, a =>
            {
                return new StockAvailable
                {
                    BatchId = a.GetString("batch_id"),
                    LocId = a.GetString("loc_id"),
                    StockIn = a.GetDouble("stock_in"),
                    StockOut = a.GetDouble("stock_out"),
                    Uid = a.GetString("uid"),
                    VariantId = a.GetString("variant_id")
                };
            }))
            {
                ItemsModel._stockAvailable.AddStockAvailable(new StockAvailableModel
                {
                    Batch_id = r.BatchId ?? string.Empty,
                    Loc_id = r.LocId ?? string.Empty,
                    Stock_in = r.StockIn ?? 0,
                    Stock_out = r.StockOut ?? 0,
                    UID = r.Uid ?? string.Empty,
                    Variant_id = r.VariantId ?? string.Empty
                });
            }
        }

        public static void NoteItemsChangedElsewhere(long oldestLastUpdated, IEnumerable<string> deletedUids)
        {
            // Pull the watermark back so the next incremental load includes
            // rows updated elsewhere.
            if (oldestLastUpdated > 0 && oldestLastUpdated - 1 < _currentLastItemTime)
            {
                // One second of slack before the oldest reported change.
                _currentLastItemTime = (int)Math.Max(0L, oldestLastUpdated - 1);
            }

            bool changed = false;
            foreach (var uid in deletedUids)
                changed |= ItemsModel._itemList.RemoveItemList(ItemsModel._itemList.GetItemByUid(uid));
            // The active list is reloaded only when at least one item was actually removed.
            if (changed)
                ItemsModel._itemList.ReloadItemListActive();
        }

        /// <summary>
        /// Resets the incremental load watermarks so the next load fully
        /// re-reads items/stock_available.
        /// </summary>
        public static void ResetIncrementalLoadWatermarks()
        {
            _currentLastItemTime = 0;
            _currentLastStockTime = 0;
        }

        /// <summary>
        /// Maps an items row; a NULL moredetails becomes {}.
        /// </summary>
        private static Items MapItemRow(MySqlDataReader r)
        {
            // Only expdate, mfgdate, printer, printer_id, moredetails and last_updated are checked
            // for NULL. last_updated is truncated to a whole number, for example "12.7" becomes
            // "12", and unparseable text becomes "0".
            Items item = new()
            {
                UID = r.GetString("UID"),
                Name = r.GetString("Name"),
                Quantityin = r.GetString("Quantityin"),
                Category = r.GetString("Category"),
                BuyingPrice = r.GetDouble("BuyingPrice"),
                SellingPrice = r.GetDouble("SellingPrice"),
                VAT = r.GetDouble("VAT"),
                Disc = r.GetDouble("Disc"),
                Supplier = r.GetString("Supplier"),
                ReorderLevel = r.GetDouble("ReorderLevel"),
                Location = r.GetString("Location"),
                Description = r.GetString("Description"),
                Code = r.GetString("code"),
                MRP = r.GetDouble("MRP"),
                I = r.GetString("i"),
                Size = r.GetString("size"),
                Company = r.GetString("company"),
                Brand = r.GetString("Brand"),
                Bundle = r.GetDouble("bundle"),
                NameAli = r.GetString("NameAli"),
                BuyingPriceCtn = r.GetDouble("BuyingPriceCtn"),
                CodeAdv = r.GetString("CodeAdv"),
                Commission = r.GetDouble("Commission"),
                Cost = r.GetDouble("cost"),
                Expdate = r.IsDBNull("expdate") ? "" : (r["expdate"]?.ToString() ?? ""),
                Main = r.GetString("main"),
                Maxstock = r.GetDouble("maxstock"),
                Mfgdate = r.IsDBNull("mfgdate") ? "" : (r["mfgdate"]?.ToString() ?? ""),
                Plocation = r.GetString("plocation"),
                Point = r.GetDouble("point"),
                Porc = r.GetString("porc"),
                SellingPrice1 = r.GetDouble("SellingPrice1"),
                SellingPrice2 = r.GetDouble("SellingPrice2"),
                SellingPriceCtn = r.GetDouble("SellingPriceCtn"),
                Sub = r.GetString("sub"),
                Plu = r.GetString("plu"),
                V = r.GetString("v"),
                W = r.GetString("w"),
                Verify = r.GetString("verify"),
                LastUpdated = r.IsDBNull("last_updated")
                    ? "0"
                    : (double.TryParse(r["last_updated"]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var lu) ? Math.Truncate(lu).ToString("0") : "0"),
                MaxDisc = r.GetDouble("MaxDisc"),
                Parentid = r.GetString("parentid"),
                Veriation = r.GetString("veriation"),
                Printer = r.IsDBNull("printer") ? "" : r.GetString("printer"),
                PrinterId = r.IsDBNull("printer_id") ? "" : r.GetString("printer_id"),
                MoredetailsJson = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails"),
                IsSale = r.GetString("isSale")
            };
            return item;
        }

        public static async Task<int> ItemCountAsync(bool forceRefresh = false)
        {
            // The count is reused for one minute. A negative cache value means no count has been
            // taken yet.
            if (!forceRefresh && _itemCountCache >= 0 && DateTime.UtcNow - _itemCountTakenAt < TimeSpan.FromMinutes(1))
                return _itemCountCache;

            var countQuery = @"SELECT COUNT(`UID`) FROM `items`;";
            int d = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(countQuery));
            _itemCountCache = d;
            _itemCountTakenAt = DateTime.UtcNow;
            return d;
        }

        /// <summary>
        /// Ranks DB candidates relevance-first so the best match is always visible:
        /// prefix → contains → other → blank. Natural order of the sort key, then name, breaks ties.
        /// Unknown sort modes return the list unsorted.
        /// </summary>
        public static List<ItemsMain> SortItemsMainSearchResults(IList<ItemsMain>? list, string? searchKey, string? sortMode)
        {
            // Lists of zero or one item come back as a new list.
            if (list == null || list.Count <= 1)
                return list?.ToList() ?? new List<ItemsMain>();

            // A null mode defaults to "uid". Matching is case-sensitive, so "Name" counts as
            // unknown.
            string mode = (sortMode ?? "uid").Trim();
            Func<ItemsMain, string>? key = mode switch
            {
                "name" => x => x.Name ?? "",
                "barcode" => x => x.code ?? "",
                "uid" => x => x.UID ?? "",
                _ => null,
            };
            // An unknown mode may return the very List passed in rather than a copy.
            if (key == null)
                return list as List<ItemsMain> ?? list.ToList();

            var natural = NaturalStringComparer.Instance;
            string term = (searchKey ?? "").Trim();
            return list
                .OrderBy(x =>
                {
                    // Blank keys rank last even when there is no search term. For term "ab": "abc"
                    // ranks 0, "xab" ranks 1, "xy" ranks 2 and "" ranks 3. With an empty term,
                    // every non-blank key ranks 0 and the natural order decides.
                    string k = key(x);
                    if (string.IsNullOrWhiteSpace(k))
                        return 3;
                    if (term.Length == 0 || k.StartsWith(term, StringComparison.OrdinalIgnoreCase))
                        return 0;
                    if (k.Contains(term, StringComparison.OrdinalIgnoreCase))
                        return 1;
                    return 2;
                })
                .ThenBy(key, natural)
                .ThenBy(x => x.Name ?? "", natural)
                .ToList();
        }

        /// <summary>
        /// Full-field item search WHERE clause (OR across every searchable column). Empty when no search text.
        /// </summary>
        public static string BuildItemTextSearchWhere(string? searchKey)
        {
            if (string.IsNullOrWhiteSpace(searchKey))
                return string.Empty;
            var escaped = PelbeVanDb.MEs(searchKey.Trim());
            // The trimmed text is matched anywhere in the column, for example " tea " becomes
            // '%tea%'.
            var pattern = "'%" + escaped + "%'";
            // COALESCE turns NULL columns into empty text so they simply fail to match. The JSON
            // paths are only searched where moredetails is valid JSON.
            return $"(COALESCE(`Name`,'') LIKE {pattern} OR COALESCE(`UID`,'') LIKE {pattern} OR COALESCE(`code`,'') LIKE {pattern} OR COALESCE(`size`,'') LIKE {pattern} OR COALESCE(`Description`,'') LIKE {pattern} OR (JSON_VALID(`moredetails`) AND (" +
                   $" COALESCE(`moredetails`->>'$.StockDetails.Part','') LIKE {pattern} OR COALESCE(`moredetails`->>'$.StockDetails.ArticleNo','') LIKE {pattern} OR COALESCE(`moredetails`->>'$.CentralSyncId','') LIKE {pattern})))";
        }
    }
}

/*
 * Rebuilds cached item data from the database. RefreshItemList reads the category and
 * main-category settings, collects the entries flagged PosOff and takes them out of the shared POS
 * category menu. RefreshItemStock streams grouped stock totals and matches each result row to a
 * search-list row by UID, variant and batch. It then writes per-row and per-UID summed figures
 * back onto those rows. Both work on the static ItemsModel caches: RefreshItemList does nothing
 * until the item list and category cache exist, while RefreshItemStock reads ItemsModel._itemList
 * without a null check. OnPluralAddExtra adds an item through the view model and then readies the
 * next spreadsheet row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Stock;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// Refreshes the in-memory item list and category caches from the database.
        /// </summary>
        public static async Task RefreshItemList()
        {
            // Both caches must already exist; otherwise nothing is loaded, removed or restored.
            if (ItemsModel._itemList != null && ItemsModel._itemCategory != null)
            {
                // Load full POS off dept set once, then filter per-row in memory.
                var posOffDepts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A NULL moredetails column is read as "{}", so it still passes the JSON check
                // instead of being treated as invalid text.
                await foreach (var (dept, moreDetailsJson) in PelbeVanDb.MySQLStreamAsync(
                                   "SELECT `Category`, `moredetails` FROM `category`;",
                                   r => (
                                       r.GetString("Category"),
                                       r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails"))))
                {
                    // Text that is not valid JSON gives null settings, and the null-conditional
                    // test below then counts the entry as not switched off.
                    var deptMore = ZendeRixHelper.IsValidJson(moreDetailsJson)
                        ? JsonConvert.DeserializeObject<ItemsModel.CategoryMoreDetails>(moreDetailsJson)
                        : null;
                    if (deptMore?.PosOff == true && !string.IsNullOrEmpty(dept))
                        posOffDepts.Add(dept);
                }

                var posOffMains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await foreach (var (dept, main, moreDetailsJson) in PelbeVanDb.MySQLStreamAsync(
                                   "SELECT `category`, `main`, `moredetails` FROM `maincat`;",
                                   r => (
                                       r.GetString("main"),
                                       r.GetString("category"),
                                       r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails"))))
                {
                    var mainMore = ZendeRixHelper.IsValidJson(moreDetailsJson)
                        ? JsonConvert.DeserializeObject<ItemsModel.CategoryMoreDetails>(moreDetailsJson)
                        : null;
                    // A key is stored only when both names are non-empty, so no key here can end
                    // in a bare separator.
                    if (mainMore?.PosOff == true && !string.IsNullOrEmpty(dept) && !string.IsNullOrEmpty(main))
                        posOffMains.Add($"{dept}\u001f{main}");
                }

                // The removal path runs only when at least one cached item falls under a
                // switched-off department or name pair; the Where below repeats the same test.
                if (ItemsModel._itemList.ItemList.Any(x => posOffDepts.Contains(x.Category)
                                                           || posOffMains.Contains($"{x.Category}\u001f{x.MainCategory}")))
                {
                    await ItemsModel._itemCategory.RestoreRestaurantPosCategoryOrderAsync(); // an empty menu is built first, so the hidden tiles are taken out of it
                    // One Remove call per distinct item category, each with a newly built
                    // top-level itemCategory; whether it finds an entry depends on how
                    // itemCategory compares for equality.
                    ItemsModel._itemList.ItemList
                        .Where(x => posOffDepts.Contains(x.Category)
                                    || posOffMains.Contains($"{x.Category}\u001f{x.MainCategory}"))
                        .DistinctBy(x => x.Category).All(x => ItemsModel._itemCategory.Data.Remove(new ItemsModel.itemCategory() { Index = 0, Category = x.Category, MainCategory = null, IsMain = true, Active = false, NavIndex = 0 }));
                    ItemsModel._itemCategory.Data.Remove(x => posOffDepts.Contains(x.Category));
                }
                else
                {
                    // With nothing hidden, the category data is emptied, so the restore call below
                    // starts from an empty list.
                    ItemsModel._itemCategory.Data.Clear();
                }

                // Runs on both branches; in the first it comes after the removals.
                await ItemsModel._itemCategory.RestoreRestaurantPosCategoryOrderAsync();
            }
        }

        /// <summary>
        /// Recalculates stock totals for search-library rows from the active networked database.
        /// Pulls every stock-actual row in one streamed query.
        /// </summary>
        public static async Task RefreshItemStock()
        {
            // Read once; the maps below key on these same row objects, and the final loop writes
            // back into them.
            var searchList = ItemsModel._itemList.ItemSearchList;

            // Build the lookup maps off the UI thread.
            var (stockMap, inHandMap, outHandMap, byUid) = await Task.Run(() =>
            {
                return (
                    new Dictionary<ItemsSearchLibrary, double>(),
                    new Dictionary<ItemsSearchLibrary, double>(),
                    new Dictionary<ItemsSearchLibrary, double>(),
                    searchList.GroupBy(x => x.UID, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase));
            }).ConfigureAwait(false);
            StartupProfiler.Mark("RefreshItemStock: index search list", $"{searchList.Count} rows");

            var largeQuery = new LargeQueryModel();
            // Sums per UID, variant and batch; each CASE turns '' into NULL, so empty and NULL ids
            // fall into one group. For example, In 10, Out 4, InHold 2 and OutHold 1 give
            // stock_actual (10−4)+(2−1) = 7.
            var outputFields = $"SELECT `UID` AS `uid`, `VariantId` AS `variant_id`, `BatchNo` AS `batch_id`, " +
                               $"SUM(`StockInHold`) AS `stock_in_hold`, SUM(`StockOutHold`) AS `stock_out_hold`, " +
                               $"SUM((`StockIn` - `StockOut`) + (`StockInHold` - `StockOutHold`)) AS `stock_actual` " +
                               $"FROM ({largeQuery.GenerateStockAvailableQuery(null, null, false)}) x " +
                               $"WHERE {BranchLocCond("x.`LocId`")} " +
                               $"GROUP BY `UID`, " +
                               $"CASE WHEN `VariantId` = '' THEN NULL ELSE `VariantId` END, " +
                               $"CASE WHEN `BatchNo` = '' THEN NULL ELSE `BatchNo` END;";

            var refreshedUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(outputFields, r => new StockActualRow
                           {
                               Uid = r.IsDBNull("uid") ? string.Empty : r.GetString("uid"),
                               VariantId = r.IsDBNull("variant_id") ? string.Empty : r.GetString("variant_id"),
                               BatchId = r.IsDBNull("batch_id") ? string.Empty : r.GetString("batch_id"),
                               StockActual = (r["stock_actual"]?.ToString() ?? "0").ToDouble(),
                               StockInHold = (r["stock_in_hold"]?.ToString() ?? "0").ToDouble(),
                               StockOutHold = (r["stock_out_hold"]?.ToString() ?? "0").ToDouble()
                           }))
            {
                // A row with no UID cannot be matched, so it is skipped and not counted as
                // refreshed.
                var uid = row.Uid ?? string.Empty;
                if (string.IsNullOrEmpty(uid)) continue;

                var rawVariant = row.VariantId ?? string.Empty;
                var rawBatch = row.BatchId ?? string.Empty;
                var actual = row.StockActual;
                var isSmoc = string.Empty;
                // A multi-code variant id holds the index and the code around ✰: "2✰XL" gives
                // index "2" and code "XL". An id without ✰ leaves the code empty.
                if (rawVariant.Contains("✰"))
                {
                    var splits = rawVariant.Split("✰", StringSplitOptions.None);
                    rawVariant = splits[0];
                    isSmoc = splits[1];
                }

                ItemsSearchLibrary? target = null;
                if (byUid.TryGetValue(uid, out var candidates))
                {
                    // The first candidate that passes both the variant and the batch rules wins;
                    // later candidates are not checked.
                    foreach (var cand in candidates)
                    {
                        // Match variant:
                        //  • SingleCode variant → numeric variant index
                        //  • MultiCode variant → variant index + code after ✰
                        //  • non-variant item → empty variant id
                        var candVar = cand.Variant;
                        if (candVar != null)
                        {
                            if (candVar.SingleCode && candVar.VIdx.ToString() == rawVariant) { /* match */ }
                            else if (candVar.MultiCode && candVar.VIdx.ToString() == rawVariant &&
                                     candVar.VCode == isSmoc) { /* match */ }
                            else continue;
                        }
                        else if (!string.IsNullOrEmpty(rawVariant)) continue;

                        // Match batch.
                        if (cand.Batch is { } bm && bm.BatchNo != rawBatch) continue;
                        // Batch rule: a batched row needs the same batch number, and an unbatched
                        // row needs an empty batch id.
                        if (cand.Batch is null && !string.IsNullOrEmpty(rawBatch)) continue;

                        target = cand;
                        break;
                    }
                }

                // When no row matches, these figures are dropped, but the UID is still recorded
                // below.
                if (target != null)
                {
                    // If several result rows resolve to the same search row, its stock and its
                    // held amounts keep the sum.
                    stockMap[target] = stockMap.GetValueOrDefault(target) + actual;
                    inHandMap[target] = inHandMap.GetValueOrDefault(target) + row.StockInHold;
                    outHandMap[target] = outHandMap.GetValueOrDefault(target) + row.StockOutHold;
                }

                // Recorded even without a match, so the UID's main row still gets merged totals,
                // which may be zero.
                refreshedUids.Add(uid);
            }

            // Sum each UID's variants onto its main search row.
            StartupProfiler.Mark("RefreshItemStock: apply stock rows", $"{refreshedUids.Count} uids");
            var mergedStockMap = new Dictionary<ItemsSearchLibrary, double>();
            var mergedInHandMap = new Dictionary<ItemsSearchLibrary, double>();
            var mergedOutHandMap = new Dictionary<ItemsSearchLibrary, double>();
            // For each UID, the stock of every row is summed onto its first IsMain row. For
            // example, variant rows holding 3 and 5 give the main row a MergedStock of 8. If a UID
            // has no IsMain row, its totals are not kept.
            foreach (var uid in refreshedUids)
            {
                if (!byUid.TryGetValue(uid, out var variantRows)) continue;

                double mergedStock = 0, mergedInHand = 0, mergedOutHand = 0;
                ItemsSearchLibrary? mainRow = null;
                foreach (var v in variantRows)
                {
                    mergedStock += stockMap.GetValueOrDefault(v);
                    mergedInHand += inHandMap.GetValueOrDefault(v);
                    mergedOutHand += outHandMap.GetValueOrDefault(v);
                    if (mainRow == null && v.IsMain) mainRow = v;
                }
                if (mainRow != null)
                {
                    mergedStockMap[mainRow] = mergedStock;
                    mergedInHandMap[mainRow] = mergedInHand;
                    mergedOutHandMap[mainRow] = mergedOutHand;
                }
            }

            // Every row is overwritten, so a row with no result this time gets 0 rather than
            // keeping its old stock.
            foreach (var row in searchList)
            {
                row.Stock = stockMap.GetValueOrDefault(row);
                // A main row keeps its own Stock but takes the summed held amounts; every other
                // row gets its own held amounts and a MergedStock of 0.
                if (mergedStockMap.TryGetValue(row, out var merged))
                {
                    row.MergedStock = merged;
                    row.StockInHold = mergedInHandMap.GetValueOrDefault(row);
                    row.StockOutHold = mergedOutHandMap.GetValueOrDefault(row);
                }
                else
                {
                    row.MergedStock = 0;
                    row.StockInHold = inHandMap.GetValueOrDefault(row);
                    row.StockOutHold = outHandMap.GetValueOrDefault(row);
                }
            }

            StartupProfiler.Mark("RefreshItemStock: merged totals");
            StartupProfiler.Flush();
        }

        /// <summary>
        /// Holds one streamed result row; NULL columns are already replaced by empty text before it
        /// is built.
        /// </summary>
        private readonly struct StockActualRow
        {
            public string Uid { get; init; }
            public string VariantId { get; init; }
            public string BatchId { get; init; }
            public double StockActual { get; init; }
            public double StockInHold { get; init; }
            public double StockOutHold { get; init; }
        }

        /// <summary>
        /// The add result is discarded. The next row is then readied at index VM.CountItemsToCheck
        /// with isSingular false, and the method returns true only on Savestate.Success.
        /// </summary>
        public static async Task<bool> OnPluralAddExtra(ItemsMain _ItemMain, ItemsMasterVM VM)
        {
            _ = await VM.HandleItemAdd(_ItemMain);
            var readyRow = await VM.SpreadSheetRowReady(isSingular: false, nextSpreadsheetRow: VM.CountItemsToCheck);
            return readyRow == Savestate.Success;
        }
    }
}

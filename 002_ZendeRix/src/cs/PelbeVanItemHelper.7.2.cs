using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Stock;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// Updates stock for every item in ItemSearchList using one combined query.
        /// </summary>
        public static async Task RefreshItemStock()
        {
            var itemSearches = ItemsModel._itemList.ItemSearchList;
            var rawStock = new Dictionary<ItemsSearchLibrary, double>();
            var stockInHold = new Dictionary<ItemsSearchLibrary, double>();
            var stockOutHold = new Dictionary<ItemsSearchLibrary, double>();

            // Every entry starts at zero, so entries with no stock row end at 0 rather than
            // keeping an earlier value.
            foreach (var itemSearch in itemSearches)
            {
                rawStock[itemSearch] = 0;
                stockInHold[itemSearch] = 0;
                stockOutHold[itemSearch] = 0;
            }

            var rowMatchesByUid = new Dictionary<string, List<ItemsSearchLibrary>>(StringComparer.Ordinal);
            foreach (var itemSearch in itemSearches)
            {
                // Entries without a UID are never indexed, so no stock row can reach them.
                if (string.IsNullOrEmpty(itemSearch.UID))
                    continue;

                if (!rowMatchesByUid.TryGetValue(itemSearch.UID, out var matches))
                {
                    matches = new List<ItemsSearchLibrary>();
                    rowMatchesByUid[itemSearch.UID] = matches;
                }
                matches.Add(itemSearch);
            }
            StartupProfiler.Mark("RefreshItemStock: index search list", $"{itemSearches.Count} rows");

            var ldm = new LargeQueryModel();
            // Empty and NULL variant or batch ids fall into the same group. Actual stock is (in -
            // out) + (in hold - out hold).
            var stockQuery =
                $"SELECT `UID` AS `uid`, `VariantId` AS `variant_id`, `BatchNo` AS `batch_id`, " +
                $"SUM(`StockInHold`) AS `stock_in_hold`, SUM(`StockOutHold`) AS `stock_out_hold`, " +
                $"SUM((`StockIn` - `StockOut`) + (`StockInHold` - `StockOutHold`)) AS `stock_actual` " +
                $"FROM ({ldm.GenerateStockAvailableQuery()}) x " +
                $"GROUP BY `UID`, " +
                $"CASE WHEN `VariantId` = '' THEN NULL ELSE `VariantId` END, " +
                $"CASE WHEN `BatchNo` = '' THEN NULL ELSE `BatchNo` END;";

            var uidsWithStockRow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await foreach (var stockRow in PelbeVanDb.MySQLStreamAsync<StockActualRow>(
                stockQuery,
                r => new StockActualRow
                {
                    Uid = r.IsDBNull("uid") ? string.Empty : r.GetString("uid"),
                    VariantId = r.IsDBNull("variant_id") ? string.Empty : r.GetString("variant_id"),
                    BatchId = r.IsDBNull("batch_id") ? string.Empty : r.GetString("batch_id"),
                    StockActual = ZendeRixHelper.ToDouble(r["stock_actual"]?.ToString() ?? "0"),
                    StockInHold = ZendeRixHelper.ToDouble(r["stock_in_hold"]?.ToString() ?? "0"),
                    StockOutHold = ZendeRixHelper.ToDouble(r["stock_out_hold"]?.ToString() ?? "0")
                }))
            {
                string uid = stockRow.Uid ?? string.Empty;
                if (string.IsNullOrEmpty(uid))
                    continue;

                string variantId = stockRow.VariantId ?? string.Empty;
                string batchId = stockRow.BatchId ?? string.Empty;
                double stockActual = stockRow.StockActual;

                string vcode = "";
                // Variant ids may arrive as index✰code. Only the first two parts are used.
                if (variantId.Contains("✰"))
                {
                    var parts = variantId.Split("✰");
                    variantId = parts[0];
                    vcode = parts[1];
                }

                ItemsSearchLibrary? matched = null;
                if (rowMatchesByUid.TryGetValue(uid, out var searches))
                {
                    foreach (var c in searches)
                    {
                        // A single-code variant matches on its index alone, a multi-code variant
                        // also needs the code after the ✰, and an entry with no variant takes only
                        // rows whose variant id is empty. The first entry that fits wins.
                        if ((c.Variant != null && c.Variant.SingleCode && c.Variant?.VIdx.ToString() == variantId) ||
                            (c.Variant != null && c.Variant.MultiCode && c.Variant?.VIdx.ToString() == variantId && c.Variant.VCode == vcode) ||
                            (c.Variant == null && string.IsNullOrEmpty(variantId)))
                        {
                            // The batch must equal the row's batch number, or the entry has no
                            // batch and the row's batch is empty.
                            if (c.Batch != null && c.Batch?.BatchNo == batchId ||
                                (c.Batch == null && string.IsNullOrEmpty(batchId)))
                            {
                                matched = c;
                                break;
                            }
                        }
                    }
                }

                if (matched != null)
                {
                    // A later row for the same entry replaces its stock but adds to its hold
                    // totals.
                    rawStock[matched] = stockActual;
                    stockInHold[matched] = stockInHold.GetValueOrDefault(matched) + stockRow.StockInHold;
                    stockOutHold[matched] = stockOutHold.GetValueOrDefault(matched) + stockRow.StockOutHold;
                }
                // The uid is recorded even when no entry matched, so its merged total is still
                // worked out below.
                uidsWithStockRow.Add(uid);
            }
            StartupProfiler.Mark("RefreshItemStock: apply stock rows", $"{uidsWithStockRow.Count} uids");

            var mergedStock = new Dictionary<ItemsSearchLibrary, double>();
            var mergedStockInHold = new Dictionary<ItemsSearchLibrary, double>();
            var mergedStockOutHold = new Dictionary<ItemsSearchLibrary, double>();

            // Stock of all entries sharing a uid is summed onto the first IsMain entry. For
            // example, entries with 3 and 5 give the main one 8. If no entry is main, no merged
            // total is kept for that uid.
            foreach (var uid in uidsWithStockRow)
            {
                if (!rowMatchesByUid.TryGetValue(uid, out var matches))
                    continue;

                ItemsSearchLibrary? representative = null;
                double uidStock = 0, uidInHold = 0, uidOutHold = 0;

                foreach (var match in matches)
                {
                    uidStock   += rawStock.GetValueOrDefault(match);
                    uidInHold  += stockInHold.GetValueOrDefault(match);
                    uidOutHold += stockOutHold.GetValueOrDefault(match);
                    if (representative == null && match.IsMain)
                        representative = match;
                }

                if (representative != null)
                {
                    mergedStock[representative]     = uidStock;
                    mergedStockInHold[representative]  = uidInHold;
                    mergedStockOutHold[representative] = uidOutHold;
                }
            }

            // Stock always stays the entry's own figure. Only the representative shows merged
            // holds; every other entry gets MergedStock 0 and keeps its own holds.
            foreach (var itemSearch in itemSearches)
            {
                itemSearch.Stock = rawStock.GetValueOrDefault(itemSearch);
                if (mergedStock.TryGetValue(itemSearch, out var mergedTotal))
                {
                    itemSearch.MergedStock  = mergedTotal;
                    itemSearch.StockInHold  = mergedStockInHold.GetValueOrDefault(itemSearch);
                    itemSearch.StockOutHold = mergedStockOutHold.GetValueOrDefault(itemSearch);
                }
                else
                {
                    itemSearch.MergedStock  = 0;
                    itemSearch.StockInHold  = stockInHold.GetValueOrDefault(itemSearch);
                    itemSearch.StockOutHold = stockOutHold.GetValueOrDefault(itemSearch);
                }
            }
            StartupProfiler.Mark("RefreshItemStock: merged totals");
            StartupProfiler.Flush();
        }

        /// <summary>
        /// Validates and prepares the item (name, unit, packing price, production type,
        /// ecommerce category, codes, UoM), then either flags an inventory change or
        /// syncs the item centrally and updates or inserts it.
        /// Shows the success or failure popup itself.
        /// Returns true on success; false on any validation/persistence failure (message already shown).
        /// </summary>
        public static async Task<bool> ApplySaveTransactionAsync(ItemsMain _ItemMain, ItemsMasterVM VM)
        {
            try
            {
                // Production mfg and exp dates are cleared on every save.
                if (_ItemMain.moredetails?.production != null)
                {
                    _ItemMain.moredetails.production.mfg = null;
                    _ItemMain.moredetails.production.exp = null;
                }

                if (!string.IsNullOrEmpty(_ItemMain.moredetails.Mfg.expdate1))
                {
                    _ = _ItemMain.moredetails.Mfg.expdate1;
                }
                if (!string.IsNullOrEmpty(_ItemMain.moredetails.Mfg.expdate1_Copy))
                {
                    _ = _ItemMain.moredetails.Mfg.expdate1_Copy;
                }

                // A zero MRP takes the selling price with tax.
                if (_ItemMain.MRP == 0)
                {
                    _ItemMain.MRP = _ItemMain.SellingPriceWtax;
                }

                // The steps above have already changed the item, even if the name check rejects
                // it.
                _ItemMain.Name = _ItemMain.Name?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(_ItemMain.Name))
                {
                    await MessageBox2.GetService().ShowMD("Item Name Should not be Empty", "Item Name", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                    return false;
                }

                if (string.IsNullOrEmpty(_ItemMain.Quantityin))
                {
                    _ItemMain.Quantityin = "NOS";
                }

                // Cess counts as 0 when the extra details are missing.
                _ItemMain.moredetails.SetPackingPrice(VM.SCatTemp.Price1, _ItemMain.VAT, _ItemMain.moredetails.moreDetials?.Cess ?? 0);

                // Pre-production entries turn the item into a production item, unless it is an
                // on-demand product.
                if (_ItemMain.moredetails.production != null && _ItemMain.moredetails.production.prePrd.Any() &&
                    _ItemMain.porc != ItemsType.OnDemandProduct)
                {
                    _ItemMain.porc = ItemsType.production;
                }

                if (_ItemMain.IsEdit)
                {
                    _ = _ItemMain.uidx;
                }

                if (SettingsModel._PelbevanSet.ecom.ecwid.Ecwid || SettingsModel._PelbevanSet.ecom.woocom.Woo)
                {
                    if (VM.TempCategories.DepartmentList?.Any(x => x.CatMoredetails != null && !string.IsNullOrEmpty(x.CatMoredetails.onlineCatId)) == true)
                    {
                        // The first department carrying an online category id supplies the
                        // category.
                        _ItemMain.moredetails.moreDetials.categoryid = VM.TempCategories.DepartmentList.Where(x => x.CatMoredetails != null && !string.IsNullOrEmpty(x.CatMoredetails.onlineCatId)).Select(y => y.CatMoredetails.onlineCatId).FirstOrDefault();
                    }
                }

                // Codes marked for deletion are dropped before the UI list is rebuilt from them.
                _ItemMain.moredetails.CodeAdvList?.Remove(x => x.delete);

                _ItemMain.moredetails.RefreshUICodeAdvList();

                if (_ItemMain.moredetails.UoM.Any())
                {
                    _ItemMain.moredetails.HasUOM = true;
                }

                // Only a minimum above 1 sets the description. For example, 2.5 with unit kg gives
                // "For 2.5 Kg", and any other unit gives "For 2.5 Box".
                if (_ItemMain.moredetails.ecom.Valtero.minqty > 1.0)
                {
                    if (_ItemMain.Quantityin == "KG" || _ItemMain.Quantityin == "Kg" || _ItemMain.Quantityin == "kg")
                    {
                        _ItemMain.moredetails.ecom.Valtero.measuredesc = "For " + _ItemMain.moredetails.ecom.Valtero.minqty + " Kg";
                    }
                    else
                    {
                        _ItemMain.moredetails.ecom.Valtero.measuredesc = "For " + _ItemMain.moredetails.ecom.Valtero.minqty + " Box";
                    }
                }

                // A new inventory item is only flagged here. It is neither synced nor saved, and
                // the method still returns true.
                if (_ItemMain.NewInventory)
                {
                    _ItemMain.ChangeInInventory = true;
                }
                else
                {
                    // The item is synced centrally before the local update or insert.
                    await SyncItemToCentralAsync(_ItemMain);

                    _ItemMain.moredetails.ItemLocations?.Clear();
                    // The list was just cleared, so when it exists the current location is always
                    // added, leaving it as the only one. When the list is null nothing is added.
                    if (_ItemMain.moredetails.ItemLocations?.Any((ItemsModel.LocationModel x) => x.LocId == _ItemMain.moredetails.LocationId) == false)
                    {
                        _ItemMain.moredetails.AddItemLocation(_ItemMain.moredetails.LocationId);
                    }

                    // A temporary UID means the item is not yet stored, so it is inserted instead
                    // of updated.
                    if (!_ItemMain.IsTempUID)
                    {
                        if (await _ItemMain.UpdateToDB(true, true))
                        {
                            PelbeVanItemHelper.InsertUserLogs(_ItemMain.uidx, _ItemMain.SellingPriceWtax, "Update Item", "items", "Update", true, "", "", "", "");
                            MessageBox2.GetService().ShowS(_ItemMain.Name + " updated!", "Item updated", 2);
                        }
                        else
                        {
                            MessageBox2.GetService().Alert(_ItemMain.Name + " updation failed", "Something went wrong.", MessageType.Notification);
                            return false;
                        }
                    }
                    else
                    {
                        string result = await _ItemMain.SaveToDB(true, true);
                        // SaveToDB returns "Failed" on failure, otherwise the new uid, which is
                        // then used for the log.
                        if (result != "Failed")
                        {
                            PelbeVanItemHelper.InsertUserLogs(result, _ItemMain.SellingPriceWtax, "New Item", "items", "New", false, "", "", "", "");
                            MessageBox2.GetService().ShowS(_ItemMain.Name + " added!", "Item added", 2);
                        }
                        else
                        {
                            MessageBox2.GetService().Alert(_ItemMain.Name + " adding failed", "Something went wrong.", MessageType.Notification);
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception is shown to the user and ends in false.
                await MessageBox2.GetService().ShowMD(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
            }
            return false;
        }
    }
}

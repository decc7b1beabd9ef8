/*
 * Searches the in-memory item list in ItemsModel._itemList.ItemSearchList and declares shared
 * state, SQL text helpers and row shapes for PelbeVanItemHelper. SearchItemsMain ranks matches in
 * three tiers, then applies sale, visibility, disabled and stock rules taken from
 * SettingsModel._PelbevanSet, and rewrites variant prices before returning. The JSON helpers build
 * SQL that reads one path from a moredetails column and pass it through PelbeVanDb.CollateUnicode.
 * The static fields hold gate, cache and timestamp state, and the private row classes are
 * init-only shapes whose strings default to empty.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// A non-empty key gives a ranked search run on a worker via Task.Run; a null or empty key
        /// lists items of one ItemsType, or all of them for Unknown, sorted by name. With a key,
        /// mode does not narrow the list and only decides whether the sale rule applies.
        /// </summary>
        public static async Task<IList<ItemsSearchLibrary>> SearchItemsMain(
            string _searchKey,
            ItemsType mode,
            bool hideChild,
            bool hideVariant,
            bool hideBatch,
            bool hideService,
            bool hideUoM = false,
            bool forPurchaseContext = false,
            bool includeZeroStock = false,
            bool includeNonSellable = false)
        {
            if (!string.IsNullOrEmpty(_searchKey))
            {
                // The key is upper-cased once so comparisons against upper-cased fields ignore
                // case; ItemSearchCaps is compared as stored, without upper-casing.
                var _key = _searchKey.ToUpper();
                // Example: key "ab 12" gives _key "AB 12" and itname "AB12", so a barcode "AB12"
                // missed by the raw key can still match in tier three.
                var itname = _key.Replace(" ", "");
                var _data = ItemsModel._itemList.ItemSearchList;
                return await Task.Run(() =>
                {
                    // Tier one: names that begin with the key. All three queries are deferred and
                    // run only at ToList below.
                    var lst1 = _data.Where(x => x.Name.ToUpper().StartsWith(_key));
                    // Tier two: the key appears in the name, ItemSearchCaps, a UoM barcode, a
                    // variant code or name, or a CodeAdvList code, or equals the central barcode
                    // prefix joined to the upper-cased CentralSyncId. Each nested list is
                    // null-checked before Any, and names starting with the key are dropped because
                    // tier one holds them.
                    var lst2 = _data.Where(x => (x.Name.ToUpper().Contains(_key) || x.ItemSearchCaps.Contains(_key) || (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.UoM != null && x.Item.moredetails.UoM.Any(u => !string.IsNullOrEmpty(u.BCode) && u.BCode.ToUpper().Contains(_key))) || (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.VariantList != null && x.Item.moredetails.VariantList.Any(v => (!string.IsNullOrEmpty(v.VCode) && v.VCode.ToUpper().Contains(_key)) || (!string.IsNullOrEmpty(v.VName) && v.VName.ToUpper().Contains(_key)))) || (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.CodeAdvList != null && x.Item.moredetails.CodeAdvList.Any(c => !string.IsNullOrEmpty(c.Code) && c.Code.ToUpper().Contains(_key))) || (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.CentralSyncId != null && PelbevanPref._orgRules.CentralBarcodePrefix + x.Item.moredetails.CentralSyncId.ToUpper() == _key)) && !x.Name.ToUpper().StartsWith(_key));

                    // Tier three matches the space-free key; codes and variant names have their
                    // own spaces removed too, but Name and ItemSearchCaps are compared unchanged.
                    var lst3 = _data.Where(x =>
                        {
                            if (x.Name.ToUpper().Contains(itname) ||
                                x.ItemSearchCaps.Contains(itname) ||
                                (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.UoM != null && x.Item.moredetails.UoM.Any(u => !string.IsNullOrEmpty(u.BCode) && u.BCode.ToUpper().Replace(" ", "").Contains(itname))) ||
                                (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.VariantList != null && x.Item.moredetails.VariantList.Any(v => (!string.IsNullOrEmpty(v.VCode) && v.VCode.ToUpper().Replace(" ", "").Contains(itname)) || (!string.IsNullOrEmpty(v.VName) && v.VName.ToUpper().Replace(" ", "").Contains(itname)))) ||
                                (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.CodeAdvList != null && x.Item.moredetails.CodeAdvList.Any(c => !string.IsNullOrEmpty(c.Code) && c.Code.ToUpper().Replace(" ", "").Contains(itname)))
                               )
                            {
                                // Keeps only rows whose name and ItemSearchCaps both miss the raw
                                // key, so plain name hits stay in the earlier tiers.
                                if (!x.Name.ToUpper().Contains(_key) && !x.ItemSearchCaps.Contains(_key))
                                {
                                    return !x.Name.ToUpper().StartsWith(_key);
                                }
                            }
                            return false;
                        });

                    // Each tier is sorted by name separately before concatenation, so prefix
                    // matches come first regardless of how their names sort against later tiers.
                    IEnumerable<ItemsSearchLibrary> _col = lst1.OrderBy(x => x.Name)
                        .Concat(lst2.OrderBy(x => x.Name))
                        .Concat(lst3.OrderBy(x => x.Name));
                    
                    // In sale mode, items not allowed for sale are hidden unless the mode is
                    // production or on-demand, the call is for purchasing, or includeNonSellable
                    // is set; rows with no Item pass.
                    if (SettingsModel._PelbevanSet.isSale && mode != ItemsType.production && mode != ItemsType.OnDemandProduct && !forPurchaseContext && !includeNonSellable)
                    {
                        _col = _col.Where(x => x.Item == null || x.Item.AllowSales);
                    }
                    // Each hide flag removes one kind of row; flags left false leave that kind in.
                    if (hideChild)
                    {
                        _col = _col.Where(x => !x.IsChild);
                    }
                    if (hideBatch)
                    {
                        _col = _col.Where(x => !x.IsBatch);
                    }
                    if (hideVariant)
                    {
                        _col = _col.Where(x => !x.IsVariant);
                    }
                    if (hideService)
                    {
                        _col = _col.Where(x => !x.IsService);
                    }
                    // Disabled items are removed in every keyed search whatever the flags; rows
                    // with no Item are kept.
                    _col = _col.Where(x => x.Item == null || !x.Item.IsDisable);
                    // Only when zero-stock billing is off and stock-on-bill is on are rows with
                    // Stock of zero or less dropped; hideService or includeZeroStock turns this
                    // off.
                    if (!SettingsModel._PelbevanSet.ZeroStock && SettingsModel._PelbevanSet.stockonbill && !hideService && !includeZeroStock)
                    {
                        _col = _col.Where(x => x.Stock > 0);
                    }

                    // Materializing here runs every deferred filter on the Task.Run worker rather
                    // than on the caller.
                    var res = _col.ToList();
                    if (!hideVariant)
                    {
                        foreach (var d in res.Where(x => x.IsVariant))
                        {
                            // Writes into the row's Item in place. With hideUoM the unit price
                            // wins; otherwise a VPrice of 120 sets 120, while a VPrice of 0 leaves
                            // SellingPrice as it was.
                            d.Item.SellingPrice = hideUoM == true ? d.UOM.Price : (d.Variant.VPrice > 0 ? d.Variant.VPrice : d.Item.SellingPrice);
                        }
                    }
                    // The ranked, filtered list is passed through DeduplicateForSearch before
                    // returning.
                    return ItemsSearchLibrary.DeduplicateForSearch(res);
                });
            }
            else
            {
                IEnumerable<ItemsSearchLibrary> _col;
                if (mode != ItemsType.Unknown)
                {
                    // Reads x.Item.porc without a null check, so each entry here must carry an
                    // Item.
                    _col = ItemsModel._itemList.ItemSearchList.Where(x => x.Item.porc == mode);
                }
                else
                {
                    _col = ItemsModel._itemList.ItemSearchList;
                }
                // Same stock rule as the keyed branch.
                if (!SettingsModel._PelbevanSet.ZeroStock && SettingsModel._PelbevanSet.stockonbill && !hideService && !includeZeroStock)
                {
                    _col = _col.Where(x => x.Stock > 0);
                }
                // In this branch only the mode and stock rules apply; hide flags, the sale rule
                // and the disabled check are not used.
                return ItemsSearchLibrary.DeduplicateForSearch(_col.OrderBy(y => y.Name));
            }
        }

        private static bool isStockUpdating = false;
        /// <summary>
        /// Initial and maximum count of 1, so at most one caller holds the gate at a time.
        /// </summary>
        private static readonly SemaphoreSlim _refreshItemStockGate = new SemaphoreSlim(1, 1);
        private static int _refreshItemStockQueued = 0;
        private static readonly object _liveStockCacheLock = new object();
        /// <summary>
        /// DateTime.MinValue stands for a time before any cache entry was recorded.
        /// </summary>
        private static DateTime _liveStockCacheAtUtc = DateTime.MinValue;
        /// <summary>
        /// Three-second lifetime for the live stock cache time above.
        /// </summary>
        private static readonly TimeSpan _liveStockCacheTtl = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Dereferences moredetails, so it must be non-null; child items are never sellable here.
        /// </summary>
        internal static bool IsSellable(ItemsMain item) => !item.IsDisable && !item.moredetails.isChild && item.AllowSales;
        internal static string CollateUnicode(string expr)
        {
            return PelbeVanDb.CollateUnicode(expr);
        }

        /// <summary>
        /// Example: alias "i" and path "Rack" give CASE WHEN JSON_VALID(i.moredetails) THEN
        /// COALESCE(i.moredetails-&gt;&gt;'$.Rack', '') ELSE '' END, so invalid JSON or an absent
        /// path yields the fallback. Alias, path and fallback are pasted in as SQL text and must
        /// already be valid fragments.
        /// </summary>
        internal static string AliasMoreDetailsValue(string alias, string path, string fallback = "''")
        {
            return CollateUnicode($"(CASE WHEN JSON_VALID({alias}.moredetails) THEN COALESCE({alias}.moredetails->>'$.{path}', {fallback}) ELSE {fallback} END)");
        }

        /// <summary>
        /// Same as AliasMoreDetailsValue for a query over one table, with no alias.
        /// </summary>
        internal static string MoreDetailsValue(string path, string fallback = "''")
        {
            // The column name is backtick-quoted because there is no alias to qualify it.
            return CollateUnicode($"(CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.{path}', {fallback}) ELSE {fallback} END)");
        }

        /// <summary>
        /// Immutable value set once through the constructor; the getters have no setters.
        /// </summary>
        public readonly struct StockDisplayTotals
        {
            public StockDisplayTotals(double forecast, double stockInHold, double stockOutHold)
            {
                Forecast = forecast;
                StockInHold = stockInHold;
                StockOutHold = stockOutHold;
            }

            public double Forecast { get; }
            public double StockInHold { get; }
            public double StockOutHold { get; }
        }
        /// <summary>
        /// Init-only rows: values are fixed at creation, and strings stay empty unless set
        /// explicitly.
        /// </summary>
        private sealed class StockCheckRow
        {
            public double Stock { get; init; }
            public string UniqueID { get; init; } = "";
        }
        private sealed class StockActualRow
        {
            public double StockActual { get; init; }
            public double StockInHold { get; init; }
            public double StockOutHold { get; init; }
            public int LastUpdated { get; init; }
            public string Uid { get; init; } = "";
            public string VariantId { get; init; } = "";
            public string BatchId { get; init; } = "";
        }
        private sealed class BatchStockRow
        {
            public double StockActual { get; init; }
            public double SellingPrice { get; init; }
            public double SellingTax { get; init; }
            public double BuyingPrice { get; init; }
            public double BuyingTax { get; init; }
            public string Uid { get; init; } = "";
            public string VariantId { get; init; } = "";
            public string BatchId { get; init; } = "";
            public string Mfg { get; init; } = "";
            public string Exp { get; init; } = "";
            public string ReminderDate { get; init; } = "";
            public string BatchUid { get; init; } = "";
            public string RefNo { get; init; } = "";
            public string Rack { get; init; } = "";
        }
        private sealed class CustomerPointRow
        {
            public double Amount { get; init; }
            public DateTime? Date { get; init; }
            public int Id { get; init; }
            public double TotalPoint { get; init; }
            public string Biller { get; init; } = "";
            public string Cusid { get; init; } = "";
            public string Narration { get; init; } = "";
            public string Giftcardno { get; init; } = "";
        }
        private sealed class LocationStockRow
        {
            public double IQty { get; init; }
            public double SQty { get; init; }
            public double Stock { get; init; }
            public string Location { get; init; } = "";
            public string ItemID { get; init; } = "";
        }
        private sealed class StatementRow
        {
            public double Balance { get; init; }
            public DateTime? StatementDate { get; init; }
            public double StockIn { get; init; }
            public double StockOut { get; init; }
            public string RefId { get; init; } = "";
            public string StatementName { get; init; } = "";
            public string StatementType { get; init; } = "";
            public string VName { get; init; } = "";
            public string Table { get; init; } = "";
            public string Location { get; init; } = "";
            public string LocFrom { get; init; } = "";
            public string LocTo { get; init; } = "";
        }
        private static bool ItemRecheckLoopRunning = false;
        static int _currentLastItemTime = 0;
        /// <summary>
        /// -1 lies outside any real count, so it cannot be read as a stored count.
        /// </summary>
        private static int _itemCountCache = -1;
        private static DateTime _itemCountTakenAt = DateTime.MinValue;
        static int _currentLastStockTime = 0;

    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.Databases;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.SalesModel;
using MySqlConnector;
using System.Data.Common;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {

        /// <summary>
        /// A single slot lets only one stock refresh hold the gate at a time.
        /// </summary>
        private static readonly SemaphoreSlim _refreshItemStockGate = new(1, 1);
        private static int _refreshItemStockQueued = 0;

        private static readonly object _liveStockCacheLock = new();
        /// <summary>
        /// MinValue makes any age measured from it exceed the 3-second lifetime, so the first check
        /// counts as stale.
        /// </summary>
        private static DateTime _liveStockCacheAtUtc = DateTime.MinValue;
        private static readonly TimeSpan _liveStockCacheTtl = TimeSpan.FromSeconds(3);

        public static async Task<IList<ItemsSearchLibrary>> SearchItemsMain(string _searchKey, ItemsType mode,
            bool hideChild, bool hideVariant, bool hideBatch, bool hideService, bool hideUoM = false, bool forPurchaseContext = false, bool includeZeroStock = false)
        {
            IQueryable<ItemsSearchLibrary> b, c1;

            if (!string.IsNullOrEmpty(_searchKey))
            {
                var a = ItemsModel._itemList.ItemSearchList.OrderBy(x => x.Name);

                //Starts With
                var itname = _searchKey.ToUpper();


                // Prefix matches come first. The contains group below excludes names that start
                // with the key so no row is listed twice from these two groups.
                b = a.Where(x => x.Name.ToUpper().StartsWith(itname)).OrderBy(y => y.Name).AsQueryable();

                //Contains
                var d = a.Where(x => (x.Name.ToUpper().Contains(itname) ||
                x.ItemSearchCaps.Contains(itname) || PelbevanPref._orgRules.CentralBarcodePrefix + x.Item.moredetails.CentralSyncId.ToUpper() == itname) && (!x.Name.ToUpper().StartsWith(itname))).OrderBy(y => y.Name);


                //Contains + Without Space
                var itname2 = _searchKey.ToUpper().Replace(" ", "");

                // This is the space-free pass. For the key "red pen", the uppercased key is "RED
                // PEN" and this pass uses "REDPEN", so "REDPEN REFILL" is found here. Rows already
                // matched by name or search caps with the spaced key are excluded.
                var f = a.Where(x => (x.Name.ToUpper().Contains(itname2) || x.ItemSearchCaps.Contains(itname2)) &&
                (!x.Name.ToUpper().Contains(itname) && !x.ItemSearchCaps.Contains(itname)) &&
                (!x.Name.ToUpper().StartsWith(itname))).OrderBy(x => x.Name);


                //Merge
                c1 = b.Concat(d).Concat(f);


                //Filters
                if (SettingsModel._PelbevanSet.isSale && mode != ItemsType.production && mode != ItemsType.OnDemandProduct  && !forPurchaseContext)
                {
                    c1 = c1.Where(x => x.Item.AllowSales);
                }

                if (hideChild)
                {
                    c1 = c1.Where(x => x.IsChild == false);
                }

                if (hideBatch)
                {
                    c1 = c1.Where(x => x.IsBatch == false);
                }

                if (hideVariant)
                {
                    c1 = c1.Where(x => x.IsVariant == false);
                }
                else
                {
                    // Variant rows show the unit price when hideUoM is set, and the variant price
                    // otherwise.
                    if (hideUoM)
                    {
                        // ToList forces the price write now; the Where alone is lazy and would
                        // assign nothing. Prices are set before the service, disabled and stock
                        // filters, so rows that are dropped later still get the new price.
                        c1.Where(x => x.IsVariant == true).ToList().ForEach(y => { y.Item.SellingPrice = y.UOM.Price; });
                    }
                    else
                    {
                        c1.Where(x => x.IsVariant == true).ToList().ForEach(y => { y.Item.SellingPrice = y.Variant.VPrice; });
                    }
                }

                if (hideService)
                {
                    c1 = c1.Where(x => x.IsService == false);
                }

                // Rows with no Item are kept; only disabled items are removed.
                c1 = c1.Where(x => x.Item == null || x.Item.IsDisable == false);

                // In-stock-only listing applies only when zero-stock selling is off, stock is
                // checked on bills, services are not hidden, and the caller did not ask for zero
                // stock.
                if (!SettingsModel._PelbevanSet.ZeroStock && SettingsModel._PelbevanSet.stockonbill && !hideService && !includeZeroStock)
                {
                    c1 = c1.Where(x => x.Stock > 0);
                }
            }
            else
            {
                // With an empty key, only the mode and stock filters apply. Child, batch, variant,
                // service, disabled and sale-permission filters are not used here.
                IEnumerable<ItemsSearchLibrary> e;

                // ItemsType.Unknown lists every item regardless of type.
                if (mode != ItemsType.Unknown)
                {
                    e = ItemsModel._itemList.ItemSearchList.Where(x => x.Item.porc == mode);
                }
                else
                {
                    e = ItemsModel._itemList.ItemSearchList;
                }

                if (!SettingsModel._PelbevanSet.ZeroStock && SettingsModel._PelbevanSet.stockonbill && !hideService && !includeZeroStock)
                {
                    e = e.Where(x => x.Stock > 0);
                }

                c1 = e.OrderBy(y => y.Name).AsQueryable();
            }

            // Central barcode may map to multiple variants/batches with identical display fields; show one row where identical.
            return ItemsSearchLibrary.DeduplicateForSearch(c1);
        }

        private static bool isStockUpdating = false;
        private static bool ItemRecheckLoopRunning = false;

        private static int _currentLastItemTime = 0;
        private static int _currentLastStockTime = 0;

        /// <summary>
        /// An item counts as active for sale only when it is enabled, is not a child, and is
        /// allowed for sale.
        /// </summary>
        internal static bool IsActiveSaleItem(ItemsMain item)
        {
            return !item.IsDisable && !item.moredetails.isChild && item.AllowSales;
        }

        private sealed class StockCheckRow
        {
            public string UniqueID { get; init; } = "";
            public double Stock { get; init; }
        }

        private sealed class StockActualRow
        {
            public string Uid { get; init; } = "";
            public string VariantId { get; init; } = "";
            public string BatchId { get; init; } = "";
            public double StockActual { get; init; }
            public double StockInHold { get; init; }
            public double StockOutHold { get; init; }
            public int LastUpdated { get; init; }
        }

        private sealed class BatchStockRow
        {
            public string Uid { get; init; } = "";
            public string VariantId { get; init; } = "";
            public string BatchId { get; init; } = "";
            public string Mfg { get; init; } = "";
            public string Exp { get; init; } = "";
            public string ReminderDate { get; init; } = "";
            public string BatchUid { get; init; } = "";
            public string RefNo { get; init; } = "";
            public double StockActual { get; init; }
            public double SellingPrice { get; init; }
            public double SellingTax { get; init; }
            public double BuyingPrice { get; init; }
            public double BuyingTax { get; init; }
        }

        private sealed class CustomerPointRow
        {
            public int Id { get; init; }
            public string Biller { get; init; } = "";
            public DateTime? Date { get; init; }

            public double Amount { get; init; }

            public string Cusid { get; init; } = "";

            public string Narration { get; init; } = "";

            public string Giftcardno { get; init; } = "";

            public double TotalPoint { get; init; }
        }

        private sealed class LocationStockRow
        {
            public string Location { get; init; } = "";
            public int ItemID { get; init; }
            public double IQty { get; init; }
            public double SQty { get; init; }
            public double Stock { get; init; }
        }

        private sealed class StatementRow
        {
            public string StatementType { get; init; } = "";
            public double Balance { get; init; }

            public string RefId { get; init; } = "";
            public double StockIn { get; init; }
            public double StockOut { get; init; }
            public string StatementName { get; init; } = "";
            public DateTime? StatementDate { get; init; }
            public string VName { get; init; } = "";
            public string Table { get; init; } = "";
            public string Location { get; init; } = "";

            public string LocFrom { get; init; } = "";
            public string LocTo { get; init; } = "";
        }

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
    }
}

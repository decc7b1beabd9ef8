using System.ComponentModel;
using Newtonsoft.Json;
using PurchaseModule.Purchase.Models;
using ZendeRix.Constants;

namespace ZendeRix.Models;

public partial class LargeQueryModel : INotifyPropertyChanged
{
    public partial class StockGrouped : StockSingle, INotifyPropertyChanged
    {
        private List<StockSingle> _history = new();

        /// <summary>
        /// Excluded from JSON; the list is rebuilt on each load.
        /// </summary>
        [JsonIgnore] private List<StockSingle> _variants = new();

        /// <summary>
        ///     Asynchronously loads the stock summary data, ensuring redundant executions are prevented.
        /// </summary>
        public async Task LoadStockSummary()
        {
            if (DataLoaded) return; // Already loaded, prevent unnecessary re-execution.

            // IsLoading is set before the first await, so a second call made while this one is
            // suspended returns at once.
            if (IsLoading) return; // Loading in progress, prevent concurrent execution.
            IsLoading = true;

            // A fresh model per load keeps these query results apart from any other loaded data.
            var _summary = new LargeQueryModel();

            // Cleared before loading so a repeated load rebuilds the list instead of appending
            // duplicate rows.
            _variants.Clear();
            await _summary.LoadDetailedStock(null, null, "", UID, false);

            var stockInfo = _summary
                .StockReport
                .FirstOrDefault(x => x.UID == UID);
            // If the report has no row for this UID, the previous history is kept.
            if (stockInfo != null) history = stockInfo.history;

            // Sales count outgoing units as Qty times Bundle, e.g. 3 bundles of 12 give StockOut
            // 36. VCode is blanked when both VName and InvNo are empty.
            _variants.AddRange(_summary.tbSales.SalesData
                .SelectMany(x => x.Data)
                .Where(x => x.UID == UID)
                .Select(x => new StockSingle
                {
                    StockOut = x.Qty * x.Bundle,

                    VIdx = x.salesitems_more.VIdx,
                    InvNo = x.salesitems_more.InvNo,
                    VCode = string.IsNullOrEmpty(x.salesitems_more.VName.ToString()) &&
                            string.IsNullOrEmpty(x.salesitems_more.InvNo)
                        ? ""
                        : x.salesitems_more.VCode,
                    VName = x.salesitems_more.VName,
                    Loc = x.salesitems_more.Location,
                    Loc_id = x.salesitems_more.LocationId
                })
                .ToList());

            // All is used only to visit every group; its lambda always returns true, because a
            // false would stop the remaining groups from being processed.
            _summary.tbPurchases.PurchaseData
                .SelectMany(x => x.Data)
                .Where(x => x.UID == UID)
                .GroupBy(x => new
                {
                    x.VariantMore.invId,
                    x.Loc,
                    x.Loc_id,
                    x.Mode
                })
                .All(x =>
                {
                    // Single-code variants add one row each; a negative adjustment is flipped into
                    // a positive StockOut, e.g. Qty -5 gives StockOut 5.
                    _variants.AddRange(x.SelectMany(a => a.VariantMore.Variants)
                        .Where(b => b.SingleCode)
                        .Select(y => new StockSingle
                        {
                            StockIn = x.Key.Mode == PurchaseMode.Purchase ||
                                      x.Key.Mode == PurchaseMode.InterBranchPurchase ||
                                      x.Key.Mode == PurchaseMode.OpeningStock ||
                                      x.Key.Mode == PurchaseMode.Damage ||
                                      (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty > 0)
                                ? y.Qty
                                : 0,

                            StockOut = x.Key.Mode == PurchaseMode.SaleReturn ||
                                       x.Key.Mode == PurchaseMode.OpeningStock && y.Qty < 0 ||
                                       (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty < 0)
                                ? y.Qty * -1
                                : 0,

                            VIdx = y.idx,
                            InvNo = x.Key.invId,
                            VCode = y.Code,
                            VName = y.Name,
                            Loc = x.Key.Loc,
                            Loc_id = x.Key.Loc_id,
                        })
                        .ToList());

                    // Multi-code variants add one row per code, each counting a single unit; the
                    // direction comes from the sign of the variant's Qty.
                    _variants.AddRange(x.SelectMany(a => a.VariantMore.Variants)
                        .Where(b => b.MultiCode && b.CodeList != null && b.CodeList.Any())
                        .SelectMany(b => b.CodeList.Select(y =>
                        {
                            return new StockSingle
                            {
                                StockIn = x.Key.Mode == PurchaseMode.Purchase ||
                                          x.Key.Mode == PurchaseMode.InterBranchPurchase ||
                                          (x.Key.Mode == PurchaseMode.OpeningStock && b.Qty > 0) ||
                                          (x.Key.Mode == PurchaseMode.StockAdjustment && b.Qty > 0)
                                    ? 1
                                    : 0,

                                StockOut = x.Key.Mode == PurchaseMode.SaleReturn ||
                                           x.Key.Mode == PurchaseMode.Damage ||
                                           x.Key.Mode == PurchaseMode.OpeningStock && b.Qty < 0 ||
                                           (x.Key.Mode == PurchaseMode.StockAdjustment && b.Qty < 0)
                                    ? -1
                                    : 0,

                                VIdx = b.idx,
                                InvNo = x.Key.invId,
                                VCode = y.Code,
                                VName = b.Name,
                                Loc = x.Key.Loc,
                                Loc_id = x.Key.Loc_id,
                            };
                        }))
                        .ToList());

                    // Lines without variants count Qty plus Free, e.g. Qty 10 and Free 2 gives
                    // StockIn 12; VIdx 0 marks these rows.
                    _variants.AddRange(x.Select(y => new
                        {
                            y.VariantMore,
                            y.Qty,
                            y.Free,
                            y.Loc,
                            y.Loc_id
                        })
                        .Where(a => !a.VariantMore.Variants.Any())
                        .Select(y => new StockSingle
                        {
                            StockIn = x.Key.Mode == PurchaseMode.Purchase ||
                                      x.Key.Mode == PurchaseMode.InterBranchPurchase ||
                                      (x.Key.Mode == PurchaseMode.OpeningStock && y.Qty > 0) ||
                                      (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty > 0)
                                ? y.Qty + y.Free
                                : 0,

                            StockOut = x.Key.Mode == PurchaseMode.SaleReturn ||
                                       x.Key.Mode == PurchaseMode.Damage ||
                                       x.Key.Mode == PurchaseMode.OpeningStock && y.Qty < 0 ||
                                       (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty < 0)
                                ? (y.Qty + y.Free) * -1
                                : 0,

                            VIdx = 0,
                            InvNo = x.Key.invId,
                            Loc = x.Key.Loc,
                            Loc_id = x.Key.Loc_id
                        })
                        .ToList());

                    return true;
                });

            // Produced goods always enter Main Stock, with an empty Loc_id.
            _variants.AddRange(_summary.tbProduction.ProductionData
                .Where(x => x.UID == UID)
                .Select(x => new StockSingle
                {
                    StockIn = x.Qty,
                    Loc = "Main Stock",
                    Loc_id = ""
                })
                .ToList());

            // Components used in production leave Main Stock as bundle times qty.
            _variants.AddRange(_summary.tbProduction.ProductionData
                .SelectMany(x => x.Data)
                .Where(x => x.uid == UID)
                .Select(x => new StockSingle
                {
                    StockOut = x.bundle * x.qty,
                    Loc = "Main Stock",
                    Loc_id = ""
                })
                .ToList());

            // For local transfers the named location gets the opposite movement to the Main Stock
            // row added below, so each local transfer yields two rows that offset each other.
            _variants.AddRange(_summary.tbStockTransfer.StockTransferData
                .SelectMany(x => x.Data)
                .Where(x => x.UID == UID && x.isLocal)
                .Select(x => new StockSingle
                {
                    StockIn = !x.IsStockIn ? x.Qty : 0,
                    StockOut = x.IsStockIn ? x.Qty : 0,
                    Loc = x.location,
                    Loc_id = x.loc_id
                })
                .ToList());

            // Every transfer for this product books a Main Stock movement, whether local or not.
            _variants.AddRange(_summary.tbStockTransfer.StockTransferData
                .SelectMany(x => x.Data)
                .Where(x => x.UID == UID)
                .Select(x => new StockSingle
                {
                    StockIn = x.IsStockIn ? x.Qty : 0,
                    StockOut = !x.IsStockIn ? x.Qty : 0,
                    Loc = "Main Stock",
                    Loc_id = ""
                })
                .ToList());

            // Raised only after every source has been appended, so the view sees the complete
            // list.
            OnPropertyChanged("VariantList");
            OnPropertyChanged("HasVariantStock");
            OnPropertyChanged("DeadstockDays");

            DataLoaded = false;
            IsLoading = false;
        }
    }
}

/*
 * Rebuilds the stock movement rows of one grouped stock item, identified by its UID.
 * LoadStockSummary loads detailed stock for that UID into a separate LargeQueryModel and copies
 * the matching report entry's history. It then turns sales, purchase, production and stock
 * transfer lines into StockSingle rows in _variants, each holding StockIn, StockOut, variant and
 * location data. IsLoading stops overlapping calls, and property-change notifications are raised
 * only after every source has been added.
 */
using Newtonsoft.Json;
using ZendeRix.Constants;
using System.ComponentModel;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        public partial class StockGrouped : StockSingle, INotifyPropertyChanged
        {
            /// <summary>
            /// Starts empty, so the item has a non-null list before any load has run.
            /// </summary>
            private List<StockSingle> _history = new();

            /// <summary>
            /// Holds the movement rows that LoadStockSummary rebuilds: one per sale line, purchase
            /// variant or code, production entry or transfer side. It is excluded from JSON
            /// serialization.
            /// </summary>
            [JsonIgnore]
            private List<StockSingle> _variants=new List<StockSingle>();

            public StockGrouped() { }

            public async Task LoadStockSummary()
            {
                if (DataLoaded) { return; }
                if (IsLoading) return; // prevent duplicate execution

                // Set before the first await, so a second call made while the load is pending hits
                // the guard above and returns at once.
                IsLoading = true;

                // A separate model receives the query results, so this object's own report
                // collections are not touched. The load is given this item's UID, and every source
                // below is still filtered by UID.
                var _summary = new LargeQueryModel();
                // Cleared before refilling, so a repeated load does not append a second copy of
                // every row.
                _variants.Clear();

                await _summary.LoadDetailedStock(null, null, "", UID);

                // When the loaded report has no entry for this UID, ob is null and the current
                // history is left unchanged.
                StockGrouped? ob = _summary.StockReport.FirstOrDefault(x => x.UID == UID);


                if (ob != null)
                    history = ob.history;

                // Sales Products
                _variants.AddRange(_summary.tbSales.AllItems
                    .Where(x => x.UID == UID)
                    .Select(x => new StockSingle
                    {
                        StockOut = x.Qty * x.Bundle,
                        VIdx = x.salesitems_more.VIdx,
                        InvNo = x.salesitems_more.InvNo,
                        VCode = string.IsNullOrEmpty(x.salesitems_more.VName.ToString()) && string.IsNullOrEmpty(x.salesitems_more.InvNo) ? "" : x.salesitems_more.VCode,
                        VName = x.salesitems_more.VName,
                        Loc = x.salesitems_more.Location,
                        Loc_id = x.salesitems_more.LocationId
                    }).ToList());


                // Purchase Products with Only Invoice Code
                _summary.tbPurchases.PurchaseData.SelectMany(x => x.Data)
                    .Where(x => x.UID == UID)
                    .GroupBy(x => new { invId = x.VariantMore.invId, Loc = x.Loc, Loc_id = x.Loc_id, x.Mode })
                    .All(x =>
                    {
                        // Purchase Products with Variants
                        _variants.AddRange(x.SelectMany(a => a.VariantMore.Variants)
                                            .Where(b => b.SingleCode).
                                            Select(y => new StockSingle
                                            {
                                                StockIn = (x.Key.Mode == PurchaseMode.Purchase || x.Key.Mode == PurchaseMode.InterBranchPurchase || x.Key.Mode == PurchaseMode.OpeningStock || x.Key.Mode == PurchaseMode.Damage || (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty > 0)) ? y.Qty : 0d,
                                                StockOut = (x.Key.Mode == PurchaseMode.PurchaseReturn || (x.Key.Mode == PurchaseMode.OpeningStock && y.Qty < 0) || (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty < 0)) ? y.Qty * -1 : 0d,
                                                VIdx = y.idx,
                                                InvNo = x.Key.invId,
                                                VCode = y.Code,
                                                VName = y.Name,
                                                Loc = x.Key.Loc,
                                                Loc_id = x.Key.Loc_id
                                            }).ToList());


                        //Purchase Products with Multi Codes
                        _variants.AddRange(x.SelectMany(a => a.VariantMore.Variants)
                                                .Where(b => b.MultiCode && b.CodeList is not null && b.CodeList.Any())
                                                .SelectMany(b => b.CodeList.Select(y => new StockSingle
                                                {
                                                    StockIn = (x.Key.Mode == PurchaseMode.Purchase || x.Key.Mode == PurchaseMode.InterBranchPurchase || (x.Key.Mode == PurchaseMode.OpeningStock && b.Qty > 0) || (x.Key.Mode == PurchaseMode.StockAdjustment && b.Qty > 0)) ? 1 : 0,
                                                    StockOut = (x.Key.Mode == PurchaseMode.PurchaseReturn || x.Key.Mode == PurchaseMode.Damage ||
                                                                (x.Key.Mode == PurchaseMode.OpeningStock && b.Qty < 0) || (x.Key.Mode == PurchaseMode.StockAdjustment && b.Qty < 0)) ? -1 : 0,
                                                    VIdx = b.idx,
                                                    InvNo = x.Key.invId,
                                                    VCode = y.Code,
                                                    VName = b.Name,
                                                    Loc = x.Key.Loc,
                                                    Loc_id = x.Key.Loc_id
                                                })).ToList());

                        // Purchase Products without Variants
                        _variants.AddRange(x.Where(a => !a.VariantMore.Variants.Any()).
                                            Select(y => new StockSingle
                                            {
                                                StockIn = (x.Key.Mode == PurchaseMode.Purchase || x.Key.Mode == PurchaseMode.InterBranchPurchase || (x.Key.Mode == PurchaseMode.OpeningStock && y.Qty > 0) || (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty > 0)) ? y.Qty + y.Free : 0d,
                                                StockOut = (x.Key.Mode == PurchaseMode.PurchaseReturn || x.Key.Mode == PurchaseMode.Damage || (x.Key.Mode == PurchaseMode.OpeningStock && y.Qty < 0) || (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty < 0)) ? (y.Qty + y.Free) * -1 : 0d,
                                                VIdx = 0,
                                                InvNo = x.Key.invId,
                                                Loc = x.Key.Loc,
                                                Loc_id = x.Key.Loc_id
                                            }).ToList());

                        // Enumerable.All serves as a loop over the groups: returning true keeps it
                        // going, while false would stop after the first group. Each group shares
                        // one invoice, location, location id and mode. For an item without
                        // variants, a Purchase with Qty 10 and Free 2 gives StockIn 12, and a
                        // StockAdjustment with Qty -4 and Free 0 gives StockOut 4.
                        return true;
                    });

                // Each production record for this UID counts its Qty as stock in at Main Stock,
                // with an empty location id.
                _variants.AddRange(_summary.tbProduction.ProductionData.Where(x => x.UID == UID).Select(x => new StockSingle
                {
                    StockIn = x.Qty,
                    Loc = "Main Stock",
                    Loc_id = ""
                }).ToList());

                // Lines nested in production records are matched on their own uid and count as
                // stock out. For example, bundle 12 and qty 3 give StockOut 36.
                _variants.AddRange(_summary.tbProduction.ProductionData.SelectMany(x => x.Data)
                    .Where(x => x.uid == UID)
                    .Select(x => new StockSingle()
                    {
                        StockOut = x.bundle * x.qty,
                        Loc = "Main Stock",
                        Loc_id = ""
                    }).ToList());


                // Stock Transfer
                _variants.AddRange(_summary.tbStockTransfer.StockTransferData.SelectMany(x => x.Data)
                    .Where(x => x.UID == UID && x.isLocal)
                    .Select(x => new StockSingle
                    {
                        StockIn = !x.IsStockIn ? x.Qty : 0d,
                        StockOut = x.IsStockIn ? x.Qty : 0d,
                        Loc = x.location,
                        Loc_id = x.loc_id
                    }).ToList());


                // Every matching transfer line, local or not, is also booked at Main Stock in its
                // flagged direction, while the isLocal pass above books the opposite direction at
                // the line's own location. A local line with Qty 5 and IsStockIn true therefore
                // gives StockIn 5 at Main Stock and StockOut 5 at its location.
                _variants.AddRange(_summary.tbStockTransfer.StockTransferData.SelectMany(x => x.Data)
                    .Where(x => x.UID == UID)
                    .Select(x => new StockSingle
                    {
                        StockIn = x.IsStockIn ? x.Qty : 0d,
                        StockOut = !x.IsStockIn ? x.Qty : 0d,
                        Loc = "Main Stock",
                        Loc_id = ""
                    }).ToList());

                // Raised only after all sources are added, so listeners rebinding to VariantList
                // see the complete set of rows.
                OnPropertyChanged(nameof(VariantList));
                OnPropertyChanged(nameof(HasVariantStock));

                OnPropertyChanged(nameof(DeadstockDays)); // Notify about Deadstock Days

                DataLoaded = false;
                // Cleared last, so a later call can pass the guard and rebuild the rows.
                IsLoading = false;
            }
        }
    }
}

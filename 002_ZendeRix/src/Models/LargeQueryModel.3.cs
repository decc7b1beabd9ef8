using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        private async Task LoadGrnStockLines(DateTime toDate, string AccId, string uid)
        {
            // Cleared first so that repeated loads don't accumulate duplicate lines.
            _grnStockLines.Clear();
            // Extends toDate to the last tick of its day so receipts at any time that day are
            // included. DateTime.MaxValue is kept as is, because adding a day to it would throw.
            DateTime cutoff = toDate == DateTime.MaxValue ? toDate : toDate.Date.AddDays(1).AddTicks(-1);
            string uidF = string.IsNullOrEmpty(uid) ? "" : $" AND `uid` = '{PelbeVanDb.MEs(uid)}'";
            string accF = string.IsNullOrEmpty(AccId) ? "" : $" AND `SupplierId` = '{PelbeVanDb.MEs(AccId)}'";

            // Only receipts whose JSON flags GrnStockIn as 'true' and that are not 'Disabled'
            // count. Rows with invalid JSON are skipped, and a missing LocationId yields an empty
            // Loc.
            string sql = $"SELECT `uid`, `Date`, `InvNo`, `Qty`, COALESCE(`moredetails`->>'$.LocationId','') AS `Loc` " +
                         "FROM `goodsreceipt` " +
                         "WHERE JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.GrnStockIn','') = 'true' " +
                         "AND COALESCE(`moredetails`->>'$.Status','') != 'Disabled' " +
                         $"AND `Date` <= '{cutoff:yyyy-MM-dd HH:mm:ss}'{uidF}{accF}" +
                         PelbeVanBranchScope.ReportStockLocAnd(LocKeySql("`moredetails`->>'$.LocationId'"));

            await foreach (GrnStockLine g in PelbeVanDb.MySQLStreamAsync(sql, r => new GrnStockLine(
                PelbeVanDb.SafeStr(r, "uid"), r.GetDateTime("Date"), PelbeVanDb.SafeStr(r, "InvNo"),
                PelbeVanDb.SafeDouble(r, "Qty"), PelbeVanDb.SafeStr(r, "Loc"))))
            {
                _grnStockLines.Add(g);
            }
        }

        /// <summary>
        /// Rebuilds the `stock_available` table from the stock query in a single statement.
        /// </summary>
        public async Task<bool> ReloadStockAvailable(System.Boolean reloadTable)
        {
            // Returns false immediately, without waiting, while another rebuild or
            // LoadCurrentStock holds the flag.
            if (isLoadingStockAvailable) return false;
            isLoadingStockAvailable = true;
            string q = GenerateStockAvailableQuery();
            bool ok = true;
            // With reloadTable false nothing is written and the method returns true.
            if (reloadTable)
            {
                // The INSERT column list must match the column order produced by
                // GenerateStockAvailableQuery, since it is filled positionally.
                ok = await PelbeVanDb.MySQLWorkAsync("TRUNCATE TABLE `stock_available`; " +
                     $"INSERT INTO `stock_available` (uid, loc_id, batch_id, variant_id, stock_in, stock_out, " +
                     $"stock_in_hold, stock_out_hold, last_updated) ({q})", "", "");
            }
            isLoadingStockAvailable = false;
            return ok;
        }

        /// <summary>Loads per-item per-location stock from MySQL into each item's temporary stock list.</summary>
        public async Task LoadCurrentStock(DateTime? _fromDate = null, DateTime? _toDate = null, ItemsModel.LocationModel? SelectedLocation = null)
        {
            // Wait until any other concurrent call finishes before entering
            while (isLoadingStockAvailable)
            {
                // Polls every 25 ms instead of failing, unlike ReloadStockAvailable.
                await Task.Delay(25);
            }
            isLoadingStockAvailable = true;
            try
            {
                // Aliased column must be referenced from an outer query — WHERE/GROUP BY in the
                // source can't see SELECT aliases. Wrapping lets us filter on `x.LocId` safely.
                string query = $" SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `StockIn`, `StockOut`, `StockInHold`, `StockOutHold` " +
                               $"FROM ({GenerateStockAvailableQuery(_fromDate, _toDate)})x " +
                               $"WHERE 1=1 {PelbeVanBranchScope.ReportStockLocAnd("REPLACE(x.`LocId`,'LC_LC_','LC_')")} ";

                // All is used only to visit every item, and the lambda returns true so no item is
                // skipped. Caches are reset before refilling.
                ItemsModel._itemList.ItemList.All(x =>
                {
                    x.TempStockAvailable?.Clear();
                    x.InvalidateTempStockCache();
                    return true;
                });

                await foreach (StockAvailable line in PelbeVanDb.MySQLStreamAsync(query, r => new StockAvailable
                {
                    Uid = PelbeVanDb.SafeStr(r, "UID"),
                    LocId = PelbeVanDb.SafeStr(r, "LocId"),
                    BatchId = PelbeVanDb.SafeStr(r, "BatchNo"),
                    VariantId = PelbeVanDb.SafeStr(r, "VariantId"),
                    StockIn = PelbeVanDb.SafeDouble(r, "StockIn"),
                    StockOut = PelbeVanDb.SafeDouble(r, "StockOut"),
                    StockInHold = PelbeVanDb.SafeDouble(r, "StockInHold"),
                    StockOutHold = PelbeVanDb.SafeDouble(r, "StockOutHold"),
                }))
                {
                    ItemsMain? item = ItemsModel._itemList.GetItemByUid(line.Uid);
                    // Rows for items absent from the in-memory list are dropped.
                    if (item is null) continue;
                    // Strip a doubled 'LC_' prefix (e.g. 'LC_LC_xxx') from the location id.
                    string cleanLoc = line.LocId ?? "";
                    while (cleanLoc.StartsWith("LC_LC_")) cleanLoc = cleanLoc.Substring(3);
                    // Null quantities are stored as 0.
                    item.AddTempStockAvailable(new StockAvailableModel
                    {
                        UID = line.Uid,
                        Loc_id = cleanLoc,
                        Batch_id = line.BatchId,
                        Variant_id = line.VariantId,
                        Stock_in = line.StockIn.GetValueOrDefault(),
                        Stock_out = line.StockOut.GetValueOrDefault(),
                        Stock_in_hold = line.StockInHold.GetValueOrDefault(),
                        Stock_out_hold = line.StockOutHold.GetValueOrDefault(),
                    });
                }

                // Merge orphan-keyed purchase return stock into the item's single variant bucket.
                ItemsModel._itemList.ItemList.All(x =>
                {
                    // Runs only after every row is added, so the merge sees each item's complete
                    // stock.
                    x.MergeOrphanPurchaseReturnStockIntoSingleVariant();
                    return true;
                });
            }
            finally
            {
                // Releases the flag even when the query or stream throws.
                isLoadingStockAvailable = false;
            }
        }

        /// <summary>Returns per-line stock flow rows (StockIn / StockOut) together with their source type.</summary>
        public async Task<List<StockFlowRow>> LoadStockFlowBySource(DateTime? _fromDate = null, DateTime? _toDate = null)
        {
            // The third argument true makes the inner query yield the `Src` column selected here.
            // The REPLACE collapses one doubled 'LC_' prefix so the branch filter compares plain
            // location ids.
            string query = $" SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `Src`, `StockIn`, `StockOut` " +
                           $"FROM ({GenerateStockAvailableQuery(_fromDate, _toDate, true)})x " +
                           $"WHERE 1=1 {PelbeVanBranchScope.ReportStockLocAnd("REPLACE(x.`LocId`,'LC_LC_','LC_')")} ";

            List<StockFlowRow> rows = new();
            await foreach (StockFlowRow r in PelbeVanDb.MySQLStreamAsync(query, rd => new StockFlowRow
            {
                Uid = PelbeVanDb.SafeStr(rd, "UID"),
                LocId = PelbeVanDb.SafeStr(rd, "LocId"),
                BatchNo = PelbeVanDb.SafeStr(rd, "BatchNo"),
                VariantId = PelbeVanDb.SafeStr(rd, "VariantId"),
                Src = PelbeVanDb.SafeStr(rd, "Src"),
                StockIn = PelbeVanDb.SafeDouble(rd, "StockIn"),
                StockOut = PelbeVanDb.SafeDouble(rd, "StockOut"),
            }))
            {
                rows.Add(r);
            }
            return rows;
        }
    }
}

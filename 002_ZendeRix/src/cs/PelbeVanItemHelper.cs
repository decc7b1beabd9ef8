using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Models;

namespace ZendeRix.cs;
    public static partial class PelbeVanItemHelper
    {

    /// <summary>
    /// Converts a transfer quantity to base units with moredetails UoM.Conv. Invalid JSON, a
    /// missing Conv or an empty Conv counts as 1. For example, quantity 3 with Conv 12 gives 36.
    /// Both transfer branches of StockQuery use this, so In and Out stay in the same unit.
    /// </summary>
    public const string StockTransferBaseQtySql = "(`quantity` * "
        + "CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(NULLIF(`moredetails`->>'$.UoM.Conv',''), 1) ELSE 1 END)";

    private const string ItemColumns = "`UID`, `Name`, `Quantityin`, `Category`, `BuyingPrice`, `SellingPrice`, `VAT`, `Disc`, `Supplier`, `ReorderLevel`, `Location`, `Description`, `code`, `MRP`, `i`, `size`, `company`, `Brand`, `bundle`, `NameAli`, `BuyingPriceCtn`, `CodeAdv`, `Commission`, `cost`, `expdate`, `main`, `maxstock`, `mfgdate`, `plocation`, `point`, `porc`, `SellingPrice1`, `SellingPrice2`, `SellingPriceCtn`, `sub`, `plu`, `v`, `verify`, `last_updated`, `w`, `MaxDisc`, `parentid`, `veriation`, `printer`, `printer_id`, `moredetails`, `isSale`";

    public const int OnDemandItemThreshold = 20000;

    /// <summary>Cached live stock per UID — avoids repeating heavy UNION query on each item in a sales line prep loop.</summary>
    private static string? _liveStockCacheUid;
    private static List<ZendeRix.Models.StockAvailableModel>? _liveStockCacheRows;
     
    /// <summary>
    /// Tying the cache to the branch scope tag makes a scope change miss the cache.
    /// </summary>
    private static string _liveStockCacheScope = string.Empty;

    /// <summary>
    /// A null uid clears the cache unconditionally. Otherwise the cache is cleared only if the
    /// cached uid matches exactly. Setting the time to MinValue makes the 45-second age check fail.
    /// </summary>
    public static void InvalidateLiveStockCache(string uid = null!)
    {
            lock (_liveStockCacheLock)
            {

                if (uid == null || string.Equals(_liveStockCacheUid, uid, StringComparison.Ordinal))
                {
                    _liveStockCacheUid = null;
                    _liveStockCacheRows = null;
                    _liveStockCacheAtUtc = DateTime.MinValue;
                }
            }
          
    }
    
        private static void NordatiaStockReload()
        {
           
        }

    /// <summary>
    /// Null or empty input returns an empty string without calling MEs.
    /// </summary>
    private static string EscapeSql(string? value) =>
        string.IsNullOrEmpty(value) ? string.Empty : PelbeVanDb.MEs(value);

    /// <summary>
    /// Builds one UNION ALL of stock movements where each branch yields iQty (in), sQty (out) and
    /// bp per uid, and the outer query sums them per uid. When allowDate is false, or both dates
    /// are empty, no date filter is applied. Both dates give an inclusive range. Only fromDate
    /// gives everything strictly before it, which is the opening balance. Only toDate gives
    /// everything up to and including it.
    /// </summary>
    public static string StockQuery(bool allowDate, string fromDate = "", string toDate = "", string locationId = "")
    {

        var saleOrderStockS = "";
        var stockInS = " AND `inout`='In'";
        var stockOutS = " AND `inout`='Out'";
        var salesDate = "";
        var stokInDate = "";
        var stockOutDate = "";
        var transferDate = "";
        var preProDate = "";
        var locationFilter = "";

        // The inputs are escaped once here because they are concatenated into every branch below.
        fromDate = string.IsNullOrEmpty(fromDate) ? fromDate : PelbeVanDb.MEs(fromDate);
        toDate = string.IsNullOrEmpty(toDate) ? toDate : PelbeVanDb.MEs(toDate);
        locationId = string.IsNullOrEmpty(locationId) ? locationId : PelbeVanDb.MEs(locationId);
       
        if (allowDate)
        {
            if (!string.IsNullOrEmpty(fromDate) && !string.IsNullOrEmpty(toDate))
            {
                salesDate = " AND (`Date` BETWEEN '" + fromDate + "' AND '" + toDate + "') ";
                stokInDate = " AND (`Date` BETWEEN '" + fromDate + "' AND '" + toDate + "') ";

                stockOutDate = " AND (`Date` BETWEEN '" + fromDate + "' AND '" + toDate + "') ";
                preProDate = " AND (`date` BETWEEN '" + fromDate + "' AND '" + toDate + "') ";
                transferDate = " AND (`transferdate` BETWEEN '" + fromDate + "' AND '" + toDate + "') ";
            }
            else if (!string.IsNullOrEmpty(fromDate) && toDate == "")
            {
                salesDate = " AND (`Date` < '" + fromDate + "') ";
                stokInDate = " AND (`Date` < '" + fromDate + "') ";

                stockOutDate = " AND (`Date` < '" + fromDate + "') ";
                preProDate = " AND (`date` < '" + fromDate + "') ";
                transferDate = " AND (`transferdate` < '" + fromDate + "') ";
            }
            else if (fromDate == "" && !string.IsNullOrEmpty(toDate))
            {
                salesDate = " AND (`Date` <= '" + toDate + "') ";
                stokInDate = " AND (`Date` <= '" + toDate + "') ";

                stockOutDate = " AND (`Date` <= '" + toDate + "') ";
                preProDate = " AND (`date` <= '" + toDate + "') ";
                transferDate = " AND (`transferdate` <= '" + toDate + "') ";
            }
        }
        if (!string.IsNullOrEmpty(locationId))
        {
            // A row without valid JSON or without LocationId counts as 'main', so passing "main"
            // selects those rows.
            locationFilter = " AND (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.LocationId', 'main') ELSE 'main' END) = '" + locationId + "' ";
        }

        // Sale orders are counted as stock out only when this setting is on. Orders marked
        // Converted, by invoicetype or by moredetails Status, are excluded. refinvoice must be
        // empty or 'Edit'.
        if (ZendeRix.Models.SettingsModel._PelbevanSet.saleorderstock)
            saleOrderStockS = " UNION ALL SELECT `itemid` AS 'uid', `Date` AS 'Date', "
            + "0 AS 'iQty', SUM(`qty`*`bundle`) AS 'sQty', 0 AS 'bp' FROM `orders` s WHERE `BillStatus` != 'Disable' "
            + "AND COALESCE(s.`invoicetype`,'') NOT IN ('Converted','ConvertedSales') "
            + "AND (COALESCE(s.`refinvoice`,'') = '' OR s.`refinvoice` = 'Edit') "
            + "AND (CASE WHEN JSON_VALID(s.`moredetails`) THEN COALESCE(s.`moredetails`->>'$.Status','') ELSE '' END) != 'Converted' "
            + locationFilter + salesDate + " GROUP BY `uid` ";

        // AvgBp is SUM(bp) / SUM(iQty) over every branch. For example, 10 in at 5 (bp 50) plus 10
        // in at 7 (bp 70) gives 120 / 20 = 6. With no incoming quantity MySQL divides by zero to
        // NULL, and COALESCE turns that into 0. Each sold combo parent with a non-empty InStock
        // list is counted as sQty in the first branch and as equal iQty in the combo branch, so
        // only its ingredients actually leave stock. Inventory and return rows group by price, so
        // each price multiplies its own quantity sum. The three preproduction branches take
        // consumed prePrd items (QuantityPre 4 × qty 2.5 = 10 out), add ByPrd by-products, and add
        // the produced item by TinyPackCount when it is above 0, otherwise by QuantityPre.
        return " SELECT x.`uid`, COALESCE(SUM(`iQty`),0) AS 'iQty', COALESCE(SUM(`sQty`),0) AS 'sQty', "
            + "COALESCE(SUM(`bp`) / SUM(`iQty`),0) AS 'AvgBp' "
            + " FROM ( "
            + $"SELECT `itemid` AS 'uid', `Date` AS 'Date', 0 AS 'iQty', SUM(`qty`*`bundle`) AS 'sQty', 0 AS 'bp' FROM sales_items s WHERE " +
            $"`BillStatus` != 'Disable' {locationFilter + salesDate} GROUP BY `uid` "


            /////////// Sales `In Stock`
            + "UNION ALL SELECT j.`uid`, `Date` AS 'Date', 0 AS 'iQty', SUM(`mqty`*`qty`*`bundle`) AS 'sQty', 0 AS 'bp'  FROM  sales_items s, "
                         + "JSON_TABLE( CASE WHEN JSON_VALID(s.`moredetails`) THEN s.`moredetails`->>'$.InStock' ELSE null END, '$[*]' " +
                          $" COLUMNS(uid VARCHAR(20) PATH '$.ingredient_id' , mqty Double PATH '$.ingredient_qty' ) " +
            $" ) j WHERE `BillStatus` != 'Disable' {locationFilter + salesDate} GROUP BY `uid` "

            /////////// Sales  In Stock Combo
            + "UNION ALL SELECT s.`ItemID`, `Date` AS 'Date', SUM(`qty`*`bundle`) AS 'iQty', 0 AS 'sQty', 0 AS 'bp'  FROM  sales_items s "
                      + "WHERE `BillStatus` != 'Disable' AND (CASE WHEN JSON_VALID(s.`moredetails`) THEN JSON_LENGTH(s.`moredetails`->>'$.InStock') ELSE 0 END) != 0 "
                       + $"{locationFilter + salesDate} GROUP BY s.`ItemID` " + saleOrderStockS

            /////////// Inventory
            + $"UNION ALL SELECT `uid`, `Date` AS 'Date', SUM(qty * (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1) ELSE 1 END) ) + SUM(free) AS 'iQty', " +
            $"0 AS 'sQty', (`ItemBuyingPrice`*SUM(`qty` * (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1) ELSE 1 END) )) AS 'bp' FROM inventory " +
            $"WHERE `Ref` != 'Return' AND `Ref` != 'Disable' {locationFilter + stokInDate} GROUP BY `uid`, `ItemBuyingPrice` "
      


            /////////// Return
            + $"UNION ALL SELECT `uid`, `Date` AS 'Date', 0 AS 'iQty', SUM(qty * (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1) ELSE 1 END) * -1 ) AS 'sQty', " +
            $"(`ItemBuyingPrice`*SUM(`qty`) * -1) AS 'bp' FROM inventory WHERE `Ref` = 'Return' AND `Ref` != 'Disable' {locationFilter + stokInDate} " +
            $"GROUP BY `uid`, `ItemBuyingPrice` "



            /////////// StockOut StockTransfers
            + $"UNION ALL SELECT `uid`, `transferdate` AS 'Date', 0 AS 'iQty', SUM({StockTransferBaseQtySql}) AS 'sQty', 0 AS 'bp' FROM stocktransfer " +
            $"WHERE  1=1 {stockOutS + locationFilter + transferDate} GROUP BY uid  " +
            /////////// StockIN StockTransfers 
            $"UNION ALL SELECT `uid`, `transferdate` AS 'Date', SUM({StockTransferBaseQtySql}) AS 'iQty', 0 AS 'sQty', ((CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.bp',0) ELSE 0 END) * SUM({StockTransferBaseQtySql})) " +
            $"AS 'bp' FROM stocktransfer WHERE 1=1 {stockInS + locationFilter + transferDate} GROUP BY `uid`, `BPrice` "


            ///////////    PreProduction - third
            + "UNION ALL SELECT p.`uid`, `date` AS 'Date',  0 AS 'iQty', SUM(pp.`QuantityPre` * p.`qty`) AS 'sQty', 0 AS 'bp' FROM `preproduction` pp, " +
                                    "JSON_TABLE( CASE WHEN JSON_VALID(pp.`moredetails`) THEN pp.`moredetails` ELSE '[]' END, '$.prePrd[*]' " +
                                                             "COLUMNS ( uid VARCHAR(20) PATH '$.uid', qty double  PATH '$.qty') )p " +
                                    $"WHERE 1=1 {ZendeRix.cs.PelbeVanItemHelper.PendingPostProductionExcludeSql("pp.`moredetails`")} {locationFilter + preProDate} GROUP BY p.`uid` "

            ///////////    PreProduction - fourth
            + "UNION ALL SELECT p.`uid`, `date` AS 'Date',  SUM(pp.`QuantityPre` * p.`qty`) AS 'iQty', 0 AS 'sQty', 0 AS 'bp' FROM `preproduction` pp, " +
                                    "JSON_TABLE( CASE WHEN JSON_VALID(pp.`moredetails`) THEN pp.`moredetails` ELSE '[]' END, '$.ByPrd[*]' " +
                                                             "COLUMNS ( uid VARCHAR(20) PATH '$.uid', qty double  PATH '$.qty') )p " +
                                    $"WHERE 1=1 {ZendeRix.cs.PelbeVanItemHelper.PendingPostProductionExcludeSql("pp.`moredetails`")} {locationFilter + preProDate} GROUP BY p.`uid` "
            ///////////    PreProduction - fifth
            + "UNION ALL SELECT `ItemIDPre` AS 'uid', `date` AS 'Date', SUM(CASE WHEN JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.TinyPackCount', 0) + 0 > 0 THEN (`moredetails`->>'$.TinyPackCount') + 0 ELSE QuantityPre END) AS 'iQty', 0 AS 'sQty', " +
                               "SUM(CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.totalBp',0) ELSE 0 END) AS 'bp' FROM preproduction WHERE 1=1 "
                               + $"{ZendeRix.cs.PelbeVanItemHelper.PendingPostProductionExcludeSql("`moredetails`")} {locationFilter + preProDate} " +
                               "GROUP BY ItemIDPre, (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.totalBp',0) ELSE 0 END) " +
            ") x GROUP BY x.uid "
            ;
    }






    /// <summary>
    /// If a run is already in progress, this returns immediately. The order matters.
    /// stock_available is rebuilt first, Central is reset from it, and the live cache is cleared
    /// before RefreshItemStock so that no cached rows from before the rebuild are read. The shop
    /// pushes are not awaited, so the flag clears before they finish.
    /// </summary>
    public static async Task InitializeStockAvailable()
    {
        if (isStockUpdating)
            return;
        isStockUpdating = true;
        var liveStocks = new Models.LargeQueryModel();
        await liveStocks.ReloadStockAvailable(true);
        // Resync Central from the just-reset local `stock_available` (authoritative).
        PelbeVanCentralSyncHelper.ResetCentralStock();
        InvalidateLiveStockCache();
        await RefreshItemStock();
        ZendeRix.cs.PelbeVanItemHelper.PushAbsoluteStockToGalnorioAsync();
        ZendeRix.cs.PelbeVanItemHelper.PushAbsoluteStockToShopifyAsync();
        ZendeRix.cs.PelbeVanItemHelper.PushAbsoluteStockToEvdavexAsync();
        ZendeRix.cs.PelbeVanItemHelper.PushAbsoluteStockToPelneNexAsync();
        ZendeRix.Helper.DeliveryHeroSync.PushAllListedStockAsync();
        isStockUpdating = false;
    }

        /// <summary>
        /// The flag keeps a single loop running. The loop runs while the setting stays on and waits
        /// at least 1 second per pass. The finally block clears the flag so the loop can start
        /// again after being re-enabled.
        /// </summary>
        private static async void RecheckItemList()
        {
            if (ItemRecheckLoopRunning) return;
            ItemRecheckLoopRunning = true;

            try
            {
                while (PelbevanPref._runtime.salesSettings.EnableItemsRecheck)
                {
                    PelbevanPref._runtime.AddProgressData("Items List",
                        "Rechecking items list...");
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, PelbevanPref._runtime.salesSettings.ItemsRecheckSec)));
                    await LoadItems(); RefreshItemStock();
                }

            }
            finally
            {
                ItemRecheckLoopRunning = false;
            }
        }



        /// <summary>
        /// An empty list returns unchanged without running a query. Each row goes to the first
        /// request with the same uniqueId, so duplicate uniqueIds leave later requests untouched. A
        /// request with no row keeps its previous Stock. The value is multiplied by convert: 24
        /// with convert 0.5 gives 12.
        /// </summary>
        public static async Task<List<ItemStockCheckMd>> GetCurrentStock(List<ItemStockCheckMd> stockRequests)
    {
        var query = GetCurrentStockQuery(stockRequests);
        if (string.IsNullOrEmpty(query))
            return stockRequests;
        await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                           query,
                           r => new StockCheckRow
                           {
                               UniqueID = r.IsDBNull("UniqueID") ? string.Empty : r.GetString("UniqueID"),
                               Stock = ZendeRixHelper.ToDouble(r["Stock"]?.ToString() ?? "0")
                           }))
        {
            var uniqueId = row.UniqueID ?? string.Empty;
            var request = stockRequests.FirstOrDefault(x => x.uniqueId == uniqueId);
            if (request != null)
                request.Stock = row.Stock * request.convert;
        }
        return stockRequests;
    }
    public static async Task<double> GetCurrentStock(string uid)
    {
        return await GetCurrentStock(new ItemStockCheckMd(uid));
       
    }

    public static async Task<double> GetCurrentStock(ItemStockCheckMd stockRequest)
    {
        double stock = 0;
        var response = await PelbeVanDb.MySQLStringAsync(GetCurrentStockQuery(stockRequest));
        if (!string.IsNullOrEmpty(response))
        {
            stock = ZendeRixHelper.ToDouble(response);
        }
        else
        {
            stock = 0;
        }
        return stock;
    }
    /// <summary>
    /// With ShowStockSum and no location, the query sums over branch locations. With a location, it
    /// sums that location only. Otherwise it reads the exact row for the location, variant and
    /// batch. An empty location matches a loc_id that is '' or NULL. An empty list yields an empty
    /// string.
    /// </summary>
    private static string GetCurrentStockQuery(List<ItemStockCheckMd> stockRequests)
    {
        var queries = new List<string>();
        foreach (var stockRequest in stockRequests)
        {
            var locationQuery = string.IsNullOrEmpty(stockRequest.locationId)
            ? "(loc_id = '' OR loc_id IS NULL)"
            : "loc_id = '" + EscapeSql(stockRequest.locationId) + "'";
            if (stockRequest.ShowStockSum)
            {
                if (string.IsNullOrEmpty(stockRequest.locationId))
                {
                    queries.Add($"SELECT '{EscapeSql(stockRequest.uniqueId)}' AS 'UniqueID', sum(`stock_actual`) AS 'Stock' FROM `stock_available` WHERE uid = '{EscapeSql(stockRequest.uid)}' AND {BranchLocCond("`loc_id`")}");

                }
                else
                {
                    queries.Add($"SELECT '{EscapeSql(stockRequest.uniqueId)}' AS 'UniqueID', sum(`stock_actual`) AS 'Stock' FROM `stock_available` WHERE uid = '{EscapeSql(stockRequest.uid)}' AND {locationQuery}");
                }


            }
            else
                queries.Add($"SELECT '{EscapeSql(stockRequest.uniqueId)}' AS 'UniqueID',`stock_actual` AS 'Stock' FROM `stock_available` WHERE uid = '{EscapeSql(stockRequest.uid)}' " +
                    $"AND {locationQuery}  " +
                    $"AND `variant_id` = '{EscapeSql(stockRequest.variantId)}' AND `batch_id` = '{EscapeSql(stockRequest.batchNo)}'");
        }

        if (stockRequests.Count > 1)
            return string.Join(" UNION ALL ", queries);
        else if (stockRequests.Count == 1)
            return queries[0];
        else
            return string.Empty;
    }


    /// <summary>
    /// This is the single-request form of the rules above. An empty response from the caller reads
    /// as 0.
    /// </summary>
    private static string GetCurrentStockQuery(ItemStockCheckMd stockRequest)
    {
        var locationQuery = string.IsNullOrEmpty(stockRequest.locationId)
            ? "(loc_id = '' OR loc_id IS NULL)"
            : "loc_id = '" + EscapeSql(stockRequest.locationId) + "'";
        var query = $"SELECT `stock_actual` AS 'Stock' FROM `stock_available` WHERE uid = '{EscapeSql(stockRequest.uid)}' AND {locationQuery}  AND `variant_id` = '{EscapeSql(stockRequest.variantId)}' AND `batch_id` = '{EscapeSql(stockRequest.batchNo)}';";
        if (stockRequest.ShowStockSum)
        {
            if (string.IsNullOrEmpty(stockRequest.locationId))
                query = "SELECT  SUM(`stock_actual`) AS 'Stock' FROM `stock_available` WHERE uid = '" + EscapeSql(stockRequest.uid) + "' AND " + BranchLocCond("`loc_id`") + "";
            else
                query = "SELECT  SUM(`stock_actual`) AS 'Stock' FROM `stock_available` WHERE uid = '" + EscapeSql(stockRequest.uid) + "' AND " + locationQuery + "";
        }
        return query;
    }

    /// <summary>
    /// The location gets the LC_ prefix unless it already has it. An empty location matches only
    /// loc_id = ''. "SumStock" ignores location, batch and variant, and sums over branch locations.
    /// </summary>
    public static async Task<double> GetCurrentStockIn(string uid, string locationId = "", string batchNo = "", string variantId = "", string All = "")
    {
        double stock = 0;
        if (!string.IsNullOrEmpty(locationId) && !locationId.StartsWith("LC_"))
        {
            locationId = "LC_" + locationId;
        }
        var query = $"SELECT `stock_in` FROM `stock_available` WHERE uid = '{EscapeSql(uid)}' AND loc_id = '{EscapeSql(locationId)}' AND `variant_id` = '{EscapeSql(variantId)}' AND `batch_id` = '{EscapeSql(batchNo)}';";
        if (All == "SumStock")
            query = "SELECT sum(`stock_in`) FROM `stock_available` WHERE uid = '" + EscapeSql(uid) + "' AND " + BranchLocCond("`loc_id`") + "";
        var response = await PelbeVanDb.MySQLStringAsync(query);
        if (!string.IsNullOrEmpty(response))
        {
            stock = ZendeRixHelper.ToDouble(response);
        }
        else
        {
            stock = 0;
        }
        return stock;
    }

    /// <summary>
    /// Same rules as GetCurrentStockIn, applied to stock_out.
    /// </summary>
    public static async Task<double> GetCurrentStockOut(string uid, string locationId = "", string batchNo = "", string variantId = "", string All = "")
    {
        double stock = 0;
        if (!string.IsNullOrEmpty(locationId) && !locationId.StartsWith("LC_"))
        {
            locationId = "LC_" + locationId;
        }
        var query = $"SELECT `stock_out` FROM `stock_available` WHERE uid = '{EscapeSql(uid)}' AND loc_id = '{EscapeSql(locationId)}' AND `variant_id` = '{EscapeSql(variantId)}' AND `batch_id` = '{EscapeSql(batchNo)}';";
        if (All == "SumStock")
            query = "SELECT sum(`stock_out`) FROM `stock_available` WHERE uid = '" + EscapeSql(uid) + "' AND " + BranchLocCond("`loc_id`") + "";

        var response = await PelbeVanDb.MySQLStringAsync(query);
        if (!string.IsNullOrEmpty(response))
        {
            stock = ZendeRixHelper.ToDouble(response);
        }
        else
        {
            stock = 0;
        }
        return stock;
    }

    /// <summary>Live <c>stock_available</c> rows for one item (all branches/locations), briefly cached per UID.</summary>
    public static async Task<List<ZendeRix.Models.StockAvailableModel>> GetLiveStockAvailableForItem(string uid)
    {
        var empty = new List<ZendeRix.Models.StockAvailableModel>();
        if (string.IsNullOrEmpty(uid))
            return empty;
        lock (_liveStockCacheLock)
        {
            if (string.Equals(_liveStockCacheScope, PelbeVanDb.BranchScopeTag, StringComparison.Ordinal)
                && string.Equals(_liveStockCacheUid, uid, StringComparison.Ordinal)
                && _liveStockCacheRows != null
                && (DateTime.UtcNow - _liveStockCacheAtUtc).TotalSeconds < 45)
            {
                return System.Linq.Enumerable.ToList(_liveStockCacheRows.Where(static r => !string.IsNullOrEmpty(r.UID)));
            }
        }

        var live = new ZendeRix.Models.LargeQueryModel();
        await live.ReloadStockAvailableForUids(new[] { uid }).ConfigureAwait(false);
        List<ZendeRix.Models.StockAvailableModel> stocks;
        lock (_liveStockCacheLock)
        {
            // Rows with an empty UID are dropped before they are cached.
            stocks = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(live.StockAvailableList, static r => !string.IsNullOrEmpty(r.UID)));
            _liveStockCacheScope = PelbeVanDb.BranchScopeTag;
            _liveStockCacheUid = uid;
            _liveStockCacheRows = stocks;
            _liveStockCacheAtUtc = DateTime.UtcNow;
        }
        return stocks;
    }

    private static string BranchLocCond(string locIdColumn) =>
        ZendeRix.Models.ItemsModel.LocationListModel.BranchStockLocCond(locIdColumn);

    /// <summary>Live available stock per <c>uid</c> from remote <c>stock_available</c> (same formula as Add Purchase).</summary>
    public static async Task<Dictionary<string, double>> GetLiveAvailableByUid(IEnumerable<string> uids)
    {
        // Keys are case-insensitive, and uids that differ only in case collapse into one key.
        // Every requested uid starts at 0, so a uid with no stock rows reads as 0. The result is
        // In − Out rounded to 3 places: 10.0004 in and 2 out gives 8.
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var list = uids.Where(u => !string.IsNullOrEmpty(u)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0)
            return result;
        foreach (var u in list)
            result[u] = 0;

        var inList = string.Join(",", list.Select(u => "'" + PelbeVanDb.MEs(u) + "'"));
        var liveStocks = new ZendeRix.Models.LargeQueryModel();
        var q = $"SELECT `UID`, SUM(`StockIn`) AS `StockIn`, SUM(`StockOut`) AS `StockOut` " +
            $"FROM ({liveStocks.GenerateStockAvailableQuery()})x WHERE {PelbeVanDb.CollateUnicode("`UID`")} IN ({inList}) AND " +
            $"{BranchLocCond("x.`LocId`")} GROUP BY `UID`";
        await foreach (var row in PelbeVanDb.MySQLStreamAsync(q, r => (
                           UID: r.GetString("UID"),
                           StockIn: ZendeRixHelper.ToDouble(r["StockIn"]?.ToString() ?? "0"),
                           StockOut: ZendeRixHelper.ToDouble(r["StockOut"]?.ToString() ?? "0"))))
        {
            result[row.UID] = Math.Round(row.StockIn - row.StockOut, 3);
        }

        return result;
    }

    /// <summary>
    /// Normalise <c>loc_id</c> from <see cref="StockAvailableModel"/> (local cache uses <c>LC_</c> prefix; central API uses raw <c>locId</c>).
    /// <c>LC_0</c> and empty = main branch row.
    /// </summary>
    public static string NormalizeStockLocationId(string? locId)
    {
        // Repeated prefixes are all stripped, so "LC_LC_5" becomes "5". "LC_0", "0", "Main Stock"
        // and "MainStock" all become empty, which means the main branch.
        if (string.IsNullOrWhiteSpace(locId))
            return string.Empty;
        var t = locId.Trim();
        while (t.StartsWith("LC_", StringComparison.OrdinalIgnoreCase))
            t = t.Substring(3);
        if (t == "0" || t.Equals("Main Stock", StringComparison.OrdinalIgnoreCase) || t.Equals("MainStock", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        return t;
    }

    /// <summary>Rows for one UID that match store filter + batch + variant (same pairing as Add Purchase).</summary>
    public static IEnumerable<ZendeRix.Models.StockAvailableModel> FilterLiveStockRows(
        IEnumerable<ZendeRix.Models.StockAvailableModel> liveStocks, string locId, string batchNo,
        string variantId) {
        // A null or empty batch or variant applies no filter, but location always filters. An
        // empty filter matches only main-branch rows, and "LC_3" matches a row whose loc_id is
        // "3".
        var normFilterLoc = NormalizeStockLocationId(locId);
        var syncBatchNo = batchNo ?? string.Empty;
        var syncVariantId = variantId ?? string.Empty;
        return liveStocks.Where(x =>
        {
            if (string.IsNullOrEmpty(normFilterLoc))
            {
                if (!string.IsNullOrEmpty(NormalizeStockLocationId(x.Loc_id)))
                    return false;
            }
            else if (!string.Equals(NormalizeStockLocationId(x.Loc_id), normFilterLoc, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrEmpty(syncBatchNo) && x.Batch_id != syncBatchNo)
                return false;
            return string.IsNullOrEmpty(syncVariantId) || x.Variant_id == syncVariantId;
        });
    }

    /// <summary>Per-row and grand totals for search pane columns: In / Out / Forecast (current=In, reserve=Out, available).</summary>
    public static StockDisplayTotals SumStockDisplayTotals(IEnumerable<ZendeRix.Models.StockAvailableModel> rows)
    {
        // The constructor order is forecast, in, reserve, not the order of summing.
        double inst = 0, res = 0, fc = 0;
        foreach (var r in rows)
        {
            inst += r.Stock_in_hold;
            res += r.Stock_out_hold;
            fc += r.Stock_ForeCast;
        }
        return new StockDisplayTotals(fc, inst, res);
    }

    /// <summary>
    /// "ComparePrevStockAvailable" sql The two method compares the previous and new stock (available) records and returns 
    /// only the changes while removing unnecessary data.
    /// </summary>
    /// <param name="PrevData">Previously available recorded stock sql data</param>.
    /// <param name="NewData">New data to compare with the previous data and detect chnages.</param>
    /// <returns>Returns the conflicting difference between the previous and new stock available records.</returns>
    public static List<ZendeRix.Models.StockAvailableModel> ComparePrevStockAvailable(List<ZendeRix.Models.StockAvailableModel> PrevData, List<ZendeRix.Models.StockAvailableModel> NewData)
    {
        // This mutates both lists. Matched rows are removed from PrevData and NewData, leftover
        // previous rows are negated in place, and NewData is returned with them appended. If
        // PrevData is empty, NewData comes back whole. For example, with previous Stock_in 10 and
        // new Stock_in 12 for the same key, both rows remain: 12 and −10, which is a net change of
        // +2.
        if (PrevData.Any())
        {
            var Remove = new List<ZendeRix.Models.StockAvailableModel>();
            foreach (var stock in NewData)
            {
                // A pair matches only if the identity keys and all four quantities are equal, so
                // any change in quantity leaves both rows in the result. Stock_ForeCast is not
                // compared.
                var match = PrevData.FirstOrDefault(p =>
                p.UID == stock.UID && p.Variant_id == stock.Variant_id &&
                p.Loc_id == stock.Loc_id && p.Batch_id == stock.Batch_id &&
                p.Stock_in == stock.Stock_in && p.Stock_out == stock.Stock_out && p.Stock_in_hold == stock.Stock_in_hold && p.Stock_out_hold == stock.Stock_out_hold);

                if (match != null)
                {
                    // Removing the matched row from PrevData keeps one previous row from pairing
                    // with two duplicate new rows.
                    PrevData.Remove(match);
                    Remove.Add(stock);
                }
            };


            // Remove matched records from NewData
            NewData.RemoveAll(x => Remove.Contains(x));

            // Reverse remaining previous data values and add to New data
            if (PrevData.Any())
            {
                // All is used for its side effect. The lambda returns true so every row is
                // visited. A zero value stays 0.
                PrevData.All(x =>
                {
                    x.Stock_in = x.Stock_in != 0 ? x.Stock_in * -1 : 0;
                    x.Stock_out = x.Stock_out != 0 ? x.Stock_out * -1 : 0;
                    x.Stock_in_hold = x.Stock_in_hold != 0 ? x.Stock_in_hold * -1 : 0;
                    x.Stock_out_hold = x.Stock_out_hold != 0 ? x.Stock_out_hold * -1 : 0;
                    return true;
                });
                NewData.AddRange(PrevData);
            }
        }
        return NewData;
    }

    /// <summary>POS stock `variant_id` for an inventory line: variVerifyAll uses variant_code; legacy uses index only.</summary>
    public static string ResolveInventoryVariantStockId(int vIdx, string vCode, bool multiCode)
    {
        // With vIdx 2 and code "AB", multi-code gives "2✰AB" and otherwise gives "2". vIdx 0
        // always gives an empty string.
        if (vIdx == 0 && string.IsNullOrWhiteSpace(vCode))
            return string.Empty;
        if (multiCode && !string.IsNullOrWhiteSpace(vCode))
        {
            return vIdx != 0 ? $"{vIdx}✰{vCode.Trim()}" : string.Empty;
        }
        return vIdx != 0 ? vIdx.ToString() : string.Empty;
    }

    /// <summary>Matches single or multi code variants in the catalog after re-fetch for an existing invoice row.</summary>
    public static ZendeRix.Models.ItemMoreVariant? FindCatalogVariant(string uid, int vIdx, string vCode)
    {
        // This returns null for an empty uid or a vIdx of 0 or less. Only single-code or
        // multi-code variants count. When the item's own list has no variant at that index, the
        // search list is tried: first the trimmed code compared case-insensitively, then any
        // candidate with that index.
        if (string.IsNullOrEmpty(uid) || vIdx <= 0)
            return null;
        var items = ZendeRix.Models.ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == uid);
        var byIndex = items?.moredetails?.VariantList
            ?.FirstOrDefault(x => x.VIdx == vIdx && (x.SingleCode || x.MultiCode));
        if (byIndex != null)
            return byIndex;

        var code = vCode?.Trim() ?? "";
        var candidates = ZendeRix.Models.ItemsModel._itemList.ItemSearchList
            .Where(x => x?.Variant != null && x.UID == uid && x.Variant.VIdx == vIdx &&
                        (x.Variant.SingleCode || x.Variant.MultiCode))
            .ToList();
        var match = candidates.FirstOrDefault(x => string.Equals(x.Variant.VCode?.Trim(), code, StringComparison.OrdinalIgnoreCase))
                   ?? candidates.FirstOrDefault();
        return match?.Variant;
    }
}

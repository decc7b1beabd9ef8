/*
 * Reads and writes the `stock_available` table in MySQL and fans stock changes out to other
 * systems. StockQuery builds one aggregate SQL statement that turns the sales, orders, inventory,
 * transfer and preproduction ledgers into per-item in/out totals and an average buying price. The
 * GetCurrentStock overloads, GetCurrentStockIn/Out and GetLiveStockAvailableForItem read stored
 * rows, and the filter and sum helpers work on those rows in memory. UpdateStockAvailable adds
 * delta rows into the table, then starts central sync and external pushes, clears the live-stock
 * cache and refreshes the UI. InitializeStockAvailable reloads the whole table and pushes absolute
 * snapshots. Static flags keep a second reload or recheck loop from starting while one runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Models;
using MySqlConnector;
using RestSharp;
using System.Data.Common;
using System.Security.Cryptography;
using System.Data;
using System.Text;
using ZendeRix.UserControls;
using Newtonsoft.Json;
using ZendeRix.Helper;
namespace ZendeRix.cs;

public static partial class PelbeVanItemHelper
{
    /// <summary>
    /// Item uid whose rows are held in _liveStockCacheRows; InvalidateLiveStockCache sets both to
    /// null together, under _liveStockCacheLock.
    /// </summary>
    private static string _liveStockCacheUid;
    private static List<StockAvailableModel> _liveStockCacheRows;
    
    /// <summary>
    /// A null uid clears the cache unconditionally; a given uid clears it only when it equals the
    /// cached uid ordinally. With "A1" cached, a call with "B2" leaves everything as is, while a
    /// call with "A1" or with no argument resets the uid, the rows and the timestamp to
    /// DateTime.MinValue.
    /// </summary>
    public static void InvalidateLiveStockCache(string uid = null)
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
    
    private static void NordatiaStockReload() { }

    /// <summary>
    /// Null or empty input becomes an empty string, so interpolated literals render as '' instead
    /// of failing. Any other value goes through MySqlConnector's MySqlHelper.EscapeString before it
    /// is placed between single quotes.
    /// </summary>
    private static string SqlEscape(string value)
    {
        return string.IsNullOrEmpty(value) ? string.Empty : MySqlHelper.EscapeString(value);
    }

    /// <summary>
    /// Returns SQL text and runs nothing. The outer query groups a UNION ALL of ledger subqueries
    /// by uid and yields iQty (quantity in), sQty (quantity out) and AvgBp for each item. Every
    /// subquery gets the same location filter. The date filters differ only in the column they
    /// test: `Date` for sales, orders and inventory, `date` for preproduction and `transferdate`
    /// for stock transfers.
    /// </summary>
    public static string StockQuery(bool allowDate, string fromDate = "", string toDate = "", string locationId = "")
    {
        string queryOrders = "";
        string inQuery = "";
        string outQuery = "";
        inQuery = " AND `inout`='In'";
        outQuery = " AND `inout`='Out'";
        string queryQty = "";
        string quertxferty = "";
        string queryForProd = "";
        string queryForBuiling = "";
        string queryStockSku = "";
        string queryPreProd = "";
        string locFilter = "";
        // Dates are filtered only when allowDate is true, and there are three modes. With both
        // bounds set, BETWEEN includes both ends. With only fromDate, rows strictly before it are
        // kept, which gives a balance up to that point. With only toDate, rows up to and including
        // it are kept. The empty checks use == "", so a null in either argument matches no branch
        // and no date filter is added.
        if (allowDate)
        {
            if (!string.IsNullOrEmpty(fromDate) && !string.IsNullOrEmpty(toDate))
            {
                queryQty = " AND (`Date` BETWEEN '" + SqlEscape(fromDate) + "' AND '" + SqlEscape(toDate) + "') ";
                quertxferty = " AND (`Date` BETWEEN '" + SqlEscape(fromDate) + "' AND '" + SqlEscape(toDate) + "') ";
                queryForProd = " AND (`Date` BETWEEN '" + SqlEscape(fromDate) + "' AND '" + SqlEscape(toDate) + "') ";
                queryPreProd = " AND (`date` BETWEEN '" + SqlEscape(fromDate) + "' AND '" + SqlEscape(toDate) + "') ";
                queryStockSku = " AND (`transferdate` BETWEEN '" + SqlEscape(fromDate) + "' AND '" + SqlEscape(toDate) + "') ";
            }
            else if (!string.IsNullOrEmpty(fromDate) && toDate == "")
            {
                queryQty = " AND (`Date` < '" + SqlEscape(fromDate) + "') ";
                quertxferty = " AND (`Date` < '" + SqlEscape(fromDate) + "') ";
                queryForProd = " AND (`Date` < '" + SqlEscape(fromDate) + "') ";
                queryPreProd = " AND (`date` < '" + SqlEscape(fromDate) + "') ";
                queryStockSku = " AND (`transferdate` < '" + SqlEscape(fromDate) + "') ";
            }
            else if (fromDate == "" && !string.IsNullOrEmpty(toDate))
            {
                queryQty = " AND (`Date` <= '" + SqlEscape(toDate) + "') ";
                quertxferty = " AND (`Date` <= '" + SqlEscape(toDate) + "') ";
                queryForProd = " AND (`Date` <= '" + SqlEscape(toDate) + "') ";
                queryPreProd = " AND (`date` <= '" + SqlEscape(toDate) + "') ";
                queryStockSku = " AND (`transferdate` <= '" + SqlEscape(toDate) + "') ";
            }
        }
        if (!string.IsNullOrEmpty(locationId))
        {
            // Rows whose moredetails has no LocationId count as location 'main'. Passing "main"
            // therefore also matches rows that never recorded a location.
            locFilter = " AND COALESCE(`moredetails`->>'$.LocationId', 'main') = '" + SqlEscape(locationId) + "' ";
        }
        // When saleorderstock is on, open orders also count as stock out. An order counts only
        // when it is not disabled, its invoice type is not a converted one, refinvoice is empty or
        // 'Edit', and its status is not 'Converted'.
        if (SettingsModel._PelbevanSet.saleorderstock)
        {
            queryOrders = " UNION ALL SELECT `itemid` AS 'uid', `Date` AS 'Date', 0 AS 'iQty', SUM(`qty`*`bundle`) AS 'sQty', 0 AS 'bp' FROM `orders` s WHERE `BillStatus` != 'Disable' AND COALESCE(s.`invoicetype`,'') NOT IN ('Converted','ConvertedSales') AND (COALESCE(s.`refinvoice`,'') = '' OR s.`refinvoice` = 'Edit') AND COALESCE(s.`moredetails`->>'$.Status','') != 'Converted' " + locFilter + queryQty + " GROUP BY `uid` ";
        }
        // Branches, in order: sold qty*bundle goes out. Each InStock ingredient of a sale goes out
        // at ingredient_qty*qty*bundle. A sale line that has InStock ingredients also goes in for
        // the sold item, so selling 2 such items nets 0 while an ingredient at 0.5 each loses 1.
        // Purchases go in at qty times UnitOfMain.Convert plus free, with bp from the converted
        // qty only. 'Return' rows add a negated quantity and bp. Transfers go Out or In.
        // Preproduction consumes prePrd, adds ByPrd and adds the produced item with totalBp. AvgBp
        // example: 10 at 5 plus 10 at 7 gives 120/20 = 6. Zero iQty divides to NULL in MySQL,
        // which COALESCE turns into 0.
        return $" SELECT x.`uid`, COALESCE(SUM(`iQty`),0) AS 'iQty', COALESCE(SUM(`sQty`),0) AS 'sQty', COALESCE(SUM(`bp`) / SUM(`iQty`),0) AS 'AvgBp' " +
                 
                 $" FROM ( " +
                    $"SELECT `itemid` AS 'uid', `Date` AS 'Date', 0 AS 'iQty', SUM(`qty`*`bundle`) AS 'sQty', 0 AS 'bp' FROM sales_items s WHERE " +
                    $"`BillStatus` != 'Disable' {locFilter + queryQty} GROUP BY `uid` " +

                    $"UNION ALL SELECT j.`uid`, `Date` AS 'Date', 0 AS 'iQty', SUM(`mqty`*`qty`*`bundle`) AS 'sQty', 0 AS 'bp'  FROM  sales_items s, " +
                    $"JSON_TABLE( CASE WHEN JSON_VALID(s.`moredetails`) THEN s.`moredetails`->>'$.InStock' ELSE null END, '$[*]'  COLUMNS(uid VARCHAR(20) PATH " +
                    $"'$.ingredient_id' , mqty Double PATH '$.ingredient_qty' )  ) j WHERE `BillStatus` != 'Disable' {locFilter + queryQty} " +
                    $"GROUP BY `uid` " +

                    $"UNION ALL SELECT s.`ItemID`, `Date` AS 'Date', SUM(`qty`*`bundle`) AS 'iQty', 0 AS 'sQty', 0 AS 'bp'  FROM  sales_items s " +
                    $"WHERE `BillStatus` != 'Disable' AND (CASE WHEN JSON_VALID(s.`moredetails`) THEN JSON_LENGTH(s.`moredetails`->>'$.InStock') ELSE 0 END) != 0 {locFilter + queryQty} GROUP BY s.`ItemID` {queryOrders} " +


                    $"UNION ALL SELECT `uid`, `Date` AS 'Date', SUM(qty * COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1) ) + SUM(free) AS 'iQty', " +
                    $"0 AS 'sQty', (`ItemBuyingPrice`*SUM(`qty` * COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1) )) AS 'bp' FROM inventory " +
                    $"WHERE `Ref` != 'Return' AND `Ref` != 'Disable' {locFilter + queryForProd} GROUP BY `uid`, `ItemBuyingPrice` " +

                    $"UNION ALL SELECT `uid`, `Date` AS 'Date', 0 AS 'iQty', SUM(qty * COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1) * -1 ) AS 'sQty', " +
                    $"(`ItemBuyingPrice`*SUM(`qty` * COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1) ) * -1) AS 'bp' FROM inventory WHERE `Ref` = 'Return' AND `Ref` != 'Disable' {locFilter + queryForProd} " +
                    $"GROUP BY `uid`, `ItemBuyingPrice` " +

                    $"UNION ALL SELECT `uid`, `transferdate` AS 'Date', 0 AS 'iQty', SUM(quantity) AS 'sQty', 0 AS 'bp' FROM stocktransfer " +
                    $"WHERE  1=1 {outQuery + locFilter + queryStockSku} GROUP BY uid  " +

                    $"UNION ALL SELECT `uid`, `transferdate` AS 'Date', SUM(quantity) AS 'iQty', 0 AS 'sQty', (COALESCE(`moredetails`->>'$.bp',0) * SUM(`quantity`)) " +
                    $"AS 'bp' FROM stocktransfer WHERE 1=1 {inQuery + locFilter + queryStockSku} GROUP BY `uid`, `BPrice` " +


                    $"UNION ALL SELECT p.`uid`, `date` AS 'Date',  0 AS 'iQty', SUM(pp.`QuantityPre` * p.`qty`) AS 'sQty', 0 AS 'bp' FROM `preproduction` pp, " +
                        $"JSON_TABLE( `moredetails`, '$.prePrd[*]' COLUMNS ( uid VARCHAR(20) PATH '$.uid', qty double  PATH '$.qty') )p " +
                        $"WHERE 1=1 {locFilter + queryPreProd} GROUP BY p.`uid` " +
                    $"UNION ALL SELECT p.`uid`, `date` AS 'Date',  SUM(pp.`QuantityPre` * p.`qty`) AS 'iQty', 0 AS 'sQty', 0 AS 'bp' FROM `preproduction` pp, " +
                        $"JSON_TABLE( `moredetails`, '$.ByPrd[*]' COLUMNS ( uid VARCHAR(20) PATH '$.uid', qty double  PATH '$.qty') )p " +
                        $"WHERE 1=1 {locFilter + queryPreProd} GROUP BY p.`uid` " +
                    $"UNION ALL SELECT `ItemIDPre` AS 'uid', `date` AS 'Date', SUM(QuantityPre) AS 'iQty', 0 AS 'sQty', " +
                    $"SUM(COALESCE(`moredetails`->>'$.totalBp',0)) AS 'bp' FROM preproduction WHERE 1=1 {locFilter + queryPreProd} " +
                    $"GROUP BY ItemIDPre, COALESCE(`moredetails`->>'$.totalBp',0) " +
                 $") x GROUP BY x.uid ";
    }

    /// <summary>
    /// A call made while a reload is running returns at once without waiting for it.
    /// </summary>
    public static async Task InitializeStockAvailable()
    {
        if (isStockUpdating)
        {
            return;
        }
        else
        {
            isStockUpdating = true;
        }
        try
        {
            LargeQueryModel LargeQuery = new LargeQueryModel();
            // The table is reloaded first because every later step reads it. The cache
            // invalidation, the UI refresh and the absolute pushes all need the reloaded totals.
            await LargeQuery.ReloadStockAvailable(true);
            PelbeVanCentralSyncHelper.ResetCentralStock();
            PelbeVanItemHelper.InvalidateLiveStockCache();
            await RefreshItemStock();
            // The three snapshot pushes are async void and start without being awaited, so the
            // finally block can clear isStockUpdating while they are still running.
            PushAbsoluteStockToGalnorioAsync();
            PushAbsoluteStockToShopifyAsync();
            PushAbsoluteStockToEvdavexAsync();
        }
        finally
        {
            isStockUpdating = false;
        }
    }

    /// <summary>
    /// Runs one background loop that reloads the item list and refreshes stock for as long as
    /// EnableItemsRecheck stays true. ItemRecheckLoopRunning stops a second loop from starting.
    /// Switching the setting off ends the loop after the current delay and reload.
    /// </summary>
    private static async void RecheckItemList()
    {
        if (ItemRecheckLoopRunning)
        {
            return;
        }
        ItemRecheckLoopRunning = true;
        try
        {
            while (PelbevanPref._runtime.salesSettings.EnableItemsRecheck)
            {
                PelbevanPref._runtime.AddProgressData("Items List", "Rechecking items list...");
                // Math.Max keeps the wait at least one second, so a setting of 0 or a negative
                // value still waits 1 s and does not spin.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, PelbevanPref._runtime.salesSettings.ItemsRecheckSec)));
                await LoadItems();
                RefreshItemStock();
            }
        }
        finally
        {
            ItemRecheckLoopRunning = false;
        }
    }

    /// <summary>
    /// Multi stock request - optimized for cart operations with multiple items
    /// Populates Stock property on each ItemStockCheckMd object
    /// </summary>
    public static async Task<List<ItemStockCheckMd>> GetCurrentStock(List<ItemStockCheckMd> stockRequests)
    {
        // An empty request list produces an empty query, and the list then comes back unchanged
        // with no Stock values set.
        string query = GetCurrentStockQuery(stockRequests);

        if (string.IsNullOrEmpty(query))
        {
            return stockRequests;
        }
        
        // A NULL UniqueID becomes an empty string. A null Stock value is parsed as "0".
        var stocks = PelbeVanDb.MySQLStreamAsync(query, r => new { 
             UniqueID = r.IsDBNull("UniqueID") ? string.Empty : r.GetString("UniqueID"),
             Stock = ZendeRixHelper.ToDouble(r["Stock"]?.ToString() ?? "0")
        });

        await foreach (var s in stocks)
        {
             string UniqueID = s.UniqueID ?? string.Empty;
             double Stock = s.Stock;

                // Results are matched by uniqueId, not uid, so two requests for the same uid with
                // different locations or batches each get their own row. When uniqueIds repeat,
                // FirstOrDefault fills only the first matching request.
                var matchedRequest = stockRequests.FirstOrDefault(x => x.uniqueId == UniqueID);
                if (matchedRequest != null)
                {
                    // The stored quantity is multiplied by the request's convert factor. For
                    // example, stock 24 with convert 0.5 gives 12. A request whose row is missing
                    // keeps its earlier Stock value.
                    matchedRequest.Stock = Stock * matchedRequest.convert;
                }
        }

        return stockRequests;
    }

    // Single stock request (for quick checks)
    public static async Task<double> GetCurrentStock(string uid)
    {
        // Delegates to the single-request overload, which returns the raw stored value without
        // applying convert.
        return await GetCurrentStock(new ItemStockCheckMd(uid));
    }

    /// <summary>
    /// Single stock request - optimized for individual item checks
    /// </summary>
    public static async Task<double> GetCurrentStock(ItemStockCheckMd stockRequest)
    {
        // If the query returns nothing or an empty string, the result is 0.
        double stock = 0;
        string result = await PelbeVanDb.MySQLStringAsync(GetCurrentStockQuery(stockRequest));
        
        if (!string.IsNullOrEmpty(result))
        {
            stock = ZendeRixHelper.ToDouble(result);
        }
        return stock;
    }
    
    /// <summary>
    /// Generate S/Q for multiple stock requests using UNION ALL
    /// Returns: UniqueID, Stock for each request
    /// </summary>
    private static string GetCurrentStockQuery(List<ItemStockCheckMd> stockRequests)
    {
        // Builds one SELECT per request and selects the request's uniqueId as a literal, so each
        // row can be matched back to its request.
        var queries = new List<string>();

        foreach (var stockRequest in stockRequests)
        {
            // An empty location matches rows whose loc_id is either '' or NULL, which is the
            // default location.
            string locQuery = string.IsNullOrEmpty(stockRequest.locationId) 
                ? "(loc_id = '' OR loc_id IS NULL)" 
                : $"loc_id = '{SqlEscape(stockRequest.locationId)}'";

            // ShowStockSum without a location sums every row for the uid across all locations,
            // variants and batches. With a location, it sums only that location. Without
            // ShowStockSum, the query needs an exact row for that variant and batch. For example,
            // uid X at LC_2 with batch B5 returns nothing if no such row exists.
            if (stockRequest.ShowStockSum)
            {
                if (string.IsNullOrEmpty(stockRequest.locationId))
                {
                    queries.Add($"SELECT '{SqlEscape(stockRequest.uniqueId)}' AS 'UniqueID', sum(`stock_actual`) AS 'Stock' " +
                               $"FROM `stock_available` WHERE uid = '{SqlEscape(stockRequest.uid)}'");
                }
                else
                {
                    queries.Add($"SELECT '{SqlEscape(stockRequest.uniqueId)}' AS 'UniqueID', sum(`stock_actual`) AS 'Stock' " +
                               $"FROM `stock_available` WHERE uid = '{SqlEscape(stockRequest.uid)}' AND {locQuery}");
                }
            }
            else
            {
                queries.Add($"SELECT '{SqlEscape(stockRequest.uniqueId)}' AS 'UniqueID',`stock_actual` AS 'Stock' " +
                           $"FROM `stock_available` WHERE uid = '{SqlEscape(stockRequest.uid)}' AND {locQuery}   " +
                           $"AND `variant_id` = '{SqlEscape(stockRequest.variantId)}' AND `batch_id` = '{SqlEscape(stockRequest.batchNo)}'");
            }
        }

        // A single request is returned without UNION ALL, and zero requests give an empty string.
        if (stockRequests.Count > 1)
            return string.Join(" UNION ALL ", queries);
        else if (stockRequests.Count == 1)
            return queries[0];

        return string.Empty;
    }

    /// <summary>
    /// Generate S/Q for single stock (original method)
    /// </summary>
    private static string GetCurrentStockQuery(ItemStockCheckMd stockRequest)
    {
        // Uses the same location rule and the same three query shapes as the list overload, but
        // returns only the Stock column with no UniqueID.
        string locQuery = string.IsNullOrEmpty(stockRequest.locationId)
            ? "(loc_id = '' OR loc_id IS NULL)"
            : $"loc_id = '{SqlEscape(stockRequest.locationId)}'";

        string avaiQuery = $"SELECT `stock_actual` AS 'Stock' FROM `stock_available` WHERE uid = '{SqlEscape(stockRequest.uid)}' AND {locQuery}   AND `variant_id` = '{SqlEscape(stockRequest.variantId)}' AND `batch_id` = '{SqlEscape(stockRequest.batchNo)}';";
        
        if (stockRequest.ShowStockSum)
        {
            if (string.IsNullOrEmpty(stockRequest.locationId))
            {
                avaiQuery = $"SELECT  SUM(`stock_actual`) AS 'Stock' FROM `stock_available` WHERE uid = '{SqlEscape(stockRequest.uid)}'";
            }
            else
            {
                avaiQuery = $"SELECT  SUM(`stock_actual`) AS 'Stock' FROM `stock_available` WHERE uid = '{SqlEscape(stockRequest.uid)}' AND {locQuery}";
            }
        }
        return avaiQuery;
    }
    
    // Method to get current Stock In from loc_id
    public static async Task<double> GetCurrentStockIn(string uid, string locationId = "", string batchNo = "", string variantId = "", string All = "")
    {
        double stock = 0;
        // Normalize locationId to match BrnCode format
        if (!string.IsNullOrEmpty(locationId) && !locationId.StartsWith("LC_"))
        {
            locationId = "LC_" + locationId;
        }

        string strQuery = $"SELECT `stock_in` FROM `stock_available` WHERE uid = '{SqlEscape(uid)}' AND loc_id = '{SqlEscape(locationId)}' AND `variant_id` = '{SqlEscape(variantId)}' AND `batch_id` = '{SqlEscape(batchNo)}';";
        // "SumStock" sums stock_in over every row of the uid and ignores location, batch and
        // variant.
        if (All == "SumStock")
        {
            strQuery = $"SELECT sum(`stock_in`) FROM `stock_available` WHERE uid = '{SqlEscape(uid)}'";
        }

        string result = await PelbeVanDb.MySQLStringAsync(strQuery);
        
        if (!string.IsNullOrEmpty(result))
        {
            stock = ZendeRixHelper.ToDouble(result);
        }
        return stock;
    }

    // Method to get current Stock Out from loc_id
    public static async Task<double> GetCurrentStockOut(string uid, string locationId = "", string batchNo = "", string variantId = "", string All = "")
    {
        double stock = 0;
        // Normalize locationId to match BrnCode format
        if (!string.IsNullOrEmpty(locationId) && !locationId.StartsWith("LC_"))
        {
            locationId = "LC_" + locationId;
        }
        string strQuery = $"SELECT `stock_out` FROM `stock_available` WHERE uid = '{SqlEscape(uid)}' AND loc_id = '{SqlEscape(locationId)}' AND `variant_id` = '{SqlEscape(variantId)}' AND `batch_id` = '{SqlEscape(batchNo)}';";
        // "SumStock" sums stock_out over all of the uid's rows, ignoring the other filters.
        if (All == "SumStock")
        {
            strQuery = $"SELECT sum(`stock_out`) FROM `stock_available` WHERE uid = '{SqlEscape(uid)}'";
        }

        string result = await PelbeVanDb.MySQLStringAsync(strQuery);
        if (!string.IsNullOrEmpty(result))
        {
            stock = ZendeRixHelper.ToDouble(result);
        }
        return stock;
    }

    /// <summary>
    /// Returns every stored row for the item across all locations, variants and batches. An empty
    /// uid returns an empty list without querying.
    /// </summary>
    public static async Task<List<StockAvailableModel>> GetLiveStockAvailableForItem(string uid)
    {
        if (string.IsNullOrEmpty(uid))
        {
            return new List<StockAvailableModel>();
        }
        {
            // Forecast is coalesced to 0 in SQL so that GetDouble never reads a NULL forecast.
            string query = $"SELECT `uid`, `loc_id` as loc_id, `stock_in` as stock_in, `stock_out` as stock_out, `stock_available` as stock_available, `stock_forwardB` as stock_forwardB, `stock_forwardA` as stock_forwardA, `variant_id` as variant_id, `batch_id` as batch_id, `stock_in_hold` as stock_in_hold, `stock_out_hold` as stock_out_hold, COALESCE(`stock_forecast`, 0.0) AS 'stock_forecast' FROM `stock_available` WHERE uid = '{SqlEscape(uid)}'";
            List<StockAvailableModel> liveRows = new List<StockAvailableModel>();
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, r => r))
            {
                liveRows.Add(new StockAvailableModel
                {
                    UID = row.GetString("UID"),
                    Loc_id = row.IsDBNull("loc_id") ? string.Empty : row.GetString("loc_id"),
                    Stock_in = row.GetDouble("stock_in"),
                    Stock_out = row.GetDouble("stock_out"),
                    Stock_available = row.GetDouble("stock_available"),
                    Stock_forwardB = row.GetDouble("stock_forwardB"),
                    Stock_forwardA = row.GetDouble("stock_forwardA"),
                    Variant_id = row.IsDBNull("variant_id") ? string.Empty : row.GetString("variant_id"),
                    Batch_id = row.IsDBNull("batch_id") ? string.Empty : row.GetString("batch_id"),
                    Stock_in_hold = row.GetDouble("stock_in_hold"),
                    Stock_out_hold = row.GetDouble("stock_out_hold"),
                    Stock_ForeCast = row.GetDouble("stock_forecast"),
                    stockactual = row.GetDouble("stock_available")
                });
            }

            if (liveRows.Count == 0)
            {
                return new List<StockAvailableModel>();
            }

            return liveRows;
        }
    }
    
    /// <summary>
    /// The filter is lazy and runs when the result is enumerated. The location is normalised to the
    /// LC_ form. An empty location matches only rows with an empty Loc_id, not every location. An
    /// empty batch or variant matches any value. For example, locId "3" with an empty batch keeps
    /// all LC_3 rows whatever their batch.
    /// </summary>
    public static IEnumerable<StockAvailableModel> FilterLiveStockRows(IEnumerable<StockAvailableModel> liveStocks, string locId, string batchNo, string variantId)
    {
        var syncLocId = locId ?? string.Empty;
        if (!string.IsNullOrEmpty(syncLocId) && !syncLocId.StartsWith("LC_"))
        {
            syncLocId = "LC_" + syncLocId;
        }

        var syncBatchNo = batchNo ?? string.Empty;
        var syncVariantId = variantId ?? string.Empty;

        return liveStocks.Where(x => 
            (string.IsNullOrEmpty(syncLocId) ? string.IsNullOrEmpty(x.Loc_id) : x.Loc_id == syncLocId) && 
            (string.IsNullOrEmpty(syncBatchNo) || x.Batch_id == syncBatchNo) && 
            (string.IsNullOrEmpty(syncVariantId) || x.Variant_id == syncVariantId)
        );
    }

    /// <summary>
    /// An empty sequence gives all zeros. Note the constructor order: forecast first, then booked
    /// (in-hold), then unfulfilled (out-hold).
    /// </summary>
    public static StockDisplayTotals SumStockDisplayTotals(IEnumerable<StockAvailableModel> rows)
    {
        double booked = 0, unFulfilled = 0, foreCast = 0;
        foreach (var x in rows)
        {
            booked += x.Stock_in_hold;
            unFulfilled += x.Stock_out_hold;
            foreCast += x.Stock_ForeCast;
        }
        return new StockDisplayTotals(foreCast, booked, unFulfilled);
    }

    // New method to compare previous and new stock available data and modify the new data based on the comparison
    public static List<StockAvailableModel> ComparePrevStockAvailable(List<StockAvailableModel> PrevData, List<StockAvailableModel> NewData)
    {
        if (PrevData.Any())
        {
            List<StockAvailableModel> toRemove = new List<StockAvailableModel>();
            // Iterate through each item in newData and check if it exists in prevData
            foreach (var stock in NewData)
            {
                var prevStock = PrevData.FirstOrDefault(p =>
                    p.UID == stock.UID &&
                    p.Variant_id == stock.Variant_id &&
                    p.Loc_id == stock.Loc_id &&
                    p.Batch_id == stock.Batch_id &&
                    p.Stock_in == stock.Stock_in &&
                    p.Stock_out == stock.Stock_out &&
                    p.Stock_in_hold == stock.Stock_in_hold &&
                    p.Stock_out_hold == stock.Stock_out_hold); 


                if (prevStock != null)
                {
                    // Remove it from prevData if it exists
                    PrevData.Remove(prevStock);
                    // Mark the item for removal from newData
                    toRemove.Add(stock);
                }
            }

            // Rows are removed only after the loop, because removing from NewData while the
            // foreach enumerates it would throw.
            NewData.RemoveAll(x => toRemove.Contains(x));

            // The leftover previous rows are negated and appended, so applying the list additively
            // reverses the old values and adds the new ones. For example, old in 10 out 3 against
            // new in 12 out 3 yields rows +12/+3 and -10/-3, which is a net +2 in.
            if (PrevData.Any())
            {
                // Turn Backs
                PrevData.All(x =>
                {
                    // Zero is kept as literal 0 and not multiplied, which avoids a negative zero.
                    x.Stock_in = x.Stock_in != 0 ? (x.Stock_in * (-1)) : 0;
                    x.Stock_out = x.Stock_out != 0 ? (x.Stock_out * (-1)) : 0;
                    x.Stock_in_hold = x.Stock_in_hold != 0 ? (x.Stock_in_hold * (-1)) : 0;
                    x.Stock_out_hold = x.Stock_out_hold != 0 ? (x.Stock_out_hold * (-1)) : 0;
                    return true;
                });

                NewData.AddRange(PrevData);
            }
            
        }

        return NewData;
    }

    /// <summary>
    /// Stored quantities are increased by the values given here, so callers pass changes, not
    /// totals. A null or empty list returns before any write, sync, push or refresh.
    /// </summary>
    public static async Task UpdateStockAvailable(List<StockAvailableModel> stockUpdate)
    {
        if (stockUpdate == null || !stockUpdate.Any())
        {
            return;
        }

        string query = $" INSERT INTO `stock_available` (`uid`, `loc_id`, `variant_id`, `batch_id`, `stock_in`, `stock_out`, `stock_in_hold`, `stock_out_hold`, `last_updated`) VALUES ";
        
        List<string> stockInor = new List<string>();
        int epochNow = PelbeVanHelper.TimeToEpoch(DateTime.Now);
        foreach (var stock in stockUpdate)
        {
            string safeLocId = stock.Loc_id;
            // A doubled prefix is collapsed once, so "LC_LC_7" becomes "LC_7".
            if (safeLocId.StartsWith("LC_LC_"))
            {
                safeLocId = safeLocId.Substring(3);
            }
            // Variant "0" is stored as an empty string, so it lands in the same row as items with
            // no variant.
            string safeVariantId = stock.Variant_id == "0" ? "" : stock.Variant_id;
            
            // FormattableString.Invariant writes decimals with a dot in every culture, so 2.5
            // stays one SQL value and is not split by a comma. All rows share one epoch timestamp.
            stockInor.Add(FormattableString.Invariant($" ('{SqlEscape(stock.UID)}', '{SqlEscape(safeLocId)}', '{SqlEscape(safeVariantId)}', '{SqlEscape(stock.Batch_id)}', {stock.Stock_in}, {stock.Stock_out}, {stock.Stock_in_hold}, {stock.Stock_out_hold}, '{epochNow}') "));
        }

        // When the insert hits a duplicate key, the four quantity columns are added to the
        // existing values and last_updated is overwritten.
        query += string.Join(", ", stockInor) +
                 $" ON DUPLICATE KEY UPDATE " +
                 $"`stock_in` = `stock_in` + VALUES(`stock_in`), " +
                 $"`stock_out` = `stock_out` + VALUES(`stock_out`), " +
                 $"`stock_in_hold` = `stock_in_hold` + VALUES(`stock_in_hold`), " +
                 $"`stock_out_hold` = `stock_out_hold` + VALUES(`stock_out_hold`), " +
                 $"`last_updated` = VALUES(`last_updated`);";
        // The write is awaited first because the syncs and pushes read the new totals back from
        // the table. The pushes receive the deltas only to choose which items to update.
        await PelbeVanDb.MySQLWorkAsync(query);
        
        // Push live stock ledger changes to central API so central SSE can refresh store UI.
        PelbeVanCentralSyncHelper.UpdateCentralStock(stockUpdate);
        PushStockDeltasToGalnorioAsync(stockUpdate);
        PushStockToShopifyAsync(stockUpdate);
        PushStockToEvdavexAsync(stockUpdate);
        NordatiaStockReload();
        // The whole cache is cleared for every uid, not just the updated ones, before the UI
        // refresh.
        PelbeVanItemHelper.InvalidateLiveStockCache();
        // HIT UI REFRESH
        
        RefreshItemStock();
    }

    // Push only the delta items (from a unified stock-update batch) to Galnorio.
    // Mirrors PushStockToShopifyAsync - fires off the real-time push without blocking the local write path.
    private static async void PushStockDeltasToGalnorioAsync(List<StockAvailableModel> stockUpdate)
    {
        try
        {
            if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable
                || string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.galnorio.ApiKey))
            {
                return;
            }
            if (stockUpdate == null || !stockUpdate.Any())
            {
                return;
            }

            // Blank uids are dropped and duplicates are merged case-insensitively, so "a1" and
            // "A1" produce one push.
            var uids = stockUpdate
                .Where(x => !string.IsNullOrWhiteSpace(x.UID))
                .Select(x => x.UID)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (uids.Count == 0)
            {
                return;
            }

            await GalnorioProductSyncHelper.PushItemsAsync(uids);
        }
        catch (Exception)
        {
        }
    }

    // Push every Galnorio-linked local item to Galnorio as an absolute snapshot.
    // Mirrors PushAbsoluteStockToShopifyAsync - used after InitializeStockAvailable / ReloadStockAvailable
    // so Galnorio is aligned once even if no stock updates have fired yet.
    private static async void PushAbsoluteStockToGalnorioAsync()
    {
        if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.galnorio.ApiKey))
        {
            return;
        }
        if (ItemsModel._itemList == null)
        {
            return;
        }

        try
        {
            // Only items with a non-blank Galnorio id are pushed. The null-conditional chain skips
            // items that lack moredetails or the ecom data.
            var linked = ItemsModel._itemList.ItemList
                .Where(x => !string.IsNullOrWhiteSpace(x?.moredetails?.ecom?.Galnorio?.id))
                .ToList();

            if (linked.Count == 0)
            {
                return;
            }

            // Same PelbeVan product can appear as many rows (variant_id / batch_id splits in stock_available).
            // Galnorio bulk-set keys on sincauid only—push one merged quantity per product.
            var rows = new List<GalnorioProductStockPushRequest>(linked.Count);

            foreach (var item in linked)
            {
                // Runs one database query per linked item, each awaited in turn before the next.
                double stock = await GetCurrentStock(item.uidx);
                rows.Add(new GalnorioProductStockPushRequest
                {
                    PelbevanUid = item.uidx,
                    Stock = stock
                });
            }

            // Match pull's batching so Galnorio rate limits stay loose.
            const int batchSize = 1000;
            // Sends the rows in chunks of 1000, each awaited before the next. For example, 2500
            // rows go out as 1000, 1000 and 500.
            for (int start = 0; start < rows.Count; start += batchSize)
            {
                var len = Math.Min(batchSize, rows.Count - start);
                var chunk = rows.GetRange(start, len);
                var pushReq = new GalnorioBulkProductStockPushRequest { Stocks = chunk };
                var ok = await GalnorioHelper.BulkSetProductStockAsync(pushReq, default);
                _ = ok.Ok;
            }
        }
        catch (Exception)
        {
        }
    }

    // Partial bulk sync: load only the items that were just updated and push their 
    // computed stock totals to Shopify. Never iterates the full _itemList.
    private static async void PushStockToShopifyAsync(List<StockAvailableModel> stockUpdate)
    {
        // Returns before touching settings or items when there is no delta.
        if (stockUpdate == null || stockUpdate.Count == 0)
        {
            return;
        }

        if (!SettingsModel._PelbevanSet.ecom.shopify.Enable)
        {
            return;
        }
        if (ItemsModel._itemList == null)
        {
            return;
        }

        try
        {
            // Map ONLY the items involved in this transaction
            foreach (var s in stockUpdate)
            {
                if (string.IsNullOrWhiteSpace(s.UID)) continue;
                
                // The item is looked up in the in-memory list by uidx. A delta row for an item
                // that is not loaded, or that has no Shopify inventory ids for that variant, is
                // skipped.
                var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == s.UID);
                if (item == null) continue;

                var shopifyIds = GetShopifyInventoryItemIds(item, s.Variant_id);
                if (shopifyIds.Count == 0)
                {
                    continue;
                }

                // Compute absolute stock totals (master + variant) for this item only
                double computedStock = await GetCurrentStock(new ItemStockCheckMd(s.UID, null, null, s.Variant_id));
                // Math.Floor rounds down to whole units: 7.9 becomes 7 and -0.5 becomes -1.
                // Several delta rows for the same item push the same item more than once.
                int available = (int)Math.Floor(computedStock);

                foreach (var invId in shopifyIds)
                {
                    // Each inventory id is updated in its own awaited call, and the success flag
                    // is not acted on.
                    var push = await ShopifySyncHelper.UpdateStockAsync(invId, available);
                    _ = push.IsSuccess;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public static async void PushAbsoluteStockToShopifyAsync()
    {
        if (!SettingsModel._PelbevanSet.ecom.shopify.Enable)
        {
            return;
        }
        if (ItemsModel._itemList == null)
        {
            return;
        }

        try
        {
            // GetShopifyInventoryItemId runs again inside the loop, so the id used comes from that
            // second call.
            var linked = ItemsModel._itemList.ItemList
                .Where(x => GetShopifyInventoryItemId(x) != null)
                .ToList();

            var map = new Dictionary<long, int>();
            foreach (var item in linked)
            {
                var invId = GetShopifyInventoryItemId(item);
                if (invId == null)
                {
                    continue;
                }

                double stock = await GetCurrentStock(item.uidx);
                int available = (int)Math.Floor(stock);
                // Keyed by inventory id, so a later item with the same id overwrites the earlier
                // quantity. All entries then go out in one bulk call.
                map[invId.Value] = available;
            }

            if (map.Count == 0)
            {
                return;
            }

            _ = await ShopifySyncHelper.BulkUpdateLocationStockAsync(map);
        }
        catch (Exception)
        {
        }
    }

    private static async void PushStockToEvdavexAsync(List<StockAvailableModel> stockUpdate)
    {
        if (stockUpdate == null || stockUpdate.Count == 0)
        {
            return;
        }

        if (!SettingsModel._PelbevanSet.ecom.EvdavexEnable)
        {
            return;
        }
        if (ItemsModel._itemList == null)
        {
            return;
        }

        try
        {
            foreach (var s in stockUpdate)
            {
                if (string.IsNullOrWhiteSpace(s.UID)) continue;

                var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == s.UID);
                if (item == null) continue;

                var evdavex = item.moredetails?.ecom?.Evdavex;
                // Only items with a positive integer Evdavex id are pushed.
                if (evdavex == null || !evdavex.IdInteger.HasValue || evdavex.IdInteger.Value <= 0)
                {
                    continue;
                }

                double computedStock = await GetCurrentStock(item.uidx);
                
                // The computed stock is sent unrounded as a weight, with a fixed branch id of 1,
                // one awaited call per delta row.
                var push = await EvdavexHelper.UpdateStockAsync(new EvdavexStockUpdateRequest
                {
                    BranchId = 1,
                    ProductId = evdavex.IdInteger.Value,
                    StockWeightKg = computedStock,
                    Reason = "PelbeVan stock update"
                });
                _ = push.IsSuccess;
            }
        }
        catch (Exception)
        {
        }
    }
}

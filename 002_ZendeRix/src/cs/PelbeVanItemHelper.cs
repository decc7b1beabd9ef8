/*
 * Keeps item stock and the item catalogue in step with the MySQL database. It builds the SQL that
 * totals stock per item and the per-item movement ledger, reads and upserts stock_available, and
 * passes each stock change on to central sync and the external shop pushes. In-memory search over
 * ItemsModel._itemList.ItemSearchList turns typed text and scanned barcodes (scale, central and
 * plain) into ItemsMain lines through BarcodeLibToItem, and RefreshItemStock writes stock figures
 * onto those search rows from the same GenerateStockAvailableQuery aggregate that the live
 * per-item readers use. Those readers share a one-entry cache (UID, rows, scope, time) guarded by
 * _liveStockCacheLock. UpdateStockAvailable writes the database first, then starts the pushes,
 * clears that cache and refreshes the rows; the rest loads production ingredients, saves items,
 * writes user logs and builds the loyalty report.
 */
using MySqlConnector;
using ZendeRix.Helper;
using ZendeRix.Models.Sealed;
using System.Globalization;
using Newtonsoft.Json;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.SettingsModel;
using Newtonsoft.Json.Linq;
using static ZendeRix.Models.ItemsModel;
using RestSharp;
using Newtonsoft.Json.Serialization;
using System.Threading;
using System.Windows;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.Models.SalesModel;
using System.Data.Common;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using static ZendeRix.Models.BarcodeModel;
using System.Collections.Concurrent;
using System.Collections;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.VisualBasic;
using System.Numerics;
using static ZendeRix.cs.PelbeVanDb;
using static ZendeRix.cs.ZendeRixHelper;
using System.IO.Compression;
using ZendeRix.VM.Stock;
using System.Runtime.CompilerServices;
using BarcodeStandard;
using static ZendeRix.Models.PProduction;
using Telegram.Bot.Types;
using SkiaSharp;
using System.Reflection.Metadata;
using static ZendeRix.Models.ItemsModel;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Linq;
using static System.Net.Mime.MediaTypeNames;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Models;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;
using ZendeRix.VM.Crm;

namespace ZendeRix.cs;
    public static partial class PelbeVanItemHelper
    {

    /// <summary>
    /// Converts a stock transfer row's quantity to base units: quantity times moredetails UoM.Conv.
    /// Invalid JSON, a missing key or an empty string all fall back to 1 through JSON_VALID, NULLIF
    /// and COALESCE. Quantity 3 with Conv "12" gives 36, and with Conv "" it gives 3. StockQuery
    /// and SingleItemHistory splice this text into their transfer branches, so a change here moves
    /// both the stock totals and the ledger.
    /// </summary>
    public const string StockTransferBaseQtySql = "(`quantity` * "
        + "CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(NULLIF(`moredetails`->>'$.UoM.Conv',''), 1) ELSE 1 END)";

    /// <summary>
    /// Names every items column that MapItemRow reads by name, so a SELECT built from this list
    /// returns each field that mapper expects, in a fixed order.
    /// </summary>
    private const string ItemColumns = "`UID`, `Name`, `Quantityin`, `Category`, `BuyingPrice`, `SellingPrice`, `VAT`, `Disc`, `Supplier`, `ReorderLevel`, `Location`, `Description`, `code`, `MRP`, `i`, `size`, `company`, `Brand`, `bundle`, `NameAli`, `BuyingPriceCtn`, `CodeAdv`, `Commission`, `cost`, `expdate`, `main`, `maxstock`, `mfgdate`, `plocation`, `point`, `porc`, `SellingPrice1`, `SellingPrice2`, `SellingPriceCtn`, `sub`, `plu`, `v`, `verify`, `last_updated`, `w`, `MaxDisc`, `parentid`, `veriation`, `printer`, `printer_id`, `moredetails`, `isSale`";

    public const int OnDemandItemThreshold = 20000;

    /// <summary>Cached live stock per UID — avoids repeating heavy UNION query on each item in a sales line prep loop.</summary>
    private static string? _liveStockCacheUid;
    /// <summary>
    /// Rows of the one-entry live stock cache. They belong to the UID in _liveStockCacheUid, and
    /// _liveStockCacheAtUtc records when they were read. GetLiveStockAvailableForItem,
    /// GetLiveStockOverview and Query_LargeQueryStock read and replace this entry and
    /// InvalidateLiveStockCache clears it, always inside a lock on _liveStockCacheLock.
    /// </summary>
    private static List<ZendeRix.Models.StockAvailableModel>? _liveStockCacheRows;
     
    /// <summary>
    /// Scope tag the cached rows were read under. GetLiveStockAvailableForItem compares and stores
    /// PelbeVanDb.BranchScopeTag, Query_LargeQueryStock compares and stores
    /// PelbevanPref.HostScopeKey, and GetLiveStockOverview neither checks nor sets it. After a
    /// branch or host switch the first two see a mismatch and query again.
    /// </summary>
    private static string _liveStockCacheScope = string.Empty;

    /// <summary>
    /// Drops the cached rows. With no uid (null is the default) the entry is always cleared; with a
    /// uid, only when it is the cached one. Setting the time to DateTime.MinValue makes every age
    /// check fail as well. The scope tag is left as it is, because a cleared entry already fails
    /// the null rows check.
    /// </summary>
    public static void InvalidateLiveStockCache(string uid = null!)
    {
            lock (_liveStockCacheLock)
            {

                // The comparison is ordinal, so "abc" does not clear a cache held for "ABC".
                // UpdateStockAvailable and InitializeStockAvailable pass no uid, so they clear
                // whatever entry is held.
                if (uid == null || string.Equals(_liveStockCacheUid, uid, StringComparison.Ordinal))
                {
                    _liveStockCacheUid = null;
                    _liveStockCacheRows = null;
                    _liveStockCacheAtUtc = DateTime.MinValue;
                }
            }
          
    }
    
        /// <summary>
        /// Its body is empty, so the call UpdateStockAvailable makes after its pushes completes at
        /// once with no effect.
        /// </summary>
        private static void NordatiaStockReload()
        {
           
        }

    /// <summary>
    /// Null or empty input becomes an empty string without calling MEs, so a missing uid, variant
    /// or batch is written as '' in the SQL text. Any other value goes through MEs before it is
    /// placed between quotes.
    /// </summary>
    private static string EscapeSql(string? value) =>
        string.IsNullOrEmpty(value) ? string.Empty : PelbeVanDb.MEs(value);

    /// <summary>
    /// Builds one SELECT that totals, per item uid, the quantity in (iQty), the quantity out (sQty)
    /// and the average buying price (AvgBp) across every movement source. The sources are sales
    /// lines, the ingredients those sales consume, combo sales, optional sale orders, purchases,
    /// purchase returns, stock transfers out and in, and production ingredients, by-products and
    /// outputs. allowDate chooses whether the date texts filter each source, and locationId narrows
    /// every source to one moredetails LocationId. Nothing is run here; the caller executes the
    /// returned text.
    /// </summary>
    public static string StockQuery(bool allowDate, string fromDate = "", string toDate = "", string locationId = "")
    {

        // Each filter starts empty, so a filter that does not apply adds nothing to the query
        // text. stockInS and stockOutS are fixed conditions that split the transfer table into its
        // In rows and its Out rows.
        var saleOrderStockS = "";
        var stockInS = " AND `inout`='In'";
        var stockOutS = " AND `inout`='Out'";
        var salesDate = "";
        var stokInDate = "";
        var stockOutDate = "";
        var transferDate = "";
        var preProDate = "";
        var locationFilter = "";

        // The three values are escaped once here, before any branch concatenates them. Empty
        // values are left untouched so the empty checks below still see them as empty.
        fromDate = string.IsNullOrEmpty(fromDate) ? fromDate : PelbeVanDb.MEs(fromDate);
        toDate = string.IsNullOrEmpty(toDate) ? toDate : PelbeVanDb.MEs(toDate);
        locationId = string.IsNullOrEmpty(locationId) ? locationId : PelbeVanDb.MEs(locationId);
       
        // With allowDate false no date condition is added, and the totals cover all history.
        if (allowDate)
        {
            // Both dates given: every source is limited to the inclusive range, using Date for
            // sales and inventory, date for preproduction and transferdate for transfers.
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
                // Only a from date: rows strictly before it, which gives the balance carried into
                // a period that starts on fromDate.
                salesDate = " AND (`Date` < '" + fromDate + "') ";
                stokInDate = " AND (`Date` < '" + fromDate + "') ";

                stockOutDate = " AND (`Date` < '" + fromDate + "') ";
                preProDate = " AND (`date` < '" + fromDate + "') ";
                transferDate = " AND (`transferdate` < '" + fromDate + "') ";
            }
            else if (fromDate == "" && !string.IsNullOrEmpty(toDate))
            {
                // Only a to date: rows dated on or before it.
                salesDate = " AND (`Date` <= '" + toDate + "') ";
                stokInDate = " AND (`Date` <= '" + toDate + "') ";

                stockOutDate = " AND (`Date` <= '" + toDate + "') ";
                preProDate = " AND (`date` <= '" + toDate + "') ";
                transferDate = " AND (`transferdate` <= '" + toDate + "') ";
            }
        }
        if (!string.IsNullOrEmpty(locationId))
        {
            // A row's location is its moredetails LocationId, with invalid JSON or a missing key
            // read as 'main'. So locationId "main" selects rows stored without a location, and any
            // other value must equal the stored id exactly.
            locationFilter = " AND (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.LocationId', 'main') ELSE 'main' END) = '" + locationId + "' ";
        }

        // With the saleorderstock setting on, open sale orders also count as stock out. Each
        // orders row adds qty*bundle to sQty unless it is disabled, its invoicetype is Converted
        // or ConvertedSales, its refinvoice holds anything other than blank or 'Edit', or its
        // moredetails Status is 'Converted'. The same location and sales-date filters apply, and
        // the text is spliced into the union after the combo branch.
        if (ZendeRix.Models.SettingsModel._PelbevanSet.saleorderstock)
            saleOrderStockS = " UNION ALL SELECT `itemid` AS 'uid', `Date` AS 'Date', "
            + "0 AS 'iQty', SUM(`qty`*`bundle`) AS 'sQty', 0 AS 'bp' FROM `orders` s WHERE `BillStatus` != 'Disable' "
            + "AND COALESCE(s.`invoicetype`,'') NOT IN ('Converted','ConvertedSales') "
            + "AND (COALESCE(s.`refinvoice`,'') = '' OR s.`refinvoice` = 'Edit') "
            + "AND (CASE WHEN JSON_VALID(s.`moredetails`) THEN COALESCE(s.`moredetails`->>'$.Status','') ELSE '' END) != 'Converted' "
            + locationFilter + salesDate + " GROUP BY `uid` ";

        // Each union branch returns uid, iQty, sQty and bp, and the outer GROUP BY sums them per
        // uid. AvgBp is SUM(bp)/SUM(iQty), COALESCEd to 0 when NULL: purchases of 10 at 5 and 10
        // at 7 give bp 50+70 over iQty 20, so AvgBp is 6. Purchases count qty times
        // UnitOfMain.Convert plus free, while bp leaves free out. A combo sale of qty 2, bundle 1
        // with a non-empty InStock list adds 2 to sQty in the first branch and 2 to iQty in the
        // combo branch. The combo item therefore nets to zero, while its ingredients drop by
        // mqty*qty*bundle.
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
            $"(`ItemBuyingPrice`*SUM(`qty` * (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1) ELSE 1 END) ) * -1) AS 'bp' FROM inventory WHERE `Ref` = 'Return' AND `Ref` != 'Disable' {locationFilter + stokInDate} " +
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
    /// Rebuilds stock from scratch and then publishes it. The steps are: reload the local
    /// stock_available, reset central stock from it, clear the live cache, refresh the search rows,
    /// and start the absolute pushes to each external channel. isStockUpdating makes a second call
    /// return at once while one is in progress, and the finally clears it even when the reload
    /// throws. The pushes are not awaited, so they keep running after this method returns and the
    /// flag is cleared.
    /// </summary>
    public static async Task InitializeStockAvailable()
    {
        if (isStockUpdating)
            return;
        isStockUpdating = true;
        try
        {
        var liveStocks = new Models.LargeQueryModel();
        await liveStocks.ReloadStockAvailable(true);
        // Resync Central from the just-reset local `stock_available` (authoritative).
        PelbeVanCentralSyncHelper.ResetCentralStock(false);
        // Cleared after the reset so that no per-item reader serves rows cached before it.
        InvalidateLiveStockCache();
        // Awaited so the search rows hold the rebuilt figures before the pushes start; the pushes
        // themselves read stock from the database through GetCurrentStock.
        await RefreshItemStock();
        // These four calls are async void and run on without being awaited. Each returns at once
        // when its channel's setting is off.
        ZendeRix.cs.PelbeVanItemHelper.PushAbsoluteStockToGalnorioAsync();
        ZendeRix.cs.PelbeVanItemHelper.PushAbsoluteStockToShopifyAsync();
        ZendeRix.cs.PelbeVanItemHelper.PushAbsoluteStockToEvdavexAsync();
        ZendeRix.cs.PelbeVanItemHelper.PushAbsoluteStockToPelneNexAsync();
        ZendeRix.Helper.DeliveryHeroSync.PushAllListedStockAsync();
        }
        finally
        {
            isStockUpdating = false;
        }
    }

        /// <summary>
        /// Background reload loop, async void so callers start it without waiting.
        /// ItemRecheckLoopRunning keeps a single loop alive, so a second call while one runs
        /// returns at once. The EnableItemsRecheck setting is read at the top of each pass, so
        /// switching it off ends the loop after the current wait and reload.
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
                    // The wait is never shorter than one second. An ItemsRecheckSec of 0 or below
                    // waits 1 s, and a value of 30 waits 30 s.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, PelbevanPref._runtime.salesSettings.ItemsRecheckSec)));
                    // LoadItems is awaited, but RefreshItemStock is started without await, so the
                    // next wait begins while the stock refresh may still be running.
                    await LoadItems(); RefreshItemStock();
                }

            }
            finally
            {
                // Cleared in finally so a later call can start a new loop even if a reload threw.
                ItemRecheckLoopRunning = false;
            }
        }



        /// <summary>
        /// Batch stock lookup. One UNION ALL query carries each request's uniqueId back as a
        /// literal column, and every returned row is matched to the first request with that
        /// uniqueId. The row's stock is multiplied by that request's convert, so stock 24 with
        /// convert 0.5 becomes 12. Requests with no returned row keep whatever Stock they held, and
        /// the same list is returned, changed in place.
        /// </summary>
        public static async Task<List<ItemStockCheckMd>> GetCurrentStock(List<ItemStockCheckMd> stockRequests)
    {
        var query = GetCurrentStockQuery(stockRequests);
        // An empty request list gives an empty query, and the list is returned untouched without a
        // database call.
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
            // If two requests share a uniqueId, only the first one found is ever updated, and a
            // later row for that uniqueId overwrites the earlier value.
            var request = stockRequests.FirstOrDefault(x => x.uniqueId == uniqueId);
            if (request != null)
                request.Stock = row.Stock * request.convert;
        }
        return stockRequests;
    }
    /// <summary>
    /// Shorthand for the single-request overload, using a request built from the uid alone.
    /// </summary>
    public static async Task<double> GetCurrentStock(string uid)
    {
        return await GetCurrentStock(new ItemStockCheckMd(uid));
       
    }

    /// <summary>
    /// Runs the query chosen by the single-request GetCurrentStockQuery and reads its first value.
    /// An empty reply gives 0.
    /// </summary>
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
    /// Builds one SELECT per request and joins them with UNION ALL. With ShowStockSum, the item's
    /// stock_actual is summed over all its rows, every variant and batch. That sum covers the
    /// branch's locations when no location is given, or that one location when one is. Without
    /// ShowStockSum one exact row is read, matched on location, variant_id and batch_id. Every
    /// value passes through EscapeSql, so a null variant or batch matches ''.
    /// </summary>
    private static string GetCurrentStockQuery(List<ItemStockCheckMd> stockRequests)
    {
        var queries = new List<string>();
        foreach (var stockRequest in stockRequests)
        {
            // No location means the main stock row, stored with loc_id '' or NULL. Otherwise
            // loc_id must equal the given id exactly; no LC_ prefix is added here.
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

        // Two or more requests are unioned and one is returned alone. None gives an empty string,
        // which GetCurrentStock treats as nothing to run.
        if (stockRequests.Count > 1)
            return string.Join(" UNION ALL ", queries);
        else if (stockRequests.Count == 1)
            return queries[0];
        else
            return string.Empty;
    }


    /// <summary>
    /// Same choice of query as the list version, without the UniqueID column because only one value
    /// is read back. The exact-row query is built first and replaced when ShowStockSum is set. A
    /// SUM over no rows returns one NULL row, while the exact query returns no row at all.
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
    /// Reads the stock_in total for one exact row of stock_available. A location without the prefix
    /// gets "LC_" added, so "5" becomes "LC_5" while "LC_5" stays as it is. An empty location stays
    /// empty and matches only loc_id '', not NULL. All = "SumStock" ignores location, batch and
    /// variant and sums stock_in over the branch's locations instead. An empty reply gives 0.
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
    /// Mirror of GetCurrentStockIn that reads stock_out, with the same LC_ prefixing, the same
    /// SumStock switch and 0 for an empty reply.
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
        // An empty uid returns a new empty list and leaves the cache as it is.
        var empty = new List<ZendeRix.Models.StockAvailableModel>();
        if (string.IsNullOrEmpty(uid))
            return empty;
        lock (_liveStockCacheLock)
        {
            // A hit needs the same branch scope tag, the same uid (ordinal), rows present and an
            // age under 45 seconds. GetLiveStockOverview and Query_LargeQueryStock use the
            // 3-second _liveStockCacheTtl instead.
            if (string.Equals(_liveStockCacheScope, PelbeVanDb.BranchScopeTag, StringComparison.Ordinal)
                && string.Equals(_liveStockCacheUid, uid, StringComparison.Ordinal)
                && _liveStockCacheRows != null
                && (DateTime.UtcNow - _liveStockCacheAtUtc).TotalSeconds < 45)
            {
                // A hit returns a new list, so callers can change it without touching the cache;
                // the row objects themselves are shared. The empty-UID filter matters because
                // GetLiveStockOverview and Query_LargeQueryStock store every row they read,
                // including rows whose UID came back empty.
                return System.Linq.Enumerable.ToList(_liveStockCacheRows.Where(static r => !string.IsNullOrEmpty(r.UID)));
            }
        }

        // On a miss, the rows for this one uid are reloaded outside the lock, so two callers that
        // miss at once both query and the later one to store wins. ConfigureAwait(false) lets the
        // rest of the method continue off the caller's context, and the lock below still guards
        // the shared fields.
        var live = new ZendeRix.Models.LargeQueryModel();
        await live.ReloadStockAvailableForUids(new[] { uid }).ConfigureAwait(false);
        List<ZendeRix.Models.StockAvailableModel> stocks;
        lock (_liveStockCacheLock)
        {
            // Only rows with a UID are kept. They are stored together with the scope tag, uid and
            // time that the hit test above compares.
            stocks = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(live.StockAvailableList, static r => !string.IsNullOrEmpty(r.UID)));
            _liveStockCacheScope = PelbeVanDb.BranchScopeTag;
            _liveStockCacheUid = uid;
            _liveStockCacheRows = stocks;
            _liveStockCacheAtUtc = DateTime.UtcNow;
        }
        return stocks;
    }

    /// <summary>
    /// Delegates to LocationListModel.BranchStockLocCond for the condition on locIdColumn that the
    /// stock queries here append after AND.
    /// </summary>
    private static string BranchLocCond(string locIdColumn) =>
        ZendeRix.Models.ItemsModel.LocationListModel.BranchStockLocCond(locIdColumn);

    /// <summary>Live available stock per <c>uid</c> from remote <c>stock_available</c> (same formula as Add Purchase).</summary>
    public static async Task<Dictionary<string, double>> GetLiveAvailableByUid(IEnumerable<string> uids)
    {
        // Keys compare case-insensitively, so "a1" and "A1" share one entry. A UID that the
        // database returns in another case overwrites the seeded key's value rather than adding a
        // second entry.
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Blank UIDs are dropped and duplicates collapsed before the query. With none left, the
        // empty dictionary is returned without a database call.
        var list = uids.Where(u => !string.IsNullOrEmpty(u)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0)
            return result;
        // Every requested UID starts at 0, so an item with no stock rows still appears in the
        // result with 0.
        foreach (var u in list)
            result[u] = 0;

        // Each UID is escaped with MEs and quoted, building the text of an IN list such as
        // 'A1','B2'.
        var inList = string.Join(",", list.Select(u => "'" + PelbeVanDb.MEs(u) + "'"));
        var liveStocks = new ZendeRix.Models.LargeQueryModel();
        // Sums StockIn and StockOut from the GenerateStockAvailableQuery output for the listed
        // UIDs, at the branch's locations only. Holds are not read, so available here means in
        // minus out.
        var q = $"SELECT `UID`, SUM(`StockIn`) AS `StockIn`, SUM(`StockOut`) AS `StockOut` " +
            $"FROM ({liveStocks.GenerateStockAvailableQuery()})x WHERE {PelbeVanDb.CollateUnicode("`UID`")} IN ({inList}) AND " +
            $"{BranchLocCond("x.`LocId`")} GROUP BY `UID`";
        await foreach (var row in PelbeVanDb.MySQLStreamAsync(q, r => (
                           UID: r.GetString("UID"),
                           StockIn: ZendeRixHelper.ToDouble(r["StockIn"]?.ToString() ?? "0"),
                           StockOut: ZendeRixHelper.ToDouble(r["StockOut"]?.ToString() ?? "0"))))
        {
            // Rounded to three decimals: in 10.1234 and out 2.5 give 7.623.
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
        // Null, empty or whitespace means the main location and returns "".
        if (string.IsNullOrWhiteSpace(locId))
            return string.Empty;
        var t = locId.Trim();
        // Strips any number of leading LC_ prefixes in any case, so "LC_LC_7" becomes "7".
        while (t.StartsWith("LC_", StringComparison.OrdinalIgnoreCase))
            t = t.Substring(3);
        // "0", "Main Stock" and "MainStock" (any case) also mean main, so "LC_0" and "" compare
        // equal after this.
        if (t == "0" || t.Equals("Main Stock", StringComparison.OrdinalIgnoreCase) || t.Equals("MainStock", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        return t;
    }

    /// <summary>Rows for one UID that match store filter + batch + variant (same pairing as Add Purchase).</summary>
    public static IEnumerable<ZendeRix.Models.StockAvailableModel> FilterLiveStockRows(
        IEnumerable<ZendeRix.Models.StockAvailableModel> liveStocks, string locId, string batchNo,
        string variantId) {
        // Location is compared after NormalizeStockLocationId on both sides. An empty filter keeps
        // only main-location rows, and any other filter needs an equal normalised id, so filter
        // "LC_5" keeps a row stored as "5". An empty batch or variant filter accepts every row,
        // while a given one must equal the row's value exactly, case included. The Where is lazy,
        // so the rows are tested each time the result is enumerated.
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
        // Sums each row's forecast, in-hold and out-hold; no rows gives three zeros. The
        // constructor takes forecast first, then in-hold, then out-hold.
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
        // Turns two full snapshots into a delta list, changing both lists in place. A new row that
        // equals a previous row on UID, variant, location, batch and all four stock figures is
        // dropped. The matching previous row is used up, so it can match only once. Previous rows
        // left unmatched are negated and appended. For example, previous A in 10 and new A in 12
        // give [A in 12, A in -10], which adds 2 when applied as deltas. With an empty PrevData,
        // the new list is returned unchanged.
        if (PrevData.Any())
        {
            var Remove = new List<ZendeRix.Models.StockAvailableModel>();
            foreach (var stock in NewData)
            {
                // Stock_ForeCast is not part of the comparison, so two rows that differ only there
                // count as equal.
                var match = PrevData.FirstOrDefault(p =>
                p.UID == stock.UID && p.Variant_id == stock.Variant_id &&
                p.Loc_id == stock.Loc_id && p.Batch_id == stock.Batch_id &&
                p.Stock_in == stock.Stock_in && p.Stock_out == stock.Stock_out && p.Stock_in_hold == stock.Stock_in_hold && p.Stock_out_hold == stock.Stock_out_hold);

                if (match != null)
                {
                    // Because the matched previous row is removed, two identical new rows need two
                    // identical previous rows for both to be dropped.
                    PrevData.Remove(match);
                    Remove.Add(stock);
                }
            };


            // Remove matched records from NewData
            NewData.RemoveAll(x => Remove.Contains(x));

            // Reverse remaining previous data values and add to New data
            if (PrevData.Any())
            {
                // All is used only to visit every row; the lambda always returns true, so it never
                // stops early. A zero stays 0 rather than becoming negative zero.
                PrevData.All(x =>
                {
                    x.Stock_in = x.Stock_in != 0 ? x.Stock_in * -1 : 0;
                    x.Stock_out = x.Stock_out != 0 ? x.Stock_out * -1 : 0;
                    x.Stock_in_hold = x.Stock_in_hold != 0 ? x.Stock_in_hold * -1 : 0;
                    x.Stock_out_hold = x.Stock_out_hold != 0 ? x.Stock_out_hold * -1 : 0;
                    return true;
                });
                // When these rows are added to stored totals as deltas, the reversed rows cancel
                // the old values.
                NewData.AddRange(PrevData);
            }
        }
        return NewData;
    }

    /// <summary>POS stock `variant_id` for an inventory line: variVerifyAll uses variant_code; legacy uses index only.</summary>
    public static string ResolveInventoryVariantStockId(int vIdx, string vCode, bool multiCode)
    {
        // No index and no code means no variant, which gives "". With multiCode and a code the id
        // is "index✰code", trimmed, so (3, " RED ") gives "3✰RED"; an index of 0 still gives ""
        // even when a code is present. Otherwise the id is just the index, for example "3".
        if (vIdx == 0 && string.IsNullOrWhiteSpace(vCode))
            return string.Empty;
        if (multiCode && !string.IsNullOrWhiteSpace(vCode))
        {
            return vIdx != 0 ? $"{vIdx}✰{vCode.Trim()}" : string.Empty;
        }
        return vIdx != 0 ? vIdx.ToString() : string.Empty;
    }

    /// <summary>Matches single or multi code variants in the catalog after re-fetch for an existing invoice row.</summary>
    public static ZendeRix.Models.ItemsModel.ItemMoreVariant? FindCatalogVariant(string uid, int vIdx, string vCode)
    {
        // Returns null for an empty uid or an index of 0 or below.
        if (string.IsNullOrEmpty(uid) || vIdx <= 0)
            return null;
        // First choice is the item's own VariantList entry with that index that is single- or
        // multi-code. This match ignores the code, so for a multi-code variant the first entry
        // with the index wins.
        var items = ZendeRix.Models.ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == uid);
        var byIndex = items?.moredetails?.VariantList
            ?.FirstOrDefault(x => x.VIdx == vIdx && (x.SingleCode || x.MultiCode));
        if (byIndex != null)
            return byIndex;

        // Fallback is the search-library rows with that uid and index. A row whose code matches
        // the trimmed vCode in any case is preferred, then the first candidate, then null.
        var code = vCode?.Trim() ?? "";
        var candidates = ZendeRix.Models.ItemsModel._itemList.ItemSearchList
            .Where(x => x?.Variant != null && x.UID == uid && x.Variant.VIdx == vIdx &&
                        (x.Variant.SingleCode || x.Variant.MultiCode))
            .ToList();
        var match = candidates.FirstOrDefault(x => string.Equals(x.Variant.VCode?.Trim(), code, StringComparison.OrdinalIgnoreCase))
                   ?? candidates.FirstOrDefault();
        return match?.Variant;
    }

        /// <summary>
        /// Pairs a search row with one stock_available key. UID compares in any case. A row without
        /// a batch matches only an empty batchId, and a batch row needs BatchNo to equal batchId
        /// exactly. A single-code variant needs its index to equal variantId and no code, and a
        /// multi-code variant also needs the code to match in any case. Any other variant accepts
        /// an empty or an equal code. A row without a variant matches only an empty variantId.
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
            // Does nothing unless the stockonbill setting is on and entries were passed.
            if (!SettingsModel._PelbevanSet.stockonbill || searchEntries == null)
                return;

            // Rows are grouped by UID (ordinal). A UID not found in the catalogue is skipped, and
            // its rows keep their current figures.
            foreach (var itemGroup in searchEntries
                         .Where(x => x != null && !string.IsNullOrEmpty(x.UID))
                         .GroupBy(x => x.UID!, StringComparer.Ordinal))
            {
                var item = ItemsModel._itemList.GetItemByUid(itemGroup.Key);
                if (item == null)
                    continue;

                var rows = itemGroup.ToList();
                // Every row of a found item is zeroed first, so a row with no temp stock entry
                // ends at 0 instead of keeping a stale value. When TempStockAvailable is null, the
                // rows stay at 0.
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
                    // A variant id "2✰XL" splits into index "2" and code "XL". An id without the
                    // separator is used whole, with an empty code.
                    if (variantId.Contains("✰"))
                    {
                        var vars = variantId.Split("✰", StringSplitOptions.None);
                        variantId = vars[0];
                        if (vars.Length > 1)
                            variantCode = vars[1];
                    }

                    string batchId = stock.Batch_id ?? string.Empty;
                    // The first row accepted by ItemSearchEntryMatchesStockRow takes the entry.
                    // Entries that match no row are dropped.
                    var target = rows.FirstOrDefault(x =>
                        ItemSearchEntryMatchesStockRow(x, item.uidx, variantId, variantCode, batchId));

                    if (target != null)
                    {
                        // Several entries can land on one row, and their forecast and hold values
                        // add up.
                        target.Stock += stock.Stock_ForeCast;
                        target.StockInHold += stock.Stock_in_hold;
                        target.StockOutHold += stock.Stock_out_hold;
                    }
                }

                // The main row then gets the item-wide totals. MergedStock comes from
                // TempStockForecast, and the main row's holds are replaced, not added to, by the
                // item's temp hold totals.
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
            // A null or empty list writes nothing and starts no push.
            if (stockUpdate is null || !stockUpdate.Any())
                return;

            // One multi-row INSERT covers the whole batch. Every value is a delta: when a row
            // collides with an existing key, the ON DUPLICATE KEY clause adds the four figures to
            // the stored ones. Stored stock_out 5 plus a row with 2 becomes 7, and last_updated
            // takes this call's time.
            string batchQuery = @" INSERT INTO `stock_available` (`uid`, `loc_id`, `variant_id`, `batch_id`, `stock_in`, `stock_out`, `stock_in_hold`, `stock_out_hold`, `last_updated`) VALUES ";
            List<string> values = new List<string>();

            // One epoch time, taken from local DateTime.Now, is used for all rows of the batch.
            int time = PelbeVanHelper1.TimeToEpoch(DateTime.Now);

            foreach (var dbitem in stockUpdate)
            {
                // Only one doubled prefix is removed: "LC_LC_4" becomes "LC_4", and "LC_LC_LC_4"
                // becomes "LC_LC_4".
                var ploc = dbitem.Loc_id;
                if (ploc.StartsWith("LC_LC_"))
                    ploc = ploc.Substring(3); // Remove the first 'LC' prefix if it exists
                // Variant id "0" is written as "", the form used for no variant.
                string vid = dbitem.Variant_id == "0" ? "" : dbitem.Variant_id;
                // Text values go through MEs before being quoted. The numbers are written into the
                // SQL in invariant form, so a comma-decimal locale cannot split a value.
                values.Add(FormattableString.Invariant($" ('{PelbeVanDb.MEs(dbitem.UID ?? "")}', '{PelbeVanDb.MEs(ploc)}', '{PelbeVanDb.MEs(vid ?? "")}', '{PelbeVanDb.MEs(dbitem.Batch_id ?? "")}', {dbitem.Stock_in}, {dbitem.Stock_out}, {dbitem.Stock_in_hold}, {dbitem.Stock_out_hold}, '{time}') "));
            }
            // The rows are joined with commas. The upsert runs before any sync, so the local table
            // is updated first.
            batchQuery += string.Join(", ", values) +
                " ON DUPLICATE KEY UPDATE `stock_in` = `stock_in` + VALUES(`stock_in`), `stock_out` = `stock_out` + VALUES(`stock_out`), `stock_in_hold` = `stock_in_hold` + VALUES(`stock_in_hold`), `stock_out_hold` = `stock_out_hold` + VALUES(`stock_out_hold`), `last_updated` = VALUES(`last_updated`);";
            await PelbeVanDb.MySQLWorkAsync(batchQuery);

            // After the local write, central stock gets the same rows and then each external
            // channel is started. The Galnorio, Shopify, Evdavex and PelneNex pushes are async
            // void and run without being awaited, so checkout does not wait for them and their
            // failures never reach this method.
            PelbeVanCentralSyncHelper.UpdateCentralStock(stockUpdate);

            // Galnorio: push only the signed stock delta for this bill.
            PushStockDeltasToGalnorioAsync(stockUpdate);

            // Shopify: push absolute stock levels. Fire-and-forget so POS
            // checkout isn't slowed by external API calls.
            PushStockToShopifyAsync(stockUpdate);
            PushStockToEvdavexAsync(stockUpdate);
            PushStockToPelneNexAsync(stockUpdate);
            // DeliveryHeroSync gets one UID per row, duplicates included, and its task is
            // discarded.
            if (stockUpdate != null)
                _ = DeliveryHeroSync.PushStockChangesAllAsync(stockUpdate.Select(s => s.UID).ToList());
            
            // Finally the live cache is cleared for every UID and the item stock refresh runs, so
            // readers see the new totals.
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
            // Runs only when Galnorio is enabled with an API key and the catalogue is loaded.
            if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable
                || string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.galnorio.ApiKey)
                || ItemsModel._itemList == null)
                return;

            try
            {
                // Mapped items are those with a non-blank Galnorio id.
                var mapped = ItemsModel._itemList.ItemList
                    .Where(x => !string.IsNullOrWhiteSpace(x?.moredetails?.ecom?.Galnorio?.id))
                    .ToList();
                if (mapped.Count == 0)
                    return;

                List<GalnorioProductStockPushRequest> rows = new(mapped.Count);
                foreach (var item in mapped)
                {
                    // Makes one GetCurrentStock query per item, run one after another.
                    double available = await GetCurrentStock(item.uidx);
                    rows.Add(new GalnorioProductStockPushRequest
                    {
                        PelbevanUid = item.uidx,
                        Stock = available
                    });
                }

                // Sends the rows in chunks of at most 1000, so 2500 rows go as 1000, 1000 and 500.
                // Any exception ends the push silently.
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
            // Only rows with a UID, a loaded item and at least one Shopify id are pushed; the rest
            // are skipped.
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

                    // With a variant id, the variant's own Shopify id is used when it has one;
                    // otherwise the item-level id is used.
                    var shopifyIds = GetShopifyInventoryItemIds(item, s.Variant_id);
                    if (shopifyIds.Count == 0)
                        continue; // Not a Shopify item

                    // Stock for that item and variant is read fresh from the database after the
                    // local upsert, so the pushed figure is absolute, not the delta.
                    double available = await GetCurrentStock(new ItemStockCheckMd(s.UID, null, null, s.Variant_id));
                    // Math.Floor rounds down: 7.9 becomes 7 and -0.5 becomes -1.
                    int qty = (int)Math.Floor(available);

                    // An item listed in several rows of the update is pushed once per row. Any
                    // exception silently ends the remaining pushes of this call.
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

            // Runs only with Evdavex enabled and the catalogue loaded.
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

                    // IdInteger is positive here, so Value holds a number.
                    int productId = evdavex.IdInteger.Value;
                    // Evdavex gets the item-level stock and ignores the variant. An item listed
                    // in several rows is pushed once per row.
                    double available = await GetCurrentStock(item.uidx);

                    // BranchId is fixed at 1, and the item stock goes into StockWeightKg.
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
            // Pushes every Evdavex-mapped item and reports progress as done/total, for example
            // "3/10", then "Done (10 items)". An exception stops the loop with the last count
            // still shown.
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
                PelbevanPref._runtime.AddProgressData("Evdavex Stock", $"0/{total}");

                foreach (var item in mapped)
                {
                    // The filter above kept only items whose IdInteger is above 0, so Value is
                    // present.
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
            // Needs a non-empty update, a loaded catalogue, the AutoPushStock setting and an
            // active PelneNexSync.
            if (stockUpdate == null || stockUpdate.Count == 0 || ItemsModel._itemList == null)
                return;
            if (!SettingsModel._PelbevanSet.ecom.pelneNex.AutoPushStock || !PelneNexSync.Active)
                return;

            try
            {
                // UIDs are de-duplicated so each item is pushed once (its current stock).
                var uids = stockUpdate.Select(s => s.UID).Where(u => !string.IsNullOrWhiteSpace(u)).ToHashSet();
                // The matching items are passed lazily, and PushStockAsync enumerates them.
                var items = ItemsModel._itemList.ItemList.Where(x => uids.Contains(x.uidx));
                await PelneNexSync.PushStockAsync(items);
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
                // Copies the whole item list and pushes it, subject to the same two settings as
                // the per-bill push.
                await PelneNexSync.PushStockAsync(ItemsModel._itemList.ItemList.ToList());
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
            // Returns at most one id. With a variantId, the first variant whose idx as text equals
            // it and that has a positive Shopify id is used alone. A composite id like "3✰RED"
            // never equals an idx, so it falls back. Otherwise the item-level inventoryItemId is
            // used when it is above 0. No Shopify entry gives an empty list.
            var ids = new List<long>();
            var shopify = item.moredetails?.ecom?.Shopify;
            if (shopify == null)
                return ids;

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
        /// Every positive id for the item: the item-level one first, then each variant's, with
        /// repeats skipped. Item 11 with variants 22, 22 and 0 gives [11, 22].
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


        /// <summary>
        /// Reloads the batch lists of the loaded items from `batches`: each batch of an item with
        /// its dates and the quantity still in it (in - out). A batch item with no rows left gets an
        /// empty list.
        /// </summary>
        public static async Task LoadBatches()
        {
            // Nothing happens while the catalogue is not loaded.
            var list = ItemsModel._itemList;
            if (list == null) return;

            // qty is stockin minus stockout, summed per uid, batch_id and batchno. The three dates
            // take their MAX within each group.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `uid`, `batch_id`, `batchno`, MAX(`mfg`) AS `mfg`, MAX(`exp`) AS `exp`, MAX(`reminder_date`) AS `reminder_date`, " +
                "SUM(`stockin`) - SUM(`stockout`) AS `qty` FROM `batches` GROUP BY `uid`, `batch_id`, `batchno`;",
                r => (Uid: PelbeVanDb.SafeStr(r, "uid"), Batch: new BatchDetails
                {
                    BatchId = PelbeVanDb.SafeStr(r, "batch_id"),
                    BatchNo = PelbeVanDb.SafeStr(r, "batchno"),
                    Mfg = PelbeVanDb.MyGetDateTime(r, "mfg"),
                    Exp = PelbeVanDb.MyGetDateTime(r, "exp"),
                    ReminderDate = PelbeVanDb.MyGetDateTime(r, "reminder_date"),
                    Qty = PelbeVanDb.SafeDouble(r, "qty"),
                }));
            // A null result counts as no rows. Rows are grouped by uid, compared ordinally.
            var byItem = (rows ?? new()).GroupBy(x => x.Uid, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Batch).ToList(), StringComparer.Ordinal);

            // The list is copied first, so the loop walks a fixed snapshot. Items without
            // moredetails are skipped, and an item that has rows still gets its list even if it is
            // not flagged as a batch item.
            foreach (var item in list.ItemList.ToList())
            {
                if (item?.moredetails == null) continue;
                if (byItem.TryGetValue(item.uidx, out var batches))
                    item.moredetails.BatchList = new ObservableCollection<BatchDetails>(batches);
                else if (item.moredetails.HasBatch)
                    item.moredetails.BatchList = new ObservableCollection<BatchDetails>();
            }
        }

        /// <summary>
        /// Reloads ItemsModel._stockAvailable from every stock_available row, mapping only batch,
        /// location, uid, variant, stock_in and stock_out; the hold columns are not read. The
        /// collection is cleared before the stream starts, so a reader during the load sees a
        /// partial list.
        /// </summary>
        public static async Task LoadStockAvailable()
        {
            string stockAvailableQuery = " SELECT * FROM stock_available ";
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


        /// <summary>
        /// Reacts to item changes made elsewhere. The watermark only moves back: with current 1000
        /// and oldest 900 it becomes 899, one second before the oldest change, so the next
        /// incremental load reads that row again. An oldest value of 0 or of 1001 leaves it at
        /// 1000. Each deleted UID is then removed from the loaded list.
        /// </summary>
        public static void NoteItemsChangedElsewhere(long oldestLastUpdated, IEnumerable<string> deletedUids)
        {
            // Pull the watermark back so the next incremental load includes
            // rows updated elsewhere.
            if (oldestLastUpdated > 0 && oldestLastUpdated - 1 < _currentLastItemTime)
            {
                // One second of slack before the oldest reported change.
                _currentLastItemTime = (int)Math.Max(0L, oldestLastUpdated - 1);
            }

            // changed records whether any removal happened, so the active list is rebuilt once at
            // the end, and only if something was removed.
            bool changed = false;
            foreach (var uid in deletedUids)
                changed |= ItemsModel._itemList.RemoveItemList(ItemsModel._itemList.GetItemByUid(uid));
            if (changed)
                ItemsModel._itemList.ReloadItemListActive();
        }


        /// <summary>
        /// Resets the incremental load watermarks so the next load fully
        /// re-reads items/stock_available.
        /// </summary>
        public static void ResetIncrementalLoadWatermarks()
        {
            // Zero on both means that a query for last_updated above the watermark, like the one
            // in InitOnlineStock, matches every row.
            _currentLastItemTime = 0;
            _currentLastStockTime = 0;
        }


        /// <summary>
        /// Maps an items row; a NULL moredetails becomes {}.
        /// </summary>
        private static Items MapItemRow(MySqlDataReader r)
        {
            // Reads each column by name. expdate and mfgdate keep their raw value as text, so a
            // date column comes back in whatever form its ToString gives, and NULL becomes "".
            // last_updated is parsed with the invariant culture and truncated, so "1234.9" becomes
            // "1234", and NULL or unparsable text becomes "0". NULL moredetails becomes "{}", and
            // NULL printer and printer_id become "".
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


        /// <summary>
        /// The count is cached for one minute. -1 marks that no count has been taken yet, and
        /// forceRefresh skips the cache.
        /// </summary>
        public static async Task<int> ItemCountAsync(bool forceRefresh = false)
        {
            if (!forceRefresh && _itemCountCache >= 0 && DateTime.UtcNow - _itemCountTakenAt < TimeSpan.FromMinutes(1))
                return _itemCountCache;

            var countQuery = @"SELECT COUNT(`UID`) FROM `items`;";
            // The scalar reply is text and is converted with ConvertToInt.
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
            // A null list gives a new empty list, and a list of one item or none gives a copy.
            if (list == null || list.Count <= 1)
                return list?.ToList() ?? new List<ItemsMain>();

            // A null mode counts as "uid". Modes are matched exactly, so "Name" is not "name" and
            // falls to the default.
            string mode = (sortMode ?? "uid").Trim();
            Func<ItemsMain, string>? key = mode switch
            {
                "name" => x => x.Name ?? "",
                "barcode" => x => x.code ?? "",
                "uid" => x => x.UID ?? "",
                _ => null,
            };
            // For an unknown mode, the caller's own List is handed back when it is one, not a
            // copy.
            if (key == null)
                return list as List<ItemsMain> ?? list.ToList();

            var natural = NaturalStringComparer.Instance;
            string term = (searchKey ?? "").Trim();
            // Ranks each key by how it relates to the term. With term "ab", key "abc" ranks 0,
            // "xab" ranks 1, "zz" ranks 2 and a blank key ranks 3. An empty term puts every
            // non-blank key at 0. Ties sort by the key with NaturalStringComparer, then by name.
            return list
                .OrderBy(x =>
                {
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
            // Blank search text gives "", so the caller can leave the WHERE out.
            if (string.IsNullOrWhiteSpace(searchKey))
                return string.Empty;
            var escaped = PelbeVanDb.MEs(searchKey.Trim());
            // The trimmed term is escaped and wrapped in % on both sides, so "cola" matches any
            // value that contains it.
            var pattern = "'%" + escaped + "%'";
            // Each column is COALESCEd to '', so a NULL column tests false rather than NULL. The
            // three moredetails paths are searched only where the JSON is valid.
            return $"(COALESCE(`Name`,'') LIKE {pattern} OR COALESCE(`UID`,'') LIKE {pattern} OR COALESCE(`code`,'') LIKE {pattern} OR COALESCE(`size`,'') LIKE {pattern} OR COALESCE(`Description`,'') LIKE {pattern} OR (JSON_VALID(`moredetails`) AND (" +
                   $" COALESCE(`moredetails`->>'$.StockDetails.Part','') LIKE {pattern} OR COALESCE(`moredetails`->>'$.StockDetails.ArticleNo','') LIKE {pattern} OR COALESCE(`moredetails`->>'$.CentralSyncId','') LIKE {pattern})))";
        }


        /// <summary>
        /// Builds the stock ledger SQL for one item between datef and datet. Every movement source
        /// is its own UNION ALL branch with the same columns: date, ref, type, variant, locations,
        /// name, source table, stock in and stock out. The outer query filters by date, UID and
        /// variant, orders by Date and adds a running Balance. When datef is a real date, the
        /// method calls itself for everything before datef and puts one Opening row first.
        /// SelectedLocation picks the location mode below.
        /// </summary>
        public static string SingleItemHistory(DateTime datef, DateTime datet, string id, PurchaseVariants variant = null, bool FindOpening = false, LocationModel SelectedLocation = null, string CentralSyncId = "")

        {
            // Normalises a location expression in SQL. '', 'main', '0' or NULL become ''; anything
            // else becomes "LC_" plus the value with every "LC_" removed, so "5" and "LC_5" both
            // give "LC_5".
            string LcLoc(string expr) =>
                $"IF(COALESCE({expr},'') IN ('','main','0'), '', CONCAT('LC_', REPLACE({expr},'LC_','')))";
            // Escapes non-empty text with MEs; null or empty text passes through.
            string Esc(string value) => string.IsNullOrEmpty(value) ? value : PelbeVanDb.MEs(value);
            // The raw id is kept for the recursive opening call, which escapes it itself; passing
            // the escaped id would escape it twice.
            string rawId = id;
            id = Esc(id);
            // Dates become yyyy-MM-dd text. The outer filter compares DATE_FORMAT values of the
            // same form, so both ends are inclusive.
            var fromD = datef.ToString("yyyy-MM-dd");
            var toD = datet.ToString("yyyy-MM-dd");
            // An empty text literal passed through CollateUnicode, used for every column that a
            // branch has no value for.
            string nullQd = CollateUnicode("''");

            // There are three location modes. A null location or an empty Id is the all-locations
            // view, which keeps only purchase, goods receipt and sales rows with no LocationId.
            // "INHOUSE" adds no LocationId filter and handles transfers separately. Any other
            // location keeps only that location's rows when its ShowInLocal is set, and adds no
            // location filter otherwise.
            bool isInHouseMode = SelectedLocation?.Id == "INHOUSE";
            bool globalOnlyMode = false;
            bool localOnlyMode = false;
            // In-house mode uses an empty location text; otherwise the location id is escaped for
            // the transfer conditions.
            string loc = isInHouseMode ? "" : Esc(SelectedLocation?.Id ?? string.Empty);

            // Determine filter mode
            if (SelectedLocation == null)
            {
                // Null location = Show All Locations mode
                globalOnlyMode = true;
            }
            else if (SelectedLocation != null && string.IsNullOrEmpty(SelectedLocation.Id))
            {
                // Empty ID = All Locations mode (null location)
                globalOnlyMode = true;
            }
            else if (SelectedLocation != null && !isInHouseMode)
            {
                // Specific location - determine if we should show local only
                var isCurrentBranch = SelectedLocation.IsCurrentBranch;
                var showInLocal = SelectedLocation.ShowInLocal;

                    localOnlyMode = showInLocal;
            }
           



            // JSON values from the inventory row (alias i), used when no itemvariant row joins.
            var names = AliasMoreDetailsValue("i", "VIdx", "''");
            var code = AliasMoreDetailsValue("i", "VCode", "''");
            var vname = AliasMoreDetailsValue("i", "VName", "''");
            var VType = AliasMoreDetailsValue("i", "VType", "''");
            // Display name: the joined variant's name when present, else "Type or Name : Code"
            // when a code exists (for example "Size : XL"), else the plain name.
            string vNameDisplay = "CASE WHEN COALESCE(iv.`VNameDisplay`, '') != '' THEN iv.`VNameDisplay` " +
                "WHEN COALESCE(" + code + ", '') != '' THEN CONCAT(COALESCE(NULLIF(" + VType + ", ''), NULLIF(" + vname + ", ''), ''), ' : ', " + code + ") " +
                "WHEN COALESCE(" + vname + ", '') != '' THEN " + vname + " " +
                "ELSE '' END"; // For JOIN queries using iv alias
            var VName = CollateUnicode(vNameDisplay);
            // Joined variant values win over the inventory row's own moredetails values, and each
            // falls back to ''.
            var VCode = CollateUnicode("COALESCE(iv.`VCode`, " + code + ", '')");
            var VIdx = CollateUnicode("COALESCE(CAST(iv.`Vidx` AS CHAR), " + names + ", '')");
            var VType2 = CollateUnicode("COALESCE(iv.`VType`, " + VType + ", '')");
            // The five variant columns that every inventory branch adds after Type.
            var JoinQuery = $" , {CollateUnicode("iv.VInvId")} AS 'VInvId', {VIdx} AS 'Vidx', {VCode} AS 'VCode', {VType2} AS 'VType', {VName} AS 'VName'";
            // Expands each itemvariant row's Variants array into one row per variant, and a
            // multi-code variant into one row per CodeList code. Each such list row gets VQty -1
            // or 1 by the sign of the variant's Qty, so a variant purchased as three listed codes
            // appears as three one-unit rows. The join requires: the same item and invoice (invId
            // against InvId or InvNo); PurchaseReturn for return rows and inventory otherwise; the
            // same index and code when the line's VIdx is not 0; and a matching batch slice when
            // the variant row has one.
            var jointable = " LEFT OUTER JOIN (" +
                "SELECT v.`refno`, v.`mode`, " +
                "(CASE WHEN JSON_VALID(v.`moredetails`) THEN COALESCE(v.`moredetails`->>'$.invId', '') ELSE '' END) AS VInvId, " +
                "j.`Vidx`, COALESCE(j.`ListCode`, j.`VCode`, '') AS VCode, j.`VName`, j.`VType`, " +
                "CASE WHEN j.`ListCode` IS NOT NULL THEN IF(COALESCE(j.`VQty`, 0) < 0, -1, 1) ELSE COALESCE(j.`VQty`, 0) END AS VQty, " +
                "CASE " +
                "WHEN COALESCE(j.`ListCode`, j.`VCode`, '') != '' THEN CONCAT(COALESCE(NULLIF(j.`VType`, ''), NULLIF(j.`VName`, ''), ''), ' : ', COALESCE(j.`ListCode`, j.`VCode`, '')) " + // Use ListCode as VCode when multicode
                "WHEN COALESCE(j.`VName`, '') != '' THEN j.`VName` " +
                "ELSE '' END AS VNameDisplay, " +
                $"(CASE WHEN JSON_VALID(v.`moredetails`) THEN v.`moredetails`->>'$.SliceId' ELSE NULL END) AS VSlice " + // Slice ID for computed sales rows
                                                                                                                   "FROM `itemvariant` v " +
                                                                                                                   "JOIN JSON_TABLE(" +
                                                                                                                   "CASE WHEN JSON_VALID(v.`moredetails`) THEN v.`moredetails`->'$.Variants' ELSE JSON_ARRAY() END, " +
                                                                                                                   "'$[*]' COLUMNS(" +
                                                                                                                   "`Vidx` INT PATH '$.idx', " +
                                                                                                                   "`VCode` VARCHAR(200) PATH '$.Code', " +
                                                                                                                   "`VName` VARCHAR(200) PATH '$.Name', " +
                                                                                                                   "`VType` VARCHAR(200) PATH '$.Type', " +
                                                                                                                   "`VQty` DOUBLE PATH '$.Qty', " +
                                                                                                                   "`MultiCode` BOOLEAN PATH '$.MultiCode', " +
                                                                                                                   "NESTED PATH '$.CodeList[*]' COLUMNS (" +
                                                                                                                   "`ListCode` VARCHAR(200) PATH '$.Code'" +
                                                                                                                   ")" +
                                                                                                                   ")" +
                                                                                                                   ") AS j" +
                                                                                                                   ") iv ON i.`uid` = iv.`refno` " +
                                                                                                                   "AND (iv.`VInvId` = CAST(i.`InvId` AS CHAR) OR iv.`VInvId` = i.`InvNo`) " +
                                                                                                                   "AND ((i.`Mode` = 'Return' AND iv.`mode` = 'PurchaseReturn') OR (COALESCE(i.`Mode`, '') != 'Return' AND iv.`mode` = 'inventory')) " +
                                                                                                                   // CRITICAL: When VIdx is 0 or missing, it's a non-variant (batch) - don't join with variants
                                                                                                                   // When VIdx is > 0, it's a variant - join normally
                                                                                                                   "AND IF(CAST(CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VIdx', i.`moredetails`->>'$.vIdx', '0') ELSE '0' END AS UNSIGNED) != 0, " +
                                                                                                                   "CAST(CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VIdx', i.`moredetails`->>'$.vIdx', '0') ELSE '0' END AS UNSIGNED) = iv.`Vidx` " +
                                                                                                                   "AND COALESCE(CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VCode', i.`moredetails`->>'$.vCode', '') ELSE '' END, '') = COALESCE(iv.`VCode`, ''), " +
                                                                                                                   "1 = 1) " + // Batch entries (VIdx = 0 or missing) - always match
                                                                                                                   $" AND (iv.VSlice IS NULL OR " + CollateUnicode("iv.VSlice") +
                                                                                                                   $" = " + CollateUnicode("(CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.Batch.BatchId', '') ELSE '' END)") + ") ";

            // Purchase quantity in base units: the variant row's quantity when joined, else Qty +
            // free, made positive and multiplied by UnitOfMain.Convert (1 when missing). Qty 5,
            // free 1 and Convert 12 with no variant give 72.
            var VQty = "ABS(COALESCE(iv.VQty, i.Qty + i.free)) * (CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfMain.Convert', 1) ELSE 1 END)";
            // The same figure with the sign restored, so a negative purchase line reduces stock-in
            // instead of adding to it.
            var VQtySigned = "(CASE WHEN COALESCE(iv.VQty, i.Qty + i.free) < 0 THEN -1 ELSE 1 END) * " + VQty;
            // Variant columns for sales rows, read from the sales line's own moredetails (alias
            // s).
            var Altvariant = $", {AliasMoreDetailsValue("s", "InvId", "''")} AS 'VInvId', {AliasMoreDetailsValue("s", "VIdx", "''")} AS 'VIdx', {AliasMoreDetailsValue("s", "VCode", "''")} AS 'VCode', {nullQd} AS 'VType', {AliasMoreDetailsValue("s", "VName", "''")} AS 'VName' ";
            // All five variant columns empty, for branches with no variant data.
            var blankquery = $", {nullQd} AS 'VInvId', {nullQd} AS 'Vidx', {nullQd} AS 'VCode', {nullQd} AS 'VType', {nullQd} AS 'VName'";
            // Variant columns from the JSON_TABLE alias j, used for ingredient rows; BlanksQuery
            // is the same text.
            var JColQuery = $", {nullQd} AS 'VInvId', {CollateUnicode("j.`VIdx`")} AS 'Vidx', {CollateUnicode("j.`VCode`")} AS 'VCode', {nullQd} AS 'VType', {CollateUnicode("j.`VName`")} AS 'VName'";
            var BlanksQuery = JColQuery;
            // moredetails LocationId read through the inventory (i), sales (s) and production (p)
            // aliases.
            var RefCol = AliasMoreDetailsValue("i", "LocationId", "''");
            var reloca = AliasMoreDetailsValue("s", "LocationId", "''");
            var jloc = AliasMoreDetailsValue("p", "LocationId", "''");
            String location = CollateUnicode("COALESCE(l.location,'')");
            String locationreal = CollateUnicode("l.location");
            var variantFilter = "";

            // Filters the ledger to one variant when its idx is not 0. A variant with a code is
            // filtered by that exact code; otherwise by name, accepting the bare name or a display
            // name that starts with it, such as "Red : R01".
            if (variant != null && variant.idx != 0)
            {
                variantFilter = $" AND Vidx = '{variant.idx}' ";
                if (!string.IsNullOrEmpty(variant.Code))
                {
                    variantFilter += " AND VCode = '" + PelbeVanDb.MEs(variant.Code) + "' ";
                }
                else if (!string.IsNullOrEmpty(variant.Name))
                {
                    variantFilter += $" AND (VName = '{PelbeVanDb.MEs(variant.Name)}' OR VName LIKE CONCAT('{PelbeVanDb.MEs(variant.Name)}', ' : %')) ";
                }
            }
            // Build date filter for the outer query
            var dateFilter = $" WHERE (`Date` between '{fromD}' AND '{toD}') AND `UID` = '{id}' {variantFilter} ";

            // The date, UID and variant filter is applied in the outer query to columns every
            // branch produces, so no branch needs its own copy.
            var Ledger = dateFilter;
            // Transfer conditions for the chosen location: ldloc tests the loc_id column, and
            // locjsn tests moredetails LocId.
            var ldloc = $" AND loc_id = '" + loc + "' ";
            var locjsn = $" AND (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.LocId','') ELSE '' END) = '" + loc + "' ";

            // Transfer quantities use the same base-unit conversion as StockQuery.
            var VQtyToBase = StockTransferBaseQtySql;
            var vcode = MoreDetailsValue("VCode", "''");
            var vnameX = MoreDetailsValue("VName", "''");
            var vtypeX = MoreDetailsValue("VType", "''");
            // Transfer variant name: "Type or Name : Code" when both a code and a type or name
            // exist, else the name.
            String vNameTransfer = "CASE " +
                "WHEN COALESCE(" + vcode + ", '') != '' AND COALESCE(NULLIF(" + vtypeX + ", ''), NULLIF(" + vnameX + ", ''), '') != '' THEN CONCAT(COALESCE(NULLIF(" + vtypeX + ", ''), NULLIF(" + vnameX + ", '')), ' : ', " + vcode + ") " +
                "ELSE " + vnameX + " END";
            var VName2 = CollateUnicode(vNameTransfer);
            // Columns shared by every transfer branch: the source location from moredetails LocId
            // and LocName, and the destination from loc_id and location. Each branch appends its
            // own Stock-in and Stock-out.
            var queryForTransfer = " SELECT " +
                CollateUnicode("DATE_FORMAT(`transferdate`, '%Y-%m-%d')") + " AS 'Date', " +
                CollateUnicode("`uid`") + " AS 'UID', " +
                CollateUnicode("`transferid`") + " AS 'RefID', " +
                CollateUnicode("'Stock Transfer'") + " AS 'Type', " +
                nullQd + " AS 'VInvId', " +
                MoreDetailsValue("VIdx", "''") + " AS 'Vidx', " +
                vcode + " AS 'VCode', " +
                vtypeX + " AS 'VType', " + VName2 + " AS 'VName', " +
                CollateUnicode("`location`") + " AS 'location', " +
                CollateUnicode("`loc_id`") + " AS 'LocationId', " +
                MoreDetailsValue("LocId", "''") + " AS 'SourceLocationId', " +
                CollateUnicode("COALESCE(`loc_id`,'')") + " AS 'DestLocationId', " +
                MoreDetailsValue("LocName", "''") + " AS 'SourceLocationName', " +
                CollateUnicode("`location`") + " AS 'DestLocationName', " +
                CollateUnicode("`reff`") + " AS 'Name', " +
                CollateUnicode("'stocktransfer'") + " AS 'Table', ";
            // In in-house mode, a user who cannot see all stock is limited to rows at the branch's
            // locations.
            bool reportAll = PelbeVanBranchScope.ReportSeesAllStock;
            string reportBranchLcFilter = "";
            string reportBranchLcFilterPost = "";
            if (isInHouseMode && !reportAll)
            {
                // reportBranchLcFilter tests moredetails LocId and reportBranchLcFilterPost tests
                // loc_id, both after LcLoc normalisation.
                reportBranchLcFilter = PelbeVanBranchScope.ReportStockLocAnd(
                    LcLoc("(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.LocId' ELSE '' END)"));
                reportBranchLcFilterPost = PelbeVanBranchScope.ReportStockLocAnd(LcLoc("`loc_id`"));
                // The condition text is trimmed and its first four characters dropped, which
                // assumes it starts with "AND "; what remains becomes one side of an OR.
                var transferPostBranchCond = PelbeVanBranchScope.ReportStockLocAnd(LcLoc("`LocationId`")).Trim().Substring(4);
                // Non-transfer rows must have a LocationId inside the branch; transfer rows are
                // already limited by their own branch filters.
                Ledger = Ledger + " AND (`Table` = 'stocktransfer' OR " + transferPostBranchCond + ") ";
            }

            String MytQuery;
            // In-house transfers. Each transfer with no locref counts twice: once as recorded,
            // kept when its source (moredetails LocId) is in the branch, and once reversed, kept
            // when its destination (loc_id) is in the branch. Rows with a locref count as recorded
            // when they have no source, and reversed when they have a source but no loc_id.
            if (isInHouseMode)
            {
                // In-house stock transfers

                // Common SELECT part for all Union queries
                var commonSelect = queryForTransfer;

                // Common WHERE clause
                var commonWhere = $" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` = '' AND `uid` = '{id}' ";

                // Case 1: locref = ''
                String Q1 = commonSelect + $" IF(`inout`='In', {VQtyToBase}, 0) AS 'Stock-in', IF(`inout`='Out', {VQtyToBase}, 0) AS 'Stock-out' " +
                           commonWhere + reportBranchLcFilter + " ";

                // Q2 swaps In and Out, so an 'Out' row counts as stock in for the receiving side.
                String Q2 = commonSelect + $" IF(`inout`='Out', {VQtyToBase}, 0) AS 'Stock-in', IF(`inout`='In', {VQtyToBase}, 0) AS 'Stock-out' " +
                           commonWhere + reportBranchLcFilterPost + " ";

                // Case 2: locref != ''
                string FilterNew = " FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` != '' AND `uid` = '" + id + "' ";

                String Q3 = commonSelect + $" IF(`inout`='In', {VQtyToBase}, 0) AS 'Stock-in', IF(`inout`='Out', {VQtyToBase}, 0) AS 'Stock-out' " +
                           FilterNew +
                           " AND (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.LocId','') ELSE '' END) = ''" + reportBranchLcFilter + " ";

                // Q4 is reversed like Q2, for rows that name a source but have no loc_id.
                String Q4 = commonSelect + $" IF(`inout`='Out', {VQtyToBase}, 0) AS 'Stock-in', IF(`inout`='In', {VQtyToBase}, 0) AS 'Stock-out' " +
                           FilterNew +
                           " AND COALESCE(`loc_id`,'') = '' AND (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.LocId','') ELSE '' END) != ''" + reportBranchLcFilter + " ";

                // The text starts with UNION ALL, so it can follow the stock adjustment branch
                // directly.
                MytQuery = " UNION ALL " + Q1 + " UNION ALL " + Q2 + " UNION ALL " + Q3 + " UNION ALL " + Q4;
            }
            else
            {
                // Transfers filtered by loc_id and by the JSON location
                MytQuery = " UNION ALL " + queryForTransfer + $" {VQtyToBase} AS 'Stock-in', 0 AS 'Stock-out'" +
                    $" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` = '' AND `inout`='Out' AND `uid` = '{id}' {ldloc} " +
                    " UNION ALL " + queryForTransfer + $" 0 AS 'Stock-in', {VQtyToBase} AS 'Stock-out' " +
                    $" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` = '' AND `inout`='In' AND `uid` = '{id}' {ldloc} " +
                    " UNION ALL " + queryForTransfer + $" 0 AS 'Stock-in', {VQtyToBase} AS 'Stock-out'" +
                    $" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` = '' AND `inout`='Out' AND `uid` = '{id}' {locjsn} " +
                    " UNION ALL " + queryForTransfer + $" {VQtyToBase} AS 'Stock-in', 0 AS 'Stock-out' " +
                    $" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` = '' AND `inout`='In' AND `uid` = '{id}' {locjsn} ";
                MytQuery = MytQuery + " UNION ALL " + queryForTransfer + $" {VQtyToBase} AS 'Stock-in', 0 AS 'Stock-out'" +
                    $" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` != '' AND `inout`='In' AND `uid` = '{id}'  {locjsn} " +
                    " UNION ALL " + queryForTransfer + $" 0 AS 'Stock-in', {VQtyToBase} AS 'Stock-out' " +
                    $" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` != '' AND `inout`='Out' AND `uid` = '{id}'  {locjsn} ";
            }

            // Location filters
            var CentralHist = "";
            var CentralSalesFilter = "";

            if (globalOnlyMode)
            {
                // All-locations view: purchase, goods receipt and sales rows must have an empty
                // LocationId.
                CentralHist = " AND (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) = '' ";
                CentralSalesFilter = " AND (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END) = '' ";
            }
            else if (localOnlyMode)
            {
                // Local view: purchase rows may store the id with or without LC_, so loc "5"
                // accepts "LC_5" and "5", while sales rows must equal "5" exactly.
                CentralHist = $" AND (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) IN ('LC_{loc}', '{loc}')  ";
                CentralSalesFilter = " AND (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END) = '" + loc + "' ";
            }

            // Construct CentralHist properly by replacing i.moredetails with g.moredetails
            var CentralHistForView = CentralHist.Replace("i.moredetails", "g.moredetails");

            // Apply location filter to production rows in local mode
            var locationFilterJloc = localOnlyMode && !string.IsNullOrEmpty(loc)
                ? $" AND (CASE WHEN JSON_VALID(p.moredetails) THEN COALESCE(p.moredetails->>'$.LocationId', '') ELSE '' END) = '" + loc + "' "
                : string.Empty;

            // Sales rows marked deleted in refinvoice or Ref are left out of every sales branch.
            var PSaleWhere = " AND COALESCE(s.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(s.`Ref`,'') NOT IN ('delete','delete1') ";
            // Rental lines (moredetails porc) are left out of the sales and return branches, but
            // not out of the production-on-sales branches.
            var PSaleExclude =
                    " AND (CASE WHEN JSON_VALID(s.`moredetails`) THEN " +
                    "COALESCE(s.`moredetails`->>'$.porc','') ELSE '' END" +
                    ") != 'Rental' ";

            // Date columns are formatted yyyy-MM-dd, so the outer date filter and the ORDER BY
            // compare text of one form.
            var qdateG = CollateUnicode("DATE_FORMAT(`Date`, '%Y-%m-%d')");
            var qdateP = CollateUnicode("DATE_FORMAT(`date`, '%Y-%m-%d')");
            var queryD = CollateUnicode("DATE_FORMAT(`Date`, '%Y-%m-%d')");

            var sourceLocIdExpr = nullQd + " AS 'SourceLocationId'";
            var sourceLocNameExpr = nullQd + " AS 'SourceLocationName'";
            // Six location columns in union order: location name, LocationId, empty source id,
            // destination id (the same value), empty source name and destination name.
            string LocationColumns(string locId) =>
                locationreal + " AS 'location', " + locId + " AS 'LocationId', " + sourceLocIdExpr + ", " + locId + " AS 'DestLocationId', " + sourceLocNameExpr + ", " + location + " AS 'DestLocationName'";

            var locationTail = LocationColumns(RefCol);
            var reLocid = AliasMoreDetailsValue("g", "LocationId", "''");
            // Goods receipts add stock only when moredetails GrnStockIn is 'true' and Status is
            // not 'Disabled'. The purchase branches skip lines marked StockByGrn 'true', so stock
            // received through a receipt is counted once.
            var locationGood = LocationColumns(reLocid);

            // Goods Receipt stock-in
            var goodsReceiptQuery = " UNION ALL " +
                " SELECT " + qdateG + " AS 'Date', " + CollateUnicode("g.`uid`") + " AS 'UID', " + CollateUnicode("g.`InvNo`") + " AS 'RefID', " +
                CollateUnicode("CONCAT('Goods receipt from ', COALESCE(g.`Supplier`, ''))") + " AS 'Type' " +
                blankquery +
                ", " + locationGood + ", " + CollateUnicode("'Goods Receipt'") + " AS 'Name', " + CollateUnicode("'goodsreceipt'") + " AS 'Table', g.`Qty` AS 'Stock-in', 0 AS 'Stock-out' " +
                " FROM `goodsreceipt` g LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(g.moredetails) THEN COALESCE(g.moredetails->>'$.LocationId', '') ELSE '' END) " +
                " WHERE g.`uid` = '" + id + "' AND JSON_VALID(g.`moredetails`) AND COALESCE(g.`moredetails`->>'$.GrnStockIn','') = 'true' AND COALESCE(g.`moredetails`->>'$.Status','') != 'Disabled' " + CentralHistForView + " ";

            var locationSale = LocationColumns(reloca);

            // Normalises an ingredient's LocationId to LC_ form: "LC_12" stays, "LC12" and "12"
            // become "LC_12", and empty stays empty.
            var goodsLoc = "IF(COALESCE(j.`LocationId`,'') = '', '', CONCAT('LC_', CASE WHEN j.`LocationId` REGEXP '^LC_[0-9]+$' THEN SUBSTRING(j.`LocationId`, 4) WHEN j.`LocationId` REGEXP '^LC[0-9]+$' THEN SUBSTRING(j.`LocationId`, 3) ELSE j.`LocationId` END))";
            // The same location as a bare id ("LC_12" and "LC12" both give "12"), used for the
            // join to location.
            var goodsLocId = "CASE WHEN COALESCE(j.`LocationId`,'') = '' THEN '' WHEN j.`LocationId` REGEXP '^LC_[0-9]+$' THEN SUBSTRING(j.`LocationId`, 4) WHEN j.`LocationId` REGEXP '^LC[0-9]+$' THEN SUBSTRING(j.`LocationId`, 3) ELSE j.`LocationId` END";
            var productionuid = CollateUnicode(goodsLoc);
            var locationProduction = LocationColumns(productionuid);
            // The sale line's own location with LC_ added, used when the ingredient row has none.
            var sourceLocationId = $"CASE WHEN JSON_VALID(s.`moredetails`) AND COALESCE(s.`moredetails`->>'$.LocationId','') != '' THEN CONCAT('LC_', s.`moredetails`->>'$.LocationId') ELSE '' END";
            var locationSalePrefix = CollateUnicode("COALESCE(NULLIF(" + goodsLoc + ", ''), " + sourceLocationId + ")");
            var locationSaleCore = "COALESCE(NULLIF(" + goodsLocId + ", ''), (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END))";
            var locationSaleStock = LocationColumns(locationSalePrefix);

            // Expands a sale's InStock list into ingredient rows with quantity, location and
            // variant; ON TRUE keeps the join unconditional.
            var ssumulate = "JSON_TABLE(CASE WHEN JSON_VALID(s.`moredetails`) THEN s.`moredetails` ELSE '[]' END, '$.InStock[*]' COLUMNS(uid VARCHAR(20) PATH '$.ingredient_id', mqty Double PATH '$.ingredient_qty', LocationId VARCHAR(100) PATH '$.LocationId', VIdx VARCHAR(20) PATH '$.VIdx', VCode VARCHAR(100) PATH '$.VCode', VName VARCHAR(200) PATH '$.VName', StockVariantId VARCHAR(100) PATH '$.StockVariantId')) j ON TRUE";
            // Branches, in order: purchases in, goods receipts in, purchase returns out, damage
            // out, stock adjustments out (Qty < 0) or in (Qty > 0), and transfers. Then production
            // ingredients out (QuantityPre times the ingredient qty) and production output in
            // (TinyPackCount when above 0, else QuantityPre). Last come combo sales in, their
            // ingredients out (mqty*qty*bundle), sales out (Qty*Bundle) and sales returns in
            // (Qty*Bundle*-1). Each branch skips disabled rows.
            var locationPreproduction = LocationColumns(jloc);

            //this is the ledger SELECT
            var query =
            " SELECT x.*, cast((@Balance := @Balance + `Stock-in` - `Stock-out`) AS decimal(16, 2)) AS Balance FROM ( SELECT * FROM ( " +
            " SELECT " + qdateG + " AS 'Date', " + CollateUnicode("i.`uid`") + " AS 'UID', " + CollateUnicode("i.`InvNo`") + " AS 'RefID', " + CollateUnicode("CONCAT('Purchase from ', i.`Supplier`)") + " AS 'Type' " +
            JoinQuery +
            ", " + locationTail +
            ", " + CollateUnicode("'Inventory'") + " AS 'Name', " + CollateUnicode("'inventory'") + " AS 'Table', " + VQtySigned +
            " AS 'Stock-in', 0 AS 'Stock-out'  " +
            " FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) " + jointable +
            " WHERE i.`Mode` NOT IN ('Return','Damage', 'StockAdjustment') AND i.`Ref` != 'Disable' " + CentralHist + " AND (i.Supplier != 'Damage' AND i.BillNo != 'Damage') " +
            " AND NOT (JSON_VALID(i.`moredetails`) AND COALESCE(i.`moredetails`->>'$.StockByGrn','') = 'true') " +

            " " +
            " " + goodsReceiptQuery + " " +

            " UNION ALL " +
            " SELECT " + qdateG + " AS 'Date', " + CollateUnicode("i.`uid`") + " AS 'UID', " + CollateUnicode("i.`InvNo`") + " AS 'RefID', " + CollateUnicode("'Purchase Return'") + " AS 'Type' " + JoinQuery +
            ", " + locationTail + ", " + CollateUnicode("concat(`Ref`,`Notes`)") + " AS 'Name', " + CollateUnicode("'inventory'") + " AS 'Table', 0 AS 'Stock-in', " + VQty + " AS 'Stock-out' " +
            " FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) " + jointable +
            " WHERE i.`Mode` = 'Return' AND i.`Ref` != 'Disable' " + CentralHist + " " +
            " AND NOT (JSON_VALID(i.`moredetails`) AND COALESCE(i.`moredetails`->>'$.StockByGrn','') = 'true') " +

            " " +

            " UNION ALL " +
            " SELECT " + qdateG + " AS 'Date', " + CollateUnicode("i.`uid`") + " AS 'UID', " + CollateUnicode("i.`InvNo`") +
            " AS 'RefID', " + CollateUnicode("'Damage'") + " AS 'Type'  " + JoinQuery +
            ", " + locationTail + ", " +
            CollateUnicode("concat(`Ref`,`Notes`)") + " AS 'Name', " + CollateUnicode("'inventory'") + " AS 'Table',  0 AS 'Stock-in', " +
            VQty + " AS 'Stock-out' " +
            " FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) " + jointable +
            " WHERE i.`Mode` = 'Damage' AND i.`Ref` != 'Disable' " + CentralHist + " " +

            " UNION ALL " +
            " SELECT " + qdateG + " AS 'Date', " + CollateUnicode("i.`uid`") + " AS 'UID', " + CollateUnicode("i.`InvNo`") + " AS 'RefID', " +
            CollateUnicode("'Stock Adjustment'") + " AS 'Type' " + JoinQuery +
            ", " + locationTail + ", " + CollateUnicode("i.`Supplier`") + " AS 'Name', " + CollateUnicode("'inventory'") + " AS 'Table', 0 AS 'Stock-in', " +
            VQty + " AS 'Stock-out' " +
            " FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) " + jointable +
            " WHERE i.Qty < 0 AND i.`Mode`='StockAdjustment' AND i.`Ref` != 'Disable' " + CentralHist + " " +

            " UNION ALL " +
            " SELECT " + qdateG + " AS 'Date', " + CollateUnicode("i.`uid`") + " AS 'UID', " + CollateUnicode("i.`InvNo`") + " AS 'RefID', " +
            CollateUnicode("'Stock Adjustment'") + " AS 'Type' " + JoinQuery +
            ", " + locationTail + ", " + CollateUnicode("i.`Supplier`") + " AS 'Name', " + CollateUnicode("'inventory'") + " AS 'Table', (COALESCE(iv.VQty, i.Qty) * (CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfMain.Convert', 1) ELSE 1 END)) AS 'Stock-in', 0 AS 'Stock-out' " +
            " FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) " + jointable +
            " WHERE i.Qty > 0 AND i.`Mode`='StockAdjustment' AND i.`Ref` != 'Disable' " + CentralHist + " " +

            " " +
            MytQuery + " " +

            " UNION ALL " +
            // Critical Goods used by production
            " SELECT " + qdateP + " AS 'Date', " + CollateUnicode("j.`uid`") + " AS 'UID', " + nullQd + " AS 'RefID',  " + CollateUnicode("CONCAT('Materials used on production of ',`ItemNamePre`, ' @ ', (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.Time','--:--') ELSE '--:--' END))") + " AS 'Type' " + JColQuery +
            ", " + locationProduction + ", " + CollateUnicode("' '") + " AS 'Name', " + CollateUnicode("'preproduction'") + " AS 'Table', 0 AS 'Stock-in', QuantityPre * j.qty AS 'Stock-out' " +
            " FROM `preproduction` p JOIN JSON_TABLE(CASE WHEN JSON_VALID(p.`moredetails`) THEN p.`moredetails` ELSE '[]' END, '$.prePrd[*]' COLUMNS(uid VARCHAR(20) PATH '$.uid',`qty` varchar(20) path '$.qty', LocationId VARCHAR(20) PATH '$.LocationId', VIdx VARCHAR(20) PATH '$.VIdx', VCode VARCHAR(100) PATH '$.VCode', VName VARCHAR(200) PATH '$.VName'))j ON TRUE LEFT JOIN (SELECT id, location FROM location) l ON l.id = " + goodsLocId +
            " WHERE  p.`status` !='Disable' " + PendingPostProductionExcludeSql("p.`moredetails`") +
            " and j.`uid`= '" + id + "' " + locationFilterJloc + " " +
            " UNION ALL " +
            // Critical Goods produced by production
            " SELECT " + qdateP + " AS 'Date', " + CollateUnicode("`ItemIDPre`") + " AS 'UID', " + nullQd + " AS 'RefID', " + CollateUnicode("'Production'") + " AS 'Type' " + blankquery +
            ", " + locationPreproduction + ", " + CollateUnicode("' '") + " AS 'Name', " + CollateUnicode("'preproduction'") + " AS 'Table', CASE WHEN JSON_VALID(p.moredetails) AND COALESCE(p.moredetails->>'$.TinyPackCount', 0) + 0 > 0 THEN (p.moredetails->>'$.TinyPackCount') + 0 ELSE p.`QuantityPre` END AS 'Stock-in',0  AS 'Stock-out' " +
            " FROM `preproduction` p LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(p.moredetails) THEN COALESCE(p.moredetails->>'$.LocationId', '') ELSE '' END)  WHERE  p.`status` !='Disable' " + PendingPostProductionExcludeSql("p.`moredetails`") +
            " and p.`ItemIDPre` = '" + id + "'  " + locationFilterJloc + " " +

            " UNION ALL " +
            // Critical Goods by sales production
            " SELECT " + queryD + " AS 'Date', " + CollateUnicode("s.`ItemID`") + " AS 'UID', " + CollateUnicode("`InvoiceNo`") + " AS 'RefID', " + CollateUnicode("'Production on sales'") + " AS 'Type' " +
            Altvariant + ", " + locationSale + ", " + CollateUnicode("`invoicetype`") + " AS 'Name', " + CollateUnicode("'sales_items'") + " AS 'Table', (`Qty`*`bundle`) AS 'Stock-in', 0 AS 'Stock-out' " +
            $" FROM `sales_items` s LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END) WHERE (CASE WHEN JSON_VALID(s.`moredetails`)  THEN JSON_LENGTH(s.`moredetails`->>'$.InStock') ELSE 0 END) != 0 AND `BillStatus` != 'Disable' AND invoicetype != 'Return' " +
            PSaleWhere + " " + CentralSalesFilter + " " +
            " UNION ALL " +
            // Critical Goods used by sales production
            " SELECT " + queryD + " AS 'Date', " + CollateUnicode("j.`uid`") + " AS 'UID', " + CollateUnicode("`InvoiceNo`") + " AS 'RefID', " + CollateUnicode("'Materials used on sales'") + " AS 'Type' " +
            BlanksQuery + ", " + locationSaleStock + ", " + CollateUnicode("`invoicetype`") + " AS 'Name', " + CollateUnicode("'sales_items'") + " AS 'Table', 0 AS 'Stock-in', (`mqty`*`qty`*`bundle`) AS 'Stock-out' " +
            " FROM sales_items s JOIN " + ssumulate + " LEFT JOIN (SELECT id, location FROM location) l ON l.id = " + locationSaleCore +
            " WHERE `BillStatus` != 'Disable' AND invoicetype != 'Return' AND j.`uid`= '" + id + "' " +
            PSaleWhere + " " + CentralSalesFilter + " " +

            " UNION ALL " +
            // Critical Goods sales
            " SELECT " + queryD + " AS 'Date', " + CollateUnicode("`ItemID`") + " AS 'UID' , " + CollateUnicode("`InvoiceNo`") + " AS 'RefID', " + CollateUnicode("CASE WHEN TRIM(COALESCE(s.`CosName`, '')) = '' THEN 'Sale to walk-in customer' ELSE CONCAT('Sale to ', s.`CosName`) END") + " AS 'Type' " + Altvariant +
            ", " + locationSale + ", " + CollateUnicode("`invoicetype`") + " AS 'Name', " + CollateUnicode("'sales_items'") + " AS 'Table', 0 AS 'Stock-in', (`Qty` * `Bundle`) AS 'Stock-out' " +
            " FROM `sales_items` s LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END) WHERE  `BillStatus` != 'Disable' AND invoicetype != 'Return' " +
            PSaleExclude + " " + PSaleWhere + " " + CentralSalesFilter + " " +
            " UNION ALL " +
            // Critical Returned Goods sales
            " SELECT " + queryD + " AS 'Date', " + CollateUnicode("`ItemID`") + " AS 'UID' , " + CollateUnicode("`InvoiceNo`") + " AS 'RefID', " + CollateUnicode("CASE WHEN TRIM(COALESCE(s.`CosName`, '')) = '' THEN 'Return from walk-in customer' ELSE CONCAT('Return from ', s.`CosName`) END") + " AS 'Type' " + Altvariant +
            ", " + locationSale + ", " + CollateUnicode("`invoicetype`") + " AS 'Name', " + CollateUnicode("'sales_items'") + " AS 'Table', (`Qty` * `Bundle` * -1) AS 'Stock-in', 0 AS 'Stock-out' " +
            " FROM `sales_items` s LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END) WHERE  `BillStatus` != 'Disable'  AND `invoicetype` = 'Return' " +
            PSaleExclude + " " + PSaleWhere + " " + CentralSalesFilter;
            // Wraps the union as a, applies the date, UID, variant and in-house filters, and sorts
            // by Date. Joining @Balance := 0 restarts the running total at 0 each time the
            // statement runs. Rows of in 5, out 2 and in 1 give balances 5, 3 and 4.
            var qRows =
                query +
                " ) a " +
                Ledger + // Critical filtering of dates
                " ORDER BY `Date` " +
                " ) x JOIN (SELECT @Balance := 0) AS tmp ";

            // Balance = cumulative Stock-in minus Stock-out in SELECT order.
            var HistoryQuery = qRows;
            // An opening row is added for a real start date, except inside the recursive call,
            // whose FindOpening true stops the recursion after one level.
            if (datef != DateTime.MinValue && FindOpening == false)
            {
                // The opening covers everything from DateTime.MinValue up to the day before datef.
                DateTime Fromdate = datef.AddDays(-1);
                var sobql = SingleItemHistory(
                    datef: DateTime.MinValue,
                    datet: Fromdate,
                    id: rawId,
                    variant: variant,
                    FindOpening: true,
                    SelectedLocation: SelectedLocation,
                    CentralSyncId: CentralSyncId);
                // One Opening row dated fromD, with every empty column collated the same way as
                // the ledger, sums the earlier rows' Stock-in and Stock-out, and its Balance is
                // their difference. With no earlier rows the COALESCEs give 0, 0 and 0. UNION ALL
                // places it before the ledger rows.
                var OpeningQuery = "SELECT " + CollateUnicode("'" + fromD + "'") + " AS 'Date', " + nullQd + " AS 'UID', " + nullQd + " AS 'RefID'" +
                    ", " + CollateUnicode("'Opening'") + " AS 'Type', " + nullQd + " AS 'VInvId', " + nullQd + " AS 'Vidx', " + nullQd + " AS 'VCode', " + nullQd + " AS 'VType'\r\n" +
                    ", " + nullQd + " AS 'VName', " + nullQd + " AS location, " + nullQd + " AS LocationId" +
                    ", " + nullQd + " AS 'SourceLocationId', " + nullQd + " AS 'DestLocationId', " + nullQd + " AS 'SourceLocationName', " + nullQd + " AS 'DestLocationName'" +
                    ", " + CollateUnicode("'Opening Stock'") + " AS 'Name', " + CollateUnicode("'Opening'") + " AS `Table`," +
                    " COALESCE(SUM(`Stock-in`),0) AS 'Stock-in', COALESCE(SUM(`Stock-out`),0) AS 'Stock-out'," +
                    " COALESCE(SUM(`Stock-in`)-SUM(`Stock-out`),0) AS 'Balance'\r\nFROM (" +
                    sobql + ")x UNION ALL " + HistoryQuery;

                return OpeningQuery;
            }
            else
            {
                return HistoryQuery;
            }
        }


        /// <summary>
        /// A SemaphoreSlim with one slot, so at most one holder passes at a time.
        /// </summary>
        private static readonly SemaphoreSlim _refreshItemStockGate = new(1, 1);

        private static int _refreshItemStockQueued = 0;


        /// <summary>
        /// Guards the live stock cache fields; every read and write of them in this class happens
        /// inside a lock on this object.
        /// </summary>
        private static readonly object _liveStockCacheLock = new();

        /// <summary>
        /// When the cached rows were read, in UTC. MinValue means there is no entry, so every age
        /// check fails.
        /// </summary>
        private static DateTime _liveStockCacheAtUtc = DateTime.MinValue;

        /// <summary>
        /// Lifetime of a cache entry for GetLiveStockOverview and Query_LargeQueryStock;
        /// GetLiveStockAvailableForItem uses its own 45 seconds.
        /// </summary>
        private static readonly TimeSpan _liveStockCacheTtl = TimeSpan.FromSeconds(3);


        // Two forms stand here (from two pieces); a call that fits both takes this one, a call
        // passing includeNonSellable takes the other.
        [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public static async Task<IList<ItemsSearchLibrary>> SearchItemsMain(string _searchKey, ItemsType mode,
            bool hideChild, bool hideVariant, bool hideBatch, bool hideService, bool hideUoM = false, bool forPurchaseContext = false, bool includeZeroStock = false)
        {
            IQueryable<ItemsSearchLibrary> b, c1;

            if (!string.IsNullOrEmpty(_searchKey))
            {
                var a = ItemsModel._itemList.ItemSearchList.OrderBy(x => x.Name);

                //Starts With
                var itname = _searchKey.ToUpper();


                b = a.Where(x => x.Name.ToUpper().StartsWith(itname)).OrderBy(y => y.Name).AsQueryable();

                //Contains
                var d = a.Where(x => (x.Name.ToUpper().Contains(itname) ||
                x.ItemSearchCaps.Contains(itname) || (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.CentralSyncId != null && PelbevanPref._orgRules.CentralBarcodePrefix + x.Item.moredetails.CentralSyncId.ToUpper() == itname)) && (!x.Name.ToUpper().StartsWith(itname))).OrderBy(y => y.Name);


                //Contains + Without Space
                var itname2 = _searchKey.ToUpper().Replace(" ", "");

                var f = a.Where(x => (x.Name.ToUpper().Contains(itname2) || x.ItemSearchCaps.Contains(itname2)) &&
                (!x.Name.ToUpper().Contains(itname) && !x.ItemSearchCaps.Contains(itname)) &&
                (!x.Name.ToUpper().StartsWith(itname))).OrderBy(x => x.Name);


                //Merge
                c1 = b.Concat(d).Concat(f);


                //Filters
                if (SettingsModel._PelbevanSet.isSale && mode != ItemsType.production && mode != ItemsType.OnDemandProduct  && !forPurchaseContext)
                {
                    c1 = c1.Where(x => x.Item == null || x.Item.AllowSales);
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
                    if (hideUoM)
                    {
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

                c1 = c1.Where(x => x.Item == null || x.Item.IsDisable == false);

                if (!SettingsModel._PelbevanSet.ZeroStock && SettingsModel._PelbevanSet.stockonbill && !hideService && !includeZeroStock)
                {
                    c1 = c1.Where(x => x.Stock > 0);
                }
            }
            else
            {
                IEnumerable<ItemsSearchLibrary> e;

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

        /// <summary>True while the batch/variant stock recount runs.</summary>
        private static bool _resettingStock = false;

        /// <summary>The items of the loaded catalogue.</summary>
        private static IEnumerable<ItemsMain> _items => ItemsModel._itemList?.ItemList ?? Enumerable.Empty<ItemsMain>();

        /// <summary>Every item of `items`, read fresh from the database.</summary>
        private static async Task<List<ItemsMain>> GetAllItemAsync()
        {
            var rows = await PelbeVanDb.MySQLSelectTAsync<Items>("SELECT * FROM `items`;");
            return (rows ?? new List<Items>()).Select(r => new ItemsMain(r)).ToList();
        }

        /// <summary>
        /// Reads the item <paramref name="uid"/> from the database into the loaded catalogue
        /// (added, or put in place of the copy held). An unknown uid leaves the list as it is.
        /// </summary>
        private static async Task LoadItemsList(string uid)
        {
            if (string.IsNullOrEmpty(uid) || ItemsModel._itemList == null) return;
            var item = new ItemsMain();
            if (await item.FromDB(uid, false))
                ItemsModel._itemList.AddEditItems(item);
        }

        /// <summary>
        /// What a scanned id stands for in the search library: the item uid (the entry whose
        /// barcode or uid is the id) and, for a batch entry, its batch number. Unknown ids give
        /// empty values.
        /// </summary>
        private static Task<(string uid, string BatchId)> GetSearchIdM(string searchId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = ItemsModel._itemList?.ItemSearchList?
                .FirstOrDefault(x => x != null && (string.Equals(x.Barcode, searchId, StringComparison.OrdinalIgnoreCase) || x.UID == searchId));
            if (entry == null) return Task.FromResult((string.Empty, string.Empty));
            return Task.FromResult((entry.UID ?? string.Empty, entry.IsBatch ? entry.Batch?.BatchNo ?? string.Empty : string.Empty));
        }

        /// <summary>The value as a quoted MySQL string literal.</summary>
        internal static string ToSQ(this string? value) => "'" + PelbeVanDb.MEs(value) + "'";

        /// <summary>The number as a quoted MySQL string literal (compares with JSON text values).</summary>
        internal static string ToSQ(this int value) => "'" + value.ToString(CultureInfo.InvariantCulture) + "'";

        private static int _currentLastStockTime = 0;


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
        
            public string Rack { get; init; } = "";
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
            public double StockIn { get; set; }
            public double StockOut { get; set; }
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

        /// <summary>
        /// Among barcode rows for a scan: prefer <see cref="ItemsSearchLibrary.IsUOM"/>, else main, else first.
        /// </summary>
        private static ItemsSearchLibrary ResolveCentralSyncScanLibrary(IEnumerable<ItemsSearchLibrary> libs)
        {
            List<ItemsSearchLibrary> list = libs?.ToList() ?? new List<ItemsSearchLibrary>();
            if (list.Count == 0) return null;
            if (list.Count == 1) return list[0];
            var uoms = list.Where(x => x.IsUOM).ToList();
            if (uoms.Count == 1) return uoms[0];
            var notMain = list.Where(x => !x.IsMain).ToList();
            if (notMain.Count == 1) return notMain[0];
            return list.FirstOrDefault(x => x.IsMain) ?? list[0];
        }

        //Item Scan Found
        public static async Task<(List<ItemsMain>, double, ScaleBarcodeResult)> UIDSearch(string _searchId, bool _showMultiSelection, System.Threading.CancellationToken cancellationToken)
        {
            #region ScaleBarcode
            string barCode = _searchId;
            double qty = 1;
            ScaleBarcodeResult scaleResult = null;

            string pattern = @"^(\d{3})(\d{4})(\d)(\d{5})$";

            if (_searchId.Length > 8 && System.Text.RegularExpressions.Regex.IsMatch(_searchId, pattern))
            {
                scaleResult = ScaleBarcodeResult.ParseBarcode(_searchId, ZendeRix.Models.Sealed.PelbevanPref._govRules?.TaxCountry ?? "Generic");
                if (scaleResult != null)
                {
                    barCode = scaleResult.ExtractedCode;
                    if (scaleResult.IsPriceMode && scaleResult.ConvertedPrice > 0)
                    {
                        // Overide Variable qty with the Price difference.
                        qty = scaleResult.ConvertedPrice;
                    }
                    else if (scaleResult.ConvertedQty > 0)
                    {
                        qty = scaleResult.ConvertedQty;
                    }
                }
            }
            #endregion

            #region Search Item
            List<ItemsMain> returnResult = new List<ItemsMain>();
            var barcodeLibrary = Models.ItemsModel._itemList.ItemSearchList.Where(x => x.Barcode == barCode);
            List<ItemsSearchLibrary> barcodeLibraryList = PelbeVanItemHelper.HideMainForVariantBatch(barcodeLibrary);

            // Audit B1: one scan = one cart line. Do not add every barcode row — that duplicates SKUs.
            if (barcodeLibraryList.Count > 0)
            {
                var primary = ResolveCentralSyncScanLibrary(barcodeLibraryList);
                if (primary != null)
                {
                    (ItemsMain item, double addQty) = BarcodeLibToItem(primary, qty);
                    returnResult.Add(item);
                }
            }
            else
            {
                //Searching for Item by Scale barcode and autocomplete search with item main config
                var itemSearchList = Models.ItemsModel._itemList.ItemSearchList
                    .Where(w => w.Name == _searchId && !w.ProdOnly && w.IsMain && w.Item.itemScaleItem)
                    .OrderByDescending(o =>
                    {
                        return o.Item.TempStockAvailableStock;
                    }).Take(2000).ToList();
                if (itemSearchList.Count > 0)
                {
                    (ItemsMain item, double addQty) = PelbeVanItemHelper.BarcodeLibToItem(itemSearchList.FirstOrDefault(), qty);
                    returnResult.Add(item);
                }
                else
                {
                    MessageBox2.GetService().ShowN("No item found");
                    return (returnResult, qty, scaleResult);
                }
            }
            #endregion

            #region Search Item Result
            if (returnResult.Count == 1)
            {
                return (returnResult, qty, scaleResult);
            }
            else
            {
                return (returnResult, qty, scaleResult);
            }
            #endregion

        }


        /// <summary>
        /// Hides MAIN rows for barcode when selecting specific variant/batch to prevent duplicate products.
        /// OrgRule overrides can explicitly enable specific modifier combinations.
        /// </summary>
        public static List<ItemsSearchLibrary> HideMainForVariantBatch(IEnumerable<ItemsSearchLibrary> libs)
        {
            var list = libs?.ToList() ?? new List<ItemsSearchLibrary>();

            var settings = PelbevanPref._runtime.salesSettings;
            if (settings == null || (settings.ShowMainWithVariant && settings.ShowMainWithBatch)) return list; // No filtering needed

            var hideUids = list
                .GroupBy(x => x.UID)
                .Where(g => g.Any(x => x.IsMain) && ((!settings.ShowMainWithVariant && g.Any(x => !x.IsMain && x.IsVariant)) || (!settings.ShowMainWithBatch && g.Any(x => !x.IsMain && x.IsBatch))))
                .Select(g => g.Key)
                .ToHashSet();

            if (hideUids.Count == 0) return list;
            return list.Where(x => !x.IsMain || !hideUids.Contains(x.UID)).ToList();
        }


        /// <summary>
        /// POS ingredient row: matching UOM row first, then variant row, then default MAIN.
        /// </summary>
        public static ItemsSearchLibrary ResolvePreProdIngredientLibrary(PreProductionModel item)
        {
            if (string.IsNullOrEmpty(item.uid)) return null;

            if (item.isUOM)
            {
                // Prefer exact UOM row match (BCode/ToUQC), fallback to UID+ToUQC.
                var matchedUom = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y =>
                    y.UID == item.uid && y.IsUOM && y.UOM != null &&
                    (string.IsNullOrEmpty(item.uomBCode) || y.UOM.BCode == item.uomBCode) &&
                    (string.IsNullOrEmpty(item.uomToUQC) || y.UOM.ToUQC == item.uomToUQC));
                if (matchedUom != null) return matchedUom;

                return ItemsModel._itemList.ItemSearchList.FirstOrDefault(y =>
                    y.UID == item.uid && y.IsUOM && !string.IsNullOrEmpty(item.uomToUQC) && y.UOM?.ToUQC == item.uomToUQC);
            }

            if (item.isVariant && item.VIdx != 0)
            {
                var vLib = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y =>
                    y.UID == item.uid && y.IsVariant && y.Variant != null &&
                    y.Variant.VIdx == item.VIdx &&
                    (string.IsNullOrEmpty(item.VCode) || y.Variant.VCode == item.VCode));
                if (vLib != null) return vLib;
            }

            return ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == item.uid && y.IsMain) ??
                ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.Item?.uidx.ToString() == item.uid);
        }


        /// <summary>
        /// Copies an item search library row onto a pre-prod / BOM ingredient (name, UOM, variant, cost).
        /// </summary>
        public static void ApplyIngredientLibraryToPreProd(ItemsSearchLibrary library, PreProductionModel target)
        {
            if (library == null) return;

            var itemCopy = PelbeVanItemHelper.BarcodeLibToItem(library).Item1;
            if (itemCopy == null) return;

            target.uid = library.UID;
            target.tx = itemCopy.VAT;
            target.iqtyin = itemCopy.Quantityin;
            target.sp = itemCopy.SellingPrice;
            target.isUOM = library.IsUOM;
            target.uomBCode = library.IsUOM && library.UOM != null ? library.UOM.BCode ?? "" : "";
            target.uomToUQC = library.IsUOM && library.UOM != null ? library.UOM.ToUQC ?? "" : "";

            // A non-variant row clears any variant the target held before.
            if (library.IsVariant)
                target.ApplyVariant(library.Variant);
            else
                target.ApplyVariant(null);

            // ApplyVariant already appends " VColor VSize" — do not double-apply unless clearing stale label.
            target.name = PreProductionModel.FormatIngredientName(library.Name, target.VName);

            if (library.IsUOM && library.UOM != null)
            {
                double convert = library.UOM.Convert > 0 ? library.UOM.Convert : 1;
                double lineCost = itemCopy.cost > 0 ? itemCopy.cost : itemCopy.BuyingPrice;
                target.bp = lineCost * convert;
                target.cost = target.bp;
            }
            else
            {
                target.bp = itemCopy.BuyingPrice;
                target.cost = itemCopy.cost == 0 ? itemCopy.BuyingPrice : itemCopy.cost;
            }

            if (PelbevanPref._orgRules?.TaxInc ?? false)
            {
                double tempp = ZendeRixHelper.TaxCalc(target.bp, target.tx, true);
                target.bp = tempp;
            }

            target.popSearch = false;
            target.InputChange();
        }

        public static (ItemsMain, double) BarcodeLibToItem(ItemsSearchLibrary barcodeLibrary, double Qty = 1)
        {
            if (barcodeLibrary == null)
                return (null, Qty);
            ItemsMain itemCopy;

            if (barcodeLibrary.IsChild && barcodeLibrary.Child != null)
            {
                itemCopy = barcodeLibrary.Item.ShallowCopy(false);
                itemCopy.Name = barcodeLibrary.Child.Name;
                itemCopy.moredetails.StockDetails.nick = barcodeLibrary.Child.Alias;
                itemCopy.code = barcodeLibrary.Barcode;
                itemCopy.Quantityin = barcodeLibrary.Child.qtyin;
                itemCopy.size = barcodeLibrary.Child.size;
                itemCopy.SellingPrice = barcodeLibrary.Child.price;
                itemCopy.SellingPrice1 = barcodeLibrary.Child.price1;
                itemCopy.SellingPrice2 = barcodeLibrary.Child.price2;
                itemCopy.bundle = barcodeLibrary.Child.qty;
                itemCopy.MRP = barcodeLibrary.Child.mrp;
                itemCopy.VAT = barcodeLibrary.Child.tax;
                itemCopy.moredetails.isChild = barcodeLibrary.IsChild;
                itemCopy.moredetails.isVariant = barcodeLibrary.IsVariant;
            }
            else if (barcodeLibrary.IsVariant && barcodeLibrary.Variant != null && barcodeLibrary.IsBatch && barcodeLibrary.Batch != null)
            {
                // Combined Variant and Batch
                itemCopy = barcodeLibrary.Item.ShallowCopy(false);
                itemCopy.moredetails.isVariant = true;
                itemCopy.moredetails.isBatch = true;
                itemCopy.code = barcodeLibrary.Barcode;
                itemCopy.SellingPrice = barcodeLibrary.Variant.VPrice > 0 ? barcodeLibrary.Variant.VPrice : barcodeLibrary.Item.SellingPrice;
                itemCopy.moredetails.Variant = barcodeLibrary.Variant.ShallowCopy();
                itemCopy.moredetails.Batch = barcodeLibrary.Batch.ShallowCopy();
                // Stock quantity deduction will be handled in POS checkout, comparing UID, VIdx, VCode, BCode
            }
            else if (barcodeLibrary.IsVariant && barcodeLibrary.Variant != null)
            {
                itemCopy = barcodeLibrary.Item.ShallowCopy(false);
                itemCopy.moredetails.isVariant = true;
                itemCopy.code = barcodeLibrary.Barcode;
                itemCopy.SellingPrice = barcodeLibrary.Variant.VPrice > 0 ? barcodeLibrary.Variant.VPrice : barcodeLibrary.Item.SellingPrice;
                itemCopy.moredetails.Variant = barcodeLibrary.Variant.ShallowCopy();
                //Stock quantity deduction will be handled in pos checkout, comparings, UID, vIdx, vCode
            }
            else if (barcodeLibrary.IsBatch && barcodeLibrary.Batch != null)
            {
                itemCopy = barcodeLibrary.Item.ShallowCopy(false);
                itemCopy.moredetails.isBatch = true;
                itemCopy.moredetails.Batch = barcodeLibrary.Batch.ShallowCopy();
            }
            else if (barcodeLibrary.IsUOM && barcodeLibrary.UOM != null)
            {
                itemCopy = barcodeLibrary.Item.ShallowCopy(false);
                itemCopy.code = string.IsNullOrEmpty(barcodeLibrary.UOM.BCode) ? barcodeLibrary.Item.code : barcodeLibrary.UOM.BCode;
                itemCopy.VAT = barcodeLibrary.UOM.VAT != 0 ? barcodeLibrary.UOM.VAT : barcodeLibrary.Item.VAT;
                itemCopy.moredetails.isUOM = true;
                itemCopy.moredetails.HasUOM = true;
                itemCopy.MRP = barcodeLibrary.UOM.MRP > 0 ? barcodeLibrary.UOM.MRP : barcodeLibrary.Item.MRP;
                itemCopy.SellingPrice = barcodeLibrary.UOM.Price;
                itemCopy.Quantityin = barcodeLibrary.UOM.ToUQC;
                itemCopy.bundle = barcodeLibrary.UOM.Convert;
            }
            else
            {
                itemCopy = barcodeLibrary.Item;
            }
            return (itemCopy, Qty);
        }

        internal static ItemsType FindPorc(string porc)
        {
            if (string.IsNullOrEmpty(porc))
                return ItemsType.goods;
            ItemsType porcType = ItemsType.Unknown;
            Enum.TryParse(porc, out porcType);
            return porcType;
        }


        /// <summary>Central location primary key: <c>"LC_" + tb_ItemLocationList.Id</c> (never use <c>uidx</c> as the location id).</summary>
        /// <summary>May return an empty string if the id cannot be resolved (never returns the raw id used only as a list fallback key).</summary>
        public static string ExtractLocationNumericId(string locId)
        {
            if (string.IsNullOrWhiteSpace(locId)) return string.Empty;
            string t = locId.Trim();
            while (t.StartsWith("LC_LC_", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(3);
            if (t.StartsWith("LC_", StringComparison.OrdinalIgnoreCase))
                return t.Substring(3);
            if (t.StartsWith("LC", StringComparison.OrdinalIgnoreCase) && t.Length > 2)
                return t.Substring(2);
            if (int.TryParse(t, out _))
                return t;
            return string.Empty;
        }


        /// <summary>Normalizes stock / master payload location tokens (avoids <c>LCLC…</c> / <c>inhouse</c> duplicates).</summary>
        public static string NormalizeStockLocId(string locId)
        {
            if (string.IsNullOrWhiteSpace(locId)) return string.Empty;
            string t = locId.Trim();
            if (t.Equals("INHOUSE", StringComparison.OrdinalIgnoreCase)) return t;
            string num = ExtractLocationNumericId(t);
            if (!string.IsNullOrEmpty(num))
                return "LC_" + num;
            return t;
        }

        public static string GetLocalLocationName(string loc_id)
        {
            if (string.IsNullOrEmpty(loc_id)) 
                return "Main Stock";
            if (loc_id.Equals("INHOUSE", StringComparison.OrdinalIgnoreCase)) 
                return "Inhouse Stock";

            if (ItemsModel._locationList.locations == null || !ItemsModel._locationList.locations.Any()) 
                return loc_id;

            string cleanLocId = NormalizeStockLocId(loc_id);

            var localLoc = ItemsModel._locationList.LocalLocations.FirstOrDefault(x => x.LocId.Equals(cleanLocId, StringComparison.OrdinalIgnoreCase));
            if (localLoc != null) return localLoc.Location;

            localLoc = ItemsModel._locationList.LocalLocations.FirstOrDefault(x => x.LocId.Equals(loc_id, StringComparison.OrdinalIgnoreCase));
            if (localLoc != null) return localLoc.Location;

            string numericId = ExtractLocationNumericId(loc_id);
            if (!string.IsNullOrEmpty(numericId))
            {
                localLoc = ItemsModel._locationList.LocalLocations.FirstOrDefault(x => x.Id == numericId)
                        ?? ItemsModel._locationList.locations.FirstOrDefault(x => x.Id == numericId);
                if (localLoc != null) return localLoc.Location;
            }

            return loc_id;
        }

        
        public static async Task<StockAvailableModel> GetItemsAvailable(string UID, double reOrderQty)
        {
            string sql = $"SELECT `stock_available`, `future_free` FROM `{DbTables.STOCK}` WHERE `uid` = {UID.ToSQ()};";

            StockAvailableModel s = new StockAvailableModel();

            await PelbeVanDb.MySQLStreamAsync(sql, r =>
            {
                s.Available = (double)r["stock_available"];
                s.FutreFree = (double)r["future_free"];
                s.ReOrder = reOrderQty;
                return 0;
            }, "", (ee) => {} );

            return s;
        }


        public static async Task<int> InitOnlineStock()
        {
            //Log
            Logger.Log(LogType.ItemStockUpdate, "Recounting stock will be done");

            await PelbeVanDb.Dbcon.ExecuteNonQueryAsync($"UPDATE `{DbTables.STOCK}` SET `stock_actual` = 0, `stock_available` = 0, `future_free` = 0;");

            await PelbeVanDb.Dbcon.ExecuteNonQueryAsync($"TRUNCATE TABLE `{DbTables.STOCK_VARIANT}`;");
            await PelbeVanDb.Dbcon.ExecuteNonQueryAsync($"TRUNCATE TABLE `{DbTables.STOCK_BATCH}`;");

            int itemsCount = await PelbeVanDb.Dbcon.ExecuteScalarAsync<int>($"SELECT COUNT(`UID`) FROM `{DbTables.ITEM}`;");

            int batchCount = PelbevanPref.QtySummarySettings.RebuildBatchSize;

            int _tempCurrentLastItemTime = _currentLastItemTime;
            List<string> stockToBeUpdated = new List<string>();
            List<ItemsMain> _loaded = new List<ItemsMain>();

            PelbevanPref._runtime.AddProgressData("Loading all items", "0/" + itemsCount + "...");

            var (updated, hasBatch, hasVariant) = await Task.Run(async () =>
            {
                int lastUpdated = _tempCurrentLastItemTime;
                bool anyBatch = false;
                bool anyVariant = false;
                int batchStart = 0;

                var _rawRows = new List<Items>(itemsCount);

                //Load data fast from MySQL to memory
                while (batchStart < itemsCount)
                {
                    string sql = $"SELECT `UID`, `Name`, `Quantityin`, `Category`, `BuyingPrice`, `SellingPrice`, `VAT`, `Disc`, `Supplier`, `ReorderLevel`, `Location`, `Description`, `code`, `MRP`, `i`, `size`, `company`, `Brand`, " +
                                  $"`bundle`, `NameAli`, `BuyingPriceCtn`, `CodeAdv`, `Commission`, `cost`, `expdate`, `main`, `maxstock`, `mfgdate`, `plocation`, `point`, `porc`, `SellingPrice1`, `SellingPrice2`, `SellingPriceCtn`, `sub`, `plu`, `v`, " +
                                  $"`verify`, `last_updated`, `w`, `MaxDisc`, `parentid`, `veriation`, `printer`, `printer_id`, `moredetails`, `isSale`  FROM `items` WHERE `last_updated` > '{_currentLastItemTime}' LIMIT {batchStart}, {batchCount};";

                    await foreach (var row in PelbeVanDb.MySQLStreamAsync<Items>(sql, r => new Items
                    {
                        Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                        CodeAdv = r.IsDBNull("CodeAdv") ? string.Empty : r.GetString("CodeAdv"),
                        Brand = r.IsDBNull("Brand") ? string.Empty : r.GetString("Brand"),
                        Bundle = r.IsDBNull("Bundle") ? null : r.GetDouble("Bundle"),
                        BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                        BuyingPriceCtn = r.IsDBNull("BuyingPriceCtn") ? null : r.GetDouble("BuyingPriceCtn"),
                        Category = r.IsDBNull("Category") ? string.Empty : r.GetString("Category"),
                        Commission = r.IsDBNull("Commission") ? null : r.GetDouble("Commission"),
                        Cost = r.IsDBNull("cost") ? null : r.GetDouble("cost"),
                        Description = r.IsDBNull("Description") ? string.Empty : r.GetString("Description"),
                        Disc = r.IsDBNull("Disc") ? null : r.GetDouble("Disc"),
                        Expdate = r.IsDBNull("expdate") ? string.Empty : r.GetString("expdate"),
                        I = r.IsDBNull("i") ? string.Empty : r.GetString("i"),
                        Location = r.IsDBNull("Location") ? string.Empty : r.GetString("Location"),
                        Main = r.IsDBNull("main") ? string.Empty : r.GetString("main"),
                        Maxstock = r.IsDBNull("maxstock") ? null : r.GetDouble("maxstock"),
                        Mfgdate = r.IsDBNull("mfgdate") ? string.Empty : r.GetString("mfgdate"),
                        MRP = r.IsDBNull("MRP") ? null : r.GetDouble("MRP"),
                        Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                        NameAli = r.IsDBNull("NameAli") ? string.Empty : r.GetString("NameAli"),
                        Plocation = r.IsDBNull("plocation") ? string.Empty : r.GetString("plocation"),
                        Plu = r.IsDBNull("plu") ? string.Empty : r.GetString("plu"),
                        Point = r.IsDBNull("point") ? null : r.GetDouble("point"),
                        Porc = r.IsDBNull("porc") ? string.Empty : r.GetString("porc"),
                        Quantityin = r.IsDBNull("Quantityin") ? string.Empty : r.GetString("Quantityin"),
                        ReorderLevel = r.IsDBNull("ReorderLevel") ? null : r.GetDouble("ReorderLevel"),
                        SellingPrice = r.IsDBNull("SellingPrice") ? null : r.GetDouble("SellingPrice"),
                        SellingPrice1 = r.IsDBNull("SellingPrice1") ? null : r.GetDouble("SellingPrice1"),
                        SellingPrice2 = r.IsDBNull("SellingPrice2") ? null : r.GetDouble("SellingPrice2"),
                        SellingPriceCtn = r.IsDBNull("SellingPriceCtn") ? null : r.GetDouble("SellingPriceCtn"),
                        Size = r.IsDBNull("size") ? string.Empty : r.GetString("size"),
                        Sub = r.IsDBNull("sub") ? string.Empty : r.GetString("sub"),
                        Supplier = r.IsDBNull("Supplier") ? string.Empty : r.GetString("Supplier"),
                        UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                        V = r.IsDBNull("v") ? string.Empty : r.GetString("v"),
                        VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT"),
                        Verify = r.IsDBNull("verify") ? string.Empty : r.GetString("verify"),
                        W = r.IsDBNull("w") ? string.Empty : r.GetString("w"),
                        MaxDisc = Convert.ToDouble(r["MaxDisc"]?.ToString()),
                        Parentid = r["parentid"]?.ToString(),
                        Veriation = r["veriation"]?.ToString(),
                        LastUpdated = r["last_updated"]?.ToString(),
                        Printer = r["printer"]?.ToString(),
                        PrinterId = r["printer_id"]?.ToString(),
                        Moredetails = ZendeRixHelper.TryDeserialize<more_details>(r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")) ?? new more_details(),
                        IsSale = r["isSale"]?.ToString()
                    }, "", null))
                    {
                        _rawRows.Add(row);
                    }

                    batchStart += batchCount; PelbevanPref._runtime.AddProgressData("Loading items", $"{batchStart}/{itemsCount}...");
                }

                foreach (var rawRow in _rawRows)
                {
                    ItemsMain item = new ItemsMain();
                    item.FromDB(rawRow, false);

                    if (item.LastUpdated > lastUpdated) { lastUpdated = item.LastUpdated; }
                    if (item.moredetails.HasBatch) { anyBatch = true; }
                    if (item.moredetails.Variant.HasVariant) { anyVariant = true; }

                    stockToBeUpdated.Add(item.uidx);
                    _loaded.Add(item);
                }

                return (lastUpdated, anyBatch, anyVariant);
            });


            await PelbeVanDbInsert.ItemVariantFillAsync(false, CancellationToken.None);
            await PelbeVanDbInsert.ItemBatchFillAsync(false, CancellationToken.None);

            PelbevanPref._stockAvailable.UpdateCurrentItemTimeBy(updated);

            //Log
            Logger.Log(LogType.ItemStockUpdate, "Recounted available stock...");

            return updated;
        }


        public static Task UpdateAllStockAsync() => PuposeStockRecal();


        public static Task UpdateAllStockOnlyAsync()
        {
            #region Update Stock

            int Oupdate = 0;

            void SetProgress(int pendingUpdate)
            {
                Oupdate = Task.Run(() => _items.Count(x => x.uidx != Guid.Empty.ToString())).Result;

                int tempSkipedPreview = pendingUpdate;
                PelbevanPref._runtime.AddProgressData("Updating all stock", $"{tempSkipedPreview}/{Oupdate}...");
            }

            SetProgress(0);

            #endregion Update Stock

            return Task.CompletedTask;
        }


        
        
        private static async Task PuposeStockRecal()
        {
            _resettingStock = true;

            if (PelbevanPref.QtySummarySettings.UseBatch == true)
            {
                await RecountFromItemBatchList();
            }

            if (PelbevanPref.QtySummarySettings.UseVariation == true)
            {
                await RecountFromItemVariantList();
            }

            var _items = await GetAllItemAsync();

            if (PelbevanPref.QtySummarySettings.UseBatch)
            {
                foreach (ItemsMain _ItemMain in _items.Where(x => x.moredetails.HasBatch))
                {
                    await RecalculateBatchStockAsync(_ItemMain.uidx);
                }
            }

            _resettingStock = false;
        }


        private static async Task RecountFromItemVariantList()
        {
            //Make sure the caret is zero and then insert again
            string str = $"DELETE FROM `{DbTables.STOCK_VARIANT}` WHERE IFNULL(`total`, 0) = 0;";

            await PelbeVanDb.Dbcon.ExecuteScalarAsync(str).ContinueWith(t => 1);
            //Populate item variants

            await PelbeVanDbInsert.ItemVariantFillAsync(false);
        }


        private static async Task RecountFromItemBatchList()
        {
            //Make sure the caret is zero and then insert again
            string str = $"DELETE FROM `{DbTables.STOCK_BATCH}` WHERE IFNULL(`total`, 0) = 0;";

            await PelbeVanDb.Dbcon.ExecuteScalarAsync(str).ContinueWith(t => 1, TaskContinuationOptions.OnlyOnRanToCompletion);
            //Populated items batch

            await PelbeVanDbInsert.ItemBatchFillAsync(false);
        }


        public static async Task<int> RecalculateBatchStockAsync(string uid, string batch_id = "", int variant_id = -1)
        {
            bool _delete = false;

            if (string.IsNullOrEmpty(batch_id) && variant_id == -1)
            {
                _delete = true;
            }

            string count_batch = await Task.Run(() => string.IsNullOrEmpty(batch_id) ? "" : $"AND (moredetails->>'$.mat') = {batch_id.ToSQ()}");

            string count_variant = await Task.Run(() => variant_id == -1 ? "" : $"AND (moredetails->>'$.moduleId') = {variant_id.ToSQ()}");

            int count = await PelbeVanDb.Dbcon.ExecuteScalarAsync<int>($"SELECT COUNT(`UID`) FROM `{DbTables.STOCK_BATCH}` WHERE `uid` LIKE {uid.ToSQ()} {count_batch} {count_variant};");

            if (_delete)
            {
                await PelbeVanDb.Dbcon.ExecuteNonQueryAsync(
                    $"DELETE FROM `{DbTables.STOCK_BATCH}` WHERE `UID` LIKE {uid.ToSQ()};" +
                    $"INSERT INTO `{DbTables.STOCK_BATCH}` (`uid`) " +
                    $"VALUES ({uid.ToSQ()});");
            }
            else if (count == 0)
            {
                await PelbeVanDb.Dbcon.ExecuteNonQueryAsync($"INSERT INTO `{DbTables.STOCK_BATCH}` (`uid`) " +
                    $"VALUES ({uid.ToSQ()});");
            }

            return 1;
        }


        private static void StatementRowUpdate(StatementRow row)
        {
            if (row.StatementName == BillType.STK_RESET)
            {
                if (row.StockIn > 0)
                {
                    row.StockOut = row.StockIn;
                    row.StockIn = 0;
                }
            }
        }


        
        
        private static Itemvariant ReadItemVariant(MySqlDataReader r)
        {
            string moredetails = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");

            return new Itemvariant
            {
                Id = r.IsDBNull("id") ? null : r.GetInt32("id"),
                Refno = r.IsDBNull("refno") ? string.Empty : r.GetString("refno"),
                Moredetails = ZendeRixHelper.TryDeserialize<ItemVariant>(moredetails) ?? new ItemVariant()
            };
        }


        private static BatchStockRow ReadBatchStockRow(MySqlDataReader r)
        {
            return new BatchStockRow
            {
                Uid = r.IsDBNull("uid") ? string.Empty : r.GetString("uid"),
                VariantId = r.IsDBNull("variant_id") ? string.Empty : r.GetString("variant_id"),
                BatchId = r.IsDBNull("batch_id") ? string.Empty : r.GetString("batch_id"),
                StockActual = ZendeRixHelper.ToDouble(r["stock_actual"]?.ToString() ?? "0"),
                Mfg = r.IsDBNull("mfg") ? string.Empty : r["mfg"]?.ToString() ?? string.Empty,
                Exp = r.IsDBNull("exp") ? string.Empty : r["exp"]?.ToString() ?? string.Empty,
                ReminderDate = r.IsDBNull("reminder_date") ? string.Empty : r["reminder_date"]?.ToString() ?? string.Empty,
                BatchUid = r.IsDBNull("batch_uid") ? string.Empty : r.GetString("batch_uid"),
                RefNo = r.IsDBNull("ref_no") ? string.Empty : r.GetString("ref_no"),
                SellingPrice = r.IsDBNull("sellingprice") ? 0d : ZendeRixHelper.ToDouble(r["sellingprice"]?.ToString() ?? "0"),
                SellingTax = r.IsDBNull("sellingTax") ? 0d : ZendeRixHelper.ToDouble(r["sellingTax"]?.ToString() ?? "0"),
                BuyingPrice = r.IsDBNull("buyingprice") ? 0d : ZendeRixHelper.ToDouble(r["buyingprice"]?.ToString() ?? "0"),
                BuyingTax = r.IsDBNull("buyingTax") ? 0d : ZendeRixHelper.ToDouble(r["buyingTax"]?.ToString() ?? "0")
            };
        }


        private static CustomerPointRow ReadCustomerPointRow(MySqlDataReader r)
        {
            return new CustomerPointRow
            {
                Amount = ZendeRixHelper.ToDouble(r["amount"]?.ToString() ?? "0"),
                Biller = r.IsDBNull("biller") ? string.Empty : r.GetString("biller"),
                Cusid = r.IsDBNull("cusid") ? string.Empty : r.GetString("cusid"),
                Narration = r.IsDBNull("narration") ? string.Empty : r.GetString("narration"),
                Date = r.IsDBNull("date") ? null : r.GetDateTime("date"),
                Giftcardno = r.IsDBNull("giftcardno") ? string.Empty : r.GetString("giftcardno"),
                Id = r.IsDBNull("id") ? 0 : r.GetInt32("id"),
                TotalPoint = ZendeRixHelper.ToDouble(r["TotalPoint"]?.ToString() ?? "0")
            };
        }


        private static Items ReadItemSummary(MySqlDataReader r)
        {
            string moredetails = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");

            return new Items
            {
                UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                NameAli = r.IsDBNull("NameAli") ? string.Empty : r.GetString("NameAli"),
                Quantityin = r.IsDBNull("Quantityin") ? string.Empty : r.GetString("Quantityin"),
                Category = r.IsDBNull("Category") ? string.Empty : r.GetString("Category"),
                BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                SellingPrice = r.IsDBNull("SellingPrice") ? null : r.GetDouble("SellingPrice"),
                VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT"),
                Disc = r.IsDBNull("Disc") ? null : r.GetDouble("Disc"),
                Supplier = r.IsDBNull("Supplier") ? string.Empty : r.GetString("Supplier"),
                Location = r.IsDBNull("Location") ? string.Empty : r.GetString("Location"),
                Description = r.IsDBNull("Description") ? string.Empty : r.GetString("Description"),
                Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                MRP = r.IsDBNull("MRP") ? null : r.GetDouble("MRP"),
                Size = r.IsDBNull("size") ? string.Empty : r.GetString("size"),
                Brand = r.IsDBNull("Brand") ? string.Empty : r.GetString("Brand"),
                SellingPrice1 = r.IsDBNull("SellingPrice1") ? null : r.GetDouble("SellingPrice1"),
                SellingPrice2 = r.IsDBNull("SellingPrice2") ? null : r.GetDouble("SellingPrice2"),
                SellingPriceCtn = r.IsDBNull("SellingPriceCtn") ? null : r.GetDouble("SellingPriceCtn"),
                Mfgdate = r.IsDBNull("mfgdate") ? string.Empty : r.GetString("mfgdate"),
                Expdate = r.IsDBNull("expdate") ? string.Empty : r.GetString("expdate"),
                V = r.IsDBNull("v") ? string.Empty : r.GetString("v"),
                Moredetails = ZendeRixHelper.TryDeserialize<more_details>(moredetails) ?? new more_details()
            };
        }


        private static Production ReadProduction(MySqlDataReader r)
        {
            return new Production
            {
                Id = r.IsDBNull("id") ? null : r.GetInt32("id"),
                PrdId = r.IsDBNull("prd_id") ? string.Empty : r.GetString("prd_id"),
                IngredientId = r.IsDBNull("ingredient_id") ? string.Empty : r.GetString("ingredient_id"),
                IngredientQty = r.IsDBNull("ingredient_qty") ? null : r.GetDouble("ingredient_qty")
            };
        }


        private static Items ReadItemCost(MySqlDataReader r)
        {
            return new Items
            {
                Cost = r.IsDBNull("cost") ? null : r.GetDouble("cost"),
                BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT")
            };
        }


        private static StatementRow ReadStatementRow(MySqlDataReader r)
        {
            string table = r.IsDBNull("Table") ? string.Empty : r.GetString("Table");
            (string locFrom, string locTo) = ResolveStatementLocFromAndTo(r, table);

            return new StatementRow
            {
                RefId = r.IsDBNull("RefID") ? string.Empty : r.GetString("RefID"),
                StatementName = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                Balance = ZendeRixHelper.ToDouble(r["Balance"]?.ToString() ?? "0"),
                StatementDate = r.IsDBNull("Date") ? null : r.GetDateTime("Date"),
                StatementType = r.IsDBNull("Type") ? string.Empty : r.GetString("Type"),
                VName = r.IsDBNull("VName") ? string.Empty : r.GetString("VName"),
                Table = table,
                Location = ResolveItemStatementDisplayLocation(r),
                LocFrom = locFrom,
                LocTo = locTo,
                StockIn = ZendeRixHelper.ToDouble(r["Stock-in"]?.ToString() ?? "0"),
                StockOut = ZendeRixHelper.ToDouble(r["Stock-out"]?.ToString() ?? "0")
            };
        }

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
                var _key = _searchKey.ToUpper();
                var itname = _key.Replace(" ", "");
                var _data = ItemsModel._itemList.ItemSearchList;
                return await Task.Run(() =>
                {
                    var lst1 = _data.Where(x => x.Name.ToUpper().StartsWith(_key));
                    var lst2 = _data.Where(x => (x.Name.ToUpper().Contains(_key) || x.ItemSearchCaps.Contains(_key) || (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.UoM != null && x.Item.moredetails.UoM.Any(u => !string.IsNullOrEmpty(u.BCode) && u.BCode.ToUpper().Contains(_key))) || (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.VariantList != null && x.Item.moredetails.VariantList.Any(v => (!string.IsNullOrEmpty(v.VCode) && v.VCode.ToUpper().Contains(_key)) || (!string.IsNullOrEmpty(v.VName) && v.VName.ToUpper().Contains(_key)))) || (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.CodeAdvList != null && x.Item.moredetails.CodeAdvList.Any(c => !string.IsNullOrEmpty(c.Code) && c.Code.ToUpper().Contains(_key))) || (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.CentralSyncId != null && PelbevanPref._orgRules.CentralBarcodePrefix + x.Item.moredetails.CentralSyncId.ToUpper() == _key)) && !x.Name.ToUpper().StartsWith(_key));

                    var lst3 = _data.Where(x =>
                        {
                            if (x.Name.ToUpper().Contains(itname) ||
                                x.ItemSearchCaps.Contains(itname) ||
                                (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.UoM != null && x.Item.moredetails.UoM.Any(u => !string.IsNullOrEmpty(u.BCode) && u.BCode.ToUpper().Replace(" ", "").Contains(itname))) ||
                                (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.VariantList != null && x.Item.moredetails.VariantList.Any(v => (!string.IsNullOrEmpty(v.VCode) && v.VCode.ToUpper().Replace(" ", "").Contains(itname)) || (!string.IsNullOrEmpty(v.VName) && v.VName.ToUpper().Replace(" ", "").Contains(itname)))) ||
                                (x.Item != null && x.Item.moredetails != null && x.Item.moredetails.CodeAdvList != null && x.Item.moredetails.CodeAdvList.Any(c => !string.IsNullOrEmpty(c.Code) && c.Code.ToUpper().Replace(" ", "").Contains(itname)))
                               )
                            {
                                if (!x.Name.ToUpper().Contains(_key) && !x.ItemSearchCaps.Contains(_key))
                                {
                                    return !x.Name.ToUpper().StartsWith(_key);
                                }
                            }
                            return false;
                        });

                    IEnumerable<ItemsSearchLibrary> _col = lst1.OrderBy(x => x.Name)
                        .Concat(lst2.OrderBy(x => x.Name))
                        .Concat(lst3.OrderBy(x => x.Name));
                    
                    if (SettingsModel._PelbevanSet.isSale && mode != ItemsType.production && mode != ItemsType.OnDemandProduct && !forPurchaseContext && !includeNonSellable)
                    {
                        _col = _col.Where(x => x.Item == null || x.Item.AllowSales);
                    }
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
                    _col = _col.Where(x => x.Item == null || !x.Item.IsDisable);
                    if (!SettingsModel._PelbevanSet.ZeroStock && SettingsModel._PelbevanSet.stockonbill && !hideService && !includeZeroStock)
                    {
                        _col = _col.Where(x => x.Stock > 0);
                    }

                    var res = _col.ToList();
                    if (!hideVariant)
                    {
                        foreach (var d in res.Where(x => x.IsVariant))
                        {
                            d.Item.SellingPrice = hideUoM == true ? d.UOM.Price : (d.Variant.VPrice > 0 ? d.Variant.VPrice : d.Item.SellingPrice);
                        }
                    }
                    return ItemsSearchLibrary.DeduplicateForSearch(res);
                });
            }
            else
            {
                IEnumerable<ItemsSearchLibrary> _col;
                if (mode != ItemsType.Unknown)
                {
                    _col = ItemsModel._itemList.ItemSearchList.Where(x => x.Item.porc == mode);
                }
                else
                {
                    _col = ItemsModel._itemList.ItemSearchList;
                }
                if (!SettingsModel._PelbevanSet.ZeroStock && SettingsModel._PelbevanSet.stockonbill && !hideService && !includeZeroStock)
                {
                    _col = _col.Where(x => x.Stock > 0);
                }
                return ItemsSearchLibrary.DeduplicateForSearch(_col.OrderBy(y => y.Name));
            }
        }

        internal static bool IsSellable(ItemsMain item) => !item.IsDisable && !item.moredetails.isChild && item.AllowSales;

        internal static string CollateUnicode(string expr)
        {
            return PelbeVanDb.CollateUnicode(expr);
        }


        internal static string AliasMoreDetailsValue(string alias, string path, string fallback = "''")
        {
            return CollateUnicode($"(CASE WHEN JSON_VALID({alias}.moredetails) THEN COALESCE({alias}.moredetails->>'$.{path}', {fallback}) ELSE {fallback} END)");
        }


        /// <summary>
        /// Same as AliasMoreDetailsValue for a query over one table, with no alias.
        /// </summary>
        internal static string MoreDetailsValue(string path, string fallback = "''")
        {
            return CollateUnicode($"(CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.{path}', {fallback}) ELSE {fallback} END)");
        }

        private static int _itemCountCache = -1;

        private static DateTime _itemCountTakenAt = DateTime.MinValue;

        public static async Task Get(BarcodeSingle data, string? ID, Constants.ItemType _itemType, string strickerQty)
        {
            #region Items >>>
            if (_itemType == Constants.ItemType.Main)
            {
                var safeId = PelbeVanDb.MEs(ID ?? string.Empty);
                string query = "SELECT * FROM items WHERE uid = '" + safeId + "' AND `v` != 'dis'";
                Items? i = null;
                await foreach (var item in PelbeVanDb.MySQLStreamAsync<Items>(query, r => new Items
                {
                    UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                    Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                    NameAli = r.IsDBNull("NameAli") ? string.Empty : r.GetString("NameAli"),
                    Quantityin = r.IsDBNull("Quantityin") ? string.Empty : r.GetString("Quantityin"),
                    Category = r.IsDBNull("Category") ? string.Empty : r.GetString("Category"),
                    BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                    SellingPrice = r.IsDBNull("SellingPrice") ? null : r.GetDouble("SellingPrice"),
                    VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT"),
                    Disc = r.IsDBNull("Disc") ? null : r.GetDouble("Disc"),
                    Supplier = r.IsDBNull("Supplier") ? string.Empty : r.GetString("Supplier"),
                    Location = r.IsDBNull("Location") ? string.Empty : r.GetString("Location"),
                    Description = r.IsDBNull("Description") ? string.Empty : r.GetString("Description"),
                    Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                    MRP = r.IsDBNull("MRP") ? null : r.GetDouble("MRP"),
                    Size = r.IsDBNull("size") ? string.Empty : r.GetString("size"),
                    Brand = r.IsDBNull("Brand") ? string.Empty : r.GetString("Brand"),
                    SellingPrice1 = r.IsDBNull("SellingPrice1") ? null : r.GetDouble("SellingPrice1"),
                    SellingPrice2 = r.IsDBNull("SellingPrice2") ? null : r.GetDouble("SellingPrice2"),
                    SellingPriceCtn = r.IsDBNull("SellingPriceCtn") ? null : r.GetDouble("SellingPriceCtn"),
                    Mfgdate = r.IsDBNull("mfgdate") ? string.Empty : r.GetString("mfgdate"),
                    Expdate = r.IsDBNull("expdate") ? string.Empty : r.GetString("expdate"),
                    V = r.IsDBNull("v") ? string.Empty : r.GetString("v"),
                    Moredetails = ZendeRixHelper.TryDeserialize<more_details>(r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")) ?? new more_details()
                }))
                {
                    i = item;
                    break; // only first row required
                };

                if (i != null)
                {
                    var code = i.Moredetails?.CentralSyncId ?? string.Empty;
                    var nick = i.Moredetails?.StockDetails?.nick ?? string.Empty;

                    var mfg = (i.Mfgdate ?? string.Empty).NormalizeDate();
                    var exp = (i.Expdate ?? string.Empty).NormalizeDate();

                    data.UniqId = Guid.NewGuid().ToString("N");
                    data.code = i.Code ?? string.Empty;
                    data.id = string.IsNullOrEmpty(code)
                        ? !string.IsNullOrEmpty(data.code) ? data.code : ID!
                        : $"{PelbevanPref._orgRules.CentralBarcodePrefix}{code}";
                    data.UID = ID!;
                    data.name = i.Name ?? string.Empty;
                    data.NameAli = i.NameAli ?? string.Empty;
                    data.MRP = i.MRP ?? 0;
                    data.SP = i.SellingPrice ?? 0;
                    data.Tax = i.VAT ?? 0;
                    data.OP = i.SellingPrice1 ?? 0;
                    data.WP = i.SellingPrice2 ?? 0;
                    data.SPCtn = i.SellingPriceCtn ?? 0;
                    data.size = i.Size ?? string.Empty;
                    data.Qty = strickerQty.ToDouble();
                    data.Supplier = i.Supplier ?? string.Empty;
                    data.Location = i.Location ?? string.Empty;
                    data.Desc = i.Description ?? string.Empty;
                    data.qtyin = i.Quantityin ?? string.Empty;
                    data.BuyingPrice = i.BuyingPrice ?? 0;
                    data.Brnd = i.Brand ?? string.Empty;
                    data.Deprt = i.Category ?? string.Empty;
                    data.ManDate = mfg?.ToString("dd-MM-yyyy") ?? string.Empty;
                    data.ManufactureDate = i.Mfgdate ?? string.Empty;
                    data.ExpireDate = exp?.ToString("dd-MM-yyyy") ?? string.Empty;
                    data.Color = await PelbeVanDb.MySQLStringAsync("SELECT coalesce(moredetails->>'$.StockDetails.Colour','') FROM items WHERE moredetails!='' AND uid='" + safeId + "'");
                    data.ArticleNo = await PelbeVanDb.MySQLStringAsync("SELECT coalesce(moredetails->>'$.StockDetails.ArticleNo','') FROM items WHERE moredetails!='' AND uid='" + safeId + "'");
                    data.Pattern = await PelbeVanDb.MySQLStringAsync("SELECT coalesce(moredetails->>'$.StockDetails.Pattern','') FROM items WHERE moredetails!='' AND uid='" + safeId + "'");
                    await data.items.FromDB(data.UID, false);
                    data.Nick = string.IsNullOrEmpty(nick) ? data.items.moredetails.StockDetails.nick : nick;
                }
            }
            #endregion
            #region Codes >>>
            else if (_itemType == Constants.ItemType.Child)
            {
                var UID = PelbeVanDb.MEs(ID);
                data.UID = data.id = UID;
                data.name = await PelbeVanDb.MySQLStringAsync("select `Name` FROM `codeadv` WHERE Code='" + UID + "'");
                data.NameAli = await PelbeVanDb.MySQLStringAsync("select `Alias` FROM `codeadv` WHERE Code='" + UID + "'");
                data.MRP = (await PelbeVanDb.MySQLStringAsync("select `mrp` FROM `codeadv` WHERE Code='" + UID + "'")).ToDouble();
                data.code = await PelbeVanDb.MySQLStringAsync("select `Code` FROM `codeadv` WHERE Code='" + UID + "'");
                data.SP = data.SPCtn = (await PelbeVanDb.MySQLStringAsync("select `price` FROM `codeadv` WHERE Code='" + UID + "'")).ToDouble();
                data.Tax = (await PelbeVanDb.MySQLStringAsync("select `VAT` FROM `codeadv` c LEFT OUTER JOIN (select `VAT`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'")).ToDouble();
                data.OP = (await PelbeVanDb.MySQLStringAsync("select `price1` FROM `codeadv` WHERE `Code`='" + UID + "'")).ToDouble();
                data.WP = (await PelbeVanDb.MySQLStringAsync("select `price2` FROM `codeadv` WHERE `Code`='" + UID + "'")).ToDouble();
                data.size = await PelbeVanDb.MySQLStringAsync("select `size` FROM `codeadv` WHERE `Code`='" + UID + "'");
                data.Desc = string.Empty;
                data.qtyin = await PelbeVanDb.MySQLStringAsync("select `qtyin` FROM `codeadv` WHERE `Code`='" + UID + "'");
                data.UniqId = Guid.NewGuid().ToString("N");
                data.Qty = strickerQty.ToDouble();
                data.Brnd = await PelbeVanDb.MySQLStringAsync("select `Brand` FROM `codeadv` c LEFT OUTER JOIN (select `Brand`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");
                data.Deprt = await PelbeVanDb.MySQLStringAsync("select `Category` FROM `codeadv` c LEFT OUTER JOIN (select `Category`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");
                data.Color = await PelbeVanDb.MySQLStringAsync(@"select `Colour` FROM `codeadv` c LEFT OUTER JOIN (select `UID`,coalesce(moredetails->>'$.StockDetails.Colour','') AS 'Colour' FROM items WHERE moredetails NOT IN ('','{}')  )
                        i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");
                data.Pattern = await PelbeVanDb.MySQLStringAsync(@"select `Pattern` FROM `codeadv` c LEFT OUTER JOIN (select `UID`,coalesce(moredetails->>'$.StockDetails.Pattern','') AS 'Pattern' FROM items WHERE moredetails NOT IN ('','{}') 
                        ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");
                data.ManufactureDate = await PelbeVanDb.MySQLStringAsync("select `mfgdate` FROM `codeadv` c LEFT OUTER JOIN (select `mfgdate`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");
                data.ManDate = data.ManufactureDate.NormalizeDate()?.ToString("dd-MM-yyyy") ?? string.Empty;
                data.ExpireDate = (await PelbeVanDb.MySQLStringAsync("select `expdate` FROM `codeadv` c LEFT OUTER JOIN (select `expdate`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'")).NormalizeDate()?.ToString("dd-MM-yyyy") ?? string.Empty;

                await data.items.FromDB(data.id, true);
            }
            #endregion
        }


        public static Task LoadItemStatAsync(this ItemStatementModel _ItemStat, Items items, DateTime FromDate, DateTime ToDate)
        {
            var tcs = new TaskCompletionSource();
            var loaded = GetItemStmt(items, FromDate, ToDate);

            // Capture the synchronization context (e.g., the UI thread)
            var synchronizationContext = SynchronizationContext.Current;

            if (synchronizationContext != null)
            {
                synchronizationContext.Post(_ =>
                {
                    try
                    {
                        _ItemStat.StatementList.Clear();
                        foreach (var item in loaded)
                        {
                            _ItemStat.StatementList.Add(item);
                        }

                        if (_ItemStat.StatementList.Count > 0)
                        {

                            _ItemStat.StatementList.Add(new StatementSingleItem()
                            {
                                RefId = "",
                                StatementName = "",
                                Location = "",
                                Balance = _ItemStat.StatementList.Last().Balance,
                                StatementDate = null,
                                StatementType = "Total",
                                StockIn = _ItemStat.StatementList.Sum(x => x.StockIn),
                                StockOut = _ItemStat.StatementList.Sum(x => x.StockOut)
                            });
                        }

                        _ItemStat.RefreshSummary();
                        tcs.SetResult();
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                }, null);
            }
            else
            {
                try
                {
                    _ItemStat.StatementList.Clear();
                    foreach (var item in loaded)
                    {
                        _ItemStat.StatementList.Add(item);
                    }
                    if (_ItemStat.StatementList.Count > 0)
                    {
                        _ItemStat.StatementList.Add(new StatementSingleItem()
                        {
                            RefId = "",
                            StatementName = "",
                            Location = "",
                            Balance = _ItemStat.StatementList.Last().Balance,
                            StatementDate = null,
                            StatementType = "Total",
                            StockIn = _ItemStat.StatementList.Sum(x => x.StockIn),
                            StockOut = _ItemStat.StatementList.Sum(x => x.StockOut)
                        });
                    }
                    _ItemStat.RefreshSummary();
                    tcs.SetResult();
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }

            return tcs.Task;
        }


        /// <summary>
        /// A new label entry for <paramref name="item"/>, filled from the database as
        /// <see cref="Get"/> fills it (read as the item or child code the entry is), with no
        /// stickers yet: the caller adds the quantity.
        /// </summary>
        private static async Task<BarcodeSingle> CreateBarcodeSingle(PelbeVanGlobals.ItemEntry item, ItemType _itemType, double strickerQty)
        {
            var data = new BarcodeSingle();
            await Get(data, item.Id, item.Type, "0");
            return data;
        }


        public static async Task<bool> DisplayCreateItemMenu(this List<BarcodeSingle> ItemToPrint, string ID, ItemType _itemType, double strickerQty)
        {
            bool status = false;

            await foreach (var item in PelbeVanGlobals._instance.accessItems.GetItems(ID))
            {

                var data = ItemToPrint.FirstOrDefault(x => x.id == item.Id);
                if (data == null)
                {
                    data = await CreateBarcodeSingle(item, _itemType, strickerQty);
                    ItemToPrint.Add(data);
                }
                data.Qty += strickerQty;
                status = true;

            }
            return status;

        }

        public async static Task<List<StockAvailableModel>> GetLiveStockOverview(string uid)
        {
            var rawRows = new List<StockAvailableModel>();
            if (string.IsNullOrEmpty(uid)) return rawRows;

            lock (_liveStockCacheLock)
            {
                if (_liveStockCacheRows != null &&
                    string.Equals(_liveStockCacheUid, uid, StringComparison.Ordinal) &&
                    DateTime.UtcNow - _liveStockCacheAtUtc < _liveStockCacheTtl)
                {
                    return _liveStockCacheRows;
                }
            }

            var largeQt = new LargeQueryModel();
            var liveQuery = $@"SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `StockIn`, `StockOut`, `StockInHold`, `StockOutHold` " +
                $"FROM ({largeQt.GenerateStockAvailableQuery()})x WHERE {PelbeVanDb.CollateUnicode("`UID`")} = '{PelbeVanDb.MEs(uid)}'";
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(liveQuery, r => new StockAvailable
            {
                Uid = r.GetString("UID"),
                LocId = r.GetString("LocId"),
                BatchId = r.GetString("BatchNo"),
                VariantId = r.GetString("VariantId"),
                StockIn = r.GetDouble("StockIn"),
                StockOut = r.GetDouble("StockOut"),
                StockInHold = r.GetDouble("StockInHold"),
                StockOutHold = r.GetDouble("StockOutHold")
            }))
            {
                var locId = row.LocId ?? string.Empty;
                while (locId.StartsWith("LC_LC_"))
                    locId = locId.Substring("LC_".Length);
                rawRows.Add(new StockAvailableModel
                {
                    UID = row.Uid ?? string.Empty,
                    Loc_id = locId,
                    Batch_id = row.BatchId ?? string.Empty,
                    Variant_id = row.VariantId ?? string.Empty,
                    Stock_in = row.StockIn ?? 0,
                    Stock_out = row.StockOut ?? 0,
                    Stock_in_hold = row.StockInHold ?? 0,
                    Stock_out_hold = row.StockOutHold ?? 0
                });
            }

            lock (_liveStockCacheLock)
            {
                _liveStockCacheUid = uid;
                _liveStockCacheRows = rawRows;
                _liveStockCacheAtUtc = DateTime.UtcNow;
            }
            return rawRows;
        }


        /// <summary>Pushes the current stock of every Shopify-linked item to Shopify inventory levels.</summary>
        public static async void ExecuteShopifyStockUpdate(List<StockAvailableModel>? stockUpdate)
        {
            if (!ZendeRix.Models.SettingsModel._PelbevanSet.ecom.shopify.Enable) return;
            if (ItemsModel._itemList is null) return;

            try
            {
                var itemList = ItemsModel._itemList.ItemSearchList;
                if (itemList is null) return;

                var eligible = itemList.Where(x => x?.Item?.moredetails?.ecom?.Shopify != null &&
                    (!string.IsNullOrWhiteSpace(x.Item.moredetails.ecom.Shopify.id) ||
                     x.Item.moredetails.ecom.Shopify.inventoryItemId != null))
                    .ToList();
                if (eligible.Count == 0) return;

                int total = eligible.Count;
                int done = 0;
                PelbevanPref._runtime.AddProgressData("Shopify Stock", $"0/{total}");

                foreach (var item in eligible)
                {
                    if (item.IsVariant)
                    {
                        var shopifyVariantIds = GetShopifyInventoryItemIds(item.Item, item.Variant.VIdx.ToString());
                        if (shopifyVariantIds.Count == 0) continue;
                        double stockVariant = await GetCurrentStock(new ItemStockCheckMd(item.Item.uidx, null, null, item.Variant.VIdx.ToString()));
                        int inventoryValueVariant = (int)Math.Floor(stockVariant);
                        foreach (var invId in shopifyVariantIds)
                        {
                            var variantResult = await ShopifySyncHelper.UpdateStockAsync(invId, inventoryValueVariant);
                            _ = variantResult.IsSuccess;
                        }
                        done++;
                        PelbevanPref._runtime.AddProgressData("Shopify Stock", $"{done}/{total}");
                        continue;
                    }

                    var ecom = item.Item.moredetails?.ecom?.Shopify;
                    if (ecom?.inventoryItemId == null || ecom.inventoryItemId.Value <= 0)
                    {
                        done++;
                        continue;
                    }
                    double stock = await GetCurrentStock(item.Item.uidx);
                    int inventoryValue = (int)Math.Floor(stock);
                    var result = await ShopifySyncHelper.UpdateStockAsync(ecom.inventoryItemId.Value, inventoryValue);
                    _ = result.IsSuccess;
                    done++;
                    PelbevanPref._runtime.AddProgressData("Shopify Stock", $"{done}/{total}");
                }
                PelbevanPref._runtime.AddProgressData("Shopify Stock", $"Done ({total} items)");
            }
            catch (Exception)
            {
            }
        }


        /// <summary>Pushes stock (Stock_in and Stock_out) to Galnorio for every row in <paramref name="stockUpdate"/> that has a Galnorio id. Uses bulk batches (≤1000 per HTTP POST). Fire-and-forget.</summary>
        public static async void ExecuteGalnorioStockBulkPush(List<StockAvailableModel>? stockUpdate)
        {
            if (stockUpdate is null || stockUpdate.Count == 0) return;
            var web = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.galnorio;
            if (!web.Enable || string.IsNullOrWhiteSpace(web.ApiKey))
                return;

            try
            {
                var payload = new List<GalnorioProductStockPushRequest>();
                foreach (var s in stockUpdate)
                {
                    if (string.IsNullOrWhiteSpace(s.UID)) continue;
                    // Rows are matched against the loaded item list. A UID that is not loaded gets
                    // no Galnorio push.
                    var ec = ItemsModel._itemList?.ItemList.FirstOrDefault(x => x.uidx == s.UID);
                    if (ec?.moredetails?.ecom?.Galnorio is null) continue;
                    if (string.IsNullOrWhiteSpace(ec.moredetails.ecom.Galnorio.id)) continue;
                    payload.Add(new GalnorioProductStockPushRequest
                    {
                        PelbevanUid = s.UID,
                        Stock_in = s.Stock_in,
                        Stock_out = s.Stock_out
                    });
                }

                if (payload.Count == 0) return;

                const int chunk = 1000;
                for (int i = 0; i < payload.Count; i += chunk)
                {
                    var part = payload.GetRange(i, Math.Min(chunk, payload.Count - i));
                    var result = await GalnorioHelper.BulkSetProductStockAsync(new GalnorioBulkProductStockPushRequest { Stocks = part });
                    _ = result.Ok;
                }
            }
            catch (Exception)
            {
            }
        }

        public static async Task GetItemDataFast(BarcodeSingle data, ItemType _itemType, string ID, int strickerQty)
        {
            if (_itemType == ItemType.Main)
            {
                var q = $"SELECT * FROM items WHERE uid = '{MEs(ID)}' AND `v` != 'dis'";
                Items? item = null;

                await foreach (var s in MySQLStreamAsync(q, r => new Items
                {
                    UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                    Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                    NameAli = r.IsDBNull("NameAli") ? string.Empty : r.GetString("NameAli"),
                    Quantityin = r.IsDBNull("Quantityin") ? string.Empty : r.GetString("Quantityin"),
                    Category = r.IsDBNull("Category") ? string.Empty : r.GetString("Category"),
                    BuyingPrice = r.IsDBNull("BuyingPrice") ? (double?)null : r.GetDouble("BuyingPrice"),
                    SellingPrice = r.IsDBNull("SellingPrice") ? (double?)null : r.GetDouble("SellingPrice"),
                    VAT = r.IsDBNull("VAT") ? (double?)null : r.GetDouble("VAT"),
                    Disc = r.IsDBNull("Disc") ? (double?)null : r.GetDouble("Disc"),
                    Supplier = r.IsDBNull("Supplier") ? string.Empty : r.GetString("Supplier"),
                    Location = r.IsDBNull("Location") ? string.Empty : r.GetString("Location"),
                    Description = r.IsDBNull("Description") ? string.Empty : r.GetString("Description"),
                    Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                    MRP = r.IsDBNull("MRP") ? (double?)null : r.GetDouble("MRP"),
                    Size = r.IsDBNull("size") ? string.Empty : r.GetString("size"),
                    Brand = r.IsDBNull("Brand") ? string.Empty : r.GetString("Brand"),
                    SellingPrice1 = r.IsDBNull("SellingPrice1") ? (double?)null : r.GetDouble("SellingPrice1"),
                    SellingPrice2 = r.IsDBNull("SellingPrice2") ? (double?)null : r.GetDouble("SellingPrice2"),
                    SellingPriceCtn = r.IsDBNull("SellingPriceCtn") ? (double?)null : r.GetDouble("SellingPriceCtn"),
                    Mfgdate = r.IsDBNull("mfgdate") ? string.Empty : r.GetString("mfgdate"),
                    Expdate = r.IsDBNull("expdate") ? string.Empty : r.GetString("expdate"),
                    V = r.IsDBNull("v") ? string.Empty : r.GetString("v"),
                    Moredetails = TryDeserialize<more_details>(r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")) ?? new more_details()
                }))
                {
                    item = s;
                    break;
                }


                if (item is not null)
                {
                    data.CentralSyncId = item.Moredetails?.CentralSyncId ?? string.Empty;

                    var nick = item.Moredetails?.StockDetails?.nick ?? string.Empty;
                    var mfgDate = ZendeRixHelper.NormalizeDate(item.Mfgdate ?? string.Empty);
                    var expDate = ZendeRixHelper.NormalizeDate(item.Expdate ?? string.Empty);


                    data.UniqId = Guid.NewGuid().ToString("N");
                    data.code = item.Code ?? string.Empty;
                    data.id = string.IsNullOrEmpty(data.CentralSyncId)
                        ? (!string.IsNullOrEmpty(data.code) ? data.code : ID)
                        : PelbevanPref._orgRules.CentralBarcodePrefix + data.CentralSyncId;

                    data.UID = ID;
                    data.name = item.Name ?? string.Empty;
                    data.NameAli = item.NameAli ?? string.Empty;
                    data.MRP = item.MRP ?? default;
                    data.SP = item.SellingPrice ?? default;

                    data.Tax = item.VAT ?? default;

                    data.OP = item.SellingPrice1 ?? default;
                    data.WP = item.SellingPrice2 ?? default;
                    data.SPCtn = item.SellingPriceCtn ?? default;

                    data.size = item.Size ?? string.Empty;
                    data.Qty = strickerQty;
                    data.Supplier = item.Supplier ?? string.Empty;
                    data.Location = item.Location ?? string.Empty;
                    data.Desc = item.Description ?? string.Empty;
                    data.qtyin = item.Quantityin ?? string.Empty;
                    data.BuyingPrice = item.BuyingPrice ?? default;
                    data.Brnd = item.Brand ?? string.Empty;
                    data.Deprt = item.Category ?? string.Empty;
                    data.ManDate = (mfgDate?.ToString("dd-MM-yyyy") ?? string.Empty);
                    data.ManufactureDate = item.Mfgdate ?? string.Empty;
                    data.ExpireDate = (expDate?.ToString("dd-MM-yyyy") ?? string.Empty);
                    data.Color = await MySQLStringAsync($"SELECT coalesce(moredetails->>'$.StockDetails.Colour','') FROM items WHERE moredetails!='' AND uid='{MEs(ID)}'", "");
                    data.ArticleNo = await MySQLStringAsync($"SELECT coalesce(moredetails->>'$.StockDetails.ArticleNo','') FROM items WHERE moredetails!='' AND uid='{MEs(ID)}'", "");
                    data.Pattern = await MySQLStringAsync($"SELECT coalesce(moredetails->>'$.StockDetails.Pattern','') FROM items WHERE moredetails!='' AND uid='{MEs(ID)}'", "");

                    await data.items.FromDB(data.UID);
                    data.Nick = string.IsNullOrEmpty(nick) ? data.items.moredetails.StockDetails.nick : nick;
                }
            }

            else if (_itemType == ItemType.Child)
            {
                var UidCode = MEs(ID);
                data.UID = data.id = UidCode;
                data.name = await MySQLStringAsync($"select `Name` FROM `codeadv` WHERE Code='{UidCode}'", "");
                data.NameAli = await MySQLStringAsync($"select `Alias` FROM `codeadv` WHERE Code='{UidCode}'", "");
                data.MRP = ToDouble(await MySQLStringAsync($"select `mrp` FROM `codeadv` WHERE Code='{UidCode}'", ""));
                data.code = await MySQLStringAsync($"select `Code` FROM `codeadv` WHERE Code='{UidCode}'", "");
                data.SPCtn = data.SP = ToDouble(await MySQLStringAsync($"select `price` FROM `codeadv` WHERE Code='{UidCode}'", ""));
                data.Tax = ToDouble(await MySQLStringAsync($"select `VAT` FROM `codeadv` c LEFT OUTER JOIN (select `VAT`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", ""));
                data.OP = ToDouble(await MySQLStringAsync($"select `price1` FROM `codeadv` WHERE `Code`='{UidCode}'", ""));
                data.WP = ToDouble(await MySQLStringAsync($"select `price2` FROM `codeadv` WHERE `Code`='{UidCode}'", ""));
                data.size = await MySQLStringAsync($"select `size` FROM `codeadv` WHERE `Code`='{UidCode}'", "");
                data.Desc = "";
                data.qtyin = await MySQLStringAsync($"select `qtyin` FROM `codeadv` WHERE `Code`='{UidCode}'", "");
                data.UniqId = Guid.NewGuid().ToString("N");
                data.Qty = strickerQty;
                data.Brnd = await MySQLStringAsync($"select `Brand` FROM `codeadv` c LEFT OUTER JOIN (select `Brand`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");
                data.Deprt = await MySQLStringAsync($"select `Category` FROM `codeadv` c LEFT OUTER JOIN (select `Category`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");
                data.Color = await MySQLStringAsync($@"select `Colour` FROM `codeadv` c LEFT OUTER JOIN (select `UID`,coalesce(moredetails->>'$.StockDetails.Colour','') AS 'Colour' FROM items WHERE moredetails NOT IN ('','{{}}')  )
                        i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");
                data.Pattern = await MySQLStringAsync($@"select `Pattern` FROM `codeadv` c LEFT OUTER JOIN (select `UID`,coalesce(moredetails->>'$.StockDetails.Pattern','') AS 'Pattern' FROM items WHERE moredetails NOT IN ('','{{}}') 
                        ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");

                data.ManufactureDate = await MySQLStringAsync($"select `mfgdate` FROM `codeadv` c LEFT OUTER JOIN (select `mfgdate`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");

                data.ManDate = (ZendeRixHelper.NormalizeDate(data.ManufactureDate)?.ToString("dd-MM-yyyy") ?? string.Empty);
                data.ExpireDate = (ZendeRixHelper.NormalizeDate(await MySQLStringAsync($"select `expdate` FROM `codeadv` c LEFT OUTER JOIN (select `expdate`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", ""))?.ToString("dd-MM-yyyy") ?? string.Empty);

                await data.items.FromDB(data.id, true);
            }
        }

        /// <summary>
        /// Updates stock for every item in ItemSearchList using one combined query.
        /// </summary>
        public static async Task RefreshItemStock()
        {
            var itemSearches = ItemsModel._itemList.ItemSearchList;
            var rawStock = new Dictionary<ItemsSearchLibrary, double>();
            var stockInHold = new Dictionary<ItemsSearchLibrary, double>();
            var stockOutHold = new Dictionary<ItemsSearchLibrary, double>();

            foreach (var itemSearch in itemSearches)
            {
                rawStock[itemSearch] = 0;
                stockInHold[itemSearch] = 0;
                stockOutHold[itemSearch] = 0;
            }

            var rowMatchesByUid = new Dictionary<string, List<ItemsSearchLibrary>>(StringComparer.Ordinal);
            foreach (var itemSearch in itemSearches)
            {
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
                        if ((c.Variant != null && c.Variant.SingleCode && c.Variant?.VIdx.ToString() == variantId) ||
                            (c.Variant != null && c.Variant.MultiCode && c.Variant?.VIdx.ToString() == variantId && c.Variant.VCode == vcode) ||
                            (c.Variant == null && string.IsNullOrEmpty(variantId)))
                        {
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
                    // A later row for the same entry adds to its stock and its hold totals.
                    rawStock[matched] = rawStock.GetValueOrDefault(matched) + stockActual;
                    stockInHold[matched] = stockInHold.GetValueOrDefault(matched) + stockRow.StockInHold;
                    stockOutHold[matched] = stockOutHold.GetValueOrDefault(matched) + stockRow.StockOutHold;
                }
                uidsWithStockRow.Add(uid);
            }
            StartupProfiler.Mark("RefreshItemStock: apply stock rows", $"{uidsWithStockRow.Count} uids");

            var mergedStock = new Dictionary<ItemsSearchLibrary, double>();
            var mergedStockInHold = new Dictionary<ItemsSearchLibrary, double>();
            var mergedStockOutHold = new Dictionary<ItemsSearchLibrary, double>();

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

                if (_ItemMain.MRP == 0)
                {
                    _ItemMain.MRP = _ItemMain.SellingPriceWtax;
                }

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

                _ItemMain.moredetails.SetPackingPrice(VM.SCatTemp.Price1, _ItemMain.VAT, _ItemMain.moredetails.moreDetials?.Cess ?? 0);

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
                        _ItemMain.moredetails.moreDetials.categoryid = VM.TempCategories.DepartmentList.Where(x => x.CatMoredetails != null && !string.IsNullOrEmpty(x.CatMoredetails.onlineCatId)).Select(y => y.CatMoredetails.onlineCatId).FirstOrDefault();
                    }
                }

                _ItemMain.moredetails.CodeAdvList?.Remove(x => x.delete);

                _ItemMain.moredetails.RefreshUICodeAdvList();

                if (_ItemMain.moredetails.UoM.Any())
                {
                    _ItemMain.moredetails.HasUOM = true;
                }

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

                if (_ItemMain.NewInventory)
                {
                    _ItemMain.ChangeInInventory = true;
                }
                else
                {
                    await SyncItemToCentralAsync(_ItemMain);

                    _ItemMain.moredetails.ItemLocations?.Clear();
                    if (_ItemMain.moredetails.ItemLocations?.Any((ItemsModel.LocationModel x) => x.LocId == _ItemMain.moredetails.LocationId) == false)
                    {
                        _ItemMain.moredetails.AddItemLocation(_ItemMain.moredetails.LocationId);
                    }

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
                await MessageBox2.GetService().ShowMD(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
            }
            return false;
        }

        // -------------------------------
        // Item Stock
        // -------------------------------
        
        
        public static async Task<List<StockAvailableModel>> Query_LargeQueryStock(string uid)
        {
            List<StockAvailableModel> stockOutput = new();
            if (string.IsNullOrEmpty(uid)) return stockOutput;

            lock (_liveStockCacheLock)
            {
                if (_liveStockCacheRows != null &&
                    string.Equals(_liveStockCacheUid, uid, StringComparison.Ordinal) &&
                    string.Equals(_liveStockCacheScope, PelbevanPref.HostScopeKey, StringComparison.Ordinal) &&
                    DateTime.UtcNow - _liveStockCacheAtUtc < _liveStockCacheTtl)
                    return _liveStockCacheRows;
            }

            var LargeQuery = new LargeQueryModel();

            // role: uid_exact
            var query = $@"SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `StockIn`, `StockOut`, `StockInHold`, `StockOutHold` " +
                        $@"FROM ({LargeQuery.GenerateStockAvailableQuery(null, null)})x WHERE {PelbeVanDb.CollateUnicode("`UID`")} = '{PelbeVanDb.MEs(uid)}'";
            await foreach (var s in PelbeVanDb.MySQLStreamAsync<Models.Sealed.StockAvailable>(query, r => new Models.Sealed.StockAvailable
            {
                Uid = r.GetString("UID"),
                LocId = r.GetString("LocId"),
                BatchId = r.GetString("BatchNo"),
                VariantId = r.GetString("VariantId"),
                StockIn = r.GetDouble("StockIn"),
                StockOut = r.GetDouble("StockOut"),
                StockInHold = r.GetDouble("StockInHold"),
                StockOutHold = r.GetDouble("StockOutHold"),
            }))
            {
                string locId = s.LocId ?? string.Empty;
                while (locId.StartsWith("LC_LC_")) locId = locId.Substring(3);
                stockOutput.Add(new StockAvailableModel
                {
                    UID = s.Uid ?? string.Empty,
                    Loc_id = locId,
                    Batch_id = s.BatchId ?? string.Empty,
                    Variant_id = s.VariantId ?? string.Empty,
                    Stock_in = s.StockIn ?? 0,
                    Stock_out = s.StockOut ?? 0,
                    Stock_in_hold = s.StockInHold ?? 0,
                    Stock_out_hold = s.StockOutHold ?? 0,
                });
            }

            lock (_liveStockCacheLock)
            {
                _liveStockCacheUid = uid;
                _liveStockCacheScope = PelbevanPref.HostScopeKey;
                _liveStockCacheRows = stockOutput;
                _liveStockCacheAtUtc = DateTime.UtcNow;
            }

            return stockOutput;
        }


        
        
        public static async void SetShopifyStockAsync()
        {
            // Fire-and-forget Shopify sync (non-blocking)
            // Only push if Shopify is fully configured AND enabled
            if (!SettingsModel._PelbevanSet.ecom.shopify.Enable || ItemsModel._itemList == null)
                return;

            try
            {
                // Find items with valid Shopify ID OR inventory_item_id
                var itemsWithShopify = ItemsModel._itemList.ItemSearchList
                    .Where(x => x?.Item?.moredetails?.ecom?.Shopify != null &&
                               (!string.IsNullOrWhiteSpace(x.Item.moredetails.ecom.Shopify.id) ||
                                x.Item.moredetails.ecom.Shopify.inventoryItemId.HasValue))
                    .ToList();

                if (itemsWithShopify.Count == 0)
                    return;

                int total = itemsWithShopify.Count;
                int current = 0;

                // Progress: notify Ecom UI before starting Shopify push
                PelbevanPref._runtime.AddProgressData("Shopify Stock", $"0/{total}");

                foreach (var item in itemsWithShopify)
                {
                    try
                    {
                        // Check if it's a SubItem (Variant) or Main Item
                        if (item.IsVariant)
                        {
                            // SubItem - handle per variant
                            var mainItem = item.Item;
                            var shopifyList = GetShopifyInventoryItemIds(mainItem, item.Variant.VIdx.ToString());

                            if (shopifyList.Count == 0)
                                continue;

                            var stock = await GetCurrentStock(new ItemStockCheckMd(item.Item.uidx) { variantId = item.Variant.VIdx.ToString() });
                            int stockRounded = (int)Math.Floor(stock);

                            foreach (var invId in shopifyList)
                            {
                                _ = (await ShopifySyncHelper.UpdateStockAsync(invId, stockRounded)).IsSuccess;
                            }
                        }
                        else
                        {
                            // Regular Main Item
                            var ecom = item.Item.moredetails?.ecom?.Shopify;
                            if (ecom?.inventoryItemId == null || ecom.inventoryItemId.Value <= 0)
                            {
                                current++;
                                continue;
                            }

                            var stock = await GetCurrentStock(item.Item.uidx);
                            int stockRounded = (int)Math.Floor(stock);

                            _ = (await ShopifySyncHelper.UpdateStockAsync(ecom.inventoryItemId.Value, stockRounded)).IsSuccess;
                        }

                        current++;
                        PelbevanPref._runtime.AddProgressData("Shopify Stock", $"{current}/{total}");
                    }
                    catch (Exception)
                    {
                    }
                }

                PelbevanPref._runtime.AddProgressData("Shopify Stock", $"Done ({total} items)");
            }
            catch (Exception)
            {
            }
        }


                
        
        /// <summary>
        /// Sets stock in Galnorio for the given items — bulk API with automatic chunking.
        /// </summary>
        /// <param name="stockUpdate">List of StockAvailableModel with Stock_in/Stock_out (as positive net or raw StockIn/StockOut depending on caller)</param>
        public static async void SetGalnorioStockAsync(List<StockAvailableModel> stockUpdate)
        {
            if (stockUpdate == null || stockUpdate.Count == 0) return;
            if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable) return;
            if (string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.galnorio.ApiKey)) return;

            try
            {
                var items = new List<GalnorioProductStockPushRequest>();
                foreach (var su in stockUpdate)
                {
                    if (string.IsNullOrWhiteSpace(su.UID)) continue;
                    var item = ItemsModel._itemList?.ItemList?.FirstOrDefault(x => x.uidx == su.UID);
                    var galnorio = item?.moredetails?.ecom?.Galnorio;
                    // Only items linked to a Galnorio id are sent. If none are linked, nothing is
                    // pushed.
                    if (galnorio?.id == null || string.IsNullOrWhiteSpace(galnorio.id)) continue;
                    items.Add(new GalnorioProductStockPushRequest { PelbevanUid = su.UID, Stock_in = su.Stock_in, Stock_out = su.Stock_out });
                }
                if (items.Count == 0) return;

                const int chunkSize = 1000;
                for (int i = 0; i < items.Count; i += chunkSize)
                {
                    var chunk = items.GetRange(i, Math.Min(chunkSize, items.Count - i));
                    _ = (await GalnorioHelper.BulkSetProductStockAsync(new GalnorioBulkProductStockPushRequest { Stocks = chunk })).Ok;
                }
            }
            catch (Exception)
            {
            }
        }

    public static async Task ApplyProductionIngredientsBatchFromSourceItem(ZendeRix.Models.PProduction.ProductionMain? production, ZendeRix.Models.ItemsModel.ItemsMain? sourceItem)
    {
    }


    /// <summary>
    /// Loads product <paramref name="prdId"/>'s production into <paramref name="target"/> (its
    /// details, location, stored ingredients and prices): from <paramref name="item"/> when given,
    /// else from the product's entry in the item library.
    /// </summary>
    public static Task SearchProductionItem(ZendeRix.Models.PProduction.ProductionMain target, string prdId, ZendeRix.Models.ItemsModel.ItemsMain? item = null)
        => ApplyProductionFromSourceItem(prdId, target, item);


    public static async Task ApplyProductionFromSourceItem(string newUid, ZendeRix.Models.PProduction.ProductionMain? production, ZendeRix.Models.ItemsModel.ItemsMain? sourceItem)
    {
        if (production == null) return;

        production.PrdId = newUid;

        // take the product details from the source item, or from the item library when the source has none
        var productMore = sourceItem?.moredetails?.DeepCopy(true);
        if (productMore == null)
        {
            var searchItem = ZendeRix.Models.ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == newUid);
            if (searchItem == null) return;

            production.prodname = searchItem.Item?.Name ?? string.Empty;
            production.mqtin = searchItem.Item?.Quantityin ?? string.Empty;
            productMore = searchItem.Item?.moredetails?.DeepCopy(true);
        }
        else
        {
            production.prodname = sourceItem?.Name ?? string.Empty;
            production.mqtin = sourceItem?.Quantityin ?? string.Empty;
        }

        if (productMore == null) return;

        production.popSearchProduct = false;
        production.ProductMore = productMore;
        production.ProductMore.production.AdditionalCost = 0;
        production.ProductMore.production.AverageCostValue = 0;
        ZendeRix.Models.PProduction.productionMore.ApplyVariantFromProductMore(production.ProductMore);
        // Awaited, so the batch pass ends before this method goes on. The batch pass returns at
        // once when the source item has no batch id.
        await ApplyProductionBatchFromSourceItem(production, sourceItem);

        // ensure location is set
        production.ProductMore.production.LocationId = string.IsNullOrEmpty(production.ProductMore.production.LocationId)
            ? await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(moredetails->>'$.LocationId', '') AS 'LocationId' FROM inventory \r\nWHERE `uid` = '{MySqlHelper.EscapeString(production.PrdId ?? string.Empty)}' ORDER BY `Date`, COALESCE(moredetails->>'$.LocationId', '') ASC LIMIT 1;", "")
            : production.ProductMore.production.LocationId;

        production.ProductMore.production.LocationId =
            ZendeRix.Models.PProduction.productionMore.NormalizeLocationId(
                production.ProductMore.production.LocationId);

        await production.ProductMore.production.LocationList(newUid);

        // restore the ingredients stored for this product
        if (production.ProductMore.production.prePrd.Count == 0)
        {
            string sqlComp = $"SELECT `id`, `prd_id`, `ingredient_id`, `ingredient_qty` FROM production WHERE `prd_id` = '{MySqlHelper.EscapeString(newUid ?? string.Empty)}'; ";
            var ingredientsList = PelbeVanDb.MySQLStreamAsync(sqlComp, r => new ZendeRix.Models.Sealed.Production
            {
                Id = r.IsDBNull("id") ? null : r.GetInt32("id"),
                PrdId = r.IsDBNull("prd_id") ? string.Empty : r.GetString("prd_id"),
                IngredientId = r.IsDBNull("ingredient_id") ? string.Empty : r.GetString("ingredient_id"),
                IngredientQty = r.IsDBNull("ingredient_qty") ? null : r.GetDouble("ingredient_qty")
            });

            await foreach (var ingredient in ingredientsList)
            {
                string IngrediantId = ingredient.IngredientId ?? string.Empty;
                if (!string.IsNullOrEmpty(IngrediantId))
                {
                    production.ProductMore.production.PreProdTemp.uid = IngrediantId;

                    var ingredientItem = ItemsModel._itemList.ItemList.Any(item => item.uidx == IngrediantId)
                        ? ItemsModel._itemList.ItemList.Where(item => item.uidx == IngrediantId).FirstOrDefault()
                        : null;
                    if (ingredientItem != null)
                    {
                        var search = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == IngrediantId);

                        production.ProductMore.production.PreProdTemp.name = (search?.IsVariant == true && search.Variant != null && !string.IsNullOrEmpty(search.Variant.VName))
                            ? $"{ingredientItem.Name} ({search.Variant.VName})"
                            : ingredientItem?.Name ?? string.Empty;
                        production.ProductMore.production.PreProdTemp.bp = ingredientItem != null && (ingredientItem.cost == 0) ? (ingredientItem?.BuyingPrice ?? 0) : (ingredientItem?.cost ?? 0);
                        production.ProductMore.production.PreProdTemp.sp = ingredientItem?.SellingPrice ?? 0;
                        production.ProductMore.production.PreProdTemp.qty = ingredient.IngredientQty.GetValueOrDefault();
                        production.ProductMore.production.ItemprePrdAdd();
                    }
                }
            }
        }

        // fill item metadata for ingredients
        if (production.ProductMore.production.prePrd.Count > 0)
        {
            foreach (var item in production.ProductMore.production.prePrd)
            {
                var libraryItem = ZendeRix.Models.ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == item.uid) ?? new ItemsSearchLibrary();
                if (libraryItem != null)
                {
                    item.tx = libraryItem.Item?.VAT ?? 0;
                    item.cost = (libraryItem.Item != null && (libraryItem.Item.cost == 0)) ? libraryItem.Item.BuyingPrice : libraryItem.Item?.cost ?? 0;
                    item.bp = (item.cost == 0) ? libraryItem.Item?.BuyingPrice ?? 0 : item?.cost ?? 0;
                    if (ZendeRix.Models.Sealed.PelbevanPref._orgRules.TaxInc)
                    {
                        item.bp = ZendeRixHelper.TaxCalc(item.bp, item.tx, true);
                    }
                }
                else
                {
                    ZendeRix.Models.Sealed.Items? asyncItem = null;
                    await foreach (var s in PelbeVanDb.MySQLStreamAsync($"SELECT `cost`,`BuyingPrice`,`VAT` FROM items WHERE `UID`='{MySqlHelper.EscapeString(item.uid ?? string.Empty)}' ", r => new ZendeRix.Models.Sealed.Items
                    {
                        Cost = r.IsDBNull("cost") ? null : r.GetDouble("cost"),
                        BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                        VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT")
                    }))
                    {
                        asyncItem = s;
                        break;
                    }

                    if (asyncItem == null) return;

                    item.tx = asyncItem.VAT ?? 0;
                    item.bp = (asyncItem.Cost ?? 0) == 0 ? (asyncItem.BuyingPrice ?? 0) : (asyncItem.Cost ?? 0);
                    item.bp = item.bp;
                    if ((ZendeRix.Models.Sealed.PelbevanPref._orgRules?.TaxInc ?? false))
                    {
                        item.bp = ZendeRixHelper.TaxCalc(item.bp, item.tx, true);
                    }
                    item.cost = item.bp;
                }
            }
        }

        // update by-products' purchase cost (bp) and cost
        if (production.ProductMore.production.ByPrd.Count > 0)
        {
            foreach (var item in production.ProductMore.production.ByPrd)
            {
                var libraryItem = ZendeRix.Models.ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID.ToString() == item.uid) ?? new ItemsSearchLibrary();
                if (libraryItem != null)
                {
                    item.tx = libraryItem.Item?.VAT ?? 0;
                    item.bp = (libraryItem.Item != null && (libraryItem.Item.cost == 0)) ? libraryItem.Item.BuyingPrice : libraryItem.Item?.cost ?? 0;
                    if (ZendeRix.Models.Sealed.PelbevanPref._orgRules.TaxInc)
                    {
                        item.bp = ZendeRixHelper.TaxCalc(item.bp, item.tx, true);
                    }
                    item.cost = item.bp;
                }
            }
        }

        production.ProductMore.production.HasPrePrd = production.ProductMore.production.prePrd.Any() ? true : false;
        production.ProductMore.production.HasByPrd = production.ProductMore.production.ByPrd.Any() ? true : false;

        await production.ProductMore.production.LoadIngredientLocations();
    }


    private static async Task ApplyProductionBatchFromSourceItem(ZendeRix.Models.PProduction.ProductionMain production, ZendeRix.Models.ItemsModel.ItemsMain sourceItem)
    {
        if (string.IsNullOrWhiteSpace(sourceItem?.BatchId) || production?.ProductMore?.production == null) return;

        // normalize batch id
        var batchNoSpace = sourceItem.BatchId!.Replace(" ", "");
        production.ProductMore.production.BatchId = batchNoSpace;

        // ensure location is set
        production.ProductMore.production.LocationId = string.IsNullOrWhiteSpace(production.ProductMore.production.LocationId)
            ? await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(moredetails->>'$.LocationId', '') AS 'LocationId' FROM inventory \r\nWHERE `uid` = '{MySqlHelper.EscapeString(production.PrdId ?? string.Empty)}' ORDER BY `Date`, COALESCE(moredetails->>'$.LocationId', '') ASC LIMIT 1;")
            : production.ProductMore.production.LocationId;

        production.ProductMore.production.LocationId =
            ZendeRix.Models.PProduction.productionMore.NormalizeLocationId(
                production.ProductMore.production.LocationId);

        await production.ProductMore.production.LocationList(production.PrdId);

        // fill item metadata for ingredients
        if (production.ProductMore.production.prePrd.Count > 0)
        {
            foreach (var item in production.ProductMore.production.prePrd)
            {
                var libraryItem = ZendeRix.Models.ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == item.uid);
                if (libraryItem != null)
                {
                    item.tx = libraryItem.Item?.VAT ?? 0;
                    item.cost = (libraryItem.Item != null && (libraryItem.Item.cost == 0)) ? libraryItem.Item.BuyingPrice : libraryItem.Item?.cost ?? 0;
                    item.bp = (item.cost == 0) ? libraryItem.Item?.BuyingPrice ?? 0 : item?.cost ?? 0;
                }
                else
                {
                    ZendeRix.Models.Sealed.Items? asyncItem = null;
                    await foreach (var s in PelbeVanDb.MySQLStreamAsync($"SELECT `cost`,`BuyingPrice`,`VAT` FROM items WHERE `UID`='{MySqlHelper.EscapeString(item.uid ?? string.Empty)}' ", r => new ZendeRix.Models.Sealed.Items
                    {
                        Cost = r.IsDBNull("cost") ? null : r.GetDouble("cost"),
                        BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                        VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT")
                    }))
                    {
                        asyncItem = s;
                    }

                    if (asyncItem != null)
                    {
                        item.tx = asyncItem.VAT ?? 0;
                        item.bp = asyncItem.Cost == 0 ? (asyncItem.BuyingPrice ?? 0) : (asyncItem.Cost ?? 0);
                        item.bp = (item.bp);
                        if ((ZendeRix.Models.Sealed.PelbevanPref._orgRules?.TaxInc ?? false))
                        {
                            item.bp = ZendeRixHelper.TaxCalc(item.bp, item.tx, true);
                        }
                        item.cost = item.bp;
                    }
                }
            }
        }

        // update product's own purchase cost (bp) and cost
        if (production.ProductMore.production.ByPrd.Count > 0)
        {
            foreach (var item in production.ProductMore.production.ByPrd)
            {
                var libraryItem = ZendeRix.Models.ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID.ToString() == item.uid) ?? new ItemsSearchLibrary();
                if (libraryItem != null)
                {
                    item.tx = libraryItem.Item?.VAT ?? 0;
                    item.bp = (libraryItem.Item != null && (libraryItem.Item.cost == 0)) ? libraryItem.Item.BuyingPrice : libraryItem.Item?.cost ?? 0;
                    if (ZendeRix.Models.Sealed.PelbevanPref._orgRules.TaxInc)
                    {
                        item.bp = ZendeRixHelper.TaxCalc(item.bp, item.tx, true);
                    }
                    item.cost = item.bp;
                }
            }
        }

        production.ProductMore.production.HasPrePrd = production.ProductMore.production.prePrd.Any() ? true : false;
        production.ProductMore.production.HasByPrd = production.ProductMore.production.ByPrd.Any() ? true : false;

        await production.ProductMore.production.LoadIngredientLocations();
    }


    public static async Task<(List<ItemsMain>, double)> GetItem(string _searchId, System.Threading.CancellationToken cancellationToken, bool _showMultiSelection = false)
    {
        if (string.IsNullOrEmpty(_searchId))
        {
            return (new List<ItemsMain>(), 0);
        }

        _searchId = ZendeRixHelper.GetAlphanumericString(_searchId);
        if (string.IsNullOrEmpty(_searchId))
        {
            return (new List<ItemsMain>(), 0);
        }

        var res = await GetSearchIdM(_searchId, cancellationToken);

        bool matchesUid = res.uid == _searchId;
        bool matchesCategory = !string.IsNullOrEmpty(res.uid) && res.uid.Split(',')
            .Any(uid => string.Equals(Uri.UnescapeDataString(uid.Trim()), _searchId.Trim(), StringComparison.Ordinal));
        bool matchesBatch = !string.IsNullOrEmpty(res.BatchId) && string.Equals(res.BatchId, _searchId, StringComparison.OrdinalIgnoreCase);

        if (!matchesUid && !matchesCategory)
        {
            return (new List<ItemsMain>(), 0);
        }

        if (matchesBatch && !_showMultiSelection)
        {
            var match = await PelbeVanDb.MySQLStringAsync($"SELECT `uid` FROM batch WHERE `batch_id` = '{ZendeRixHelper.ExtractAlphanumeric(res.BatchId)}'", "");
            await LoadItemsList(match);
            var batchItem = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == match);
            return ([batchItem],batchQty());
            double batchQty() => ((PelbeVanStock.ISStoreGlobal() || PelbeVanStock.ISStoreStock()) ? PelbeVanStock.ReturnBatchQty(res.BatchId, PelbeVanBranchScope.ItemLocationId) : PelbeVanStock.ReturnBatchQty(res.BatchId));
        }

        var searchResults = ItemsModel._itemList.ItemSearchList
            .Where(x => !string.IsNullOrEmpty(x.UID) && ((x.UID == _searchId.Trim()) || (!string.IsNullOrEmpty(x.Cat) && x.Cat.Split(',').Any(c => string.Equals(Uri.UnescapeDataString(c.Trim()), _searchId.Trim(), StringComparison.Ordinal)))))
            .Take(100)
            .ToList();
        if (matchesBatch && searchResults.FirstOrDefault() is ItemsSearchLibrary result && result.UID != null)
            {
            var match = await PelbeVanDb.MySQLStringAsync($"SELECT `uid` FROM batch WHERE `batch_id` = '{ZendeRixHelper.ExtractAlphanumeric(res.BatchId)}'", "");
            await LoadItemsList(match);
            var batchItem = ItemsModel._itemList.ItemList.FirstOrDefault(item => item.uidx == result.UID);
            searchResults = new() { result };
            return (searchResults.Select(s => s.Item).ToList(),batchQty());

            double batchQty() => (PelbeVanStock.ISStoreGlobal()||PelbeVanStock.ISStoreStock()) ? PelbeVanStock.ReturnBatchQty(res.BatchId, PelbeVanBranchScope.ItemLocationId) : PelbeVanStock.ReturnBatchQty(res.BatchId);
        }
        return (searchResults.Select(s => s.Item).ToList(),0);
    }

        /// <summary>
        /// Refreshes the in-memory item list and category caches from the database.
        /// </summary>
        public static async Task RefreshItemList()
        {
            if (ItemsModel._itemList != null && ItemsModel._itemCategory != null)
            {
                // Load full POS off dept set once, then filter per-row in memory.
                var posOffDepts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await foreach (var (dept, moreDetailsJson) in PelbeVanDb.MySQLStreamAsync(
                                   "SELECT `Category`, `moredetails` FROM `category`;",
                                   r => (
                                       r.GetString("Category"),
                                       r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails"))))
                {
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
                    if (mainMore?.PosOff == true && !string.IsNullOrEmpty(dept) && !string.IsNullOrEmpty(main))
                        posOffMains.Add($"{dept}\u001f{main}");
                }

                if (ItemsModel._itemList.ItemList.Any(x => posOffDepts.Contains(x.Category)
                                                           || posOffMains.Contains($"{x.Category}\u001f{x.main}")))
                {
                    await ItemsModel._itemCategory.RestoreRestaurantPosCategoryOrderAsync(); // an empty menu is built first, so the hidden tiles are taken out of it
                    ItemsModel._itemList.ItemList
                        .Where(x => posOffDepts.Contains(x.Category)
                                    || posOffMains.Contains($"{x.Category}\u001f{x.main}"))
                        .DistinctBy(x => x.Category).All(x => ItemsModel._itemCategory.Data.Remove(new ItemsModel.itemCategory() { Index = 0, Category = x.Category, MainCategory = null, IsMain = true, Active = false, NavIndex = 0 }));
                    ItemsModel._itemCategory.Data.Remove(x => posOffDepts.Contains(x.Category));
                }
                else
                {
                    ItemsModel._itemCategory.Data.Clear();
                }

                await ItemsModel._itemCategory.RestoreRestaurantPosCategoryOrderAsync();
            }
        }


    public static async Task<bool> UpadateItemToDBAsync(ItemsMain _ItemMain, ItemsMasterVM VM)
    {
        try
        {

            if (_ItemMain.moredetails?.production != null)
            {
                _ItemMain.moredetails.production.mfg = null;
                _ItemMain.moredetails.production.exp = null;
            }


            if (!string.IsNullOrEmpty(_ItemMain.moredetails.Mfg.expdate1))
            {
                var _exp = _ItemMain.moredetails.Mfg.expdate1;
            }

            var mfgDate = DateTime.Now;
            var date = mfgDate.ToString("yyyy-MM-dd");
            if (!string.IsNullOrEmpty(_ItemMain.moredetails.Mfg.expdate1_Copy))
            {
                var _exp = _ItemMain.moredetails.Mfg.expdate1_Copy;
            }

            if (_ItemMain.MRP == 0) _ItemMain.MRP = _ItemMain.SellingPriceWtax;

            _ItemMain.Name = _ItemMain.Name?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(_ItemMain.Name))
            {
                await MessageBox2.GetService().ShowMD("Item Name Should not be Empty", "Item Name");
                return false;
            }

            if (string.IsNullOrEmpty(_ItemMain.Quantityin))
            {
                _ItemMain.Quantityin = "NOS";
            }

            _ItemMain.moredetails.SetPackingPrice(VM.SCatTemp.Price1, _ItemMain.VAT, _ItemMain.moredetails.moreDetials?.Cess ?? 0);

            if (_ItemMain.moredetails.production?.prePrd.Any() == true && _ItemMain.porc != ItemsType.OnDemandProduct)
            {
                _ItemMain.porc = ItemsType.production;
            }

            if (_ItemMain.IsEdit)
            {
                var del = "DELETE FROM `items` WHERE `UID` = '" + _ItemMain.uidx + "';";
                var updItem = _ItemMain.uidx;
            }

            #region Ecom Categories

            if (SettingsModel._PelbevanSet.ecom.ecwid.Ecwid || SettingsModel._PelbevanSet.ecom.woocom.Woo)
            {
                if (VM.TempCategories.DepartmentList?.Any(x => x.Category == _ItemMain.Category) == true)
                {
                    _ItemMain.moredetails.moreDetials.categoryid = VM.TempCategories.DepartmentList
                           .Where(x => x.Category == _ItemMain.Category)
                           .Select(y => y.CatMoredetails.onlineCatId)
                           .FirstOrDefault();
                }
            }

            #endregion

            _ItemMain.moredetails.CodeAdvList?.Remove(x => x.delete);

            _ItemMain.moredetails.RefreshUICodeAdvList();

            #region  LastPurchaseCost

            if (_ItemMain.LastPurchaseCost != 0 || _ItemMain.moredetails.LastPurchaseCost != 0)
            {
                _ItemMain.moredetails.LastPurchaseCost = _ItemMain.LastPurchaseCost;
            }

            #endregion

            #region UoM Calc

            if (_ItemMain.moredetails.UoM.Any())
            {
                _ItemMain.moredetails.HasUOM = true;

            }

            #endregion

            #region Online SubPrice Hint
            if (_ItemMain.moredetails.ecom.Valtero.minqty > 1)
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
            #endregion

            #region New

            if (!_ItemMain.NewInventory)
            {
                // Build and attach Central Variants payload from VM before persist/sync.
                _ItemMain.moredetails.CentralVariants = VM?.BuildCentralVariantPayload();
                try
                {
                    await SyncItemToCentralAsync(_ItemMain);
                }
                finally
                {
                    _ItemMain.moredetails.CentralVariants = null;
                }
            }
            else
            {
                _ItemMain.ChangeInInventory = true;
                return true;
            }
            _ItemMain.moredetails.ItemLocations?.Clear();
            if (_ItemMain.moredetails.ItemLocations?.Any(x => x.BranchId == PelbeVanBranchScope.CurrentBranchId) == false)
            {
                _ItemMain.moredetails.AddItemLocation(_ItemMain.moredetails.LocationId);
            }
            if (_ItemMain.IsTempUID)
            {
                var __new__ = await _ItemMain.SaveToDB(true, true);
                if (__new__ != "Failed")
                {
                    InsertUserLogs(__new__, _ItemMain.SellingPriceWtax, "New Item", "items", "New", false);
                    MessageBox2.GetService().ShowS(_ItemMain.Name + " added!", "Item added");
                }
                else
                {
                    MessageBox2.GetService().Alert(_ItemMain.Name + " adding failed", "Something went wrong.", MessageType.Notification);
                    return false;
                }
            }
            else
            {
                if (await _ItemMain.UpdateToDB(true, true))
                {
                    InsertUserLogs(_ItemMain.uidx, _ItemMain.SellingPriceWtax, "Update Item", "items", "Update");
                    MessageBox2.GetService().ShowS(_ItemMain.Name + " updated!", "Item updated");
                }
                else
                {
                    MessageBox2.GetService().Alert(_ItemMain.Name + " updation failed", "Something went wrong.", MessageType.Notification);
                    return false;
                }
            }
            #endregion
            return true;

        }
        catch (Exception ex)
        {
            await MessageBox2.GetService().ShowMD(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
            return false;
        }
    }

    public static async Task shortAct(string newUid, string from, ProductionMain production, ItemsMain sourceItem, DateTime? expDate)
    {
        if (production == null) return;

        production.PrdId = newUid;

        var productMoreModel = sourceItem?.moredetails?.DeepCopy();

        if (productMoreModel == null)
        {
            var search = ItemsModel._itemList.ItemSearchList.FirstOrDefault(x => x.UID == newUid);
            if (search != null)
            {
                production.prodname = search.Item?.Name ?? string.Empty;
                production.mqtin = search.Item?.Quantityin ?? string.Empty;
                productMoreModel = search.Item?.moredetails?.DeepCopy();
            }
        }
        else
        {
            production.prodname = sourceItem?.Name ?? string.Empty;
            production.mqtin = sourceItem?.Quantityin ?? string.Empty;
        }

        if (productMoreModel != null)
        {
            production.popSearchProduct = false;

            production.ProductMore = productMoreModel;
            production.ProductMore.production.AdditionalCost = 0;
            production.ProductMore.production.AverageCostValue = 0;

            productionMore.ApplyVariantFromProductMore(production.ProductMore);

            await ApplyProductionBatchFromSourceItem(production, sourceItem);// Process

            var location = production.ProductMore.production.LocationId;
            production.ProductMore.production.LocationId = string.IsNullOrEmpty(location) ?
                await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->>'$.LocationId', '') AS 'LocationId' FROM inventory \r\nWHERE `uid` = '" + MySqlHelper.EscapeString(production.PrdId ?? string.Empty) + "' ORDER BY `Date`, COALESCE(moredetails->>'$.LocationId', '') ASC LIMIT 1;") : location;
            production.ProductMore.production.LocationId = productionMore.NormalizeLocationId(production.ProductMore.production.LocationId);

            await production.ProductMore.production.LocationList(newUid);

            if (production.ProductMore.production.prePrd.Count == 0)
            {
                var sql = "SELECT `id`, `prd_id`, `ingredient_id`, `ingredient_qty` FROM production WHERE `prd_id` = '" + MySqlHelper.EscapeString(newUid ?? string.Empty) + "'; ";
                await foreach (var ret in PelbeVanDb.MySQLStreamAsync(sql, r => new Production
                {
                    Id = r.IsDBNull("id") ? (int?)null : r.GetInt32("id"),
                    PrdId = r.IsDBNull("prd_id") ? string.Empty : r.GetString("prd_id"),
                    IngredientId = r.IsDBNull("ingredient_id") ? string.Empty : r.GetString("ingredient_id"),
                    IngredientQty = r.IsDBNull("ingredient_qty") ? (double?)null : r.GetDouble("ingredient_qty")
                }))
                {
                    string IngrediantId = ret.IngredientId ?? string.Empty;
                    if (!string.IsNullOrEmpty(IngrediantId))
                    {
                        production.ProductMore.production.PreProdTemp.uid = IngrediantId;

                        var items = ItemsModel._itemList.ItemList.Any(item => item.uidx == IngrediantId)
                            ? ItemsModel._itemList.ItemList.Where(item => item.uidx == IngrediantId).FirstOrDefault()
                            : null;
                        if (items != null)
                        {
                            var search = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == IngrediantId);
                            production.ProductMore.production.PreProdTemp.name = search?.IsVariant == true && search.Variant is not null && !string.IsNullOrEmpty(search.Variant.VName) ? (items?.Name ?? string.Empty) + " (" + search.Variant.VName + ")" : (items?.Name ?? string.Empty);
                            production.ProductMore.production.PreProdTemp.bp = items != null ? (items.cost == 0 ? items?.BuyingPrice ?? 0 : items?.cost ?? 0) : 0;
                            production.ProductMore.production.PreProdTemp.sp = items?.SellingPrice ?? 0;
                            production.ProductMore.production.PreProdTemp.qty = ret.IngredientQty ?? 0;
                            production.ProductMore.production.ItemprePrdAdd();
                        }
                    }
                }
            }

            if (production.ProductMore.production.prePrd.Count > 0)
                foreach (var preprod in production.ProductMore.production.prePrd)
                {
                    var ing = ResolvePreProdIngredientLibrary(preprod);
                    if (ing != null)
                    {
                        ApplyIngredientLibraryToPreProd(ing, preprod);
                        continue;
                    }
                    ZendeRix.Models.Sealed.Items _sealedItems = null;
                    await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                            "SELECT `cost`,`BuyingPrice`,`VAT` FROM items WHERE `UID`='" + MySqlHelper.EscapeString(preprod.uid ?? string.Empty) + "' ",
                            r => new ZendeRix.Models.Sealed.Items
                            {
                                Cost = r.IsDBNull("cost") ? null : r.GetDouble("cost"),
                                BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                                VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT")
                            }))
                    {
                        _sealedItems = r;
                    }

                    if (_sealedItems is not null)
                    {
                        preprod.tx = _sealedItems.VAT ?? 0.0;
                        preprod.bp = _sealedItems.Cost == 0 ? _sealedItems.BuyingPrice ?? 0.0 : _sealedItems.Cost ?? 0.0;
                        if (ZendeRix.Models.Sealed.PelbevanPref._orgRules?.TaxInc == true)
                        {
                            preprod.bp = ZendeRixHelper.TaxCalc(preprod.bp, preprod.tx, true);
                        }
                        preprod.cost = preprod.bp;
                        preprod.InputChange();
                    }
                }

            if (production.ProductMore.production.ByPrd.Count > 0)
            {
                foreach (var byPrd in production.ProductMore.production.ByPrd)
                {
                    var items = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID.ToString() == byPrd.uid) ?? new();
                    if (items != null)
                    {
                        byPrd.tx = items.Item?.VAT ?? 0.0;
                        byPrd.bp = items.Item?.cost == 0 ? items.Item?.BuyingPrice ?? 0.0 : items.Item?.cost ?? 0.0;
                        if (ZendeRix.Models.Sealed.PelbevanPref._orgRules.TaxInc)
                        {
                            byPrd.bp = ZendeRixHelper.TaxCalc(byPrd.bp, byPrd.tx, true);
                        }
                        byPrd.cost = byPrd.bp;
                    }
                }
            }
            
            production.ProductMore.production.HasPrePrd = production.ProductMore.production.prePrd.Any() == true;
            production.ProductMore.production.HasByPrd = production.ProductMore.production.ByPrd.Any() == true;

            // Load locations for each ingredient.
            await production.ProductMore.production.LoadIngredientLocations();
        }
    }

        /// <summary>
        /// Writes one row of the user activity log (`userlog`) when the organisation keeps one
        /// (OrgRules.UserLogs): who (login id and name), when, and in moredetails the document
        /// id, amount, its type (mode), table (tbl), the activity and whether it was an edit — the
        /// keys the edit-history screens read. The four trailing texts carry the two sides of a
        /// merge (kept id/name, merged id/name). False when logging is off or the write failed.
        /// </summary>
        public static async Task<bool> InsertUserLogs(string UID, double Amount, string Type, string Table, string Activity,
            bool isEdited = false, string MasterId = "", string MasterName = "", string OtherId = "", string OtherName = "")
        {
            if (!(PelbevanPref._orgRules?.UserLogs ?? false)) return false;
            var login = PelbevanPref._runtime?.LoginData;
            var more = new Dictionary<string, object?>
            {
                ["id"] = UID ?? "",
                ["amt"] = Amount,
                ["mode"] = Type ?? "",
                ["tbl"] = Table ?? "",
                ["activity"] = Activity ?? "",
                ["isEdited"] = isEdited,
            };
            if (!string.IsNullOrEmpty(MasterId) || !string.IsNullOrEmpty(OtherId))
            {
                more["masterId"] = MasterId ?? "";
                more["masterName"] = MasterName ?? "";
                more["otherId"] = OtherId ?? "";
                more["otherName"] = OtherName ?? "";
            }
            // The userlog column holds the user's name, which the history screens show.
            var name = login?.staff_name ?? "";
            if (name.Length > 500) name = name[..500];
            try
            {
                return await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `userlog` (`Userid`, `userlog`, `moredetails`, `time`) VALUES (@u, @l, @m, NOW());",
                    new Dictionary<string, object>
                    {
                        ["@u"] = login?.userId ?? "",
                        ["@l"] = name,
                        ["@m"] = JsonConvert.SerializeObject(more),
                    }, cs: "");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "InsertUserLogs");
                return false;
            }
        }

        /// <summary>
        /// A central sync key as compared everywhere: trimmed, the organisation's central barcode
        /// prefix (OrgRules.CentralBarcodePrefix, "C$" by default) taken off, upper case. Null gives "".
        /// </summary>
        public static string NormalizeCentralSyncKey(string? key)
        {
            var k = (key ?? "").Trim();
            var prefix = PelbevanPref._orgRules?.CentralBarcodePrefix ?? "";
            if (prefix.Length > 0 && k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                k = k.Substring(prefix.Length).Trim();
            return k.ToUpperInvariant();
        }

        /// <summary>
        /// True when the scan is a central barcode (the central prefix followed by a key); the key
        /// comes back normalized.
        /// </summary>
        public static bool TryParseCentralSyncBarcode(string? scan, out string syncKey)
        {
            syncKey = "";
            var s = (scan ?? "").Trim();
            var prefix = PelbevanPref._orgRules?.CentralBarcodePrefix ?? "";
            if (prefix.Length == 0 || s.Length <= prefix.Length || !s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;
            syncKey = NormalizeCentralSyncKey(s);
            return syncKey.Length > 0;
        }

        /// <summary>The search entries of the items whose central sync id matches the key (any case).</summary>
        internal static IEnumerable<ItemsSearchLibrary> CentralSyncIdLibraries(string? key)
        {
            var k = NormalizeCentralSyncKey(key);
            if (k.Length == 0) return Enumerable.Empty<ItemsSearchLibrary>();
            return ItemsModel._itemList.ItemSearchList
                .Where(x => x.Item?.moredetails != null
                            && string.Equals(NormalizeCentralSyncKey(x.Item.moredetails.CentralSyncId), k, StringComparison.Ordinal))
                .ToList();
        }

        public static async Task<(List<ItemsMain> Items, double DefaultQty, ScaleBarcodeResult? Scale)> GetItemsFromSearchIdAsync(
            string _searchId,
            bool _showMultiSelection,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string searchMode = "1";
            bool _isCentralBarcode = false;
            ScaleBarcodeResult? _scaleParse = null;
            _searchId = (_searchId ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(_searchId))
            {
                return (new List<ItemsMain>(), 0, null);
            }

            if (TryParseCentralSyncBarcode(_searchId, out var _syncKey))
            {
                _isCentralBarcode = true;
                _searchId = PelbevanPref._orgRules.CentralBarcodePrefix + _syncKey;
            }
            else
            {
                // Scale/GS1 resolution before the legacy heuristics; falls through on a no-match
                // so the legacy path still has its turn.
                ScaleBarcodeResult? parsed = PelbevanPref._runtime.salesSettings.UIDExtractor
                    ? ScaleBarcodeParser.Parse(_searchId, PelbevanPref._runtime.salesSettings)
                    : null;
                if (parsed != null && parsed.Matched)
                {
                    _searchId = parsed.Uid!;
                    _scaleParse = parsed;
                }
                else if (_searchId.Contains("*"))
                {
                    var _idArr = _searchId.Split('*');
                    if (_idArr.Length > 1)
                    {
                        searchMode = _idArr[1];
                    }
                    _searchId = _idArr[0];
                }
                else if (_searchId.StartsWith("$") && _searchId.Length == 11)
                {
                    var _uid = _searchId.Substring(1, 5);
                    if (_uid.StartsWith("0"))
                    {
                        _uid = ZendeRixHelper.ConvertToInt(_uid.Substring(1)).ToString();
                    }
                    var _weight = _searchId.Substring(6);
                    _weight = _weight.Insert(2, ".");
                    searchMode = _weight;
                    _searchId = _uid;
                }
                else if (_searchId.StartsWith("$") && _searchId.Length == 10) // $000284851
                {
                    var _uid = _searchId.Substring(1, 4);
                    if (_uid.StartsWith("0"))
                    {
                        _uid = ZendeRixHelper.ConvertToInt(_uid.Substring(1)).ToString();
                    }
                    var _weight = _searchId.Substring(5);
                    _weight = _weight.Insert(2, ".");
                    searchMode = _weight;
                    _searchId = _uid;
                }
                else if (PelbevanPref._runtime.salesSettings.DahuaOldScale && _searchId.Length == 13 && _searchId.StartsWith("22"))
                {

                    var _uid = _searchId.Substring(2, 5);
                    if (_uid.StartsWith("0"))
                    {
                        _uid = ZendeRixHelper.ConvertToInt(_uid.Substring(1)).ToString();
                    }
                    var _weight = _searchId.Substring(7, 5);
                    _weight = _weight.Insert(2, ".");
                    searchMode = _weight;
                    _searchId = _uid;
                }
            }
            IEnumerable<ItemsSearchLibrary>? _itemsSearch = null;
            if (_isCentralBarcode)
            {
                _itemsSearch = CentralSyncIdLibraries(NormalizeCentralSyncKey(_searchId));

            }
            if (_itemsSearch == null || !_itemsSearch.Any())
            {
                _itemsSearch = ItemsModel._itemList.ItemSearchList
               .Where(item => item.Barcode == _searchId);
            }
            if (_itemsSearch == null || !_itemsSearch.Any())
            {
                if (!_isCentralBarcode)
                {
                    _itemsSearch = CentralSyncIdLibraries(_searchId);
                }
            }
            if (_itemsSearch == null || !_itemsSearch.Any())
            {
                return (new List<ItemsMain>(), 0, null);
            }
            else
            {
                if (_showMultiSelection && !_isCentralBarcode)
                {
                    if (_itemsSearch.Count() == 1 && _itemsSearch.First().IsMain)
                    {
                        var _mainUid = _itemsSearch.First().UID; // the main's UID — NOT always the typed _searchId (barcode path)
                        var _variants = ItemsModel._itemList.ItemSearchList.Where(x => x.UID == _mainUid && x.IsVariant).ToList();
                        if (_variants.Count > 0)
                        {
                            _itemsSearch = _variants;
                        }
                    }
                }

                _itemsSearch = _itemsSearch.Where(x => SettingsModel._PelbevanSet.isSale ? x.Item.AllowSales : true);

                if (!SettingsModel._PelbevanSet.ZeroStock && SettingsModel._PelbevanSet.stockonbill)
                {
                    _itemsSearch = _itemsSearch.Where(x => x.Stock > 0).ToList();
                }
                _itemsSearch = HideMainForVariantBatch(_itemsSearch);

                if (!SettingsModel._PelbevanSet.ChildPopup && _itemsSearch.Any(x => x.IsChild))
                {
                    _itemsSearch = _itemsSearch.Where(x => !x.IsChild).ToList();
                }
                if (_itemsSearch == null || !_itemsSearch.Any())
                {
                    return (new List<ItemsMain>(), 0, null);
                }

                double _xferItem = ZendeRixHelper.ToDouble(searchMode);
                // A parsed scale weight overrides the quantity from the legacy '*' / weight-capture modes.
                if (_scaleParse?.ConvertedQty is double _pw && _pw > 0)
                {
                    _xferItem = _pw;
                }

                if (_itemsSearch.Count() == 1)
                {
                    var (item, qty) = BarcodeLibToItem(_itemsSearch.First(), _xferItem);

                    return (item != null ? new List<ItemsMain> { item } : new List<ItemsMain>(), qty, _scaleParse);
                }

                //Scan barcodetext first to identify active library
                if (_isCentralBarcode)
                {
                    var _centralScanLib = ResolveCentralSyncScanLibrary(_itemsSearch);
                    if (_centralScanLib != null)
                    {
                        var (item, qty) = BarcodeLibToItem(_centralScanLib, _xferItem);
                        return (item != null ? new List<ItemsMain> { item } : new List<ItemsMain>(), qty, _scaleParse);
                    }
                }

                if (!_showMultiSelection)
                {
                    return (new List<ItemsMain>(), _xferItem, _scaleParse);
                }

                var containsVariants = _itemsSearch.Any(x => x.IsVariant);
                var noBoundOrBatchResult = _itemsSearch.Where(x => !x.isBOM && !x.IsBatch).Count() == 0;
                var containsBom = _itemsSearch.Any(x => x.isBOM);
                if (containsVariants && noBoundOrBatchResult && !containsBom)
                {
                    var (item, qty) = BarcodeLibToItem(_itemsSearch.FirstOrDefault(x => x.IsMain), _xferItem);

                    return (item != null ? new List<ItemsMain> { item } : new List<ItemsMain>(), qty, _scaleParse);
                }

                if (_itemsSearch.Count(x => x.IsMain) == 1 && !(containsVariants && noBoundOrBatchResult) && !_itemsSearch.Any(x => x.isBOM))
                {
                    var (item, qty) = BarcodeLibToItem(_itemsSearch.FirstOrDefault(x => !x.IsVariant), _xferItem);

                    return (item != null ? new List<ItemsMain> { item } : new List<ItemsMain>(), qty, _scaleParse);
                }

                // Resolve from ONE user selection between main / variant / BOM / batch.
                var _selectedChoices = await PelbeVanItemHelper2.GetService().MultiItemsSelect(_itemsSearch).ConfigureAwait(false);
                if (_selectedChoices.Count == 0)
                {
                    throw new ItemPickCancelledException();
                }
                return (_selectedChoices.Select(spec => BarcodeLibToItem(spec, _xferItem).Item1).Where(i => i != null).Select(i => i!).ToList(), _xferItem, _scaleParse);
            }

        }


    private static string SqlEscape(string value)
    {
        return string.IsNullOrEmpty(value) ? string.Empty : MySqlHelper.EscapeString(value);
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
                map[invId.Value] = available;
            }

            if (map.Count == 0)
            {
                return;
            }

            foreach (var row in map)
            {
                _ = await ShopifySyncHelper.UpdateStockAsync(row.Key, row.Value);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The item catalogue reloaded in the background after stock or items changed (the screens
    /// start it without waiting): the same load as LoadItems.
    /// </summary>
    public static Task WorkerMethodAsync() => LoadItems();

    /// <summary>
    /// The customer loyalty report: the `customerpoint` entries dated dateFrom..dateTo
    /// (yyyy-MM-dd), newest first, each with its customer's name, the biller's login name and
    /// the customer's point balance (all entries). cusId keeps one customer's entries; search
    /// matches the customer name, gift card number or narration; type "Earned"/"Redeemed"
    /// keeps the positive/negative entries; a numeric limit above 0 caps the row count.
    /// The rows replace vm.customerPointList.
    /// </summary>
    public static async Task CusloyaltyrptSearch(CusLoyaltyReportVM vm, string cusId, string search, string dateFrom, string dateTo, string limit, string type)
    {
        if (vm == null) return;
        var prm = new Dictionary<string, object?>
        {
            ["@from"] = dateFrom ?? "",
            ["@to"] = dateTo ?? "",
        };
        string where = " WHERE p.`date` BETWEEN @from AND @to ";
        if (!string.IsNullOrEmpty(cusId))
        {
            where += " AND p.`cusid` = @cus ";
            prm["@cus"] = cusId;
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            where += " AND (COALESCE(c.`Name`,'') LIKE @s OR p.`giftcardno` LIKE @s OR p.`narration` LIKE @s) ";
            prm["@s"] = "%" + search.Trim() + "%";
        }
        if (string.Equals(type, "Earned", System.StringComparison.OrdinalIgnoreCase)) where += " AND p.`amount` > 0 ";
        else if (string.Equals(type, "Redeemed", System.StringComparison.OrdinalIgnoreCase)) where += " AND p.`amount` < 0 ";
        string lim = "";
        if (int.TryParse((limit ?? "").Trim(), out var n) && n > 0)
        {
            lim = " LIMIT @lim";
            prm["@lim"] = n;
        }
        string sql = "SELECT p.`id`, p.`date`, COALESCE(c.`Name`,'') AS `NameCustomer`, p.`giftcardno`, COALESCE(l.`Name`, p.`biller`) AS `BillerName`, " +
                     "p.`narration`, p.`amount`, COALESCE(t.`TotalPoint`,0) AS `TotalPoint` FROM `customerpoint` p " +
                     "LEFT JOIN `customer` c ON c.`id` = p.`cusid` LEFT JOIN `login` l ON l.`id` = p.`biller` " +
                     "LEFT JOIN (SELECT `cusid`, SUM(`amount`) AS `TotalPoint` FROM `customerpoint` GROUP BY `cusid`) t ON t.`cusid` = p.`cusid` " +
                     where + " ORDER BY p.`date` DESC, p.`id` DESC" + lim + ";";
        var rows = await PelbeVanDb.MySQLSelectTAsync(sql, r => new CusLoyaltyReportVM.CustomerPointRow
        {
            id = (int)PelbeVanDb.SafeDouble(r, "id"),
            date = PelbeVanDb.MyGetDateTime(r, "date") ?? default,
            NameCustomer = PelbeVanDb.SafeStr(r, "NameCustomer"),
            giftcardno = PelbeVanDb.SafeStr(r, "giftcardno"),
            BillerName = PelbeVanDb.SafeStr(r, "BillerName"),
            narration = PelbeVanDb.SafeStr(r, "narration"),
            amount = PelbeVanDb.SafeDouble(r, "amount"),
            TotalPoint = PelbeVanDb.SafeDouble(r, "TotalPoint"),
        }, "", prm);
        vm.customerPointList.Clear();
        foreach (var row in rows ?? new List<CusLoyaltyReportVM.CustomerPointRow>())
            vm.customerPointList.Add(row);
    }
}

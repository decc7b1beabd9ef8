/*
 * Builds one MySQL query, without running it, that lists every stock movement of a single item
 * between two dates with a running balance. Rows come from a UNION ALL over several sources:
 * inventory purchases, returns, damage and adjustments, stock transfers, preproduction output and
 * materials, and sales-side production, materials, sales and returns. An outer WHERE then keeps
 * only the requested item, dates and variant. The chosen location decides which transfer rows are
 * read and which location filters are added to the other branches. When a start date is given, the
 * method calls itself for all earlier days and puts a single summed Opening row in front.
 */
using Newtonsoft.Json;
using ZendeRix.cs.BackOffice;
using ZendeRix.Models.AccountModel;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.OrderModel;
using ZendeRix.Models.PaymentMethodModel;
using ZendeRix.Models.SettingsModel;
using ZendeRix.mysql.HoldSales;
using ZendeRix.mysql.kitchen;

namespace ZendeRix.cs
{
    /// <summary>
    /// Keeps no fields, so the query text depends only on the arguments passed in.
    /// </summary>
    public static class PelbeVanItemHelper
    {
        /// <summary>
        /// Returns SQL text for the caller to execute. Its columns are Date, UID, RefID, Type, the
        /// variant columns, location, source and destination columns, Name, Table, Stock-in,
        /// Stock-out and Balance. FindOpening marks the inner call that computes the opening total
        /// and stops further recursion. CentralSyncId is only handed on to that inner call. A null
        /// location, or one with an empty Id, means rows with no location. The Id INHOUSE switches
        /// stock transfers to the in-house view.
        /// </summary>
        public static string SingleItemHistory(DateTime datef, DateTime datet, string id,
            PurchaseVariants? variant = null, bool FindOpening = false, Models.ItemsModel.LocationModel SelectedLocation = null, string CentralSyncId = "")
        {
            // Time of day is dropped, so the BETWEEN in WhereQry covers whole days from datef to
            // datet, both ends included.
            string fromdate = datef.ToString("yyyy-MM-dd");
            string todate = datet.ToString("yyyy-MM-dd");
            // Backslashes are doubled and single quotes are doubled so the id can sit inside a
            // quoted SQL literal, e.g. a'b\ becomes a''b\\. A null id stays null and is
            // interpolated as empty text.
            string itemId = id?.Replace("\\", "\\\\").Replace("'", "''");

            // With a null location the null-conditional gives null, which does not equal INHOUSE,
            // so isInhouse is false.
            bool isInhouse = SelectedLocation?.Id == "INHOUSE";
            // Set when no usable location is given; it limits inventory and sales rows to those
            // with no LocationId.
            bool LookFromLocalBranchOnly = false;
            // Taken from the location's ShowInLocal. When true, the inventory, sales and
            // preproduction branches are limited to the selected location.
            bool ShowNologgedLocationDataOnlyInLocalBranch = false;

            // Empty for in-house and for a missing location, otherwise the location Id escaped
            // like itemId. With a null location the transfer filters therefore compare loc_id and
            // LocId against an empty string.
            string selectedLocationId = (!isInhouse ? SelectedLocation?.Id ?? string.Empty : string.Empty).Replace("\\", "\\\\").Replace("'", "''");


            // Picks the location mode. No location or an empty Id means local-only rows. In-house
            // leaves both flags false, so no location filter is added outside the transfer branch.
            // Any other location takes its ShowInLocal setting.
            if (SelectedLocation == null)
                LookFromLocalBranchOnly = true;
            else if (SelectedLocation != null && string.IsNullOrEmpty(SelectedLocation.Id))
                LookFromLocalBranchOnly = true;
            else if (SelectedLocation != null && !isInhouse)
            {
                bool isCurrentBranch = SelectedLocation.IsCurrentBranch;
                ShowNologgedLocationDataOnlyInLocalBranch = SelectedLocation.ShowInLocal;

            }

            // Variant columns for the inventory branches come from the iv join below and are NULL
            // when no variant matches. Quantity there is COALESCE(VQty, Qty + free) times
            // UnitOfMain.Convert, which defaults to 1: Qty 10, free 2 and Convert 12 give 144 in
            // Stock-in. Return, Damage and negative adjustment rows negate that product into
            // Stock-out, so a stored Qty of -5 shows as 5 out. Positive adjustments use Qty
            // without free, and adjustments with Qty 0 match neither branch.
            string intItemQry = " , iv.VInvId, iv.`Vidx`, iv.`VCode`, iv.`VType`, iv.`VName`";
            // Expands the Variants JSON array of each itemvariant row into one row per variant;
            // invalid JSON yields no rows. Each variant row is matched to an inventory row by uid
            // = refno and InvId = invId. An inventory line with three matching variants appears
            // three times, each with that variant's Qty. A line with no match keeps one row with
            // NULL variant columns.
            string vLeftOutQryJson = " LEFT OUTER JOIN (SELECT refno, COALESCE(moredetails->>'$.invId', '') AS 'VInvId', j.`Vidx`, j.`VCode`, j.`VType`, j.`VName`, j.`VQty` FROM itemvariant, JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.Variants' ELSE null END, '$[*]' COLUMNS(`Vidx` VARCHAR(100) PATH '$.idx', `VCode` VARCHAR(100) PATH '$.Code', `VName` VARCHAR(100) PATH '$.Name', `VType` VARCHAR(100) PATH '$.Type', `VQty` DOUBLE PATH '$.Qty'))j ) iv ON i.uid = iv.refno  AND i.`InvId` = iv.`VInvId` ";
            // Sales rows hold their variant data as flat keys in moredetails rather than an array,
            // so the keys are read directly, with '' for missing keys and a blank VType. Column
            // names are case-insensitive in MySQL, so VIdx still meets the outer Vidx filter.
            string outofJsonItemSelect = ", COALESCE(moredetails->>'$.InvId', '') AS 'VInvId', COALESCE(moredetails->>'$.VIdx', '') AS 'VIdx', COALESCE(moredetails->>'$.VCode', '') AS 'VCode', '' AS 'VType', COALESCE(moredetails->>'$.VName', '') AS 'VName' ";
            // Stays empty unless a variant with a non-zero idx is given. Because it runs in the
            // outer WHERE, rows with blank variant columns, such as transfers and production rows,
            // drop out once a variant is chosen.
            string vWhereQar = "";
            if (variant != null && variant.idx != 0)
            {
                // Name and Code pass through PelbeVanDb.MEs before quoting; idx is interpolated as
                // it is.
                vWhereQar = $" AND VName = '{PelbeVanDb.MEs(variant.Name)}' AND Vidx = '{variant.idx}' ";
                // Code is matched only for variants that are not MultiCode and have a non-empty
                // Code.
                if (!variant.MultiCode && !string.IsNullOrEmpty(variant.Code))
                    vWhereQar += $" AND VCode = '{PelbeVanDb.MEs(variant.Code)}' ";
            }

            // Applied to the whole union (alias a), so every branch is filtered by the same date
            // range, item UID and variant after its rows are built. Some branches also filter by
            // uid on their own.
            string WhereQry = $" WHERE (`Date` between '{fromdate}' AND '{todate}') AND `UID` = '{itemId}' {vWhereQar} ";
            // Matches a transfer's destination column loc_id.
            var locationWhere = " AND loc_id = '" + selectedLocationId + "' ";
            // Matches a transfer's source location, which is stored as LocId inside moredetails.
            var locationWhereJson = " AND COALESCE(`moredetails`->>'$.LocId','') = '" + selectedLocationId + "' ";

            // Holds the stock transfer branches. Each starts with UNION ALL so it can be spliced
            // between the inventory and preproduction branches of the main query.
            string stSelectActual = "";
            if (isInhouse)
            {
                // Empty and non-empty locref split transfer rows into two sets. In the in-house
                // view only the item filter applies, with no location filter.
                var whereInhouseClauseIn = " FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` = '' AND `uid` = '" + itemId + "' ";
                var whereInhouseClauseOut = " FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` != '' AND `uid` = '" + itemId + "' ";
                // Each transfer with an empty locref is emitted twice: once with In as stock-in
                // and Out as stock-out, and once with the two swapped. Of the rows with a locref,
                // those with no source LocId are read directly. Those with a source LocId but an
                // empty loc_id are read swapped. These two conditions are disjoint, so each such
                // row appears once at most.
                stSelectActual += $@" UNION ALL "
                   + $@" SELECT `transferdate` AS 'Date', `uid` AS 'UID', `transferid` AS 'RefID', 'Stock Transfer' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', location AS 'location', loc_id AS 'LocationId', COALESCE(`moredetails`->>'$.LocId','') AS 'SourceLocationId', COALESCE(`loc_id`,'') AS 'DestLocationId', COALESCE(`moredetails`->>'$.LocName','') AS 'SourceLocationName', `location` AS 'DestLocationName', `reff` AS 'Name', 'stocktransfer' AS 'Table', "
                   + $@" IF(`inout`='In', `quantity`, 0) AS 'Stock-in', IF(`inout`='Out', `quantity`, 0) AS 'Stock-out' {whereInhouseClauseIn} "
                   + $@" UNION ALL "
                   + $@" SELECT `transferdate` AS 'Date', `uid` AS 'UID', `transferid` AS 'RefID', 'Stock Transfer' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', location AS 'location', loc_id AS 'LocationId', COALESCE(`moredetails`->>'$.LocId','') AS 'SourceLocationId', COALESCE(`loc_id`,'') AS 'DestLocationId', COALESCE(`moredetails`->>'$.LocName','') AS 'SourceLocationName', `location` AS 'DestLocationName', `reff` AS 'Name', 'stocktransfer' AS 'Table', "
                   + $@" IF(`inout`='Out', `quantity`, 0) AS 'Stock-in', IF(`inout`='In', `quantity`, 0) AS 'Stock-out' {whereInhouseClauseIn} "
                   + $@" UNION ALL "
                   + $@" SELECT `transferdate` AS 'Date', `uid` AS 'UID', `transferid` AS 'RefID', 'Stock Transfer' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', location AS 'location', loc_id AS 'LocationId', COALESCE(`moredetails`->>'$.LocId','') AS 'SourceLocationId', COALESCE(`loc_id`,'') AS 'DestLocationId', COALESCE(`moredetails`->>'$.LocName','') AS 'SourceLocationName', `location` AS 'DestLocationName', `reff` AS 'Name', 'stocktransfer' AS 'Table', "
                   + $@" IF(`inout`='In', `quantity`, 0) AS 'Stock-in', IF(`inout`='Out', `quantity`, 0) AS 'Stock-out' {whereInhouseClauseOut}"
                   + $@" AND COALESCE(`moredetails`->>'$.LocId','') = '' "
                   + $@" UNION ALL "
                    + $@" SELECT `transferdate` AS 'Date', `uid` AS 'UID', `transferid` AS 'RefID', 'Stock Transfer' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', location AS 'location', loc_id AS 'LocationId', COALESCE(`moredetails`->>'$.LocId','') AS 'SourceLocationId', COALESCE(`loc_id`,'') AS 'DestLocationId', COALESCE(`moredetails`->>'$.LocName','') AS 'SourceLocationName', `location` AS 'DestLocationName', `reff` AS 'Name', 'stocktransfer' AS 'Table', "
                   + $@" IF(`inout`='Out', `quantity`, 0) AS 'Stock-in', IF(`inout`='In', `quantity`, 0) AS 'Stock-out' {whereInhouseClauseOut}"
                   + $@" AND COALESCE(`loc_id`,'') = '' AND COALESCE(`moredetails`->>'$.LocId','') != '' ";
            }
            else
            {
                // With an empty locref, a row whose destination loc_id is the selected location
                // counts Out as stock-in and In as stock-out. A row whose source LocId is the
                // selected location counts Out as stock-out and In as stock-in.
                stSelectActual += @" UNION ALL "
                    + $@" SELECT `transferdate` AS 'Date', `uid` AS 'UID', `transferid` AS 'RefID', 'Stock Transfer' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', location AS 'location', loc_id AS 'LocationId', COALESCE(`moredetails`->>'$.LocId','') AS 'SourceLocationId', COALESCE(`loc_id`,'') AS 'DestLocationId', COALESCE(`moredetails`->>'$.LocName','') AS 'SourceLocationName', `location` AS 'DestLocationName', `reff` AS 'Name', 'stocktransfer' AS 'Table', "
                    + $@" `quantity` AS 'Stock-in', 0 AS 'Stock-out'"
                    + $@" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` = '' AND `inout`='Out' AND `uid` = '{itemId}' {locationWhere} "
                    + $@" UNION ALL "
                    + $@" SELECT `transferdate` AS 'Date', `uid` AS 'UID', `transferid` AS 'RefID', 'Stock Transfer' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', location AS 'location', loc_id AS 'LocationId', COALESCE(`moredetails`->>'$.LocId','') AS 'SourceLocationId', COALESCE(`loc_id`,'') AS 'DestLocationId', COALESCE(`moredetails`->>'$.LocName','') AS 'SourceLocationName', `location` AS 'DestLocationName', `reff` AS 'Name', 'stocktransfer' AS 'Table', "
                    + $@" 0 AS 'Stock-in', `quantity` AS 'Stock-out' "
                    + $@" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` = '' AND `inout`='In' AND `uid` = '{itemId}' {locationWhere} "
                    + $@" UNION ALL "
                    + $@" SELECT `transferdate` AS 'Date', `uid` AS 'UID', `transferid` AS 'RefID', 'Stock Transfer' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', location AS 'location', loc_id AS 'LocationId', COALESCE(`moredetails`->>'$.LocId','') AS 'SourceLocationId', COALESCE(`loc_id`,'') AS 'DestLocationId', COALESCE(`moredetails`->>'$.LocName','') AS 'SourceLocationName', `location` AS 'DestLocationName', `reff` AS 'Name', 'stocktransfer' AS 'Table', "
                    + $@" 0 AS 'Stock-in', `quantity` AS 'Stock-out'"
                    + $@" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` = '' AND `inout`='Out' AND `uid` = '{itemId}' {locationWhereJson} "
                    + $@" UNION ALL "
                    + $@" SELECT `transferdate` AS 'Date', `uid` AS 'UID', `transferid` AS 'RefID', 'Stock Transfer' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', location AS 'location', loc_id AS 'LocationId', COALESCE(`moredetails`->>'$.LocId','') AS 'SourceLocationId', COALESCE(`loc_id`,'') AS 'DestLocationId', COALESCE(`moredetails`->>'$.LocName','') AS 'SourceLocationName', `location` AS 'DestLocationName', `reff` AS 'Name', 'stocktransfer' AS 'Table', "
                    + $@" `quantity` AS 'Stock-in', 0 AS 'Stock-out' "
                    + $@" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` = '' AND `inout`='In' AND `uid` = '{itemId}' {locationWhereJson} ";
                // With a non-empty locref only the source LocId is checked, and In and Out map
                // straight to stock-in and stock-out.
                stSelectActual += $@" UNION ALL "
                    + $@" SELECT `transferdate` AS 'Date', `uid` AS 'UID', `transferid` AS 'RefID', 'Stock Transfer' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', location AS 'location', loc_id AS 'LocationId', COALESCE(`moredetails`->>'$.LocId','') AS 'SourceLocationId', COALESCE(`loc_id`,'') AS 'DestLocationId', COALESCE(`moredetails`->>'$.LocName','') AS 'SourceLocationName', `location` AS 'DestLocationName', `reff` AS 'Name', 'stocktransfer' AS 'Table', "
                    + $@" `quantity` AS 'Stock-in', 0 AS 'Stock-out'"
                    + $@" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` != '' AND `inout`='In' AND `uid` = '{itemId}'  {locationWhereJson} "
                    + $@" UNION ALL "
                    + $@" SELECT `transferdate` AS 'Date', `uid` AS 'UID', `transferid` AS 'RefID', 'Stock Transfer' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', location AS 'location', loc_id AS 'LocationId', COALESCE(`moredetails`->>'$.LocId','') AS 'SourceLocationId', COALESCE(`loc_id`,'') AS 'DestLocationId', COALESCE(`moredetails`->>'$.LocName','') AS 'SourceLocationName', `location` AS 'DestLocationName', `reff` AS 'Name', 'stocktransfer' AS 'Table', "
                    + $@" 0 AS 'Stock-in', `quantity` AS 'Stock-out' "
                    + $@" FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` != '' AND `inout`='Out' AND `uid` = '{itemId}'  {locationWhereJson} ";
            }

            // Extra filters for the inventory (alias i) and sales (alias s) branches. They stay
            // empty for in-house and for locations without ShowInLocal, so those views include
            // rows from every location.
            string orphanWhereClause = "";
            string orphanWhereClauseST = "";
            if (LookFromLocalBranchOnly)
            {
                // Keeps only rows with no LocationId; a missing JSON key counts as empty through
                // COALESCE.
                orphanWhereClause = $@" AND COALESCE(i.moredetails->>'$.LocationId', '') = '' ";
                orphanWhereClauseST = $@" AND COALESCE(s.moredetails->>'$.LocationId', '') = '' ";
            }
            else if (ShowNologgedLocationDataOnlyInLocalBranch)
            {
                // Inventory rows are accepted under either the bare id or LC_ plus the id, so Id 7
                // matches both 7 and LC_7. Sales rows are matched on the bare id only.
                orphanWhereClause = $@" AND COALESCE(i.moredetails->>'$.LocationId', '') IN ('LC_{selectedLocationId}', '{selectedLocationId}')  ";
                orphanWhereClauseST = $@" AND COALESCE(s.moredetails->>'$.LocationId', '') = '{selectedLocationId}' ";
            }

            // Applies to both preproduction branches and checks the production record's own
            // LocationId, not the per-material one. In local-only mode no preproduction filter is
            // applied. The materials branch rewrites its per-material LocationId to the LC_ form
            // for display: LC_7, LC7 and 7 all show as LC_7, while the location lookup strips the
            // prefix back to 7.
            string whereLocClauseAnd = ShowNologgedLocationDataOnlyInLocalBranch ? $@" AND COALESCE(p.moredetails->>'$.LocationId', '') = '{selectedLocationId}' " : string.Empty;
            // Leaves out sales rows whose refinvoice or Ref is delete or delete1 in all four sales
            // branches. NULLs become '' first, because NOT IN on NULL would otherwise drop those
            // rows.
            string whereRefClause = $@" AND COALESCE(s.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(s.`Ref`,'') NOT IN ('delete','delete1') ";
            // The inner union a collects every movement with identical column lists, filters it
            // and sorts it by Date. The outer select then adds a running Balance through the user
            // variable @Balance, which the one-row join tmp resets to 0 on each run: 10 in, 4 out
            // and 3 in give 10, 6 and 9. Production adds QuantityPre, and its materials subtract
            // QuantityPre times qty. Sales production adds Qty*bundle when InStock is non-empty.
            // Materials used on sales subtract ingredient_qty*qty*bundle for each ingredient.
            // Sales subtract Qty*Bundle, and returns add Qty*Bundle negated.
            string sql = $@" SELECT x.*, cast((@Balance := @Balance + `Stock-in` - `Stock-out`) AS decimal(16, 2)) AS Balance FROM ( SELECT * FROM ( "
                + $@" SELECT DATE_FORMAT(`Date`, '%Y-%m-%d') AS 'Date', i.`uid` AS 'UID', i.`InvNo` AS 'RefID',CONCAT('Purchase FROM ', i.`Supplier`) AS 'Type' {intItemQry}, l.location AS 'location', COALESCE(i.moredetails->>'$.LocationId', '') AS 'LocationId', '' AS 'SourceLocationId', COALESCE(i.moredetails->>'$.LocationId', '') AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', 'Inventory' AS 'Name', 'inventory' AS 'Table', ((COALESCE(iv.VQty, i.Qty + i.free)) * COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1)) AS 'Stock-in', 0 AS 'Stock-out'  "
                + $@" FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = COALESCE(i.moredetails->>'$.LocationId', '') {vLeftOutQryJson} WHERE `Mode` NOT IN ('Return','Damage', 'StockAdjustment') AND `Ref` != 'Disable' {orphanWhereClause} AND (i.Supplier != 'Damage' AND i.BillNo != 'Damage') "
                + $@" UNION ALL "
                + $@" SELECT DATE_FORMAT(`Date`, '%Y-%m-%d') AS 'Date', i.`uid` AS 'UID', i.`InvNo` AS 'RefID', 'Purchase Return' AS 'Type' {intItemQry}, l.location AS 'location', COALESCE(i.moredetails->>'$.LocationId', '') AS 'LocationId', '' AS 'SourceLocationId', COALESCE(i.moredetails->>'$.LocationId', '') AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', concat(`Ref`,`Notes`) AS 'Name', 'inventory' AS 'Table', 0 AS 'Stock-in', (COALESCE(iv.VQty, i.Qty + i.free) * COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1)) * -1 AS 'Stock-out' "
                + $@" FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = COALESCE(i.moredetails->>'$.LocationId', '') {vLeftOutQryJson} WHERE `Mode` = 'Return' AND `Ref` != 'Disable' {orphanWhereClause} "
                + $@" UNION ALL "
                + $@" SELECT DATE_FORMAT(`Date`, '%Y-%m-%d') AS 'Date', i.`uid` AS 'UID', i.`InvNo` AS 'RefID', 'Damage' AS 'Type'  {intItemQry}, l.location AS 'location', COALESCE(i.moredetails->>'$.LocationId', '') AS 'LocationId', '' AS 'SourceLocationId', COALESCE(i.moredetails->>'$.LocationId', '') AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', concat(`Ref`,`Notes`) AS 'Name', 'inventory' AS 'Table',  0 AS 'Stock-in', (COALESCE(iv.VQty, i.Qty + i.free) * COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1) * -1) AS 'Stock-out' "
                + $@" FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = COALESCE(i.moredetails->>'$.LocationId', '') {vLeftOutQryJson} WHERE i.`Mode` = 'Damage' AND i.`Ref` != 'Disable' {orphanWhereClause} "
                + $@" UNION ALL "
                + $@" SELECT DATE_FORMAT(`Date`, '%Y-%m-%d') AS 'Date', i.`uid` AS 'UID', i.`InvNo` AS 'RefID', 'Stock Adjustment' AS 'Type' {intItemQry}, l.location AS 'location', COALESCE(i.moredetails->>'$.LocationId', '') AS 'LocationId', '' AS 'SourceLocationId', COALESCE(i.moredetails->>'$.LocationId', '') AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', i.`Supplier` AS 'Name', 'inventory' AS 'Table', 0 AS 'Stock-in', (COALESCE(iv.VQty, i.Qty + i.free) * COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1) * -1) AS 'Stock-out' "
                + $@" FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = COALESCE(i.moredetails->>'$.LocationId', '') {vLeftOutQryJson} WHERE i.Qty < 0 AND i.`Mode`='StockAdjustment' AND i.`Ref` != 'Disable' {orphanWhereClause} "
                + $@" UNION ALL "
                + $@" SELECT DATE_FORMAT(`Date`, '%Y-%m-%d') AS 'Date', i.`uid` AS 'UID', i.`InvNo` AS 'RefID', 'Stock Adjustment' AS 'Type' {intItemQry}, l.location AS 'location', COALESCE(i.moredetails->>'$.LocationId', '') AS 'LocationId', '' AS 'SourceLocationId', COALESCE(i.moredetails->>'$.LocationId', '') AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', i.`Supplier` AS 'Name', 'inventory' AS 'Table', (COALESCE(iv.VQty, i.Qty) * COALESCE(`moredetails`->>'$.UnitOfMain.Convert', 1)) AS 'Stock-in', 0 AS 'Stock-out' "
                + $@" FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = COALESCE(i.moredetails->>'$.LocationId', '') {vLeftOutQryJson} WHERE i.Qty > 0 AND i.`Mode`='StockAdjustment' AND i.`Ref` != 'Disable' {orphanWhereClause} "
                + $@" {stSelectActual} "
                + $@" UNION ALL "
                + $@" SELECT DATE_FORMAT(`date`, '%Y-%m-%d') AS 'Date',j.`uid` AS 'UID', '' AS 'RefID',  CONCAT('Materials used on production of ',`ItemNamePre`, ' @ ', COALESCE(`moredetails`->>'$.Time','--:--')) AS 'Type' , '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', l.location AS 'location', "
                + $@"{$"IF(COALESCE({"j.`LocationId`"},'') = '', '', CONCAT('LC_', CASE WHEN {"j.`LocationId`"} REGEXP '^LC_[0-9]+$' THEN SUBSTRING({"j.`LocationId`"}, 4) WHEN {"j.`LocationId`"} REGEXP '^LC[0-9]+$' THEN SUBSTRING({"j.`LocationId`"}, 3) ELSE {"j.`LocationId`"} END))"} AS 'LocationId', '' AS 'SourceLocationId', "
                + $@"{$"IF(COALESCE({"j.`LocationId`"},'') = '', '', CONCAT('LC_', CASE WHEN {"j.`LocationId`"} REGEXP '^LC_[0-9]+$' THEN SUBSTRING({"j.`LocationId`"}, 4) WHEN {"j.`LocationId`"} REGEXP '^LC[0-9]+$' THEN SUBSTRING({"j.`LocationId`"}, 3) ELSE {"j.`LocationId`"} END))"} AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', ' ' AS 'Name', 'preproduction' AS 'Table', 0 AS 'Stock-in', QuantityPre * j.qty AS 'Stock-out' "
                + $@" FROM `preproduction` p, json_table(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.prePrd' ELSE null end, '$[*]' COLUMNS(uid VARCHAR(20) PATH '$.uid',`qty` varchar(20) path '$.qty', LocationId VARCHAR(20) PATH '$.LocationId'))j LEFT JOIN (SELECT id, location FROM location) l ON l.id = {$"CASE WHEN COALESCE({"j.`LocationId`"},'') = '' THEN '' WHEN {"j.`LocationId`"} REGEXP '^LC_[0-9]+$' THEN SUBSTRING({"j.`LocationId`"}, 4) WHEN {"j.`LocationId`"} REGEXP '^LC[0-9]+$' THEN SUBSTRING({"j.`LocationId`"}, 3) ELSE {"j.`LocationId`"} END"}"
                + $@" WHERE  p.`status` !='Disable' and j.`uid`= '{itemId}' {whereLocClauseAnd} "
                + $@" UNION ALL "
                + $@" SELECT DATE_FORMAT(`date`, '%Y-%m-%d') AS 'Date',`ItemIDPre` AS 'UID', '' AS 'RefID', 'Production' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType', '' AS 'VName', l.location AS 'location',  COALESCE(p.moredetails->>'$.LocationId', '') AS 'LocationId', '' AS 'SourceLocationId', COALESCE(p.moredetails->>'$.LocationId', '') AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', ' ' AS 'Name', 'preproduction' AS 'Table', p.`QuantityPre` AS 'Stock-in',0  AS 'Stock-out' "
                + $@" FROM `preproduction` p LEFT JOIN (SELECT id, location FROM location) l ON l.id = COALESCE(p.moredetails->>'$.LocationId', '')  WHERE  p.`status` !='Disable' and p.`ItemIDPre` = '{itemId}'  {whereLocClauseAnd} "
                + $@" UNION ALL "
                + $@" SELECT  `Date`, s.`ItemID` AS 'UID', `InvoiceNo` AS 'RefID', 'Production on sales' AS 'Type' {outofJsonItemSelect}, l.location AS 'location', COALESCE(s.moredetails->>'$.LocationId', '') AS 'LocationId', '' AS 'SourceLocationId', COALESCE(s.moredetails->>'$.LocationId', '') AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', `invoicetype` AS 'Name', 'sales_items' AS 'Table', (`Qty`*`bundle`) AS 'Stock-in', 0 AS 'Stock-out' "
                + $@" FROM `sales_items` s LEFT JOIN (SELECT id, location FROM location) l ON l.id = COALESCE(s.moredetails->>'$.LocationId', '') WHERE (CASE WHEN JSON_VALID(s.`moredetails`)  THEN JSON_LENGTH(s.`moredetails`->>'$.InStock') ELSE 0 END) != 0 AND `BillStatus` != 'Disable' AND invoicetype != 'Return' {whereRefClause} {orphanWhereClauseST} "
                + $@" UNION ALL "
                + $@" SELECT  `Date`, j.`uid` AS 'UID', `InvoiceNo` AS 'RefID', 'Materials used on sales' AS 'Type' {outofJsonItemSelect}, l.location AS 'location', COALESCE(s.moredetails->>'$.LocationId', '') AS 'LocationId', '' AS 'SourceLocationId', COALESCE(s.moredetails->>'$.LocationId', '') AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', `invoicetype` AS 'Name', 'sales_items' AS 'Table', 0 AS 'Stock-in', (`mqty`*`qty`*`bundle`) AS 'Stock-out' "
                + $@" FROM sales_items s LEFT JOIN (SELECT id, location FROM location) l  ON l.id = COALESCE(s.moredetails->>'$.LocationId', ''), JSON_TABLE(CASE WHEN JSON_VALID(s.`moredetails`) THEN s.`moredetails`->> '$.InStock' ELSE null END, '$[*]'  COLUMNS(uid VARCHAR(20) PATH '$.ingredient_id', mqty Double PATH '$.ingredient_qty')) j WHERE `BillStatus` != 'Disable' AND invoicetype != 'Return' AND j.`uid`= '{itemId}' {whereRefClause} {orphanWhereClauseST} "
                + $@" UNION ALL "
                + $@" SELECT `Date` AS 'Date', `ItemID` AS 'UID' , `InvoiceNo` AS 'RefID', CONCAT('Sales TO ', COALESCE(s.`CosName`, 'Customer')) AS 'Type' {outofJsonItemSelect}, l.location AS 'location', COALESCE(s.moredetails->>'$.LocationId', '') AS 'LocationId', '' AS 'SourceLocationId', COALESCE(s.moredetails->>'$.LocationId', '') AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', `invoicetype` AS 'Name', 'sales_items' AS 'Table', 0 AS 'Stock-in', (`Qty` * `Bundle`) AS 'Stock-out' "
                + $@" FROM `sales_items` s LEFT JOIN (SELECT id, location FROM location) l ON l.id = COALESCE(s.moredetails->>'$.LocationId', '') WHERE  `BillStatus` != 'Disable' AND invoicetype != 'Return' {whereRefClause} {orphanWhereClauseST} "
                + $@" UNION ALL "
                + $@" SELECT `Date` AS 'Date', `ItemID` AS 'UID' , `InvoiceNo` AS 'RefID', CONCAT('Sales Return FROM ', COALESCE(s.`CosName`, 'Customer')) AS 'Type' {outofJsonItemSelect}, l.location AS 'location', COALESCE(s.moredetails->>'$.LocationId', '') AS 'LocationId', '' AS 'SourceLocationId', COALESCE(s.moredetails->>'$.LocationId', '') AS 'DestLocationId', '' AS 'SourceLocationName', COALESCE(l.location,'') AS 'DestLocationName', `invoicetype` AS 'Name', 'sales_items' AS 'Table', (`Qty` * `Bundle` * -1) AS 'Stock-in', 0 AS 'Stock-out' "
                + $@" FROM `sales_items` s LEFT JOIN (SELECT id, location FROM location) l ON l.id = COALESCE(s.moredetails->>'$.LocationId', '') WHERE  `BillStatus` != 'Disable'  AND `invoicetype` = 'Return' {whereRefClause} {orphanWhereClauseST}"
                + $@" ) a {WhereQry} ORDER BY `Date` "
                + $@" ) x JOIN (SELECT @Balance := 0) AS tmp ";

            // Only the outer call adds an opening row. The inner call sets FindOpening, and a
            // start of DateTime.MinValue leaves nothing earlier to sum.
            if (datef != DateTime.MinValue && !FindOpening)
            {
                var OpeningSql = "";
                // The inner range ends the day before datef, and BETWEEN includes its ends, so the
                // opening covers every earlier day and no day of the range itself.
                DateTime OpDate = datef.AddDays(-1);
                // Uses the same item, variant and location, so both totals are shaped by the same
                // filters.
                string returnSql = SingleItemHistory(DateTime.MinValue, OpDate, id, variant, FindOpening: true, SelectedLocation: SelectedLocation, CentralSyncId: CentralSyncId);
                // Sums the inner rows' Stock-in and Stock-out into one row dated fromdate, whose
                // Balance is their difference: 150 in and 40 out before the range give an Opening
                // of 110. This row is joined ahead of the main query with UNION ALL.
                OpeningSql = $@"SELECT '{fromdate}' AS 'Date', '' AS 'UID', '' AS 'RefID', 'Opening' AS 'Type', '' AS 'VInvId', '' AS 'Vidx', '' AS 'VCode', '' AS 'VType'
, '' AS 'VName', location, LocationId, '' AS 'SourceLocationId', '' AS 'DestLocationId', '' AS 'SourceLocationName', '' AS 'DestLocationName', 'Opening Stock' AS 'Name', `Table`, SUM(`Stock-in`) AS 'Stock-in', SUM(`Stock-out`) AS 'Stock-out',SUM(`Stock-in`)-SUM(`Stock-out`) AS 'Balance'
FROM ({returnSql})x UNION ALL " + sql;
                return OpeningSql;
            }
            // The query without an opening row, returned by the inner call and whenever no start
            // date is given.
            return sql;

        }
    }


}

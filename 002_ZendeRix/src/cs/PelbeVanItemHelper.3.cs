using System;
using System.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using RestSharp;
using Newtonsoft.Json.Serialization;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        public static string SingleItemHistory(DateTime datef, DateTime datet, string id, PurchaseVariants variant = null, bool FindOpening = false, LocationModel SelectedLocation = null, string CentralSyncId = "")

        {
            // Normalises a location expression. Empty, NULL, 'main' and '0' become ''; anything
            // else gets exactly one LC_ prefix, e.g. '7' and 'LC_7' both give 'LC_7'. REPLACE
            // strips every 'LC_' in the value, not only a leading one.
            string LcLoc(string expr) =>
                $"IF(COALESCE({expr},'') IN ('','main','0'), '', CONCAT('LC_', REPLACE({expr},'LC_','')))";
            // Null and empty values pass through unescaped.
            string Esc(string value) => string.IsNullOrEmpty(value) ? value : PelbeVanDb.MEs(value);
            // The unescaped id is kept for the recursive opening call, which escapes it again
            // itself; passing the escaped value would escape it twice.
            string rawId = id;
            id = Esc(id);
            var fromD = datef.ToString("yyyy-MM-dd");
            var toD = datet.ToString("yyyy-MM-dd");
            string nullQd = qda("''");

            // In in-house mode loc stays empty, and neither global nor local mode is set, so
            // inventory, sales and production rows get no location filter. Only the branch-scope
            // filter below narrows them, and only when reportAll is false.
            bool isInHouseMode = SelectedLocation?.Id == "INHOUSE";
            bool globalOnlyMode = false;
            bool localOnlyMode = false;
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

                    // Local-only filtering follows ShowInLocal alone.
                    localOnlyMode = showInLocal;
            }
           



            var names = qdb("i", "VIdx", "''");
            var code = qdb("i", "VCode", "''");
            var vname = qdb("i", "VName", "''");
            var VType = qdb("i", "VType", "''");
            // The display name is "Type : Code" (or "Name : Code" when Type is empty), else Name,
            // else ''. For example, Type 'Size' with Code 'XL' gives 'Size : XL'. When no variant
            // row joins, the inventory row's own moredetails values are used.
            string vNameDisplay = "CASE WHEN COALESCE(iv.`VNameDisplay`, '') != '' THEN iv.`VNameDisplay` " +
                "WHEN COALESCE(" + code + ", '') != '' THEN CONCAT(COALESCE(NULLIF(" + VType + ", ''), NULLIF(" + vname + ", ''), ''), ' : ', " + code + ") " +
                "WHEN COALESCE(" + vname + ", '') != '' THEN " + vname + " " +
                "ELSE '' END"; // For JOIN queries using iv alias
            var VName = qda(vNameDisplay);
            var VCode = qda("COALESCE(iv.`VCode`, " + code + ", '')");
            var VIdx = qda("COALESCE(CAST(iv.`Vidx` AS CHAR), " + names + ", '')");
            var VType2 = qda("COALESCE(iv.`VType`, " + VType + ", '')");
            var JoinQuery = $" , {qda("iv.VInvId")} AS 'VInvId', {VIdx} AS 'Vidx', {VCode} AS 'VCode', {VType2} AS 'VType', {VName} AS 'VName'";
            // One row per variant and per CodeList entry. With a CodeList, ListCode replaces VCode
            // and the row counts as ±1 (the sign of Qty) instead of Qty. An inventory row joins
            // every matching variant row, so a line with three listed codes yields three ledger
            // rows of 1 each.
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
                                                                                                                   $" AND (iv.VSlice IS NULL OR " + qda("iv.VSlice") +
                                                                                                                   $" = " + qda("(CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.Batch.BatchId', '') ELSE '' END)") + ") ";

            // Base quantity is the absolute variant or line quantity (Qty + free) times the unit
            // conversion. For example, VQty -3 with Convert 12 gives 36. VQtySigned restores the
            // sign, so a -3 purchase line adds -36 as stock-in.
            var VQty = "ABS(COALESCE(iv.VQty, i.Qty + i.free)) * (CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfMain.Convert', 1) ELSE 1 END)";
            var VQtySigned = "(CASE WHEN COALESCE(iv.VQty, i.Qty + i.free) < 0 THEN -1 ELSE 1 END) * " + VQty;
            // Sales rows take their variant columns from the sale line itself, with VType always
            // blank.
            var Altvariant = $", {qdb("s", "InvId", "''")} AS 'VInvId', {qdb("s", "VIdx", "''")} AS 'VIdx', {qdb("s", "VCode", "''")} AS 'VCode', {nullQd} AS 'VType', {qdb("s", "VName", "''")} AS 'VName' ";
            var blankquery = $", {nullQd} AS 'VInvId', {nullQd} AS 'Vidx', {nullQd} AS 'VCode', {nullQd} AS 'VType', {nullQd} AS 'VName'";
            var JColQuery = $", {nullQd} AS 'VInvId', {qda("j.`VIdx`")} AS 'Vidx', {qda("j.`VCode`")} AS 'VCode', {nullQd} AS 'VType', {qda("j.`VName`")} AS 'VName'";
            var BlanksQuery = JColQuery;
            var RefCol = qdb("i", "LocationId", "''");
            var reloca = qdb("s", "LocationId", "''");
            var jloc = qdb("p", "LocationId", "''");
            String location = qda("COALESCE(l.location,'')");
            String locationreal = qda("l.location");
            var bth = "";

            // A variant idx of 0 means no variant filter. The values are compared against the
            // aliased outer columns as strings.
            if (variant != null && variant.idx != 0)
            {
                bth = $" AND Vidx = '{variant.idx}' ";
                if (!string.IsNullOrEmpty(variant.Code))
                {
                    bth += " AND VCode = '" + PelbeVanDb.MEs(variant.Code) + "' ";
                }
                else if (!string.IsNullOrEmpty(variant.Name))
                {
                    // Without a code, a name matches either exactly or in the "Type/Name : Code"
                    // display form built for VName, e.g. 'Red' also matches 'Red : R01'.
                    bth += $" AND (VName = '{PelbeVanDb.MEs(variant.Name)}' OR VName LIKE CONCAT('{PelbeVanDb.MEs(variant.Name)}', ' : %')) ";
                }
            }
            // Build date filter for the outer query
            var dateFilter = $" WHERE (`Date` between '{fromD}' AND '{toD}') AND `UID` = '{id}' {bth} ";

            var Ledger = dateFilter;
            var ldloc = $" AND loc_id = '" + loc + "' ";
            var locjsn = $" AND (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.LocId','') ELSE '' END) = '" + loc + "' ";

            var VQtyToBase = StockTransferBaseQtySql;
            var vcode = qdc("VCode", "''");
            var vnameX = qdc("VName", "''");
            var vtypeX = qdc("VType", "''");
            // Type or Name is combined with the code only when both sides are present; otherwise
            // the plain name is used.
            String vNameTransfer = "CASE " +
                "WHEN COALESCE(" + vcode + ", '') != '' AND COALESCE(NULLIF(" + vtypeX + ", ''), NULLIF(" + vnameX + ", ''), '') != '' THEN CONCAT(COALESCE(NULLIF(" + vtypeX + ", ''), NULLIF(" + vnameX + ", '')), ' : ', " + vcode + ") " +
                "ELSE " + vnameX + " END";
            var VName2 = qda(vNameTransfer);
            var queryForTransfer = " SELECT " +
                qda("DATE_FORMAT(`transferdate`, '%Y-%m-%d')") + " AS 'Date', " +
                qda("`uid`") + " AS 'UID', " +
                qda("`transferid`") + " AS 'RefID', " +
                qda("'Stock Transfer'") + " AS 'Type', " +
                nullQd + " AS 'VInvId', " +
                qdc("VIdx", "''") + " AS 'Vidx', " +
                vcode + " AS 'VCode', " +
                vtypeX + " AS 'VType', " + VName2 + " AS 'VName', " +
                qda("`location`") + " AS 'location', " +
                qda("`loc_id`") + " AS 'LocationId', " +
                qdc("LocId", "''") + " AS 'SourceLocationId', " +
                qda("COALESCE(`loc_id`,'')") + " AS 'DestLocationId', " +
                qdc("LocName", "''") + " AS 'SourceLocationName', " +
                qda("`location`") + " AS 'DestLocationName', " +
                qda("`reff`") + " AS 'Name', " +
                qda("'stocktransfer'") + " AS 'Table', ";
            // When the report may see all stock, no branch-scope filter is added in in-house mode.
            bool reportAll = PelbeVanBranchScope.ReportSeesAllStock;
            string reportBranchLcFilter = "";
            string reportBranchLcFilterPost = "";
            if (isInHouseMode && !reportAll)
            {
                reportBranchLcFilter = PelbeVanBranchScope.ReportStockLocAnd(
                    LcLoc("(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.LocId' ELSE '' END)"));
                reportBranchLcFilterPost = PelbeVanBranchScope.ReportStockLocAnd(LcLoc("`loc_id`"));
                // Substring(4) drops the leading "AND " of the trimmed condition so it can sit
                // inside the OR. It relies on ReportStockLocAnd returning text that starts with
                // "AND " and is longer than four characters; otherwise this throws or yields
                // broken SQL. Transfer rows are exempt here because each in-house transfer branch
                // below already applies its own branch filter.
                var transferPostBranchCond = PelbeVanBranchScope.ReportStockLocAnd(LcLoc("`LocationId`")).Trim().Substring(4);
                Ledger = Ledger + " AND (`Table` = 'stocktransfer' OR " + transferPostBranchCond + ") ";
            }

            String MytQuery;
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

                // Q1 and Q2 read the same locref = '' rows with In and Out swapped. Q1 keeps rows
                // whose source LocId is in the branch scope, and Q2 keeps rows whose loc_id is.
                // When both filters are empty (reportAll), each such transfer appears once each
                // way and nets to zero.
                String Q2 = commonSelect + $" IF(`inout`='Out', {VQtyToBase}, 0) AS 'Stock-in', IF(`inout`='In', {VQtyToBase}, 0) AS 'Stock-out' " +
                           commonWhere + reportBranchLcFilterPost + " ";

                // Case 2: locref != ''
                string FilterNew = " FROM `stocktransfer` WHERE `status` != 'Disabled' AND `locref` != '' AND `uid` = '" + id + "' ";

                String Q3 = commonSelect + $" IF(`inout`='In', {VQtyToBase}, 0) AS 'Stock-in', IF(`inout`='Out', {VQtyToBase}, 0) AS 'Stock-out' " +
                           FilterNew +
                           " AND (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.LocId','') ELSE '' END) = ''" + reportBranchLcFilter + " ";

                String Q4 = commonSelect + $" IF(`inout`='Out', {VQtyToBase}, 0) AS 'Stock-in', IF(`inout`='In', {VQtyToBase}, 0) AS 'Stock-out' " +
                           FilterNew +
                           " AND COALESCE(`loc_id`,'') = '' AND (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.LocId','') ELSE '' END) != ''" + reportBranchLcFilter + " ";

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
                // Transfers with a locref are matched only on the JSON source LocId and keep their
                // own direction.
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
                // With no location, only rows whose moredetails LocationId is empty are kept, not
                // rows from every location.
                CentralHist = " AND (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) = '' ";
                CentralSalesFilter = " AND (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END) = '' ";
            }
            else if (localOnlyMode)
            {
                // Inventory rows accept the location with or without the LC_ prefix, while sales
                // rows must carry the bare id.
                CentralHist = $" AND (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) IN ('LC_{loc}', '{loc}')  ";
                CentralSalesFilter = " AND (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END) = '" + loc + "' ";
            }

            // Construct CentralHist properly by replacing i.moredetails with g.moredetails
            var CentralHistForView = CentralHist.Replace("i.moredetails", "g.moredetails");

            // Apply location filter to production rows in local mode
            var locationFilterJloc = localOnlyMode && !string.IsNullOrEmpty(loc)
                ? $" AND (CASE WHEN JSON_VALID(p.moredetails) THEN COALESCE(p.moredetails->>'$.LocationId', '') ELSE '' END) = '" + loc + "' "
                : string.Empty;

            // Lines whose refinvoice or Ref is a delete marker are dropped from every sales
            // branch.
            var PSaleWhere = " AND COALESCE(s.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(s.`Ref`,'') NOT IN ('delete','delete1') ";
            // Rental lines are excluded from plain sales and returns, but still count in the
            // production-on-sales rows.
            var PSaleExclude =
                    " AND (CASE WHEN JSON_VALID(s.`moredetails`) THEN " +
                    "COALESCE(s.`moredetails`->>'$.porc','') ELSE '' END" +
                    ") != 'Rental' ";

            var qdateG = qda("DATE_FORMAT(`Date`, '%Y-%m-%d')");
            var qdateP = qda("DATE_FORMAT(`date`, '%Y-%m-%d')");
            var queryD = qda("DATE_FORMAT(`Date`, '%Y-%m-%d')");

            var sourceLocIdExpr = nullQd + " AS 'SourceLocationId'";
            var sourceLocNameExpr = nullQd + " AS 'SourceLocationName'";
            // UNION ALL matches columns by position, so every branch, including the Opening row,
            // must emit the same columns in the same order: Date, UID, RefID, Type, VInvId, Vidx,
            // VCode, VType, VName, location, LocationId, SourceLocationId, DestLocationId,
            // SourceLocationName, DestLocationName, Name, Table, Stock-in, Stock-out.
            string LocationColumns(string locId) =>
                locationreal + " AS 'location', " + locId + " AS 'LocationId', " + sourceLocIdExpr + ", " + locId + " AS 'DestLocationId', " + sourceLocNameExpr + ", " + location + " AS 'DestLocationName'";

            var locationTail = LocationColumns(RefCol);
            var reLocid = qdb("g", "LocationId", "''");
            var locationGood = LocationColumns(reLocid);

            // Goods Receipt stock-in
            var goodsReceiptQuery = " UNION ALL " +
                " SELECT " + qdateG + " AS 'Date', " + qda("g.`uid`") + " AS 'UID', " + qda("g.`InvNo`") + " AS 'RefID', " +
                qda("CONCAT('Goods receipt from ', COALESCE(g.`Supplier`, ''))") + " AS 'Type' " +
                blankquery +
                ", " + locationGood + ", " + qda("'Goods Receipt'") + " AS 'Name', " + qda("'goodsreceipt'") + " AS 'Table', g.`Qty` AS 'Stock-in', 0 AS 'Stock-out' " +
                " FROM `goodsreceipt` g LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(g.moredetails) THEN COALESCE(g.moredetails->>'$.LocationId', '') ELSE '' END) " +
                " WHERE g.`uid` = '" + id + "' AND JSON_VALID(g.`moredetails`) AND COALESCE(g.`moredetails`->>'$.GrnStockIn','') = 'true' AND COALESCE(g.`moredetails`->>'$.Status','') != 'Disabled' " + CentralHistForView + " ";

            // Sales rows take LocationId from their own moredetails.
            var locationSale = LocationColumns(reloca);

            // Production and ingredient locations may be stored as 'LC_12', 'LC12' or '12'.
            // goodsLoc turns all three into 'LC_12' for display, and goodsLocId turns them into
            // '12' to join location.id.
            var goodsLoc = "IF(COALESCE(j.`LocationId`,'') = '', '', CONCAT('LC_', CASE WHEN j.`LocationId` REGEXP '^LC_[0-9]+$' THEN SUBSTRING(j.`LocationId`, 4) WHEN j.`LocationId` REGEXP '^LC[0-9]+$' THEN SUBSTRING(j.`LocationId`, 3) ELSE j.`LocationId` END))";
            var goodsLocId = "CASE WHEN COALESCE(j.`LocationId`,'') = '' THEN '' WHEN j.`LocationId` REGEXP '^LC_[0-9]+$' THEN SUBSTRING(j.`LocationId`, 4) WHEN j.`LocationId` REGEXP '^LC[0-9]+$' THEN SUBSTRING(j.`LocationId`, 3) ELSE j.`LocationId` END";
            var productionuid = qda(goodsLoc);
            var locationProduction = LocationColumns(productionuid);
            var sourceLocationId = $"CASE WHEN JSON_VALID(s.`moredetails`) AND COALESCE(s.`moredetails`->>'$.LocationId','') != '' THEN CONCAT('LC_', s.`moredetails`->>'$.LocationId') ELSE '' END";
            // A sales ingredient row takes its own LocationId when it has one; otherwise it takes
            // the sale's LocationId with the LC_ prefix.
            var locationSalePrefix = qda("COALESCE(NULLIF(" + goodsLoc + ", ''), " + sourceLocationId + ")");
            var locationSaleCore = "COALESCE(NULLIF(" + goodsLocId + ", ''), (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END))";
            var locationSaleStock = LocationColumns(locationSalePrefix);

            // Each entry of the sale's InStock array is one consumed ingredient. Stock-out is mqty
            // × qty × bundle, e.g. 0.5 per unit × 4 units × bundle 2 gives 4.
            var ssumulate = "JSON_TABLE(CASE WHEN JSON_VALID(s.`moredetails`) THEN s.`moredetails` ELSE '[]' END, '$.InStock[*]' COLUMNS(uid VARCHAR(20) PATH '$.ingredient_id', mqty Double PATH '$.ingredient_qty', LocationId VARCHAR(100) PATH '$.LocationId', VIdx VARCHAR(20) PATH '$.VIdx', VCode VARCHAR(100) PATH '$.VCode', VName VARCHAR(200) PATH '$.VName', StockVariantId VARCHAR(100) PATH '$.StockVariantId')) j ON TRUE";
            var locationPreproduction = LocationColumns(jloc);

            //this is the ledger SELECT
            var query =
            " SELECT x.*, cast((@Balance := @Balance + `Stock-in` - `Stock-out`) AS decimal(16, 2)) AS Balance FROM ( SELECT * FROM ( " +
            " SELECT " + qdateG + " AS 'Date', " + qda("i.`uid`") + " AS 'UID', " + qda("i.`InvNo`") + " AS 'RefID', " + qda("CONCAT('Purchase from ', i.`Supplier`)") + " AS 'Type' " +
            JoinQuery +
            ", " + locationTail +
            ", " + qda("'Inventory'") + " AS 'Name', " + qda("'inventory'") + " AS 'Table', " + VQtySigned +
            " AS 'Stock-in', 0 AS 'Stock-out'  " +
            " FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) " + jointable +
            " WHERE i.`Mode` NOT IN ('Return','Damage', 'StockAdjustment') AND i.`Ref` != 'Disable' " + CentralHist + " AND (i.Supplier != 'Damage' AND i.BillNo != 'Damage') " +
            " AND NOT (JSON_VALID(i.`moredetails`) AND COALESCE(i.`moredetails`->>'$.StockByGrn','') = 'true') " +

            " " +
            " " + goodsReceiptQuery + " " +

            " UNION ALL " +
            " SELECT " + qdateG + " AS 'Date', " + qda("i.`uid`") + " AS 'UID', " + qda("i.`InvNo`") + " AS 'RefID', " + qda("'Purchase Return'") + " AS 'Type' " + JoinQuery +
            ", " + locationTail + ", " + qda("concat(`Ref`,`Notes`)") + " AS 'Name', " + qda("'inventory'") + " AS 'Table', 0 AS 'Stock-in', " + VQty + " AS 'Stock-out' " +
            " FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) " + jointable +
            " WHERE i.`Mode` = 'Return' AND i.`Ref` != 'Disable' " + CentralHist + " " +
            " AND NOT (JSON_VALID(i.`moredetails`) AND COALESCE(i.`moredetails`->>'$.StockByGrn','') = 'true') " +

            " " +

            " UNION ALL " +
            " SELECT " + qdateG + " AS 'Date', " + qda("i.`uid`") + " AS 'UID', " + qda("i.`InvNo`") +
            " AS 'RefID', " + qda("'Damage'") + " AS 'Type'  " + JoinQuery +
            ", " + locationTail + ", " +
            qda("concat(`Ref`,`Notes`)") + " AS 'Name', " + qda("'inventory'") + " AS 'Table',  0 AS 'Stock-in', " +
            VQty + " AS 'Stock-out' " +
            " FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) " + jointable +
            " WHERE i.`Mode` = 'Damage' AND i.`Ref` != 'Disable' " + CentralHist + " " +

            " UNION ALL " +
            " SELECT " + qdateG + " AS 'Date', " + qda("i.`uid`") + " AS 'UID', " + qda("i.`InvNo`") + " AS 'RefID', " +
            qda("'Stock Adjustment'") + " AS 'Type' " + JoinQuery +
            ", " + locationTail + ", " + qda("i.`Supplier`") + " AS 'Name', " + qda("'inventory'") + " AS 'Table', 0 AS 'Stock-in', " +
            VQty + " AS 'Stock-out' " +
            " FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) " + jointable +
            " WHERE i.Qty < 0 AND i.`Mode`='StockAdjustment' AND i.`Ref` != 'Disable' " + CentralHist + " " +

            " UNION ALL " +
            " SELECT " + qdateG + " AS 'Date', " + qda("i.`uid`") + " AS 'UID', " + qda("i.`InvNo`") + " AS 'RefID', " +
            qda("'Stock Adjustment'") + " AS 'Type' " + JoinQuery +
            ", " + locationTail + ", " + qda("i.`Supplier`") + " AS 'Name', " + qda("'inventory'") + " AS 'Table', (i.Qty * (CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfMain.Convert', 1) ELSE 1 END)) AS 'Stock-in', 0 AS 'Stock-out' " +
            " FROM `inventory` i LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(i.moredetails) THEN COALESCE(i.moredetails->>'$.LocationId', '') ELSE '' END) " + jointable +
            " WHERE i.Qty > 0 AND i.`Mode`='StockAdjustment' AND i.`Ref` != 'Disable' " + CentralHist + " " +

            " " +
            MytQuery + " " +

            " UNION ALL " +
            // Critical Goods used by production
            " SELECT " + qdateP + " AS 'Date', " + qda("j.`uid`") + " AS 'UID', " + nullQd + " AS 'RefID',  " + qda("CONCAT('Materials used on production of ',`ItemNamePre`, ' @ ', (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.Time','--:--') ELSE '--:--' END))") + " AS 'Type' " + JColQuery +
            ", " + locationProduction + ", " + qda("' '") + " AS 'Name', " + qda("'preproduction'") + " AS 'Table', 0 AS 'Stock-in', QuantityPre * j.qty AS 'Stock-out' " +
            " FROM `preproduction` p JOIN JSON_TABLE(CASE WHEN JSON_VALID(p.`moredetails`) THEN p.`moredetails` ELSE '[]' END, '$.prePrd[*]' COLUMNS(uid VARCHAR(20) PATH '$.uid',`qty` varchar(20) path '$.qty', LocationId VARCHAR(20) PATH '$.LocationId', VIdx VARCHAR(20) PATH '$.VIdx', VCode VARCHAR(100) PATH '$.VCode', VName VARCHAR(200) PATH '$.VName'))j ON TRUE LEFT JOIN (SELECT id, location FROM location) l ON l.id = " + goodsLocId +
            " WHERE  p.`status` !='Disable' " + PendingPostProductionExcludeSql("p.`moredetails`") +
            " and j.`uid`= '" + id + "' " + locationFilterJloc + " " +
            " UNION ALL " +
            // Critical Goods produced by production
            " SELECT " + qdateP + " AS 'Date', " + qda("`ItemIDPre`") + " AS 'UID', " + nullQd + " AS 'RefID', " + qda("'Production'") + " AS 'Type' " + blankquery +
            ", " + locationPreproduction + ", " + qda("' '") + " AS 'Name', " + qda("'preproduction'") + " AS 'Table', CASE WHEN JSON_VALID(p.moredetails) AND COALESCE(p.moredetails->>'$.TinyPackCount', 0) + 0 > 0 THEN (p.moredetails->>'$.TinyPackCount') + 0 ELSE p.`QuantityPre` END AS 'Stock-in',0  AS 'Stock-out' " +
            " FROM `preproduction` p LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(p.moredetails) THEN COALESCE(p.moredetails->>'$.LocationId', '') ELSE '' END)  WHERE  p.`status` !='Disable' " + PendingPostProductionExcludeSql("p.`moredetails`") +
            " and p.`ItemIDPre` = '" + id + "'  " + locationFilterJloc + " " +

            " UNION ALL " +
            // Critical Goods by sales production
            " SELECT " + queryD + " AS 'Date', " + qda("s.`ItemID`") + " AS 'UID', " + qda("`InvoiceNo`") + " AS 'RefID', " + qda("'Production on sales'") + " AS 'Type' " +
            Altvariant + ", " + locationSale + ", " + qda("`invoicetype`") + " AS 'Name', " + qda("'sales_items'") + " AS 'Table', (`Qty`*`bundle`) AS 'Stock-in', 0 AS 'Stock-out' " +
            $" FROM `sales_items` s LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END) WHERE (CASE WHEN JSON_VALID(s.`moredetails`)  THEN JSON_LENGTH(s.`moredetails`->>'$.InStock') ELSE 0 END) != 0 AND `BillStatus` != 'Disable' AND invoicetype != 'Return' " +
            PSaleWhere + " " + CentralSalesFilter + " " +
            " UNION ALL " +
            // Critical Goods used by sales production
            " SELECT " + queryD + " AS 'Date', " + qda("j.`uid`") + " AS 'UID', " + qda("`InvoiceNo`") + " AS 'RefID', " + qda("'Materials used on sales'") + " AS 'Type' " +
            BlanksQuery + ", " + locationSaleStock + ", " + qda("`invoicetype`") + " AS 'Name', " + qda("'sales_items'") + " AS 'Table', 0 AS 'Stock-in', (`mqty`*`qty`*`bundle`) AS 'Stock-out' " +
            " FROM sales_items s JOIN " + ssumulate + " LEFT JOIN (SELECT id, location FROM location) l ON l.id = " + locationSaleCore +
            " WHERE `BillStatus` != 'Disable' AND invoicetype != 'Return' AND j.`uid`= '" + id + "' " +
            PSaleWhere + " " + CentralSalesFilter + " " +

            " UNION ALL " +
            // Critical Goods sales
            " SELECT " + queryD + " AS 'Date', " + qda("`ItemID`") + " AS 'UID' , " + qda("`InvoiceNo`") + " AS 'RefID', " + qda("CASE WHEN TRIM(COALESCE(s.`CosName`, '')) = '' THEN 'Sale to walk-in customer' ELSE CONCAT('Sale to ', s.`CosName`) END") + " AS 'Type' " + Altvariant +
            ", " + locationSale + ", " + qda("`invoicetype`") + " AS 'Name', " + qda("'sales_items'") + " AS 'Table', 0 AS 'Stock-in', (`Qty` * `Bundle`) AS 'Stock-out' " +
            " FROM `sales_items` s LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END) WHERE  `BillStatus` != 'Disable' AND invoicetype != 'Return' " +
            PSaleExclude + " " + PSaleWhere + " " + CentralSalesFilter + " " +
            " UNION ALL " +
            // Critical Returned Goods sales
            " SELECT " + queryD + " AS 'Date', " + qda("`ItemID`") + " AS 'UID' , " + qda("`InvoiceNo`") + " AS 'RefID', " + qda("CASE WHEN TRIM(COALESCE(s.`CosName`, '')) = '' THEN 'Return from walk-in customer' ELSE CONCAT('Return from ', s.`CosName`) END") + " AS 'Type' " + Altvariant +
            ", " + locationSale + ", " + qda("`invoicetype`") + " AS 'Name', " + qda("'sales_items'") + " AS 'Table', (`Qty` * `Bundle` * -1) AS 'Stock-in', 0 AS 'Stock-out' " +
            " FROM `sales_items` s LEFT JOIN (SELECT id, location FROM location) l ON l.id = (CASE WHEN JSON_VALID(s.moredetails) THEN COALESCE(s.moredetails->>'$.LocationId', '') ELSE '' END) WHERE  `BillStatus` != 'Disable'  AND `invoicetype` = 'Return' " +
            PSaleExclude + " " + PSaleWhere + " " + CentralSalesFilter;
            // Date, UID and variant filters run on the outer derived table, so every branch must
            // alias its columns exactly as Date, UID, Vidx, VCode, VName and LocationId. Rows are
            // ordered by Date only, so rows on the same date have no fixed order among themselves;
            // only the balance at the end of each day is stable.
            var qRows =
                query +
                " ) a " +
                Ledger + // Critical filtering of dates
                " ORDER BY `Date` " +
                " ) x JOIN (SELECT @Balance := 0) AS tmp ";

            // Balance = cumulative Stock-in minus Stock-out in SELECT order.
            var HistoryQuery = qRows;
            // The opening line is added only for a real start date and only on the outer call. The
            // inner call passes DateTime.MinValue and FindOpening true, so recursion stops after
            // one level.
            if (datef != DateTime.MinValue && FindOpening == false)
            {
                // The opening covers every row dated up to the day before datef, using the same
                // item, variant and location filters.
                DateTime Fromdate = datef.AddDays(-1);
                var sobql = SingleItemHistory(
                    datef: DateTime.MinValue,
                    datet: Fromdate,
                    id: rawId,
                    variant: variant,
                    FindOpening: true,
                    SelectedLocation: SelectedLocation,
                    CentralSyncId: CentralSyncId);
                // The Opening row is dated at the range start, so it sorts with the period. Its
                // Stock-in and Stock-out are the totals before the range, and its Balance is their
                // difference, or 0 when there are no earlier rows.
                var OpeningQuery = "SELECT " + qda("'" + fromD + "'") + " AS 'Date', " + nullQd + " AS 'UID', " + nullQd + " AS 'RefID'" +
                    ", " + qda("'Opening'") + " AS 'Type', " + nullQd + " AS 'VInvId', " + nullQd + " AS 'Vidx', " + nullQd + " AS 'VCode', " + nullQd + " AS 'VType'\r\n" +
                    ", " + nullQd + " AS 'VName', " + nullQd + " AS location, " + nullQd + " AS LocationId" +
                    ", " + nullQd + " AS 'SourceLocationId', " + nullQd + " AS 'DestLocationId', " + nullQd + " AS 'SourceLocationName', " + nullQd + " AS 'DestLocationName'" +
                    ", " + qda("'Opening Stock'") + " AS 'Name', " + qda("'Opening'") + " AS `Table`," +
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
    }
}

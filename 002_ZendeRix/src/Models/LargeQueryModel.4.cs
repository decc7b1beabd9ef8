using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns SQL text with one row per UID, LocId, BatchNo and VariantId, or one row per
        /// source as well when withSource is set.
        /// </summary>
        public string GenerateStockAvailableQuery(
DateTime? fromDate = null,
DateTime? toDate = null,
bool withSource = false)
        {
            // Key columns and join comparisons all pass through Cu; a new branch should do the
            // same so its keys group with the others.
            string Cu(string expr) => PelbeVanDb.CollateUnicode(expr);
            // True when any inventory-mode itemvariant row of the same item lists the code under
            // Variants[*].CodeList[*].Code.
            string PurchasedImeiExists(string codeExpr) =>
                "EXISTS (SELECT 1 FROM `itemvariant` pimei WHERE " + Cu("pimei.`refno`") + " = " +
                Cu("i.`uid`") + " AND pimei.`mode` = 'inventory' " +
                "AND JSON_VALID(pimei.`moredetails`) AND JSON_SEARCH(pimei.`moredetails`, 'one', " +
                codeExpr + ", NULL, '$.Variants[*].CodeList[*].Code') IS NOT NULL)";

            // withSource: inject a Src column right after the first StockOutHold column of a branch SELECT.
            string T(string branch, string srcExpr)
            {
                int at = branch.IndexOf("StockOutHold", StringComparison.Ordinal);
                if (at < 0) return branch;
                // The +1 skips the closing quote or backtick of the alias, so Src lands after
                // `'StockOutHold'`. The first "StockOutHold" in a branch must be that last-column
                // alias. A branch without it comes back unchanged and then has one column fewer
                // than the other UNION ALL branches.
                at += "StockOutHold".Length + 1;
                return branch.Insert(at, ", " + Cu(srcExpr) + " AS `Src`");
            }

            // Example: 'LC_12', 'LC12' and '12' all give 'LC_12'; NULL or '' gives ''.
            string NormalizedLocId(string expr) =>
                string.Format("IF(COALESCE({0},'') = '', '', CONCAT('LC_', CASE WHEN {0} REGEXP '^LC_[0-9]+$' THEN SUBSTRING({0}, 4) WHEN {0} REGEXP '^LC[0-9]+$' THEN SUBSTRING({0}, 3) ELSE {0} END))", expr);
            // StockVariantId wins when non-empty; otherwise VIdx, unless it is NULL, '' or '0'.
            // Example: ('', '3') gives '3'; (NULL, '0') gives ''.
            string StockVariantIdOrVIdx(string stockVariantIdExpr, string vidxExpr) =>
                string.Format("IF(COALESCE(NULLIF({0},''), IF(COALESCE({1},'0') IN ('','0'), '', {1})) = '', '', COALESCE(NULLIF({0},''), {1}))", stockVariantIdExpr, vidxExpr);

            string a = "";
            string b = "";
            string c = "";
            string d = "";
            // a, b, c and d are the same window on differently named or formatted date columns: a
            // for sales and orders, b for inventory, goods receipt and lpo with time, c for
            // transfers, d for preproduction. From alone keeps movements strictly before fromDate.
            // To alone keeps them up to and including toDate. With neither, nothing is filtered.
            if (fromDate != null && toDate != null)
            {
                a = $" AND (`Date` BETWEEN '{fromDate?.ToString("yyyy-MM-dd")}' AND '{toDate?.ToString("yyyy-MM-dd")}') ";
                b = $" AND (`Date` BETWEEN '{fromDate?.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{toDate?.ToString("yyyy-MM-dd HH:mm:ss")}') ";
                d = $" AND (`date` BETWEEN '{fromDate?.ToString("yyyy-MM-dd")}' AND '{toDate?.ToString("yyyy-MM-dd")}') ";
                c = $" AND (`transferdate` BETWEEN '{fromDate?.ToString("yyyy-MM-dd")}' AND '{toDate?.ToString("yyyy-MM-dd")}') ";
            }
            else if (fromDate != null && toDate == null)
            {
                a = $" AND (`Date` < '{fromDate?.ToString("yyyy-MM-dd")}') ";
                b = $" AND (`Date` < '{fromDate?.ToString("yyyy-MM-dd HH:mm:ss")}') ";
                d = $" AND (`date` < '{fromDate?.ToString("yyyy-MM-dd")}') ";
                c = $" AND (`transferdate` < '{fromDate?.ToString("yyyy-MM-dd")}') ";
            }
            else if (fromDate == null && toDate != null)
            {
                a = $" AND (`Date` <= '{toDate?.ToString("yyyy-MM-dd")}') ";
                b = $" AND (`Date` <= '{toDate?.ToString("yyyy-MM-dd HH:mm:ss")}') ";
                d = $" AND (`date` <= '{toDate?.ToString("yyyy-MM-dd")}') ";
                c = $" AND (`transferdate` <= '{toDate?.ToString("yyyy-MM-dd")}') ";
            }

            const string locidMain = "CASE WHEN NOT JSON_VALID(i.`moredetails`) OR COALESCE(i.`moredetails`->>'$.LocationId','') = '' THEN '' WHEN i.`moredetails`->>'$.LocationId' LIKE 'LC_%' THEN i.`moredetails`->>'$.LocationId' ELSE CONCAT('LC_', i.`moredetails`->>'$.LocationId') END";
            const string batchNoMain = "CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.Batch.BatchNo','') ELSE '' END";

            const string vidxMain = "CASE WHEN JSON_VALID(i.`moredetails`) AND COALESCE(i.`moredetails`->>'$.VIdx','0') NOT IN ('','0') THEN i.`moredetails`->>'$.VIdx' ELSE '' END";

            // VIdx / VCode / MultiCode of an inventory row, accepting either key casing.
            const string vidxMainRaw = "COALESCE(NULLIF(i.`moredetails`->>'$.VIdx',''), NULLIF(i.`moredetails`->>'$.vIdx',''), '0')";
            const string vcodeMainRaw = "COALESCE(NULLIF(i.`moredetails`->>'$.VCode',''), NULLIF(i.`moredetails`->>'$.vCode',''), '')";
            const string multiCodeMainRaw = "COALESCE(i.`moredetails`->>'$.MultiCode', i.`moredetails`->>'$.multiCode', '')";

            // The key is VIdx, or "VIdx✰VCode" when a code is present and the row is multi-code or
            // the code is in a purchased code list. This is the same shape variantIdFlat produces,
            // so purchases and returns of one unit group under one key. Example: VIdx 2, VCode
            // 'A1', MultiCode 'true' gives '2✰A1'.
            string variantIdMainExpr =
                "CASE WHEN NOT JSON_VALID(i.`moredetails`) OR " + vidxMainRaw + " IN ('','0') THEN '' WHEN " + vcodeMainRaw + " != '' AND (" + multiCodeMainRaw + " IN ('true','1') OR " + PurchasedImeiExists(vcodeMainRaw) + ") THEN CONCAT(" + vidxMainRaw + ", '✰', " + vcodeMainRaw + ") ELSE " + vidxMainRaw + " END";

            const string vidxMainNum = "CAST(CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VIdx', i.`moredetails`->>'$.vIdx', '0') ELSE '0' END AS UNSIGNED)";
            const string vcodeMain = "CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VCode', i.`moredetails`->>'$.vCode', '') ELSE '' END";

            // Base units including free goods; Convert defaults to '1'. Example: Qty 2 × 12 plus
            // free 1 × 1 gives 25. ABS lets the value be compared with a variant quantity.
            const string bundleExpr = "ABS((i.`Qty` * CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfMain.Convert','1') ELSE '1' END) + (i.`free` * CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfFree.Convert','1') ELSE '1' END))";
            const string vbundleExpr = "ABS(CASE WHEN vvar.`ListCode` IS NOT NULL THEN 1 ELSE COALESCE(vvar.`Qty`, 0) END)";
            const string negVbundleExpr = "-ABS(CASE WHEN vvar.`ListCode` IS NOT NULL THEN 1 ELSE COALESCE(vvar.`Qty`, 0) END)";

            // With a VIdx the return joins only the variant with the same idx and code. Otherwise
            // it joins variants whose quantity equals the return's absolute base quantity, where a
            // listed code counts as 1. Example: a 3-unit return without VIdx joins variant rows
            // with Qty 3.
            string variantJoinBundle = $"IF({vidxMainNum} != 0, ({vidxMainNum} = vvar.`idx` AND {Cu(vcodeMain)} = {Cu("COALESCE(vvar.`VariantCode`, COALESCE(vvar.`ListCode`, ''))")}), {bundleExpr} = {vbundleExpr})";

            // An inventory return row that has already been booked back as a PurchaseReturn (matched by invoice) does not count.
            string purchaseReturnAlreadyReturned = "NOT EXISTS (SELECT 1 FROM `itemvariant` vpr WHERE " +
                Cu("vpr.`refno`") + " = " + Cu("i.`uid`") + " AND " + Cu("vpr.`mode`") + " = 'PurchaseReturn' AND (" +
                Cu("CASE WHEN JSON_VALID(vpr.`moredetails`) THEN COALESCE(vpr.`moredetails`->>'$.invId','') ELSE '' END") + " = " + Cu("i.`InvNo`") +
                " OR " + Cu("CASE WHEN JSON_VALID(vpr.`moredetails`) THEN COALESCE(vpr.`moredetails`->>'$.invId','') ELSE '' END") + " = " + Cu("CAST(i.`InvId` AS CHAR)") + "))";

            const string locidFlat = "CASE WHEN NOT JSON_VALID(`moredetails`) OR COALESCE(`moredetails`->>'$.LocationId','') = '' THEN '' WHEN `moredetails`->>'$.LocationId' LIKE 'LC_%' THEN `moredetails`->>'$.LocationId' ELSE CONCAT('LC_', `moredetails`->>'$.LocationId') END";
            const string batchNoFlat = "CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.Batch.BatchNo','') ELSE '' END";

            const string vidxFlat0 = "CASE WHEN JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.VIdx','0') NOT IN ('','0') THEN `moredetails`->>'$.VIdx' ELSE '' END";

            const string variantIdItemvariant = "COALESCE(CASE WHEN vvar.`ListCode` IS NOT NULL THEN CONCAT(vvar.`idx`, '✰', vvar.`ListCode`) ELSE CAST(vvar.`idx` AS CHAR) END, '')";

            string variantIdFlat = "COALESCE(CASE WHEN vvar.`ListCode` IS NOT NULL THEN CONCAT(vvar.`idx`, '✰', vvar.`ListCode`) WHEN COALESCE(vvar.`VariantCode`, '') != '' AND (COALESCE(vvar.`MultiCode`, FALSE) OR " + PurchasedImeiExists("vvar.`VariantCode`") + ") THEN CONCAT(vvar.`idx`, '✰', vvar.`VariantCode`) ELSE CAST(vvar.`idx` AS CHAR) END, '')";

            // Only MultiCode 'true' adds a code here. A listed code wins over the line's own
            // VCode.
            const string variantIdSales = "CASE WHEN NOT JSON_VALID(si.`moredetails`) OR COALESCE(si.`moredetails`->>'$.VIdx','0') IN ('','0') THEN '' WHEN COALESCE(si.`moredetails`->>'$.MultiCode','') = 'true' AND vc.`VCode` IS NOT NULL THEN CONCAT(si.`moredetails`->>'$.VIdx', '✰', vc.`VCode`) WHEN COALESCE(si.`moredetails`->>'$.MultiCode','') = 'true' THEN CONCAT(si.`moredetails`->>'$.VIdx', '✰', COALESCE(si.`moredetails`->>'$.VCode','')) ELSE si.`moredetails`->>'$.VIdx' END";
            const string variantIdSalesFlat = "CASE WHEN NOT JSON_VALID(oi.`moredetails`) OR COALESCE(oi.`moredetails`->>'$.VIdx','0') IN ('','0') THEN '' WHEN COALESCE(oi.`moredetails`->>'$.MultiCode','') = 'true' AND vc.`VCode` IS NOT NULL THEN CONCAT(oi.`moredetails`->>'$.VIdx', '✰', vc.`VCode`) WHEN COALESCE(oi.`moredetails`->>'$.MultiCode','') = 'true' THEN CONCAT(oi.`moredetails`->>'$.VIdx', '✰', COALESCE(oi.`moredetails`->>'$.VCode','')) ELSE oi.`moredetails`->>'$.VIdx' END";

            const string locIdSales = "CASE WHEN JSON_VALID(si.`moredetails`) AND COALESCE(si.`moredetails`->>'$.LocationId','') != '' THEN CONCAT('LC_', si.`moredetails`->>'$.LocationId') ELSE '' END";
            const string locrefLocIdOrderFlat = "CASE WHEN JSON_VALID(oi.`moredetails`) AND COALESCE(oi.`moredetails`->>'$.LocationId','') != '' THEN CONCAT('LC_', oi.`moredetails`->>'$.LocationId') ELSE '' END";
            const string batchNoSales = "CASE WHEN JSON_VALID(si.`moredetails`) THEN COALESCE(si.`moredetails`->>'$.Batch.BatchNo','') ELSE '' END";
            const string batchNoOrder = "CASE WHEN JSON_VALID(oi.`moredetails`) THEN COALESCE(oi.`moredetails`->>'$.Batch.BatchNo','') ELSE '' END";
            const string vidxFlat = "CASE WHEN JSON_VALID(si.`moredetails`) AND COALESCE(si.`moredetails`->>'$.VIdx','0') NOT IN ('','0') THEN si.`moredetails`->>'$.VIdx' ELSE '' END";
            const string locIdSalesFlat = "CASE WHEN JSON_VALID(si.`moredetails`) AND COALESCE(si.`moredetails`->>'$.LocationId','') != '' THEN CONCAT('LC_', si.`moredetails`->>'$.LocationId') ELSE '' END";

            // StockVariantId is preferred over VIdx; a VIdx of '0' counts as none.
            const string instockVariantIdExpr =
                $"CASE WHEN COALESCE(instock.`StockVariantId`,'') != '' THEN instock.`StockVariantId` WHEN COALESCE(instock.`VIdx`,'0') NOT IN ('','0') THEN instock.`VIdx` ELSE '' END";
            // The entry's own LocationId is used when set; otherwise the sale line's location.
            string instockLocIdExpr = $"CASE WHEN COALESCE(instock.`LocationId`,'') != '' THEN {NormalizedLocId("instock.`LocationId`")} " + $"ELSE {locIdSalesFlat} END";
            const string instockPresent = "JSON_VALID(si.`moredetails`) AND JSON_LENGTH(si.`moredetails`->'$.InStock') > 0";
            const string invBagColumns = "ingredient_id VARCHAR(100) PATH '$.ingredient_id', ingredient_qty DECIMAL(18,4) PATH '$.ingredient_qty', " +
                "LocationId VARCHAR(100) PATH '$.LocationId', VIdx VARCHAR(20) PATH '$.VIdx', VCode VARCHAR(100) PATH '$.VCode', " +
                "VName VARCHAR(200) PATH '$.VName', StockVariantId VARCHAR(100) PATH '$.StockVariantId'";
            const string instockTable = "JOIN JSON_TABLE( CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails` ELSE '[]' END, '$.InStock[*]' COLUMNS (" + invBagColumns + ")) AS instock";

            // The empty key goes through Cu like every other key column, so UNION branches and
            // GROUP BY treat '' alike.
            string emptyCol = Cu("''");

            const string invIdExpr = "CASE WHEN JSON_VALID(v.`moredetails`) THEN COALESCE(v.`moredetails`->>'$.invId','') ELSE '' END";
            // An itemvariant row belongs to an inventory row when its invId equals either InvNo or
            // InvId as text.
            string invIdMatch = $"({Cu(invIdExpr)} = {Cu("i.`InvNo`")} OR {Cu(invIdExpr)} = {Cu("CAST(i.`InvId` AS CHAR)")})";
            const string sliceIdExpr = "CASE WHEN JSON_VALID(v.`moredetails`) THEN v.`moredetails`->>'$.SliceId' ELSE NULL END";
            // Variant rows without a SliceId match any batch. With one, it must equal the
            // inventory row's Batch.BatchId.
            string sliceMatch = $"(({sliceIdExpr}) IS NULL OR {Cu(sliceIdExpr)} = {Cu("CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.Batch.BatchId','') ELSE '' END")})";
            const string qtyMainExpr = "((i.`Qty` * CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfMain.Convert','1') ELSE '1' END) + (i.`free` * CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfFree.Convert','1') ELSE '1' END))";
            const string negativeAdjustment = "i.`Mode` = 'StockAdjustment' AND i.`Qty` < 0";
            const string negativeVariantAdjustment = "i.`Mode` = 'StockAdjustment' AND (i.`Qty` < 0 OR vvar.`Qty` < 0)";
            // NESTED PATH yields one vvar row per CodeList entry, each worth one unit. A variant
            // without codes yields one row with ListCode NULL, and its Qty applies.
            const string variantQtyExpr = "(CASE WHEN vvar.`ListCode` IS NOT NULL THEN 1 ELSE vvar.`Qty` END)";
            const string stockByGrnExclude = " AND NOT (JSON_VALID(i.`moredetails`) AND COALESCE(i.`moredetails`->>'$.StockByGrn','') = 'true') ";
            const string variantsTable = "JSON_TABLE( CASE WHEN JSON_VALID(v.`moredetails`) THEN v.`moredetails` ELSE '[]' END, '$.Variants[*]' COLUMNS ( Qty DECIMAL(18,4) PATH '$.Qty', idx INT PATH '$.idx', VariantCode VARCHAR(200) PATH '$.Code', MultiCode BOOLEAN PATH '$.MultiCode', NESTED PATH '$.CodeList[*]' COLUMNS ( ListCode VARCHAR(200) PATH '$.Code' ) ) ) AS vvar";

            const string refNotDeletedSi = " AND COALESCE(si.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(si.`Ref`,'') NOT IN ('delete','delete1') ";
            const string salesBundleFactor = "(CASE WHEN JSON_VALID(si.`moredetails`) THEN COALESCE(si.`moredetails`->>'$.Bundle','1') ELSE '1' END)";
            const string salesMultiPick = "JSON_VALID(si.`moredetails`) AND COALESCE(si.`moredetails`->>'$.MultiCode','') = 'true' AND vc.`VCode` IS NOT NULL";
            const string salesVCodeJoin = "LEFT JOIN JSON_TABLE(CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails` ELSE '[]' END, '$.VCodeList[*]' COLUMNS(`VCode` VARCHAR(200) PATH '$')) AS vc ON TRUE";
            const string porcExpr = "(CASE WHEN JSON_VALID(si.`moredetails`) THEN COALESCE(si.`moredetails`->>'$.porc','') ELSE '' END)";
            // An open order is one that is not deleted, not converted by type or status, with
            // refinvoice empty or 'Edit'.
            const string orderOpenOi = " AND COALESCE(oi.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(oi.`invoicetype`,'') NOT IN ('Converted','ConvertedSales') AND (COALESCE(oi.`refinvoice`,'') = '' OR oi.`refinvoice` = 'Edit') AND (CASE WHEN JSON_VALID(oi.`moredetails`) THEN COALESCE(oi.`moredetails`->>'$.Status','') ELSE '' END) != 'Converted' ";

            // Takes only inventory rows with no matching itemvariant row (v.`id` IS NULL). Rows
            // that have one are counted per variant by sectionMainInQtyVariant, so nothing is
            // counted twice. A negative StockAdjustment becomes a positive StockOut.
            string sectionMainInQty = $"SELECT {Cu("i.`uid`")} AS 'UID', {Cu(locidMain)} AS 'LocId', {Cu(batchNoMain)} AS 'BatchNo', {Cu(vidxMain)} AS 'VariantId', CASE WHEN {negativeAdjustment} THEN 0 ELSE {qtyMainExpr} END AS 'StockIn', CASE WHEN {negativeAdjustment} THEN -{qtyMainExpr} ELSE 0 END AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `inventory` i LEFT OUTER JOIN `itemvariant` v ON {Cu("i.`uid`")} = {Cu("v.`refno`")} AND {Cu("v.`mode`")} = 'inventory' AND {invIdMatch} WHERE i.`Ref` != 'Disable' AND i.`Mode` != 'Damage' AND COALESCE(i.`Mode`,'') != 'Return' AND v.`id` IS NULL {stockByGrnExclude} {b} ";

            // Return rows add their converted quantity, as stored, to StockIn.
            string sectionMainOutQty = $"SELECT {Cu("i.`uid`")} AS 'UID', {Cu(locidMain)} AS 'LocId', {Cu(batchNoMain)} AS 'BatchNo', {Cu(variantIdMainExpr)} AS 'VariantId', {qtyMainExpr} AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `inventory` i WHERE i.`Ref` != 'Disable' AND i.`Mode` = 'Return' AND {purchaseReturnAlreadyReturned} {b} ";

            // Each variant unit of a booked PurchaseReturn lowers StockIn by its quantity, or by 1
            // per listed code.
            string sectionMainOutQtyVariant = $"SELECT {Cu("i.`uid`")} AS `UID`, {Cu(locidMain)} AS `LocId`, {Cu(batchNoMain)} AS `BatchNo`, {Cu(variantIdFlat)} AS `VariantId`, {negVbundleExpr} AS `StockIn`, 0 AS `StockOut`, 0 AS `StockInHold`, 0 AS `StockOutHold` FROM `itemvariant` v JOIN {variantsTable} " +
                $"INNER JOIN `inventory` i ON {Cu("v.`mode`")} = 'PurchaseReturn' AND {Cu("i.`uid`")} = {Cu("v.`refno`")} AND {invIdMatch} AND " +
                $"i.`Ref` != 'Disable' AND i.`Mode` = 'Return' AND {variantJoinBundle} " +
                $"WHERE v.`id` IS NOT NULL {b}";

            // Only receipts flagged GrnStockIn 'true' and not Disabled count; the batch comes from
            // GrnBatchNo, and there is no variant.
            string sectionGoodsReceiptStockIn = $"SELECT {Cu("`uid`")} AS 'UID', {Cu(locidFlat)} AS 'LocId', {Cu("CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.GrnBatchNo','') ELSE '' END")} AS 'BatchNo', {emptyCol} AS 'VariantId', `Qty` AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `goodsreceipt` WHERE JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.GrnStockIn','') = 'true' AND COALESCE(`moredetails`->>'$.Status','') != 'Disabled' {b} ";

            string sectionDamageOut = $"SELECT {Cu("`uid`")} AS 'UID', {Cu(locidFlat)} AS 'LocId', {Cu(batchNoFlat)} AS 'BatchNo', {Cu(vidxFlat0)} AS 'VariantId', 0 AS 'StockIn', (((`Qty` * CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.UnitOfMain.Convert','1') ELSE '1' END) + (`free` * CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.UnitOfFree.Convert','1') ELSE '1' END)) * -1) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `inventory` i WHERE `Ref` != 'Disable' AND `Mode` = 'Damage' {b} ";

            // When the inventory row has a VIdx, only the variant with that idx and code joins;
            // otherwise every variant of the row does. An adjustment counts as StockOut if either
            // the inventory Qty or the variant Qty is negative.
            string sectionMainInQtyVariant = $"SELECT {Cu("i.`uid`")} AS `UID`, {Cu(locidMain)} AS `LocId`, {Cu(batchNoMain)} AS `BatchNo`, {Cu(variantIdItemvariant)} AS `VariantId`, CASE WHEN {negativeVariantAdjustment} THEN 0 ELSE {variantQtyExpr} END AS `StockIn`, CASE WHEN {negativeVariantAdjustment} THEN -{variantQtyExpr} ELSE 0 END AS `StockOut`, 0 AS `StockInHold`, 0 AS `StockOutHold` FROM `itemvariant` v JOIN {variantsTable} " +
                $"INNER JOIN `inventory` i ON {Cu("v.`mode`")} = 'inventory' AND {Cu("i.`uid`")} = {Cu("v.`refno`")} AND {invIdMatch} AND {sliceMatch} AND " +
                $"IF(CAST(CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VIdx','0') ELSE '0' END AS UNSIGNED) != 0, (" +
                $"CAST(CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VIdx','0') ELSE '0' END AS UNSIGNED) = vvar.`idx` AND {Cu("CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VCode','') ELSE '' END")} = {Cu("COALESCE(vvar.`VariantCode`,'')")}), 1 = 1 ) " +
                $"WHERE i.`Ref` != 'Disable' AND i.`Mode` != 'Damage' AND v.`id` IS NOT NULL {b}";

            // Variant rows whose inventory row is gone still produce an (empty) key.
            string sectionVariantWithoutInventory = $"SELECT {Cu("v.`refno`")} AS `UID`, {emptyCol} AS `LocId`, {emptyCol} AS `BatchNo`, {Cu(variantIdItemvariant)} AS `VariantId`, 0 AS `StockIn`, 0 AS `StockOut`, 0 AS `StockInHold`, 0 AS `StockOutHold` FROM `itemvariant` v JOIN {variantsTable} WHERE v.`mode` = 'inventory' AND v.`id` IS NOT NULL AND NOT EXISTS (SELECT 1 FROM `inventory` i WHERE {Cu("i.`uid`")} = {Cu("v.`refno`")} AND {invIdMatch} AND i.`Ref` != 'Disable' AND i.`Mode` != 'Damage')";

            // Purchase orders that are not Disabled or Converted count only as incoming hold, with
            // no location, batch or variant.
            string sectionLpoInHold = $"SELECT {Cu("`uid`")} AS 'UID', {emptyCol} AS 'LocId', {emptyCol} AS 'BatchNo', {emptyCol} AS 'VariantId', 0 AS 'StockIn', 0 AS 'StockOut', `Qty` AS 'StockInHold', 0 AS 'StockOutHold' FROM `lpo` WHERE (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.Status', '') ELSE '' END) NOT IN ('Disabled', 'Converted') {b}";

            // With MultiCode and a VCodeList there is one row per listed code, each worth Bundle ×
            // factor with Qty ignored. Without codes, the LEFT JOIN ... ON TRUE keeps a single row
            // with vc.`VCode` NULL, and Qty × Bundle × factor applies. Example: Qty 3 with 3
            // codes, Bundle 1, factor 1 gives three rows of 1.
            string sectionSale = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSales)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(variantIdSales)} AS `VariantId`, 0 AS 'StockIn', CASE WHEN {salesMultiPick} THEN (si.`Bundle` * {salesBundleFactor}) ELSE (si.`Qty` * si.`Bundle` * {salesBundleFactor}) END AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si {salesVCodeJoin} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` != 'Return' AND {porcExpr} != 'Rental' {refNotDeletedSi} {a} ";

            string sectionSalesReturn = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSales)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(variantIdSales)} AS `VariantId`, CASE WHEN {salesMultiPick} THEN (si.`Bundle` * {salesBundleFactor}) ELSE (si.`Qty` * si.`Bundle` * {salesBundleFactor} * -1) END AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si {salesVCodeJoin} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` = 'Return' AND {porcExpr} != 'Rental' {refNotDeletedSi} {a} ";

            // A rental holds stock out until its RentalReturned flag is 'true'.
            string sectionRentalOutHold = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSales)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(variantIdSales)} AS `VariantId`, 0 AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', CASE WHEN {salesMultiPick} THEN (si.`Bundle` * {salesBundleFactor}) ELSE (si.`Qty` * si.`Bundle` * {salesBundleFactor}) END AS 'StockOutHold' FROM `sales_items` si {salesVCodeJoin} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` != 'Return' AND {porcExpr} = 'Rental' AND (CASE WHEN JSON_VALID(si.`moredetails`) THEN COALESCE(si.`moredetails`->>'$.RentalReturned','false') ELSE 'false' END) != 'true' {refNotDeletedSi} {a} ";

            string sectionRentalReturnInHold = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSales)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(variantIdSales)} AS `VariantId`, 0 AS 'StockIn', 0 AS 'StockOut', CASE WHEN {salesMultiPick} THEN (si.`Bundle` * {salesBundleFactor} * -1) ELSE (si.`Qty` * si.`Bundle` * {salesBundleFactor} * -1) END AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si {salesVCodeJoin} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` = 'Return' AND {porcExpr} = 'Rental' {refNotDeletedSi} {a} ";

            // Each InStock entry consumes ingredient_qty of its ingredient per sold unit. Example:
            // Qty 2, Bundle 1, factor 1, ingredient_qty 0.5 gives StockOut 1.
            string sectionSalesInvBagOut = $"SELECT {Cu("instock.`ingredient_id`")} AS 'UID', {Cu(instockLocIdExpr)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(instockVariantIdExpr)} AS 'VariantId', 0 AS 'StockIn', (si.`Qty` * si.`Bundle` * {salesBundleFactor} * instock.`ingredient_qty`) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si {instockTable} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` != 'Return' AND {instockPresent} {refNotDeletedSi} {a}";

            string sectionSalesReturnInvBagIn = $"SELECT {Cu("instock.`ingredient_id`")} AS 'UID', {Cu(instockLocIdExpr)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(instockVariantIdExpr)} AS 'VariantId', (si.`Qty` * si.`Bundle` * {salesBundleFactor} * instock.`ingredient_qty` * -1) AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si {instockTable} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` = 'Return' AND {instockPresent} {refNotDeletedSi} {a}";

            // Sale lines carrying InStock add the sold item back as StockIn. This balances its
            // StockOut from sectionSale, so only the ingredients drop. Example: Qty 2, Bundle 1,
            // factor 1 gives +2 here and 2 out in sectionSale, a net 0 for the item.
            string sectionSalesProducedIn = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSalesFlat)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(vidxFlat)} AS 'VariantId', (si.`Qty` * si.`Bundle` * {salesBundleFactor}) AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` != 'Return' AND {instockPresent} {refNotDeletedSi} {a}";

            string sectionSalesReturnProducedOut = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSalesFlat)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(vidxFlat)} AS 'VariantId', 0 AS 'StockIn', (si.`Qty` * si.`Bundle` * {salesBundleFactor} * -1) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` = 'Return' AND {instockPresent} {refNotDeletedSi} {a}";

            // Open orders only reserve stock through StockOutHold and never touch StockIn or
            // StockOut.
            string sectionOrderOutHoldQty = $"SELECT {Cu("oi.`ItemID`")} AS 'UID', {Cu(locrefLocIdOrderFlat)} AS 'LocId', {Cu(batchNoOrder)} AS 'BatchNo', {Cu(variantIdSalesFlat)} AS `VariantId`, 0 AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', " +
                "CASE WHEN JSON_VALID(oi.`moredetails`) AND COALESCE(oi.`moredetails`->>'$.MultiCode','') = 'true' AND vc.`VCode` IS NOT NULL THEN (oi.`Bundle` * (CASE WHEN JSON_VALID(oi.`moredetails`) THEN COALESCE(oi.`moredetails`->>'$.Bundle','1') ELSE '1' END)) ELSE (oi.`Qty` * oi.`Bundle` * (CASE WHEN JSON_VALID(oi.`moredetails`) THEN COALESCE(oi.`moredetails`->>'$.Bundle','1') ELSE '1' END)) END AS 'StockOutHold' " +
                $"FROM `orders` oi LEFT JOIN JSON_TABLE(CASE WHEN JSON_VALID(oi.`moredetails`) THEN oi.`moredetails` ELSE '[]' END, '$.VCodeList[*]' COLUMNS(`VCode` VARCHAR(200) PATH '$')) AS vc ON TRUE WHERE oi.`BillStatus` != 'Disable' {orderOpenOi} {a}";

            string sectionOrderInvBagOut = $"SELECT {Cu("instock.`ingredient_id`")} AS 'UID', {Cu(instockLocIdExpr)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(instockVariantIdExpr)} AS 'VariantId', 0 AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', (si.`Qty` * si.`Bundle` * {salesBundleFactor} * instock.`ingredient_qty`) AS 'StockOutHold' FROM `orders` si {instockTable} WHERE si.`BillStatus` != 'Disable' AND {instockPresent} AND COALESCE(si.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(si.`invoicetype`,'') NOT IN ('Converted','ConvertedSales') AND (COALESCE(si.`refinvoice`,'') = '' OR si.`refinvoice` = 'Edit') AND (CASE WHEN JSON_VALID(si.`moredetails`) THEN COALESCE(si.`moredetails`->>'$.Status','') ELSE '' END) != 'Converted' {a}";

            // An empty or missing UoM.Conv counts as 1.
            const string transferQtyExpr = "(`quantity` * CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(NULLIF(`moredetails`->>'$.UoM.Conv',''), 1) ELSE 1 END)";
            const string transferVIdx = "COALESCE(st.`moredetails`->>'$.VIdx','')";
            const string transferVCode = "COALESCE(st.`moredetails`->>'$.VCode','')";
            const string transferMultiCode = "COALESCE(st.`moredetails`->>'$.VMultiCode','')";
            const string transferBatchNo = "CASE WHEN JSON_VALID(st.`moredetails`) THEN COALESCE(st.`moredetails`->>'$.Batch.BatchNo','') ELSE '' END";
            string transferImeiExists = $"EXISTS (SELECT 1 FROM `itemvariant` pimei WHERE {Cu("pimei.`refno`")} = {Cu("st.`uid`")} AND pimei.`mode` = 'inventory' " +
                $"AND JSON_VALID(pimei.`moredetails`) AND JSON_SEARCH(pimei.`moredetails`, 'one', {transferVCode}, NULL, '$.Variants[*].CodeList[*].Code') IS NOT NULL)";
            string transferVariantId = "CASE WHEN NOT JSON_VALID(st.`moredetails`) OR " + transferVIdx + " IN ('','0') THEN '' WHEN " + transferVCode + " != '' AND (" + transferMultiCode + " IN ('true','1') OR " + transferImeiExists + ") THEN CONCAT(" + transferVIdx + ", '✰', " + transferVCode + ") ELSE " + transferVIdx + " END";

            // Paired with sectionStockTransferMeta, which applies the opposite direction at the
            // moredetails LocId. This branch covers only rows with empty locref, at loc_id, where
            // 'main' or empty means the '' location. Example: an 'In' of 5 from main to LocId 3
            // gives +5 StockIn at 'LC_3' and 5 StockOut at ''.
            string sectionStockTransferIn = $"SELECT {Cu("st.`uid`")} AS 'UID', {Cu("IF(COALESCE(st.`loc_id`,'') IN ('','main'), '', CONCAT('LC_',st.`loc_id`))")} AS 'LocId', {Cu(transferBatchNo)} AS 'BatchNo', {Cu(transferVariantId)} AS 'VariantId', IF(st.`inout` = 'Out', {transferQtyExpr}, 0 ) AS 'StockIn', IF(st.`inout` = 'In', {transferQtyExpr}, 0 ) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `stocktransfer` st WHERE st.`status` != 'Disabled' AND st.`locref` = '' {c}";

            string sectionStockTransferMeta = $"SELECT {Cu("st.`uid`")} AS 'UID', {Cu("CASE WHEN JSON_VALID(st.`moredetails`) AND COALESCE(st.`moredetails`->>'$.LocId','') != '' THEN CONCAT('LC_',st.`moredetails`->>'$.LocId') ELSE '' END")} AS 'LocId', {Cu(transferBatchNo)} AS 'BatchNo', {Cu(transferVariantId)} AS 'VariantId', IF(st.`inout` = 'In', {transferQtyExpr}, 0 ) AS 'StockIn', IF(st.`inout` = 'Out', {transferQtyExpr}, 0 ) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `stocktransfer` st WHERE st.`status` != 'Disabled' {c}";

            string preLocIdExpr = NormalizedLocId("CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails`->>'$.LocationId' ELSE NULL END");
            string preVariantIdExpr = StockVariantIdOrVIdx("CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails`->>'$.StockVariantId' ELSE NULL END", "CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails`->>'$.VIdx' ELSE NULL END");
            string pendingPost = PelbeVanItemHelper.PendingPostProductionExcludeSql("si.`moredetails`");
            // A positive TinyPackCount replaces QuantityPre; "+ 0" makes the JSON text numeric.
            const string preStockInExpr = "CASE WHEN JSON_VALID(si.`moredetails`) AND COALESCE(si.`moredetails`->>'$.TinyPackCount', 0) + 0 > 0 THEN (si.`moredetails`->>'$.TinyPackCount') + 0 ELSE si.`QuantityPre` END";

            string sectionPreInQty = $"SELECT {Cu("`ItemIDPre`")} AS 'UID', {Cu(preLocIdExpr)} AS 'LocId', {Cu("CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.BatchNo','') ELSE '' END")} AS 'BatchNo', {Cu(preVariantIdExpr)} AS 'VariantId', {preStockInExpr} AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `preproduction` si " +
 $" WHERE si.`status`!='Disable' {pendingPost} {d}";

            string prePrdLocIdExpr = NormalizedLocId("prePrd.`LocationId`");
            string prePrdVariantIdExpr = StockVariantIdOrVIdx("prePrd.`StockVariantId`", "prePrd.`VIdx`");

            // Ingredient use is QuantityPre times the per-unit qty of each prePrd entry, with no
            // batch.
            string sectionPreOutIngredient = $"SELECT {Cu("prePrd.`uid`")} AS 'UID', {Cu(prePrdLocIdExpr)} AS 'LocId', {emptyCol} AS 'BatchNo', {Cu(prePrdVariantIdExpr)} AS 'VariantId', 0 AS 'StockIn', (si.`QuantityPre` * prePrd.`qty`) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `preproduction` si " +
$"JOIN JSON_TABLE( CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails` ELSE '[]' END, '$.prePrd[*]' COLUMNS (uid VARCHAR(100) PATH '$.uid', qty DECIMAL(18,4) PATH '$.qty', LocationId VARCHAR(100) PATH '$.LocationId', VIdx VARCHAR(20) PATH '$.VIdx', StockVariantId VARCHAR(100) PATH '$.StockVariantId' ) ) AS prePrd " +
$" WHERE si.`status`!='Disable' {pendingPost} {d}";

            string sectionPreByProductIn = $"SELECT {Cu("ByPrd.`uid`")} AS 'UID', {emptyCol} AS 'LocId', {emptyCol} AS 'BatchNo', {emptyCol} AS 'VariantId', (si.`QuantityPre` * ByPrd.`qty`) AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `preproduction` si " +
$"JOIN JSON_TABLE( CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails` ELSE '[]' END, '$.ByPrd[*]' COLUMNS (uid VARCHAR(100) PATH '$.uid', qty DECIMAL(18,4) PATH '$.qty' ) ) AS ByPrd " +
$" WHERE si.`status`!='Disable' {pendingPost} {d}";

            if (withSource)
            {
                // Only StockIn and StockOut are summed in this form, so the hold-only branches and
                // sectionVariantWithoutInventory are left out.
                string src = $"{T(sectionMainInQty, "CASE WHEN i.`Mode` = 'StockAdjustment' THEN 'StockAdjustment' WHEN i.`Mode` = 'OpeningStock' OR COALESCE(i.`SupplierId`,'') = 'OP_1' THEN 'OpeningStock' ELSE 'Purchase' END")} UNION ALL " +
                          $"{T(sectionMainInQtyVariant, "CASE WHEN i.`Mode` = 'StockAdjustment' THEN 'StockAdjustment' WHEN i.`Mode` = 'OpeningStock' OR COALESCE(i.`SupplierId`,'') = 'OP_1' THEN 'OpeningStock' ELSE 'Purchase' END")} UNION ALL " +
                          T(sectionMainOutQty, "'PurchaseReturn'") + " UNION ALL " +
                          T(sectionMainOutQtyVariant, "'PurchaseReturn'") + " UNION ALL " +
                          T(sectionGoodsReceiptStockIn, "'GoodsReceipt'") + " UNION ALL " +
                          T(sectionDamageOut, "'Damage'") + " UNION ALL " +
                          T(sectionSale, "'Sale'") + " UNION ALL " +
                          T(sectionSalesReturn, "'SalesReturn'") + " UNION ALL " +
                          T(sectionSalesInvBagOut, "'Sale'") + " UNION ALL " +
                          T(sectionSalesReturnInvBagIn, "'SalesReturn'") + " UNION ALL " +
                          T(sectionSalesProducedIn, "'Production'") + " UNION ALL " +
                          T(sectionSalesReturnProducedOut, "'Production'") + " UNION ALL " +
                          T(sectionStockTransferIn, "'StockTransfer'") + " UNION ALL " +
                          T(sectionStockTransferMeta, "'StockTransfer'") + " UNION ALL " +
                          T(sectionPreInQty, "'Production'") + " UNION ALL " +
                          T(sectionPreOutIngredient, "'Production'") + " UNION ALL " +
                          T(sectionPreByProductIn, "'Production'") + " ";

                // Src is in the GROUP BY, so each key yields one row per source.
                return
                    $"SELECT COALESCE(`UID`,'') AS `UID`, COALESCE(`LocId`,'') AS `LocId`, " +
                    $"COALESCE(`BatchNo`,'') AS `BatchNo`, COALESCE(`VariantId`,'') AS `VariantId`, `Src`, " +
                    $"COALESCE(SUM(`StockIn`),0) AS `StockIn`, COALESCE(SUM(`StockOut`),0) AS `StockOut` FROM ({src}) x " +
                    $"GROUP BY COALESCE(x.`UID`,''), COALESCE(x.`LocId`,''), COALESCE(x.`BatchNo`,''), COALESCE(x.`VariantId`,''), x.`Src`";
            }

            // UNION ALL keeps identical rows from different branches or lines. UNION would drop
            // them, for example two equal sale lines, and undercount.
            string allSections = $"{sectionMainInQty} UNION ALL {sectionMainOutQty} UNION ALL {sectionMainOutQtyVariant} UNION ALL {sectionGoodsReceiptStockIn} UNION ALL {sectionDamageOut} UNION ALL {sectionMainInQtyVariant} UNION ALL {sectionVariantWithoutInventory} UNION ALL {sectionLpoInHold} UNION ALL {sectionSale} UNION ALL {sectionSalesReturn} UNION ALL {sectionRentalOutHold} UNION ALL {sectionRentalReturnInHold} UNION ALL {sectionSalesInvBagOut} UNION ALL {sectionSalesReturnInvBagIn} UNION ALL {sectionSalesProducedIn} UNION ALL {sectionSalesReturnProducedOut} UNION ALL {sectionOrderOutHoldQty} UNION ALL {sectionOrderInvBagOut} UNION ALL {sectionStockTransferIn} UNION ALL {sectionStockTransferMeta} UNION ALL {sectionPreInQty} UNION ALL {sectionPreOutIngredient}  UNION ALL {sectionPreByProductIn} ";

            // last_updated is fixed when the text is built, from the local clock, and is the same
            // for every row. Grouping on COALESCE merges NULL and '' keys.
            string query = $"SELECT COALESCE(`UID`,'') AS `UID`, COALESCE(`LocId`,'') AS `LocId`, COALESCE(`BatchNo`,'') AS `BatchNo`, COALESCE(`VariantId`,'') AS `VariantId`,  COALESCE(SUM(`StockIn`),0) AS 'StockIn', COALESCE(SUM(`StockOut`),0) AS 'StockOut', COALESCE(SUM(`StockInHold`),0) AS 'StockInHold', COALESCE(SUM(`StockOutHold`),0) AS 'StockOutHold', '{PelbeVanHelper1.TimeToEpoch(DateTime.Now).ToString()}' AS 'last_updated' " +
 $"FROM ({allSections}) x " +
 $"GROUP BY COALESCE(x.`UID`,''), COALESCE(x.`LocId`,''), COALESCE(x.`BatchNo`,''), COALESCE(x.`VariantId`,'')";
            return query;
        }
    }
}

/*
 * Builds a purchase report from the filters in ReportModel.PurchaseSear and fills ReportModel with
 * one row per purchase bill. Each filter first becomes a SQL fragment that is empty when the
 * filter is unset. The fragments are joined into an inner grouped query, whose form depends on the
 * tax type, with an optional UNION ALL part for returns. That query is wrapped in an outer query
 * that numbers rows and joins stored totals and paid amounts. The rows are then streamed, mapped
 * to InventoryReportModel and added, and the footer totals are recalculated or cleared at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.VM.Purchase;

namespace ZendeRix.cs
{
    public class PelbeVanInventoryHelper
    {
        public static async Task LoadPurchaseReport(PurchaseReportVM ReportModel)
        {
            // Each fragment starts empty, so a filter that is not set adds nothing when the
            // fragments are concatenated into every WHERE clause below.
            string range = "";
            string pymnt = "";
            string supp = "";
            string obr = "";
            string billno = "";
            try
            {
                // A supplier list is used only when "all suppliers" is off and the list has
                // entries. Blank entries are dropped. For example, ["S1", "", "S2"] becomes "'S1',
                // 'S2'" after PelbeVanDb.MEs. If every entry is blank, the join is empty and supp
                // stays "".
                if ((!ReportModel.PurchaseSear.AllSupplierSelect) && (ReportModel.PurchaseSear.SelectSupplierList.Count > 0))
                {
                    IEnumerable<string> SupplierId = ReportModel.PurchaseSear.SelectSupplierList.Where(s => !string.IsNullOrWhiteSpace(s)) // remove blanks
                        .Select(s => $"'{PelbeVanDb.MEs(s)}'");
                    string splitedSupplistlist = string.Join(", ", SupplierId);
                    if (!string.IsNullOrEmpty(splitedSupplistlist))
                    {
                        // The same list is tested against four columns: the id and the name on
                        // both the inventory row and the joined supplier row. Either an id or a
                        // name can therefore match.
                        supp = $" AND (i.`SupplierId` IN ({splitedSupplistlist}) OR i.`Supplier` IN ({splitedSupplistlist}) OR s.`SupplierId` IN ({splitedSupplistlist}) OR s.`Supplier` IN ({splitedSupplistlist})) ";
                    }
                }
                else
                {
                    // This branch covers "all suppliers" being on or an empty list. It falls back
                    // to the single Supplier value, tested against the same four columns.
                    if (!(string.IsNullOrEmpty(ReportModel.PurchaseSear.Supplier)))
                    {
                        string ss = PelbeVanDb.MEs(ReportModel.PurchaseSear.Supplier);
                        supp = $" AND (i.`SupplierId` = '{ss}' OR i.`Supplier` = '{ss}' OR s.`SupplierId` = '{ss}' OR s.`Supplier` = '{ss}') ";
                    }
                    else
                        supp = "";
                }
                // The fragment PelbeVanBranchScope.ReportAnd returns for i.`outlet_id` is appended
                // to every WHERE clause along with the other filters.
                obr = PelbeVanBranchScope.ReportAnd("i.`outlet_id`");
                if (!string.IsNullOrEmpty(ReportModel.PurchaseSear.SearchBill))
                {
                    // The bill search is trimmed and must equal BillNo, InvId or InvNo exactly;
                    // partial text does not match.
                    string searchKeyword = PelbeVanDb.MEs(ReportModel.PurchaseSear.SearchBill.Trim());
                    billno = $" AND ((i.`BillNo` = '{searchKeyword}') OR (i.`InvId` = '{searchKeyword}') OR (i.`InvNo` = '{searchKeyword}')) ";
                }
                string costCent = "";
                if (!(string.IsNullOrEmpty(ReportModel.PurchaseSear.CostCentre)))
                {
                    string costCentre = PelbeVanDb.MEs(ReportModel.PurchaseSear.CostCentre);
                    // A missing cost_center key is coalesced to '', so bills without one never
                    // match a non-empty cost centre filter.
                    costCent = $" AND COALESCE(tt.`Moredetails`->>'$.cost_center','') = '" + costCentre + "'";
                }
                // Stock adjustment rows are excluded unless the StockAdjustment flag is true. The
                // same flag also drops the outer WHERE on s.Ref at the end of the query.
                string Stockadjust = $" AND i.`Mode` !='StockAdjustment' ";
                if (ReportModel.PurchaseSear.StockAdjustment == true)
                    Stockadjust = $"";
                // The comparison with "all" ignores case. A null PaymentMethod makes ToLower
                // throw, which lands in the catch below before the list is cleared.
                if (!(ReportModel.PurchaseSear.PaymentMethod.ToLower() == "all"))
                {
                    // The payment filter reads the '$.PayX.ccc' path of the joined moredetails
                    // row.
                    pymnt = " AND COALESCE(tt.MoreDetails->>'$.PayX.ccc') = '" + PelbeVanDb.MEs(ReportModel.PurchaseSear.PaymentMethod) + "' ";
                }
                // With VAT, Tax is a plain number equal to TaxAmt and the supplier GST is selected
                // as TRno. Otherwise Tax is a text split into SGST, CGST and IGST.
                if (ZendeRix.Models.PelbevanPref._govRules.TaxType == "VAT")
                {
                    // GTotal is (price × (qty × CftCalc − free) − itemDiscount) × (1 + Tax/100),
                    // with CftCalc defaulting to 1. Total uses plain qty and ignores free and
                    // CftCalc. For example, price 10, qty 5, free 1, discount 2 and tax 5 give
                    // Total 48 and GTotal 38 + 1.9 = 39.9.
                    range = $"SELECT `Date` AS 'Date',i.`Ref`, i.`InvNo`, i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`, s.`GST` AS 'TRno', " +
                        $"ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total', ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM(((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Cess/100),2)  as 'CessAmt', " +
                        $" ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'Tax', ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+" +
                        $"((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100),2) AS 'GTotal', " +
                        $"`Discount`,sum(itemDiscount)  AS 'Disc',`Additional`,`InvId` AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc') AS 'Payment'\r\n" +
                            $"FROM `inventory` i \r\n" +
                            $"LEFT OUTER JOIN  supplier s ON i.SupplierId = s.SupplierId \r\n" +
                            $"LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\n" +
                            $"LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\n" +
                        $"WHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND  " +
                        $"'{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" +
                        $" AND i.`Mode` != 'Damage' AND `Ref` != 'Disable' \r\n" +
                        costCent + pymnt + supp + obr + billno + Stockadjust +
                        "\r\nAND (`Ref` != 'Return') and (i.`Mode` != 'Return') " +
                        " AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1'" +
                        " GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId` ";
                    // The return part keeps the purchase part's column order because UNION ALL
                    // matches columns by position. It selects only rows whose Ref and Mode are
                    // both 'Return' and negates CessAmt and GTotal. Total, TaxAmt and Tax keep
                    // their sign.
                    if (ReportModel.PurchaseSear.ReturnItems == true)
                    {
                        range = range + $" UNION ALL \r\n" +
                        $"SELECT `Date` AS 'Date',i.`Ref`, i.`InvNo`, i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`, s.`GST` AS 'TRno',ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total',\r\n" +
                        "ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM(((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Cess/100) * -1,2) as 'CessAmt',  ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'Tax',\r\n" +
                        "ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100) * -1 ,2) AS 'GTotal',\r\n" +
                        $"`Discount`,SUM(`itemDiscount`)  AS 'Disc',`Additional`,`InvId` AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc') AS 'Payment'\r\n" +
                                 $"FROM `inventory` i \r\n" +
                                  $"LEFT OUTER JOIN  supplier s ON i.SupplierId = s.SupplierId \r\n" +
                                    $"LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\n" +
                                $"LEFT OUTER JOIN moredetails tt ON i.InvId = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\n" +
                        $"WHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" +
                                $"\r\nAND `BillNo` != 'Damage' AND `Ref` != 'Disable' " +
                        costCent + pymnt + supp + obr + billno + Stockadjust +
                        "\r\nAND (`Ref` = 'Return') AND (i.`Mode` = 'Return') and i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1' " +
                        " GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId` ";
                    }
                }
                else
                {
                    // For intrastate bills, where the Interstate flag is not 'true', half the tax
                    // goes to each of SGST and CGST and IGST is 0. Otherwise the full tax is IGST.
                    // For example, a net of 1000 at 18% gives "SGST : 90  CGST : 90  IGST : 0".
                    // GTotal here uses plain qty with no CftCalc or free, so the earlier example
                    // gives 48 + 2.4 = 50.4.
                    range = $"SELECT `Date` AS 'Date',i.`Ref`, i.`InvNo`,  i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`,\r\n" +
                                $"ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total',\r\n" +
                                $"ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM(((ItemBuyingPrice*(i.Qty))-itemDiscount)*Cess/100),2) AS 'CessAmt'," +
                                $"CONCAT('SGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty))-itemDiscount)*Tax/100)*0.5),2), 0) ,'  CGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true'," +
                                $"ROUND(SUM((((ItemBuyingPrice*(i.Qty))-itemDiscount)*Tax/100)*0.5),2), 0) , '  IGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') = 'true', ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2), 0) )  AS 'Tax'," +
                                $"ROUND(SUM((ItemBuyingPrice*((i.Qty))-itemDiscount)+((ItemBuyingPrice*((i.Qty)))-itemDiscount)*Tax/100) ,2) AS 'GTotal',COALESCE(`Discount`,0) AS 'Discount',SUM(`itemDiscount`)  AS 'Disc'," +
                                $"COALESCE(`Additional`,0) AS 'Additional', COALESCE(`InvId`,0) AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc',0) AS 'Payment'\r\n" +
                                           $"FROM `inventory` i \r\n" +
                                             $"LEFT OUTER JOIN  supplier s ON i.SupplierId = s.SupplierId \r\n" +
                                            $"LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\n" +
                                            $"LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\n" +
                                $"WHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}' AND `BillNo` != 'Damage' AND `Ref` != 'Disable'\r\n" +
                                costCent + pymnt + supp + obr + billno + Stockadjust +
                                $"\r\n AND (`Ref` != 'Return') and (i.`Mode` != 'Return') " +
                                " AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1'" +
                                " GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId` ";
                    // The return part mirrors this branch's columns for the UNION ALL. Its GTotal
                    // uses CftCalc and free, and its GTotal and CessAmt are negated.
                    if (ReportModel.PurchaseSear.ReturnItems == true)
                    {
                        range = range + $" UNION ALL \r\n" +
                                        $"SELECT `Date` AS 'Date',i.`Ref`,i.`InvNo`,  i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`, \r\n" +
                                        $"   ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total',ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM((ItemBuyingPrice*(i.Qty-free))*Cess/100) * -1,2) AS 'CessAmt'," +
                                        $"    CONCAT('SGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0) ,'  CGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true'," +
                                        $"    ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0), '  IGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') = 'true', ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2), 0) )  AS 'Tax'," +
                                        $"    ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100) * -1,2) AS 'GTotal',COALESCE(`Discount`,0) AS 'Discount', SUM(`itemDiscount`) AS 'Disc'," +
                                        $"COALESCE(`Additional`,0) AS 'Additional', COALESCE(`InvId`,0) AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc',0) AS 'Payment'\r\n" +
                                        $"FROM `inventory` i \r\n" +
                                        $"LEFT OUTER JOIN supplier s ON i.SupplierId = s.SupplierId \r\n" +
                                        $"LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\n" +
                                        $"LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\n" +
                                        $"WHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}' AND `BillNo` != 'Damage' AND `Ref` != 'Disable' \r\n" +
                                        costCent + pymnt + supp + obr + billno + Stockadjust +
                                        "\r\nAND (`Ref` = 'Return') and (i.`Mode` = 'Return') AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1' GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId`  ";
                    }
                }

                // The outer query numbers rows through the user variable @a, which the cross join
                // with (SELECT @a:= 0) resets. TotalAmount uses a non-zero stored '$.Total' when
                // present, negated for 'return' rows. Otherwise it is ROUND((GTotal + Shipment +
                // Additional − Roundoff) × −1); for example, 100 + 10 + 5 − 0.4 = 114.6 gives
                // −115. PaymentMethod prefers '$.PayX.ccc' and falls back to '$.ccc'.
                string sqlQuery = " SELECT @a:=@a+1 AS 'serialnumber', `Date` AS 'Date', `Ref` AS 'Ref', s.`InvNo`, `IID` AS 'ID', `Total` AS 'Total', `BillNo` AS 'BillNo', `Supplier` AS 'Supplier', `SupplierId` AS 'SupplierId', \r\n" +
                                    $"`ShopName` AS 'ShopName', `TaxAmt` AS 'TaxAmt',`CessAmt` as 'CessAmt', `Additional` AS 'Additional', `Tax` AS 'Tax', COALESCE(m.moredetails->>'$.Discound', '') AS 'Discount', \r\n" +
                                    $"`Payment` AS 'Payment', `GTotal` AS 'GTotal', if(COALESCE(m.moredetails->>'$.Total', '') != 0,  CASE \r\n        WHEN ref = 'return' THEN \r\n            COALESCE(m.moredetails->>'$.Total', 0) * -1\r\n        ELSE \r\n            COALESCE(m.moredetails->>'$.Total', 0) * 1\r\n    END , ROUND((`GTotal`\r\n+ COALESCE(m.`MoreDetails`->>'$.Shipment',0) + COALESCE(m.`MoreDetails`->>'$.Additional',0)- COALESCE(m.MoreDetails->>'$.Roundoff',0)) * -1)) AS 'TotalAmount', \r\n" +
                                    $"`Disc` AS 'Disc', COALESCE(m.`MoreDetails`->>'$.Shipment',0) AS 'Freight', COALESCE(m.`MoreDetails`->>'$.Additional',0) AS 'AddOn', COALESCE(m.MoreDetails->>'$.Roundoff',0) AS 'Roundoff', \r\n" +
                                    $"IF(COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') != '', COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') , COALESCE(m.`MoreDetails`->>'$.ccc','')) AS 'PaymentMethod', COALESCE(t.PaidAmt, 0) AS 'PaidAmt' ";

                // When returns are included, the moredetails join also accepts 'PurchaseReturn'
                // rows, so return bills can pick up their stored details.
                string additionalClause = ReportModel.PurchaseSear.ReturnItems ? " m.`mode` IN ('PurchaseReturn', 'purchase')" : " m.`mode` = 'purchase'";
                // PaidAmt is the sum of acctransaction amounts of type 'Purchase' per Reference,
                // matched to InvNo, and is 0 when none exist. Rows are ordered by IID and then by
                // Date.
                sqlQuery = $"{sqlQuery} FROM (SELECT @a:= 0) AS a, ({range}) s\r\n" +
                                    $"LEFT OUTER JOIN `moredetails` m ON s.`InvNo` = m.`RefNo` AND m.Table='inventory' AND {additionalClause}\r\n" +
                                    $"LEFT OUTER JOIN (SELECT SUM(`Amount`) AS 'PaidAmt', `Reference`, `Type` FROM acctransaction WHERE `Type`='Purchase' GROUP BY `Reference`, `Type`) t ON t.`Reference` = s.`InvNo`  " +
                                    $" {(ReportModel.PurchaseSear.StockAdjustment ? "" : "WHERE s.Ref != 'Stock Adjustment'")} ORDER BY  s.IID , s.Date ASC ; ";

                // The list is emptied before streaming so that a reload replaces earlier rows
                // instead of adding to them.
                ReportModel.inventoryReportModels.Clear();
                int slno = 1;
                bool rowCount = false;
                // The mapper reads columns by the aliases in sqlQuery, so renaming an alias there
                // breaks this mapping. InvId comes from the alias 'ID', which carries IID from the
                // inner query. TDiscount adds the parsed Discount text to Disc.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync<ZendeRix.Models.Sealed.PurchaseClasses.InvoiceReportRow>(
                    sqlQuery,
                    r => new ZendeRix.Models.Sealed.PurchaseClasses.InvoiceReportRow
                    {
                        Additional = r.GetDouble("Additional"),
                        AddOn = r["AddOn"].ToString() ?? "",
                        BillNo = r["BillNo"].ToString() ?? "",
                        Date = r.GetDateTime("Date"),
                        Disc = r.GetDouble("Disc"),
                        Discount = r["Discount"].ToString() ?? "",
                        Freight = r["Freight"].ToString() ?? "",
                        GTotal = r.GetDouble("GTotal"),
                        InvId = r.GetInt32("ID"),
                        InvNo = r["InvNo"].ToString() ?? "",
                        PaidAmt = r.GetDouble("PaidAmt"),
                        Payment = r["Payment"].ToString() ?? "",
                        PaymentMethod = r["PaymentMethod"].ToString() ?? "",
                        Reference = r["Ref"].ToString() ?? "",
                        Roundoff = r["Roundoff"].ToString() ?? "",
                        ShopName = r["ShopName"].ToString() ?? "",
                        Supplier = r["Supplier"].ToString() ?? "",
                        SupplierId = r["SupplierId"].ToString() ?? "",
                        Tax = r["Tax"].ToString() ?? "",
                        TaxAmt = r.GetDouble("TaxAmt"),
                        CessAmt = r.GetDouble("CessAmt"),
                        Total = r.GetDouble("Total"),
                        TotalAmount = r.GetDouble("TotalAmount"),
                        TDiscount = (ZendeRixHelper.ToDouble(r["Discount"].ToString() ?? "0.0") + r.GetDouble("Disc"))
                    }
                ))
                {
                    // This records that at least one row came back, which decides below between
                    // recalculating totals and resetting the footer.
                    rowCount = true;
                    var InvReportTemp = new Models.InventoryReportModel();
                    InvReportTemp.Additional = ZendeRixHelper.ToDouble(row.Additional.ToString() ?? "0.0");
                    InvReportTemp.AddOn = ZendeRixHelper.ToDouble(row.AddOn?.ToString() ?? "0.0");
                    InvReportTemp.BillNo = row.BillNo?.ToString() ?? String.Empty;
                    // The date is formatted and parsed back; "0001-01-01" is only the fallback
                    // text for the parse.
                    InvReportTemp.Date = DateTime.Parse(row.Date.ToString() ?? "0001-01-01");
                    InvReportTemp.Disc = ZendeRixHelper.ToDouble(row.Disc.ToString() ?? "0.0");
                    InvReportTemp.Discount = ZendeRixHelper.ToDouble(row.Discount?.ToString() ?? "0.0");
                    InvReportTemp.Freight = ZendeRixHelper.ToDouble(row.Freight?.ToString() ?? "0.0");
                    InvReportTemp.GTotal = ZendeRixHelper.ToDouble(row.GTotal.ToString() ?? "0.0");
                    InvReportTemp.InvId = row.InvId.ToString() ?? String.Empty;
                    InvReportTemp.InvNo = row.InvNo?.ToString() ?? String.Empty;
                    InvReportTemp.PaidAmt = ZendeRixHelper.ToDouble(row.PaidAmt.ToString() ?? "0.0");
                    InvReportTemp.Payment = row.Payment?.ToString() ?? String.Empty;
                    InvReportTemp.PaymentMethod = row.PaymentMethod?.ToString() ?? String.Empty;
                    InvReportTemp.Reference = row.Reference?.ToString() ?? String.Empty;
                    // Return rows show "Return" as their payment method, replacing the value set
                    // just above.
                    if (row.Reference?.ToString() == "Return")
                    {
                        InvReportTemp.PaymentMethod = "Return";
                    }
                    InvReportTemp.Roundoff = ZendeRixHelper.ToDouble(row.Roundoff?.ToString() ?? "0.0");
                    // Serial numbers start at 1 in stream order. The query's serialnumber column
                    // is not read.
                    InvReportTemp.SlNo = slno++;
                    InvReportTemp.ShopName = row.ShopName?.ToString() ?? String.Empty;
                    InvReportTemp.Supplier = row.Supplier?.ToString() ?? String.Empty;
                    InvReportTemp.SupplierId = row.SupplierId?.ToString() ?? String.Empty;
                    // GST is fetched with a separate query for each row, keyed by SupplierId and
                    // awaited inside the loop, so each row costs one extra database round trip.
                    InvReportTemp.GST = await PelbeVanDb.MySQLStringAsync("SELECT GST FROM supplier WHERE `SupplierId` = '" + PelbeVanDb.MEs(InvReportTemp.SupplierId) + "'");
                    InvReportTemp.Tax = row.Tax?.ToString() ?? String.Empty;
                    InvReportTemp.TaxAmt = ZendeRixHelper.ToDouble(row.TaxAmt.ToString() ?? "0.0");
                    InvReportTemp.CessAmt = ZendeRixHelper.ToDouble(row.CessAmt.ToString() ?? "0.0");
                    InvReportTemp.Total = ZendeRixHelper.ToDouble(row.Total.ToString() ?? "0.0");
                    InvReportTemp.TotalAmount = ZendeRixHelper.ToDouble(row.TotalAmount.ToString() ?? "0.0");
                    InvReportTemp.TDiscount = (ZendeRixHelper.ToDouble(row.Discount?.ToString() ?? "0.0") + ZendeRixHelper.ToDouble(row.Disc.ToString() ?? "0.0"));
                    if (!(ReportModel.inventoryReportModels.Any(x => x.InvId == row.InvNo?.ToString())))
                        ReportModel.AddInventoryReport(InvReportTemp);
                }
                // Totals are recalculated only when rows arrived. With none, the list is cleared
                // again and RefreshFooter is called instead of OnChangeTotalCalculation.
                if (rowCount == true)
                {
                    ReportModel.OnChangeTotalCalculation();
                }
                else
                {
                    ReportModel.inventoryReportModels.Clear();
                    ReportModel.RefreshFooter();
                }
            }
            catch (Exception ex)
            {
                // Any exception, from building the query, streaming or parsing, is passed as its
                // message to MessageBox2's Debug and is not rethrown. The awaiting caller
                // completes normally, and rows added before the failure stay in the list.
                MessageBox2.GetService().Debug(ex.Message, "");
            }
        }
    }
}

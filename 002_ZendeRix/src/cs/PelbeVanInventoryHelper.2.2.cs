/*
 * Builds one MySQL purchase-report query from the filters in a PurchaseReportVM and streams its
 * rows into the view model's report list. Each optional filter (supplier, bill search, cost
 * centre, stock adjustment, payment method) becomes an SQL fragment first. The fragments are
 * spliced into an inner query grouped per bill, in either a VAT form or an SGST/CGST/IGST form,
 * with return rows optionally added by UNION ALL. An outer query wraps it with a serial number,
 * moredetails JSON values and paid amounts. Each streamed row is mapped to InvoiceReportRow,
 * converted to InventoryReportModel, and then the view model's totals or footer are refreshed.
 */
using MySqlConnector;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using System;
using System.Linq;
using System.Threading.Tasks;
using InvoiceReportRow = ZendeRix.Models.Sealed.PurchaseClasses.InvoiceReportRow;

namespace ZendeRix.cs
{
    /// <summary>
    /// Stateless holder for the static report loader; it keeps no fields, so each call works only
    /// through the view model it is given.
    /// </summary>
    public class PelbeVanInventoryHelper
    {
       
        /// <summary>
        /// Reads its filters from ReportModel.PurchaseSear and writes results into
        /// ReportModel.inventoryReportModels. It returns nothing, and every exception is caught and
        /// sent to the debug message service rather than passed to the caller.
        /// </summary>
        public static async Task LoadPurchaseReport(PurchaseReportVM ReportModel)
        {
            // Every fragment starts empty, so a filter that is not set adds nothing when
            // interpolated into the query text.
            string suppliers = "";
            string paymentMethod = "";
            string supplierList = "";
            string searchBill = "";
            string costCenter = "";
            string withoutOpening = "";

            try
            {
                // Supplier filtering applies only when "all suppliers" is off and at least one id
                // is selected. Each id is turned into a string, escaped and single-quoted, so ids
                // 5 and 7 give " AND i.`SupplierId` IN ('5', '7') ".
                if (!ReportModel.PurchaseSear.AllSupplierSelect && ReportModel.PurchaseSear.SelectSupplierList.Count > 0)
                {
                    string selsuppliers = string.Join(", ", ReportModel.PurchaseSear.SelectSupplierList
                        .Cast<object>()
                        .Select(id => "'" + MySqlHelper.EscapeString(Convert.ToString(id) ?? string.Empty) + "'"));
                    supplierList = $" AND i.`SupplierId` IN ({selsuppliers}) ";
                }
                else
                {
                    // An empty selection with AllSupplierSelect off also lands here, which gives
                    // no supplier restriction instead of an empty IN () list.
                    supplierList = "";
                }

                // The search text must equal the bill number, the inventory id or the invoice
                // number exactly; no partial match is done.
                if (!string.IsNullOrEmpty(ReportModel.PurchaseSear.SearchBill))
                {
                    string searchText = MySqlHelper.EscapeString(ReportModel.PurchaseSear.SearchBill);
                    searchBill = $" AND ((i.`BillNo` = '{searchText}') OR (i.`InvId` = '{searchText}') OR (i.`InvNo` = '{searchText}')) ";
                }
                costCenter = "";
                if(!string.IsNullOrEmpty( ReportModel.PurchaseSear.CostCentre))
                {
                    string searchcc = MySqlHelper.EscapeString(ReportModel.PurchaseSear.CostCentre);
                    // The cost centre is read from the JSON path $.cost_center of the joined
                    // moredetails row, and a missing path compares as an empty string.
                    costCenter = " AND COALESCE(tt.`Moredetails`->>'$.cost_center','') = '" + searchcc + "'";
                
                }

                // Rows with Mode 'StockAdjustment' are excluded by default. Setting the
                // StockAdjustment flag to true clears this condition so those rows are included.
                withoutOpening = $" AND i.`Mode` !='StockAdjustment' ";


                if (ReportModel.PurchaseSear.StockAdjustment == true)
                {
                    withoutOpening = "";
                }

                // The payment method is compared with "all" without regard to case. A null
                // PaymentMethod throws at ToLower and ends in the catch block.
                if (ReportModel.PurchaseSear.PaymentMethod.ToLower() != "all")
                {
                    paymentMethod = " AND COALESCE(tt.MoreDetails->>'$.PayX.ccc') = '" + MySqlHelper.EscapeString(ReportModel.PurchaseSear.PaymentMethod) + "' ";
                }

                // In the VAT form, the Tax column is a plain number and TRno comes from the
                // supplier's GST column. In the other form, Tax is a text breakdown of SGST, CGST
                // and IGST.
                if (PelbevanPref._govRules.TaxType == "VAT")
                {
                    
                    // Rows are grouped by InvNo, BillNo, Date and SupplierId, so each result row
                    // is one bill. GTotal multiplies Qty by Dimen.CftCalc (default 1) and
                    // subtracts free before adding tax. For example, price 10, Qty 3, free 1,
                    // itemDiscount 2 and Tax 5 give 10*(3-1)-2 = 18, plus 0.9 tax, so 18.9. The
                    // date range runs from DateFrom at 00:00:00 to the last second of DateTo.
                    suppliers = $"SELECT `Date` AS 'Date',i.`Ref`, i.`InvNo`, i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`, s.`GST` AS 'TRno', " +
                            $"ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total', ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM(((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Cess/100),2)  as 'CessAmt', " +
                            $" ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'Tax', " +
                            $"ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100),2) AS 'GTotal', " +
                            $"`Discount`,sum(itemDiscount)  AS 'Disc',`Additional`,`InvId` AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc') AS 'Payment'\r\n                            FROM `inventory` i \r\n                            LEFT OUTER JOIN  supplier s ON i.SupplierId = s.SupplierId \r\n                            LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\n                            LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\n" +
                            $"WHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND  '{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}' AND i.`Mode` != 'Damage' AND `Ref` != 'Disable' \r\n" +
                            $"{costCenter}{paymentMethod}{supplierList}{searchBill}{withoutOpening}" +
                            $"\r\nAND (`Ref` != 'Return') and (i.`Mode` != 'Return') AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1' GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId` ";

                    // Return rows are appended with UNION ALL, so the column list and order must
                    // match the first SELECT exactly. CessAmt and GTotal are multiplied by -1 so
                    // returns reduce the grand total, while Total and TaxAmt stay positive.
                    if (ReportModel.PurchaseSear.ReturnItems == true)
                    {
                        suppliers += $" UNION ALL \r\n                        SELECT `Date` AS 'Date',i.`Ref`, i.`InvNo`, i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`, s.`GST` AS 'TRno',ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total',\r\nROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM(((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Cess/100) * -1,2) as 'CessAmt',  ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'Tax',\r\nROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100) * -1 ,2) AS 'GTotal',\r\n`Discount`,SUM(`itemDiscount`)  AS 'Disc',`Additional`,`InvId` AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc') AS 'Payment'\r\n                            FROM `inventory` i \r\n                            LEFT OUTER JOIN  supplier s ON i.SupplierId = s.SupplierId \r\n                            LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\nLEFT OUTER JOIN moredetails tt ON i.InvId = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\nWHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}'\r\nAND `BillNo` != 'Damage' AND `Ref` != 'Disable' {costCenter}{paymentMethod}{supplierList}{searchBill}{withoutOpening}" +
                            $"\r\nAND (`Ref` = 'Return') AND (i.`Mode` = 'Return') and i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1'   GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId` ";
                    }
                }
                else
                {
                    // The interstate flag comes from $.ShipmentX.Interstate and defaults to
                    // 'false'. When the flag is not 'true', the tax is split in half into SGST and
                    // CGST and IGST is 0. So a tax of 18 reads "SGST : 9  CGST : 9  IGST : 0", and
                    // an interstate bill shows the whole 18 as IGST. Nullable columns are
                    // coalesced to 0 here.
                    suppliers = $"SELECT `Date` AS 'Date',i.`Ref`, i.`InvNo`,  i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`,\r\nROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total',\r\nROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM(((ItemBuyingPrice*(i.Qty))-itemDiscount)*Cess/100),2) AS 'CessAmt',\r\nCONCAT('SGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty))-itemDiscount)*Tax/100)*0.5),2), 0) ,'  CGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',\r\nROUND(SUM((((ItemBuyingPrice*(i.Qty))-itemDiscount)*Tax/100)*0.5),2), 0) , '  IGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') = 'true', ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2), 0) )  AS 'Tax',\r\nROUND(SUM((ItemBuyingPrice*((i.Qty))-itemDiscount)+((ItemBuyingPrice*((i.Qty)))-itemDiscount)*Tax/100) ,2) AS 'GTotal',COALESCE(`Discount`,0) AS 'Discount',SUM(`itemDiscount`)  AS 'Disc',\r\n                        COALESCE(`Additional`,0) AS 'Additional', COALESCE(`InvId`,0) AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc',0) AS 'Payment'\r\n                            FROM `inventory` i \r\n                            LEFT OUTER JOIN  supplier s ON i.SupplierId = s.SupplierId \r\n                            LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\n                            LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\n" +
                            $"WHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}' AND `BillNo` != 'Damage' AND `Ref` != 'Disable'\r\n" +
                            $"{costCenter}{paymentMethod}{supplierList}{searchBill}{withoutOpening}" +
                            $"\r\n AND (`Ref` != 'Return') and (i.`Mode` != 'Return')  AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1' GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId` ";

                    // These return rows use the same selection rules as the VAT branch: Ref and
                    // Mode both 'Return', with CessAmt and GTotal negated.
                    if (ReportModel.PurchaseSear.ReturnItems == true)
                    {
                        suppliers += $" UNION ALL \r\n                            SELECT `Date` AS 'Date',i.`Ref`,i.`InvNo`,  i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`, \r\n                               ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total',ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM((ItemBuyingPrice*(i.Qty-free))*Cess/100) * -1,2) AS 'CessAmt',\r\n                                CONCAT('SGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0) ,'  CGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',\r\n                                ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0), '  IGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') = 'true', ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2), 0) )  AS 'Tax',\r\n                                ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100) * -1,2) AS 'GTotal',COALESCE(`Discount`,0) AS 'Discount', SUM(`itemDiscount`) AS 'Disc',\r\n                                COALESCE(`Additional`,0) AS 'Additional', COALESCE(`InvId`,0) AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc',0) AS 'Payment'\r\n                                FROM `inventory` i \r\n                                LEFT OUTER JOIN supplier s ON i.SupplierId = s.SupplierId \r\n                                LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\nLEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\nWHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}' AND `BillNo` != 'Damage' AND `Ref` != 'Disable' \r\n" +
                            $"{costCenter}{paymentMethod}{supplierList}{searchBill}{withoutOpening}" +
                            $"\r\nAND (`Ref` = 'Return') and (i.`Mode` = 'Return') AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1' GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId`  ";
                    }
                }

                // @a is set to 0 by the (SELECT @a:= 0) term in the FROM clause and goes up by one
                // per output row. The row mapping below does not read serialnumber; SlNo comes
                // from the C# counter instead.
                string select = " SELECT @a:=@a+1 AS 'serialnumber', `Date` AS 'Date', `Ref` AS 'Ref', s.`InvNo`, `IID` AS 'ID', `Total` AS 'Total', `BillNo` AS 'BillNo', `Supplier` AS 'Supplier', `SupplierId` AS 'SupplierId', \r\n";
                select += "`ShopName` AS 'ShopName', `TaxAmt` AS 'TaxAmt',`CessAmt` as 'CessAmt', `Additional` AS 'Additional', `Tax` AS 'Tax', COALESCE(m.moredetails->>'$.Discound', '') AS 'Discount', \r\n";
                // TotalAmount uses moredetails $.Total when it is non-zero and negates it for
                // return rows, so a stored 250 becomes -250. Otherwise it rounds GTotal plus
                // Shipment plus Additional minus Roundoff and multiplies the result by -1.
                select += "`Payment` AS 'Payment', `GTotal` AS 'GTotal', if(COALESCE(m.moredetails->>'$.Total', '') != 0,  CASE \r\n        WHEN ref = 'return' THEN \r\n            COALESCE(m.moredetails->>'$.Total', 0) * -1\r\n        ELSE \r\n            COALESCE(m.moredetails->>'$.Total', 0) * 1\r\n    END , ROUND((`GTotal`\r\n+ COALESCE(m.`MoreDetails`->>'$.Shipment',0) + COALESCE(m.`MoreDetails`->>'$.Additional',0)- COALESCE(m.MoreDetails->>'$.Roundoff',0)) * -1)) AS 'TotalAmount', \r\n";
                // PaymentMethod takes $.PayX.ccc if it is non-empty and falls back to $.ccc. Paid
                // amounts are summed per Reference in the subquery before the join, so an invoice
                // with several payments still yields one report row, and PaidAmt is 0 when there
                // are none.
                select += "`Disc` AS 'Disc', COALESCE(m.`MoreDetails`->>'$.Shipment',0) AS 'Freight', COALESCE(m.`MoreDetails`->>'$.Additional',0) AS 'AddOn', COALESCE(m.MoreDetails->>'$.Roundoff',0) AS 'Roundoff', \r\nIF(COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') != '', COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') , COALESCE(m.`MoreDetails`->>'$.ccc','')) AS 'PaymentMethod', COALESCE(t.PaidAmt, 0) AS 'PaidAmt' ";

                // When returns are included, the outer moredetails join accepts both
                // 'PurchaseReturn' and 'purchase' modes, so return bills can pick up their stored
                // totals.
                string mode = ReportModel.PurchaseSear.ReturnItems == true ? $" m.`mode` IN ('PurchaseReturn', 'purchase')" : $" m.`mode` = 'purchase'";

                // The inner query becomes derived table s. Results are ordered by IID and then
                // Date, which is also the order in which SlNo numbers are handed out.
                string maincash = $"{select} FROM (SELECT @a:= 0) AS a, ({suppliers}) s\r\n" +
                    $"                    LEFT OUTER JOIN `moredetails` m ON s.`InvNo` = m.`RefNo` AND m.Table='inventory' AND {mode}\r\n" +
                    $"                    LEFT OUTER JOIN (SELECT SUM(`Amount`) AS 'PaidAmt', `Reference`, `Type` FROM acctransaction WHERE `Type`='Purchase' GROUP BY `Reference`, `Type`) t ON t.`Reference` = s.`InvNo`  WHERE s.Ref != 'Stock Adjustment' ORDER BY  s.IID , s.Date ASC ; ";

                // Existing entries are cleared before streaming, so a reload replaces the list
                // instead of adding to it.
                ReportModel.inventoryReportModels.Clear();
                // slno goes up for every streamed row, including rows the duplicate check below
                // skips, so visible numbers can have gaps.
                int slno = 1;
                // Records whether the query returned any row at all; this decides between the
                // totals path and the footer path at the end.
                bool rowCount = false;

                // Each reader row is mapped as it arrives. Numeric columns use typed getters,
                // while the JSON-derived values (AddOn, Freight, Roundoff, Discount) are kept as
                // text. TDiscount adds the parsed Discount text to the summed item discount Disc.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(maincash, r => new InvoiceReportRow
                {
                    Additional = r.GetDouble("Additional"),
                    AddOn = r["AddOn"].ToString(),
                    BillNo = r["BillNo"].ToString(),
                    Date = r.GetDateTime("Date"),
                    Disc = r.GetDouble("Disc"),
                    Discount = r["Discount"].ToString(),
                    Freight = r["Freight"].ToString(),
                    GTotal = r.GetDouble("GTotal"),
                    InvId = r.GetInt32("ID"),
                    InvNo = r["InvNo"].ToString(),
                    PaidAmt = r.GetDouble("PaidAmt"),
                    Payment = r["Payment"].ToString(),
                    PaymentMethod = r["PaymentMethod"].ToString(),
                    Reference = r["Ref"].ToString(),
                    Roundoff = r["Roundoff"].ToString(),
                    ShopName = r["ShopName"].ToString(),
                    Supplier = r["Supplier"].ToString(),
                    SupplierId = r["SupplierId"].ToString(),
                    Tax = r["Tax"].ToString(),
                    TaxAmt = r.GetDouble("TaxAmt"),
                    CessAmt = r.GetDouble("CessAmt"),
                    Total = r.GetDouble("Total"),
                    TotalAmount = r.GetDouble("TotalAmount"),
                    TDiscount = ZendeRixHelper.ToDouble(r["Discount"].ToString()) + r.GetDouble("Disc")
                }))
                {
                    rowCount = true;

                    InventoryReportModel InvReportTemp = new InventoryReportModel
                    {
                        Additional = ZendeRixHelper.ToDouble(row.Additional.ToString() ?? "0.0"),
                        AddOn = ZendeRixHelper.ToDouble(row.AddOn?.ToString() ?? "0.0"),
                        BillNo = row.BillNo?.ToString() ?? string.Empty,
                        Date = DateTime.Parse(row.Date.ToString() ?? "0001-01-01"),
                        Disc = ZendeRixHelper.ToDouble(row.Disc.ToString() ?? "0.0"),
                        Discount = ZendeRixHelper.ToDouble(row.Discount?.ToString() ?? "0.0"),
                        Freight = ZendeRixHelper.ToDouble(row.Freight?.ToString() ?? "0.0"),
                        GTotal = ZendeRixHelper.ToDouble(row.GTotal.ToString() ?? "0.0"),
                        InvId = row.InvId.ToString() ?? string.Empty,
                        InvNo = row.InvNo?.ToString() ?? string.Empty,
                        PaidAmt = ZendeRixHelper.ToDouble(row.PaidAmt.ToString() ?? "0.0"),
                        Payment = row.Payment?.ToString() ?? string.Empty,
                        PaymentMethod = row.PaymentMethod?.ToString() ?? string.Empty,
                        Reference = row.Reference?.ToString() ?? string.Empty,
                        Roundoff = ZendeRixHelper.ToDouble(row.Roundoff?.ToString() ?? "0.0"),
                        SlNo = slno++,
                        ShopName = row.ShopName?.ToString() ?? string.Empty,
                        Supplier = row.Supplier?.ToString() ?? string.Empty,
                        SupplierId = row.SupplierId?.ToString() ?? string.Empty,
                        GST = await PelbeVanDb.MySQLStringAsync("SELECT GST FROM supplier WHERE `SupplierId` = '" + MySqlHelper.EscapeString(row.SupplierId?.ToString() ?? string.Empty) + "'"),
                        Tax = row.Tax?.ToString() ?? string.Empty,
                        TaxAmt = ZendeRixHelper.ToDouble(row.TaxAmt.ToString() ?? "0.0"),
                        CessAmt = ZendeRixHelper.ToDouble(row.CessAmt.ToString() ?? "0.0"),
                        Total = ZendeRixHelper.ToDouble(row.Total.ToString() ?? "0.0"),
                        TotalAmount = ZendeRixHelper.ToDouble(row.TotalAmount.ToString() ?? "0.0"),
                        TDiscount = ZendeRixHelper.ToDouble(row.Discount?.ToString() ?? "0.0") + ZendeRixHelper.ToDouble(row.Disc.ToString() ?? "0.0")
                    };

                    // Return rows show "Return" as their payment method in place of the stored
                    // value; the match is exact and case-sensitive.
                    if (row.Reference?.ToString() == "Return")
                    {
                        InvReportTemp.PaymentMethod = "Return";
                    }

                    // A row is added only when no existing entry has an InvId equal to this row's
                    // InvNo. Adding goes through the view model's AddInventoryReport rather than
                    // straight into the list.
                    if (!ReportModel.inventoryReportModels.Any(x => x.InvId == row.InvNo?.ToString()))
                    {
                        ReportModel.AddInventoryReport(InvReportTemp);
                    }
                }

                // With at least one row, the totals are recalculated and the method returns early,
                // which skips the footer refresh below.
                if (rowCount)
                {
                    ReportModel.OnChangeTotalCalculation();
                    return;
                }

                // With no rows, the list is cleared again and the footer is refreshed in place of
                // a totals recalculation.
                ReportModel.inventoryReportModels.Clear();
                ReportModel.RefreshFooter();
            }
            catch (Exception ex)
            {
                // Only the exception message is passed on. Because the list is cleared before
                // streaming, a failure partway through leaves whatever rows were already added.
                MessageBox2.GetService().Debug(ex.Message);
            }
        }
    }
}

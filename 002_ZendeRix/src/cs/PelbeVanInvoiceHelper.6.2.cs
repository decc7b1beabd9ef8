/*
 * Static helpers that load invoices and orders from MySQL into an InvoiceMainDatas holder, build
 * reprint and check-in lists, save split orders, set the GST supply type and interstate flag, and
 * email an invoice as a PDF. LoadInvoiceSingle first reads the invoice-level moredetails JSON
 * (shipment, order, payment) and then streams item rows. It takes header fields from the first row
 * and passes a ShallowCopy of the reused _InvoiceData scratch record to AddData for each row.
 * LoadChekinHIstory calls LoadInvoiceSingle once per booking slot on one shared holder and keeps a
 * DeepCopy after each call. SetSupplyType calls SelInterState for B2B customers and ends with
 * inputchenge so totals are recalculated.
 */
using System.Linq;
using ClosedXML.Excel;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.FrontEnd;
using ZendeRix.Helpers;
using ZendeRix.Interfaces;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.Services;
using ZendeRix.Singletons;
using ZendeRix.VM.SalesViewModels;
using ZendeRix.VM.Services;
using SkiaSharp;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        
        /// <summary>
        /// Fills only Shipmentx, Orderx and invPay from the moredetails row for this table and
        /// reference; no item rows are read. The holder is reset with Dispose first, so if no valid
        /// JSON comes back these stay as Dispose left them. Exceptions are reported through Debug
        /// and are not rethrown.
        /// </summary>
        public static async Task LoadBookingHistory(InvoiceMainDatas InvoiceDtx, string _invno, string table, string _billmodx)
        {
            try
            {
                InvoiceDtx.Dispose();
                // Null arguments become empty strings before escaping, so the query then matches a
                // RefNo or Table of ''.
                var _invoiceno = MySqlConnector.MySqlHelper.EscapeString(_invno ?? "");
                var tableSql = MySqlConnector.MySqlHelper.EscapeString(table ?? "");

                string cond = "";

                // With no bill mode there is no mode filter; with one, rows whose mode equals it
                // or is 'TabBill' both match.
                if (!string.IsNullOrEmpty(_billmodx))
                {
                    var billmodSql = MySqlConnector.MySqlHelper.EscapeString(_billmodx);
                    cond = " AND (`mode` = '" + billmodSql + "'  or `mode` = 'TabBill') ";
                }

                var MoreDetails2 = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + tableSql + "' and `RefNo`='" + _invoiceno + "' " + cond + " ;");


                // An empty or non-JSON result skips the assignments, so the holder keeps its
                // post-Dispose state.
                if (ZendeRixHelper.IsValidJson(MoreDetails2))
                {
                    // A JSON null deserializes to null, and then a fresh InvMoreDetails is used so
                    // the property reads below still have an object.
                    var des = Newtonsoft.Json.JsonConvert.DeserializeObject<InvMoreDetails>(MoreDetails2) ?? new InvMoreDetails();

                    InvoiceDtx.Shipmentx = des.Shipmentx.ShallowCopy();
                    InvoiceDtx.Orderx = des.Orderx.ShallowCopy();
                    InvoiceDtx.invPay = des.PayX.ShallowCopy();
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug($"{ex.Message}");
            }
        }
        /// <summary>
        /// Resets the holder, then runs two queries: the moredetails JSON for header data and the
        /// item rows of the named table. The item rows are filtered by invoice number and, when a
        /// type is given, by type. Any exception stops the load, is shown with ShowE and is not
        /// rethrown, so the holder may be only partly filled.
        /// </summary>
        public static async Task LoadInvoiceSingle(InvoiceMainDatas _InvoiceDtx, string invoiceno, string invoicetype, string table )
        {
            try
            {
                _InvoiceDtx.Dispose();
                string cond = "";
                string cond2 = "";
                var invnoSql = MySqlConnector.MySqlHelper.EscapeString(invoiceno ?? "");
                var tableSql = MySqlConnector.MySqlHelper.EscapeString(table ?? "");
                // The table name goes in as a backticked identifier, so backticks are doubled
                // rather than string-escaped; tableSql is used only where the name is compared as
                // a string value.
                var tableIdent = (table ?? "").Replace("`", "``");

                if (!string.IsNullOrEmpty(invoicetype))
                {
                    var typeSql = MySqlConnector.MySqlHelper.EscapeString(invoicetype);
                    cond = " AND (`mode` = '" + typeSql + "'  or `mode` = 'TabBill') ";
                    // Example: invoicetype "SalesOrder" matches item rows typed SalesOrder,
                    // TabBill or Converted, and drops rows whose refinvoice is 'delete' or
                    // 'delete1'; moredetails accepts only SalesOrder or TabBill.
                    cond2 = " AND (`invoicetype` = '" + typeSql + "' or `invoicetype` = 'TabBill' or `invoicetype` = 'Converted') AND refinvoice NOT IN ('delete1','delete') ";
                }

                // Datef is selected but never read; the row mapping below reads the raw Date
                // column.
                var sqx2 = "SELECT *, date_format(Date,'%Y-%m-%d') as 'Datef' FROM `" + tableIdent + "` WHERE `InvoiceNo`='" + invnoSql + "' " + cond2 + "  ";

                var MoreDetails2 = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + tableSql + "' and `RefNo`='" + invnoSql + "' " + cond + " ;");


                if (ZendeRixHelper.IsValidJson(MoreDetails2))
                {
                    var des = Newtonsoft.Json.JsonConvert.DeserializeObject<InvMoreDetails>(MoreDetails2) ?? new InvMoreDetails();

                    _InvoiceDtx.Shipmentx = des.Shipmentx.ShallowCopy();
                    _InvoiceDtx.Orderx = des.Orderx.ShallowCopy();
                    _InvoiceDtx.invPay = des.PayX.ShallowCopy();

                    // Negative stored values are clamped: a TDue of -50 loads as 0, while 120
                    // stays 120.
                    _InvoiceDtx.invPay.LoadedWalletOnInvoice = Math.Max(0, des.PayX.TWallet);
                    _InvoiceDtx.LoadedDueOnInvoice = Math.Max(0, des.PayX.TDue);

                    // This changes des.PayX after invPay was set from it above; des is the object
                    // handed to PersistMoredetailsAsync in the order branch.
                    des.PayX.ShowPartPayment = false;



                    // Compared with the raw table argument and case-sensitive, so only exactly
                    // "orders" enters the status update.
                    if (table == "orders" )
                    {
                        if (
                            string.Equals(_InvoiceDtx.Orderx.Via?.Trim(), "Galnorio", StringComparison.OrdinalIgnoreCase)
                            )
                        {


                            // Only orders from Galnorio that are still ACCEPTED are moved to
                            // PREPARING. Orderx is copied back into des so the persisted
                            // moredetails carry the new status. Neither call is awaited, so item
                            // loading goes on without waiting for them.
                            if ( string.Equals(_InvoiceDtx.Orderx.status?.Trim(), "ACCEPTED", StringComparison.OrdinalIgnoreCase) )
                            {
                                ZendeRix.Helper.GalnorioOrderStatus.StampOrderStatus( _InvoiceDtx.Orderx, "PREPARING" );
                                // Called after StampOrderStatus so the des that is persisted holds
                                // the new status.
                                des.Orderx = _InvoiceDtx.Orderx.ShallowCopy();
                                // When invoicetype is null, "SalesOrder" is passed as the mode.
                                ZendeRix.Helper.GalnorioOrderStatus.PersistMoredetailsAsync( invoiceno, table, invoicetype ?? "SalesOrder", des );
                                ZendeRix.Helper.GalnorioOrderStatus.PushOrderStatusAsync( _InvoiceDtx.Orderx.ViaRef, "PREPARING", "Order opened for editing in PelbeVan" );
                            }
                        }
                    }




                }


                // Header fields are taken from the first streamed row only; later rows add items.
                bool _kotFirst = true;

                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sqx2, r => new InvoiceItemRow
                {
                    InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"]!.ToString()!,
                    ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"]!.ToString()!,
                    Item = r["Item"] is DBNull ? "" : r["Item"]!.ToString()!,
                    Price = r["Price"] is DBNull ? "0" : r["Price"]!.ToString()!,
                    Qty = r["Qty"] is DBNull ? "0" : r["Qty"]!.ToString()!,
                    Vat = r["Vat"] is DBNull ? "0" : r["Vat"]!.ToString()!,
                    Qtyin = r["Qtyin"] is DBNull ? "NOS" : r["Qtyin"]!.ToString()!,
                    Bundle = r["Bundle"] is DBNull ? "0" : r["Bundle"]!.ToString()!,
                    Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"]!.ToString()!,
                    CosName = r["CosName"] is DBNull ? "" : r["CosName"]!.ToString()!,
                    Cosid = r["Cosid"] is DBNull ? "" : r["Cosid"]!.ToString()!,
                    Invoicetype = r["invoicetype"] is DBNull ? "" : r["invoicetype"]!.ToString()!,
                    Date = r["Date"] is DBNull ? "" : r["Date"]!.ToString()!,
                    Ccc = r["ccc"] is DBNull ? "" : r["ccc"]!.ToString()!
                }))
                {
                    

                    if (_kotFirst)
                    {
                        _kotFirst = false;
                        _InvoiceDtx.InvoiceNo = row.InvoiceNo;
                        // A type string that isn't a BillMode name leaves BillMode as Dispose left
                        // it.
                        if (Enum.TryParse<BillMode>(row.Invoicetype, out var parsed))
                        {
                            _InvoiceDtx.BillMode = parsed;
                        }
                        _InvoiceDtx.Table = table;
                        _InvoiceDtx.Customerx.cosname = row.CosName;
                        _InvoiceDtx.Customerx.cosid = row.Cosid;
                        // An empty date becomes DateTime.MinValue; a non-empty string that
                        // DateTime.Parse rejects throws and ends the whole load in the catch
                        // below.
                        _InvoiceDtx.invDate = DateTime.Parse(string.IsNullOrEmpty(row.Date) ? "0001-01-01" : row.Date);
                        _InvoiceDtx.CCC = row.Ccc;
                    }

                    // _InvoiceData is one scratch record that every row overwrites; AddData gets
                    // its ShallowCopy, not the record itself.
                    _InvoiceDtx._InvoiceData.uid = row.ItemID;
                    _InvoiceDtx._InvoiceData.Name = row.Item;
                    _InvoiceDtx._InvoiceData.price = row.Price.ToDouble();
                    _InvoiceDtx._InvoiceData.qty = row.Qty.ToDouble();
                    _InvoiceDtx._InvoiceData.Tax = row.Vat.ToDouble();
                    // Bundle is the conversion factor for the unit, e.g. Qtyin "BOX" with Bundle
                    // "12" gives UoM BOX and Conv 12.
                    _InvoiceDtx._InvoiceData.qtyin = new InvoiceDataQtyUnits { UoM = row.Qtyin ?? "NOS", Conv = row.Bundle.ToDouble() };

                    var moreDetailsString = row.Moredetails;
                    // The else branch matters because the scratch record is reused: without it a
                    // row with invalid JSON would keep the previous row's moreDetails.
                    if (ZendeRixHelper.IsValidJson(moreDetailsString))
                    {
                        _InvoiceDtx._InvoiceData.moreDetails = Newtonsoft.Json.JsonConvert.DeserializeObject<SalesMoreDetails>(moreDetailsString) ?? new SalesMoreDetails();
                    }
                    else
                    {
                        _InvoiceDtx._InvoiceData.moreDetails = new SalesMoreDetails();
                    }

                    // add row to bill UI
                    _InvoiceDtx.AddData(_InvoiceDtx._InvoiceData.ShallowCopy(), true, true);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE($"{ex.Message}");
            }
        }

        /// <summary>
        /// Lists invoices and orders that have a booking slot starting inside the view model's date
        /// range, then keeps those with or without check-ins depending on Type. Errors are shown
        /// with ShowE and not rethrown.
        /// </summary>
        public static async Task LoadChekinHIstory(RFIDCheckinHistoryVM mainDatas)
        {
            try
            {
                var FrDt = mainDatas.FromDate.ToString("yyyy-MM-dd");
                var TDt = mainDatas.ToDate.ToString("yyyy-MM-dd");
                var type = mainDatas.Type;
                mainDatas.InvList.Clear();
                // json_table expands each row's moredetails bookingX.slot array into one row per
                // slot. UNION ALL keeps duplicates, so an invoice with two slots in range is
                // returned twice and loaded and added twice. start is formatted as yyyy-MM-dd, so
                // BETWEEN includes both end dates.
                var sqlquery = "SELECT * FROM( \r\n" + //
                            "    SELECT InvoiceNo, CosName, invoicetype, date_format(j.`start`,'%Y-%m-%d') as 'start', 'sales_items' as 'table' FROM sales_items, json_table(CASE WHEN JSON_VALID(moredetails) THEN\r\n" + //
                            "    moredetails->>'$.bookingX.slot' ELSE null END, '$[*]' COLUMNS(`start` VARCHAR(40) PATH '$.start'))j\r\n" + //
                            "    UNION ALL\r\n" + //
                            "    SELECT InvoiceNo, CosName, invoicetype, date_format(j.`start`,'%Y-%m-%d') as 'start', 'orders' as 'table' FROM orders, json_table(CASE WHEN JSON_VALID(moredetails) THEN\r\n" + //
                            "    moredetails->>'$.bookingX.slot' ELSE null END, '$[*]' COLUMNS(`start` VARCHAR(40) PATH '$.start'))j\r\n" + //
                            ")x WHERE (`start` between '" + FrDt + "' and '" + TDt + "');";



                // Only the invoice number, type and source table are read here; the full invoice
                // comes from LoadInvoiceSingle.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sqlquery, r => new CheckinHistoryRow
                {
                    InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"]!.ToString()!,
                    InvoiceType = r["invoicetype"] is DBNull ? "" : r["invoicetype"]!.ToString()!,
                    Table = r["table"] is DBNull ? "" : r["table"]!.ToString()!
                }))
                {
                    // LoadInvoiceSingle disposes and refills the one shared InvoiceDtx on every
                    // call, so the DeepCopy on the next line must be taken before the loop moves
                    // on.
                    await LoadInvoiceSingle(mainDatas.InvoiceDtx, row.InvoiceNo, row.InvoiceType, row.Table);
                    mainDatas.AddInvoiceMain(mainDatas.InvoiceDtx.DeepCopy());
                }

                // Type "1" keeps invoices where any item has check-in entries; any other value
                // keeps invoices where any item has none. An invoice with both kinds of item
                // appears under either setting.
                if (type == "1")
                {
                    mainDatas.InvoiceMainList = mainDatas.InvList.Where(x => x.Data.Any(z => z.moreDetails.bookingX.chk.Count > 0)).ToList();
                }
                else
                {
                    mainDatas.InvoiceMainList = mainDatas.InvList.Where(x => x.Data.Any(z => z.moreDetails.bookingX.chk.Count == 0)).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE($"{ex.Message}");
            }
        }
        /// <summary>
        /// Fills DataRePrint with one row per invoice: closed bills from sales_items and unclosed
        /// ones from sales_items_temp. It has no try/catch, so query errors reach the caller.
        /// </summary>
        public static async Task ReprintInvoiceDataLoad(ReprintList reprint, DateTime date, string searchText = "")
        {
            string searchSql = MySqlConnector.MySqlHelper.EscapeString(searchText ?? "");
            // A blank search filters by the given date; otherwise the date is ignored and the text
            // is matched anywhere in InvoiceNo or CosName.
            string whr = string.IsNullOrWhiteSpace(searchText) ? $"where `Date`= '{date.ToString("yyyy-MM-dd")}'" :  $"where `InvoiceNo` LIKE '%{searchSql}%' OR CosName LIKE '%{searchSql}%'"  ;
            // The same filter goes into both halves of the union. Closed rows get the saved
            // Orderx.BillJson from moredetails as print, and unclosed rows get ''. Totals are
            // ROUND(sum(GTotal)) per invoice. Rows are sorted by the digits in the invoice number
            // cast to a number, so "A9" (9) comes before "INV-12" (12).
            var sqlquery = $"select * FROM (SELECT InvoiceNo,CosName as 'Customer',ROUND(sum(GTotal)) as Total,'Closed' as 'c',COALESCE(m.moredetails->>'$.Orderx.BillJson', '') as 'print'  FROM `sales_items` s left outer join moredetails m on m.RefNo = s.InvoiceNo AND s.invoicetype=m.`mode` AND m.`Table` = 'sales_items' {whr}   group by `InvoiceNo` union all SELECT InvoiceNo,CosName as 'Customer',ROUND(sum(GTotal)) as Total,'UnClosed' as 'c','' FROM `sales_items_temp`  {whr}  group by `InvoiceNo`)x ORDER BY CAST(REGEXP_REPLACE(InvoiceNo, '[^0-9]', '') AS UNSIGNED);";
            reprint.DataRePrint.Clear();
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sqlquery, r => new Reprintmodel
            {
                InvoiceNo = r.GetString("InvoiceNo"),
                Customer = r.GetString("Customer"),
                Total = r.GetDouble("Total"),
                c = r.GetString("c"),
                print = r.GetString("print")
            }))
            {
               
                ReprintData reprintdata = new ReprintData();
                reprintdata.InvoiceNo = row.InvoiceNo.ToString() ?? string.Empty;
                reprintdata.Customer = row.Customer.ToString() ?? string.Empty;
                reprintdata.Total = ((row.Total.ToString() ?? "0")).ToDouble();
                reprintdata.c = row.c.ToString() ?? string.Empty;
                reprintdata.printer = row.print.ToString() ?? string.Empty;
                // The source table is derived from the c marker so a later reprint reads from the
                // table the row came from.
                reprintdata.Table = reprintdata.c == "UnClosed" ? "sales_items_temp" : "sales_items";
                reprint.DataRePrint.Add(reprintdata.ShallowCopy());
             
            }
        }

        /// <summary>
        /// Opens the split-order window, then puts a DeepCopy of the invoice, with its split orders
        /// cleared, into VM.tempMainData as the working copy. SaveSplitOrders later reads that
        /// working copy.
        /// </summary>
        public static void ShowSplitWindow(InvoiceMainDatas _InvoiceDtx)
        {
            PelbeVanInvoiceHelper2.GetService().ShowSplitOrder(_InvoiceDtx);
            _InvoiceDtx.VM.tempMainData = _InvoiceDtx.DeepCopy();
            _InvoiceDtx.VM.tempMainData.ClearSplitOrders();
            // All is used only to visit items; the lambda always returns true, so Reload_qtySplit
            // runs on every item.
            _InvoiceDtx.VM.tempMainData.Data.All(x =>
            {
                x.Reload_qtySplit();
                return true;
            });
        }


        /// <summary>
        /// Saves every non-empty split as a new bill, then saves what remains of the working copy
        /// or cancels the original order if nothing remains. It returns without any change when
        /// there are no split orders or none has items.
        /// </summary>
        public static async Task SaveSplitOrders(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx.VM.tempMainData.SplitOrders.Count() == 0) { return; };
            if (_InvoiceDtx.VM.tempMainData.SplitOrders.SelectMany(x => x.Data).Any() == false) { return; };


            // Empty splits are skipped, so they get no invoice number and no save.
            foreach (var item in _InvoiceDtx.VM.tempMainData.SplitOrders.Where(x => x.Data.Any()))
            {
                // Each split starts with cleared payment data, with its own customer id as payee
                // and an empty order history.
                item.invPay.Dispose();
                item.invPay.Payee = item.Customerx.cosid;
                item.convertedFromOrder = false;
                item.Orderx.History.Clear();
                // Numbers are drawn one at a time inside the awaited loop, so splits are numbered
                // in list order; the same number is used as KotNo and invvvtxt.
                item.Orderx.KotNo = item.invvvtxt = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoC, true);
                item.Date = DateTime.Today.ToString("yyyy-MM-dd");
                item.Orderx.OrderTime = "";
                // Bill mode and format come from the original invoice, not from the working copy.
                item.BillMode = _InvoiceDtx.BillMode;
                item.BillFormat = _InvoiceDtx.BillFormat;
                await savePosBill(item, true, false);
            }

            // Lines left with qty 0 are dropped before inputchenge recalculates the remaining
            // bill.
            _InvoiceDtx.VM.tempMainData.Data.Remove(x => x.qty == 0);
            _InvoiceDtx.VM.tempMainData.inputchenge();
            _InvoiceDtx.VM.tempMainData.convertedFromOrder = false;

            if (_InvoiceDtx.VM.tempMainData.Data.Any())
            {
                await savePosBill(_InvoiceDtx.VM.tempMainData, true, false);
            }
            else
            {
                // When every line has gone to splits, the original order number is cancelled
                // instead of saved empty.
                await CancelOrder(_InvoiceDtx.VM.tempMainData, _InvoiceDtx.VM.tempMainData.InvoiceNo);
            }


            // Both the working copy and the on-screen invoice are reset before the order list is
            // shown and reloaded from scratch.
            _InvoiceDtx.VM.tempMainData.Dispose();
            _InvoiceDtx.Dispose();
            _InvoiceDtx.UI.ShowOrderList = true;
            SalesModelStatic._curOrders.ordertypex.Clear();
            await SalesModelStatic._curOrders.LoadOrderList();
        }
        /// <summary>
        /// Sets Shipmentx.Interstate by comparing the seller's state code with the customer's. A
        /// state code is the first two characters of a GSTIN, or the stored Stcd or statecode.
        /// Example: seller GSTIN "29…" and customer GSTIN "27…" give true. Combinations matched by
        /// no branch, such as no seller GSTIN or Stcd with a customer GSTIN, leave Interstate
        /// unchanged.
        /// </summary>
        public static void SelInterState(InvoiceMainDatas _InvoiceDtx)
        {
            if (!string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin) && !string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN))
            {
                if (PelbevanPref._govRules.gstinInfo.userInfo.Gstin.Substring(0, 2) != _InvoiceDtx.Customerx.GSTIN.Substring(0, 2))
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
                else
                {
                    _InvoiceDtx.Shipmentx.Interstate = false;
                }
            }
            else if (!string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin) && string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN) && string.IsNullOrEmpty(_InvoiceDtx.Customerx.statecode))
            {
                _InvoiceDtx.Shipmentx.Interstate = false;
            }
            else if (string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin) && !string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Stcd) && !string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN))
            {
                if (PelbevanPref._govRules.gstinInfo.userInfo.Stcd != _InvoiceDtx.Customerx.GSTIN.Substring(0, 2))
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
                else
                {
                    _InvoiceDtx.Shipmentx.Interstate = false;
                }
            }
            else if (string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin) && string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN) && !string.IsNullOrEmpty(_InvoiceDtx.Customerx.statecode))
            {
                // Without a seller Stcd this case falls to false.
                if (!string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Stcd) && PelbevanPref._govRules.gstinInfo.userInfo.Stcd != _InvoiceDtx.Customerx.statecode)
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
                else
                {
                    _InvoiceDtx.Shipmentx.Interstate = false;
                }
            }
            else if (!string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin) && string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN) && !string.IsNullOrEmpty(_InvoiceDtx.Customerx.statecode))
            {
                // The seller code is Stcd when set, otherwise the GSTIN prefix; for example, Stcd
                // "" and GSTIN "29…" compare "29" with the customer's statecode.
                if ((string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Stcd) ? PelbevanPref._govRules.gstinInfo.userInfo.Gstin.Substring(0, 2) : PelbevanPref._govRules.gstinInfo.userInfo.Stcd) != _InvoiceDtx.Customerx.statecode)
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
                else
                {
                    _InvoiceDtx.Shipmentx.Interstate = false;
                }
            }

        }
        
        
        /// <summary>
        /// Sets SupTyp and the interstate flag from the customer's GSTIN and the export and SEZ
        /// flags, then recalculates totals. ZeroTax is reset first, so it is false even when the
        /// method returns early for a null holder or when auto supply type is off and not forced.
        /// </summary>
        public static void SetSupplyType(InvoiceMainDatas _InvoiceDtx, bool forceCheck = false)
        {
            PelbevanPref._runtime.ZeroTax = false;

            if (_InvoiceDtx == null) return;

            if (!_InvoiceDtx.UI.salesSettings.AutoSupTyp && !forceCheck) return;

            // Only an exactly empty GSTIN gives B2C; that path does not call SelInterState, so
            // Interstate keeps its earlier value.
            if (_InvoiceDtx.Customerx.GSTIN == "")
            {
                _InvoiceDtx.Shipmentx.SupTyp = "B2C";
            }
            else
            {
                _InvoiceDtx.Shipmentx.SupTyp = "B2B";
                SelInterState(_InvoiceDtx);
            }


            // Export is checked before SEZ, so an invoice flagged as both gets an export code.
            if (_InvoiceDtx.Shipmentx.ExportInv)
            {

                if (_InvoiceDtx.Shipmentx.DeemedExp)
                {
                    _InvoiceDtx.Shipmentx.SupTyp = "DEXP";
                }
                else if (_InvoiceDtx.invPay.XDue)
                {
                    _InvoiceDtx.Shipmentx.SupTyp = "EXPWOP";
                }
                else
                {
                    _InvoiceDtx.Shipmentx.SupTyp = "EXPWP";
                }

                // Only export invoices turn ZeroTax on; SEZ leaves it false.
                PelbevanPref._runtime.ZeroTax = true;
                if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN))
                {
                    // For export and SEZ, a customer with a GSTIN is forced interstate, overriding
                    // what SelInterState set.
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
            }
            else if (_InvoiceDtx.Shipmentx.SEZ)
            {
                if (_InvoiceDtx.invPay.XDue)
                {
                    _InvoiceDtx.Shipmentx.SupTyp = "SEZWOP";
                }
                else
                {
                    _InvoiceDtx.Shipmentx.SupTyp = "SEZWP";
                }


                if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN))
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
            }
            _InvoiceDtx.inputchenge();
        }
        

        
        
        /// <summary>
        /// Renders the invoice to a base64 PDF and sends it, tracking progress in EmailStatus and a
        /// send-queue job. It returns false without creating a job when email is disabled, the
        /// address is blank or sentEmail is false. Once a job exists, every later return marks it
        /// failed or sent and clears IsEmailSending.
        /// </summary>
        public static async Task<bool> EmailInvoice(InvoiceMainDatas _InvoiceDtx,string emailAddress)
        {

            if (!SettingsModel._PelbevanSet.EmailEnable)
            {
                return false;
            }
          
            if (string.IsNullOrWhiteSpace(emailAddress)) { return false; }


            if (!_InvoiceDtx.sentEmail) { return false; }
           
            _InvoiceDtx.IsEmailSending = true;

            string subject = "Invoice " + _InvoiceDtx.InvoiceNo + " from " + SettingsModel._PelbevanSet.ShopName;
            string greetings = SettingsModel._PelbevanSet.ShopName + "\nRef# " + _InvoiceDtx.InvoiceNo;
            // EmailGreetings is used when set; WhatappGreetings is only the fallback.
            if (!string.IsNullOrEmpty(SettingsModel._PelbevanSet.EmailGreetings))
            {

                greetings = greetings + "\n" + SettingsModel._PelbevanSet.EmailGreetings;
            }
            else if (!string.IsNullOrEmpty(SettingsModel._PelbevanSet.WhatappGreetings))
            {
                greetings = greetings + "\n" + SettingsModel._PelbevanSet.WhatappGreetings;
            }



            _InvoiceDtx.EmailStatus = "Email Sending...";


            // The queue label is "Invoice " plus the number, an arrow and the trimmed customer
            // name; a null Customerx gives an empty name.
            string queueName = "Invoice " + _InvoiceDtx.InvoiceNo + " → " + (_InvoiceDtx.Customerx?.cosname ?? "").Trim();
            // The job is created before the PrintMethod check so that this failure is also
            // recorded in the queue.
            var queueJob = SendQueueService.Enqueue( SendJobChannel.Email, emailAddress, queueName );

            // Compared in lower case, so "Document" also passes.
            if (SettingsModel._PelbevanSet.PrintMethod.ToLower() != "document")
            {
                _InvoiceDtx.EmailStatus = "Email requires PrintMethod = 'document'.";
                _InvoiceDtx.IsEmailSending = false;
                SendQueueService.MarkFailed( queueJob, _InvoiceDtx.EmailStatus );
                return false;
            }

            // The print call runs inside PrintAndCapturePdfBase64Async, which returns the captured
            // PDF as base64.
            string pdfBase64 = await PrintAndCapturePdfBase64Async(async () =>
                {
                    if (_InvoiceDtx.Table == "orders")
                        {
                            // Orders in BookOrder, SalesOrder or PosOrder mode print with the
                            // "Order" format; every other case uses the invoice's BillFormat.
                            if (_InvoiceDtx.BillMode == BillMode.BookOrder || (_InvoiceDtx.BillMode == BillMode.SalesOrder || _InvoiceDtx.BillMode == BillMode.PosOrder))
                            {
                                await PrintBulid.PrintCoreBill("Order",
                                                                   "",
                                                                   _InvoiceDtx.Table,
                                                                   _InvoiceDtx.InvoiceNo, true, false);
                            }
                            else
                            {
                                await PrintBulid.PrintCoreBill(_InvoiceDtx.BillFormat, "",
                                                                   _InvoiceDtx.Table,
                                                                   _InvoiceDtx.InvoiceNo, true, false);
                            }
                        }
                        else
                        {
                            await PrintBulid.PrintCoreBill(_InvoiceDtx.BillFormat, "",
                                                                   _InvoiceDtx.Table,
                                                                   _InvoiceDtx.InvoiceNo, true, false);
                        }


                }
            );


            // An empty capture means no PDF was produced, and nothing is sent.
            if (string.IsNullOrEmpty(pdfBase64))
            {
                _InvoiceDtx.EmailStatus = "Failed to build invoice PDF.";
                _InvoiceDtx.IsEmailSending = false;
                SendQueueService.MarkFailed( queueJob, _InvoiceDtx.EmailStatus );
                return false;
            }

            SendQueueService.MarkSending( queueJob );
            // An address "A" with city "B" gives "A, B"; an empty address gives just "B".
            string cusnameax = _InvoiceDtx.Customerx.CusAddress == "" ? "" : _InvoiceDtx.Customerx.CusAddress + ", ";
            cusnameax = cusnameax + _InvoiceDtx.Customerx.CusCity;
            var emailResult =  await EmailHelper.SendInvoiceEmailAsync(
                    emailAddress,
                    subject,
                    greetings,
                    pdfBase64,
                    _InvoiceDtx.InvoiceNo,
                    _InvoiceDtx.Customerx.cosname,
                    cusnameax
                );

            bool ok = emailResult.IsSuccess;
            // The service message is kept on failure unless it is empty or still the sending
            // placeholder; then "Email Failed." is shown.
            _InvoiceDtx.EmailStatus = emailResult.Message;
            if (ok)
            {
                _InvoiceDtx.EmailStatus = "Email Sent!";
                SendQueueService.MarkSent( queueJob );
            }
                
            else
            {
                if (string.IsNullOrEmpty(_InvoiceDtx.EmailStatus) || _InvoiceDtx.EmailStatus == "Email Sending...")
                {
                    _InvoiceDtx.EmailStatus = "Email Failed.";
                }
                SendQueueService.MarkFailed( queueJob, _InvoiceDtx.EmailStatus );
            }
            

            _InvoiceDtx.IsEmailSending = false;
            return ok;
        }


    }
}

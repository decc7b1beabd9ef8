using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using ClosedXML.Excel;
using GstReport.cs;
using JardetailModel;
using MySqlConnector;
using Newtonsoft.Json;
using OffersModel;
using OrderModel;
using ZendeRix.cs;
using ZendeRix.cs.PrintOutput;
using ZendeRix.Models.Sealed;
using Pelbevan.ViewModels;
using ZendeRix.Models.Returns;
using ReceivablesPayablesPageModel;
using StockModelGit;
using UnitConversionModel;
using CommunityToolkit.Mvvm.Input;
using Instances;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using static ZendeRix.Models.AcEditor;
using static ZendeRix.Models.SalesModel.Invoice;
using static ZendeRix.Models.SalesModel.InvoiceMainDatas;

namespace ZendeRix.Models.SalesModel
{
    public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
    {
        public async Task LoadInvoiceData(string explicitInvoiceNo = "",string order="",bool newInvoice=false,
            Constants.BillMode billMode=Constants.BillMode.Unknown, string BillFormat = "", bool converting=false,
           List<int>? mergeRowIds = null,
            Dictionary<string, double>? convertLineQty = null,bool _deleteConvert=false,bool bookEdit=false)
        {
            bool mergeLoad = mergeRowIds != null && mergeRowIds.Count > 0;
            // A second call while a load is running is ignored.
            if (InvoiceLoading) return;
            // Only apply quantity limits on a real line Convert; merge loads keep the stored quantities.
            Dictionary<string, double>? stockConvertLimits =
                converting && !mergeLoad ? ConvertLineQty : null;
            Dictionary<string, int> lineOrdinal = new(StringComparer.Ordinal);
            ConvertLineQty = null;
            // Each load takes a new generation number. After every await the code checks it, and
            // if a newer load has started since, this one stops without touching the screen again.
            // The finally block clears InvoiceLoading only when this call is still the latest.
            int loadGen = ++_loadGeneration;
            InvoiceLoading = true;
            string loadIdForSql = string.IsNullOrWhiteSpace(explicitInvoiceNo)
                ? (InvoiceNo ?? "").Trim()
                : explicitInvoiceNo.Trim();
            // These values are taken before the reset below clears them, and put back once it is
            // done.
            string invoiceNoFallback = loadIdForSql;
            string previousTable = Table;
            Constants.BillMode billModeSnapshot = BillMode;
            string? billFormatSnapshot = this.BillFormat;
            bool toWalletLoaded = false;
            try
            {
            // A merge load adds rows to the invoice already on screen, so none of the header state
            // is reset.
            if (!mergeLoad)
            {
                if (newInvoice) await PelbeVanInvoiceHelper.newinvoice(this,false,false);
                else
                {
                    // When reopening an existing invoice, the current state is cleared with
                    // Dispose instead of taking a new invoice number.
                    Dispose();
                }
                editing = true;
                InvoiceNo = invoiceNoFallback;
                Table = previousTable;
                BillMode = billModeSnapshot;
                _editingPostedBillMode = BillMode;
                this.BillFormat = billFormatSnapshot;
                UI.LockSalesButtons=false;
                convertedFromOrder = converting;
                deleteConvert = _deleteConvert;
            }
            var table = string.Empty;
            table = Table;

            // The order argument overrides the table. RunningOrder is applied first, then the
            // estimate and return modes, and then BookOrder, SalesOrder and BookSale, which win
            // over both.
            if (order == "RunningOrder")
            {
                table = "orders";
                RunningOrder = true;
            }
         

            if (BillMode == Constants.BillMode.Estimate) table = "estimate";
            if (BillMode == Constants.BillMode.Return) table = "sales_items";

            if (order == "BookOrder" || order=="SalesOrder")
            {
                table = "orders";
            }
            else if(order == "BookSale")
            {
                table = "sales_items";
            }
            // The temp table is treated like an unset table; PIN loads never read from temp.
            if (string.Equals(table, "sales_items_temp", StringComparison.OrdinalIgnoreCase)
                || (PinExistingInvoiceNo && string.IsNullOrWhiteSpace(table)))
            {
                var postedFallback = TradingDocumentPostedTable(BillMode);
                table = postedFallback;
            }
            // If the posted fallback still names the temp table, a PIN load reads sales_items
            // instead.
            if (PinExistingInvoiceNo && string.Equals(table, "sales_items_temp", StringComparison.OrdinalIgnoreCase))
            {
                table = "sales_items";
            }

            if (!string.IsNullOrEmpty(table))
            {
                string mode = "";
                string invoicetype = "";

               
                    bool doPinLoad =
                        PinExistingInvoiceNo
                        || !string.IsNullOrWhiteSpace(explicitInvoiceNo);
                    if (doPinLoad)
                    {
                        mode = "";
                        // PIN loads and converts do not filter by mode. They only drop rows whose
                        // refinvoice marks them deleted.
                        invoicetype = " AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ";
                    }
                    else if (converting)
                    {
                        // Convert from Order: source mode may be ConvertedSales, JobCard, etc. — do not filter orders by mode.
                        mode = "";
                        invoicetype = " AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ";
                    }
                    else if (table == "estimate")
                    {
                        // The estimate table holds several document kinds, and all of them load
                        // into the same screen.
                        mode = $" AND (`mode` IN ('Estimate', 'Converted', 'ConvertedSales', 'BookEst', 'JobCard') OR `mode` = 'TabBill') ";
                        invoicetype = $" AND (`invoicetype` IN ('Estimate', 'Converted', 'ConvertedSales', 'BookEst', 'JobCard') OR `invoicetype` = 'TabBill') " +
                            $"AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                    }
                    else if (BillMode != Constants.BillMode.Unknown)
                    {
                        if (BillMode == Constants.BillMode.Bill1)
                        {
                            // Bill1 also opens POS and tab bills, and by invoicetype also
                            // converted rows.
                            mode = $" AND (`mode` = 'Bill1' OR `mode` = 'PosBill' OR `mode` = 'TabBill') ";
                            invoicetype = $" AND (`invoicetype` = 'Bill1' OR `invoicetype` = 'PosBill' OR `invoicetype` = 'TabBill' OR `invoicetype` = 'Converted') " +
                                $"AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                        }
                        else
                        {
                            mode = $" AND (`mode` = '{BillMode}'  or `mode` = 'TabBill') ";
                            invoicetype = $" AND (`invoicetype` = '{BillMode}' or `invoicetype` = 'TabBill' or `invoicetype` = 'Converted') " +
                                $"AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                        }
                    }
                    var invEsc = PelbeVanDb.MEs(loadIdForSql);

                    // This resolves the number as it is actually stored. When it differs from the
                    // typed one, every later query and InvoiceNo switch to the stored form.
                    var storedInvNo = await ResolveStoredInvoiceNoForLoadAsync(table, loadIdForSql, invoicetype, doPinLoad);
                    // Store the DB's original InvoiceNo (untrimmed when available); the trimmed form
                    // used for matching is kept in `invEsc`.
                    if (loadGen != _loadGeneration) return;
                    // The generation check runs before anything from this load is written to the
                    // screen.
                    OriginalUntrimmedInvoiceNo = storedInvNo;
                    if (!string.IsNullOrWhiteSpace(storedInvNo)
                        && !string.Equals(storedInvNo, loadIdForSql, StringComparison.Ordinal))
                    {
                        loadIdForSql = storedInvNo.Trim();
                        invoiceNoFallback = loadIdForSql;
                        InvoiceNo = loadIdForSql;
                        invEsc = PelbeVanDb.MEs(loadIdForSql);
                    }

                    // When resolution found the stored row, key data SQL on that exact string.
                    var resolvedTradingInvoiceKey =
                        !string.IsNullOrWhiteSpace(OriginalUntrimmedInvoiceNo)
                            ? OriginalUntrimmedInvoiceNo
                            : loadIdForSql;
                    var tradingInvEscForSql = PelbeVanDb.MEs(resolvedTradingInvoiceKey);
                    string query;
                    if (doPinLoad)
                    {
                        // A PIN load first tries the exact stored InvoiceNo. Only if nothing
                        // matches does it fall back to comparing trimmed values, so stored numbers
                        // with stray spaces still load.
                        var pinMatch = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT 1 FROM `{table}` WHERE `InvoiceNo`='{tradingInvEscForSql}' {invoicetype} LIMIT 1;", "");
                        if (loadGen != _loadGeneration) return;
                        var q = !string.IsNullOrWhiteSpace(pinMatch)
                            ? $"SELECT * from `{table}` WHERE `InvoiceNo`='{tradingInvEscForSql}' {invoicetype}  "
                            : $"SELECT * from `{table}` WHERE TRIM(`InvoiceNo`)='{invEsc}' {invoicetype}  ";
                        query = q;
                    }
                    else
                    {
                        query = $"SELECT * from `{table}` WHERE `InvoiceNo`='{invEsc}' {invoicetype}  ";
                    }
                        if (mergeLoad)
                        {
                            // mergeRowIds holds integers, so the joined list is numeric only.
                            query += $" AND `id` IN ({string.Join(",", mergeRowIds!)}) ";
                        }

                        // Merge loads keep the header already on screen, so the saved details are
                        // not read again.
                        var moredetails = mergeLoad ? "" :
                            await PelbeVanDb.MySQLStringAsync(doPinLoad
                                ? $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{table}' and `RefNo`='{tradingInvEscForSql}' {mode} LIMIT 1;"
                                : $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{table}' and `RefNo`='{invEsc}' {mode} ;");
                        if (loadGen != _loadGeneration) return;
                        // If the first lookup found nothing, this retries without the mode filter,
                        // and for PIN loads by trimmed RefNo.
                        if (!mergeLoad && string.IsNullOrWhiteSpace(moredetails))
                        {
                            moredetails = await PelbeVanDb.MySQLStringAsync(
                                doPinLoad
                                    ? $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{table}' and TRIM(`RefNo`)='{invEsc}' LIMIT 1;"
                                    : $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{table}' and `RefNo`='{invEsc}' LIMIT 1;");
                            if (loadGen != _loadGeneration) return;
                        }

                        _tableTemp = table;
                        Table = table;
                        //Set UI elements
                        InvMoreDetails invMoreDetails;
                        // Header, payment and shipment details are restored only when the saved
                        // text is valid JSON. Otherwise the values set by the reset at the top
                        // stay.
                        if (ZendeRixHelper.IsValidJson(moredetails))
                        {
                            invMoreDetails = JsonConvert.DeserializeObject<InvMoreDetails>(moredetails) ?? new InvMoreDetails();
                            Shipmentx = invMoreDetails.Shipmentx.ShallowCopy();
                            Orderx = invMoreDetails.Orderx.ShallowCopy();
                            cardType = Shipmentx.cardType;
                            // Recover the wallet toggle before the rows are added so later steps keep it.
                            toWalletLoaded = invMoreDetails.PayX.toWallet;
                            // Copy all saved payment fields.
                            invPay = invMoreDetails.PayX.ShallowCopy();
                            invPay.toWallet = toWalletLoaded;
                            invPay.TBal = invMoreDetails.PayX.TBal;
                            invPay.cash = invMoreDetails.PayX.cash;
                            // A negative saved wallet or due amount loads as 0.
                            invPay.LoadedWalletOnInvoice = Math.Max(0.0, invMoreDetails.PayX.TWallet);
                            LoadedDueOnInvoice = Math.Max(0.0, invMoreDetails.PayX.TDue);
                            if (invMoreDetails.IssuedGroupCoupons != null && invMoreDetails.IssuedGroupCoupons.Count > 0)
                            {
                                IssuedGroupCoupons = new ObservableCollection<IssuedGroupCouponMd>(invMoreDetails.IssuedGroupCoupons);
                                // An empty coupon text is rebuilt from the issued coupons as a
                                // comma-separated list of their codes. A value already saved is
                                // left alone.
                                if (Orderx != null && string.IsNullOrWhiteSpace(Orderx.GroupCoupons))
                                    Orderx.GroupCoupons = string.Join(", ", invMoreDetails.IssuedGroupCoupons.Select(c => c.CouponCode));
                            }
                            else
                            {
                                IssuedGroupCoupons = new ObservableCollection<IssuedGroupCouponMd>();
                            }
                            invMoreDetails.PayX.ShowPartPayment = false;

                            if (table == "orders")
                            {
                                invPay.TAdv = Orderx.AdvanceAmount;
                            }
                            // Restore the PayLater read-only view from the saved JSON.
                            if (BillMode == Constants.BillMode.PayLater)
                                ApplyPayLaterTradingStreamUi();

                        }

                        var firstLine = true;
                        var Refstring = string.Empty;
                        double Vatval = 0;
                        double DiscVal = 0;
                        await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, r =>
                            SalesItems.TryFrom(
                        r.GetInt32("id"),
                        r.SafeGetString("ItemID") ?? "",
                        r.GetDouble("qty"),
                        r.SafeGetString("qtyin") ?? string.Empty,
                        r.SafeGetString("item") ?? "",
                        r.SafeGetString("alias") ?? "",
                        r.SafeGetString("Code") ?? "",
                        r.GetDouble("price"),
                        r.GetDouble("wholesale"),
                        r.GetDouble("mrp"),
                        r.GetDouble("bundle"),
                        r.SafeGetDateTime("date"),
                        r.SafeGetString("time") ?? "",
                        r.SafeGetString("AgentId") ?? "",
                        r.SafeGetString("orderagent") ?? "",
                        r.GetString("InvoiceNo"),
                        r.SafeGetString("cosid") ?? "",
                        r.SafeGetString("cosname") ?? "",
                        r.SafeGetString("tx") ?? "",
                        r.SafeGetString("cess") ?? "",
                        r.GetDouble("vat"),
                        r.SafeGetString("discount") ?? "",
                        r.GetDouble("disc"),
                        r.GetDouble("taxval"),
                        r.SafeGetInt32Nullable("invoiceNo1"),
                        r.SafeGetString("biller") ?? "",
                        r.SafeGetString("ccode") ?? "",
                        r.SafeGetDouble("cardpayment"),
                        r.SafeGetString("cc") ?? "",
                        r.SafeGetInt("invvid"),
                        r.SafeGetDouble("gTotal"),
                        r.SafeGetDouble("payment"),
                        r.SafeGetDouble("balance"),
                        r.SafeGetString("description") ?? "",
                        r.SafeGetString("accode") ?? "",
                        r.SafeGetString("Invoicetype") ?? "",
                        r.SafeGetDouble("totamount"),
                        r.SafeGetString("ref") ?? "",
                        r.SafeGetString("refaccode") ?? "",
                        r.SafeGetInt32Nullable("empid") ?? 0,
                        r.SafeGetString("ingredients_id") ?? "",
                        r.SafeGetString("name") ?? "",
                        r.SafeGetDouble("ingredients_qty"),
                        r.SafeGetString("kitchen") ?? "",
                        r.SafeGetString("PrinterName") ?? "",
                        r.SafeGetInt32Nullable("TableNumber") ?? 1,
                        r.SafeGetInt32Nullable("sediting") ?? 0,
                        r.SafeGetString("ordertype") ?? "",
                        r.SafeGetString("refinvoice") ?? "",
                        r.SafeGetString("invoicecategory") ?? "",
                        r.SafeGetString("deletedempid") ?? "",
                        r.SafeGetString("deletedempname") ?? "",
                        r.SafeGetString("eoddate") ?? "",
                        r.SafeGetString("IRN") ?? "",
                        r.SafeGetString("BillStatus") ?? ""), "", null))
                        {
                            if (firstLine && !mergeLoad)
                            {
                                returnInvDate = DateTime.Today.ToString("yyyy-MM-dd");
                                firstLine = false;
                                if (RunningOrder)
                                {
                                    Orderx.ConvertFromRefNo = row.InvoiceNo;
                                    Orderx.ConvertFromMode = row.Invoicetype;
                                    Orderx.ConvertFromTable = table;
                                    NotifyConversionSourceRefs();
                                }
                                else if (!converting)
                                {
                                    invDate = row.Date ?? DateTime.Today;
                                    // The stored time is joined to the stored date. DateTime.Parse
                                    // throws if the time text cannot be read, which ends the load;
                                    // the finally block still runs.
                                    invTime = DateTime.Parse(invDate.ToString("yyyy-MM-dd") + " " + row.Time);
                                    Orderx.PrevDate = invDate.ToString("yyyy-MM-dd");
                                }
                                else
                                {
                                    Orderx.ConvertFromRefNo = row.InvoiceNo;
                                    Orderx.ConvertFromMode = row.Invoicetype;
                                    Orderx.ConvertFromTable = table;
                                    NotifyConversionSourceRefs();
                                }
                                if (table == "sales_items")
                                {
                                    Ref = row.Ref;
                                    CCC = row.Ccc;
                                    cardamt = ZendeRixHelper.ToDouble(row.Cardpayment.ToString() ?? "0");
                                    CashpaidTxt = ZendeRixHelper.ToDouble(row.Payment.ToString() ?? "0");
                                }
                                if (!string.IsNullOrEmpty(row.AgentId))
                                {
                                    Agent = Orderx.BookingAgent = row.AgentId;
                                    Orderx.Orderagent = await PelbeVanDb.MySQLStringAsync(
                                        "SELECT CONCAT(`fname_staff`,' ',`lname_staff`) FROM `staff_register` WHERE `idstaff_register` ='" + PelbeVanDb.MEs(row.AgentId) + "' ", "");
                                }
                                if (!string.IsNullOrEmpty(row.Cosid))
                                {
                                    CustomerSearch = row.CosName ?? string.Empty;
                                    Customerx.cosid = row.Cosid ?? string.Empty;
                                    AllowCustomerSearch = false;
                                    PelbeVanInvoiceHelper.SelectCustomer(this, row.Cosid ?? string.Empty);
                                }
                                // The number used for loading wins over the row's own InvoiceNo
                                // when it is set.
                                InvoiceNo = InvoiceNoTemp = string.IsNullOrEmpty(loadIdForSql) ? row.InvoiceNo ?? "" : loadIdForSql;
                                InvoiceNo1 = row.InvoiceNo1.ToString() ?? "";
                                BillerId = row.Biller ?? "";
                                invvvtxt = row.Invvid.ToString() ?? "";
                                this.BillFormat = Orderx.BillJson;
                                // An Invoicetype that is not a BillMode name leaves the current
                                // mode unchanged.
                                if (Enum.TryParse<Constants.BillMode>(row.Invoicetype, out var parsedBillMode))
                                {
                                    BillMode = parsedBillMode;
                                    _editingPostedBillMode = parsedBillMode;
                                }
                                BillStatus = row.BillStatus ?? string.Empty;
                                editing = true;
                                // This records the highest row id of the invoice as loaded.
                                _editLoadedMaxId = await PelbeVanDb.MySQLStringAsync($"SELECT MAX(id) FROM `{table}` WHERE InvoiceNo = '{invEsc}'", "");
                                if (table == "sales_items")
                                {
                                    editing = true;
                                    // On posted sales, a non-blank Ref is taken as the counter
                                    // close time, and the counter is then treated as closed.
                                    counterCloseTime = row.Ref ?? string.Empty;
                                    if (!string.IsNullOrEmpty(counterCloseTime.Replace(" ", "")))
                                        counterOpen = false;
                                }
                                else if (table == "orders")
                                {
                                    editing = true;
                                    // When an order has an advance and part payment, cash starts
                                    // at 0 and the close time comes from the matching Order entry
                                    // in acctransaction. Otherwise the payment is reset to the
                                    // converted total.
                                    if (Orderx.AdvanceAmount > 0 && invPay.XPart)
                                    {
                                        invPay.cash = 0;
                                        invPay.ClearaddPay();
                                        invPay.TAdv = Orderx.AdvanceAmount;
                                        counterCloseTime = await PelbeVanDb.MySQLStringAsync(
                                            $"SELECT coalesce(`moredetails`->> '$.closing','') FROM acctransaction WHERE `Type`= 'Order' AND `PelbevanRef`= '{BillMode}' AND `Reference`= '{invEsc}'", "");
                                        if (!string.IsNullOrEmpty(counterCloseTime.Replace(" ", "")))
                                            counterOpen = false;
                                    }
                                    else
                                    {
                                        invPay.Dispose();
                                        invPay.Payee = Customerx.cosid;
                                        invPay.invTotal = invPay.ConvTotal;
                                        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                                    }
                                    // Both order paths end with cash equal to the invoice total.
                                    invPay.cash = invPay.invTotal;
                                }
                                else if (table.ToLower() == "estimate")
                                {
                                    editing = true;
                                }
                                if (BillMode == Constants.BillMode.BookSale || BillMode == Constants.BillMode.BookOrder)
                                {
                                    editing = true;
                                }
                            }

                            double? capQty = null;
                            // On a line Convert, each row is capped at its remaining quantity.
                            // Return rows are skipped, as are rows at or below 1e-5 and rows with
                            // no limit or a limit of zero. For example, a limit of 3 on a stored 5
                            // loads 3, and a limit of 8 on a stored 5 loads 5.
                            if (stockConvertLimits != null)
                            {
                                double lineQty = row.Qty ?? 0;
                                if (string.Equals(row.Invoicetype, "Return", StringComparison.OrdinalIgnoreCase) || lineQty <= 1e-5)
                                    continue;
                                // Keys come from NextLineKey with the shared lineOrdinal
                                // dictionary, so the key a row gets depends on the rows with the
                                // same ItemID read before it. The row order from the query must
                                // match the order in which the limits were built.
                                string ok = PelbeVanDeliveryOrders.NextLineKey(lineOrdinal, row.ItemID ?? "");
                                if (!stockConvertLimits.TryGetValue(ok, out double cap) || cap <= 1e-5)
                                    continue;
                                capQty = Math.Min(cap, lineQty);
                            }
                            var tempData = new InvoiceData();
                            // isDataAdding stays true while the line is built and is cleared only
                            // after AddData.
                            _InvoiceData.isDataAdding = true;
                            tempData.RowId = row.Id ?? 0;
                            if (tempData.RowId != 0)
                                _loadedRowIds.Add(tempData.RowId);
                            tempData.uid = row.ItemID ?? "";
                            // maxSale starts equal to the loaded quantity, which is the capped
                            // quantity on a convert.
                            tempData.qty = tempData.maxSale = row.Qty ?? 0;
                            if (capQty is double sq)
                                tempData.qty = tempData.maxSale = sq;
                            tempData.uniqid = Guid.NewGuid().ToString("N");

                            if (BillMode == Constants.BillMode.Return)
                            {
                                // Return lines load with a negative quantity. The stock amounts
                                // below are worked from this signed value, so a stored return of 2
                                // with Bundle 12 gives qtyin of -24.
                                tempData.qty *= -1;
                                returnInvDate = (row.Date != null ? (DateTime)row.Date : DateTime.Today).ToString("yyyy-MM-dd");
                                returnInvNo = row.InvoiceNo ?? "";
                                invDate = row.Date != null ? (DateTime)row.Date : DateTime.Today;
                            }
                            else
                            {
                                Orderx.PrevInvno = !string.IsNullOrEmpty(Orderx.PrevInvno)?Orderx.PrevInvno:row.InvoiceNo;
                            }
                            if (order == "RunningOrder")
                            {
                                tempData.RunningOrder = true;
                            }

                            tempData.slNo = NextId;

                            tempData.Bundle = row.Bundle ?? 1.0;
                            tempData.Name = row.Item ?? "";
                            tempData.Code = row.Code ?? "";
                            tempData.@alias = row.Alias ?? "";
                            // A line is interstate when the shipment is marked interstate or the
                            // row carries IGST.
                            tempData.intersate = (Shipmentx.Interstate) ? true : (row.IGST ?? 0) != 0;
                            tempData.Tx = row.Tx ?? "";
                            tempData.Cess = ZendeRixHelper.ToDouble(row.Cess ?? "0");
                            tempData.Tax = row.Vat ?? 0.0;
                            tempData.MRP = row.Mrp ?? 0.0;
                            tempData.NUE = "Edit";
                            tempData.qtyin = new InvoiceDataQtyUnits { UoM = row.Qtyin ?? string.Empty, Conv = row.Bundle ?? 1.0 };
                            tempData.BuyingPrice = row.Wholesale ?? 0.0;
                            tempData.uniqid = Guid.NewGuid().ToString("N");
                            tempData.RefInvoice = row.Refinvoice ?? string.Empty;
                            if (table == "sales_items")
                            {
                                // On posted sales, the delete marker lives on Ref.
                                tempData.CancelOrder = (row.Ref == "delete" || row.Ref == "delete1");
                            }
                            else if (table == "orders")
                            {
                                // On orders the delete marker lives on `refinvoice`.
                                tempData.CancelOrder =
                                    string.Equals(row.Refinvoice, "delete", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(row.Refinvoice, "delete1", StringComparison.OrdinalIgnoreCase);
                            }

                            PelbeVanInvoiceHelper.LoadItemMore(tempData);
                            // A missing buying price is taken from the item list, or set to 0 when
                            // the item is not found.
                            if (tempData.BuyingPrice == 0)
                            {
                                tempData.BuyingPrice = ItemsModel._itemList.GetItemByUid(tempData.uid) != null ? ItemsModel._itemList.GetItemByUid(tempData.uid).BuyingPrice : 0;
                            }
                            tempData.moreDetails = row.Moredetails.ShallowCopy();
                            tempData.moreDetails.bookingX.members.CalcTotal();
                            // Saved sub-categories are switched back on by matching Desc. Names
                            // that no longer exist on the item are ignored.
                            if (row.Moredetails.SCat.Any())
                            {
                                foreach (var _scat in row.Moredetails.SCat.Select(x=>x.Desc).ToList())
                                {
                                    if (tempData.item_More.SCat.Any(y => y.Desc == _scat))
                                    {
                                        tempData.item_More.SCat.Where(y => y.Desc == _scat).First().active = true;
                                    }
                                }
                            }
                            if (tempData.moreDetails.HasBatch)
                            {
                                // The batch list is rebuilt from the search list, skipping entries
                                // that have no batch number.
                                tempData.item_More.BatchList.Clear();
                                foreach (var it in ItemsModel._itemList.ItemSearchList.Where(x => x.uid == tempData.uid))
                                    if (it.Batch != null && !string.IsNullOrEmpty(it.Batch.BatchNo))
                                        tempData.item_More.BatchList.Add(it.Batch);
                            }
                            // The stored line price includes AC, addon and order-type surcharge; show the basic rate.
                            tempData.price = (row.Price ?? 0.0) - (tempData.moreDetails.AC + tempData.moreDetails.Addon + tempData.moreDetails.OrderTypeSurchargeAmt);

                            PelbeVanInvoiceHelper.RestoreSavedLineChildAndPrice(tempData);

                            PelbeVanInvoiceHelper.PopulateQtyUnits(tempData);

                            // Estimates never touch stock. For other tables, each line's quantity
                            // times Bundle goes into the previous-stock records. For example, qty
                            // 2 with Bundle 12 gives 24 units.
                            if (table != "estimate")
                            {
                                //Update item stock
                                double qtyin = 0, qtyout = 0, qtyinhold = 0, qtyouthold = 0;
                                // A line counts as rental if either the line or its saved details
                                // say Rental.
                                var RentalType = tempData.Porc == Constants.ItemsType.Rental || tempData.moreDetails.porc == Constants.ItemsType.Rental;
                                // Posted sales move real stock, except rentals, which use the hold
                                // columns. Orders always use the hold columns because nothing has
                                // left stock yet.
                                if (table == "sales_items" || table == "sales_items_temp")
                                {
                                    if (RentalType)
                                    {
                                        qtyouthold = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? 0 : (tempData.qty * tempData.Bundle);
                                        qtyinhold = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? (tempData.qty * tempData.Bundle) : 0;
                                    }
                                    else
                                    {
                                        qtyout = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? 0 : (tempData.qty * tempData.Bundle);
                                        qtyin = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? (tempData.qty * tempData.Bundle) : 0;
                                    }
                                }
                                else if (table == "orders")
                                {
                                    qtyouthold = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? 0 : (tempData.qty * tempData.Bundle);
                                    qtyinhold = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? (tempData.qty * tempData.Bundle) : 0;
                                }

                                if (tempData.moreDetails.InStock.Any())
                                {
                                    foreach (var ingr in tempData.moreDetails.InStock)
                                    {
                                        AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            Stock_in = qtyin * ingr.ingredient_qty,
                                            Stock_out = qtyout * ingr.ingredient_qty,
                                            Stock_in_hold = qtyinhold * ingr.ingredient_qty,
                                            Stock_out_hold = qtyouthold * ingr.ingredient_qty,
                                            UID = ingr.ingredient_id,
                                            Variant_id = PelbeVanInvoiceHelper.IngrStockVariantId(ingr),
                                            Loc_id = PelbeVanInvoiceHelper.IngrStockLocIdForSale(ingr, tempData.moreDetails.LocationId)
                                        });
                                    }
                                    string varient = string.Empty;
                                    if (tempData.moreDetails.VIdx != 0)
                                    {
                                        if (tempData.moreDetails.SingleCode)
                                        {
                                            varient = $"{tempData.moreDetails.VIdx}";
                                        }
                                        else if (tempData.moreDetails.MultiCode)
                                        {
                                            // The variant key is VIdx alone for single-code items
                                            // and VIdx✰VCode for multi-code items. It stays empty
                                            // when VIdx is 0.
                                            varient = $"{tempData.moreDetails.VIdx}✰{tempData.moreDetails.VCode}";
                                        }
                                    }

                                    // In this record the directions are swapped: what the line
                                    // took out is entered as stock in, and what it brought in as
                                    // stock out. The ingredient records above keep the line's own
                                    // direction.
                                    AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        UID = tempData.uid,
                                        Variant_id = varient,
                                        Batch_id = tempData.moreDetails.Batch.BatchNo,
                                        Loc_id=string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                        Stock_in = qtyout,
                                        Stock_out = qtyin,
                                        Stock_in_hold = qtyouthold,
                                        Stock_out_hold = qtyinhold
                                    });

                                }
                                if (tempData.moreDetails.MultiCode && tempData.moreDetails.VCodeList?.Count > 0)
                                {
                                    // With multiple codes, each code in VCodeList stands for one
                                    // piece. Every code gets one Bundle's worth in the direction
                                    // that is non-zero, whatever the line quantity. For example,
                                    // Bundle 6 with three codes gives three records of 6.
                                    double qtyout1 = qtyout > 0 ? (1 * tempData.Bundle) : 0;
                                    double qtyin1 = qtyin > 0 ? (1 * tempData.Bundle) : 0;
                                    double qtyinhold1 = qtyinhold > 0 ? (1 * tempData.Bundle) : 0;
                                    double qtyouthold1 = qtyouthold > 0 ? (1 * tempData.Bundle) : 0;
                                    foreach (var vcode in tempData.moreDetails.VCodeList)
                                    {
                                        AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            UID = tempData.uid,
                                            Variant_id = $"{tempData.moreDetails.VIdx}✰{vcode}",
                                            Batch_id = tempData.moreDetails.Batch.BatchNo,
                                            Loc_id = string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                            Stock_in = qtyin1,
                                            Stock_out = qtyout1,
                                            Stock_in_hold = qtyinhold1,
                                            Stock_out_hold = qtyouthold1
                                        });
                                    }
                                }
                                else
                                {
                                    string varient = string.Empty;
                                    if (tempData.moreDetails.VIdx != 0)
                                    {
                                        if (tempData.moreDetails.SingleCode)
                                        {
                                            varient = $"{tempData.moreDetails.VIdx}";
                                        }
                                        else if (tempData.moreDetails.MultiCode)
                                        {
                                            varient = $"{tempData.moreDetails.VIdx}✰{tempData.moreDetails.VCode}";
                                        }
                                    }
                                    AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        UID = tempData.uid,
                                        Variant_id = varient,
                                        Batch_id = tempData.moreDetails.Batch.BatchNo,
                                        Loc_id = string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                        Stock_in = qtyin,
                                        Stock_out = qtyout,
                                        Stock_in_hold = qtyinhold,
                                        Stock_out_hold = qtyouthold
                                    });
                                }
                            }

                            tempData.Porc = tempData.moreDetails.porc;
                            tempData.AdditionalSum();
                            tempData.TxLoad();
                            tempData.editing = true;
                            tempData.ApplyDiscountLimit = false;

                            tempData.DiscountPerOnTaxable = row.Disc ?? 0;
                            await PelbeVanInvoiceHelper.PopulateCartStockLocationsAsync(tempData);

                            AddData(tempData, false, false);
                            _InvoiceData.isDataAdding = false;
                        }
                        // AC and the order-type surcharge are applied once, after all lines are
                        // added, because line prices were loaded without them.
                        AC = Orderx.AC;
                        AddACPrice(true);
                        AddOrderTypeSurcharge();

                        // Merge loads only stitch the extra line rows onto the loaded header.
                        if (mergeLoad)
                        {
                            // Returning here still runs the finally block, so InvoiceLoading is
                            // cleared.
                            return;
                        }

                        var isnew = !firstLine;
                        var jobNo = Orderx.JC;
                        // A job card with no saved job number uses the invoice number instead.
                        if (string.IsNullOrEmpty(jobNo) && BillMode == Constants.BillMode.JobCard)
                        {
                            jobNo = !string.IsNullOrEmpty(loadIdForSql) ? loadIdForSql : InvoiceNo;
                        }

                        // Job card: match row to document by job/invoice number.
                        if (!string.IsNullOrEmpty(jobNo))
                        {
                            LoadJobStatus();
                            var Jcs = new List<Jobcard>();
                            var jobNoSearch = PelbeVanDb.MEs(jobNo);
                            var estLoad = PelbeVanDb.MEs(table);
                            var invNoForJobMatch = string.IsNullOrEmpty(loadIdForSql) ? InvoiceNo ?? "" : loadIdForSql;
                            var invEscForJob = PelbeVanDb.MEs(string.IsNullOrEmpty(invNoForJobMatch)
                                ? jobNo
                                : invNoForJobMatch);
                            // The first match must come from the same table. Rows whose invNo
                            // matches are sorted first, then the newest id, and only the first row
                            // is kept.
                            var jcsql = $"SELECT `id`,`moredetails` FROM jobcard WHERE COALESCE(`moredetails`->>'$.table','') = '{estLoad}' " +
                                $"AND (COALESCE(`moredetails`->>'$.jobNo', '') = '{jobNoSearch}' OR COALESCE(`moredetails`->>'$.invNo', '') IN ('{jobNoSearch}', '{invEscForJob}')) " +
                                $"ORDER BY (COALESCE(`moredetails`->>'$.invNo', '') = '{invEscForJob}') DESC, `id` DESC ; ";
                            await foreach (var jobs in PelbeVanDb.MySQLStreamAsync(jcsql, (r) => new Jobcard
                            {
                                Id = r.GetInt32("id"),
                                Moredetails = ZendeRixHelper.TryDeserialize<JobCardMain>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new JobCardMain()
                            }, "", null))
                            {
                                Jcs.Add(jobs);
                                break;
                            }
                            if (Jcs.Count == 0)
                            {
                                // If none is found, the table filter is dropped and the job number
                                // is matched alone.
                                var jcsql2 = $"SELECT `id`,`moredetails` FROM jobcard WHERE (COALESCE(`moredetails`->>'$.jobNo', '') = '{jobNoSearch}' OR COALESCE(`moredetails`->>'$.invNo', '') = '{jobNoSearch}') ; ";
                                await foreach (var jobs in PelbeVanDb.MySQLStreamAsync(jcsql2, (r) => new Jobcard
                                {
                                    Id = r.GetInt32("id"),
                                    Moredetails = ZendeRixHelper.TryDeserialize<JobCardMain>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new JobCardMain()
                                }, "", null))
                                {
                                    Jcs.Add(jobs);
                                    break;
                                }
                            }
                            if (Jcs != null && Jcs.Count() > 0)
                            {
                                _jobCard = Jcs[0].Moredetails;
                                _jobCard.JobCardMd?.LoadPrintFormats(_jobCard.JobCardMd);
                                RestoreJobCardPrintTemplate(Orderx?.BillJson);
                                _jobCard.idx = Jcs[0].Id.ToString();
                                _jobCard.JobCardMd?.EnsureNextServiceDate(_jobCard.date);
                                if (!string.IsNullOrWhiteSpace(_jobCard.time))
                                {
                                    // The job time is read as a date-time first, then as a time
                                    // span. Only the time of day is used, on the invoice date.
                                    if (DateTime.TryParse(_jobCard.time, out var jobTimeLoad))
                                        invTime = invDate.Date.Add(jobTimeLoad.TimeOfDay);
                                    else if (TimeSpan.TryParse(_jobCard.time, out var jobSpanLoad))
                                        invTime = invDate.Date.Add(jobSpanLoad);
                                }
                                if (!string.IsNullOrEmpty(_jobCard.jobNo))
                                {
                                    //Select jobNo
                                    Orderx.JC = _jobCard.jobNo;
                                }
                                // The number used for loading takes precedence. The job card's
                                // invNo is used only when no rows were read and no number was
                                // given.
                                if (!isnew && string.IsNullOrEmpty(loadIdForSql) && !string.IsNullOrEmpty(_jobCard.invNo))
                                {
                                    InvoiceNo = InvoiceNoTemp = _jobCard.invNo;
                                }
                                else if (!string.IsNullOrEmpty(loadIdForSql))
                                {
                                    InvoiceNo = InvoiceNoTemp = loadIdForSql;
                                }
                                // PIN loads keep the table they were opened from.
                                _tableTemp = PinExistingInvoiceNo ? table : _jobCard.table;

                                foreach (var jc in _jobCard.JobCardMd.Data
                                    .Where(x => !string.IsNullOrEmpty(x.dbdatas)
                                                && string.Equals(x.datafrom, "Database", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (string.Equals(jc.dbdatas, "Supplier", StringComparison.OrdinalIgnoreCase))
                                        jc.ListitemsIgnore = PelbeVanInvoiceHelper.LoadToListJC("SupplierId", "Supplier", "supplier");
                                    else if (string.Equals(jc.dbdatas, "Customer", StringComparison.OrdinalIgnoreCase))
                                        jc.ListitemsIgnore = PelbeVanInvoiceHelper.LoadToListJC("id", "Name", "customer");
                                    else if (string.Equals(jc.dbdatas, "Staff", StringComparison.OrdinalIgnoreCase))
                                        jc.ListitemsIgnore = PelbeVanInvoiceHelper.LoadToListJC("idstaff_register", "fname_staff", "staff_register");
                                }

                                PelbeVanInvoiceHelper.RestoreStaffComboFromAgent(this);

                                foreach (var f in _jobCard.JobCardMd.Data)
                                {
                                    f.RestoreSelectedOptions();
                                }

                                // Card buttons follow the job row's own table.
                                var jcTableKey = (_jobCard.table ?? "").Trim();
                                if (string.Equals(jcTableKey, "estimate", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = true;
                                    UI.ViewJCOrderBtn = true;
                                    UI.btnJCSave = true;
                                }
                                else if (string.Equals(jcTableKey, "orders", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = false;
                                    UI.ViewJCOrderBtn = true;
                                    UI.btnJCSave = true;
                                }
                                else if (string.Equals(jcTableKey, "sales_items", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = false;
                                    UI.ViewJCOrderBtn = false;
                                    UI.btnJCSave = true;
                                }
                                else
                                {
                                    UI.jobEstimatebtn = false;
                                    UI.ViewJCOrderBtn = false;
                                    UI.btnJCSave = false;
                                }

                                if (deleteConvert)
                                {
                                    _jobCard.isEditting = true;
                                }

                                editing = true;

                                if (!string.IsNullOrEmpty(_jobCard.cusid) && Customerx.cosid == "")
                                {

                                    AllowCustomerSearch = false;
                                    PelbeVanInvoiceHelper.SelectCustomer(this, _jobCard.cusid);
                                }
                            }
                            else if (!isnew && string.IsNullOrEmpty(loadIdForSql) && !PinExistingInvoiceNo)
                            {
                                return;
                            }
                        }
                        // inputchenge recalculates cash. If the saved cash or balance was
                        // positive, both are put back. A balance is not put back when the wallet
                        // toggle was loaded and the saved balance is negative; for example, TBal
                        // of -50 with toWallet stays as recalculated.
                        var j = invPay.cash;
                        var k = invPay.TBal;
                        inputchenge();
                        if (!invPay.XWallet && invPay.XCash && invPay.cash != j)
                        {
                            if (j > 0 || k > 0)
                            {
                                invPay.cash = j;
                                if (!toWalletLoaded || k >= 0)
                                    invPay.TBal = k;
                                invPay.CalcTotalBalance();
                            }

                        }

                        prevCustomer = Customerx.cosid;

                        // PayLater resets the payment but keeps the wallet figures across the
                        // Dispose.
                        if (BillMode == Constants.BillMode.PayLater)
                        {
                            var wB = invPay.walletBalance;
                            var sw = invPay.spendableWallet;
                            invPay.Dispose();
                            invPay.Payee = Customerx.cosid;
                            PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                            invPay.cash = invPay.invTotal;
                            // The cash shown is the rounded total only when both rounding rules
                            // are on.
                            if (PelbevanPref._orgRules.RoundOff && PelbevanPref._orgRules.RountOffCash)
                                CashpaidTxt = totalSumRound;
                            else
                                CashpaidTxt = totalSum;
                            invPay.spendableWallet = sw;
                            invPay.walletBalance = wB;
                            if (invPay.XWallet && invPay.walletBalance < 0)
                                PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                            ApplyPayLaterTradingStreamUi();
                        }

                        // Converting makes a new bill dated today. Payment starts fresh but keeps
                        // the advance, editing is turned off and a new temporary number is issued.
                        if (convertedFromOrder)
                        {
                            var adv = invPay.TAdv;
                            invDate = DateTime.Today;
                            invPay.Dispose();
                            invPay.Payee = Customerx.cosid;
                            invPay.invTotal = invPay.ConvTotal;
                            invPay.XCash = true;
                            invPay.TAdv = adv;
                            txtxtx = "";
                            editing = false;
                            Table = "sales_items";
                            // A conversion started from a job card stays a job card, now against
                            // sales_items.
                            if (billModeSnapshot == Constants.BillMode.JobCard || _windowType == Constants.SalesWindowType.JobCard)
                            {
                                BillMode = Constants.BillMode.JobCard;
                                _jobCard.table = "sales_items";
                                _jobCard.mode = BillMode.ToString();
                                if (!string.IsNullOrWhiteSpace(Customerx?.cosid))
                                {
                                    _jobCard.cusid = Customerx.cosid;
                                    if (!string.IsNullOrWhiteSpace(Customerx.cosname))
                                        _jobCard.cusName = Customerx.cosname;
                                }
                                _jobCard.isEditting = true;
                                NormalizeJobCardBillFormat(JobCardPrintFormat);
                                inputchenge();
                                invPay.CalcTotalBalance();
                                await PelbeVanInvoiceHelper.SetTempInvoiceNumber(this);
                                await LoadJobTemplates();
                                UI.jobEstimatebtn = false;
                                UI.ViewJCOrderBtn = false;
                                UI.btnJCSave = true;
                            }
                            else
                            {
                                BillMode = Constants.BillMode.Bill1;
                                this.BillFormat = "";
                                inputchenge();
                                invPay.CalcTotalBalance();
                                await PelbeVanInvoiceHelper.SetTempInvoiceNumber(this);
                                SetDefaultJson();
                            }
                        }

                        // Interstate is only ever turned on here, never off.
                        Shipmentx.Interstate = Shipmentx.Interstate || Data.Any(x => x.intersate == true);
                        if (BillMode == Constants.BillMode.BookOrder || BillMode == Constants.BillMode.BookEst || BillMode == Constants.BillMode.BookSale)
                        {
                            // Booking modes copy the booking from the first line. Data.First()
                            // throws when no line was loaded.
                            _InvoiceData.moreDetails.bookingX = Data.First().moreDetails.bookingX.ShallowCopy();
                            _InvoiceData.moreDetails.bookingX.members.CalcTotal();
                            if (BillMode == Constants.BillMode.BookOrder)
                            {
                                UI.btnBookSave = true;
                                UI.bookEstimatebtn = false;
                            }
                            else if (BillMode == Constants.BillMode.BookEst)
                            {
                                UI.btnBookSave = true;
                                UI.bookEstimatebtn = true;
                            }
                            else
                            {
                                UI.btnBookSave = false;
                                UI.bookEstimatebtn = false;
                            }
                        }
                    }

                    // A part-paid order with an advance starts with no cash due.
                    if (Orderx?.AdvanceAmount > 0 && invPay?.XPart == true && table == "orders")
                    {
                        invPay.cash = 0;
                    }

                    if (invPay != null)
                    {
                        // Without order details, the advance is 0.
                        invPay.TAdv = Orderx?.AdvanceAmount   ?? 0;
                        if (BillMode == Constants.BillMode.Return)
                        { invPay.CanResetWallet = false; }
                        invPay.toWallet = toWalletLoaded;
                        invPay.CalcTotalBalance();
                        // For returns, the loaded toggle is written once more after the balance is
                        // recalculated, so it is the value left in place.
                        if (BillMode == Constants.BillMode.Return)
                        {
                            invPay.toWallet = toWalletLoaded;
                        }
                    }
                    // POS, tab and running modes, or the POS setting, restore the saved order
                    // type.
                    if (BillMode == Constants.BillMode.PosBill || BillMode == Constants.BillMode.PosOrder || BillMode == Constants.BillMode.TabOrder || BillMode == Constants.BillMode.RunningOrder
                        || BillMode == Constants.BillMode.TabBill || SettingsModel._PelbevanSet.PosM)
                    {
                        PelbeVanInvoiceHelper.RestOrderType(this, Orderx.orderType);
                    }

                    UI.ItemSearchShow = false;
                    // Buttons unlocked at the start are locked again once the load finishes.
                    UI.LockSalesButtons = true;

                    invPay.ShallowCopy();
                    invPay.RestoreLoadedPaymentMethod(CCC);
                    await PelbeVanInvoiceHelper.SetTradeWindowButtons(this);
                    await PelbeVanInvoiceHelper.SyncInvoiceChequeUiFromLedgerAsync(this);

                    // The number is set again after the helper calls above, except on a convert,
                    // which keeps its new temporary number.
                    if (!converting && !string.IsNullOrEmpty(loadIdForSql))
                    {
                        InvoiceNo = InvoiceNoTemp = loadIdForSql;
                    }
                    // Refresh the conversion source references.
                    NotifyConversionSourceRefs();
            }
            finally
            {
                // Only the latest load clears the flag, so an older load cannot unlock a newer
                // one.
                if (loadGen == _loadGeneration)
                    InvoiceLoading = false;
            }
        }
    }
}

using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DeviceId;
using Newtonsoft.Json;
using OffersModel;
using DeviceId.Encoders;
using MySqlConnector;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models.SalesModel
{
    public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
    {
        // =========================
        // LOAD INVOICE
        // =========================
        public async Task openInvoice(
            bool newInvoice,
            string explicitInvoiceNo = null,
            bool converting = false,
            bool _deleteConvert = false,
            string order = "",
            List<int> mergeRowIds = null)
        {
            int myGen = 0;   // stale-write guard
            bool isMerge = mergeRowIds != null && mergeRowIds.Count > 0;
            if (!InvoiceLoading)
            {
                myGen = ++_loadGeneration;
                InvoiceLoading = true;

                string invoiceNo;
                if (string.IsNullOrWhiteSpace(explicitInvoiceNo))
                    invoiceNo = (InvoiceNo ?? "").Trim();
                else
                    invoiceNo = explicitInvoiceNo.Trim();

                string table = Table;

                BillMode currentBillMode = BillMode;
                var currentBillFormat = BillFormat;

                bool toWallet = false;
                try
                {

                    if (!isMerge)
                    {
                        if (newInvoice) ZendeRix.cs.PelbeVanInvoiceHelper.newinvoice(this, true);
                        else this.Dispose();
                        editing = true;
                        InvoiceNo = invoiceNo;
                        Table = table;
                        BillMode = currentBillMode;
                        _editingPostedBillMode = currentBillMode;
                        BillFormat = currentBillFormat;
                        UI.LockSalesButtons = false;
                        convertedFromOrder = converting;
                        deleteConvert = _deleteConvert;
                    }

                    string tabler = Table;
                    if (order == "RunningOrder")
                    {
                        tabler = "orders";
                        RunningOrder = true;
                    }

                    if (BillMode == BillMode.Estimate)
                        tabler = "estimate";

                    if (BillMode == BillMode.Return)
                        tabler = "sales_items";

                    if (order == "BookOrder" || order == "SalesOrder")
                        tabler = "orders";
                    else if (order == "BookSale")
                        tabler = "sales_items";

                    // A _temp hint (or no hint on a pinned number) is resolved to the posted
                    // table of the current bill mode.
                    if (string.Equals(tabler, "sales_items_temp", StringComparison.OrdinalIgnoreCase)
                        || (PinExistingInvoiceNo && string.IsNullOrWhiteSpace(tabler)))
                    {
                        string postedTable = TradingDocumentPostedTable(BillMode);
                        tabler = postedTable;
                    }

                    if (PinExistingInvoiceNo && string.Equals(tabler, "sales_items_temp", StringComparison.OrdinalIgnoreCase))
                        tabler = "sales_items";

                    if (!string.IsNullOrEmpty(tabler))
                    {
                        string closing = "", histModeSql = "", text;
                        bool invTrim = PinExistingInvoiceNo || !string.IsNullOrWhiteSpace(explicitInvoiceNo);

                        if (invTrim)
                        {
                            closing = "";
                            histModeSql = " AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ";
                        }
                        else if (tabler == "estimate")
                        {
                            closing = " AND (`mode` IN ('Estimate', 'Converted', 'ConvertedSales', 'BookEst', 'JobCard') OR `mode` = 'TabBill') ";
                            histModeSql = " AND (`invoicetype` IN ('Estimate', 'Converted', 'ConvertedSales', 'BookEst', 'JobCard') OR `invoicetype` = 'TabBill') AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                        }
                        else if (BillMode != BillMode.Unknown)
                        {
                            if (BillMode == BillMode.Bill1)
                            {
                                closing = " AND (`mode` = 'Bill1' OR `mode` = 'PosBill' OR `mode` = 'TabBill') ";
                                histModeSql = " AND (`invoicetype` = 'Bill1' OR `invoicetype` = 'PosBill' OR `invoicetype` = 'TabBill' OR `invoicetype` = 'Converted') AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                            }
                            else
                            {
                                closing = $" AND (`mode` = '{BillMode}'  or `mode` = 'TabBill') ";
                                histModeSql = $" AND (`invoicetype` = '{BillMode}' or `invoicetype` = 'TabBill' or `invoicetype` = 'Converted') AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                            }
                        }

                        var insertNo = PelbeVanDb.MEs(invoiceNo);
                        string storedInvoiceNo = await ResolveStoredInvoiceNoForLoadAsync(tabler, invoiceNo, histModeSql, invTrim);

                        // A newer open superseded this one while awaiting I/O — bail before any mutation.
                        if (myGen != _loadGeneration) return;

                        OriginalUntrimmedInvoiceNo = storedInvoiceNo;
                        if (!string.IsNullOrWhiteSpace(storedInvoiceNo) && !string.Equals(storedInvoiceNo, invoiceNo, StringComparison.Ordinal))
                        {
                            invoiceNo = storedInvoiceNo.Trim();
                            InvoiceNo = invoiceNo;
                            insertNo = PelbeVanDb.MEs(invoiceNo);
                        }

                        string invoiceSql = invTrim
                            ? $"SELECT * from `{tabler}` WHERE TRIM(`InvoiceNo`)='{insertNo}' {histModeSql}  "
                            : $"SELECT * from `{tabler}` WHERE `InvoiceNo`='{insertNo}' {histModeSql}  ";

                        string qry = invoiceSql;

                        // Merge load: restrict to the selected rows instead of every row sharing the invoice number.
                        if (isMerge)
                            qry += $" AND `id` IN ({string.Join(",", mergeRowIds)}) ";

                        string moreDetailsSql = invTrim
                            ? $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{tabler}' and TRIM(`RefNo`)='{insertNo}' {closing} LIMIT 1;"
                            : $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{tabler}' and `RefNo`='{insertNo}' {closing} ;";

                        if (isMerge)
                            text = "";
                        else
                            text = await PelbeVanDb.MySQLStringAsync(moreDetailsSql);

                        if (myGen != _loadGeneration) return;

                        // Fallback without the mode filter when the filtered lookup found nothing.
                        if (!isMerge && string.IsNullOrWhiteSpace(text))
                        {
                            text = await PelbeVanDb.MySQLStringAsync(
                                invTrim
                                    ? $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{tabler}' and TRIM(`RefNo`)='{insertNo}' LIMIT 1;"
                                    : $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{tabler}' and `RefNo`='{insertNo}' LIMIT 1;");

                            if (myGen != _loadGeneration) return;
                        }

                        _tableTemp = tabler;
                        Table = tabler;

                        InvMoreDetails tempmoredetails;

                        if (ZendeRixHelper.IsValidJson(text))
                        {
                            tempmoredetails = JsonConvert.DeserializeObject<InvMoreDetails>(text) ?? new InvMoreDetails();
                            Shipmentx = tempmoredetails.Shipmentx.ShallowCopy();
                            Orderx = tempmoredetails.Orderx.ShallowCopy();
                            cardType = Shipmentx.cardType;
                            toWallet = tempmoredetails.PayX.toWallet;

                            invPay = tempmoredetails.PayX.ShallowCopy();
                            invPay.toWallet = toWallet;
                            invPay.TBal = tempmoredetails.PayX.TBal;
                            invPay.cash = tempmoredetails.PayX.cash;
                            invPay.LoadedWalletOnInvoice = Math.Max(0, tempmoredetails.PayX.TWallet);
                            LoadedDueOnInvoice = Math.Max(0, tempmoredetails.PayX.TDue);
                            if (tempmoredetails.IssuedGroupCoupons != null && tempmoredetails.IssuedGroupCoupons.Count > 0)
                            {
                                IssuedGroupCoupons = new ObservableCollection<IssuedGroupCouponMd>(tempmoredetails.IssuedGroupCoupons);
                                if (Orderx != null && string.IsNullOrWhiteSpace(Orderx.GroupCoupons))
                                    Orderx.GroupCoupons = string.Join(", ", tempmoredetails.IssuedGroupCoupons.Select(c => c.CouponCode));
                            }
                            else
                            {
                                IssuedGroupCoupons = new ObservableCollection<IssuedGroupCouponMd>();
                            }
                            tempmoredetails.PayX.ShowPartPayment = false;

                            // detect order table
                            if (tabler == "orders")
                            {
                                invPay.TAdv = Orderx.AdvanceAmount;
                            }
                        }

                        bool first = true;

                        await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                            qry,
                            r => new SalesItems()
                            {
                                Id = r.GetInt32("id"),
                                ItemID = r.GetString("uid"),
                                Item = r.GetString("item"),
                                Code = r.GetString("code"),
                                Alias = r.GetString("alias"),
                                Qty = r.GetDouble("qty"),

                                Wholesale = r.GetDouble("wholesale"),
                                Mrp = r.GetDouble("mrp"),
                                Cost = r.GetDouble("cost"),
                                NetCost = r.GetDouble("netcost"),
                                Addcost = r.GetDouble("addcost"),
                                Price = r.GetDouble("price"),
                                Profit = r.GetDouble("profit"),
                                Porc = r.GetString("porc"),
                                Batch = r.GetString("batch"),
                                SInCust = r.GetInt32("sincincust"),
                                Size = r.GetString("size"),
                                Tax = r.GetString("vat"),
                                Cess = r.GetString("cess"),
                                IGST = r.GetDouble("igst"),
                                Discamt = r.GetDouble("disc"),
                                Disc = r.GetDouble("disc1"),
                                Tenderdamt = r.GetDouble("thold_price"),
                                Cardpayment = r.GetDouble("card_price"),
                                Ccc = r.GetString("ccc"),
                                Ref = r.GetString("ref"),

                                Agent = r.GetString("agent"),
                                Staff = r.GetString("staff"),
                                Admin = r.GetString("admin"),

                                InvoiceNo = r.GetString("InvoiceNo"),
                                InvoiceNo1 = r.GetInt32("InvoiceNo1"),
                                Date = r.GetDateTime("date"),
                                Time = r.GetTimeSpan("time"),
                                Qtyin = r.GetString("qty_in"),
                                Invvid = r.GetInt32("invvtype"),
                                Moredetails = r.GetStringOrNull("moredetails"),
                                Bundle = r.GetDouble("bundle"),
                                AgentId = r.GetString("prev_id"),
                                Cosid = r.GetString("cost"),
                                CosName = r.GetString("prev_id"),
                                Biller = r.GetInt32("invbiller").ToString(),
                                InvType = r.GetString("invtype"),
                                Invoicetype = r.GetString("invoicetype"),
                                Usr = r.GetString("user") ?? "",
                                Device = ResolveDeviceLabel(r),
                                BillStatus = r.GetString("billstatus"),
                                Delivered = Sql.ToBool(r.GetInt32("delivered")),
                                Refinvoice = r.GetString("refinvoice"),
                                ServiceItem = Sql.ToBool(r.GetInt32("serviceitem")),

                            }))
                        {
                            // Header data is taken from the first row only.
                            if (first && !isMerge)
                            {
                                returnInvDate = DateTime.Today.ToString("yyyy-MM-dd");
                                first = false;

                                if (RunningOrder)
                                {
                                    Orderx.ConvertFromRefNo = row.InvoiceNo;
                                    Orderx.ConvertFromMode = row.Invoicetype;
                                    Orderx.ConvertFromTable = tabler;
                                }
                                else if (!converting)
                                {
                                    invDate = row.Date ?? DateTime.Today;
                                    invTime = DateTime.Parse(invDate.ToString("yyyy-MM-dd") + " " + row.Time);
                                    Orderx.PrevDate = invDate.ToString("yyyy-MM-dd");
                                }
                                else
                                {
                                    Orderx.ConvertFromRefNo = row.InvoiceNo;
                                    Orderx.ConvertFromMode = row.Invoicetype;
                                    Orderx.ConvertFromTable = tabler;
                                }

                                if (tabler == "sales_items")
                                {
                                    Ref = row.Ref;
                                    CCC = row.Ccc;
                                    cardamt = ZendeRixHelper.ToDouble(row.Cardpayment.ToString() ?? "0");
                                    CashpaidTxt = ZendeRixHelper.ToDouble(row.Payment.ToString() ?? "0");
                                }

                                if (string.IsNullOrEmpty(row.AgentId) == false)
                                {
                                    Orderx.BookingAgent = Agent = row.AgentId;
                                    Orderx.Orderagent = await PelbeVanDb.MySQLStringAsync($"SELECT CONCAT(`fname_staff`,' ',`lname_staff`) FROM `staff_register` WHERE `idstaff_register` ='{PelbeVanDb.MEs(row.AgentId)}' ");
                                }

                                if (string.IsNullOrEmpty(row.Cosid) == false)
                                {
                                    CustomerSearch = row.CosName ?? string.Empty;
                                    Customerx.cosid = row.Cosid ?? string.Empty;
                                    AllowCustomerSearch = false;
                                    ZendeRix.cs.PelbeVanInvoiceHelper.SelectCustomer(this, row.Cosid ?? string.Empty);
                                }
                                InvoiceNoTemp = InvoiceNo = string.IsNullOrEmpty(invoiceNo) ? (row.InvoiceNo ?? "") : invoiceNo;
                                InvoiceNo1 = row.InvoiceNo1.ToString() ?? "";
                                BillerId = row.Biller ?? "";
                                invvvtxt = row.Invvid.ToString() ?? "";
                                BillFormat = Orderx.BillJson;
                                // Loaded rows adopt their own bill mode.
                                if (Enum.TryParse(row.Invoicetype, out BillMode parsedBillMode))
                                {
                                    BillMode = parsedBillMode;
                                    _editingPostedBillMode = parsedBillMode;
                                }
                                BillStatus = row.BillStatus ?? string.Empty;
                                editing = true;
                                string chk = await PelbeVanDb.MySQLStringAsync($"SELECT MAX(id) FROM `{tabler}` WHERE InvoiceNo = '{insertNo}'");
                                _editLoadedMaxId = chk;

                                if (tabler == "sales_items")
                                {
                                    editing = true;
                                    counterCloseTime = row.Ref ?? string.Empty;
                                    if (string.IsNullOrEmpty(counterCloseTime.Replace(" ", "")) == false)
                                    {
                                        counterOpen = false;
                                    }
                                }
                                else if (tabler == "orders")
                                {
                                    editing = true;
                                    if (Orderx.AdvanceAmount > 0 && invPay.XPart)
                                    {
                                        invPay.cash = 0;
                                        invPay.ClearaddPay();
                                        invPay.TAdv = Orderx.AdvanceAmount;
                                        counterCloseTime = await PelbeVanDb.MySQLStringAsync($"SELECT coalesce(`moredetails`->> '$.closing','') FROM acctransaction WHERE `Type`= 'Order' AND `PelbevanRef`= '{BillMode}' AND `Reference`= '{insertNo}'");

                                        if (string.IsNullOrEmpty(counterCloseTime.Replace(" ", "")) == false)
                                        {
                                            counterOpen = false;
                                        }
                                    }
                                    else
                                    {
                                        invPay.Dispose();
                                        invPay.Payee = Customerx.cosid;
                                        invPay.invTotal = invPay.ConvTotal;
                                        ZendeRix.cs.PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                                    }
                                    invPay.cash = invPay.invTotal;
                                }
                                else if (tabler.ToLower() == "estimate")
                                {
                                    editing = true;
                                }

                                if (BillMode == BillMode.BookSale || BillMode == BillMode.BookOrder)
                                {
                                    editing = true;
                                }
                            }

                            var tempData = new InvoiceData();
                            _InvoiceData.isDataAdding = true;

                            // Preserve the source row PK verbatim.
                            tempData.RowId = row.Id ?? 0;
                            if (tempData.RowId != 0) _loadedRowIds.Add(tempData.RowId);


                            tempData.uid = row.ItemID ?? "";
                            tempData.qty = tempData.maxSale = row.Qty ?? 0;
                            tempData.uniqid = Guid.NewGuid().ToString("N");

                            if (BillMode == BillMode.Return)
                            {
                                tempData.qty = tempData.qty * -1;
                                returnInvDate = (row.Date ?? DateTime.Today).ToString("yyyy-MM-dd");
                                returnInvNo = row.InvoiceNo ?? "";
                                invDate = row.Date ?? DateTime.Today;
                            }
                            else
                            {
                                Orderx.PrevInvno = !string.IsNullOrEmpty(Orderx.PrevInvno) ? Orderx.PrevInvno : row.InvoiceNo;
                            }

                            if (order == "RunningOrder")
                            {
                                tempData.RunningOrder = true;
                            }

                            tempData.slNo = NextId;
                            tempData.Bundle = row.Bundle ?? 1;
                            tempData.Name = row.Item ?? "";
                            tempData.Code = row.Code ?? "";
                            tempData.alias = row.Alias ?? "";
                            tempData.intersate = !(row.IGST == 0 || !Shipmentx.Interstate);

                            tempData.Tx = row.Tx ?? "";
                            tempData.Cess = ZendeRixHelper.ToDouble(row.Cess ?? "0");
                            tempData.Tax = row.Vat ?? 0;
                            tempData.MRP = row.Mrp ?? 0;
                            tempData.NUE = "Edit";

                            tempData.qtyin = new InvoiceDataQtyUnits { UoM = row.Qtyin ?? string.Empty, Conv = row.Bundle ?? 1 };
                            tempData.BuyingPrice = row.Wholesale ?? 0;
                            tempData.uniqid = Guid.NewGuid().ToString("N");

                            // Carry refinvoice from DB row
                            tempData.RefInvoice = row.Refinvoice ?? string.Empty;
                            if (tabler == "sales_items")
                                tempData.CancelOrder = row.Ref == "delete" || row.Ref == "delete1" ? true : false;
                            else if (tabler == "orders")
                                tempData.CancelOrder = string.Equals(row.Refinvoice, "delete", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(row.Refinvoice, "delete1", StringComparison.OrdinalIgnoreCase);

                            ZendeRix.cs.PelbeVanInvoiceHelper.LoadItemMore(tempData);

                            if (tempData.BuyingPrice == 0) tempData.BuyingPrice = ItemsModel._itemList.ItemList.Where(x => x is { IsItemInService: true } and { ItemServicesTxt: "Services" } && x.ExtractedUID == tempData.uid).Any() ? ItemsModel._itemList.ItemList.Where(x => x is { IsItemInService: true } and { ItemServicesTxt: "Services" } && x.ExtractedUID == tempData.uid).First().BuyingPrice : 0;

                            tempData.moreDetails = row.Moredetails.ShallowCopy();
                            tempData.moreDetails.bookingX.members.CalcTotal();

                            if (row.Moredetails.SCat.Any())
                            {
                                foreach (string _scat in row.Moredetails.SCat.Select(x => x.Desc).ToList())
                                {
                                    if (tempData.item_More.SCat.Any(y => y.Desc == _scat))
                                        tempData.item_More.SCat.Where(y => y.Desc == _scat).First().active = true;
                                }
                            }
                            if (tempData.moreDetails.HasBatch == true)
                            {
                                tempData.item_More.BatchList.Clear();
                                foreach (var dd in ItemsModel._itemList.ItemSearchList.Where(x => x.UID == tempData.uid).ToList())
                                {
                                    if (dd.Batch != null && !string.IsNullOrEmpty(dd.Batch.BatchNo))
                                    {
                                        tempData.item_More.BatchList.Add(dd.Batch);
                                    }
                                }
                            }

                            tempData.price = (row.Price ?? 0) - (tempData.moreDetails.AC + tempData.moreDetails.Addon + tempData.moreDetails.OrderTypeSurchargeAmt);
                            ZendeRix.cs.PelbeVanInvoiceHelper.RestoreSavedLineChildAndPrice(tempData);

                            ZendeRix.cs.PelbeVanInvoiceHelper.PopulateQtyUnits(tempData);
                            if (tabler != "estimate")
                            {
                                double stock_in = 0, stock_out = 0, stock_in_hold = 0, stock_out_hold = 0;
                                bool ServiceType = tempData.Porc == ItemsType.Rental || tempData.moreDetails.porc == ItemsType.Rental;
                                if (tabler == "sales_items" || tabler == "sales_items_temp")
                                {
                                    if (ServiceType)
                                    {
                                        stock_out_hold = (tempData.isReturn == true || BillMode == BillMode.Return) == false ? (tempData.qty * tempData.Bundle) : 0;
                                        stock_in_hold = (tempData.isReturn == true || BillMode == BillMode.Return) == true ? (tempData.qty * tempData.Bundle) : 0;
                                    }
                                    else
                                    {
                                        stock_out = (tempData.isReturn == true || BillMode == BillMode.Return) == false ? (tempData.qty * tempData.Bundle) : 0;
                                        stock_in = (tempData.isReturn == true || BillMode == BillMode.Return) == true ? (tempData.qty * tempData.Bundle) : 0;
                                    }
                                }
                                else if (tabler == "orders")
                                {
                                    stock_out_hold = (tempData.isReturn == true || BillMode == BillMode.Return) == false ? (tempData.qty * tempData.Bundle) : 0;
                                    stock_in_hold = (tempData.isReturn == true || BillMode == BillMode.Return) == true ? (tempData.qty * tempData.Bundle) : 0;
                                }

                                if (tempData.moreDetails.InStock.Any())
                                {
                                    foreach (var ingr in tempData.moreDetails.InStock)
                                    {
                                        AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            Stock_in = stock_in * ingr.ingredient_qty,
                                            Stock_out = stock_out * ingr.ingredient_qty,
                                            Stock_in_hold = stock_in_hold * ingr.ingredient_qty,
                                            Stock_out_hold = stock_out_hold * ingr.ingredient_qty,
                                            UID = ingr.ingredient_id,
                                        });
                                    }
                                    string variant = string.Empty;
                                    if (tempData.moreDetails.VIdx != 0)
                                    {
                                        if (tempData.moreDetails.SingleCode == true)
                                        {
                                            variant = $"{tempData.moreDetails.VIdx}";
                                        }
                                        else if (tempData.moreDetails.MultiCode == true)
                                        {
                                            variant = $"{tempData.moreDetails.VIdx}✰{tempData.moreDetails.VCode}";
                                        }

                                    }
                                    AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        UID = tempData.uid,
                                        Variant_id = variant,
                                        Batch_id = tempData.moreDetails.Batch.BatchNo,
                                        Loc_id = string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                        Stock_in = stock_out,
                                        Stock_out = stock_in,
                                        Stock_in_hold = stock_out_hold,
                                        Stock_out_hold = stock_in_hold,
                                    });
                                }


                                if (tempData.moreDetails.MultiCode && tempData.moreDetails.VCodeList?.Count > 0)
                                {
                                    double stock_in_m, stock_out_m, stock_in_hold_m, stock_out_hold_m;
                                    stock_in_m = stock_out > 0 ? 1 * tempData.Bundle : 0;
                                    stock_out_m = stock_in > 0 ? 1 * tempData.Bundle : 0;
                                    stock_in_hold_m = stock_out_hold > 0 ? 1 * tempData.Bundle : 0;
                                    stock_out_hold_m = stock_in_hold > 0 ? 1 * tempData.Bundle : 0;

                                    foreach (var singlecodeList_ in tempData.moreDetails.VCodeList)
                                    {
                                        AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            UID = tempData.uid,
                                            Variant_id = $"{tempData.moreDetails.VIdx}✰{singlecodeList_}",
                                            Batch_id = tempData.moreDetails.Batch.BatchNo,
                                            Loc_id = string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                            Stock_in = stock_out_m,
                                            Stock_out = stock_in_m,
                                            Stock_in_hold = stock_out_hold_m,
                                            Stock_out_hold = stock_in_hold_m,
                                        });
                                    }
                                }
                                else
                                {
                                    string variant = string.Empty;
                                    if (tempData.moreDetails.VIdx != 0)
                                    {
                                        if (tempData.moreDetails.SingleCode == true)
                                        {
                                            variant = $"{tempData.moreDetails.VIdx}";
                                        }
                                        else if (tempData.moreDetails.MultiCode == true)
                                        {
                                            variant = $"{tempData.moreDetails.VIdx}✰{tempData.moreDetails.VCode}";
                                        }

                                    }
                                    AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        UID = tempData.uid,
                                        Variant_id = variant,
                                        Batch_id = tempData.moreDetails.Batch.BatchNo,
                                        Loc_id = string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                        Stock_in = stock_in,
                                        Stock_out = stock_out,
                                        Stock_in_hold = stock_in_hold,
                                        Stock_out_hold = stock_out_hold,
                                    });
                                }
                            }

                            tempData.Porc = tempData.moreDetails.porc;
                            tempData.AdditionalSum();
                            tempData.TxLoad();
                            tempData.editing = true;
                            tempData.ApplyDiscountLimit = false;
                            tempData.DiscountPerOnTaxable = row.Disc ?? 0;

                            AddData(tempData, false, false);
                            _InvoiceData.isDataAdding = false;
                        }

                        AC = Orderx.AC;
                        AddACPrice(true);
                        AddOrderTypeSurcharge();

                        if (isMerge) return;

                        bool hadRows = !first;
                        string jobNo = Orderx.JC;
                        if (string.IsNullOrEmpty(jobNo) && BillMode == BillMode.JobCard)
                            jobNo = !string.IsNullOrEmpty(invoiceNo) ? invoiceNo : InvoiceNo;

                        if (!string.IsNullOrEmpty(jobNo))
                        {
                            LoadJobStatus();
                            var jobCards = new List<Jobcard>();
                            string jobNoSql = PelbeVanDb.MEs(jobNo);
                            string jobTableSql = PelbeVanDb.MEs(tabler);

                            Func<MySqlDataReader, Jobcard> readJobCard = r => new Jobcard()
                            {
                                Id = r.GetInt32("id"),
                                Moredetails = ZendeRixHelper.TryDeserialize<JobCardMain>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new JobCardMain()
                            };

                            await foreach (var jc in PelbeVanDb.MySQLStreamAsync(
                                $"SELECT `id`,`moredetails` FROM jobcard WHERE COALESCE(`moredetails`->>'$.table','') = '{jobTableSql}' AND (COALESCE(`moredetails`->>'$.jobNo', '') = '{jobNoSql}' OR COALESCE(`moredetails`->>'$.invNo', '') = '{jobNoSql}') ; ",
                                readJobCard))
                            {
                                jobCards.Add(jc);
                                break;
                            }

                            // Fallback: job card stored under another table.
                            if (jobCards.Count == 0)
                            {
                                await foreach (var jc in PelbeVanDb.MySQLStreamAsync(
                                    $"SELECT `id`,`moredetails` FROM jobcard WHERE (COALESCE(`moredetails`->>'$.jobNo', '') = '{jobNoSql}' OR COALESCE(`moredetails`->>'$.invNo', '') = '{jobNoSql}') ; ",
                                    readJobCard))
                                {
                                    jobCards.Add(jc);
                                    break;
                                }
                            }

                            if (jobCards.Count == 0)
                            {
                                if (!hadRows && string.IsNullOrEmpty(invoiceNo) && !PinExistingInvoiceNo) return;
                            }
                            else
                            {
                                _jobCard = jobCards[0].Moredetails;
                                _jobCard.idx = jobCards[0].Id.ToString();
                                if (string.IsNullOrEmpty(Orderx.JC))
                                    Orderx.JC = _jobCard.jobNo;

                                if (!hadRows && string.IsNullOrEmpty(invoiceNo) && !string.IsNullOrEmpty(_jobCard.invNo))
                                    InvoiceNoTemp = InvoiceNo = _jobCard.invNo;
                                else if (!string.IsNullOrEmpty(invoiceNo))
                                    InvoiceNoTemp = InvoiceNo = invoiceNo;

                                _tableTemp = PinExistingInvoiceNo ? tabler : _jobCard.table;

                                _jobCard.JobCardMd.Data.Where(x => !string.IsNullOrEmpty(x.dbdatas) && x.datafrom == "Database").All(y =>
                                {
                                    if (y.dbdatas == "Supplier")
                                        y.ListitemsIgnore = ZendeRix.cs.PelbeVanInvoiceHelper.LoadToListJC("SupplierId", "Supplier", "supplier");
                                    else if (y.dbdatas == "Customer")
                                        y.ListitemsIgnore = ZendeRix.cs.PelbeVanInvoiceHelper.LoadToListJC("id", "Name", "customer");
                                    else if (y.dbdatas == "Staff")
                                        y.ListitemsIgnore = ZendeRix.cs.PelbeVanInvoiceHelper.LoadToListJC("idstaff_register", "fname_staff", "staff_register");
                                    return true;
                                });

                                foreach (var field in _jobCard.JobCardMd.Data)
                                    field.RestoreSelectedOptions();

                                string jobTable = (_jobCard.table ?? "").Trim();
                                if (string.Equals(jobTable, "estimate", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = true;
                                    UI.ViewJCOrderBtn = true;
                                    UI.btnJCSave = true;
                                }
                                else if (string.Equals(jobTable, "orders", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = false;
                                    UI.ViewJCOrderBtn = true;
                                    UI.btnJCSave = true;
                                }
                                else if (string.Equals(jobTable, "sales_items", StringComparison.OrdinalIgnoreCase))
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
                                    _jobCard.isEditting = true;

                                editing = true;
                                if (!string.IsNullOrEmpty(_jobCard.cusid) && Customerx.cosid == "")
                                {
                                    AllowCustomerSearch = false;
                                    ZendeRix.cs.PelbeVanInvoiceHelper.SelectCustomer(this, _jobCard.cusid);
                                }
                            }
                        }

                        double preserveCash = invPay.cash;
                        double preserveTBal = invPay.TBal;
                        inputchenge();
                        // Re-apply the stored cash and remainder after the refresh.
                        if (!invPay.XWallet && invPay.XCash && invPay.cash != preserveCash)
                        {
                            if (preserveCash > 0 || preserveTBal > 0)
                            {
                                invPay.cash = preserveCash;
                                if (!toWallet || preserveTBal >= 0)
                                    invPay.TBal = preserveTBal;
                                invPay.CalcTotalBalance();
                            }
                        }
                        prevCustomer = Customerx.cosid;
                        if (BillMode == BillMode.PayLater)
                        {
                            double preserveWalletBalance = invPay.walletBalance;
                            double preserveSpendableWallet = invPay.spendableWallet;
                            invPay.Dispose();
                            invPay.Payee = Customerx.cosid;
                            ZendeRix.cs.PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                            invPay.cash = invPay.invTotal;
                            if (PelbevanPref._orgRules.RoundOff && PelbevanPref._orgRules.RountOffCash)
                            {
                                CashpaidTxt = totalSumRound;
                            }
                            else
                            {
                                CashpaidTxt = totalSum;
                            }
                            invPay.spendableWallet = preserveSpendableWallet;
                            invPay.walletBalance = preserveWalletBalance;
                            if (invPay.XWallet && invPay.walletBalance < 0)
                                ZendeRix.cs.PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                        }
                        if (convertedFromOrder)
                        {
                            double tadv = invPay.TAdv;
                            invDate = DateTime.Today;
                            invPay.Dispose();
                            invPay.Payee = Customerx.cosid;
                            invPay.invTotal = invPay.ConvTotal;
                            invPay.XCash = true;
                            BillMode = BillMode.Bill1;
                            invPay.TAdv = tadv;
                            txtxtx = "";
                            inputchenge();
                            invPay.CalcTotalBalance();
                        }
                        Shipmentx.Interstate = Data.Any(x => x.intersate);
                        if (BillMode == BillMode.BookOrder || BillMode == BillMode.BookEst || BillMode == BillMode.BookSale)
                        {
                            _InvoiceData.moreDetails.bookingX = Data.First().moreDetails.bookingX.ShallowCopy();
                            _InvoiceData.moreDetails.bookingX.members.CalcTotal();
                            if (BillMode == BillMode.BookOrder)
                            {
                                UI.btnBookSave = true;
                                UI.bookEstimatebtn = false;
                            }
                            else if (BillMode == BillMode.BookEst)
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

                    if (Orderx != null && Orderx.AdvanceAmount > 0)
                    {
                        if (invPay?.XPart == true)
                        {
                            if (tabler == "orders")
                            {
                                invPay.cash = 0;
                            }
                        }
                    }

                    if (invPay != null)
                    {
                        invPay.TAdv = Orderx?.AdvanceAmount ?? 0;

                        if (BillMode == BillMode.Return)
                        {
                            invPay.CanResetWallet = false;
                        }
                        invPay.toWallet = toWallet;
                        invPay.CalcTotalBalance();
                        if (BillMode == BillMode.Return)
                            invPay.toWallet = toWallet;
                    }

                    if (BillMode == BillMode.PosBill || BillMode == BillMode.PosOrder || BillMode == BillMode.TabOrder || BillMode == BillMode.RunningOrder || BillMode == BillMode.TabBill || SettingsModel._PelbevanSet.PosM)
                    {
                        ZendeRix.cs.PelbeVanInvoiceHelper.RestOrderType(this, Orderx.orderType);
                    }


                    UI.ItemSearchShow = false;
                    UI.LockSalesButtons = true;
                    invPay.ShallowCopy();
                    invPay.RestoreLoadedPaymentMethod(CCC);
                    await ZendeRix.cs.PelbeVanInvoiceHelper.SetTradeWindowButtons(this);
                    await ZendeRix.cs.PelbeVanInvoiceHelper.SyncInvoiceChequeUiFromLedgerAsync(this);

                    if (!string.IsNullOrEmpty(invoiceNo))
                    {
                        InvoiceNoTemp = InvoiceNo = invoiceNo;
                    }
                }
                finally
                {
                    // Only the current load may release the gate.
                    if (myGen == _loadGeneration) InvoiceLoading = false;
                }
            }
        }
    }
}

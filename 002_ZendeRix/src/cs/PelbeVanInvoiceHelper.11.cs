using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Interfaces;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.SalesModel.Report;
using ZendeRix.Properties;
using ZendeRix.VM;
using System.Net.Http;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        public static async Task SaveInvoice(InvoiceMainDatas _InvoiceDtx, Action persistedCallback = null, bool print = true, bool ShowBalanceWindow = true)
        {
            // A second call while a save is still running is ignored.
            if (_InvoiceDtx.IsSaving) return;

            // A rental line on any bill except a return needs a customer.
            if (_InvoiceDtx.BillMode != BillMode.Return
                && _InvoiceDtx.Data.Any(d => d.Porc == ItemsType.Rental || d.moreDetails.porc == ItemsType.Rental)
                && string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid))
            {
                MessageBox2.GetService().Alert(
                    "Please select a customer — rental items require a customer to track the hired unit and balance due.",
                    "", MessageType.Notification);
                _InvoiceDtx.IsSaving = false;
                return;
            }

            // Rule: Mandatory customer selection for sales
            if (_InvoiceDtx.UI?.salesSettings?.MandatoryCustomerSelect == true && 
                _InvoiceDtx.BillMode != BillMode.Return && 
                _InvoiceDtx.BillMode != BillMode.Estimate &&
                _InvoiceDtx.BillMode != BillMode.BookEst)
            {
                if (string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx?.cosid))
                {
                    MessageBox2.GetService().Alert("Please select a customer before saving the invoice.", "Customer Required", MessageType.Notification);
                    _InvoiceDtx.IsSaving = false;
                    return;
                }
            }

            // Trips referenced by the lines of this invoice.
            var tripUids = _InvoiceDtx.BillMode == BillMode.Return
                ? new List<string>()
                : _InvoiceDtx.Data.SelectMany(d => PelbeVanTransport.TripsOfLine(d.moreDetails)).Distinct().ToList();

            // A line with a hire run also counts as having trips when deciding on the trip sync
            // after saving.
            var hasHireRun = _InvoiceDtx.BillMode != BillMode.Return
                && _InvoiceDtx.Data.Any(d => (d.moreDetails?.hire_run ?? "").Length > 0);

            if (tripUids.Count > 0)
            {
                // When saving an edit, this invoice's own lines already hold the
                // trips — the shared checker must not count them as a foreign invoice.
                var ownNo = _InvoiceDtx.editing ? _InvoiceDtx.InvoiceNo ?? "" : "";
                var already = await PelbeVanTransport.FindBilledElsewhereAsync(tripUids, ownNo);
                if (already.Count > 0)
                {
                    MessageBox2.GetService().Alert(
                        "These trips cannot be billed here:\n" +
                        string.Join("\n", already.Select(kv => kv.Value.Length > 0
                            ? $"{kv.Key} is already billed in invoice {kv.Value}"
                            : $"{kv.Key} is cancelled or no longer exists")) +
                        "\n\nRemove their lines, or disable the other invoice first.",
                        "Trip billing", MessageType.Notification);
                    _InvoiceDtx.IsSaving = false;
                    return;
                }
            }

            // IsSaving is set only after the pre-checks; each early return before it resets the
            // flag itself. Coupons are redeemed and group coupons issued here, before the number
            // is allocated and before the write.
            _InvoiceDtx.IsSaving = true;
            await PelbeVanOffersHelper.RedeemAppliedCouponOnSaveAsync(_InvoiceDtx);
            await PelbeVanOffersHelper.IssueGroupCouponsForInvoiceAsync(_InvoiceDtx);


            if (_InvoiceDtx.editing == true && !string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
            {
                // An edit is checked against the table it was loaded from. A bill disabled by
                // someone else blocks the save.
                var lookupTable = string.IsNullOrEmpty(_InvoiceDtx._tableTemp) ? _InvoiceDtx.Table : _InvoiceDtx._tableTemp;
                var status = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT BillStatus FROM `{lookupTable}` WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' AND `invoicetype` = '{_InvoiceDtx.BillMode}' LIMIT 1", "", false);

                if (string.Equals(status, "Disable", StringComparison.OrdinalIgnoreCase))
                {
                    PelbeVanHelper2.GetService().Alert1();
                    MessageBox2.GetService().Show("This invoice has been disabled by another user. Your changes cannot be saved.", "Edit blocked");
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                // Every save of an edit deletes and re-inserts the rows, so a changed MAX(id)
                // means another save happened after this one was loaded. The check is skipped for
                // bills converted from an order.
                if (!string.IsNullOrEmpty(_InvoiceDtx._editLoadedMaxId) && !_InvoiceDtx.convertedFromOrder)
                {
                    var currentMaxId = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT MAX(id) FROM `{lookupTable}` WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'", "", false);
                    if (currentMaxId != _InvoiceDtx._editLoadedMaxId)
                    {
                        PelbeVanHelper2.GetService().Alert1();
                        MessageBox2.GetService().Show("This invoice has been modified by another user. Please close and reopen the invoice to get the latest data.", "Edit blocked");
                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }
            }

            (string InvoiceNo, string Table)? deliveryOrderQ = null;

            // The number the edit was loaded with is kept apart from InvoiceNo, because InvoiceNo
            // is overwritten at 713. Old rows, batches and payment details are deleted by this
            // value.
            var origUnTrimmedInvNo = _InvoiceDtx.editing ? (string.IsNullOrEmpty(_InvoiceDtx.OriginalUntrimmedInvoiceNo) ? _InvoiceDtx.InvoiceNo ?? "" : _InvoiceDtx.OriginalUntrimmedInvoiceNo) : "";

            if (_InvoiceDtx == null) { MessageBox2.GetService().ShowE("InvoiceData Error!!!", "", 2); _InvoiceDtx.IsSaving = false; return; }

            if (_InvoiceDtx.Data.Count == 0 && _InvoiceDtx.BillMode != BillMode.JobCard && _InvoiceDtx.Table != "orders") { MessageBox2.GetService().ShowE("Cart is Empty!!!", "", 2); _InvoiceDtx.IsSaving = false; return; }

            ZendeRixHelper.ToBCD("Grand Total:" + _InvoiceDtx.totalSumRound, "");

            // Mandatory staff selection for every bill except returns.
            if (ZendeRix.Models.SettingsModel._PelbevanSet.mandatoryStaff)
            {
                bool isRetrun = _InvoiceDtx.BillMode == BillMode.Return;

                if (!isRetrun)
                {
                    if (_InvoiceDtx.Orderx.BookingAgent == "" || _InvoiceDtx.Orderx.BookingAgent == null)
                    {
                        MessageBox2.GetService().ShowE("Please select any staff!", "", 2);
                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }
            }

            // One timestamp is taken so every row, the order time and the history entry share the
            // same minute.
            DateTime dateT = DateTime.Now;
            string time = dateT.ToString("HH:mm");
            _InvoiceDtx.invTime = dateT;

            var userName = PelbevanPref._runtime.LoginData.userId;
            // An edit keeps the original biller on the rows instead of the user who is editing.
            if (_InvoiceDtx.editing == true && !string.IsNullOrEmpty(_InvoiceDtx.BillerId))
            {
                userName = _InvoiceDtx.BillerId;
            }
            var dataTable = _InvoiceDtx.Table;

            if (_InvoiceDtx.BillMode == BillMode.SalesOrder)
            {
                _InvoiceDtx.CashpaidTxt = 0;
                dataTable = "orders";
            }
            else if (_InvoiceDtx.BillMode == BillMode.JobCard)
            {
                dataTable = _InvoiceDtx.Table;
            }
            else if (_InvoiceDtx.BillMode == BillMode.PosBill || _InvoiceDtx.BillMode == BillMode.PosOrder || _InvoiceDtx.BillMode == BillMode.TabOrder || _InvoiceDtx.BillMode == BillMode.TabBill || _InvoiceDtx.BillMode == BillMode.BookOrder)
            {
                // A POS-type bill goes to sales as PosBill when paid, or when unpaid with payment
                // mode "due". Anything else is stored as a running order with cash paid set to 0.
                if (_InvoiceDtx.BillStatus == "paid")
                {
                    dataTable = "sales_items";
                    _InvoiceDtx.BillMode = BillMode.PosBill;
                }
                else if (_InvoiceDtx.BillStatus == "unpaid" && _InvoiceDtx.CCC.ToLower() == "due")
                {
                    dataTable = "sales_items";
                    _InvoiceDtx.BillMode = BillMode.PosBill;
                }
                else
                {
                    _InvoiceDtx.CashpaidTxt = 0;
                    dataTable = "orders";
                    if (_InvoiceDtx.editing == true)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Running Order";
                        MessageBox2.GetService().ShowN("Running Order", "", 2);
                    }
                }
            }
            else if (_InvoiceDtx.BillMode == BillMode.PayLater)
            {
                // Pay Later always saves unpaid, with card, cash and payment mode cleared,
                // whatever was entered.
                _InvoiceDtx.BillStatus = "unpaid";
                _InvoiceDtx.cardamt = 0;
                _InvoiceDtx.CashpaidTxt = 0;
                _InvoiceDtx.CCC = "";
                dataTable = "sales_items";
                _InvoiceDtx.BillMode = BillMode.PayLater;

                MessageBox2.GetService().ShowN("Pay Later", "", 2);
            }
            else if (_InvoiceDtx.BillMode == BillMode.Estimate || _InvoiceDtx.BillMode == BillMode.BookEst)
            {
                dataTable = "estimate";
                if (_InvoiceDtx.BillMode == BillMode.JobCard)
                {
                    _InvoiceDtx.BillMode = BillMode.JobCard;
                }
                else if (_InvoiceDtx.BillMode == BillMode.BookEst)
                {
                    _InvoiceDtx.BillMode = BillMode.BookEst;
                }
                else
                {
                    _InvoiceDtx.BillMode = BillMode.Estimate;
                }
            }
            else if (_InvoiceDtx.BillMode == BillMode.InterBranch)
            {
                bool hasZeroUidItems = false;
                foreach (var item in _InvoiceDtx.Data)
                {
                    // An inter-branch line whose item has no central id can be uploaded here. If
                    // the lookup fails, the save stops. The item list is reloaded once at the end,
                    // and only when an upload returned an id.
                    if (string.IsNullOrEmpty(item.moreDetails.CentralSyncId))
                    {
                        if (await MessageBox2.GetService().ShowMD($"{item.Name} is not uploaded in cloud yet.\nDo you want to upload now?", $"Upload {item.Name}", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            var item2 = ItemsModel._itemList.GetItemByUid(item.uid);
                            if (item2 == null) { MessageBox2.GetService().ShowE("Failed to update items list", "", 2); _InvoiceDtx.IsSaving = false; return; };
                            item2.moredetails.AddToCentralSync = true;
                            await PelbeVanItemHelper.SyncItemToCentralAsync(item2);
                            item.moreDetails.CentralSyncId = item2.moredetails.CentralSyncId;
                            if (!string.IsNullOrEmpty(item2.moredetails.CentralSyncId))
                            {
                                await item2.UpdateToDB(skipReasonPrompt: true);
                                hasZeroUidItems = true;
                            }
                        }
                    }
                }

                if (hasZeroUidItems) await PelbeVanItemHelper.LoadItems();
            }
            else
            {
                dataTable = "sales_items";
            }

            if (!_InvoiceDtx.editing && !_InvoiceDtx.convertedFromOrder)
            {
                // invvvtxt is fresh only for a new, non-converted sale. It is the invvid value on
                // every line row and the key that separates this sale from others in the collision
                // check at 536.
                _InvoiceDtx.invvvtxt = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoC, true);
            }

            if(PelbevanPref._orgRules.EnableGroupTrack && !_InvoiceDtx.editing)
            {
                    var pricegroup = "";
                    string ordno ="";
                    string _priceGroupID = "";
                    if(PelbevanPref._orgRules.PriceGroupTrack)
                    {
                        if (_InvoiceDtx.Data.Where(x => !string.IsNullOrEmpty(x.moreDetails.PGroup)).Any())
                        {
                            _priceGroupID = _InvoiceDtx.Data.Where(x => !string.IsNullOrEmpty(x.moreDetails.PGroup)).First().moreDetails.PGroup;
                            var groupp = ItemsModel._priceGroupList.GroupList.Where(x => x.id == _priceGroupID).Any() ? ItemsModel._priceGroupList.GroupList.Where(x => x.id == _priceGroupID).First().moredetails.ShortName : "";
                            pricegroup = groupp;
                        }
                    }

                    if (PelbevanPref._orgRules.CustGroupTrack)
                    {
                        if(!string.IsNullOrEmpty(_InvoiceDtx.Customerx.group))
                        {
                            pricegroup += ItemsModel._priceGroupList.GroupList.Where(x => x.id == _InvoiceDtx.Customerx.group).First().moredetails.ShortName;
                        }    
                    }

                    // The UPDATE and SELECT run in one call, so the counter is raised before it is
                    // read. With short name "A" and counter 41, the tracking number becomes "A42".
                    // If neither source matches, only the group names are used.
                    if(PelbevanPref._orgRules.TrackNoFrom == "Price")
                    {
                       var output = await PelbeVanDb.MySQLStringAsync($@"UPDATE customergroup SET orderID=orderID+1 WHERE `id`='{PelbeVanDb.MEs(_priceGroupID)}'; " +
                        $@"SELECT orderID FROM customergroup WHERE `id`='{PelbeVanDb.MEs(_priceGroupID)}';");
                        ordno = output;
                    }else if(PelbevanPref._orgRules.TrackNoFrom == "Customer")
                    {
                        var output = await PelbeVanDb.MySQLStringAsync($@"UPDATE customergroup SET orderID=orderID+1 WHERE `id`='{PelbeVanDb.MEs(_InvoiceDtx.Customerx.group)}'; " +
                        $@"SELECT orderID FROM customergroup WHERE `id`='{PelbeVanDb.MEs(_InvoiceDtx.Customerx.group)}';");
                        ordno = output;
                    }

                    _InvoiceDtx.Shipmentx.TrackingNo = pricegroup + ordno;
            }

            var _od2 = origUnTrimmedInvNo;

            var maxPoints = 0.0;
            if (PelbevanPref._SalesPoint.isActive)
            {
                if (PelbevanPref._orgRules.LoyaltyCardOnly == true && _InvoiceDtx.Customerx.HasLoyaltyCard == false)
                {
                    //Only to those members who have a bonus point card or bonus point farm
                }
                else
                {
                    maxPoints = PelbevanPref._SalesPoint.EarnPoints(_InvoiceDtx.InvoiceTotalSum);
                }
            }

            // Points are kept to 4 decimal places. When LoyaltyCardOnly is set and the customer
            // has no card, the amount stays 0.
            _InvoiceDtx.Orderx.Points = Math.Round(maxPoints, 4);
            if (PelbevanPref._orgRules.StaffCommision.IsActive)
            {
                // Biller points are the total divided by the slab: a total of 1000 with slab 100
                // gives 10.
                _InvoiceDtx.Orderx.BillerPoints = _InvoiceDtx.InvoiceTotalSum / PelbevanPref._orgRules.StaffCommision.PointSlab;
            }

            if (PelbevanPref._orgRules.AgentCommision.IsActive && !string.IsNullOrEmpty(_InvoiceDtx.Orderx.BookingAgent))
            {
                _InvoiceDtx.Orderx.AgentPoints = _InvoiceDtx.InvoiceTotalSum / PelbevanPref._orgRules.StaffCommision.PointSlab;
            }

            _InvoiceDtx.Orderx.KotNo = _InvoiceDtx.invvvtxt;
            _InvoiceDtx.Orderx.Total = _InvoiceDtx.InvoiceTotalSum;
            _InvoiceDtx.Orderx.Balance = _InvoiceDtx.totalSumRound;
            _InvoiceDtx.Orderx.BillJson = _InvoiceDtx.BillFormat;
            _InvoiceDtx.Orderx.Prntr = _InvoiceDtx.PrinterName;
            _InvoiceDtx.Orderx.PrintID = _InvoiceDtx.IsActivePrinterRemote ? _InvoiceDtx.ActivePrinterRemoteId : 0;
            if (_InvoiceDtx.BillMode == BillMode.Return)
            {
                _InvoiceDtx.Shipmentx.roundoff = _InvoiceDtx.Shipmentx.roundoff;
                _InvoiceDtx.Orderx.BillJson = SettingsModel._PelbevanSet.Returnform;
            }
            else
            {
                _InvoiceDtx.Shipmentx.roundoff = _InvoiceDtx.roundoff;
            }

            if (dataTable == "orders" && _InvoiceDtx.Orderx.OrderTime == "")
            {
                _InvoiceDtx.Orderx.OrderTime = time;
            }

            if (string.IsNullOrEmpty(_InvoiceDtx.Orderx.TimeZone))
            {
                _InvoiceDtx.Orderx.TimeZone = ZendeRixHelper.LocalTimeZoneId();
            }

            // One history entry is added per save. It is removed again at 504 if the payment
            // re-settle is refused, so a retry does not record the attempt twice.
            _InvoiceDtx.Orderx.History.Add(new SalesHistory { mode = _InvoiceDtx.BillMode.ToString(), time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), user = userName,pelbevanId = PelbevanPref._runtime._pelbevanVersionFileData.id });
            if (_InvoiceDtx.datep == "") { _InvoiceDtx.datep = _InvoiceDtx.invDate.ToString("yyyy-MM-dd"); }
            var mtDate = _InvoiceDtx.invDate.ToString("yyyy-MM-dd");

            if (!string.IsNullOrEmpty(_InvoiceDtx.Ref) && _InvoiceDtx.BillMode == BillMode.Return)
            {
                _InvoiceDtx.Ref = "";
            }

            try
            {
                var itemRows = new List<string>();
                var mqt = "";

                if (dataTable == "sales_items" || dataTable == "sales_items_temp")
                {
                    // The Ref column is added only for the two sales tables. FinStr at 388 follows
                    // the same rule, so the column count and the value count always agree.
                    mqt = ", `Ref` ";
                }

                var blnc = _InvoiceDtx.balancetxt; //use negative value for credit and due values
                blnc.ToString();
                if (_InvoiceDtx.CCC == "Credit" || _InvoiceDtx.CCC.ToLower() == "due") { blnc = _InvoiceDtx.balancetxt * -1; blnc.ToString(); }

                var no = 1;
                var batchTable = new List<String>();
                var IntraStateimport = new List<(int SlNo, string ItemUid, double Qty, double GrossTotal)>();
                var zatcaAmounts = (ZatcaHelper.ZatcaAmounts?)null;
                if (PelbevanPref._runtime._pelbevanVersionFileData.einvoiceEnable && EInvoiceVMStatic._EInvoiceVM.IsKSA && (dataTable == "sales_items" || dataTable == "sales_items_temp"))
                {
                    foreach (InvoiceData d in _InvoiceDtx.Data) { d.isDataAdding = false; d.AdditionalSum(); }
                    zatcaAmounts = ZatcaHelper.ComputeZatcaAmounts(_InvoiceDtx);
                }

                var zatcaIdx = -1;
                foreach (var d in _InvoiceDtx.Data)
                {
                    zatcaIdx++;
                    var auto = "";
                    // A return line writes negative quantity, totals and tax. Qty 2 at total 50 on
                    // a return line stores Qty -2 and GTotal -50.
                    double selr = d.Return ? -1 : 1;
                    if (_InvoiceDtx.Shipmentx.Interstate == true)
                    {
                        auto = $@"'0','0','{d.TotalTaxPercentWithoutCess}','{d.Cess}'";
                    }
                    else
                    {
                        // Within a state, the tax rate is split evenly between the CGST and SGST
                        // columns and IGST is 0. At 18% that is 9 and 9. For interstate, the whole
                        // rate goes to IGST. The value order follows the CGST, SGST, IGST, cess
                        // columns.
                        var hlpTax = (d.TotalTaxPercentWithoutCess) * 0.5;
                        auto = $@"'{hlpTax}','{hlpTax}','0','{d.Cess}'";
                    }

                    if (_InvoiceDtx.BillMode == BillMode.TabBill && _InvoiceDtx.Table == "sales_items")
                    {
                        _InvoiceDtx.BillMode = BillMode.Bill1;
                    }

                    var FinStr = "";
                    var tmp = d.NUE;
                    if (d.moreDetails.pelbevanMob == "running") { tmp = ""; }
                    if (dataTable == "sales_items" || dataTable == "sales_items_temp")
                    {
                        if (d.CancelOrder == true) { FinStr = " ,'delete' "; tmp = "delete1"; }
                        else { FinStr = $" ,'{PelbeVanDb.MEs(_InvoiceDtx.Ref)}' "; tmp = $"{PelbeVanDb.MEs(_InvoiceDtx.cardno)}"; }
                    }

                    string aftarPaymentDataToCustomer = "null";

                    if(_InvoiceDtx.invPay.XPart)
                    {
                        if(!string.IsNullOrEmpty(_InvoiceDtx.invPay.TWallet.ToString()))
                        {
                            if(!string.IsNullOrEmpty(_InvoiceDtx.invPay.TDue.ToString()))
                            {
                                _InvoiceDtx.mdx.PayX.TBal = _InvoiceDtx.mdx.PayX.TDue;
                            }
                        }
                    }

                    // --- Update additional payments ---

                    d.isDataAdding = false;
                    d.AdditionalSum();
                    foreach (var item in _InvoiceDtx.mdx.PayX.addPay)
                    {
                        d.moreDetails.financier = item.ccc;
                    }

                    aftarPaymentDataToCustomer = PelbeVanDb.MEs(JsonConvert.SerializeObject(d.moreDetails, ZendeRixHelper.JsonSettings));


                    // A cancelled line on a new sale is not written at all, and no is not
                    // advanced, so slno stays 1, 2, 3… over the written rows. When editing, a
                    // cancelled line is still written, with 'delete' in Ref and "delete1" in
                    // refinvoice.
                    if ((dataTable == "sales_items" || dataTable == "sales_items_temp") && d.CancelOrder && !_InvoiceDtx.editing)
                    {
                        // skip
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid) && string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosname))
                        {
                            MessageBox2.GetService().Alert($"Customer name is missing for ID {_InvoiceDtx.Customerx.cosid}. Please update the customer details before saving the invoice.", "", ZendeRix.Constants.MessageType.Notification);
                            _InvoiceDtx.IsSaving = false; return;
                        }

                        var dp = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                        // When the KSA amounts were computed and this line is included, the stored
                        // tax takes their magnitude with the line's sign. Otherwise the line tax
                        // is rounded to the currency's decimal places, e.g. 2 places: 4.567 →
                        // 4.57.
                        var rtax = zatcaAmounts != null && zatcaAmounts.Included[zatcaIdx]
                            ? (double)Math.Abs(zatcaAmounts.StoredTax[zatcaIdx]) * selr
                            : Math.Round(d.TaxAmt * selr, dp);

                        IntraStateimport.Add((no, d.uid ?? "", d.qty * selr, Math.Round(d.total * selr, dp)));
                        // The value order must match the column list built at 477, one value per
                        // column. The two placeholder strings stand in for InvoiceNo and
                        // InvoiceNo1 and are replaced at 710–711. FinStr appends a value only for
                        // sales_items and sales_items_temp, the same tables for which mqt adds the
                        // Ref column.
                        itemRows.Add($"('{no}', '{ PelbeVanDb.MEs(d.uid)}','{PelbeVanDb.MEs(d.Name)}', " +
                            $"'{d.qty * selr}', '{d.PriceIncAdditional}', " +
                            $"'{d.Tax}', {d.DiscountPerOnTaxable}, " +
                            $"'{Math.Round(d.total * selr, dp)}', '{PelbeVanDb.MEs(mtDate)}', " +
                            $"'_~TORLENOR_INFO_TEMP_INV_NO~_','_~NO_PREFIX_TORLENOR_INFO_NO_SUFFIX_TEMP_INV_NO~_', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosname)}', '{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid)}', " +
                            $"'{d.BuyingPrice}', " +
                            $"'{Math.Round(d.ntotal * selr, dp)}', '{PelbeVanDb.MEs(_InvoiceDtx.BillMode.ToString())}', " +
                            $"'{_InvoiceDtx.tblreturn * selr}', '{PelbeVanDb.MEs(userName)}', '{PelbeVanDb.MEs(_InvoiceDtx.BillStatus)}', " +
                            $"'', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.invvvtxt)}', '{PelbeVanDb.MEs(time)}'," +
                            $"'{d.Bundle}', " +
                            $"'{PelbeVanDb.MEs(d.qtyin == null ? "NOS" : d.qtyin.UoM)}','{PelbeVanDb.MEs(d.Tx)}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent)}','{rtax}','{d.cashback}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.CCC)}','{PelbeVanDb.MEs(d.Code)}','0','{_InvoiceDtx.CashpaidTxt}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.cardno)}','{_InvoiceDtx.cardamt}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cusTaxNo)}','{d.MRP}','{aftarPaymentDataToCustomer}','', {auto}," +
                            $"'{PelbeVanDb.MEs(d.alias)}','{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent)}', '{_InvoiceDtx.ceditbb}','{PelbeVanDb.MEs(tmp)}'{FinStr})");


                        if (!string.IsNullOrEmpty(d.moreDetails.Batch.BatchId))
                        {
                            if (dataTable == "sales_items" || dataTable == "sales_items_temp")
                            {
                                // A return puts the batch quantity back as stock in; every other
                                // mode takes it out as stock out. The quantity is not sign-flipped
                                // here, unlike the line row.
                                double stockIn = _InvoiceDtx.BillMode == BillMode.Return ? d.qty : 0;
                                double stockOut = _InvoiceDtx.BillMode != BillMode.Return ? d.qty : 0;

                                batchTable.Add($"('{PelbeVanDb.MEs(d.moreDetails.Batch.BatchId)}','{PelbeVanDb.MEs(d.uid)}', '_~TORLENOR_INFO_TEMP_INV_NO~_', 'sales_items', " +
                                    $"'{_InvoiceDtx.BillMode}', '{PelbeVanDb.MEs(d.moreDetails.Batch.BatchNo)}', " +
                                    $"'{(d.moreDetails.Batch.Mfg.HasValue ? d.moreDetails.Batch.Mfg.Value.ToString("yyyy-MM-dd") : "")}', " +
                                    $"'{(d.moreDetails.Batch.Exp.HasValue ? d.moreDetails.Batch.Exp.Value.ToString("yyyy-MM-dd") : "")}', '{stockIn}', '{stockOut}') ");
                            }
                        }
                        no++;
                    }
                }

                var batchStr = "";
                if (itemRows.Count > 0)
                {
                    batchStr = $"INSERT INTO `{dataTable}` (`slno`, `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal`, `Date`, `InvoiceNo`, `InvoiceNo1`, " +
                        $"`CosName`, `Cosid`, `Wholesale`, `Total`, `invoicetype`, `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, `Bundle`, " +
                        $"`Qtyin`, `Tx`, `AgentId`, `TaxAmd`, `cashback`, `ccc`, `code`, `cusProfit`, `payment`, `card`, `cardpayment`, `cusother`, `mrp`, " +
                        $"`moredetails`, `cusstate`, `CGST`, `SGST`, `IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`{mqt}) VALUES ";
                    batchStr += string.Join(", ", itemRows) + "; ";
                }
                else { batchStr = ""; }

                if (batchTable.Count > 0)
                {
                    // Delete old batch records on edit so stock doesn't get counted twice
                    if (_InvoiceDtx.editing)
                    {
                        // Old batch rows are found by the original untrimmed number (_od2), not
                        // the new one. This keeps an edit from leaving the earlier stock movement
                        // alongside the new one.
                        batchStr += $" DELETE FROM `batches` WHERE `table_name`= 'sales_items' AND `mode` = '{_InvoiceDtx.BillMode}' AND `ref_no` = '{PelbeVanDb.MEs(_od2)}';";
                    }
                    batchStr += " INSERT INTO `batches` (`batch_id`, `uid`, `ref_no`, `table_name`, `mode`, `batchno`, `mfg`, `exp`, `stockin`, `stockout`) VALUES ";
                    batchStr += string.Join(", ", batchTable) + "; ";
                }

                // Re-settle the original UPI+Card split when a sale is edited
                var editTable = string.IsNullOrWhiteSpace(_InvoiceDtx._tableTemp) ? dataTable : _InvoiceDtx._tableTemp;
                if (_InvoiceDtx.editing && dataTable == "sales_items" && !string.IsNullOrEmpty(_od2) &&
                    (editTable == "sales_items" || editTable == "sales_items_temp"))
                {
                    // Editing a sale re-settles the original UPI and card split. A refusal leaves
                    // the invoice open in the balance window with nothing written.
                    var upiCard = await BuildUpiCardResettleSqlAsync(_InvoiceDtx, _od2, IntraStateimport);
                    if (!upiCard.Item1)
                    {
                        if (_InvoiceDtx.Orderx.History.Count > 0)
                            _InvoiceDtx.Orderx.History.RemoveAt(_InvoiceDtx.Orderx.History.Count - 1);
                        _InvoiceDtx.IsSaving = false;
                        _InvoiceDtx.DismissBalanceWindowKeepInvoice();
                        return;
                    }
                    batchStr += upiCard.Item2;
                }

                _InvoiceDtx.ShowBalanceWindow = ShowBalanceWindow;
                // The number is allocated only after every line row has been built, and tried a
                // second time if the first attempt leaves InvoiceNo empty.
                var invvvx = await SetInvoiceNumber(_InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, dataTable);


                if (string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                {
                    MessageBox2.GetService().ShowN("Requesting for new invoice no.", "", 2);
                    invvvx = await SetInvoiceNumber(_InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, dataTable);
                }

                if (string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                {
                    MessageBox2.GetService().Show("Invoice number not generated. Please try again!", "");
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                // Guard against an allocated number that is already stored under a different
                // invvid: the InvoiceNo column has no UNIQUE constraint, so a blind INSERT would
                // create a duplicate bill. Reallocate once in that case. Skipped during edit and
                // for tables other than sales.
                if (!_InvoiceDtx.editing && (dataTable == "sales_items" || dataTable == "sales_items_temp"))
                {
                    var checkInvNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invvvx);
                    var existingCount = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT COUNT(*) FROM `{dataTable}` " +
                        $"WHERE `InvoiceNo` = '{PelbeVanDb.MEs(checkInvNo)}' " +
                        $"  AND `invvid` <> '{PelbeVanDb.MEs(_InvoiceDtx.invvvtxt)}'", "", false);
                    // A count that does not parse as an integer is treated as no collision.
                    // Reallocation happens once only; the second number is not checked again.
                    if (int.TryParse(existingCount, out var collisionRows) && collisionRows > 0)
                    {
                        invvvx = await SetInvoiceNumber(_InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, dataTable);

                        MessageBox2.GetService().Debug(
                            $"InvoiceNo {checkInvNo} already used by another sale ({collisionRows} rows under different invvid); " +
                            $"reallocated to {GetInvoiceNoSuffixPrefix(_InvoiceDtx, invvvx)} to prevent duplicate bill.",
                            "Duplicate InvoiceNo guard");

                        if (string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                        {
                            MessageBox2.GetService().Show("Invoice number not generated. Please try again!", "");
                            _InvoiceDtx.IsSaving = false;
                            return;
                        }
                    }
                }

                string _dataTableX = dataTable;
                // sales_items_temp is normalised to sales_items for the payment-detail rows and
                // for deciding whether an edit stays in the same table.
                if (dataTable == "sales_items_temp")
                    _dataTableX = "sales_items";

                var _tblTemp = string.IsNullOrWhiteSpace(_InvoiceDtx._tableTemp) ? _dataTableX : _InvoiceDtx._tableTemp;
                if (_tblTemp == "sales_items_temp")
                    _tblTemp = "sales_items";

                // True only when an edit writes back into the table it was loaded from. This gates
                // the delete of old rows at 683 and 722; a move to another table leaves those
                // deletes out.
                var isEdittingSameTable = _InvoiceDtx.editing && string.Equals(_tblTemp, _dataTableX, StringComparison.OrdinalIgnoreCase);

                string deleteJobcard = "";

                if (_InvoiceDtx.BillMode == BillMode.JobCard)
                {
                    _InvoiceDtx._jobCard.JobCardMd.Items.Clear();
                    // Checkbox and radio fields are stored as a comma-separated list of the
                    // selected option names, e.g. "Oil, Filter". A nested combo box stores the
                    // selected name, or empty.
                    var filterCheckBox = _InvoiceDtx._jobCard.JobCardMd.Data.Where(x => x.UiType == "CheckBox" || x.UiType == "Radio");
                    foreach (var fmt in filterCheckBox)
                    {
                        var sFil = fmt.Listitems.Where(opt => opt.val == true).Select(opt => opt.Name).ToList();
                        fmt.val = string.Join(", ", sFil);
                    }

                    var filterSelectNest = _InvoiceDtx._jobCard.JobCardMd.Data.Where(x => x.UiType == "Nested ComboBox");
                    foreach (var fmt in filterSelectNest)
                    {
                        var selectedOption = GetSelectedNestedOption(fmt);
                        fmt.val = selectedOption?.Name ?? string.Empty;
                    }

                    SyncJobCardTechnician(_InvoiceDtx._jobCard);

                    if (_InvoiceDtx.editing == false)
                    {
                        if (_InvoiceDtx._jobCard.table == "sales_items")
                        {
                            _InvoiceDtx.InvoiceNo1 = invvvx; ;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invvvx);
                        }
                        else if (_InvoiceDtx._jobCard.table == "estimate")
                        {
                            _InvoiceDtx.InvoiceNo1 = invvvx;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invvvx);
                        }
                        else if (_InvoiceDtx._jobCard.table == "orders")
                        {
                            _InvoiceDtx.InvoiceNo1 = invvvx;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invvvx);
                        }

                        deleteJobcard = $@" INSERT INTO `jobcard` (`moredetails`) VALUES ('{PelbeVanDb.MEs(JsonConvert.SerializeObject(_InvoiceDtx._jobCard, ZendeRixHelper.JsonSettings))}');";
                    }
                    else if (_InvoiceDtx.editing == true)
                    {
                        if (_InvoiceDtx._tableTemp != _InvoiceDtx._jobCard.table)
                        {
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invvvx);
                            _InvoiceDtx._jobCard.table = dataTable;
                        }

                        var deleteJC = DeleteReplacedJobCardSql(_InvoiceDtx._jobCard);
                        deleteJobcard = $@" {deleteJC} INSERT INTO `jobcard` (`moredetails`) VALUES ('{PelbeVanDb.MEs(JsonConvert.SerializeObject(_InvoiceDtx._jobCard, ZendeRixHelper.JsonSettings))}');";
                    }
                }

                // Editing a job card in its own table keeps the stored InvoiceNo instead of
                // building a new one from the allocated number.
                bool tryParseInvInt = _InvoiceDtx.editing && _InvoiceDtx.BillMode == BillMode.JobCard && _InvoiceDtx._tableTemp == dataTable;

                var invNoNoeditJobNo = int.TryParse(invvvx, out int _invNoNoeditJobNo);
                if (!invNoNoeditJobNo && !tryParseInvInt)
                {
                    _InvoiceDtx.InvoiceNo1 = RemoveInvoiceNoSuffixPrefix(_InvoiceDtx, invvvx).ToString();
                }

                var cc = tryParseInvInt ? _InvoiceDtx.InvoiceNo : GetInvoiceNoSuffixPrefix(_InvoiceDtx, invvvx);

                if (_InvoiceDtx.BillMode == BillMode.JobCard)
                {
                    if (string.IsNullOrEmpty(_InvoiceDtx._jobCard.jobNo))
                    {
                        _InvoiceDtx._jobCard.jobNo = _InvoiceDtx.Orderx.JC;
                    }
                    _InvoiceDtx._jobCard.invNo = cc;
                    var deleteJC = "";
                    if (!string.IsNullOrEmpty(_InvoiceDtx._jobCard.idx))
                    {
                        if (_InvoiceDtx.editing || _InvoiceDtx.convertedFromOrder || _InvoiceDtx._jobCard.isEditting)
                        {
                            deleteJC = DeleteReplacedJobCardSql(_InvoiceDtx._jobCard);
                        }
                    }
                    else if (_InvoiceDtx.convertedFromOrder && !string.IsNullOrWhiteSpace(_InvoiceDtx._jobCard.jobNo))
                    {
                        // Order-converted path without an idx: drop any row that already holds this
                        // jobNo so the re-saved document takes over the number.
                        var jobNoEs = PelbeVanDb.MEs(_InvoiceDtx._jobCard.jobNo);
                        deleteJC = $" DELETE FROM `jobcard` WHERE COALESCE(`moredetails`->>'$.jobNo','') = '{jobNoEs}';";
                    }
                    PelbeVanInvoiceHelper.StampJobCardForPersistence(_InvoiceDtx._jobCard, _InvoiceDtx);
                    deleteJobcard = $@" {deleteJC} INSERT INTO `jobcard` (`moredetails`) VALUES ('{PelbeVanDb.MEs(JsonConvert.SerializeObject(_InvoiceDtx._jobCard, ZendeRixHelper.JsonSettings))}');";
                }

                // invNoDisp always ends as a numeric string. It is taken from the allocated number
                // if that parses, else from InvoiceNo1, else from cc with prefix and suffix
                // stripped, and "0" when none parse.
                var invNoDisp = (tryParseInvInt ? _InvoiceDtx.InvoiceNo1 : (int.TryParse(invvvx, out var _invNoDispParsed) ? _invNoDispParsed.ToString() : _InvoiceDtx.InvoiceNo1));
                if (string.IsNullOrWhiteSpace(invNoDisp) || !int.TryParse(invNoDisp, out _))
                    invNoDisp = int.TryParse(RemoveInvoiceNoSuffixPrefix(_InvoiceDtx, cc), out var _invNoDispFallbackParsed) ? _invNoDispFallbackParsed.ToString() : "0";


                // Guard: only create temporary partial due row when enabled and actual due exists
                if (_InvoiceDtx.invPay.UsePartDue && _InvoiceDtx.invPay.TDue <= 0)
                {
                    _InvoiceDtx.invPay.UsePartDue = false;
                }

                // For returns, store the invoice total as a negative amount.
                if (_InvoiceDtx.BillMode == BillMode.Return)
                {
                    // A return's total is stored as negative whatever sign it arrives with: 250 or
                    // -250 both become -250. When invTotal is 0, the rounded total plus the card
                    // fee is used.
                    double t = _InvoiceDtx.invPay.invTotal != 0 ? _InvoiceDtx.invPay.invTotal : (_InvoiceDtx.totalSumRound + _InvoiceDtx.Shipmentx.cardFeeAmt);
                    _InvoiceDtx.invPay.invTotal = -Math.Abs(t);
                }

                var jsonData = JsonConvert.SerializeObject(_InvoiceDtx.mdx, ZendeRixHelper.JsonSettings);
                // On edit, old payment details are removed only for this bill mode or PayLater.
                // For orders, the earlier save may have used any of the POS order modes, so those
                // are included too.
                string sqlPayx = $" and (`mode` = '{_InvoiceDtx.BillMode}' OR `mode`='PayLater')";
                if (_dataTableX == "orders")
                {
                    sqlPayx = $" and `mode` IN ('{_InvoiceDtx.BillMode}', 'PosOrder', 'TabOrder', 'TabBill' ) ";
                }
                string deleteMdt = isEdittingSameTable ? $" DELETE FROM moredetails WHERE `Table`='{_dataTableX}' and `RefNo`='{PelbeVanDb.MEs(_od2)}' {sqlPayx} ; " : "";
                string queryCrdb = deleteMdt +
                    $" INSERT INTO `moredetails` (`MoreDetails`, `Table`, `RefNo`,`mode`) VALUES ('{PelbeVanDb.MEs(jsonData)}', '{_dataTableX}', '{PelbeVanDb.MEs(cc)}','{_InvoiceDtx.BillMode}'); ";

                //Trim original invoice
                if (_InvoiceDtx.convertedFromOrder == false)
                {
                    // When a running order is billed into sales, its order rows and payment
                    // details are deleted in the same batch, so the order and the bill are never
                    // both stored.
                    if (_InvoiceDtx._tableTemp == "orders" && dataTable == "sales_items")
                    {
                        queryCrdb += $" DELETE FROM moredetails WHERE `Table`= 'orders' and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}' and `mode`= '{_InvoiceDtx.BillMode}'; " +
                        $"DELETE FROM `orders` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                    }

                    if (dataTable == "sales_items" && _InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        queryCrdb += $" DELETE FROM moredetails WHERE `Table`= 'orders' and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' and `mode`= '{_InvoiceDtx.BillMode}'; " +
                        $"DELETE FROM `orders` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'; ";
                    }

                }

                // "x" from SetInvoiceNumber marks a failed allocation. It is checked before any
                // SQL is sent, so nothing has been written yet.
                if (invvvx == "x")
                {
                    MessageBox2.GetService().ShowE("Invoice Number Error!", "", 2);
                    _InvoiceDtx.IsSaving = false;
                    return;
                }
                // Line rows and batch rows are built before the invoice number is known, so they
                // carry two placeholders that are swapped here. The first becomes cc, the full
                // number with any prefix and suffix; the second becomes invNoDisp, its bare
                // numeric form. If cc wraps 123 in a prefix and suffix, InvoiceNo gets the wrapped
                // text and InvoiceNo1 gets 123. Both swaps must happen before batchStr joins Pq23.
                batchStr = batchStr.Replace("_~TORLENOR_INFO_TEMP_INV_NO~_", cc);
                batchStr = batchStr.Replace("_~NO_PREFIX_TORLENOR_INFO_NO_SUFFIX_TEMP_INV_NO~_", invNoDisp);

                // From here the working object holds the newly allocated number and target table.
                // This holds even if the write below fails, so the failure paths report this
                // number.
                _InvoiceDtx.InvoiceNo = cc;
                _InvoiceDtx.Table = dataTable;
                SalesModelStatic._tempInvNo = cc;
                SalesModelStatic._tempInvMode = _InvoiceDtx.BillMode;

                // trim
                var trimEstimate = "";
                if (_InvoiceDtx.editing == true)
                {
                    // An edit into the same table deletes every old row of the original number,
                    // then re-inserts all current lines. trimEstimate leads Pq23 so the delete
                    // runs before the insert. If the order were reversed, an unchanged number
                    // would delete the rows just written.
                    if (isEdittingSameTable) trimEstimate = $"DELETE FROM `{dataTable}` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_od2)}'; ";
                    if (!string.IsNullOrWhiteSpace(_InvoiceDtx.InvoiceNoTemp) && _InvoiceDtx.InvoiceNoTemp == _od2 && _od2 != _InvoiceDtx.InvoiceNo && _InvoiceDtx.BillMode != BillMode.Return)
                    {
                        var tx2 = string.IsNullOrWhiteSpace(_InvoiceDtx._tableTemp) ? dataTable : _InvoiceDtx._tableTemp;
                        trimEstimate += $"DELETE FROM `{tx2}` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                        trimEstimate += $"DELETE FROM `moredetails` WHERE `Table` = '{tx2}' AND `RefNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                    }
                }

                // acctransactions

                var saveAccQ = "";
                double drst = 0;
                double crst = 0;
                // Estimates and PayLater write no account rows, so drst and crst stay 0 for the
                // balance update at 957.
                if (dataTable != "estimate" && _InvoiceDtx.BillMode != BillMode.PayLater)
                {
                    var sqlAcc = await GenerateAcctransactionSql(_InvoiceDtx);
                    saveAccQ = sqlAcc.Item1;
                    drst = sqlAcc.Item2;
                    crst = sqlAcc.Item3;
                }

                // Order of the single batch: old rows removed, line and batch rows, payment
                // details, job card, then account rows. Every part travels in one call so the
                // partial-save check below can compare what landed.
                var Pq23 = $"{trimEstimate}{batchStr}{queryCrdb}{deleteJobcard}{saveAccQ}";


                _InvoiceDtx.InvoiceSaveSuccess = false;
                _InvoiceDtx.InvoiceSaveFailed = false;
                bool saveResult = false;
                saveResult = await PelbeVanDb.MySQLWorkAsync(Pq23);
                // Only a false result reaches the check below. All expected rows present counts as
                // success. Some present stops with a cleanup alert. None present falls through to
                // the failure message at 989.
                if (!saveResult)
                {
                    // The MySQL driver can report failure after the server committed (dropped TCP
                    // response). Re-query the stored rows before declaring failure.
                    var jobcardExpected = !string.IsNullOrEmpty(deleteJobcard);
                    var acctExpected = !string.IsNullOrEmpty(saveAccQ);
                    var verify = await VerifyInvoiceLandedAsync(_InvoiceDtx, dataTable, jobcardExpected, acctExpected);
                    if (verify.AllExpectedPresent)
                    {
                        MessageBox2.GetService().Debug(
                            $"Invoice {_InvoiceDtx.InvoiceNo}: MySQLWorkAsync returned false, " +
                            $"but verification found all {verify.FoundCount} expected rows. " +
                            $"Treating as a false-negative save (server committed before TCP reset).",
                            "");
                        saveResult = true;
                    }
                    else if (verify.FoundCount > 0)
                    {
                        // Some of the rows reached the server. Do not report success; surface a
                        // "partial / needs cleanup" alert instead.
                        _InvoiceDtx.InvoiceSaveFailed = true;

                        await MessageBox2.GetService().ShowMD(
                            $"Partial save detected for invoice {_InvoiceDtx.InvoiceNo}.\n\n" +
                            $"Present rows: {verify.FoundCount} / {verify.ExpectedCount}\n" +
                            $"Missing tables: {string.Join(", ", verify.MissingTables)}\n\n" +
                            "The invoice cannot be printed until this is cleaned up. " +
                            "Please ask an admin to either complete or remove the orphan rows for " +
                            "this invoice number before re-entering the bill.",
                            "Invoice partially saved");

                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }

                if (saveResult)
                {
                    _InvoiceDtx.InvoiceSaveSuccess = true;

                    if (!_InvoiceDtx.editing && !_InvoiceDtx.printOriginPwa &&
                        dataTable == "sales_items" && _InvoiceDtx.BillMode != BillMode.Return &&
                        _InvoiceDtx.Orderx?.ConvertDeliveryBilling != "Delivered" &&
                        (PelbevanPref._accessLimit?.sales?.deliveryOrder ?? true) &&
                        SettingsModel._PelbevanSet.DeliveryOrderAppliesTo(_InvoiceDtx.Shipmentx))
                    {
                        // Only a new, non-return sale that is not already delivered, with delivery
                        // orders allowed and applicable to this shipment, queues the delivery
                        // order dialog.
                        deliveryOrderQ = (_InvoiceDtx.InvoiceNo, dataTable);
                    }

                    // Keep the party's last-used document currency and rate.
                    await PelbeVanInvoiceHelper.KeepPartyDocRateAsync(_InvoiceDtx);

                    // A linked booking is marked completed once, then the link is cleared.
                    if (!string.IsNullOrEmpty(_InvoiceDtx.LinkedBookingNo))
                    {
                        await BookingSystemHelper.SetStatusByBookingNoAsync(_InvoiceDtx.LinkedBookingNo, "Completed");
                        _InvoiceDtx.LinkedBookingNo = "";
                    }

                    // Sync the trips of this invoice and report the ones billed elsewhere meanwhile.
                    if ((dataTable == "sales_items" || dataTable == "sales") &&
                        _InvoiceDtx.BillMode != BillMode.Return)
                    {
                        try
                        {
                            bool hasTrips = tripUids.Count > 0 | hasHireRun;
                            // Without trip lines, an edit still syncs when the stored invoice
                            // already had trips.
                            if (!hasTrips)
                            {
                                hasTrips = _InvoiceDtx.editing && await PelbeVanTransport.InvoiceHasTripsAsync(_InvoiceDtx.InvoiceNo);
                            }

                            if (hasTrips)
                            {
                                var alreadyBilled = await PelbeVanTransport.SyncInvoiceTripsAsync(_InvoiceDtx.InvoiceNo, dataTable);
                                if (alreadyBilled.Count > 0)
                                {
                                    MessageBox2.GetService().ShowE(
                                        "The invoice is saved, but these trips were billed in another invoice at the same time and stay with it:\n" +
                                        string.Join("\n", alreadyBilled) +
                                        "\nRemove their lines from this invoice.", "Trip billing", 2);
                                }
                            }
                        }
                        catch (Exception tx)
                        {
                            MessageBox2.GetService().ShowE(
                                $"The invoice is saved, but its trips could not be marked as billed: {tx.Message}",
                                "Trip billing", 2);
                        }
                    }

                    // Fires only once the invoice has really been stored.
                    persistedCallback?.Invoke();
                    persistedCallback = null;

                    if (_InvoiceDtx.editing == true && !string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                    {
                        var refreshTable = string.IsNullOrEmpty(_InvoiceDtx._tableTemp) ? _InvoiceDtx.Table : _InvoiceDtx._tableTemp;
                        // The reference id is refreshed after a successful edit, so a second save
                        // from the same screen does not trip the check at 96–100 on its own rows.
                        _InvoiceDtx._editLoadedMaxId = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT MAX(id) FROM `{refreshTable}` WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'", "", false);
                    }
                }
                else
                {
                    // Leave InvoiceSaveSuccess=false; no history-push, balance-window or
                    // follow-up events for a failed save.
                    _InvoiceDtx.InvoiceSaveFailed = true;
                }

                if (saveResult && _InvoiceDtx.convertedFromOrder)
                {
                    var Pq265 = "";
                    bool deliveryConvertFull = false;

                    // Delivery orders: the row only flips to Billed once every delivery is really
                    // linked to this invoice, so a failed delivery call leaves the row untouched.
                    var convType = _InvoiceDtx.Orderx.ConvertDeliveryBilling ?? "";
                    if (convType.Length > 0 && !_InvoiceDtx.deleteConvert
                        && string.Equals(_InvoiceDtx.Orderx.ConvertFromTable, "orders", StringComparison.OrdinalIgnoreCase))
                    {
                        bool deFull = convType == "Full";
                        string[] deDos = deFull ? null : (_InvoiceDtx.Orderx.ConvertDeliveryDos ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        try
                        {
                            var deOk = await PelbeVanDeliveryOrders.BillOrderAsync(
                                _InvoiceDtx.Orderx.ConvertFromRefNo, _InvoiceDtx.InvoiceNo, deFull, deDos);
                            // When BillOrderAsync returns false, no SQL runs on the source order
                            // and it stays open. Only a true result lets the source row be updated
                            // below.
                            deliveryConvertFull = !deOk;
                        }
                        catch (Exception dex)
                        {
                            MessageBox2.GetService().ShowE(
                                $"The invoice is saved, but its delivery orders could not be marked as billed: {dex.Message}",
                                "Delivery Orders", 2);
                        }
                    }

                    if (deliveryConvertFull)
                    {
                        Pq265 = "";
                    }
                    else if (_InvoiceDtx.deleteConvert)
                    {
                        // deleteConvert removes the source document and its payment details.
                        // Otherwise the source is stamped with today's date in refinvoice; an
                        // estimate is also moved to ConvertedSales.
                        Pq265 = $" DELETE FROM `{_InvoiceDtx.Orderx.ConvertFromTable}` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `invoicetype` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromMode)}'; " +
                                $"DELETE FROM moredetails WHERE `Table`= '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromTable)}' and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `mode` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromMode)}'; ";
                    }
                    else if (string.Equals(_InvoiceDtx.Orderx.ConvertFromTable, "estimate", StringComparison.OrdinalIgnoreCase))
                    {
                        Pq265 = $" UPDATE `estimate` SET `refinvoice`= '{DateTime.Now:yyyy-MM-dd}', `invoicetype`='ConvertedSales' WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `invoicetype` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromMode)}'; ";
                    }
                    else
                    {
                        Pq265 = $" UPDATE `{_InvoiceDtx.Orderx.ConvertFromTable}` SET `refinvoice`= '{DateTime.Now:yyyy-MM-dd}' WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `invoicetype` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromMode)}'; ";
                    }

                    if (deliveryConvertFull)
                    {
                        MessageBox2.GetService().ShowS("Delivered items converted to sales — the rest stays on the sales order.", "", 2);
                    }
                    else if (await PelbeVanDb.MySQLWorkAsync(Pq265))
                    {
                        MessageBox2.GetService().ShowS("Converted to sales", "", 2);
                    }

                    // Orders that came in via Galnorio: forward a DELIVERED status once the sale is
                    // billed from the order. Fire-and-forget; skipped for the delivery-conversion
                    // path, where the order stays open.
                    if (!deliveryConvertFull &&
                        string.Equals(_InvoiceDtx.Orderx.ConvertFromTable, "orders", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(_InvoiceDtx.Orderx.Via?.Trim(), "Galnorio", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.ViaRef))
                    {
                        ZendeRix.Helper.GalnorioOrderStatus.PushOrderStatusAsync(
                            _InvoiceDtx.Orderx.ViaRef, "DELIVERED", "Order billed in PelbeVan");
                    }
                }

                if (saveResult)
                {
                    // Customer account balances
                    if (_InvoiceDtx.Table != "estimate" && _InvoiceDtx.BillMode != BillMode.PayLater)
                    {
                        if (!string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid) && _InvoiceDtx.Table != "orders")
                        {
                            if (_InvoiceDtx.editing)
                            {
                                // An edit recalculates the customer's stored balance instead of
                                // applying deltas, since the earlier save's amounts are already
                                // counted.
                                await PelbeVanAccountBalanceHelper.RecomputeStoredAndForecastForSingleAccountAsync(_InvoiceDtx.Customerx.cosid);
                            }
                            else if (_InvoiceDtx.BillMode == BillMode.Return)
                            {
                                // A return posts its absolute total. Into the wallet, only the
                                // third amount is set. Otherwise the refund resolved from the
                                // payment also goes in the second amount, and the same refund is
                                // posted to RtnAcc, or to account "0" when none is set.
                                var returnAmt = Math.Abs(_InvoiceDtx.totalSumRound);
                                if (_InvoiceDtx.invPay.toWallet)
                                {
                                    await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid, 0, returnAmt, 0, 0);
                                }
                                else
                                {
                                    var refundAmt = PelbeVanReturnSettlement.ResolveRefundAmount(_InvoiceDtx, returnAmt);
                                    await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid, refundAmt, returnAmt, 0, 0);
                                    if (refundAmt != 0)
                                    {
                                        await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(
                                            string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc) ? "0" : _InvoiceDtx.Orderx.RtnAcc, 0, refundAmt, 0, 0);
                                    }
                                }
                            }
                            else
                            {
                                // A new sale adds the rounded total plus the debit from the
                                // account rows, with the account credit alongside.
                                await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid, _InvoiceDtx.totalSumRound + drst, crst, 0, 0);
                            }
                        }
                    }
                    else if (_InvoiceDtx.BillMode == BillMode.PayLater && !string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid))
                    {
                        if (_InvoiceDtx.editing)
                        {
                            await PelbeVanAccountBalanceHelper.RecomputeStoredAndForecastForSingleAccountAsync(_InvoiceDtx.Customerx.cosid);
                        }
                        else
                        {
                            // A new Pay Later bill adds only its rounded total, since no account
                            // rows were written.
                            await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid, _InvoiceDtx.totalSumRound, 0, 0, 0);
                        }
                    }

                    string localTableName = _dataTableX;
                    var logInvoiceNo = _InvoiceDtx.InvoiceNo;
                    var logMode = _InvoiceDtx.BillMode.ToString();
                    var logTotal = _InvoiceDtx.totalSumRound;
                    var logTablex = localTableName;
                    var logStatus = _InvoiceDtx.BillStatus;
                    var logEdit = _InvoiceDtx.editing;

                    _ = Task.Run(async () =>
                    {
                    });

                    SalesModelStatic.KdsRefreshEvent?.Invoke();
                }
                else
                {
                    // Reached when the write failed and none of the rows landed. The number stays
                    // used and is not handed out again.
                    await MessageBox2.GetService().ShowMD(
                        "Invoice save failed (network or database error). The invoice number has been reserved but no data was saved — please retry. Note: this may leave a gap in the invoice sequence.",
                        "Invoice save failed");
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                if (_InvoiceDtx.printBarcode) await Barcodeprint(_InvoiceDtx);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE($"{ex.Source}\n{ex.InnerException}\n" + ex.Message, "saveinvoice", 2);
                _InvoiceDtx.IsSaving = false;
                return;
            }

            // E-invoicing, printing and stickers run only after a confirmed save.
            if (!_InvoiceDtx.InvoiceSaveSuccess) { _InvoiceDtx.IsSaving = false; return; }

            // E-invoice submission
            if (PelbevanPref._runtime._pelbevanVersionFileData.einvoiceEnable && (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp"))
            {
                if (EInvoiceVMStatic._EInvoiceVM.IsIND && PelbevanPref._govRules.gstinInfo.EinvoiceAllow == true &&
                    (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN) || _InvoiceDtx.Shipmentx.SupTyp.StartsWith("EXP")))
                {
                    await UpdateEInvoiceIRN(_InvoiceDtx.DeepCopy());
                }
                if (EInvoiceVMStatic._EInvoiceVM.IsKSA)
                {
                    // A B2C KSA submission is started without waiting, so the save goes on. Other
                    // supply types wait for the result.
                    if (_InvoiceDtx.Shipmentx.SupTyp == "B2C")
                        UpdateZatcaInfo(_InvoiceDtx.DeepCopy());
                    else
                        await UpdateZatcaInfo(_InvoiceDtx.DeepCopy());
                }
            }

            // Standalone e-way bill when e-invoicing (which generates its own EWB) is off.
            // A failed EWB does not roll back the sale.
            if (EInvoiceVMStatic._EInvoiceVM.IsEwbProvisioned && PelbevanPref._govRules.gstinInfo.EwbAllow == true &&
                PelbevanPref._govRules.gstinInfo.EinvoiceAllow != true &&
                (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp") &&
                _InvoiceDtx.Shipmentx.Distance > 0)
            {
                var ewbData = await UpdateStandaloneEWB(_InvoiceDtx.DeepCopy());
                if (ewbData != null) ApplyEwbToShipment(_InvoiceDtx.Shipmentx, ewbData);
            }

            // Push the saved invoice to the e-invoice exchange.
            if (SettingsModel._PelbevanSet.MyInvoiceEnable &&
                (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp"))
            {
                await Helper.InvoletHelper.PushInvoice(_InvoiceDtx.DeepCopy());
            }

            if (_InvoiceDtx.BillMode == BillMode.InterBranch)
            {
                var saveDataToCentralDb = await PelbeVanCentralSyncHelper.AddInterBranchSale(_InvoiceDtx.invCentralSyncSummary);
            }

            // Printing Section
            if (print)
            {
                if (_InvoiceDtx.InvoiceSaveSuccess == true)
                {
                    try
                    {
                        if (_InvoiceDtx.BillMode == BillMode.PayLater)
                        {
                            // For Pay Later, lines with zero or negative quantity, deleted lines
                            // and cancelled lines are removed from the working list before
                            // printing. Stickers and the stock reload below see the reduced list.
                            var dataToAdd = _InvoiceDtx.Data.Where(x => x.qty > 0 && x.NUE != "delete1" && !x.CancelOrder).ToList();
                            _InvoiceDtx.Data.Clear();
                            foreach (var i in dataToAdd)
                            {
                                _InvoiceDtx.Data.Add(i);
                            }
                        }

                        _InvoiceDtx.IsPrinting = true;
                        _InvoiceDtx.BillFormat = _InvoiceDtx.Orderx.BillJson;
                        if (_InvoiceDtx.BillFormat == "") _InvoiceDtx.BillFormat = SettingsModel._PelbevanSet.billform1;
                        var floorNo = FloorPrintHelper.GetFloorNo(_InvoiceDtx);
                        var isPayLater = _InvoiceDtx.BillMode == BillMode.PayLater;
                        // The floor rule can block the counter print; the floor print below still
                        // runs either way.
                        if (!FloorPrintHelper.BlockAtCounter(isPayLater, floorNo, _InvoiceDtx.printOriginPwa))
                        {
                            if (await ReprintInvoice(_InvoiceDtx, _InvoiceDtx.BillFormat, _InvoiceDtx.PrinterName))
                            {
                                MessageBox2.GetService().ShowS("Invoice Printed", "", 2);
                            }
                            else
                            {
                                MessageBox2.GetService().ShowE("Invoice printing error", "", 2);
                            }
                        }

                        if (isPayLater)
                            await FloorPrintHelper.PayLaterAsync(floorNo, _InvoiceDtx.BillFormat, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, null, _InvoiceDtx.printOriginPwa);
                        else
                            await FloorPrintHelper.InvoiceAsync(floorNo, _InvoiceDtx.BillFormat, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, null, _InvoiceDtx.printOriginPwa);
                        if (SettingsModel._PelbevanSet.TwoPPrint)
                        {
                            await ReprintInvoice(_InvoiceDtx, _InvoiceDtx.BillFormat, SettingsModel._PelbevanSet.BillPrinter2);
                        }
                        // Order tickets print only for a Pay Later bill that is not a running
                        // order, and only when ticket printing is on for the device that saved it.
                        if (_InvoiceDtx.BillMode == BillMode.PayLater && _InvoiceDtx.printKOT && ((_InvoiceDtx.printOriginPwa ? SettingsModel._PelbevanSet.KotPrintOnPwa : SettingsModel._PelbevanSet.KotPrintOnDesktop)) && !_InvoiceDtx.RunningOrder)
                        {
                            if (SettingsModel._PelbevanSet.TwoWay)
                            {
                                foreach (var t in getPosOrderTypeTargets(_InvoiceDtx))
                                    await PrintBulid.PrintCoreBill("Order", t, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, _InvoiceDtx.editing);
                            }

                            await PrintBulid.PrintCoreKot("Order", "", _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, _InvoiceDtx);
                        }

                        if (_InvoiceDtx.BillMode == BillMode.PayLater && !_InvoiceDtx.RunningOrder)
                        {
                            var pwaO = _InvoiceDtx.printOriginPwa;
                            // When the master switch is set, it decides master and order-type
                            // ticket printing; otherwise the ordinary ticket flag does.
                            var effectiveMK = MasterKotSwitchIsSet(_InvoiceDtx) ? _InvoiceDtx.printMasterKOT : _InvoiceDtx.printKOT;
                            if (effectiveMK)
                            {
                                if (SettingsModel._PelbevanSet.MasterKOT && ((pwaO ? SettingsModel._PelbevanSet.MasterKotOnPwa : SettingsModel._PelbevanSet.MasterKotOnDesktop)))
                                {
                                    var masterTarget = GetMasterKotTarget();
                                    if (masterTarget != null)
                                    {
                                        await PrintBulid.PrintCoreBill("Order", masterTarget, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, false);
                                        MessageBox2.GetService().ShowS($"Printing master print @ {masterTarget.PrinterName}", "", 2);
                                    }
                                }

                                if ((pwaO ? PelbevanPref._orgRules.POS.GetKotPwaForOrderType(_InvoiceDtx.Orderx?.orderType) : PelbevanPref._orgRules.POS.GetKotDesktopForOrderType(_InvoiceDtx.Orderx?.orderType)))
                                {
                                    await PrintOrderTypeKotCopiesAsync(_InvoiceDtx);
                                }
                            }
                        }

                        // The prompt appears only when printing. With print off, a queued delivery
                        // order opens at the end without asking.
                        if (deliveryOrderQ.HasValue)
                        {
                            var dop = await MessageBox2.GetService().ShowMD(
                                "Delivery Order", "Print", MessageBoxButton.YesNo,
                                MessageBoxImage.Question);
                            if (dop != MessageBoxResult.Yes)
                            {
                                deliveryOrderQ = null;
                            }
                        }

                        if (SettingsModel._PelbevanSet.CustCopy)
                        {
                            var altTemplateName = FindCustomerTemplateName(_InvoiceDtx.BillMode);
                            if (!string.IsNullOrEmpty(altTemplateName))
                            {
                                await ReprintInvoice(_InvoiceDtx, altTemplateName, _InvoiceDtx.PrinterName);
                            }
                        }
                    }
                    catch (System.BadImageFormatException iex)
                    {
                        MessageBox2.GetService().ShowE($"Printing failed: pdfium.dll does not match this app's CPU architecture (x86 vs x64). Rebuild PelbeVan for your platform, or replace pdfium.dll in the app folder with the matching version. {iex.Message}", "Print error", 2);
                    }
                    catch (Exception iex)
                    {
                        MessageBox2.GetService().ShowE(iex.Message, "Print error", 2);
                    }
                    finally { _InvoiceDtx.IsPrinting = false; }
                }
            }

            // Sticker: surface a stock-label print dialog for items that opted in. Runs whether
            // or not the invoice itself was printed.
            if (_InvoiceDtx.Data.Any(x => x.moreDetails.StickerQty > 0))
            {
                await CheckStickerPrints(_InvoiceDtx.Table, _InvoiceDtx.InvoiceNo);
            }

            // Stock is reloaded after every successful save, printed or not. IsSaving is cleared
            // only after it finishes.
            await PelbeVanInvoiceHelper.ReloadInvoiceStock(_InvoiceDtx);
            _InvoiceDtx.IsSaving = false;
            _InvoiceDtx.SearchItemFocus?.Invoke();

            if (deliveryOrderQ.HasValue)
            {
                var dq = deliveryOrderQ.Value;
                PelbeVanMainHelper2.GetService().OpenDeliveryOrderDialog(dq.InvoiceNo, dq.Table);
            }
        }
    }
}

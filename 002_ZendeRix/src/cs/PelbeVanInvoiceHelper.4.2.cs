using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{

    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// Saves, and optionally prints, the invoice. IsSaving blocks re-entry, and every return
        /// path after it is set clears it again. persistedCallback runs at most once, only after
        /// the rows are confirmed written.
        /// </summary>
        public static async Task SaveInvoice(InvoiceMainDatas _InvoiceDtx, bool print, bool ShowBalanceWindow, bool sms = false, Action persistedCallback = null)
        {
            // A second call while a save is running returns without touching any state.
            if (_InvoiceDtx.IsSaving)
            {
                return;
            }

            if (_InvoiceDtx.BillMode != BillMode.Return)
            {
                // Rental items need a customer. A line counts as rental if either Porc or
                // moreDetails.porc says so. Returns are exempt.
                if (_InvoiceDtx.Data.Any(d => d.Porc == ItemsType.Rental || d.moreDetails.porc == ItemsType.Rental)
                    && string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid))
                {
                    MessageBox2.GetService().Alert("Please select a customer — rental items require a customer to track the hired unit and balance due.", "", MessageType.Notification);
                    _InvoiceDtx.IsSaving = false;
                    return;
                }
            }

            if (_InvoiceDtx.UI?.salesSettings?.MandatoryCustomerSelect == true)
            {
                // A mandatory customer is not enforced for Return, Estimate or BookEst.
                if (_InvoiceDtx.BillMode != BillMode.Return
                    && _InvoiceDtx.BillMode != BillMode.Estimate
                    && _InvoiceDtx.BillMode != BillMode.BookEst)
                {
                    if (string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx?.cosid))
                    {
                        MessageBox2.GetService().Alert("Please select a customer before saving the invoice.", "Customer Required", MessageType.Notification);
                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }
            }

            // IsSaving is set only after the customer checks pass.
            _InvoiceDtx.IsSaving = true;

            // Coupons are redeemed and issued before the stale-state and cart checks, so they have
            // already run if one of those checks returns early.
            await PelbeVanOffersHelper.RedeemAppliedCouponOnSaveAsync(_InvoiceDtx);

            await PelbeVanOffersHelper.IssueGroupCouponsForInvoiceAsync(_InvoiceDtx);

            // Stale-state guard: if we're editing an existing invoice, verify the
            // server hasn't changed it since we loaded. Two checks:
            //   1. BillStatus must not be 'Disable' (disabled by someone else).
            //   2. MAX(id) for this InvoiceNo must equal what we recorded at load time.
            // Either failing means another user disabled/replaced/amended this
            // invoice — proceeding would insert a duplicate and orphan the original.
            if (_InvoiceDtx.editing && !string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
            {
                // Use _tableTemp when it is set, otherwise Table. The save may later move the rows
                // to a different table.
                var editTable = string.IsNullOrEmpty(_InvoiceDtx._tableTemp)
                    ? _InvoiceDtx.Table
                    : _InvoiceDtx._tableTemp;

                var liveStatus = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT BillStatus FROM `{editTable}` " +
                    $"WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' " +
                    $"AND `invoicetype` = '{_InvoiceDtx.BillMode}' LIMIT 1",
                    "", false);

                if (string.Equals(liveStatus, "Disable", StringComparison.OrdinalIgnoreCase))
                {
                    PelbeVanHelper2.GetService().Alert1();
                    MessageBox2.GetService().Show(
                        "This invoice has been disabled by another user. Your changes cannot be saved.",
                        "Edit blocked");
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                // The MAX(id) comparison is skipped when no baseline was recorded and when the
                // invoice was converted from an order.
                if (!string.IsNullOrEmpty(_InvoiceDtx._editLoadedMaxId)
                    && !_InvoiceDtx.convertedFromOrder)
                {
                    var liveMaxId = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT MAX(id) FROM `{editTable}` " +
                        $"WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'",
                        "", false);

                    if (liveMaxId != _InvoiceDtx._editLoadedMaxId)
                    {
                        PelbeVanHelper2.GetService().Alert1();
                        MessageBox2.GetService().Show(
                            "This invoice has been modified by another user. " +
                            "Please close and reopen the invoice to get the latest data.",
                            "Edit blocked");
                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }
            }

            _InvoiceDtx.ShowBalanceWindow = ShowBalanceWindow;

            // Capture the number the invoice was loaded under before SetInvoiceNumber can change
            // it. Every edit-time DELETE below (main rows, batches, moredetails) matches on this
            // pre-save value, while the inserts use the new number. OriginalUntrimmedInvoiceNo
            // wins when set, and a new invoice gets "" here.
            string _preSaveInvoiceNo = _InvoiceDtx.editing
                ? (string.IsNullOrEmpty(_InvoiceDtx.OriginalUntrimmedInvoiceNo) ? (_InvoiceDtx.InvoiceNo ?? "") : _InvoiceDtx.OriginalUntrimmedInvoiceNo)
                : "";

            if (_InvoiceDtx == null) { MessageBox2.GetService().ShowE("InvoiceData Error!!!", "", 2); _InvoiceDtx.IsSaving = false; return; }
            // An empty cart is allowed for a JobCard and when Table is orders.
            if (_InvoiceDtx.Data.Count == 0 && _InvoiceDtx.BillMode != BillMode.JobCard && _InvoiceDtx.Table != "orders") { MessageBox2.GetService().ShowE("Cart is Empty!!!", "", 2); _InvoiceDtx.IsSaving = false; return; }

            double x = _InvoiceDtx.totalSumRound;
            string _ed = ("Grand Total:" + x.ToString()).ToBCD();

            if (ZendeRix.Models.SettingsModel._PelbevanSet.mandatoryStaff && _InvoiceDtx.BillMode != BillMode.Return)
                if (_InvoiceDtx.Orderx.BookingAgent == "" || _InvoiceDtx.Orderx.BookingAgent == null)
                { MessageBox2.GetService().ShowE("Please select any staff!", "", 2); _InvoiceDtx.IsSaving = false; return; }

            DateTime ddp = DateTime.Now; var timee = ddp.ToString("HH:mm"); var biller = PelbevanPref._runtime.LoginData.userId;
            // An edit keeps the original BillerId, so the bill does not change owner.
            if (_InvoiceDtx.editing && !string.IsNullOrEmpty(_InvoiceDtx.BillerId)) { biller = _InvoiceDtx.BillerId; }

            // Pick the target table. SalesOrder goes to orders. POS modes go to sales_items when
            // settled, otherwise to orders. PayLater goes to sales_items. Estimate and BookEst go
            // to estimate. JobCard and InterBranch keep Table, and every other mode goes to
            // sales_items.
            var table = _InvoiceDtx.Table;

            if (_InvoiceDtx.BillMode == BillMode.SalesOrder){

                _InvoiceDtx.CashpaidTxt = 0;
                table = "orders";
            }
            else if (_InvoiceDtx.BillMode == BillMode.JobCard)
            {

                table = _InvoiceDtx.Table;
            }
            else if (_InvoiceDtx.BillMode == BillMode.PosBill || _InvoiceDtx.BillMode == BillMode.PosOrder || _InvoiceDtx.BillMode == BillMode.TabOrder || _InvoiceDtx.BillMode == BillMode.TabBill || _InvoiceDtx.BillMode == BillMode.BookOrder)
            {
                // A POS bill that is paid, or unpaid on due (case-insensitive), is final. It is
                // written to sales_items as PosBill.
                if (_InvoiceDtx.BillStatus == "paid")
                {

                    table = "sales_items";
                    _InvoiceDtx.BillMode = BillMode.PosBill;
                }
                else if (_InvoiceDtx.BillStatus == "unpaid" && _InvoiceDtx.CCC.ToLower() == "due")
                {
                    table = "sales_items";
                    _InvoiceDtx.BillMode = BillMode.PosBill;
                }

                else
                {
                    // Anything else is still an open order. It is written to orders with no cash
                    // recorded.
                    _InvoiceDtx.CashpaidTxt = 0;
                    table = "orders";
                    if (_InvoiceDtx.editing)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Running Order";
                        MessageBox2.GetService().ShowN("Running Order", "", 2);
                    }
                }

            }
            else if (_InvoiceDtx.BillMode == BillMode.PayLater)
            {
                // PayLater stores an unpaid row with all payment fields cleared, whatever the user
                // entered.
                _InvoiceDtx.BillStatus = "unpaid";
                _InvoiceDtx.cardamt = 0;
                _InvoiceDtx.CashpaidTxt = 0;
                _InvoiceDtx.CCC = "";
                table = "sales_items";
                _InvoiceDtx.BillMode = BillMode.PayLater;
                MessageBox2.GetService().ShowN("Pay Later", "", 2);
            }
            else if (_InvoiceDtx.BillMode == BillMode.Estimate || _InvoiceDtx.BillMode == BillMode.BookEst)
            {
                table = "estimate";
                if (_InvoiceDtx.BillMode == BillMode.JobCard) { _InvoiceDtx.BillMode = BillMode.JobCard; }
                else if (_InvoiceDtx.BillMode == BillMode.BookEst) { _InvoiceDtx.BillMode = BillMode.BookEst; }
                else { _InvoiceDtx.BillMode = BillMode.Estimate; }
            }
            else if (_InvoiceDtx.BillMode == BillMode.InterBranch)
            {
                // Every line needs a CentralSyncId. A user who declines the upload continues the
                // save without one. The item list is reloaded once after the loop.
                bool shouldReloadItems = false;

                foreach (var _data in _InvoiceDtx.Data)
                {
                    if (string.IsNullOrEmpty(_data.moreDetails.CentralSyncId))
                    {
                        if (await MessageBox2.GetService().ShowMD(_data.Name + " is not uploaded in cloud yet." +
                            "\nDo you want to upload now?", "Upload " + _data.Name, MessageBoxButton.YesNo, MessageBoxImage.None, false)
                            == MessageBoxResult.Yes)
                        {
                            ItemsMain _item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.UID.ToString() == _data.uid);
                            // The save stops if the line's item is missing from the local item
                            // list.
                            if (_item == null)
                            {
                                MessageBox2.GetService().ShowE("Failed to update items list", "", 2);
                                _InvoiceDtx.IsSaving = false;
                                return;
                            }
                            _item.moredetails.AddToCentralSync = true;
                            _data.moreDetails.CentralSyncId = _item.moredetails.CentralSyncId = await PelbeVanCentralSyncHelper.AddItem(_item);

                            if (!string.IsNullOrEmpty(_item.moredetails.CentralSyncId))
                            {
                                await _item.UpdateToDB(false, true);
                                shouldReloadItems = true;
                            }
                        }
                    }
                }

                if (shouldReloadItems)
                    await PelbeVanItemHelper.LoadItems();
            }
            else
            {

                table = "sales_items";
            }

            // Only new invoices get a fresh invvid; edits and conversions keep theirs. It is
            // written to every row and to KotNo, and the duplicate guard uses it to tell this
            // bill's rows from another sale's.
            if (!_InvoiceDtx.editing && !_InvoiceDtx.convertedFromOrder)
            {

                _InvoiceDtx.invvvtxt = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoC, true);
            }

            // The tracking number is the group ShortName prefix or prefixes followed by a counter.
            // For example, price group "A", customer group "B" and counter 7 give "AB7". It is set
            // on new invoices only. If TrackNoFrom is neither "Price" nor "Customer", the counter
            // part is empty.
            if (PelbevanPref._orgRules.EnableGroupTrack && !_InvoiceDtx.editing)
            {
                var finalinc = "";
                string _priceGroupID = "", _table = "";

                if (PelbevanPref._orgRules.PriceGroupTrack)
                {
                    // Only the first line that carries a price group decides the group.
                    if (_InvoiceDtx.Data.Where(x => !string.IsNullOrEmpty(x.moreDetails.PGroup)).Any())
                    {
                        _priceGroupID = _InvoiceDtx.Data.Where(x => !string.IsNullOrEmpty(x.moreDetails.PGroup)).First().moreDetails.PGroup;
                        _table = ItemsModel._priceGroupList.GroupList.Where(x => x.id == _priceGroupID).Any() ? ItemsModel._priceGroupList.GroupList.Where(x => x.id == _priceGroupID).First().moredetails.ShortName : "";
                    }
                }

                if (PelbevanPref._orgRules.CustGroupTrack)
                {
                    if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.group))
                    {
                        _table = _table + ItemsModel._priceGroupList.GroupList.Where(x => x.id == _InvoiceDtx.Customerx.group).First().moredetails.ShortName;
                    }
                }

                // The increment and the read run in one call, so the value read is the one just
                // incremented.
                if (PelbevanPref._orgRules.TrackNoFrom == "Price")
                    finalinc = await PelbeVanDb.MySQLStringAsync(
						$"UPDATE customergroup SET orderID=orderID+1 WHERE `id`='{PelbeVanDb.MEs(_priceGroupID)}'; " +
						$"SELECT orderID FROM customergroup WHERE `id`='{PelbeVanDb.MEs(_priceGroupID)}';", "", true);
                else if (PelbevanPref._orgRules.TrackNoFrom == "Customer")
                    finalinc = await PelbeVanDb.MySQLStringAsync(
						$"UPDATE customergroup SET orderID=orderID+1 WHERE `id`='{PelbeVanDb.MEs(_InvoiceDtx.Customerx.group)}'; " +
						$"SELECT orderID FROM customergroup WHERE `id`='{PelbeVanDb.MEs(_InvoiceDtx.Customerx.group)}';", "", true);

                _InvoiceDtx.Shipmentx.TrackingNo = _table + finalinc;
            }

            double pntpsnt = 0;

            // Points are the total divided by PointSlab. For example, 1250 with a slab of 100
            // gives 12.5, which becomes 12 when RoundoffPoint truncates toward zero. The result is
            // stored to 4 decimals.
            pntpsnt = _InvoiceDtx.InvoiceTotalSum / PelbevanPref._SalesPoint.PointSlab;
            if (PelbevanPref._SalesPoint.RoundoffPoint)
            {
                pntpsnt = Math.Round(pntpsnt, MidpointRounding.ToZero);
            }
            _InvoiceDtx.Orderx.Points = Math.Round(pntpsnt, 4);

            if (PelbevanPref._orgRules.StaffCommision.IsActive)
            {
                _InvoiceDtx.Orderx.BillerPoints = _InvoiceDtx.InvoiceTotalSum / PelbevanPref._orgRules.StaffCommision.PointSlab;
            }
            if (PelbevanPref._orgRules.AgentCommision.IsActive && !string.IsNullOrEmpty(_InvoiceDtx.Orderx.BookingAgent))
            {
                _InvoiceDtx.Orderx.AgentPoints = _InvoiceDtx.InvoiceTotalSum / PelbevanPref._orgRules.StaffCommision.PointSlab;
            }

            _InvoiceDtx.Orderx.KotNo = _InvoiceDtx.invvvtxt;
            _InvoiceDtx.Orderx.Total = _InvoiceDtx.InvoiceTotalSum;
            // Total keeps the unrounded sum, while Balance takes the rounded total.
            _InvoiceDtx.Orderx.Balance = _InvoiceDtx.totalSumRound;
            _InvoiceDtx.Orderx.BillJson = _InvoiceDtx.BillFormat;
            _InvoiceDtx.Orderx.Prntr = _InvoiceDtx.PrinterName;
            _InvoiceDtx.Orderx.PrintID = _InvoiceDtx.IsActivePrinterRemote ? _InvoiceDtx.ActivePrinterRemoteId : 0;

            if (_InvoiceDtx.BillMode == BillMode.Return)
            {
                _InvoiceDtx.Shipmentx.roundoff = _InvoiceDtx.Shipmentx.roundoff;
                _InvoiceDtx.Orderx.BillJson = ZendeRix.Models.SettingsModel._PelbevanSet.Returnform;
            }
            else
            {
                _InvoiceDtx.Shipmentx.roundoff = _InvoiceDtx.roundoff;
            }
 
            // OrderTime is set once, so edits keep the time the order was first taken.
            if (table == "orders" && _InvoiceDtx.Orderx.OrderTime == "") { _InvoiceDtx.Orderx.OrderTime = timee; }

            // Each save appends a history entry, so edits accumulate entries.
            _InvoiceDtx.Orderx.History.Add(new SalesHistory { mode = _InvoiceDtx.BillMode.ToString(), time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), user = biller, pelbevanId = PelbevanPref._runtime._pelbevanVersionFileData.id });
            if (_InvoiceDtx.datep == "") { _InvoiceDtx.datep = _InvoiceDtx.invDate.ToString("yyyy-MM-dd"); }
            var invDated = _InvoiceDtx.invDate.ToString("yyyy-MM-dd");

            if (!string.IsNullOrEmpty(_InvoiceDtx.Ref) && _InvoiceDtx.BillMode == BillMode.Return) { _InvoiceDtx.Ref = ""; }

            try
            {
                List<string> values = new List<string>();
                string isref = "";
                // Only the sales tables get a Ref column. isref adds the column name and ref1 adds
                // the value, so the two must change together.
                if (table == "sales_items" || table == "sales_items_temp") isref = ", `Ref` ";

                if (_InvoiceDtx.CCC == "Credit" || _InvoiceDtx.CCC.ToLower() == "due")
                {
                    x = _InvoiceDtx.balancetxt * -1;
                }

                int slno = 1;
                List<string> batchValues = new List<string>();
                foreach (var data in _InvoiceDtx.Data)
                {
                    string IGST = "";
                    // For returned lines, mlt negates quantity, totals, tax and RetunAmt. Price,
                    // BuyingPrice and MRP are stored unsigned.
                    var mlt = data.Return ? -1 : 1;
                    if (_InvoiceDtx.Shipmentx.Interstate)
                    {
                        IGST = "'0','0','" + data.TotalTaxPercentWithoutCess + "','" + data.Cess + "'";
                    }
                    else
                    {
                        var tp = data.TotalTaxPercentWithoutCess * 0.5;
                        IGST = "'" + tp + "','" + tp + "','0','" + data.Cess + "'";
                    }
                    // A TabBill going to sales_items is stored as Bill1. This changes BillMode for
                    // every later line, the batch rows and the rest of the save.
                    if (_InvoiceDtx.BillMode == BillMode.TabBill)
                    {
                        if (_InvoiceDtx.Table == "sales_items") _InvoiceDtx.BillMode = BillMode.Bill1;
                    }
                    var ref1 = "";
                    var cardno1 = data.NUE;
                    if (data.moreDetails.pelbevanMob == "running")
                    {
                        cardno1 = "";
                    }
                    if (table == "sales_items" || table == "sales_items_temp")
                    {
                        // A cancelled line stores 'delete1' in refinvoice and 'delete' in Ref.
                        // Other lines in sales tables store the card number and the invoice Ref
                        // instead.
                        if (data.CancelOrder)
                        {
                            ref1 = $" ,'delete' ";
                            cardno1 = $"delete1";
                        }
                        else
                        {
                            ref1 = $" ,'{PelbeVanDb.MEs(_InvoiceDtx.Ref)}' ";
                            cardno1 = $"{PelbeVanDb.MEs(_InvoiceDtx.cardno)}";
                        }
                    }
                    var mdj = "null";
                    if (_InvoiceDtx.invPay.XPart)
                    {
                        if (!string.IsNullOrEmpty(_InvoiceDtx.invPay.TWallet.ToString()))
                        {
                            if (!string.IsNullOrEmpty(_InvoiceDtx.invPay.TDue.ToString()))
                            {
                                _InvoiceDtx.mdx.PayX.TBal = _InvoiceDtx.mdx.PayX.TDue;
                            }
                        }
                    }

                    // The row values are read after AdditionalSum, so it must run before the row
                    // is built.
                    data.isDataAdding = false;
                    data.AdditionalSum();
                    // The financier becomes the ccc of the last additional payment. With none, it
                    // is left unchanged.
                    foreach (AdditionalPayment drd in _InvoiceDtx.mdx.PayX.addPay)
                    {
                        data.moreDetails.financier = drd.ccc;
                    }
                    mdj = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(data.moreDetails, ZendeRix.cs.ZendeRixHelper.JsonSettings));
                    // Cancelled lines are left out of a new sales bill entirely. When editing they
                    // are written, marked 'delete'. slno only advances for written lines, so
                    // numbering has no gaps.
                    if (!((table == "sales_items" || table == "sales_items_temp") && data.CancelOrder && !_InvoiceDtx.editing))
                    {
                        if (!string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid) && string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosname))
                        {
                            MessageBox2.GetService().Alert($"Customer name is missing for ID {_InvoiceDtx.Customerx.cosid}. Please update the customer details before saving the invoice.", "", MessageType.Notification);
                            _InvoiceDtx.IsSaving = false;
                            return;
                        }

                        // The value order must match the column list built below, one for one,
                        // ending with refinvoice and then Ref when isref is set. The empty
                        // literals fill Cashier and cusstate, and '0' fills cusProfit.
                        values.Add($"('{slno}', '{PelbeVanDb.MEs(data.uid)}','{PelbeVanDb.MEs(data.Name)}', '{data.qty * mlt}', '{data.PriceIncAdditional}', " +
                            $"'{data.Tax}', {data.DiscountPerOnTaxable}, '{data.total * mlt}', '{PelbeVanDb.MEs(invDated)}', " +
                            $"'_~TORLENOR_INFO_TEMP_INV_NO~_','_~NO_PREFIX_TORLENOR_INFO_NO_SUFFIX_TEMP_INV_NO~_', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosname)}', '{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid)}', '{data.BuyingPrice}', " +
                            $"'{data.ntotal * mlt}', '{PelbeVanDb.MEs(_InvoiceDtx.BillMode.ToString())}', " +
                            $"'{_InvoiceDtx.tblreturn * mlt}', '{PelbeVanDb.MEs(biller)}', '{PelbeVanDb.MEs(_InvoiceDtx.BillStatus)}', '', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.invvvtxt)}', '{PelbeVanDb.MEs(timee)}','{data.Bundle}', " +
                            $"'{PelbeVanDb.MEs((data.qtyin == null) ? "NOS" : data.qtyin.UoM)}','{PelbeVanDb.MEs(data.Tx)}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent)}','{data.TaxAmt * mlt}','{data.cashback}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.CCC)}','{PelbeVanDb.MEs(data.Code)}','0','{_InvoiceDtx.CashpaidTxt}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.cardno)}','{_InvoiceDtx.cardamt}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cusTaxNo)}','{data.MRP}','{mdj}','', {IGST},'{PelbeVanDb.MEs(data.alias)}','{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent)}', " +
                            $"'{_InvoiceDtx.ceditbb}','{PelbeVanDb.MEs(cardno1)}'{ref1})");

                        // Batch rows are written only for lines with a BatchId in the sales
                        // tables. Returns record stock in, and other modes stock out. table_name
                        // is 'sales_items' even for sales_items_temp.
                        if (!string.IsNullOrEmpty(data.moreDetails.Batch.BatchId))
                        {

                            if (table == "sales_items" || table == "sales_items_temp")
                            {
                                var stockin = _InvoiceDtx.BillMode == BillMode.Return ? data.qty : 0;
                                var stockout = _InvoiceDtx.BillMode != BillMode.Return ? data.qty : 0;
                                batchValues.Add($"('{PelbeVanDb.MEs(data.moreDetails.Batch.BatchId)}','{PelbeVanDb.MEs(data.uid)}', " +
                                    $"'_~TORLENOR_INFO_TEMP_INV_NO~_', 'sales_items', " +
                                    $"'{_InvoiceDtx.BillMode.ToString()}', '{PelbeVanDb.MEs(data.moreDetails.Batch.BatchNo)}', " +
                                    $"'{(data.moreDetails.Batch.Mfg == null ? "" : data.moreDetails.Batch.Mfg.Value.ToString("yyyy-MM-dd"))}', " +
                                    $"'{(data.moreDetails.Batch.Exp == null ? "" : data.moreDetails.Batch.Exp.Value.ToString("yyyy-MM-dd"))}', '{stockin}', '{stockout}') ");
                            }
                        }
                        slno++;
                    }
                }

                var cd = ""; var dd = "";
                // With no written lines, as for a job card or an empty order, there is no
                // main-table insert.
                if (values.Count > 0)
                {
                    cd = "INSERT INTO `" + table + "` (`slno`, `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal`, `Date`, `InvoiceNo`, `InvoiceNo1`, " +
                     "`CosName`, `Cosid`, `Wholesale`, `Total`, `invoicetype`, `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, `Bundle`, " +
                      "`Qtyin`, `Tx`, `AgentId`, `TaxAmd`, `cashback`, `ccc`, `code`, `cusProfit`, `payment`, `card`, `cardpayment`, `cusother`, `mrp`, `moredetails`, `cusstate`, `CGST`, `SGST`, `IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`" + isref + ") VALUES ";
                    dd = cd + string.Join(", ", values) + "; ";
                }
                else
                {
                    dd = "";
                }
                if (batchValues.Count > 0)
                {
                    // An edit removes this mode's batch rows under the pre-save number before
                    // inserting the new ones. This runs only when this save has batch rows.
                    if (_InvoiceDtx.editing)
                    {
                        dd += $" DELETE FROM `batches` WHERE `table_name`= 'sales_items' " +
                            $"AND `mode` = '{_InvoiceDtx.BillMode.ToString()}' " +
                            $"AND `ref_no` = '{PelbeVanDb.MEs(_preSaveInvoiceNo)}';";
                    }

                    dd += " INSERT INTO `batches` (`batch_id`, `uid`, `ref_no`, `table_name`, `mode`, `batchno`, `mfg`, `exp`, `stockin`, `stockout`) VALUES ";
                    dd = dd + string.Join(", ", batchValues) + "; ";
                }
                // The number is requested again once if InvoiceNo is still empty, and the save
                // stops after a second failure. A returned value of "x" is treated as an error
                // further down.
                var invoiceNoValue = await SetInvoiceNumber(_InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, table);

                if (string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                {
                    MessageBox2.GetService().ShowN("Requesting for new invoice no.", "", 2);
                    invoiceNoValue = await SetInvoiceNumber(_InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, table);
                } 
                if (string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                {
                    MessageBox2.GetService().Show("Invoice number not generated. Please try again!", "");
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                // moredetails and the log refer to sales_items even when the rows went to
                // sales_items_temp.
                var tablex = table;
                if (table == "sales_items_temp")
                {
                    tablex = "sales_items";
                }
               
                string jcd = "";
                if (_InvoiceDtx.BillMode == BillMode.JobCard)
                {
                    _InvoiceDtx._jobCard.JobCardMd.Items.Clear();
                    // Checkbox and radio fields are stored as a comma-separated list of the
                    // selected names. Nested combos store the selected name, or an empty string.
                    foreach (var field1 in _InvoiceDtx._jobCard.JobCardMd.Data.Where(x => x.UiType == "CheckBox" || x.UiType == "Radio"))
                    {
                        List<string> checkOptions = field1.Listitems.Where(opt => opt.val).Select(opt => opt.Name).ToList();
                        field1.val = string.Join(", ", checkOptions);
                    }

                    foreach (var field in
                        _InvoiceDtx._jobCard.JobCardMd.Data.Where(x => x.UiType == "Nested ComboBox"))
                    {
                        var selectedOption = GetSelectedNestedOption(field);

                        field.val = selectedOption?.Name ?? string.Empty;
                    }

                    if (!_InvoiceDtx.editing)
                    {
                        if (_InvoiceDtx._jobCard.table == "sales_items")
                        {
                            _InvoiceDtx.InvoiceNo1 = invoiceNoValue;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);

                        }
                        else if (_InvoiceDtx._jobCard.table == "estimate")
                        {
                            _InvoiceDtx.InvoiceNo1 = invoiceNoValue;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                        }
                        else if (_InvoiceDtx._jobCard.table == "orders")
                        {
                            _InvoiceDtx.InvoiceNo1 = invoiceNoValue;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                        }                        
                        jcd = " INSERT INTO `jobcard` (`moredetails`) VALUES ('" + PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(
                        _InvoiceDtx._jobCard, ZendeRix.cs.ZendeRixHelper.JsonSettings)) + "');";
                    }
                    else if (_InvoiceDtx.editing)
                    {
                        if (_InvoiceDtx._tableTemp != _InvoiceDtx._jobCard.table)
                        {
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);

                            // An edit that moves the invoice to another table re-points the job
                            // card at the new table.
                            _InvoiceDtx._jobCard.table = table;
                        }
                        var deletedd = string.IsNullOrEmpty(_InvoiceDtx._jobCard.idx) ? "" : " DELETE FROM `jobcard` WHERE `id` = '" + PelbeVanDb.MEs(_InvoiceDtx._jobCard.idx) + "';";
                        jcd = deletedd + " INSERT INTO `jobcard` (`moredetails`) VALUES ('" + PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(
                        _InvoiceDtx._jobCard, ZendeRix.cs.ZendeRixHelper.JsonSettings)) + "');";
                    }
                }
                // An edited job card that stays in the same table keeps its existing InvoiceNo
                // rather than the newly returned value.
                bool isEditingJobCard = _InvoiceDtx.editing &&
                                             _InvoiceDtx.BillMode == BillMode.JobCard &&
                                             _InvoiceDtx._tableTemp == table;

                // A non-numeric return value has its prefix and suffix stripped to give
                // InvoiceNo1. A purely numeric value such as "42" is used as is.
                bool isnum = int.TryParse(invoiceNoValue, out int _t1);
                if (!isnum && !isEditingJobCard)
                {
                    _InvoiceDtx.InvoiceNo1 = RemoveInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                }

                var invoiceNo2 = isEditingJobCard ? _InvoiceDtx.InvoiceNo : GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                
                if (_InvoiceDtx.BillMode == BillMode.JobCard)
                {
                    if (string.IsNullOrEmpty(_InvoiceDtx._jobCard.jobNo))
                        _InvoiceDtx._jobCard.jobNo = _InvoiceDtx.Orderx.JC;
                    _InvoiceDtx._jobCard.invNo = invoiceNo2;
                    var dllt1 = _InvoiceDtx.editing && !string.IsNullOrEmpty(_InvoiceDtx._jobCard.idx) ? " DELETE FROM `jobcard` WHERE `id` = '" + PelbeVanDb.MEs(_InvoiceDtx._jobCard.idx) + "';" : "";
                    jcd = dllt1 + " INSERT INTO `jobcard` (`moredetails`) VALUES ('" + PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(
                       _InvoiceDtx._jobCard, ZendeRix.cs.ZendeRixHelper.JsonSettings)) + "');";
                }

                // This feeds the InvoiceNo1 column. If it is empty or not an integer, it falls
                // back to stripping invoiceNo2, and then to "0".
                var invoiceNoNumeric = isEditingJobCard ? _InvoiceDtx.InvoiceNo1 : isnum ? _t1.ToString() : _InvoiceDtx.InvoiceNo1;

                // Defensive fallback: Parse invoiceNoNumeric if it's null or non-numeric
                bool _isInvNumeric = int.TryParse(invoiceNoNumeric, out _);
                if (string.IsNullOrWhiteSpace(invoiceNoNumeric) || !_isInvNumeric)
                {
                    bool _fallbackOk = int.TryParse(
                        RemoveInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNo2),
                        out int _fallbackInv);
                    invoiceNoNumeric = _fallbackOk ? _fallbackInv.ToString() : "0";
                }

                if (_InvoiceDtx.invPay.UsePartDue && _InvoiceDtx.invPay.TDue <= 0)
                {
                    // No dues available, disable partial payment
                    _InvoiceDtx.invPay.UsePartDue = false;
                }
            
                
                var mdc = JsonConvert.SerializeObject(_InvoiceDtx.mdx, ZendeRix.cs.ZendeRixHelper.JsonSettings);

                // An edit removes the old moredetails entry under the current mode or PayLater, so
                // a PayLater bill saved as final leaves no stale entry. Orders match all POS order
                // modes.
                var pxsql = $" and (`mode` = '{_InvoiceDtx.BillMode}' OR `mode`='PayLater')";
                if (tablex == "orders")
                {
                    pxsql = $" and `mode` IN ('{_InvoiceDtx.BillMode}', 'PosOrder', 'TabOrder', 'TabBill' ) ";
                }
                var dell2 = _InvoiceDtx.editing? $" DELETE FROM moredetails WHERE `Table`='{tablex}' and `RefNo`='{PelbeVanDb.MEs(_preSaveInvoiceNo)}' {pxsql} ; " : "";

                var moredetailssql = dell2 + $" INSERT INTO `moredetails` (`MoreDetails`, `Table`, `RefNo`,`mode`) VALUES ('{PelbeVanDb.MEs(mdc)}', '{tablex}', '{PelbeVanDb.MEs(invoiceNo2)}','{_InvoiceDtx.BillMode}'); ";

                if (!_InvoiceDtx.convertedFromOrder)
                {
                    // An order saved as a sale removes its orders row and moredetails under
                    // InvoiceNoTemp, in the same call that writes the sale.
                    if (_InvoiceDtx._tableTemp == "orders" && table == "sales_items")
                    {
                        moredetailssql += $" DELETE FROM moredetails WHERE `Table`= 'orders' and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}' and `mode`= '{_InvoiceDtx.BillMode}'; " +
                            $"DELETE FROM `orders` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                    }
                    if (table == "sales_items" && _InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        moredetailssql += $" DELETE FROM moredetails WHERE `Table`= 'orders' and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' and `mode`= '{_InvoiceDtx.BillMode}'; " +
                            $"DELETE FROM `orders` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'; ";
                    }
                }

                // This check runs before anything is sent to the database, so returning here
                // writes nothing.
                if (invoiceNoValue == "x")
                {

                    MessageBox2.GetService().ShowE("Invoice Number Error!", "", 2);
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                // The two placeholder tokens written into every line and batch row are replaced
                // only here, once the final display number and its numeric part are known.
                dd = dd.Replace("_~TORLENOR_INFO_TEMP_INV_NO~_", invoiceNo2);
                dd = dd.Replace("_~NO_PREFIX_TORLENOR_INFO_NO_SUFFIX_TEMP_INV_NO~_", invoiceNoNumeric);
                // From here on, InvoiceNo and Table hold the new values even if the write below
                // fails.
                _InvoiceDtx.InvoiceNo = invoiceNo2;
                _InvoiceDtx.Table = table;

                ZendeRix.Models.SalesModel.SalesModelStatic._tempInvNo = invoiceNo2;
                ZendeRix.Models.SalesModel.SalesModelStatic._tempInvMode = _InvoiceDtx.BillMode;

                string _deleteMainTable = "";
                // An edit replaces the whole invoice: all main rows under the pre-save number are
                // deleted and every line is inserted again. Row ids therefore change on each save,
                // which is why the MAX(id) baseline is re-read after a successful save.
                if (_InvoiceDtx.editing)
                {
                    _deleteMainTable = $"DELETE FROM `{table}` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_preSaveInvoiceNo)}'; ";
                    // For PayLater show window saves: main row still has pre-PayLater mode, delete
                    // it by its tracked physical table + untagged InvoiceNoTemp, otherwise the save
                    // leaves a duplicate pair (old `_tableTemp` row + new `sales_items` row).
                    // Return-flow in-place rewrites edit the same row (ref_no == _preSaveInvoiceNo),
                    // so the guard skips them to avoid a secondary duplicate.
                    if (!string.IsNullOrWhiteSpace(_InvoiceDtx.InvoiceNoTemp)
                        && _InvoiceDtx.InvoiceNoTemp == _preSaveInvoiceNo
                        && _preSaveInvoiceNo != _InvoiceDtx.InvoiceNo
                        && _InvoiceDtx.BillMode != BillMode.Return)
                    {
                        var _tableForTemp = string.IsNullOrWhiteSpace(_InvoiceDtx._tableTemp)
                            ? table : _InvoiceDtx._tableTemp;
                        _deleteMainTable += $"DELETE FROM `{_tableForTemp}` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                        _deleteMainTable += $"DELETE FROM `moredetails` WHERE `Table` = '{_tableForTemp}' AND `RefNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                    }
                }

                string acctransactionSql = "";
                double generatedSqlDebit = 0;
                double generatedSqlCredit = 0;
                // Estimates and PayLater get no accounting entries. The debit and credit totals
                // returned here are reused for the customer balance after the save.
                if (table != "estimate" && _InvoiceDtx.BillMode != BillMode.PayLater)
                {
                    var soldData = await GenerateAcctransactionSql(_InvoiceDtx);

                    acctransactionSql = soldData.Item1;
                    generatedSqlDebit = soldData.Item2;
                    generatedSqlCredit = soldData.Item3;
                }

                // Last-chance duplicate-InvoiceNo guard for NEW sales. When the user opens
                // Sales for Bill with a prefetched invoice number and sits on the cart while
                // another terminal completes a sale, the in-memory number is stale and would
                // produce a duplicate bill.
                // If any rows already exist under the same InvoiceNo with a different invvid,
                // this bill is NOT the one that claimed them — reallocate before persisting so
                // the number stays unique.
                if (!_InvoiceDtx.editing)
                {
                    if ((table == "sales_items" || table == "sales_items_temp")
                        && !string.IsNullOrWhiteSpace(_InvoiceDtx.InvoiceNo))
                    {
                        var clashCountStr = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT COUNT(*) FROM `{table}` " +
                            $"WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' " +
                            $"  AND `invvid` <> '{PelbeVanDb.MEs(_InvoiceDtx.invvvtxt)}'",
                            "", false);
                        // A count that cannot be parsed is treated as no clash. The new number is
                        // swapped in by plain text replacement across all queued SQL.
                        if (int.TryParse(clashCountStr, out int clashN) && clashN > 0)
                        {
                            string oldNo = _InvoiceDtx.InvoiceNo;
                            var newNoNumeric = await SetInvoiceNumber(
                                _InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, table);
                            var newNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, newNoNumeric);

                            // Swap the InvoiceNo wherever it landed this pass: sales_items,
                            // moredetails, acctransactions rows, and the trailing DELETE filters.
                            // Only literal string replacement — no re-serialization — so slno,
                            // dates, nested JSON in moredetails all stay intact.
                            dd = dd.Replace(oldNo, newNo);
                            moredetailssql = moredetailssql.Replace(oldNo, newNo);
                            acctransactionSql = acctransactionSql.Replace(oldNo, newNo);
                            _deleteMainTable = _deleteMainTable.Replace(oldNo, newNo);
                            _InvoiceDtx.InvoiceNo = newNo;
                            _InvoiceDtx.InvoiceNo1 = int.TryParse(newNoNumeric, out int _newInv) ? _newInv.ToString() : _InvoiceDtx.InvoiceNo1;

                            MessageBox2.GetService().Debug(
                                $"InvoiceNo {oldNo} already used by another sale ({clashN} rows under different invvid); reallocated to {newNo} to prevent duplicate bill.",
                                "Duplicate InvoiceNo guard");
                        }
                    }
                }

                // The statement order matters. Deletes run first because they match the same
                // InvoiceNo the inserts write, and reversing them would remove the fresh rows. All
                // parts go to the server in one call.
                var dtx = _deleteMainTable + dd + moredetailssql + jcd + acctransactionSql;
                // Both flags are reset so the caller sees only the outcome of this save.
                _InvoiceDtx.InvoiceSaveSuccess = false;
                _InvoiceDtx.InvoiceSaveFailed = false;

                bool shouldReloadItems = false;

                shouldReloadItems = await PelbeVanDb.MySQLWorkAsync(dtx, "");

                // Hiccup verification: if the ack was lost but the server committed,
                // trust the rows instead of retrying (retry would duplicate them).
                // If fewer rows landed than we sent, surface the partial state so an
                // admin can clean it up.
                if (!shouldReloadItems)
                {
                    bool jobCardQueued = !string.IsNullOrEmpty(jcd);
                    bool acctTxnQueued = !string.IsNullOrEmpty(acctransactionSql);
                    // The verifier is told whether job card and accounting rows were queued, so it
                    // does not expect rows that were never sent.
                    var landed = await VerifyInvoiceLandedAsync(_InvoiceDtx, table, jobCardQueued, acctTxnQueued);

                    // If no rows are found at all, neither branch runs, and the save falls through
                    // to the failure message below.
                    if (landed.AllExpectedPresent)
                    {
                        MessageBox2.GetService().Debug(
                            $"Invoice {_InvoiceDtx.InvoiceNo}: MySQLWorkAsync returned false, " +
                            $"but verification found all {landed.FoundCount} expected rows. " +
                            "Treating as a false-negative save (server committed before TCP reset).",
                            "");
                        shouldReloadItems = true;
                    }
                    else if (landed.FoundCount > 0)
                    {
                        _InvoiceDtx.InvoiceSaveFailed = true;
                        await MessageBox2.GetService().ShowMD(
                            $"Partial save detected for invoice {_InvoiceDtx.InvoiceNo}.\n\n" +
                            $"Present rows: {landed.FoundCount} / {landed.ExpectedCount}\n" +
                            $"Missing tables: {string.Join(", ", landed.MissingTables)}\n\n" +
                            $"The invoice cannot be printed until this is cleaned up. " +
                            $"Please ask an admin to either complete or remove the orphan rows for this invoice number before re-entering the bill.",
                            "Invoice partially saved", MessageBoxButton.OK, MessageBoxImage.None, false);
                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }

                if (shouldReloadItems)
                {
                    _InvoiceDtx.InvoiceSaveSuccess = true;

                    // The callback is cleared after one call so it cannot run again in this save.
                    persistedCallback?.Invoke();
                    persistedCallback = null;

                    // Advance the stale-state guard's MAX(id) baseline to cover the rows
                    // we just inserted. Subsequent saves in the same edit session would
                    // otherwise compare against the front-load MAX and false-fire
                    // "modified by another user" because our own prior save's row isn't
                    // reflected.
                    if (_InvoiceDtx.editing && !string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                    {
                        var advTable = string.IsNullOrEmpty(_InvoiceDtx._tableTemp)
                            ? _InvoiceDtx.Table
                            : _InvoiceDtx._tableTemp;
                        _InvoiceDtx._editLoadedMaxId = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT MAX(id) FROM `{advTable}` " +
                            $"WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'",
                            "", false);
                    }

                    // When we arrived here via a conversion, the source row must be
                    // marked converted (or deleted) once the new bill has landed.
                    if (shouldReloadItems && _InvoiceDtx.convertedFromOrder)
                    {
                        var convertSql = "";
                        if (_InvoiceDtx.deleteConvert)
                        {
                            convertSql = $" DELETE FROM `{_InvoiceDtx.Orderx.ConvertFromTable}` WHERE `InvoiceNo` = "
                                + $"'{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `invoicetype` = "
                                + $"'{_InvoiceDtx.Orderx.ConvertFromMode}'; "
                                + $"DELETE FROM moredetails WHERE `Table`= '{_InvoiceDtx.Orderx.ConvertFromTable}' "
                                + $"and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `mode` = "
                                + $"'{_InvoiceDtx.Orderx.ConvertFromMode}'; ";
                        }
                        else if (string.Equals(_InvoiceDtx.Orderx.ConvertFromTable, "estimate", StringComparison.OrdinalIgnoreCase))
                        {
                            // An estimate source is marked ConvertedSales with refinvoice set to
                            // today's date. Other sources keep their invoicetype.
                            convertSql = $" UPDATE `estimate` SET `refinvoice`= '{DateTime.Now:yyyy-MM-dd}', "
                                + $"`invoicetype`='ConvertedSales' WHERE `InvoiceNo` = "
                                + $"'{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `invoicetype` = "
                                + $"'{_InvoiceDtx.Orderx.ConvertFromMode}'; ";
                        }
                        else
                        {
                            // Mark the source as converted; `invoicetype` is left untouched.
                            convertSql = $" UPDATE `{_InvoiceDtx.Orderx.ConvertFromTable}` SET `refinvoice`= '{DateTime.Now:yyyy-MM-dd}' "
                                + $"WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' "
                                + $"AND `invoicetype` = '{_InvoiceDtx.Orderx.ConvertFromMode}'; ";
                        }
                        // The conversion update runs as a separate call after the invoice has
                        // landed. If it fails, no message is shown and the new invoice stays
                        // saved.
                        var convertOk = await PelbeVanDb.MySQLWorkAsync(convertSql, "");
                        if (convertOk)
                        {
                            MessageBox2.GetService().ShowS("Converted to sales", "", 2);
                        }
                    }
                    if (shouldReloadItems)
                    {
                        if (_InvoiceDtx.Table != "estimate" && _InvoiceDtx.BillMode != BillMode.PayLater)
                        {
                            // Orders and estimates never move the customer balance. Edits
                            // recompute the balance from stored rows, and new sales apply deltas.
                            if (!string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid) && _InvoiceDtx.Table != "orders")
                            {
                                if (_InvoiceDtx.editing)
                                {
                                    await PelbeVanAccountBalanceHelper.RecomputeStoredAndForecastForSingleAccountAsync(_InvoiceDtx.Customerx.cosid, "", "");
                                }
                                else if (_InvoiceDtx.BillMode == BillMode.Return)
                                {
                                    // On a return to the wallet, the whole return total is
                                    // credited. Otherwise the refund is capped at paid minus
                                    // already refunded. For example, a return of 500 with 300 paid
                                    // and 100 already refunded gives 200. If nothing was paid, the
                                    // full return is refunded. The refund also credits RtnAcc, or
                                    // "0" when that is blank.
                                    double _returnTotal = Math.Abs(_InvoiceDtx.totalSumRound);
                                    if (_InvoiceDtx.invPay.toWallet)
                                    {
                                        await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid,
                                            0, _returnTotal, 0, 0, "", "");
                                    }
                                    else
                                    {
                                        double _attributed = Math.Max(0, _InvoiceDtx.txtTotalPaid - _InvoiceDtx.txtAlreadyRefundedAmt);
                                        double _refundAmount = _InvoiceDtx.txtTotalPaid <= 0
                                            ? _returnTotal
                                            : Math.Round(Math.Min(_returnTotal, _attributed), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                                        await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid,
                                            _refundAmount, _returnTotal, 0, 0, "", "");
                                        if (_refundAmount != 0)
                                        {
                                            await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(
                                                string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc) ? "0" : _InvoiceDtx.Orderx.RtnAcc,
                                                0, _refundAmount, 0, 0, "", "");
                                        }
                                    }
                                }
                                else
                                {
                                    // A new sale adds the rounded total plus the generated debit,
                                    // and the generated credit, to the customer.
                                    await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid,
                                        _InvoiceDtx.totalSumRound + generatedSqlDebit, generatedSqlCredit, 0, 0, "", "");
                                }                            
                            }
                        }
                        else
                        {
                            if (_InvoiceDtx.BillMode == BillMode.PayLater && !string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid))
                            {
                                if (_InvoiceDtx.editing)
                                {
                                    await PelbeVanAccountBalanceHelper.RecomputeStoredAndForecastForSingleAccountAsync(_InvoiceDtx.Customerx.cosid, "", "");
                                }
                                else
                                {
                                    await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid,
                                        _InvoiceDtx.totalSumRound, 0, 0, 0, "", "");
                                }
                            }
                        }
                        // Fire-and-forget audit log: capture every value we need up-front
                        // so the closure never reads mutable InvoiceData state that some
                        // later editing pass might clobber.
                        var _logInvNo   = _InvoiceDtx.InvoiceNo;
                        var _logTotal   = _InvoiceDtx.totalSumRound;
                        var _logMode    = _InvoiceDtx.BillMode.ToString();
                        var _logTablex  = tablex;
                        var _logStatus  = _InvoiceDtx.BillStatus;
                        var _logEdit    = _InvoiceDtx.editing;

                        // The audit log is not awaited, and its failures are not reported here.
                        _ = Task.Run(() => PelbeVanItemHelper.InsertUserLogs(
                            _logInvNo, _logTotal, _logMode, _logTablex, _logStatus, _logEdit));

                        // Notify the Kitchen Display that the board's underlying data has advanced.
                        ZendeRix.Models.SalesModel.SalesModelStatic.KdsRefreshEvent?.Invoke();
                    }
                }
                else
                {
                    _InvoiceDtx.InvoiceSaveFailed = true;

                    await MessageBox2.GetService().ShowMD(
                        "Invoice save failed (network or database error). The invoice number has been reserved but no data was saved — please retry. Note: this may leave a gap in the invoice sequence.",
                        "Invoice save failed", MessageBoxButton.OK, MessageBoxImage.None, false);

                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                if (_InvoiceDtx.printBarcode) { await Barcodeprint(_InvoiceDtx); }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Source + "\n" + ex.InnerException + "\n" + ex.Message, "saveinvoice", 2);
                _InvoiceDtx.IsSaving = false;
                return;
            }

            // The e-invoice, sync and print steps run only after a confirmed save.
            if (!_InvoiceDtx.InvoiceSaveSuccess)
            {
                _InvoiceDtx.IsSaving = false;
                return;
            }

            if (PelbevanPref._runtime._pelbevanVersionFileData.einvoiceEnable)
            {
                if (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp")
                {
                    if (EInvoiceVMStatic._EInvoiceVM.IsIND && ZendeRix.Models.PelbevanPref._govRules.gstinInfo.EinvoiceAllow)
                    {
                        // No customer GSTIN and no export means B2C, so avoid the request
                        if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN) || _InvoiceDtx.Shipmentx.SupTyp.StartsWith("EXP"))
                        {
                            await UpdateEInvoiceIRN(_InvoiceDtx.DeepCopy());
                        }
                    }
                    if (EInvoiceVMStatic._EInvoiceVM.IsKSA)
                    {
                        if (_InvoiceDtx.Shipmentx.SupTyp == "B2C")
                        {
                            // B2C ZATCA reporting is not awaited, so printing does not wait for
                            // it. Other supply types are awaited. A deep copy keeps later changes
                            // to the invoice out of the background work.
                            _ = UpdateZatcaInfo(_InvoiceDtx.DeepCopy());
                        }
                        else
                        {
                            await UpdateZatcaInfo(_InvoiceDtx.DeepCopy());
                        }
                    }
                }    
            }

            // Standalone E-Way Bill when e-invoicing is not allowed but E-Way Bill is
            if (EInvoiceVMStatic._EInvoiceVM.IsEwbProvisioned
                && ZendeRix.Models.PelbevanPref._govRules.gstinInfo.EwbAllow
                && !ZendeRix.Models.PelbevanPref._govRules.gstinInfo.EinvoiceAllow
                && (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp")
                && _InvoiceDtx.Shipmentx.Distance > 0)
            {
                // Await to ensure E-waybill data is available for printing
                var ewbData = await UpdateStandaloneEWB(_InvoiceDtx.DeepCopy());
                if (ewbData != null)
                {
                    ApplyEwbToShipment(_InvoiceDtx.Shipmentx, ewbData);
                }
            }

            if (ZendeRix.Models.SettingsModel._PelbevanSet.MyInvoiceEnable)
            {
                if (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp")
                {
                    await Helper.InvoletHelper.PushInvoice(_InvoiceDtx.DeepCopy());
                }
            }

            if (_InvoiceDtx.BillMode == BillMode.InterBranch)
            {
                await PelbeVanCentralSyncHelper.AddInterBranchSale(_InvoiceDtx.invCentralSyncSummary);
            }

            if (print && _InvoiceDtx.InvoiceSaveSuccess)
            {
                try
                {
                    if (_InvoiceDtx.BillMode == BillMode.PayLater)
                    {
                        // This replaces the contents of Data. The sticker check and the stock
                        // reload below therefore see only lines with positive quantity that are
                        // not cancelled and whose NUE is not "delete1".
                        var grp = _InvoiceDtx.Data.Where(x => x.qty > 0 && x.NUE != "delete1" && !x.CancelOrder).ToList();
                        _InvoiceDtx.Data.Clear();
                        foreach (var item in grp)
                        {
                            _InvoiceDtx.Data.Add(item);
                        }
                    }

                    // The finally block guarantees this falls back to false on every path
                    // (success, throw, or early-return) so the UI is not permanently locked.
                    _InvoiceDtx.IsPrinting = true;

                    _InvoiceDtx.BillFormat = _InvoiceDtx.Orderx.BillJson;
                    if (_InvoiceDtx.BillFormat == "") _InvoiceDtx.BillFormat = ZendeRix.Models.SettingsModel._PelbevanSet.billform1;

                    bool _shouldBlockOnSince = (_InvoiceDtx.BillMode == BillMode.PayLater);

                    // Whether the counter copy is blocked depends on PWA versus desktop origin and
                    // on PayLater versus a final invoice.
                    bool _blockOnSince = _InvoiceDtx.printOriginPwa
                        ? (_shouldBlockOnSince
                            ? ZendeRix.Models.SettingsModel._PelbevanSet.BlockPayLaterCounterPwa
                            : ZendeRix.Models.SettingsModel._PelbevanSet.BlockFinalInvoiceCounterPwa)
                        : (_shouldBlockOnSince
                            ? ZendeRix.Models.SettingsModel._PelbevanSet.BlockPayLaterCounterDesktop
                            : ZendeRix.Models.SettingsModel._PelbevanSet.BlockFinalInvoiceCounterDesktop);

                    // A blocked counter print skips only this copy. The floor print below still
                    // runs.
                    if (!_blockOnSince)
                    {
                        if (await ReprintInvoice(_InvoiceDtx, _InvoiceDtx.BillFormat, _InvoiceDtx.PrinterName, "", "", false))
                            MessageBox2.GetService().ShowS("Invoice Printed", "", 2);
                        else
                            MessageBox2.GetService().ShowE("Invoice printing error", "", 2);
                    }

                    var _floorNo = FloorPrintHelper.GetFloorNo(_InvoiceDtx);

                    if (_shouldBlockOnSince)
                        await FloorPrintHelper.PayLaterAsync(_floorNo, _InvoiceDtx.BillFormat, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, null, _InvoiceDtx.printOriginPwa);
                    else
                        await FloorPrintHelper.InvoiceAsync(_floorNo, _InvoiceDtx.BillFormat, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, null, _InvoiceDtx.printOriginPwa);

                    if (ZendeRix.Models.SettingsModel._PelbevanSet.TwoPPrint)
                    {
                        await ReprintInvoice(_InvoiceDtx, _InvoiceDtx.BillFormat, ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter2, "", "", false);
                    }

                    if (_InvoiceDtx.BillMode == BillMode.PayLater
                        && _InvoiceDtx.printKOT
                        && (_InvoiceDtx.printOriginPwa
                            ? ZendeRix.Models.SettingsModel._PelbevanSet.KotPrintOnPwa
                            : ZendeRix.Models.SettingsModel._PelbevanSet.KotPrintOnDesktop)
                        && !_InvoiceDtx.RunningOrder)
                    {
                        if (ZendeRix.Models.SettingsModel._PelbevanSet.TwoWay)
                        {
                            var targets = getPosOrderTypeTargets(_InvoiceDtx);
                            foreach (var target in targets)
                            {
                                await PrintBulid.PrintCoreBill("Order", target, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, _InvoiceDtx.editing);
                            }
                        }

                        await PrintBulid.PrintCoreKot(
                            "Order", "", _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, _InvoiceDtx, "");
                    }

                    if (ZendeRix.Models.SettingsModel._PelbevanSet.DeliveryNote)
                    {
                        if (await MessageBox2.GetService().ShowMD("Second Bill/Packing List", "Print", MessageBoxButton.YesNo, MessageBoxImage.Question, false) == MessageBoxResult.Yes)
                        {
                            // Table stays "sales_items" after the delivery note, for the sticker
                            // check and the stock reload.
                            _InvoiceDtx.Table = "sales_items";
                            await ReprintInvoice(_InvoiceDtx, "DeliveryNote", _InvoiceDtx.PrinterName, "", "", false);
                        }
                    }

                    if (ZendeRix.Models.SettingsModel._PelbevanSet.CustCopy)
                    {
                        string templateName = FindCustomerTemplateName(_InvoiceDtx.BillMode);
                        if (!string.IsNullOrEmpty(templateName))
                        {
                            await ReprintInvoice(_InvoiceDtx, templateName, _InvoiceDtx.PrinterName, "", "", false);
                        }
                    }
                }
                catch (BadImageFormatException bix)
                {
                    MessageBox2.GetService().ShowE("Printing failed: pdfium.dll does not match this app's CPU architecture (x86 vs x64). Rebuild PelbeVan for your platform, or replace pdfium.dll in the app folder with the matching version. " + bix.Message, "Print error", 2);
                }
                catch (Exception pex)
                {
                    MessageBox2.GetService().ShowE(pex.Message, "Print error", 2);
                }
                finally
                {
                    _InvoiceDtx.IsPrinting = false;
                }
            }

            // The sticker check runs after printing, using the Table and InvoiceNo as they stand
            // then.
            if (_InvoiceDtx.Data.Where(x => x.moreDetails.StickerQty > 0).Any())
            {
                await CheckStickerPrints(_InvoiceDtx.Table, _InvoiceDtx.InvoiceNo);
            }
            await ReloadInvoiceStock(_InvoiceDtx);

            // IsSaving is cleared only after printing and the stock reload, so the screen stays
            // locked until all of these steps finish.
            _InvoiceDtx.IsSaving = false;

            _InvoiceDtx.SearchItemFocus?.Invoke();
        }
    }
}

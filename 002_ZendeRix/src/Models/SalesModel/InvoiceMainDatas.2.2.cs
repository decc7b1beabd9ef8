/*
 * Handles the invoice screen's commands: card-terminal checkout, pay-later bills, running and
 * booked orders, restaurant floors and tables, customer selection with reward and wallet figures,
 * booking slots and family members, and quantity changes. Most handlers change this instance's
 * bound state (invPay, _InvoiceData, UI, Customerx, Shipmentx) and pass saving, dialogs and
 * database work to helper services. The Geidea checkout and CancelPosPayClick share _posPayActive
 * and _posPayCts, and the checkout clears _posPayActive and IsSaving when it ends. Handlers that
 * open a stored invoice assign InvoiceNo, Table and BillMode first and only then await
 * LoadInvoice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using EinvoiceAuth;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Helper.Geidea;
using ZendeRix.Helper.PineLabs;
using ZendeRix.Models;
using ZendeRix.Models.PurchaseModel;

namespace ZendeRix.Models.SalesModel
{
    public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Runs one purchase on the Geidea ECR terminal and, on approval, records it as a card
        /// payment and saves the invoice. Being async void, it catches every failure itself and
        /// reports it through invPay.PosPayStatus. The token lets CancelPosPayClick stop a purchase
        /// that is waiting on the terminal.
        /// </summary>
        private async void TryGeideaEcrCheckoutAsync (decimal amount, CancellationToken ct)
        {
            // Captured so the local SAsync helper and the save call refer to this invoice.
            var inv = this;
            try {
                // A blank currency setting falls back to SAR; otherwise the value is trimmed and
                // upper-cased, so " sar " becomes "SAR".
                string curr = string.IsNullOrWhiteSpace (SettingsModel._PelbevanSet.GeideaCurrency) ? "SAR" : SettingsModel._PelbevanSet.GeideaCurrency.Trim ().ToUpperInvariant ();
                // "PELBEVAN-" plus a 32-character hex Guid is 38 characters; keeping the first 20
                // leaves the prefix and 14 hex characters, e.g. PELBEVAN-3f2a9c0d41b7e5.
                string reference = $"PELBEVAN-{Guid.NewGuid ():N}".Substring (0, 20);
                invPay.PosPayStatus = "Waiting for card on the terminal…";
                // ConfigureAwait(true) resumes on the captured UI context, so the bound invPay
                // properties set after this line are changed on that context; the terminal call is
                // given a three-minute limit.
                var r = await GeideaEcrClient.PurchaseAsync (SettingsModel._PelbevanSet.GeideaEcrIp, SettingsModel._PelbevanSet.GeideaEcrPort, amount, curr, reference, TimeSpan.FromMinutes (3), ct).ConfigureAwait (true);
                // The polling indicator is cleared as soon as the terminal answers, whatever the
                // outcome.
                invPay.PosPayPolling = false;
                if (!r.Approved) {
                    invPay.XCard = false;
                    // After a user cancel the status is blanked rather than shown as a failure.
                    invPay.PosPayStatus = ct.IsCancellationRequested ? "" : "Not successful: " + r.Message;
                    // Started without awaiting: the message stays visible and is cleared about 900
                    // ms later while this method returns.
                    SAsync ();
                    return;
                }

                invPay.PosPayStatus = "Payment approved!";
                ///<delay to display status msg>
                SAsync ();
                // With no approval code from the terminal, the locally built reference becomes the
                // transaction number.
                invPay.TrxNo = string.IsNullOrWhiteSpace (r.ApprovalCode) ? reference : r.ApprovalCode;
                // Card name and number are overwritten only when the terminal returns them, so
                // values already on invPay are kept otherwise.
                if (!string.IsNullOrWhiteSpace (r.CardScheme))
                    invPay.CardName = r.CardScheme;
                if (!string.IsNullOrWhiteSpace (r.MaskedPan))
                    invPay.CardNo = r.MaskedPan;
                invPay.TrxDate = DateTime.Now;
                // Card is made the single selected payment type before the invoice is saved.
                invPay.MakeSureOnlyOneSelected (Constants.PaymentType.Card);
                await PelbeVanInvoiceHelper.PaySaveInvoice (inv, true, inv.BillMode).ConfigureAwait (true);
            }
            catch (OperationCanceledException) {
                invPay.PosPayPolling = false;
                invPay.PosPayStatus = "";
                SAsync ();
            }
            catch (NotImplementedException nie) {
                invPay.PosPayPolling = false;
                invPay.XCard = false;
                invPay.PosPayStatus = "";
                SAsync ();
                MessageBox2.GetService ().Alert (nie.Message, "Geidea ECR", Constants.MessageType.Notification);
            }
            catch (Exception ex) {
                invPay.PosPayPolling = false;
                invPay.XCard = false;
                invPay.PosPayStatus = "Error: " + ex.Message;
                SAsync ();
            }
            finally {
                IsSaving = false;
                _posPayActive = false;
            }

            // Local helper that waits 900 ms and then blanks the status text through the captured
            // invoice.
            async void SAsync () {
                await Task.Delay (900);
                inv.invPay.PosPayStatus = "";
            }
        }

        /// <summary>
        /// Acts in two steps: while a terminal checkout is active and not yet cancelled, it signals
        /// cancellation and keeps the dialog open; otherwise, including a second click after
        /// cancellation was already requested, it closes the payment dialog.
        /// </summary>
        private void CancelPosPayClick ()
        {
            // Reads the field once, so the null check and Cancel act on the same source.
            var cts = _posPayCts;
            if (_posPayActive && cts != null && !cts.IsCancellationRequested) {
                // Polling is shown while the terminal processes the cancel;
                // TryGeideaEcrCheckoutAsync clears it when the purchase call ends.
                invPay.PosPayPolling = true;
                invPay.PosPayStatus = "Cancelling on terminal…";
                cts.Cancel ();
                return;
            }
            // Any exception from closing the dialog is ignored.
            try {
                PelbeVanInvoiceHelper2.GetService ().ClosePosPayDialog ();
            }
            catch { }
        }

        /// <summary>
        /// Passes this invoice, the amount, the upi flag and the token unchanged to the Pine Labs
        /// helper.
        /// </summary>
        private async void TryPineLabsCheckoutAsync (decimal amount, bool upi, CancellationToken ct)
        {
            await PineLabsHelper.RunCheckoutAsync (this, amount, upi, ct);
        }

        private void SetFloorsClick (object obj)
        {
            PelbeVanMainHelper2.GetService ().ManageFloor ();
        }

        private void UnselectTablesClick (object obj)
        {
            // All is used only to visit every table on every floor; the lambda always returns
            // true, so each isReserved is cleared before the seat selection is recomputed.
            PelbevanPref._FloorList.Data.SelectMany (x => x._listTable).All (y => {
                y.isReserved = false;
                return true;
            });
            PelbeVanInvoiceHelper.selectedSeats (this, PelbevanPref._FloorList);
        }

        private void RestShowMenuClick (object obj)
        {
            UI.ShowMenu = true;
        }

        /// <summary>
        /// Opens a preview only for a non-empty invoice number, which is escaped with MEs first.
        /// </summary>
        private void UnclosedOpenClick (UnpaidBills obj)
        {
            if (!string.IsNullOrEmpty (obj.InvoiceNo)) {
                PelbeVanHelper2.GetService ().OpenInvPreview (PelbeVanDb.MEs (obj.InvoiceNo), "", "sales_items", true, true);
            }
        }

        /// <summary>
        /// Looks up the shipping GSTIN and, after confirmation, copies the returned legal name,
        /// trade name and address into the shipping details. A null result returns silently, and a
        /// result without valid data shows "No data found!".
        /// </summary>
        private async Task GSTINDetailsClick (object obj)
        {
            GetGSTInfoData? data = await GSTINeInvoiceHelper.GetGstDetails (Shipmentx.ShippingDtls.Gstin);
            if (data == null) return;
            if (!data.HasValidData) {
                MessageBox2.GetService ().Alert ("No data found!", "", Constants.MessageType.Notification);
                return;
            }
            if (await MessageBox2.GetService ().ShowMD ("Do you want to update the details?", "GSTIN Details found!", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == Constants.MessageBoxResult.Yes) {
                try {
                    Shipmentx.ShippingDtls.LglNm = data.legalName;
                    Shipmentx.ShippingDtls.TrdNm = data.tradeName;
                    Shipmentx.ShippingDtls.Gstin = data.gstin;
                    // The state code is the first two characters of the GSTIN, e.g.
                    // "29ABCDE1234F1Z5" gives "29".
                    Shipmentx.ShippingDtls.Stcd = data.gstin.Substring (0, 2);
                    Shipmentx.ShippingDtls.Loc = data.addrLoc;
                    // Joins building name and number with a space only when the name is non-empty:
                    // "Tower A" and "12" give "Tower A 12", while an empty name gives "12".
                    Shipmentx.ShippingDtls.Addr1 = (data.addrBnm == "" ? "" : data.addrBnm + " ") + data.addrBno;
                    Shipmentx.ShippingDtls.Addr2 = (data.addrFlno == "" ? "" : data.addrFlno + " ") + data.addrSt;
                    Shipmentx.ShippingDtls.Pin = ZendeRixHelper.ConvertToInt (data.addrPncd);
                }
                catch { }
            }
        }

        private void StocktoQtyClick (object obj)
        {
            // Copies the staged line's stock figure into its quantity.
            _InvoiceData.qty = _InvoiceData.stock;
        }

        private void ItemHistoryClick (InvoiceData item)
        {
            if (item == null) return;
            PelbeVanMainHelper2.GetService ().ItemSaleHistory (item, Customerx.cosname);
        }

        private void NewItemAddClick (object obj)
        {
            // Job cards open the new-item form with the "Service" category; all other bill modes
            // pass an empty category.
            string cat = BillMode == Constants.BillMode.JobCard ? "Service" : "";
            PelbeVanMainHelper2.GetService ().NewItemShown (cat);
        }

        private void SalesSettingsClick (object obj)
        {
            PelbeVanMainHelper2.GetService ().SaleSettings (this);
        }

        private void AddCustAddrClick (object obj)
        {
            PelbeVanInvoiceHelper2.GetService ().ShowAddCustAddress (this);
        }

        private void DispatchClick (object obj)
        {
            PelbeVanMainHelper2.GetService ().ManageDispatchDetails ();
            // Tells the view model that dispatch locations may have changed once the dialog
            // returns.
            VM.OnDispatchLocationsChanged ();
        }

        /// <summary>
        /// After confirmation, disables a pay-later bill in sales_items, reloads the unpaid list
        /// and keeps the unclosed panel open; errors are shown in a dialog.
        /// </summary>
        private async void UnclosedDisableClick (UnpaidBills obj)
        {
            if (await MessageBox2.GetService ().ShowMD ("Are you sure want Disable this?", "Confirm Disable", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == Constants.MessageBoxResult.Yes) {
                try {
                    // A null row gives an empty number, which is reported as "No invoice
                    // selected".
                    var invNo = obj?.InvoiceNo.ToString () ?? "";
                    if (invNo == "") {
                        MessageBox2.GetService ().ShowN ("No invoice selected", "", 2);
                        return;
                    }
                    await PelbeVanInvoiceHelper.DisableInvoice (invNo, "sales_items", Constants.BillMode.PayLater);
                    PelbeVanInvoiceHelper.LoadUnpaidBills ("");
                    UI.ShowUnclosed = true;
                }
                catch (Exception ex) {
                    MessageBox2.GetService ().ShowMD (ex.Message, "", Constants.MessageBoxButton.OK, Constants.MessageBoxImage.None);
                }
            }
        }

        /// <summary>
        /// Opens an unpaid bill as a pay-later invoice, resets the payment panel for it and
        /// recomputes the customer's wallet figures before showing the pay-later view.
        /// </summary>
        private async void UnclosedViewlick (UnpaidBills obj)
        {
            InvoiceNo = obj.InvoiceNo;
            Table = "sales_items";
            BillMode = Constants.BillMode.PayLater;
            await LoadInvoice ("", false, false, false);
            invPay.Dispose ();
            // Payee and total are set after Dispose, so they survive the reset of the payment
            // panel.
            invPay.Payee = Customerx.cosid;
            invPay.invTotal = totalSumRound;
            PelbeVanInvoiceHelper.SetDefaultPaymentTMethod (invPay);
            // The ledger balance and the receipt-credit sum feed ComputeSpendableWallet together
            // with the customer's due amount.
            double _balUnclosed = await PelbeVanFinanceHelper.GetAccountBalance (Customerx.cosid);
            double rcpUnclosed = await PelbeVanInvoiceHelper.GetCustomerFinanceReceiptCreditSumAsync (Customerx.cosid);
            invPay.spendableWallet = PelbeVanInvoiceHelper.ComputeSpendableWallet (_balUnclosed, Customerx.DueAmount, rcpUnclosed);
            invPay.walletBalance = PelbeVanInvoiceHelper.WalletBadgeOppositeLedger (_balUnclosed);
            // If wallet is selected but its badge balance is negative, the default payment method
            // is applied again.
            if (invPay.XWallet && invPay.walletBalance < 0) {
                PelbeVanInvoiceHelper.SetDefaultPaymentTMethod (invPay);
            }
            UI.ShowUnclosed = true;
            UnclosedBillVis = true;
            UI.ActivatePayLater ();
            SetDefaultJson ();
        }

        /// <summary>
        /// Stages a menu item as the current line. Items with children open the child picker
        /// instead of being added; other items go straight to the list, and the search text is
        /// cleared in both cases.
        /// </summary>
        private async void RestItemSingleClick (ItemsMain obj)
        {
            if (obj == null) return;
            // The selling price is set before the conversion call, which receives the staged line
            // through this instance.
            _InvoiceData.price = obj.SellingPrice;
            await PelbeVanInvoiceHelper.ItemsMainToInvoiceData (this, false, obj);
            if (obj.moredetails?.HasChild ?? false) {
                UI.ShowChild = true;
            }
            else {
                await PelbeVanInvoiceHelper.InvoiceDataToList (this);
            }
            inputchenge ();
            SearchTemp.SearchKey = "";
        }

        /// <summary>
        /// Adds the line already staged in _InvoiceData to the list and hides the child picker.
        /// </summary>
        private async Task SingleParentItemClick (object obj)
        {
            var itemid = _InvoiceData.uid;
            await PelbeVanInvoiceHelper.InvoiceDataToList (this);
            inputchenge ();
            UI.ShowChild = false;
        }

        /// <summary>
        /// Finds the first searchable entry whose child has the clicked UniqueId, converts it to an
        /// item, and adds that child to the invoice.
        /// </summary>
        private async void RestItemClick (CodeAdv obj)
        {
            if (obj == null) return;
            var itemResult = PelbeVanItemHelper.BarcodeLibToItem (ItemsModel._itemList.ItemSearchList.FirstOrDefault (x => x.Child != null && x.IsChild && x.Child.UniqueId == obj.UniqueId), 1);
            var singleItem = itemResult.Item1;
            // Nothing is staged when no matching child item is found.
            if (singleItem == null) return;

            // Clears the staged line so no earlier values carry into the child.
            _InvoiceData.Dispose1 ();
            await PelbeVanInvoiceHelper.ItemsMainToInvoiceData (this, false, singleItem);
            await PelbeVanInvoiceHelper.InvoiceDataToList (this);
            UI.ShowChild = false;
        }

        /// <summary>
        /// Loads a running order from the orders table into this invoice, marks it as converted
        /// from an order, and sets up the trade window buttons and the POS bill format.
        /// </summary>
        private async void SingleOrderClick (CurOrders obj)
        {
            if (obj == null) return;
            // The order's button is disabled before its invoice starts loading.
            obj.ButtonEnable = false;
            InvoiceNo = obj.InvoiceNo;
            Table = "orders";
            BillMode = obj.BillMode;

            await LoadInvoice ("RunningOrder", false, true, false);
            convertedFromOrder = true;
            UI.ShowOrderList = true;
            inputchenge ();
            UI.BillForamtVis = true;
            await PelbeVanInvoiceHelper.SetTradeWindowButtons (this);

            LoadBillFormatPosOrder ();
        }

        /// <summary>
        /// Ignores its argument and recomputes the supply type.
        /// </summary>
        private void ToggleClick (string obj)
        {
            PelbeVanInvoiceHelper.SetSupplyType (this, false);
        }

        /// <summary>
        /// Re-runs this line's quantity check and the invoice totals when the quantity box loses
        /// focus. Multi-code lines are skipped, and QuantityAvailableChecking is raised only for
        /// the duration of these two calls.
        /// </summary>
        private void QtyLostFocusClick (InvoiceData obj)
        {
            if (obj == null || obj.moreDetails.MultiCode) return;
            obj.QuantityAvailableChecking = true;
            obj.inputchenge1 (obj.qty);
            inputchenge ();
            obj.QuantityAvailableChecking = false;
        }

        /// <summary>
        /// Loads a booked order from the table it names, clears any added payments and applies the
        /// default payment method.
        /// </summary>
        private async void BookOrderClick (BookOrders obj)
        {
            if (obj == null) return;
            obj.ButtonEnable = false;
            InvoiceNo = obj.InvoiceNo;
            BillMode = obj.BillMode;
            Table = obj.Table;
            await LoadInvoice ("", false, false, false);
            invPay.ClearaddPay ();
            PelbeVanInvoiceHelper.SetDefaultPaymentTMethod (invPay);
            convertedFromOrder = true;
            inputchenge ();
        }

        /// <summary>
        /// Opens the line's description popup when allowed, first filling warranty and guarantee
        /// data from the item master for the invoice date. The data is read-only when the user may
        /// not edit warranty or guarantee on sales lines.
        /// </summary>
        private void DescriptionClick (InvoiceData obj)
        {
            if (obj == null)
                return;
            if (!ItemWarrantyGuaranteeHelper.CanOpenItemDescriptionPopup)
                return;
            bool readOnly = !ItemWarrantyGuaranteeHelper.CanEditWarrantyGuaranteeOnSalesLine;
            ItemWarrantyGuaranteeHelper.ApplyFromItemMaster (obj, invDate, readOnly);
            obj.RefreshItemDescriptionUi ();
            PelbeVanInvoiceHelper2.GetService ().ShowItemDescription (obj);
            inputchenge ();
        }
        private void CuslistleftClick (object obj)
        {
            OnSelectCust ();
        }

        /// <summary>
        /// Inter-branch bills add a branch location; other modes open the customer form prefilled
        /// with the trimmed search text. AfterNewCust then applies any customer just saved.
        /// </summary>
        private void CusAddNewClick (object obj)
        {
            if (BillMode == Constants.BillMode.InterBranch) {
                OpenLocationAdd ();
            }
            else {
                var name = CustomerSearch?.Trim () ?? "";
                PelbeVanHelper2.GetService ().OpenCustomerAdd ("", name);
            }
            AfterNewCust ();
        }
        /// <summary>
        /// Opens the branch location dialog with a new empty model, then reloads the shared
        /// location list and this invoice's copy of it.
        /// </summary>
        public async Task OpenLocationAdd ()
        {
            var newloc = new ItemsModel.LocationModel ();
            PelbeVanMainHelper2.GetService ().StockTransferLocation (newloc, Constants.LocationWindowType.Branch);
            await ItemsModel._locationList.LocationList ();//Location load
            ReloadLocationList ();
        }
        /// <summary>
        /// Opens the edit form that matches the customer type: staff, supplier, or a regular
        /// customer for any other type.
        /// </summary>
        private void CusEditClick (object obj)
        {
            if (Customerx.type == "Staff") {
                PelbeVanHelper2.GetService ().OpenStaffAdd (Customerx.cosid);
            }
            else if (Customerx.type == "Supplier") {
                PelbeVanMainHelper2.GetService ().addsuppiler (Customerx.cosid);
            }
            else {
                PelbeVanHelper2.GetService ().OpenCustomerAdd (Customerx.cosid, "");
            }
            AfterNewCust ();
        }

        /// <summary>
        /// Applies the customer id left in lastcus after a save: it becomes the selected customer,
        /// its card is refreshed, and lastcus is emptied so the id is not applied twice. An empty
        /// lastcus means nothing to apply.
        /// </summary>
        public async Task AfterNewCust ()
        {
            if (string.IsNullOrEmpty (SettingsModel._PelbevanSet.lastcus)) return;
            Customerx.cosid = SettingsModel._PelbevanSet.lastcus;
            await PelbeVanInvoiceHelper.RefreshCustomerCardAfterSave (this, SettingsModel._PelbevanSet.lastcus);
            SettingsModel._PelbevanSet.lastcus = ""; 
            UI.CustomerSearchShow = false;
        }

        /// <summary>
        /// Creates the account row with id '-7' named Loyalty Point if it does not exist, then
        /// opens redemption with OnSelectCust as the callback.
        /// </summary>
        private async void CusLoyltyClick (object obj)
        {
            if (await PelbeVanDb.MySQLStringAsync ("SELECT count(*) AS 'count' FROM `accounts` WHERE id = '-7'", "") == "0") {
                await PelbeVanDb.MySQLWorkAsync ("INSERT INTO `accounts` (`id`, `AccountName`, `Alias`, `Group`, `subGroup`, `Address`, `Address1`, `BankDetails`, `taxble`, `TaxRegNo`, `OpDate`, `Opening`, `status`, `moredetails`) VALUES ('-7', 'Loyalty Point', '', '14', '121', '', '', 'null', '0', '', '0001-01-01', '0', '', 'null')");
            }
            PelbeVanMainHelper2.GetService ().CusRedeem (Customerx.cosid, OnSelectCust);
        }
        /// <summary>
        /// Focuses the item search, then reloads reward data and active offers, in that order.
        /// </summary>
        public async Task OnSelectCust ()
        {
            SearchItemFocus?.Invoke ();
            await LoadRewardData ();
            await LoadActiveOffersAsync ();
        }

        /// <summary>
        /// Refreshes reward settings, loyalty points, balance, outstanding due and wallet figures
        /// for the current customer. The five queries start together and Task.WhenAll waits for all
        /// of them, so the later awaits only unwrap results that are already there.
        /// </summary>
        private async Task LoadRewardData()
        {
            Task<string> jsonTask = PelbeVanDb.MySQLStringAsync ("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'RewardPoints'; ");
            Task<string> pointsTask = PelbeVanDb.MySQLStringAsync ("SELECT round(sum(`amount`)) as 'point' FROM `customerpoint` where `cusid`= '" + PelbeVanDb.MEs (Customerx.cosid ?? "") + "';");
            Task<double> balTask = PelbeVanFinanceHelper.GetAccountBalance (Customerx.cosid);
            Task<double> dueTask = PelbeVanInvoiceHelper.GetCustomerOutstandingDueAsync (Customerx.cosid);
            Task<double> rcpTask = PelbeVanInvoiceHelper.GetCustomerFinanceReceiptCreditSumAsync (Customerx.cosid);
            await Task.WhenAll (jsonTask, pointsTask, balTask, dueTask, rcpTask);

            string rewardSetts = await jsonTask;
            // Reward settings are replaced only by valid JSON; otherwise the previously loaded
            // _SalesPoint is kept.
            if (ZendeRixHelper.IsValidJson (rewardSetts)) {
                PelbevanPref._SalesPoint = JsonConvert.DeserializeObject<SalesPointModel> (rewardSetts);
            }
            string points = await pointsTask;
            PelbevanPref._SalesPoint.Totalpoint = ZendeRixHelper.ToDouble (points);

            Customerx.IsRedeem = PelbevanPref._SalesPoint.isActive;
            Customerx.LoyaltyPoints = PelbevanPref._SalesPoint.Totalpoint;

            double _bal = await balTask;
            double _outstandingDue = await dueTask;
            Customerx.Balance = _bal;
            Customerx.DueAmount = _outstandingDue;
            double rcp = await rcpTask;
            invPay.spendableWallet = PelbeVanInvoiceHelper.ComputeSpendableWallet (_bal, _outstandingDue, rcp);
            invPay.walletBalance = PelbeVanInvoiceHelper.WalletBadgeOppositeLedger (_bal);
            // The account balance shown is the ledger balance negated, e.g. 250 becomes -250.
            invPay.AccBalance = _bal * -1;
            if (invPay.XWallet && invPay.walletBalance < 0) {
                PelbeVanInvoiceHelper.SetDefaultPaymentTMethod (invPay);
            }
        }

        /// <summary>
        /// Removes the customer from the invoice and resets credit, search text and interstate
        /// supply, then rebuilds the staged line's price groups and reloads offers.
        /// </summary>
        private async void CustomerClearClick (object obj)
        {
            SettingsModel._PelbevanSet.lastcus = "";
            PelbeVanInvoiceHelper.ClearCustomer (this);
            ceditbb = 0;
            CustomerSearch = "";
            Shipmentx.Interstate = false;
            // Keeps only price entries with no group and a positive price: entries ("", 120),
            // ("Wholesale", 100) and ("", 0) leave just the first.
            if (_InvoiceData.item_More.multiPrice.Count > 0) {
                _InvoiceData.priceGroupList.Clear ();
                foreach (var item1 in _InvoiceData.item_More.multiPrice) {
                    if (item1.PriceGroup == "" && item1.GPrice > 0) {
                        _InvoiceData.AddPriceGroup (item1);
                    }
                }
            }
            // Supply type is recomputed after Interstate is cleared.
            PelbeVanInvoiceHelper.SetSupplyType (this, false);
            await LoadActiveOffersAsync ();
        }

        private void BookToggleClick (BookingSlotSingle obj)
        {
        }

        /// <summary>
        /// Updates the slot list, then shows the slot start as yyyy-MM-dd HH:mm:ss.
        /// </summary>
        private void BookCheckBoxClick (BookingSlotSingle obj)
        {
            ListSlotdate (obj);
            MessageBox2.GetService ().ShowS (obj.from.ToString ("yyyy-MM-dd HH:mm:ss"), "", 2);
        }

        /// <summary>
        /// Keeps the staged line's booking slots in step with the checkbox: a checked slot is added
        /// once, and an unchecked one is removed.
        /// </summary>
        private void ListSlotdate (BookingSlotSingle single)
        {
            if (single == null)
                return;
            if (single.isSelected) {
                // A slot is added only when no entry has the same start and end, so re-checking a
                // slot adds no duplicate.
                if (_InvoiceData.moreDetails.bookingX.SlotStartDate
                    .Where (x => x.StartDate == single.from && x.EndDate == single.to)
                    .Count () == 0)
                    _InvoiceData.moreDetails.bookingX.SlotStartDate.Add (new SlotDateTimeVisible { EndDate = single.to, StartDate = single.from });

                _InvoiceData.moreDetails.bookingX.IsSlotVisible = true;
                // Showing chosen slots turns custom slots off.
                UI.allowCustomSlots = false;
            }
            else {
                SlotDateTimeVisible sotvisible = new SlotDateTimeVisible ();
                if (_InvoiceData.moreDetails.bookingX.SlotStartDate
                    .Where (x => x.StartDate == single.from && x.EndDate == single.to)
                    .Count () > 0) {
                    // All visits every match, so sotvisible ends up as the last entry with these
                    // times, and only that entry is removed.
                    _InvoiceData.moreDetails.bookingX.SlotStartDate
                        .Where (x => x.StartDate == single.from && x.EndDate == single.to)
                        .All (z => { sotvisible = z; return true; });
                    _InvoiceData.moreDetails.bookingX.SlotStartDate.Remove (sotvisible);
                }
            }
        }

        private void PackGridClick (InvoiceData obj)
        {
            // The clicked line is stored in UI.InvoiceDataTemp before the booking list opens.
            UI.InvoiceDataTemp = obj;
            PelbeVanInvoiceHelper2.GetService ().ShowBookingList (this);
        }

        private void BookDeleteBtnClick (InvoiceData obj)
        {
            if (obj == null) return;
            PelbeVanInvoiceHelper.DeleteFromInvoiceData (this, obj);
        }

        /// <summary>
        /// Checks the pay-later edit permission first, then the price-change permission, before
        /// opening the price dialog.
        /// </summary>
        public void OnPriceChangeClick (InvoiceData obj)
        {
            if (!PelbevanPref._accessLimit.sales.EditPayLater && BillMode == Constants.BillMode.PayLater) {
                MessageBox2.GetService ().Alert ("Sorry, you have no permission to access this service. ", "Access Denied!", Constants.MessageType.Notification);
                return;
            }
            if (PelbevanPref._accessLimit.sales.priceChange) {
                PelbeVanMainHelper2.GetService ().OpenPriceChange (obj, this);
            }
            else {
                MessageBox2.GetService ().ShowN ("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
            }
        }

        /// <summary>
        /// Applies the same pay-later permission check, then updates the discount of the selected
        /// line.
        /// </summary>
        private async Task BookDiscountClick (object obj)
        {
            if (!PelbevanPref._accessLimit.sales.EditPayLater && BillMode == Constants.BillMode.PayLater) {
                MessageBox2.GetService ().Alert ("Sorry, you have no permission to access this service. ", "Access Denied!", Constants.MessageType.Notification);
                return;
            }
            if (SelectedData == null)
                return;
            await PelbeVanInvoiceHelper.updatedisc (this, SelectedData, true);
        }

        private void BookPakageCheckClick (InvoiceData obj)
        {
            PelbeVanInvoiceHelper.ToggleAddon (this, obj);
        }

        /// <summary>
        /// Copies the address's location and mobile to the order and leaves only this address
        /// marked as selected.
        /// </summary>
        private void MainClick (ShipingDetails obj)
        {
            if (obj == null) return;
            Orderx.OrderDetails = obj.loc;
            Orderx.orderPhoneNo = obj.mob;
            Customerx.mores.cusmores.Addr.All (x => { x.isSelected = false; return true; });
            obj.isSelected = true;
        }

        private void BookingClick (InvoiceMainDatas obj)
        {
            if (obj == null) return;
            Customerx.ShowBookingForList = true;
            // Raises a change notification for "members" once the booking list is enabled.
            OnPropertyChanged ("members");
        }
        /// <summary>
        /// Adds or removes the member id in the booking's family list according to the checkbox,
        /// then recomputes the booking total; a member without an id is skipped.
        /// </summary>
        private void Chkfamclick (MembersCustomer mm)
        {
            if (mm == null) return;
            int? memberId = mm.idx;
            if (!memberId.HasValue) return;
            if (mm.BookMemCheck) {
                _InvoiceData.moreDetails.bookingX.members.fam.Add (memberId.Value);
            }
            else {
                _InvoiceData.moreDetails.bookingX.members.fam.Remove (memberId.Value);
            }
            _InvoiceData.moreDetails.bookingX.members.CalcTotal ();
        }

        private void OnShowItemMoreDetailsClick (InvoiceData obj)
        {
            PelbeVanInvoiceHelper2.GetService ().ShowItemMoreDetails (this, obj);
        }

        private async void OnEditRentalClick (InvoiceData obj)
        {
            if (obj == null) return;
            await PelbeVanInvoiceHelper2.GetService ().OpenRentalEditWindow (obj, this);
        }

        /// <summary>
        /// Saves the new order status, then writes it to this invoice and to the matching entry in
        /// the current-orders cache.
        /// </summary>
        private async void OnOrderStatusChange (string _status)
        {
            await PelbeVanInvoiceHelper.changeStatus (_status, InvoiceNo);
            Orderx.status = _status;
            SalesModelStatic._curOrders.curData.Where (x => x.InvoiceNo == InvoiceNo).First ()
                    .moredetails.Orderx.status = _status;
        }

        /// <summary>
        /// Clears the selection on every floor, marks the chosen one and recomputes seats;
        /// floorSelectionChange is set just before its check, so the recompute runs every time.
        /// </summary>
        private void OnRestFloorSelected (SingleFloor _floorSelected)
        {
            PelbevanPref._FloorList.Data.All (x => { x.isSelected = false; return true; });

            PelbevanPref._FloorList.floorSelectionChange = true;
            _floorSelected.isSelected = true;
            PelbevanPref._FloorList.SelectedFloor = _floorSelected;
            if (PelbevanPref._FloorList.floorSelectionChange) {
                PelbeVanInvoiceHelper.selectedSeats (this, PelbevanPref._FloorList);
            }
        }

        /// <summary>
        /// A table with orders toggles its flyout; a free table toggles its reservation. Whenever
        /// the flyout ends up closed, the seat selection is recomputed.
        /// </summary>
        private void OnRestActiveSeatFlyout (SingleTable _temp)
        {
            if (_temp.OrderNo.Any ()) {
                _temp.OpenFlyout = !_temp.OpenFlyout;
            }
            else if (_temp.isReserved) {
                _temp.isReserved = false;
            }
            else {
                _temp.isReserved = true;
            }
            if (!_temp.OpenFlyout) {
                PelbeVanInvoiceHelper.selectedSeats (this, PelbevanPref._FloorList);
                _temp.OpenFlyout = false;
            }
        }

        /// <summary>
        /// Starts a new invoice, toggles the table's reservation and recomputes the selected seats.
        /// </summary>
        private async void OnRestSeatSelected (SingleTable _temp)
        {
            PelbeVanInvoiceHelper.newinvoice (this, true);
            if (_temp.isReserved) {
                _temp.isReserved = false;
            }
            else {
                _temp.isReserved = true;
            }
            PelbeVanInvoiceHelper.selectedSeats (this, PelbevanPref._FloorList);
        }

        /// <summary>
        /// Loads the given running order from the orders table with the bill mode set to Unknown,
        /// then shows the menu.
        /// </summary>
        private async Task OnRestActiveSeatSelected (SingleTable _temp, string orderNo)
        {
            InvoiceNo = orderNo;
            Table = "orders";
            BillMode = Constants.BillMode.Unknown;
            await LoadInvoice ("RunningOrder", false, true, false);
            convertedFromOrder = true;
            UI.ShowMenu = true;
            inputchenge ();
        }

        /// <summary>Variant code when present, otherwise the product code.</summary>
        private static string ResolveMultiCode(InvoiceData data)
        {
            // A variant code " V12 " returns "V12"; an empty variant code with a null product code
            // returns "".
            var vcode = data.moreDetails.VCode?.Trim();
            if (!string.IsNullOrEmpty(vcode))
                return vcode;
            return data.Code?.Trim() ?? "";
        }

        /// <summary>
        /// Lowers a line's quantity by one. Multi-code lines are ignored, and a quantity of 1 or
        /// less removes the line instead of reaching 0. In edit mode with EditItemNew on, the
        /// change goes to AddToDelete; all other changes then schedule a recalculation.
        /// </summary>
        private async void OnQtyMinusClick (InvoiceData _InvoiceDataTemp)
        {
            if (_InvoiceDataTemp.moreDetails.MultiCode) {
                return;
            }
            if (_InvoiceDataTemp.qty <= 1) {
                PelbeVanInvoiceHelper.DeleteFromInvoiceData (this, _InvoiceDataTemp);
                return;
            }
            if (SettingsModel._PelbevanSet.EditItemNew && _InvoiceDataTemp.NUE.ToLower () == "edit" && _InvoiceDataTemp.qty >= 0) {
                await AddToDelete (_InvoiceDataTemp);
            }
            else {
                _InvoiceDataTemp.qty--;
            }

            ScheduleInvoiceRecalcAfterMutation ();
        }
    }
}

/*
 * Event handlers for the invoice screen. They turn picks on restaurant variants, running and
 * booked orders, supply-type controls, customers, booking slots, price and discount buttons, and
 * floor and table tiles into changes on the shared invoice state (_InvoiceData, Shipmentx,
 * Customerx, Orderx and UI). Most handlers change those fields and then call inputchenge or
 * SetSupplyType to recompute the bill. The export handlers share _exportFromCustomerCountry, which
 * records whether the export flag was set by the customer's country rather than by hand. Order
 * loads run inside UI.HoldView, and panel state is only restored when the hold has not been
 * Released.
 */
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Helper;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.Models.SalesModel
{
    /// <summary>
    /// Holds current working invoice and related data
    /// </summary>
    public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Resolves a clicked variant to an ItemsMain and puts it on the bill. It first tries
        /// ItemSearchList by UniqueId, then Code, then idx, then Name within the parent, then Name
        /// in any parent. If no variant is found, it builds the item from a copy of the parent
        /// item.
        /// </summary>
        private async void RestItemClick(CodeAdv obj)
        {
            if (obj == null) return;

            // Picks the parent key in order: parentUID, then maincode, then the current line's
            // uid. For example, parentUID "" with maincode "M1" gives "M1".
            string parentUid =
            !string.IsNullOrEmpty(obj.parentUID) ? obj.parentUID :
            !string.IsNullOrEmpty(obj.maincode) ? obj.maincode :
            _InvoiceData.uid; // fallback if main code is missing


            // Step 1: Try to find variant
            ItemsSearchLibrary barcodeVariant = null;

            // 1st try: by UniqueId (if available)
            if (!string.IsNullOrEmpty(obj.UniqueId))
            {
                // A UniqueId match ignores parentUid, so the first child row with that id under
                // any parent wins.
                barcodeVariant = ItemsModel._itemList.ItemSearchList
                    .FirstOrDefault(x => x.Child != null && x.Child.UniqueId == obj.UniqueId);
            }

            // 2nd try: by Code
            if (barcodeVariant == null && !string.IsNullOrEmpty(obj.Code))
            {
                // Matches either the row's Barcode or the child's Code. The parent filter only
                // falls away when parentUid is empty, which needs an empty _InvoiceData.uid as
                // well.
                barcodeVariant = ItemsModel._itemList.ItemSearchList
                    .FirstOrDefault(x =>
                        x.Child != null &&
                        (string.IsNullOrEmpty(parentUid) || x.UID == parentUid) &&
                        (x.Barcode == obj.Code || x.Child.Code == obj.Code));
            }

            // 3rd try: by idx (if available)
            if (barcodeVariant == null && !string.IsNullOrEmpty(obj.idx) && !string.IsNullOrEmpty(parentUid))
            {
                // The idx and Name tries below are limited to rows under the same parent, and each
                // needs a non-empty parentUid.
                barcodeVariant = ItemsModel._itemList.ItemSearchList
                    .FirstOrDefault(x => x.Child != null && x.UID == parentUid && x.Child.idx == obj.idx);
            }

            // 4th try: by Name (if still not found)
            if (barcodeVariant == null && !string.IsNullOrEmpty(obj.Name) && !string.IsNullOrEmpty(parentUid))
            {
                barcodeVariant = ItemsModel._itemList.ItemSearchList
                    .FirstOrDefault(x => x.Child != null && x.UID == parentUid &&
                                         (x.Child.Name == obj.Name || x.Name == obj.Name));
            }

            // Last search with no parent limit: the first row in ItemSearchList whose child or own
            // Name equals obj.Name is taken, whatever its parent.
            if (barcodeVariant == null && !string.IsNullOrEmpty(obj.Name))
            {
                barcodeVariant = ItemsModel._itemList.ItemSearchList
                    .FirstOrDefault(x => x.Child != null &&
                                         (x.Child.Name == obj.Name || x.Name == obj.Name));
            }
            ItemsMain item = null;

            if (barcodeVariant != null)
            {
                // Only Item1 of the returned tuple is used. If it is null, the fallback below
                // still runs.
                item = barcodeVariant.BarcodeLibToItem().Item1;
            }
            if (item == null)
            {

                // Step 2: Build fallback and override with CodeAdv values
                var parentMain =
                    (!string.IsNullOrEmpty(parentUid) ? ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == parentUid) ??
                    ItemsModel._itemList.ItemListActive.FirstOrDefault(x => x.uidx == parentUid) : null)
                    ??
                    ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == _InvoiceData.uid) ??
                    ItemsModel._itemList.ItemListActive.FirstOrDefault(x => x.uidx == _InvoiceData.uid);

                if (parentMain != null)
                {
                    // Copies the parent without its id, then overrides fields from obj. Name,
                    // code, Quantityin and VAT keep the parent's value when obj's is empty or
                    // zero. Size, the three prices, MRP and Alias are always taken from obj.
                    item = parentMain.ShallowCopy(copyid: false);
                    item.Name = string.IsNullOrEmpty(obj.Name) ? parentMain.Name : obj.Name;
                    item.moredetails.StockDetails.nick = obj.Alias;
                    item.code = !string.IsNullOrEmpty(obj.Code) ? obj.Code : parentMain.code;
                    item.Quantityin = !string.IsNullOrEmpty(obj.qtyin) ? obj.qtyin : parentMain.Quantityin;
                    item.size = obj.size;
                    item.SellingPrice = obj.price;
                    item.SellingPrice1 = obj.price1;
                    item.SellingPrice2 = obj.price2;
                    // A zero qty becomes a bundle of 1. For example, obj.qty 0 and obj.tax 0 give
                    // bundle 1 and the parent's VAT.
                    item.bundle = obj.qty != 0 ? obj.qty : 1;
                    item.MRP = obj.mrp;
                    item.VAT = obj.tax != 0 ? obj.tax : parentMain.VAT;
                    item.moredetails.isChild = true;
                    item.moredetails.isVariant = obj.isVariant;
                }
            }

            // Nothing matched and no parent was found, so the bill stays as it is.
            if (item == null) return;

            // Clears the current working line before it is filled from the item.
            // ItemsMainToInvoiceData fills it and InvoiceDataToList adds it to the bill, in that
            // order, and then the child picker closes.
            _InvoiceData.Dispose1();
            await this.ItemsMainToInvoiceData(false, item);
            await this.InvoiceDataToList();
            UI.ShowChild = false;
        }



        /// <summary>
        /// Opens a running order from the "orders" table into the invoice, or closes it when the
        /// same open order is clicked again.
        /// </summary>
        private async void SingleOrderClick(CurOrders obj)
        {
            if (obj == null) return;

            // Clicking the order again while its dropdown is open (and the order is
            // already loaded) closes it and goes back to the new-invoice panel.
            if (UI.PanelCartOpen && UI.ShowOrderList && UI.OpenOrderListKey == obj.InvoiceNo)
            {
                UI.PanelCartOpen = false;
                UI.OpenOrderListKey = "";
                // The panel is only shown again if the hold was not Released during the reset.
                var closeHold = UI.HoldView();
                using (closeHold)
                    await this.NewInvoiceKeepingPanelListAsync();
                if (!closeHold.Released) UI.ShowOrderList = true;   // new-invoice panel is displayed again
                return;
            }

            // Disables the order's button against repeat clicks. This method does not enable it
            // again.
            obj.ButtonEnable = false;

            // These fields are set before the load, because LoadInvoice is given no invoice number
            // here.
            InvoiceNo = obj.InvoiceNo;
            Table = "orders";
            BillMode = obj.BillMode;

            var hold = UI.HoldView();
            using (hold)
                await this.LoadInvoice("RunningOrder", reload: false, keepPending: true);
            // Flags the bill as coming from an order after the load, then refreshes the KOT
            // toggles from the loaded lines.
            convertedFromOrder = true;
            this.RefreshKotToggles();

            // Records which order is open. The first check in this method compares
            // OpenOrderListKey with this key to spot a second click.
            if (!hold.Released)
            {
                UI.ShowOrderList = true;
                UI.OpenOrderListKey = obj.InvoiceNo;
                UI.PanelCartOpen = true;
            }

            inputchenge();
            UI.BillForamtVis = true;
            await this.SetTradeWindowButtons();
            LoadBillFormatPosOrder();

        }

        /// <summary>
        /// Handler for the export, SEZ and similar checkboxes. It reapplies zero-rating, syncs
        /// SupTyp when auto mode is off, and recomputes the supply type.
        /// </summary>
        private void ToggleClick(string obj)
        {
            // A single control change can raise PropertyChanged more than once;
            // run the pass only once per gesture.
            if (_inToggleClick) return;
            // The finally block clears the guard even if a step throws, so later toggles are not
            // blocked.
            _inToggleClick = true;
            try
            {
                // Return bills pass false, so export zero-rating can still be applied to them but
                // normal taxes are not restored.
                ApplyExportZeroRating(BillMode != BillMode.Return);

                // The radio Supply-type control maintains SupTyp; only when it is
                // switched off (plain toggles) is SupTyp synced from the checkboxes.
                if (!(UI?.salesSettings?.AutoSupTyp ?? true))
                    SyncSupplyTypeFromToggles();
                this.SetSupplyType();
            }
            finally
            {
                _inToggleClick = false;
            }
        }

        /// <summary>
        /// Export codes are those starting with "EXP", plus "DEXP". Callers pass a trimmed,
        /// upper-case, non-null string, so " expwop" arrives as "EXPWOP" and counts as export.
        /// </summary>
        private static bool IsExportSupTyp(string t) => t.StartsWith("EXP") || t == "DEXP";
        private static bool IsSezSupTyp(string t) => t.StartsWith("SEZ");

        /// <summary>
        /// Maps the checkbox flags onto SupTyp. A code already in the right family is kept, so a
        /// chosen export sub-type is not overwritten.
        /// </summary>
        private void SyncSupplyTypeFromToggles()
        {
            var t = (Shipmentx.SupTyp ?? "").Trim().ToUpperInvariant();

            if (Shipmentx.ExportInv)
            {
                // Under Saudi VAT an export bill keeps whatever SupTyp it has.
                if (PelbevanPref._govRules?.TaxTypeVATSaudi ?? false)
                    return;
                if (!IsExportSupTyp(t))
                    Shipmentx.SupTyp = Shipmentx.DeemedExp ? "DEXP" : "EXPWP";
            }
            else if (Shipmentx.SEZ)
            {
                if (!IsSezSupTyp(t))
                    Shipmentx.SupTyp = "SEZWP";
            }
            else if (IsExportSupTyp(t) || IsSezSupTyp(t))
                Shipmentx.SupTyp = string.IsNullOrEmpty(Customerx?.GSTIN) ? "B2C" : "B2B";
        }

        /// <summary>
        /// Export auto-check: only when the setting is on and this is a new bill.
        /// A foreign customer country forces the export flag on; clearing
        /// the customer clears only the flag the country itself set, never a flag
        /// the user turned on by hand.
        /// </summary>
        public void ApplyCustomerCountryExport()
        {
            // Runs only in auto mode, and settings that are null count as auto on. Bills being
            // edited are skipped so their saved flags stay.
            if (!(UI?.salesSettings?.AutoSupTyp ?? true) || editing)
                return;

            // A null result from IsForeign counts as not foreign.
            var foreign = CustomerCountry.IsForeign(Customerx?.mores?.cusmores).GetValueOrDefault();
            bool isReturn = BillMode == BillMode.Return;

            if (foreign)
            {
                // The flag is only claimed when this method turns export on. If the user had
                // already checked it, _exportFromCustomerCountry stays false, and a later domestic
                // or cleared customer leaves export on.
                if (!Shipmentx.ExportInv)
                {
                    Shipmentx.ExportInv = true;
                    Shipmentx.DeemedExp = false;
                    _exportFromCustomerCountry = true;
                    ApplyExportZeroRating(!isReturn);
                }
            }
            else if (_exportFromCustomerCountry && Shipmentx.ExportInv)
            {
                // The customer is no longer foreign and export was set by the country, so both are
                // undone and taxes may be restored.
                Shipmentx.ExportInv = false;
                _exportFromCustomerCountry = false;
                ApplyExportZeroRating(!isReturn);
            }
            else
                _exportFromCustomerCountry = false;
        }

        /// <summary>
        /// Switches auto supply-type mode. Turning it on reruns the country check and supply-type
        /// calculation. Turning it off leaves the current flags. The setting is saved in both
        /// cases.
        /// </summary>
        public async Task SetSupplyTypeAutoAsync(bool auto)
        {
            var s = UI?.salesSettings;
            if (s == null) return;

            // setting first: the calls below read the new value
            if (s.AutoSupTyp != auto)
                s.AutoSupTyp = auto;

            if (auto)
            {
                ApplyCustomerCountryExport();
                this.SetSupplyType();
            }

            await s.SaveSalesSettings();
        }

        /// <summary>
        /// Radio "Supply type" changed: set the export / SEZ flags from the chosen
        /// code, then recalculate the bill.
        /// </summary>
        public void ApplySupplyTypeChoice()
        {
            // Normalised so that the prefix checks and equality tests below hold whatever the case
            // or spacing.
            var t = (Shipmentx.SupTyp ?? "").Trim().ToUpperInvariant();
            bool wantExp = IsExportSupTyp(t);
            bool wantSez = IsSezSupTyp(t);
            bool isVatSaudi = PelbevanPref._govRules?.TaxTypeVATSaudi ?? false;

            bool prevExp = Shipmentx.ExportInv;

            // Export clears SEZ. DeemedExp is set only for "DEXP".
            if (wantExp)
            {
                Shipmentx.ExportInv = true;
                Shipmentx.SEZ = false;
                Shipmentx.DeemedExp = t == "DEXP";
            }
            else if (wantSez)
            {
                Shipmentx.SEZ = true;
                Shipmentx.ExportInv = false;
                Shipmentx.DeemedExp = false;
            }
            else if (!isVatSaudi)
            {
                // plain B2B/B2C: clear flags the previous type carried.
                Shipmentx.ExportInv = false;
                Shipmentx.SEZ = false;
                Shipmentx.DeemedExp = false;
            }

            // Interstate is forced on only when the customer has a GSTIN. It is never turned off
            // here.
            if ((wantExp | wantSez) && !string.IsNullOrEmpty(Customerx?.GSTIN))
                Shipmentx.Interstate = true;                     // export / SEZ-with-ID-tax are inter-state

            // Zero-rating is redone only when the export flag changed, so other changes do not
            // recalculate taxes line by line.
            if (Shipmentx.ExportInv != prevExp)
                ApplyExportZeroRating(BillMode != BillMode.Return);

            // Saudi export is always a B2B supply
            if (wantExp & isVatSaudi)
                Shipmentx.SupTyp = "B2B";
            else if (!wantExp && !wantSez && !(isVatSaudi && Shipmentx.ExportInv))
                // canonical B2C/B2B by customer GSTIN
                Shipmentx.SupTyp = string.IsNullOrWhiteSpace(Customerx?.GSTIN) ? "B2C" : "B2B";

            // Recalculates the bill with the new flags.
            inputchenge();
        }

        /// <summary>
        /// Applies the company's export-tax rule to every line: when it is on and
        /// the bill is EXPORT, taxes are zero-rated; otherwise, when restoring is
        /// allowed, the lines get their normal taxes back.
        /// </summary>
        public void ApplyExportZeroRating(bool allowRestore)
        {
            // Does nothing with no lines or no government rules loaded.
            if (Data == null || Data.Count == 0 || PelbevanPref._govRules == null) return;
            bool zero = Shipmentx.ExportInv && PelbevanPref._govRules.ExportZeroRated;
            // Example: a Return bill that is not an export has zero false and allowRestore false,
            // so the lines are left alone.
            if (!zero && !allowRestore) return;

            // Loops over a ToList copy, so per-line updates that change Data do not break the
            // enumeration.
            foreach (var idata in Data.ToList())
                idata?.ApplyExportZeroRating(zero, allowRestore);
        }

        /// <summary>
        /// Quantity field lost focus. Multi-code lines are skipped. QuantityAvailableChecking is on
        /// while the line and then the whole bill are recalculated.
        /// </summary>
        private void QtyLostFocusClick(InvoiceData obj)
        {
            if (obj == null || obj.moreDetails.MultiCode)
                return;

            obj.QuantityAvailableChecking = true;

            obj.inputchenge1(obj.qty);

            this.inputchenge();
            obj.QuantityAvailableChecking = false;
        }

        /// <summary>
        /// Loads a booked order using its own Table value. The payment entries are then cleared and
        /// the default payment method is set again.
        /// </summary>
        private async void BookOrderClick(BookOrders obj)
        {
            if (obj == null) return;
            obj.ButtonEnable = false;
            InvoiceNo = obj.InvoiceNo;
            BillMode = obj.BillMode;
            Table = obj.Table;
            await this.LoadInvoice();

            invPay.ClearaddPay();
            invPay.SetDefaultPaymentTMethod();

            convertedFromOrder = true;
            this.inputchenge();

        }

        /// <summary>
        /// Shows the item-description popup when it is allowed. If the line's warranty and
        /// guarantee cannot be edited, the item master fills only empty fields, so existing values
        /// stay.
        /// </summary>
        private void DescriptionClick(InvoiceData obj)
        {
            if (obj == null)
                return;

            if (!ItemWarrantyGuaranteeHelper.CanOpenItemDescriptionPopup)
                return;

            bool salesLineLocked = !ItemWarrantyGuaranteeHelper.CanEditWarrantyGuaranteeOnSalesLine;
            ItemWarrantyGuaranteeHelper.ApplyFromItemMaster(obj, invDate, copyToEmptyFieldsOnly: salesLineLocked);
            obj.RefreshItemDescriptionUi();
            PelbeVanInvoiceHelper2.GetService().ShowItemDescription(obj);
            this.inputchenge();
        }

        private void CuslistleftClick(object obj)
        {
            this.OnSelectCust();
        }
        /// <summary>
        /// Inter-branch bills add a branch location instead of a customer. The customer window
        /// starts with the prefill name.
        /// </summary>
        private void CusAddNewClick(object obj)
        {
            if (BillMode == BillMode.InterBranch)
                this.OpenLocationAdd();
            else
                PelbeVanHelper2.GetService().OpenCustomerAdd("", GetNewCustomerPrefill());
            this.AfterNewCust();
        }

        /// <summary>
        /// Name that was being typed into the "Search customer" box when the
        /// add window opened -- handed to the window so it starts on the Name
        /// field pre-filled instead of an empty page.
        /// </summary>
        public string GetNewCustomerPrefill()
        {
            // already have a customer: opening "add" is an edit gesture, not a new
            // customer whose name should be pre-filled from the stale search box
            if (Customerx?.IsCustomerSelected == true)
                return "";

            // Trimmed search text, or "" when it is null.
            return CustomerSearch?.Trim() ?? "";
        }

        /// <summary>
        /// Opens the branch location window, then reloads the location list so a newly added branch
        /// appears.
        /// </summary>
        public async Task OpenLocationAdd()
        {
            ItemsModel.LocationModel mm = new ItemsModel.LocationModel();
            PelbeVanMainHelper2.GetService().StockTransferLocation(mm, LocationWindowType.Branch);

            await ItemsModel._locationList.LocationList();
            this.ReloadLocationList();

        }

        /// <summary>
        /// Chooses the staff, supplier or customer editor by Customerx.type, then reloads the card
        /// from lastcus.
        /// </summary>
        private void CusEditClick(object obj)
        {
            if (Customerx.type == "Staff")
                PelbeVanHelper2.GetService().OpenStaffAdd(Customerx.cosid);
            else if (Customerx.type == "Supplier")
                PelbeVanMainHelper2.GetService().addsuppiler(Customerx.cosid);
            else
                PelbeVanHelper2.GetService().OpenCustomerAdd(Customerx.cosid);
            this.AfterNewCust();
        }
        /// <summary>
        /// Picks up the customer id left in lastcus. Empty means nothing was saved. lastcus is
        /// cleared after the refresh so a later call does not apply the same customer again.
        /// </summary>
        public async Task AfterNewCust()
        {
            if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.lastcus))
                return;

            Customerx.cosid = SettingsModel._PelbevanSet.lastcus;

            await this.RefreshCustomerCardAfterSave(SettingsModel._PelbevanSet.lastcus);
            SettingsModel._PelbevanSet.lastcus = "";
            UI.CustomerSearchShow = false;

        }

        private async void CusLoyltyClick(object obj)
        {

            // Makes sure the account row with id '-7' exists before the redeem window opens.
            if (await 
                PelbeVanDb.MySQLStringAsync("SELECT count(*) AS 'count' FROM `accounts` WHERE id = '-7'"
                ) == "0")
                await 
                    PelbeVanDb.MySQLWorkAsync("INSERT INTO `accounts` (`id`, `AccountName`, `Alias`, `Group`, `subGroup`, `Address`, `Address1`, `BankDetails`, `taxble`, `TaxRegNo`, `OpDate`, `Opening`, `status`, `moredetails`) VALUES ('-7', 'Loyalty Point', '', '14', '121', '', '', 'null', '0', '', '0001-01-01', '0', '', 'null')");


            // OnSelectCust is passed as a callback, so points and offers reload after a redeem.
            PelbeVanMainHelper2.GetService().CusRedeem(Customerx.cosid, () => this.OnSelectCust());


        }
        /// <summary>
        /// Focuses item search, then loads reward and balance data, then active offers, in that
        /// order.
        /// </summary>
        public async Task OnSelectCust()
        {
            SearchItemFocus?.Invoke();

            await this.LoadRewardData();
            await this.LoadActiveOffersAsync();
        }

        /// <summary>
        /// Customer's money position for the payment window: loyalty points,
        /// account balance, outstanding due and wallet credit. The five queries
        /// are independent, so they run together and are awaited with Task.WhenAll.
        /// </summary>
        private async Task LoadRewardData()
        {
            var jsonTask = PelbeVanDb.MySQLStringAsync(
                "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'RewardPoints'; ");
            var pointsTask = PelbeVanDb.MySQLStringAsync(
                "SELECT round(sum(`amount`)) as 'point' FROM `customerpoint` where `cusid`= '" + MySqlConnector.MySqlHelper.EscapeString(Customerx.cosid ?? "") + "';");
            var balTask = PelbeVanFinanceHelper.GetAccountBalance(Customerx.cosid);
            var dueTask = PelbeVanInvoiceHelper.GetCustomerOutstandingDueAsync(Customerx.cosid);
            var rcpTask = PelbeVanInvoiceHelper.GetCustomerFinanceReceiptCreditSumAsync(Customerx.cosid);

            await Task.WhenAll(jsonTask, pointsTask, balTask, dueTask, rcpTask);

            string json = await jsonTask;
            // If the JSON is invalid, the previous _SalesPoint stays and only its Totalpoint is
            // overwritten.
            if (json.IsValidJson())
                PelbevanPref._SalesPoint = JsonConvert.DeserializeObject<SalesPointModel>(json);

            PelbevanPref._SalesPoint.Totalpoint =
                ZendeRixHelper.ToDouble(await pointsTask);

            Customerx.IsRedeem = PelbevanPref._SalesPoint.isActive;
            Customerx.LoyaltyPoints = PelbevanPref._SalesPoint.Totalpoint;

            double _bal = await balTask;
            double _outstandingDue = await dueTask;
            Customerx.Balance = _bal;
            Customerx.DueAmount = _outstandingDue;
            // Example: balance 500 and advance 200 give ceditbb 300 and Credit -300.
            double _crb = _bal - this.Orderx.AdvanceAmount;   // order advance already settled: not reusable
            ceditbb = _crb;
            Customerx.Credit = -_crb;

            double _walletCap = await rcpTask;
            // The spendable wallet comes from the balance, outstanding due and receipt credit sum.
            // The badge and AccBalance are shown with the opposite sign to the ledger balance.
            invPay.spendableWallet = PelbeVanInvoiceHelper.ComputeSpendableWallet(_bal, _outstandingDue, _walletCap);
            invPay.walletBalance = PelbeVanInvoiceHelper.WalletBadgeOppositeLedger(_bal);

            invPay.AccBalance = _bal * -1d;
            // If the wallet is the chosen payment and the badge is negative, the default method is
            // set instead.
            if (invPay.XWallet && invPay.walletBalance < 0d)
                invPay.SetDefaultPaymentTMethod();
        }

        /// <summary>
        /// Drops the customer and the values tied to them. Interstate is reset and price groups are
        /// rebuilt, and a country-set export flag is undone.
        /// </summary>
        private async void CustomerClearClick(object obj)
        {
            SettingsModel._PelbevanSet.lastcus = "";
            this.ClearCustomer();
            ceditbb = 0;
            this.CustomerSearch = "";
            this.Shipmentx.Interstate = false;

            // Rebuilds the line's price groups from multiPrice entries that have no PriceGroup and
            // a GPrice above zero, so customer-specific groups are dropped.
            if (_InvoiceData.item_More.multiPrice.Count > 0)
            {
                _InvoiceData.priceGroupList.Clear();

                foreach (var m in _InvoiceData.item_More.multiPrice)
                {
                    if (m.PriceGroup == "" && m.GPrice > 0)
                        _InvoiceData.AddPriceGroup(m);
                }


            }

            ApplyCustomerCountryExport();
            this.SetSupplyType();    // no customer GSTIN any more → B2C / REGULAR
            await this.LoadActiveOffersAsync();
        }

        private void BookToggleClick(BookingSlotSingle obj)
        {
        }

        /// <summary>
        /// Updates the selected slots, then shows the slot start time in a message.
        /// </summary>
        private void BookCheckBoxClick(BookingSlotSingle obj)
        {
            ListSlotdate(obj);
            MessageBox2.GetService().ShowS(obj.from.ToString("yyyy-MM-dd HH:mm:ss"), "", 2);

        }
        /// <summary>
        /// A selected slot is added only if no entry has the same start and end, so there are no
        /// duplicates. A deselected slot removes the last matching entry. If none matches, the list
        /// is unchanged.
        /// </summary>
        private void ListSlotdate(BookingSlotSingle single)
        {
            if (single == null) return;
            if (single.isSelected)
            {
                if (_InvoiceData.moreDetails.bookingX.SlotStartDate
                    .Where(x => x.StartDate == single.from && x.EndDate == single.to).Count() == 0)
                    _InvoiceData.moreDetails.bookingX.SlotStartDate.Add(new()
                    {
                        EndDate = single.to,
                        StartDate = single.from
                    });

                _InvoiceData.moreDetails.bookingX.IsSlotVisible = true;
                // Picking a fixed slot turns off custom slots. Deselecting does not turn them back
                // on.
                UI.allowCustomSlots = false;
            }
            else
            {
                SlotDateTimeVisible rs = new();

                if (_InvoiceData.moreDetails.bookingX.SlotStartDate
                    .Where(x => x.StartDate == single.from && x.EndDate == single.to).Count() > 0)
                {
                    // All is used as a loop here: each call returns true, so every match is
                    // visited and rs ends at the last one.
                    _InvoiceData.moreDetails.bookingX.SlotStartDate
                        .Where(x => x.StartDate == single.from && x.EndDate == single.to)
                        .All(z =>
                        {
                            rs = z;
                            return true;

                        });
                    _InvoiceData.moreDetails.bookingX.SlotStartDate.Remove(rs);
                }
            }

        }

        private void PackGridClick(InvoiceData obj)
        {
            // Stores the line in UI.InvoiceDataTemp for the booking list window that opens next.
            UI.InvoiceDataTemp = obj;
            PelbeVanInvoiceHelper2.GetService().ShowBookingList(this);
        }

        private void BookDeleteBtnClick(InvoiceData obj)
        {
            if (obj == null) return;
            this.DeleteFromInvoiceData(obj);
        }


        public void OnPriceChangeClick(InvoiceData obj)
        {
            // Pay-later bills first need the EditPayLater right. After that, changing a price
            // needs the priceChange right.
            if (!PelbevanPref._accessLimit.sales.EditPayLater && this.BillMode == BillMode.PayLater)
            {
                MessageBox2.GetService().Alert("Sorry, you have no permission to access this service. ", "Access Denied!", MessageType.Notification);

                return;
            }

            if (PelbevanPref._accessLimit.sales.priceChange)
            {
                PelbeVanMainHelper2.GetService().OpenPriceChange(obj, this);

            }
            else
            {
                MessageBox2.GetService().ShowN("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
            }

        }
        private async Task BookDiscountClick(object obj)
        {
            // The same pay-later gate as price change. Without a selected line nothing happens.
            if (!PelbevanPref._accessLimit.sales.EditPayLater && this.BillMode == BillMode.PayLater)
            {
                MessageBox2.GetService().Alert("Sorry, you have no permission to access this service. ", "Access Denied!", MessageType.Notification);

                return;
            }

            if (SelectedData == null) return;
            await this.updatedisc(SelectedData, true);
        }

        private void BookPakageCheckClick(InvoiceData obj)
        {
            this.ToggleAddon(obj);
        }


        /// <summary>
        /// Saved delivery address selected for this bill.
        /// </summary>
        private void MainClick(ShipingDetails? obj)
        {
            // Copies the saved address and phone onto the order. All then clears isSelected on
            // every saved address before this one is marked.
            if (obj == null) return;
            Orderx.OrderDetails = obj.loc;
            Orderx.orderPhoneNo = obj.mob;
            Customerx.mores.cusmores.Addr.All(x =>
            { x.isSelected = false; return true; });
            obj.isSelected = true;
        }

        private void BookingClick(InvoiceMainDatas obj)
        {
            if (obj == null) return;
            Customerx.ShowBookingForList = true;
            // Raises "members" so the member list bound to it updates.
            OnPropertyChanged("members");

        }
        private void Chkfamclick(MembersCustomer mm)
        {
            if (mm == null) return;
            var gm = mm.idx;
            if (gm == null) return;
            // A checked member's idx is added to fam, an unchecked one is removed, and the total
            // is recalculated. A null idx is ignored.
            if (mm.BookMemCheck)
            {

                _InvoiceData.moreDetails.bookingX.members.fam.Add((int)gm);
            }
            else
            {
                _InvoiceData.moreDetails.bookingX.members.fam.Remove((int)gm);

            }

            _InvoiceData.moreDetails.bookingX.members.CalcTotal();

        }
        private void OnShowItemMoreDetailsClick(InvoiceData obj)
        {
            PelbeVanInvoiceHelper2.GetService().ShowItemMoreDetails(this, obj);
        }

        /// <summary>Grid context menu 'Edit rental': lets the user adjust the rental
        /// period of a rental line.</summary>
        private async void OnEditRentalClick(InvoiceData obj)
        {
            // Only rental lines can be edited, and never on Return or Estimate bills.
            if (obj == null) return;
            if (obj.Porc != ItemsType.Rental) return;
            if (BillMode == BillMode.Return || BillMode == BillMode.Estimate) return;
            await PelbeVanInvoiceHelper2.GetService().OpenRentalEditWindow(obj, this);
        }


        private async void OnOrderStatusChange(string _status)
        {
            // Saves the status first, then updates the current order and the matching entry in the
            // dropdown's snapshot.
            await PelbeVanInvoiceHelper.changeStatus(_status, this.InvoiceNo);
            Orderx.status = _status;

            // keep the dropdown's own snapshot in step, so reopening it shows the
            // new status immediately instead of refreshing after the next edit/save
            SalesModelStatic._curOrders.curData.Where(x => x.InvoiceNo == InvoiceNo)
                .First().moredetails.Orderx.status = _status;
        }
        private void OnRestFloorSelected(SingleFloor _floorSelected)
        {

            // All clears the selection on every floor before the chosen one is marked.
            PelbevanPref._FloorList.Data.All(x =>
            {
                x.isSelected = false;
                return true;
            });
            // floorSelectionChange is set to true just before the test, so selectedSeats runs each
            // time.
            PelbevanPref._FloorList.floorSelectionChange = true;
            _floorSelected.isSelected = true;
            PelbevanPref._FloorList.SelectedFloor = _floorSelected;
            if (PelbevanPref._FloorList.floorSelectionChange)
                this.selectedSeats(PelbevanPref._FloorList);
        }
        private void OnRestActiveSeatFlyout(SingleTable _temp)
        {

            // A reserved table is unreserved and the seat selection rebuilt, with no flyout.
            if (_temp != null && _temp.isReserved)
            {

                _temp.OpenFlyout = false;
                _temp.isReserved = false;

                // Hold the view while the seat selection is rebuilt.
                using (UI.HoldView())
                    this.selectedSeats(PelbevanPref._FloorList);

                inputchenge();
                return;
            }


            // Joining is offered only when the bill has lines or tables, the tile is not reserved,
            // and multi-table selection is off.
            bool showOffer = (Data.Count > 0 || this.Orderx.BookingTables.Count > 0)
                && !_temp.isReserved && !UI.allowMultipleTableSelection;
            // Free table with an offer: the flyout toggles, and joining is allowed if CanJoinBill
            // agrees.
            if (showOffer && !_temp.OrderNo.Any())
            {
                _temp.OfferAddToOrder = CanJoinBill(_temp);
                _temp.OpenFlyout = !_temp.OpenFlyout;
                return;
            }

            if (_temp.OrderNo.Any())
            {
                _temp.OfferAddToOrder = showOffer && CanJoinBill(_temp);
                _temp.OpenFlyout = !_temp.OpenFlyout;
            }
            else
            {
                // Free table with no offer: isReserved was already false here, so this marks the
                // table reserved.
                if (_temp.isReserved)
                    _temp.isReserved = false;
                else
                    _temp.isReserved = true;

            }



            // Example: an empty bill and a free table give showOffer false, the table reserved,
            // the flyout closed, and the seat selection rebuilt.
            if (!_temp.OpenFlyout)
            {
                this.selectedSeats(PelbevanPref._FloorList);
                _temp.OpenFlyout = false;
            }

        }

        private async Task OnTableServiceAction(SingleTable? _temp, string action)
        {
            if (_temp == null || string.IsNullOrEmpty(action)) return;
            _temp.OpenFlyout = false;
            // Applies the action to the table's key, built from floor and table ids, for the
            // logged-in user, or for empty strings when there is no login.
            var (ts, err) = await TableServiceHelper.ApplyAsync(
                TableServiceHelper.TableKey(_temp.FloorId.ToString(), _temp.TableId),
                action,
                TableServiceHelper.TableServicePowers.All,
                PelbevanPref._runtime?.LoginData?.userId ?? "",
                PelbevanPref._runtime?.loginUserName ?? "");
            // On error the alert is shown and the tile keeps its old service status.
            if (err != null) { MessageBox2.GetService().Alert(err, "", MessageType.Notification); return; }
            _temp.ServiceStatus = ts?.Status ?? "";
            _temp.ServiceSince = ts?.Since;
            _temp.ServiceByName = ts?.ByName ?? "";
        }
    }
}

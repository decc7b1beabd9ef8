/*
 * Supplies the supplier, payment-wallet, draft and save logic of a purchase entry view model.
 * Typing in SearchSupplier starts SearchList, which merges suppliers with invoice-enabled
 * customers into a popup list. Assigning SupplierX runs OnSupplierChanged, which copies the
 * supplier into tempData and invMore.PayX and loads its cached balance into the wallet fields.
 * SaveToDraft and LoadDraftedInventory write and read the whole view model as JSON in the settings
 * folder, one file per session. SaveInventory validates, builds one SQL batch, runs it, then
 * updates cached balances, stock availability and drafts before resetting for the next entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.DataModel;
using static ZendeRix.cs.MessageBox2;
using static ZendeRix.cs.PelbeVanItemHelper;
using static ZendeRix.Models.InventorySettings;
using static ZendeRix.Models.ProductMasterModel;
using Constants = ZendeRix.Constants;
using System.IO;
using ZendeRix.cs.Models;
using System.Threading.Tasks;
using global::ZendeRix.cs.Models.PaymentModel;
using static global::ZendeRix.Models.InvetoryModel;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        /// <summary>
        /// Returns true only when a supplier with a non-blank id is selected and the trimmed search
        /// text equals its Supplier or ShopName, ignoring case; for example " alpha " matches
        /// "Alpha". SearchList uses this to close the popup when the text is just the selected
        /// supplier's name written back by OnSupplierChanged.
        /// </summary>
        public bool IsSearchTextCommittedSupplier()
        {
            if (SupplierX == null || string.IsNullOrWhiteSpace(SupplierX.SupplierId))
                return false;
            var txt = (SearchSupplier ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(txt))
                return false;
            return string.Equals(txt, SupplierX.Supplier?.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(txt, SupplierX.ShopName?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The check compares references, so assigning the same object does nothing. Any other
        /// assignment, null included, runs OnSupplierChanged. The setter returns once that method
        /// reaches its first await, so the balance arrives after the setter has finished.
        /// </summary>
        public Models.SupplierModel.Supplier_model SupplierX
        {
            get { return _SupplierX; }
            set
            {
                if (_SupplierX == value) return;
                _SupplierX = value;
                OnSupplierChanged();
            }
        }
        /// <summary>
        /// OnSupplierChanged and OnSupplierCleared set this to false while they write
        /// SearchSupplier. SearchList rebuilds SupplierList only when it reads this as true.
        /// </summary>
        public bool AllowSearchSupplier
        {
            get => _AllowSearchSupplier;
            set
            {
                if (_AllowSearchSupplier == value)
                    return;
                _AllowSearchSupplier = value;
                OnPropertyChanged(nameof(AllowSearchSupplier));
            }
        }
        /// <summary>
        /// Each change, including a change to an empty string, raises the notification and then
        /// starts SearchList without waiting for it.
        /// </summary>
        public string SearchSupplier
        {
            get => _SearchSupplier;
            set
            {
                if (_SearchSupplier == value)
                    return;
                _SearchSupplier = value;
                OnPropertyChanged(nameof(SearchSupplier));
                SearchList();
            }
        }
        public bool IsSupplierExpanded
        {
            get
            {
                return _IsSupplierExpanded;
            }

            set
            {
                if (_IsSupplierExpanded == value)
                    return;
                _IsSupplierExpanded = value;
                OnPropertyChanged(nameof(IsSupplierExpanded));
            }
        }
        /// <summary>
        /// Shows or hides the supplier suggestion popup. SearchList opens it only when it finds
        /// results, and OnSupplierChanged closes it after a selection.
        /// </summary>
        public bool SupplierPopup
        {
            get
            {
                return _supplierPopup;
            }

            set
            {
                if (_supplierPopup == value)
                    return;
                _supplierPopup = value;
                OnPropertyChanged(nameof(SupplierPopup));
            }
        }
        /// <summary>
        /// A plain auto property that raises no notification itself, so SearchList raises
        /// PropertyChanged for it after each assignment.
        /// </summary>
        public IEnumerable<SupplierModel.Supplier_model> SupplierList { get; set; }
        public async void SearchList()
        {
            // The customer list is loaded before any early return, so even clearing the search
            // text triggers the load.
            await CrmStatic._customerList.LoadCustomer();
            if (string.IsNullOrEmpty(SearchSupplier))
                return;
            if (IsSearchTextCommittedSupplier())
            {
                SupplierPopup = false;
                OnPropertyChanged(nameof(SupplierPopup));
                return;
            }
            // Customers flagged allowInvd become supplier rows typed "Customer". Their name fills
            // both Supplier and ShopName, so the committed-text check can match either field.
            var result4 = CrmStatic._customerList.customer.Where(x => x.moredetails.cusmores.allowInvd == true)
            .Select(x => new SupplierModel.Supplier_model()
            {
                SupplierId = x.id,
                Supplier = x.Name,
                ShopName = x.Name,
                ShopAddress = x.address,
                SupplierMob = x.MobNo,
                GST = x.GSTIN,
                Type = "Customer"

            }).ToList();
            if (AllowSearchSupplier)
            {
                // Results come in three groups: suppliers whose name contains the text, sorted by
                // name; then matching customers, sorted; then suppliers matched only by mobile or
                // address. All matching goes through ToLower, so it ignores case.
                var supplierSearchResult1 = SupplierModel._SupplierList.Supplier.Where(x => x.Supplier.ToLower().Contains(SearchSupplier.ToLower())).OrderBy(x => x.Supplier).ToList();
                var supplierSearchResult2 = result4.Where(x => x.Supplier.ToLower().Contains(SearchSupplier.ToLower())).OrderBy(x => x.Supplier).ToList();
                // The third group excludes name matches, so a supplier found by name is not listed
                // twice. For example, searching "98" finds a supplier whose name lacks "98" but
                // whose mobile starts with it.
                var supplierSearchResult3 = SupplierModel._SupplierList.Supplier
            .Where(x => !x.Supplier.ToLower().Contains(SearchSupplier.ToLower()) && (x.SupplierMob?.ToLower().Contains(SearchSupplier.ToLower()) == true || x.ShopAddress?.ToLower().Contains(SearchSupplier.ToLower()) == true))
            .ToList();

                SupplierList = supplierSearchResult1.Concat(supplierSearchResult2).Concat(supplierSearchResult3).ToList();
                // The popup opens only when at least one row was found from any of the three
                // groups.
                SupplierPopup = SupplierList != null && SupplierList.Any();
                OnPropertyChanged(nameof(SupplierList));
                OnPropertyChanged(nameof(SupplierPopup));
            }
        }
        public InvetoryMore invMore
        {
            // The getter creates an empty InvetoryMore on first read, so code that reads invMore
            // never gets null, even after null is assigned. The setter notifies only when the
            // reference changes.
            get => _invMore ?? (_invMore = new InvetoryMore());
            set
            {
                if (_invMore == value)
                    return;
                _invMore = value;
                OnPropertyChanged(nameof(invMore));
            }
        }
        /// <summary>
        /// Lets callers raise the invMore notification after changing its inner state, which the
        /// setter alone would not report.
        /// </summary>
        public void OninvMoreChanged()
        {
            OnPropertyChanged(nameof(invMore));
        }
        public virtual async Task OnSupplierChanged()
        {
            OnPropertyChanged(nameof(SupplierX));
            OnPropertyChanged(nameof(SupplierSelected));
            OnPropertyChanged(nameof(CanEditSupplier));
            // The draft is saved before the null check, so clearing the supplier is also written
            // to the draft. SaveToDraft itself returns early in edit mode or when drafting is off.
            SaveToDraft();
            if (SupplierX == null)
            {
                invMore.PayX.Payee = "";
                return;
            }
            // Search is switched off while SearchSupplier takes the supplier name, and the finally
            // block turns it back on even if that assignment throws. The chained assignment also
            // stores the name in tempData.InvDataMore.Supplier.
            AllowSearchSupplier = false;
            try
            {
                this.tempData.InvDataMore.Supplier = SearchSupplier = SupplierX.Supplier;
            }
            finally
            {
                AllowSearchSupplier = true;
            }
            
            // The supplier id goes into both temp-data records and becomes the payment payee.
            // Wallet semantics turn on for supplier payments.
            this.tempData.InvDataMore.SupId = tempData.InventoryMore.suppId =  SupplierX.SupplierId;
            invMore.PayX.Payee = SupplierX.SupplierId;
            invMore.PayX.UseSupplierWalletSemantics = true;
            // A supplier without a GST number is treated as B2C; any non-empty GST makes it B2B.
            invMore.ShipmentX.SupTyp = string.IsNullOrEmpty(SupplierX.GST) ? "B2C" : "B2B";

            SupplierPopup = false;
            // AccBalLoading stays true while the cached net balance is read. SaveInventory skips
            // its wallet checks while this flag is set.
            SupplierX.AccBalLoading = true;
            try
            {
                var net = await PelbeVanAccountBalanceHelper.TryGetCachedStoredNetAsync(SupplierX.SupplierId);
                // A missing cached value counts as a balance of 0.
                var rawBal = net ?? 0;
                // SupplierX is checked again after the await because it may have been cleared
                // meanwhile. The wallet pay state is applied either way.
                if (SupplierX != null)
                {
                    SupplierX.AccBal = rawBal;
                    SupplierX.AccBalLoading = false;
                }
                ApplySupplierWalletPayState(rawBal);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Does nothing unless a supplier with an id is selected. Search is switched off first, so
        /// setting SupplierX to null (which runs OnSupplierChanged) and emptying SearchSupplier do
        /// not rebuild the list. Payment then returns to cash-only defaults, with no payee, no
        /// interstate shipping and no wallet semantics.
        /// </summary>
        public virtual void OnSupplierCleared()
        {
            if (SupplierX == null || string.IsNullOrEmpty(SupplierX.SupplierId))
                return;

            AllowSearchSupplier = false;
            SupplierX = null;
            SearchSupplier = "";
            invMore.ShipmentX.Interstate = false;
            invMore.PayX.Payee = "";
            invMore.PayX.UseSupplierWalletSemantics = false;
            invMore.PayX.DisposeX();
            invMore.PayX.XCash = true;
            AllowSearchSupplier = true;
        }

        /// <summary>
        /// Ensures <c>LoadedWalletOnInvoice</c> includes the wallet amount captured in <c>addPay</c>.
        /// </summary>
        public void EnsureLoadedWalletCapturedForEdit()
        {
            // Runs only in edit mode. It sums amt over addPay rows whose ccc equals "wallet" in
            // any case, then keeps the largest of LoadedWalletOnInvoice, TWallet and that sum. For
            // example, with loaded 0, TWallet 300 and wallet rows of 200 and 150, the result is
            // 350. SaveInventory calls this first, so wallet money already on the invoice counts
            // as loaded when the incremental wallet is worked out.
            if (!IsEdit || invMore?.PayX == null)
                return;
            var fromPay = invMore.PayX.addPay
                .Where(x => string.Equals(x.ccc, "wallet", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.amt);
            invMore.PayX.LoadedWalletOnInvoice = Math.Max(
                invMore.PayX.LoadedWalletOnInvoice,
                Math.Max(invMore.PayX.TWallet, fromPay));
        }

        /// <summary>
        /// Reads a fresh balance from the helper. AccBal is floored at zero for display, so -120
        /// shows as 0, while ApplySupplierWalletPayState still receives the raw -120. On failure
        /// only the loading flag is cleared.
        /// </summary>
        public async Task RefreshSupplierBalance()
        {
            if (SupplierX == null || string.IsNullOrEmpty(SupplierX.SupplierId))
                return;
            SupplierX.AccBalLoading = true;
            try
            {
                var rawStored = await PelbeVanAccountBalanceHelper.RefreshAndGetCachedBalanceAsync(SupplierX.SupplierId);
                if (SupplierX != null)
                {
                    SupplierX.AccBal = Math.Max(0, rawStored);
                    SupplierX.AccBalLoading = false;
                }
                ApplySupplierWalletPayState(rawStored);
            }
            catch (Exception)
            {
                SupplierX.AccBalLoading = false;
            }
        }

        /// <summary>
        /// Does nothing when invMore.PayX is null. The helper's spendable amount fills both
        /// spendableWallet and walletBalance, while AccBalance keeps the unadjusted ledger figure.
        /// </summary>
        private void ApplySupplierWalletPayState(double rawLedgerBalance)
        {
            if (invMore?.PayX == null)
                return;
            var spendable = PelbeVanInvoiceHelper.ComputeSpendableSupplierWallet(rawLedgerBalance);
            invMore.PayX.spendableWallet = spendable;
            invMore.PayX.walletBalance = spendable;
            invMore.PayX.AccBalance = rawLedgerBalance;
        }

        /// <summary>
        /// Derived from SupplierX and left out of drafts by JsonIgnore. It has no setter, so
        /// OnSupplierChanged raises its notification.
        /// </summary>
        [JsonIgnore]
        public bool SupplierSelected
        {
            get
            {
                if (SupplierX != null && !string.IsNullOrWhiteSpace(SupplierX.SupplierId))
                    return true;
                return false;
            }
        }
        [JsonIgnore]
        public bool CanEditSupplier
        {
            get
            {
                if (!SupplierSelected) return false;
                return SupplierX?.CanEdit == true;
            }
        }
        /// <summary>
        /// These public properties have no JsonIgnore, so they go into the JSON whenever
        /// SaveToDraft serializes the whole view model.
        /// </summary>
        public double PrevAdditional { get; set; }
        public double PrevShipment { get; set; }
        public double PrevRoundoff { get; set; }
        public double PrevDiscound { get; set; }
        public bool PrevTCS { get; set; }
        public double PrevTCSAmt { get; set; }
        public bool PrevTDS { get; set; }

        public double PrevTDSAmt { get; set; }

        /// <summary>
        /// Kept out of draft JSON by JsonIgnore.
        /// </summary>
        [JsonIgnore]
        public Action CloseSettings { get; set; }
        /// <summary>
        /// Does nothing when drafting is off or an invoice is being edited. With rows present, it
        /// writes the whole view model; with no rows, it removes any existing draft.
        /// </summary>
        public void SaveToDraft()
        {
            if (AllowDrafting == false) return;
            if(IsEdit) {  return;}
            if (this.Data != null && this.Data.Count > 0)
            {
                foreach (var d in this.Data)
                {
                    // These row flags are switched off before serializing, so the draft records
                    // them as off. This method does not switch them back on.
                    d.AllowCalcs = false;
                    d.AllowPredictPurchaseAmount = false;
                    d.SelectFromList = false;
                    // Rows whose item was never copied into TempSelectedItem get a shallow copy of
                    // Item, so the draft carries the selection in both fields.
                    if (d.TempSelectedItem == null && d.Item != null)
                    {
                        d.AssignTempSelectedItemSilent(d.Item.ShallowCopy(keepProps: true));
                    }
                }
                string json1 = JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);
                string baseFolder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
                if (!Directory.Exists(baseFolder))
                {
                    Directory.CreateDirectory(baseFolder);
                }
                // A timestamped name is created once per session and then reused, so later saves
                // overwrite the same file.
                string fileName = CurrentDraftFileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = "InventoryDraft_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json";
                    CurrentDraftFileName = fileName;
                }
                PelbeVanHelper2.GetService().ToFile(Path.Combine(baseFolder, fileName), json1);
            }
            else
            {
                DeleteDraft();
            }
        }

        /// <summary>Removes the draft file this session uses.</summary>
        public void ClearPersistedDraft()
        {
            // Unlike DeleteDraft, this ignores AllowDrafting and IsEdit. It clears
            // CurrentDraftFileName after deleting the file, so the next SaveToDraft creates a new
            // timestamped name. It returns without clearing the name when the settings folder does
            // not exist.
            var fileName = CurrentDraftFileName;
            if (string.IsNullOrEmpty(fileName))
                return;
            string baseFolder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!Directory.Exists(baseFolder))
                return;
            string p = Path.Combine(baseFolder, fileName);
            if (File.Exists(p))
                File.Delete(p);
            CurrentDraftFileName = null;
        }
        public void DeleteDraft()
        {
            // Uses the same guards as SaveToDraft before removing the session's draft file.
            if (AllowDrafting == false) return;
            if(IsEdit) { return; }
            ClearPersistedDraft();
        }

        /// <summary>
        /// Rows marked as updates are never badged as new. Other rows lose the new badge when their
        /// Item or TempSelectedItem has a uidx. Rows with neither keep the IsNewItem value read
        /// from the draft.
        /// </summary>
        private static void RestoreNewUpdateBadgeFlags(InventoryData row)
        {
            if (row == null)
                return;
            if (row.IsUpdateItem)
            {
                row.IsNewItem = false;
                return;
            }

            var uid = row.Item?.uidx ?? row.TempSelectedItem?.uidx ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(uid))
                row.IsNewItem = false;
        }

        public void LoadDraftedInventory()
        {
            if (AllowDrafting == false) return;
            if(IsEdit)  { return; }
            // Without a session file name, the fixed name "InventoryDraft.json" is tried.
            var fileName = CurrentDraftFileName ?? "InventoryDraft.json";
            string baseFolder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();

            // Create the folder if it doesn't exist
            if (!Directory.Exists(baseFolder))
            {
                Directory.CreateDirectory(baseFolder);
            }

            string filePath = Path.Combine(baseFolder, fileName);
            if (File.Exists(filePath))
            {
                // A null result from deserializing falls back to a fresh view model, so the steps
                // below still run on an empty state.
                var x = JsonConvert.DeserializeObject<InventoryVM>(File.ReadAllText(filePath))?.ShallowCopy() ?? new InventoryVM();

                if (x?.Data != null)
                {
                    foreach (var d in x.Data)
                    {
                        d.SelectFromList = false;
                        d.AllowPredictPurchaseAmount = false;
                        d.AllowCalcs = false;
                        // Item and TempSelectedItem are each filled from the other when one is
                        // missing. A missing temp selection is filled only when the item has a
                        // non-blank name.
                        if (d.TempSelectedItem == null)
                        {
                            if (!string.IsNullOrWhiteSpace(d.Item?.Name))
                                d.AssignTempSelectedItemSilent(d.Item.ShallowCopy(keepProps: true));
                        }
                        else if (d.Item == null)
                        {
                            d.Item = d.TempSelectedItem.ShallowCopy(keepProps: true);
                        }

                        RestoreNewUpdateBadgeFlags(d);
                    }
                }
                // Each loaded row is given OnDataChanged as its callback, so edits to restored
                // rows reach this view model.
                this.Data = x.Data;
                if (this.Data != null)
                {
                    foreach (var d in this.Data)
                    {
                        d.DataChangedCallback = OnDataChanged;
                    }
                }
                // Assigning through the SupplierX setter runs OnSupplierChanged, which writes the
                // supplier into tempData and reloads its balance.
                this.SupplierX = x.SupplierX;
                // The settings go into the backing field directly, so their notification is raised
                // by hand below.
                _inventorySetting = x.InvSet;                
                invMore= x.invMore;
                // A restored draft always starts with toWallet switched off.
                invMore.PayX.toWallet = false;
                OnPropertyChanged(nameof(invMore));
                OnPropertyChanged(nameof(InvSet));
                OnDataChanged();
                tempData.Dispose();
            }

        }
        public async Task<bool> SaveInventory(bool print = false)
        {
            // A save already in progress makes further calls return false at once. The finally
            // block clears the flag on every exit, thrown exceptions included.
            if (_IsSaving)
                return false;
            _IsSaving = true;
            try
            {
            bool success = false;
            string sql = "";
            EnsureLoadedWalletCapturedForEdit();
            if (Data.Count == 0)
            {
                MessageBox2.GetService().Alert("Purchase list is empty!", "Empty list", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            // Counts rows whose item has an empty name and builds a message that agrees with the
            // count. One row gives "1 item ... has ... is"; three rows give "3 items ... have ...
            // are".
            if (Data.Any(x => string.IsNullOrEmpty(x.Item.Name)))
            {
                int x = Data.Where(x => string.IsNullOrEmpty(x.Item.Name)).Count();
                var msgBox = MessageBox2.GetService();
                msgBox.Alert($"{x} item{(x > 1 ? "s" : "")} in your inventory list {(x > 1 ? "have" : "has")} no item name or {(x > 1 ? "are" : "is")} not properly selected.", "Invalid Items.", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            if (SupplierSelected == false)
            {
                MessageBox2.GetService().Alert("Please select supplier!", "Supplier not selected.", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            if (!invMore.PayX.XCash && !invMore.PayX.XCard && !invMore.PayX.XDue && !invMore.PayX.XBank && !invMore.PayX.XUPI && !invMore.PayX.XPart && !invMore.PayX.XWallet && !invMore.PayX.XPart)
            {
                MessageBox2.GetService().Alert("Select any payment method!", "Payment method", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            // The shortfall check blocks saving only when cash, bank, part or wallet is chosen.
            // For example, with a total of 1000 and 600 paid by cash, the save is refused; with
            // only card or UPI chosen, it goes ahead.
            if (invMore.PayX.TPaid + invMore.PayX.TDue < invMore.Total)
            {
                if (invMore.PayX.XCash || invMore.PayX.XBank || invMore.PayX.XPart || invMore.PayX.XWallet || invMore.PayX.XPart)
                {
                    MessageBox2.GetService().Alert("Paid amount is less than invoice total", "Paid amount is insufficient", Constants.MessageType.Notification);
                    _IsSaving = false;
                    return false;
                }
            }
            if (invMore.PayX.XBank == true && invMore.PayX.PaymentMethod == "")
            {
                MessageBox2.GetService().Alert("Please select any payment method", "Payment method was null", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            // A bank name is required only once a payment method has been chosen; the check above
            // handles an empty method.
            if (invMore.PayX.XBank == true && invMore.PayX.BankName == "" && invMore.PayX.PaymentMethod != "")
            {
                MessageBox2.GetService().Alert("Please select any Bank", "Bank was null", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            // Wallet limits are checked only for the wallet amount beyond what was already loaded,
            // and only once the balance has finished loading. For example, an incremental 500
            // against a spendable 450 is refused, and any spendable amount at or below zero
            // refuses wallet payment entirely.
            var incrementalWallet = PelbeVanInvoiceHelper.IncrementalWalletForValidation(
                invMore.PayX.TWallet,
                invMore.PayX.LoadedWalletOnInvoice,
                IsEdit);
            if (incrementalWallet > 0d && !SupplierX.AccBalLoading)
            {
                if (invMore.PayX.spendableWallet <= 0d)
                {
                    MessageBox2.GetService().Alert("Wallet balance is negative. You cannot pay using wallet.", "Insufficient Balance", Constants.MessageType.Notification);
                    _IsSaving = false;
                    return false;
                }
                if (PelbeVanInvoiceHelper.IsRoundedGreater(incrementalWallet, invMore.PayX.spendableWallet))
                {
                    MessageBox2.GetService().Alert("Insufficient balance in wallet.", "Paid amount is insufficient", Constants.MessageType.Notification);
                    _IsSaving = false;
                    return false;
                }
            }
            #region Generating Items master
            // The item master is written first. If that fails, the method stops before any invoice
            // number is taken.
            bool itemsMasterSaved = await GenerateItemsSql();
            if (!itemsMasterSaved)
            {
                MessageBox2.GetService().ShowN("Failed to update items master", "Error", 2);
                _IsSaving = false;
                return false;
            }
            #endregion

            #region Generating Purchase Invoice
            string? invNo = "";
            int invId = 0;
            // A new invoice gets its id and number from the purchase-number helper for the current
            // mode. An existing invoice keeps its stored id and number.
            if (string.IsNullOrEmpty(invMore.InvId) || invMore.InvId == "")
                (invId, invNo) = await PelbeVanInventoryHelper.SetPurchaseNo(_purchaseMode);
            else
            {
                invId = ZendeRixHelper.ConvertToInt(invMore.InvId);
                invNo = invMore.InvNo;
            }

            // The SQL pieces are joined in this order (variants, batches, inventory rows, more
            // details, account transactions) and run as one batch below.
            sql += GenerateVariantSql($"{invId}");
            sql += GenerateBatchSql(invNo, "purchase");

            sql += await GenerateInventorySql(invId, invNo, _purchaseMode);
            sql += "\n" + GenerateMoreDetailsSql(invNo, IsEdit: false);
            // When the wallet is used, the supplier balance and wallet pay state are refreshed
            // before the account-transaction SQL is generated.
            if (invMore.PayX.TWallet>0)
            {
                if(!string.IsNullOrWhiteSpace(SupplierX?.SupplierId))
                {
                    await RefreshSupplierBalance() ;
                }
            }
            sql += "\n" + await GenerateAcctransactionSql(invNo, IsEdit: false);
            #endregion
            #region Inventory In Barcode

            // Barcode items are added when any row asks for stickers. This happens before the SQL
            // batch runs.
            if (Data.Any(x => x.InvDataMore.Sticker > 0))
                await PelbeVanInventoryHelper.AddBarcodeItem(this, invMore.BarcodeJson);
            #endregion
            // In edit mode, the old purchase total and account lines are read before the batch
            // overwrites them. A new invoice uses 0 and an empty list.
            double oldPurchaseTotal = IsEdit ? await PelbeVanAccountBalanceHelper.FetchInventoryPurchaseTotalAsync(invNo) : 0;
            var oldPurchaseTrx = IsEdit
                ? await PelbeVanAccountBalanceHelper.FetchPurchaseAcctransactionLinesAsync(invNo)
                : new List<PelbeVanAccountBalanceHelper.AccTranLineMeta>();
            if (await PelbeVanDb.MySQLWorkAsync(sql))
            {
                success = true;
                //Alert Notification
                MessageBox2.GetService().ShowS("Purchase Saved!", "", 2);
                await ReloadStockAvailable();
                // The cached balances first reverse the old lines (-1) and then apply the new ones
                // (+1). For a new invoice, only the new lines are applied.
                var newPurchaseTrx = await PelbeVanAccountBalanceHelper.FetchPurchaseAcctransactionLinesAsync(invNo);
                if (oldPurchaseTrx.Count > 0)
                    await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(oldPurchaseTrx, -1);
                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(newPurchaseTrx, 1);
                if (!string.IsNullOrWhiteSpace(SupplierX?.SupplierId))
                {
                    // The supplier's change is the difference between the new and old totals,
                    // reduced by wallet money up to that difference. For example, a total of 1000
                    // with TWallet 300 paid by wallet leaves 700. With TWallet 1200, the change is
                    // 0 and no update call is made.
                    double accountDeltaPurchase = invMore.Total - oldPurchaseTotal;
                    if (accountDeltaPurchase > 0 && invMore.PayX.TWallet > 0 &&
                        (invMore.PayX.XWallet || (invMore.PayX.XPart &&
                            (invMore.PayX.XWallet || !PelbeVanInvoiceHelper.IsRoundedGreater(accountDeltaPurchase, invMore.PayX.TPaid)))))
                    {
                        accountDeltaPurchase -= Math.Min(invMore.PayX.TWallet, accountDeltaPurchase);
                    }

                    if (accountDeltaPurchase != 0)
                        await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(SupplierX.SupplierId, 0d, accountDeltaPurchase, 0, 0);

                    // The cached balance is read again (a missing value counts as 0) and copied
                    // into SupplierX, the wallet pay state and the matching entry of the shared
                    // supplier list, so later searches show the new balance.
                    var rawNet = await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(SupplierX.SupplierId);
                    var netForPayModel = rawNet ?? 0;
                    SupplierX.AccBal = netForPayModel;
                    ApplySupplierWalletPayState(netForPayModel);
                    var matched = Models.SupplierModel._SupplierList
                        .Supplier
                        .FirstOrDefault(x => x.SupplierId == SupplierX.SupplierId);
                    if (matched != null)
                        matched.AccBal = netForPayModel;
                }
                if (print)
                {
                    await PrintBulid.PrintInventoryBill("Inventory", SettingsModel._PelbevanSet.BillPrinter1, "inventory",
                        invNo, false, false);
                }
                // Uses invNo captured earlier, so the log and print steps do not depend on the
                // reset below.
                InsertUserLogs(invNo, invMore.Total, _purchaseMode.ToString(), "inventory", _purchaseMode.ToString(), IsEdit);
             
                // Resets for the next entry: the state is disposed, a temporary purchase number is
                // taken, and drafting is switched on before DeleteDraft, which does nothing while
                // drafting is off.
                this.Dispose();
                invMore.InvNo = (await PelbeVanInventoryHelper.GetTempPurchaseNo(_purchaseMode)).Item2;
                AllowDrafting = true;
                DeleteDraft();
                LoadItems();
            }
            else
            {
                // A failed batch leaves all entered data in place, so the user can try again.
                success = false;
                MessageBox2.GetService().ShowN("Inventory Not Saved", "", 2);
            }
            _IsSaving = false;
            return success;
            }
            finally
            {
                _IsSaving = false;
            }
        }
        public async Task ReloadStockAvailable()
        {
            // Builds one stock-availability row per line, or per variant and per code, and sends
            // them after comparing them with PreviousStockAvailable.
            if(Data.Count==0) return;
            #region ReloadingStockAvailable
            List<StockAvailableModel> stavl = new List<StockAvailableModel>();
            foreach (var d in Data)
            {
                if (d.itemVariant.Variants.Any())
                {
                    foreach (var v in d.itemVariant.Variants)
                    {
                        // A multi-code variant with codes gives one row per code, each with
                        // stock-in 1 and variant id "idx✰code". Other variants book their Qty. A
                        // variant idx of 0 gives an empty variant id, and locations get the prefix
                        // "LC_".
                        if (v.MultiCode && v.CodeList.Any())
                        {
                            foreach (var item in v.CodeList)
                            {
                                stavl.Add(new StockAvailableModel()
                                {
                                    Variant_id = v.idx == 0 ? "" : $"{v.idx}✰{item.Code}",
                                    Stock_in = 1,
                                    Stock_out = 0,
                                    UID = d.Item.uidx,
                                    Batch_id = d.InvDataMore.Batch.BatchNo,
                                    Loc_id = string.IsNullOrEmpty(d.InvDataMore.LocationId) ? "" : "LC_" + d.InvDataMore.LocationId
                                });
                            }
                        }
                        else
                            stavl.Add(new StockAvailableModel()
                            {
                                Variant_id = v.idx == 0 ? "" : $"{v.idx}",
                                Stock_in = v.Qty,
                                Stock_out = 0,
                                UID = d.Item.uidx,
                                Batch_id = d.InvDataMore.Batch.BatchNo,
                                Loc_id = string.IsNullOrEmpty(d.InvDataMore.LocationId) ? "" : "LC_" + d.InvDataMore.LocationId
                            });

                    }
                }
                else
                {
                    // The mode decides the direction. Purchase and inter-branch purchase book
                    // stock in, credit note and damage book stock out, and stock adjustment
                    // follows the sign of the quantity. For example, an adjustment of -5 gives in
                    // 0 and out -5, and any other mode gives 0 for both.
                    double inStock = (_purchaseMode == Constants.PurchaseMode.Purchase || _purchaseMode == Constants.PurchaseMode.InterBranchPurchase || (_purchaseMode == Constants.PurchaseMode.StockAdjustment && d.TotalQtyWithFree > 0)) ? d.TotalQtyWithFree : 0;
                    double outStock = (_purchaseMode == Constants.PurchaseMode.CreditNote || _purchaseMode == Constants.PurchaseMode.Damage || (_purchaseMode == Constants.PurchaseMode.StockAdjustment && d.TotalQtyWithFree < 0)) ? d.TotalQtyWithFree : 0;
                    stavl.Add(new StockAvailableModel()
                    {
                        UID = d.Item.uidx,
                        Loc_id = string.IsNullOrEmpty(d.InvDataMore.LocationId) ? "" : "LC_" + d.InvDataMore.LocationId,

                        Stock_in = inStock,
                        Stock_out = outStock,
                        Variant_id = d.InvDataMore.VIdx == 0 ? "" : d.InvDataMore.VIdx + "",
                        Batch_id = d.InvDataMore.Batch.BatchNo

                    });
                }
            }

            // The new rows are compared with PreviousStockAvailable before UpdateStockAvailable
            // sends them.
            stavl = ComparePrevStockAvailable(PreviousStockAvailable, stavl);
            await UpdateStockAvailable(stavl);

            #endregion
        }


    }

}

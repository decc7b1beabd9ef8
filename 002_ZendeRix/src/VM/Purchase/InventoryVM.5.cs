/*
 * Handles supplier search and selection, spreading invoice-level charges over cart lines, loading
 * a goods receipt into a purchase, and saving drafts. SearchList merges active suppliers and
 * eligible customers into one deduplicated popup list. OnSupplierChanged copies the chosen
 * supplier into tempData and invMore.PayX, then loads its ledger balance into the wallet fields.
 * The invMore accessors set TotalsChangedCallback, so a change in totals recomputes each line's
 * CostAdjust through the two allocation helpers. SaveToDraft writes the whole view model to a JSON
 * file; LoadDraftedInventory reads it back, repairs row flags and temporary UIDs, and rehooks
 * callbacks.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.SupplierModel;
using ZendeRix.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM:ObservableObject
    {
        /// <summary>
        /// Customers are reloaded on every call, before the text is checked. An empty
        /// SearchSupplier leaves the list and the popup unchanged.
        /// </summary>
        public async void SearchList()
        {
            await CrmStatic._customerList.LoadCustomer();
            if (!string.IsNullOrEmpty(SearchSupplier))
            {
                // When the text matches a selection that is already committed, the popup is closed
                // and no list is built.
                if (IsSearchTextCommittedSupplier())
                {
                    SupplierPopup = false;
                    OnPropertyChanged(nameof(SupplierPopup));
                    return;
                }

                // Customers that are not "Disabled" and have allowInvd set are turned into
                // Supplier_model entries with Type "Customer", so they can be picked like
                // suppliers.
                var cust = CrmStatic._customerList.customer.Where(x => x.status != "Disabled" && x.moredetails.cusmores.allowInvd).Select(x => new Supplier_model
                {
                    SupplierId = x.id,
                    Supplier = x.Name,
                    ShopName = x.Name,
                    ShopAddress = x.address,
                    SupplierMob = x.MobNo,
                    GST = x.GSTIN,
                    Type = "Customer"
                }).ToList();
                // AllowSearchSupplier is turned off while code writes SearchSupplier, for example
                // in OnSupplierChanged, so no list is rebuilt then.
                if (AllowSearchSupplier)
                {
                    // Both sides are lowercased, so the match ignores case; only active suppliers
                    // are kept.
                    var supname = SupplierModel._SupplierList.Supplier.Where(x => x.IsActive && x.Supplier.ToLower().Contains(SearchSupplier.ToLower())).OrderBy(x => x.Supplier).ToList();
                    var custname = cust.Where(x => !string.IsNullOrEmpty(x.Supplier) && x.Supplier.ToLower().Contains(SearchSupplier.ToLower())).OrderBy(x => x.Supplier).ToList();
                    // This list keeps entries where the name, mobile or address contains the
                    // search text.
                    var nameOnly = SupplierModel._SupplierList.Supplier.Where(x => x.IsActive && ((x.Supplier?.ToLower().Contains(SearchSupplier.ToLower()) ?? false) || (x.SupplierMob?.ToLower().Contains(SearchSupplier.ToLower()) ?? false) || (x.ShopAddress?.ToLower().Contains(SearchSupplier.ToLower()) ?? false))).ToList();

                    // Order matters: name-matched suppliers come first, then customers, then the
                    // wider name, mobile or address matches. Later duplicates are dropped below.
                    var merged = supname.Concat(custname).Concat(nameOnly);

                    // The key is id plus name, compared without case. For example, "S1|Acme" and
                    // "s1|ACME" collapse into one group. GroupBy keeps groups in first-seen order,
                    // and First() keeps the earliest entry.
                    SupplierList = merged.GroupBy(
                                            x => x.SupplierId + "|" + x.Supplier,
                                            StringComparer.OrdinalIgnoreCase
                                        )
                                         .Select(g => g.First())
                                         .ToList();

                    // The popup opens only when at least one entry matched.
                    SupplierPopup = SupplierList != null && SupplierList.Any();

                    OnPropertyChanged(nameof(SupplierList));
                    OnPropertyChanged(nameof(SupplierPopup));
                }
            }
        }
        /// <summary>
        /// The getter creates and hooks an instance on first read, so callers never see null. The
        /// setter does nothing for the same reference. Otherwise it rehooks callbacks and raises
        /// every dependent notification.
        /// </summary>
        public InvetoryMore invMore
        {
            get
            {
                // A fresh instance must be hooked here, or totals changes would not reach the cart
                // costs.
                if (_invMore == null) { _invMore = new InvetoryMore(); EnsureInvMoreHooks(); }
                return _invMore;
            }
            set
            {
                if (ReferenceEquals(_invMore, value)) return;
                _invMore = value;
                EnsureInvMoreHooks();
                OnPropertyChanged(nameof(invMore));
                NotifyFx();
                OnPropertyChanged(nameof(ShowStockOnGrn));
                OnPropertyChanged(nameof(IsFromGrn));
            }
        }

        /// <summary>
        /// Compares PrevMode with "goodsreceipt" without regard to case; a null PrevMode yields
        /// false.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsFromGrn => string.Equals(invMore?.PrevMode, "goodsreceipt", StringComparison.OrdinalIgnoreCase);

        /// <summary>True on a plain purchase that does not come from a goods receipt.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool ShowStockOnGrn => IsPlainPurchase && !IsFromGrn;

        /// <summary>Offer the "Load from Goods Receipt" picker on a plain purchase.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool ShowLoadFromGrn => IsPlainPurchase && !IsEdit;

        /// <summary>
        /// A PurchaseOrderVM never counts as a plain purchase, even when its mode is Purchase.
        /// </summary>
        private bool IsPlainPurchase => _purchaseMode == Constants.PurchaseMode.Purchase && !(this is PurchaseOrderVM);

        /// <summary>Loads the picked goods receipt into this purchase.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public IAsyncCommand LoadFromGrnCommand => new RelayCommandAsync(async p =>
        {
            // The parameter is cast with "as", so anything that is not a GrnPickItem becomes null,
            // and the load returns at once.
            await LoadFromGrnAsync(p as GrnPickItem);
        });

        private async Task LoadFromGrnAsync(GrnPickItem pick)
        {
            if (pick == null) return;

            // With an empty cart the flag starts false and the load goes ahead without asking.
            // With rows present it stays true, and so aborts the load, unless the user answers
            // Yes.
            bool NotReplacing = Data.Count > 0;
            if (NotReplacing)
            {
                // Loading a GRN REPLACES the cart -- confirm before losing entries.
                NotReplacing = await MessageBox2.GetService().ShowMD("Replace the items in this purchase with Goods Receipt " + pick.InvNo + "?", "Load Goods Receipt", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None, false, "", "", "") != Constants.MessageBoxResult.Yes;
            }
            if (NotReplacing) return;

            // The helper receives this view model and fills it from the goods receipt with the
            // given number.
            await PelbeVanInventoryHelper.LoadGrnIntoPurchaseAsync(this, pick.InvNo);
        }

        [Newtonsoft.Json.JsonIgnore]
        public BillPaymentMethods InvPayMethods => PelbevanPref._orgRules.InvPay;

        /// <summary>
        /// Rehooks callbacks and raises notifications after invMore has changed in place, without
        /// going through the setter. Unlike the setter, it does not call NotifyFx.
        /// </summary>
        public void OninvMoreChanged()
        {
            EnsureInvMoreHooks();
            OnPropertyChanged(nameof(invMore));
            OnPropertyChanged(nameof(ShowStockOnGrn));
            OnPropertyChanged(nameof(IsFromGrn));
        }
        private void EnsureInvMoreHooks()
        {
            if (_invMore == null) return;
            // The callback is assigned, not added, so calling this again never stacks handlers.
            _invMore.TotalsChangedCallback = ApplyPaymentExtrasToCartCosts;
            HookFxInvMore(_invMore);
        }
        /// <summary>
        /// Splits <paramref name="amount"/> across lines proportional to each line's (non-negative) value;
        /// the rounding remainder goes to the last line.
        /// <paramref name="dest"/> must hold at least <paramref name="values"/>.Count entries.
        /// </summary>
        private static void AllocateByLineValue(IList<double> values, double amount, double[] dest)
        {
            int n = values.Count;
            // If dest is too short, it returns without clearing dest.
            if (n == 0 || dest == null || dest.Length < n) return;
            Array.Clear(dest, 0, n);
            if (Math.Abs(amount) < 1e-12) return;

            double sum = 0;
            // Negative entries are written back as 0 into the caller's list, not only counted as
            // 0.
            for (int i = 0; i < n; i++) { if (values[i] < 0) values[i] = 0; sum += values[i]; }
            // When every value is zero, nothing is spread and dest stays all zero.
            if (sum <= 1e-12) return;

            // A positive amount is capped per line. For example, values [10, 10] with 50 give 10
            // and 10, so only 20 of the 50 is spread. A negative amount is floored to 0 on every
            // line, so it spreads nothing.
            bool allowCapNonNeg = amount > 0;
            double remaining = amount;
            for (int i = 0; i < n; i++)
            {
                double part = (i == n - 1) ? remaining : Math.Round(amount * (values[i] / sum), 6);
                if (allowCapNonNeg && part > values[i]) part = values[i]; // keep e.g. discounts <= line value
                if (part < 0) part = 0;
                dest[i] = part;
                remaining -= part;
            }
        }     

        /// <summary>
        /// Splits <paramref name="amount"/> proportional by line value, else by total qty, else equally;
        /// the rounding remainder goes to the last line.
        /// </summary>
        private static void AllocateExtrasByLineValue(IList<double> values, IList<double> qtys, double amount, double[] dest)
        {
            // Unlike AllocateByLineValue, this has no length check: dest and qtys must hold at
            // least values.Count entries. Negative amounts are spread as they are.
            int n = values.Count;
            Array.Clear(dest, 0, n);
            if (n == 0 || Math.Abs(amount) < 1e-12) return;

            double sumVal = values.Sum(v => Math.Max(0, v));
            double sumQty = qtys.Sum(q => Math.Max(0, q));
            double remaining = amount;
            for (int i = 0; i < n; i++)
            {
                // Weights fall back in turn. With all values zero and qtys [2, 6], amount 8 gives
                // 2 and 6. With nothing usable, three lines sharing 10 get 3.333333, 3.333333 and
                // then the remainder 3.333334.
                double w = sumVal > 1e-12 ? Math.Max(0, values[i]) / sumVal
                         : sumQty > 1e-12 ? Math.Max(0, qtys[i]) / sumQty
                         : 1.0 / n;
                double part = (i == n - 1) ? remaining : Math.Round(amount * w, 6);
                dest[i] = part;
                remaining -= part;
            }
        }
        /// <summary>
        /// The flag blocks re-entry while the costs are written; finally clears it even if a step
        /// throws. An empty cart does nothing.
        /// </summary>
        private void ApplyPaymentExtrasToCartCosts()
        {
            if (_applyingPaymentExtras || Data == null || Data.Count == 0) return;
            _applyingPaymentExtras = true;
            try
            {
                int n = Data.Count;
                var values = new double[n];
                var qtys = new double[n];
                for (int i = 0; i < n; i++)
                {
                    var d = Data[i];
                    // Line value is the discounted unit price times the quantity including free
                    // units, floored at zero.
                    values[i] = Math.Max(0, d.PriceAfterDiscPerUnit * d.TotalQtyWithFree);
                    // When the total quantity is about zero, LeastQty is used, so the per-unit
                    // division below still has a divisor.
                    qtys[i] = d.TotalQtyWithFree > 1e-9 ? d.TotalQtyWithFree : d.LeastQty;
                }

                var alloc = new double[n];
                // The invoice discount is spread by line value and capped at each line's value.
                AllocateByLineValue(values, invMore.Discound, alloc);

                // The net extras are additional + shipment + roundoff, plus TCS when it is on,
                // minus TDS when it is on. The result can be negative.
                double netAmount = invMore.Additional + invMore.Shipment + invMore.Roundoff
                                 + (invMore.TCS ? invMore.TCSAmt : 0) - (invMore.TDS ? invMore.TDSAmt : 0);
                var allocatedAmount = new double[n];
                AllocateExtrasByLineValue(values, qtys, netAmount, allocatedAmount);

                for (int i = 0; i < n; i++)
                {
                    var item = Data[i];
                    double qty = qtys[i];
                    // CostAdjust is a per-unit figure. For example, an extras share of 30, a
                    // discount share of 10 and qty 4 give 5. A zero quantity gives 0.
                    double cost = qty > 1e-9 ? (allocatedAmount[i] - alloc[i]) / qty : 0;
                    item.CostAdjust = cost;
                }
            }
            finally { _applyingPaymentExtras = false; }
        }
        /// <summary>
        /// The draft is saved first. A null selection only clears the payee; the popup is then left
        /// as it was.
        /// </summary>
        public virtual async Task OnSupplierChanged()
        {
            OnPropertyChanged(nameof(SupplierX));
            OnPropertyChanged(nameof(SupplierSelected));
            OnPropertyChanged(nameof(CanEditSupplier));
            SaveToDraft();

            if (SupplierX == null)
            {
                invMore.PayX.Payee = "";
                return;
            }
            else
            {
                // Search is suppressed while SearchSupplier is set from code; finally turns it
                // back on even if the assignment throws.
                AllowSearchSupplier = false;
                try
                {
                    tempData.InvDataMore.Supplier = SearchSupplier = SupplierX.Supplier;
                }
                finally { AllowSearchSupplier = true; }
                tempData.InvDataMore.SupId = tempData.InventoryMore.suppId = SupplierX.SupplierId;
                invMore.PayX.Payee = SupplierX.SupplierId;
                invMore.PayX.UseSupplierWalletSemantics = true;
                // A supplier with a GST number is treated as B2B, and one without as B2C.
                invMore.ShipmentX.SupTyp = string.IsNullOrEmpty(SupplierX.GST) ? "B2C" : "B2B";
                DefaultFxFromSupplierAsync();
            }

            // Popup may be user-closed; either way selection is done.
            SupplierPopup = false;

            SupplierX.AccBalLoading = true;

            try
            {
                // A missing cached balance counts as 0.
                double net = await PelbeVanAccountBalanceHelper.TryGetCachedStoredNetAsync(SupplierX.SupplierId, "", "") ?? 0;

                // SupplierX is checked again because it may have been cleared during the await.
                if (SupplierX != null)
                {
                    SupplierX.AccBal = net;
                    SupplierX.AccBalLoading = false;
                }

                // The raw net goes to the wallet state as it is. Unlike RefreshSupplierBalance,
                // AccBal is not clamped at zero here.
                ApplySupplierWalletPayState(net);
            }
            catch (Exception)
            {
            }
        }
        public virtual void OnSupplierCleared()
        {
            // Does nothing unless a supplier with an id is selected.
            if (SupplierX == null || string.IsNullOrEmpty(SupplierX.SupplierId)) return;
            AllowSearchSupplier = false;
            // Clear everything assigned to that supplier
            SupplierX = null;
            SearchSupplier = "";
            invMore.ShipmentX.Interstate = false;
            invMore.PayX.Payee = "";
            invMore.PayX.UseSupplierWalletSemantics = false;
            // Payment goes back to cash-only once the supplier's wallet no longer applies.
            invMore.PayX.DisposeX();
            invMore.PayX.XCash = true;
            AllowSearchSupplier = true;
        }

        /// <summary>Editing: records the wallet amount already on the invoice in LoadedWalletOnInvoice.</summary>
        public void EnsureLoadedWalletCapturedForEdit()
        {
            // Applies only when editing.
            if (!IsEdit || invMore?.PayX == null) return;
            var pay = invMore.PayX;
            // Sums the amounts of the addPay entries whose ccc is "wallet", without regard to
            // case.
            double walletOnInvoice = pay.addPay.Where(x => string.Equals(x.ccc, "wallet", StringComparison.OrdinalIgnoreCase)).Sum(x => x.amt);
            // The captured value only grows. For example, a previous 0, TWallet 50 and wallet
            // lines of 80 give 80.
            pay.LoadedWalletOnInvoice = Math.Max(pay.LoadedWalletOnInvoice, Math.Max(pay.TWallet, walletOnInvoice));
        }
        /// <summary>Refreshes the supplier's ledger balance and recomputes the spendable wallet.</summary>
        public async Task RefreshSupplierBalance()
        {
            if (SupplierX == null || string.IsNullOrEmpty(SupplierX.SupplierId)) return;
            SupplierX.AccBalLoading = true;
            try
            {
                // Forces a refresh rather than reading the cache as OnSupplierChanged does.
                double rawLedger = await PelbeVanAccountBalanceHelper.RefreshAndGetCachedBalanceAsync(
                    SupplierX.SupplierId,
                    "",
                    "",
                    false);
                if (SupplierX != null)
                {
                    // The displayed balance is floored at zero, while the pay state below gets the
                    // raw ledger.
                    SupplierX.AccBal = Math.Max(0, rawLedger);
                    SupplierX.AccBalLoading = false;
                }
                ApplySupplierWalletPayState(rawLedger);
            }
            catch (Exception) { SupplierX.AccBalLoading = false; }
        }
        private void ApplySupplierWalletPayState(double rawLedgerBalance)
        {
            if (invMore?.PayX == null) return;
            var pay = invMore.PayX;
            // The same spendable figure fills both wallet fields; the raw ledger is kept in
            // AccBalance.
            double spendable = PelbeVanInvoiceHelper.ComputeSpendableSupplierWallet(rawLedgerBalance);
            pay.spendableWallet = spendable;
            pay.walletBalance = spendable;
            pay.AccBalance = rawLedgerBalance;
        }

        [Newtonsoft.Json.JsonIgnore]
        public bool SupplierSelected => SupplierX != null && !string.IsNullOrWhiteSpace(SupplierX.SupplierId);
        [Newtonsoft.Json.JsonIgnore]
        public bool CanEditSupplier => SupplierSelected && (SupplierX?.CanEdit ?? false);
        /// <summary>
        /// These auto-properties have no JsonIgnore, so they are written into drafts with the view
        /// model.
        /// </summary>
        public double PrevAdditional { get; set; }
        public double PrevShipment { get; set; }
        public double PrevRoundoff { get; set; }
        public double PrevDiscound { get; set; }
        public bool PrevTCS { get; set; }
        public double PrevTCSAmt { get; set; }
        public bool PrevTDS { get; set; }
        public double PrevTDSAmt { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Action CloseSettings { get; set; }

        public void SaveToDraft()
        {
            // No draft is written while drafting is off or while an existing invoice is being
            // edited.
            if (!AllowDrafting||IsEdit) return;

            if ((Data != null) && (Data.Count > 0))
            {
                // Freeze row calcs before the draft is written.
                foreach (var draftRow in Data)
                {
                    // Rows stay frozen after saving; this method does not turn calculations back
                    // on.
                    draftRow.AllowCalcs = false;
                    draftRow.AllowPredictPurchaseAmount = false;
                    draftRow.SelectFromList = false;
                    // Fills TempSelectedItem from a shallow copy of Item, so the draft stores the
                    // selection.
                    if (draftRow.TempSelectedItem == null && draftRow.Item != null)
                        draftRow.AssignTempSelectedItemSilent(draftRow.Item.ShallowCopy(true));
                }

                // The whole view model is serialized; members marked JsonIgnore are left out.
                var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);
                var folder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
                if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);

                var fileName = CurrentDraftFileName;
                // The timestamped name is made once and then reused, so later saves overwrite the
                // same file.
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = $"InventoryDraft_{System.DateTime.Now:yyyyMMdd_HHmmss}.json";
                    CurrentDraftFileName = fileName;
                }
                PelbeVanHelper2.GetService().ToFile(System.IO.Path.Combine(folder, fileName), jsonString);
            }
            else
            {
                // An empty cart removes the draft instead of saving an empty one.
                DeleteDraft();
            }
        }

        /// <summary>Removes the persisted draft JSON file.</summary>
        public void ClearPersistedDraft()
        {
            // Unlike DeleteDraft, this ignores AllowDrafting and IsEdit. If the folder is missing,
            // it returns with the file name still set.
            var fileName = CurrentDraftFileName;
            if (string.IsNullOrEmpty(fileName)) return;
            var folder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!System.IO.Directory.Exists(folder))
                return;
            var path = System.IO.Path.Combine(folder, fileName);
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
            // Clearing the name makes the next save start a new timestamped file.
            CurrentDraftFileName = null;
        }

        public void DeleteDraft()
        {
            if (!AllowDrafting||IsEdit) return;
            ClearPersistedDraft();
        }

        /// <summary>
        /// Derives <see cref="InventoryData.IsNewItem"/> of a restored row from its persisted item.
        /// </summary>
        private static void RestoreNewUpdateBadgeFlags(InventoryData row)
        {
            // Rules in order: an update row is never new; a temporary UID in either item makes it
            // new; an edited item with a uidx is not new. Otherwise the deserialized value stands.
            if (row == null) return;
            if (row.IsUpdateItem)
            {
                row.IsNewItem = false;
                return;
            }

            if ((row.Item?.IsTempUID ?? false) || (row.TempSelectedItem?.IsTempUID ?? false))
            {
                row.IsNewItem = true;
                return;
            }

            if ((row.Item?.IsEdit ?? false) && !string.IsNullOrWhiteSpace(row.Item.uidx))
                row.IsNewItem = false;
        }

        /// <summary>
        /// Gives new cart lines whose item UID is empty or duplicated a fresh UID above the highest one in the cart.
        /// </summary>
        private static void DeduplicateTempUidsInCart(IList<InventoryData> data)
        {
            // The first pass finds the highest numeric UID in the cart after the prefix and suffix
            // are stripped. For example, UIDs 3 and 5 give maxNum 5.
            if (data == null || data.Count == 0) return;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int maxNum = 0;
            foreach (var o in data)
            {
                string uid = o.Item?.uidx ?? o.TempSelectedItem?.uidx ?? "";
                if (!string.IsNullOrWhiteSpace(uid) &&
                    int.TryParse(ZendeRixHelper.RemoveInvoiceNoPrefixSuffix(Constants.VoucherRefMode.itemuid, uid), out var n))
                {
                    if (n > maxNum) maxNum = n;
                }
            }

            foreach (var o in data)
            {
                if (o.Item == null) continue;
                // Committed rows keep their UIDs and reserve them, so later new rows cannot reuse
                // them.
                if (!o.Item.IsTempUID && !o.IsNewItem)
                {
                    if (!string.IsNullOrWhiteSpace(o.Item.uidx))
                        seen.Add(o.Item.uidx);
                    continue;
                }

                string u = o.Item.uidx ?? "";
                // With maxNum 5 and two new rows both holding UID 5, the first keeps it and the
                // second gets 6.
                if (string.IsNullOrWhiteSpace(u) || !seen.Add(u))
                {
                    maxNum++;
                    string nu = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.itemuid, maxNum.ToString());
                    // Moves on until the formatted UID is not already taken.
                    while (!seen.Add(nu))
                    {
                        maxNum++;
                        nu = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.itemuid, maxNum.ToString());
                    }

                    o.Item.UID = nu;
                    o.Item.IsTempUID = true;
                    o.IsNewItem = true;
                    // The selection copy is kept in step with Item.
                    if (o.TempSelectedItem != null)
                    {
                        o.TempSelectedItem.UID = nu;
                        o.TempSelectedItem.IsTempUID = true;
                    }
                }
            }
        }

        public void LoadDraftedInventory()
        {
            if (!AllowDrafting||IsEdit) return;

            // With no current draft name, the fixed file name is read.
            string fileName = CurrentDraftFileName ?? "InventoryDraft.json"; // Fallback to legacy file name
            var folder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);

            var filePath = System.IO.Path.Combine(PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), fileName);
            if (!System.IO.File.Exists(filePath))
            {
                return;
            }
            string jsonString = System.IO.File.ReadAllText(filePath);
            // If deserialization yields null, ShallowCopy is skipped and an empty InventoryVM is
            // used.
            var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<InventoryVM>(jsonString);

            var copy = obj?.ShallowCopy() ?? new InventoryVM();

            if (copy?.Data != null)
            {
                foreach (var row in copy.Data)
                {
                    row.SelectFromList = false;
                    row.AllowPredictPurchaseAmount = false;
                    row.AllowCalcs = false;
                    // Item and TempSelectedItem are mirrored, so that either one can rebuild the
                    // other.
                    if (row.TempSelectedItem == null && !string.IsNullOrWhiteSpace(row.Item?.Name))
                        row.AssignTempSelectedItemSilent(row.Item.ShallowCopy(true));
                    else if (row.Item == null && row.TempSelectedItem != null)
                        row.Item = row.TempSelectedItem.ShallowCopy(true);
                    RestoreNewUpdateBadgeFlags(row);
                }
                // Runs after the badge flags are set, because deduplication reads IsNewItem.
                DeduplicateTempUidsInCart(copy.Data);
            }


            Data = copy.Data;
            if (Data != null)
            {
                // Each restored row is pointed at this instance's OnDataChanged.
                foreach (var row in Data)
                    row.DataChangedCallback = OnDataChanged;
            }


            SupplierX = copy.SupplierX;
            // The draft's settings replace the shared static InvetoryModel._inventorySetting.
            InvetoryModel._inventorySetting = copy.InvSet;
            // The setter rehooks callbacks. A null invMore from the draft is replaced by a fresh
            // one on the next read, so the next line does not see null.
            invMore = copy.invMore;
            invMore.PayX.toWallet = false;
            OnPropertyChanged(nameof(invMore));
            OnPropertyChanged(nameof(InvSet));

            // Totals are recomputed for the restored rows, and the temporary data is disposed
            // last.
            OnDataChanged();
            tempData.Dispose();
        }
    }
}

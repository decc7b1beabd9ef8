/*
 * Backs the item master screen with tax-rate choices, item-type UI flags, rental slab commands,
 * name auto-translation, bulk-edit cascades, HSN lookup and barcode lookup. Most value setters
 * return early when the value is unchanged, then call a matching On…Changed method that pushes the
 * value into the shared working objects ItemTemp, codeAdvSingle, SCatTemp and TempMultiPrice. That
 * way one edit reaches every place the value is stored. ShowHideUI must run UI_Dispose, then its
 * switch, then UI_Refresh, because the flag properties raise no notifications themselves.
 * SearchBarcode and the HSN search call web helpers and copy their results into ItemTemp only
 * where the item still lacks a value, or through the normal setters.
 */
using System;
using System.Collections.Generic;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.Models.ClearTax;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.TranslatorLanguageMd;

namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Builds the sorted list of distinct tax percentages offered for selection: zero, every
        /// nonzero sales VAT used by an item, every nonzero purchase tax not already listed, and
        /// the default tax percent. Example: VATs {5, 0, 12}, purchase taxes {18, 5} and default 12
        /// give [0, 5, 12, 18].
        /// </summary>
        private static List<double> LoadAllTaxTypes()
        {
            // Zero is seeded first so it is always offered, even when no item uses it; the later
            // "!= 0" checks keep it from being added twice.
            var taxes = new List<double> { 0.0 };
            foreach (var tax in ItemsModel._itemList.ItemList.DistinctBy(x => x.VAT).Select(x => x.VAT))
            {
                if (tax != 0)
                    taxes.Add(tax);
            }
            // Purchase taxes need the Contains check because the same rate may already have come
            // in as a sales VAT.
            foreach (var taxP in ItemsModel._itemList.ItemList.DistinctBy(x => x.moredetails.PurchaseTax).Select(x => x.moredetails.PurchaseTax))
            {
                if (taxP != 0 && !taxes.Contains(taxP))
                    taxes.Add(taxP);
            }
            // The configured default rate is always offered, even when no saved item uses it yet.
            if (!taxes.Contains(PelbevanPref._govRules.DefaultTaxPercent))
                taxes.Add(PelbevanPref._govRules.DefaultTaxPercent);
            
            // The list is sorted ascending so the rates appear in numeric order whatever order the
            // items were read in.
            taxes.Sort();
            return taxes;
        }

        /// <summary>
        /// Resets every section flag to its default first, so a flag hidden for an earlier item
        /// type does not stay hidden after the type changes. Item types not named in the switch
        /// keep all defaults.
        /// </summary>
        private void ShowHideUI(ItemsType enumItemType)
        {
            UI_Dispose();
            switch (enumItemType)
            {
                case ItemsType.goods:
                    UI_Material = false;
                    break;
                // Service and OutsideService share one case and hide every stock-related section.
                case ItemsType.service:
                case ItemsType.OutsideService:
                    UI_Stock = false;
                    UI_Child = false;
                    UI_Variant = false;
                    UI_Material = false;
                    UI_BPrice = false;
                    UI_Dimension = false;
                    break;
                // Subscription and Rental are the only types that turn their opt-in panels on;
                // UI_Dispose leaves both off.
                case ItemsType.Subscription:
                    UI_Subscription = true;
                    UI_Stock = false;
                    UI_Dimension = false;
                    break;
                case ItemsType.Rental:
                    UI_Rental = true;
                    UI_Material = false;
                    break;
                case ItemsType.SpareParts:
                    UI_Material = false;
                    break;
                case ItemsType.OnDemandProduct:
                    UI_Stock = false;
                    break;
                case ItemsType.package:
                    UI_Material = false;
                    UI_Stock = false;
                    UI_Dimension = false;
                    break;
            }
            UI_Refresh();
        }
        /// <summary>
        /// Sets the default visibility: every section shown except the subscription and rental
        /// panels. It raises no notifications, so callers must follow it with UI_Refresh.
        /// </summary>
        private void UI_Dispose()
        {
            //ALL
            UI_Stock = true;
            UI_Child = true;
            UI_Variant = true;
            UI_Material = true;
            UI_BPrice = true;
            UI_Subscription = false;
            UI_Rental = false;
            UI_Dimension = true;
        }

        /// <summary>
        /// The UI_ flags are plain auto-properties that do not notify on set, so this explicit
        /// notification is what makes bindings pick up the values chosen in ShowHideUI.
        /// </summary>
        private void UI_Refresh()
        {
            OnPropertyChanged(nameof(UI_Stock));
            OnPropertyChanged(nameof(UI_Child));
            OnPropertyChanged(nameof(UI_Variant));
            OnPropertyChanged(nameof(UI_Material));
            OnPropertyChanged(nameof(UI_BPrice));
            OnPropertyChanged(nameof(UI_Subscription));
            OnPropertyChanged(nameof(UI_Rental));
            OnPropertyChanged(nameof(UI_Dimension));
        }

        public bool UI_Variant { get; set; }
        public bool UI_Subscription { get; set; }
        public bool UI_Rental { get; set; }
        /// <summary>
        /// Each channel flag is read straight from the settings on every get, with no change
        /// notification of its own.
        /// </summary>
        public bool UI_WA => SettingsModel._PelbevanSet.WhatsappSale;
        public bool UI_Zomato => SettingsModel._PelbevanSet.ecom.Zomato;
        public bool UI_Swiggy => SettingsModel._PelbevanSet.ecom.Swiggy;
        public bool UI_Ecwid => SettingsModel._PelbevanSet.ecom.ecwid.Ecwid;
        public bool UI_Valtero => SettingsModel._PelbevanSet.ecom.valtero.valtero;
        public bool UI_Woo => SettingsModel._PelbevanSet.ecom.woocom.Woo;
        public bool UI_Nordatia => SettingsModel._PelbevanSet.ecom.nordatia.Nordatia;
        public bool UI_Evdavex => SettingsModel._PelbevanSet.ecom.EvdavexEnable;
        public bool UI_Shopify => SettingsModel._PelbevanSet.ecom.shopify.Enable;
        public bool UI_Galnorio => SettingsModel._PelbevanSet.ecom.galnorio.Enable;
        /// <summary>
        /// True when at least one sales channel is enabled. The else-if chain stops at the first
        /// enabled channel, so count is only ever 0 or 1, which is enough because only count &gt; 0
        /// is returned.
        /// </summary>
        public bool UI_Ecom
        {
            get
            {
                int count=0;
                if (UI_WA) { count++; } 
                else if (UI_Zomato) { count++; } 
                else if (UI_Swiggy) { count++; } 
                else if (UI_Ecwid) { count++; } 
                else if (UI_Valtero) { count++; } 
                else if (UI_Woo) { count++; } 
                else if (UI_Nordatia) { count++; } 
                else if (UI_Evdavex) { count++; } 
                else if (UI_Shopify) { count++; } 
                else if (UI_Galnorio) { count++; } 
                return count>0;
            }
        }
        public bool UI_IsPOS => SettingsModel._PelbevanSet.PosM;
        
        //----   COMMANDS -----

        public ICommand AddRentalSlabCommand
        {
            get
            {
                // A new RelayCommand is built on every get. It does nothing when the item has no
                // rent model.
                return new RelayCommand(_ =>
                {
                    if (ItemTemp?.moredetails?.Rent == null) return;
                    var rentModel = ItemTemp.moredetails.Rent;
                    var defSlab = rentModel.GetDefaultSlab();
                    // When no slab is marked default, the new slab becomes the default, so the
                    // first slab added to an empty list is always the default.
                    bool hasDef = rentModel.Slabs.Any(s => s.IsDefault);
                    // Each value comes from the default slab when there is one, otherwise from the
                    // rent model's own fields; the penalty mode falls back to "Fixed" when both
                    // are null.
                    rentModel.Slabs.Add(new RentalSlab
                    {
                        IsDefault = !hasDef,
                        Period = defSlab?.Period ?? rentModel.DefaultPeriod,
                        MinUnits = 1,
                        MaxUnits = 0, // Open-ended
                        TaxPercent = defSlab?.TaxPercent ?? rentModel.TaxPercent,
                        RatePerUnit = defSlab?.RatePerUnit ?? rentModel.DefaultRate,
                        SecurityDeposit = defSlab?.SecurityDeposit ?? rentModel.SecurityDeposit,
                        MinimumAmount = defSlab?.MinimumAmount ?? rentModel.MinimumAmount,
                        ExceedPenaltyMode = defSlab?.ExceedPenaltyMode ?? rentModel.ExceedPenaltyMode ?? "Fixed",
                        ExceedPenaltyAmount = defSlab?.ExceedPenaltyAmount ?? rentModel.ExceedPenaltyAmount,
                    });
                });
            }
        }
        public ICommand RemoveRentalSlabCommand
        {
            get
            {
                // The slab to remove arrives as the command parameter; any parameter that is not a
                // RentalSlab is ignored.
                return new RelayCommand(p =>
                {
                    if (ItemTemp?.moredetails?.Rent?.Slabs == null) return;
                    if (p is RentalSlab slab)
                        ItemTemp.moredetails.Rent.Slabs.Remove(slab);
                });
            }
        }
        /// <summary>
        /// A change is saved to the general settings at once through OnAutoTranslateChanged.
        /// </summary>
        public string ItemTranslateLang
        {
            get { return _itemTranslateLang; }
            set {
                if (_itemTranslateLang == value) return;
                _itemTranslateLang = value;
                OnAutoTranslateChanged();
            }
        }

        /// <summary>
        /// Rebuilt on every read. It keeps only languages with a non-blank GCode and sorts them by
        /// Lang.
        /// </summary>
        public List<TranslatorLanguagesSingle> TranslateLanguages =>
            Languages
                .Where(x => !string.IsNullOrWhiteSpace(x.GCode))
                .OrderBy(x => x.Lang)
                .ToList();
        public bool AutoTranslate
        {
            get => _autoTranslate;
            set
            {
                if (_autoTranslate == value) return;
                _autoTranslate = value;
                OnAutoTranslateChanged();
            }
        }
        /// <summary>
        /// Both properties are notified and both are written and saved whichever one changed, so
        /// the stored pair always matches the current state. Every change causes a settings save.
        /// </summary>
        private void OnAutoTranslateChanged()
        {
            OnPropertyChanged(nameof(ItemTranslateLang));
            OnPropertyChanged(nameof(AutoTranslate));
            SettingsModel._PelbevanSet.ItemTranslateLang = ItemTranslateLang;
            SettingsModel._PelbevanSet.ItemAutoTranslate = AutoTranslate;
            PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        }
        /// <summary>
        /// The name becomes codeAdvSingle.BaseName. When a ChildMode is set, UpdateQtyChange
        /// recomputes the child entry; otherwise the name is copied into codeAdvSingle.Name
        /// directly.
        /// </summary>
        public string ItemName
        {
            get { return _itemName; }
            set
            {
                if (_itemName == value) return;
                _itemName = value;
                codeAdvSingle.BaseName = value;
                if (!string.IsNullOrEmpty(codeAdvSingle.ChildMode) )
                {   
                    codeAdvSingle.UpdateQtyChange();
                }
                else  
                {
                    codeAdvSingle.Name = value; 
                }
                // Not awaited: ItemTemp.Name and the notification are updated before the setter
                // returns, and the translated alias arrives later.
                TranslateItemName();
            }
        }
        private async Task TranslateItemName()
        {
            ItemTemp.Name = _itemName;
            OnPropertyChanged(nameof(ItemName));
            // Translation runs only when canTranslate and AutoTranslate are both true and a target
            // language is chosen.
            if(!canTranslate) return;
            if (!AutoTranslate) return;
            if(string.IsNullOrEmpty(ItemTranslateLang)) return;
            // An emptied name clears the translated nick instead of calling the translator.
            if (string.IsNullOrEmpty(ItemName))
            {
                ItemTemp.moredetails.StockDetails.nick = "";
                return;
            }
            
            // The source language is always "en". The chained assignment stores the same result in
            // both the stock nick and codeAdvSingle.Alias.
            codeAdvSingle.Alias = (ItemTemp.moredetails.StockDetails.nick = await PelbeVanHelper1.TranslateText(ItemName, "en", ItemTranslateLang));
        }

        /// <summary>
        /// Clears suppressChangeTracking so later edits are tracked again.
        /// </summary>
        public void EnableChangeTracking()
        {
            suppressChangeTracking = false;
        }

        /// <summary>
        /// Every Apply…Cascade method below sets this flag to mark the row as edited.
        /// </summary>
        public bool IsBulkEdit
        {
            get => _isBulkEdit;
            set
            {
                if (_isBulkEdit == value) return;
                _isBulkEdit = value;
                OnPropertyChanged(nameof(IsBulkEdit));
            }
        }

        public bool IsBulkChangeItem
        {
            get => _isBulkChangeItem;
            set
            {
                if (_isBulkChangeItem == value) return;
                _isBulkChangeItem = value;
                OnPropertyChanged(nameof(IsBulkChangeItem));
            }
        }

        public bool IsNewBulkEntryRow
        {
            get => _isNewBulkEntryRow;
            set
            {
                if (_isNewBulkEntryRow == value) return;
                _isNewBulkEntryRow = value;
                OnPropertyChanged(nameof(IsNewBulkEntryRow));
            }
        }

        public bool IsNewlyAddedItem
        {
            get => _isNewlyAddedItem;
            set
            {
                if (_isNewlyAddedItem == value) return;
                _isNewlyAddedItem = value;
                OnPropertyChanged(nameof(IsNewlyAddedItem));
            }
        }

        public bool IsRowDetailsExpanded
        {
            get => _isRowDetailsExpanded;
            set
            {
                if (_isRowDetailsExpanded == value) return;
                _isRowDetailsExpanded = value;
                OnPropertyChanged(nameof(IsRowDetailsExpanded));
            }
        }

        /// <summary>
        /// JsonIgnore keeps the host reference out of Newtonsoft serialization of this view model.
        /// </summary>
        [JsonIgnore]
        public BulkItemEditVM BulkEditHost { get; set; }

        /// <summary>
        ///  Suppresses the bulk cascade until <see cref="EndBulkCascade"/> is called.
        /// </summary>
        internal void BeginBulkCascade() => _suppressBulkCascade = true;

        /// <summary>
        ///  Re-enables the bulk cascade.
        /// </summary>
        internal void EndBulkCascade() => _suppressBulkCascade = false;

        /// <summary>
        /// Writes ItemTemp.Quantityin directly instead of going through the Quantityin setter, so
        /// codeAdvSingle.qtyin is not touched. A null value is stored as an empty string.
        /// </summary>
        internal void ApplyBulkQuantityInCascade(string value)
        {
            ItemTemp.Quantityin = value ?? string.Empty;
            OnPropertyChanged(nameof(BulkQuantityIn));
            IsBulkEdit = true;
        }
        /// <summary>
        /// Assigns the backing field rather than the BulkSupplierX property, then raises that
        /// property's change. A null supplier clears the supplier name to empty.
        /// </summary>
        internal void ApplyBulkSupplierCascade(ZendeRix.Models.SupplierModel.Supplier_model supplier)
        {
            _bulkSupplierX = supplier;
            ItemTemp.Supplier = supplier?.Supplier ?? string.Empty;
            OnPropertyChanged(nameof(BulkSupplierX));
            IsBulkEdit = true;
        }
        /// <summary>
        /// Main and sub are cleared only when the category really changes, compared
        /// case-insensitively, because they belong to the old category. Example: "Dairy" to "dairy"
        /// keeps them, while "Dairy" to "Bakery" clears both. A null dept counts as an empty
        /// category.
        /// </summary>
        internal void ApplyBulkCategoryCascade(DepartmentModelSingle dept)
        {
            var prevCategory = ItemTemp.Category;
            ItemTemp.ApplyBulkCategorySelection(dept);
            if (!string.Equals(prevCategory, dept?.Category ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                ItemTemp.ApplyBulkMainSelection(null);
                ItemTemp.ApplyBulkSubSelection(null);
            }
            NotifyBulkCategoryBindingsChanged();
            IsBulkEdit = true;
        }
        /// <summary>
        /// Follows the same rule one level down: a changed main clears only the sub.
        /// </summary>
        internal void ApplyBulkMainCascade(CategorySingleModel main)
        {
            var prevMain = ItemTemp.main;
            ItemTemp.ApplyBulkMainSelection(main);
            // Clears this row's sub only when the main actually changed.
            if (!string.Equals(prevMain, main?.Main ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                ItemTemp.ApplyBulkSubSelection(null);
            }
            NotifyBulkCategoryBindingsChanged();
            IsBulkEdit = true;
        }
        internal void ApplyBulkSubCascade(SubCategorySingleModel sub)
        {
            // No cascade target — sub is the leaf combo.
            ItemTemp.ApplyBulkSubSelection(sub);
            NotifyBulkCategoryBindingsChanged();
            IsBulkEdit = true;
        }
        /// <summary>
        /// Assigning SalesTax at the end goes through its setter. When the new value differs from
        /// the stored sales tax, this fans the rate out to the other working objects and possibly
        /// PurchaseTax; when it is equal, nothing further happens.
        /// </summary>
        internal void ApplyBulkVatCascade(double value)
        {
            ItemTemp.VAT = value;
            OnPropertyChanged(nameof(BulkVAT));
            NotifyBulkPricePropertiesChanged();
            IsBulkEdit = true;
            SalesTax = ItemTemp.VAT;

        }
        
        /// <summary>
        /// Works like ItemName but writes only codeAdvSingle.Name. Translation is again not
        /// awaited.
        /// </summary>
        public string ItemChildName
        {
            get { return _itemChildName; }
            set
            {
                if (_itemChildName == value) return;
                _itemChildName = value;
                TranslateItemChildName();
            }
        }
        private async Task TranslateItemChildName()
        {
            codeAdvSingle.Name = _itemChildName;
            OnPropertyChanged(nameof(ItemChildName));
            if(!canTranslate) return;
            if (!AutoTranslate) return;
            if(string.IsNullOrEmpty(ItemTranslateLang)) return;
            // Unlike ItemName, an empty child name leaves the existing alias unchanged.
            if(string.IsNullOrEmpty(ItemChildName)) return;
            codeAdvSingle.Alias = await PelbeVanHelper1.TranslateText(ItemChildName, "en", ItemTranslateLang);

        }
        public double MRP
        {
            get => _mrp;
            set
            {
                if (_mrp == value) return;
                _mrp = value;
                OnMRPChanged();
            }
        }

        /// <summary>
        /// The per-unit MRP is the total divided by codeAdvSingle.qty. Example: MRP 120 with qty 12
        /// gives 10. A qty of 0 gives Infinity, or NaN when MRP is also 0, because double division
        /// does not throw.
        /// </summary>
        private void OnMRPChanged()
        {
            OnPropertyChanged(nameof(MRP));
            ItemTemp.MRP = MRP;
            codeAdvSingle.mrp = MRP / codeAdvSingle.qty;
        }
        public double SalesTax
        {
            get => _salesTax;
            set
            {
                if (_salesTax == value) return;
                _salesTax = value;
                OnSalesTaxChanged();
            }
        }
        /// <summary>
        /// Pushes the rate into ItemTemp.VAT, SCatTemp.Vat, codeAdvSingle.tax and
        /// TempMultiPrice.Tax. When canChangePurchaseTax is true it also copies the rate to
        /// PurchaseTax, whose setter then runs OnPurchaseTaxChanged. RaiseAll runs last so
        /// ItemTemp's bindings see the final values.
        /// </summary>
        private void OnSalesTaxChanged()
        {
            OnPropertyChanged(nameof(SalesTax));
            ItemTemp.VAT = SalesTax;
            SCatTemp.Vat = SalesTax;
            codeAdvSingle.tax = SalesTax;
            TempMultiPrice.Tax = SalesTax;
            if (canChangePurchaseTax)
                PurchaseTax = SalesTax;
            ItemTemp.RaiseAll();
            OnPropertyChanged(nameof(ItemTemp));
        }
        public double PurchaseTax
        {
            get => _purchaseTax;
            set
            {
                if (_purchaseTax == value) return;
                _purchaseTax = value;
                OnPurchaseTaxChanged();
            }
        }
        private void OnPurchaseTaxChanged()
        {
            OnPropertyChanged(nameof(PurchaseTax));
            // When canChangePurchaseTax is true, the item is marked as having a separate purchase
            // tax before the rate is stored.
            if (!ItemTemp.moredetails.PurchaseTaxDiff  && canChangePurchaseTax)
                ItemTemp.moredetails.PurchaseTaxDiff = true;
            ItemTemp.moredetails.PurchaseTax = PurchaseTax;
            // After the purchase tax is stored, the buying-price, buying-price-with-tax and
            // cost-with-tax values are recalculated in this order.
            ItemTemp.OnBuyingPriceChanged();
            ItemTemp.OnBuyingPriceWtaxChanged();
            ItemTemp.OnCostWTaxChanged();
        }
        
        /// <summary>
        /// Picks a unit from the argument, then from ItemTemp, and uses "NOS" when both are blank.
        /// Writing the backing field and notifying directly forces a notification even when the
        /// unit has not changed, which the Quantityin setter would skip. A null ItemTemp or
        /// codeAdvSingle is skipped.
        /// </summary>
        public void NudgeQuantityinSelection(string qtyIn = null)
        {
            var uom = (qtyIn ?? ItemTemp?.Quantityin ?? "").Trim();
            if (string.IsNullOrEmpty(uom))
                uom = "NOS";
            RefreshAvailableUoMList();
            _quantityin = uom;
            if (ItemTemp != null)
                ItemTemp.Quantityin = uom;
            if (codeAdvSingle != null)
                codeAdvSingle.qtyin = uom;
            OnPropertyChanged(nameof(Quantityin));
        }

        public double CessPercent
        {
            get => _cessPercent;
            set
            {
                if (_cessPercent == value) return;
                _cessPercent = value;
                OnCessPercentChanged();
            }
        }

        /// <summary>
        /// Example: a CessPercent of 1.5 gives "CESS 1.5%".
        /// </summary>
        public string CessPercentageHead => $"CESS {CessPercent}%";
        private void OnCessPercentChanged()
        {
            OnPropertyChanged(nameof(CessPercent));
            OnPropertyChanged(nameof(CessPercentageHead));
            // The chained assignment gives all four targets the same cess. The VAT recalculation
            // runs afterwards so it uses the new value.
            codeAdvSingle.Cess = ItemTemp.moredetails.moreDetials.Cess = TempMultiPrice.Cess = SCatTemp.Cess = CessPercent;
            ItemTemp.OnVATChanged();
        }

        public string Quantityin
        {
            get => _quantityin;
            set
            {
                if (_quantityin == value) return;
                _quantityin = value;
                OnQuantityinChanged();
            }
        }

        private void OnQuantityinChanged()
        {
            OnPropertyChanged(nameof(Quantityin));
            // Keeps the item and codeAdvSingle on the same unit.
            ItemTemp.Quantityin = codeAdvSingle.qtyin = Quantityin;
        }

        public string HsnSearch
        {
            get => _hsnSearch;
            set
            {
                if (_hsnSearch == value) return;
                _hsnSearch = value;
                OnHsnSearchSearch();
            }
        }
        /// <summary>
        /// Runs from the setter without being awaited. The typed text is always copied into
        /// ItemTemp.NameAli, even when searching is disabled or the text is empty. The popup opens
        /// only when the search returns at least one hit; a null response or an empty list closes
        /// it.
        /// </summary>
        public async Task OnHsnSearchSearch()
        {
            OnPropertyChanged(nameof(HsnSearch));
            ItemTemp.NameAli = HsnSearch;
            if (!canHsnSearch) return;
            if (string.IsNullOrEmpty(HsnSearch)) return;
            HsnList = await ZendeRixHelper.RestPostClearTaxHsnSearch(HsnSearch);
            OnPropertyChanged(nameof(HsnList));
            if (HsnList != null && HsnList.resultsList != null && HsnList.resultsList.Any())
            {
                HsnSearchPopupOpen = true;
            }
            else HsnSearchPopupOpen = false;
        }
        
        public HsnModel.HsnModelResponse HsnList { get; set; }

        public bool HsnSearchPopupOpen
        {
            get => _hsnSearchPopupOpen;
            set
            {
                if (_hsnSearchPopupOpen == value) return;
                _hsnSearchPopupOpen = value;
                OnPropertyChanged(nameof(HsnSearchPopupOpen));
            }
        }

        public HsnModel.Hit SelectedHsn
        {
            get => _selectedHsn;
            set
            {
                // Compared by reference, so selecting an equal but different hit object still
                // counts as a change.
                if (ReferenceEquals(_selectedHsn, value)) return;
                _selectedHsn = value;
                OnHsnSelected();
            }
        }
        
        public void OnHsnSelected()
        {
            try
            {
                OnPropertyChanged(nameof(SelectedHsn));
                if (SelectedHsn == null) return;
                // This assignment goes through the HsnSearch setter, so it also updates NameAli
                // and, when canHsnSearch is true and the code differs from the text, starts
                // another search.
                HsnSearch = SelectedHsn.product_hsn_code;
                HsnSearchPopupOpen = false;

                // Hits that are not Indian fill only the code and leave the tax unchanged.
                if (!SelectedHsn.IsIndian) return;
                string rate = SelectedHsn.product_rate; // '1%'
                double sRate = 0.0;
                // "NIL" in any letter case means 0. A rate with "%" is parsed after the sign is
                // removed, for example "18%" gives 18. Any other text leaves the rate at 0.
                if (rate.ToUpper() == "NIL")
                    sRate = 0.0;
                else if (rate.Contains("%"))
                {
                    rate = rate.Replace("%", "");
                    sRate = ZendeRixHelper.ToDouble(rate);
                }
                // Goes through the SalesTax setter so the rate spreads to every working object.
                SalesTax = ItemTemp.VAT = sRate;
            }
            catch (Exception ex)
            {
                // Any failure while parsing or applying the hit is only logged as a debug message.
                MessageBox2.GetService().Debug(ex.Message, nameof(OnHsnSelected));
            }
        }

        /// <summary>
        /// _isBarcodeLoading makes a second call return at once while a lookup is running. The
        /// finally block clears the flag on every path, including exceptions.
        /// </summary>
        public async Task SearchBarcode()
        {
            if (_isBarcodeLoading) return;
            _isBarcodeLoading = true;
            try
            {
                if (string.IsNullOrEmpty(ItemTemp.code))
                {
                    _isBarcodeLoading = false;
                    return;
                }
                
                // The lookup uses the item's code. BarcodeDispose runs right after the result is
                // stored and before any of the null checks below.
                _barcodeSearchResult = await ZendeRixHelper.RestGetScanBotBarcode(ItemTemp.code);
                BarcodeDispose();

                if (_barcodeSearchResult == null)
                {
                    _isBarcodeLoading = false;
                    return;
                }

                if (_barcodeSearchResult.product == null)
                {
                    _isBarcodeLoading = false;
                    return;
                }
                if (string.IsNullOrEmpty(_barcodeSearchResult.product.name))
                {
                    _isBarcodeLoading = false;
                    return;
                }
                
                // The name and brand from the barcode are used only when the item's own value is
                // empty. Setting ItemName goes through its setter, so it can start
                // auto-translation.
                ItemName = !string.IsNullOrEmpty(ItemName) ?  ItemName:_barcodeSearchResult.product.name??"";
                ItemTemp.Brand = !string.IsNullOrEmpty(ItemTemp.Brand) ?  ItemTemp.Brand : _barcodeSearchResult.product.brand??"";
                
                // Up to three levels are read from the front of the category path; a missing level
                // becomes an empty string.
                if (_barcodeSearchResult.product.categoryPath.Any())
                {
                    string cat1 = _barcodeSearchResult.product.categoryPath.Count() >= 1 ? _barcodeSearchResult.product.categoryPath[0] : "";
                    string cat2 = _barcodeSearchResult.product.categoryPath.Count() >= 2 ? _barcodeSearchResult.product.categoryPath[1] : "";
                    string cat3 = _barcodeSearchResult.product.categoryPath.Count() >= 3 ? _barcodeSearchResult.product.categoryPath[2] : "";

                    // Missing category records are created only when the item has no category yet.
                    // A main is created only under cat1, and a sub only when the item's main is
                    // also empty.
                    if (!string.IsNullOrEmpty(cat1) && string.IsNullOrEmpty(ItemTemp.Category))
                    {
                        DepartmentModelSingle saveDep =
                            ItemsModel._itemCategory.DepartmentList.FirstOrDefault(x =>
                                x.Category.ToLower() == cat1.ToLower());
                        if (saveDep == null)
                        {
                                await new DepartmentModelSingle { Category = cat1 }.SaveCategory(false);
                        }
                        if (!string.IsNullOrEmpty(cat2) && string.IsNullOrEmpty(ItemTemp.main))
                        {
                            CategorySingleModel saveMain =
                                ItemsModel._itemCategory.CategoryList.FirstOrDefault(x =>
                                    x.Category.ToLower() == cat1.ToLower() && x.Main.ToLower() == cat2.ToLower());
                            if (saveMain == null)
                            {
                                    await new CategorySingleModel()
                                        { Category = cat1, Main = cat2 }.SaveMainCategory(false);
                            }

                            if (!string.IsNullOrEmpty(cat3) && string.IsNullOrEmpty(ItemTemp.sub))
                            {
                            SubCategorySingleModel saveSub =
                                    ItemsModel._itemCategory.SubCategoryList.FirstOrDefault(x =>
                                        x.Category.ToLower() == cat1.ToLower() && x.Main.ToLower() == cat2.ToLower() && x.Sub.ToLower() == cat3.ToLower());
                                if (saveSub == null)
                                {
                                    await new SubCategorySingleModel()
                                        { Category = cat1, Main = cat2, Sub = cat3 }.SaveSubCategory(false);
                                }
                            }
                        }

                        // Reloads the category lists so the selection lookups below can find
                        // entries that were just created.
                        await ItemsModel._itemCategory.LoadCategories();
                    }

                    // This selection runs even when the item already had a category, replacing it
                    // with the barcode's category when a matching entry exists.
                    if (!string.IsNullOrEmpty(cat1))
                    {
                        var foundDept = ItemsModel._itemCategory.DepartmentList.FirstOrDefault(x => string.Equals(x.Category, cat1, StringComparison.OrdinalIgnoreCase));
                        if (foundDept != null) SelectedDept = foundDept;
                    }

                    if (!string.IsNullOrEmpty(cat2))
                    {
                        var foundMain = ItemsModel._itemCategory.CategoryList.FirstOrDefault(x => string.Equals(x.Category, cat1, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Main, cat2, StringComparison.OrdinalIgnoreCase));
                        if (foundMain != null) SelectedMain = foundMain;
                    }

                    if (!string.IsNullOrEmpty(cat3))
                    {
                        var foundSub = ItemsModel._itemCategory.SubCategoryList.FirstOrDefault(x => string.Equals(x.Category, cat1, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Main, cat2, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Sub, cat3, StringComparison.OrdinalIgnoreCase));
                        if (foundSub != null) SelectedSub = foundSub;
                    }
                    
                    
                }

                // For each label, the first spec line that contains it is passed to its helper;
                // when no line matches, the helper receives null.
                if (_barcodeSearchResult.product.specs !=null && _barcodeSearchResult.product.specs.Any())
                {
                    var cSpecDimemnsions = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("Dimensions"));
                    SetDimentions(cSpecDimemnsions);
                    var sSpecWeigth = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("Gross weight"));
                    SetWeight(sSpecWeigth, "Gross weight");
                    var nSpecWeigth = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("Net weight"));
                    SetWeight(nSpecWeigth, "Net weight");
                    var hSpec = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("HS code"));
                    SetHSN(hSpec);
                }

                // An image URL is appended to the item's URL list, and the downloaded thumbnail's
                // file name is stored as the item image.
                var imageUrl = _barcodeSearchResult.product.imageUrl ?? "";
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    ItemTemp.moredetails.img.url.Add(imageUrl);
                    ItemTemp.moredetails.img.Fname = await PelbeVanItemHelper2.GetService().DownloadItemThumbnail(imageUrl);
                }

            }
            catch (Exception ex)
            {
                // Any exception from the lookup or the category saves is shown to the user instead
                // of being rethrown.
                MessageBox2.GetService().ShowE(ex.Message, nameof(SearchBarcode), 2);
            }
            finally
            {
                _isBarcodeLoading = false;
            }
        }
    }
}

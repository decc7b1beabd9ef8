/*
 * Holds part of the item-master view model's editing logic. Setters for tax, MRP, cess, name and
 * unit copy each new value into the edited item ItemTemp and into codeAdvSingle, SCatTemp or
 * TempMultiPrice, then raise change notifications so bound views refresh. Changing the item type
 * resets the section flags and hides the sections that type does not use. Bulk-edit cascades write
 * one field onto ItemTemp, clear the category levels below a changed department or main, and mark
 * the row as bulk-edited. Variant saving goes through BuildCentralVariantPayload, which returns
 * null unless the organisation rules and the item both opt into central sync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Google.Protobuf.WellKnownTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MySqlConnector;
using PdfSharp.Pdf;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Interface.ItemMaster;
using ZendeRix.interfaces;
using ZendeRix.Migrations.AppDB;
using ZendeRix.Models;
using ZendeRix.Models.Accounts;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.MarketPlaceModels;
using ZendeRix.Models.ReceiptsAndInvoice;
using ZendeRix.Models.SupplierModel;
using ZendeRix.Models.UserModels;
using ZendeRix.Utilities;
using ZendeRix.VM.Settings;
using SincZBase.Models;
using SincZBase.Services;
using Sinc_Teller_V2.Models.PurchaseT;
using Pelbevan.Models;
using Pelbevan.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM : INotifyPropertyChanged
    {
        private async Task SaveItemVariantToDB(string uid)
        {
            // Outside-service items never save variants, and an item with no moredetails has
            // nothing to save.
            if (ItemTemp?.moredetails == null) return;
            if (ItemTemp.porc == Constants.ItemsType.OutsideService) return;

            // The payload is built before the hasVariants check because both branches use it. It
            // is null when central sync is off, and then neither the delete nor the save below
            // runs.
            var payloadVariant = BuildCentralVariantPayload();

            if (ItemTemp.moredetails.hasVariants == 0)
            {
                // Only purge when we actually loaded the variant collection; otherwise an empty in-memory list
                // would wipe DB variants on a simple rename/stock-only save.
                if (_variantsLoadedFromDb && payloadVariant?.Rows != null && payloadVariant.Rows.Count > 0)
                {
                    await ZendeRix.cs.MasterControl.GetService().DeleteItemVariantsAsync(ItemTemp);
                }

                return;
            }

            // Reached only when hasVariants is non-zero. A null payload skips the save, so a
            // variant item not in central sync writes nothing here.
            if (payloadVariant != null)
            {
                await ZendeRix.cs.MasterControl.GetService().SaveItemVariantAsync(ItemTemp, payloadVariant);
            }
        }

        /// <summary>
        /// Builds the central variant payload for the selected item from the in-memory variant collection.
        /// Returns null unless the org enabled variant sharing and the item is added to central sync.
        /// </summary>
        public CentralSyncVariantPayload BuildCentralVariantPayload()
        {
            // Comparing with true treats missing organisation rules (null) the same as sharing
            // switched off.
            if (PelbevanPref._orgRules?.CentralSyncShareVariants != true) return null;
            if (ItemTemp?.moredetails == null) return null;
            if (!ItemTemp.moredetails.AddToCentralSync) return null;

            var variants = ItemTemp.moredetails.itemVariant?.Variants;
            // Empty in-memory list is only a valid sync payload after we loaded DB variants (user cleared all rows).
            if (!_variantsLoadedFromDb && (variants == null || variants.Count == 0))
                return null;

            // The helper gets the live Variants collection. The checks above mean that when it is
            // null or empty, variants were already loaded from the database.
            var payloadVariant = ZendeRix.cs.PelbeVanCentralSyncHelper.BuildVariantPayload(
                ItemTemp.moredetails.itemVariant?.Variants);
            // Every payload this method returns carries IsFullSet = true, marking it as the whole
            // variant set rather than a partial update.
            payloadVariant.IsFullSet = true;
            return payloadVariant;
        }

        /// <summary>
        /// Thin async wrapper that only awaits LoadStock for the given uid.
        /// </summary>
        public async Task LoadStockDetails(string uid)
        {
            await LoadStock(uid);

        }
       
        /// <summary>
        /// Recomputes ItemTemp.cost for on-demand products from their ingredient list. It does
        /// nothing for any other item type.
        /// </summary>
        public void OnDemandCostPrice()
        {
            List<double> totals = new List<double>();

            if (ItemTemp.porc == ZendeRix.Constants.ItemsType.OnDemandProduct)
            {
                foreach (var ingrediant in ItemTemp.moredetails.production.prePrd)
                {
                    // The ingredient is matched by uid against the global item list. When there is
                    // no match, the ingredient keeps the prices stored on it.
                    var item = ZendeRix.Models.ItemsModel._itemList.ItemList.Any(item => item.uidx == ingrediant.uid) ? ZendeRix.Models.ItemsModel._itemList.ItemList.Where(item => item.uidx == ingrediant.uid).First() : null;
                    if (item != null)
                    {

                        ingrediant.bp = item.BuyingPrice;
                        ingrediant.sp = item.SellingPrice;
                        // A zero master cost falls back to the buying price. Example: cost 0,
                        // BuyingPrice 5, qty 3 gives ingredient cost 5 and a line total of 15.
                        ingrediant.cost = item.cost == 0 ? item.BuyingPrice : item.cost;
                        // Production quantity is clamped to at least 1, so a zero or negative
                        // PrdQty is stored as 1 on every ingredient.
                        ingrediant.PrdQty = ItemTemp.moredetails.production.PrdQty <= 0 ? 1 : ItemTemp.moredetails.production.PrdQty;
                        var _total_cost = (ingrediant.cost == 0 ? ingrediant.bp : ingrediant.cost) * ingrediant.qty;

                        totals.Add(_total_cost);
                    }
                    else
                    {
                        ingrediant.PrdQty = ItemTemp.moredetails.production.PrdQty <= 0 ? 1 : ItemTemp.moredetails.production.PrdQty;
                        // An unmatched ingredient with no cost but a buying price takes the buying
                        // price as its cost. Its line total comes from its own TotalBp.
                        if (ingrediant.cost == 0 && ingrediant.bp != 0)
                            ingrediant.cost = ingrediant.bp;

                        totals.Add(ingrediant.TotalBp);

                    }
                    // Runs after the prices and PrdQty are written, so the ingredient's own change
                    // handling sees the updated values.
                    ingrediant.InputChange();
                }

                var additionalCost = ItemTemp.moredetails.production.AdditionalCost;
                ItemTemp.cost = totals.Sum() + additionalCost;
            }
        }

        /// <summary>
        /// Newtonsoft serialises this enum by name through StringEnumConverter, and DefaultValue
        /// marks goods as its default.
        /// </summary>
        [DefaultValue(Constants.ItemsType.goods)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Constants.ItemsType SelectedItemType
        {
            get { return _selectedItemType; }

            set
            {
                // Setting the same type again does nothing, so sections are not reset when the
                // value has not changed.
                if (_selectedItemType == value) return;
                _selectedItemType = value;
                ItemTypeChanged();
            }
        }

        void ItemTypeChanged()
        {
            // The notification is raised before the null check, so the selector updates even when
            // no item is loaded. The item's porc field and the section visibility change only when
            // there is an item.
            OnPropertyChanged(nameof(SelectedItemType));
            if (ItemTemp == null) return;
            ItemTemp.porc = SelectedItemType;
            ShowHideUI(SelectedItemType);
        }

        /// <summary>
        /// Builds the tax-rate choices: 0, every distinct non-zero sales VAT, every non-zero
        /// purchase tax not already listed, and the government default, sorted ascending. Example:
        /// VATs {0,5,12}, purchase taxes {5,18} and default 12 give [0,5,12,18].
        /// </summary>
        private static List<double> LoadAllTaxTypes()
        {
            var _taxlist = new List<double> { 0 };

            var _a = ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.VAT).Select(x => x.VAT);
            foreach (var item in _a)
                if (item != 0)
                    _taxlist.Add(item);

            var _b = ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.moredetails.PurchaseTax).Select(x => x.moredetails.PurchaseTax);
            foreach (var item in _b)
                if (item != 0 && !_taxlist.Contains(item))
                    _taxlist.Add(item);

            if (!_taxlist.Contains(PelbevanPref._govRules.DefaultTaxPercent))
                _taxlist.Add(PelbevanPref._govRules.DefaultTaxPercent);

            _taxlist.Sort();
            return _taxlist;
        }

        /// <summary>
        /// Resetting through UI_Dispose first stops flags left over from the previous type from
        /// carrying over. Types with no case here keep the default layout.
        /// </summary>
        private void ShowHideUI(Constants.ItemsType enumItemType)
        {
            UI_Dispose();
            switch (enumItemType)
            {
                case Constants.ItemsType.goods:
                    UI_Material = false;
                    break;
                case Constants.ItemsType.service:
                case Constants.ItemsType.OutsideService:
                    UI_Stock = false;
                    UI_Child = false;
                    UI_Variant = false;
                    UI_Material = false;
                    UI_BPrice = false;
                    UI_Dimension = false;
                    break;
                case Constants.ItemsType.Subscription:
                    UI_Subscription = true;
                    UI_Stock = false;
                    UI_Dimension = false;
                    break;
                case Constants.ItemsType.Rental:
                    UI_Rental = true;
                    UI_Material = false;
                    break;
                case Constants.ItemsType.SpareParts:
                    UI_Material = false;
                    break;
                case Constants.ItemsType.OnDemandProduct:
                    UI_Stock = false;
                    break;
                case Constants.ItemsType.package:
                    UI_Material = false;
                    UI_Stock = false;
                    UI_Dimension = false;
                    break;
            }
            // The UI_ flags are plain auto-properties, so the views only see these changes when
            // UI_Refresh raises the notifications.
            UI_Refresh();
        }

        /// <summary>
        /// Sets the default layout: the stock, child, variant, material, buying-price and dimension
        /// sections are shown, and the subscription and rental sections are hidden.
        /// </summary>
        private void UI_Dispose()
        {
            UI_Stock = true;
            UI_Child = true;
            UI_Variant = true;
            UI_Material = true;
            UI_BPrice = true;
            UI_Subscription = false;
            UI_Rental = false;
            UI_Dimension = true;
        }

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
        /// Begin sets the _suppressBulkCascade flag and End clears it, so only code run between the
        /// two calls sees it set.
        /// </summary>
        internal void BeginBulkCascade() => _suppressBulkCascade = true;
        internal void EndBulkCascade() => _suppressBulkCascade = false;

        internal void ApplyBulkQuantityInCascade(string value)
        {
            // A null unit is stored as an empty string.
            ItemTemp.Quantityin = value ?? string.Empty;
            OnPropertyChanged(nameof(BulkQuantityIn));
            IsBulkEdit = true;
        }

        internal void ApplyBulkSupplierCascade(ZendeRix.Models.SupplierModel.Supplier_model supplier)
        {
            _bulkSupplierX = supplier;
            // A null supplier clears the supplier name to an empty string and sets _bulkSupplierX
            // to null.
            ItemTemp.Supplier = supplier?.Supplier ?? string.Empty;
            OnPropertyChanged(nameof(BulkSupplierX));
            IsBulkEdit = true;
        }

        internal void ApplyBulkCategoryCascade(ZendeRix.Models.ItemsModel.DepartmentModelSingle dept)
        {
            var previousCategory = ItemTemp.Category;
            ItemTemp.ApplyBulkCategorySelection(dept);
            // Changing the department clears main and sub, because they belong to the old
            // department. The comparison ignores case, so "Food" to "food" keeps them.
            if (!string.Equals(previousCategory, dept?.Category ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                ItemTemp.ApplyBulkMainSelection(null);
                ItemTemp.ApplyBulkSubSelection(null);
            }

            NotifyBulkCategoryBindingsChanged();
            IsBulkEdit = true;
        }

        internal void ApplyBulkMainCascade(ZendeRix.Models.ItemsModel.CategorySingleModel main)
        {
            var previousMain = ItemTemp.main;
            ItemTemp.ApplyBulkMainSelection(main);
            // Changing the main category clears only the sub category. The department selection is
            // left as it is.
            if (!string.Equals(previousMain, main?.Main ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                ItemTemp.ApplyBulkSubSelection(null);
            NotifyBulkCategoryBindingsChanged();
            IsBulkEdit = true;
        }

        internal void ApplyBulkSubCascade(ZendeRix.Models.ItemsModel.SubCategorySingleModel sub)
        {
            ItemTemp.ApplyBulkSubSelection(sub);
            NotifyBulkCategoryBindingsChanged();
            IsBulkEdit = true;
        }

        internal void ApplyBulkVatCascade(double value)
        {
            ItemTemp.VAT = value;
            OnPropertyChanged(nameof(BulkVAT));
            NotifyBulkPricePropertiesChanged();
            IsBulkEdit = true;
            // Runs last and goes through the SalesTax setter, which copies the rate to SCatTemp,
            // codeAdvSingle and TempMultiPrice. If SalesTax already equals the new VAT, the setter
            // returns early and nothing else is updated.
            SalesTax = ItemTemp.VAT;
        }

      

        /// <summary>
        /// This flag and the ones below raise a notification only when the value actually changes.
        /// </summary>
        public bool IsBulkEdit
        {
            get { return _isBulkEdit; }
            set
            {
                if (_isBulkEdit == value) return;
                _isBulkEdit = value;
                OnPropertyChanged(nameof(IsBulkEdit));
            }
        }

        public bool IsBulkChangeItem
        {
            get { return _isBulkChangeItem; }
            set
            {
                if (_isBulkChangeItem == value) return;
                _isBulkChangeItem = value;
                OnPropertyChanged(nameof(IsBulkChangeItem));
            }
        }

        public bool IsNewBulkEntryRow
        {
            get { return _isNewBulkEntryRow; }
            set
            {
                if (_isNewBulkEntryRow == value) return;
                _isNewBulkEntryRow = value;
                OnPropertyChanged(nameof(IsNewBulkEntryRow));
            }
        }

        public bool IsNewlyAddedItem
        {
            get { return _isNewlyAddedItem; }
            set
            {
                if (_isNewlyAddedItem == value) return;
                _isNewlyAddedItem = value;
                OnPropertyChanged(nameof(IsNewlyAddedItem));
            }
        }

        public bool IsRowDetailsExpanded
        {
            get { return _isRowDetailsExpanded; }
            set
            {
                if (_isRowDetailsExpanded == value) return;
                _isRowDetailsExpanded = value;
                OnPropertyChanged(nameof(IsRowDetailsExpanded));
            }
        }

        [JsonIgnore]
        public BulkItemEditVM BulkEditHost { get; set; }

        /// <summary>
        /// These channel flags read the global settings on every get and raise no notification, so
        /// a view only picks up a settings change when it reads them again.
        /// </summary>
        public bool UI_WA
        {
            get
            {
                return SettingsModel._PelbevanSet.WhatsappSale;
            }

        }
        public bool UI_Zomato
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.Zomato;
            }

        }

          public bool UI_Swiggy
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.Swiggy;
            }

        }

         public bool UI_Ecwid
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.ecwid.Ecwid;
            }
        }

        public bool UI_Valtero
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.valtero.valtero;
            }
        }
        public bool UI_Woo
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.woocom.Woo;
            }
        }
         public bool UI_Nordatia
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.nordatia.Nordatia;
            }
        }

        public bool UI_Evdavex
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.EvdavexEnable;
            }
        }

        public bool UI_Shopify
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.shopify.Enable;
            }
        }

        public bool UI_Galnorio
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.galnorio.Enable;
            }
        }
       
        public bool UI_PelneNex
        {
            get
            {
                // This channel, and the three after it, also need IntegrationAccess to allow it,
                // besides being enabled in settings.
                return SettingsModel._PelbevanSet.ecom.pelneNex.Enable && IntegrationAccess.IsAllowed("pelnenex");
            }
        }

        public bool UI_HungerStation
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.hungerStation.Enable && IntegrationAccess.IsAllowed("hungerstation");
            }
        }

        public bool UI_Talabat
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.talabat.Enable && IntegrationAccess.IsAllowed("talabat");
            }
        }

        public bool UI_UberEats
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.uberEats.Enable && IntegrationAccess.IsAllowed("ubereats");
            }
        }

        public bool UI_Ecom
        {
            get
            {
                // The else-if chain stops at the first enabled channel, so c ends as 0 or 1. The
                // result is true when any one channel is enabled.
                int c = 0; //to check if all are false

                if(UI_WA)
                    c++;
                else if (UI_Zomato)
                    c++;
                else if (UI_Swiggy)
                    c++;
                else if(UI_Ecwid)
                    c++;
                else if(UI_Valtero)
                    c++;
                else if(UI_Woo)
                    c++;
                else if (UI_Nordatia)
                    c++;
                else if (UI_Evdavex)
                    c++;
                else if (UI_Shopify)
                    c++;
                else if (UI_Galnorio)
                    c++;
                else if (UI_PelneNex)
                    c++;
                else if (UI_HungerStation)
                    c++;
                else if (UI_Talabat)
                    c++;
                else if (UI_UberEats)
                    c++;

                return (c > 0);
            }
        }

        public bool UI_IsPOS
        {
            get
            {
                return SettingsModel._PelbevanSet.PosM;
            }
        }

        /// <summary>
        /// The getter is expression-bodied, so each read creates a new RelayCommand.
        /// </summary>
        public ICommand AddRentalSlabCommand => new ZendeRix.Models.RelayCommand(_ =>
        {
            if (ItemTemp?.moredetails?.Rent == null) return;

            var rent = ItemTemp.moredetails.Rent;
            var templateSlab = rent.GetDefaultSlab();
            // A new slab becomes the default only if no slab is already marked default.
            var makeDefault = !rent.Slabs.Any(s => s.IsDefault);
            // Values are copied from the slab GetDefaultSlab returns, or from the rent-level
            // settings when that is null. Units start at 1 to 0, and penalty mode falls back to
            // "Fixed" if neither source sets one.
            rent.Slabs.Add(new RentalSlab
            {
                IsDefault = makeDefault,
                Period = templateSlab?.Period ?? rent.DefaultPeriod,
                MinUnits = 1,
                MaxUnits = 0,
                TaxPercent = templateSlab?.TaxPercent ?? rent.TaxPercent,
                RatePerUnit = templateSlab?.RatePerUnit ?? rent.DefaultRate,
                SecurityDeposit = templateSlab?.SecurityDeposit ?? rent.SecurityDeposit,
                MinimumAmount = templateSlab?.MinimumAmount ?? rent.MinimumAmount,
                ExceedPenaltyMode = templateSlab?.ExceedPenaltyMode ?? rent.ExceedPenaltyMode ?? "Fixed",
                ExceedPenaltyAmount = templateSlab?.ExceedPenaltyAmount ?? rent.ExceedPenaltyAmount
            });
        });

        public ICommand RemoveRentalSlabCommand => new ZendeRix.Models.RelayCommand(p =>
        {
            if (ItemTemp?.moredetails?.Rent?.Slabs == null) return;
            // Parameters that are not a RentalSlab are ignored.
            if (p is RentalSlab slab)
                ItemTemp.moredetails.Rent.Slabs.Remove(slab);
        });

        #region Translation
        public string ItemTranslateLang
        {
            get { return _itemTranslateLang; }
            set
            {
                if (_itemTranslateLang == value) return;
                _itemTranslateLang = value;
                OnAutoTranslateChanged();
            }
        }

        /// <summary>
        /// Lists only languages that have a code, sorted by name. A new list is built on each read.
        /// </summary>
        public List<TranslatorLanguageMd.TranslatorLanguagesSingle> TranslateLanguages => TranslatorLanguageMd.Languages
            .Where(x => !string.IsNullOrWhiteSpace(x.GCode))
            .OrderBy(x => x.Lang)
            .ToList();

        public bool AutoTranslate
        {
            get { return _autoTranslate; }
            set
            {
                if (_autoTranslate == value) return;
                _autoTranslate = value;
                OnAutoTranslateChanged();
            }
        }

        /// <summary>
        /// Shows the error at most once, until a translation succeeds and the flag is cleared. An
        /// empty error text is replaced by a generic message.
        /// </summary>
        void NotifyTranslateFailed()
        {
            if (_translateFailureNotified) return;
            _translateFailureNotified = true;
            var msg = PelbeVanHelper1.LastTranslateError;
            MessageBox2.GetService().ShowE(
                string.IsNullOrEmpty(msg) ? "Translation service returned nothing." : msg,
                "Auto Translate", 4);
        }

        /// <summary>
        /// Each change to the language or the auto-translate switch writes both values into the
        /// general settings and saves them right away.
        /// </summary>
        void OnAutoTranslateChanged()
        {
            OnPropertyChanged(nameof(ItemTranslateLang));
            OnPropertyChanged(nameof(AutoTranslate));
            SettingsModel._PelbevanSet.ItemTranslateLang = ItemTranslateLang;
            SettingsModel._PelbevanSet.ItemAutoTranslate = AutoTranslate;
            PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        }


        public string ItemName
        {
            get { return _itemName; }
            set
            {
                if (_itemName == value) return;
                _itemName = value;
                // With ChildMode set, codeAdvSingle rebuilds its name through UpdateQtyChange.
                // Otherwise it takes the plain item name.
                codeAdvSingle.BaseName = value;
                if (!string.IsNullOrEmpty(codeAdvSingle.ChildMode))
                    codeAdvSingle.UpdateQtyChange();
                else
                    codeAdvSingle.Name = value;
                // The task is not awaited, so the setter returns before any translated alias
                // arrives.
                TranslateItemName();
            }
        }

        async Task TranslateItemName()
        {
            // The name is stored and announced before any translation check, so it is saved even
            // with translation off.
            ItemTemp.Name = _itemName;
            OnPropertyChanged(nameof(ItemName));
            if (!canTranslate) return;
            if (!AutoTranslate) return;
            if (string.IsNullOrEmpty(ItemTranslateLang)) return;

            if (string.IsNullOrEmpty(ItemName))
            {
                // An empty item name clears the translated nick without calling the translator.
                ItemTemp.moredetails.StockDetails.nick = "";
                return;
            }

            // Always translates from English into the chosen language.
            string Reply = await PelbeVanHelper1.TranslateText(ItemName, "en", ItemTranslateLang, "TranslateItemName");

            if (string.IsNullOrEmpty(Reply))
            {
                NotifyTranslateFailed();
                return;
            }
            _translateFailureNotified = false;
            // A successful reply goes into both codeAdvSingle.Alias and the item's nick, and it
            // re-arms the failure message.
            codeAdvSingle.Alias = ItemTemp.moredetails.StockDetails.nick = Reply;
        }

        public void EnableChangeTracking()
        {
            suppressChangeTracking = false;
        }
        #endregion

        /// <summary>
        /// Restores Department / Category / Sub from the item's stored category names (fixes empty dropdowns after reload).
        /// </summary>
        public void RestoreCategorySelections()
        {
            if (ItemTemp == null) return;

            string deptName = ItemTemp.Category ?? string.Empty;
            string mainName = ItemTemp.main ?? string.Empty;
            string subName = ItemTemp.sub ?? string.Empty;
            // Called before the lookups below, which search these lists by name.
            EnsureItemCategoryNamesInLists(deptName, mainName, subName);
            var dept = !string.IsNullOrEmpty(deptName)
                ? _itemCategory.DepartmentList?.FirstOrDefault(x =>
                    string.Equals(x.Category, deptName, StringComparison.OrdinalIgnoreCase))
                : null;
            // Lookups ignore case. Main must match both department and main name, and sub must
            // match all three, so the same main name under another department is not picked.
            var main = !string.IsNullOrEmpty(mainName)
                ? _itemCategory.CategoryList?.FirstOrDefault(x =>
                    string.Equals(x.Category, deptName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Main, mainName, StringComparison.OrdinalIgnoreCase))
                : null;
            var sub = !string.IsNullOrEmpty(subName)
                ? _itemCategory.SubCategoryList?.FirstOrDefault(x =>
                    string.Equals(x.Category, deptName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Main, mainName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Sub, subName, StringComparison.OrdinalIgnoreCase))
                : null;

            // The backing fields are set directly and the suppression flag is held during the
            // assignments. The finally block clears the flag even if an assignment throws.
            _suppressCategorySelectionSync = true;
            try
            {
                _selectedDept = dept;
                _selectedMain = main;
                _selectedSub = sub;
                TempCategories.SelectedDept = dept;
                TempCategories.SelectedMain = main;
                TempCategories.SelectedSub = sub;
                if (dept != null)
                    ItemTemp.ApplyBulkCategorySelection(dept);
                if (main != null)
                    ItemTemp.ApplyBulkMainSelection(main);
                if (sub != null)
                    ItemTemp.ApplyBulkSubSelection(sub);
            }
            finally
            {
                _suppressCategorySelectionSync = false;
            }

            // Notifications are raised only after suppression ends, so the views re-read all three
            // levels and their names.
            OnPropertyChanged(nameof(SelectedDept));
            OnPropertyChanged(nameof(SelectedMain));
            OnPropertyChanged(nameof(SelectedSub));
            OnPropertyChanged(nameof(SelectedDeptName));
            OnPropertyChanged(nameof(SelectedMainName));
            OnPropertyChanged(nameof(SelectedSubName));
        }

        public double MRP
        {
            get
            {
                return _mrp;
            }
            set
            {
                if (_mrp == value) return;
                _mrp = value;
                OnMRPChanged();
            }
        }

        void OnMRPChanged()
        {
            OnPropertyChanged(nameof(MRP));

            this.ItemTemp.MRP = this.MRP;
            // codeAdvSingle stores MRP per unit. Example: MRP 120 with qty 12 gives 10.
            this.codeAdvSingle.mrp = this.MRP / this.codeAdvSingle.qty;
        }


        public double SalesTax
        {
            get
            {
                return _salesTax;
            }
            set
            {
                if (_salesTax == value) return;
                _salesTax = value;
                OnSalesTaxChanged();
            }
        }

        void OnSalesTaxChanged()
        {
            OnPropertyChanged(nameof(SalesTax));

            this.ItemTemp.VAT = this.SalesTax;
            this.SCatTemp.Vat = this.SalesTax;
            this.codeAdvSingle.tax = this.SalesTax;
            this.TempMultiPrice.Tax = this.SalesTax;

            // When purchase tax may follow sales tax, the new rate is copied to it through its
            // setter, which runs OnPurchaseTaxChanged.
            if (canChangePurchaseTax)
            {
                this.PurchaseTax = this.SalesTax;
            }

            ItemTemp.RaiseAll();
            OnPropertyChanged(nameof(ItemTemp));
        }

        public double PurchaseTax
        {
            get
            {
                return _purchaseTax;
            }
            set
            {
                if (_purchaseTax == value) return;
                _purchaseTax = value;
                OnPurchaseTaxChanged();
            }
        }

        void OnPurchaseTaxChanged()
        {
            OnPropertyChanged(nameof(PurchaseTax));


            // When canChangePurchaseTax is set, PurchaseTaxDiff is turned on for the item.
            if (!this.ItemTemp.moredetails.PurchaseTaxDiff && canChangePurchaseTax)
            {
                this.ItemTemp.moredetails.PurchaseTaxDiff = true;
            }

            // The new rate is stored before the three price handlers run, so they read the updated
            // purchase tax.
            this.ItemTemp.moredetails.PurchaseTax = this.PurchaseTax;
            ItemTemp.OnBuyingPriceChanged();
            ItemTemp.OnBuyingPriceWtaxChanged();
            ItemTemp.OnCostWTaxChanged();
        }

        public double CessPercent
        {
            get { return _cessPercent; }
            set
            {
                if (_cessPercent == value) return;
                _cessPercent = value;
                OnCessPercentChanged();
            }
        }
        public string CessPercentageHead
        {
            // Column heading text. Example: CessPercent 1.5 gives "CESS 1.5%".
            get { return "CESS " + this.CessPercent + "%"; }
        }
        void OnCessPercentChanged()
        {
            OnPropertyChanged(nameof(CessPercent));
            OnPropertyChanged(nameof(CessPercentageHead));


            // The chained assignment writes the same cess rate to all four targets, and then the
            // item's VAT handler runs.
            this.codeAdvSingle.Cess = this.ItemTemp.moredetails.moreDetials.Cess = this.TempMultiPrice.Cess = this.SCatTemp.Cess = this.CessPercent;
            this.ItemTemp.OnVATChanged();
        }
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

        async Task TranslateItemChildName()
        {

            // Unlike the item name, an empty child name leaves the existing alias unchanged.
            codeAdvSingle.Name = _itemChildName;
            OnPropertyChanged(nameof(ItemChildName));


            if (!canTranslate) return;
            if (!AutoTranslate) return;
            if (string.IsNullOrEmpty(ItemTranslateLang)) return;

            if (string.IsNullOrEmpty(ItemChildName)) return;

            string Reply = await PelbeVanHelper1.TranslateText(ItemChildName, "en", ItemTranslateLang, "TranslateItemChildName");

            if (string.IsNullOrEmpty(Reply))
            {
                NotifyTranslateFailed();
                return;
            }
            _translateFailureNotified = false;
            // The child translation updates only codeAdvSingle.Alias, not the item's nick.
            codeAdvSingle.Alias = Reply;

        }

        public string Quantityin
        {
            get
            {
                return _quantityin;
            }
            set
            {
                if (_quantityin == value) return;
                _quantityin = value;
                OnQuantityinChanged();
            }
        }

        void OnQuantityinChanged()
        {
            OnPropertyChanged(nameof(Quantityin));
            // The unit is written to both the item and codeAdvSingle in one chained assignment.
            ItemTemp.Quantityin = this.codeAdvSingle.qtyin = Quantityin;
        }

        public void NudgeQuantityinSelection(string qtyIn = null)
        {
            // Uses the argument, else the item's unit, trimmed. A blank result becomes "NOS".
            // Example: " kg " becomes "kg".
            var ui = (qtyIn ?? ItemTemp?.Quantityin ?? "").Trim();
            if (string.IsNullOrEmpty(ui))
                ui = "NOS";

            // The unit list is refreshed before the value is set again.
            RefreshAvailableUoMList();
            // Writing the backing field skips the setter's equality check, so the notification
            // below fires even when the unit is unchanged, which makes the selector re-read its
            // value.
            _quantityin = ui;
            if (ItemTemp != null)
                ItemTemp.Quantityin = ui;
            if (codeAdvSingle != null)
                codeAdvSingle.qtyin = ui;
            OnPropertyChanged(nameof(Quantityin));
        }
    }
}

/*
 * Wraps the fields of ItemTemp in Bulk* properties for a bulk-edit grid row. A setter raises
 * change notifications and sets IsBulkEdit only when the value actually differs. Quantity,
 * supplier, the three category levels and VAT can be handed to BulkEditHost instead, which
 * confirms the change and cascades it. The category, main and sub selections form a hierarchy:
 * changing a higher level clears the lower ones, and the option lists are filtered from the shared
 * ItemsModel._itemCategory lists. The rest loads variant data from the item search list or the
 * itemvariant table, rolls ingredient costs into on-demand products, and keeps the item type in
 * step with ItemTemp.porc.
 */
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.ApiItemModels;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SaleModel;
using ZendeRix.Models.ShopingCartModel;
using ZendeRix.Models.SupplierModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.VM.Main;
using ZendeRix.models;
using ZendeRix.CA.Stock.ItemMaster;
using Microsoft.Win32;
using System.Text.Encodings.Web;
using Newtonsoft.Json;

namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM : INotifyPropertyChanged
    {
        /// <summary>
        /// The comparison ignores case, so an edit that only changes letter case is dropped before
        /// any cascade or flagging happens.
        /// </summary>
        public string BulkQuantityIn
        {
            get => ItemTemp.Quantityin;
            set
            {
                if (string.Equals(ItemTemp.Quantityin, value, StringComparison.OrdinalIgnoreCase))
                    return;

                // The host takes the change only when all of these hold: cascade is not
                // suppressed, a host is attached, the row is a bulk-change item, the host has
                // cascading enabled, and the row is neither a new bulk-entry row nor a newly added
                // item. Otherwise the value is written to this row alone.
                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled
                    && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    var oldValue = ItemTemp.Quantityin;
                    // On refusal the setter re-raises PropertyChanged, so the bound control reads
                    // the getter again, sees the unchanged ItemTemp.Quantityin and shows the old
                    // value.
                    if (!BulkEditHost.TryConfirmAndCascadeQuantityIn(this, oldValue, value))
                    {
                        OnPropertyChanged(nameof(BulkQuantityIn));
                        return;
                    }
                    return; // cascade already applied; don't set value on primary
                }

                ItemTemp.Quantityin = value;
                OnPropertyChanged(nameof(BulkQuantityIn));
                // The row is flagged as edited only on the direct path; on the cascade path any
                // flagging is left to the host.
                IsBulkEdit = true;
            }
        }

        /// <summary>
        /// The plain Bulk* text properties below use ordinal != and no cascade gate, so a change of
        /// letter case alone counts as an edit and only this row is touched.
        /// </summary>
        [JsonIgnore] public string BulkCode 
        { 
            get => ItemTemp.code; 
            set { if(ItemTemp.code != value) { ItemTemp.code = value; OnPropertyChanged(nameof(BulkCode)); IsBulkEdit = true; } }
        }

        [JsonIgnore] public string BulkNameAli 
        { 
            get => ItemTemp.NameAli; 
            set { if(ItemTemp.NameAli != value) { ItemTemp.NameAli = value; OnPropertyChanged(nameof(BulkNameAli)); IsBulkEdit = true; } }
        }

        [JsonIgnore] public string BulkSize 
        { 
            get => ItemTemp.size; 
            set { if(ItemTemp.size != value) { ItemTemp.size = value; OnPropertyChanged(nameof(BulkSize)); IsBulkEdit = true; } 
            }
        }

        [JsonIgnore] public string BulkCompany 
        { 
            get => ItemTemp.company; 
            set { if(ItemTemp.company != value) { ItemTemp.company = value; OnPropertyChanged(nameof(BulkCompany)); IsBulkEdit = true; } }
        }

        [JsonIgnore] public string BulkBrand 
        { 
            get => ItemTemp.Brand; 
            set { if(ItemTemp.Brand != value) { ItemTemp.Brand = value; OnPropertyChanged(nameof(BulkBrand)); IsBulkEdit = true; } }
        }


        [JsonIgnore] public string BulkDescription
        {
            // Null is shown as empty. If Description is null and a binding pushes "", then null !=
            // "" holds, "" is stored and the row is flagged.
            get => ItemTemp.Description ?? string.Empty;
            set
            {
                if (ItemTemp.Description != value)
                {
                    ItemTemp.Description = value;
                    OnPropertyChanged(nameof(BulkDescription));
                    IsBulkEdit = true;
                }
            }
        }

        [JsonIgnore] public Supplier_model? BulkSupplierX
        {
            get
            {
                // Lazy-resolve from ItemTemp.Supplier so the combo always reflects the
                // current state of the underlying model.
                if (_bulkSupplierX == null
                    && !string.IsNullOrEmpty(ItemTemp.Supplier))
                {
                    // If ResolveBulkSupplier finds nothing, a stand-alone model carrying only the
                    // name is cached so the combo can still show the text. Once a value is cached,
                    // this branch is skipped.
                    _bulkSupplierX = ResolveBulkSupplier(ItemTemp.Supplier)
                        ?? new Supplier_model { Supplier = ItemTemp.Supplier };
                }
                return _bulkSupplierX;
            }
            set
            {
                // Reselecting the very same object is a no-op, with no notification and no flag.
                if (ReferenceEquals(_bulkSupplierX, value)) return;

                var oldName = ItemTemp.Supplier;
                // A null selection maps to an empty supplier name.
                var newName = value?.Supplier ?? string.Empty;

                // The setter exits only when the names match ignoring case and the cached object's
                // name matches the new one's exactly. Example: cached "acme", new "ACME". The
                // first test passes and the second fails, so the new object is cached and the row
                // is flagged, while ItemTemp.Supplier keeps "acme".
                if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase)
                    && _bulkSupplierX?.Supplier == value?.Supplier)
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled
                    && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    // A refused cascade re-raises the notification so the combo snaps back to the
                    // cached supplier.
                    if (!BulkEditHost.TryConfirmAndCascadeSupplier(this, oldName, value))
                    {
                        OnPropertyChanged(nameof(BulkSupplierX));
                        return;
                    }
                    return;
                }

                // The cache is assigned before ItemTemp.Supplier, so the getter returns the chosen
                // object rather than resolving the name again.
                _bulkSupplierX = value;
                if (!string.Equals(ItemTemp.Supplier, newName, StringComparison.OrdinalIgnoreCase))
                {
                    ItemTemp.Supplier = newName;
                }
                OnPropertyChanged(nameof(BulkSupplierX));
                IsBulkEdit = true;
            }
        }
        /// <summary>
        /// Lists the entries for the current category from the shared CategoryList. It is empty
        /// when the category is empty or the list is null. The match here is ordinal, unlike the
        /// case-insensitive checks in the setters.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<CategorySingleModel> BulkMainCategoryItems
        {
            get
            {
                if (string.IsNullOrEmpty(ItemTemp.Category))
                    return Enumerable.Empty<CategorySingleModel>();

                return ItemsModel._itemCategory.CategoryList?
                    .Where(x => x.Category == ItemTemp.Category)
                    ?? Enumerable.Empty<CategorySingleModel>();
            }
        }

        /// <summary>
        /// Needs both Category and main to be set, and the match is exact on both fields.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<SubCategorySingleModel> BulkSubCategoryItems
        {
            get
            {
                if (string.IsNullOrEmpty(ItemTemp.Category) || string.IsNullOrEmpty(ItemTemp.main))
                    return Enumerable.Empty<SubCategorySingleModel>();

                return ItemsModel._itemCategory.SubCategoryList?
                    .Where(x => x.Category == ItemTemp.Category
                             && x.Main == ItemTemp.main)
                    ?? Enumerable.Empty<SubCategorySingleModel>();
            }
        }
        /// <summary>
        /// The getter prefers the object held in SelectedDept. It falls back to the first
        /// department whose Category equals ItemTemp.Category, and returns null when no category is
        /// set.
        /// </summary>
        [JsonIgnore]
        public DepartmentModelSingle BulkCategory
        {
            get
            {
                if (ItemTemp.SelectedDept != null)
                    return ItemTemp.SelectedDept;

                if (string.IsNullOrEmpty(ItemTemp.Category))
                    return null;

                return ItemsModel._itemCategory.DepartmentList?
                   .FirstOrDefault(x => x.Category == ItemTemp.Category);
            }
            set
            {
                var oldCategory = ItemTemp.Category;
                var newCategory = value?.Category ?? string.Empty;

                // Exits only when the name matches and the same object is selected. Picking
                // another department object with an equal name still goes through.
                if (string.Equals(oldCategory, newCategory, StringComparison.OrdinalIgnoreCase)
                    && ReferenceEquals(ItemTemp.SelectedDept, value))
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled
                    && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    // On refusal, the category itself and the dependent main/sub bindings are
                    // re-raised, so every combo re-reads the unchanged ItemTemp.
                    if (!BulkEditHost.TryConfirmAndCascadeCategory(this, oldCategory, value))
                    {
                        OnPropertyChanged(nameof(BulkCategory));
                        NotifyBulkCategoryBindingsChanged();
                        return;
                    }
                    return; // cascade handled by host
                }

                ItemTemp.ApplyBulkCategorySelection(value);

                // Main and sub are cleared only when the category name really changes. For
                // example, "Food" to "food" keeps them, while "Food" to "Drinks" resets both.
                if (!string.Equals(oldCategory, newCategory, StringComparison.OrdinalIgnoreCase))
                {
                    ItemTemp.ApplyBulkMainSelection(null);
                    ItemTemp.ApplyBulkSubSelection(null);
                }

                // All five category bindings are refreshed because every one of their getters
                // reads Category, main or sub.
                NotifyBulkCategoryBindingsChanged();
                IsBulkEdit = true;
            }
        }

        [JsonIgnore]
        public CategorySingleModel BulkMain
        {
            get
            {
                // The stored selection wins. Otherwise the getter looks the pair up by Category
                // and main, and returns null if either is empty.
                if (ItemTemp.SelectedMain != null)
                    return ItemTemp.SelectedMain;

                if (string.IsNullOrEmpty(ItemTemp.Category) || string.IsNullOrEmpty(ItemTemp.main))
                    return null;

                return ItemsModel._itemCategory.CategoryList?
                    .FirstOrDefault(x => x.Category == ItemTemp.Category
                                      && x.Main == ItemTemp.main);
            }
            set
            {
                var oldMain = ItemTemp.main;
                var newMain = value?.Main ?? string.Empty;

                if (string.Equals(oldMain, newMain, StringComparison.OrdinalIgnoreCase)
                    && ReferenceEquals(ItemTemp.SelectedMain, value))
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled
                    && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    if (!BulkEditHost.TryConfirmAndCascadeMainCategory(this, oldMain, value))
                    {
                        OnPropertyChanged(nameof(BulkMain));
                        NotifyBulkCategoryBindingsChanged();
                        return;
                    }
                    return;
                }

                ItemTemp.ApplyBulkMainSelection(value);

                // A different main clears the sub, because sub options are filtered by Category
                // plus main.
                if (!string.Equals(oldMain, newMain, StringComparison.OrdinalIgnoreCase))
                {
                    ItemTemp.ApplyBulkSubSelection(null);
                }

                NotifyBulkCategoryBindingsChanged();
                IsBulkEdit = true;
            }
        }

        [JsonIgnore]
        public SubCategorySingleModel BulkSub
        {
            get
            {
                // Resolves in the same order as BulkMain, but needs Category, main and sub all
                // non-empty before searching SubCategoryList.
                if (ItemTemp.SelectedSub != null)
                    return ItemTemp.SelectedSub;

                if (string.IsNullOrEmpty(ItemTemp.Category)
                    || string.IsNullOrEmpty(ItemTemp.main)
                    || string.IsNullOrEmpty(ItemTemp.sub))
                    return null;

                return ItemsModel._itemCategory.SubCategoryList?
                    .FirstOrDefault(x => x.Category == ItemTemp.Category
                                      && x.Main == ItemTemp.main
                                      && x.Sub == ItemTemp.sub);
            }
            set
            {
                var oldSub = ItemTemp.sub;
                var newSub = value?.Sub ?? string.Empty;

                // Same no-op rule as the other levels: same object and a name equal ignoring case.
                if (ReferenceEquals(ItemTemp.SelectedSub, value)
                    && string.Equals(oldSub, newSub, StringComparison.OrdinalIgnoreCase))
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled
                    && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    if (!BulkEditHost.TryConfirmAndCascadeSubCategory(this, oldSub, value))
                    {
                        OnPropertyChanged(nameof(BulkSub));
                        NotifyBulkCategoryBindingsChanged();
                        return;
                    }
                    return;
                }

                ItemTemp.ApplyBulkSubSelection(value);
                NotifyBulkCategoryBindingsChanged();
                IsBulkEdit = true;
            }
        }

        /// <summary>
        /// Raised after every category-level change, including refused cascades, so the three
        /// selections and both option lists re-read ItemTemp together.
        /// </summary>
        private void NotifyBulkCategoryBindingsChanged()
        {
            OnPropertyChanged(nameof(BulkCategory));
            OnPropertyChanged(nameof(BulkMain));
            OnPropertyChanged(nameof(BulkSub));
            OnPropertyChanged(nameof(BulkMainCategoryItems));
            OnPropertyChanged(nameof(BulkSubCategoryItems));
        }

        [JsonIgnore] public double BulkVAT
        {
            get => ItemTemp.VAT;
            set
            {
                // Exact double equality: any difference in value, however small, counts as a
                // change.
                if (ItemTemp.VAT == value) return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled
                    && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    var oldVat = ItemTemp.VAT;
                    if (!BulkEditHost.TryConfirmAndCascadeVat(this, oldVat, value))
                    {
                        OnPropertyChanged(nameof(BulkVAT));
                        return;
                    }
                    return;
                }

                ItemTemp.VAT = value;
                OnPropertyChanged(nameof(BulkVAT));
                // The four price properties are re-raised so their bindings re-read ItemTemp after
                // the VAT change.
                NotifyBulkPricePropertiesChanged();
                IsBulkEdit = true;
                // SalesTax is mirrored only on the direct path; a cascaded VAT change does not
                // update it here.
                SalesTax = ItemTemp.VAT;
            }
        }

        [JsonIgnore] public double BulkCess
        {
            // No cascade gate. The getter and setter reach through moredetails.moreDetials without
            // null checks, so both objects must exist. A change is mirrored into CessPercent.
            get => ItemTemp.moredetails.moreDetials.Cess;
            set
            {
                if (ItemTemp.moredetails.moreDetials.Cess != value)
                {
                    ItemTemp.moredetails.moreDetials.Cess = value;
                    OnPropertyChanged(nameof(BulkCess));
                    IsBulkEdit = true;
                    CessPercent = ItemTemp.moredetails.moreDetials.Cess;
                }

            }
        }

        [JsonIgnore]
        public double BulkSellingPrice
        {
            get => ItemTemp.SellingPrice;
            set
            {
                if (ItemTemp.SellingPrice != value)
                {
                    // The setter stores only the pre-tax selling price; it also notifies the
                    // with-tax property so a binding on either figure re-reads ItemTemp.
                    ItemTemp.SellingPrice = value;
                    OnPropertyChanged(nameof(BulkSellingPrice));
                    OnPropertyChanged(nameof(BulkSellingPriceWTax));
                    IsBulkEdit = true;
                }
            }

        }

        [JsonIgnore]
        public double BulkSellingPriceWTax
        {
            get => ItemTemp.SellingPriceWtax;
            set
            {
                if (ItemTemp.SellingPriceWtax != value)
                {
                    // Mirrors BulkSellingPrice: stores only SellingPriceWtax and notifies both
                    // selling-price properties.
                    ItemTemp.SellingPriceWtax = value;
                    OnPropertyChanged(nameof(BulkSellingPriceWTax));
                    OnPropertyChanged(nameof(BulkSellingPrice));
                    IsBulkEdit = true;
                }
            }
        }

        [JsonIgnore]
        public double BulkBuyingPrice
        {
            get => ItemTemp.BuyingPrice;
            set
            {
                if (ItemTemp.BuyingPrice != value)
                {
                    // Stores only BuyingPrice; it also notifies BuyingPriceWTax, which has no Bulk
                    // prefix but is the paired with-tax binding.
                    ItemTemp.BuyingPrice = value;
                    OnPropertyChanged(nameof(BulkBuyingPrice));
                    OnPropertyChanged(nameof(BuyingPriceWTax));
                    IsBulkEdit = true;
                }
            }
        }

        [JsonIgnore]
        public double BuyingPriceWTax
        {
            get => ItemTemp.BuyingPriceWtax;
            set
            {
                if (ItemTemp.BuyingPriceWtax != value)
                {
                    ItemTemp.BuyingPriceWtax = value;
                    OnPropertyChanged(nameof(BuyingPriceWTax));
                    OnPropertyChanged(nameof(BulkBuyingPrice));
                    IsBulkEdit= true;

                }
            }
        }

        /// <summary>
        /// Used by BulkVAT to refresh every price binding at once after a tax change.
        /// </summary>
        private void NotifyBulkPricePropertiesChanged()
        {
            OnPropertyChanged(nameof(BulkBuyingPrice));
            OnPropertyChanged(nameof(BuyingPriceWTax));
            OnPropertyChanged(nameof(BulkSellingPrice));
            OnPropertyChanged(nameof(BulkSellingPriceWTax));
        }

        [JsonIgnore] public double BulkMRP 
        { 
            get => ItemTemp.MRP; 
            set { if(ItemTemp.MRP != value) { ItemTemp.MRP = value; OnPropertyChanged(nameof(BulkMRP)); IsBulkEdit = true; } }
        }

        [JsonIgnore] public string BulkArticleNo 
        { 
            // These stock-detail properties dereference moredetails.StockDetails directly, so that
            // object must exist before a binding reads them.
            get => ItemTemp.moredetails.StockDetails.ArticleNo; 
            set { if(ItemTemp.moredetails.StockDetails.ArticleNo != value) { ItemTemp.moredetails.StockDetails.ArticleNo = value; OnPropertyChanged(nameof(BulkArticleNo)); IsBulkEdit = true; } }
        }

        [JsonIgnore] public string BulkPart 
        { 
            get => ItemTemp.moredetails.StockDetails.Part; 
            set { if(ItemTemp.moredetails.StockDetails.Part != value) { ItemTemp.moredetails.StockDetails.Part = value; OnPropertyChanged(nameof(BulkPart)); IsBulkEdit = true; } }
        }

        [JsonIgnore] public string BulkColour 
        { 
            get => ItemTemp.moredetails.StockDetails.Colour; 
            set { if(ItemTemp.moredetails.StockDetails.Colour != value) { ItemTemp.moredetails.StockDetails.Colour = value; OnPropertyChanged(nameof(BulkColour)); IsBulkEdit = true; } }
        }

        [JsonIgnore] public string BulkNick 
        { 
            get => ItemTemp.moredetails.StockDetails.nick; 
            set { if(ItemTemp.moredetails.StockDetails.nick != value) { ItemTemp.moredetails.StockDetails.nick = value; OnPropertyChanged(nameof(BulkNick)); IsBulkEdit = true; } }
        }


        /// <summary>
        /// Copies ItemTemp into the view model's own editing properties whenever a different item
        /// is loaded. HsnSearch is seeded from NameAli, and AllowSales is true only when isSale is
        /// exactly "1".
        /// </summary>
        private void OnItemsTempChanged()
        {
            OnPropertyChanged(nameof(ItemTemp));
            ItemName = ItemTemp.Name;
            HsnSearch = ItemTemp.NameAli;
            
            // Goes through the SelectedItemType setter, so porc is written back and ShowHideUI
            // runs only if the type differs from the previous one.
            SelectedItemType = ItemTemp.porc;
            
            AllowSales = ItemTemp.isSale == "1";
            MRP = ItemTemp.MRP;
            SalesTax = ItemTemp.VAT;
            Quantityin = ItemTemp.Quantityin;
            // Recomputes ItemTemp.cost for on-demand products before the form shows the item.
            OnDemandCostPrice();

            // ✅ RESET LOCATION FILTERING
            SelectedSaleLocationId = "";
            // System cannot detect this as they are not a binding property So Refresh on its own
            RefreshSaleLocations();
        }

        /// <summary>
        /// Takes the VariantList of the first search-list entry whose UID matches uidx and is
        /// flagged IsVariant. If there is no such entry, or its list is null, an empty list is
        /// used. moredetails is created first when missing.
        /// </summary>
        public void LoadVariant()
        {
            ItemTemp.moredetails ??= new more_details();
            ItemTemp.moredetails.VariantList = ItemsModel._itemList.ItemSearchList.Any(x => x.UID == ItemTemp.uidx && x.IsVariant) ? ItemsModel._itemList.ItemSearchList.Where(x => x.UID == ItemTemp.uidx && x.IsVariant).First().Item?.moredetails?.VariantList ?? new List<ItemMoreVariant>() : new List<ItemMoreVariant>();
        }

        /// <summary>
        /// Null becomes an empty string; any other text goes through MySqlHelper.EscapeString
        /// before being placed inside a quoted literal.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? string.Empty : MySqlConnector.MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Reads the newest row for the uid, by highest id, in items mode. Inventory mode is
        /// queried only when that leaves no variant or an empty Variants list. A response that is
        /// not valid JSON is ignored.
        /// </summary>
        public async Task LoadItemVariantFromDB(string uid)
        {
            var safeUid = EscapeSqlValue(uid);
            var sql = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM itemvariant WHERE `mode`='items' AND `refno` = '" + safeUid + "' ORDER BY `id` DESC LIMIT 1;", "");
            if (ZendeRixHelper.IsValidJson(sql))
            {
                var data = JsonConvert.DeserializeObject<ItemVariant>(sql ?? "{}");
                if (data != null)
                {
                    ItemTemp.moredetails.itemVariant = data;
                    if (data.Variants.Any())
                    {
                        // Distinct types are joined in first-seen order. For example, variants
                        // typed Size, Colour, Size give "Size, Colour".
                        var TypeList = data.Variants.Select(v => v.Type).Distinct();
                        ItemTemp.moredetails.Variant.VType = string.Join(", ", TypeList);
                    }
                }
            }
            if (ItemTemp.moredetails.itemVariant == null || !ItemTemp.moredetails.itemVariant.Variants.Any())
            {
                sql = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM itemvariant WHERE `mode`='inventory' AND `refno` = '" + safeUid + "' ORDER BY `id` DESC LIMIT 1;", "");
                if (ZendeRixHelper.IsValidJson(sql))
                {
                    var data = JsonConvert.DeserializeObject<ItemVariant>(sql ?? "{}");
                    if (data != null)
                    {
                        ItemTemp.moredetails.itemVariant = data;
                        if (data.Variants.Any())
                        {
                            var TypeList = data.Variants.Select(v => v.Type).Distinct();
                            ItemTemp.moredetails.Variant.VType = string.Join(", ", TypeList);
                        }
                    }
                }
            }
            // Backfill DefaultBarcode from the item code.
            if (ItemTemp.moredetails.itemVariant != null)
            {
                // DefaultBarcode always follows the item code, with a null code stored as "". The
                // tax and type sync below run only when a variant object exists.
                ItemTemp.moredetails.itemVariant.DefaultBarcode = ItemTemp.code ?? "";
                // Sync variant tax and the selected variant type.
                ItemTemp.SyncItemVariantTax();
                SyncLoadedVariantTypeSelection();
            }
    
            // The flag is set only when some variant object is present after both lookups.
            if (ItemTemp.moredetails.itemVariant != null)
                ItemTemp.moredetails.itemVariant.GalnorioAuthoritative = true;
        }

        /// <summary>
        /// Chooses the first non-empty variant type and selects the TypeList entry with exactly
        /// that Type. If no entry matches, TempVariantType becomes null, yet IsItemVariant is still
        /// set to true.
        /// </summary>
        private void SyncLoadedVariantTypeSelection()
        {
            var iv = ItemTemp.moredetails?.itemVariant;
            if (iv?.Variants == null || !iv.Variants.Any()) return;

            var firstType = iv.Variants.Select(v => v.Type).FirstOrDefault(t => !string.IsNullOrEmpty(t));
            if (string.IsNullOrEmpty(firstType)) return;

            iv.TempVariantType = PelbevanPref._itemsVariants.TypeList.FirstOrDefault(t => t.Type == firstType);
            iv.IsItemVariant = true;
        }

        /// <summary>
        /// Thin awaitable wrapper that forwards the uid to LoadStock.
        /// </summary>
        public async Task LoadStockDetails(string uid)
        {
            await LoadStock(uid);
        }

        /// <summary>
        /// Only on-demand products are recalculated; other types keep their stored cost. For each
        /// ingredient found by uid, bp and sp are copied from the first matching item, and the cost
        /// line is qty times cost, using BuyingPrice when cost is 0.
        /// </summary>
        public void OnDemandCostPrice()
        {
            List<double> Costs = new List<double>();
            if (ItemTemp.porc == ItemsType.OnDemandProduct)
            {
                foreach (var ingrediant in ItemTemp.moredetails.production.prePrd)
                {
                    // ✅ Retrieve the ingredient's cost price from the items list
                    var item = ItemsModel._itemList.ItemList.Any(item => item.uidx == ingrediant.uid) ? ItemsModel._itemList.ItemList.Where(item => item.uidx == ingrediant.uid).First() : null;
                    if (item == null) { continue; }
                    ingrediant.bp = item.BuyingPrice;
                    ingrediant.sp = item.SellingPrice;
                    // ✅ Calculate cost : ingredient cost (preparation cost is added once below)
                    double productCost = ItemsModel._itemList.ItemList.Where(item => item.uidx == ingrediant.uid).Sum(item => (item.cost == 0 ? item.BuyingPrice : item.cost) * ingrediant.qty);
                    Costs.Add(productCost);
                }
                // Example: ingredients costing 2×5 and 1×3 with AdditionalCost 4 give 10+3+4 = 17.
                // If no ingredient matched, cost becomes 0 and AdditionalCost is not added.
                ItemTemp.cost = Costs.Any() ? Costs.Sum() + ItemTemp.moredetails.production.AdditionalCost : 0;
            }
        }

        /// <summary>
        /// Serialized as the enum name through StringEnumConverter, with goods as the declared
        /// default. The setter does nothing if the value is unchanged.
        /// </summary>
        [DefaultValue(ItemsType.goods)]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ZendeRix.Constants.ItemsType SelectedItemType 
        { 
            get => _selectedItemType; 
            set 
            { 
                if(_selectedItemType != value)
                {
                    _selectedItemType = value;
                    ItemTypeChanged();
                }
            } 
        }

        /// <summary>
        /// The notification is raised before the null check, so the binding updates even when no
        /// ItemTemp exists. Only with an item present is porc written back and the UI shown or
        /// hidden for the type.
        /// </summary>
        private void ItemTypeChanged()
        {
            OnPropertyChanged(nameof(SelectedItemType));
            if (ItemTemp == null) return;
            ItemTemp.porc = SelectedItemType;
            ShowHideUI(SelectedItemType);
        }
    }
}

/*
 * Exposes one item being edited (ItemTemp) to the UI: its sale locations, stock counters and a set
 * of bulk-edit wrapper properties. The wrappers have no fields of their own. They write straight
 * into ItemTemp and its moredetails, raise change notifications and set IsBulkEdit. For existing
 * rows in a bulk grid with cascading turned on, the quantity-in, supplier, category-level and VAT
 * setters pass the change to BulkEditHost and do not store it themselves. Category, main and sub
 * form a chain in which changing a higher level clears the lower ones. Assigning ItemTemp copies
 * its fields into other view-model properties, and variant data is loaded from the in-memory
 * search list or from the itemvariant table.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.FinancialModel;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.PProduction;
using ZendeRix.Models.SupplierModel;
using System.ComponentModel;

namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM : INotifyPropertyChanged
    {
        #region WAC Entry Properties
        // Temporary Sale Locations
        [JsonIgnore]
        public IEnumerable<LocationModel> SaleLocationItems
        {
            get
            {
                // Each stored location id is matched to an active location whose Id equals it or
                // whose LocId equals "LC_" plus the id; for example "7" matches Id "7" or LocId
                // "LC_7". Ids with no active match are dropped. A null ItemTemp, moredetails or
                // LocationIdList gives an empty sequence. The query is lazy and is re-run on each
                // enumeration, but bindings only re-read it after a PropertyChanged for
                // SaleLocationItems.
                return ItemTemp?.moredetails?.LocationIdList?
                    .Select(id => ItemsModel._locationList.AllActiveLocations.FirstOrDefault(l => l.Id == id || l.LocId == "LC_" + id))
                    .Where(l => l != null)
                    .Select(l => l!)
                    ?? Enumerable.Empty<LocationModel>();
            }
        }

        /// <summary>
        /// Lets other code tell bindings that the location list changed, because the computed
        /// SaleLocationItems has no setter that could raise the event.
        /// </summary>
        public void RefreshSaleLocations()
        {
            OnPropertyChanged(nameof(SaleLocationItems));
        }

        private void SaleLocationAddClick(object obj)
        {
            // A blank selection or an item without moredetails is ignored, so nothing is added.
            if (string.IsNullOrWhiteSpace(SelectedSaleLocationId) || ItemTemp?.moredetails == null) return;

            // Ids are compared as exact strings, and a repeated id is skipped, so each location
            // appears at most once.
            if (ItemTemp.moredetails.LocationIdList.Contains(SelectedSaleLocationId)) return;

            ItemTemp.moredetails.LocationIdList.Add(SelectedSaleLocationId);

            // Adding to the list raises no event by itself, so the computed property is announced
            // here.
            OnPropertyChanged(nameof(SaleLocationItems));

            // The selected id is reset to empty after a successful add, ready for the next pick.
            SelectedSaleLocationId = "";
        }

        private void SaleLocationRemoveClick(string locId)
        {
            if (string.IsNullOrWhiteSpace(locId) || ItemTemp?.moredetails == null) return;

            // Removing an id that is not in the list leaves the list unchanged, and the
            // notification is still raised.
            ItemTemp.moredetails.LocationIdList.Remove(locId);
            OnPropertyChanged(nameof(SaleLocationItems));

        }

        // Core properties
        public ItemsMain ItemTemp
        {
            get => _itemMain;
            set
            {

                // Assigning the same value skips OnItemsTempChanged, so the derived view-model
                // fields are not copied again.
                if (_itemMain == value) return;
                _itemMain = value; OnItemsTempChanged();
            }
        }
        /// <summary>
        /// Stock, Instock and Outstock are plain notifying doubles that use exact equality, so a
        /// value differing only by rounding noise still notifies.
        /// </summary>
        public double Stock
        {
            get => _Stock; set
            {
                if (_Stock == value) return;
                _Stock = value;
                OnPropertyChanged(nameof(Stock));
            }
        }
        public double Instock
        {
            get => _Instock; set
            {
                if (_Instock == value) return;
                _Instock = value;
                OnPropertyChanged(nameof(Instock));
            }
        }
        public double Outstock
        {
            get => _Outstock; set
            {
                if (_Outstock == value) return;
                _Outstock = value;
                OnPropertyChanged(nameof(Outstock));
            }
        }

        /// <summary>
        /// The getter creates an empty list on first read, so it never returns null. Setting null
        /// makes the next read create a fresh list.
        /// </summary>
        [JsonIgnore]
        public List<StockAvailableModel> TempStockAvailable { get => _tempStockAvailable ?? (_tempStockAvailable = new List<StockAvailableModel>()); set { if (_tempStockAvailable == value) return; _tempStockAvailable = value; OnPropertyChanged(nameof(TempStockAvailable)); } }
        #endregion // WAC Entry Properties

        #region Bulk Edit Properties
        /// <summary>
        /// These one-line Bulk wrappers read and write ItemTemp directly and require it to be
        /// non-null. Any real change sets IsBulkEdit so the row counts as edited.
        /// </summary>
        [JsonIgnore] public string BulkName { get => ItemTemp.Name; set { if (ItemTemp.Name != value) { ItemTemp.Name = value; OnPropertyChanged(nameof(BulkName)); IsBulkEdit = true; } } }
        public string BulkQuantityIn
        {
            get => ItemTemp.Quantityin;
            set
            {
                // The comparison ignores case, so changing only the letter case (for example "kg"
                // to "KG") is treated as no change and is not stored.
                if (string.Equals(ItemTemp.Quantityin, value, StringComparison.OrdinalIgnoreCase))
                    return;

                // Cascading applies only when it is not suppressed, a host exists, this is a
                // bulk-change item, the host has cascading enabled, and the row is neither the
                // new-entry row nor a newly added item. In that path this setter never writes the
                // value itself.
                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem && BulkEditHost.IsBulkCascadeEnabled
                    && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    string oldVal = ItemTemp.Quantityin;
                    if (!BulkEditHost.TryConfirmAndCascadeQuantityIn(this, oldVal, value))
                    {
                        // When the host refuses, the property is re-raised so the bound editor
                        // re-reads the unchanged ItemTemp value and shows it again.
                        OnPropertyChanged(nameof(BulkQuantityIn));
                        return;
                    }
                    // When the host accepts, any change to ItemTemp is left to
                    // TryConfirmAndCascadeQuantityIn.
                    return;
                }

                // This direct path covers new rows, rows with cascading off and writes made while
                // _suppressBulkCascade is set.
                ItemTemp.Quantityin = value;
                OnPropertyChanged(nameof(BulkQuantityIn));
                IsBulkEdit = true;
            }
        }
        [JsonIgnore] public string BulkCode { get => ItemTemp.code; set { if (ItemTemp.code != value) { ItemTemp.code = value; OnPropertyChanged(nameof(BulkCode)); IsBulkEdit = true; } } }
        [JsonIgnore] public string BulkNameAli { get => ItemTemp.NameAli; set { if (ItemTemp.NameAli != value) { ItemTemp.NameAli = value; OnPropertyChanged(nameof(BulkNameAli)); IsBulkEdit = true; } } }
        [JsonIgnore] public string BulkSize { get => ItemTemp.size; set { if (ItemTemp.size != value) { ItemTemp.size = value; OnPropertyChanged(nameof(BulkSize)); IsBulkEdit = true; } } }
        [JsonIgnore] public string BulkCompany { get => ItemTemp.company; set { if (ItemTemp.company != value) { ItemTemp.company = value; OnPropertyChanged(nameof(BulkCompany)); IsBulkEdit = true; } } }
        [JsonIgnore] public string BulkBrand { get => ItemTemp.Brand; set { if (ItemTemp.Brand != value) { ItemTemp.Brand = value; OnPropertyChanged(nameof(BulkBrand)); IsBulkEdit = true; } } }
        /// <summary>
        /// A null Description is shown as an empty string. The setter compares against the raw
        /// value, so writing "" over null counts as an edit and stores "".
        /// </summary>
        [JsonIgnore] public string BulkDescription { get => ItemTemp.Description ?? string.Empty; set { if (ItemTemp.Description != value) { ItemTemp.Description = value; OnPropertyChanged(nameof(BulkDescription)); IsBulkEdit = true; } } }

        [JsonIgnore]
        public SupplierModel.Supplier_model? BulkSupplierX
        {
            get
            {
                // The supplier object is resolved from the stored name on first read and then
                // cached. If ResolveBulkSupplier finds nothing, a placeholder carrying only the
                // name is created so the editor can still show it. An empty name leaves the cache
                // null.
                if (_bulkSupplierX == null && !string.IsNullOrEmpty(ItemTemp.Supplier))
                {
                    _bulkSupplierX = ResolveBulkSupplier(ItemTemp.Supplier) ?? new SupplierModel.Supplier_model { Supplier = ItemTemp.Supplier };
                }
                return _bulkSupplierX;
            }
            set
            {
                if (_bulkSupplierX == value) return;
                string oldSupplier = ItemTemp.Supplier;
                string newSupplier = value?.Supplier ?? string.Empty;
                // The setter skips only when the names match ignoring case and the cached object's
                // name also matches the new one exactly.
                if (string.Equals(oldSupplier, newSupplier, StringComparison.OrdinalIgnoreCase)
                    && _bulkSupplierX?.Supplier == value?.Supplier)
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem && BulkEditHost.IsBulkCascadeEnabled
                    && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    // This uses the same cascade gate and refusal handling as BulkQuantityIn,
                    // passing the old supplier name and the new object.
                    if (!BulkEditHost.TryConfirmAndCascadeSupplier(this, oldSupplier, value))
                    {
                        OnPropertyChanged(nameof(BulkSupplierX));
                        return;
                    }
                    return;
                }

                // The new object is cached even if its name equals the old one. ItemTemp.Supplier
                // is rewritten only when the names differ ignoring case, and a null value stores
                // an empty name.
                _bulkSupplierX = value;
                if (!string.Equals(ItemTemp.Supplier, newSupplier, StringComparison.OrdinalIgnoreCase))
                    ItemTemp.Supplier = newSupplier;
                OnPropertyChanged(nameof(BulkSupplierX));
                IsBulkEdit = true;
            }
        }

        /// <summary>Categories for the currently assigned department.</summary>
        [JsonIgnore]
        public IEnumerable<CategorySingleModel> BulkMainCategoryItems =>
            string.IsNullOrEmpty(ItemTemp.Category)
                ? Enumerable.Empty<CategorySingleModel>()
                : ItemsModel._itemCategory.CategoryList?
                    .Where(x => x.Category == ItemTemp.Category)
                    ?? Enumerable.Empty<CategorySingleModel>();

        /// <summary>Sub-categories for the currently assigned dept/main.</summary>
        [JsonIgnore]
        public IEnumerable<SubCategorySingleModel> BulkSubCategoryItems =>
            string.IsNullOrEmpty(ItemTemp.Category) || string.IsNullOrEmpty(ItemTemp.main)
                ? Enumerable.Empty<SubCategorySingleModel>()
                : ItemsModel._itemCategory.SubCategoryList?
                    .Where(x => x.Category == ItemTemp.Category && x.Main == ItemTemp.main)
                    ?? Enumerable.Empty<SubCategorySingleModel>();

        /// <summary>
        /// Category (Department) of the item.
        /// </summary>
        [JsonIgnore]
        public DepartmentModelSingle? BulkCategory
        {
            get
            {
                // The getter prefers the selected object held on ItemTemp. Otherwise it looks up
                // the department by the stored Category string, and it returns null when that
                // string is empty.
                if (ItemTemp.SelectedDept != null)
                    return ItemTemp.SelectedDept;
                if (string.IsNullOrEmpty(ItemTemp.Category))
                    return null;
                return ItemsModel._itemCategory.DepartmentList?
                    .FirstOrDefault(x => x.Category == ItemTemp.Category);
            }
            set
            {
                string oldCategory = ItemTemp.Category;
                string newCategory = value?.Category ?? string.Empty;
                // The setter returns early only if the name is unchanged ignoring case and the
                // same instance is already selected. A different object with the same name still
                // goes through the steps below.
                if (string.Equals(oldCategory, newCategory, StringComparison.OrdinalIgnoreCase)
                    && ReferenceEquals(ItemTemp.SelectedDept, value))
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    // A refusal also re-raises every category binding, so all three levels and
                    // their option lists show the stored values again.
                    if (!BulkEditHost.TryConfirmAndCascadeCategory(this, oldCategory, value))
                    {
                        OnPropertyChanged(nameof(BulkCategory));
                        NotifyBulkCategoryBindingsChanged();
                        return;
                    }
                    return;
                }

                ItemTemp.ApplyBulkCategorySelection(value);
                // Main and sub are cleared only when the department name really changes. Moving
                // from "Food" to "FOOD" keeps the lower levels.
                if (!string.Equals(oldCategory, newCategory, StringComparison.OrdinalIgnoreCase))
                {
                    ItemTemp.ApplyBulkMainSelection(null);
                    ItemTemp.ApplyBulkSubSelection(null);
                }
                // The notification follows the ItemTemp updates, so bindings read the final state
                // of all three levels.
                NotifyBulkCategoryBindingsChanged();
                IsBulkEdit = true;
            }
        }
        [JsonIgnore]
        public CategorySingleModel? BulkMain
        {
            get
            {
                // The getter uses the selected object first, then looks up the entry matching both
                // the stored category and main. It returns null if either one is empty.
                if (ItemTemp.SelectedMain != null)
                    return ItemTemp.SelectedMain;
                if (string.IsNullOrEmpty(ItemTemp.Category) || string.IsNullOrEmpty(ItemTemp.main))
                    return null;
                return ItemsModel._itemCategory.CategoryList?
                    .FirstOrDefault(x => x.Category == ItemTemp.Category && x.Main == ItemTemp.main);
            }
            set
            {
                string oldMain = ItemTemp.main;
                string newMain = value?.Main ?? string.Empty;
                // This uses the same early-return rule as BulkCategory: the name is unchanged
                // ignoring case and the same instance is selected.
                if (string.Equals(oldMain, newMain, StringComparison.OrdinalIgnoreCase)
                    && ReferenceEquals(ItemTemp.SelectedMain, value))
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled && !IsNewBulkEntryRow && !IsNewlyAddedItem)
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
                // Only the sub level depends on main, so only sub is cleared, and only when the
                // main name actually differs.
                if (!string.Equals(oldMain, newMain, StringComparison.OrdinalIgnoreCase))
                    ItemTemp.ApplyBulkSubSelection(null);
                NotifyBulkCategoryBindingsChanged();
                IsBulkEdit = true;
            }
        }
        [JsonIgnore]
        public SubCategorySingleModel? BulkSub
        {
            get
            {
                // The getter uses the selected object first, otherwise it looks up the entry
                // matching all three stored strings. It returns null if any of them is empty.
                if (ItemTemp.SelectedSub != null)
                    return ItemTemp.SelectedSub;
                if (string.IsNullOrEmpty(ItemTemp.Category) || string.IsNullOrEmpty(ItemTemp.main) || string.IsNullOrEmpty(ItemTemp.sub))
                    return null;
                return ItemsModel._itemCategory.SubCategoryList?
                    .FirstOrDefault(x => x.Category == ItemTemp.Category && x.Main == ItemTemp.main && x.Sub == ItemTemp.sub);
            }
            set
            {
                string oldSub = ItemTemp.sub;
                string newSub = value?.Sub ?? string.Empty;
                if (ReferenceEquals(ItemTemp.SelectedSub, value)
                    && string.Equals(oldSub, newSub, StringComparison.OrdinalIgnoreCase))
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    // The sub level has nothing below it, so after a direct write only the
                    // selection is applied and bindings refreshed.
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
        /// Raises all three level properties and both option lists together. The lists are computed
        /// from ItemTemp, so combo items re-query whenever any level changes.
        /// </summary>
        private void NotifyBulkCategoryBindingsChanged()
        {
            OnPropertyChanged(nameof(BulkCategory));
            OnPropertyChanged(nameof(BulkMain));
            OnPropertyChanged(nameof(BulkSub));
            OnPropertyChanged(nameof(BulkMainCategoryItems));
            OnPropertyChanged(nameof(BulkSubCategoryItems));
        }
        [JsonIgnore]
        public double BulkVAT
        {
            get => ItemTemp.VAT;
            set
            {
                // The comparison uses exact double equality, so only an identical value is
                // skipped.
                if (ItemTemp.VAT == value)
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    double oldVal = ItemTemp.VAT;
                    if (!BulkEditHost.TryConfirmAndCascadeVat(this, oldVal, value))
                    {
                        OnPropertyChanged(nameof(BulkVAT));
                        return;
                    }
                    return;
                }

                ItemTemp.VAT = value;
                OnPropertyChanged(nameof(BulkVAT));
                // After a VAT change, all four price properties are raised so the price cells
                // re-read ItemTemp.
                NotifyBulkPricePropertiesChanged();
                IsBulkEdit = true;
                // SalesTax is kept equal to the item's VAT, the same copy that OnItemsTempChanged
                // makes when an item is loaded.
                SalesTax = ItemTemp.VAT;
            }
        }

        [JsonIgnore]
        public double BulkCess
        {
            // The getter reads through moredetails.moreDetials without null checks, so both must
            // exist. Cess has no cascade path, and a change is also copied into CessPercent.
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
                    // Only the plain price is written, and the with-tax property is raised as well
                    // so that its cell re-reads ItemTemp.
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
                    // This is the mirror of BulkSellingPrice: it writes the with-tax value and
                    // also raises the plain selling price.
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
                    // Writes the buying price and raises BuyingPriceWTax, the with-tax counterpart
                    // in this group that has no Bulk prefix.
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
                    // Writes the with-tax buying price and raises BulkBuyingPrice. Like the other
                    // wrappers, it sets IsBulkEdit.
                    ItemTemp.BuyingPriceWtax = value;
                    OnPropertyChanged(nameof(BuyingPriceWTax));
                    OnPropertyChanged(nameof(BulkBuyingPrice));
                    IsBulkEdit = true;
                }
            }
        }
        /// <summary>
        /// Called from the direct path of the BulkVAT setter.
        /// </summary>
        private void NotifyBulkPricePropertiesChanged()
        {
            OnPropertyChanged(nameof(BulkBuyingPrice));
            OnPropertyChanged(nameof(BuyingPriceWTax));
            OnPropertyChanged(nameof(BulkSellingPrice));
            OnPropertyChanged(nameof(BulkSellingPriceWTax));
        }
        /// <summary>
        /// MRP is written directly with exact equality and is not cascaded to other rows.
        /// </summary>
        [JsonIgnore]
        public double BulkMRP { get => ItemTemp.MRP; set { if (ItemTemp.MRP != value) { ItemTemp.MRP = value; OnPropertyChanged(nameof(BulkMRP)); IsBulkEdit = true; } } }
        /// <summary>
        /// This wrapper and the three after it go through moredetails.StockDetails without null
        /// checks, so StockDetails must exist.
        /// </summary>
        [JsonIgnore]
        public string BulkArticleNo { get => ItemTemp.moredetails.StockDetails.ArticleNo; set { if (ItemTemp.moredetails.StockDetails.ArticleNo != value) { ItemTemp.moredetails.StockDetails.ArticleNo = value; OnPropertyChanged(nameof(BulkArticleNo)); IsBulkEdit = true; } } }
        [JsonIgnore]
        public string BulkPart { get => ItemTemp.moredetails.StockDetails.Part; set { if (ItemTemp.moredetails.StockDetails.Part != value) { ItemTemp.moredetails.StockDetails.Part = value; OnPropertyChanged(nameof(BulkPart)); IsBulkEdit = true; } } }
        [JsonIgnore]
        public string BulkColour { get => ItemTemp.moredetails.StockDetails.Colour; set { if (ItemTemp.moredetails.StockDetails.Colour != value) { ItemTemp.moredetails.StockDetails.Colour = value; OnPropertyChanged(nameof(BulkColour)); IsBulkEdit = true; } } }
        [JsonIgnore]
        public string BulkNick { get => ItemTemp.moredetails.StockDetails.nick; set { if (ItemTemp.moredetails.StockDetails.nick != value) { ItemTemp.moredetails.StockDetails.nick = value; OnPropertyChanged(nameof(BulkNick)); IsBulkEdit = true; } } }
        #endregion // Bulk Edit Properties

        private void OnItemsTempChanged()
        {
            // ItemTemp is announced first, then its values are copied into the standalone editor
            // properties. NameAli goes into HsnSearch, and porc goes into SelectedItemType.
            OnPropertyChanged(nameof(ItemTemp));
            ItemName = ItemTemp.Name;
            HsnSearch = ItemTemp.NameAli;
            SelectedItemType = ItemTemp.porc;
            // Sales are allowed only when isSale is exactly "1"; any other value, including null,
            // clears AllowSales.
            AllowSales = ItemTemp.isSale == "1";
            MRP = ItemTemp.MRP;
            SalesTax = ItemTemp.VAT;
            Quantityin = ItemTemp.Quantityin;
            OnDemandCostPrice();
            // The location selection is reset and the list re-announced, so a previous item's
            // choice does not carry over.
            SelectedSaleLocationId = "";
            RefreshSaleLocations();
            // Ingredient locations are loaded only when the production prePrd list exists and has
            // entries.
            if (ItemTemp.moredetails?.production?.prePrd?.Any() == true)
            {
                ItemTemp.moredetails.production.LoadIngredientLocations();
            }
        }
        public void LoadVariant()
        {
            ItemsMain item = ItemTemp;
            item.moredetails ??= new more_details();
            // Looks for a search-list entry with the same UID as item.uidx that is marked
            // IsVariant, and takes that entry's VariantList. The list reference is assigned, so
            // the item and the search entry share the same instance. If there is no match or the
            // list is null, a new empty list is used.
            item.moredetails.VariantList = ItemsModel._itemList.ItemSearchList.Any(x => x.UID == item.uidx && x.IsVariant) ? ItemsModel._itemList.ItemSearchList.Where(x => x.UID == item.uidx && x.IsVariant).First().Item?.moredetails?.VariantList ?? new List<ItemMoreVariant>() : new List<ItemMoreVariant>();
        }
        public async Task LoadItemVariantFromDB(string uid)
        {
            // The uid is escaped with MySqlHelper.EscapeString before being placed in the SQL
            // text, and a null uid becomes "". Only the newest row (highest id) is read.
            string safeUid = MySqlConnector.MySqlHelper.EscapeString(uid ?? "");
            string mqResult = await PelbeVanDb.MySQLStringAsync( $"SELECT `moredetails` FROM itemvariant WHERE `mode`='items' AND `refno` = '{safeUid}' ORDER BY `id` DESC LIMIT 1;");
            // Only a result that passes the JSON check is deserialised; anything else leaves the
            // variant data untouched.
            if (ZendeRixHelper.IsValidJson(mqResult))
            {
                ItemVariant? loaded = JsonConvert.DeserializeObject<ItemVariant>(mqResult ?? "{}");
                if (loaded != null)
                {
                    ItemTemp.moredetails.itemVariant = loaded;
                    if (loaded.Variants.Any())
                    {
                        var types = loaded.Variants.Select(v => v.Type).Distinct();
                        // VType becomes the distinct variant types joined by commas. For example,
                        // types Size, Colour, Size give "Size, Colour".
                        ItemTemp.moredetails.Variant.VType = string.Join(", ", types);
                    }
                }
            }
            // Falls back to the 'inventory' row when the 'items' lookup left no variant data or no
            // variants. That row replaces the earlier one only if it is valid JSON that
            // deserialises.
            if (ItemTemp.moredetails.itemVariant == null || !ItemTemp.moredetails.itemVariant.Variants.Any())
            {
                mqResult = await PelbeVanDb.MySQLStringAsync($"SELECT `moredetails` FROM itemvariant WHERE `mode`='inventory' AND `refno` = '{safeUid}' ORDER BY `id` DESC LIMIT 1;");
                if (ZendeRixHelper.IsValidJson(mqResult))
                {
                    ItemVariant? loaded = JsonConvert.DeserializeObject<ItemVariant>(mqResult ?? "{}");
                    if (loaded != null)
                    {
                        ItemTemp.moredetails.itemVariant = loaded;
                        if (loaded.Variants.Any())
                        {
                            var types = loaded.Variants.Select(v => v.Type).Distinct();
                            ItemTemp.moredetails.Variant.VType = string.Join(", ", types);
                        }
                    }
                }
            }
            if (ItemTemp.moredetails.itemVariant != null)
            {
                // An empty barcode stands in for a null code. Tax is synced before the type
                // selection is rebuilt.
                ItemTemp.moredetails.itemVariant.DefaultBarcode = ItemTemp.code ?? "";
                ItemTemp.SyncItemVariantTax();
                SyncLoadedVariantTypeSelection();
            }
            ItemTemp.moredetails.itemVariant.GalnorioAuthoritative = true;
            // This flag is set only after both queries have run.
            _variantsLoadedFromDb = true;
        }

        private void SyncLoadedVariantTypeSelection()
        {
            ItemVariant? itemVariant = ItemTemp.moredetails?.itemVariant;
            // Returns early when there are no loaded variants, so an empty item is not flagged as
            // a variant item.
            if (itemVariant?.Variants == null || !itemVariant.Variants.Any())
                return;

            // The type selection is rebuilt from the loaded variants before the variants are
            // refreshed from that selection.
            itemVariant.SyncTypeSelectionFromVariants();
            itemVariant.IsItemVariant = true;
            itemVariant.RefreshVariantsFromType();
        }
    }
}

using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>
        /// What the item master, the bulk item editor and the purchase screen keep on the item
        /// while it is edited: the chosen department / main / sub entries, the UID being edited,
        /// the last purchase cost, and the recalculations they trigger.
        /// </summary>
        public partial class ItemsMain
        {
            private DepartmentModelSingle _selectedDept;
            private CategorySingleModel _selectedMain;
            private SubCategorySingleModel _selectedSub;
            private double _lastPurchaseCost;

            /// <summary>The department entry chosen for the item (Category holds its name).</summary>
            [JsonIgnore]
            public DepartmentModelSingle SelectedDept
            {
                get => _selectedDept;
                set { if (ReferenceEquals(_selectedDept, value)) return; _selectedDept = value; OnPropertyChanged(); }
            }

            /// <summary>The main category entry chosen for the item (main holds its name).</summary>
            [JsonIgnore]
            public CategorySingleModel SelectedMain
            {
                get => _selectedMain;
                set { if (ReferenceEquals(_selectedMain, value)) return; _selectedMain = value; OnPropertyChanged(); }
            }

            /// <summary>The sub category entry chosen for the item (sub holds its name).</summary>
            [JsonIgnore]
            public SubCategorySingleModel SelectedSub
            {
                get => _selectedSub;
                set { if (ReferenceEquals(_selectedSub, value)) return; _selectedSub = value; OnPropertyChanged(); }
            }

            /// <summary>Sets the department entry and the item's Category to its name (empty for null).</summary>
            public void ApplyBulkCategorySelection(DepartmentModelSingle dept)
            {
                SelectedDept = dept;
                Category = dept?.Category ?? string.Empty;
            }

            /// <summary>Sets the main category entry and the item's main to its name (empty for null).</summary>
            public void ApplyBulkMainSelection(CategorySingleModel main)
            {
                SelectedMain = main;
                this.main = main?.Main ?? string.Empty;
            }

            /// <summary>Sets the sub category entry and the item's sub to its name (empty for null).</summary>
            public void ApplyBulkSubSelection(SubCategorySingleModel sub)
            {
                SelectedSub = sub;
                this.sub = sub?.Sub ?? string.Empty;
            }

            /// <summary>The item sells at its MRP (the selling price may then stand above MRP).</summary>
            [JsonIgnore] public bool SellInMRP { get; set; }

            /// <summary>The pack the item is sold in: the unit and its conversion from the item's unit.</summary>
            [JsonIgnore] public UoMValue packingSale { get; set; } = new();

            /// <summary>The UID of the stored item being edited; empty for an item not stored yet.</summary>
            [JsonIgnore]
            public string EditUID => IsTempUID || IsNewItem ? string.Empty : uidx;

            /// <summary>The cost of the last purchase (kept in moredetails.LastPurchaseCost when saved).</summary>
            [JsonIgnore]
            public double LastPurchaseCost
            {
                get => _lastPurchaseCost;
                set { if (_lastPurchaseCost == value) return; _lastPurchaseCost = value; OnPropertyChanged(); }
            }

            /// <summary>The cost with purchase tax.</summary>
            [JsonIgnore]
            public double CostWTax => ZendeRixHelper.TaxCalc(cost, PurchaseTaxPercent, isIndividual: true);

            /// <summary>The item's variants are taxed at the item's VAT.</summary>
            public void SyncItemVariantTax()
            {
                if (moredetails?.itemVariant != null)
                    moredetails.itemVariant.VariantTax = VAT;
            }

            /// <summary>Raises a change for every property, so all bindings read the item again.</summary>
            public void RaiseAll() => OnPropertyChanged(string.Empty);

            /// <summary>The buying price or the purchase tax changed: the figures with tax follow.</summary>
            public void OnBuyingPriceChanged()
            {
                OnPropertyChanged(nameof(BuyingPrice));
                OnPropertyChanged(nameof(BuyingPriceWtax));
            }

            public void OnBuyingPriceWtaxChanged() => OnPropertyChanged(nameof(BuyingPriceWtax));

            public void OnCostWTaxChanged()
            {
                OnPropertyChanged(nameof(cost));
                OnPropertyChanged(nameof(CostWTax));
            }

            /// <summary>Builds the unit list again and tells the bindings.</summary>
            public void RefreshAvailableUoMList() => AvailableUoMListChange();

            /// <summary>
            /// The product GalnoRio is sent for this item (GalnorioItemSyncVM push): the item's
            /// GalnoRio details where set, else its own name, code and prices, with its department's
            /// GalnoRio category. Null for an item without GalnoRio details, UID or name.
            /// </summary>
            public async Task<GalnorioProductPushRequest> BuildGalnorioPushRequestAsync()
            {
                var g = moredetails?.ecom?.Galnorio;
                if (g == null || string.IsNullOrEmpty(uidx) || string.IsNullOrWhiteSpace(Name)) return null;
                if (ItemsModel._itemCategory.DepartmentList.Count == 0)
                    await ItemsModel._itemCategory.LoadCategories();
                var dept = ItemsModel._itemCategory.DepartmentList
                    .FirstOrDefault(d => string.Equals(d.Category, Category, StringComparison.OrdinalIgnoreCase));
                double mrp = g.Mrp > 0 ? g.Mrp : MRP;
                var images = new List<string>();
                if (!string.IsNullOrWhiteSpace(g.ImageUrl)) images.Add(g.ImageUrl);
                return new GalnorioProductPushRequest
                {
                    Id = string.IsNullOrWhiteSpace(g.id) ? null : g.id,
                    PelbevanUid = uidx,
                    Name = string.IsNullOrWhiteSpace(g.name) ? Name : g.name,
                    Description = string.IsNullOrWhiteSpace(g.Desc) ? Description ?? "" : g.Desc,
                    Sku = string.IsNullOrWhiteSpace(g.Sku) ? code ?? "" : g.Sku,
                    Barcode = code ?? "",
                    Price = g.Price > 0 ? g.Price : SellingPriceWtax,
                    Mrp = mrp > 0 ? mrp : null,
                    TaxPercent = VAT,
                    Stock = stockcalc,
                    Unit = Quantityin ?? "",
                    CategoryId = string.IsNullOrWhiteSpace(dept?.CatMoredetails?.GalnorioId) ? null : dept.CatMoredetails.GalnorioId,
                    Images = images,
                    IsActive = g.Allow && !IsDisable,
                };
            }

            /// <summary>The variants in moredetails changed: bindings on them read them again.</summary>
            public void NotifyVariantsChanged()
            {
                OnPropertyChanged(nameof(moredetails));
            }
        }
    }
}

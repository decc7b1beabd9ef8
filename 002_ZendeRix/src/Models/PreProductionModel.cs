using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class PProduction
    {
        /// <summary>A small pack a production is packed into: how many, and whether its sticker is printed.</summary>
        public class TinyPack
        {
            public string Name { get; set; } = "";
            public double Qty { get; set; }
            public bool Print { get; set; }
            /// <summary>The location the packs are stocked in.</summary>
            public string LocationId { get; set; } = "";
            public TinyPack ShallowCopy() => (TinyPack)MemberwiseClone();
        }

        /// <summary>
        /// One ingredient of a production (or one by-product): the item, how much goes into one
        /// unit of the product (qty), and for a run of PrdQty units the estimate (Estqty = qty ×
        /// PrdQty) with its buying and selling value.
        /// </summary>
        public class PreProductionModel : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private double _qty;
            private double _prdQty = 1;
            private double _bp;
            private double _sp;

            public string uid { get; set; } = "";
            public string name { get; set; } = "";
            /// <summary>The ingredient's name (the same as name).</summary>
            [JsonIgnore] public string Name { get => name; set => name = value; }
            /// <summary>Its unit of quantity, tax rate and cost.</summary>
            public string iqtyin { get; set; } = "";
            public double tx { get; set; }
            public double cost { get; set; }
            public string LocationId { get; set; } = "";

            /// <summary>Quantity per unit of the product.</summary>
            public double qty { get => _qty; set { if (_qty == value) return; _qty = value; OnPropertyChanged(); InputChange(); } }
            /// <summary>Units of the product being made.</summary>
            public double PrdQty { get => _prdQty; set { if (_prdQty == value) return; _prdQty = value; OnPropertyChanged(); InputChange(); } }
            /// <summary>Buying and selling price of one unit of the ingredient.</summary>
            public double bp { get => _bp; set { if (_bp == value) return; _bp = value; OnPropertyChanged(); InputChange(); } }
            public double sp { get => _sp; set { if (_sp == value) return; _sp = value; OnPropertyChanged(); InputChange(); } }

            /// <summary>The estimated quantity for the run, and the quantity as shown (3 decimals).</summary>
            public double Estqty { get; set; }
            public double CalcQty { get; set; }
            /// <summary>A quantity approved at quality check, used instead of PrdQty × qty when above 0.</summary>
            public double ApprovedQty { get; set; }

            /// <summary>Buying value of one product's worth, of the whole run, and selling value of one product's worth.</summary>
            [JsonIgnore] public double TotalBp => bp * qty;
            [JsonIgnore] public double EstTotalBp => bp * Estqty;
            [JsonIgnore] public double TotalSp => sp * qty;

            #region Variant and unit of the ingredient
            public bool isVariant { get; set; }
            public int VIdx { get; set; }
            public string VName { get; set; } = "";
            public string VCode { get; set; } = "";
            public bool isUOM { get; set; }
            public string uomToUQC { get; set; } = "";
            public string uomBCode { get; set; } = "";
            #endregion

            public List<TinyPack> TinyPacks { get; set; } = new();

            /// <summary>Quality check result of a by-product line (ZendeRixConstants.QualityCheckStatus*); blank before any check.</summary>
            public string QualityCheckStatus { get; set; } = "";

            /// <summary>The variant key the ingredient's stock is kept under ("" for no variant).</summary>
            [JsonIgnore]
            public string IngredientStockVariantId => isVariant ? productionMore.ToStockVariantId(VIdx, VCode) : string.Empty;

            /// <summary>The locations the ingredient can be taken from (see productionMore.BuildLocationListAsync).</summary>
            [JsonIgnore] public IList<ItemsModel.LocationModel> Locations { get; set; } = new List<ItemsModel.LocationModel>();

            /// <summary>
            /// Loads the locations offered for the ingredient; a line with no location of its own
            /// takes the given one.
            /// </summary>
            public async Task LoadLocationList(string defaultLocationId = "")
            {
                if (string.IsNullOrEmpty(LocationId))
                    LocationId = productionMore.NormalizeLocationId(defaultLocationId);
                Locations = await productionMore.BuildLocationListAsync(uid);
                OnPropertyChanged(nameof(Locations));
                OnPropertyChanged(nameof(LocationId));
            }

            /// <summary>The name an ingredient made of a variant is listed under: "item - variant".</summary>
            public static string FormatIngredientName(string itemName, string variantName)
                => string.IsNullOrWhiteSpace(variantName) ? (itemName ?? "") : $"{itemName} - {variantName}";

            /// <summary>Marked for removal from the list.</summary>
            [JsonIgnore] public bool delete { get; set; }
            /// <summary>The item search popup is open for this row.</summary>
            [JsonIgnore] public bool popSearch { get; set; }
            /// <summary>The listed item chosen as the ingredient.</summary>
            [JsonIgnore] public ItemsModel.ItemsMain SelectItemPreProd { get; set; }

            /// <summary>The line as one text: "name (variant) qty unit".</summary>
            [JsonIgnore]
            public string IngrediantSerialized
                => (string.IsNullOrEmpty(VName) ? name : $"{name} ({VName})") + $" {qty:0.###} {iqtyin}".TrimEnd();

            /// <summary>Takes the variant the ingredient is made of.</summary>
            public void ApplyVariant(ItemsModel.ItemMoreVariant variant)
            {
                if (variant == null) { isVariant = false; VIdx = 0; VName = ""; VCode = ""; return; }
                isVariant = true;
                VIdx = variant.VIdx;
                VName = variant.VName ?? "";
                VCode = variant.VCode ?? "";
                OnPropertyChanged(nameof(VName));
            }

            /// <summary>Works the run estimate out again and refreshes the values shown.</summary>
            public void InputChange()
            {
                Estqty = qty * PrdQty;
                CalcQty = Math.Round(Estqty, 3);
                OnPropertyChanged(nameof(Estqty));
                OnPropertyChanged(nameof(CalcQty));
                OnPropertyChanged(nameof(TotalBp));
                OnPropertyChanged(nameof(EstTotalBp));
                OnPropertyChanged(nameof(TotalSp));
            }

            public PreProductionModel ShallowCopy()
            {
                var copy = (PreProductionModel)MemberwiseClone();
                copy.PropertyChanged = null;
                copy.TinyPacks = TinyPacks?.Select(t => t.ShallowCopy()).ToList() ?? new List<TinyPack>();
                return copy;
            }

            public void Dispose()
            {
                uid = ""; name = ""; iqtyin = ""; tx = 0; cost = 0; LocationId = ""; QualityCheckStatus = ""; Locations = new List<ItemsModel.LocationModel>();
                _qty = 0; _prdQty = 1; _bp = 0; _sp = 0; Estqty = 0; CalcQty = 0; ApprovedQty = 0;
                isVariant = false; VIdx = 0; VName = ""; VCode = ""; isUOM = false; uomToUQC = ""; uomBCode = "";
                TinyPacks = new List<TinyPack>();
                delete = false; popSearch = false; SelectItemPreProd = null;
                OnPropertyChanged(string.Empty);
            }
        }
    }
}

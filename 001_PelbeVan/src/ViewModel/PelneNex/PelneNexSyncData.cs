using ZendeRix;
using ZendeRix.Helper;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.ViewModel.PelneNex
{
    /// <summary>
    /// One variant of a parent product on the website, shown as a row
    /// beneath its product in the grid.
    /// </summary>
    public class PelneNexSyncRow : INotifyPropertyChanged
    {
        public string ProductId { get; set; } = string.Empty;
        public string VariantId { get; set; } = string.Empty;
        public string Sku { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        /// <summary>The parent product's own name, without size / flavour.</summary>
        public string BaseName { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public string Flavour { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public double OfferPrice { get; set; }
        public double ActualPrice { get; set; }
        public double Stock { get; set; }
        public string ImageUrl { get; set; } = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public bool HasSku => !string.IsNullOrWhiteSpace(Sku);
        public bool NoSku => !HasSku;

        /// <summary>"Medium Pomegranate" — the variant's own identity
        /// (empty for a product with no size or flavour).</summary>
        public string VariantLabel => string.Join(' ',
            new[] { Size, Flavour }.Where(s => !string.IsNullOrWhiteSpace(s)));

        /// <summary>
        /// What the variant cell shows — "Standard" for a product with no
        /// size or flavour.
        /// </summary>
        public string VariantDisplay =>
            VariantLabel is { Length: > 0 } label ? label : "Standard";

        // ── Cross-reference cache ───────────────────────────────────────
        // Matching is an O(pelbevanItems) scan per variant, and the grid's
        // virtualisation reads several bindings on every row as you scroll.
        // Built on first use and rebuilt by RebuildMatchIndex.
        private static Dictionary<string, ItemsMain>? _bySku;
        private static Dictionary<string, List<ItemsMain>>? _byProductId;

        /// <summary>Rebuild both match indexes — call when the pelbevanItems
        /// parallel set changes, so links are judged against the new data.</summary>
        public static void RebuildMatchIndex()
        {
            // Both indexes are non-null from here on, so Match never triggers another rebuild,
            // even if the scan below stops early; only a further RebuildMatchIndex call refreshes
            // them. Keys compare case-insensitively, so "ab-1" and "AB-1" are the same key.
            _bySku = new Dictionary<string, ItemsMain>(StringComparer.OrdinalIgnoreCase);
            _byProductId = new Dictionary<string, List<ItemsMain>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var itm in ItemsModel._itemList.ItemList)
                {
                    if (itm == null) continue;
                    var pid = itm.moredetails?.ecom?.PelneNex?.id;
                    if (!string.IsNullOrEmpty(pid))
                    {
                        // Several PelbeVan items can carry the same website product id, so each id
                        // maps to a list. Ids are trimmed here and ProductId is trimmed on lookup,
                        // so surrounding spaces never block a match.
                        if (!_byProductId.TryGetValue(pid.Trim(), out var bucket))
                            _byProductId[pid.Trim()] = bucket = new List<ItemsMain>();
                        bucket.Add(itm);
                    }
                    // Only listed items enter the SKU index. TryAdd keeps the first listed item
                    // for a SKU, and later items with the same SKU are never matched by SKU.
                    if (PelneNexSync.IsListed(itm))
                        _bySku.TryAdd(PelneNexSync.SkuOf(itm), itm);
                }
            }
            catch { }
        }

        /// <summary>The PelbeVan variant this row is already linked to — by
        /// product id first, then by a flat SKU match.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public PelneNexSync.JalrarixMatch? Match
        {
            // Computed afresh on every read, so each binding that reads it repeats the lookup; the
            // indexes keep that cheap.
            get
            {
                // Builds the indexes lazily on the first read from any row.
                if (_bySku == null || _byProductId == null) RebuildMatchIndex();

                // Product id wins. If the family is found but MatchWebsite finds no variant in it,
                // the lookup falls through to the SKU match rather than giving up.
                if (!string.IsNullOrWhiteSpace(ProductId) &&
                    _byProductId!.TryGetValue(ProductId.Trim(), out var family))
                {
                    var m = PelneNexSync.MatchWebsite(family, VariantId);
                    if (m != null) return m;
                }
                if (HasSku && _bySku!.TryGetValue(Sku, out var bySku))
                    return new PelneNexSync.JalrarixMatch(bySku, null);
                return null;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public ItemsMain? MatchedPelbeVanItem => Match?.Item;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsMatched => MatchedPelbeVanItem != null;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsNotMatched => MatchedPelbeVanItem == null;

        [Newtonsoft.Json.JsonIgnore]
        public string MatchedItemLabel => Match?.Label ?? "(not linked)";

        /// <summary>Re-check this row against PelbeVan and refresh the binds that depend on it.</summary>
        public void RefreshMatch()
        {
            // Raising these only makes the grid re-read Match. New links show only if
            // RebuildMatchIndex ran first.
            OnPropertyChanged(nameof(MatchedPelbeVanItem));
            OnPropertyChanged(nameof(IsMatched));
            OnPropertyChanged(nameof(IsNotMatched));
            OnPropertyChanged(nameof(MatchedItemLabel));
        }
    }

    /// <summary>
    /// The website's own view of a product — one row per parent product,
    /// with its variants expandable beneath it.
    /// </summary>
    public class PelneNexSyncProduct : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string ProductId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string ImageUrl { get; set; } = string.Empty;
        public ObservableCollection<PelneNexSyncRow> Variants { get; } = new();
        public bool IsGiftbox { get; set; }
      
        public string BrandId { get; set; } = string.Empty;
        public string Brand { get; set; } = string.Empty;
        public bool HasBrand => !string.IsNullOrWhiteSpace(Brand);

        /// <summary>The distinct brand(s) the linked PelbeVan items carry: a
        /// single brand reads plainly, several are joined with commas.</summary>
        public string PelbevanBrand => string.Join(", ",
            Variants.Select(v => v.MatchedPelbeVanItem?.Brand?.Trim())
                    .Where(b => !string.IsNullOrWhiteSpace(b))
                    .Distinct(StringComparer.OrdinalIgnoreCase));

        /// <summary>The linked PelbeVan items carry a different brand from the
        /// product being listed.</summary>
        public bool BrandDiffers => HasBrand && PelbevanBrand.Length > 0 &&
            !PelbevanBrand.Split(", ").Any(b =>
                string.Equals(b, Brand.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>How many variants this product has on the website.</summary>
        public int VariantCount => Variants.Count;

        /// <summary>A product with one variant needs no expanding — only one
        /// with several is worth the expander in the grid.</summary>
        public bool HasSeveralVariants => Variants.Count > 1;

        /// <summary>Every variant already resolves to a PelbeVan item — there is
        /// nothing left to find or create.</summary>
        public bool AllLinked => Variants.All(v => v.IsMatched);
        public bool NotAllLinked => !AllLinked;
        /// <summary>
        /// CanLinkWhole needs at least one unlinked variant, but CanSelect needs every variant
        /// unlinked. So a partly linked product can be linked but not selected. A product with no
        /// variants counts as all linked and can never be linked whole.
        /// </summary>
        public bool CanLinkWhole => NotAllLinked && !string.IsNullOrWhiteSpace(ProductId);

        /// <summary>How much of the product is linked: "2 of 3".</summary>
        public string LinkedSummary => $"{Variants.Count(v => v.IsMatched)} of {Variants.Count} linked";

        /// <summary>The whole product becomes one PelbeVan item carrying every
        /// variant — so a product is only selectable while NONE of its
        /// variants is already linked.</summary>
        public bool CanSelect => Variants.All(v => v.IsNotMatched) &&
            !string.IsNullOrWhiteSpace(ProductId);

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Turning selection on is refused while CanSelect is false. Turning it off is
                // always allowed.
                if (_isSelected == value || (value && !CanSelect)) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>The whole product as one website product with all its
        /// variants — so the import creates one PelbeVan item, not one per
        /// variant.</summary>
        public JalrarixProduct ToWebsiteProduct() => new()
        {
            Id = ProductId,
            Name = Name,
            Category = Category,
            Images = string.IsNullOrWhiteSpace(ImageUrl) ? new() : new() { ImageUrl },
            BrandId = BrandId,
            BrandName = Brand,
            IsGiftbox = IsGiftbox,
            Variants = Variants.Select(r => new JalrarixVariant
            {
                VariantId = r.VariantId, Sku = r.Sku, Size = r.Size, Flavour = r.Flavour,
                OfferPrice = r.OfferPrice, ActualPrice = r.ActualPrice,
                Stock = r.Stock, ImageUrl = r.ImageUrl
            }).ToList()
        };

        /// <summary>Re-check every variant against PelbeVan after a link is
        /// made, then let the UI re-read the match columns and buttons.</summary>
        public void RefreshMatch()
        {
            foreach (var r in Variants) r.RefreshMatch();
            // Drops the selection before CanSelect is re-raised, so a product that has just gained
            // a link cannot stay picked for import.
            if (!CanSelect) IsSelected = false;
            OnPropertyChanged(nameof(CanSelect));
            OnPropertyChanged(nameof(AllLinked));
            OnPropertyChanged(nameof(NotAllLinked));
            OnPropertyChanged(nameof(CanLinkWhole));
            OnPropertyChanged(nameof(LinkedSummary));
            OnPropertyChanged(nameof(PelbevanBrand));
            OnPropertyChanged(nameof(BrandDiffers));
        }
    }

    /// <summary>
    /// One PelbeVan item as the website sees it — states whether it is
    /// listed and stands ready to be sent from PelbeVan to the website by
    /// its SKU.
    /// </summary>
    public class PelneNexPelbevanItemRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public PelneNexPelbevanItemRow(ItemsMain item) => Item = item;

        public ItemsMain Item { get; }

        public string Name => Item.Name;
        public string Sku
        {
            get
            {
                var s = PelneNexSync.SkuOf(Item);
                if (!string.IsNullOrEmpty(s)) return s;
                // With no stored SKU, falls back to one built from uidx. For example, uidx "42"
                // gives "PELBEVAN-42". A blank uidx gives "", which makes CanSend false.
                return string.IsNullOrWhiteSpace(Item.uidx) ? "" : "PELBEVAN-" + Item.uidx;
            }
        }
        /// <summary>
        /// True only when the fallback SKU above is in use.
        /// </summary>
        public bool SkuIsGenerated => PelneNexSync.SkuOf(Item) == "" && Sku != "";
        public string Category => Item.Category;
        public double Price => Item.SellingPriceWtax;
        public double Mrp => Item.MRP;

        /// <summary>Has a SKU to send to the website by.</summary>
        public bool CanSend => !string.IsNullOrWhiteSpace(Sku);

        public bool IsListed => PelneNexSync.IsListed(Item);

        /// <summary>
        /// Unlisted items show an empty state cell.
        /// </summary>
        public string State => IsListed ? "Switched on" : "";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Same guard as the product selection: only items with a SKU to send can be
                // picked, but any item can be unpicked.
                if (_isSelected == value || (value && !CanSend)) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public void Refresh()
        {
            OnPropertyChanged(nameof(Sku));
            OnPropertyChanged(nameof(SkuIsGenerated));
            OnPropertyChanged(nameof(IsListed));
            OnPropertyChanged(nameof(State));
        }
    }
}

using ZendeRix.Constants;
using ZendeRix.Models.Sealed;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        private static readonly ItemsMainList _desktopItemList = new();

        /// <summary>
        /// The loaded items. A host request (the PWA server working for another outlet) reads that
        /// outlet's list instead, as pushed through PelbevanPref.PushHostOverrides.
        /// </summary>
        public static ItemsMainList _itemList => PelbevanPref.ItemListOverride ?? _desktopItemList;

        /// <summary>The outlet's locations, the units of quantity and the stock figures: the lists PelbevanPref holds.</summary>
        public static LocationListModel _locationList => PelbevanPref._locationList;
        public static QtyInList _qtyInList => PelbevanPref._qtyInList;
        /// <summary>The customer and price groups.</summary>
        public static PriceGroupList _priceGroupList { get; } = new();
        /// <summary>The item departments, main and sub categories.</summary>
        public static ItemCategoryList _itemCategory { get; } = new();
        /// <summary>The variant types (colour, size ...) items are made with; the same object as PelbevanPref._itemsVariants.</summary>
        public static ItemsVariantsPref _itemVarient => PelbevanPref._itemsVariants;
        /// <summary>The names of the printer configurations in a comma-separated id list.</summary>
        public static string ResolvePrinterConfigNames(string printerIds) => _itemCategory.ResolvePrinterConfigNames(printerIds);
        public static StockAvailableList _stockAvailable => PelbevanPref._stockAvailable;

        /// <summary>
        /// The items held in memory, the active ones (offered for sale and not disabled) and the
        /// search library built from them: one entry per barcode the counter can scan (the item
        /// code, each child code, each variant code and each unit barcode).
        /// </summary>
        public partial class ItemsMainList : IDisposable
        {
            private readonly object _lock = new();

            public List<ItemsMain> ItemList { get; set; } = new();
            public List<ItemsMain> ItemListActive { get; set; } = new();
            public List<ItemsSearchLibrary> ItemSearchList { get; set; } = new();

            /// <summary>The scan library; the same entries as ItemSearchList.</summary>
            public List<ItemsSearchLibrary> BarcodeList => ItemSearchList;

            /// <summary>When the list was last loaded; null forces the next load to read all.</summary>
            public DateTime? ItemUpdatedTime { get; set; }
            public bool isItemsLoading { get; set; }

            public ItemsMain GetItemByUid(string uid)
            {
                if (string.IsNullOrEmpty(uid)) return null;
                lock (_lock) return ItemList.FirstOrDefault(x => x.uidx == uid);
            }

            /// <summary>Adds an item without checking for one with the same UID.</summary>
            public void AddItemList(ItemsMain item)
            {
                if (item == null) return;
                lock (_lock)
                {
                    ItemList.Add(item);
                    AddSearchEntries(item);
                    if (IsActive(item)) ItemListActive.Add(item);
                }
            }

            /// <summary>Adds the item, or replaces the listed one with the same UID.</summary>
            public void AddEditItems(ItemsMain item)
            {
                if (item == null) return;
                lock (_lock)
                {
                    RemoveUnlocked(item.uidx);
                    ItemList.Add(item);
                    AddSearchEntries(item);
                    if (IsActive(item)) ItemListActive.Add(item);
                }
            }

            /// <summary>Rebuilds the active list (offered for sale, not disabled) from the items held.</summary>
            public void InvalidateActiveCache()
            {
                lock (_lock) ItemListActive = ItemList.Where(IsActive).ToList();
            }

            /// <summary>Same as AddEditItems; used after an item is stored.</summary>
            public void AddOrReplace(ItemsMain item) => AddEditItems(item);

            /// <summary>Removes the item and its search entries; false when it was not listed.</summary>
            public bool RemoveItemList(ItemsMain item)
            {
                if (item == null) return false;
                lock (_lock) return RemoveUnlocked(item.uidx);
            }

            private bool RemoveUnlocked(string uid)
            {
                if (string.IsNullOrEmpty(uid)) return false;
                int removed = ItemList.RemoveAll(x => x.uidx == uid);
                ItemListActive.RemoveAll(x => x.uidx == uid);
                ItemSearchList.RemoveAll(x => x.UID == uid);
                return removed > 0;
            }

            /// <summary>Rebuilds the active list and the search library from ItemList.</summary>
            public void ReloadItemListActive()
            {
                lock (_lock)
                {
                    ItemListActive = ItemList.Where(IsActive).ToList();
                    ItemSearchList = new List<ItemsSearchLibrary>();
                    foreach (var item in ItemList) AddSearchEntries(item);
                }
            }

            private static bool IsActive(ItemsMain item) => item.AllowSales && !item.IsDisable;

            private void AddSearchEntries(ItemsMain item)
            {
                ItemSearchList.AddRange(ItemsSearchLibrary.FromItem(item));
            }

            /// <summary>Items of a restaurant POS category (and sub category) that can be sold.</summary>
            private IEnumerable<ItemsMain> RestaurantPosCategory(string category, string mainCategory)
                => ItemListActive.Where(a => a.Category == category && a.main == (mainCategory ?? "") && !(a.moredetails?.isChild ?? false));

            public int GetRestaurantPosCategoryTotalCount(string category, string mainCategory, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                lock (_lock) return RestaurantPosCategory(category, mainCategory).Count();
            }

            public List<ItemsMain> GetRestaurantPosCategoryItemsPage(string category, string mainCategory, int skip, int take, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                lock (_lock) return RestaurantPosCategory(category, mainCategory).Skip(skip).Take(take).ToList();
            }

            public void Dispose()
            {
                lock (_lock)
                {
                    ItemList.Clear();
                    ItemListActive.Clear();
                    ItemSearchList.Clear();
                }
            }
        }

        /// <summary>
        /// One scannable entry of an item: the item itself (IsMain), a child code, a variant, a
        /// unit of measure or a batch, with the barcode that finds it.
        /// </summary>
        public partial class ItemsSearchLibrary
        {
            public string UID { get; set; } = "";
            public string Name { get; set; } = "";
            public string NameAli { get; set; } = "";
            public string SubName { get; set; } = "";
            public string Barcode { get; set; } = "";
            public string HSN { get; set; } = "";
            public ItemsType porc { get; set; } = ItemsType.goods;
            public ItemsMain Item { get; set; }
            public bool IsMain { get; set; }
            public bool IsChild { get; set; }
            public CodeAdv Child { get; set; }
            public bool IsVariant { get; set; }
            public ItemMoreVariant Variant { get; set; }
            public bool IsUOM { get; set; }
            public UoMValue UOM { get; set; }
            public bool IsBatch { get; set; }
            public BatchDetails Batch { get; set; }
            public bool IsService { get; set; }
            public bool isBOM { get; set; }
            public bool IsSelected { get; set; }
            public double Stock { get; set; }
            public bool HasBarcode => !string.IsNullOrEmpty(Barcode);
            public more_details moredetails => Item?.moredetails;

            /// <summary>The entries of one item: itself, its child codes, variants and units.</summary>
            public static List<ItemsSearchLibrary> FromItem(ItemsMain item)
            {
                var list = new List<ItemsSearchLibrary>();
                if (item == null) return list;
                var md = item.moredetails ?? new more_details();
                ItemsSearchLibrary Entry(string name, string barcode) => new()
                {
                    UID = item.uidx,
                    Name = name,
                    NameAli = item.NameAli,
                    HSN = item.NameAli,
                    Barcode = barcode ?? "",
                    porc = item.porc,
                    Item = item,
                    IsService = md.isService || item.porc == ItemsType.service,
                    isBOM = md.prdmore != null && md.prdmore.Any(),
                };
                var main = Entry(item.Name, item.code);
                main.IsMain = true;
                list.Add(main);
                foreach (var child in md.CodeAdvList ?? new())
                {
                    var e = Entry(string.IsNullOrEmpty(child.Name) ? item.Name : child.Name, child.Code);
                    e.IsChild = true;
                    e.Child = child;
                    list.Add(e);
                }
                foreach (var variant in md.VariantList ?? new List<ItemMoreVariant>())
                {
                    var e = Entry(item.Name, variant.VCode);
                    e.IsVariant = true;
                    e.Variant = variant;
                    e.SubName = variant.VName;
                    list.Add(e);
                }
                foreach (var uom in md.UoM ?? new())
                {
                    var e = Entry(item.Name, uom.BCode);
                    e.IsUOM = true;
                    e.UOM = uom;
                    e.SubName = uom.ToUQC;
                    list.Add(e);
                }
                return list;
            }

            // The stock figures the billing search shows on an entry, its categories and the
            // duplicate filter of the search results.
            /// <summary>Stock coming in on held documents (the stock overlay of the search).</summary>
            public double StockInHold { get; set; }

            /// <summary>Stock going out on held documents.</summary>
            public double StockOutHold { get; set; }

            /// <summary>The item's whole stock forecast, put on its main entry.</summary>
            public double MergedStock { get; set; }

            /// <summary>The item is not sold, only used in production.</summary>
            public bool ProdOnly => Item != null && !Item.AllowSales;

            /// <summary>
            /// The item's department, main and sub category, URL-escaped and joined by commas
            /// ("Dairy,Frozen%20Food").
            /// </summary>
            public string Cat => Item == null ? "" : string.Join(",",
                new[] { Item.Category, Item.main, Item.sub }
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => Uri.EscapeDataString(c.Trim())));

            /// <summary>
            /// The entries with one row kept where several show the same thing (same item, name,
            /// sub name, barcode and price), as a central barcode can map to several variants or
            /// batches alike; the first of each stays and the order is kept.
            /// </summary>
            public static List<ItemsSearchLibrary> DeduplicateForSearch(IEnumerable<ItemsSearchLibrary> entries)
            {
                var list = new List<ItemsSearchLibrary>();
                if (entries == null) return list;
                var seen = new HashSet<(string, string, string, string, double)>();
                foreach (var e in entries)
                {
                    if (e == null) continue;
                    double price = e.IsVariant && e.Variant != null ? e.Variant.VPrice : e.Item?.SellingPrice ?? 0;
                    if (seen.Add((e.UID ?? "", e.Name ?? "", e.SubName ?? "", e.Barcode ?? "", price)))
                        list.Add(e);
                }
                return list;
            }

            /// <summary>
            /// A variant entry's price with the item's VAT: the variant's own price, or the item's
            /// selling price when the variant has none (as billing takes it).
            /// </summary>
            public double VariantPriceWithTax => Item == null ? 0
                : ZendeRixHelper.TaxCalc(Variant != null && Variant.VPrice > 0 ? Variant.VPrice : Item.SellingPrice, Item.VAT, isIndividual: true);

            // The search text of an entry, its central sync id, and the purchase bill a purchase
            // return search tagged it with.
            /// <summary>The purchase bill line the entry was found on (purchase return search).</summary>
            public PurchaseDetails purchaseDetails { get; set; }

            /// <summary>The purchase bill (InvNo) a variant entry was found on.</summary>
            public string InvNo { get; set; } = "";

            /// <summary>The central sync id: the variant's own, else the item's.</summary>
            public string CentralSyncId =>
                IsVariant && !string.IsNullOrEmpty(Variant?.CentralSyncId) ? Variant.CentralSyncId : Item?.moredetails?.CentralSyncId ?? "";

            /// <summary>
            /// What a search key is matched against: name, sub name, alias, barcode and UID, each
            /// upper-cased without spaces, joined by '|' (e.g. "RED TEA" gives "REDTEA|...").
            /// </summary>
            public string ItemSearchCaps =>
                string.Join("|", new[] { Name, SubName, NameAli, Barcode, UID }
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Select(s => s.Replace(" ", "").ToUpperInvariant()));
        }

        /// <summary>One variant of an item (size, colour ...), or the item's variant settings.</summary>
        public class ItemMoreVariant
        {
            /// <summary>The item is sold in variants.</summary>
            public bool HasVariant { get; set; }
            public int VIdx { get; set; }
            public string VName { get; set; } = "";
            public string VType { get; set; } = "";
            public string VCode { get; set; } = "";
            public double VPrice { get; set; }
            public double VQty { get; set; }
            /// <summary>All variants share the item code.</summary>
            public bool SingleCode { get; set; }
            /// <summary>Each variant has its own code.</summary>
            public bool MultiCode { get; set; }
            public string BatchNo { get; set; } = "";
            public string InvNo { get; set; } = "";
            public string CentralSyncId { get; set; } = "";
            public string JalrarixVariantId { get; set; } = "";
            public ItemMoreVariant ShallowCopy() => (ItemMoreVariant)MemberwiseClone();

            /// <summary>Clears the variant back to none.</summary>
            public void Dispose()
            {
                HasVariant = false; VIdx = 0; VName = ""; VType = ""; VCode = ""; VPrice = 0; VQty = 0;
                SingleCode = false; MultiCode = false; BatchNo = ""; InvNo = ""; CentralSyncId = ""; JalrarixVariantId = "";
            }
        }
    }
}

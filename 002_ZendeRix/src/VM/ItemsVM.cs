/*
 * Filters and sorts the shared item list in ItemsModel._itemList.ItemList for an item browser, and
 * builds the choice lists that drive those filters. Department, main and sub category lists
 * cascade: each selection raises change notices for the next list, which is rebuilt from the
 * shared list on every read. SearchItems applies the type, sales, category, colour, pattern and
 * search-key filters in turn, then the chosen sort, and publishes the result as searchList. Only
 * the constructor and the searchKey, sortBy and FilterBy setters rerun it; after changing the
 * other selections or check boxes, a caller must call SearchItems itself.
 */
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM
{
    public class ItemsVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the setter's own property name; the computed lists that depend
        /// on a setter are named explicitly at the call sites instead.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The selection fields start empty, and SearchItems treats "", null and "All" alike as no
        /// filter.
        /// </summary>
        private string _Department = "";
        private string _mainCat = "";
        private string _SubCat = "";
        private string _color = "";
        private string _pattern = "";

        /// <summary>
        /// Field initializers run before this body, so _FilterBy and _sortBy already hold their
        /// first entries when SearchItems reads FilterBy.value and sortBy.
        /// </summary>
        public ItemsVM()
        {
            SearchItems();
        }

        /// <summary>
        /// Rebuilt from the whole item list on every read. Example: categories Toys, Food, Toys
        /// give ["All", "Food", "Toys"], because "All" is inserted after sorting and so always
        /// comes first.
        /// </summary>
        public IList<string> deptList
        {
            get
            {
                // Get distinct non-null categories from ItemList
                var distinctCategories = ZendeRix.Models.ItemsModel._itemList.ItemList
                                        .Where(x => !string.IsNullOrEmpty(x.Category))
                                        .Select(x => x.Category)
                                        .Distinct()
                                        .OrderBy(x => x)
                                        .ToList();

                // Add "All" as the first item
                distinctCategories.Insert(0, "All");

                return distinctCategories;
            }
        }
        public string Department
        {
            get { return _Department; }
            set
            {
                // mainCat and SubCat keep their values here, so a main category picked under an
                // earlier department stays set until it is changed.
                _Department = value;
                OnPropertyChanged();
                // mainList and ShowMainList are computed from Department, so the view is told to
                // read them again.
                OnPropertyChanged(nameof(mainList));
                OnPropertyChanged(nameof(ShowMainList));
            }
        }

        public IList<string> mainList
        {
            get
            {
                return LoadMainList();
            }
        }

        /// <summary>
        /// Returns an empty list when no department, or "All", is chosen, so ShowMainList turns
        /// false. Otherwise it returns "All" followed by the distinct, sorted main values of that
        /// department's items.
        /// </summary>
        public IList<string> LoadMainList()
        {
            if (Department == null || Department == "" || Department == "All")
            {
                return new List<string>();
            }

            return new List<string> { "All" }
                .Concat(ZendeRix.Models.ItemsModel._itemList.ItemList
                    .Where(x => x.Category == Department && !string.IsNullOrEmpty(x.main))
                    .Select(x => x.main)
                    .Distinct()
                    .OrderBy(x => x))
                .ToList();
        }
        /// <summary>
        /// Each read calls LoadMainList and rescans the whole item list.
        /// </summary>
        public bool ShowMainList => mainList.Count > 0;
        public string mainCat
        {
            get { return _mainCat; }
            set
            {
                _mainCat = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(subList));
                OnPropertyChanged(nameof(ShowSubList));
            }
        }

        public IList<string> subList
        {
            get
            {
                return LoadSubList();
            }
        }

        /// <summary>
        /// Filters on both Department and mainCat. Any real mainCat yields at least ["All"], so
        /// ShowSubList is true even when no sub values match.
        /// </summary>
        public IList<string> LoadSubList()
        {
            if (mainCat == null || mainCat == "" || mainCat == "All")
            {
                return new List<string>();
            }

            return new List<string> { "All" }
                .Concat(ZendeRix.Models.ItemsModel._itemList.ItemList
                    .Where(x => x.Category == Department && x.main == mainCat && !string.IsNullOrEmpty(x.sub))
                    .Select(x => x.sub)
                    .Distinct()
                    .OrderBy(x => x))
                .ToList();
        }
        public bool ShowSubList => subList.Count > 0;
        public string SubCat
        {
            get { return _SubCat; }
            set
            {
                _SubCat = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Covers the whole item list, not the chosen department. It reads moredetails.StockDetails
        /// on every item.
        /// </summary>
        public IList<string> colorList
        {
            get
            {
                return new List<string> { "All" }
                                        .Concat(ZendeRix.Models.ItemsModel._itemList.ItemList
                                        .Where(x => !string.IsNullOrEmpty(x.moredetails.StockDetails.Colour))
                                        .Select(x => x.moredetails.StockDetails.Colour)
                                        .Distinct()
                                        .OrderBy(x => x))
                                        .ToList();
            }
        }
        public string color
        {
            get { return _color; }
            set
            {
                _color = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Built the same way as colorList, from StockDetails.Pattern.
        /// </summary>
        public IList<string> patternList
        {
            get
            {
                return new List<string> { "All" }
                                        .Concat(ZendeRix.Models.ItemsModel._itemList.ItemList
                                        .Where(x => !string.IsNullOrEmpty(x.moredetails.StockDetails.Pattern))
                                        .Select(x => x.moredetails.StockDetails.Pattern)
                                        .Distinct()
                                        .OrderBy(x => x))
                                        .ToList();
            }
        }
        public string pattern
        {
            get { return _pattern; }
            set
            {
                _pattern = value;
                OnPropertyChanged();
            }
        }

        private string _searchKey = "";
        /// <summary>
        /// Every change, such as each typed character, reruns the full filter and sort.
        /// </summary>
        public string searchKey
        {
            get { return _searchKey; }
            set
            {
                _searchKey = value;
                OnPropertyChanged();
                SearchItems();
            }
        }

        /// <summary>
        /// Read live from CentralSyncStatic on each access; nothing here raises a change notice for
        /// it.
        /// </summary>
        public bool IsCentralSyncEnabled => CentralSyncStatic._centralSync.IsEnabled;

        /// <summary>
        /// Being expression-bodied, each read builds new objects. A later read therefore holds
        /// instances that are not reference-equal to _sortBy. Each value string pairs with a branch
        /// in the sort step of SearchItems.
        /// </summary>
        public static IList<SortByListMd> sortByList => new List<SortByListMd>()
        {
            new SortByListMd { title = "UID Ascending", value = "uid", isAsc = true },
            new SortByListMd { title = "UID Descending", value = "uid", isAsc = false },
            new SortByListMd { title = "Name Ascending", value = "name", isAsc = true },
            new SortByListMd { title = "Name Descending", value = "name", isAsc = false },
            new SortByListMd { title = "Tax Ascending", value = "tax", isAsc = true },
            new SortByListMd { title = "Tax Descending", value = "tax", isAsc = false },
            new SortByListMd { title = "Buying Price Ascending", value = "bprice", isAsc = true },
            new SortByListMd { title = "Buying Price Descending", value = "bprice", isAsc = false },
            new SortByListMd { title = "Selling Price Ascending", value = "sprice", isAsc = true },
            new SortByListMd { title = "Selling Price Descending", value = "sprice", isAsc = false },
            new SortByListMd { title = "MRP Ascending", value = "mrp", isAsc = true },
            new SortByListMd { title = "MRP Descending", value = "mrp", isAsc = false },
            new SortByListMd { title = "Department Ascending", value = "cat", isAsc = true },
            new SortByListMd { title = "Department Descending", value = "cat", isAsc = false },
        };

        public class SortByListMd
        {
            public string title { get; set; }
            public string value { get; set; }
            public bool isAsc { get; set; } = true;
        }

        /// <summary>
        /// Defaults to "UID Ascending".
        /// </summary>
        private SortByListMd _sortBy = sortByList.FirstOrDefault();
        public SortByListMd sortBy
        {
            get { return _sortBy; }
            set
            {
                _sortBy = value;
                OnPropertyChanged();
                SearchItems();
            }
        }

        /// <summary>
        /// Also rebuilt on every read. The "All" entry has a null value, which SearchItems reads as
        /// no type filter.
        /// </summary>
        public static IList<FilterByListMd> FilterByList => new List<FilterByListMd>()
        {
            new FilterByListMd { title = "All", value = null },
            new FilterByListMd { title = "Goods", value = ItemsType.goods },
            new FilterByListMd { title = "Services", value = ItemsType.service },
            new FilterByListMd { title = "Spare Parts", value = ItemsType.SpareParts },
            new FilterByListMd { title = "Packing", value = ItemsType.Packing },
            new FilterByListMd { title = "Packages", value = ItemsType.package },
            new FilterByListMd { title = "Subscription", value = ItemsType.Subscription },
            new FilterByListMd { title = "Production", value = ItemsType.production },
            new FilterByListMd { title = "OnDemandProduct", value = ItemsType.OnDemandProduct },
        };

        public class FilterByListMd
        {
            public string title { get; set; } = "";
            /// <summary>The item kind to list; null lists every kind ("All").</summary>
            public ItemsType? value { get; set; }
        }

        /// <summary>
        /// Starts on "All", so the first search keeps every item kind.
        /// </summary>
        private FilterByListMd _FilterBy = FilterByList.FirstOrDefault();
        public FilterByListMd FilterBy
        {
            get { return _FilterBy; }
            set
            {
                _FilterBy = value;
                OnPropertyChanged();
                SearchItems();
            }
        }

        private bool _salesitem = false;
        /// <summary>
        /// When true, only items with AllowSales are kept, and chkNotSales is then ignored.
        /// </summary>
        public bool salesitem
        {
            get { return _salesitem; }
            set
            {
                _salesitem = value;
                OnPropertyChanged();
            }
        }

        private bool _chkNotSales;
        /// <summary>
        /// Only applies while salesitem is false; it then keeps items whose AllowSales is false.
        /// </summary>
        public bool chkNotSales
        {
            get { return _chkNotSales; }
            set
            {
                _chkNotSales = value;
                OnPropertyChanged();
            }
        }
        
        private bool _chkServices;
        /// <summary>
        /// Stacks with FilterBy and chkProduction. Ticking both chkServices and chkProduction, or
        /// pairing chkServices with a different FilterBy kind, leaves an empty result.
        /// </summary>
        public bool chkServices
        {
            get { return _chkServices; }
            set
            {
                _chkServices = value;
                OnPropertyChanged();
            }
        }

        private bool _chkProduction;
        public bool chkProduction
        {
            get { return _chkProduction; }
            set
            {
                _chkProduction = value;
                OnPropertyChanged();
            }
        }

        public IList<ItemsModel.ItemsMain> searchList { get; set; }
        public IEnumerable searchResult { get; set; }
        /// <summary>
        /// Starts from items that are not children, not variants and not disabled. It narrows the
        /// list step by step, with each filter materialised by ToList, then sorts, then publishes
        /// the result.
        /// </summary>
        public void SearchItems()
        {
            var tempList = ZendeRix.Models.ItemsModel._itemList.ItemList
                .Where(x => !x.moredetails.isChild && !x.moredetails.isVariant && !x.IsDisable)
                .ToList();
            //-------type----
            if (FilterBy.value != null)
            {
                // Compares the item's porc kind with the nullable FilterBy.value; this line runs
                // only when a specific kind is chosen.
                tempList = tempList.Where(x => x.porc == FilterBy.value).ToList();

            }
            //---sales----------

            if (!salesitem)
            {
                if (chkNotSales)
                    tempList = tempList.Where(x => !x.AllowSales).ToList();
            }
            else
            {
                tempList = tempList.Where(x => x.AllowSales).ToList();
            }

            //---services Check-------------
            if (chkServices)
            {
                tempList = tempList.Where(x => x.porc == ItemsType.service).ToList();
            }

            //----Production Check-------
            if (chkProduction)
            {
                tempList = tempList.Where(x => x.porc == ItemsType.production).ToList();
            }
            //--------dept-already--
            if (Department != "All" && Department != "" && Department != null)
            {
                // Keeps items whose Category equals Department exactly; the main and sub category
                // filters below work the same way on their own fields.
                tempList = tempList.Where(x => x.Category == Department).ToList();
            }
            //--main Cat--
            if (mainCat != "All" && mainCat != "" && mainCat != null)
            {
                tempList = tempList.Where(x => x.main == mainCat).ToList();
            }
            //--sub cat--
            if (SubCat != "All" && SubCat != "" && SubCat != null)
            {
                tempList = tempList.Where(x => x.sub == SubCat).ToList();
            }
            //--Color-----
            if (color != "All" && color != "" && color != null)
            {
                tempList = tempList.Where(x => x.moredetails.StockDetails.Colour == color).ToList();
            }
            //--Pattern-----
            if (pattern != "All" && pattern != "" && pattern != null)
            {
                tempList = tempList.Where(x => x.moredetails.StockDetails.Pattern == pattern).ToList();
            }
            //--Search Key----
            string SearKeyValue = PelbeVanDb.MEs(searchKey);
            // The branch is entered only when the key contains an upper-case "C$"; both "C$" and
            // "c$" are then stripped and the rest is searched as typed.
            if (SearKeyValue.Contains("C$"))
            {
                SearKeyValue = SearKeyValue.Replace("C$", "");
                SearKeyValue = SearKeyValue.Replace("c$", "");
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 11)
            {
                // '$'+code+UID

                string code = SearKeyValue.Substring(1, 5);
                // An 11-character key is "$", a five-character code, then UID characters. Example:
                // "$0012345678" gives code "00123". Because it starts with "0", "0123" goes
                // through ConvertToInt and back to a string, and only that code is searched.
                if (code.StartsWith("0")) { code = code.Substring(1).ConvertToInt().ToString(); }
                SearKeyValue = code;
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 10)
            {
                // '$'+code+UID

                string code = SearKeyValue.Substring(1, 4);
                // Same as the 11-character form, but with a four-character code taken from
                // positions 1 to 4.
                if (code.StartsWith("0")) { code = code.Substring(1).ConvertToInt().ToString(); }
                SearKeyValue = code;
            }


            // An item matches when any of six fields contains the key, compared
            // case-insensitively. Matching is by substring, so a code key of "12" also matches UID
            // 312 or a name containing "12".
            tempList = tempList.Where(x =>
                            x.Name.ToUpper().Contains(SearKeyValue.ToUpper()) ||
                            x.UID.ToString().Contains(SearKeyValue.ToUpper()) ||
                            x.moredetails.CentralSyncId.ToLower().Contains(SearKeyValue.ToLower()) ||
                            x.code.ToUpper().Contains(SearKeyValue.ToUpper()) ||
                            x.moredetails.StockDetails.ArticleNo.ToUpper().Contains(SearKeyValue.ToUpper()) ||
                            x.moredetails.StockDetails.Part.ToUpper().Contains(SearKeyValue.ToUpper())
                        ).ToList();

            //--sorting---
            if (sortBy == null)
            {
                // Assigning through the setter runs SearchItems again, nested, and that run sorts
                // by UID. This run then continues without a sort step, and its list is the one
                // left in searchList.
                sortBy = sortByList.First();
            }
            else if (sortBy.value == "uid")
            {
                tempList = sortBy.isAsc ? tempList.OrderBy(x => x.UID).ToList() : tempList.OrderByDescending(x => x.UID).ToList();
            }
            else if (sortBy.value == "name")
            {
                tempList = sortBy.isAsc ? tempList.OrderBy(x => x.Name).ToList() : tempList.OrderByDescending(x => x.Name).ToList();
            }
            else if (sortBy.value == "tax")
            {
                tempList = sortBy.isAsc ? tempList.OrderBy(x => x.VAT).ToList() : tempList.OrderByDescending(x => x.VAT).ToList();
            }
            else if (sortBy.value == "bprice")
            {
                tempList = sortBy.isAsc ? tempList.OrderBy(x => x.BuyingPrice).ToList() : tempList.OrderByDescending(x => x.BuyingPrice).ToList();
            }
            else if (sortBy.value == "sprice")
            {
                tempList = sortBy.isAsc ? tempList.OrderBy(x => x.SellingPrice).ToList() : tempList.OrderByDescending(x => x.SellingPrice).ToList();
            }
            else if (sortBy.value == "mrp")
            {
                tempList = sortBy.isAsc ? tempList.OrderBy(x => x.MRP).ToList() : tempList.OrderByDescending(x => x.MRP).ToList();
            }
            else if (sortBy.value == "cat")
            {
                tempList = sortBy.isAsc ? tempList.OrderBy(x => x.Category).ToList() : tempList.OrderByDescending(x => x.Category).ToList();
            }
            else
            {
                // An unknown sort value is handled the same way as a null one: the setter resets
                // it to the first entry and reruns the search.
                sortBy = sortByList.First();
            }

            searchList = tempList;
            // searchList is an auto-property, so the view learns of the new list only through this
            // explicit notice.
            OnPropertyChanged(nameof(searchList));
        }

    }
}

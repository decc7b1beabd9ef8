using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The restaurant POS menu kept with the category lists: its department tiles (Data), built
    /// from the items on sale in the saved menu order (pelbevan_pref 'RestaurantPosCategoryOrder':
    /// {"Categories":[...],"SubCategories":{dept:[mains]}}), and the state of the category
    /// browse (search or items shown, the department and main being browsed, the paging progress).
    /// </summary>
    public partial class ItemCategoryList
    {
        private bool _showSearch;
        private bool _catItemsShown;
        private bool _restCategoryBrowseBatchLoading;
        private int _restCategoryBrowseLoaded;
        private int _restCategoryBrowseTotal;

        /// <summary>The department tiles of the restaurant menu.</summary>
        public ObservableCollection<ItemsModel.itemCategory> Data { get; set; } = new();

        /// <summary>The menu shows its item search instead of the category items.</summary>
        public bool ShowSearch
        {
            get => _showSearch;
            set { if (_showSearch == value) return; _showSearch = value; OnPropertyChanged(); }
        }

        /// <summary>The items of an opened category are shown.</summary>
        public bool CatItemsShown
        {
            get => _catItemsShown;
            set { if (_catItemsShown == value) return; _catItemsShown = value; OnPropertyChanged(); }
        }

        /// <summary>The department and main category being browsed.</summary>
        public string RestBrowseCategory { get; private set; } = "";
        public string RestBrowseMain { get; private set; } = "";

        public bool RestCategoryBrowseBatchLoading
        {
            get => _restCategoryBrowseBatchLoading;
            private set { if (_restCategoryBrowseBatchLoading == value) return; _restCategoryBrowseBatchLoading = value; OnPropertyChanged(); }
        }

        /// <summary>How many of the browsed category's items are shown, of how many.</summary>
        public int RestCategoryBrowseLoaded { get => _restCategoryBrowseLoaded; private set { _restCategoryBrowseLoaded = value; OnPropertyChanged(); } }
        public int RestCategoryBrowseTotal { get => _restCategoryBrowseTotal; private set { _restCategoryBrowseTotal = value; OnPropertyChanged(); } }
        public string RestCategoryBrowseProgressText => RestCategoryBrowseTotal > 0 ? $"{RestCategoryBrowseLoaded} / {RestCategoryBrowseTotal}" : "";

        /// <summary>Shows the opened category's items (not the search).</summary>
        public void ShowCatItems()
        {
            ShowSearch = false;
            CatItemsShown = true;
        }

        /// <summary>A main category of a department tile is opened for browsing.</summary>
        public void EnterRestCategory(ItemsModel.itemCategory parent, string mainCategory)
        {
            RestBrowseCategory = parent?.Category ?? "";
            RestBrowseMain = mainCategory ?? "";
            OnPropertyChanged(nameof(RestBrowseCategory));
            OnPropertyChanged(nameof(RestBrowseMain));
            RestCategoryBrowseLoaded = 0;
            RestCategoryBrowseTotal = 0;
            OnPropertyChanged(nameof(RestCategoryBrowseProgressText));
            ShowCatItems();
        }

        /// <summary>A page of the browsed category is being added.</summary>
        public void SetRestCategoryBrowseBatchLoading(bool loading) => RestCategoryBrowseBatchLoading = loading;

        public void UpdateRestCategoryBrowseProgress(int loaded, int total)
        {
            RestCategoryBrowseLoaded = Math.Max(0, loaded);
            RestCategoryBrowseTotal = Math.Max(0, total);
            OnPropertyChanged(nameof(RestCategoryBrowseProgressText));
        }

        /// <summary>
        /// Puts the menu's department tiles in their saved order (and each tile's mains). An empty
        /// menu is first built from the items on sale: one tile per department (blank: "General")
        /// with its main categories; child items are not counted.
        /// </summary>
        public async Task RestoreRestaurantPosCategoryOrderAsync()
        {
            if (Data.Count == 0)
            {
                var items = (ItemsModel._itemList?.ItemList ?? new List<ItemsModel.ItemsMain>())
                    .Where(x => x != null && x.isSale != "false" && x.isSale != "0" && !(x.moredetails?.isChild ?? false))
                    .ToList();
                foreach (var dept in items.GroupBy(x => string.IsNullOrWhiteSpace(x.Category) ? "General" : x.Category.Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    var tile = new ItemsModel.itemCategory { Category = dept.Key, IsMain = true, Active = true };
                    foreach (var main in dept.Select(x => (x.main ?? "").Trim()).Where(m => m.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(m => m, StringComparer.OrdinalIgnoreCase))
                        tile.SubCat.Add(new ItemsModel.catDetails { catName = main });
                    Data.Add(tile);
                }
            }

            List<string>? savedDepts = null;
            Dictionary<string, List<string>>? savedMains = null;
            try
            {
                string row = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='RestaurantPosCategoryOrder' LIMIT 1;", "");
                if (ZendeRixHelper.IsValidJson(row))
                {
                    var o = JObject.Parse(row);
                    savedDepts = o["Categories"]?.ToObject<List<string>>();
                    savedMains = o["SubCategories"]?.ToObject<Dictionary<string, List<string>>>();
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(RestoreRestaurantPosCategoryOrderAsync));
            }

            // Saved names first in their saved order, the rest after in their present order.
            static int Rank(List<string>? saved, string name)
            {
                int i = saved?.FindIndex(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) ?? -1;
                return i < 0 ? int.MaxValue : i;
            }

            var ordered = Data.Select((t, i) => (t, i)).OrderBy(x => Rank(savedDepts, x.t.Category)).ThenBy(x => x.i).Select(x => x.t).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                var tile = ordered[i];
                tile.Index = i;
                tile.NavIndex = i;
                var mainsOrder = savedMains?.FirstOrDefault(kv => string.Equals(kv.Key, tile.Category, StringComparison.OrdinalIgnoreCase)).Value;
                if (mainsOrder != null && tile.SubCat.Count > 1)
                {
                    var subs = tile.SubCat.Select((s, j) => (s, j)).OrderBy(x => Rank(mainsOrder, x.s.catName)).ThenBy(x => x.j).Select(x => x.s).ToList();
                    tile.SubCat = new ObservableCollection<ItemsModel.catDetails>(subs);
                }
                int at = Data.IndexOf(tile);
                if (at != i) Data.Move(at, i);
            }
            OnPropertyChanged(nameof(Data));
        }
    }
}

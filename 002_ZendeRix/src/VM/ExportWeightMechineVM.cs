/*
 * Manages a weighing-machine PLU list for a WPF screen. Items with w equal to "y" form the PLU
 * list, and other items not marked "dis" form a searchable pick list. After the item and category
 * caches load, FilterItemList builds the pick list from the search text and category.
 * ConvertToPlu, DeletePluItem and ClearAllItemPluItem move items between the two lists by setting
 * or clearing w and plu and saving each item. The export methods walk SortedPluItemList and write
 * one line or row per PLU item in the layout of the chosen machine.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.VM;

namespace ZendeRix.VM
{
    public partial class ExportWeightMechineVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Its type is the Models class, while the unqualified ExportWeightMechineModel further
        /// down resolves to the nested class at the end of this view model.
        /// </summary>
        private ObservableCollection<ZendeRix.Models.ExportWeightMechineModel> _exportWeightModel;

        /// <summary>
        /// The toolkit generates a SelectedItem property from this field; edit and delete act on
        /// that row only.
        /// </summary>
        [ObservableProperty]
        private ItemsMain _selectedItem;
        private bool _isSelectChecked;
        private ObservableCollection<ExportWeightMechineModel>? _exportWeightMechineList;
        private string _searchItemList = string.Empty;
        private string _categoryFilter = string.Empty;
        private string _searchPluItem = string.Empty;

        /// <summary>
        /// Compared in lower case by ExportToPLU to pick the line layout: "annova", "mi", "ace",
        /// "txp" or "dahuaold".
        /// </summary>
        [ObservableProperty]
        private string _selectedPluMachine = string.Empty;

        public ExportWeightMechineVM()
        {
            LoadData();
        }

        private async void LoadData()
        {
            // Items must be loaded before filtering, because FilterItemList reads the shared item
            // cache at once.
            await PelbeVanItemHelper.LoadItems();
            FilterItemList();

            await ItemsModel._itemCategory.LoadCategories();
            // CategoryList is computed on each read, so the view only sees the loaded departments
            // after this notification.
            OnPropertyChanged(nameof(CategoryList));
        }

        /// <summary>
        /// Each read builds a new list with an "All" entry (empty id) ahead of the loaded
        /// departments.
        /// </summary>
        public IList<DepartmentModelSingle> CategoryList => new List<DepartmentModelSingle>
        {
            new DepartmentModelSingle { Category = "All", id = "" } // "All" option at the start
        }.Concat(ItemsModel._itemCategory.DepartmentList).ToList();

        public ObservableCollection<ZendeRix.Models.ExportWeightMechineModel> ExportWeightModel
        {
            get => _exportWeightModel ?? (_exportWeightModel = new ObservableCollection<ZendeRix.Models.ExportWeightMechineModel>());
            set => _exportWeightModel = value;
        }

        public IEnumerable<ItemsMain> ItemSearchList { get; set; }

        public string SearchItemList
        {
            get => _searchItemList;
            set
            {
                SetProperty(ref _searchItemList, value);
                OnPropertyChanged(nameof(SearchItemList));
                // Refilters on every assignment, even when the text is unchanged.
                FilterItemList();
            }
        }

        public string CategoryFilter
        {
            get => _categoryFilter;
            set
            {
                // Unlike the search text, the category only refilters when it actually changes.
                if (_categoryFilter != value)
                {
                    _categoryFilter = value;
                    OnPropertyChanged(nameof(CategoryFilter));
                    FilterItemList();
                }
            }
        }

        public string SearchPluItem
        {
            get => _searchPluItem;
            set
            {
                SetProperty(ref _searchPluItem, value);
                OnPropertyChanged(nameof(SearchPluItem));
                // SortedPluItemList has no backing field, so raising its change makes the bound
                // grid read the query again.
                OnPropertyChanged(nameof(SortedPluItemList));
            }
        }

        public IEnumerable<ItemsMain> SortedPluItemList
        {
            get
            {
                // Only items already turned into PLUs (w == "y") are listed.
                var filtered = ItemsModel._itemList.ItemList.Where(item => item.w == "y");

                // uidx is matched exactly against the upper-cased text, so "ab12" matches uidx
                // "AB12" but not "ab12". Name and code are matched case-insensitively as
                // substrings.
                string SearchItem = SearchPluItem.ToUpper();

                filtered = !string.IsNullOrEmpty(SearchPluItem)
                    ? filtered.Where(item => item.Name.Contains(SearchItem, StringComparison.OrdinalIgnoreCase) ||
                                        item.uidx == SearchItem ||
                                        item.code.Contains(SearchItem, StringComparison.OrdinalIgnoreCase)).ToList()
                    : filtered.ToList();


                // plu is a string, so this orders by text: "10" sorts before "9".
                return filtered.OrderBy(order => order.plu);
            }

        }

        public bool IsSelectChecked
        {
            get => _isSelectChecked;
            set
            {
                if (_isSelectChecked != value)
                {
                    _isSelectChecked = value;
                    OnPropertyChanged(nameof(IsSelectChecked));

                    // Items are objects shared with the item cache, so setting isSelected here
                    // persists when ItemSearchList is enumerated again.
                    if (ItemSearchList != null && ItemSearchList.Any())
                    {
                        foreach (var item in ItemSearchList)
                        {
                            item.isSelected = _isSelectChecked;
                        }
                        OnPropertyChanged(nameof(ItemSearchList)); // Notify UI to update the DataGrid
                    }
                }
            }
        }

        public void FilterItemList()
        {
            // Start with base filter
            var filtered = ItemsModel._itemList.ItemList
                .Where(item => item.w != "y" && item.v != "dis")
                .AsEnumerable();
            // The search lambda captures this local, so the text is fixed at filter time. The
            // category lambda reads CategoryFilter each time the query runs.
            string SearchItem = SearchItemList.ToUpper();
            // Apply search filter
            filtered = !string.IsNullOrEmpty(SearchItemList)
                ? filtered.Where(item => item.Name.ToUpper().Contains(SearchItem, StringComparison.OrdinalIgnoreCase) ||
                                        item.uidx == SearchItem ||
                                        item.code.ToUpper().Contains(SearchItem, StringComparison.OrdinalIgnoreCase))
                : filtered;

            // Apply category filter
            filtered = string.IsNullOrEmpty(CategoryFilter) || CategoryFilter.ToUpper() == "ALL"
                ? filtered
                : filtered.Where(item => item.Category == CategoryFilter);
            // The result is a deferred query, not a list, so each enumeration rechecks w and v. An
            // item converted to PLU drops out on the next read.
            ItemSearchList = filtered.OrderBy(item => item.uidx).ThenBy(item => item.Name);

           OnPropertyChanged(nameof(ItemSearchList));
        }

        public async void ExportToPLU(object obj)
        {
            try
            {
                // The relative path resolves against the process working directory.
                if (!Directory.Exists("PLU"))
                {
                    Directory.CreateDirectory("PLU");
                }
                // Opened with append false, so each export replaces the previous PLU.txt.
                using (StreamWriter file = new StreamWriter("PLU/PLU.txt", false))
                {
                    int count = 0;
                    foreach (var item in SortedPluItemList)
                    {
                        // "1" is the default unit; items sold by "NOS" (any case) get "2".
                        string unit = "1";
                        // Example: a price of 250 gives 0.25 as the per-gram value.
                        double price1kg = item.SellingPriceWtax / 1000.00;
                        // A missing moredetails, Mfg or dqty value is written as "0".
                        string dqty = string.IsNullOrEmpty(item.moredetails?.Mfg?.dqty) ? "0" : item.moredetails?.Mfg?.dqty;
                        // count numbers the exported items from 1 and is only written in the txp
                        // layout.
                        count++;
                        if(item.Quantityin.ToUpper() == "NOS")
                        {
                            unit = "2";
                        }

                        if (SelectedPluMachine.ToLower() == "annova")
                        {
                            file.WriteLine($"{item.plu},{item.Name},{item.uidx},{unit},{item.SellingPriceWtax},{dqty},{price1kg}");
                        }
                        else if (SelectedPluMachine.ToLower() == "mi")
                        {
                            file.WriteLine($"{item.plu},{item.uidx},{item.code},{item.Name},{unit},{item.SellingPriceWtax},{dqty},{price1kg}");
                        }
                        else if (SelectedPluMachine.ToLower() == "ace")
                        {
                            file.WriteLine($"{item.plu},{item.Name},{item.uidx},{item.SellingPriceWtax},{dqty},{item.Quantityin},{price1kg}");
                        }
                        else if (SelectedPluMachine.ToLower() == "txp")
                        {
                            // The price is rounded to the currency decimals, then the dot is
                            // dropped. With 2 decimals, 12.5 becomes "12.50" and then "1250".
                            string price = Math.Round(item.SellingPriceWtax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString("F" + PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                            price = price.Replace(".", "");
                            var text = $"0\t{item.Name}\t{count}\t{item.uidx}\t7\t{price}\t4\t0\t 0.000\t {item.DateDiffDays}\t0\t 0.000\t5\t0\t0\t0\t0\t0\t0";
                            // A negative DateDiffDays is written as 0.
                            if (item.DateDiffDays < 0)
                            {
                                text = $"0\t{item.Name}\t{count}\t{item.uidx}\t7\t{price}\t4\t0\t 0.000\t {0}\t0\t 0.000\t5\t0\t0\t0\t0\t0\t0";
                            }
                            file.WriteLine(text);
                        }
                        else if (SelectedPluMachine.ToLower() == "dahuaold")
                        {
                            // Example: uidx "1234" gives "2201234", while "123" gives "22123".
                            string tempItemCode = item.uidx.ToString().Length == 4 ? "220" : "22";
                            file.WriteLine($"{item.plu},{tempItemCode}{item.uidx},{item.code},{item.Name},0,{item.SellingPriceWtax},{dqty},{price1kg}");
                        }
                    }
                    // A machine name matching no branch writes no lines, but the file is still
                    // created and this message still shows.
                    MessageBox2.GetService().ShowS("Export file created!", SelectedPluMachine);
                    var result = await MessageBox2.GetService().ShowMD("Do you want to open \"PLU\" folder? ", "Open folder", ZendeRix.Constants.MessageBoxButton.YesNo, DefaultCancelCallback: false);
                    if (result == ZendeRix.Constants.MessageBoxResult.Yes)
                    {
                        OpenFolder("PLU");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including directory or file errors, is reported in a dialog instead
                // of being rethrown.
                await MessageBox2.GetService().ShowMD(ex.Message, "");

            }
        }

        private void OpenFolder(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                // Opens the folder in Windows Explorer by passing the path as its argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                {
                    Arguments = folderPath,
                    FileName = "explorer.exe"
                });
            }
            else
                MessageBox2.GetService().ShowE(string.Format("{0} Directory does not exist!", folderPath), "");
        }

        public ObservableCollection<ExportWeightMechineModel>? ExportWeightMechineList
        {
            // Created on first read so the export can call Clear without a null check.
            get => _exportWeightMechineList ?? (_exportWeightMechineList = new ObservableCollection<ExportWeightMechineModel>());
            set => _exportWeightMechineList = value;
        }

        [JsonIgnore]
        public ICommand FilterItemSearchListCommand => new RelayCommand(e =>
        {
            FilterItemList();
            OnPropertyChanged(nameof(SortedPluItemList));
        });

        /// <summary>
        /// Each getter returns a new RelayCommand instance on every read.
        /// </summary>
        public ICommand EditPluItemCommand => new RelayCommand(EditPluItem);
        public ICommand DeletePluItemCommand => new RelayCommand(DeletePluItem);
        public ICommand ConvertItemToPluCommand => new RelayCommand(ConvertToPlu);
        public ICommand ExportToPluCommand => new RelayCommand(ExportToPLU);
        public ICommand ClearAllPluItemCommand => new RelayCommand(ClearAllItemPluItem);
        public ICommand ExportWeightMechineCommand => new RelayCommand(ExportToWeightMechine);

        public void ExportToWeightMechine(object obj)
        {
            try
            {
                // Rebuilt from the current PLU list on every export, so rows from earlier runs do
                // not remain.
                ExportWeightMechineList.Clear();
                foreach (var item in SortedPluItemList)
                {
                    // The unit is always "1" here, unlike the NOS rule in ExportToPLU.
                    string unit = "1";
                    ExportWeightMechineList.Add(new ExportWeightMechineModel
                    {
                        Number = item.plu,
                        ItemCode = item.uidx,
                        Name = item.Name,
                        Price = item.SellingPriceWtax.ToString(),
                        Unit = unit
                    });
                }
                OnPropertyChanged(nameof(ExportWeightMechineList));
                // The rows are converted to a DataTable and handed to the report helper for
                // output.
                PelbeVanReportsHelper2.GetService().ExportWeightMechine(ExportWeightMechineList.ToDataTablex1());
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "");
            }
        }

        public async void EditPluItem(object obj)
        {
            if (SelectedItem == null)
            {
                MessageBox2.GetService().ShowN("Please select any edit plu item", "");
                return;
            }
            // Waits for the item dialog to close before reloading the cache and refreshing the PLU
            // list.
            await PelbeVanInventoryHelper2.GetService().ShowItemAdd(SelectedItem);
            PelbeVanItemHelper.LoadItems();
            OnPropertyChanged(nameof(SortedPluItemList));

        }
        public async void DeletePluItem(object obj)
        {
            try
            {
                if (SelectedItem == null)
                {
                    MessageBox2.GetService().ShowN("Please select any romove plu item", "");
                    return;
                }
                var result = await MessageBox2.GetService().ShowMD("Are you sure want to remove " + SelectedItem.Name + " from PLU list?", "Confirm Delete", ZendeRix.Constants.MessageBoxButton.YesNo, DefaultCancelCallback: false);
                if (ZendeRix.Constants.MessageBoxResult.Yes == result)
                {
                    // Clearing w and plu puts the item back into the pick list once FilterItemList
                    // runs.
                    SelectedItem.w = string.Empty;
                    SelectedItem.plu = string.Empty;
                    await SelectedItem.UpdateToDB(true);
                    FilterItemList();
                    OnPropertyChanged(nameof(SortedPluItemList));

                }
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message, "");
            }
        }

        public async void ConvertToPlu(object obj)
        {
            // Needs at least one ticked row; otherwise an error message is shown.
            if (ItemSearchList != null && ItemSearchList.Any(item => item.isSelected))
            {
                // OrderBy buffers the source when iteration starts, so setting w to "y" inside
                // this loop does not change which items it visits.
                foreach (var item in ItemSearchList.Where(e => e.isSelected))
                {
                    
                    // COALESCE makes the first PLU 1. Otherwise the next number is the highest
                    // numeric plu plus one, for example 6 after 1 to 5.
                    string pluCode = PelbeVanDb.MySQLString("SELECT COALESCE(MAX(CAST(plu AS UNSIGNED )),0)+1 FROM `items` WHERE w='y' ");
                    item.plu = pluCode;
                    item.w = "y";
                    // Awaited before the next item, so the saved plu is seen by the next MAX query
                    // and each item gets its own number.
                    await item.UpdateToDB();
                    item.isSelected = false;
                }
                // Clears the select-all box; its setter has no effect on rows because they were
                // already deselected above.
                IsSelectChecked = false;
                PelbeVanItemHelper.LoadItems();
                MessageBox2.GetService().ShowS("Selected items converted to PLU list!");
                FilterItemList();
                OnPropertyChanged(nameof(SortedPluItemList));
            }
            else
            {
                MessageBox2.GetService().ShowE("SELECT any item to convert PLU", "");
            }
        }

        public async void ClearAllItemPluItem(object obj)
        {

            var result = await MessageBox2.GetService().ShowMD("Are you sure want to clear all PLU item?", "Confirm Clear", ZendeRix.Constants.MessageBoxButton.YesNo, DefaultCancelCallback: false);
            if (ZendeRix.Constants.MessageBoxResult.Yes == result)
            {
                // SortedPluItemList materializes its filter before ordering, so clearing w while
                // looping does not shrink the set being visited.
                foreach (var item in SortedPluItemList)
                {
                    item.w = string.Empty;
                    item.plu = string.Empty;
                    // Saves are started without awaiting, so the success message can appear before
                    // they finish.
                    item.UpdateToDB();
                }
                MessageBox2.GetService().ShowS("All PLU item cleared!", "");
                PelbeVanItemHelper.LoadItems();
                OnPropertyChanged(nameof(SortedPluItemList));
            }

        }

        public void Dispose()
        {
            // Holds nothing to release; this only suppresses finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Row shape for the weighing-machine report: all values are strings filled in
        /// ExportToWeightMechine from plu, uidx, Name and price.
        /// </summary>
        public class ExportWeightMechineModel
        {
            public string Number { get; set; }
            public string ItemCode { get; set; }
            public string Name { get; set; }
            public string Price { get; set; }
            public string Unit { get; set; }
        }
    }
}

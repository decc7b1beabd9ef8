/*
 * Lets a user mark inventory items as PLU entries for a weighing scale, edit or remove them, and
 * write them to a text file laid out for the chosen scale. Every list reads the shared
 * ItemsModel._itemList.ItemList, which PelbeVanItemHelper.LoadItems reloads, and an item counts as
 * PLU when its w field is "y". ItemSearchList shows items that are not PLU, filtered by search
 * text and category. SortedPluItemList shows PLU items and is rebuilt on every read. Commands
 * change w and plu, save each item with UpdateToDB, reload items and then raise property changes
 * so the bound lists refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.IO;
using System.Management;
using System.Windows.Input;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.More
{
    public partial class ExportWeightMechineVM : ObservableObject, IDisposable
    {
        private ObservableCollection<ZendeRix.Models.ExportWeightMechineModel> _exportWeightModel;

        /// <summary>
        /// The item that EditPluItem and DeletePluItem act on; the toolkit generates the public
        /// SelectedItem property from this field.
        /// </summary>
        [ObservableProperty]
        private ItemsMain _selectedItem;

        private bool _isSelectChecked;
        private ObservableCollection<ExportWeightMechineModel> _exportWeightMechineList;
        private string _searchItemList = string.Empty;
        private string _categoryFilter = string.Empty;
        private string _searchPluItem = string.Empty;

        /// <summary>
        /// Compared in lower case against "annova", "mi", "ace", "txp" and "dahuaold". Any other
        /// value, including empty, still creates an empty PLU.txt and still shows the success
        /// message.
        /// </summary>
        [ObservableProperty]
        private string _selectedPluMachine = string.Empty;

        public ExportWeightMechineVM()
        {
            // LoadData is not awaited, so the constructor returns before items and categories are
            // loaded. The lists fill in later, when the property-change notifications inside
            // LoadData fire.
            LoadData();
        }
        private async Task LoadData()
        {
            // Items must be loaded before FilterItemList runs, because the filter reads the shared
            // item list.
            await PelbeVanItemHelper.LoadItems();
            FilterItemList();
            await ItemsModel._itemCategory.LoadCategories();
            OnPropertyChanged(nameof(CategoryList));
        }

        /// <summary>
        /// Builds a new list on every read: an "All" entry with an empty id, followed by the loaded
        /// departments. FilterItemList treats "All" in any letter case as no category filter.
        /// </summary>
        public IList<ItemsModel.DepartmentModelSingle> CategoryList
        {
            get
            {
                var tempList = new List<ItemsModel.DepartmentModelSingle>()
                {
                    new ItemsModel.DepartmentModelSingle()
                    {
                        Category="All",
                        id=""
                    }
                };
                return tempList.Concat(ItemsModel._itemCategory.DepartmentList).ToList();
            }
        }

        public ObservableCollection<ZendeRix.Models.ExportWeightMechineModel> ExportWeightModel
        {
            get { return _exportWeightModel ?? (_exportWeightModel = new ObservableCollection<ZendeRix.Models.ExportWeightMechineModel>()); }
            set { _exportWeightModel = value; }
        }

        /// <summary>
        /// Holds a deferred LINQ query, so each enumeration runs the filters again over the shared
        /// item list as it is at that moment.
        /// </summary>
        public IEnumerable<ItemsMain> ItemSearchList { get; set; }

        public string SearchItemList
        {
            get { return _searchItemList; }
            set
            {
                // Reruns FilterItemList on every assignment, even when the text has not changed.
                SetProperty(ref _searchItemList, value);
                OnPropertyChanged(nameof(SearchItemList));
                FilterItemList();
            }
        }

        public string CategoryFilter
        {
            get { return _categoryFilter; }
            set
            {
                SetProperty(ref _categoryFilter, value);
                OnPropertyChanged(nameof(CategoryFilter));
                FilterItemList();
            }
        }
        public string SearchPluItem
        {
            get { return _searchPluItem; }
            set
            {
                SetProperty(ref _searchPluItem, value);
                OnPropertyChanged(nameof(SearchPluItem));
                // Only SortedPluItemList reads this text, so only that list is refreshed here.
                OnPropertyChanged(nameof(SortedPluItemList));
            }
        }

        public IEnumerable<ItemsMain> SortedPluItemList
        {
            get
            {
                // Text matches when the name or code contains it, ignoring case, or when uidx
                // equals the upper-cased text exactly. For example, "ab12" matches a uidx of
                // "AB12" but not "ab12". plu is sorted as text, so "10" comes before "9".
                var filterPlu = ItemsModel._itemList.ItemList.Where(item => item.w == "y");
                string SearchItem = SearchPluItem.ToUpper();
                filterPlu = (!string.IsNullOrEmpty(SearchPluItem)) ? ([.. filterPlu.Where(item => item.Name.Contains(SearchItem, StringComparison.OrdinalIgnoreCase)
                                              || item.uidx == SearchItem
                                              || item.code.Contains(SearchItem, StringComparison.OrdinalIgnoreCase))
                    ])
                    : [.. filterPlu];
                return filterPlu.OrderBy(order => order.plu);
            }

        }

        /// <summary>
        /// Select-all toggle. It acts only when the value changes, and it sets isSelected on every
        /// item that ItemSearchList currently yields.
        /// </summary>
        public bool IsSelectChecked
        {
            get => _isSelectChecked;
            set
            {
                if (_isSelectChecked != value)
                {
                    _isSelectChecked = value;
                    OnPropertyChanged(nameof(IsSelectChecked));
                    if (ItemSearchList != null && ItemSearchList.Any())
                    {
                        foreach (var item in ItemSearchList)
                        {
                            item.isSelected = _isSelectChecked;
                        }
                        OnPropertyChanged(nameof(ItemSearchList));
                    }
                }
            }

        }

        public void FilterItemList()
        {

            // Leaves out PLU items (w "y") and items whose v is "dis". The search works as in
            // SortedPluItemList. The category must equal CategoryFilter exactly, case included.
            // Results are ordered by uidx, then by Name.
            var filterPlu = ItemsModel._itemList.ItemList.Where(item => item.w != "y" && item.v != "dis").AsEnumerable();
            string SearchItem = SearchItemList.ToUpper();


            filterPlu = (!string.IsNullOrEmpty(SearchItemList)) ? filterPlu.Where(item => item.Name.ToUpper().Contains(SearchItem, StringComparison.OrdinalIgnoreCase)
                                              || item.uidx == SearchItem
                                              || item.code.ToUpper().Contains(SearchItem, StringComparison.OrdinalIgnoreCase)).AsEnumerable()
                                              : filterPlu.AsEnumerable();

            filterPlu = (string.IsNullOrEmpty(CategoryFilter) || CategoryFilter.ToUpper() == "ALL") ? filterPlu
                                                                                                    : filterPlu.Where(item => item.Category == CategoryFilter).AsEnumerable();

            ItemSearchList = filterPlu.OrderBy(item => item.uidx).ThenBy(item => item.Name).AsEnumerable();
            OnPropertyChanged(nameof(ItemSearchList));

        }

        #region Command
        [JsonIgnore]
        public ICommand FilterItemSearchListCommand
        {
            get
            {
                // Each read of a command property returns a new RelayCommand. This one refreshes
                // both the search list and the PLU list.
                return new RelayCommand(e =>
                {
                    FilterItemList();
                    OnPropertyChanged(nameof(SortedPluItemList));
                }, null);
            }
        }

        public ICommand EditPluItemCommand
        {
            get
            {
                return new RelayCommand(EditPluItem, null);
            }
        }

        public ICommand DeletePluItemCommand
        {
            get
            {
                return new RelayCommand(DeletePluItem, null);
            }
        }

        public ICommand ConvertItemToPluCommand
        {
            get
            {
                return new RelayCommand(ConvertToPlu, null);
            }
        }
        public ICommand ExportToPluCommand
        {
            get
            {
                return new RelayCommand(ExportToPLU, null);
            }
        }

        public ICommand ClearAllPluItemCommand
        {
            get
            {
                return new RelayCommand(ClearAllItemPluItem, null);
            }
        }

        #endregion

        #region Export to plu mechine
        /// <summary>
        /// Because the method is async void, exceptions are caught inside it. "PLU" is a relative
        /// path, so it resolves against the process's current directory. The file is overwritten on
        /// each export because append is false.
        /// </summary>
        public async void ExportToPLU(object obj)
        {

            try
            {
                if (!Directory.Exists("PLU"))
                {
                    Directory.CreateDirectory("PLU");
                }

                using (StreamWriter file = new("PLU/PLU.txt", false))
                {
                    // Counts exported items starting at 1. Only the txp line writes it, in its
                    // third column.
                    int index = 0;
                    foreach (var item in SortedPluItemList)
                    {
                        
                        // The type is "1" by default and becomes "2" when Quantityin is "NOS" in
                        // any letter case.
                        var itemType="1";
                        // For example, a selling price of 2500 gives 2.5 here. This scaled value
                        // is the last field of every format except txp.
                        var price = item.SellingPriceWtax/1000;

                        // Uses the item's dqty from moredetails.Mfg, or "0" when any part of that
                        // chain is null or the value is blank.
                        var wt = string.IsNullOrWhiteSpace(item.moredetails?.Mfg?.dqty) ? "0" : item.moredetails?.Mfg?.dqty ?? "0";
                        // Uses the item code, or uidx when the code is blank.
                        var barcode = string.IsNullOrWhiteSpace(item.code) ? item.uidx : item.code;
 
                        index++;
                        if (item.Quantityin.ToUpper()== "NOS")
                        {
                            itemType = "2"; 
                        }

                        // Every comma format below also appends wt and the scaled price after the
                        // fields that its comment lists.
                        if (SelectedPluMachine.ToLower() == "annova")                       //Pls code,Item name,Barcode,Item type,Price
                        {
                            file.WriteLine($"{item.plu},{item.Name},{item.uidx},{itemType},{item.SellingPriceWtax},{wt},{price}");
                        }
                        else if (SelectedPluMachine.ToLower() == "mi")                     //Pls code,Que,Barcode,Items description,Item type,Price
                        {
                            file.WriteLine($"{item.plu},{item.uidx},{barcode},{item.Name},{itemType},{item.SellingPriceWtax},{wt},{price}");
                        }
                        else if (SelectedPluMachine.ToLower() == "ace")                  //Pls code,Name,Barcode, price,Weight, Package type
                        {
                            file.WriteLine($"{item.plu},{item.Name},{item.uidx},{item.SellingPriceWtax},{wt},{item.Quantityin},{price}");
                        }
                        else if (SelectedPluMachine.ToLower() == "txp")
                        {
                            // The price is rounded and formatted to the currency's decimal places,
                            // and then the decimal point is removed. For example, 12.5 with 2
                            // decimals becomes "12.50" and then "1250".
                            var txpPrice = Math.Round(item.SellingPriceWtax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString("F" + PelbevanPref._runtime._CurrencyList.CurrencyDecimal, System.Globalization.CultureInfo.InvariantCulture);
                            txpPrice=txpPrice.Replace(".", "");
                            var expireDays = item.DateDiffDays;
                            // A negative day difference is written as 0.
                            if (expireDays<0) 
                            {
                                expireDays = 0;
                            }
                            // The line is tab-separated. Apart from the name, index, uidx, price
                            // and expiry days, its columns are fixed values.
                            file.WriteLine($"{"0"}\t{item.Name}\t{index}\t{item.uidx}\t{7}\t{txpPrice}\t{4}\t{"0"}\t {"0.000"}\t {expireDays}\t{"0"}\t {"0.000"}\t{5}\t{"0"}\t{"0"}\t{"0"}\t{"0"}\t{"0"}\t{"0"}"); 
                        }
                        else if(SelectedPluMachine.ToLower() == "dahuaold")
                        {
                            // A four-character uidx gets the prefix "220" and any other length
                            // gets "22". For example, "1234" becomes "2201234" and "56" becomes
                            // "2256". This value and barcode are written as separate fields.
                            var barCode = item.uidx.ToString().Length==4 ? "220"+item.uidx: "22"+item.uidx;
                            file.WriteLine($"{item.plu},{barCode},{barcode},{item.Name},{"0"},{item.SellingPriceWtax},{wt},{price}");
                        }
                    }
                    // These dialogs run inside the using block, so the writer is flushed and
                    // closed only after the user answers.
                    MessageBox2.GetService().ShowS("Export file created!",SelectedPluMachine);
                    if (await MessageBox2.GetService().ShowMD("Do you want to open \"PLU\" folder? ", "Open folder", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        OpenFolder("PLU");
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows the message of any exception from creating the folder, writing the file or
                // the dialogs.
                await MessageBox2.GetService().ShowMD(ex.Message);
            }
        }

        /// <summary>
        /// Opens the folder in Windows Explorer, passing the path as given. It shows an error box
        /// when the folder does not exist.
        /// </summary>
        private void OpenFolder(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                var process = new System.Diagnostics.ProcessStartInfo()
                {
                    Arguments = folderPath,
                    FileName = "explorer.exe",
                };
                System.Diagnostics.Process.Start(process);
            }
            else
            {
                MessageBox2.GetService().ShowE(string.Format("{0} Directory does not exist!", folderPath));
            }
        }


        #endregion


        #region Export to weight mechine
        /// <summary>
        /// Inside this class the unqualified name refers to the nested ExportWeightMechineModel
        /// below, not the ZendeRix.Models type used by ExportWeightModel.
        /// </summary>
        public ObservableCollection<ExportWeightMechineModel> ExportWeightMechineList
        {
            get { return _exportWeightMechineList ?? (_exportWeightMechineList = new ObservableCollection<ExportWeightMechineModel>()); }
            set { _exportWeightMechineList = value; }
        }

        /// <summary>
        /// A nested row type with string-only fields. Inside this class, the unqualified name
        /// resolves to this type.
        /// </summary>
        public class ExportWeightMechineModel
        {
            public string Number { get; set; }

            public string ItemCode { get; set; }

            public string Name { get; set; }

            public string Price { get; set; }

            public string Unit { get; set; }
        }

        #endregion

        #region PLU


        /// <summary>
        /// Opens the item editor for the selected item and waits for it to close. It then reloads
        /// the shared items so the PLU list shows the edits.
        /// </summary>
        public async void EditPluItem(object obj)
        {
            if (SelectedItem == null)
            {
                MessageBox2.GetService().ShowN("Please select any edit plu item");
                return;
            }
            await PelbeVanInventoryHelper2.GetService().ShowItemAdd(SelectedItem);
            await PelbeVanItemHelper.LoadItems();
            OnPropertyChanged(nameof(SortedPluItemList));
        }

        public async void DeletePluItem(object obj)
        {
            try
            {
                if (SelectedItem == null)
                {
                    MessageBox2.GetService().ShowN("Please select any romove plu item");
                    return;
                }

                // Clearing w and plu turns the item back into a normal item. After it is saved,
                // FilterItemList makes it show up in the search list again.
                var result = await MessageBox2.GetService().ShowMD("Are you sure want to remove " + SelectedItem.Name + " from PLU list?", "Confirm Delete", MessageBoxButton.YesNo);
                if (MessageBoxResult.Yes == result)
                {
                    SelectedItem.w = string.Empty;
                    SelectedItem.plu = string.Empty;
                    await SelectedItem.UpdateToDB(true, true);
                    FilterItemList();
                    OnPropertyChanged(nameof(SortedPluItemList));
                }
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message);
            }
        }

        /// <summary>
        /// Each selected item gets the next plu number from the database: the highest numeric plu
        /// among PLU rows plus one, or 1 when there are none. The query runs again for each item
        /// after the previous save has been awaited. So with an existing maximum of 12, three
        /// selected items get 13, 14 and 15.
        /// </summary>
        private async void ConvertToPlu(object obj)
        {
            if (ItemSearchList != null && ItemSearchList.Any(item => item.isSelected))
            {
                foreach (var item in ItemSearchList.Where(item => item.isSelected))
                {
                    var autoPlu = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CAST(plu AS UNSIGNED )),0)+1 FROM `items` WHERE w='y' ");
                    item.plu = autoPlu;
                    item.w = "y";
                    await item.UpdateToDB(false, true);
                    item.isSelected = false;
                }
                // Resets the select-all box. Items were already unselected one by one above,
                // because setting it to false changes items only if it was true.
                IsSelectChecked = false;
                await PelbeVanItemHelper.LoadItems();
                MessageBox2.GetService().ShowS("Selected items converted to PLU list!");
                FilterItemList();
                OnPropertyChanged(nameof(SortedPluItemList));
            }
            else
            {
                MessageBox2.GetService().ShowE("SELECT any item to convert PLU");
            }
        }

        /// <summary>
        /// Asks once, then clears w and plu on every current PLU item and saves each one.
        /// SortedPluItemList is materialized and sorted before the loop starts, so changing w
        /// during the loop does not change which items are visited.
        /// </summary>
        public async void ClearAllItemPluItem(object obj)
        {
            var result = await MessageBox2.GetService().ShowMD("Are you sure want to clear all PLU item?", "Confirm Clear", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                foreach (var item in SortedPluItemList)
                {
                    item.w = string.Empty;
                    item.plu = string.Empty;
                    await item.UpdateToDB(false, true);
                }
                MessageBox2.GetService().ShowS("All PLU item cleared!");
                await PelbeVanItemHelper.LoadItems();
                OnPropertyChanged(nameof(SortedPluItemList));
            }
        }
        #endregion
        /// <summary>
        /// Does nothing besides suppressing finalization.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}

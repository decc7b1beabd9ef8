/*
 * Builds a list of barcode labels from searched items and prints it. BarcodeMainModel, the
 * control's DataContext, holds the search text, supplier filter, print count and the optional pack
 * date, expiry date and weight, and re-runs the item search when the search text or supplier is
 * set. Selected search results go through AddBarcodeItem, which turns each into a BarcodeSingle
 * and appends a copy to the static BarcodeModel._barcodeList; the ListView is rebound after each
 * change. Printing repeats each entry Qty times, sends the rows to one of three print paths chosen
 * by settings, then asks whether to clear the list.
 */
using FluentFTP;
using LiveChartsCore.Defaults;
using Notification.Wpf;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.BarcodeModel;
using static ZendeRix.Models.InvetoryModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using WooCommerceNET.WooCommerce.v3;
using static ZendeRix.Models.ItemsModel;



namespace PelbeVan.ViewModel.MORE
{
    /// <summary>
    /// Interaction logic for vmBarcode1.xaml
    /// </summary>
    public partial class vmBarcode1 : UserControl
    {
        /// <summary>
        /// Set as the DataContext in the constructor, so the XAML bindings read this instance, and
        /// the handlers below read its flags when building labels.
        /// </summary>
        public BarcodeMainModel mainModel { get; set; } = new BarcodeMainModel();
        public vmBarcode1()
        {
            InitializeComponent();
            DataContext = mainModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadSupplierList is async void and not awaited, so focus moves to the search box
            // before suppliers arrive; SupplierList raises its change once loading ends.
            mainModel.LoadSupplierList();
            SearchItems.Focus();
        }
        private void btn_BarcodeItemSearch_Click(object sender, RoutedEventArgs e)
        {           
            mainModel.SearchItems();
        }
        
        public void AddBarcodeItem(string uid, int Qty = 0, string weight = "", ItemVariant variants = null)
        {
            // Looks the item up by UID in the shared item search list; an unknown UID gives null,
            // which the overload below drops without adding anything.
            AddBarcodeItem(ItemsModel._itemList.ItemSearchList.FirstOrDefault(x=>x.UID == uid) , Qty, weight, variants);
        }

        public void AddBarcodeItem(ItemsSearchLibrary itemLibrary,int Qty=0, string weight = "", ItemVariant variants = null)
        {
            try
            {
                // Qty 0 means the user's NoofPrints, which starts at 1, so a caller passing 0 gets
                // the print count set on screen.
                if (Qty == 0)
                {
                    Qty = mainModel.NoofPrints;
                }
                if (itemLibrary is null)
                {
                    return;
                }
                var barcodeItem = new BarcodeSingle();
                PelbeVanItemHelper.AddToBarcodeData(barcodeItem, itemLibrary, Qty);

                // Each date is written only when its option is on and a date is set, as dd-MM-yyyy
                // text.
                if (mainModel.EnablePackageDate)
                {
                    if (mainModel.PackingDate is not null)
                    {
                        barcodeItem.packedDate = ((DateTime)mainModel.PackingDate).ToString("dd-MM-yyyy");
                    }
                }
                if (mainModel.EnableExpDate)
                {
                    if (mainModel.ExpDate is not null)
                    {
                        barcodeItem.ExpDate = ((DateTime)mainModel.ExpDate).ToString("dd-MM-yyyy");
                    }
                }
                // Weight is applied only when enabled and a weight string is given; otherwise id,
                // SP and MRP stay as AddToBarcodeData filled them.
                if (mainModel.EnableWithWeight && !string.IsNullOrEmpty(weight))
                {                   
                    barcodeItem.weight = weight;
                    var wght = ZendeRixHelper.ToDouble(barcodeItem.weight);
                    // Multiplying by 1000 and rounding gives whole grams. Weights of 100
                    // or more give more than five digits, which no branch below shortens.
                    var wght2 = Math.Round(wght*1000).ToString("0", CultureInfo.InvariantCulture).Replace(".","");
                    // Pads the gram count to five digits. Each branch leaves length 5, so at most
                    // one of these checks fires. Example: weight "0.25" gives 250, then "00250".
                    if (wght2.Length == 2)
                    {
                        wght2 = "000" + wght2;
                    }
                    if (wght2.Length == 1)
                    {
                        wght2 = "0000" + wght2;
                    }
                    if (wght2.Length == 3)
                    {
                        wght2 = "00" + wght2;
                    }
                    if (wght2.Length == 4)
                    {
                        wght2 = "0" + wght2;
                    }
                    // SP and MRP are multiplied by the weight and rounded to 2 places, e.g. SP 80
                    // with weight 0.25 gives 20; the id then becomes "$" + id + "00250".
                    var Sp = barcodeItem.SP;
                    var mRp = barcodeItem.MRP;
                    barcodeItem.SP = Math.Round(Sp * wght, 2);
                    barcodeItem.MRP = Math.Round(mRp * wght, 2);
                    barcodeItem.id = "$" + barcodeItem.id + wght2;
                }
                barcodeItem.Description = mainModel.Description;
                // A shallow copy goes into the shared list, and the count and ItemsSource are
                // updated so the ListView and count binding show the new entry.
                BarcodeModel._barcodeList.Data.Add(barcodeItem.ShallowCopy());
                mainModel.BarcodeListCount = BarcodeModel._barcodeList.Data.Count;
                barcodelist.ItemsSource = BarcodeModel._barcodeList.Data;

            }
            catch (Exception ex)
            {

                // Any exception ends the add for this item only; in a batch from the move button,
                // items added before it stay in the list.
                MessageBox1.ShowE(ex.Message, "", 2);
            }
          

          
        }       

        private void btn_MoveToBarcodeList_Click(object sender, RoutedEventArgs e)
        {
            IList<ItemsSearchLibrary> itemselect = mainModel.searchList.Where(x => x.IsSelected).ToList();
            
            if (itemselect != null && itemselect.Any())
            {
                foreach (var item in itemselect)
                {
                    // Qty 0 makes each item take NoofPrints; the WithWeight text goes with every
                    // item but is used only when EnableWithWeight is set.
                    AddBarcodeItem(item, 0, mainModel.WithWeight);
                }
                // All is used for its side effect: the lambda returns true, so it visits every
                // item and clears each selection.
                mainModel.searchList.All(x => { x.IsSelected = false; return true; });
            }
            else{
                PelbeVan.cs.MessageBox1.Alert("Please select item to add to barcode list", "Select item was null", ZendeRix.Constants.MessageType.Warning);
            }
            return;
        }

        private void btn_DeleteBarcodeItem(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the row's BarcodeSingle, which is removed from
            // the shared list.
            var v = (sender as Button).DataContext as BarcodeSingle;
            if (v is not null)
            {
                BarcodeModel._barcodeList.Data.Remove(v);
            }
            // Rebinding and Items.Refresh make the ListView redraw from the list's current
            // contents.
            barcodelist.ItemsSource = BarcodeModel._barcodeList.Data;
            barcodelist.Items.Refresh();
        }

        private void btn_BarcodeClear_Click(object sender, RoutedEventArgs e)
        {
            BarcodeListClear();
        }

        private void btn_BarcodePrint_Click(object sender, RoutedEventArgs e)
        {
            PrintBarcode2Tse();
            SearchItems.Focus();
        }

        public void PrintBarcode2Tse()
        {
            try
            {
                var template = File.ReadAllText($"print/Barcode-{mainModel.BarcodeCount}.json");
                BarcodeList _barcodeViewBinder = new()
                {

                };
                // One row per physical label: Qty 3 gives three rows, and Qty 0 or less gives
                // none.
                foreach (var item in BarcodeModel._barcodeList.Data)
                {
                    for (int i = 1; i <= item.Qty; i++)
                    {
                        _barcodeViewBinder.Data.Add(item.ShallowCopy());
                    }
                }
                // PrnPrint takes priority over PrintMethod; any PrintMethod other than "document"
                // goes to PrintBaracodeAll.
                if (SettingsModel._PelbevanSet.PrnPrint)
                {
                    PrintBulid2.GetService().PrnPrint(_barcodeViewBinder);
                }
                else if(SettingsModel._PelbevanSet.PrintMethod == "document")
                {
                    PrintBulid2.GetService().PrintBarcodeDocAll(template, SettingsModel._PelbevanSet.BarcodePrinter,
                            _barcodeViewBinder.Data.ToDataTablex1(), false);
                }
                else
                {
                    PrintBulid2.GetService().PrintBaracodeAll(template, SettingsModel._PelbevanSet.BarcodePrinter,
                        _barcodeViewBinder.Data.ToDataTablex1());
                }

                // BarcodeListClear is not awaited, so the binder is disposed without waiting for
                // the answer, and the list is kept unless the user confirms.
                BarcodeListClear();
                _barcodeViewBinder.Dispose();
               
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message,"barcode",ZendeRix.Constants.MessageBoxButton.OK,ZendeRix.Constants.MessageBoxImage.None,false);
            }
        }

        private async void BarcodeListClear()
        {
            // Clears only on OK; Cancel leaves the shared list untouched.
            if (await MessageBox1.ShowMD("Are sure Want Clear all Items.\n\nProceed?", "Clear", ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.Question, false) == ZendeRix.Constants.MessageBoxResult.OK)
            {
                BarcodeModel._barcodeList.Data.Clear();
                barcodelist.ItemsSource = BarcodeModel._barcodeList.Data;
                barcodelist.Items.Refresh();
            }
            return;
        }

        private void txt_weightText_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Handled becomes true when the typed text holds any character other than a digit or
            // '.', which blocks that input; IsTextNumeric returns true for such text.
            e.Handled = IsTextNumeric(e.Text);
        }
        private static bool IsTextNumeric(string str)
        {
            Regex reg = new("[^0-9.]");
            return reg.IsMatch(str);
        }

        /// <summary>
        /// Notifies bindings through SetProperty or direct OnPropertyChanged calls; several setters
        /// also run side effects such as searching, selecting or setting default dates.
        /// </summary>
        public class BarcodeMainModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            bool _isSelectAll;
            bool _autoSelect;
            private bool _enableWithWight;
            private DateTime? _packDate = null;
            private bool _enablePackageDate = false;
            private DateTime? _expDate = null;
            private bool _enableExpDate = false;
            string _supplier = "";
            int _noofPrints = 1;
            int _barcodeCount = 1;
            private string _withWeight = "";
            private string _description = "";
            private string _searchItem = "";
            private int _barcodeListCount;

            public BarcodeMainModel()
            {
                // Runs a first search with empty text; every name StartsWith "", so the list
                // starts with all items that pass the settings filters.
                SearchItems();
            }

            public IList<SupplierModel.Supplier_model> SupplierList
            {
                // Builds a new list from the supplier store on every read; LoadSupplierList raises
                // this change after loading so the combo box reads it again.
                get { return SupplierModel._SupplierList.Supplier.ToList(); }

            }

            public async void LoadSupplierList()
            {
                await SupplierModel._SupplierList.LoadSupplier();
                OnPropertyChanged(nameof(SupplierList));
            }

            public bool IsSelectAll
            {
                get => _isSelectAll; set
                {
                    // An unchanged value returns early, so no selection pass and no notification
                    // happen.
                    if (_isSelectAll == value)
                        return;
                    _isSelectAll = value;
                    OnPropertyChanged(nameof(IsSelectAll));
                    if (IsSelectAll)
                    {
                        searchList.All(x => { x.IsSelected = true; return true; });
                    }
                    else
                    {
                        searchList.All(x => { x.IsSelected = false; return true; });
                    }
                }
            }
            /// <summary>
            /// Unlike SearchItem, this re-runs the search on every assignment, even when the value
            /// is unchanged.
            /// </summary>
            public string Supplier { get => _supplier; set { SetProperty(ref _supplier, value); SearchItems(); } }
            public bool AutoSelect { get => _autoSelect; set => SetProperty(ref _autoSelect, value); }
            public int NoofPrints { get => _noofPrints; set => SetProperty(ref _noofPrints, value); }

            public int BarcodeCount { get => _barcodeCount; set => SetProperty(ref _barcodeCount, value); }

            public string WithWeight
            {
                get => _withWeight; set => SetProperty(ref _withWeight, value);
            }
            public bool EnableWithWeight
            {
                get => _enableWithWight; set => SetProperty(ref _enableWithWight, value);
            }

            public DateTime? PackingDate
            {
                get => _packDate;
                set => SetProperty(ref _packDate,value);
            }
            public bool EnablePackageDate
            {
                get => _enablePackageDate;
                set
                {
                    // Turning it on resets PackingDate to now even if it was already on; turning
                    // it off clears it. The two notifications below repeat any SetProperty already
                    // sent.
                    SetProperty(ref _enablePackageDate, value);
                    if (_enablePackageDate)
                    {
                        PackingDate = DateTime.Now;
                    }
                    else
                    {
                        PackingDate = null;
                    }
                    OnPropertyChanged(nameof(EnablePackageDate));
                    OnPropertyChanged(nameof(PackingDate));
                }
            }

            public DateTime? ExpDate
            {
                get => _expDate;
                set => SetProperty(ref _expDate, value);
            }
            public bool EnableExpDate
            {
                get => _enableExpDate;
                set
                {
                    // Same pattern as EnablePackageDate: on sets ExpDate to now, off sets it to
                    // null.
                    SetProperty(ref _enableExpDate, value);
                    if (_enableExpDate)
                    {
                        ExpDate = DateTime.Now;
                    }
                    else
                    {
                        ExpDate = null;
                    }
                    OnPropertyChanged(nameof(ExpDate));
                    OnPropertyChanged(nameof(EnableExpDate));
                }
            }

            public string Description
            {
                get => _description; set => SetProperty(ref _description, value);
            }

            public string SearchItem
            {
                get => _searchItem;
                set
                {
                    if (_searchItem == value)
                        return;
                    SetProperty(ref _searchItem, value);
                    SearchItems();
                }
            }
            public int BarcodeListCount
            {
                get => _barcodeListCount;
                set
                {
                    if (_barcodeListCount == value)
                        return;
                    _barcodeListCount = value;
                    OnPropertyChanged(nameof(BarcodeListCount));
                }
            }
            public IList<ItemsSearchLibrary> searchList { get; set; }
            public async void SearchItems()
            {
                // The search text is upper-cased with spaces removed, e.g. "ri ce" becomes "RICE";
                // names keep their spaces, so a name beginning "RI CE" fails StartsWith and can
                // match only through ItemSearchCaps.
                string itname = SearchItem.ToUpper().Replace(" ", "");
                var query = ItemsModel._itemList.ItemSearchList.Where(x => x.Name.ToUpper().StartsWith(itname)
                || x.ItemSearchCaps.Contains(itname)).AsQueryable();
                if (SettingsModel._PelbevanSet.isSale)
                {
                    query = query.Where(x => x.Item.AllowSales);
                }
                // Stock is filtered only when zero-stock items are not allowed and stockonbill is
                // on.
                if (!(SettingsModel._PelbevanSet.ZeroStock) && SettingsModel._PelbevanSet.stockonbill)
                {
                    query = query.Where(x => x.Item.moredetails.StockDetails.Stock > 0);
                }
                // Supplier must match exactly; an empty Supplier means no supplier filter.
                if (!string.IsNullOrEmpty(Supplier))
                {
                    query = query.Where(x => x.Item.Supplier == Supplier);
                }
                // The query is deferred, so filtering and sorting by name run on a pool thread;
                // after the await, the change notice is raised on the caller's context.
                searchList = await Task.Run(() => query.OrderBy(x => x.Name).ToList());
                OnPropertyChanged(nameof(searchList));
            }

            protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string PropertyChangeName = null)
            {
                // Equal values leave the field as it is and return false without notifying.
                if (EqualityComparer<T>.Default.Equals(field, value))
                    return false;
                field = value;
                OnPropertyChanged(PropertyChangeName);
                return true;
            }
        }

    }
}

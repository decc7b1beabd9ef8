/*
 * A WPF user control for finding an item by name. Typed text is copied into SearchKey, waits 300
 * ms, and then goes to the view model's ItemNameSearch, which fills the popup list. Picking a row
 * with the mouse or Enter turns it into an ItemsMain and writes it to SelectedValue, then runs
 * ItemSelectedCommand or moves focus to the next element. Filter flags set by the host (child,
 * variant, service, batch, zero stock, non-sellable, services only, excluded UID) are forwarded
 * into the view model. The shared fields _suppressSearch, _itemJustSelected and _searchCts let a
 * selection silence and cancel the search that its own text change would otherwise start.
 */
using Microsoft.VisualBasic;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UC_ItemSearch.xaml
    /// </summary>
    public partial class UC_ItemSearch : UserControl
    {
        /// <summary>
        /// Set as the DataContext of LayoutRoot only, so the control's own DataContext stays
        /// inherited from the host; OnSearchKeyChanged relies on that to find the host's
        /// InventoryData.
        /// </summary>
        private UC_itemSearchVM _vm = new UC_itemSearchVM();

        /// <summary>
        /// The pending wait before a search. It is replaced for every new search key and cancelled
        /// on a selection or an empty key.
        /// </summary>
        private System.Threading.CancellationTokenSource? _searchCts;
        /// <summary>
        /// True only while OnSelectedValueChanged runs, so the SearchKey and text writes it makes
        /// start no search.
        /// </summary>
        private bool _suppressSearch;
        /// <summary>
        /// Set by every selection and cleared again by the next key-up in the name box. Until then,
        /// SearchKey changes skip searching and list focus does not reopen the popup.
        /// </summary>
        private bool _itemJustSelected;
        /// <summary>
        /// Counts Up presses while the first list row is selected; the second one returns focus to
        /// the name box.
        /// </summary>
        private int upPressesAtTop;

        public UC_ItemSearch()
        {
            InitializeComponent();
            // Binding only LayoutRoot to the view model keeps bindings made by the host on this
            // control pointing at the host's data.
            LayoutRoot.DataContext = _vm;
        }

        /// <summary>
        /// Set by the parent page to move focus to the Barcode field
        /// when Enter is pressed while the item name is empty.
        /// </summary>
        public System.Action? FocusBarcodeWhenEnterEmpty { get; set; }
        /// <summary>
        /// Called by the host to return to this field; selecting all lets the next typed text
        /// replace the current name.
        /// </summary>
        public void FocusItemName()
        {
            ItemNameTxt?.Focus();
            ItemNameTxt?.SelectAll();
        }

        /// <summary>
        /// When bound, this runs after a pick from the list and on Enter with a selection; when
        /// unbound, a pick moves focus to the next element instead.
        /// </summary>
        public static readonly DependencyProperty ItemSelectedCommandProperty =
            DependencyProperty.Register(nameof(ItemSelectedCommand), typeof(ICommand), typeof(UC_ItemSearch),
                new PropertyMetadata(null));

        public static readonly DependencyProperty ItemSelectedCommandParameterProperty =
            DependencyProperty.Register(nameof(ItemSelectedCommandParameter), typeof(object), typeof(UC_ItemSearch),
                new PropertyMetadata(null));

        public ICommand? ItemSelectedCommand
        {
            get => (ICommand?)GetValue(ItemSelectedCommandProperty);
            set => SetValue(ItemSelectedCommandProperty, value);
        }

        public object? ItemSelectedCommandParameter
        {
            get => GetValue(ItemSelectedCommandParameterProperty);
            set => SetValue(ItemSelectedCommandParameterProperty, value);
        }

        private void ExecuteItemSelectedCommand()
        {
            // Execute gets the same parameter that CanExecute checked; nothing runs if the command
            // is null or refuses.
            var cmd = ItemSelectedCommand;
            var param = ItemSelectedCommandParameter;
            if (cmd != null && cmd.CanExecute(param))
                cmd.Execute(param);
        }

        /// <summary>When user picks from list, set DataContext so validation blocks Submit if SelectedItem is null (e.g. out of sync).</summary>
        private void SetSelectFromListOnDataContext(bool value)
        {
            // Uses the source object of the SelectedValue binding, not this control's DataContext.
            // If SelectedValue is unbound or its source isn't InventoryData, no flag is set.
            var be = GetBindingExpression(SelectedValueProperty);
            var item = be?.DataItem as InventoryData;
            if (item != null)
                item.SelectFromList = value;
        }


        public bool ServicesOnly
        {
            get => (bool)GetValue(ServicesOnlyProperty);
            set => SetValue(ServicesOnlyProperty, value);
        }

        public bool AllowSearch
        {
            get => (bool)GetValue(AllowSearchProperty);
            set => SetValue(AllowSearchProperty, value);
        }
        /// <summary>
        /// Defaults to an empty string; changing it also filters the list already shown, in
        /// OnExcludeUIDChanged.
        /// </summary>
        public string ExcludeUID
        {
            get => (string)GetValue(ExcludeUIDProperty);
            set => SetValue(ExcludeUIDProperty, value);
        }
        // Define the DependencyProperty to bind the selected value
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register(nameof(SelectedValue), typeof(ItemsMain), typeof(UC_ItemSearch),
                new PropertyMetadata(new PropertyChangedCallback(OnSelectedValueChanged)));

        /// <summary>
        /// Every change, including to null, rewrites the text box and SearchKey through
        /// OnSelectedValueChanged.
        /// </summary>
        public ItemsMain SelectedValue
        {
            get => (ItemsMain)GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        // Define the DependencyProperty to bind the search key
        public static readonly DependencyProperty SearchKeyProperty =
            DependencyProperty.Register(nameof(SearchKey), typeof(string), typeof(UC_ItemSearch),
                new PropertyMetadata(null, new PropertyChangedCallback(OnSearchKeyChanged)));

        /// <summary>
        /// Defaults to null; every change outside the selection sync goes through the delayed
        /// search in OnSearchKeyChanged.
        /// </summary>
        public string SearchKey
        {
            get => (string)GetValue(SearchKeyProperty);
            set => SetValue(SearchKeyProperty, value);
        }


        /// <summary>
        /// ShowChild, ShowVariant, ShowService and ShowBatch have setters only and default to true.
        /// Their callbacks store the inverse in the view model's Hide flags, and because the
        /// callbacks fire only on a change, the Hide flags are written only once a value differs
        /// from the last one.
        /// </summary>
        public static readonly DependencyProperty ShowChildProperty =
            DependencyProperty.Register(nameof(ShowChild), typeof(bool), typeof(UC_ItemSearch),
                new PropertyMetadata(true, OnShowChildValueChanged));
        public bool ShowChild
        {
            set => SetValue(ShowChildProperty, value);
        }
        private static void OnShowChildValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UC_ItemSearch control)
                control._vm.HideChild = !(bool)e.NewValue;
        }

        public static readonly DependencyProperty ShowVariantProperty =
            DependencyProperty.Register(nameof(ShowVariant), typeof(bool), typeof(UC_ItemSearch),
                new PropertyMetadata(true, OnShowVariantValueChanged));

        public bool ShowVariant
        {
            set => SetValue(ShowVariantProperty, value);
        }

        private static void OnShowVariantValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UC_ItemSearch control)
                control._vm.HideVariant = !(bool)e.NewValue;
        }


        public static readonly DependencyProperty ShowServiceProperty =
            DependencyProperty.Register(nameof(ShowService), typeof(bool), typeof(UC_ItemSearch),
                new PropertyMetadata(true, OnShowServiceValueChanged));
        public bool ShowService
        {
            set => SetValue(ShowServiceProperty, value);
        }
        private static void OnShowServiceValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UC_ItemSearch control)
                control._vm.HideService = !(bool)e.NewValue;
        }
        public static readonly DependencyProperty ShowBatchProperty =
            DependencyProperty.Register(nameof(ShowBatch), typeof(bool), typeof(UC_ItemSearch),
                new PropertyMetadata(true, OnShowBatchValueChanged));
        public bool ShowBatch
        {
            set => SetValue(ShowBatchProperty, value);
        }
        private static void OnShowBatchValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UC_ItemSearch control)
                control._vm.HideBatch = !(bool)e.NewValue;
        }
        public static readonly DependencyProperty ShowZeroStockProperty =
            DependencyProperty.Register(nameof(ShowZeroStock), typeof(bool), typeof(UC_ItemSearch),
                new PropertyMetadata(false, OnShowZeroStockValueChanged));

        /// <summary>
        /// ShowZeroStock and IncludeNonSellable default to false and are passed to the view model
        /// as they are, not inverted.
        /// </summary>
        public bool ShowZeroStock
        {
            get => (bool)GetValue(ShowZeroStockProperty);
            set => SetValue(ShowZeroStockProperty, value);
        }
        private static void OnShowZeroStockValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UC_ItemSearch control)
                control._vm.ShowZeroStock = (bool)e.NewValue;
        }

        public static readonly DependencyProperty IncludeNonSellableProperty =
            DependencyProperty.Register(nameof(IncludeNonSellable), typeof(bool), typeof(UC_ItemSearch),
                new PropertyMetadata(false, OnIncludeNonSellableValueChanged));

        public bool IncludeNonSellable
        {
            get => (bool)GetValue(IncludeNonSellableProperty);
            set => SetValue(IncludeNonSellableProperty, value);
        }

        private static void OnIncludeNonSellableValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UC_ItemSearch control)
                control._vm.IncludeNonSellable = (bool)e.NewValue;
        }

        // Define the DependencyProperty to bind the selected item type
        public static readonly DependencyProperty SelectedItemTypeProperty =
            DependencyProperty.Register(nameof(SelectedItemType), typeof(ItemsType), typeof(UC_ItemSearch),
                new PropertyMetadata(ItemsType.Unknown, new PropertyChangedCallback(OnSelectedItemTypeChanged)));

        public ItemsType SelectedItemType
        {
            get => (ItemsType)GetValue(SelectedItemTypeProperty);
            set => SetValue(SelectedItemTypeProperty, value);
        }

        private static void OnSelectedItemTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UC_ItemSearch control)
                control.OnSelectedItemTypeChanged(e);
        }
        /// <summary>
        /// With an empty key this clears the selection. Otherwise it searches the current key at
        /// once, with no delay or cancellation, and leaves ItemSearchShow as it is.
        /// </summary>
        private async void OnSelectedItemTypeChanged(DependencyPropertyChangedEventArgs e)
        {
            if(string.IsNullOrEmpty(this.SearchKey))
            {
                this.SelectedValue = null;
                return;
            }
            await _vm.ItemNameSearch(SearchKey, SelectedItemType);
        }

        /// <summary>
        /// Passed to the view model unchanged; there are no other side effects here.
        /// </summary>
        public static readonly DependencyProperty ServicesOnlyProperty =
            DependencyProperty.Register(nameof(ServicesOnly), typeof(bool), typeof(UC_ItemSearch),
                new PropertyMetadata(false, (d, e) =>
                {
                    if (d is UC_ItemSearch control)
                        control._vm.ServicesOnly = (bool)e.NewValue;
                }));


        /// <summary>
        /// Has no callback and is read when results arrive: when false, results are still fetched
        /// but the popup is kept closed, and focusing the list does not open it.
        /// </summary>
        public static readonly DependencyProperty AllowSearchProperty =
            DependencyProperty.Register(nameof(AllowSearch), typeof(bool), typeof(UC_ItemSearch),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ExcludeUIDProperty =
            DependencyProperty.Register(nameof(ExcludeUID), typeof(string), typeof(UC_ItemSearch),
                new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnExcludeUIDChanged)));

        private static void OnExcludeUIDChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UC_ItemSearch control)
            {
                // A null value becomes an empty string, so the view model never holds null here.
                control._vm.ExcludeUID = e.NewValue as string ?? "";
                // Filters only the list already present. For example, with rows A, B and C,
                // setting B leaves A and C and the popup stays open; if B was the only row, the
                // popup closes. Clearing ExcludeUID does not bring removed rows back.
                if (control._vm.ItemSearchList != null && !string.IsNullOrEmpty(control._vm.ExcludeUID))
                {
                    var filtered = control._vm.ItemSearchList.Where(x => x.UID != control._vm.ExcludeUID).ToList();
                    control._vm.ItemSearchList = filtered;
                    control._vm.ItemSearchShow = filtered.Any();
                }
            }
        }

        // Triggered when SelectedValue changes. Keep ExcludeUID unchanged.
        private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as UC_ItemSearch).OnSelectedValueChanged(e);
        }

        /// <summary>
        /// Returns the plain name unless the item is a variant with variant data. In that case the
        /// name is combined through FormatIngredientName with "VName : VCode", or with just VName
        /// when either part is blank; for VName "Red" and VCode "R1" the variant part is "Red :
        /// R1". A null item gives an empty string.
        /// </summary>
        private static string GetSelectedItemDisplayText(ItemsMain? item)
        {
            if (item == null)
                return string.Empty;

            if (item.moredetails?.isVariant == true && item.moredetails.Variant != null)
            {
                var variant = item.moredetails.Variant;
                var formattedVariant = string.IsNullOrWhiteSpace(variant.VCode) || string.IsNullOrWhiteSpace(variant.VName)
                    ? variant.VName
                    : $"{variant.VName} : {variant.VCode}";
                return PProduction.PreProductionModel.FormatIngredientName(item.Name, formattedVariant);
            }

            return item.Name ?? string.Empty;
        }

        private void OnSelectedValueChanged(DependencyPropertyChangedEventArgs e)
        {
            // The flags are set and the pending search is cancelled before any text is written.
            // Assigning SearchKey raises OnSearchKeyChanged at once, and that handler must see
            // _suppressSearch to return early; finally clears the flag even after the early
            // return.
            _suppressSearch = true;
            _itemJustSelected = true;
            _searchCts?.Cancel();
            try
            {
                if (SelectedValue == null)
                {
                    // Clearing the selection is not a pick, so the next typed key should search
                    // normally.
                    _itemJustSelected = false;
                    SearchKey = "";
                    ItemNameTxt.Text = "";
                    _vm.ItemSearchShow = false;
                    return;
                }

                // The box shows the display text, and SearchKey is kept equal to it so later
                // comparisons see no change.
                var itemName = GetSelectedItemDisplayText(SelectedValue);
                ItemNameTxt.Text = itemName;
                SearchKey = itemName;
                _vm.ItemSearchShow = false;
            }
            finally
            {
                _suppressSearch = false;
            }
        }

        // Triggered when the SearchKey changes
        private static void OnSearchKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as UC_ItemSearch).OnSearchKeyChanged(e);
        }

        /// <summary>
        /// Order of checks: changes made during the sync are ignored, changes right after a pick
        /// only close the popup, an empty key clears everything, and any other key is searched
        /// after a 300 ms delay.
        /// </summary>
        private async void OnSearchKeyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Ignore changes made while the text is being synced from SelectedValue
            if (_suppressSearch)
                return;

            // Don't re-search right after user selected from list – that was repopulating
            // ItemSearchList and re-opening the popup. Clear popup and skip search.
            if (_itemJustSelected)
            {
                _vm.ItemSearchShow = false;
                return;
            }

            if (String.IsNullOrEmpty(SearchKey))
            {
                _searchCts?.Cancel();
                // Clearing SelectedValue runs OnSelectedValueChanged, which writes SearchKey again
                // with _suppressSearch set, so it does not come back here.
                SelectedValue = null;
                ItemNameTxt.Text = "";
                _vm.ItemSearchShow = false;
                return;
            }

            // Cancel any pending search and debounce 300ms so we don't search per keystroke
            _searchCts?.Cancel();
            // For example, typing "a", "ab" and "abc" within 300 ms cancels the first two waits,
            // which throw OperationCanceledException and are caught below; only "abc" is searched.
            _searchCts = new System.Threading.CancellationTokenSource();
            var token = _searchCts.Token;
            try
            {
                await Task.Delay(300, token);
                // Covers a cancel that arrives after the delay has finished but before this
                // continuation runs.
                if (token.IsCancellationRequested)
                    return;

                // SearchKey is read after the wait, so the newest text is searched. The token is
                // not passed in, so a cancel stops only the wait, not a search already under way.
                await _vm.ItemNameSearch(SearchKey, SelectedItemType);
                if (!AllowSearch)
                {
                    _vm.ItemSearchShow = false;
                    return;
                }
                // One-shot: don't re-open popup if we just closed it after selecting from list
                if (DataContext is InventoryData data && data.SuppressItemNameSearchPopupOnce)
                {
                    _vm.ItemSearchShow = false;
                    data.SuppressItemNameSearchPopupOnce = false;
                }
            }
            catch (OperationCanceledException)
            {
                // User typed again; debounced search cancelled
            }
         
        }




        private void Grid_LostFocus(object sender, RoutedEventArgs e)
        {
            // LostFocus bubbles from the inner text box and list, so the popup closes only when
            // the window's focused element lies outside this control's visual tree.
            DependencyObject focusedElement = System.Windows.Input.FocusManager.GetFocusedElement(Window.GetWindow(this)) as DependencyObject;

            if (!IsDescendant(this, focusedElement))
            {
                _vm.ItemSearchShow = false;
            }


        }

        private async void GridLoaded(object sender, RoutedEventArgs e)
        {
            // Puts the cursor in the name box as soon as the grid has loaded.
            ItemNameTxt.Focus();
        }

        // Helper to check if one object is a descendant of another
        private bool IsDescendant(DependencyObject parent, DependencyObject child)
        {
            // Walks up the visual parents from child; a null child, such as when nothing is
            // focused, gives false.
            while (child != null)
            {
                if (child == parent) return true;
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return false;
        }

        


        private void ItemNameTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            // Also fires when focus moves from the box into the list; itemlist_GotFocus reopens
            // the popup in that case.
            _vm.ItemSearchShow = false;
        }

        private void itemlist_GotFocus(object sender, RoutedEventArgs e)
        {
            // Keeps the popup closed while search is disabled or right after a pick.
            if (!AllowSearch || _itemJustSelected)
                return;
            _vm.ItemSearchShow = true;
        }

        private void txt_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
        }


        private void itemlist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var selected = itemlist.SelectedItem as ItemsSearchLibrary;
            // The chosen row is stored in the view model so that ConvertLibraryToItems can build
            // an ItemsMain from it; the row's Stock is copied onto the result.
            _vm.SelectedNameSearchItem = selected;

            if (_vm.SelectedNameSearchItem == null)
                return;

            // Flagged before SelectedValue is assigned, so the host's InventoryData is marked as
            // chosen from the list by the time the new value reaches it.
            SetSelectFromListOnDataContext(true);
            var itemMain = _vm.ConvertLibraryToItems();
            if (itemMain != null)
                itemMain.stockcalc = selected.Stock;
            // This assignment runs OnSelectedValueChanged, which writes the display text and sets
            // _itemJustSelected.
            SelectedValue = itemMain;
            _vm.ItemSearchShow = false;

            if (ItemSelectedCommand != null)
                ExecuteItemSelectedCommand();
            else
                ItemNameTxt.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void itemlist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter in the list follows the same steps as a mouse pick.
                var selected = itemlist.SelectedItem as ItemsSearchLibrary;
                _vm.SelectedNameSearchItem = selected;

                if (_vm.SelectedNameSearchItem != null)
                {
                    SetSelectFromListOnDataContext(true);
                    var itemMain = _vm.ConvertLibraryToItems();
                    if (itemMain != null)
                        itemMain.stockcalc = selected.Stock;
                    SelectedValue = itemMain;
                    _vm.ItemSearchShow = false;

                    if (ItemSelectedCommand != null)
                        ExecuteItemSelectedCommand();
                    else
                        ItemNameTxt.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }

            if (e.Key == Key.Up)
            {
                // Starting on row 0, the first Up press counts 1 and the second counts 2, which
                // moves focus to the name box and resets the count. The count is not reset when
                // leaving row 0, so an earlier press at the top counts toward the pair.
                if (itemlist.SelectedIndex == 0)
                {
                    upPressesAtTop++;
                    if (upPressesAtTop == 2)
                    {
                        ItemNameTxt.Focus();
                        upPressesAtTop = 0;
                    }
                }
            }
        }

        /// <summary>When Enter is pressed on item name field: if text is empty, focus moves to Barcode (if FocusBarcodeWhenEnterEmpty is set); otherwise if an item is selected, fire item selected command to add to cart.</summary>
        private void ItemNameTxt_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                // Down moves into the list with the first row selected; all other keys are handled
                // in ItemNameTxt_KeyUp.
                if (e.Key == Key.Down)
                {
                    itemlist.Focus();
                    itemlist.SelectedIndex = 0;
                }
                return;
            }

            var itemName = ItemNameTxt?.Text;
            // Empty or whitespace text sends Enter to the host's barcode callback and marks the
            // key handled; without a callback, focus just moves next and the key is left
            // unhandled.
            if (string.IsNullOrWhiteSpace(itemName))
            {
                if (FocusBarcodeWhenEnterEmpty != null)
                {
                    FocusBarcodeWhenEnterEmpty();
                    e.Handled = true;
                }
                else
                    ItemNameTxt.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }

            // With text present, Enter acts only when a value is already selected and a command is
            // bound; otherwise this handler does nothing.
            if (SelectedValue != null && ItemSelectedCommand != null)
            {
                ExecuteItemSelectedCommand();
                e.Handled = true;
            }
        }


        private async void ItemNameTxt_KeyUp(object sender, KeyEventArgs e)
        {
            if (_suppressSearch)
                return;
            // Any key-up ends the state left by a pick, so the SearchKey written next can start a
            // delayed search whenever the text has changed.
            _itemJustSelected = false;
            SearchKey = ItemNameTxt.Text;
            if (e.Key == Key.Down)
            {
                // On Down, a search runs at once with the current text, the popup opens if search
                // is allowed, and the first row gets focus.
                await _vm.ItemNameSearch(ItemNameTxt.Text, SelectedItemType);
                if (AllowSearch) _vm.ItemSearchShow = true;
                itemlist.Focus();
                itemlist.SelectedIndex = 0;
            }
        }
    }
}

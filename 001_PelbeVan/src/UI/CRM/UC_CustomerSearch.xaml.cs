/*
 * Autocomplete customer picker: text typed in the search box starts a search through the view
 * model's JobCustomerLoad, the dropdown list lets the user pick a result with the mouse or keys,
 * and the pick is exposed as the SelectedValue dependency property. SearchKey and SelectedValue
 * mirror each other. Changing either one from outside starts a search, clears the selection or
 * syncs the other. When the control writes them itself, it sets _suppressSearchKey and
 * vm.DoNotSearch around the write so the echo is not handled as new input. Picks made inside the
 * control are stored as shallow copies, and the view model's CustomerSearchShow opens and closes
 * the popup.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeVan.UI.CRM
{
    /// <summary>
    /// search customer Type in autocomplite
    /// </summary>
    public partial class UC_CustomerSearch : UserControl
    {
        /// <summary>
        /// A change calls OnSelectedValueChanged, which either writes the customer's name into the
        /// search text or handles a cleared selection.
        /// </summary>
        public static readonly DependencyProperty SelectedValueProperty =
     DependencyProperty.Register(
         nameof(SelectedValue),
         typeof(CustomerModel),
         typeof(UC_CustomerSearch),
         new PropertyMetadata(OnSelectedValueChanged));

        /// <summary>
        /// A change from a binding calls OnSearchKeyChanged, which starts a search, clears the
        /// selection or cancels the pending search.
        /// </summary>
        public static readonly DependencyProperty SearchKeyProperty =
            DependencyProperty.Register(
                nameof(SearchKey),
                typeof(string),
                typeof(UC_CustomerSearch),
                new PropertyMetadata(OnSearchKeyChanged));

        /// <summary>
        /// True only while this control writes SearchKey itself, so OnSearchKeyChanged ignores that
        /// write.
        /// </summary>
        bool _suppressSearchKey;
        int upPressesAtTop = 0;//counter of key up at top of list
        public UC_CustomerSearch()
        {
            InitializeComponent();
            // The view model goes on grid_Customer, not on the UserControl, so the control's own
            // DataContext stays the one its parent gives it.
            grid_Customer.DataContext = new UC_CustomerSearchVM();
            Loaded += UC_CustomerSearch_Loaded;
        }

        private async void UC_CustomerSearch_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exceptions from loading the shared customer list are swallowed, so a failed load
                // does not break the control.
                await CrmStatic._customerList.LoadCustomer();
            }
            catch
            {
            }
        }

        #region variables



        /// <summary>
        /// Null if grid_Customer's DataContext holds anything else; callers use ?. or a null check.
        /// </summary>
        private UC_CustomerSearchVM ViewModel => grid_Customer.DataContext as UC_CustomerSearchVM;
        public CustomerModel SelectedValue
        {
            get => (CustomerModel)GetValue(SelectedValueProperty);
            set =>  SetValue(SelectedValueProperty, value);
        }
        private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => (d as UC_CustomerSearch).OnSelectedValueChanged(e);
        private static void OnSearchKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => (d as UC_CustomerSearch).OnSearchKeyChanged(e);
        /// <summary>
        /// An empty key clears the selection only when the text box is blank too, so typed text is
        /// kept. A key that matches the selected name after trimming and ignoring case only cancels
        /// the pending search; for example, "  acme " matches a selected "ACME". Any other key
        /// starts a search.
        /// </summary>
        private void OnSearchKeyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (_suppressSearchKey)
                return;

            if (string.IsNullOrEmpty(SearchKey))
            {
                if (!string.IsNullOrWhiteSpace(sear_CustomerName.Text))
                    return;

                ClearSelectedCustomer();
                return;
            }

            if (SelectedValue != null && TextMatchesCustomerName(SearchKey, SelectedValue.Name))
            {
                ViewModel?.CancelPendingSearch();
                return;
            }

            ViewModel?.JobCustomerLoad(SearchKey);
        }

        public string SearchKey
        {
            get => (string)GetValue(SearchKeyProperty);
            set => SetValue(SearchKeyProperty, value);
        }

        /// <summary>
        /// A null customer, or one with a blank id and a blank name, counts as cleared. In that
        /// case the search text is emptied only if the box is already blank, and the pending search
        /// is cancelled.
        /// </summary>
        private void OnSelectedValueChanged(DependencyPropertyChangedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null)
                return;

            if (SelectedValue == null || (string.IsNullOrWhiteSpace(SelectedValue.id) && string.IsNullOrWhiteSpace(SelectedValue.Name)))
            {
                if (string.IsNullOrWhiteSpace(sear_CustomerName.Text))
                {
                    _suppressSearchKey = true;
                    SearchKey = string.Empty;
                    _suppressSearchKey = false;
                    vm.DoNotSearch = true;
                    vm.Name = string.Empty;
                    vm.DoNotSearch = false;
                }
                vm.CancelPendingSearch();
                return;
            }

            // For a real customer, the pending search is cancelled before the name is written to
            // vm.Name and SearchKey. Both guards are held during those writes.
            vm.CancelPendingSearch();
            vm.DoNotSearch = true;
            vm.Name = SelectedValue.Name;
            _suppressSearchKey = true;
            SearchKey = SelectedValue.Name ?? string.Empty;
            _suppressSearchKey = false;
            vm.DoNotSearch = false;
        }

        /// <summary>
        /// Returns early when nothing real is selected. Otherwise it sets SelectedValue to null,
        /// with DoNotSearch held true on the view model.
        /// </summary>
        private void ClearSelectedCustomer()
        {
            if (SelectedValue == null || (string.IsNullOrWhiteSpace(SelectedValue.id) && string.IsNullOrWhiteSpace(SelectedValue.Name)))
                return;

            var vm = ViewModel;
            if (vm != null)
                vm.DoNotSearch = true;
            SelectedValue = null;
            if (vm != null)
                vm.DoNotSearch = false;
        }

        /// <summary>
        /// Null counts as empty, so a null name matches "" or "   ".
        /// </summary>
        private static bool TextMatchesCustomerName(string text, string customerName)
        {
            return string.Equals((text ?? "").Trim(), (customerName ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        /// <summary>
        /// Returns null when the item is not a CustomerModel, for example when nothing is
        /// highlighted.
        /// </summary>
        private static CustomerModel CopyCustomerSelection(object item)
        {
            var model = item as CustomerModel;
            if (model == null)
                return null;

            return model.ShallowCopy();
        }

        /// <summary>
        /// If the box text still matches the selection, only SearchKey is synced. Otherwise a
        /// selection that no longer matches is dropped, SearchKey is updated without echo, and a
        /// search for the text starts.
        /// </summary>
        private void RefreshCustomerSearchFromText()
        {
            var vm = ViewModel;
            if (vm == null)
                return;

            var text = sear_CustomerName.Text ?? string.Empty;
            if (SelectedValue != null && TextMatchesCustomerName(text, SelectedValue.Name))
            {
                vm.CancelPendingSearch();
                _suppressSearchKey = true;
                SearchKey = text;
                _suppressSearchKey = false;
                return;
            }

            if (SelectedValue != null && !TextMatchesCustomerName(text, SelectedValue.Name))
                ClearSelectedCustomer();
            _suppressSearchKey = true;
            SearchKey = text;
            _suppressSearchKey = false;

            vm.JobCustomerLoad(text);
        }

        #region searchbox handling
        /// <summary>
        /// The search is refreshed on every key release, arrows included. Down then moves focus to
        /// the list and highlights its first item.
        /// </summary>
        private void sear_CustomerName_KeyUp(object sender, KeyEventArgs e)
        {
            RefreshCustomerSearchFromText();

            if (e.Key == Key.Down)
            {
                coslist.Focus();
                coslist.SelectedIndex = 0;
            }

        }


        #endregion

        private void txt_GotFocus(object sender, RoutedEventArgs e)
        {
            // The cast requires this handler to be attached only to TextBoxes.
            var t = (TextBox)sender;
            // Move cursor to end so user can add to the existing text
            t.CaretIndex = t.Text.Length;
            t.SelectAll();//select all test when focus enter

            // Focusing a blank box, or a box that shows the selected name, does not start a new
            // search.
            if (string.IsNullOrWhiteSpace(t.Text))
                return;

            if (SelectedValue != null && TextMatchesCustomerName(t.Text, SelectedValue.Name))
                return;

            RefreshCustomerSearchFromText();

        }
        #region list handles

        /// <summary>
        /// A disabled customer raises an alert and leaves the current selection as it was. Passing
        /// null clears the selection.
        /// </summary>
        private void ApplyCustomerSelection(CustomerModel selected)
        {
            if (selected != null && selected.IsDisable)
            {
                MessageBox1.Alert("Customer is disabled", "Customer", ZendeRix.Constants.MessageType.Error);
                return;
            }

            ViewModel?.CancelPendingSearch();
            SelectedValue = selected?.ShallowCopy();
        }

        /// <summary>
        /// First asks coslist which ListBoxItem contains the clicked element. If that fails, it
        /// walks up the element's parents looking for a ListBoxItem that holds a CustomerModel.
        /// </summary>
        private bool TryGetCustomerFromEvent(MouseButtonEventArgs e, out CustomerModel customer)
        {
            customer = null;
            if (e.OriginalSource is not DependencyObject source)
                return false;

            var listBoxItem = ItemsControl.ContainerFromElement(coslist, source) as ListBoxItem;
            if (listBoxItem != null && listBoxItem.DataContext is CustomerModel container)
            {
                customer = container;
                return true;
            }

            if (FindParent<ListBoxItem>(source)?.DataContext is CustomerModel parent)
            {
                customer = parent;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each step takes the logical parent and falls back to the visual parent. Returns null if
        /// the top of the tree is reached without a match.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T typed)
                    return typed;

                child = LogicalTreeHelper.GetParent(child) ?? (child is Visual v ? VisualTreeHelper.GetParent(v) : null);
            }

            return null;
        }

        /// <summary>
        /// Select customer from dropdown. Use PreviewMouseLeftButtonDown so selection wins over the search
        /// box losing focus (which closes the popup and otherwise clears SelectedItem).
        /// </summary>
        private void coslist_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!TryGetCustomerFromEvent(e, out var cus))
                return;

            ApplyCustomerSelection(cus);
            e.Handled = true;
        }
        /// <summary>
        /// Enter applies a copy of the highlighted item and moves focus on from the search box.
        /// Nothing happens if no item is highlighted.
        /// </summary>
        private void coslist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                var selected = CopyCustomerSelection(coslist.SelectedItem);
                if (selected != null)
                {
                    ApplyCustomerSelection(selected);
                    sear_CustomerName.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }

            if (e.Key == Key.Up && coslist.SelectedIndex == 0)
            {
                // upPressesAtTop only resets when it reaches 2, so the second Up press on the first item
                // refocuses the list.
                upPressesAtTop++;
                if (upPressesAtTop == 2)
                {
                    coslist.Focus();
                    upPressesAtTop = 0;
                }
            }

        }

        /// <summary>
        /// Marks the release as handled so it does not bubble past the list.
        /// </summary>
        private void coslist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// The popup is reopened whenever the list gets focus.
        /// </summary>
        private void coslist_GotFocus(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
                ViewModel.CustomerSearchShow = true;
        }
        #endregion
        private void sear_CustomerName_LostFocus(object sender, RoutedEventArgs e)
        {
            // Runs later at Background priority, after the focus change has finished, so
            // Keyboard.FocusedElement already shows where focus went.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new System.Action(ClosePopupIfFocusLeft));
        }

        /// <summary>
        /// The popup stays open if the mouse is over the list, or if focus moved to an element
        /// inside this control or inside coslist.
        /// </summary>
        private void ClosePopupIfFocusLeft()
        {
            if (ViewModel == null)
                return;

            if (IsMouseOverCustomerList())
                return;

            DependencyObject focused = Keyboard.FocusedElement as DependencyObject;
            if (IsDescendant(this, focused) || IsCustomerListFocused(focused))
                return;

            ViewModel.CustomerSearchShow = false;
        }

        /// <summary>
        /// Returns false while the popup is hidden. Otherwise it checks that the pointer, measured
        /// against coslist, lies between 0 and the list's ActualWidth and ActualHeight.
        /// </summary>
        private bool IsMouseOverCustomerList()
        {
            if (ViewModel?.CustomerSearchShow != true)
                return false;

            var pos = Mouse.GetPosition(coslist);
            return pos.X >= 0 && pos.Y >= 0 && pos.X <= coslist.ActualWidth && pos.Y <= coslist.ActualHeight;
        }

        /// <summary>
        /// Walks up the parents from the focused element, checking at each step whether it has
        /// reached coslist.
        /// </summary>
        private bool IsCustomerListFocused(DependencyObject focused)
        {
            while (focused != null)
            {
                if (ReferenceEquals(focused, coslist))
                    return true;

                focused = LogicalTreeHelper.GetParent(focused) ?? (focused is Visual v ? VisualTreeHelper.GetParent(v) : null);
            }

            return false;
        }

        private static bool IsDescendant(DependencyObject parent, DependencyObject child)
        {
            while (child != null)
            {
                if (ReferenceEquals(child, parent))
                    return true;

                child = LogicalTreeHelper.GetParent(child) ?? (child is Visual v ? VisualTreeHelper.GetParent(v) : null);
            }

            return false;
        }

        /// <summary>
        /// Records the highest numeric id before opening the add dialog; ids that do not parse
        /// count as 0. After the reload, the customer with the highest id above that mark is
        /// selected. For example, if the highest id was 41 before and a customer with id 42 now
        /// exists, 42 is selected. If no such customer exists, the typed text is searched again and
        /// the popup is shown.
        /// </summary>
        private async void BtnAddCustomer_Click(object sender, RoutedEventArgs e)
        {
            var prefillName = sear_CustomerName.Text;
            var maxIdBefore = 0;
            if (CrmStatic._customerList.AllCustomers.Any())
                maxIdBefore = CrmStatic._customerList.AllCustomers.Max(x => int.TryParse(x.id, out var n) ? n : 0);

            PelbeVanHelper2.GetService().OpenCustomerAdd("", prefillName, false);
            await CrmStatic._customerList.LoadCustomer();

            var vm = ViewModel;
            if (vm != null)
            {
                // Customer added through the Add dialog gets the highest CRMID — select it automatically
                var newest = CrmStatic._customerList.AllCustomers
                    .Where(x => (int.TryParse(x.id, out var n) ? n : 0) > maxIdBefore)
                    .OrderByDescending(x => int.TryParse(x.id, out var n) ? n : 0)
                    .FirstOrDefault();

                if (newest != null)
                {
                    vm.JobCustomerLoad(newest.Name);
                    // Setting SelectedValue runs OnSelectedValueChanged, which cancels the search
                    // just started and writes the name, so the writes below repeat values already
                    // set.
                    SelectedValue = newest.ShallowCopy();
                    vm.DoNotSearch = true;
                    vm.Name = newest.Name;
                    SearchKey = newest.Name ?? string.Empty;
                    vm.DoNotSearch = false;
                    vm.CustomerSearchShow = false;
                }
                else
                {
                    vm.JobCustomerLoad(prefillName);
                    vm.CustomerSearchShow = true;
                }
            }
        }


    }
}

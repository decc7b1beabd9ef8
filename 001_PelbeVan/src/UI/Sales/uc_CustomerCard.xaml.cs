/*
 * A customer-entry card: typing in the name box updates the suggestions in the list, and Enter,
 * Down and Up move between box and list or commit a choice. Several cards may exist at once, and
 * the static owner field makes sure only one of them shows its search popup. Focusing a card's
 * name box claims ownership, and unloading releases it. Each change raises the static event, and
 * every loaded card then recomputes IsSearchOwner. The popup's IsOpen combines that flag with the
 * search-shown and minimal-design settings from the DataContext.
 */
using PelbeVan;
using ZendeRix.Models.SalesModel;
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace PelbeVan.UI.Sales
{
    /// <summary>
    /// UC_CustomerCard.xaml 的互動邏輯
    /// </summary>
    public partial class UC_CustomerCard : UserControl
    {
        /// <summary>
        /// Defaults to true, which matches the "no owner" case, so a card counts as owner before
        /// its first refresh in Loaded.
        /// </summary>
        public static readonly DependencyProperty IsSearchOwnerProperty =
            DependencyProperty.Register(nameof(IsSearchOwner), typeof(bool), typeof(UC_CustomerCard), new PropertyMetadata(true));

        /// <summary>
        /// Shared by all instances; null means no card has claimed the search, and then every card
        /// counts as owner.
        /// </summary>
        private static UC_CustomerCard _searchOwner;
        /// <summary>
        /// Each card subscribes in Loaded and unsubscribes in Unloaded, so unloaded cards drop
        /// their handler from this static event.
        /// </summary>
        private static event Action SearchOwnerChanged;

        private sealed class SearchPopupOpenConverter : IMultiValueConverter
        {
            public static readonly SearchPopupOpenConverter Instance = new SearchPopupOpenConverter();

            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Example: {true, false, true} gives true; {true, true, true} gives false. A
                // non-bool minimal value counts as "not minimal", but a non-bool open or owner
                // value gives false.
                return values.Length == 3 && values[0] is bool open && open && !(values[1] is bool minimal && minimal) && values[2] is bool isOwner && isOwner;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            {
                // Only the first source, the search-shown setting, receives the popup's new IsOpen
                // value; the other two bindings are one-way, so they get DoNothing.
                return new object[] { value, Binding.DoNothing, Binding.DoNothing };
            }
        }

        public UC_CustomerCard()
        {
            InitializeComponent();
            BindSearchPopup();
            cosname1.GotKeyboardFocus += (_, _) => SetSearchOwner(this);
            Unloaded += (_, _) =>
            {
                // Ownership is released only if this card still holds it, because another card may
                // have claimed it since.
                if (ReferenceEquals(_searchOwner, this))
                    SetSearchOwner(null);
            };
        }

        private static void SetSearchOwner(UC_CustomerCard owner)
        {
            // Returning early keeps the event from firing when nothing changed.
            if (ReferenceEquals(_searchOwner, owner))
                return;
            _searchOwner = owner;
            SearchOwnerChanged?.Invoke();
        }

        public bool IsSearchOwner
        {
            get => (bool)GetValue(IsSearchOwnerProperty);
            private set => SetValue(IsSearchOwnerProperty, value);
        }

        private void RefreshSearchOwner()
        {
            // Example: with no owner, every card gets true; with card A as owner, only A gets
            // true.
            IsSearchOwner = _searchOwner == null || ReferenceEquals(_searchOwner, this);
        }

        private void BindSearchPopup()
        {
            Loaded += (_, _) =>
            {
                SearchOwnerChanged += RefreshSearchOwner;
                // Refreshing at once covers ownership changes made while this card was unloaded.
                RefreshSearchOwner();
            };
            Unloaded += (_, _) => SearchOwnerChanged -= RefreshSearchOwner;

            var popupBinding = new MultiBinding
            {
                Converter = SearchPopupOpenConverter.Instance,
                Mode = BindingMode.TwoWay
            };
            // No Source is set, so this path resolves against the popup's DataContext and writes
            // back when the popup closes.
            popupBinding.Bindings.Add(new Binding("UI.CustomerSearchShow") { Mode = BindingMode.TwoWay });
            popupBinding.Bindings.Add(new Binding("UI.salesSettings.MinimalDesign") { Mode = BindingMode.OneWay });
            // Source is this card, so the flag is read from the card itself whatever the
            // DataContext is.
            popupBinding.Bindings.Add(new Binding("IsSearchOwner") { Source = this, Mode = BindingMode.OneWay });

            searchPopup.SetBinding(Popup.IsOpenProperty, popupBinding);
        }

        private void cosname1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && coslist.Items.Count > 0)
            {
                // Marking the key handled keeps the text box from also acting on Down.
                e.Handled = true;
                coslist.SelectedIndex = 0;
                FocusListItem(coslist, 0);
            }
        }

        private static void FocusListItem(ListBox list, int index)
        {
            if (index < 0 || index >= list.Items.Count)
                return;
            // The item's container may not exist yet, for example just after the list was filled,
            // so focusing is deferred to Loaded priority; if it still doesn't exist then, nothing
            // is focused.
            if (list.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem)
                Focus();
            else
                list.Dispatcher.BeginInvoke(new Action(Focus), System.Windows.Threading.DispatcherPriority.Loaded);

            void Focus()
            {
                if (list.ItemContainerGenerator.ContainerFromIndex(index) is ListBoxItem item)
                {
                    item.Focus();
                    Keyboard.Focus(item);
                }
            }
        }
        private void cosname1_KeyUp(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Enter)
            {
                InvoiceMainDatas s = DataContext as InvoiceMainDatas;
                if (s is null)
                    return;
                // When suggestions exist, Enter commits the list's selected item, and nothing
                // happens if none is selected; the add-new command runs only when there are no
                // suggestions.
                if (s.CustomerFilterList != null && s.CustomerFilterList.Any())
                {
                    CommitCustomerFromList();
                    return;
                }

                s.CusAddNewBtn?.Execute(null);
            }
            else
                // Typing shows the suggestions while there is text.
                (DataContext as InvoiceMainDatas)?.CustomerNameKeyDown.Execute(null);

        }

        private void coslist_KeyUp(object sender, KeyEventArgs e)

        {
            if (e.Key == Key.Enter)
            {
                CommitCustomerFromList();
                return;
            }
            // Up on the first item sends focus back to the name box.
            if (e.Key == Key.Up && coslist.SelectedIndex == 0)
                cosname1.Focus();
        }
        private void coslist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CommitCustomerFromList();
        }

        private async void CommitCustomerFromList()
        {
            // Both an InvoiceMainDatas context and a Customer selection are required; otherwise
            // nothing is committed.
            if (DataContext is not InvoiceMainDatas invoice || coslist.SelectedItem is not Customer selected)
                return;
            // The customer is put on the bill (read in full by its id) before OnSelectCust runs.
            invoice.CustomerSelected = selected;
            await ZendeRix.cs.PelbeVanInvoiceHelper.SelectCustomer(invoice, selected.cosid);
            await invoice.OnSelectCust();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loading runs only while the shared customer list is empty.
            if (ZendeRix.Models.CrmStatic._customerList.AllCustomers.Count > 0)
                return;

            await ZendeRix.Models.AccountsModel._allAccList.LoadAllAccounts();
        }
    }
}

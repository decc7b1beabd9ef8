/*
 * Handles keyboard and mouse input for a customer search field (cosname1) and its suggestion list
 * (coslist) bound to a ServiceBookingVM. Down moves focus from the field into the list, and Up on
 * the first item moves it back. Enter or a click commits a customer through vm.ApplyCustomer.
 * Enter in the field with no suggestions runs the VM's add-new command instead. On load, accounts
 * are fetched only when the static customer list is empty.
 */
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Services;
using PelbeVan.Sales.Booking;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UC_BookingCustomerCard.xaml
    /// </summary>
    public partial class UC_BookingCustomerCard : UserControl
    {
        public UC_BookingCustomerCard()
        {
            InitializeComponent();
        }

        private void cosname1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && coslist.Items.Count > 0)
            {
                // Marked handled so the text box does not also act on the Down key.
                e.Handled = true;

                coslist.SelectedIndex = 0;

                FocusListItem(coslist, 0);
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. If the item's container is not generated yet, focusing
        /// is retried once at Loaded priority, and does nothing if it still does not exist.
        /// </summary>
        private static void FocusListItem(ListBox list, int index)
        {
            if (index < 0 || index >= list.Items.Count)
                return;

            if (list.ItemContainerGenerator.ContainerFromIndex(index)
                is ListBoxItem container)
            {
                container.Focus();
                Keyboard.Focus(container);
                return;
            }

            // Wait for item container to realize
            list.Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                () =>
                {
                    if (list.ItemContainerGenerator.ContainerFromIndex(index)
                        is ListBoxItem container)
                    {
                        container.Focus();
                        Keyboard.Focus(container);
                    }
                });
        }

        private void cosname1_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            if (DataContext is not ServiceBookingVM vm)
                return;

            // If suggestions are showing, pick the highlighted one
            if (vm.CustomerFilterList != null && vm.CustomerFilterList.Any())
            {
                // Enter from the field commits the first suggestion when none is highlighted.
                CommitCustomerFromList(selectFirstWhenNone: true);
                return;
            }

            // No suggestions — trigger add new
            vm.CusAddNewBtn.Execute(null);
        }

        private void coslist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitCustomerFromList();
                return;
            }

            // Press Up at the first item to return to the search field
            if (e.Key == Key.Up && coslist.SelectedIndex == 0)
            {
                cosname1.Focus();
            }
        }

        private void coslist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CommitCustomerFromList();
        }

        private void CommitCustomerFromList(bool selectFirstWhenNone = false)
        {
            if (DataContext is not ServiceBookingVM vm) return;

            Customer customer = coslist.SelectedItem as Customer;

            // For example, with three suggestions and none selected, Enter in the field commits
            // Items[0], while Enter or a click in the list commits nothing.
            if (customer == null && selectFirstWhenNone && coslist.Items.Count > 0)
                customer = coslist.Items[0] as Customer;

            if (customer == null) return;

            vm.ApplyCustomer(customer);
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (CrmStatic._customerList.AllCustomers.Count > 0)
                return;

            // The handler is async void because it is an event handler, so the control's load does
            // not wait for the accounts.
            await AccountsModel._allAccList.LoadAllAccounts();
        }
    }
}

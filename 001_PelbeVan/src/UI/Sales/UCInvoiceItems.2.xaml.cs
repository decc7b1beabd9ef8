/*
 * Code-behind for one invoice line card bound to an InvoiceData, handling keyboard navigation of a
 * stock location flyout and width-based layout changes. The flyout's open state lives in
 * InvoiceData.LocationFlyoutOpen. The button and list key handlers open the flyout, move the list
 * selection with Up and Down, close it with Escape and confirm with Enter. Confirming runs
 * ChangeLocationCommand with the chosen LocationModel and returns focus to the button. Every size
 * change reruns the layout rules, which collapse columns and swap the delete button for a menu
 * entry as the control narrows.
 */
using PelbeVan.UI.Sales;
using PelbeVan.UI.Sales.Modals;
using PelbeVan.xloud;
using ZendeRix;
using ZendeRix.Customer;
using ZendeRix.Customer.CRM;
using ZendeRix.Inventory;
using ZendeRix.Item;
using ZendeRix.Models;
using ZendeRix.Models.ExpenseModel;
using ZendeRix.Models.InventoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Printing;
using ZendeRix.Replacement;
using ZendeRix.Reports;
using ZendeRix.Reports.Controls;
using ZendeRix.SalesFinanceLinks;
using ZendeRix.Screen;
using ZendeRix.Taxing;
using ZendeRix.UI;
using ZendeRix.UI.Sales;
using ZendeRix.UI.Sales.Invoice;
using ZendeRix.Utilities;
using ZendeRix.cs;
using ZendeRix.cs.cp;
using ZendeRix.cs.la;
using ZendeRix.cs.la.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using UCInvoicePk = PelbeVan.UI.Sales.Modals.UCInvoicePk;
using static System.Net.Mime.MediaTypeNames;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PelbeVan.UI.Sales
{
    /// <summary>
    /// Interaction logic for UCInvoiceItems.xaml
    /// </summary>
    public partial class UCInvoiceItems : UserControl
    {
        // Default padding so we can compare / reset it when resizing.
        private readonly Thickness _defaultPadding = new Thickness(3);

        public UCInvoiceItems()
        {
            InitializeComponent();
            // Each resize of the control reruns the width rules in IsUserVisible.
            SizeChanged += UserControl_SizeChanged;
        }

        /// <summary>
        /// Null whenever the DataContext is not an InvoiceData, which is why every use below goes
        /// through a null check.
        /// </summary>
        private InvoiceData Line => DataContext as InvoiceData;

        private void btnCartLocation_Click(object sender, RoutedEventArgs e)
        {
            // Queued at Input priority so it runs after the current click is processed; it acts
            // only if the flyout is open by then, and then preselects and focuses a location.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Line?.LocationFlyoutOpen != true)
                    return;

                SelectCurrentOrFirstCartLocation();
                FocusSelectedCartLocationItem();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void btnCartLocation_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up and Down are always consumed: a press on a closed flyout opens it, and later
            // presses step through the list.
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                e.Handled = true;

                if (Line?.LocationFlyoutOpen != true)
                {
                    OpenCartLocationFlyout();
                    return;
                }

                MoveCartLocationSelection(e.Key == Key.Down ? 1 : -1);
                return;
            }

            if (e.Key == Key.Escape)
            {
                // Escape is marked handled only when it actually closed the flyout, so otherwise
                // it keeps routing to other handlers.
                if (Line?.LocationFlyoutOpen == true)
                {
                    Line.LocationFlyoutOpen = false;
                    e.Handled = true;
                }

                return;
            }

            if (e.Key == Key.Enter && Line?.LocationFlyoutOpen == true)
            {
                e.Handled = true;
                ConfirmCartLocationSelection();
            }
        }

        private void cartLocationList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                ConfirmCartLocationSelection();
                return;
            }

            if (e.Key == Key.Escape)
            {
                // Escape inside the list always closes the flyout and hands focus back to the
                // button.
                if (Line != null)
                    Line.LocationFlyoutOpen = false;

                btnCartLocation?.Focus();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                e.Handled = true;
                MoveCartLocationSelection(e.Key == Key.Down ? 1 : -1);
            }
        }

        private void OpenCartLocationFlyout()
        {
            // Nothing opens when the line has no stock locations.
            if (Line == null || Line.StockLocation == null || Line.StockLocation.Count == 0)
                return;

            Line.LocationFlyoutOpen = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SelectCurrentOrFirstCartLocation();
                FocusSelectedCartLocationItem();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void SelectCurrentOrFirstCartLocation()
        {
            if (cartLocationList == null || cartLocationList.Items.Count == 0)
                return;

            object current = null;
            var details = Line?.moreDetails;
            if (details != null)
            {
                // Each item is tested by Id and then by name, case-insensitively, and the first
                // item matching either test wins; if item 0 matches the name and item 2 the Id,
                // item 0 is picked.
                foreach (var obj in cartLocationList.Items)
                {
                    if (obj is not LocationModel loc)
                        continue;

                    if (!string.IsNullOrEmpty(details.LocationId) && loc.Id == details.LocationId)
                    {
                        current = loc;
                        break;
                    }

                    if (!string.IsNullOrEmpty(details.Location) &&
                        string.Equals(loc.Location, details.Location, StringComparison.OrdinalIgnoreCase))
                    {
                        current = loc;
                        break;
                    }
                }
            }

            // Without a match, including when moreDetails is null, the first item is selected.
            cartLocationList.SelectedItem = current ?? cartLocationList.Items[0];
            if (cartLocationList.SelectedItem != null)
                cartLocationList.ScrollIntoView(cartLocationList.SelectedItem);
        }

        private void MoveCartLocationSelection(int delta)
        {
            if (cartLocationList == null || cartLocationList.Items.Count == 0)
                return;

            // An arrow press while the flyout is closed only opens it and does not move the
            // selection.
            if (Line?.LocationFlyoutOpen != true)
            {
                OpenCartLocationFlyout();
                return;
            }

            int index = cartLocationList.SelectedIndex;
            // With no selection yet, an arrow press lands on the current or first location instead
            // of stepping.
            if (index < 0)
            {
                SelectCurrentOrFirstCartLocation();
                FocusSelectedCartLocationItem();
                return;
            }

            // Clamped, not wrapped: with 3 items at index 2, Down gives Clamp(3, 0, 2) = 2, so the
            // selection stays on the last item.
            int next = Math.Clamp(index + delta, 0, cartLocationList.Items.Count - 1);
            cartLocationList.SelectedIndex = next;
            cartLocationList.ScrollIntoView(cartLocationList.SelectedItem);
            FocusSelectedCartLocationItem();
        }

        private void FocusSelectedCartLocationItem()
        {
            if (cartLocationList == null)
                return;

            // The list is focused first so focus stays inside it when no item container exists for
            // the selection.
            cartLocationList.Focus();

            if (cartLocationList.SelectedItem == null)
                return;

            var container = cartLocationList.ItemContainerGenerator.ContainerFromItem(cartLocationList.SelectedItem) as ListBoxItem;
            container?.Focus();
        }

        private void ConfirmCartLocationSelection()
        {
            if (cartLocationList?.SelectedItem is LocationModel loc)
            {
                Line?.ChangeLocationCommand?.Execute(loc);
            }

            // The flyout closes and focus returns to the button even when nothing was selected.
            if (Line != null)
                Line.LocationFlyoutOpen = false;

            btnCartLocation?.Focus();
        }

        private void IsUserVisible(FrameworkElement a)
        {
            if (!IsVisible)
                return;

            // At width 520, extra details, UID, price, bundle and tax are collapsed while discount
            // and the delete button stay; padding stays 3 and the item panel docks left with
            // MaxHeight 100. At 350, all of these parts are collapsed, delete moves to the menu,
            // padding drops to 1, and the panel docks on top with no height cap.
            double w = ActualWidth;
            // Some widths/combinations to control Border.Padding
            // < 400  : very small - reduce padding and keep layout
            bool usePaddingSmall = w < 400;

            // Reset visibility first (defaults)
            wrapExtraDetails.Visibility = Visibility.Visible;
            grdUID.Visibility = Visibility.Visible;
            grdPrice.Visibility = Visibility.Visible;
            txtTax.Visibility = Visibility.Visible;
            txtDisc.Visibility = Visibility.Visible;
            txtBundle.Visibility = Visibility.Visible;

            // Progressive hides when width getting smaller
            if (w < 700) wrapExtraDetails.Visibility = Visibility.Collapsed;
            if (w < 650) grdUID.Visibility = Visibility.Collapsed;
            if (w < 600) { grdPrice.Visibility = Visibility.Collapsed; txtBundle.Visibility = Visibility.Collapsed; }
            if (w < 550) txtTax.Visibility = Visibility.Collapsed;
            if (w < 500) txtDisc.Visibility = Visibility.Collapsed;

            // Buttons / flyout behavior
            if (w < 500)
            {
                // Below 500, the delete action is reachable only through menuDelete.
                btnDelete.Visibility = Visibility.Collapsed;
                menuDelete.Visibility = Visibility.Visible;
            }
            else
            {
                btnDelete.Visibility = Visibility.Visible;
                menuDelete.Visibility = Visibility.Collapsed;
            }

            // Adjust border padding (main visual change) so control breathes on small containers
            cardBorder.Padding = usePaddingSmall ? new Thickness(1) : _defaultPadding;

            // Switch dock orientation when very narrow:
            // dock item above to make room for price/tax
            DockPanel.SetDock(spnlItem, usePaddingSmall ? Dock.Top : Dock.Left);

            // no MaxHeight cap when very small or wide
            {
                bool wideWidth = w >= 700;
                // The 100 cap applies only for widths from 400 up to just under 700.
                spnlItem.MaxHeight = usePaddingSmall || wideWidth ? double.PositiveInfinity : 100;
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // apply responsive rules on size change
            IsUserVisible(dockMain);
        }
    }
}

/*
 * Code-behind for one invoice line card that fits its layout to the control's width and runs
 * keyboard and mouse navigation of a cart-location popup list. Size changes and becoming visible
 * both call IsUserVisible. IsUserVisible picks a threshold set by NameFirst and shows, hides or
 * re-docks parts of the card. In the name-first layout it then queues FitName to cap the item
 * name's width once layout has run. The popup's open state is the bound InvoiceData's
 * LocationFlyoutOpen flag. The handlers set that flag, move the ListBox selection and confirm
 * through ChangeLocationCommand, and confirming closes the flag and puts focus back on the button.
 */
using ZendeRix;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelbeVan.UI.Sales
{
    public partial class UCInvoiceItems : UserControl
    {
        public bool ShowOfferFreeBadge { get; set; } = true;

        public UCInvoiceItems()
        {
            InitializeComponent();

            SizeChanged += UserControl_SizeChanged;
            // Re-runs the layout on becoming visible, because IsUserVisible returns early while
            // hidden and skips any size changes made then.
            IsVisibleChanged += (_, e) => { if ((e.NewValue is bool visible) && visible) IsUserVisible(dockMain); };

        }

        /// <summary>
        /// Null when DataContext is not an InvoiceData, so every use below guards or
        /// null-propagates it.
        /// </summary>
        InvoiceData? Line => DataContext as InvoiceData;

        readonly Thickness _defaultPadding = new(3);

        private void btnCartLocation_Click(object sender, RoutedEventArgs e)
        {
            // Keep Popup.IsOpen as a reflection of the backend flag. On mouse clicks, focus is committed
            // from the backend flag after the user's click has completed.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // The flag is read only after the click has been handled, so selection and focus
                // are set only if the click left the flyout open.
                if (Line?.LocationFlyoutOpen != true) return;

                SelectCurrentOrFirstCartLocation();
                FocusSelectedCartLocationItem();
            }));
        }

        private void btnCartLocation_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Down or Key.Up)
            {
                e.Handled = true;
                // The first Down or Up only opens the flyout; later presses step the selection.
                if (Line?.LocationFlyoutOpen != true) OpenCartLocationFlyout();
                else MoveCartLocationSelection(e.Key == Key.Down ? 1 : -1);
            }
            else if (e.Key == Key.Escape && Line?.LocationFlyoutOpen == true)
            {
                Line.LocationFlyoutOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && Line?.LocationFlyoutOpen == true)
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
            }
            else if (e.Key == Key.Escape)
            {
                if (Line != null) Line.LocationFlyoutOpen = false;
                btnCartLocation?.Focus();
                e.Handled = true;
            }
            else if (e.Key is Key.Down or Key.Up)
            {
                e.Handled = true;
                MoveCartLocationSelection(e.Key == Key.Down ? 1 : -1);
            }
        }

        private void OpenCartLocationFlyout()
        {
            // A line with no stock locations never sets the flag, so an empty list is not opened.
            if (Line == null || Line.StockLocation == null || Line.StockLocation.Count == 0) return;
            Line.LocationFlyoutOpen = true;
            // Deferred to Input priority so the change to the flag is handled before the list is
            // selected and focused.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                SelectCurrentOrFirstCartLocation();
                FocusSelectedCartLocationItem();
            }));
        }

        private void SelectCurrentOrFirstCartLocation()
        {
            if (cartLocationList == null || cartLocationList.Items.Count == 0) return;
            object? target = null;
            // Items are checked in list order, and the first one matching either the stored
            // LocationId or, case-insensitively, the stored Location name wins.
            var moreDetails = Line?.moreDetails as SalesMoreDetails;
            if (moreDetails != null)
            {
                foreach (var item in cartLocationList.Items)
                {
                    if (item is not LocationModel candidate) continue;
                    if (!string.IsNullOrEmpty(moreDetails.LocationId) && candidate.Id == moreDetails.LocationId)
                    {
                        target = candidate;
                        break;
                    }
                    if (!string.IsNullOrEmpty(moreDetails.Location)
                        && string.Equals(candidate.Location, moreDetails.Location, StringComparison.OrdinalIgnoreCase))
                    {
                        target = candidate;
                        break;
                    }
                }
            }
            // Falls back to the first item when there are no details or nothing matches.
            cartLocationList.SelectedItem = target ?? cartLocationList.Items[0];
            if (cartLocationList.SelectedItem != null) cartLocationList.ScrollIntoView(cartLocationList.SelectedItem);
        }

        private void MoveCartLocationSelection(int delta)
        {
            if (cartLocationList == null || cartLocationList.Items.Count == 0) return;
            if (Line?.LocationFlyoutOpen != true) { OpenCartLocationFlyout(); return; }
            int current = cartLocationList.SelectedIndex;
            // A negative index means nothing is selected yet, so the current or first location is
            // chosen instead of stepping.
            if (current < 0)
            {
                SelectCurrentOrFirstCartLocation();
                FocusSelectedCartLocationItem();
                return;
            }
            // No wraparound: with 5 items, Down at index 4 stays at 4 and Up at index 0 stays at
            // 0.
            int next = Math.Clamp(current + delta, 0, cartLocationList.Items.Count - 1);
            cartLocationList.SelectedIndex = next;
            cartLocationList.ScrollIntoView(cartLocationList.SelectedItem);
            FocusSelectedCartLocationItem();
        }

        private void FocusSelectedCartLocationItem()
        {
            if (cartLocationList == null) return;
            // The list itself is focused first, so keyboard focus lands inside it even when no
            // item container can be found for the selection.
            cartLocationList.Focus();
            if (cartLocationList.SelectedItem == null) return;
            (cartLocationList.ItemContainerGenerator.ContainerFromItem(cartLocationList.SelectedItem) as ListBoxItem)?.Focus();
        }

        private void ConfirmCartLocationSelection()
        {
            var location = cartLocationList?.SelectedItem as LocationModel;
            if (location != null)
            {
                // The command runs only when a LocationModel is selected; the flyout closes either
                // way.
                Line?.ChangeLocationCommand?.Execute(location);
            }
            if (Line != null) Line.LocationFlyoutOpen = false;
            btnCartLocation?.Focus();
        }

        public bool NameFirst { get; set; } = false;

        /// <summary>
        /// Widths in device-independent pixels; each part shows when the width is at or above its
        /// value, and anything below Stacked stacks the card. For example, at width 580 with the
        /// default set, discount and tax show, while price, UID and extra details are hidden.
        /// </summary>
        static readonly Thresholds DefaultThresholds = new(
            Stacked: 400, Disc: 500, Tax: 550, Price: 600, Uid: 650, Extra: 700, Unit: 0);
        static readonly Thresholds NameFirstThresholds = new(
            Stacked: 520, Disc: 640, Tax: 760, Price: 820, Uid: 900, Extra: 900, Unit: 640);
        sealed record Thresholds(
            double Stacked, double Disc, double Tax, double Price,
            double Uid, double Extra, double Unit);

        void IsUserVisible(FrameworkElement dock)
        {
            if (!IsVisible) return;

            var width = ActualWidth;
            var t = NameFirst ? NameFirstThresholds : DefaultThresholds;
            var stacked = width < t.Stacked;

            wrapExtraDetails.Visibility = width >= t.Extra ? Visibility.Visible : Visibility.Collapsed;
            descDetails.Visibility = wrapExtraDetails.Visibility;
            grdUID.Visibility = width >= t.Uid ? Visibility.Visible : Visibility.Collapsed;
            grdPrice.Visibility = width >= t.Price ? Visibility.Visible : Visibility.Collapsed;
            txtBundle.Visibility = width >= t.Price ? Visibility.Visible : Visibility.Collapsed;
            bdTax.Visibility = width >= t.Tax ? Visibility.Visible : Visibility.Collapsed;
            bdDisc.Visibility = width >= t.Disc ? Visibility.Visible : Visibility.Collapsed;

            // Below the discount threshold the delete action moves from the button into the line menu.
            var narrow = width < t.Disc;
            bdDelete.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
            menuDelete.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;

            cardBorder.Padding = stacked ? new Thickness(1) : _defaultPadding;

            var expanded = width >= t.Extra;
            // The height is capped at 100 only between the Stacked and Extra widths, for example
            // from 400 up to 700 with the default set.
            spnlItem.MaxHeight = stacked || expanded ? double.PositiveInfinity : 100;

            if (!NameFirst)
            {
                // The default layout returns here, so FitName is queued only in name-first mode.
                spnlItem.SetValue(DockPanel.DockProperty, stacked ? Dock.Top : Dock.Left);
                return;
            }
            else
            {
                var lastDock = stacked ? Dock.Bottom : Dock.Right;
                // Both panels are re-docked together, and only when spnlLast's current dock
                // differs from the target.
                if (spnlLast.GetValue(DockPanel.DockProperty) is not Dock curDock || curDock != lastDock)
                {
                    spnlLast.SetValue(DockPanel.DockProperty, lastDock);
                    spnlPrice.SetValue(DockPanel.DockProperty, lastDock);
                }
                spnlPrice.MinHeight = stacked ? 0 : 35;
                menuLine.Margin = new Thickness(0, -8, 0, -8);
                txtItemCaption.Visibility = stacked ? Visibility.Collapsed : Visibility.Visible;
                txtTotalCaption.Visibility = txtItemCaption.Visibility;
                ucChangeQty.grdUnit.Visibility = width >= t.Unit ? Visibility.Visible : Visibility.Collapsed;
                spnlNameCol.MinWidth = 0;
            }

            // Loaded priority lets layout run first, so FitName reads the panel widths after the
            // new docking.
            Dispatcher.BeginInvoke(FitName, DispatcherPriority.Loaded);
        }

        void FitName()
        {
            if (!IsLoaded || ActualWidth <= 0) return;
            // Width kept free beside the name: the serial number plus 10, the running icon plus 10
            // when it is visible, and 30 more. With a serial number 20 wide, the icon hidden and
            // right-docked panels 150 and 100 wide, 310 is reserved. A 700-wide control then gets
            // a MaxWidth of 390, and a 300-wide one is held at the floor of 60.
            var reserved =
                txtSlNo.ActualWidth + 10 +
                (iconRunning.IsVisible ? iconRunning.ActualWidth + 10 : 0) +
                30;
            if ((Dock)spnlLast.GetValue(DockPanel.DockProperty) == Dock.Right)
            {
                reserved += spnlLast.ActualWidth + spnlPrice.ActualWidth;
            }
            txtItemName.MaxWidth = Math.Max(60, ActualWidth - reserved);
        }

        void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            IsUserVisible(dockMain);
        }
    }
}

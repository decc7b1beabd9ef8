/*
 * Runs the trading sales screen for the shared invoice in InvoiceStatic._CurrentInvoice, which
 * every handler reads and changes directly. On load it fills cost centres, shows or hides shipping
 * info, applies cashier limits, loads vehicle numbers and attaches the keyboard and
 * item-collection handlers. Shortcut keys and buttons route into PelbeVanInvoiceHelper calls to
 * open the payment card, save, print, take orders, hold invoices and change quantities. The
 * keyboard handler and the pay-later, save and save-print buttons do nothing while a save is
 * running or the balance window is open. When the item collection changes, the selected item is
 * scrolled into view in the card list or the grid.
 */
using LiveChartsCore.Themes;
using PelbeVan.UI.MainWindow;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using ZendeRix.cs;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.SALES.Sale
{
    /// <summary>
    /// Interaction logic for MW_Trading.xaml
    /// </summary>
    public partial class MW_Trading : UserControl
    {
        public MW_Trading()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Permissions are applied once when the control loads. The key and collection handlers are
        /// attached here, and an extra Loaded event replaces them rather than adding another subscription.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadCostcentre();
            // The shipment setting is read only here, so changing it while the control is loaded
            // does not show or hide the expander until the next Loaded event.
            expShipInfo.Visibility = SettingsModel._PelbevanSet.shipment ? Visibility.Visible : Visibility.Collapsed;
            Cashierpower(InvoiceStatic._CurrentInvoice.UserPower);
            InvoiceStatic._CurrentInvoice.Shipmentx.LoadVehicleNumber();
            Handlers();

        }

        /// <summary>
        /// The collection handler is attached to the Data collection of the invoice that is current
        /// when this runs. If _CurrentInvoice is later replaced by another object, the old
        /// collection keeps the handler and the new one has none until Handlers runs again.
        /// </summary>
        private void Handlers()
        {
            // Subscribe to key down 
            this.RemoveHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
            this.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
            // listen to auto scroll to last item
            InvoiceStatic._CurrentInvoice.Data.CollectionChanged -= ListBox_CollectionChanged;
            InvoiceStatic._CurrentInvoice.Data.CollectionChanged += ListBox_CollectionChanged;
        }

        private async void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if (InvoiceStatic._CurrentInvoice.IsSaving || InvoiceStatic._CurrentInvoice.ShowBalanceWindow)
            {
                return;
            }
            switch (e.Key)
            {
                case Key.F2:
                    Morebtnclik();
                    break;
                case Key.F4:
                    HandleF4Key(); // Focus list box
                    break;
                case Key.F5:
                    await HandleF5Key(); // Payment F5
                    break;
                case Key.F6:
                    await HandleF6Key(); // Credit Sale
                    break;
                case Key.F7:
                    await HandleF7Key();
                    break;
                case Key.F12:
                    HandleF12Key();
                    break;
                // The case order matters only where two when clauses could both match the same
                // key; here each key appears in one case.
                case Key.I when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control:
                    HandleCtrlIKey(); // list box focus topmost item
                    break;
                case Key.L when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control:
                    HandleCtrlLKey(); // list box focus bottom most item
                    break;
                case Key.Q when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control:
                    HandleCtrlQKey(); // Focus on Item Field
                    break;
                case Key.Delete when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift:
                    HandleCtrlShiftDeleteKey();
                    break;
                case Key.Back:
                    HandleBackKey();
                    break;
                case Key.Subtract when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control:
                    HandleCtrlSubtractKey();
                    break;
                case Key.Add when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control:
                    HandleCtrlAddKey();
                    break;
                case Key.Escape:
                    ItemSearchText();
                    break;
                case Key.C when (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control &&
                (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt:
                    customercard.cosname1.Focus();
                    break;
            }
        }

        /// <summary>
        /// Focuses the item list, moves focus one step forward from it and selects the first row.
        /// It then pushes two synthetic Down presses through the WPF input pipeline against the
        /// active presentation source, and skips that step when there is no active source.
        /// </summary>
        private void HandleF4Key()
        {
            listboxInvItems.Focus();
            var tRequest = new TraversalRequest(FocusNavigationDirection.Next);
            if (Keyboard.FocusedElement is UIElement keyboardFocus)
            {
                keyboardFocus.MoveFocus(tRequest);
            }
            listboxInvItems.SelectedIndex = 0;

            if (Keyboard.PrimaryDevice?.ActiveSource != null)
            {
                // The two events are built identically, once with a property assignment and once
                // with an initializer; both carry timestamp 0 and are processed in turn.
                var e = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Down);
                e.RoutedEvent = Keyboard.KeyDownEvent;
                InputManager.Current.ProcessInput(e);
                var args = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Down)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                InputManager.Current.ProcessInput(args);
            }
        }

        /// <summary>
        /// Without the invPay permission an Access Denied message is shown. With the payment grid
        /// pinned, F5 saves at once. Otherwise the first press clears txtxtx and opens the payment
        /// card, and a second press while the grid is shown saves. Focus returns to item search
        /// after each save.
        /// </summary>
        private async Task HandleF5Key()
        {
            if (PelbevanPref._accessLimit.sales.invPay)
            {
                if (!SettingsModel._PelbevanSet.PinPaymentGrid)
                {
                    if (!InvoiceStatic._CurrentInvoice.UI.ShowTradePaymentGrid)
                    {
                        InvoiceStatic._CurrentInvoice.txtxtx = "";

                        PelbeVanInvoiceHelper.ShowPaymentCard(InvoiceStatic._CurrentInvoice);
                    }
                    else
                    {
                        // False is the second argument here, the same value the plain Save button
                        // passes; F7 repeats this flow with true.
                        await PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic._CurrentInvoice, false, InvoiceStatic._CurrentInvoice.BillMode);

                        ItemSearchText();
                    }
                }
                else
                {
                    await PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic._CurrentInvoice, false, InvoiceStatic._CurrentInvoice.BillMode);

                    ItemSearchText();
                }
            }
            else
            {
                cs.MessageBox1.ShowN("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
            }
        }

        /// <summary>
        /// Credit sale: marks the payment XDue and saves straight away with true as the second
        /// argument, never opening the payment card. Without invPay nothing happens and no message
        /// is shown.
        /// </summary>
        private async Task HandleF6Key()
        {
            if (PelbevanPref._accessLimit.sales.invPay)
            {
                // Only an empty cosid counts as no customer; the user is told to pick one and
                // focus moves to the customer name box.
                if (InvoiceStatic._CurrentInvoice.Customerx.cosid == "")
                {
                    cs.MessageBox1.ShowN("Please Select Customer ", "", 2);
                    customercard.cosname1.Focus();
                }
                else
                {
                    InvoiceStatic._CurrentInvoice.invPay.XDue = true;

                    await PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic._CurrentInvoice, true, InvoiceStatic._CurrentInvoice.BillMode);

                    ItemSearchText();
                }
            }
        }

        /// <summary>
        /// Same flow as F5, but both save calls pass true as the second argument, the value the
        /// save-and-print button uses.
        /// </summary>
        private async Task HandleF7Key()
        {
            if (PelbevanPref._accessLimit.sales.invPay)
            {
                if (!SettingsModel._PelbevanSet.PinPaymentGrid)
                {
                    if (!InvoiceStatic._CurrentInvoice.UI.ShowTradePaymentGrid)
                    {
                        InvoiceStatic._CurrentInvoice.txtxtx = "";
                        PelbeVanInvoiceHelper.ShowPaymentCard(InvoiceStatic._CurrentInvoice);
                    }
                    else
                    {
                        await PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic._CurrentInvoice, true, InvoiceStatic._CurrentInvoice.BillMode);

                        ItemSearchText();
                    }
                }
                else
                {
                    await PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic._CurrentInvoice, true, InvoiceStatic._CurrentInvoice.BillMode);

                    ItemSearchText();
                }
            }
            else
            {
                cs.MessageBox1.ShowN("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
            }
        }

        /// <summary>
        /// Acts only in card view. It selects the last item; with an empty invoice the index is -1,
        /// nothing is selected and the method returns without change. If no container has been
        /// generated for the item, nothing is focused.
        /// </summary>
        private void HandleF12Key()
        {
            try
            {

                if (PelbevanPref._runtime.salesSettings.IsCardView)
                {
                    // Set the selected index to the last item
                    listboxInvItems.SelectedIndex = InvoiceStatic._CurrentInvoice.Data.Count() - 1;


                    // Get a reference to the selected item
                    var selectedItem = listboxInvItems.SelectedItem as InvoiceData;

                    if (selectedItem != null)
                    {
                        // Retrieve the ListBoxItem container from the ItemContainerGenerator
                        var listBoxItem = (ListBoxItem)listboxInvItems.ItemContainerGenerator.ContainerFromItem(selectedItem);

                        // Find the UCInvoiceItems control within the ListBoxItem container
                        if (listBoxItem != null)
                        {
                            var ucInvoiceItems = FindVisualChild<UCInvoiceItems>(listBoxItem);
                            if (ucInvoiceItems != null)
                            {
                                // Selecting the quantity text before focusing it makes the next
                                // typed digits replace the old quantity instead of appending to
                                // it.
                                ucInvoiceItems.ucChangeQty.txtQty.SelectAll();
                                ucInvoiceItems.ucChangeQty.txtQty.Focus();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cs.MessageBox1.ShowE(ex.Message, ex.Source, 2);
            }
        }

        /// <summary>
        /// Returns early on an empty invoice, so SelectedIndex 0 is only set when a first row
        /// exists; exceptions are written to the console, not shown.
        /// </summary>
        private void HandleCtrlIKey()
        {
            try
            {
                if (InvoiceStatic._CurrentInvoice.Data.Count == 0) return;
                listboxInvItems.Focus();
                listboxInvItems.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private void HandleCtrlLKey()
        {
            try
            {
                if (InvoiceStatic._CurrentInvoice.Data.Count == 0) return;
                listboxInvItems.Focus();
                listboxInvItems.SelectedIndex = InvoiceStatic._CurrentInvoice.Data.Count - 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private void HandleCtrlQKey()
        {
            // Job card invoices open the new-item view with "Service"; every other bill mode
            // passes an empty string.
            cs.PelbeVanMainHelper.NewItemShown(InvoiceStatic._CurrentInvoice.BillMode == BillMode.JobCard ? "Service" : "");
        }

        /// <summary>
        /// Removes the selected row from whichever view is active. The view mode here comes from
        /// the invoice's UI settings, while F12 and the scroll handler read PelbevanPref._runtime.
        /// </summary>
        private void HandleCtrlShiftDeleteKey()
        {
            if (InvoiceStatic._CurrentInvoice.UI.salesSettings.IsCardView)
            {
                if (listboxInvItems.SelectedItem != null)
                {
                    InvoiceStatic._CurrentInvoice.RemoveData((InvoiceData)listboxInvItems.SelectedItem, true);
                }
            }
            else
            {
                if (dgGridView.dgMain.SelectedItem != null)
                {
                    InvoiceStatic._CurrentInvoice.RemoveData((InvoiceData)dgGridView.dgMain.SelectedItem, true);
                }
            }
        }

        /// <summary>
        /// Selects the last row and focuses the list; with no items the index becomes -1 and the
        /// selection is cleared.
        /// </summary>
        private void HandleBackKey()
        {
            try
            {
                listboxInvItems.SelectedIndex = listboxInvItems.Items.Count - 1;
                listboxInvItems.Focus();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Acts on the first item whose lastAdded flag is set, not on the selected row; if no item
        /// is flagged, the quantity does not change. Ctrl+Add below does the same with +1.
        /// </summary>
        private void HandleCtrlSubtractKey()
        {
            var toReduce = InvoiceStatic._CurrentInvoice.Data.FirstOrDefault(x => x.lastAdded);
            if (toReduce != null)
            {
                PelbeVanInvoiceHelper.UpdateQty(InvoiceStatic._CurrentInvoice, -1, toReduce.uniqid, true);
            }
        }

        private void HandleCtrlAddKey()
        {
            var toReduce = InvoiceStatic._CurrentInvoice.Data.FirstOrDefault(x => x.lastAdded);
            if (toReduce != null)
            {
                PelbeVanInvoiceHelper.UpdateQty(InvoiceStatic._CurrentInvoice, 1, toReduce.uniqid, true);
            }
        }


        /// <summary>
        /// Returns focus to the item search box; Escape and every save path call it so the next
        /// scan or typed code goes there.
        /// </summary>
        public void ItemSearchText()
        {
            ucItemSearch.uidtxt.Focus();
        }

        /// <summary>
        /// Depth-first, pre-order search that checks each child before its descendants and returns
        /// the first match, or null. For a parent with children [Border containing UCInvoiceItems
        /// B, UCInvoiceItems C], B is returned because the Border's subtree is searched before C is
        /// reached.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T frameworkElement)
                    return frameworkElement;
                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }

        private void printbtn_Copy_Click(object sender, RoutedEventArgs e)
        {
            Morebtnclik();
        }
        /// <summary>
        /// F2 and the More button share this; it only raises the flag that shows the more-options
        /// dialog.
        /// </summary>
        public void Morebtnclik()
        {
            InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = true;
        }

        /// <summary>
        /// Skips the work when there is no invoice, no items or no selected item. The 100 ms delay
        /// gives the list or grid time to create the new row before ScrollIntoView runs.
        /// SelectedData is checked again afterwards because it can be cleared during the wait.
        /// </summary>
        private async void ListBox_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Check if ListBox has items
            if (InvoiceStatic._CurrentInvoice == null || !InvoiceStatic._CurrentInvoice.Data.Any() || InvoiceStatic._CurrentInvoice.SelectedData == null)
                return;

            await Task.Delay(100);

            // Card view takes precedence; if neither the card nor the grid flag is set, nothing is
            // scrolled.
            if (PelbevanPref._runtime.salesSettings.IsCardView)
            {
                // Scroll the ListBox to the selected item after rendering
                if (InvoiceStatic._CurrentInvoice.SelectedData == null)
                {
                    Console.WriteLine("SelectedData is null in CardView.");
                }
                else
                {
                    listboxInvItems.ScrollIntoView(InvoiceStatic._CurrentInvoice.SelectedData);
                }
            }
            else if (PelbevanPref._runtime.salesSettings.IsGridView)
            {
                // Scroll the DataGrid to the selected item after rendering
                if (InvoiceStatic._CurrentInvoice.SelectedData == null)
                {
                    Console.WriteLine("SelectedData is null in GridView.");
                }
                else
                {
                    dgGridView.dgMain.ScrollIntoView(InvoiceStatic._CurrentInvoice.SelectedData);
                }
            }
        }

        /// <summary>
        /// Every user first gets date editing from the invDateChange permission. Only the exact
        /// string "Cashier" has bill-mode selection disabled, and a cashier editing an existing
        /// invoice also loses date editing, printing and quantity changes. Nothing here re-enables
        /// the panel for other users.
        /// </summary>
        public void Cashierpower(string user)
        {
            InvoiceStatic._CurrentInvoice.invDateEnable = PelbevanPref._accessLimit.sales.invDateChange;
            if (user == "Cashier")
            {
                spnlBillMode.IsEnabled = false;
                if (InvoiceStatic._CurrentInvoice.editing)
                {
                    InvoiceStatic._CurrentInvoice.invDateEnable = false;
                    InvoiceStatic._CurrentInvoice.UI.printbtn = false;
                    InvoiceStatic._CurrentInvoice.UI.qtyEnable = false;
                    spnlBillMode.IsEnabled = false;
                }
            }
        }


        public void LoadCostcentre()
        {
            PelbevanPref._CostCentreList.LoadCostCentre();
        }

        /// <summary>
        /// PayLaterInvoice is called without await; focus moves to item search right after the call
        /// returns.
        /// </summary>
        private void btnTradePaylater_Click(object sender, RoutedEventArgs e)
        {
            if (InvoiceStatic._CurrentInvoice.IsSaving || InvoiceStatic._CurrentInvoice.ShowBalanceWindow)
            {
                return;
            }
            PelbeVanInvoiceHelper.PayLaterInvoice(InvoiceStatic._CurrentInvoice, true, "");

            ItemSearchText();
        }

        private async void btnTradeSave_Click(object sender, RoutedEventArgs e)
        {
            if (InvoiceStatic._CurrentInvoice.IsSaving || InvoiceStatic._CurrentInvoice.ShowBalanceWindow)
            {
                return;
            }
            await PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic._CurrentInvoice, false, InvoiceStatic._CurrentInvoice.BillMode);

            ItemSearchText();
        }

        private async void btnTradeSavePrint_Click(object sender, RoutedEventArgs e)
        {
            if (InvoiceStatic._CurrentInvoice.IsSaving || InvoiceStatic._CurrentInvoice.ShowBalanceWindow)
            {
                return;
            }
            await PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic._CurrentInvoice, true, InvoiceStatic._CurrentInvoice.BillMode);

            ItemSearchText();
        }

        /// <summary>
        /// Both order buttons force BillMode.SalesOrder whatever mode the invoice is in and, unlike
        /// the save buttons, do not check IsSaving or ShowBalanceWindow; they differ only in the
        /// true or false second argument.
        /// </summary>
        private void btnTradeOrderSave_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper.OrderSave(InvoiceStatic._CurrentInvoice,false, BillMode.SalesOrder);
        }

        private void btnTradeOrderSavePrint_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper.OrderSave(InvoiceStatic._CurrentInvoice, true, BillMode.SalesOrder);
        }

        /// <summary>
        /// Hold runs without the saving or balance-window check.
        /// </summary>
        private void btnRestHold_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper.HoldInvoice(InvoiceStatic._CurrentInvoice);
        }

        /// <summary>
        /// Only sets the flag that shows the list of held invoices.
        /// </summary>
        private void Button_Click_34(object sender, RoutedEventArgs e)
        {
            InvoiceStatic._CurrentInvoice.UI.ShowHoldInvoices = true;
        }

        /// <summary>
        /// Only a ListBox sender is handled; other senders return at once. Single keys act on the
        /// selected row: Delete removes it, D edits the discount, P the price, T opens Tx and H
        /// opens the item's sales history. No modifier is checked, so with the list focused the
        /// key-up of Ctrl+Plus or Ctrl+Minus also reaches these cases after the KeyDown shortcut
        /// has run.
        /// </summary>
        private void DataGridTest_KeyUp(object sender, KeyEventArgs e)
        {
            var listBox = sender as ListBox;

            if (listBox == null) return;

            switch (e.Key)
            {
                case Key.Delete:
                    if (listBox.SelectedItem != null)
                        PelbeVanInvoiceHelper.deleteitem(InvoiceStatic._CurrentInvoice, (InvoiceData)listBox.SelectedItem);
                    break;
                case Key.D:
                    if (listBox.SelectedItem != null)
                        PelbeVanInvoiceHelper.updatedisc(InvoiceStatic._CurrentInvoice, (InvoiceData)listBox.SelectedItem);
                    break;
                case Key.Subtract:
                    if (InvoiceStatic._CurrentInvoice.Data.Count > 0 && listBox.SelectedItem != null)
                    {
                        var prodcode = ((InvoiceData)listBox.SelectedItem).uniqid;
                        // The index is captured before the update and applied again afterwards, so
                        // the row at that position is selected afterwards; rows with an empty
                        // uniqid are skipped, and e.Handled is set only when the quantity is
                        // changed.
                        var selectedIndex = listBox.SelectedIndex;

                        if (string.IsNullOrEmpty(prodcode)) break;

                        PelbeVanInvoiceHelper.UpdateQty(InvoiceStatic._CurrentInvoice, -1, prodcode, true);
                        listBox.SelectedIndex = selectedIndex;
                        e.Handled = true;
                    }
                    break;

                case Key.Add:
                    if (InvoiceStatic._CurrentInvoice.Data.Count > 0 && listBox.SelectedItem != null)
                    {
                        var prodcode = ((InvoiceData)listBox.SelectedItem).uniqid;
                        var selectedIndex = listBox.SelectedIndex;

                        if (string.IsNullOrEmpty(prodcode)) break;

                        PelbeVanInvoiceHelper.UpdateQty(InvoiceStatic._CurrentInvoice, 1, prodcode, true);
                        listBox.SelectedIndex = selectedIndex;
                        e.Handled = true;
                    }
                    break;
                case Key.P:
                    if (listBox.SelectedItem != null)
                        PelbeVanInvoiceHelper.pricechenge(InvoiceStatic._CurrentInvoice, (InvoiceData)listBox.SelectedItem);
                    break;
                case Key.T:
                    if (listBox.SelectedItem != null)
                    {
                        new Tx((InvoiceData)listBox.SelectedItem).ShowDialog();
                    }
                    break;
                case Key.H:
                    if (listBox.SelectedItem != null)
                    {
                        // The history window gets the current customer's name both in its CusName
                        // box and in the LoadSales call, which runs before the modal dialog opens.
                        var item = new PelbeVan.Sales.ItemHistory((InvoiceData)listBox.SelectedItem)
                        {
                            CusName = { Text = InvoiceStatic._CurrentInvoice.Customerx.cosname }
                        };
                        item.LoadSales(((InvoiceData)listBox.SelectedItem).uid, InvoiceStatic._CurrentInvoice.Customerx.cosname);
                        item.ShowDialog();
                    }
                    break;
            }
        }

        /// <summary>
        /// Copies the pin state into the general settings and the UPI QR flag into the runtime
        /// settings, then saves only SettingsModel._PelbevanSet.
        /// </summary>
        private async void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsModel._PelbevanSet.PinPaymentGrid = InvoiceStatic._CurrentInvoice.UI.PinPaymentGrid;
            PelbevanPref._runtime.salesSettings.sentUPIQr = InvoiceStatic._CurrentInvoice.sentUPIQr;
            await ZendeRix.cs.PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        }

        /// <summary>
        /// Switches from the trade payment grid to the order payment view.
        /// </summary>
        private void printbtn_Copy1_Click(object sender, RoutedEventArgs e)
        {
            InvoiceStatic._CurrentInvoice.UI.ShowTradePaymentGrid = false;
            InvoiceStatic._CurrentInvoice.UI.ShowOrderPayment = true;
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            cs.PelbeVanHelper1.NextTab(sender, e);
        }

        /// <summary>
        /// Opens the payment card directly, with no invPay permission check, unlike F5 and F7.
        /// </summary>
        private void printbtn_Click(object sender, RoutedEventArgs e)
        {
            InvoiceStatic._CurrentInvoice.txtxtx = "";

            PelbeVanInvoiceHelper.ShowPaymentCard(InvoiceStatic._CurrentInvoice);
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper.SetSupplyType(InvoiceStatic._CurrentInvoice,false);
        }

        private void chkRCM_Checked(object sender, RoutedEventArgs e)
        {
            InvoiceStatic._CurrentInvoice.inputchenge();
        }

        /// <summary>
        /// BillMode is set to Return before the payment card opens, and nothing here restores the
        /// previous mode afterwards. The estimate button below does the same with Estimate.
        /// </summary>
        private void btnReturnSave_Click(object sender, RoutedEventArgs e)
        {
            InvoiceStatic._CurrentInvoice.BillMode = BillMode.Return;
            InvoiceStatic._CurrentInvoice.txtxtx = "";
            PelbeVanInvoiceHelper.ShowPaymentCard(InvoiceStatic._CurrentInvoice);
        }

        private void printEstimatebtn_Click(object sender, RoutedEventArgs e)
        {
            InvoiceStatic._CurrentInvoice.BillMode = BillMode.Estimate;
           InvoiceStatic._CurrentInvoice.txtxtx = "";
            PelbeVanInvoiceHelper.ShowPaymentCard(InvoiceStatic._CurrentInvoice);
        }

        /// <summary>
        /// Resets the invoice JSON first. Only a new invoice in Bill1 to Bill4 gets a temporary
        /// invoice number; an invoice being edited, and every other bill mode, gets none here.
        /// </summary>
        private void chkBill_Click(object sender, RoutedEventArgs e)
        {
            InvoiceStatic._CurrentInvoice.SetDefaultJson();
            if (!InvoiceStatic._CurrentInvoice.editing)
            {
                if (InvoiceStatic._CurrentInvoice.BillMode == BillMode.Bill1 ||
                    InvoiceStatic._CurrentInvoice.BillMode == BillMode.Bill2 ||
                    InvoiceStatic._CurrentInvoice.BillMode == BillMode.Bill3 ||
                    InvoiceStatic._CurrentInvoice.BillMode == BillMode.Bill4)
                {
                    PelbeVanInvoiceHelper.SetTempInvoiceNumber(InvoiceStatic._CurrentInvoice);
                }
            }
        }
    }
}

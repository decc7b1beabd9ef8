/*
 * Runs the window for unclosed pay-later bills. It is bound to the shared InvoiceStatic.Unclosed
 * object rather than its own view model, so the list, the search key and the current PayLaterBill
 * are the same state other code reaches through that static. Loading marks the window open, loads
 * unpaid bills for the current search key and hides buttons the user's access limits do not allow.
 * Keyboard shortcuts on the item list edit the selected line of the current bill through
 * PelbeVanInvoiceHelper. The save handlers finish the bill, dispose it and reload the list, while
 * edit and reprint act only on bills in OrderBill mode.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MySql.Data.MySqlClient;

using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using Constants = ZendeRix.Constants;

namespace PelbeVan.Sales.SalesWindows
{
    /// <summary>
    /// Interaction logic for WUnclosed.xaml
    /// </summary>
    public partial class WUnclosed : Window
    {
        public WUnclosed()
        {
            InitializeComponent();
            this.DataContext = InvoiceStatic.Unclosed;
        }

        /// <summary>
        /// Clears the UnclosedWindowOpen flag that Window_Loaded sets, after resetting the shared
        /// bill through newinvoice.
        /// </summary>
        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            InvoiceStatic.Unclosed.PayLaterBill = null;
            ZendeRix.cs.PelbeVanInvoiceHelper.newinvoice(InvoiceStatic.Unclosed.PayLaterBill);
            InvoiceStatic.Unclosed.PayLaterBill.UnclosedWindowOpen = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Set here and cleared in Window_Closing, so the flag is true only while this window
            // is loaded.
            InvoiceStatic.Unclosed.PayLaterBill.UnclosedWindowOpen = true;
            ZendeRix.cs.PelbeVanInvoiceHelper.LoadUnpaidBills(InvoiceStatic.Unclosed.UnclosedSearchKey);
            Cashierpower();
            // The new-invoice button follows the dashboard invoice permission, and the edit button
            // follows the sales invEdit permission through Cashierpower.
            if(ZendeRix.Models.Sealed.PelbevanPref._accessLimit.dash.btnInvoice)
            {
                nivbt.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                nivbt.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        public void Cashierpower()
        {
            btnPayLaterEdit.Visibility = ZendeRix.Models.Sealed.PelbevanPref._accessLimit.sales.invEdit ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Handles shortcut keys on the bill's item list. Delete removes the selected line, D edits
        /// its discount, minus and plus change its quantity by one, P changes its price, T shows a
        /// Tx for the line with ShowDialog, and H shows its sales history for the bill's customer.
        /// Each key needs a selected item, and the item is cast to InvoiceData, so a list holding
        /// any other type would throw.
        /// </summary>
        private void DataGridTest_KeyUp(object sender, KeyEventArgs e)
        {

            ListBox thisGrid = sender as ListBox;
            if (thisGrid is null) return;
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                if (thisGrid.SelectedItem == null) { return; }
                ZendeRix.cs.PelbeVanInvoiceHelper.deleteitem(InvoiceStatic.Unclosed.PayLaterBill, (InvoiceData)thisGrid.SelectedItem);
            }
            if (e.Key == System.Windows.Input.Key.D)
            {
                if (thisGrid.SelectedItem == null) { return; }
                ZendeRix.cs.PelbeVanInvoiceHelper.updatedisc(InvoiceStatic.Unclosed.PayLaterBill, (InvoiceData)thisGrid.SelectedItem);
            }

            // The quantity keys act only when the bill has lines, a row is selected and its uniqid
            // is not empty. For example, minus on row 2 calls UpdateQty with -1 for that row's
            // uniqid, then selects index 2 again and marks the key handled.
            if (e.Key == System.Windows.Input.Key.Subtract && InvoiceStatic.Unclosed.PayLaterBill.Data.Count > 0)
            {
                String uniqid = "";
                int t = 0;
                if (thisGrid.SelectedItem == null) { return; }

                uniqid = ((InvoiceData)thisGrid.SelectedItem).uniqid;
                t = thisGrid.SelectedIndex;




                if (uniqid == "")
                {
                    return;
                }
                ZendeRix.cs.PelbeVanInvoiceHelper.UpdateQty(InvoiceStatic.Unclosed.PayLaterBill, -1, uniqid, true);

                // Restores the index saved before UpdateQty so the same row is selected after the
                // bill changes.
                thisGrid.SelectedIndex = t;
                e.Handled = true;
                return;

            }
            if (e.Key == System.Windows.Input.Key.Add && InvoiceStatic.Unclosed.PayLaterBill.Data.Count > 0)
            {
                Int32 t = 0;
                if (thisGrid.SelectedItem == null) { return; }
                String uniqid = "";
                uniqid = ((InvoiceData)thisGrid.SelectedItem).uniqid;


                t = thisGrid.SelectedIndex;

                if (uniqid == "")
                {
                    return;
                }

                ZendeRix.cs.PelbeVanInvoiceHelper.UpdateQty(InvoiceStatic.Unclosed.PayLaterBill, 1, ((InvoiceData)thisGrid.SelectedItem).uniqid, true);
                thisGrid.SelectedIndex = t;
                e.Handled = true;
                return;
            }
            if (e.Key == Key.P)
            {
                if (thisGrid.SelectedItem == null) { return; }
                ZendeRix.cs.PelbeVanInvoiceHelper.pricechenge(InvoiceStatic.Unclosed.PayLaterBill, (InvoiceData)thisGrid.SelectedItem);
            }
            if (e.Key == Key.T)
            {
                if (thisGrid.SelectedItem == null) { return; }
                new Tx((InvoiceData)thisGrid.SelectedItem).ShowDialog();

            }

            if (e.Key == System.Windows.Input.Key.H)
            {
                if (thisGrid.SelectedItem == null) { return; }
                // The history window shows the bill customer's name and loads sales of this item's
                // uid for that customer id before it opens modally.
                ItemHistory itemHistory = new ItemHistory((InvoiceData)thisGrid.SelectedItem) { CusName = { Text = InvoiceStatic.Unclosed.PayLaterBill.Customerx.cosname } };
                itemHistory.LoadSales(((InvoiceData)thisGrid.SelectedItem).uid, InvoiceStatic.Unclosed.PayLaterBill.Customerx.cosid);
                itemHistory.ShowDialog();
     
            }

        }
        private void nivbt_Click(object sender, RoutedEventArgs e)
        {
            Newinvoicex();
        }
        public void Newinvoicex()
        {
            NewinvoiceM("Bill1");
        }

        private void btnPayLaterEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only OrderBill bills can be edited here, and any other mode does nothing. Before
                // reopening, the mode goes back to PrevMode when that was ProformaBill or SRDBill,
                // and otherwise to Bill1, so an order that came from a proforma reopens as a
                // proforma.
                if (InvoiceStatic.Unclosed.PayLaterBill.BillMode == Constants.BillMode.OrderBill)
                {
                    if (InvoiceStatic.Unclosed.PayLaterBill.Orderx.PrevMode == Constants.BillMode.ProformaBill ||
                        InvoiceStatic.Unclosed.PayLaterBill.Orderx.PrevMode == Constants.BillMode.SRDBill)
                    {
                        InvoiceStatic.Unclosed.PayLaterBill.BillMode = InvoiceStatic.Unclosed.PayLaterBill.Orderx.PrevMode;
                    }
                    else
                    {
                        InvoiceStatic.Unclosed.PayLaterBill.BillMode = Constants.BillMode.Bill1;
                    }
                    PelbeVanInvoiceHelper2.GetService().ShowSalesWindow(InvoiceStatic.Unclosed.PayLaterBill);
                }
                
            }
            catch (Exception ex)
            {
                // Any exception from the mode change or from opening the window is shown in a
                // message box instead of propagating.
                MessageBox1.ShowMD(ex.Message, "PayLater Print");
            }
        }
        /// <summary>
        /// Resets the shared bill through newinvoice, then opens the RestaurantPOS sales window
        /// when the PosM setting is on and the Trading window otherwise.
        /// </summary>
        public void NewinvoiceM(string billlmode = "Bill1")
        {
            ZendeRix.cs.PelbeVanInvoiceHelper.newinvoice(InvoiceStatic.Unclosed.PayLaterBill);
            if (ZendeRix.Models.SettingsModel._PelbevanSet.PosM){
                PelbeVanInvoiceHelper2.GetService().ShowSalesWindow(Constants.SalesWindowType.RestaurantPOS);
            }
            else {
                PelbeVanInvoiceHelper2.GetService().ShowSalesWindow(Constants.SalesWindowType.Trading);
            }
                
        }

        private void Button_Click_98(object sender, RoutedEventArgs e)
        {
            // Reloads with the current search key, unlike the reload button, which clears the key
            // first.
            ZendeRix.cs.PelbeVanInvoiceHelper.LoadUnpaidBills(InvoiceStatic.Unclosed.UnclosedSearchKey);
        }

        /// <summary>
        /// Saves the current bill without printing; the save-and-print handler below is the same
        /// except that it passes true.
        /// </summary>
        private async void btnUnpaidSave_Click(object sender, RoutedEventArgs e)
        {
            // The mode to return to defaults to Bill1 and takes PrevMode when one is set. For
            // example, PrevMode SRDBill gives preOrderMode SRDBill, and then PrevMode is reset to
            // None before the save.
            var preOrderMode = Constants.BillMode.Bill1; //Order close bill mode back
            if (InvoiceStatic.Unclosed.PayLaterBill.Orderx.PrevMode != Constants.BillMode.None)
            {
                preOrderMode = InvoiceStatic.Unclosed.PayLaterBill.Orderx.PrevMode;
            }
            InvoiceStatic.Unclosed.PayLaterBill.Orderx.PrevMode = Constants.BillMode.None; // clear back home default 

            await ZendeRix.cs.PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic.Unclosed.PayLaterBill, false, preOrderMode);
            // After the save the bill is disposed, the search key is cleared and the unpaid list
            // is reloaded with the empty key.
            InvoiceStatic.Unclosed.PayLaterBill.Dispose();
            InvoiceStatic.Unclosed.UnclosedSearchKey = "";
            ZendeRix.cs.PelbeVanInvoiceHelper.LoadUnpaidBills(InvoiceStatic.Unclosed.UnclosedSearchKey);
        }

        private async void btnUnpaidSavePrint_Click(object sender, RoutedEventArgs e)
        {
            var preOrderMode = Constants.BillMode.Bill1; //Order close bill mode back
            if (InvoiceStatic.Unclosed.PayLaterBill.Orderx.PrevMode != Constants.BillMode.None)
            {
                preOrderMode = InvoiceStatic.Unclosed.PayLaterBill.Orderx.PrevMode;
            }
            InvoiceStatic.Unclosed.PayLaterBill.Orderx.PrevMode = Constants.BillMode.None; // clear back home default 
            
            await ZendeRix.cs.PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic.Unclosed.PayLaterBill, true, preOrderMode);
            InvoiceStatic.Unclosed.PayLaterBill.Dispose();
            InvoiceStatic.Unclosed.UnclosedSearchKey = "";
            ZendeRix.cs.PelbeVanInvoiceHelper.LoadUnpaidBills("");
        }

        private void btnPayLaterReprint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reprint applies only to OrderBill bills. It prints the stored invoice by number
                // with the configured form, BillPrinter1 and the "sales_items" argument, and any
                // error goes to a message box.
                if (InvoiceStatic.Unclosed.PayLaterBill.BillMode == Constants.BillMode.OrderBill)
                {
                        PrintBulid2.GetService().PrintCoreBill(
                    ZendeRix.Models.SettingsModel._PelbevanSet.form, 
                    ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1,
                    "sales_items", 
                      InvoiceStatic.Unclosed.PayLaterBill.InvoiceNo, false
                    );
            }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "PayLater Print");
            }
        }

        private void btnRestCust_Click(object sender, RoutedEventArgs e)
        {
            // Only sets a flag on the bill's UI state; showing the customer dialog is left to
            // whatever binds to ShowCustDialog.
            InvoiceStatic.Unclosed.PayLaterBill.UI.ShowCustDialog = true;
        }

        private async void btnRestDiscount_Click(object sender, RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanInvoiceHelper.totaldicount(InvoiceStatic.Unclosed.PayLaterBill);
        }

        private void btnUnclosedReload_Click(object sender, RoutedEventArgs e)
        {
            // Loads with an empty key instead of the last search.
            InvoiceStatic.Unclosed.UnclosedSearchKey = "";
            ZendeRix.cs.PelbeVanInvoiceHelper.LoadUnpaidBills(InvoiceStatic.Unclosed.UnclosedSearchKey);
        }
    }
}

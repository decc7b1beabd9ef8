/*
 * Drives the unclosed-bills panel of the sales screen. Every handler works on the one shared
 * invoice in InvoiceStatic._CurrentInvoice and hands the real work to PelbeVanInvoiceHelper,
 * PelbeVanInvoiceHelper2 or PrintBulid2. On load, access flags from PelbevanPref._accessLimit
 * decide which buttons show. Key presses on the item list edit, inspect or remove the selected
 * line. Saving an unpaid bill passes on and then clears the order's previous mode, empties the
 * search key and reloads the unpaid list. Starting a new invoice or editing a pay-later bill sets
 * the invoice's window type before calling tabhide.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using Constants = ZendeRix.Constants;
using SalesModel = ZendeRix.Models.SalesModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.ViewModel.SALES.Sale
{
    /// <summary>
    /// Interaction logic for MW_Unclosed.xaml
    /// </summary>    
    public partial class MW_Unclosed : UserControl
    {
        public MW_Unclosed()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Cashierpower(InvoiceStatic._CurrentInvoice.UserPower);
            // nivbt, whose click starts a new invoice, shows only when the dashboard btnInvoice
            // flag is set; Hidden rather than Collapsed keeps its space in the layout.
            if (PelbevanPref._accessLimit.dash.btnInvoice) { nivbt.Visibility = Visibility.Visible; } else { nivbt.Visibility = Visibility.Hidden; }
        }
        public void Cashierpower(string user)
        {
            // The pay-later edit button shows only when the sales invEdit access flag is set.
            btnPayLaterEdit.Visibility = PelbevanPref._accessLimit.sales.invEdit ? Visibility.Visible : Visibility.Hidden;
        }
        private void DataGridTest_KeyUp(object sender, KeyEventArgs e)
        {
            // Only a ListBox sender is handled, and each branch casts the selected item to
            // SalesModel.InvoiceData; keys are checked one after another, so a key press matches
            // at most one branch.
            var list = sender as ListBox;
            if (list == null)
            {
                return;
            }
            if (e.Key == Key.Delete)
            {
                // This return ends the whole handler, which skips nothing because no other branch
                // matches Delete.
                if (list.SelectedItem == null) { return; }
                ZendeRix.cs.PelbeVanInvoiceHelper.deleteitem(InvoiceStatic._CurrentInvoice, ((SalesModel.InvoiceData)list.SelectedItem));
            }
            if (e.Key == Key.D)
            {
                if (list.SelectedItem == null) { return; }
                ZendeRix.cs.PelbeVanInvoiceHelper.updatedisc(InvoiceStatic._CurrentInvoice, ((SalesModel.InvoiceData)list.SelectedItem));
            }
            // Minus and plus need a non-empty invoice and a selected line with a non-empty uniqid.
            // Example: Subtract on the row at index 2 with uniqid "a1" calls UpdateQty(invoice,
            // -1, "a1", true), then sets SelectedIndex back to 2 so the same position stays
            // selected for repeated presses; Handled stops the key routing further.
            if (e.Key == Key.Subtract && InvoiceStatic._CurrentInvoice.Data.Count > 0)
            {
                string itemid = "";
                int selectdindex = 0;
                if (list.SelectedItem == null) { return; }
                itemid = ((SalesModel.InvoiceData)list.SelectedItem).uniqid;
                selectdindex = list.SelectedIndex;
                if (itemid == "") { return; }
                ZendeRix.cs.PelbeVanInvoiceHelper.UpdateQty(InvoiceStatic._CurrentInvoice, -1, itemid, true);
                list.SelectedIndex = selectdindex;
                e.Handled = true;
            }
            // Same flow as the Subtract branch with a step of +1.
            if (e.Key == Key.Add && InvoiceStatic._CurrentInvoice.Data.Count > 0)
            {
                int selectdindex = 0;
                if (list.SelectedItem == null) { return; }
                var itemid = ((SalesModel.InvoiceData)list.SelectedItem).uniqid;
                selectdindex = list.SelectedIndex;
                if (itemid == "") { return; }
                ZendeRix.cs.PelbeVanInvoiceHelper.UpdateQty(InvoiceStatic._CurrentInvoice, 1, ((SalesModel.InvoiceData)list.SelectedItem).uniqid, true);
                list.SelectedIndex = selectdindex;
                e.Handled = true;
            }
            if (e.Key == Key.P)
            {
                if (list.SelectedItem == null) { return; }
                ZendeRix.cs.PelbeVanInvoiceHelper.pricechenge(InvoiceStatic._CurrentInvoice, ((SalesModel.InvoiceData)list.SelectedItem));
            }
            if (e.Key == Key.T)
            {
                if (list.SelectedItem == null) { return; }
                // Opens the Tx window modally for the selected line, so the handler waits until it
                // closes.
                Tx tx = new(((SalesModel.InvoiceData)list.SelectedItem));
                tx.ShowDialog();

            }
            if (e.Key == Key.H)
            {
                if (list.SelectedItem == null) { return; }
                // The history dialog gets the customer's name in its CusName box, then loads past
                // sales of the line's uid for that customer before it is shown modally.
                PelbeVan.Sales.ItemHistory his = new(((SalesModel.InvoiceData)list.SelectedItem)) { CusName = { Text = InvoiceStatic._CurrentInvoice.Customerx.cosname } };
                his.LoadSales(((SalesModel.InvoiceData)list.SelectedItem).uid, InvoiceStatic._CurrentInvoice.Customerx.cosname);
                his.ShowDialog();
            }

        }
        private void nivbt_Click(object sender, RoutedEventArgs e)
        {
            Newinvoicex();
        }
        public void Newinvoicex()
        {
            // Passes on to NewinvoiceM with the "Bill1" mode.
            NewinvoiceM("Bill1");
        }

        private void btnPayLaterEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Acts only on pay-later bills. An order whose previous mode was TabOrder or
                // PosOrder reopens in the RestaurantPOS window type, any other in Trading, and
                // tabhide then runs with the updated invoice. An exception shows in a message box
                // and does not leave the click handler.
                if (InvoiceStatic._CurrentInvoice.BillMode == Constants.BillMode.PayLater)
                {
                    if (InvoiceStatic._CurrentInvoice.Orderx.PrevMode == Constants.BillMode.TabOrder || InvoiceStatic._CurrentInvoice.Orderx.PrevMode == Constants.BillMode.PosOrder) { InvoiceStatic._CurrentInvoice.TabX = Constants.SalesWindowType.RestaurantPOS; PelbeVanInvoiceHelper2.GetService().tabhide(InvoiceStatic._CurrentInvoice); }
                    else { InvoiceStatic._CurrentInvoice.TabX = Constants.SalesWindowType.Trading; PelbeVanInvoiceHelper2.GetService().tabhide(InvoiceStatic._CurrentInvoice); }
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "PayLater Print");
            }
        }
        public void NewinvoiceM(string billlmode = "Bill1")
        {
            // Resets the shared invoice first, then picks RestaurantPOS when the PosM setting is
            // on and Trading otherwise; tabhide runs in both cases.
            ZendeRix.cs.PelbeVanInvoiceHelper.newinvoice(InvoiceStatic._CurrentInvoice);

            if (SettingsModel._PelbevanSet.PosM) { InvoiceStatic._CurrentInvoice.TabX = Constants.SalesWindowType.RestaurantPOS; PelbeVanInvoiceHelper2.GetService().tabhide(InvoiceStatic._CurrentInvoice); }
            else { InvoiceStatic._CurrentInvoice.TabX = Constants.SalesWindowType.Trading; PelbeVanInvoiceHelper2.GetService().tabhide(InvoiceStatic._CurrentInvoice); }

        }

        private void Button_Click_98(object sender, RoutedEventArgs e)
        {
            // Reloads the unpaid bills with the stored search key, so an active filter stays in
            // place, unlike btnUnclosedReload_Click.
            ZendeRix.cs.PelbeVanInvoiceHelper.LoadUnpaidBills(InvoiceStatic._CurrentInvoice, InvoiceStatic.Unclosed.UnclosedSearchKey);           
        }
        private void btnUnpaidSave_Click(object sender, RoutedEventArgs e)
        {
            // Zero is the fallback mode; any earlier mode other than None is passed on so the
            // save follows the bill's origin.
            Constants.BillMode billMode = 0;
            if (InvoiceStatic._CurrentInvoice.Orderx.PrevMode != Constants.BillMode.None) { billMode = InvoiceStatic._CurrentInvoice.Orderx.PrevMode; }

            // PrevMode is cleared before saving so the order no longer carries it, and a later
            // save falls back to mode 0 unless PrevMode is set again. Example: PrevMode TabOrder
            // saves with TabOrder and leaves None.
            InvoiceStatic._CurrentInvoice.Orderx.PrevMode = Constants.BillMode.None;
            // The false flag is the only difference from btnUnpaidSavePrint_Click, which passes
            // true.
            ZendeRix.cs.PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic._CurrentInvoice, false, billMode);
            // The stored key is cleared before the reload, so later reloads that use the stored
            // key get the same empty key.
            InvoiceStatic.Unclosed.UnclosedSearchKey = "";
            ZendeRix.cs.PelbeVanInvoiceHelper.LoadUnpaidBills(InvoiceStatic._CurrentInvoice, InvoiceStatic.Unclosed.UnclosedSearchKey);//refresh
        }
        private void btnUnpaidSavePrint_Click(object sender, RoutedEventArgs e)
        {
            // Same mode rule as btnUnpaidSave_Click: zero unless a previous mode other than None
            // is set.
            Constants.BillMode billMode = 0;
            if (InvoiceStatic._CurrentInvoice.Orderx.PrevMode != Constants.BillMode.None) { billMode = InvoiceStatic._CurrentInvoice.Orderx.PrevMode; }

            InvoiceStatic._CurrentInvoice.Orderx.PrevMode = Constants.BillMode.None;
            ZendeRix.cs.PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceStatic._CurrentInvoice, true, billMode);
            InvoiceStatic.Unclosed.UnclosedSearchKey = "";
            ZendeRix.cs.PelbeVanInvoiceHelper.LoadUnpaidBills(InvoiceStatic._CurrentInvoice, "");
        }
        private void btnPayLaterReprint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reprints only pay-later bills, using the configured form and BillPrinter1 with
                // the invoice number; errors show in a message box.
                if (InvoiceStatic._CurrentInvoice.BillMode == Constants.BillMode.PayLater)
                {
                    PrintBulid2.GetService().PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, "sales_items", InvoiceStatic._CurrentInvoice.InvoiceNo, false, false);
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "PayLater Print");
            }
        }

        #region Rest_btns
        private void btnRestCust_Click(object sender, RoutedEventArgs e)
        {
            // Only raises the ShowCustDialog flag on the invoice's UI state; nothing here opens a
            // window.
            InvoiceStatic._CurrentInvoice.UI.ShowCustDialog = true;
        }

        private void btnRestDiscount_Click(object sender, RoutedEventArgs e)
        {
            // Applies totaldicount to the whole current invoice and not to a selected line.
            ZendeRix.cs.PelbeVanInvoiceHelper.totaldicount(InvoiceStatic._CurrentInvoice);
        }
        #endregion
        private void btnUnclosedReload_Click(object sender, RoutedEventArgs e)
        {
            // Clears the stored search key as well, so a later Button_Click_98 reloads with the
            // same empty key.
            InvoiceStatic.Unclosed.UnclosedSearchKey = "";
            ZendeRix.cs.PelbeVanInvoiceHelper.LoadUnpaidBills(InvoiceStatic._CurrentInvoice, "");
        }
    }
}

/*
 * Offers extra actions for the invoice held in InvoiceStatic._CurrentInvoice. The constructor
 * shows or collapses two buttons based on the sales access limits in PelbevanPref. ShowDialog only
 * sets the invoice's UI.dialogMoreOptions flag to true. Most handlers call a helper on the current
 * invoice and then set that flag back to false, but the item reload and customer display handlers
 * leave it set.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UCMoreOptions.xaml
    /// </summary>
    public partial class UCMoreOptions : UserControl
    {
        public UCMoreOptions()
        {
            InitializeComponent();

            #region Accessibility
            // Collapsed, not Hidden, so a button without permission takes no layout space.
            if (PelbevanPref._accessLimit.sales.invSplit)
                creditbtn_Copy1.Visibility = Visibility.Visible;
            else
                creditbtn_Copy1.Visibility = Visibility.Collapsed;
            if (PelbevanPref._accessLimit.sales.salesDiscount)
                creditbtn_Copy.Visibility = Visibility.Visible;
            else
                creditbtn_Copy.Visibility = Visibility.Collapsed;

            #endregion
        }
        public void ShowDialog()
        {
            InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = true;
        }

        private void printbtn_Copy3_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper.printwhithsaveEstimate(InvoiceStatic._CurrentInvoice, true);
            InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = false;
        }

        private void printbtn_Copy2_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper.newinvoice(InvoiceStatic._CurrentInvoice);
            InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = false;
        }

        private void EstimateBtn_Copy_Click(object sender, RoutedEventArgs e)
        {
            // The customer form opens first; the follow-up selection reads
            // SettingsModel._PelbevanSet.lastcus, which is then emptied so a later call does not
            // pick up the same customer again.
            PelbeVanHelper2.GetService().OpenCustomerAdd(InvoiceStatic._CurrentInvoice.Customerx.cosid);
            PelbeVanInvoiceHelper.SelectCustomer(InvoiceStatic._CurrentInvoice, SettingsModel._PelbevanSet.lastcus);
            SettingsModel._PelbevanSet.lastcus = "";
            InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = false;
        }

        private void EstimateBtn_Copy1_Click(object sender, RoutedEventArgs e)
        {
            // Switching dialogs happens only through flags on the same invoice UI state.
            InvoiceStatic._CurrentInvoice.UI.dialogSearchItem = true;
            InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = false;
        }

        private void creditbtn_Copy_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper.totaldicount(InvoiceStatic._CurrentInvoice);
            InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = false;
        }

        private void New_Copy1_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper.UpdateDiscount(InvoiceStatic._CurrentInvoice, 0, true, false, "");
            InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = false;
        }

        private void creditbtn_Copy1_Click(object sender, RoutedEventArgs e)
        {
            var window = new PelbeVan.Sales.SplitBill(InvoiceStatic._CurrentInvoice);
            // ShowDialog blocks until SplitBill closes, so this dialog's flag is cleared only
            // after the split window is dismissed.
            window.ShowDialog();
            InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = false;
        }

        private async void btnItemsReload_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation appears only after the reload has finished.
            await PelbeVanItemHelper.LoadItems();
            PelbeVan.cs.MessageBox1.ShowS("Items list reloaded", "", 2);
        }

        private void btnCustDisplay_Click(object sender, RoutedEventArgs e)
        {
            PelbeVan.Sales.CustomerDisplay window2 = new();
            // Show returns at once, so the customer display stays open alongside the main window.
            window2.Show();
        }
    }
}

/*
 * Shows a saved document's order details in a window and writes changes back. The constructor
 * keeps the document, its table and its number, and picks an owner. Window_Loaded loads the
 * employee list, gives the three staff pickers the active staff, and only then sets the
 * DataContext. Saving goes through SaveOrderDetails with the same table and number. On success the
 * delivery-boy assignment is pushed without waiting, and the dialog returns true.
 */
using PelbeVan.cs;
using ZendeRix.Helper;
using ZendeRix.Models.SalesModel;
using System;
using System.Windows;

namespace PelbeVan.Sales
{
    /// <summary>
    /// Edits the order details of a saved document from its preview (delivery boy, waiter,
    /// captain, shipment) and writes them back to the document's stored details.
    /// </summary>
    public partial class OrderDetailsEdit : Window
    {
        private readonly InvoiceMainDatas _InvoiceDtx;
        private readonly string _table;
        private readonly string _invoiceNo;

        public OrderDetailsEdit(InvoiceMainDatas invoiceDtx, string table, string invoiceNo, string billMode)
        {
            _InvoiceDtx = invoiceDtx;
            _table = table;
            _invoiceNo = invoiceNo;
            InitializeComponent();
            txtHead.Text = $"{billMode} #{invoiceNo}";
            // The main window becomes the owner only when it is loaded and is not this window;
            // otherwise the window opens centred on the screen.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded)
                Owner = Application.Current.MainWindow;
            else
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            var staff = PelbevanPref._hrmModel.ActiveEmployeeList;
            cmbDeliveryBoy.ItemsSource = staff;
            cmbWaiter.ItemsSource = staff;
            cmbCaptain.ItemsSource = staff;
            // Bound after the lists are in, so the saved ids select their staff.
            DataContext = _InvoiceDtx;
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!await ZendeRix.cs.PelbeVanInvoiceHelper.SaveOrderDetails(_InvoiceDtx, _table, _invoiceNo))
                {
                    MessageBox1.ShowE("The order details could not be saved.", "Order details", 2);
                    return;
                }
                // The push runs in the background: the success message and the dialog close happen
                // without waiting for it, and its result is not checked here.
                _ = GalnorioOrderStatus.PushDeliveryBoyAssignmentAsync(_InvoiceDtx.Orderx);
                MessageBox1.ShowS("Order details saved", "", 2);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "Order details", 2);
            }
        }
    }
}

/*
 * Shows one kitchen order with four status buttons, lets the user change its status, and reprints
 * its order ticket. setDataContext must be called first: it binds the CurOrders object that
 * changeStatus and the print handler read the invoice number from, and it highlights the button
 * that matches the current status. Each status button sends a fixed status string to the invoice
 * helper, then the dialog closes.
 */
using MaterialDesignThemes.Wpf;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    public partial class ucOrderChange : UserControl
    {
        public ucOrderChange()
        {
            InitializeComponent();
        }

        public void setDataContext(CurOrders _singleOrder)
        {
            DataContext = _singleOrder;

            // All four buttons are reset to outlined first, so a previous highlight never carries
            // over when the control is reused.
            btnPlaced.Style = FindResource("MaterialDesignOutlinedButton") as Style;
            btnPrepairing.Style = FindResource("MaterialDesignOutlinedButton") as Style;
            btnReady.Style = FindResource("MaterialDesignOutlinedButton") as Style;
            btnServed.Style = FindResource("MaterialDesignOutlinedButton") as Style;

            // The status comparison ignores case and stops at the first match; a status outside
            // these values leaves every button outlined.
            if (_singleOrder.moredetails.Orderx.status.ToLower() == "placed" || _singleOrder.moredetails.Orderx.status.ToLower() == "order placed")
            {
                btnPlaced.Style = FindResource("MaterialDesignFlatDarkBgButton") as Style; return;
            }
            if (_singleOrder.moredetails.Orderx.status.ToLower() == "prepairing" || _singleOrder.moredetails.Orderx.status.ToLower() == "making")
            {
                btnPrepairing.Style = FindResource("MaterialDesignFlatDarkBgButton") as Style; return;
            }
            if (_singleOrder.moredetails.Orderx.status.ToLower() == "ready")
            {
                btnReady.Style = FindResource("MaterialDesignFlatDarkBgButton") as Style; return;
            }
            if (_singleOrder.moredetails.Orderx.status.ToLower() == "finished")
            {
                btnServed.Style = FindResource("MaterialDesignFlatDarkBgButton") as Style; return;
            }
        }

        private void btnPlaced_Click(object sender, RoutedEventArgs e)
        {
            changeStatus("Placed");
        }

        private void btnPrepairing_Click(object sender, RoutedEventArgs e)
        {
            // This sends "Making", which setDataContext also accepts for this button, so a status
            // set here highlights it again.
            changeStatus("Making");
        }

        private void btnReady_Click(object sender, RoutedEventArgs e)
        {
            changeStatus("Ready");
        }

        private void btnServed_Click(object sender, RoutedEventArgs e)
        {
            changeStatus("Finished");
        }


        public async void changeStatus(string _status)
        {
            InvMoreDetails _InvMoreDetails = new InvMoreDetails();

            // This assumes DataContext is a CurOrders; the cast yields null otherwise.
            string invoiceNo = (this.DataContext as CurOrders).InvoiceNo;
             
            await PelbeVanInvoiceHelper.changeStatus(_status, invoiceNo);
            
            // The dialog closes only after the status update has completed.
            dialogKDS.IsOpen = false;
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            PrintBulid2.GetService().PrintCoreKot("Order", SettingsModel._PelbevanSet.BillPrinter1, "orders", (this.DataContext as CurOrders).InvoiceNo, false, null, "");
        }
    }
}

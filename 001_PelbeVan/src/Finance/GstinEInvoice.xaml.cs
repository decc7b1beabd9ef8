/*
 * Provides a test window for government e-invoice calls. Each button passes textbox values to a
 * statically imported helper method. On load, the window binds to shared static models and copies
 * the stored client id and secret into textboxes. An invoice is loaded into one field by invoice
 * number and echoed as JSON. Generate IRN then sends that same object, so Load Invoice should run
 * first.
 */
using ZendeRix;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System.Windows;
using Wpf.Ui.Controls;
using Constants = ZendeRix.Constants;
using static EinvoiceAuth.GSTINeInvoiceHelper;

namespace PelbeVan.Finance
{
    public partial class GstinEInvoice : FluentWindow
    {
        /// <summary>
        /// Shared by Load Invoice and Generate IRN. Without a prior load, generation receives this
        /// freshly constructed instance.
        /// </summary>
        public InvoiceMainDatas _InvoiceDtx = new();

        public GstinEInvoice()
        { InitializeComponent(); }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Both contexts point at shared static objects, so the window shows state held outside
            // itself.
            DataContext = GstinEInvoiceModel._eInvoiceVM;
            spnlGov.DataContext = PelbevanPref._govRules.gstinInfo;

            txt_client_id.Text = EInvoiceVMStatic._EInvoiceVM.client_id;
            txt_client_secret.Text = EInvoiceVMStatic._EInvoiceVM.client_secret;
        }

        #region govt e-invoice

        private async void btnAuth_Click(object sender, RoutedEventArgs e)
        {
            await Authenticate();
        }

        private async void btnGstDetails_Click(object sender, RoutedEventArgs e)
        {
            await GetGstDetails(txtTestGstNo.Text);
        }

        private async void btnSyncGstDetails_Click(object sender, RoutedEventArgs e)
        {
            await SyncGstDetailsCp(txtTestGstNo.Text);
        }

        private async void btnPing_Click(object sender, RoutedEventArgs e)
        {
            await Ping();
        }

        private async void btnLoadInvoice_Click(object sender, RoutedEventArgs e)
        {
            _InvoiceDtx.InvoiceNo = invNo.Text;
            _InvoiceDtx.Table = "sales_items";
            // Unknown: the bill is read whatever its mode.
            _InvoiceDtx.BillMode = Constants.BillMode.Unknown;
            await _InvoiceDtx.LoadInvoice();

            // Shows the loaded invoice as indented JSON in the shared model's response field.
            GstinEInvoiceModel._eInvoiceVM.Respose = Newtonsoft.Json.JsonConvert.SerializeObject(_InvoiceDtx, Newtonsoft.Json.Formatting.Indented);
        }

        private async void btnGenerateIRN_Click(object sender, RoutedEventArgs e)
        {
            await GenerateEinvoice(_InvoiceDtx);
        }

        private async void btnLoadIRN_Click(object sender, RoutedEventArgs e)
        {
            await GetIRNDetails(txtIRN.Text);
        }

        private async void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Passes the IRN, reason and remark exactly as typed.
            await CancelIRN(txtCancelIRN.Text, txtCnlRsn.Text, txtCnlRem.Text);
        }

        #endregion
    }
}

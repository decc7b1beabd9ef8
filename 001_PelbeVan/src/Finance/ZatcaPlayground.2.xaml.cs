/*
 * Test window that drives ZatcaHelper one step at a time, with each button running one CSR or
 * invoice operation and showing its output in text boxes. Invoice data built from an invoice
 * number is kept in invInfo, and the send button submits that stored value, so the build step must
 * run before sending.
 */
using ZendeRix.Helper;
using ZendeRix.Models.ZatcaModel;
using System.Windows;
using ZendeRix;
using Newtonsoft.Json;
using PelbeVan.cs;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for ZatcaPlayground.xaml
    /// </summary>
    public partial class ZatcaPlayground : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Holds the last built invoice. Until the build button runs, it is the empty instance
        /// created here.
        /// </summary>
        private ZatcaInvoiceProperties invInfo = new ZatcaInvoiceProperties();

        public ZatcaPlayground()
        {
            InitializeComponent();
            ZatcaHelper.InitializeCSR();
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            txtCSRGenerated.Text = await ZatcaHelper.GenerateCSR();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            ZatcaHelper.DecodeCSR(txtBase64.Text);
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            ZatcaHelper.SendCSRToZatca(txtCSRGenerated.Text);
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            ZatcaHelper.InitializeCSR();
        }

        private async void Button_Click_4(object sender, RoutedEventArgs e)
        {
            // Builds with BillMode.None and replaces invInfo, whose fields then fill the UUID,
            // hash, signature and XML boxes.
            invInfo = await ZatcaHelper.InvoiceToXml(txtInvoiceNo.Text, Constants.BillMode.None);
            txtUBLInvoiceUUID.Text = invInfo.UUID;
            txtInvoiceHash.Text = invInfo.InvoiceHash;
            txtInvoiceSignature.Text = invInfo.InvoiceSignature;
            txtUBLInvoice.Text = invInfo.InvoiceXml;
        }

        private async void Button_Click_6(object sender, RoutedEventArgs e)
        {
            // Submits the stored invInfo and shows the result serialized as JSON.
            MessageBox1.Debug(JsonConvert.SerializeObject(await ZatcaHelper.SendInvoiceToZatca(invInfo)));
        }

        private void btnFindHex_Click(object sender, RoutedEventArgs e)
        {
            ZatcaHelper.FindHexTest(txtHexFinder.Text);
        }
    }
}

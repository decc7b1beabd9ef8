/*
 * A test window whose buttons each hand a text box value or a stored invoice to static ZatcaHelper
 * methods and, for some, show the result. CSR generation fills txtCSRGenerated, which the CSR send
 * reads. Invoice building stores its result in invInfo, which the invoice send then uses.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models.ZatcaModel;
using System.Windows;

namespace PelbeVan.Accounts
{
    /// <summary>
    /// Interaction logic for ZatcaPlayground.xaml
    /// </summary>
    public partial class ZatcaPlayground : Window
    {
        /// <summary>
        /// Holds an unfilled ZatcaInvoiceProperties until Button_Click_4 completes, so sending
        /// earlier submits this empty object.
        /// </summary>
        ZatcaInvoiceProperties invInfo = new ZatcaInvoiceProperties();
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
            // Sends the current text of txtCSRGenerated, so Button_Click is normally run first;
            // the second argument is passed as null.
            ZatcaHelper.SendCSRToZatca(txtCSRGenerated.Text, null);
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            ZatcaHelper.InitializeCSR();
        }

        private async void Button_Click_4(object sender, RoutedEventArgs e)
        {
            // Replaces invInfo as a whole, then copies its UUID, hash, signature and XML into the
            // four text boxes.
            invInfo = await ZatcaHelper.InvoiceToXml(txtInvoiceNo.Text, BillMode.Unknown);
            txtUBLInvoiceUUID.Text = invInfo.UUID;
            txtInvoiceHash.Text = invInfo.InvoiceHash;
            txtInvoiceSignature.Text = invInfo.InvoiceSignature;
            txtUBLInvoice.Text = invInfo.InvoiceXml;
        }

        private async void Button_Click_6(object sender, RoutedEventArgs e)
        {
            // The send result is serialized to JSON and shown through MessageBox1.Debug.
            MessageBox1.Debug(JsonConvert.SerializeObject(await ZatcaHelper.SendInvoiceToZatca(invInfo)), "");
        }

        private void btnFindHex_Click(object sender, RoutedEventArgs e)
        {
            ZatcaHelper.FindHexTest(txtHexFinder.Text);
        }
    }
}

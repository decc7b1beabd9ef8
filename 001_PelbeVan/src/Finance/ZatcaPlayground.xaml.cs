/*
 * Test window for ZATCA e-invoicing steps, where each button calls one ZatcaHelper routine. These
 * cover CSR setup, generation, decoding and submission, invoice-to-XML conversion, invoice
 * submission and a hex lookup. The CSR text box links generation to submission, and the invInfo
 * field links the invoice conversion to the send button.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models.ZatcaModel;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;
using MessageBox1 = PelbeVan.cs.MessageBox1;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for ZatcaPlayground.xaml
    /// </summary>
    public partial class ZatcaPlayground : Wpf.Ui.Controls.FluentWindow
    {

        /// <summary>
        /// Starts as an empty object, so sending before converting an invoice submits these
        /// defaults; Button_Click_4 replaces it.
        /// </summary>
        ZatcaInvoiceProperties invInfo = new ZatcaInvoiceProperties(); 

        public ZatcaPlayground()
        {
            InitializeComponent();
            ZatcaHelper.InitializeCSR();
            
        }
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Being async void lets the click handler await generation without blocking the UI
            // thread.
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
          invInfo  = await ZatcaHelper.InvoiceToXml(txtInvoiceNo.Text); 


            txtUBLInvoiceUUID.Text = invInfo.UUID;
            txtInvoiceHash.Text = invInfo.InvoiceHash;
            txtInvoiceSignature.Text = invInfo.InvoiceSignature;
            txtUBLInvoice.Text = invInfo.InvoiceXml;
        }

        private async void Button_Click_6(object sender, RoutedEventArgs e)
        {
            // The send result is serialized to JSON and shown in a debug message box.
            MessageBox1.Debug(JsonConvert.SerializeObject(await ZatcaHelper.SendInvoiceToZatca(invInfo)));
        }

        private void btnFindHex_Click(object sender, RoutedEventArgs e)
        {
            ZatcaHelper.FindHexTest(txtHexFinder.Text); 
        }
    }
}

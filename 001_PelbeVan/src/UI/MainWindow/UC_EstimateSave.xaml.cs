/*
 * Saves the current invoice as an estimate, with or without printing, and then clears the
 * ShowEstimatePayment flag.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Constants = ZendeRix.Constants;

namespace PelbeVan.UI.MainWindow
{
    public partial class UC_EstimateSave : UserControl
    {
        public UC_EstimateSave()
        {
            InitializeComponent();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Unchecking clears sentWhatsapp, while checking leaves it unchanged.
            if (Orderwhatsappp.IsChecked == false)
            {
                InvoiceStatic._CurrentInvoice.sentWhatsapp = false;
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            EstimateSave(false);
        }

        private void btnSavePrint_Click(object sender, RoutedEventArgs e)
        {
            EstimateSave(true);
        }

        public void EstimateSave(bool _print)
        {
            if (InvoiceStatic._CurrentInvoice.BillMode == Constants.BillMode.Estimate)
            {   
                // PrevInvno and PrevTable are filled only when still empty, so repeated saves keep
                // the first number and table. For example, invoice "S5" in table sales_items is
                // recorded once, and later saves do not overwrite it.
                InvoiceStatic._CurrentInvoice.Orderx.PrevInvno = !string.IsNullOrEmpty(InvoiceStatic._CurrentInvoice.Orderx.PrevInvno) ? InvoiceStatic._CurrentInvoice.Orderx.PrevInvno : InvoiceStatic._CurrentInvoice.InvoiceNo;
                InvoiceStatic._CurrentInvoice.Orderx.PrevTable = !string.IsNullOrEmpty(InvoiceStatic._CurrentInvoice.Orderx.PrevTable) ? InvoiceStatic._CurrentInvoice.Orderx.PrevTable : InvoiceStatic._CurrentInvoice.Table;
                // The invoice and its job card are both switched to the estimate table after the
                // previous table has been recorded above.
                InvoiceStatic._CurrentInvoice._jobCard.table = InvoiceStatic._CurrentInvoice.Table = Constants.Table.estimate.ToString();
            }

            // The payment data is disposed before the save helper runs.
            InvoiceStatic._CurrentInvoice.invPay.Dispose();
            ZendeRix.cs.PelbeVanInvoiceHelper.printwhithsaveEstimate(InvoiceStatic._CurrentInvoice, _print);
            InvoiceStatic._CurrentInvoice.UI.ShowEstimatePayment = false;
        }
    }
}

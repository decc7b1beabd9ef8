/*
 * Two buttons both save the booking order through PelbeVanInvoiceHelper.OrderSave with the invoice
 * data and its current BillMode. They differ only in the boolean flag passed.
 */
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;


namespace PelbeVan.Dialogs.Sales
{
    /// <summary>
    /// Interaction logic for UC_BookingPayment.xaml
    /// </summary>
    public partial class UC_BookingPayment : UserControl
    {
        InvoiceMainDatas InvoiceDtx;
        CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// The invoice data is also the DataContext, so the bound fields and OrderSave work on the
        /// same object.
        /// </summary>
        public UC_BookingPayment(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
        {
            InvoiceDtx = _InvoiceDtx;
            this.cancellationTokenSource = _cancellationTokenSource;
            this.DataContext = InvoiceDtx;
            InitializeComponent();


        }


        /// <summary>
        /// Passes false as the second argument, where the print button passes true.
        /// </summary>
        private void BookPaySave_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper.OrderSave(InvoiceDtx, false, InvoiceDtx.BillMode);
        }

        private void BookPrintSave_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper.OrderSave(InvoiceDtx, true, InvoiceDtx.BillMode);
        }
    }
}

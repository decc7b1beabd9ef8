/*
 * Opens the payment view for the current invoice when a payment button is clicked, then calls
 * SetSupplyType on it with false; nothing happens when no invoice is current.
 */
using ZendeRix;
using ZendeRix.cs;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UC_PaymentMethods.xaml
    /// </summary>
    public partial class UC_PaymentMethods : UserControl
    {
        public UC_PaymentMethods()
        {
            InitializeComponent();
        }

        private void paymentClicked(object sender, RoutedEventArgs e)
        {
            if (ZendeRix.cs.InvoiceStatic._CurrentInvoice == null) return;

            ZendeRix.cs.InvoiceStatic._CurrentInvoice.UI.showPayment = true;
            PelbeVanInvoiceHelper.SetSupplyType(ZendeRix.cs.InvoiceStatic._CurrentInvoice, false);
        }
    }

}

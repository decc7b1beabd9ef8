using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Pays a bill in parts (cash, card, UPI, bank, due) and saves it through UCSplitBillPaymentVM,
    /// which cancels the caller's token source after the save; Cancel does the same unsaved.
    /// </summary>
    public partial class UC_SplitBillPayment : UserControl
    {
        private readonly CancellationTokenSource _cancellationTokenSource;

        public UC_SplitBillPayment(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
        {
            this._cancellationTokenSource = _cancellationTokenSource;
            // Several amounts make a part payment.
            _InvoiceDtx.invPay.MakeSureOnlyOneSelected(ZendeRix.Constants.PaymentType.Part);
            DataContext = new UCSplitBillPaymentVM(_InvoiceDtx, _cancellationTokenSource);
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancellationTokenSource?.Cancel();
        }
    }
}

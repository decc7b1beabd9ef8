using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Splits a restaurant order into several bills over UCRest_SplitOrderVM: ticked quantity units
    /// move to the chosen split order, a split line can be sent back, Save saves the split orders.
    /// The caller's token source closes the host.
    /// </summary>
    public partial class UC_Rest_SplitOrder : UserControl
    {
        private readonly UCRest_SplitOrderVM _vm;
        private readonly CancellationTokenSource _cancellationTokenSource;

        public UC_Rest_SplitOrder(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
        {
            this._cancellationTokenSource = _cancellationTokenSource;
            _vm = new UCRest_SplitOrderVM(_InvoiceDtx, _cancellationTokenSource);
            DataContext = _vm;
            InitializeComponent();
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanInvoiceHelper.SaveSplitOrders(_vm.InvoiceDtx);
            _cancellationTokenSource?.Cancel();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancellationTokenSource?.Cancel();
        }
    }
}

using ZendeRix.cs;
using ZendeRix.Models.SalesModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// The trading bill's customer address: the address, ship-to and contact number go on the bill;
    /// "Save to customer" also adds the address to the selected customer. The caller's token source
    /// closes the hosting dialog.
    /// </summary>
    public partial class UC_TradingAddCustAddr : UserControl
    {
        private readonly InvoiceMainDatas _InvoiceDtx;
        private readonly CancellationTokenSource _cancellationTokenSource;

        public UC_TradingAddCustAddr(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
        {
            this._InvoiceDtx = _InvoiceDtx;
            this._cancellationTokenSource = _cancellationTokenSource;
            DataContext = _InvoiceDtx;
            InitializeComponent();
            btnSave.IsEnabled = !string.IsNullOrEmpty(_InvoiceDtx?.Customerx?.cosid);
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string cosid = _InvoiceDtx?.Customerx?.cosid;
            if (string.IsNullOrEmpty(cosid) || string.IsNullOrWhiteSpace(txtAddress.Text)) return;
            // Same path as the restaurant order details: the address is added to the customer, who
            // is then selected again so the bill picks it up.
            if (await PelbeVanInvoiceHelper.AddCustomerAddress(cosid, txtAddress.Text, _InvoiceDtx.Shipmentx.ContactNo ?? ""))
                await PelbeVanInvoiceHelper.SelectCustomer(_InvoiceDtx, cosid);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (_InvoiceDtx != null) _InvoiceDtx.UI.ShowAddCustAddress = false;
            _cancellationTokenSource?.Cancel();
        }
    }
}

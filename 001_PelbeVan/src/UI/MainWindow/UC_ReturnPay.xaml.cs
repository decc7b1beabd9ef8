using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Settles a sales return over UCReturnPayVM (pay back from an account or keep as wallet
    /// credit) and saves it; the view model sets the caller's flag true after a save and closes
    /// this dialog through CloseFn. Cancel closes it with the flag left false.
    /// </summary>
    public partial class UC_ReturnPay : UserControl
    {
        private readonly UCReturnPayVM _vm;

        public UC_ReturnPay(InvoiceMainDatas _InvoiceDtx, StringContentBoolValueModel result)
        {
            _vm = new UCReturnPayVM(_InvoiceDtx, result);
            _vm.CloseFn = () => Window.GetWindow(this)?.Close();
            DataContext = _vm;
            InitializeComponent();
            // The view model listens to the bill while open; the listeners go with the dialog.
            Unloaded += (_, _) => _vm.Detach();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }
    }
}

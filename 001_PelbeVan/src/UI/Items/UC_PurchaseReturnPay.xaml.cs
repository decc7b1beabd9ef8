using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.VM;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Settles a purchase return: pay back to a cash/bank account or keep it in the supplier's
    /// wallet, then save (and print). The view-model's save commands cancel the token source once
    /// the save succeeds, which closes the hosting dialog; Cancel does the same without saving.
    /// </summary>
    public partial class UC_PurchaseReturnPay : UserControl
    {
        private readonly CancellationTokenSource _cancelHost;

        public UC_PurchaseReturnPay(PurchaseReturnVM vm, CancellationTokenSource cancelHost)
        {
            _cancelHost = cancelHost;
            vm.CancellationToken = cancelHost;
            DataContext = vm;
            InitializeComponent();
            // The refund accounts: the cash and bank accounts (group 3), as the old return window listed.
            cmbReturnAcc.ItemsSource = AccountsModel._allAccList._UsersListGroup3;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelHost?.Cancel();
        }
    }
}

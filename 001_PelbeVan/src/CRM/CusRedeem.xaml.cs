/*
 * Redeem window for the customer identified by id. The optional refresh callback is passed on to
 * CusRedeemVM, and CloseFn lets the view model close the window.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.CRM
{
    public partial class CusRedeem : Wpf.Ui.Controls.FluentWindow
    {
        public CusRedeem(string id, Func<System.Threading.Tasks.Task> refreshCustomerBalancesAsync = null)
        {
            var vm = new CusRedeemVM(id, refreshCustomerBalancesAsync);
            // DataContext is set before InitializeComponent, so the XAML bindings start against
            // this view model.
            DataContext = vm;
            InitializeComponent();
            vm.CloseFn = () => { this.Close(); };
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}

/*
 * Shows a loyalty-card batch form whose view model closes it by queueing Close on the window's
 * dispatcher, ignoring any error Close throws.
 */
using System.Windows;
using ZendeRix.VM.Crm;
using Wpf.Ui.Controls;

namespace PelbeVan.CRM
{
    public partial class LoyaltyCardBatchAdd : FluentWindow
    {
        public LoyaltyCardBatchAdd(LoyaltyCardBatchAddVM vm)
        {
            InitializeComponent();
            DataContext = vm;
            vm.CloseFn = () => Dispatcher.BeginInvoke(() => { try { Close(); } catch { } });
        }
    }
}

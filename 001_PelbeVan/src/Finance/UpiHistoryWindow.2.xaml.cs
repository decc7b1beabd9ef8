/*
 * Window that builds a UpiHistoryVM for an entry number and an optional receipt amount, binds to
 * it, and lets the VM close the window.
 */
using ZendeRix.VM.Finance;
using Wpf.Ui.Controls;

namespace PelbeVan.Finance
{
    public partial class UpiHistoryWindow : FluentWindow
    {
        public UpiHistoryWindow(string entryNo, double receiptAmount = 0)
        {
            var vm = new UpiHistoryVM(entryNo, receiptAmount);
            DataContext = vm;
            vm.CloseAction = Close;
            InitializeComponent();
        }
    }
}

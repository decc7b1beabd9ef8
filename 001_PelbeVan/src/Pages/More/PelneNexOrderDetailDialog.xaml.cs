/*
 * Dialog window that builds a detail view model for one order and gives it a callback that closes
 * this window.
 */
using ZendeRix.Models;
using ZendeRix.VM.Dashboard;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.More
{
    public partial class PelneNexOrderDetailDialog : FluentWindow
    {
        public PelneNexOrderDetailDialog(JalrarixOrder order, PelneNexOrdersVM ordersVm)
        {
            InitializeComponent();
            var vm = new PelneNexOrderDetailVM(order, ordersVm);
            vm.CloseDialog = () => Close();
            DataContext = vm;
        }
    }
}

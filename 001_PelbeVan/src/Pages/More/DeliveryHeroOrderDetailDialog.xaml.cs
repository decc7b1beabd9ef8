/*
 * Opens one order in a window bound to a new DeliveryHeroOrderDetailVM built from the order and
 * the list view-model.
 */
using ZendeRix.VM.Dashboard;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.More
{
    public partial class DeliveryHeroOrderDetailDialog : FluentWindow
    {
        public DeliveryHeroOrderDetailDialog(ZendeRix.Models.DhOrder order, DeliveryHeroOrdersVM ordersVm)
        {
            InitializeComponent();

            var vm = new DeliveryHeroOrderDetailVM(order, ordersVm);
            // Lets the view-model close this window itself.
            vm.CloseDialog = Close;

            DataContext = vm;
        }
    }
}

/*
 * Hosts the order list and registers itself as the view of its DeliveryHeroOrdersVM, so that
 * view-model can ask it to open an order's detail dialog; the link is dropped on unload or when
 * the data context changes. A status picked in a row's combo box goes to the view-model, then the
 * box is reset to the order's displayed status.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZendeRix.Models;
using ZendeRix.VM.Dashboard;

namespace PelbeVan.Pages.More
{
    public partial class DeliveryHeroOrders : Page, IDeliveryHeroOrdersView
    {
        private DeliveryHeroOrdersVM? _hookedVm;
        private bool _dialogOpen;

        public DeliveryHeroOrders()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Unloaded += (_, _) =>
            {
                _hookedVm?.SetView(null);
                _hookedVm = null;
            };
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches the previous view-model first so it no longer calls back into this page.
            _hookedVm?.SetView(null);
            _hookedVm = e.NewValue as DeliveryHeroOrdersVM;
            _hookedVm?.SetView(this);
        }

        public void ShowOrderDetail(DhOrder order, DeliveryHeroOrdersVM vm)
        {
            // Ignores further requests while a dialog is queued or open.
            if (_dialogOpen) return;
            _dialogOpen = true;
            // Queued at background priority, so the dialog opens after pending higher-priority
            // dispatcher work.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    var dlg = new DeliveryHeroOrderDetailDialog(order, vm)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    dlg.ShowDialog();
                }
                finally
                {
                    // Cleared in finally so a throwing dialog does not block later requests.
                    _dialogOpen = false;
                }
            }));
        }

        private void OrderStatusComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (sender is not ComboBox cb) return;
            if (cb.DataContext is not DhOrder order) return;
            if (DataContext is not DeliveryHeroOrdersVM vm) return;

            var picked = cb.SelectedValue?.ToString() ?? "";
            _ = SendStatusAsync(cb, order, vm, picked);
        }

        private static async System.Threading.Tasks.Task SendStatusAsync(
            ComboBox comboBox, DhOrder order, DeliveryHeroOrdersVM vm, string picked)
        {
            await vm.OnStatusPickedFromView(order, picked);
            // Resyncs the box with the order's status once the view-model has handled the pick.
            comboBox.SelectedValue = order.StatusDisplay;
        }
    }
}

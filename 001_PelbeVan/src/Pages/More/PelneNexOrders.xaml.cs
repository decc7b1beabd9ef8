/*
 * Page that registers itself as the orders view model's view through SetView. It registers when
 * the data context changes or the page loads again, and unregisters on unload. ShowOrderDetail
 * queues one modal detail dialog at a time on the dispatcher. Status combo box closes are
 * forwarded to the view model, then the combo is reset to the order's status.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.VM.Dashboard;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.More
{
    /// <summary>
    /// PelneNexOrders.xaml.cs — Logique pour la page de gestion des commandes Jalrarix Galleria.
    /// Implémente IPelneNexOrdersView pour que le VM puisse déclencher la boîte de dialogue de manière fiable.
    /// </summary>
    public partial class PelneNexOrders : Page, IPelneNexOrdersView
    {
        private PelneNexOrdersVM _hookedVm;
        /// <summary>
        /// Set when a dialog is requested and cleared when it closes, so calls made while one is
        /// pending or open are dropped.
        /// </summary>
        private bool _dialogOpen;

        public PelneNexOrders()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Unloaded += (_, _) =>
            {
                _hookedVm?.SetView(null);
                _hookedVm = null;
            };
            // Reattach when the page is shown again with the same view model.
            Loaded += (_, _) =>
            {
                // DataContextChanged may already have attached the view model; this only
                // reattaches after Unloaded cleared it.
                if (_hookedVm != null) return;
                _hookedVm = DataContext as PelneNexOrdersVM;
                _hookedVm?.SetView(this);
            };
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The previous view model is detached first so it stops calling this page.
            _hookedVm?.SetView(null);
            _hookedVm = e.NewValue as PelneNexOrdersVM;
            _hookedVm?.SetView(this);
        }

        // ================== IPelneNexOrdersView ==================
        public void ShowOrderDetail(JalrarixOrder order, PelneNexOrdersVM vm)
        {
            if (_dialogOpen)
                return;

            _dialogOpen = true;
            // The flag is set before queuing, so a second call before the Background-priority
            // callback runs is ignored too.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    var dialog = new PelneNexOrderDetailDialog(order, vm)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    dialog.ShowDialog();
                }
                finally
                {
                    // The finally block clears the flag even if building or showing the dialog
                    // throws.
                    _dialogOpen = false;
                }
            }));
        }

        private void OrderStatusComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (sender is not ComboBox comboBox) return;
            if (comboBox.DataContext is not JalrarixOrder order) return;
            if (DataContext is not PelneNexOrdersVM vm) return;

            // A null selection is passed on as an empty string.
            string newStatus = comboBox.SelectedValue?.ToString() ?? "";
            // The returned task is discarded, so the handler returns without waiting.
            _ = SendStatusAsync(comboBox, order, vm, newStatus);
        }

        private static async Task SendStatusAsync(ComboBox comboBox, JalrarixOrder order, PelneNexOrdersVM vm, string newStatus)
        {
            await vm.OnOrderStatusChangedFromView(order, newStatus);
            // After the view model has run, the combo shows the order's current Status, which puts
            // back the old value if the status did not change.
            comboBox.SelectedValue = order.Status;
        }
    }
}

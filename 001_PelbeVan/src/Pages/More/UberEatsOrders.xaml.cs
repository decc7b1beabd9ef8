/*
 * Ties the orders view model to this page's lifetime. Loading the page, or changing its data
 * context, registers the page as the view and starts the view model; unloading clears and stops
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.VM.Dashboard;

namespace PelbeVan.Pages.More;

public partial class UberEatsOrders : Page, IUberEatsOrdersView {
    private UberEatsOrdersVM? _hookedVm;
    private bool _dialogOpen;

    public UberEatsOrders() {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;

        Loaded += (_, _) => {
            if (DataContext is UberEatsOrdersVM vm) {
                _hookedVm = vm;
                vm.SetView(this);
                vm.Start();
            }
        };

        Unloaded += (_, _) => {
            _hookedVm?.SetView(null);
            _hookedVm?.Stop();
            _hookedVm = null;
        };

    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
        // Only a different view model is cleared and stopped. Reassigning the same one keeps it
        // running and just reattaches it.
        if (!ReferenceEquals(_hookedVm, e.NewValue)) {
            _hookedVm?.SetView(null);
            _hookedVm?.Stop();
        }
        _hookedVm = e.NewValue as UberEatsOrdersVM;
        _hookedVm?.SetView(this);
        // Before the page loads, the Loaded handler does the start instead.
        if (IsLoaded) _hookedVm?.Start();
    }

    // IUberEatsOrdersView — VM dispatches; we just open the dialog.
    public void ShowOrderDetail(UeOrder order, UberEatsOrdersVM vm) {
        // Requests made while a dialog is queued or open are dropped, so only one dialog opens.
        if (_dialogOpen) return;
        _dialogOpen = true;
        // Background priority defers the modal loop until the caller returns. The flag is reset in
        // finally, even if construction throws.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => {
            try {
                var dlg = new UberEatsOrderDetailDialog(order, vm) {
                    Owner = Window.GetWindow(this),
                };
                dlg.ShowDialog();
            } finally {
                _dialogOpen = false;
            }
        });
    }
}

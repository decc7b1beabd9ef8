using ZendeRix.VM.Sales;
using Wpf.Ui.Controls;

namespace PelbeVan.Sales;

/// <summary>
/// Dialog used to create a new delivery order. It shares its VM instance with the list window.
/// When the VM's <c>IsCreateOpen</c> flag turns off, this dialog closes itself. Closing the
/// dialog turns the flag off as well.
/// </summary>
public partial class DeliveryOrderCreateWindow : FluentWindow
{
    private readonly DeliveryOrdersVM _vm;

    public DeliveryOrderCreateWindow(DeliveryOrdersVM vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();

        _vm.PropertyChanged += Vm_PropertyChanged;
        Closed += (_, _) =>
        {
            // Unsubscribe first: the shared VM outlives this window, and this handler must not
            // react to the flag being reset below.
            _vm.PropertyChanged -= Vm_PropertyChanged;
            // Ends create mode on the VM however the dialog was closed.
            _vm.IsCreateOpen = false;
        };
    }

    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DeliveryOrdersVM.IsCreateOpen)) return;
        if (_vm.IsCreateOpen) return;                      // re-entered create mode — ignore
        if (!IsLoaded) return;                             // not shown yet
        // Schedule the close instead of closing inside the PropertyChanged handler.
        Dispatcher.BeginInvoke(new System.Action(Close));
    }
}

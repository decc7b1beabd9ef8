/*
 * Hosts one order's detail view model in a modal window and lets that view model close the window
 * itself.
 */
using System.Windows;
using ZendeRix.Models;
using ZendeRix.VM.Dashboard;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.More;

public partial class UberEatsOrderDetailDialog : FluentWindow {
    public UberEatsOrderDetailDialog(UeOrder order, UberEatsOrdersVM ordersVm) {
        InitializeComponent();
        var vm = new UberEatsOrderDetailVM(order, ordersVm) { CloseDialog = Close };
        DataContext = vm;
        // Detach runs however the window was closed.
        Closed += (_, _) => vm.Detach();
    }
}

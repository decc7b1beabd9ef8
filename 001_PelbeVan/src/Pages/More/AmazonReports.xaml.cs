/*
 * Code-behind for the Amazon report page that turns view-model events into UI and UI choices back
 * into view-model calls. When the view model raises its order-detail event, the page opens a
 * detail dialog owned by its own window. When an order row's status combo box closes, the chosen
 * status goes back to the view model. The event is subscribed once, from the constructor, and
 * unsubscribed on unload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Dashboard;
using ZendeRix.VM;
using ZendeRix.VM.More;
using ZendeRix.VM.Purchase;
using PelbeVanItemHelper = ZendeRix.cs.PelbeVanItemHelper2;

namespace PelbeVan.Pages.More;

public partial class AmazonReports : Page
{
    public AmazonReports()
    {
        InitializeComponent();
        InitialUILoad();

        Unloaded += (_, _) =>
        {
            // Clearing the stored reference after unsubscribing makes any later Unloaded a no-op.
            if (_hookedVm != null)
            {
                _hookedVm.OrderDetailLoaded -= OnOrderDetailLoaded;
                _hookedVm = null;
            }
        };
    }

    /// <summary>
    /// Holds the view model that was subscribed, so unload can detach the handler from that same
    /// instance.
    /// </summary>
    AmazonReportVM? _hookedVm;

    void InitialUILoad()
    {
        // Runs from the constructor right after InitializeComponent, so only a view model already
        // set as DataContext at that point gets hooked.
        if (DataContext is not AmazonReportVM vm)
        {
            return;
        }

        vm.OrderDetailLoaded += OnOrderDetailLoaded;
        _hookedVm = vm;
    }

    void OnOrderDetailLoaded(AmazonOrder order)
    {
        // Show the detail dialog when UI command is triggered
        var dialog = new AmazonOrderDetailDialog(order);
        // Owning the dialog ties it to the page's window.
        dialog.Owner = Window.GetWindow(this);
        dialog.ShowDialog();
    }

    private void OrderStatusComboBox_DropDownClosed(object sender, EventArgs e)
    {
        if (sender is ComboBox comboBox && comboBox.DataContext is AmazonOrder order)
        {
            if (DataContext is AmazonReportVM viewModel)
            {
                // If nothing is selected, an empty string is sent as the new status.
                string newStatus = comboBox.SelectedValue?.ToString() ?? "";
                viewModel.OnOrderStatusChangedFromView(order, newStatus);
            }
        }
    }
}

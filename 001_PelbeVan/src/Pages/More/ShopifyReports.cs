using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PelbeVan.cs;
using Wpf.Ui.Controls;


using PelbeVan.Pages.More;
using PelbeVan.Pages.Sales;
using MySqlConnector;

using System.Windows.Markup;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

using Microsoft.VisualBasic;
using ZendeRix.VM.Sales;
using System.Runtime.ConstrainedExecution;
using System.Text.Json;

namespace PelbeVan.Pages.More;

public partial class ShopifyReports : Page
{
    /// <summary>
    /// Only one VM is hooked at a time, so the page never hears OrderDetailLoaded from an earlier
    /// DataContext.
    /// </summary>
    private ZendeRix.VM.Dashboard.ShopifyReportVM? _hookedVM;

    // Block re-entrant ShopifyOrderDetailDialog opens. Multiple VM paths can complete
    // the same FetchOrderByIdDb (the primary LeftClickItem + the retryRedirect fallback).
    // They all fire OrderDetailLoaded -> this handler -> we'd open the dialog twice
    // (the "alert twice then page empty" symptom). Guard with a short UTC-window keyed
    // on order id so the second call is a silent no-op.
    private static bool _detailDialogOpen;
    /// <summary>
    /// These fields are static, so the guard is shared by every ShopifyReports instance in the
    /// process.
    /// </summary>
    private static long _lastShownOrderId;
    private static DateTime _lastShownAtUtc;

    public ShopifyReports()
    {
        InitializeComponent();
        // Re-attach when DataContext changes (e.g. ShopifyReportVM is built in two phases:
        // empty in the constructor, then PopulateFromLoaded -> OrderDetailLoaded becomes
        // populated and we replace the whole DC inside it). Without re-assigning here we
        // kept listening to the ghost "loading" instance and never saw the real detail fire.
        this.DataContextChanged += (_, _) => AttachVmHandlers();
        this.Loaded += (_, _) => AttachVmHandlers();
        // Unloaded detaches and Loaded re-attaches to whatever DataContext is current when the
        // page is shown again.
        this.Unloaded += (_, _) => DetachVmHandlers();
    }

    private void AttachVmHandlers()
    {
        if (this.DataContext is not ZendeRix.VM.Dashboard.ShopifyReportVM vm) return;
        if (_hookedVM == vm) return;     // already attached to this instance
        // Detaching first keeps at most one subscription, even when DataContext swaps between two
        // VMs.
        DetachVmHandlers();
        vm.OrderDetailLoaded += OnOrderDetailLoaded;
        _hookedVM = vm;
    }

    private void DetachVmHandlers()
    {
        if (_hookedVM == null) return;
        _hookedVM.OrderDetailLoaded -= OnOrderDetailLoaded;
        _hookedVM = null;
    }

    private void OnOrderDetailLoaded(ZendeRix.Models.ShopifyOrder order)
    {
        if (order == null) return;

        // ShowDialog keeps pumping messages, so another OrderDetailLoaded can arrive while the
        // dialog is still open.
        if (_detailDialogOpen) return;
        if (order.Id == _lastShownOrderId && (DateTime.UtcNow - _lastShownAtUtc).TotalSeconds < 2)
            return;

        try
        {
            _detailDialogOpen = true;
            _lastShownOrderId = order.Id;
            _lastShownAtUtc   = DateTime.UtcNow;
            var dlg = new ShopifyOrderDetailDialog(order)
            {
                Owner = Window.GetWindow(this)
            };
            dlg.ShowDialog();
        }
        finally
        {
            _detailDialogOpen = false;
            // The stamp is reset on close, so the 2-second window counts from closing. A close at
            // t=30s ignores the same id until t=32s.
            _lastShownAtUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// DropDownClosed fires on every close, even when the selection did not change, so the VM gets
    /// the current value each time.
    /// </summary>
    private void OrderStatusComboBox_DropDownClosed(object sender, EventArgs e)
    {
        if (sender is System.Windows.Controls.ComboBox combo)
        {
            if (combo.DataContext is ZendeRix.Models.ShopifyOrder order)
            {
                if (this.DataContext is ZendeRix.VM.Dashboard.ShopifyReportVM vm)
                {
                    // A null selection is passed as an empty string, never as null.
                    string newStatus = combo.SelectedValue?.ToString() ?? "";
                    vm.OnOrderStatusChangedFromView(order, newStatus);
                }
            }
        }
    }
}

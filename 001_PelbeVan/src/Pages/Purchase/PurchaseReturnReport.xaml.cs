/*
 * Puts the purchase-return report's toolbar into the shared main header while the page is shown
 * and clears it on unload. The toolbar holds an add button and an export control, both working
 * from the page's data context. The add button opens purchase-return entry through the helper
 * service and then reloads the report data. The export control's extra menu item opens a
 * column-settings popup, which is kept anchored to that control.
 */
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Threading.Tasks;
using PelbeVan.UI.reports;

namespace PelbeVan.Pages.Purchase;

public partial class PurchaseReturnReport : Page
{
    /// <summary>
    /// Created anew on each load; the column-settings popup uses it as its placement target.
    /// </summary>
    UC_ReportExport? _exportControl;

    public PurchaseReturnReport()
    {
        InitializeComponent();
        Unloaded += PurchaseReturnReport_Unloaded;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        SetBreadcrumbExport();
    }

    private void PurchaseReturnReport_Unloaded(object sender, RoutedEventArgs e)
    {
        ClearBreadcrumbExport();
    }

    void SetBreadcrumbExport()
    {
        StackPanel panel = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            DataContext = DataContext
        };

        _exportControl = new UC_ReportExport
        {
            ReportType = ZendeRix.Constants.PelbeVanReports.PurchaseReturnReport,
            DataContext = DataContext
        };
        // The "." path binds Data to the whole data context object, so the export works on the
        // same object the page displays.
        _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
        _exportControl.ExtraMenuCommand = new RelayCommand(_ =>
        {
            // The popup is anchored before it is opened, so it appears beside the export control.
            SyncColumnSettingsPopupPlacement();
            if (DataContext is ZendeRix.VM.Purchase.InventoryVMList vm)
                vm.IsColumnSettingsOpen = true;
        });
        _exportControl.ExtraMenuHeader = "Column Settings";
        _exportControl.IsVisibleChanged += (s, e) => SyncColumnSettingsPopupPlacement();

        PelbeVan.Controls.AsyncButton plusButton = new()
        {
            Style = (Style)FindResource("AddAsyncButton"),
            Margin = new Thickness(0, 0, 4, 0),
            AsyncCommand = new RelayCommandAsync(async _ =>
            {
                await ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenPurchaseReturn();
                // Runs after the return entry's task completes, so the report reflects what was
                // entered.
                await RefreshReportAfterReturnAsync();
            })
        };


        panel.Children.Add(plusButton);
        panel.Children.Add(_exportControl);
        // The header is set only when the main view model exists; otherwise the toolbar is built
        // but not shown.
        if (PelbeVan.cs.MainStatic.mainVM != null)
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = panel;


        // Anchors the popup again at Loaded priority, after the dispatcher has processed the newly
        // assigned header content.
        _ = Dispatcher.BeginInvoke(SyncColumnSettingsPopupPlacement, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void SyncColumnSettingsPopupPlacement()
    {
        if (ColumnSettingsPopup == null || _exportControl == null)
            return;
        ColumnSettingsPopup.PlacementTarget = _exportControl;
    }

    void ClearBreadcrumbExport()
    {
        if (PelbeVan.cs.MainStatic.mainVM != null)
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
    }

    async Task RefreshReportAfterReturnAsync()
    {
        // Only an InventoryVMList data context is reloaded; any other context is left as is.
        if (DataContext is ZendeRix.VM.Purchase.InventoryVMList vm)
        {
            await ZendeRix.cs.PelbeVanInventoryHelper.PurchaseReturnLoad(vm);
        }
    }

}

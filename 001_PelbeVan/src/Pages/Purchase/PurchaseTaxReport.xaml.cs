/*
 * Puts an export control for the purchase tax report into the main view model's right header while
 * the page is shown, and clears that header on unload. The control's data comes from the page's
 * data context. Its extra menu item anchors the column-settings popup to the control and then sets
 * the tax report view model's flag that opens it.
 */
using PelbeVan.cs;
using PelbeVan.UI.reports;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelbeVan.Pages.Purchase;

public partial class PurchaseTaxReport : Page
{
    UC_ReportExport? _exportControl;

    public PurchaseTaxReport()
    {
        InitializeComponent();
        Unloaded += PurchaseTaxReport_Unloaded;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        SetBreadcrumbExport();
    }

    private void PurchaseTaxReport_Unloaded(object sender, RoutedEventArgs e)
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
            ReportType = ZendeRix.Constants.PelbeVanReports.PurchaseTaxReport,
            DataContext = DataContext
        };
        // The "." path binds Data to the whole data context object the page displays.
        _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
        _exportControl.ExtraMenuCommand = new RelayCommand(_ =>
        {
            SyncColumnSettingsPopupPlacement();
            // The popup opens only when the page is bound to a PurchaseTaxReportVM.
            if (DataContext is PurchaseTaxReportVM vm)
                vm.IsColumnSettingsOpen = true;
        });
        _exportControl.ExtraMenuHeader = "Column Settings";
        _exportControl.IsVisibleChanged += (s, e) => SyncColumnSettingsPopupPlacement();

        panel.Children.Add(_exportControl);

        // Replaces whatever header content was there before.
        PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = panel;

        // Anchors the popup again at Loaded priority, after the new header content has been
        // processed.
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
        // Clearing the header on unload keeps this page's toolbar from lingering after navigating
        // away.
        PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
    }

}

/*
 * Puts an export control for the purchase return report into the main window's right header while
 * the page is loaded and clears it on unload. The control sits in a horizontal panel and gets an
 * extra Column Settings menu entry whose command anchors the page's column settings popup to the
 * export control and opens it through the view model's flag. The popup's placement target is
 * re-pointed at the export control whenever its visibility changes and once more after loading.
 */
using System.Windows.Controls;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.Models;

namespace PelbeVan.Pages.Purchase;

/// <summary>
/// Interaction logic for PurchaseReturnReport.xaml
/// </summary>
public partial class PurchaseReturnReport
{
    private UC_ReportExport? _exportControl;

    public PurchaseReturnReport()
    {
        InitializeComponent();
        Unloaded += PurchaseReturnReport_Unloaded;
    }

    private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        SetBreadcrumbExport();
    }

    private void PurchaseReturnReport_Unloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        ClearBreadcrumbExport();
    }

    private void SetBreadcrumbExport()
    {
        var yearlessHost = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            DataContext = DataContext
        };

        _exportControl = new UC_ReportExport
        {
            ReportType = PelbeVanReports.PurchaseReturnReport,
            DataContext = DataContext
        };

        _exportControl.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") { Source = DataContext });
        // The popup opens only when the DataContext is an InventoryVMList; for any other context
        // the command just updates placement.
        var columnSettingsCommand = new RelayCommand(_ =>
        {
            SyncColumnSettingsPopupPlacement();
            if (DataContext is ZendeRix.VM.Purchase.InventoryVMList vm)
                vm.IsColumnSettingsOpen = true;
        });
        _exportControl.ExtraMenuCommand = columnSettingsCommand;
        _exportControl.ExtraMenuHeader = "Column Settings";
        _exportControl.IsVisibleChanged += (_, _) => SyncColumnSettingsPopupPlacement();
        yearlessHost.Children.Add(_exportControl);

        // Checked for null so a missing main view model skips the header instead of throwing;
        // ClearBreadcrumbExport does the same.
        if (MainStatic.mainVM != null)
            MainStatic.mainVM.RightHeaderContent = yearlessHost;

        // Queued at Loaded priority so the popup is re-anchored after the header has taken in the
        // new control.
        Dispatcher.BeginInvoke(new Action(SyncColumnSettingsPopupPlacement),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void SyncColumnSettingsPopupPlacement()
    {
        // Does nothing until SetBreadcrumbExport has stored the export control.
        if (ColumnSettingsPopup == null || _exportControl == null)
            return;
        ColumnSettingsPopup.PlacementTarget = _exportControl;
    }

    private void ClearBreadcrumbExport()
    {
        if (MainStatic.mainVM != null)
            MainStatic.mainVM.RightHeaderContent = null;
    }
}

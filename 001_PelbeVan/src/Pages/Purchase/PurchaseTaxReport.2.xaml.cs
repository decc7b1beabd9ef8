/*
 * Puts an export control for the purchase tax report into the main window's right header while the
 * page is loaded and clears it on unload. The control, bound to the page's view model, sits in a
 * horizontal panel and carries an extra Column Settings menu item. That item re-anchors the column
 * settings popup on the export control and, when the context is a PurchaseTaxReportVM, sets the
 * flag that opens it. Placement is also refreshed on visibility changes and once after loading.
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
/// Interaction logic for PurchaseTaxReport.xaml
/// </summary>
public partial class PurchaseTaxReport
{
    private UC_ReportExport? _exportControl;

    public PurchaseTaxReport()
    {
        InitializeComponent();
        Unloaded += PurchaseTaxReport_Unloaded;
    }

    private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        SetBreadcrumbExport();
    }

    private void PurchaseTaxReport_Unloaded(object sender, System.Windows.RoutedEventArgs e)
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
            ReportType = PelbeVanReports.PurchaseTaxReport,
            DataContext = DataContext
        };

        _exportControl.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") { Source = DataContext });
        var columnSettingsCommand = new RelayCommand(_ =>
        {
            SyncColumnSettingsPopupPlacement();
            if (DataContext is ZendeRix.VM.PurchaseTaxReportVM vm)
                vm.IsColumnSettingsOpen = true;
        });
        _exportControl.ExtraMenuCommand = columnSettingsCommand;
        _exportControl.ExtraMenuHeader = "Column Settings";
        _exportControl.IsVisibleChanged += (_, _) => SyncColumnSettingsPopupPlacement();
        yearlessHost.Children.Add(_exportControl);
        // mainVM is dereferenced without a check here and in ClearBreadcrumbExport, so it must be
        // set before this page loads or unloads.
        MainStatic.mainVM.RightHeaderContent = yearlessHost;

        // Queued at Loaded priority so the popup targets the export control once it is in the
        // header.
        Dispatcher.BeginInvoke(new Action(SyncColumnSettingsPopupPlacement),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void SyncColumnSettingsPopupPlacement()
    {
        // Does nothing until SetBreadcrumbExport has created the export control.
        if (ColumnSettingsPopup == null || _exportControl == null)
            return;
        ColumnSettingsPopup.PlacementTarget = _exportControl;
    }

    private void ClearBreadcrumbExport()
    {
        MainStatic.mainVM.RightHeaderContent = null;
    }
}

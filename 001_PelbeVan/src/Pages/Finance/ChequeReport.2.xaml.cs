/*
 * Builds a report export control for the cheque report each time the page loads, puts it in the
 * main view model's right header slot, and removes it on unload. The control gets the page's data
 * context both as its own context and as its bound Data. Its extra menu item is bound to the view
 * model's OpenColumnSettingsCommand. The page's ColumnSettingsPopup stays anchored to that control
 * whenever the control's visibility changes.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using WpfUi = Wpf.Ui.Controls;
using PelbeVan.UI.reports;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using PelbeVan.UI.Finance;
using PelbeVan.UI.system;
using PelbeVan.ViewModel;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance;

/// <summary>
/// Interaction logic for ChequeReport.xaml
/// </summary>
public partial class ChequeReport : Page
{
    private UC_ReportExport? _exportControl;

    public ChequeReport()
    {
        InitializeComponent();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        SetBreadcrumbExport();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        ClearBreadcrumbExport();
    }

    private void SetBreadcrumbExport()
    {
        // A new control is built on every load, so the field always points at the one most
        // recently put in the header.
        _exportControl = new UC_ReportExport
        {
            ReportType = PelbeVanReports.Cheque,
            DataContext = this.DataContext
        };
        _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = this.DataContext });
        // This binding has no Source, so the path resolves against the control's own DataContext
        // set just above.
        _exportControl.SetBinding(UC_ReportExport.ExtraMenuCommandProperty, new Binding("OpenColumnSettingsCommand"));
        _exportControl.IsVisibleChanged += (_, _) => SyncColumnSettingsPopupPlacement();
        // Queued at Loaded priority so the anchoring runs again after the header has taken the
        // control.
        Dispatcher.CurrentDispatcher.BeginInvoke(SyncColumnSettingsPopupPlacement, DispatcherPriority.Loaded);

        MainStatic.mainVM.RightHeaderContent = _exportControl;
    }

    private void SyncColumnSettingsPopupPlacement()
    {
        if (ColumnSettingsPopup == null || _exportControl == null)
        {
            return;
        }

        ColumnSettingsPopup.PlacementTarget = _exportControl;
    }

    private void ClearBreadcrumbExport()
    {
        // The slot is cleared only if it still holds this page's control, so a header set by
        // another page loaded in between is left alone.
        if (MainStatic.mainVM.RightHeaderContent == _exportControl)
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}

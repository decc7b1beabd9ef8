/*
 * Puts a cost centre statement export control in the main view model's right header while the page
 * is loaded and removes it on unload. The control's Data is bound to the page's data context. Its
 * extra menu command anchors ColumnSettingsPopup to the control and then opens column settings
 * through CostcenterStatementVM's IsColumnSettingsOpen. Anchoring is also redone whenever the
 * control's visibility changes, and once after load.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using PelbeVan.UI.reports;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using PelbeVan.ViewModel;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance;

/// <summary>
/// Interaction logic for CostcenterStatement.xaml
/// </summary>
public partial class CostcenterStatement : Page
{
    private UC_ReportExport? _exportControl;

    public CostcenterStatement()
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
        _exportControl = new UC_ReportExport
        {
            ReportType = PelbeVanReports.CostcenterStatement,
            DataContext = DataContext
        };
        // The Source is the data context object present at load time, so a later change to the
        // page's DataContext is not followed by this binding.
        _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
        _exportControl.ExtraMenuCommand = new RelayCommand(_ =>
        {
            // Anchoring comes first so the popup opens beside the control rather than at whatever
            // target it had before.
            SyncColumnSettingsPopupPlacement();
            // With any other data context the command only anchors the popup and opens nothing.
            if (DataContext is CostcenterStatementVM vm)
            {
                vm.IsColumnSettingsOpen = true;
            }
        });
        _exportControl.IsVisibleChanged += ExportHost_IsVisibleChanged;
        Dispatcher.BeginInvoke(SyncColumnSettingsPopupPlacement, DispatcherPriority.Loaded);
        MainStatic.mainVM.RightHeaderContent = _exportControl;
    }

    private void ExportHost_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        SyncColumnSettingsPopupPlacement();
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
        // Reference comparison: only the control this page created clears the header.
        if (ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _exportControl))
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}

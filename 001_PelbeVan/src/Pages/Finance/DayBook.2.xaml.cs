/*
 * Builds one day book export control in the constructor and reuses it across every load. On Loaded
 * the control goes into the main view model's right header, and on Unloaded it is removed if it is
 * still there. When the data context is a DayBookVM, the control's extra menu command defers to
 * background priority. It then anchors ColumnSettingsPopup under the control's main export button
 * and opens column settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelbeVan;
using PelbeVan.Controls;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance;

/// <summary>
/// Interaction logic for DayBook.xaml
/// </summary>
public partial class DayBook : Page
{
    private UC_ReportExport _exportControl;
    public DayBook()
    {
        InitializeComponent();
        _exportControl = new UC_ReportExport { ReportType = PelbeVanReports.DayBook};
        _exportControl.ExtraMenuCommand = new RelayCommand(_ =>
        {
            if (DataContext is not DayBookVM vm)
            {
                return;
            }

            // Background priority runs after pending input and render work on the dispatcher, so
            // positioning and opening happen after the menu click has been handled.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                SyncColumnSettingsPopupPlacement();
                vm.IsColumnSettingsOpen = true;
            });
        });
        Loaded += (_, _) =>
        {
            // Data is assigned, not bound, so each load takes the data context present at that
            // moment.
            _exportControl.Data = DataContext;
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        };
        Unloaded += (_, _) =>
        {
            if (MainStatic.mainVM.RightHeaderContent == _exportControl)
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        };
    }

    private void SyncColumnSettingsPopupPlacement()
    {
        if (_exportControl == null)
        {
            return;
        }

        // If the control exposes no main export button, the popup keeps its earlier placement.
        var placement = _exportControl.MainExportButton;
        if (placement != null)
        {
            ColumnSettingsPopup.PlacementTarget = placement;
            ColumnSettingsPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            ColumnSettingsPopup.VerticalOffset = 5;
            // Example: the popup opens below the button, 5 units lower and shifted 180 units to
            // the left of its edge.
            ColumnSettingsPopup.HorizontalOffset = -180;
        }
    }
}

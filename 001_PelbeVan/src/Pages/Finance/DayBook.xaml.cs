/*
 * Day-book page that builds its report-export control once in the constructor. On each load it
 * points the control's data at the current DataContext and shows the control in the main window's
 * right header, removing it on unload if it is still shown. The control's extra menu command
 * anchors the column-settings popup below the control's main export button and opens it through
 * DayBookVM.
 */
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance;

/// <summary>
/// Interaction logic for DayBook.xaml
/// </summary>
public partial class DayBook : Page
{
    private UC_ReportExport? _exportControl;

    public DayBook()
    {
        InitializeComponent();
        _exportControl = new UC_ReportExport
        {
            ReportType = ZendeRix.Constants.PelbeVanReports.DayBook
        };

        _exportControl.ExtraMenuCommand = new RelayCommand(
            _ => 
            {
                if (DataContext is DayBookVM vm)
                {
                    // Background priority defers anchoring and opening until higher-priority work
                    // already queued, such as layout and rendering, has run.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, 
                    new System.Action(() => 
                    {
                        SyncColumnSettingsPopupPlacement();
                        vm.IsColumnSettingsOpen = true; 
                    }));
                }
            }, null);

        Loaded += (s, e) =>
        {
            _exportControl.Data = DataContext;
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        };

        Unloaded += (s, e) =>
        {
            if (ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _exportControl))
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        };
    }

    private void SyncColumnSettingsPopupPlacement()
    {
        if (_exportControl == null) return;

        var button = _exportControl.MainExportButton;
        if (button != null)
        {
            ColumnSettingsPopup.PlacementTarget = button;
            ColumnSettingsPopup.Placement = PlacementMode.Bottom;
            ColumnSettingsPopup.VerticalOffset = 5;
            // The popup sits 5 units below the button and is shifted 180 units left of the
            // button's left edge.
            ColumnSettingsPopup.HorizontalOffset = -180;
        }
    }
}

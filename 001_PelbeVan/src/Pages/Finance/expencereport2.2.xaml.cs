/*
 * Fills the main view model's right header with a horizontal panel while the page is loaded. The
 * panel holds an Add button and a report export control. The Add button runs the view model's
 * AddNewExpence command. The export control uses the Expence report type, takes the page's data
 * context as its Data and offers a Column Settings menu item. That item anchors
 * ColumnSettingsPopup to the export control and opens it through ExpenceReportVm's
 * IsColumnSettingsOpen. On unload the header is cleared only while it still holds this panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using PelbeVan.UI.reports;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using UserControl = System.Windows.Controls.UserControl;
using Orientation = System.Windows.Controls.Orientation;
using PelbeVan.ViewModel;
using System.Windows.Threading;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance;

/// <summary>
/// Interaction logic for ExpenceReport2.xaml
/// </summary>
public partial class ExpenceReport2 : Page
{
    private UC_ReportExport? _exportControl;

    public ExpenceReport2()
    {
        InitializeComponent();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        SetBreadcrumbActions();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        ClearBreadcrumbActions();
    }

    private void SetBreadcrumbActions()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // The button lives in the header rather than the page's tree, so its DataContext is set
        // explicitly for the AddNewExpence binding to resolve against the page's view model.
        var addButton = new Button
        {
            Content = "Add",
            Appearance = ControlAppearance.Secondary,
            Icon = new SymbolIcon { Symbol = SymbolRegular.Add24 },
            Margin = new Thickness(12, 0, 8, 0),
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            DataContext = DataContext
        };
        addButton.SetBinding(Button.CommandProperty, new Binding("AddNewExpence"));
        panel.Children.Add(addButton);

        _exportControl = new UC_ReportExport
        {
            ReportType = PelbeVanReports.Expence
        };
        // Only Data is bound, to the data context object present at load time; the control's own
        // DataContext is not set.
        _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
        var columnSettingsCommand = new RelayCommand(_ =>
        {
            SyncColumnSettingsPopupPlacement();
            // With any other data context the command only anchors the popup and opens nothing.
            if (DataContext is ExpenceReportVm vm)
            {
                vm.IsColumnSettingsOpen = true;
            }
        });
        _exportControl.ExtraMenuCommand = columnSettingsCommand;
        _exportControl.ExtraMenuHeader = "Column Settings";
        _exportControl.IsVisibleChanged += (_, _) => SyncColumnSettingsPopupPlacement();
        panel.Children.Add(_exportControl);

        // The header holds the panel, not the export control, so unloading compares the header
        // against the control's Parent.
        MainStatic.mainVM.RightHeaderContent = panel;
        // Queued after the header assignment so anchoring runs again once the panel is in place.
        Dispatcher.BeginInvoke(SyncColumnSettingsPopupPlacement, DispatcherPriority.Loaded);
    }

    private void SyncColumnSettingsPopupPlacement()
    {
        if (ColumnSettingsPopup == null || _exportControl == null)
        {
            return;
        }

        ColumnSettingsPopup.PlacementTarget = _exportControl;
    }

    private void ClearBreadcrumbActions()
    {
        // With no control built yet nothing is cleared; otherwise the header is emptied only if it
        // still holds this page's panel.
        if (_exportControl != null && ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _exportControl.Parent))
            MainStatic.mainVM.RightHeaderContent = null;
    }
}

/*
 * Credit-note report page that creates its own CreditNoteReportVm and, while loaded, fills the
 * main window's right header with a horizontal panel holding an Add button and a report-export
 * control. The Add button runs the view model's AddNewExpence command. The export control's Column
 * Settings menu entry anchors the column-settings popup to the export control and opens it through
 * IsColumnSettingsOpen. On unload the header is cleared only if it still shows this page's panel.
 */
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for CreditNoteReport2.xaml
    /// </summary>
    public partial class CreditNoteReport2 : Page
    {
        private UC_ReportExport? _exportControl;

        public CreditNoteReport2()
        {
            InitializeComponent();
            // Set after InitializeComponent, so XAML bindings first see no view model and pick it
            // up when DataContext changes.
            DataContext = new CreditNoteReportVm();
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
            var actionButtonsPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            // The margin leaves 12 units before the button and 8 between it and the export
            // control.
            var addButton = new Wpf.Ui.Controls.Button
            {
                Content = "Add",
                Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
                Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = Wpf.Ui.Controls.SymbolRegular.Add20 },
                Margin = new System.Windows.Thickness(12, 0, 8, 0),
                Padding = new System.Windows.Thickness(12, 6, 12, 6),
                CornerRadius = new System.Windows.CornerRadius(4),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                DataContext = DataContext
            };

            // The binding has no Source, so it resolves against the button's DataContext, which is
            // the page's DataContext captured at load.
            addButton.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, 
                new System.Windows.Data.Binding(nameof(CreditNoteReportVm.AddNewExpence)));

            actionButtonsPanel.Children.Add(addButton);

            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.CreditNoteReport2
            };

            _exportControl.SetBinding(UC_ReportExport.DataProperty,
                new System.Windows.Data.Binding(".") { Source = DataContext });

            // If DataContext is not a CreditNoteReportVm, the command only re-anchors the popup.
            var popupCommand = new RelayCommand(_ =>
            {
                SyncColumnSettingsPopupPlacement();
                if (DataContext is CreditNoteReportVm vm)
                {
                    vm.IsColumnSettingsOpen = true;
                }
            }, null);

            _exportControl.ExtraMenuCommand = popupCommand;
            _exportControl.ExtraMenuHeader = "Column Settings";
            // Re-anchors whenever the export control is shown or hidden.
            _exportControl.IsVisibleChanged += (s, e) => SyncColumnSettingsPopupPlacement();

            actionButtonsPanel.Children.Add(_exportControl);
            MainStatic.mainVM.RightHeaderContent = actionButtonsPanel;

            // Ensure popup is positioned once visual tree is fully loaded.
            Dispatcher.BeginInvoke(new System.Action(SyncColumnSettingsPopupPlacement), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SyncColumnSettingsPopupPlacement()
        {
            if (ColumnSettingsPopup == null || _exportControl == null)
            {
                return;
            }

            // Anchor to the whole export control for stable popup geometry.
            ColumnSettingsPopup.PlacementTarget = _exportControl;
        }

        private void ClearBreadcrumbActions()
        {
            // The header holds the panel, not the export control, so the check compares against
            // the control's Parent.
            if (_exportControl != null && ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _exportControl.Parent))
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }
    }
}

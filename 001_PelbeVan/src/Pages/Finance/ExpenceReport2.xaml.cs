/*
 * Expense report page that, while loaded, fills the main window's right header with a horizontal
 * panel holding an Add button and a report-export control. On unload it removes that panel if the
 * header still shows it. The page takes its view model from outside. The Add button runs
 * AddNewExpence on that view model, and the export control's Column Settings entry anchors the
 * column-settings popup to the control and sets ExpenceReportVm.IsColumnSettingsOpen.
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
    /// Interaction logic for ExpenceReport2.xaml
    /// </summary>
    public partial class ExpenceReport2 : Page
    {
        /// <summary>
        /// Kept so the popup can anchor to it and unload can find its parent panel.
        /// </summary>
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
            var actionButtonsPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            // The button's DataContext is the page's DataContext at load time, which its command
            // binding below resolves against.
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

            // The path is a plain string, resolved by name at run time against the button's
            // DataContext.
            addButton.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, 
                new System.Windows.Data.Binding("AddNewExpence"));

            actionButtonsPanel.Children.Add(addButton);

            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.ExpenseReport
            };

            // Source is the DataContext object as it is now; later DataContext changes are not
            // followed.
            _exportControl.SetBinding(UC_ReportExport.DataProperty,
                new System.Windows.Data.Binding(".") { Source = DataContext });

            // If DataContext is not an ExpenceReportVm, only the re-anchoring runs.
            var popupCommand = new RelayCommand(_ =>
            {
                SyncColumnSettingsPopupPlacement();
                if (DataContext is ExpenceReportVm vm)
                {
                    vm.IsColumnSettingsOpen = true;
                }
            }, null);

            _exportControl.ExtraMenuCommand = popupCommand;
            _exportControl.ExtraMenuHeader = "Column Settings";
            _exportControl.IsVisibleChanged += (s, e) => SyncColumnSettingsPopupPlacement();

            // Adding the control to the panel makes the panel its Parent, which
            // ClearBreadcrumbActions checks.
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
            // Compares the header to the panel, so a header already replaced by a newer page is
            // left as it is.
            if (_exportControl != null && ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _exportControl.Parent))
                MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}

/*
 * Cost-centre statement page that, while loaded, puts a report-export control in the main window's
 * right header and removes it on unload. The control's extra menu command anchors the page's
 * column-settings popup to the control and then opens it through
 * CostcenterStatementVM.IsColumnSettingsOpen. Placement is also refreshed on visibility changes
 * and once after the header takes the control.
 */
using PelbeVan.cs;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Sales;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace PelbeVan.Pages.Finance
{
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
                ReportType = PelbeVanReports.CostCenterStatement,
                DataContext = DataContext
            };

            // Source is the DataContext object as it is at load; later DataContext changes are not
            // followed.
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
            // Anchoring before opening makes the popup appear at the header control; if
            // DataContext is not a CostcenterStatementVM, only the anchoring happens.
            _exportControl.ExtraMenuCommand = new RelayCommand(_ =>
            {
                SyncColumnSettingsPopupPlacement();
                if (DataContext is CostcenterStatementVM vm)
                {
                    vm.IsColumnSettingsOpen = true;
                }
            }, null);
            _exportControl.IsVisibleChanged += ExportHost_IsVisibleChanged;

            // Queued at Loaded priority, so it runs after this method returns and the header has
            // taken the control.
            Dispatcher.BeginInvoke(new System.Action(SyncColumnSettingsPopupPlacement), DispatcherPriority.Loaded);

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
            // Cleared only while the header still holds this page's control, so a header set by a
            // newer page is left alone.
            if (ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _exportControl))
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }


    }
}

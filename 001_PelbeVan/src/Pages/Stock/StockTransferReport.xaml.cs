/*
 * Builds a header action control when the page loads, places it in the main view-model's right
 * header slot, and has the view-model load results on load and on each search click. The header's
 * export host takes the page's DataContext as its data, plus a "Columns" menu entry that opens the
 * column settings popup. The popup's placement target is kept on the export host, set once after
 * load and again whenever the host's visibility changes. On unload the visibility handler is
 * removed, then the header slot and field are cleared.
 */
using System;
using System.Windows;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using PelbeVan.cs;

namespace PelbeVan.Pages.Stock
{
    public partial class StockTransferReport : System.Windows.Controls.Page
    {
        /// <summary>
        /// Set on each load and set to null on unload.
        /// </summary>
        private UC_StockTransferHeaderActions _headerActions;

        public StockTransferReport()
        {
            InitializeComponent();
            Loaded += StockTransferReport_Loaded;
            Unloaded += StockTransferReport_Unloaded;
        }

        private void StockTransferReport_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbActions();

            // If DataContext is not a StockTransferReportVM, nothing is loaded and no error is
            // raised.
            if (DataContext is StockTransferReportVM vm)
            {
                vm.LoadResult();
            }
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is StockTransferReportVM vm)
            {
                vm.LoadResult();
            }
        }

        private void StockTransferReport_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching must come first, because clearing sets _headerActions to null and the
            // detach would then be skipped.
            DetachHeaderActionHandlers();
            ClearBreadcrumbActions();
        }

        private void DetachHeaderActionHandlers()
        {
            if (_headerActions != null)
            {
                _headerActions.ReportExportHost.IsVisibleChanged -= ExportHost_IsVisibleChanged;
            }
        }

        private void SetBreadcrumbActions()
        {
            // DataContext is copied when the control is made, so a later change to the page's
            // DataContext does not reach the header.
            _headerActions = new UC_StockTransferHeaderActions
            {
                DataContext = DataContext
            };

            // The export reads the report's rows from its view-model.
            _headerActions.ReportExportHost.ReportType = ZendeRix.Constants.PelbeVanReports.StockTransferReport;
            _headerActions.ReportExportHost.Data = DataContext;
            _headerActions.ReportExportHost.ExtraMenuHeader = "Columns";
            _headerActions.ReportExportHost.ExtraMenuCommand = new RelayCommand(_ =>
            {
                SyncColumnSettingsPopupPlacement();

                if (DataContext is StockTransferReportVM vm)
                {
                    vm.IsColumnSettingsOpen = true;
                }
            }, null);

            _headerActions.ReportExportHost.IsVisibleChanged += ExportHost_IsVisibleChanged;
            // Queued at Loaded priority so the placement is set again once the current dispatcher
            // work has run.
            Dispatcher.BeginInvoke(new Action(SyncColumnSettingsPopupPlacement), System.Windows.Threading.DispatcherPriority.Loaded);
            MainStatic.mainVM.RightHeaderContent = _headerActions;
        }

        private void ExportHost_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SyncColumnSettingsPopupPlacement();
        }

        private void SyncColumnSettingsPopupPlacement()
        {
            // Returns without change if no popup by that name is found or the header control has
            // not been built.
            if (FindName("ColumnSettingsPopup") is not System.Windows.Controls.Primitives.Popup popup || _headerActions == null)
            {
                return;
            }

            popup.PlacementTarget = _headerActions.ReportExportHost;
        }

        private void ClearBreadcrumbActions()
        {
            MainStatic.mainVM.RightHeaderContent = null;
            _headerActions = null;
        }
    }
}

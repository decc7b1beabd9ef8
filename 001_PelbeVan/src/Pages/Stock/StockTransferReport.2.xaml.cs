/*
 * Code-behind for the stock transfer report page, which puts a header actions control into the
 * shared header slot while loaded and asks the view model to load its results on each load. The
 * export host in that header gets an extra "Columns" menu entry that opens the column settings
 * popup through the view model. The popup's PlacementTarget is kept on the export host: it is set
 * once after the current dispatcher work, again whenever the host's visibility changes, and again
 * just before the popup opens. On unload the visibility handler is removed before the header
 * reference is dropped.
 */
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PelbeVan.cs;

namespace PelbeVan.Pages.Stock
{
    public partial class StockTransferReport : Page
    {
        UC_StockTransferHeaderActions? _headerActions;

        public StockTransferReport()
        {
            InitializeComponent();
            Loaded += StockTransferReport_Loaded;
            Unloaded += StockTransferReport_Unloaded;
        }

        private void StockTransferReport_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbActions();

            if (DataContext is StockTransferReportVM vm)
                vm.LoadResult();
        }

        private void StockTransferReport_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detach must run first, because ClearBreadcrumbActions nulls _headerActions and
            // DetachHeaderActionHandlers returns early when it is null.
            DetachHeaderActionHandlers();
            ClearBreadcrumbActions();
        }

        private void DetachHeaderActionHandlers()
        {
            if (_headerActions == null)
                return;
            _headerActions.ReportExportHost.IsVisibleChanged -= ExportHost_IsVisibleChanged;
        }

        private void SetBreadcrumbActions()
        {
            _headerActions = new UC_StockTransferHeaderActions
            {
                DataContext = DataContext
            };

            _headerActions.ReportExportHost.ExtraMenuHeader = "Columns";
            _headerActions.ReportExportHost.ExtraMenuCommand = new RelayCommand(_ =>
            {
                // The placement target is set before the popup opens, so the popup appears next to
                // the export host in the header.
                SyncColumnSettingsPopupPlacement();
                if (DataContext is StockTransferReportVM vm)
                    vm.IsColumnSettingsOpen = true;
            });

            _headerActions.ReportExportHost.IsVisibleChanged += ExportHost_IsVisibleChanged;

            // This is queued at Loaded priority, so it runs after this method has put the header
            // in place and pending layout work has run.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(SyncColumnSettingsPopupPlacement));

            MainStatic.mainVM.RightHeaderContent = _headerActions;
        }

        private void ExportHost_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SyncColumnSettingsPopupPlacement();
        }

        private void SyncColumnSettingsPopupPlacement()
        {
            // FindName searches the page's name scope. The method does nothing if the popup is not
            // found or the header control has already been cleared.
            if (FindName("ColumnSettingsPopup") is not Popup popup || _headerActions == null)
                return;

            popup.PlacementTarget = _headerActions.ReportExportHost;
        }

        private void ClearBreadcrumbActions()
        {
            MainStatic.mainVM.RightHeaderContent = null;
            _headerActions = null;
        }
    }
}

/*
 * Drives the cash flow report grid: on load an export control goes into the main window's shared
 * right header and on unload the header is cleared, while search, cell clicks and statement
 * buttons are passed on to CashFlowReportVM. Clicking a cell starts the view model's
 * ToggleRowAsync for that row. Each grid row's details panel is kept in step with its
 * CashFlowRow's IsExpanded flag by a PropertyChanged handler attached when the row loads.
 */
using PelbeVan.ViewModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance
{
    public partial class CashFlowReport : Page
    {
        public CashFlowReport()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var exportControl = new UI.reports.UC_ReportExport
            {
                ReportType = ZendeRix.Constants.PelbeVanReports.CashFlowReport,
                DataContext = this.DataContext
            };
            // Data is bound to the page's DataContext object as it stood when the page loaded.
            exportControl.SetBinding(UI.reports.UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") { Source = this.DataContext });

            MainStatic.mainVM.RightHeaderContent = exportControl;
        }

        private void CashFlowGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Rows whose item is not a CashFlowRow keep their default details visibility.
            if (e.Row.Item is not ZendeRix.VM.Finance.CashFlowRow item)
                return;

            var gridRow = e.Row;

            // Grid rows can be reused for other items as the grid scrolls, so the check makes sure
            // the row still shows this item before changing its details visibility.
            void ApplyExpanded()
            {
                if (gridRow.Item == item)
                    gridRow.DetailsVisibility = item.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
            }

            ApplyExpanded();

            // PropertyChanged may be raised off the UI thread, so the change is applied directly
            // only when already on the row's dispatcher and is otherwise queued there.
            PropertyChangedEventHandler handler = (_, args) =>
            {
                if (args.PropertyName != nameof(ZendeRix.VM.Finance.CashFlowRow.IsExpanded))
                    return;

                if (gridRow.Dispatcher.CheckAccess())
                {
                    ApplyExpanded();
                    return;
                }

                gridRow.Dispatcher.BeginInvoke(ApplyExpanded);
            };

            item.PropertyChanged += handler;
        }

        private void CashFlowGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ignore clicks on the row details presenter, column headers, scroll bars and buttons (Statement) so toggling only occurs on cells
            DependencyObject dep = e.OriginalSource as DependencyObject;
            // This walks up from the clicked element toward the grid. It stops at details, column
            // headers, scroll bars and buttons.
            while (dep != null && dep != CashFlowGrid)
            {
                if (dep is System.Windows.Controls.Primitives.DataGridDetailsPresenter || dep is System.Windows.Controls.Primitives.DataGridColumnHeader || dep is System.Windows.Controls.Primitives.ScrollBar || dep is ButtonBase)
                    return;
                if (dep is DataGridCell cell)
                {
                    // Find the row for this cell and toggle the expanded state
                    var row = cell.DataContext as ZendeRix.VM.Finance.CashFlowRow;
                    if (row != null && DataContext is ZendeRix.VM.Finance.CashFlowReportVM vm)
                    {
                        // The task is discarded, so the click handler returns without waiting for
                        // the toggle to finish.
                        _ = vm.ToggleRowAsync(row);
                    }
                    return;
                }

                // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements,
                // such as text content inside a cell, are walked through the logical tree instead.
                dep = dep is Visual || dep is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(dep) : LogicalTreeHelper.GetParent(dep);
            }
        }

        /// <summary>Reloads the rows for the period picked.</summary>
        private void Search_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ZendeRix.VM.Finance.CashFlowReportVM vm)
                _ = vm.LoadAsync();
        }

        private void OpenStatement_Click(object sender, RoutedEventArgs e)
        {
            // Buttons inside a row carry that row's CashFlowRow as their DataContext; clicks from
            // any other sender are ignored.
            if ((sender as FrameworkElement)?.DataContext is not ZendeRix.VM.Finance.CashFlowRow row)
                return;

            if (DataContext is ZendeRix.VM.Finance.CashFlowReportVM vm)
            {
                vm.OpenStatement(row);
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clears the header whatever it holds at this point.
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}

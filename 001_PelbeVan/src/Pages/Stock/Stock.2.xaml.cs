/*
 * Code-behind for the stock report page. On load it resets the five filter combo boxes to their
 * first item, puts an export control for the stock report into the shared header slot and, if the
 * view model is already initialised, runs the report again. On unload it empties the header slot.
 * It also handles the mouse wheel over a scroll viewer, scrolling it by its own step and leaving
 * the event unhandled at either end so it can pass on to outer containers.
 */
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Reports;
using ZendeRix.VM.Stock;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PelbeVan.cs;

namespace PelbeVan.Pages.Stock
{
    /// <summary>
    /// Interaction logic for Stock.xaml
    /// </summary>
    public partial class Stock : Page
    {
        public Stock()
        {
            InitializeComponent();
            Unloaded += Stock_Unloaded;
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void LocationsScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Nothing is done when the sender is not a scroll viewer or has no content to scroll.
            if (sender is not ScrollViewer sv || sv.ScrollableHeight <= 0)
                return;

            // Ignore wheel events whose source lies outside this scroll viewer's visual tree.
            if (e.OriginalSource is DependencyObject src && !IsDescendantOf(src, sv))
                return;

            // The step is half the wheel delta with a floor of 16 pixels: a delta of 120 gives 60,
            // and a delta of 20 gives 10, which becomes 16.
            var step = System.Math.Max(16, System.Math.Abs(e.Delta) / 2.0);

            if (e.Delta < 0)
            {
                // The half-pixel tolerance treats a fractional offset near the bottom as already
                // at the end; the event stays unhandled so an enclosing scroller can take it.
                if (sv.VerticalOffset >= sv.ScrollableHeight - 0.5)
                    return;
                sv.ScrollToVerticalOffset(System.Math.Min(sv.VerticalOffset + step, sv.ScrollableHeight));
                // Marking the event handled stops it from scrolling anything else as well.
                e.Handled = true;
            }
            else
            {
                // At the top, the upward scroll is likewise left unhandled for an outer scroller.
                if (sv.VerticalOffset <= 0.5)
                    return;
                sv.ScrollToVerticalOffset(System.Math.Max(sv.VerticalOffset - step, 0));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up the visual parents starting at the node itself, so a node counts as its own
        /// descendant; it returns false once the root is passed without finding the ancestor.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
        {
            for (var current = node; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current == ancestor)
                    return true;
            }

            return false;
        }
             
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // Ensure all dropdowns default to first item
            Dept.SelectedIndex = 0;
            Cat.SelectedIndex = 0;
            Sub.SelectedIndex = 0;
            Barnd.SelectedIndex = 0;
            Sup.SelectedIndex = 0;

            SetBreadcrumbExport();

            // ✅ When navigating BACK to this page, re-run the stock report
            if (DataContext is StockReportVM vmx && vmx.IsInitailized)
            {
                // The returned task is discarded, so the Loaded handler does not wait for the
                // report to finish loading.
                _ = vmx.LoadResult();
            }
        }

        private void Stock_Unloaded(object sender, RoutedEventArgs e)
        {
            // The header slot is set to null whatever it holds at that moment.
            ClearBreadcrumbExport();
        }

        UI.reports.UC_ReportExport _exportControl;
        private void SetBreadcrumbExport()
        {
            _exportControl = new UI.reports.UC_ReportExport
            {
                ReportType = PelbeVanReports.StockReport,
                DataContext = DataContext
            };

            _exportControl.SetBinding(UI.reports.UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}

/*
 * Backs a stock report page. It keeps a maximum height for expanded detail areas that follows the
 * page's height, and routes mouse-wheel scrolling in the locations scroll viewer so that an outer
 * container scrolls once the inner one hits its top or bottom. On load it sizes that height, puts
 * a stock-report export control into the main window's header, and asks an initialized
 * StockReportVM to reload its results. On unload it clears the header slot.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PelbeVan.ViewModel;
using Wpf.Ui.Controls;
using PelbeVan.cs;
using MySql.Data.MySqlClient;
using Button = Wpf.Ui.Controls.Button;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using ZendeRix.VM.Stock;
using PelbeVan.UI.reports;
using System.Windows.Controls.Primitives;
using ZendeRix.Constants;

namespace PelbeVan.Pages.Stock
{
    /// <summary>
    /// Interaction logic for Stock.xaml
    /// </summary>
    public partial class Stock : System.Windows.Controls.Page
    {
        /// <summary>
        /// The default of 300 holds until the first load or resize recomputes the value.
        /// </summary>
        public static readonly DependencyProperty ExpandedDetailsMaxHeightProperty = DependencyProperty.Register(nameof(ExpandedDetailsMaxHeight), typeof(double), typeof(Stock), new PropertyMetadata(300d));
        private UC_ReportExport _exportControl;

        public double ExpandedDetailsMaxHeight
        {
            get { return (double)GetValue(ExpandedDetailsMaxHeightProperty); }
            set { SetValue(ExpandedDetailsMaxHeightProperty, value); }
        }
        public Stock()
        {
            InitializeComponent();
            this.Unloaded += Stock_Unloaded;
        }

        private void PageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateExpandedDetailsMaxHeight(e.NewSize.Height);
        }

        private void UpdateExpandedDetailsMaxHeight(double pageHeight)
        {
            // Reserves 360 for the rest of the page, with a floor of 220. A height of 800 gives
            // 440, while 500 would give 140 and is raised to 220.
            ExpandedDetailsMaxHeight = Math.Max(220, pageHeight - 360);
        }

        void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void LocationsScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A sender that is not a ScrollViewer, or one with nothing to scroll, leaves the event
            // untouched.
            if (!(sender is ScrollViewer scrollViewer) || scrollViewer.ScrollableHeight <= 0)
            {
                return;
            }

            // Events whose source is outside this viewer's visual subtree are left for other
            // handlers.
            if (e.OriginalSource is DependencyObject originalSource && !IsDescendantOf(originalSource, scrollViewer))
            {
                return;
            }

            // The step is half the wheel delta, but never below 16. A standard notch of 120 gives
            // 60, and a delta of 20 gives 16.
            var increment = Math.Max(16, Math.Abs(e.Delta) / 2.0);
            // A negative delta means wheeling down, so the offset grows, clamped to
            // ScrollableHeight.
            if (e.Delta < 0)
            {
                // At the bottom (within half a pixel) the event stays unhandled, so an enclosing
                // scroll container can take it.
                if (scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 0.5)
                {
                    return;
                }

                scrollViewer.ScrollToVerticalOffset(Math.Min(scrollViewer.VerticalOffset + increment, scrollViewer.ScrollableHeight));
                // Marking it handled stops outer scroll viewers from scrolling as well.
                e.Handled = true;
                return;
            }

            // At the top the event is likewise left unhandled for the outer container.
            if (scrollViewer.VerticalOffset <= 0.5)
            {
                return;
            }

            scrollViewer.ScrollToVerticalOffset(Math.Max(scrollViewer.VerticalOffset - increment, 0));
            e.Handled = true;
        }

        /// <summary>
        /// Climbs visual parents from node. It returns true when ancestor is reached, including
        /// when node is ancestor itself.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, ancestor))
                {
                    return true;
                }

                node = System.Windows.Media.VisualTreeHelper.GetParent(node);
            }

            return false;
        }
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // ActualHeight can still be 0 before layout, so it falls back to PageRoot's height.
            UpdateExpandedDetailsMaxHeight(ActualHeight > 0 ? ActualHeight : PageRoot.ActualHeight);
            SetBreadcrumbExport();
            // Results reload on every load once the view model reports it is initialized; an
            // uninitialized model is not touched here.
            if (DataContext is StockReportVM svm && svm.IsInitailized == true)
            {
                svm.LoadResult();
            }
        }

        private void Stock_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.StockReport,
                DataContext = this.DataContext
            };
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".")
            {
                Source = this.DataContext
            });
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }

}

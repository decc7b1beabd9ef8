using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.Models;
using PelbeVan.cs;

namespace PelbeVan.Pages
{
    public partial class Dashboard : Page
    {
        // Layout tuning
        private const double OuterMargin = 24;          // Total left+right margin of the MainGrid
        private const double LeftColumnWidth = 280;     // Fixed width of the first column
        private const double RightColumnWidth = 500;    // Fixed width of the right column
        private const double ChartsStackBreakpoint = 650; // Below this, charts stack 1x2 instead of 2x1
        private const double ColumnGutter = 16;         // Gap between the middle and right columns

        public Dashboard()
        {
            this.InitializeComponent();
            // Bind the page to the runtime object so {Binding} paths in the XAML resolve.
            this.DataContext = PelbevanPref._runtime;

            // Shift+wheel scrolls the outer ScrollViewer horizontally.
            var wheelHandler = new MouseWheelEventHandler(Page_PreviewMouseWheel);
            // handledEventsToo lets Shift+wheel still reach this handler after inner controls have
            // marked the wheel event handled.
            this.AddHandler(UIElement.PreviewMouseWheelEvent, wheelHandler, handledEventsToo: true);
            this.AddHandler(UIElement.MouseWheelEvent, wheelHandler, handledEventsToo: true);
            this.Unloaded += (_, _) =>
            {
                this.RemoveHandler(UIElement.PreviewMouseWheelEvent, wheelHandler);
                this.RemoveHandler(UIElement.MouseWheelEvent, wheelHandler);
            };
        }

        private void Page_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (RootScrollViewer == null) return;

            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                // Only the sign of Delta counts. Each wheel event moves 48 px, and wheel-up
                // (positive Delta) scrolls left.
                double delta = e.Delta > 0 ? -1 : 1;
                RootScrollViewer.ScrollToHorizontalOffset(RootScrollViewer.HorizontalOffset + delta * 48);
                e.Handled = true;
            }
        }

        // Predicts the middle column's width based on the current viewport
        private static double GetMiddleColumnWidth(double viewportWidth)
        {
            // Uses the same 1350/850 breakpoints as RootScrollViewer_SizeChanged, and the two must
            // stay in step. Examples: 1600 gives 1600-24-280-500-16 = 780, 1000 gives
            // 1000-24-280-16 = 680, 900 gives 580, 800 gives 776.
            if (viewportWidth > 1350)
                return viewportWidth - OuterMargin - LeftColumnWidth - RightColumnWidth - ColumnGutter;
            if (viewportWidth > 850)
                return viewportWidth - OuterMargin - LeftColumnWidth - ColumnGutter;
            return viewportWidth - OuterMargin;
        }

        private void RootScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double viewportWidth = e.NewSize.Width;
            // SizeChanged can run when MainGrid is not available, and then nothing is rearranged.
            if (MainGrid == null) return;

            // 1. Width: viewport less the page margins.
            MainGrid.Width = Math.Max(0, viewportWidth - OuterMargin);

            // Configure Grid Columns and Row Spans based on Size Mode
            if (viewportWidth > 1350)
            {
                // FULL 3-COLUMN MODE
                MainGrid.ColumnDefinitions[0].Width = new GridLength(LeftColumnWidth);
                // The middle column takes whatever width the fixed left and right columns leave.
                MainGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                // Columns 0 and 1 are indexed unconditionally, so the grid needs at least two; the
                // third is optional.
                if (MainGrid.ColumnDefinitions.Count > 2)
                    MainGrid.ColumnDefinitions[2].Width = new GridLength(RightColumnWidth);

                Grid.SetColumn(LeftColumnContainer, 0);
                Grid.SetRow(LeftColumnContainer, 0);
                Grid.SetRowSpan(LeftColumnContainer, 2); // Left card spans 2 tiers to touch the very bottom

                Grid.SetColumn(MiddleColumnContainer, 1);
                Grid.SetRow(MiddleColumnContainer, 0);

                Grid.SetColumn(RightColumnContainer, 2);
                Grid.SetRow(RightColumnContainer, 0);
            }
            else if (viewportWidth > 850)
            {
                // 2-COLUMN MODE (Right card wraps to the lower tier, left card spans both rows)
                MainGrid.ColumnDefinitions[0].Width = new GridLength(LeftColumnWidth);
                MainGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                if (MainGrid.ColumnDefinitions.Count > 2)
                    MainGrid.ColumnDefinitions[2].Width = new GridLength(0);

                Grid.SetColumn(LeftColumnContainer, 0);
                Grid.SetRow(LeftColumnContainer, 0);
                Grid.SetRowSpan(LeftColumnContainer, 2); // Left card spans 2 tiers

                Grid.SetColumn(MiddleColumnContainer, 1);
                Grid.SetRow(MiddleColumnContainer, 0);

                // The right card drops into row 1 under the middle card, and its own column
                // collapses to zero width.
                Grid.SetColumn(RightColumnContainer, 1);
                Grid.SetRow(RightColumnContainer, 1);
            }
            else
            {
                // ONE-COLUMN MODE
                MainGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                MainGrid.ColumnDefinitions[1].Width = new GridLength(0);
                if (MainGrid.ColumnDefinitions.Count > 2)
                    MainGrid.ColumnDefinitions[2].Width = new GridLength(0);

                Grid.SetColumn(LeftColumnContainer, 0);
                Grid.SetRow(LeftColumnContainer, 0);
                // The wider modes set the span to 2, so it must be reset here. Otherwise the left
                // card would overlap the middle card, which now sits in row 1.
                Grid.SetRowSpan(LeftColumnContainer, 1); // Restore normal left card layout

                Grid.SetColumn(MiddleColumnContainer, 0);
                Grid.SetRow(MiddleColumnContainer, 1);

                Grid.SetColumn(RightColumnContainer, 0);
                Grid.SetRow(RightColumnContainer, 2);
            }

            // 2. Inner card grids (charts + weekly summary).
            // When the middle column is narrow, each inner card's cells would squeeze too much.
            // Stack them into vertical layouts to keep them readable.
            if (ChartsGrid != null && SummaryGrid != null)
            {
                // The width is computed from the viewport rather than read from the column, which
                // may not have been laid out again yet. Example: a 900 px viewport gives 580,
                // which is below 650, so the inner cards stack.
                if (GetMiddleColumnWidth(viewportWidth) < ChartsStackBreakpoint)
                {
                    ChartsGrid.Rows = 2;
                    ChartsGrid.Columns = 1;
                    SummaryGrid.Rows = 3;
                    SummaryGrid.Columns = 1;
                }
                else
                {
                    ChartsGrid.Rows = 1;
                    ChartsGrid.Columns = 2;
                    SummaryGrid.Rows = 1;
                    SummaryGrid.Columns = 3;
                }
            }
        }
    }
}

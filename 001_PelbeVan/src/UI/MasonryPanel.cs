/*
 * Places visible children in columns close to ColumnWidth wide, dealing them out round-robin by
 * index and stacking each one under the previous item in its column. The column count is how many
 * whole ColumnWidths fit, at least one, and the leftover width is spread evenly over the columns.
 * Measure sums heights per column and reports the tallest column. Arrange repeats the column
 * calculation against the final width and uses each child's measured height. Collapsed children
 * are skipped in both passes, so indices count only visible items.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    public class MasonryPanel : Panel
    {
        /// <summary>
        /// Default 300; AffectsMeasure makes a change trigger a new measure pass.
        /// </summary>
        public static readonly DependencyProperty ColumnWidthProperty =
            DependencyProperty.Register(
                nameof(ColumnWidth),
                typeof(double),
                typeof(MasonryPanel),
                new FrameworkPropertyMetadata(300.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double ColumnWidth
        {
            get => (double)GetValue(ColumnWidthProperty);
            set => SetValue(ColumnWidthProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var children = InternalChildren.Cast<UIElement>()
                                .Where(c => c.Visibility != Visibility.Collapsed)
                                .ToList();
            if (children.Count == 0)
                return new Size(0, 0);

            // Determine available width:
            // when the panel is given infinite width (e.g. inside a ScrollViewer),
            // fall back to a width that accommodates all items in a single row.
            var panelWidth = double.IsInfinity(availableSize.Width)
                ? ColumnWidth * children.Count
                : availableSize.Width;

            // Example: 1000 wide with ColumnWidth 300 gives 3 columns of 333.3; 200 wide gives
            // Max's floor of 1 column at 200.
            var columnCount = Math.Max(1, (int)(panelWidth / ColumnWidth));
            var cellWidth = panelWidth / columnCount;
            var columnHeights = new double[columnCount];

            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                // Infinite height lets each child report its natural height for the column sums.
                child.Measure(new Size(cellWidth, double.PositiveInfinity));

                // Round-robin rather than the shortest column: items 0, 1 and 2 go to columns 0, 1
                // and 2, and item 3 returns to column 0.
                var colIndex = i % columnCount;
                columnHeights[colIndex] += child.DesiredSize.Height;
            }

            return new Size(panelWidth, columnHeights.Max());
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var children = InternalChildren.Cast<UIElement>()
                                .Where(c => c.Visibility != Visibility.Collapsed)
                                .ToList();
            // Zero or negative width returns without arranging any child.
            if (children.Count == 0 || finalSize.Width <= 0)
                return finalSize;

            // Same formula as measure, so columns match only while the final width equals the
            // width used in measure.
            var columnCount = Math.Max(1, (int)(finalSize.Width / ColumnWidth));
            var colWidth = finalSize.Width / columnCount;
            var columnHeights = new double[columnCount];

            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                var colIndex = i % columnCount;

                var x = colIndex * colWidth;
                var y = columnHeights[colIndex];

                // Height comes from DesiredSize set during measure, at the cell width used then.
                child.Arrange(new Rect(x, y, colWidth, child.DesiredSize.Height));
                columnHeights[colIndex] += child.DesiredSize.Height;
            }

            return finalSize;
        }
    }
}

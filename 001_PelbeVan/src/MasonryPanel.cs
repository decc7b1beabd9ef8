/*
 * Lays out the visible children in columns of equal width, the number of columns set by
 * ColumnWidth. Children go to columns in turn by index and stack downward in each column. Measure
 * and arrange work out the same column count from the width each pass is given. Measure reports
 * the tallest column's summed height. Changing ColumnWidth triggers a new measure.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan
{
    public class MasonryPanel : Panel
    {
        // ColumnWidth property
        public static readonly DependencyProperty ColumnWidthProperty =
            DependencyProperty.Register("ColumnWidth", typeof(double), typeof(MasonryPanel),
            new FrameworkPropertyMetadata(300.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
        public double ColumnWidth
        {
            get { return (double)GetValue(ColumnWidthProperty); }
            set { SetValue(ColumnWidthProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var visibleChildren = InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

            if (visibleChildren.Count == 0)
                return new Size(0, 0);

            // With unlimited width it asks for one column per child: 4 children at the default 300
            // give a width of 1200 and 4 columns of 300.
            double finalWidth = double.IsInfinity(availableSize.Width) ? ColumnWidth * visibleChildren.Count : availableSize.Width;
            // Truncates the count and then stretches the columns to fill the width. A width of
            // 1000 with ColumnWidth 300 gives 3 columns, each 333.33 wide. At least one column is
            // kept even when the width is below ColumnWidth.
            int columnCount = Math.Max(1, (int)(finalWidth / ColumnWidth));
            double columnWidth = finalWidth / columnCount;

            double[] columnHeights = new double[columnCount];

            for (int i = 0; i < visibleChildren.Count; i++)
            {
                var child = visibleChildren[i];
                child.Measure(new Size(columnWidth, double.PositiveInfinity));

                // Assignment is round-robin: with 3 columns, children 0, 3 and 6 share column 0
                // whatever their heights.
                int columnIndex = i % columnCount; // Since items are of the same width, there is no need to determine the target column
                columnHeights[columnIndex] += child.DesiredSize.Height;
            }

            // Return the overall maximum as we don't actually care about the individual column height
            return new Size(finalWidth, columnHeights.Max());
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var visibleChildren = InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

            // A zero width returns before any child is arranged.
            if (visibleChildren.Count == 0 || finalSize.Width <= 0)
                return finalSize;

            // The final width can differ from the measured one, so the column count is worked out
            // again. Each child still gets the height it reported during measure.
            int columnCount = Math.Max(1, (int)(finalSize.Width / ColumnWidth));
            double columnWidth = finalSize.Width / columnCount; // Resized width is equivalent to available width

            double[] columnYPositions = new double[columnCount];

            for (int i = 0; i < visibleChildren.Count; i++)
            {
                var child = visibleChildren[i];

                int columnIndex = i % columnCount;
                // Continuing the 1000-wide example, child 4 lands in column 1 at x = 333.33,
                // directly below child 1.
                double roundedX = columnIndex * columnWidth;
                double roundedY = columnYPositions[columnIndex];

                child.Arrange(new Rect(roundedX, roundedY, columnWidth, child.DesiredSize.Height));
                columnYPositions[columnIndex] += child.DesiredSize.Height;
            }

            return finalSize;
        }
    }
}

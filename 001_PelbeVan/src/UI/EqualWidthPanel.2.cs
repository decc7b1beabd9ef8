/*
 * Lays children side by side in equal-width cells that share the panel's width. Measure gives each
 * child width divided by count at the full available height, then reports the tallest child's
 * height. Arrange repeats the same division against the final width and places each child one cell
 * to the right of the last.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    public class EqualWidthPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            var children = InternalChildren.Count;
            if (children == 0)
                return new Size(0, 0);

            // Example: 300 wide with 3 children gives each child a 100-wide measure slot.
            var cellWidth = availableSize.Width / children;

            // fallback if layout gives no positive width
            if (cellWidth <= 0)
                cellWidth = availableSize.Width;

            double maxHeight = 0.0;
            double maxWidth = 0.0;

            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(cellWidth, availableSize.Height));
                if (child.DesiredSize.Height > maxHeight)
                    maxHeight = child.DesiredSize.Height;
                if (child.DesiredSize.Width > maxWidth)
                    maxWidth = child.DesiredSize.Width;
            }

            // Reports the full available width, or the widest child times the count when it is infinite.
            return new Size(double.IsInfinity(availableSize.Width) ? maxWidth * children : availableSize.Width, maxHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var children = InternalChildren.Count;
            if (children == 0)
                return finalSize;

            var cellWidth = finalSize.Width / children;
            double x = 0;

            foreach (UIElement child in InternalChildren)
            {
                // Every child gets the full final height, whatever height it asked for in measure.
                child.Arrange(new Rect(x, 0, cellWidth, finalSize.Height));
                x += cellWidth;
            }

            return finalSize;
        }
    }
}

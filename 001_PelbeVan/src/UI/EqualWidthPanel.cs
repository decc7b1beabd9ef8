/*
 * Splits the panel's width evenly among all children, collapsed ones included, and gives each
 * child the full height. Measure offers each child its share of the width and reports the tallest
 * child's height. Arrange places the children left to right in equal slots whatever width they
 * asked for.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    public class EqualWidthPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            int count = InternalChildren.Count;
            if (count == 0) return new Size(0, 0);

            double width = availableSize.Width / count;
            if (width <= 0) width = availableSize.Width;

            double maxHeight = 0;
            double maxWidth = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(width, availableSize.Height));
                if (child.DesiredSize.Height > maxHeight)
                    maxHeight = child.DesiredSize.Height;
                if (child.DesiredSize.Width > maxWidth)
                    maxWidth = child.DesiredSize.Width;
            }
            // With unbounded width it asks for the widest child times the count. For example, 3
            // children whose widest is 80 request 240.
            return new Size(double.IsInfinity(availableSize.Width) ? maxWidth * count : availableSize.Width, maxHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int count = InternalChildren.Count;
            if (count == 0) return finalSize;

            double width = finalSize.Width / count;
            double x = 0;
            foreach (UIElement child in InternalChildren)
            {
                // Each slot is finalSize.Width / count wide, so with 4 children in 400 the slots
                // start at x = 0, 100, 200 and 300.
                child.Arrange(new Rect(x, 0, width, finalSize.Height));
                x += width;
            }
            return finalSize;
        }
    }
}

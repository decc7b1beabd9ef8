using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace PelbeVan.Controls
{
    /// <summary>
    /// UniformGrid whose column count follows the available width, so a count of cards fills the row
    /// instead of leaving blank cells (a fixed column count strands empty space when count &lt; columns).
    /// Targets <see cref="MaxColumns"/> columns no narrower than <see cref="MinItemWidth"/> each.
    /// </summary>
    public class AutoUniformGrid : System.Windows.Controls.Primitives.UniformGrid
    {
        public static readonly DependencyProperty MaxColumnsProperty = DependencyProperty.Register(
            nameof(MaxColumns), typeof(int), typeof(AutoUniformGrid),
            new FrameworkPropertyMetadata(4, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty MinItemWidthProperty = DependencyProperty.Register(
            nameof(MinItemWidth), typeof(double), typeof(AutoUniformGrid),
            new FrameworkPropertyMetadata(170.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public int MaxColumns { get => (int)GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
        public double MinItemWidth { get => (double)GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }

        protected override Size MeasureOverride(Size constraint)
        {
            // A MaxColumns below 1 counts as 1.
            int max = Math.Max(1, MaxColumns);
            int cols = max;
            // An unbounded width, as inside a horizontal StackPanel, keeps the maximum.
            if (!double.IsInfinity(constraint.Width) && constraint.Width > 0 && MinItemWidth > 0)
                cols = Math.Clamp((int)(constraint.Width / MinItemWidth), 1, max);
            // Written only when it differs, so an unchanged count doesn't request another measure.
            if (Columns != cols) Columns = cols;
            return base.MeasureOverride(constraint);
        }
    }
}

/*
 * Registers an attached double property, HorizontalOffset, so a horizontal scroll position can be
 * set from outside the control. When the value changes on a ScrollViewer, the callback scrolls it
 * to the new offset; on any other element the value is only stored.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.SERVICES
{
    public static class ScrollViewerHelper
    {
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.RegisterAttached("HorizontalOffset", typeof(double), typeof(ScrollViewerHelper), new PropertyMetadata(0.0, OnHorizontalOffsetChanged));

        public static double GetHorizontalOffset(DependencyObject obj) => (double)obj.GetValue(HorizontalOffsetProperty);
        public static void SetHorizontalOffset(DependencyObject obj, double value) => obj.SetValue(HorizontalOffsetProperty, value);
        private static void OnHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer scrollViewer)
            {
                scrollViewer.ScrollToHorizontalOffset((double)e.NewValue);
            }
        }
    }
}

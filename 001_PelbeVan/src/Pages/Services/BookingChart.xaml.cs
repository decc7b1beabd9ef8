/*
 * Hosts a booking chart page bound to one shared view model, and adds an attached property that
 * lets XAML drive a ScrollViewer's horizontal scroll position from a bindable value.
 */
using ZendeRix.VM.Services;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    public partial class BookingChart : Page
    {
        public BookingChart()
        {
            // Every BookingChart instance is given the same static view model, so all chart pages
            // show the same state.
            DataContext = BookingChartVM._bookingVm;
            InitializeComponent();
        }
    }

    public static class ScrollViewerHelper
    {
        /// <summary>
        /// This exists because ScrollViewer's own HorizontalOffset is read-only. It defaults to
        /// 0.0, and WPF calls the callback only when the value actually changes.
        /// </summary>
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.RegisterAttached(
                "HorizontalOffset",
                typeof(double),
                typeof(ScrollViewerHelper),
                new PropertyMetadata(0.0, OnHorizontalOffsetChanged));

        public static double GetHorizontalOffset(DependencyObject obj)
        {
            return (double)obj.GetValue(HorizontalOffsetProperty);
        }

        public static void SetHorizontalOffset(DependencyObject obj, double value)
        {
            obj.SetValue(HorizontalOffsetProperty, value);
        }

        private static void OnHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // On any element other than a ScrollViewer the value is stored, but nothing scrolls.
            if (d is ScrollViewer scrollViewer)
            {
                scrollViewer.ScrollToHorizontalOffset((double)e.NewValue);
            }
        }
    }

}

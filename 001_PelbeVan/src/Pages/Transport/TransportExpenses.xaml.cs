/*
 * Turns mouse-wheel movement over the category chip strip into horizontal scrolling, using the
 * first ScrollViewer found inside the strip's visual tree.
 */
using PelbeVan.Dialogs;
using ZendeRix.Models;
using ZendeRix.VM.Transport;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeVan.Pages.Transport
{
    public partial class TransportExpenses : Page
    {
        public TransportExpenses()
        {
            InitializeComponent();
        }

        private void CategoryChips_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer? sv = FindScrollViewer(CategoryChips);
            // The event is marked handled only when the strip can scroll sideways; otherwise other
            // handlers still receive the wheel event.
            if (sv != null && sv.ScrollableWidth > 0)
            {
                // One wheel notch upward (Delta 120) moves the offset 40 px left; a notch downward
                // moves it 40 px right.
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta / 3.0);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Searches depth-first and returns the node itself, else the first match among its
        /// descendants, else null.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject d)
        {
            if (d is ScrollViewer sv) return sv;
            for (int i = 0, n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i < n; i++)
            {
                ScrollViewer? f = FindScrollViewer(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
                if (f != null) return f;
            }
            return null;
        }
    }
}

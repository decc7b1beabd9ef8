/*
 * Page code-behind that replaces default wheel scrolling with a slower custom step.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Finance
{
    public partial class GstReturns : Page
    {
        public GstReturns() => InitializeComponent();

        private void Scroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer sv) return;
            // One standard notch gives Delta 120, so this moves 40 units; marking the event
            // handled stops the default scroll.
            sv.ScrollToVerticalOffset(sv.VerticalOffset - (e.Delta / 3.0));
            e.Handled = true;
        }
    }
}

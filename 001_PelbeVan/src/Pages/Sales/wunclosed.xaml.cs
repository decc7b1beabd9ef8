/*
 * Shows a page bound to its own WUnclosedVM. On load it turns off vertical scrolling in every
 * ScrollViewer above the page.
 */
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeVan.Pages.Sales
{
    public partial class WUnclosed : Page
    {
        /// <summary>
        /// Created with the page, so the DataContext is set before InitializeComponent builds the
        /// bindings.
        /// </summary>
        private WUnclosedVM VM = new WUnclosedVM();
        public WUnclosed()
        {
            DataContext = VM;
            InitializeComponent();

            Loaded += WUnclosed_Loaded;
        }

        private void WUnclosed_Loaded(object sender, RoutedEventArgs e)
        {
            // Walks up the visual tree to its root and disables vertical scrolling on every
            // ScrollViewer found, not just the nearest one.
            DependencyObject parent = VisualTreeHelper.GetParent(this);
            while (parent != null)
            {
                if (parent is ScrollViewer scrollViewer)
                {
                    scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
        }
    }
}

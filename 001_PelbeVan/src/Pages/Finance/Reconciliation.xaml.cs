/*
 * Keeps the selected-reconciliation list scrolled to its newest row: while the page is loaded it
 * watches the item collection of dgridReconSelected and, on each addition, scrolls the
 * scrollReconSelected viewer to the end.
 */
using PelbeVan.Controls;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Finance
{
    public partial class Reconciliation
    {
        public Reconciliation()
        {
            InitializeComponent();
            Loaded += Page_Loaded;
            Unloaded += Page_Unloaded;
        }

        /// <summary>
        /// Subscribed on Loaded and removed on Unloaded, so a page loaded again is not hooked
        /// twice.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ((System.Collections.Specialized.INotifyCollectionChanged)dgridReconSelected.Items).CollectionChanged += ReconSelected_CollectionChanged;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            ((System.Collections.Specialized.INotifyCollectionChanged)dgridReconSelected.Items).CollectionChanged -= ReconSelected_CollectionChanged;
        }

        private void ReconSelected_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Removals, moves and resets leave the scroll position alone; if no ScrollViewer has
            // that name, nothing happens.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // Scroll to the end of the selected items list
                (FindName("scrollReconSelected") as ScrollViewer)?.ScrollToEnd();
            }
        }
    }
}

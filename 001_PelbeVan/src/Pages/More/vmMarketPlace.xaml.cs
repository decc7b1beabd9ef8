using ZendeRix.VM.Sales;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using PelbeVan.Pages.More.MarketPlaces;   // MarketPlaceInvoices default landing
using System.Reflection;
using System.Windows.Media;

namespace PelbeVan.Pages.More;

/// <summary>
/// Interaction logic for vmMarketPlace.xaml
/// </summary>
public partial class vmMarketPlace : Page
{
    // Suppresses the "navigate to first child" re-fire that would otherwise
    // clobber a slot-specific PendingSlot. Once we've done the initial
    // navigation in this Page instance, the slot the sidebar passes in
    // should win — even if the underlying NavigationView reloads on a
    // tab switch.
    private bool _didInitialNavigate;

    /// <summary>
    /// Page_Loaded, not this constructor, does the first inner navigation, because Loaded fires
    /// again on each return to the page.
    /// </summary>
    public vmMarketPlace()
    {
        InitializeComponent();
    }

    /// <summary>
    /// When the MarketPlace Page is navigated to (via NavigationManager from the
    /// sidebar button), default-navigate the embedded MarketPlaceNav to its first
    /// child — which is MarketPlaceInvoices wrapped in a ScrollViewer.
    ///
    /// This ensures the user lands on Invoices immediately instead of an empty
    /// content area that requires clicking a sub-button to trigger navigation.
    /// </summary>
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Guard the navigation-view scrollviewer kill — runs once per Loaded,
        // it just ensures we're not blocking even on the default landing.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DisableDynamicScrollViewer));

        // Don't wipe the navigation-view's inner-content state if we've already
        // navigated and aren't being asked to navigate to a specific slot.
        // Without this guard, switching tabs in the sidebar bounces back to
        // the first child.
        if (_didInitialNavigate && ZendeRix.VM.Sales.MarketPlaceVM.PendingSlot == null)
            return;
        // The flag is set before navigating, so a Loaded that fires again during this navigation
        // hits the guard above.
        _didInitialNavigate = true;

        // First-child is MarketPlaceInvoices (the .cs Page in MarketPlaces/).
        navMarket.Navigate(typeof(MarketPlaceInvoices), null);
    }

    /// <summary>
    /// Navigation-view sub-item clicks may fire SelectionChanged; swallow it so we
    /// don't re-navigate anywhere or throw. User wants the page's first slot to be
    /// the only landing; sub-clicks land nowhere extra.
    /// </summary>
    private void NavMarket_SelectionChanged(NavigationView sender, RoutedEventArgs e)
    {
        // Marking it handled stops the event from bubbling to parent handlers.
        e.Handled = true;
    }

    /// <summary>
    /// A visual-tree re-render (triggered by some SelectionChanged chatter or language/dispatcher cycle)
    /// can recreate the inner ScrollViewer with a fresh IsDynamicScrollViewerEnabled=True default. This
    /// handler runs after each render to keep the scroll viewer disabled so the embedded DataGrids can
    /// own their vertical/horizontal scrolling.
    /// </summary>
    private void NavMarket_Navigated(object sender, RoutedEventArgs e)
    {
        // Background priority defers the call until after layout, when the new content presenter
        // exists in the visual tree.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DisableDynamicScrollViewer));
    }

    private void DisableDynamicScrollViewer()
    {
        // Returns silently when the template has not been applied yet; the next Navigated retries.
        var npco = FindVisualChild<NavigationViewContentPresenter>(navMarket);
        if (npco == null) return;

        // wpfui.DependencyProperty is static on NavigationViewContentPresenter.
        var prop = typeof(NavigationViewContentPresenter)
            .GetField("IsDynamicScrollViewerEnabledProperty", BindingFlags.Public | BindingFlags.Static);
        // The property is looked up by name, so if the field is missing the call does nothing
        // instead of throwing.
        if (prop?.GetValue(null) is DependencyProperty depProp)
            npco.SetValue(depProp, false);
    }

    /// <summary>
    /// Depth-first search that returns the first match, nearest first within each branch, or null
    /// when there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;
            var deeper = FindVisualChild<T>(child);
            if (deeper != null) return deeper;
        }
        return null;
    }
}

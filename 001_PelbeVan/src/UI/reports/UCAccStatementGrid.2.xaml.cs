/*
 * Keeps a statement row's expander in step with the ShowDetailView flag of the AccStatementVM that
 * is the DataContext of the enclosing ListBox, not of the row itself. Loaded and
 * DataContextChanged trigger a sync that subscribes to that view model's PropertyChanged. Unloaded
 * drops the subscription so the view model stops referencing the row. Enter toggles the expander
 * by hand only while the detail view is off, and a left click focuses the row and selects its
 * ListBoxItem.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZendeRix.VM.Finance;

namespace PelbeVan.UI.reports;

public partial class UCAccStatementGrid
{
    /// <summary>
    /// The view model currently subscribed to; null before the first sync and after unload.
    /// </summary>
    private AccStatementVM? _vm;

    public UCAccStatementGrid()
    {
        InitializeComponent();
        Loaded += UserControl_Loaded;
        Unloaded += UserControl_Unloaded;
        DataContextChanged += UserControl_DataContextChanged;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e) => SyncExpanderWithDetailView();
    private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => SyncExpanderWithDetailView();

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = null;
        }
    }

    private void SyncExpanderWithDetailView()
    {
        var listBox = FindAncestor<ListBox>(this);
        if (listBox?.DataContext is not AccStatementVM vm) return;

        // Resubscribe only when the ancestor's view model changed, so repeated Loaded or
        // DataContext events never add duplicate handlers.
        if (!ReferenceEquals(_vm, vm))
        {
            if (_vm is not null) _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = vm;
            _vm.PropertyChanged += Vm_PropertyChanged;
        }

        MainExpander.IsExpanded = vm.ShowDetailView;
    }

    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Ignores other properties and any notification arriving after unload.
        if (e.PropertyName != nameof(AccStatementVM.ShowDetailView) || _vm is null) return;
        MainExpander.IsExpanded = _vm.ShowDetailView;
    }

    private static T? FindAncestor<T>(DependencyObject current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match) return match;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var listBox = FindAncestor<ListBox>(this);
            var vm = listBox?.DataContext as AccStatementVM;

            // While the detail view is on, the expander follows the view model, so Enter is left
            // unhandled.
            if (vm != null && vm.ShowDetailView)
            {
                return;
            }

            MainExpander.IsExpanded = !MainExpander.IsExpanded;
            e.Handled = true;
        }
    }

    private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Give focus to this item's control
        Focus();

        // Find the parent ListBoxItem and set IsSelected
        FrameworkElement? element = Parent as FrameworkElement;
        while (element != null && element is not ListBoxItem)
        {
            element = VisualTreeHelper.GetParent(element) as FrameworkElement;
        }

        if (element is ListBoxItem item)
        {
            item.IsSelected = true;
        }
    }
}

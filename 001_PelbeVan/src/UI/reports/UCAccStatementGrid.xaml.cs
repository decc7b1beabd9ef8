/*
 * Statement row control whose expander mirrors the ShowDetailView flag of the AccStatementVM that
 * is the DataContext of the nearest ancestor ListBox. It looks up that view model on load and
 * whenever its own DataContext changes, subscribes to the view model's PropertyChanged event so
 * later flag changes re-sync the expander, and unsubscribes on unload. Enter toggles the expander
 * unless detail view is on. A left click focuses the control and selects its ListBoxItem so that
 * Enter reaches the key handler.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelbeVan.Controls;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using ZendeRix.VM;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCAccStatementGrid.xaml
    /// </summary>
    public partial class UCAccStatementGrid : UserControl
    {
        /// <summary>
        /// Holds the currently subscribed view model so the handler can be removed from the same
        /// instance it was attached to.
        /// </summary>
        private AccStatementVM? _vm;

        public UCAccStatementGrid()
        {
            InitializeComponent();

            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
            DataContextChanged += UserControl_DataContextChanged;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SyncExpanderWithDetailView();
        }

        private void UserControl_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            SyncExpanderWithDetailView();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_vm != null)
            {
                _vm.PropertyChanged -= Vm_PropertyChanged;
                _vm = null;
            }
        }

        private void SyncExpanderWithDetailView()
        {
            var parentListBox = FindAncestor<ListBox>(this);
            // Before the control has a ListBox ancestor, nothing is synced; the Loaded call
            // repeats the lookup once the control is in the tree.
            if (parentListBox?.DataContext is not AccStatementVM vm)
                return;

            // When the view model changes, the old handler is detached first so the previous
            // instance no longer drives this expander.
            if (! ReferenceEquals(_vm, vm))
            {
                if (_vm != null)
                    _vm.PropertyChanged -= Vm_PropertyChanged;

                _vm = vm;
                _vm.PropertyChanged += Vm_PropertyChanged;
            }

            MainExpander.IsExpanded = vm.ShowDetailView;
        }

        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(AccStatementVM.ShowDetailView))
                return;

            if (_vm is not null)
                MainExpander.IsExpanded = _vm.ShowDetailView;
        }


        /// <summary>
        /// Walks up the visual tree starting with the element itself and returns null when no
        /// ancestor of type T exists.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                    return match;

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                var parentListBox = FindAncestor<ListBox>(this);
                // In detail view the expander follows the view model, so Enter is left unhandled
                // and passes on to other handlers.
                if (parentListBox?.DataContext is AccStatementVM vm && vm.ShowDetailView)
                {
                    return;
                }

                MainExpander.IsExpanded = !MainExpander.IsExpanded;
                e.Handled = true;
            }
        }
		
		private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// 1. Give focus to this UserControl so the PreviewKeyDown handler can detect Enter
			this.Focus();

			// 2. Explicitly select the parent ListBoxItem.
			FrameworkElement? parentGrid = this.Parent as FrameworkElement;
			// Starts from the logical parent and then climbs visual parents; the search stops when
			// a parent is not a FrameworkElement.
			while (parentGrid != null && !(parentGrid is ListBoxItem))
			{
				parentGrid = VisualTreeHelper.GetParent(parentGrid) as FrameworkElement;
			}

			if (parentGrid is ListBoxItem listBoxItem)
			{
				listBoxItem.IsSelected = true;
			}
		}
    }
}

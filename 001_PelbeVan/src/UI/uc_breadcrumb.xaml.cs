using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PelbeVan.ViewModel;
using ZendeRix.Models;
using PelbeVan.cs;

namespace PelbeVan.UI
{
    public partial class UC_Breadcrumb : UserControl
    {
        private Window _window;
        private INotifyPropertyChanged _vm;
        private INotifyCollectionChanged _trail;

        // The window height below which the page description beneath the navigation bar
        // is collapsed, so the grids keep their space on small monitor sizes.
        private const double DescriptionMinWindowHeight = 900;

        // Trails longer than this keep only the root crumb and the rightmost crumb visible;
        // the crumbs between them collapse into a hover popup behind a "..." entry.
        private const int MaxVisibleCrumbs = 2;

        // Grace period before the collapsed-trail popup closes after the cursor leaves -
        // lets the cursor travel from the "..." entry up into the popup without it vanishing.
        private readonly DispatcherTimer _closeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };

        public UC_Breadcrumb()
        {
            InitializeComponent();
            DataContext = MainStatic.mainVM;

            // One-shot close: the popup stays open if the cursor has reached either the "..."
            // entry or the popup itself.
            _closeTimer.Tick += (_, _) =>
            {
                _closeTimer.Stop();
                if (!btnCollapsed.IsMouseOver && !bdHidden.IsMouseOver)
                    popHidden.IsOpen = false;
            };

            // Adopt the containing window (loaded + re-hosted) and track its height.
            Loaded += (_, _) =>
            {
                // Loaded fires again when the control is re-hosted, so the old window is unhooked
                // first to avoid double handlers.
                var window = Window.GetWindow(this);
                if (!ReferenceEquals(window, _window))
                {
                    if (_window != null) _window.SizeChanged -= Window_SizeChanged;
                    _window = window;
                    if (_window != null) _window.SizeChanged += Window_SizeChanged;
                }
                // Also refreshes on every load, even when the window and view model are unchanged.
                UpdateDescription();
                AttachVm();
            };

            Unloaded += (_, _) =>
            {
                // Drops every subscription so the shared view model and window hold no handlers
                // into this control; a pending tick is cancelled too.
                if (_window != null) _window.SizeChanged -= Window_SizeChanged;
                _window = null;
                DetachVm();
                _closeTimer.Stop();
                popHidden.IsOpen = false;
            };
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.HeightChanged) UpdateDescription();
        }

        private void UpdateDescription()
        {
            double height = _window?.ActualHeight ?? 0;
            // A height of 0 means no window or not yet measured, and keeps the description
            // visible. For example, 768 collapses it, while 900 shows it.
            bdDescription.Visibility = height > 0 && height < DescriptionMinWindowHeight
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void AttachVm()
        {
            var vm = MainStatic.mainVM;
            if (!ReferenceEquals(vm, _vm))
            {
                if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
                _vm = vm;
                if (_vm != null) _vm.PropertyChanged += Vm_PropertyChanged;
            }

            AttachTrail();
        }

        private void DetachVm()
        {
            if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = null;
            if (_trail != null) _trail.CollectionChanged -= Trail_CollectionChanged;
            _trail = null;
        }

        // BreadcrumbItems is swapped out per navigation owner, so follow its identity.
        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty or null name signals that all properties changed, so the trail is re-read
            // then as well.
            if (e.PropertyName == nameof(PelbeVan.ViewModel.MainVM.BreadcrumbItems)
                || string.IsNullOrEmpty(e.PropertyName))
                AttachTrail();
        }

        private void AttachTrail()
        {
            var crumbs = MainStatic.mainVM?.BreadcrumbItems;
            if (!ReferenceEquals(crumbs, _trail))
            {
                if (_trail != null) _trail.CollectionChanged -= Trail_CollectionChanged;
                _trail = crumbs;
                if (_trail != null) _trail.CollectionChanged += Trail_CollectionChanged;
            }

            RebuildTrail();
        }

        private void Trail_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildTrail();
        }

        private void RebuildTrail()
        {
            // ToList snapshots the crumbs; the item controls get these lists, not the live
            // collection.
            var all = MainStatic.mainVM?.BreadcrumbItems?.ToList() ?? new List<BreadcrumbItem>();

            // Short trail - everything visible, nothing collapsed.
            if (all.Count <= MaxVisibleCrumbs)
            {
                BreadcrumbItemsControl.ItemsSource = all;
                icTail.ItemsSource = null;
                icHidden.ItemsSource = null;
                spCollapsed.Visibility = Visibility.Collapsed;
                // Closing on every rebuild keeps the popup from showing an outdated list.
                popHidden.IsOpen = false;
            }
            else
            {
                // Root crumb stays before the "..."; the rightmost crumb renders after it;
                // what lies between collapses into the hover popup.
                BreadcrumbItemsControl.ItemsSource = new List<BreadcrumbItem> { all[0] };
                // Example: with 5 crumbs, index 0 is shown, GetRange(1, 3) fills the popup with
                // indexes 1 to 3, and index 4 follows. With 3 crumbs, the popup holds one.
                icHidden.ItemsSource = all.GetRange(1, all.Count - 2);
                icTail.ItemsSource = new List<BreadcrumbItem> { all[^1] };
                spCollapsed.Visibility = Visibility.Visible;
                popHidden.IsOpen = false;
            }
        }

        private void Collapsed_MouseEnter(object sender, MouseEventArgs e)
        {
            _closeTimer.Stop();
            // The hidden list is null on short trails, so the popup opens only when crumbs are
            // collapsed.
            if (icHidden.ItemsSource != null) popHidden.IsOpen = true;
        }

        private void Collapsed_MouseLeave(object sender, MouseEventArgs e)
        {
            // Stop then Start restarts the full 250 ms wait on each leave.
            _closeTimer.Stop();
            _closeTimer.Start();
        }

        private void BtnCollapsed_Click(object sender, RoutedEventArgs e)
        {
            _closeTimer.Stop();
            if (icHidden.ItemsSource != null) popHidden.IsOpen = true;
        }

        private void HiddenCrumb_Click(object sender, RoutedEventArgs e)
        {
            _closeTimer.Stop();
            // The popup closes even when the tag is not a crumb or the command refuses it.
            popHidden.IsOpen = false;
            if ((sender as FrameworkElement)?.Tag is BreadcrumbItem crumb
                && MainStatic.mainVM?.NavigateToBreadcrumb is { } navigate
                && navigate.CanExecute(crumb))
                navigate.Execute(crumb);
        }
    }
}

/*
 * Dashboard panel bound to SettingsModel._PelbevanSet that shows a strip of unattended e-commerce
 * orders and a sliding carousel. The strip follows the shared EcomUnattendedHelper.Unattended
 * collection: change events update the count and visibility, and an order's button hands that
 * order to the invoice service. The carousel creates one dot per visible child of
 * EcomCarouselTrack. A five-second timer or a dot click slides the track by a fixed item width.
 * Subscriptions and the timer follow Loaded and Unloaded, so a control taken out of the tree stops
 * reacting.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZendeRix.Constants;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UC_Ecommerce.xaml
    /// </summary>
    public partial class UC_Ecommerce : UserControl
    {
        public UC_Ecommerce()
        {
            InitializeComponent();
            this.DataContext = SettingsModel._PelbevanSet;
            CarouselDots.ItemsSource = _dots;
            _autoScrollTimer.Interval = TimeSpan.FromSeconds(5);
            _autoScrollTimer.Tick += AutoScrollTimer_Tick;

            UnattendedList.ItemsSource = EcomUnattendedHelper.Unattended;
            EcomUnattendedHelper.Unattended.CollectionChanged += Unattended_CollectionChanged;
            UpdateUnattendedStrip();

            Loaded += (_, _) =>
            {
                // Removing before adding keeps exactly one subscription, both on the first Loaded
                // after the constructor subscribed and on a reload after Unloaded removed it.
                EcomUnattendedHelper.Unattended.CollectionChanged -= Unattended_CollectionChanged;
                EcomUnattendedHelper.Unattended.CollectionChanged += Unattended_CollectionChanged;
                UpdateUnattendedStrip();
                // Deferred to Loaded priority so the track's children and their visibility are in
                // place before they are counted for dots.
                Dispatcher.BeginInvoke(
                    new Action(InitializeCarousel),
                    DispatcherPriority.Loaded);
            };
            SizeChanged += (_, _) =>
            {
                UpdateCarouselNavState();
            };
            Unloaded += (_, _) =>
            {
                // Unsubscribing from the static collection stops it from calling into, and holding
                // a reference to, a control that has left the tree.
                _autoScrollTimer.Stop();
                EcomUnattendedHelper.Unattended.CollectionChanged -= Unattended_CollectionChanged;
            };
        }

        private void Unattended_CollectionChanged(object? sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Runs the update on the control's dispatcher thread, so changes raised on another
            // thread can still touch the strip's elements.
            Dispatcher.Invoke(UpdateUnattendedStrip);
        }

        private void UpdateUnattendedStrip()
        {
            int count = EcomUnattendedHelper.Unattended.Count;
            EcomUnattendedStrip.Visibility = count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            EcomUnattendedCount.Text = count.ToString();
        }

        private void UnattendedAdd_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the order from the list's item template; clicks with any
            // other data context are ignored.
            if (sender is FrameworkElement btn &&
                btn.DataContext is EcomUnattendedHelper.UnattendedOrder order)
            {
                PelbeVanInvoiceHelper2.GetService().AddEcomUnattended(order);
            }
        }

        // carousel code

        public class CarouselDotViewModel : INotifyPropertyChanged
        {
            private bool _isActive;
            public bool IsActive
            {
                get => _isActive;
                set { _isActive = value; OnPropertyChanged(nameof(IsActive)); }
            }
            public int Index { get; set; }
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged(string name)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private int _currentIndex = 0;
        private readonly ObservableCollection<CarouselDotViewModel> _dots = new();
        private readonly DispatcherTimer _autoScrollTimer = new();
        /// <summary>
        /// Width of one carousel step in WPF units; the track offset is the current index times
        /// this value.
        /// </summary>
        private const double ItemWidth = 252.0;

        private void InitializeCarousel()
        {
            UpdateDots();
            UpdateCarouselNavState();
            _autoScrollTimer.Start();
        }

        private void AutoScrollTimer_Tick(object? sender, EventArgs e)
        {
            int visibleCount = GetVisibleCount();
            if (visibleCount <= 1)
                return;

            _currentIndex++;
            // Wraps around: with 3 visible items the index goes 0, 1, 2 and then back to 0.
            if (_currentIndex >= visibleCount)
                _currentIndex = 0;

            AnimateCarousel();
        }

        private int GetVisibleCount()
        {
            int count = 0;
            if (EcomCarouselTrack == null) return 0;

            foreach (var child in EcomCarouselTrack.Children)
            {
                // Only children with Visibility.Visible count, and Hidden or Collapsed ones are
                // skipped, so the dots and the wrap-around match what is shown.
                if (child is FrameworkElement fe && fe.Visibility == Visibility.Visible)
                    count++;
            }
            return count;
        }

        private void UpdateDots()
        {
            int visibleCount = GetVisibleCount();

            _dots.Clear();
            for (int i = 0; i < visibleCount; i++)
            {
                _dots.Add(new CarouselDotViewModel
                {
                    IsActive = i == _currentIndex,
                    Index = i
                });
            }
        }

        private void UpdateCarouselNavState()
        {
            if (EcomCarouselTrack == null) return;

            int visibleCount = GetVisibleCount();

            // Dots are hidden when one or fewer items are visible, since there is nothing to
            // choose between.
            if (CarouselDots != null)
                CarouselDots.Visibility = visibleCount > 1
                    ? Visibility.Visible : Visibility.Collapsed;

            for (int i = 0; i < _dots.Count; i++)
                _dots[i].IsActive = i == _currentIndex;
        }

        private void Dot_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is CarouselDotViewModel dot)
            {
                _currentIndex = dot.Index;
                ManualNavigate();
            }
        }

        private void ManualNavigate()
        {
            // Restarting the timer makes the next automatic step come a full five seconds after
            // the click.
            _autoScrollTimer.Stop();
            AnimateCarousel();
            _autoScrollTimer.Start();
        }

        private void AnimateCarousel()
        {
            // For example, index 2 gives 2 × 252 = 504, so the track slides 504 units to the left.
            double targetX = -(_currentIndex * ItemWidth);

            // With only To set, the animation starts from the current animated position, so a step
            // taken mid-slide continues smoothly.
            var animation = new DoubleAnimation
            {
                To = targetX,
                Duration = TimeSpan.FromMilliseconds(500),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            TrackTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animation);

            UpdateCarouselNavState();
        }
    }
}

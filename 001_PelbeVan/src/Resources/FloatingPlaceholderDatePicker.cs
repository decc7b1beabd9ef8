/*
 * Draws a placeholder label over a WPF DatePicker as an adorner, and animates the label up and
 * smaller when the picker has focus, an open calendar, a selected date or typed text. Setting
 * UsePlaceholderAsFloatingHint to true subscribes lifecycle events. Loading then creates the
 * adorner in the picker's AdornerLayer, stores it in the private Adorner attached property and
 * subscribes the state events. Every event funnels into Update, which reads the picker state and
 * tells the adorner its text and whether it floats. Unloading or clearing the flag unsubscribes
 * and removes the adorner; a hidden ancestor removes or collapses it.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PelbeVan.Resources
{
    /// <summary>
    /// Keeps no per-picker state in fields: all of it lives in the attached Adorner value, so the
    /// same static handler delegates can be added and removed on any number of pickers.
    /// </summary>
    public static class FloatingPlaceholderDatePicker
    {
        /// <summary>
        /// Setting this is what subscribes or unsubscribes the picker's events through
        /// OnUseChanged; with the default false nothing is hooked.
        /// </summary>
        public static readonly DependencyProperty UsePlaceholderAsFloatingHintProperty =
            DependencyProperty.RegisterAttached(
                "UsePlaceholderAsFloatingHint",
                typeof(bool),
                typeof(FloatingPlaceholderDatePicker),
                new PropertyMetadata(false, OnUseChanged));

        /// <summary>
        /// A null, empty or whitespace value makes Update collapse the adorner instead of removing
        /// it.
        /// </summary>
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.RegisterAttached(
                "PlaceholderText",
                typeof(string),
                typeof(FloatingPlaceholderDatePicker),
                new PropertyMetadata(null, OnPlaceholderChanged));

        /// <summary>
        /// Whether this slot holds an adorner decides whether EnsureAdornerAttached builds a new
        /// one and subscribes state events, or only re-adds the existing one to the layer.
        /// </summary>
        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached(
                "Adorner",
                typeof(FloatingPlaceholderDatePickerAdorner),
                typeof(FloatingPlaceholderDatePicker));

        public static void SetUsePlaceholderAsFloatingHint(DependencyObject obj, bool value) => obj.SetValue(UsePlaceholderAsFloatingHintProperty, value);
        public static bool GetUsePlaceholderAsFloatingHint(DependencyObject obj) => (bool)obj.GetValue(UsePlaceholderAsFloatingHintProperty);

        public static void SetPlaceholderText(DependencyObject obj, string? value) => obj.SetValue(PlaceholderTextProperty, value);
        public static string? GetPlaceholderText(DependencyObject obj) => (string?)obj.GetValue(PlaceholderTextProperty);

        /// <summary>
        /// On a loaded picker this attaches an adorner even if the flag was never set; on an
        /// unloaded picker Update finds no adorner and returns.
        /// </summary>
        private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DatePicker dp) return;
            if (dp.IsLoaded) EnsureAdornerAttached(dp);
            Update(dp);
        }

        private static void OnUseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DatePicker dp) return;

            if ((bool)e.NewValue)
            {
                dp.Loaded += OnLoaded;
                dp.Unloaded += OnUnloaded;
                dp.IsVisibleChanged += OnIsVisibleChanged;
                dp.SizeChanged += OnSizeChanged;
                dp.IsEnabledChanged += OnEnabledChanged;
                HookNearestAncestorVisibility(dp, hook: true);
                // A picker that is already loaded gets no further Loaded event, so set it up now.
                if (dp.IsLoaded) OnLoaded(dp, new RoutedEventArgs());
            }
            else
            {
                // Removes every handler that OnLoaded and EnsureAdornerAttached may have added,
                // then the adorner; removing a handler that was never added does nothing, so the
                // order is free.
                dp.Loaded -= OnLoaded;
                dp.Unloaded -= OnUnloaded;
                dp.IsVisibleChanged -= OnIsVisibleChanged;
                dp.SizeChanged -= OnSizeChanged;
                dp.LayoutUpdated -= OnLayoutUpdated;
                dp.IsEnabledChanged -= OnEnabledChanged;
                dp.SelectedDateChanged -= OnStateChanged;
                dp.GotKeyboardFocus -= OnStateChanged;
                dp.LostKeyboardFocus -= OnStateChanged;
                dp.CalendarOpened -= OnStateChanged;
                dp.CalendarClosed -= OnStateChanged;
                var tb = GetPartTextBox(dp);
                if (tb is not null)
                    tb.TextChanged -= EditableTextChangedRelay;
                HookNearestAncestorVisibility(dp, hook: false);
                Detach(dp);
            }
        }

        /// <summary>
        /// Each handler is removed before it is added, so OnUseChanged followed by Loaded, or a
        /// second Loaded after Unloaded, still leaves one subscription per event.
        /// </summary>
        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var dp = (DatePicker)sender;
            dp.IsVisibleChanged -= OnIsVisibleChanged;
            dp.IsVisibleChanged += OnIsVisibleChanged;
            dp.SizeChanged -= OnSizeChanged;
            dp.SizeChanged += OnSizeChanged;
            dp.IsEnabledChanged -= OnEnabledChanged;
            dp.IsEnabledChanged += OnEnabledChanged;
            HookNearestAncestorVisibility(dp, hook: true);
            EnsureAdornerAttached(dp);
            // Queued at Loaded priority, below Render, so the final Update runs after pending
            // layout work, when the text box text and the actual size are set.
            dp.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => Update(dp)));
        }

        /// <summary>
        /// Loaded and Unloaded stay subscribed, so a picker that is loaded again sets itself up
        /// again.
        /// </summary>
        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var dp = (DatePicker)sender;

            // 移除事件
            dp.SelectedDateChanged -= OnStateChanged;
            dp.GotKeyboardFocus -= OnStateChanged;
            dp.LostKeyboardFocus -= OnStateChanged;
            dp.CalendarOpened -= OnStateChanged;
            dp.CalendarClosed -= OnStateChanged;
            dp.IsVisibleChanged -= OnIsVisibleChanged;
            dp.SizeChanged -= OnSizeChanged;
            dp.LayoutUpdated -= OnLayoutUpdated;
            dp.IsEnabledChanged -= OnEnabledChanged;

            HookNearestAncestorVisibility(dp, hook: false);

            var tb = GetPartTextBox(dp);
            if (tb is not null)
                tb.TextChanged -= EditableTextChangedRelay;

            Detach(dp);
        }

        private static void OnIsVisibleChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            if (s is not DatePicker dp) return;
            EnsureAdornerAttached(dp);
            Update(dp);
        }

        /// <summary>
        /// InvalidateArrange makes the adorner run ArrangeOverride at the new size, so the label
        /// area and the layout clip follow the picker.
        /// </summary>
        private static void OnSizeChanged(object s, SizeChangedEventArgs e)
        {
            if (s is not DatePicker dp) return;
            EnsureAdornerAttached(dp);
            if (dp.GetValue(AdornerProperty) is FloatingPlaceholderDatePickerAdorner ad)
                ad.InvalidateArrange();
            Update(dp);
        }

        // 兼容保留，当前不用
        private static void OnLayoutUpdated(object? s, EventArgs e)
        {
            if (s is DatePicker dp) EnsureAdornerAttached(dp);
        }

        private static void OnEnabledChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            if (s is DatePicker dp) Update(dp);
        }

        private static void OnStateChanged(object s, RoutedEventArgs e)
        {
            if (s is DatePicker dp) Update(dp);
        }

        /// <summary>
        /// The sender is the template's text box; walking visual parents up to the owning
        /// DatePicker lets one static handler serve every picker, and if no picker is found nothing
        /// happens.
        /// </summary>
        private static void EditableTextChangedRelay(object? sender, TextChangedEventArgs e)
        {
            if (sender is not DependencyObject d) return;
            DependencyObject? p = d;
            while (p != null && p is not DatePicker) p = VisualTreeHelper.GetParent(p);
            if (p is DatePicker dp) Update(dp);
        }

        // ----------------- Adorner 部分 -----------------

        private static void EnsureAdornerAttached(DatePicker? dp)
        {
            // Safe to call repeatedly: it creates the adorner once and afterwards only makes sure
            // it is still in the layer, ending with an Update.
            if (dp == null || !dp.IsLoaded) return;

            // With a hidden ancestor the adorner is removed and the slot cleared, so the next call
            // made while visible builds a fresh one and subscribes again.
            if (!AreAncestorsVisible(dp))
            {
                if (dp.GetValue(AdornerProperty) is FloatingPlaceholderDatePickerAdorner ie)
                {
                    var ialIn = AdornerLayer.GetAdornerLayer(dp);
                    if (ialIn != null)
                    {
                        try { ialIn.Remove(ie); } catch { }
                    }
                    dp.ClearValue(AdornerProperty);
                }
                return;
            }

            // A visible picker with zero size has not been laid out yet, so the work is handed to
            // FloatingPlaceholderRetry.Schedule; a hidden picker waits for OnIsVisibleChanged
            // instead.
            if (!dp.IsVisible || dp.ActualWidth <= 0 || dp.ActualHeight <= 0)
            {
                if (dp.IsVisible && dp.IsLoaded)
                    FloatingPlaceholderRetry.Schedule(dp, () => { EnsureAdornerAttached(dp); Update(dp); });
                return;
            }

            var al = AdornerLayer.GetAdornerLayer(dp);
            // No decorator above the picker supplies a layer yet, so attaching is handed to
            // FloatingPlaceholderRetry.Schedule.
            if (al == null)
            {
                FloatingPlaceholderRetry.Schedule(dp, () => EnsureAdornerAttached(dp));
                return;
            }

            var ad = (FloatingPlaceholderDatePickerAdorner?)dp.GetValue(AdornerProperty);
            if (ad == null)
            {
                ad = new FloatingPlaceholderDatePickerAdorner(dp);
                try { al.Add(ad); } catch { /* ignore duplicate add */ }
                dp.SetValue(AdornerProperty, ad);

                // Remove-then-add keeps one subscription per event when the adorner is created
                // again after a Detach.
                dp.SelectedDateChanged -= OnStateChanged;
                dp.GotKeyboardFocus -= OnStateChanged;
                dp.LostKeyboardFocus -= OnStateChanged;
                dp.CalendarOpened -= OnStateChanged;
                dp.CalendarClosed -= OnStateChanged;

                dp.SelectedDateChanged += OnStateChanged;
                dp.GotKeyboardFocus += OnStateChanged;
                dp.LostKeyboardFocus += OnStateChanged;
                dp.CalendarOpened += OnStateChanged;
                dp.CalendarClosed += OnStateChanged;

                var tb = GetPartTextBox(dp);
                if (tb is not null)
                {
                    tb.TextChanged -= EditableTextChangedRelay;
                    tb.TextChanged += EditableTextChangedRelay;

                    // If the template's text box type has a writable PlaceholderText property, it
                    // is set to empty so only the adorner's label shows as a placeholder.
                    try
                    {
                        var p = tb.GetType().GetProperty("PlaceholderText");
                        if (p is not null && p.CanWrite) p.SetValue(tb, string.Empty);
                    }
                    catch { }
                }
            }
            else
            {
                // The stored adorner may no longer be in this layer; GetAdorners returns null when
                // the picker has none, which counts as absent.
                if (!(al.GetAdorners(dp)?.Contains(ad) ?? false))
                {
                    try { al.Add(ad); } catch { /* ignore duplicate add */ }
                }
            }

            Update(dp);
        }

        private static void Detach(DatePicker dp)
        {
            // The slot is cleared even when no layer can be found, so the next attach starts from
            // scratch.
            var al = AdornerLayer.GetAdornerLayer(dp);
            if (dp.GetValue(AdornerProperty) is FloatingPlaceholderDatePickerAdorner ad)
            {
                if (al != null)
                {
                    try { al.Remove(ad); } catch { }
                }
                dp.ClearValue(AdornerProperty);
            }
        }

        /// <summary>
        /// Example: no date, empty text, no focus gives floating false, so the label sits at offset
        /// 0, size 12, opacity 0.7; typing "1" makes hasInput true, so it moves to offset -6, size
        /// 10, opacity 0.9.
        /// </summary>
        private static void Update(DatePicker? dp)
        {
            var ad = dp?.GetValue(AdornerProperty) as FloatingPlaceholderDatePickerAdorner;
            if (ad == null)
            {
                // A loaded picker without an adorner gets one attached here; if that still fails
                // (hidden, unsized or no layer) Update stops.
                if (dp is { IsLoaded: true })
                {
                    EnsureAdornerAttached(dp);
                    ad = dp.GetValue(AdornerProperty) as FloatingPlaceholderDatePickerAdorner;
                    if (ad == null) return;
                }
                else
                {
                    return;
                }
            }

            // A hidden ancestor only collapses the adorner here; removing it is left to
            // EnsureAdornerAttached.
            if (!AreAncestorsVisible(dp!))
            {
                ad.Visibility = Visibility.Collapsed;
                return;
            }

            var text = GetPlaceholderText(dp!);
            if (string.IsNullOrWhiteSpace(text))
            {
                ad.Visibility = Visibility.Collapsed;
                return;
            }

            bool hasDate = dp!.SelectedDate.HasValue;
            // An open calendar popup counts as focus, so the label stays up while a date is being
            // picked.
            bool focused = dp.IsKeyboardFocusWithin || IsPopupOpen(dp);

            bool hasInput = false;
            var tb = GetPartTextBox(dp);
            if (tb is not null)
            {
                hasInput = !string.IsNullOrEmpty(tb.Text);
                // Applied on every update, so the text box foreground keeps the same theme
                // resource as the label.
                tb.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");

                try
                {
                    // Clears a non-empty PlaceholderText again in case it was set after the
                    // adorner was attached.
                    var p = tb.GetType().GetProperty("PlaceholderText");
                    if (p is not null && p.CanWrite && !string.IsNullOrEmpty(p.GetValue(tb) as string))
                        p.SetValue(tb, string.Empty);
                }
                catch { }
            }

            // 将“输入页/选中日期/焦点”视为浮动，避免布局上浮导致闪烁
            bool floating = focused || hasDate || hasInput;

            ad.Visibility = Visibility.Visible;
            ad.SetText(text!);
            ad.SetFloating(floating);
        }

        private static TextBox? GetPartTextBox(DatePicker dp)
        {
            // ApplyTemplate makes sure the template parts exist before FindName; the result is
            // null when the template has no TextBox named PART_TextBox.
            dp.ApplyTemplate();
            return dp.Template?.FindName("PART_TextBox", dp) as TextBox;
        }

        private static bool IsPopupOpen(DatePicker dp)
        {
            dp.ApplyTemplate();
            var popup = dp.Template?.FindName("PART_Popup", dp) as Popup;
            return popup?.IsOpen == true;
        }

        // ---- helpers ----

        private static bool AreAncestorsVisible(DependencyObject d)
        {
            // Checks the Visibility property, not IsVisible, from the element itself upward, and
            // uses the logical Parent where the visual chain ends; it returns false at the first
            // UIElement that is Hidden or Collapsed.
            DependencyObject? cur = d;
            while (cur != null)
            {
                if (cur is UIElement ue && ue.Visibility != Visibility.Visible)
                    return false;

                DependencyObject? next = null;
                try { next = VisualTreeHelper.GetParent(cur); }
                catch { next = null; }

                if (next is null && cur is FrameworkElement fe)
                    next = fe.Parent;

                cur = next;
            }
            return true;
        }

        private static void HookNearestAncestorVisibility(DatePicker dp, bool hook)
        {
            try
            {
                // Only the nearest parent is hooked: the visual parent, or the logical one if
                // there is none.
                var parent = (DependencyObject?)VisualTreeHelper.GetParent(dp) ?? (dp as FrameworkElement)?.Parent;
                if (parent is UIElement ue)
                {
                    if (hook)
                    {
                        ue.IsVisibleChanged -= Ancestor_IsVisibleChanged;
                        ue.IsVisibleChanged += Ancestor_IsVisibleChanged;
                    }
                    else
                    {
                        ue.IsVisibleChanged -= Ancestor_IsVisibleChanged;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Refreshes every DatePicker found anywhere below the parent whose visibility changed,
        /// searching the whole subtree.
        /// </summary>
        private static void Ancestor_IsVisibleChanged(object? s, DependencyPropertyChangedEventArgs e)
        {
            void Walk(DependencyObject node)
            {
                int count = VisualTreeHelper.GetChildrenCount(node);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(node, i);
                    if (child is DatePicker dp)
                    {
                        EnsureAdornerAttached(dp);
                        Update(dp);
                    }
                    Walk(child);
                }
            }
            if (s is DependencyObject root) Walk(root);
        }
    }

    // ---- Adorner ----

    public sealed class FloatingPlaceholderDatePickerAdorner : Adorner
    {
        /// <summary>
        /// Shared duration of all six animations.
        /// </summary>
        private static readonly Duration T = TimeSpan.FromMilliseconds(120);

        private readonly VisualCollection _visuals;
        private readonly TextBlock _label;
        private readonly TranslateTransform _y;

        /// <summary>
        /// Up and down targets for the Y offset (-6/0), the font size (10/12) and the opacity
        /// (0.9/0.7); with no From set, each starts at the current animated value, so reversing
        /// halfway stays smooth.
        /// </summary>
        private readonly DoubleAnimation _yUp, _yDown, _fsUp, _fsDown, _opUp, _opDown;

        public FloatingPlaceholderDatePickerAdorner(DatePicker owner) : base(owner)
        {
            _y = new TranslateTransform(0, 0);

            _yUp = new DoubleAnimation(-6, T) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            _yDown = new DoubleAnimation(0, T) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };

            _fsUp = new DoubleAnimation(10, T);
            _fsDown = new DoubleAnimation(12, T);

            _opUp = new DoubleAnimation(0.9, T);
            _opDown = new DoubleAnimation(0.7, T);

            // The margin places the label inside the picker's text area, and turning off hit
            // testing lets clicks pass through to the picker.
            _label = new TextBlock
            {
                Margin = new Thickness(8, 10, 0, 0),
                Opacity = 0.7,
                FontSize = 12,
                IsHitTestVisible = false,
                RenderTransform = _y,
                Visibility = Visibility.Visible,
                VerticalAlignment = VerticalAlignment.Top
            };
            _label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

            // The VisualCollection makes the label a visual child, which VisualChildrenCount and
            // GetVisualChild expose to WPF.
            _visuals = new VisualCollection(this) { _label };

            owner.SizeChanged += (_, __) => InvalidateArrange();
        }

        public void SetText(string text)
        {
            _label.Text = text ?? string.Empty;
            _label.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // Label 自己保留主题色，不再覆写前景色
        public void SetForeground(Brush brush) { /* 忽略外部传入，统一用资源色 */ }

        /// <summary>
        /// BeginAnimation replaces any running animation on the same property, so a quick focus-in
        /// and focus-out simply retargets.
        /// </summary>
        public void SetFloating(bool floating)
        {
            _y.BeginAnimation(TranslateTransform.YProperty, floating ? _yUp : _yDown);
            _label.BeginAnimation(TextBlock.FontSizeProperty, floating ? _fsUp : _fsDown);
            _label.BeginAnimation(OpacityProperty, floating ? _opUp : _opDown);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The label gets the whole adorned area; its margin and top alignment position the
            // text inside it.
            _label.Arrange(new Rect(new Point(0, 0), finalSize));
            return finalSize;
        }

        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            // Clips to the adorner's own bounds, so the raised label never draws outside the
            // picker.
            return new RectangleGeometry(new Rect(0, 0, layoutSlotSize.Width, layoutSlotSize.Height));
        }

        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];
    }
}

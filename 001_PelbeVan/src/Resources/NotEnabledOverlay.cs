/*
 * Shows a translucent, click-through label adorner over any element whose attached Key is reported
 * as not enabled, and removes it otherwise. Setting a key hooks the element's Loaded, Unloaded and
 * IsVisibleChanged events and records the element in a weak-reference list. On first use it also
 * subscribes once to the usable set's PropertyChanged, so every live tracked element is
 * re-evaluated when that set changes. Update decides whether to show or hide from load state,
 * visibility, a non-blank key and the access check, while Remove strips only this class's own
 * adorners from the element's adorner layer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using ZendeRix.Models;

namespace PelbeVan.Resources
{
    /// <summary>
    /// Attached property that overlays a translucent red label reading
    /// "Not enabled for your account. Contact PelbeVan to add it." when the
    /// element's key is reported as not enabled by
    /// <see cref="IntegrationAccess.IsShownNotEnabled"/>.
    /// This class is for whole-section gating.
    /// </summary>
    public static class NotEnabledOverlay
    {
        /// <summary>
        /// The default is null, so an element with no key never shows the overlay; the callback
        /// runs each time the value changes.
        /// </summary>
        public static readonly DependencyProperty KeyProperty =
            DependencyProperty.RegisterAttached(
                "Key", typeof(string), typeof(NotEnabledOverlay),
                new PropertyMetadata(null, OnKeyChanged));

        // Weak references to currently-tracked elements so we can
        // invalidate all overlays at once when the user's usable set
        // changes. Collected elements are skipped on refresh; dead entries
        // are dropped whenever a key is assigned.
        private static readonly System.Collections.Generic.List<System.WeakReference<FrameworkElement>> _tracked = new();
        private static bool _subscribed;

        public static void SetKey(DependencyObject element, string value) =>
            element.SetValue(KeyProperty, value);
        public static string GetKey(DependencyObject element) =>
            (string)element.GetValue(KeyProperty);

        private static void OnKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe) return;
            // Detaching before attaching keeps exactly one copy of each handler even when the key
            // is changed several times on the same element; removing a handler that was never
            // attached does nothing.
            fe.Loaded -= OnLoaded;
            fe.Unloaded -= OnUnloaded;
            fe.IsVisibleChanged -= OnIsVisibleChanged;
            fe.Loaded += OnLoaded;
            fe.Unloaded += OnUnloaded;
            fe.IsVisibleChanged += OnIsVisibleChanged;

            lock (_tracked)
            {
                // Drops both collected entries and any earlier entry for this same element, so
                // reassigning a key leaves one entry per live element.
                _tracked.RemoveAll(w => !w.TryGetTarget(out var el) || ReferenceEquals(el, fe));
                _tracked.Add(new System.WeakReference<FrameworkElement>(fe));

                // The flag is read and set inside the lock, so only one subscription is made no
                // matter how many elements receive keys.
                if (!_subscribed)
                {
                    IntegrationAccess.Usable.PropertyChanged += (_, _) => RefreshAll();
                    _subscribed = true;
                }
            }
            // An already-loaded element won't raise Loaded again, so it is evaluated now;
            // otherwise OnLoaded does it.
            if (fe.IsLoaded) Update(fe);
        }

        private static void OnLoaded(object sender, RoutedEventArgs e) => Update((FrameworkElement)sender);
        /// <summary>
        /// Unloading removes the adorner but keeps the element tracked and its handlers attached,
        /// so a later Loaded adds it back.
        /// </summary>
        private static void OnUnloaded(object sender, RoutedEventArgs e) => Remove((FrameworkElement)sender);
        private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) =>
            Update((FrameworkElement)sender);

        private static void RefreshAll()
        {
            System.Collections.Generic.List<FrameworkElement> snapshot;
            lock (_tracked)
            {
                // Live targets are copied under the lock so that Update runs without holding it.
                snapshot = _tracked
                    .Select(w => w.TryGetTarget(out var el) ? el : null)
                    .OfType<FrameworkElement>()
                    .ToList();
            }
            foreach (var fe in snapshot)
            {
                // PropertyChanged may arrive on any thread, so elements owned by another
                // dispatcher are updated asynchronously on that dispatcher.
                if (fe.Dispatcher.CheckAccess()) Update(fe);
                else fe.Dispatcher.BeginInvoke(new System.Action(() => Update(fe)));
            }
        }

        private static void Update(FrameworkElement fe)
        {
            var key = GetKey(fe);
            // Any false condition hides the label; for example, a hidden element with a
            // not-enabled key gets no overlay until IsVisibleChanged reports it visible.
            bool shouldShow = fe.IsLoaded
                              && fe.IsVisible
                              && !string.IsNullOrWhiteSpace(key)
                              && IntegrationAccess.IsShownNotEnabled(key);

            if (!shouldShow)
            {
                Remove(fe);
                return;
            }

            var layer = AdornerLayer.GetAdornerLayer(fe);
            // With no adorner layer above the element nothing is shown; a later Loaded or
            // visibility change retries.
            if (layer is null) return;
            var existing = layer.GetAdorners(fe);
            // Stops a second label from stacking up on repeated Loaded, visibility or refresh
            // calls.
            if (existing is not null && existing.OfType<LabelAdorner>().Any()) return;
            layer.Add(new LabelAdorner(fe));
        }

        private static void Remove(FrameworkElement fe)
        {
            var layer = AdornerLayer.GetAdornerLayer(fe);
            if (layer is null) return;
            var existing = layer.GetAdorners(fe);
            if (existing is null) return;
            // Only LabelAdorner instances are removed; other adorners on the same element stay.
            foreach (var a in existing.OfType<LabelAdorner>().ToList())
                layer.Remove(a);
        }

        private sealed class LabelAdorner : Adorner
        {
            /// <summary>
            /// A frozen brush is read-only and can be shared by every adorner instance, including
            /// across threads.
            /// </summary>
            static Brush Freeze(Brush b) { b.Freeze(); return b; }
            private static readonly Brush Fill = Freeze(new SolidColorBrush(
                Color.FromRgb(0xC4, 0x26, 0x44)));

            public LabelAdorner(UIElement adorned) : base(adorned)
            {
                // Turning off hit testing lets clicks reach the element underneath; the 0.25
                // opacity applies to the whole chip, text included.
                IsHitTestVisible = false;
                Opacity = 0.25;
            }

            protected override void OnRender(DrawingContext dc)
            {
                var text = new FormattedText(
                    "Not enabled for your account. Contact PelbeVan to add it.",
                    System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    12,
                    Brushes.White,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);

                var size = AdornedElement.RenderSize;
                // Keep the chip inside the adorned element so the rounded
                // ends don't clip against its left/right edge.
                var maxTextWidth = Math.Max(0, size.Width - 2 * 12 - 2 * 12);
                // Setting MaxTextWidth wraps the text onto more lines, so its Height grows and the
                // chip becomes taller.
                if (text.Width > maxTextWidth) text.MaxTextWidth = maxTextWidth;
                const double hPadding = 12, vPadding = 6;
                var w = text.Width + 2 * hPadding;
                var h = text.Height + 2 * vPadding;
                // Centers the chip while keeping it at least 12 from the left and 0 from the top;
                // for example, a width of 300 and a chip width of 200 give x = 50.
                var rect = new Rect(
                    Math.Max(12, (size.Width - w) / 2),
                    Math.Max(0, (size.Height - h) / 2),
                    w, h);

                // A corner radius of half the height gives a single-line chip fully rounded ends.
                dc.DrawRoundedRectangle(Fill, null, rect, h / 2, h / 2);
                dc.DrawText(text, new Point(rect.X + hPadding, rect.Y + vPadding));
            }
        }
    }
}

/*
 * Shows a control's placeholder text as a label in the adorner layer over any Control that opts in
 * through UsePlaceholderAsFloatingHint, and animates the label between a resting and a raised
 * position. Setting the property hooks lifecycle, size, visibility and enablement events. Loaded
 * then creates the FloatingPlaceholderNumberBoxAdorner, stores it in a private attached property,
 * and ties focus and any ValueChanged event to Update. Update reads PlaceholderText and Value by
 * reflection, so the target type needs no compile-time contract. When the adorner layer is not
 * available yet, FloatingPlaceholderRetry queues one more attempt on the dispatcher.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PelbeVan.Resources
{
    public static class FloatingPlaceholderNumberBox
    {
        /// <summary>
        /// Opt-in switch. The change callback does all the hooking and unhooking, so setting it
        /// back to false also removes the adorner.
        /// </summary>
        public static readonly DependencyProperty UsePlaceholderAsFloatingHintProperty =
            DependencyProperty.RegisterAttached(
                "UsePlaceholderAsFloatingHint",
                typeof(bool),
                typeof(FloatingPlaceholderNumberBox),
                new PropertyMetadata(false, OnChanged));

        /// <summary>
        /// Per-control storage so every handler finds the same adorner instance. It is null until
        /// EnsureAdornerAttached succeeds, and it is cleared again by Detach or when an ancestor is
        /// hidden.
        /// </summary>
        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached("Adorner",
                typeof(FloatingPlaceholderNumberBoxAdorner),
                typeof(FloatingPlaceholderNumberBox),
                new PropertyMetadata(null));

        public static void SetUsePlaceholderAsFloatingHint(DependencyObject obj, bool value) => obj.SetValue(UsePlaceholderAsFloatingHintProperty, value);
        public static bool GetUsePlaceholderAsFloatingHint(DependencyObject obj) => (bool)obj.GetValue(UsePlaceholderAsFloatingHintProperty);

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only Control instances are handled; on any other element the value is stored but has
            // no effect.
            if (d is not System.Windows.Controls.Control c) return;

            if ((bool)e.NewValue)
            {
                // The same handlers are re-added in OnLoaded with remove-then-add, so subscribing
                // here as well leaves a single handler of each kind.
                c.Loaded += OnLoaded;
                c.Unloaded += OnUnloaded;
                c.IsVisibleChanged += OnIsVisibleChanged;
                c.SizeChanged += OnSizeChanged;
                c.IsEnabledChanged += OnEnabledChanged;
                HookNearestAncestorVisibility(c, true);
            }
            else
            {
                c.Loaded -= OnLoaded;
                c.Unloaded -= OnUnloaded;
                c.IsVisibleChanged -= OnIsVisibleChanged;
                c.SizeChanged -= OnSizeChanged;
                c.LayoutUpdated -= OnLayoutUpdated;
                c.IsEnabledChanged -= OnEnabledChanged;
                HookNearestAncestorVisibility(c, false);
                // Turning the feature off removes the label immediately instead of waiting for
                // Unloaded.
                Detach(c);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Control c)
            {
                // Each subscription is removed before it is added, so repeated Loaded events leave
                // exactly one handler attached.
                c.IsVisibleChanged -= OnIsVisibleChanged;
                c.IsVisibleChanged += OnIsVisibleChanged;
                c.SizeChanged -= OnSizeChanged;
                c.SizeChanged += OnSizeChanged;
                c.IsEnabledChanged -= OnEnabledChanged;
                c.IsEnabledChanged += OnEnabledChanged;
                HookNearestAncestorVisibility(c, true);
                EnsureAdornerAttached(c);
                // Focus changes drive the floating state. The same pair is also hooked when the
                // adorner is first created, and remove-then-add keeps it single.
                c.GotKeyboardFocus -= OnStateChanged;
                c.LostKeyboardFocus -= OnStateChanged;
                c.GotKeyboardFocus += OnStateChanged;
                c.LostKeyboardFocus += OnStateChanged;
                try
                {
                    // OnStateChanged is bound by reflection to any control that exposes a
                    // ValueChanged event. With throwOnBindFailure false, CreateDelegate returns
                    // null instead of throwing when the handler type cannot bind to the (object,
                    // RoutedEventArgs) signature. In that case the value is only re-read on focus,
                    // visibility or enablement changes.
                    var evt = c.GetType().GetEvent("ValueChanged");
                    var handlerType = evt?.EventHandlerType;
                    if (handlerType != null)
                    {
                        var handler = System.Delegate.CreateDelegate(handlerType, typeof(FloatingPlaceholderNumberBox), nameof(OnStateChanged), false, false);
                        if (handler != null)
                        {
                            evt.RemoveEventHandler(c, handler);
                            evt.AddEventHandler(c, handler);
                        }
                    }
                }
                catch { }
                // This does nothing if the adorner could not be created yet; EnsureAdornerAttached
                // calls Update itself once it succeeds.
                Update(c);
            }
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Control c) return;
            c.GotKeyboardFocus -= OnStateChanged;
            c.LostKeyboardFocus -= OnStateChanged;
            c.IsVisibleChanged -= OnIsVisibleChanged;
            c.SizeChanged -= OnSizeChanged;
            c.LayoutUpdated -= OnLayoutUpdated;
            c.IsEnabledChanged -= OnEnabledChanged;
            HookNearestAncestorVisibility(c, false);
            // Removing the adorner on unload means a reloaded control gets a fresh one from
            // OnLoaded.
            Detach(c);
        }

        /// <summary>
        /// Shared by the focus events and the reflected ValueChanged event. It only recomputes
        /// visibility and floating state; it never creates the adorner.
        /// </summary>
        private static void OnStateChanged(object s, RoutedEventArgs e)
        {
            if (s is System.Windows.Controls.Control c) Update(c);
        }

        private static void OnIsVisibleChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            if (s is System.Windows.Controls.Control c)
            {
                // A control that becomes visible may have lacked a size or an adorner layer
                // before, so attachment is tried again before updating.
                EnsureAdornerAttached(c);
                Update(c);
            }
        }

        /// <summary>
        /// A size change only needs the label re-arranged to the new bounds.
        /// </summary>
        private static void OnSizeChanged(object s, SizeChangedEventArgs e)
        {
            if (s is System.Windows.Controls.Control c)
            {
                var adorner = c.GetValue(AdornerProperty) as FloatingPlaceholderNumberBoxAdorner;
                adorner?.InvalidateArrange();
            }
        }

        private static void OnLayoutUpdated(object s, System.EventArgs e)
        {
            if (s is System.Windows.Controls.Control c)
            {
                EnsureAdornerAttached(c);
            }
        }

        private static void OnEnabledChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            if (s is System.Windows.Controls.Control c) Update(c);
        }

        /// <summary>
        /// Safe to call from any event: it creates, re-adds or removes the adorner depending on the
        /// current state. Hidden ancestors are checked first and tear the adorner down. Invisible
        /// or zero-size controls are then left untouched. Only after that is the layer looked up,
        /// because GetAdornerLayer returns null when no AdornerDecorator is above the control.
        /// </summary>
        private static void EnsureAdornerAttached(System.Windows.Controls.Control c)
        {
            if (c == null || !c.IsLoaded) return;

            // A hidden or collapsed ancestor removes the adorner from the layer entirely instead
            // of just collapsing it, so becoming visible again goes through creation once more.
            if (!AreAncestorsVisible(c))
            {
                var existing = c.GetValue(AdornerProperty) as FloatingPlaceholderNumberBoxAdorner;
                if (existing != null)
                {
                    var layerOld = AdornerLayer.GetAdornerLayer(c);
                    if (layerOld != null)
                    {
                        try { layerOld.Remove(existing); } catch { }
                    }
                    c.ClearValue(AdornerProperty);
                }
                return;
            }

            // A zero-size control has not been laid out yet. It is picked up again by its own
            // IsVisibleChanged or by its parent's visibility handler.
            if (!c.IsVisible || c.ActualWidth <= 0 || c.ActualHeight <= 0) return;

            var layer = AdornerLayer.GetAdornerLayer(c);
            if (layer == null)
            {
                // Only one retry per control can be pending, and a retry that still finds no layer
                // does not schedule another.
                FloatingPlaceholderRetry.Schedule(c, () => EnsureAdornerAttached(c));
                return;
            }

            var adorner = (FloatingPlaceholderNumberBoxAdorner)c.GetValue(AdornerProperty);
            if (adorner == null)
            {
                adorner = new FloatingPlaceholderNumberBoxAdorner(c);
                // Add failures are swallowed, but the adorner is still stored, so the else branch
                // tries to add it again on the next call.
                try { layer.Add(adorner); } catch { }
                c.SetValue(AdornerProperty, adorner);

                c.GotKeyboardFocus -= OnStateChanged;
                c.LostKeyboardFocus -= OnStateChanged;
                c.GotKeyboardFocus += OnStateChanged;
                c.LostKeyboardFocus += OnStateChanged;
            }
            else
            {
                // GetAdorners returns null when nothing adorns the control, so it is replaced by
                // an empty array before Contains. A stored adorner that is missing from the layer,
                // for example after a failed Add, is re-added here.
                var existing = layer.GetAdorners(c) ?? System.Array.Empty<System.Windows.Documents.Adorner>();
                if (!existing.Contains(adorner))
                {
                    try { layer.Add(adorner); } catch { }
                }
            }

            Update(c);
        }

        private static void Detach(System.Windows.Controls.Control c)
        {
            if (c == null) return;
            var layer = AdornerLayer.GetAdornerLayer(c);
            var adorner = c.GetValue(AdornerProperty) as FloatingPlaceholderNumberBoxAdorner;
            if (adorner != null)
            {
                if (layer != null)
                {
                    try { layer.Remove(adorner); } catch { }
                }
                c.ClearValue(AdornerProperty);
            }
        }

        /// <summary>
        /// The label is collapsed when an ancestor is hidden or the placeholder is blank. Otherwise
        /// it is made visible, and it is raised when keyboard focus is within the control or the
        /// control holds a value.
        /// </summary>
        private static void Update(System.Windows.Controls.Control c)
        {
            if (c == null) return;
            var adorner = c.GetValue(AdornerProperty) as FloatingPlaceholderNumberBoxAdorner;
            if (adorner == null) return;

            if (!AreAncestorsVisible(c))
            {
                adorner.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            var text = TryGetPlaceholderText(c);
            if (string.IsNullOrWhiteSpace(text))
            {
                adorner.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Zero counts as empty for double, decimal and int, and so does NaN for double. Value
            // 0.0 gives false and 2.5 gives true, so a box showing 0 keeps the label resting
            // unless focused. A non-null value of any other type counts as filled.
            bool hasValue = false;
            try
            {
                var valueProp = c.GetType().GetProperty("Value");
                if (valueProp != null)
                {
                    var val = valueProp.GetValue(c);
                    if (val != null)
                    {
                        if (val is double d) hasValue = d != 0d && !double.IsNaN(d);
                        else if (val is decimal dec) hasValue = dec != 0m;
                        else if (val is int i) hasValue = i != 0;
                        else hasValue = true;
                    }
                }
            }
            catch { }

            // Example: unfocused with Value 0 gives floating false, so the label sits at its
            // resting offset. Focusing the box raises it even though the value is still 0.
            bool floating = c.IsKeyboardFocusWithin || hasValue;
            adorner.Visibility = System.Windows.Visibility.Visible;
            adorner.SetFloating(floating);
        }

        /// <summary>
        /// The CLR property is tried first. Otherwise a public static PlaceholderTextProperty
        /// field, declared on the type or a base type, is found through FlattenHierarchy. Returns
        /// null when neither exists or reading throws, and Update treats that as no placeholder.
        /// </summary>
        private static string TryGetPlaceholderText(System.Windows.Controls.Control c)
        {
            try
            {
                var p = c.GetType().GetProperty("PlaceholderText");
                if (p != null) return p.GetValue(c) as string;

                var dpField = c.GetType().GetField("PlaceholderTextProperty",
                               System.Reflection.BindingFlags.Public |
                               System.Reflection.BindingFlags.Static |
                               System.Reflection.BindingFlags.FlattenHierarchy);
                if (dpField?.GetValue(null) is DependencyProperty dp)
                    return c.GetValue(dp) as string;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Checks the element itself and every ancestor's Visibility, not IsVisible, so Hidden and
        /// Collapsed both fail. The walk follows the visual parent and falls back to the logical
        /// Parent wherever the visual parent is null.
        /// </summary>
        private static bool AreAncestorsVisible(DependencyObject d)
        {
            DependencyObject p = d;
            while (p != null)
            {
                if (p is System.Windows.UIElement ui && ui.Visibility != System.Windows.Visibility.Visible)
                    return false;

                DependencyObject next = null;
                try { next = System.Windows.Media.VisualTreeHelper.GetParent(p); }
                catch { next = null; }

                if (next == null && p is System.Windows.FrameworkElement fe)
                    next = fe.Parent;

                p = next;
            }
            return true;
        }

        /// <summary>
        /// Only the immediate parent is hooked. Hiding a higher ancestor still reaches this handler
        /// because WPF propagates IsVisible changes down to the parent.
        /// </summary>
        private static void HookNearestAncestorVisibility(System.Windows.Controls.Control c, bool hook)
        {
            try
            {
                var parent = System.Windows.Media.VisualTreeHelper.GetParent(c);
                if (parent == null) parent = (c as System.Windows.FrameworkElement)?.Parent;

                if (parent is System.Windows.UIElement ui)
                {
                    if (hook)
                    {
                        ui.IsVisibleChanged -= Ancestor_IsVisibleChanged;
                        ui.IsVisibleChanged += Ancestor_IsVisibleChanged;
                    }
                    else
                    {
                        ui.IsVisibleChanged -= Ancestor_IsVisibleChanged;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// One parent can serve several opted-in controls, so the handler rescans every visual
        /// descendant instead of tracking which child subscribed. Each opted-in descendant is
        /// re-attached and updated, and the walk also continues below matched controls.
        /// </summary>
        private static void Ancestor_IsVisibleChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            void Walk(DependencyObject d)
            {
                int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);
                for (int i = 0; i < count; i++)
                {
                    var child = System.Windows.Media.VisualTreeHelper.GetChild(d, i);
                    if (child is System.Windows.Controls.Control ctrl && GetUsePlaceholderAsFloatingHint(ctrl))
                    {
                        EnsureAdornerAttached(ctrl);
                        Update(ctrl);
                    }
                    Walk(child);
                }
            }

            if (s is DependencyObject root) Walk(root);
        }
    }

    /// <summary>
    /// Draws the placeholder as a single TextBlock child over the adorned control and animates it
    /// between two states.
    /// </summary>
    public sealed class FloatingPlaceholderNumberBoxAdorner : Adorner
    {
        private readonly System.Windows.Media.VisualCollection _visuals;
        private readonly System.Windows.Controls.TextBlock _label;
        private readonly System.Windows.Media.TranslateTransform _y;
        private readonly DoubleAnimation _toFloatY, _toRestY, _toFloatFS, _toRestFS, _toFloatO, _toRestO;
        private static readonly System.Windows.Duration Fast = System.TimeSpan.FromMilliseconds(120);

        public FloatingPlaceholderNumberBoxAdorner(System.Windows.Controls.Control owner) : base(owner)
        {
            // The starting values (Y 10, font size 12, opacity 0.70) match the rest animations'
            // targets, so the first SetFloating(false) causes no visible jump. Floating animates Y
            // to -6, size to 10 and opacity to 0.90, each over 120 ms.
            _y = new System.Windows.Media.TranslateTransform(0, 10);
            _toFloatY = new DoubleAnimation(-6, Fast) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            _toRestY = new DoubleAnimation(10, Fast) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            _toFloatFS = new DoubleAnimation(10, Fast);
            _toRestFS = new DoubleAnimation(12, Fast);
            _toFloatO = new DoubleAnimation(0.90, Fast);
            _toRestO = new DoubleAnimation(0.70, Fast);

            // Hit testing is off so clicks and focus pass through to the control underneath.
            _label = new System.Windows.Controls.TextBlock
            {
                Margin = new System.Windows.Thickness(8, 2, 0, 0),
                Opacity = 0.70,
                FontSize = 12,
                IsHitTestVisible = false,
                RenderTransform = _y
            };

            // Text and foreground follow the owner through one-way bindings, so later placeholder
            // or colour changes appear without an Update.
            _label.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
                new System.Windows.Data.Binding("PlaceholderText") { Source = owner, Mode = System.Windows.Data.BindingMode.OneWay });
            _label.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty,
                new System.Windows.Data.Binding("Foreground") { Source = owner, Mode = System.Windows.Data.BindingMode.OneWay });

            // The VisualCollection parents the label to this adorner. VisualChildrenCount and
            // GetVisualChild expose the label to layout and rendering.
            _visuals = new System.Windows.Media.VisualCollection(this) { _label };
            owner.SizeChanged += (_, __) => InvalidateArrange();
        }

        public void SetFloating(bool floating)
        {
            // BeginAnimation with the default handoff starts from the current animated value, so a
            // reversal mid-transition continues smoothly from where the label is.
            _y.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, floating ? _toFloatY : _toRestY);
            _label.BeginAnimation(System.Windows.Controls.TextBlock.FontSizeProperty, floating ? _toFloatFS : _toRestFS);
            _label.BeginAnimation(UIElement.OpacityProperty, floating ? _toFloatO : _toRestO);
        }

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            // The label fills the adorned element's bounds; its margin and translate transform
            // place the text inside them.
            _label.Arrange(new System.Windows.Rect(new System.Windows.Point(0, 0), finalSize));
            return finalSize;
        }

        protected override int VisualChildrenCount => _visuals.Count;
        protected override System.Windows.Media.Visual GetVisualChild(int index) => _visuals[index];
    }

    /// <summary>
    /// Deduplicates deferred attachment attempts for controls whose adorner layer is not available
    /// yet.
    /// </summary>
    internal static class FloatingPlaceholderRetry
    {
        /// <summary>
        /// Keys are removed as soon as their callback runs, so the set holds only controls that
        /// have a queued callback.
        /// </summary>
        private static readonly HashSet<DependencyObject> s_pending = new();

        /// <summary>
        /// Set while a retry runs on this thread, so a retry that still fails cannot queue another
        /// one and loop.
        /// </summary>
        [System.ThreadStatic]
        private static bool s_inRetry;

        public static void Schedule(DispatcherObject owner, System.Action retry)
        {
            if (s_inRetry) return;
            if (owner is not DependencyObject key) return;

            // Add returns false when a callback for this control is already queued.
            if (!s_pending.Add(key)) return;

            // Loaded priority runs after higher-priority layout work, giving the visual tree time
            // to connect an adorner layer.
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (System.Action)(() =>
            {
                s_pending.Remove(key);
                s_inRetry = true;
                try { retry(); }
                catch { }
                finally { s_inRetry = false; }
            }));
        }
    }
}

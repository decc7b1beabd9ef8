using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelbeVan.Resources
{
    /// <summary>
    /// Shows a TextBox's placeholder as a floating caption in an adorner while the box has focus or
    /// text. The adorner is attached only while the box is loaded, visible, sized and under visible
    /// ancestors.
    /// </summary>
    public static class FloatingPlaceholder
    {
        // Public attached property
        public static readonly DependencyProperty UsePlaceholderAsFloatingHintProperty =
            DependencyProperty.RegisterAttached(
                "UsePlaceholderAsFloatingHint",
                typeof(bool),
                typeof(FloatingPlaceholder),
                new PropertyMetadata(false, OnChanged));

        // Private attached property holding the adorner instance that was created for the TextBox
        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached(
                "Adorner",
                typeof(FloatingPlaceholderAdorner),
                typeof(FloatingPlaceholder),
                new PropertyMetadata(null));

        // Public setter
        public static void SetUsePlaceholderAsFloatingHint(DependencyObject obj, bool value) => obj.SetValue(UsePlaceholderAsFloatingHintProperty, value);
        // Public getter
        public static bool GetUsePlaceholderAsFloatingHint(DependencyObject obj) => (bool)obj.GetValue(UsePlaceholderAsFloatingHintProperty);

        // Single change handler that does all the needed stuff
        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a TextBox reacts; on any other element the flag is stored but does nothing.
            if (d is not TextBox tb) return;

            if ((bool)e.NewValue)
            {
                // Hook multiple events to guarantee timing
                tb.Loaded += OnLoaded;
                tb.Unloaded += OnUnloaded;
                tb.IsVisibleChanged += OnIsVisibleChanged;
                tb.SizeChanged += OnSizeChanged;
                tb.IsEnabledChanged += OnEnabledChanged;
                // Both walks use the tree as it stands at this moment; only the nearest Expander
                // and the direct parent are hooked.
                HookAncestorExpanderEvents(tb, true);
                HookNearestAncestorVisibility(tb, true);
                // A box that is already loaded gets no further Loaded event, so set it up now.
                if (tb.IsLoaded) OnLoaded(tb, new RoutedEventArgs());
            }
            else
            {
                tb.Loaded -= OnLoaded;
                tb.Unloaded -= OnUnloaded;
                tb.IsVisibleChanged -= OnIsVisibleChanged;
                tb.SizeChanged -= OnSizeChanged;
                // LayoutUpdated may not be attached in all flows - guard unsubscribe
                tb.LayoutUpdated -= OnLayoutUpdated;
                tb.IsEnabledChanged -= OnEnabledChanged;
                HookAncestorExpanderEvents(tb, false);
                HookNearestAncestorVisibility(tb, false);
                Detach(tb);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Restore the hooks that Unloaded removed; removing first avoids duplicate subscriptions.
                tb.IsVisibleChanged -= OnIsVisibleChanged;
                tb.SizeChanged -= OnSizeChanged;
                tb.IsEnabledChanged -= OnEnabledChanged;
                tb.IsVisibleChanged += OnIsVisibleChanged;
                tb.SizeChanged += OnSizeChanged;
                tb.IsEnabledChanged += OnEnabledChanged;
                HookAncestorExpanderEvents(tb, true);
                HookNearestAncestorVisibility(tb, true);

                // Try to attach now. EnsureAdornerAttached only attaches when TextBox is visible and has non-zero size.
                EnsureAdornerAttached(tb);

                // Hook state-change events but first remove to avoid duplicate subscriptions
                tb.TextChanged -= OnStateChanged;
                tb.GotKeyboardFocus -= OnStateChanged;
                tb.LostKeyboardFocus -= OnStateChanged;
                tb.TextChanged += OnStateChanged;
                tb.GotKeyboardFocus += OnStateChanged;
                tb.LostKeyboardFocus += OnStateChanged;
                Update(tb);
            }
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Loaded stays hooked, so a reload attaches the adorner and the state handlers again.
            if (sender is not TextBox tb) return;
            tb.TextChanged -= OnStateChanged;
            tb.GotKeyboardFocus -= OnStateChanged;
            tb.LostKeyboardFocus -= OnStateChanged;
            tb.IsVisibleChanged -= OnIsVisibleChanged;
            tb.SizeChanged -= OnSizeChanged;
            tb.LayoutUpdated -= OnLayoutUpdated;
            tb.IsEnabledChanged -= OnEnabledChanged;
            HookAncestorExpanderEvents(tb, false);
            HookNearestAncestorVisibility(tb, false);
            Detach(tb);
        }

        /// <summary>
        /// One handler serves TextChanged and both focus events because their argument types derive
        /// from RoutedEventArgs.
        /// </summary>
        private static void OnStateChanged(object s, RoutedEventArgs e)
        {
            if (s is TextBox tb) Update(tb);
        }

        private static void OnIsVisibleChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            if (s is TextBox tb)
            {
                EnsureAdornerAttached(tb);
                Update(tb);
            }
        }

        private static void OnSizeChanged(object s, SizeChangedEventArgs e)
        {
            if (s is TextBox tb)
            {
                EnsureAdornerAttached(tb);
                // Forces the adorner to arrange again against the new box size.
                if (tb.GetValue(AdornerProperty) is FloatingPlaceholderAdorner a)
                    a.InvalidateArrange();
                Update(tb);
            }
        }

        // LayoutUpdated can fire extremely frequently; do minimal work here to avoid UI thread churn.
        private static void OnLayoutUpdated(object s, EventArgs e)
        {
            if (s is not TextBox tb) return;
            EnsureAdornerAttached(tb);
        }

        private static void OnEnabledChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            if (s is TextBox tb) Update(tb);
        }

        // Hook ancestor expanders so we can reattach/update when an expander is expanded/collapsed
        private static void HookAncestorExpanderEvents(TextBox tb, bool hook)
        {
            try
            {
                DependencyObject? p = tb;
                while (p != null && p is not Expander)
                    p = VisualTreeHelper.GetParent(p);

                if (p is Expander ex)
                {
                    if (hook)
                    {
                        // Removing first keeps exactly one subscription if hooking runs twice;
                        // removing a handler that was never added does nothing.
                        ex.Expanded -= OnAncestorExpandedCollapsed;
                        ex.Collapsed -= OnAncestorExpandedCollapsed;
                        ex.Expanded += OnAncestorExpandedCollapsed;
                        ex.Collapsed += OnAncestorExpandedCollapsed;
                    }
                    else
                    {
                        ex.Expanded -= OnAncestorExpandedCollapsed;
                        ex.Collapsed -= OnAncestorExpandedCollapsed;
                    }
                }
            }
            catch { }
        }

        private static void OnAncestorExpandedCollapsed(object s, RoutedEventArgs e)
        {
            // Schedule a visit of the expander's subtree
            var root = s as DependencyObject;
            if (root == null) return;
            // Loaded priority runs after layout, so boxes inside newly expanded content have a
            // size when they are visited.
            root.Dispatcher?.BeginInvoke(DispatcherPriority.Loaded, new Action(() => VisitTextBoxesForFloatingPlaceholders(root)));
        }

        private static void EnsureAdornerAttached(TextBox tb)
        {
            if (tb == null || !tb.IsLoaded) return;

            // If any ancestor is hidden, remove the adorner
            if (!AreAncestorsVisible(tb))
            {
                Detach(tb);
                return;
            }

            // Only attach when the TextBox itself is visible and has measurable size
            if (!tb.IsVisible || tb.ActualWidth <= 0 || tb.ActualHeight <= 0)
            {
                // If it's visible but has zero size, schedule a short retry so we attach once it has been measured.
                if (tb.IsVisible && tb.IsLoaded)
                {
                    // Only a visible box with zero size schedules a retry; a hidden box waits for
                    // its visibility events instead.
                    FloatingPlaceholderRetry.Schedule(tb, () =>
                    {
                        EnsureAdornerAttached(tb);
                        Update(tb);
                    });
                }
                return;
            }

            var layer = AdornerLayer.GetAdornerLayer(tb);
            if (layer == null)
            {
                // AdornerLayer may not be ready yet; schedule a retry to attach once available.
                FloatingPlaceholderRetry.Schedule(tb, () => EnsureAdornerAttached(tb));
                return;
            }

            var adorner = tb.GetValue(AdornerProperty) as FloatingPlaceholderAdorner;
            // On first attach the adorner is stored on the box, so later calls reuse it instead of
            // stacking new ones.
            if (adorner == null)
            {
                adorner = new FloatingPlaceholderAdorner(tb);
                // Wrap Add in try/catch to guard against rare re-parenting timing issues
                try { layer.Add(adorner); } catch { }
                tb.SetValue(AdornerProperty, adorner);

                // Ensure state-change events are hooked (avoid duplicate subscriptions)
                tb.TextChanged -= OnStateChanged;
                tb.GotKeyboardFocus -= OnStateChanged;
                tb.LostKeyboardFocus -= OnStateChanged;
                tb.TextChanged += OnStateChanged;
                tb.GotKeyboardFocus += OnStateChanged;
                tb.LostKeyboardFocus += OnStateChanged;
            }
            else
            {
                // GetAdorners returns null when the element has none. A stored adorner that is no
                // longer in the layer is added again.
                var currentAdorners = layer.GetAdorners(tb) ?? Array.Empty<Adorner>();
                if (!currentAdorners.Contains(adorner))
                {
                    try { layer.Add(adorner); } catch { }
                }
            }

            Update(tb);
        }

        /// <summary>
        /// The stored adorner is cleared even when there is no layer, so the next attach builds a
        /// fresh one.
        /// </summary>
        private static void Detach(TextBox tb)
        {
            if (tb == null) return;
            var layer = AdornerLayer.GetAdornerLayer(tb);
            var adorner = tb.GetValue(AdornerProperty) as FloatingPlaceholderAdorner;
            if (adorner != null)
            {
                if (layer != null)
                {
                    try { layer.Remove(adorner); } catch { }
                }
                tb.ClearValue(AdornerProperty);
            }
        }

        /// <summary>
        /// Visibility rule: the adorner is hidden when an ancestor is hidden, when the placeholder
        /// is null or whitespace, or when the box is unfocused and empty. Example: an empty,
        /// focused box with placeholder "Floor name" shows the caption; losing focus hides it.
        /// </summary>
        private static void Update(TextBox tb)
        {
            if (tb == null) return;
            var adorner = tb.GetValue(AdornerProperty) as FloatingPlaceholderAdorner;
            if (adorner == null)
            {
                // Try to attach on demand if the TextBox is loaded but we don't yet have an adorner.
                if (tb.IsLoaded)
                {
                    // When this call attaches, it runs Update itself before returning here, so the
                    // rest of this method runs a second time.
                    EnsureAdornerAttached(tb);
                    adorner = tb.GetValue(AdornerProperty) as FloatingPlaceholderAdorner;
                    if (adorner == null) return;
                }
                else
                {
                    return;
                }
            }

            // If any ancestor is hidden, hide the adorner
            if (!AreAncestorsVisible(tb))
            {
                adorner.Visibility = Visibility.Collapsed;
                return;
            }

            // If no placeholder text, hide the adorner
            var ph = TryGetPlaceholderText(tb);
            if (string.IsNullOrWhiteSpace(ph))
            {
                adorner.Visibility = Visibility.Collapsed;
                return;
            }

            // Show floating caption over the border when focused OR when there is text.
            bool hasText = !string.IsNullOrEmpty(tb.Text);
            // Whitespace text counts as text, whereas a whitespace placeholder counts as none.
            // IsKeyboardFocusWithin also covers focus held by elements inside the box.
            bool show = tb.IsKeyboardFocusWithin || hasText;

            if (!show)
            {
                adorner.Visibility = Visibility.Collapsed;
                return;
            }

            adorner.Visibility = Visibility.Visible;
            adorner.SetFloating(true);
        }

        /// <summary>
        /// Reflection finds PlaceholderText on any TextBox subclass; a plain TextBox has none and
        /// gets null, which hides the adorner. The CLR property is tried first, then a public
        /// static PlaceholderTextProperty field, including inherited ones. A non-string value also
        /// yields null.
        /// </summary>
        private static string? TryGetPlaceholderText(TextBox tb)
        {
            try
            {
                var typeProp = tb.GetType().GetProperty("PlaceholderText");
                if (typeProp != null)
                    return typeProp.GetValue(tb) as string;

                var dpField = tb.GetType().GetField("PlaceholderTextProperty",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
                var dpObj = dpField?.GetValue(null) as DependencyProperty;
                if (dpObj != null)
                    return tb.GetValue(dpObj) as string;
            }
            catch { }
            return null;
        }

        // Walk up the visual tree to ensure ancestors are visible
        private static bool AreAncestorsVisible(DependencyObject d)
        {
            // Checks each element's Visibility property, so Hidden and Collapsed both count as
            // hidden. Where there is no visual parent, the logical Parent continues the walk,
            // which ends at the root.
            DependencyObject? current = d;
            while (current != null)
            {
                if (current is UIElement ue && ue.Visibility != Visibility.Visible)
                    return false;

                DependencyObject? parent = null;
                try { parent = VisualTreeHelper.GetParent(current); }
                catch { parent = null; }

                if (parent == null)
                {
                    if (current is FrameworkElement fe)
                        parent = fe.Parent;
                }

                current = parent;
            }
            return true;
        }

        // Additional fallback: hook nearest ancestor visibility changes directly to ensure we get notified when expander content becomes visible
        private static void HookNearestAncestorVisibility(TextBox tb, bool hook)
        {
            try
            {
                // Only the immediate parent is watched; the visual parent is preferred and the
                // logical Parent is the fallback.
                var parent = VisualTreeHelper.GetParent(tb);
                if (parent == null && tb is FrameworkElement fe2)
                    parent = fe2.Parent;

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

        private static void Ancestor_IsVisibleChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            // When an ancestor changes visibility, propagate to the visual tree of that ancestor and update descendants
            var dobj = s as DependencyObject;
            if (dobj == null) return;
            dobj.Dispatcher?.BeginInvoke(DispatcherPriority.Loaded, new Action(() => VisitSubtreeForFloatingPlaceholders(dobj)));
        }

        // Traversal helpers used by the event handlers to attach and update adorners of descendant TextBoxes
        internal static void VisitSubtreeForFloatingPlaceholders(DependencyObject node)
        {
            // Depth-first walk of the descendants. The node itself is never checked, and TextBoxes
            // nested in TextBox templates are visited too.
            int childCount = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                if (child is TextBox tb && GetUsePlaceholderAsFloatingHint(tb))
                {
                    EnsureAdornerAttached(tb);
                    Update(tb);
                }
                VisitSubtreeForFloatingPlaceholders(child);
            }
        }

        internal static void VisitTextBoxesForFloatingPlaceholders(DependencyObject node)
        {
            // The same depth-first walk as above, started from an expander rather than from an
            // ancestor whose visibility changed.
            int childCount = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                if (child is TextBox tb && GetUsePlaceholderAsFloatingHint(tb))
                {
                    EnsureAdornerAttached(tb);
                    Update(tb);
                }
                VisitTextBoxesForFloatingPlaceholders(child);
            }
        }
    }
}

/*
 * Adds an animated floating hint to ComboBox controls through attached properties. Setting
 * UsePlaceholderAsFloatingHint to true hooks Loaded and Unloaded. On load, a
 * FloatingPlaceholderComboAdorner is created in the box's adorner layer and remembered in the
 * private Adorner attached property, and selection, focus, drop-down, visibility, size and enabled
 * events are hooked. Most state events first check that the adorner still sits in the right layer,
 * then call Update. Update decides from selection, focus, drop-down state and editable text
 * whether the hint rests inside the box or floats above it. Unloading the box, or setting the
 * property to false, unhooks events and removes the adorner.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PelbeVan.Resources
{
    public static class FloatingPlaceholderCombo
    {
        public static readonly DependencyProperty UsePlaceholderAsFloatingHintProperty =
            DependencyProperty.RegisterAttached(
                "UsePlaceholderAsFloatingHint", typeof(bool), typeof(FloatingPlaceholderCombo),
                new PropertyMetadata(false, OnUseChanged));

        /// <summary>
        /// Holds the hint text. Its change callback does nothing, so a new value appears only when
        /// the next state event runs Update.
        /// </summary>
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.RegisterAttached(
                "PlaceholderText", typeof(string), typeof(FloatingPlaceholderCombo),
                new PropertyMetadata(null, (_, __) => { }));

        public static void SetUsePlaceholderAsFloatingHint(DependencyObject o, bool v) { o.SetValue(UsePlaceholderAsFloatingHintProperty, v); }
        public static bool GetUsePlaceholderAsFloatingHint(DependencyObject o) { return (bool)o.GetValue(UsePlaceholderAsFloatingHintProperty); }
        public static void SetPlaceholderText(DependencyObject o, string v) { o.SetValue(PlaceholderTextProperty, v); }
        public static string? GetPlaceholderText(DependencyObject o) { return (string?)o.GetValue(PlaceholderTextProperty); }

        // Adorner por ComboBox
        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached(
                "Adorner", typeof(FloatingPlaceholderComboAdorner), typeof(FloatingPlaceholderCombo));

        /// <summary>
        /// Only a ComboBox reacts; on any other element the value is stored and ignored. Turning
        /// the feature off detaches the adorner at once, even while the box stays loaded.
        /// </summary>
        private static void OnUseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ComboBox cb) return;
            if ((bool)e.NewValue)
            {
                cb.Loaded += OnLoaded;
                cb.Unloaded += OnUnloaded;
                // A box that is already loaded gets no further Loaded event, so set it up now.
                if (cb.IsLoaded) OnLoaded(cb, new RoutedEventArgs());
            }
            else
            {
                cb.Loaded -= OnLoaded;
                cb.Unloaded -= OnUnloaded;
                OnUnloaded(cb, new RoutedEventArgs());
            }
        }

        private static void OnLoaded(object s, RoutedEventArgs e)
        {
            var cb = (ComboBox)s;

            // A stored adorner means set-up already ran. Only its layer placement is re-checked
            // here, and the handlers are not added a second time.
            if (cb.GetValue(AdornerProperty) is FloatingPlaceholderComboAdorner existing)
            {
                EnsureAdornerAttached(cb);
                return;
            }

            var layer = AdornerLayer.GetAdornerLayer(cb);
            // Without an adorner layer above the box, set-up stops here and no state handlers are
            // hooked.
            if (layer is null) return;

            var ad = new FloatingPlaceholderComboAdorner(cb);
            layer.Add(ad);
            cb.SetValue(AdornerProperty, ad);

            // Eventos de estado/visibilidad
            cb.SelectionChanged += OnStateChanged;
            cb.GotKeyboardFocus += OnStateChanged;
            cb.LostKeyboardFocus += OnStateChanged;

            // DropDownOpened and DropDownClosed are plain EventHandler events, so they bind to the
            // EventArgs overload of OnStateChanged. The routed focus and selection events bind to
            // the RoutedEventArgs overload.
            cb.DropDownOpened += OnStateChanged;
            cb.DropDownClosed += OnStateChanged;

            cb.IsVisibleChanged += OnIsVisibleChanged;
            cb.SizeChanged += OnSizeChanged;

            cb.IsEnabledChanged += OnRoutedStateChanged;

            // In an editable box the text part exists only after the template is applied, so the
            // template is applied first. Typing then refreshes the hint through a lambda.
            if (cb.IsEditable)
            {
                cb.ApplyTemplate();
                var txt = cb.Template?.FindName("PART_EditableTextBox", cb) as TextBox;
                if (txt != null)
                    txt.TextChanged += (_, __) => Update(cb);
            }

            // Sets the initial state so the hint starts resting or floating to match the current
            // selection and focus.
            Update(cb);
        }

        private static void OnUnloaded(object s, RoutedEventArgs e)
        {
            if (s is not ComboBox cb) return;

            cb.SelectionChanged -= OnStateChanged;
            cb.GotKeyboardFocus -= OnStateChanged;
            cb.LostKeyboardFocus -= OnStateChanged;

            cb.DropDownOpened -= OnStateChanged;
            cb.DropDownClosed -= OnStateChanged;

            cb.IsVisibleChanged -= OnIsVisibleChanged;
            cb.SizeChanged -= OnSizeChanged;
            cb.LayoutUpdated -= OnLayoutUpdated;

            cb.IsEnabledChanged -= OnIsEnabledChanged;

            Detach(cb);
        }

        /// <summary>
        /// Walks up the visual tree, falling back to the logical Parent where there is no visual
        /// parent. It returns false at the first UIElement, the start element included, whose
        /// Visibility is Hidden or Collapsed. The catch treats a failing parent lookup as the top
        /// of the tree.
        /// </summary>
        private static bool AreAncestorsVisible(DependencyObject? d)
        {
            DependencyObject? current = d;

            while (current != null)
            {
                if (current is UIElement ue && ue.Visibility != Visibility.Visible)
                    return false;

                DependencyObject? parent = null;
                try { parent = VisualTreeHelper.GetParent(current); } catch { parent = null; }
                if (parent == null && current is FrameworkElement fe)
                    parent = fe.Parent;
                current = parent;
            }

            return true;
        }

        private static void OnIsEnabledChanged(object s, DependencyPropertyChangedEventArgs e)
        {
            if (s is ComboBox cb) Update(cb);
        }

        /// <summary>
        /// Each of these handlers first makes sure the adorner is in place, then recomputes the
        /// hint state.
        /// </summary>
        private static void OnStateChanged(object s, EventArgs e) { var cb = (ComboBox)s; EnsureAdornerAttached(cb); Update(cb); }
        private static void OnStateChanged(object s, RoutedEventArgs e) { var cb = (ComboBox)s; EnsureAdornerAttached(cb); Update(cb); }
        private static void OnIsVisibleChanged(object s, DependencyPropertyChangedEventArgs e) { var cb = (ComboBox)s; EnsureAdornerAttached(cb); Update(cb); }

        private static void OnSizeChanged(object s, SizeChangedEventArgs e)
        {
            var cb = (ComboBox)s;
            // A size change only needs the label re-arranged, because the resting or floating
            // state does not depend on size.
            if (cb.GetValue(AdornerProperty) is FloatingPlaceholderComboAdorner ad)
                ad.InvalidateArrange();
        }

        //  (re)adjuntar el adorner si se pierde 
        private static void OnLayoutUpdated(object s, EventArgs e)
        {
            if (s is not ComboBox cb) return;
            EnsureAdornerAttached(cb);
        }

        private static void OnRoutedStateChanged(object s, DependencyPropertyChangedEventArgs e) => Update((ComboBox)s);

        /// <summary>
        /// Keeps one adorner per box in the box's current adorner layer. If any ancestor is hidden,
        /// the adorner is removed and the stored reference cleared, so a later call made once
        /// everything is visible builds a new one. A box that is not visible or has no size yet is
        /// left unchanged.
        /// </summary>
        private static void EnsureAdornerAttached(ComboBox cb)
        {
            if (cb is null || !cb.IsLoaded) return;

            if (!AreAncestorsVisible(cb))
            {
                if (cb.GetValue(AdornerProperty) is FloatingPlaceholderComboAdorner current)
                {
                    DependencyObject? parent = VisualTreeHelper.GetParent(current);
                    var layerCurrent = parent as AdornerLayer ?? AdornerLayer.GetAdornerLayer(cb);
                    if (layerCurrent is not null)
                    {
                        try { layerCurrent.Remove(current); } catch { /* Nada */ }
                    }
                    cb.ClearValue(AdornerProperty);
                }
                return;
            }

            if (!cb.IsVisible || cb.ActualWidth <= 0 || cb.ActualHeight <= 0)
                return;

            AdornerLayer? layer = AdornerLayer.GetAdornerLayer(cb);
            if (layer is null)
            {
                // When no layer is found yet, a retry of this same method is handed to
                // FloatingPlaceholderRetry.Schedule.
                FloatingPlaceholderRetry.Schedule(cb, () => EnsureAdornerAttached(cb));
                return;
            }

            var ad = cb.GetValue(AdornerProperty) as FloatingPlaceholderComboAdorner;

            if (ad == null)
            {
                ad = new FloatingPlaceholderComboAdorner(cb);
                layer.Add(ad);
                cb.SetValue(AdornerProperty, ad);

                // Handlers are removed before being added again because those hooked in OnLoaded
                // stay in place when the adorner is dropped for a hidden ancestor. Removing a
                // handler that was never added does nothing, so each handler ends up attached
                // once.
                cb.SelectionChanged -= OnStateChanged;
                cb.GotKeyboardFocus -= OnStateChanged;
                cb.LostKeyboardFocus -= OnStateChanged;
                cb.DropDownOpened -= OnStateChanged;
                cb.DropDownClosed -= OnStateChanged;

                cb.SelectionChanged += OnStateChanged;
                cb.GotKeyboardFocus += OnStateChanged;
                cb.LostKeyboardFocus += OnStateChanged;
                cb.DropDownOpened += OnStateChanged;
                cb.DropDownClosed += OnStateChanged;

                if (cb.IsEditable)
                {
                    cb.ApplyTemplate();
                    var txt = cb.Template?.FindName("PART_EditableTextBox", cb) as TextBox;
                    if (txt != null)
                    {
                        // A named method, unlike a lambda, can be removed, so repeated rebuilds
                        // leave a single relay on the editor part.
                        txt.TextChanged -= EditableTextChangedRelay;
                        txt.TextChanged += EditableTextChangedRelay;
                    }
                }
            }
            else
            {
                // GetAdorners returns null when the layer holds no adorners for the box. In that
                // case, or when this adorner is not in the returned array, the adorner is moved
                // into the current layer.
                var layers = layer.GetAdorners(cb);
                if (layers == null || Array.IndexOf(layers, ad) < 0)
                    MoveToLayer(ad, layer);
            }
        }

        private static void MoveToLayer(FloatingPlaceholderComboAdorner ad, AdornerLayer layer)
        {
            DependencyObject? parent = VisualTreeHelper.GetParent(ad);
            if (parent is AdornerLayer oldLayer)
            {
                // The adorner is already in the target layer, so nothing needs to move.
                if (ReferenceEquals(oldLayer, layer)) return;
                oldLayer.Remove(ad);
            }
            layer.Add(ad);
        }

        /// <summary>
        /// The event comes from the editor part inside the template, so the method walks visual
        /// parents until it reaches the owning ComboBox. If none is found, nothing happens.
        /// </summary>
        private static void EditableTextChangedRelay(object sender, TextChangedEventArgs e)
        {
            if (sender is not DependencyObject d) return;

            DependencyObject? cur = d;
            while (cur != null && cur is not ComboBox)
                cur = VisualTreeHelper.GetParent(cur);

            if (cur is ComboBox cb) Update(cb);
        }

        private static void Update(ComboBox cb)
        {
            // With no stored adorner there is nothing to show, for example before set-up or after
            // a hidden ancestor caused its removal.
            if (cb.GetValue(AdornerProperty) is not FloatingPlaceholderComboAdorner ad) return;

            if (!AreAncestorsVisible(cb))
            {
                ad.Visibility = Visibility.Hidden;
                return;
            }

            var ph = GetPlaceholderText(cb);
            bool hasPh = !string.IsNullOrWhiteSpace(ph);

            // Example: SelectedIndex -1 with SelectedValue "  " counts as no value. SelectedIndex
            // -1 with SelectedValue 0 counts as a value, because only strings are tested for
            // blankness.
            bool hasValue = cb.SelectedIndex >= 0 ||
                            (cb.SelectedValue != null && (!(cb.SelectedValue is string) || !string.IsNullOrWhiteSpace((string)cb.SelectedValue)));

            // An open drop-down counts like keyboard focus, so the hint floats while the list is
            // shown.
            bool inputFocused = cb.IsKeyboardFocusWithin || cb.IsDropDownOpen;
            bool editableNonEmpty = false;
            if (cb.IsEditable)
            {
                var txt = cb.Template?.FindName("PART_EditableTextBox", cb) as TextBox;
                if (txt != null) editableNonEmpty = !string.IsNullOrEmpty(txt.Text);
            }

            // The hint floats if focus, a value or typed text is present, and rests only when all
            // three are absent.
            bool floating = inputFocused || hasValue || editableNonEmpty;

            // A null, empty or whitespace-only hint text hides the label instead of animating an
            // empty block.
            if (!hasPh)
            {
                ad.Visibility = Visibility.Hidden;
                return;
            }
            ad.Visibility = Visibility.Visible;

            // Text and brush are set on every update, so a changed placeholder or theme brush
            // appears with the next state event.
            ad.SetText(ph!);
            ad.SetForeground(ResolveHintBrush(cb));
            ad.SetFloating(floating);
        }

        /// <summary>
        /// Prefers the brush found under the TextFillColorTertiaryBrush resource key for this box.
        /// If that is not found, it uses the box's own Foreground, and gray if that is null.
        /// </summary>
        private static Brush ResolveHintBrush(ComboBox cb)
        {
            var res = cb.TryFindResource("TextFillColorTertiaryBrush") as Brush;
            if (res != null) return res;
            return cb.Foreground ?? Brushes.Gray;
        }

        /// <summary>
        /// The layer is taken from the adorner's visual parent first and looked up from the box
        /// only if that fails. A failing removal is ignored, and the stored reference is cleared
        /// either way.
        /// </summary>
        private static void Detach(ComboBox cb)
        {
            if (cb.GetValue(AdornerProperty) is FloatingPlaceholderComboAdorner ad)
            {
                var layer = VisualTreeHelper.GetParent(ad) as AdornerLayer
                            ?? AdornerLayer.GetAdornerLayer(cb);
                try { layer?.Remove(ad); } catch { }
                cb.ClearValue(AdornerProperty);
            }
        }
    }

    /// <summary>
    /// Draws the hint label for one ComboBox and animates it between resting and floating. Unlike
    /// the TextBox adorner, its text and brush are set from outside rather than bound.
    /// </summary>
    public sealed class FloatingPlaceholderComboAdorner : Adorner
    {
        private readonly VisualCollection _visuals;
        private readonly TextBlock _label;
        private readonly TranslateTransform _y;
        private readonly DoubleAnimation _yUp;
        private readonly DoubleAnimation _yDown;
        private readonly DoubleAnimation _fsUp;
        private readonly DoubleAnimation _fsDown;
        private readonly DoubleAnimation _opUp;
        private readonly DoubleAnimation _opDown;

        public FloatingPlaceholderComboAdorner(ComboBox owner) : base(owner)
        {
            // Starts at Y 10, the resting target, so the first SetFloating(false) does not jump.
            _y = new TranslateTransform(0, 10);

            _yUp = new DoubleAnimation(-2, T) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            _yDown = new DoubleAnimation(10, T) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };

            _fsUp = new DoubleAnimation(10, T);
            _fsDown = new DoubleAnimation(12, T);

            // Floating raises opacity to 1 and resting lowers it to 0.75. The label starts at 0.7
            // until the first animation runs.
            _opUp = new DoubleAnimation(1, T);
            _opDown = new DoubleAnimation(0.75, T);

            _label = new TextBlock
            {
                Margin = new Thickness(8, 2, 0, 0),
                Opacity = 0.7,
                FontSize = 12,
                IsHitTestVisible = false,
                RenderTransform = _y
            };

            _visuals = new VisualCollection(this) { _label };

            owner.SizeChanged += (_, __) => InvalidateArrange();
        }

        /// <summary>
        /// A null text is stored as an empty string.
        /// </summary>
        public void SetText(string text) { _label.Text = text ?? ""; }
        public void SetForeground(Brush brush) { _label.Foreground = brush; }

        /// <summary>
        /// Floating moves the label from Y 10 to -2 and shrinks its font from 12 to 10 over 120 ms.
        /// Only To values are set, so reversing mid-way starts from the current animated values.
        /// </summary>
        public void SetFloating(bool floating)
        {
            _y.BeginAnimation(TranslateTransform.YProperty, floating ? _yUp : _yDown);
            _label.BeginAnimation(TextBlock.FontSizeProperty, floating ? _fsUp : _fsDown);
            _label.BeginAnimation(OpacityProperty, floating ? _opUp : _opDown);
        }

        /// <summary>
        /// The label covers the whole box area, and its Margin (8 left, 2 top) and the Y transform
        /// position it within that area.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            _label.Arrange(new Rect(new Point(0, 0), finalSize));
            return finalSize;
        }

        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];

        private static readonly Duration T = TimeSpan.FromMilliseconds(120);
    }
}

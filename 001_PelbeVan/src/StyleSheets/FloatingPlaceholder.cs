/*
 * Turns a TextBox's placeholder text into a label that rises above the text while the box has
 * focus or content. Setting the attached flag hooks Loaded and Unloaded. On load, one
 * FloatingPlaceholderAdorner is added to the adorner layer and stored in a private attached
 * property, and text and focus events are hooked. Each of those events calls Update, which reads
 * the placeholder by reflection, shows or collapses the label and starts its rise or fall
 * animation. Unload unhooks the events and removes the adorner, so a later Loaded builds a fresh
 * one.
 */
using PelbeVan.StyleSheets;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PelbeVan.StyleSheets
{
    public static class FloatingPlaceholder
    {
        /// <summary>
        /// Only TextBox targets react. On other elements the value is stored but ignored.
        /// </summary>
        public static readonly DependencyProperty UsePlaceholderAsFloatingHintProperty =
            DependencyProperty.RegisterAttached(
                "UsePlaceholderAsFloatingHint",
                typeof(bool),
                typeof(FloatingPlaceholder),
                new PropertyMetadata(false, OnChanged));

        public static void SetUsePlaceholderAsFloatingHint(DependencyObject obj, bool value)
            => obj.SetValue(UsePlaceholderAsFloatingHintProperty, value);

        public static bool GetUsePlaceholderAsFloatingHint(DependencyObject obj)
            => (bool)obj.GetValue(UsePlaceholderAsFloatingHintProperty);

        /// <summary>
        /// Holds the adorner per TextBox, so every handler finds the same instance and a second one
        /// is never added.
        /// </summary>
        private static readonly DependencyProperty AdornerProperty =
            DependencyProperty.RegisterAttached(
                "Adorner",
                typeof(FloatingPlaceholderAdorner),
                typeof(FloatingPlaceholder));

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox tb) return;

            if ((bool)e.NewValue)
            {
                tb.Loaded += OnLoaded;
                tb.Unloaded += OnUnloaded;
                // A box that is already loaded gets no further Loaded event, so set it up now.
                if (tb.IsLoaded) OnLoaded(tb, new RoutedEventArgs());
            }
            else
            {
                // Clearing the flag also removes the adorner. State handlers still hooked stay
                // harmless because Update returns when no adorner is stored.
                tb.Loaded -= OnLoaded;
                tb.Unloaded -= OnUnloaded;
                Detach(tb);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var tb = (TextBox)sender;

            // Loaded can fire again when a box re-enters the tree. The OnChanged call for an
            // already loaded box also lands here, so this guard keeps one adorner and one set of
            // state handlers.
            if (tb.GetValue(AdornerProperty) is FloatingPlaceholderAdorner)
                return;

            var layer = AdornerLayer.GetAdornerLayer(tb);
            // A box with no adorner layer above it stays unadorned and unhooked. The next Loaded
            // event tries again.
            if (layer is null) return;

            var ad = new FloatingPlaceholderAdorner(tb);
            layer.Add(ad);
            tb.SetValue(AdornerProperty, ad);

            tb.TextChanged += OnStateChanged;
            tb.GotKeyboardFocus += OnStateChanged;
            tb.LostKeyboardFocus += OnStateChanged;

            // Runs once at once, so a box loaded with text already in it starts with the label
            // floating.
            Update(tb);
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var tb = (TextBox)sender;
            tb.TextChanged -= OnStateChanged;
            tb.GotKeyboardFocus -= OnStateChanged;
            tb.LostKeyboardFocus -= OnStateChanged;
            Detach(tb);
        }

        /// <summary>
        /// Focus events bind here through delegate parameter variance, because their argument types
        /// derive from RoutedEventArgs. TextChanged picks the more specific overload below. Both do
        /// the same thing.
        /// </summary>
        private static void OnStateChanged(object sender, RoutedEventArgs e) => Update((TextBox)sender);
        private static void OnStateChanged(object sender, TextChangedEventArgs e) => Update((TextBox)sender);

        private static void Update(TextBox tb)
        {
            if (tb.GetValue(AdornerProperty) is not FloatingPlaceholderAdorner ad)
                return;

            var placeholder = TryGetPlaceholderText(tb);
            bool hasPh = !string.IsNullOrEmpty(placeholder);
            bool hasText = !string.IsNullOrEmpty(tb.Text);
            // Example: an empty, unfocused box with placeholder "Name" gives shouldFloat false, so
            // the label collapses. Focusing it makes the label visible, and it animates from y 10
            // to -6.
            bool shouldFloat = tb.IsKeyboardFocusWithin || hasText;

            ad.Visibility = (hasPh && shouldFloat) ? Visibility.Visible : Visibility.Collapsed;

            // A collapsed label is still sent to its resting state, so it starts low the next time
            // it appears.
            if (ad.Visibility == Visibility.Visible)
                ad.SetFloating(true);
            else
                ad.SetFloating(false);
        }

        /// <summary>
        /// The public instance property PlaceholderText is tried first. Next comes a public static
        /// PlaceholderTextProperty field, where FlattenHierarchy also finds one declared on a base
        /// class. When neither exists the result is null, and Update then keeps the label
        /// collapsed.
        /// </summary>
        private static string TryGetPlaceholderText(TextBox tb)
        {
            var pi = tb.GetType().GetProperty("PlaceholderText", BindingFlags.Instance | BindingFlags.Public);
            if (pi is not null) return pi.GetValue(tb) as string;

            var fi = tb.GetType().GetField("PlaceholderTextProperty", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            if (fi?.GetValue(null) is DependencyProperty dp) return tb.GetValue(dp) as string;

            return null;
        }

        private static void Detach(TextBox tb)
        {
            // The layer is looked up before the stored value is cleared. It can be null once the
            // box has left the tree, which is why Remove is null-conditional while the attached
            // value is cleared regardless.
            var layer = AdornerLayer.GetAdornerLayer(tb);
            if (tb.GetValue(AdornerProperty) is FloatingPlaceholderAdorner ad)
            {
                layer?.Remove(ad);
                tb.ClearValue(AdornerProperty);
            }
        }
    }

    /// <summary>
    /// Draws a single TextBlock over the adorned TextBox. Its vertical offset, font size and
    /// opacity are animated between a resting state (y 10, size 12, opacity 0.7) and a floating
    /// state (y -6, size 10, opacity 0.9).
    /// </summary>
    public sealed class FloatingPlaceholderAdorner : Adorner
    {
        private readonly VisualCollection _visuals;
        private readonly TextBlock _label;
        private readonly TranslateTransform _y;

        /// <summary>
        /// These animations are built once and reused on every state change. Each sets only a To
        /// value, so it starts from the current animated value, and a reversal midway continues
        /// smoothly from there.
        /// </summary>
        private readonly DoubleAnimation _toFloatY, _toRestY;
        private readonly DoubleAnimation _toFloatFS, _toRestFS;
        private readonly DoubleAnimation _toFloatO, _toRestO;

        private static readonly Duration Fast = TimeSpan.FromMilliseconds(120);

        public FloatingPlaceholderAdorner(TextBox owner) : base(owner)
        {
            _y = new TranslateTransform(0, 10);

            _toFloatY = new DoubleAnimation(-6, Fast) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            _toRestY = new DoubleAnimation(10, Fast) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };

            _toFloatFS = new DoubleAnimation(10, Fast);
            _toRestFS = new DoubleAnimation(12, Fast);
            _toFloatO = new DoubleAnimation(0.9, Fast);
            _toRestO = new DoubleAnimation(0.7, Fast);

            _label = new TextBlock
            {
                Margin = new Thickness(8, 2, 0, 0),
                Opacity = 0.7,
                FontSize = 12,
                IsHitTestVisible = false,
                RenderTransform = _y
            };
            // The text comes from the owner's PlaceholderText by binding path, and the colour
            // follows the owner's Foreground.
            _label.SetBinding(TextBlock.TextProperty, new Binding("PlaceholderText") { Source = owner, Mode = BindingMode.OneWay });
            _label.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = owner, Mode = BindingMode.OneWay });

            // Parenting the label to this adorner, together with the two overrides below, makes it
            // the adorner's only rendered child.
            _visuals = new VisualCollection(this) { _label };

            // The label is re-arranged whenever the box is resized, so it keeps to the box's
            // bounds.
            owner.SizeChanged += (_, __) => InvalidateArrange();
        }

        public void SetFloating(bool floating)
        {
            _y.BeginAnimation(TranslateTransform.YProperty, floating ? _toFloatY : _toRestY);
            _label.BeginAnimation(TextBlock.FontSizeProperty, floating ? _toFloatFS : _toRestFS);
            _label.BeginAnimation(TextBlock.OpacityProperty, floating ? _toFloatO : _toRestO);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The label gets the whole adorned area from its origin. Its margin supplies the inset
            // of 8 left and 2 top, and the transform supplies the vertical offset.
            _label.Arrange(new Rect(new Point(0, 0), finalSize));
            return finalSize;
        }

        protected override int VisualChildrenCount => _visuals.Count;

        protected override Visual GetVisualChild(int index) => _visuals[index];
    }
}

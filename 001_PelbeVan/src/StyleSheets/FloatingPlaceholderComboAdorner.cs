/*
 * Shows a caption label over a ComboBox in the adorner layer and animates it between a lower
 * resting pose and a raised, smaller, brighter floating pose. Callers set the text and brush, then
 * call SetFloating whenever the state changes. The adorner itself never decides when the label
 * floats.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PelbeVan.StyleSheets
{
    public sealed class FloatingPlaceholderComboAdorner : Adorner
    {
        /// <summary>
        /// All six transitions share this 120 ms length, so position, size and opacity change in
        /// step.
        /// </summary>
        private static readonly Duration T = TimeSpan.FromMilliseconds(120);

        private readonly VisualCollection _visuals;
        private readonly TextBlock _label;
        private readonly TranslateTransform _y;
        private readonly DoubleAnimation _yUp, _yDown, _fsUp, _fsDown, _opUp, _opDown;

        public FloatingPlaceholderComboAdorner(ComboBox owner) : base(owner)
        {
            // Starts at Y = 10, the value _yDown targets, so a new label already sits in the
            // resting pose before any animation runs.
            _y = new TranslateTransform(0, 10);

            _yUp = new DoubleAnimation(-6, T) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            _yDown = new DoubleAnimation(10, T) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            _fsUp = new DoubleAnimation(10, T);
            _fsDown = new DoubleAnimation(12, T);
            _opUp = new DoubleAnimation(0.9, T);
            _opDown = new DoubleAnimation(0.7, T);

            // Opacity 0.7 and FontSize 12 equal the resting targets of _opDown and _fsDown;
            // IsHitTestVisible false lets mouse clicks pass through the label.
            _label = new TextBlock
            {
                Margin = new Thickness(8, 2, 0, 0),
                Opacity = 0.7,
                FontSize = 12,
                IsHitTestVisible = false,
                RenderTransform = _y
            };

            _visuals = new VisualCollection(this) { _label };
            // Re-arranges the label whenever the ComboBox is resized, so it keeps covering the
            // control's current bounds.
            owner.SizeChanged += (_, __) => InvalidateArrange();
        }

        public void SetText(string text) => _label.Text = text ?? "";
        public void SetForeground(Brush brush) => _label.Foreground = brush;

        public void SetFloating(bool floating)
        {
            // Each animation sets only a To value, so it starts from the current animated value
            // and a reversal mid-transition continues smoothly; floating moves Y from 10 to -6, 16
            // units up.
            _y.BeginAnimation(TranslateTransform.YProperty, floating ? _yUp : _yDown);
            _label.BeginAnimation(TextBlock.FontSizeProperty, floating ? _fsUp : _fsDown);
            _label.BeginAnimation(OpacityProperty, floating ? _opUp : _opDown);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The label gets the whole adorned area; its margin and the translate transform place
            // it within that area.
            _label.Arrange(new Rect(new Point(0, 0), finalSize));
            return finalSize;
        }

        /// <summary>
        /// The single label is the only visual child, and these overrides let WPF render it.
        /// </summary>
        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];
    }
}

/*
 * Renders a caption label above a Wpf.Ui TimePicker in the adorner layer and animates it between
 * resting and floating poses. FloatingPlaceholderTimePicker supplies its text and brush and calls
 * SetFloating when focus or the selected time changes.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;

namespace PelbeVan.StyleSheets
{
    public sealed class FloatingPlaceholderTimePickerAdorner : Adorner
    {
        /// <summary>
        /// One 120 ms duration is used by every transition, so all three properties finish
        /// together.
        /// </summary>
        private static readonly Duration T = TimeSpan.FromMilliseconds(120);

        private readonly VisualCollection _visuals;
        private readonly TextBlock _label;
        private readonly TranslateTransform _y;

        private readonly DoubleAnimation _yUp, _yDown, _fsUp, _fsDown, _opUp, _opDown;

        public FloatingPlaceholderTimePickerAdorner(TimePicker owner) : base(owner)
        {
            // Begins at offset 10, the resting target, so the first frame needs no animation.
            _y = new TranslateTransform(0, 10);

            _yUp = new DoubleAnimation(-6, T) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            _yDown = new DoubleAnimation(10, T) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            _fsUp = new DoubleAnimation(10, T);
            _fsDown = new DoubleAnimation(12, T);
            _opUp = new DoubleAnimation(0.9, T);
            _opDown = new DoubleAnimation(0.7, T);

            // Size 12 and opacity 0.7 equal the resting targets, and disabling hit testing lets
            // clicks pass through the label.
            _label = new TextBlock
            {
                Margin = new Thickness(8, 2, 0, 0),
                Opacity = 0.7,
                FontSize = 12,
                IsHitTestVisible = false,
                RenderTransform = _y
            };

            _visuals = new VisualCollection(this) { _label };
            // Resizing the picker re-arranges the label so it keeps covering the picker.
            owner.SizeChanged += (_, __) => InvalidateArrange();
        }

        /// <summary>
        /// A null text becomes an empty string.
        /// </summary>
        public void SetText(string? text) => _label.Text = text ?? "";
        public void SetForeground(Brush brush) => _label.Foreground = brush;

        public void SetFloating(bool floating)
        {
            // Animations carry only target values, so each starts from the current value; floating
            // lifts the label from 10 to -6 while shrinking it from 12 to 10.
            _y.BeginAnimation(TranslateTransform.YProperty, floating ? _yUp : _yDown);
            _label.BeginAnimation(TextBlock.FontSizeProperty, floating ? _fsUp : _fsDown);
            _label.BeginAnimation(OpacityProperty, floating ? _opUp : _opDown);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The label fills the adorned area, offset by its margin and transform.
            _label.Arrange(new Rect(new Point(0, 0), finalSize));
            return finalSize;
        }

        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];
    }
}

/*
 * Draws a placeholder label over a TextBox in the owner's adorner layer and animates it between
 * two positions: resting inside the box, or raised and smaller above it. The label's text comes
 * from the owner's PlaceholderText property when the owner's runtime type declares one, and its
 * brush follows the owner's Foreground. Callers switch between the two states with SetFloating,
 * and the adorner re-arranges itself whenever the owner's size changes.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PelbeVan.Resources
{
    // El texto "flotara" Arriba,abajo
    public sealed class FloatingPlaceholderAdorner : Adorner
    {
        private readonly VisualCollection _visuals;
        private readonly TextBlock _label;
        private readonly TranslateTransform _y;
        private readonly DoubleAnimation _toFloatY;
        private readonly DoubleAnimation _toRestY;
        private readonly DoubleAnimation _toFloatFS;
        private readonly DoubleAnimation _toRestFS;
        private readonly DoubleAnimation _toFloatO;
        private readonly DoubleAnimation _toRestO;

        // Reusar el TextBlocl de AutoSuggestBox tmb los NumberBox
        public FloatingPlaceholderAdorner(TextBox owner) : base(owner)
        {
            // The label starts 10 units down, the same Y as the resting animation's target, so the
            // first SetFloating(false) causes no visible jump.
            _y = new TranslateTransform(0, 10);

            // Animations
            _toFloatY = new DoubleAnimation(-6, Fast)
            {
                EasingFunction = new QuadraticEase
                {
                    EasingMode = EasingMode.EaseOut
                }
            };
            _toRestY = new DoubleAnimation(10, Fast)
            {
                EasingFunction = new QuadraticEase
                {
                    EasingMode = EasingMode.EaseOut
                }
            };

            // Floating shrinks the font from 12 to 10 and raises opacity from 0.7 to 0.9. The
            // resting targets match the label's initial FontSize and Opacity.
            _toFloatFS = new DoubleAnimation(10, Fast);
            _toRestFS = new DoubleAnimation(12, Fast);
            _toFloatO = new DoubleAnimation(0.9, Fast);
            _toRestO = new DoubleAnimation(0.7, Fast);

            // El uso del textblock
            _label = new TextBlock
            {
                Margin = new Thickness(8, 2, 0, 0),
                Opacity = 0.7,
                FontSize = 12,
                IsHitTestVisible = false,
                RenderTransform = _y
            };

            
            // The property is looked up by reflection on the owner's runtime type. An owner type
            // without PlaceholderText gets no text binding, and its label shows no text from this
            // adorner.
            if (owner.GetType().GetProperty("PlaceholderText") != null)
            {
                _label.SetBinding(TextBlock.TextProperty, new Binding("PlaceholderText")
                {
                    Source = owner,
                    Mode = BindingMode.OneWay
                });
            }

            _label.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground")
            {
                Source = owner,
                Mode = BindingMode.OneWay
            });


            _visuals = new VisualCollection(this)
            {
                _label
            };


            owner.SizeChanged += (_, __) => InvalidateArrange();
        }


        public void SetFloating(bool floating)
        {
            // Each animation sets only a To value, so a call made mid-transition continues from
            // the current animated value. All three run for 120 ms.
            _y.BeginAnimation(TranslateTransform.YProperty, floating ? _toFloatY : _toRestY);
            _label.BeginAnimation(TextBlock.FontSizeProperty, floating ? _toFloatFS : _toRestFS);
            _label.BeginAnimation(OpacityProperty, floating ? _toFloatO : _toRestO);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The label is laid out over the whole adorned area, and its Margin and the Y
            // transform place it within that area.
            _label.Arrange(new Rect(new Point(0, 0), finalSize));
            return finalSize;
        }

        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];

        private static readonly Duration Fast = TimeSpan.FromMilliseconds(120);
    }
}

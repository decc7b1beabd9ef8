/*
 * Content control with two dependency properties: IsBusy, false by default, and
 * PlaceholderCornerRadius. No change callbacks are registered, so changing either one affects only
 * the bindings, styles or triggers that read it.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan
{
    public class ShimmerHost : ContentControl
    {
        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(ShimmerHost), new PropertyMetadata(false));

        public CornerRadius PlaceholderCornerRadius
        {
            get => (CornerRadius)GetValue(PlaceholderCornerRadiusProperty);
            set => SetValue(PlaceholderCornerRadiusProperty, value);
        }

        /// <summary>
        /// The default is a uniform radius of 12 on all four corners.
        /// </summary>
        public static readonly DependencyProperty PlaceholderCornerRadiusProperty =
            DependencyProperty.Register(nameof(PlaceholderCornerRadius), typeof(CornerRadius), typeof(ShimmerHost), new PropertyMetadata(new CornerRadius(12)));
    }
}

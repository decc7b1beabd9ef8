/*
 * Content control that only declares two dependency properties, IsBusy with default false and
 * PlaceholderCornerRadius with default 12. The code has no callbacks or logic, so any visual
 * effect depends on a style or template that binds these values.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    public class ShimmerHost : ContentControl
    {
        /// <summary>
        /// Plain metadata with no change callback or layout flags, so setting it alone triggers
        /// nothing in code.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
                                                nameof(IsBusy),
                                                typeof(bool),
                                                typeof(ShimmerHost),
                                                new PropertyMetadata(false));

        /// <summary>
        /// Default is a uniform radius of 12 on all four corners.
        /// </summary>
        public static readonly DependencyProperty PlaceholderCornerRadiusProperty = DependencyProperty.Register(
                                                nameof(PlaceholderCornerRadius),
                                                typeof(CornerRadius),
                                                typeof(ShimmerHost),
                                                new PropertyMetadata(new CornerRadius(12)));

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public CornerRadius PlaceholderCornerRadius
        {
            get => (CornerRadius)GetValue(PlaceholderCornerRadiusProperty);
            set => SetValue(PlaceholderCornerRadiusProperty, value);
        }
    }
}

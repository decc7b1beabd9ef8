using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PelbeVan.UI.Converters
{
    /// <summary>
    /// A bool to the visibility set for true and for false (<see cref="TrueValue"/>,
    /// <see cref="FalseValue"/>); anything that is not true counts as false. Back: the visibility
    /// equal to <see cref="TrueValue"/> is true.
    /// </summary>
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        public Visibility TrueValue { get; set; } = Visibility.Visible;
        public Visibility FalseValue { get; set; } = Visibility.Collapsed;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? TrueValue : FalseValue;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v && v == TrueValue;
    }
}

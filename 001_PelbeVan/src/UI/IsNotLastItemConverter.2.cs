/*
 * Multi-value converter that expects an item index and an item count as ints, and collapses the
 * element only for the last index.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;


namespace PelbeVan.UI
{
    public class IsNotLastItemConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
                return Visibility.Visible;

            if (values[0] is int index && values[1] is int count)
                return index < count - 1 ? Visibility.Visible : Visibility.Collapsed;

            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}

/*
 * Multi-binding converter that turns an item's index, values[0], and a total count, values[1],
 * into a Visibility. Only the last item is collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PelbeVan.UI
{
    public class IsNotLastItemConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Default to not hidden
            if (values == null || values.Length < 2) return Visibility.Visible;

            if (values[0] is int index && values[1] is int total)
            {
                // Hide if it is the last item
                return index < (total - 1) ? Visibility.Visible : Visibility.Collapsed;
            }

            return Visibility.Visible;
        }

        /// <summary>
        /// The converter only works one way.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

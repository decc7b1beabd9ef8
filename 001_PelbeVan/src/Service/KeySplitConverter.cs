using System;
using System.Globalization;
using System.Windows.Data;

namespace PelbeVan.Service
{
    public class KeySplitConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string stringValue && !string.IsNullOrWhiteSpace(stringValue))
            {
                // Splits only on " + " with spaces, so "Ctrl + Shift + S" gives three keys, while
                // "Ctrl+S" stays one.
                return stringValue.Split(new[] { " + " }, StringSplitOptions.RemoveEmptyEntries); // Returns an array of strings
            }

            return Array.Empty<string>(); // Returns empty array if value is null/empty
        }

        /// <summary>
        /// One-way only, so writing a value back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException(); // Not needed for one-way binding
        }
    }

}

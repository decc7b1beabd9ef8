using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace PelbeVan.Controls
{
    /// <summary>
    /// Splits a filter-chip label ("Status: Posted 12") into its name and its trailing count.
    /// The count suffix is optional and only counts when it really is an integer.
    ///
    /// Convert    : full label → name          (parameter "count" picks the count instead)
    /// ConvertBack: not supported
    /// </summary>
    public sealed class FilterChipConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A null value becomes an empty label, which gives an empty name and no count.
            var s = (value as string ?? value?.ToString() ?? "").Trim();
            var i = s.LastIndexOf(' ');
            // Only an all-digit last word counts: "Status: Posted 12" gives "Status: Posted" and
            // "12", while "Posted" alone has no count.
            var hasCount = i > 0 && s.Substring(i + 1).All(char.IsDigit);
            if ((parameter as string) == "count")
                return hasCount ? s.Substring(i + 1) : "";
            return hasCount ? s.Substring(0, i) : s;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}

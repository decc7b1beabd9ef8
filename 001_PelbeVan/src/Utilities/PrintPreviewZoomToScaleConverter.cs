/*
 * Turns a numeric zoom value into a layout scale factor by dividing it by ten and clamping the
 * result.
 */
using System.Globalization;
using System.Windows.Data;

namespace PelbeVan.Utilities;

/// <summary>
/// แปลงค่า Zoom เป็นสเกล LayoutTransform เช่น 20 → 2.0
/// </summary>
public sealed class PrintPreviewZoomToScaleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not double, float or int count as 10, giving scale 1.0.
        double z = value switch
        {
            double d => d,
            float f => f,
            int i => i,
            _ => 10
        };

        // For example, 20 gives 2.0, 0 gives 0.1 and 80 gives 5.0.
        return Math.Clamp(z / 10.0, 0.1, 5.0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

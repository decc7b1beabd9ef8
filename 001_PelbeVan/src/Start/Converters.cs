using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml.Linq;

namespace PelbeVan.Start
{
    /// <summary>true -> Collapsed, false/null -> Visible (the opposite of BooleanToVisibilityConverter).</summary>
    public sealed class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v && v != Visibility.Visible;
    }

    /// <summary>
    /// Text colour for a cell with a highlight background: [0] the cell's background brush, [1] the
    /// list of highlight colours (items with a Color brush). On a highlight the text is black; on
    /// any other background the style's own colour stays.
    /// </summary>
    public sealed class BooleanToForegroundConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2 || values[0] is not SolidColorBrush back || values[1] is not IEnumerable list)
                return DependencyProperty.UnsetValue;
            foreach (var item in list)
            {
                var brush = item?.GetType().GetProperty("Color")?.GetValue(item) as SolidColorBrush;
                if (brush != null && brush.Color.R == back.Color.R && brush.Color.G == back.Color.G && brush.Color.B == back.Color.B)
                    return Brushes.Black;
            }
            return DependencyProperty.UnsetValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }

    /// <summary>
    /// SVG text (paths with their fill) -> an image to show in an Image. Only path elements are drawn;
    /// their data uses the path syntax WPF's geometry parser shares with SVG.
    /// </summary>
    public sealed class SvgToDrawingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string svg || string.IsNullOrWhiteSpace(svg))
                return null;
            try
            {
                var doc = XDocument.Parse(svg);
                var group = new DrawingGroup();
                foreach (var path in doc.Descendants().Where(e => e.Name.LocalName == "path"))
                {
                    string data = (string)path.Attribute("d");
                    if (string.IsNullOrWhiteSpace(data)) continue;
                    string fill = (string)path.Attribute("fill") ?? "#000000";
                    Brush brush = fill == "none" ? null : (Brush)new BrushConverter().ConvertFromString(fill);
                    group.Children.Add(new GeometryDrawing(brush, null, Geometry.Parse(data)));
                }
                var image = new DrawingImage(group);
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}

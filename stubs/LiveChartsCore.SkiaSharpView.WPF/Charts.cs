// Stand-in for the LiveChartsCore.SkiaSharpView.WPF package (not served here): WPF chart elements
// that hold their series and draw them through the served LiveChartsCore.SkiaSharpView image charts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    /// <summary>Holds the series and redraws them as an image whenever they or the size change.</summary>
    public abstract class ChartElement : FrameworkElement
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(IEnumerable<ISeries>), typeof(ChartElement),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public IEnumerable<ISeries> Series
        {
            get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        /// <summary>Draws the chart at the given pixel size.</summary>
        protected abstract SKImage Draw(int width, int height);

        protected override void OnRender(DrawingContext drawingContext)
        {
            int w = (int)ActualWidth, h = (int)ActualHeight;
            if (w <= 0 || h <= 0 || Series == null) return;
            try
            {
                using SKImage image = Draw(w, h);
                if (image == null) return;
                using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(png.ToArray());
                bitmap.EndInit();
                bitmap.Freeze();
                drawingContext.DrawImage(bitmap, new Rect(0, 0, w, h));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("chart draw failed: " + ex.Message);
            }
        }
    }

    public class CartesianChart : ChartElement
    {
        protected override SKImage Draw(int width, int height) =>
            new SKCartesianChart { Series = Series, Width = width, Height = height }.GetImage();
    }

    public class PieChart : ChartElement
    {
        protected override SKImage Draw(int width, int height) =>
            new SKPieChart { Series = Series, Width = width, Height = height }.GetImage();
    }
}

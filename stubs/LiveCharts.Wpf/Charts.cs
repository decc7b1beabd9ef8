// Stand-in for the LiveCharts and LiveCharts.Wpf packages, 0.x API (not served here): series,
// values and axes as the program builds them, and pie and column charts drawn with plain WPF drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LiveCharts
{
    public enum LegendLocation
    {
        None,
        Top,
        Bottom,
        Left,
        Right
    }

    /// <summary>The values of one series.</summary>
    public interface IChartValues : IList, INotifyCollectionChanged
    {
    }

    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
    }

    /// <summary>The series a chart shows.</summary>
    public class SeriesCollection : ObservableCollection<LiveCharts.Wpf.Series>
    {
    }
}

namespace LiveCharts.Wpf
{
    /// <summary>One series: a title, its values and its colour.</summary>
    public abstract class Series
    {
        /// <summary>
        /// Series is a plain class in this stub, so Title, Values, DataLabels and Fill are ordinary
        /// properties and setting one does not redraw the chart; in LiveCharts.Wpf a series is a
        /// WPF element whose settings are dependency properties that update the chart when they
        /// change.
        /// </summary>
        public string Title { get; set; }

        public IChartValues Values { get; set; }

        public bool DataLabels { get; set; }

        public Brush Fill { get; set; }

        internal IEnumerable<double> Numbers()
        {
            if (Values == null) yield break;
            foreach (object v in Values)
            {
                double d;
                try { d = Convert.ToDouble(v, CultureInfo.InvariantCulture); }
                catch { continue; }
                yield return d;
            }
        }
    }

    public class PieSeries : Series
    {
    }

    public class ColumnSeries : Series
    {
        public double MaxColumnWidth { get; set; } = 35;
    }

    /// <summary>An axis; its labels name the positions along it.</summary>
    public class Axis : FrameworkElement
    {
        public IList<string> Labels { get; set; }

        public string Title { get; set; }
    }

    public class AxesCollection : ObservableCollection<Axis>
    {
    }

    /// <summary>Base of the charts: holds the series and the legend place, and redraws when they change.</summary>
    public abstract class Chart : FrameworkElement
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(SeriesCollection), typeof(Chart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSeriesChanged));

        public static readonly DependencyProperty LegendLocationProperty = DependencyProperty.Register(
            nameof(LegendLocation), typeof(LegendLocation), typeof(Chart),
            new FrameworkPropertyMetadata(LegendLocation.None, FrameworkPropertyMetadataOptions.AffectsRender));

        protected static readonly Brush[] Palette =
        {
            new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)), new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36)),
            new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)), new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)),
            new SolidColorBrush(Color.FromRgb(0x9C, 0x27, 0xB0)), new SolidColorBrush(Color.FromRgb(0x60, 0x7D, 0x8B))
        };

        public SeriesCollection Series
        {
            get => (SeriesCollection)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        public LegendLocation LegendLocation
        {
            get => (LegendLocation)GetValue(LegendLocationProperty);
            set => SetValue(LegendLocationProperty, value);
        }

        protected Brush BrushOf(Series s, int index) => s.Fill ?? Palette[index % Palette.Length];

        protected FormattedText Text(string text, double size, Brush brush = null) => new(
            text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"),
            size, brush ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        /// <summary>Draws the legend at its place and returns the area left for the plot.</summary>
        protected Rect DrawLegend(DrawingContext dc, Rect area)
        {
            var items = Series?.ToList() ?? new List<Series>();
            if (LegendLocation == LegendLocation.None || items.Count == 0) return area;
            const double row = 18;
            if (LegendLocation is LegendLocation.Top or LegendLocation.Bottom)
            {
                double y = LegendLocation == LegendLocation.Top ? area.Top : area.Bottom - row;
                double x = area.Left;
                for (int i = 0; i < items.Count; i++)
                {
                    dc.DrawRectangle(BrushOf(items[i], i), null, new Rect(x, y + 4, 10, 10));
                    var t = Text(items[i].Title, 12);
                    dc.DrawText(t, new Point(x + 14, y + 1));
                    x += 24 + t.Width;
                }
                return LegendLocation == LegendLocation.Top
                    ? new Rect(area.Left, area.Top + row, area.Width, Math.Max(0, area.Height - row))
                    : new Rect(area.Left, area.Top, area.Width, Math.Max(0, area.Height - row));
            }
            double width = items.Max(s => Text(s.Title, 12).Width) + 20;
            double lx = LegendLocation == LegendLocation.Left ? area.Left : area.Right - width;
            for (int i = 0; i < items.Count; i++)
            {
                dc.DrawRectangle(BrushOf(items[i], i), null, new Rect(lx, area.Top + i * row + 4, 10, 10));
                dc.DrawText(Text(items[i].Title, 12), new Point(lx + 14, area.Top + i * row + 1));
            }
            return LegendLocation == LegendLocation.Left
                ? new Rect(area.Left + width, area.Top, Math.Max(0, area.Width - width), area.Height)
                : new Rect(area.Left, area.Top, Math.Max(0, area.Width - width), area.Height);
        }

        private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (Chart)d;
            if (e.OldValue is SeriesCollection old) old.CollectionChanged -= chart.OnSeriesCollectionChanged;
            if (e.NewValue is SeriesCollection now) now.CollectionChanged += chart.OnSeriesCollectionChanged;
        }

        /// <summary>
        /// Only replacing the Series property or adding, removing or replacing series in it
        /// triggers a redraw here; a change inside a ChartValues collection does not, whereas
        /// LiveCharts watches the values and updates the chart, animated, when they change.
        /// </summary>
        private void OnSeriesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();
    }

    /// <summary>A pie: one slice per value of each series, sized by its share of the total.</summary>
    public class PieChart : Chart
    {
        /// <summary>
        /// Slices and optional value labels are drawn once per render with no tooltips, hover
        /// effects or animations, unlike the LiveCharts PieChart, which has all three.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            var area = DrawLegend(dc, new Rect(0, 0, ActualWidth, ActualHeight));
            var series = Series?.ToList() ?? new List<Series>();
            var slices = series.SelectMany((s, i) => s.Numbers().Where(v => v > 0).Select(v => (s, i, v))).ToList();
            double total = slices.Sum(x => x.v);
            if (total <= 0 || area.Width <= 0 || area.Height <= 0) return;
            double r = Math.Min(area.Width, area.Height) / 2 - 4;
            if (r <= 0) return;
            var c = new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);
            double start = -90;
            foreach (var (s, i, v) in slices)
            {
                double sweep = v / total * 360;
                Brush brush = BrushOf(s, i);
                if (sweep >= 359.99)
                    dc.DrawEllipse(brush, new Pen(Brushes.White, 1), c, r, r);
                else
                    dc.DrawGeometry(brush, new Pen(Brushes.White, 1), Slice(c, r, start, sweep));
                if (s.DataLabels)
                {
                    double mid = (start + sweep / 2) * Math.PI / 180;
                    var t = Text(v.ToString("0.##", CultureInfo.CurrentCulture), 12, Brushes.White);
                    dc.DrawText(t, new Point(c.X + Math.Cos(mid) * r * 0.6 - t.Width / 2, c.Y + Math.Sin(mid) * r * 0.6 - t.Height / 2));
                }
                start += sweep;
            }
        }

        private static Geometry Slice(Point c, double r, double startDeg, double sweepDeg)
        {
            Point At(double deg) => new(c.X + r * Math.Cos(deg * Math.PI / 180), c.Y + r * Math.Sin(deg * Math.PI / 180));
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(c, true, true);
                ctx.LineTo(At(startDeg), true, false);
                ctx.ArcTo(At(startDeg + sweepDeg), new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true, false);
            }
            g.Freeze();
            return g;
        }
    }

    /// <summary>Columns: for each position along the X axis, one column per series, scaled to the largest value.</summary>
    public class CartesianChart : Chart
    {
        public AxesCollection AxisX { get; set; } = new();

        public AxesCollection AxisY { get; set; } = new();

        /// <summary>
        /// Only the columns, the X labels from the first X axis and a base line are drawn: AxisY
        /// and every axis Title are ignored, and there is no Y scale, gridline, tooltip or
        /// animation, all of which the LiveCharts CartesianChart provides.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            var area = DrawLegend(dc, new Rect(0, 0, ActualWidth, ActualHeight));
            var series = Series?.ToList() ?? new List<Series>();
            var values = series.Select(s => s.Numbers().ToList()).ToList();
            int positions = values.Count == 0 ? 0 : values.Max(v => v.Count);
            double max = values.SelectMany(v => v).DefaultIfEmpty(0).Max();
            if (positions == 0 || area.Width <= 0 || area.Height <= 20) return;
            var plot = new Rect(area.Left, area.Top, area.Width, area.Height - 18);
            dc.DrawLine(new Pen(Brushes.Gray, 1), plot.BottomLeft, plot.BottomRight);
            IList<string> labels = AxisX.FirstOrDefault()?.Labels;
            double slot = plot.Width / positions;
            for (int p = 0; p < positions; p++)
            {
                double width = Math.Min(slot * 0.8 / Math.Max(1, series.Count),
                    series.OfType<ColumnSeries>().Select(s => s.MaxColumnWidth).DefaultIfEmpty(35).Min());
                double x = plot.Left + p * slot + (slot - width * series.Count) / 2;
                for (int i = 0; i < series.Count; i++, x += width)
                {
                    if (p >= values[i].Count) continue;
                    double v = values[i][p];
                    double h = max > 0 ? Math.Max(0, v) / max * (plot.Height - 16) : 0;
                    dc.DrawRectangle(BrushOf(series[i], i), null, new Rect(x, plot.Bottom - h, Math.Max(1, width - 2), h));
                    if (series[i].DataLabels)
                    {
                        var t = Text(v.ToString("0.##", CultureInfo.CurrentCulture), 11);
                        dc.DrawText(t, new Point(x + (width - t.Width) / 2, plot.Bottom - h - t.Height));
                    }
                }
                if (labels != null && p < labels.Count)
                {
                    var t = Text(labels[p], 11);
                    dc.DrawText(t, new Point(plot.Left + p * slot + (slot - t.Width) / 2, plot.Bottom + 2));
                }
            }
        }
    }
}

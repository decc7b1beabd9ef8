/*
 * Draws a recorded lock pattern from a job card field's val. It places a square grid of dots on
 * the Pad canvas, joins the hit dots with a Trail polyline in the order they were hit, and writes
 * a text description. Render runs on Loaded and on every DataContext change. Each run removes only
 * the dots it added earlier, which _dots tracks, so Trail and anything else on Pad stay. Grid
 * size, the hit sequence and the description all come from LockPatternHelper.
 */
using ZendeRix.Helper;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PelbeVan.UI.jobcardReport
{
    public partial class patternValue : UserControl
    {
        readonly List<Ellipse> _dots = new();

        public patternValue()
        {
            InitializeComponent();
            Loaded += (_, _) => Render();
            DataContextChanged += (_, _) => Render();
        }

        // Centre of dot n, counted left to right, top to bottom.
        Point Centre(int dot, int grid)
        {
            // Example: with Pad.Width 150 on a 3×3 grid each cell is 50, so dot 5 (row 1, col 1)
            // centres at (75, 75).
            var cell = Pad.Width / grid;
            int row = (dot - 1) / grid, col = (dot - 1) % grid;
            return new Point(col * cell + cell / 2, row * cell + cell / 2);
        }

        void Render()
        {
            var raw = (DataContext as JobCardField)?.val;
            int grid = LockPatternHelper.ParseGrid(raw);
            var pattern = LockPatternHelper.Parse(raw);

            foreach (var dot in _dots) Pad.Children.Remove(dot);
            _dots.Clear();

            // Dots shrink as the grid grows but never below 6: grid 3 gives 14, grid 10 gives 6.
            double dotSize = Math.Max(6, 42.0 / grid);

            for (int i = 1; i <= grid * grid; i++)
            {
                var centre = Centre(i, grid);
                var dot = new Ellipse { Width = dotSize, Height = dotSize, StrokeThickness = 1.2 };
                Canvas.SetLeft(dot, centre.X - dotSize / 2);
                Canvas.SetTop(dot, centre.Y - dotSize / 2);
                Pad.Children.Add(dot);
                _dots.Add(dot);
            }

            // Order is meaningful, so the trail is a Polyline over the dots in the order they were hit.
            var points = new PointCollection();
            foreach (var dot in pattern) points.Add(Centre(dot, grid));
            Trail.Points = points;
            Trail.StrokeThickness = Math.Max(1, 6.0 / grid);

            var accent = TryFindResource("AccentFillColorDefaultBrush") as Brush ?? Brushes.DodgerBlue;
            var untouched = TryFindResource("ControlStrongStrokeColorDefaultBrush") as Brush ?? Brushes.Gray;

            for (int i = 0; i < _dots.Count; i++)
            {
                // Colour depends on membership, not on position in the sequence, so a dot hit more
                // than once looks the same as one hit once.
                bool hit = pattern.Contains(i + 1);
                _dots[i].Stroke = hit ? accent : untouched;
                _dots[i].Fill = hit ? accent : Brushes.Transparent;
            }

            tbSequence.Text = LockPatternHelper.Describe(raw);
        }
    }
}

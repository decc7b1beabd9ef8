using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace PelbeVan.UI.jobcard {
    /// <summary>
    /// The drawn pattern — press over a dot and drag.
    /// </summary>
    public partial class lockpattern : UserControl {

        private JobCardField _field;
        private readonly List<Ellipse> _dots = new List<Ellipse>();
        private readonly List<int> _drawn = new List<int>();
        private bool _drawing;
        private int _grid = 3;
        private int? _gridChosen;     // the operator's grid this open
        private bool _loadingGrids;

        public lockpattern() {
            InitializeComponent();
            // All three events go through Attach, and unloading detaches so the field no longer
            // holds this control through its handler.
            Loaded += (_, _) => Attach(DataContext as JobCardField);
            Unloaded += (_, _) => Attach(null);
            DataContextChanged += (_, _) => Attach(DataContext as JobCardField);
        }

        private void Attach(JobCardField field) {
            // Loaded after DataContextChanged hands over the same field; returning here avoids a
            // second subscription and keeps the operator's grid choice.
            if (ReferenceEquals(_field, field)) return;
            if (_field != null) _field.PropertyChanged -= Field_PropertyChanged;
            _field = field;
            if (_field != null) _field.PropertyChanged += Field_PropertyChanged;
            _gridChosen = null;
            // Choices must be loaded before LoadFromField, which selects one of them.
            LoadGridChoices();
            LoadFromField();
        }

        private void Field_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            // Reloading mid-stroke would wipe the dots being drawn; Finish clears _drawing before
            // it commits.
            if (_drawing || e.PropertyName != "val") return;
            LoadFromField();
        }

        // --- the grids this field offers (its drawing lists) ---

        private List<int> AllowedGrids() =>
            LockPatternHelper.AllowedGrids(_field?.Listitems?.Select(o => o.Name));

        /// <summary>
        /// The grid picker: one entry per allowed grid, hidden when only one is allowed.
        /// </summary>
        private void LoadGridChoices() {
            // Suppresses GridPicker_SelectionChanged while the list is replaced.
            _loadingGrids = true;
            try {
                var allowed = AllowedGrids();
                GridPicker.ItemsSource = allowed.Select(LockPatternHelper.GridOptionName).ToList();
                GridPicker.Visibility = allowed.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { _loadingGrids = false; }
        }

        private void LoadFromField() {
            var allowed = AllowedGrids();

            // The operator's grid this open is kept while the field is EMPTY, so clearing a
            // card keeps the pad on that grid rather than falling back to the default.
            var parsed = LockPatternHelper.Parse(_field?.val);
            var parsedGrid = LockPatternHelper.ParseGrid(_field?.val);
            // A stored pattern keeps its own grid. An empty value uses this open's choice, else
            // the stored grid if allowed, else the first allowed grid.
            _grid = parsed.Count > 0
                ? parsedGrid
                : (_gridChosen ?? (allowed.Contains(parsedGrid) ? parsedGrid : allowed[0]));

            _loadingGrids = true;
            try { GridPicker.SelectedItem = LockPatternHelper.GridOptionName(_grid); }
            finally { _loadingGrids = false; }

            _drawn.Clear();
            _drawn.AddRange(parsed);
            BuildDots();
            Render();
        }

        private void GridPicker_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_loadingGrids || GridPicker.SelectedItem is not string label) return;
            // Maps the label back through the same helper that built the list.
            var grid = LockPatternHelper.AllowedGrids(new[] { label })[0];
            // Reselecting the current grid keeps the drawn pattern.
            if (grid == _grid) return;

            _gridChosen = grid;
            _grid = grid;
            _drawn.Clear();          // a re-fit pattern, not a mangled one
            BuildDots();
            Render();
            // Switching grids stores an empty pattern on the new grid.
            Commit();
        }

        // --- the pad ---

        private void BuildDots() {
            // Only dot ellipses are removed; the Trail polyline stays on the canvas.
            foreach (var d in _dots) Pad.Children.Remove(d);
            _dots.Clear();

            // 66/grid, never below 10: 3x3 gives 22, 5x5 gives 13.2, 7x7 gives 10.
            var size = DotSize;
            for (var dot = 1; dot <= _grid * _grid; dot++) {
                var at = Centre(dot);
                var dotEl = new Ellipse { Width = size, Height = size, StrokeThickness = 1.5, IsHitTestVisible = false };
                Canvas.SetLeft(dotEl, at.X - size / 2);
                Canvas.SetTop(dotEl, at.Y - size / 2);
                Pad.Children.Add(dotEl);
                _dots.Add(dotEl);
            }
        }

        /// <summary>
        /// Dots shrink as the grid grows, floored at 10 so a 3x3 dot keeps its size.
        /// </summary>
        private double DotSize => Math.Max(10, 66d / _grid);

        private Point Centre(int dot) {
            // Dots are numbered from 1, row by row. On the 200-wide pad, 3x3 cells are 66.7 wide,
            // so dot 5 sits at (100,100).
            var cell = Pad.Width / _grid;
            var row = (dot - 1) / _grid;
            return new Point((dot - 1) % _grid * cell + cell / 2, row * cell + cell / 2);
        }

        /// <summary>The dot under a pad point, or 0 — only inside a dot's own footprint.</summary>
        private int DotAt(Point p) {
            // 0.42 of a cell is under half, so the gap between dots hits nothing. On 3x3 the reach
            // is 28.
            var reach = Pad.Width / _grid * 0.42;
            for (var dot = 1; dot <= _grid * _grid; dot++) {
                var c = Centre(dot);
                var dx = p.X - c.X;
                var dy = p.Y - c.Y;
                if (dx * dx + dy * dy <= reach * reach) return dot;
            }
            return 0;
        }

        private void Pad_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Every press starts a fresh pattern.
            _drawn.Clear();
            _drawing = true;
            // Capture keeps move and up events coming when the pointer leaves the pad.
            Pad.CaptureMouse();
            Extend(DotAt(e.GetPosition(Pad)));
            Render(e.GetPosition(Pad));
            e.Handled = true;
        }

        private void Pad_MouseMove(object sender, MouseEventArgs e) {
            if (!_drawing) return;
            var p = e.GetPosition(Pad);
            Extend(DotAt(p));
            Render(p);
        }

        private void Pad_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (!_drawing) return;
            // Releasing capture raises LostMouseCapture, which already calls Finish; the _drawing
            // guard makes this second call return at once.
            Pad.ReleaseMouseCapture();
            Finish();
            e.Handled = true;
        }

        /// <summary>
        /// Alt-tab or a click elsewhere mid-draw misses the button-up entirely — without this the
        /// pad would be left "drawing" with the field half-written.
        /// </summary>
        private void Pad_LostMouseCapture(object sender, MouseEventArgs e) => Finish();

        private void Finish() {
            if (!_drawing) return;
            _drawing = false;
            Render();
            Commit();
        }

        // --- buttons ---

        private void ClearButton_Click(object sender, RoutedEventArgs e) {
            _drawn.Clear();
            Render();
            Commit();
        }

        /// <summary>Add a dot, first completing the THROUGH-path — see <see cref="LockPatternHelper.DotsBetween"/>.</summary>
        private void Extend(int dot) {
            // Gaps return 0, and a dot already used is never added again.
            if (dot == 0 || _drawn.Contains(dot)) return;
            if (_drawn.Count > 0) {
                // Crossed dots go in before the target dot, skipping any already used.
                foreach (var crossed in LockPatternHelper.DotsBetween(_drawn[^1], dot, _grid)) {
                    if (!_drawn.Contains(crossed)) _drawn.Add(crossed);
                }
            }
            _drawn.Add(dot);
        }

        private void Commit() {
            if (_field == null) return;
            var value = LockPatternHelper.Format(_grid, _drawn);
            // Writing only on change avoids a needless PropertyChanged and reload.
            if (_field.val != value) _field.val = value;
        }

        // --- presentation ---

        /// <summary>Draws the pattern on the shared canvas. Engaged dots recolour, the trail runs between them.</summary>
        private void Render(Point? cursor = null) {
            var trail = new PointCollection();
            foreach (var dot in _drawn) trail.Add(Centre(dot));
            // The cursor tail appears only while drawing and after a first dot.
            if (cursor != null && _drawn.Count > 0) trail.Add(cursor.Value);   // line follows the finger
            Trail.Points = trail;
            // Thins with grid size: 3 for 3x3, down to 1.5 for 6x6 and larger.
            Trail.StrokeThickness = Math.Max(1.5, 9d / _grid);

            // Engaged = the accent colour, filled; an unengaged dot keeps a neutral stroke.
            var strong = TryFindResource("AccentFillColorDefaultBrush") as Brush ?? Brushes.DodgerBlue;
            // Looked up on each render so a theme change applies at the next redraw.
            var faint  = TryFindResource("ControlStrongStrokeColorDefaultBrush") as Brush ?? Brushes.Gray;
            for (var i = 0; i < _dots.Count; i++) {
                // _dots[i] holds dot i+1.
                var engaged = _drawn.Contains(i + 1);
                _dots[i].Stroke = engaged ? strong : faint;
                _dots[i].Fill = engaged ? strong : Brushes.Transparent;
            }

            tbSequence.Text = _drawn.Count == 0
                ? $"{LockPatternHelper.GridOptionName(_grid)}: —"
                : LockPatternHelper.Describe(LockPatternHelper.Format(_grid, _drawn));
        }
    }
}

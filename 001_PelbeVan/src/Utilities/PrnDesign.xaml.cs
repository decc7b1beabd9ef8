/*
 * Draws an on-screen preview of a label printer command template and annotates it with the label
 * dimensions. A refresh runs on load, on each editor text change and on the view model's
 * PreviewChanged event. Each refresh asks PrnTemplateHelper.BuildPreview for the command text,
 * shows it in the code box, then clears and rebuilds previewCanvas. RenderVisual turns TEXT,
 * BARCODE, QRCODE and PUTBMP lines into WPF elements at their given coordinates. LayoutAndAnnotate
 * then measures those elements, shifts everything right and down to leave ruler space, adds label
 * outlines and dimension lines from VM.GeneralSettings, resizes the canvas and fills the legend.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ZendeRix.cs;
using ZendeRix.VM;

namespace PelbeVan.Utilities
{
    public partial class PrnDesign : Wpf.Ui.Controls.FluentWindow
    {
        // 8 dots/mm assumed for 203dpi label print (readable preview).
        private const double DotsPerMm = 8;
        // Canvas margins: extra space for measurement rulers & dimension lines.
        private const double LeftSpace = 78; // x+LeftSpace gives room for vertical rulers
        private const double TopSpace = 60;  // y+TopSpace gives room for above-Y dims
        private const double EdgeSpace = 24; // width/height extension margin
        private static readonly Brush DimBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246)); // blue-500
        private static readonly Brush LabelFill = Brushes.White;
        private static readonly Brush LabelStroke = new SolidColorBrush(Color.FromRgb(85, 85, 85)); // gray

        /// <summary>
        /// Holds the settings the layout reads and raises PreviewChanged when a redraw is due; it
        /// is created with the window, so each window has its own.
        /// </summary>
        private readonly PrnDesignVM VM = new();

        public PrnDesign()
        {
            // Set before InitializeComponent so bindings created while the markup loads resolve
            // against the view model from the start.
            DataContext = VM;
            InitializeComponent();
            VM.PreviewChanged += RefreshPreview;
            // Detaches the handler on close so the view model stops calling into a closed window.
            Closed += (_, _) => VM.PreviewChanged -= RefreshPreview;
            // The first render waits for Loaded, when the named canvas, code box and legend exist.
            Loaded += (_, _) => RefreshPreview();
        }

        private void txtEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshPreview();
        }


        #region Dynamic Rendering for PRG Template

        private void RefreshPreview()
        {
            // Text or view-model events can arrive before the markup has connected the canvas, so
            // rendering is skipped until the canvas exists.
            if (previewCanvas == null)
            {
                return;
            }
            string prn;
            try
            {
                prn = PrnTemplateHelper.BuildPreview();
            }
            catch (Exception ex)
            {
                prn = ex.Message;
            }
            if (txtPrnCode != null)
            {
                txtPrnCode.Text = prn;
            }
            RenderVisual(prn);
        }

        // Renders TEXT/BARCODE/QRCODE/PUTBMP commands as WPF visuals on the Canvas,
        // then positions the layout and adds label outline + dimension annotations
        // (W/H/Gap/Total dimension lines, parameter legend). All values are resolved from VM.GeneralSettings.
        private void RenderVisual(string prn)
        {
            previewCanvas.Children.Clear();

            // CRLF is folded to LF before splitting. Each line is trimmed and matched by prefix,
            // ignoring case. The keyword is cut off and the rest, e.g. " 10,20,...", goes to the
            // drawer, whose Split trims each field. Lines starting with any other word are
            // ignored.
            string[] lines = prn.Replace("\r\n", "\n").Split('\n');
            foreach (string raw in lines)
            {
                string t = raw.Trim();
                if (t.StartsWith("TEXT", StringComparison.OrdinalIgnoreCase)) DrawText(t[4..]);
                else if (t.StartsWith("BARCODE", StringComparison.OrdinalIgnoreCase)) DrawBarcode(t[7..]);
                else if (t.StartsWith("QRCODE", StringComparison.OrdinalIgnoreCase)) DrawQr(t[6..]);
                else if (t.StartsWith("PUTBMP", StringComparison.OrdinalIgnoreCase)) DrawImage(t[6..]);
            }

            // Runs after every command is drawn because it measures the canvas children to place
            // the outline and dimensions.
            LayoutAndAnnotate();
        }

        // Single entry point: bounding-box computation, margin shift, label outline + dims + legend.
        // Resolves params from VM.GeneralSettings (no UI controls).
        private void LayoutAndAnnotate()
        {
            double mmToDot = DotsPerMm;
            // BarW and BarH fall back to 50 and 25 mm when they do not parse; the other settings
            // are used as stored.
            double labelWmm = ToDouble(VM.GeneralSettings.BarW, 50);
            double labelHmm = ToDouble(VM.GeneralSettings.BarH, 25);
            double gapH = VM.GeneralSettings.BarGapH;
            double gapV = VM.GeneralSettings.BarGapV;
            double offsetMm = VM.GeneralSettings.BarOffset;
            bool twoLables = VM.GeneralSettings.BarTwoLable;

            double labelW = labelWmm * mmToDot;
            double labelH = labelHmm * mmToDot;
            // Distance from the first label to the second, in canvas units; e.g. 50 mm width and 3
            // mm gap give (50 + 3) × 8 = 424.
            double copyShiftX = twoLables ? (labelWmm + gapH) * mmToDot : 0;
            double originX = 0;

            // --- Pass 1: compute content bounding box ---
            var kids = new List<(FrameworkElement fe, double x, double y, double w, double h)>();
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (UIElement child in previewCanvas.Children)
            {
                if (child is not FrameworkElement fe) continue;
                // DesiredSize is only valid after Measure. Render transforms are not part of
                // layout, so rotated or stretched items count with their untransformed size.
                fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double x = Canvas.GetLeft(fe), y = Canvas.GetTop(fe);
                double w = fe.DesiredSize.Width, h = fe.DesiredSize.Height;
                kids.Add((fe, x, y, w, h));
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x + w);
                maxY = Math.Max(maxY, y + h);
            }

            bool hasContent = kids.Count > 0;
            double leftMargin = LeftSpace - originX;
            double topMargin = TopSpace;

            // --- Pass 2: shift content so nothing lies left of or above the canvas origin ---
            double shiftX = leftMargin, shiftY = topMargin;
            // Starts from the fixed ruler margins and adds more only if content would still sit
            // left of or above zero. E.g. minX = -100 with shiftX 78 gives -22, so shiftX becomes
            // 100 and the leftmost element lands at 0.
            if (hasContent)
            {
                shiftX -= Math.Min(0, minX + shiftX);
                shiftY -= Math.Min(0, minY + shiftY);
            }

            // Move content elements.
            foreach (var k in kids)
            {
                Canvas.SetLeft(k.fe, k.x + shiftX);
                Canvas.SetTop(k.fe, k.y + shiftY);
            }

            // Label outline rects — inserted BELOW content in z-order.
            var outlinePositions = twoLables ? new[] { 0.0, copyShiftX } : new[] { copyShiftX };
            foreach (double cx in outlinePositions)
            {
                var br = new Rectangle { Width = labelW, Height = labelH, Fill = LabelFill, Stroke = LabelStroke, StrokeThickness = 1 };
                Canvas.SetLeft(br, cx + shiftX);
                Canvas.SetTop(br, shiftY);
                previewCanvas.Children.Insert(0, br);
            }

            // --- Pass 3: dimension annotations ---
            double labelLeft = originX + shiftX;
            double labelTop = shiftY;
            // The width dimension runs 16 px above the label and the height dimension 16 px to its
            // left, inside the ruler margins.
            AddDimH(labelLeft, labelLeft + labelW, labelTop - 16, "W " + Trim(labelWmm) + " mm");
            AddDimV(labelLeft - 16, labelTop, labelTop + labelH, "H " + Trim(labelHmm) + " mm");
            if (twoLables)
            {
                double label2Left = copyShiftX + shiftX;
                // The gap dimension below the labels is drawn only when the second label starts
                // past the first one's right edge, which a zero or negative gap prevents.
                if (label2Left > labelLeft + labelW)
                {
                    AddDimH(labelLeft + labelW, label2Left, labelTop + labelH + 16, "Gap " + Trim(gapH) + " mm");
                }
                // The total line sits 40 px above the label, clear of the width line; its text is
                // 2 × width + gap, e.g. 2 × 50 + 3 = 103 mm.
                AddDimH(labelLeft, label2Left + labelW, labelTop - 40, "Total " + Trim(twoLables ? (2 * labelWmm + gapH) : labelWmm) + " mm");
            }

            double totalW = 0, totalH = 0;
            foreach (UIElement child in previewCanvas.Children)
            {
                if (child is not FrameworkElement fe) continue;
                double x = Canvas.GetLeft(fe), y = Canvas.GetTop(fe);
                // Dimension Line shapes carry their position in X1..Y2 and have no Canvas.Left or
                // Top, so they read as NaN and are skipped; their text blocks still count.
                if (double.IsNaN(x) || double.IsNaN(y)) continue;
                fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                totalW = Math.Max(totalW, x + fe.DesiredSize.Width);
                totalH = Math.Max(totalH, y + fe.DesiredSize.Height);
            }
            // The canvas grows to the far edge of every placed element plus EdgeSpace of free room
            // on the right and bottom.
            previewCanvas.Width = totalW + EdgeSpace;
            previewCanvas.Height = totalH + EdgeSpace;

            // --- Update legend rows (bound to ItemsControl) ---
            double marginLeftMm = 0, marginTopMm = 0, contentWmm = 0, contentHmm = 0;
            if (hasContent)
            {
                double minMm = double.MaxValue, minYMm = double.MaxValue;
                foreach (var k in kids)
                {
                    // In two-label mode, an element at or beyond the copy offset is measured from
                    // the second label, otherwise from the first. The unshifted positions are
                    // used, so margins are relative to the label; e.g. x = 80 gives an 80 / 8 = 10
                    // mm left margin.
                    double logicalX = twoLables
                        ? (k.x >= copyShiftX ? copyShiftX : 0)
                        : copyShiftX;
                    minMm = Math.Min(minMm, k.x - logicalX);
                    minYMm = Math.Min(minYMm, k.y);
                }
                marginLeftMm = minMm / mmToDot;
                marginTopMm = minYMm / mmToDot;
                // Content size comes from the pass-one bounds; with two labels it spans elements
                // on both.
                contentWmm = (maxX - minX) / mmToDot;
                contentHmm = (maxY - minY) / mmToDot;
            }
            double totalWmm = twoLables ? 2 * labelWmm + gapH : labelWmm;
            SetLegend(new[]
            {
                ("Label W:", Trim(labelWmm) + " mm"),
                ("Label H:", Trim(labelHmm) + " mm"),
                ("Total W:", Trim(totalWmm) + " mm"),
                ("Offset:", Trim(offsetMm) + " mm"),
                ("Gap V:", Trim(gapV) + " mm"),
                ("Gap H:", Trim(gapH) + " mm"),
                ("Left margin:", Trim(marginLeftMm) + " mm"),
                ("Top margin:", Trim(marginTopMm) + " mm"),
                ("Content:", Trim(contentWmm) + " × " + Trim(contentHmm) + " mm"),
            });
        }

        // Fills the legend ItemsControl with a fresh list of (label, value) rows.
        private void SetLegend(IEnumerable<(string, string)> rows)
        {
            if (measureList == null) return;
            var list = new List<object>();
            // The anonymous objects expose Label and Value properties for binding by name. A new
            // list replaces ItemsSource on each call rather than the old one being updated.
            foreach (var (label, value) in rows) list.Add(new { Label = label, Value = value });
            measureList.ItemsSource = list;
        }

        private void AddDimH(double x1, double x2, double y, string text)
        {
            AddLine(x1, y, x2, y);
            // The end ticks reach 5 px on each side of the line; the text is centred horizontally
            // 18 px above it.
            AddLine(x1, y - 5, x1, y + 5);
            AddLine(x2, y - 5, x2, y + 5);
            var tb = MakeDimText(text);
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tb, (x1 + x2) / 2 - tb.DesiredSize.Width / 2);
            Canvas.SetTop(tb, y - 18);
            previewCanvas.Children.Add(tb);
        }

        private void AddDimV(double x, double y1, double y2, string text)
        {
            AddLine(x, y1, x, y2);
            AddLine(x - 5, y1, x + 5, y1);
            AddLine(x - 5, y2, x + 5, y2);
            var tb = MakeDimText(text);
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The text ends 6 px left of the line and is centred vertically between the ticks.
            Canvas.SetLeft(tb, x - 6 - tb.DesiredSize.Width);
            Canvas.SetTop(tb, (y1 + y2) / 2 - tb.DesiredSize.Height / 2);
            previewCanvas.Children.Add(tb);
        }

        private void AddLine(double x1, double y1, double x2, double y2)
        {
            previewCanvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = DimBrush, StrokeThickness = 1 });
        }

        private static TextBlock MakeDimText(string text)
        {
            return new TextBlock { Text = text, Foreground = DimBrush, FontSize = 13, FontFamily = new FontFamily("Arial") };
        }

        /// <summary>
        /// Formats with at most two decimals and a dot separator, e.g. 50 → "50", 12.5 → "12.5",
        /// 3.14159 → "3.14".
        /// </summary>
        private static string Trim(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        private void DrawText(string args)
        {
            var p = Split(args);
            if (p.Count < 7) return;
            // Fields used are 0 x, 1 y, 3 rotation, 4 and 5 multipliers and 6 text; field 2 only
            // counts toward the minimum. Font size is 6 per unit of field 5 with an 8 minimum,
            // e.g. 1 → 8 and 2 → 12.
            double x = ToDouble(p[0], 0), y = ToDouble(p[1], 0), r = ToDouble(p[3], 0), hMul = ToDouble(p[4], 1), wMul = ToDouble(p[5], 1);
            string text = p[6];
            var tb = new TextBlock { Text = text, Foreground = Brushes.Black, FontFamily = new FontFamily("Arial"), FontSize = Math.Max(8.0, wMul * 6) };
            // Horizontal stretch is field 4 over field 5, e.g. 2 and 1 give scale 2; the 0.001
            // floor stops a zero divisor from dividing by zero.
            ApplyTransform(tb, x, y, r, hMul / Math.Max(wMul, 0.001));
            previewCanvas.Children.Add(tb);
        }

        private void DrawBarcode(string args)
        {
            var p = Split(args);
            if (p.Count < 9) return;
            // Fields used are 0 x, 1 y, 3 bar height (40 if unparsable), 4 text flag, 5 rotation
            // and 8 content.
            double x = ToDouble(p[0], 0), y = ToDouble(p[1], 0), h = ToDouble(p[3], 40), human = ToDouble(p[4], 0), rotation = ToDouble(p[5], 0);
            string content = p[8];
            // Preview uses a deterministic bar pattern (not a decodable barcode) —
            // the device prints the real symbol.
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            sp.Children.Add(BuildBars(content, h));
            // Any nonzero value in field 4 adds the content as text under the bars.
            if (human != 0)
            {
                sp.Children.Add(new TextBlock { Text = content, Foreground = Brushes.Black, FontFamily = new FontFamily("Arial"), FontSize = 14, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            }
            ApplyTransform(sp, x, y, rotation, 1);
            previewCanvas.Children.Add(sp);
        }

        private void DrawQr(string args)
        {
            var p = Split(args);
            if (p.Count < 7) return;
            // Fields used are 0 x, 1 y, 3 cell size (4 if unparsable) and 5 rotation. Content is
            // taken from the last field, so extra fields before it are tolerated.
            double x = ToDouble(p[0], 0), y = ToDouble(p[1], 0), cell = ToDouble(p[3], 4), rotation = ToDouble(p[5], 0);
            string content = p[p.Count - 1];
            int n = 21;
            // The grid is always 21 × 21 cells whatever the content length; e.g. cell 4 gives an
            // 84 px square.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = n, Columns = n, Width = cell * n, Height = cell * n, Background = Brushes.White };
            // String hashes stay the same within one process, so the same content draws the same
            // pattern on every refresh.
            int seed = content?.GetHashCode() ?? 0;
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c < n; c++)
                {
                    grid.Children.Add(new Rectangle { Fill = QrCell(r, c, n, seed) ? Brushes.Black : Brushes.White });
                }
            }
            ApplyTransform(grid, x, y, rotation, 1);
            previewCanvas.Children.Add(grid);
        }

        private static bool QrCell(int r, int c, int n, int seed)
        {
            bool finder(int br, int bc)
            {
                int rr = r - br, cc = c - bc;
                if (rr < 0 || cc < 0 || rr > 6 || cc > 6) return false;
                return rr == 0 || rr == 6 || cc == 0 || cc == 6 || (rr >= 2 && rr <= 4 && cc >= 2 && cc <= 4);
            }
            // The top-left, top-right and bottom-left 7 × 7 corner squares draw a ring with a 3 ×
            // 3 centre; e.g. r = 3, c = 3 is black and r = 1, c = 3 is white.
            if (r < 7 && c < 7) return finder(0, 0);
            if (r < 7 && c >= n - 7) return finder(0, n - 7);
            if (r >= n - 7 && c < 7) return finder(n - 7, 0);
            // The one-cell band around each corner square stays white; && binds tighter than ||,
            // so each pair of tests names one corner.
            if (r < 8 && c < 8 || r < 8 && c >= n - 8 || r >= n - 8 && c < 8) return false;
            // Other cells take the low bit of the seed mixed with row and column, giving a fixed
            // pseudo-random fill for a given seed.
            return ((seed ^ r * 73856093 ^ c * 19349663) & 1) == 0;
        }

        private void DrawImage(string args)
        {
            var p = Split(args);
            // Fields used are 0 x, 1 y and 2 file path; no rotation or scaling is applied.
            if (p.Count < 3) return;
            double x = ToDouble(p[0], 0), y = ToDouble(p[1], 0);
            FrameworkElement img = LoadImageOrPlaceholder(p[2]);
            Canvas.SetLeft(img, x);
            Canvas.SetTop(img, y);
            previewCanvas.Children.Add(img);
        }

        private static FrameworkElement LoadImageOrPlaceholder(string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(path);
                    bmp.EndInit();
                    var w = bmp.PixelWidth > 0 ? bmp.PixelWidth : 80;
                    var h = bmp.PixelHeight > 0 ? bmp.PixelHeight : 80;
                    // Images are only shrunk, so that the longer side is at most 160; e.g. 400 ×
                    // 200 becomes 160 × 80, and smaller images keep their size.
                    double scale = Math.Min(1, 160 / (double)Math.Max(w, h));
                    return new Image { Source = bmp, Width = w * scale, Height = h * scale, Stretch = Stretch.Uniform };
                }
                catch { }
            }
            // A blank path, a missing file or any load failure, including a relative path that the
            // Uri constructor rejects, ends here with a 90 × 70 grey box labelled IMAGE.
            var ph = new Border { Width = 90, Height = 70, Background = new SolidColorBrush(Color.FromRgb(0xdd, 0xdd, 0xdd)), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
            ph.Child = new TextBlock { Text = "IMAGE", Foreground = Brushes.Gray, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            return ph;
        }

        private static FrameworkElement BuildBars(string content, double height)
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Draw deterministic code128-like width pattern from content chars.
            int bars = Math.Max(12, content.Length * 3);
            for (int i = 0; i < bars; i++)
            {
                char ch = content.Length > 0 ? content[i % content.Length] : 'X';
                // Width is 2 to 5 px and colour follows the parity of character code plus index;
                // e.g. 'A' (65) at i = 0 gives width 3 and white.
                double width = 2 + (ch + i) % 4;
                bool black = (ch + i) % 2 == 0;
                panel.Children.Add(new Rectangle { Width = width, Height = height, Fill = black ? Brushes.Black : Brushes.White });
            }
            return panel;
        }

        private static void ApplyTransform(FrameworkElement fe, double x, double y, double rotation, double scaleX)
        {
            Canvas.SetLeft(fe, x);
            Canvas.SetTop(fe, y);
            var tg = new TransformGroup();
            // Scale and rotation are added only when they differ noticeably from identity, and a
            // non-positive scale is ignored. Scale is added first, so it stretches along the
            // element's own width before rotation.
            if (scaleX > 0 && Math.Abs(scaleX - 1) > 0.01) tg.Children.Add(new ScaleTransform(scaleX, 1));
            if (Math.Abs(rotation) > 0.01) tg.Children.Add(new RotateTransform(rotation));
            fe.RenderTransform = tg;
            // A top-left origin makes rotation and stretch pivot on the placed x, y point.
            fe.RenderTransformOrigin = new Point(0, 0);
        }

        private static List<string> Split(string s)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            bool quote = false;
            foreach (char ch in s)
            {
                // Quote characters are dropped and switch a mode in which commas are kept; e.g.
                // 10,20,"a,b" yields 10, 20 and a,b.
                if (ch == '"') { quote = !quote; continue; }
                if (ch == ',' && !quote) { list.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(ch);
            }
            // The last field is always added, so an empty string yields one empty field and the
            // drawers' count checks see 1.
            list.Add(sb.ToString().Trim());
            return list;
        }

        private static double ToDouble(string s, double fallback)
        {
            // Accepts any number style with invariant culture, so the decimal separator is a dot;
            // null or unparsable text returns the fallback.
            return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        #endregion


    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeVan.Utilities;

namespace PelbeVan.cs
{
    /// <summary>
    /// The desktop's WPF helpers: Enter-to-next-field and numeric-only key handlers, report grids
    /// and tables sent to the print preview, element cloning, images for WPF controls, installed
    /// printers and visual-tree searches. The library's own helpers stand in ZendeRix.cs.PelbeVanHelper1.
    /// </summary>
    public static class PelbeVanHelper1
    {
        #region input handlers

        /// <summary>
        /// KeyDown/KeyUp handler: Enter moves the focus to the next control, as Tab does, and the
        /// key is handled. Other keys are left alone.
        /// </summary>
        public static void NextTab(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Return) return;
            var request = new TraversalRequest(FocusNavigationDirection.Next);
            if (sender is UIElement element)
                element.MoveFocus(request);
            else if (Keyboard.FocusedElement is UIElement focused)
                focused.MoveFocus(request);
            e.Handled = true;
        }

        /// <summary>
        /// PreviewTextInput handler that lets only digits and one decimal point through (a minus at
        /// the start of an empty box too).
        /// </summary>
        public static void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            var current = (sender as TextBox)?.Text ?? "";
            foreach (var ch in e.Text ?? "")
            {
                if (char.IsDigit(ch)) continue;
                if (ch == '.' && !current.Contains('.')) continue;
                if (ch == '-' && current.Length == 0) continue;
                e.Handled = true;
                return;
            }
        }

        /// <summary>TextChanged handler: the text box's text becomes upper case, caret kept at the end.</summary>
        public static void TextChangeToUpper(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox box) return;
            var upper = box.Text.ToUpper();
            if (upper == box.Text) return;
            var caret = box.CaretIndex;
            box.Text = upper;
            box.CaretIndex = Math.Min(caret, upper.Length);
        }

        /// <summary>GotFocus handler: selects the whole text of the text box that got the focus.</summary>
        public static void SelectAllText(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box)
                box.Dispatcher.BeginInvoke(new Action(box.SelectAll));
            else if (sender is PasswordBox pb)
                pb.SelectAll();
        }

        #endregion

        #region reports to print

        /// <summary>
        /// Sends up to four report tables (a DataGrid's rows or a DataTable each) and their footer
        /// grids to the print preview under the heading and sub-heading. printType is the number of
        /// columns the preview lays the tables in; type the preview's print type ("Report", or
        /// "PdfPrint" to save a PDF); Key, when given, names the print type instead.
        /// </summary>
        public static void Gridtoprinttable(string Heading, string SubHeading, object dt1, object dt2 = null, object dt3 = null, object dt4 = null,
            Grid grid1 = null, Grid grid2 = null, Grid grid3 = null, Grid grid4 = null, int printType = 1, string type = "Report",
            List<string> dt1ColHide = null, List<string> dt2ColHide = null, List<string> dt3ColHide = null, List<string> dt4ColHide = null,
            string Key = null)
        {
            var preview = new PrintPreview(string.IsNullOrEmpty(Key) ? type : Key, Heading, SubHeading, "",
                AsTable(dt1), AsTable(dt2), AsTable(dt3), AsTable(dt4), grid1, grid2, grid3, grid4, printType,
                dt1ColHide, dt2ColHide, dt3ColHide, dt4ColHide);
            preview.ShowDialog();
        }

        /// <summary>
        /// Prints report tables that are already DataTables (receipts beside payments ...): one
        /// column of the preview per table given.
        /// </summary>
        public static void tabletoprinttable1(string Heading, string SubHeading, DataTable dt1, DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null,
            Grid grid1 = null, Grid grid2 = null, Grid grid3 = null, Grid grid4 = null)
        {
            int col = Math.Max(1, new[] { dt1, dt2, dt3, dt4 }.Count(t => t != null));
            var preview = new PrintPreview("Report", Heading, SubHeading, "", dt1, dt2, dt3, dt4, grid1, grid2, grid3, grid4, col);
            preview.ShowDialog();
        }

        private static DataTable AsTable(object source) => source switch
        {
            null => null,
            DataTable table => table,
            DataView view => view.ToTable(),
            DataGrid grid => convertDatagridToDataTable(grid),
            _ => null
        };

        /// <summary>
        /// The rows a DataGrid shows, as a DataTable: one text column per visible column (its
        /// header), the cell text of each row.
        /// </summary>
        public static DataTable convertDatagridToDataTable(DataGrid dg)
        {
            var table = new DataTable();
            if (dg == null) return table;
            if (dg.ItemsSource is DataView view && dg.Columns.Count == 0) return view.ToTable();
            var columns = dg.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in columns)
            {
                var name = (c.Header?.ToString() ?? "").Trim();
                if (name.Length == 0) name = "Column" + (c.DisplayIndex + 1);
                var unique = name;
                for (int i = 2; !names.Add(unique); i++) unique = name + i;
                table.Columns.Add(unique, typeof(string));
            }
            foreach (var item in dg.Items)
            {
                if (item == null || item == System.Windows.Data.CollectionView.NewItemPlaceholder) continue;
                var values = new object[columns.Count];
                for (int i = 0; i < columns.Count; i++)
                    values[i] = CellText(columns[i], item);
                table.Rows.Add(values);
            }
            return table;
        }

        private static string CellText(DataGridColumn column, object item)
        {
            if (column is DataGridBoundColumn bound && bound.Binding is System.Windows.Data.Binding binding)
            {
                var path = binding.Path?.Path ?? "";
                object value = item;
                if (item is DataRowView row)
                    value = row.Row.Table.Columns.Contains(path) ? row[path] : null;
                else
                    foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (value == null) break;
                        value = value.GetType().GetProperty(part)?.GetValue(value);
                    }
                if (value == null || value == DBNull.Value) return "";
                return string.IsNullOrEmpty(binding.StringFormat) ? value.ToString() : string.Format("{0:" + binding.StringFormat.Replace("{0:", "").TrimEnd('}') + "}", value);
            }
            var content = column.GetCellContent(item);
            return content switch
            {
                TextBlock tb => tb.Text,
                TextBox tx => tx.Text,
                ContentPresenter cp => (cp.Content is DataRowView ? "" : cp.Content?.ToString()) ?? "",
                _ => ""
            };
        }

        /// <summary>True when the column holds numbers (so Excel gets a number, not text).</summary>
        public static bool IsNumericColumn(DataColumn column)
        {
            if (column == null) return false;
            var t = Nullable.GetUnderlyingType(column.DataType) ?? column.DataType;
            return t == typeof(double) || t == typeof(decimal) || t == typeof(float) || t == typeof(int) || t == typeof(long)
                || t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte);
        }

        /// <summary>
        /// A copy of a WPF element made through XAML (the preview draws its own copy of a footer
        /// grid that stays in the page); null for null.
        /// </summary>
        public static T cloneElement<T>(T element) where T : class
        {
            if (element == null) return null;
            var xaml = XamlWriter.Save(element);
            return XamlReader.Parse(xaml) as T;
        }

        #endregion

        #region images and printers

        /// <summary>A frozen WPF image of a System.Drawing bitmap (QR codes ...).</summary>
        public static BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null) return null;
            using var memory = new MemoryStream();
            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            memory.Position = 0;
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = memory;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>An image control's picture (or any bitmap source) encoded with the given encoder, as Base64.</summary>
        public static string ImageToBase64(Image image, BitmapEncoder encoder)
            => ImageToBase64(image?.Source as BitmapSource, encoder);

        public static string ImageToBase64(BitmapSource source, BitmapEncoder encoder)
        {
            if (source == null || encoder == null) return "";
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var memory = new MemoryStream();
            encoder.Save(memory);
            return Convert.ToBase64String(memory.ToArray());
        }

        /// <summary>
        /// The item's picture from the local pictures folder (pics\&lt;uid&gt;.*), loaded so the
        /// file stays free; null when the item has none.
        /// </summary>
        public static BitmapImage itemImg(string uid)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(uid) || !Directory.Exists("pics")) return null;
                var file = Directory.EnumerateFiles("pics", uid.Trim() + ".*", SearchOption.AllDirectories)
                    .FirstOrDefault(f => new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" }.Contains(Path.GetExtension(f).ToLowerInvariant()));
                if (file == null) return null;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Path.GetFullPath(file));
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                Console.WriteLine("itemImg: " + ex.Message);
                return null;
            }
        }

        /// <summary>The names of the printers installed on this PC (the local print queues).</summary>
        public static List<string> InstalledPrinterNames()
        {
            var names = new List<string>();
            try
            {
                using var server = new System.Printing.LocalPrintServer();
                foreach (var queue in server.GetPrintQueues(new[] { System.Printing.EnumeratedPrintQueueTypes.Local, System.Printing.EnumeratedPrintQueueTypes.Connections }))
                    names.Add(queue.FullName);
            }
            catch (Exception ex)
            {
                Console.WriteLine("InstalledPrinterNames: " + ex.Message);
            }
            return names;
        }

        /// <summary>Plays a sound file of the program's sounds folder (alert.wav ...); nothing when it is missing.</summary>
        public static void PlayAnAudio(string fileName)
        {
            try
            {
                var path = File.Exists(fileName) ? fileName : Path.Combine("sounds", fileName);
                if (!File.Exists(path)) return;
                using var player = new SoundPlayer(path);
                player.Play();
            }
            catch (Exception ex)
            {
                Console.WriteLine("PlayAnAudio: " + ex.Message);
            }
        }

        #endregion

        #region visual tree

        /// <summary>The nearest ancestor of the given type in the visual (then logical) tree, or null.</summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var current = child == null ? null : GetParent(child);
            while (current != null)
            {
                if (current is T found) return found;
                current = GetParent(current);
            }
            return null;
        }

        /// <summary>The user control (or page) of the given type that holds this element, or null.</summary>
        public static T FindParentUserControl<T>(DependencyObject child) where T : DependencyObject
            => FindParent<T>(child);

        private static DependencyObject GetParent(DependencyObject element)
        {
            if (element is Visual || element is System.Windows.Media.Media3D.Visual3D)
            {
                var parent = VisualTreeHelper.GetParent(element);
                if (parent != null) return parent;
            }
            return LogicalTreeHelper.GetParent(element);
        }

        #endregion
    }
}

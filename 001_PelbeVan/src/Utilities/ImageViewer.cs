using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Shows the pictures of an item (its DataContext, an ItemsMain): the main picture and the
    /// gallery of moredetails, from the local pictures folder or else the first web address.
    /// </summary>
    public class ImageViewer : Wpf.Ui.Controls.FluentWindow
    {
        private readonly WrapPanel _panel = new() { Margin = new Thickness(8) };
        private readonly TextBlock _empty = new() { Text = "This item has no pictures.", Margin = new Thickness(16), Opacity = 0.6 };

        public ImageViewer()
        {
            Title = "Images";
            Width = 720;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var grid = new Grid();
            grid.Children.Add(new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            grid.Children.Add(_empty);
            Content = grid;
            // Fill runs again on every DataContext change, so one window can be reused for item
            // after item.
            DataContextChanged += (_, __) => Fill();
        }

        private void Fill()
        {
            _panel.Children.Clear();
            // Null or anything that is not an ItemsMain clears the gallery and shows the empty
            // text.
            if (DataContext is not ItemsMain item)
            {
                _empty.Visibility = Visibility.Visible;
                return;
            }
            Title = string.IsNullOrWhiteSpace(item.Name) ? "Images" : "Images - " + item.Name;
            var more = item.moredetails;
            // The main picture comes first, then the gallery. Null images and images with neither
            // an existing file nor a non-blank address are dropped. Distinct (ordinal,
            // case-sensitive) shows a path or address listed twice only once.
            var all = new[] { more?.img }.Concat(more?.imgs ?? Enumerable.Empty<ItemImg>())
                .Where(i => i != null)
                .Select(Source)
                .Where(s => s != null)
                .Distinct()
                .ToList();
            foreach (var src in all)
            {
                var image = Load(src!);
                // A picture that fails to load is skipped, so fewer pictures can show than the
                // list holds.
                if (image == null) continue;
                _panel.Children.Add(new Border
                {
                    Margin = new Thickness(6),
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    Child = new Image { Source = image, Width = 320, Height = 320, Stretch = Stretch.Uniform, ToolTip = src },
                });
            }
            // The empty text shows only when not one picture loaded.
            _empty.Visibility = _panel.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The local file when it is there, else the first web address.</summary>
        private static string? Source(ItemImg img)
        {
            // The local file wins only when it exists on this PC; a stale path falls through to
            // the web address.
            if (!string.IsNullOrEmpty(img.ThumbPath) && File.Exists(img.ThumbPath))
                return img.ThumbPath;
            return img.url?.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
        }

        private static BitmapImage? Load(string source)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // RelativeOrAbsolute takes both a file path and a web address.
                bmp.UriSource = new Uri(source, UriKind.RelativeOrAbsolute);
                // Local files are read at once, so the file is not kept locked while shown.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                return bmp;
            }
            catch (Exception)
            {
                // Any failure here, such as a malformed address or an unreadable file, gives null,
                // and the caller skips that picture.
                return null;
            }
        }
    }
}

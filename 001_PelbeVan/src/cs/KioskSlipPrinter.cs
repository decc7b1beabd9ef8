using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelbeVan.cs
{
    /// <summary>
    /// The kiosk's on-screen receipt printed on this PC's printers: the kiosk sends the slip as a
    /// PNG and the printer it chose (PwaApiServer.KioskPrinterNamesProvider / KioskImagePrintHandler).
    /// </summary>
    public static class KioskSlipPrinter
    {
        /// <summary>The printers installed on this PC.</summary>
        public static IReadOnlyList<string> PrinterNames()
        {
            try
            {
                using var server = new LocalPrintServer();
                return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                    .Select(q => q.FullName).ToList();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Prints the slip image <paramref name="copies"/> times on the printer, scaled to
        /// <paramref name="widthMm"/> millimetres wide (the height keeps the image's proportions).
        /// </summary>
        public static Task PrintPngAsync(string printer, byte[] png, int copies, double widthMm)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) throw new InvalidOperationException("PelbeVan is not running on this PC.");
            return dispatcher.InvokeAsync(() => Print(printer, png, copies, widthMm)).Task;
        }

        private static void Print(string printer, byte[] png, int copies, double widthMm)
        {
            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(png))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
            }
            bitmap.Freeze();

            // 96 device-independent units to the inch, 25.4 mm to the inch.
            double width = widthMm / 25.4 * 96;
            double height = bitmap.PixelWidth > 0 ? width * bitmap.PixelHeight / bitmap.PixelWidth : width;
            var image = new Image { Source = bitmap, Width = width, Height = height, Stretch = Stretch.Fill };
            image.Measure(new Size(width, height));
            image.Arrange(new Rect(0, 0, width, height));
            image.UpdateLayout();

            using var server = new LocalPrintServer();
            var dialog = new PrintDialog { PrintQueue = server.GetPrintQueue(printer) };
            for (int i = 0; i < Math.Max(1, copies); i++)
                dialog.PrintVisual(image, "Kiosk slip");
        }
    }
}

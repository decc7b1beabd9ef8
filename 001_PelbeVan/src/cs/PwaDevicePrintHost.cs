using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ZendeRix.Helper;

namespace PelbeVan.cs
{
    /// <summary>
    /// Phone-order print delivery: registers the desktop's PDF → PNG rasteriser so device print
    /// jobs reach the phone as page images at the phone printer's dot width.
    /// </summary>
    public static class PwaDevicePrintHost
    {
        public static void Install()
        {
            PwaDevicePrint.PdfRasterizer = RasterizeAsync;
        }

        /// <summary>One PNG per page, <paramref name="width"/> pixels wide, height to the page's proportions.</summary>
        private static Task<List<byte[]>> RasterizeAsync(byte[] pdf, int width) => Task.Run(() =>
        {
            var pages = new List<byte[]>();
            using var stream = new MemoryStream(pdf);
            using var doc = new PdfiumViewer.Core.PdfDocument(stream);
            for (int page = 0; page < doc.PageCount; page++)
            {
                var size = doc.PageSizes[page];
                if (size.Width <= 0 || size.Height <= 0) continue;
                int h = (int)Math.Ceiling(width * size.Height / size.Width);
                float dpi = width / (size.Width / 72f);
                using var img = doc.Render(page, width, h, dpi, dpi, PdfiumViewer.Enums.PdfRenderFlags.Annotations);
                using var ms = new MemoryStream();
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                pages.Add(ms.ToArray());
            }
            return pages;
        });
    }
}

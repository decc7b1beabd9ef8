// Stand-in for the PdfiumViewer package (not served here): a PDF document and a WPF viewer that
// render pages through the served Docnet.Core (which wraps the pdfium engine).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;
using PdfiumViewer.Core;
using PdfiumViewer.Enums;

namespace PdfiumViewer.Enums
{
    [Flags]
    public enum PdfRenderFlags
    {
        None = 0,
        Annotations = 1,
        Transparent = 2
    }
}

namespace PdfiumViewer.Core
{
    /// <summary>A loaded PDF: its pages, their sizes in points, and rendering of one page to a bitmap.</summary>
    public class PdfDocument : IDisposable
    {
        private byte[] _bytes;

        public PdfDocument(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            _bytes = copy.ToArray();
            using var reader = DocLib.Instance.GetDocReader(_bytes, new PageDimensions(1.0));
            var sizes = new List<SizeF>();
            for (int i = 0; i < reader.GetPageCount(); i++)
            {
                using var page = reader.GetPageReader(i);
                sizes.Add(new SizeF(page.GetPageWidth(), page.GetPageHeight()));
            }
            PageSizes = sizes.AsReadOnly();
        }

        public int PageCount => PageSizes.Count;

        /// <summary>Page sizes in points (1/72 inch).</summary>
        public IList<SizeF> PageSizes { get; }

        /// <summary>Renders one page (zero-based) into a bitmap of the given size with the given resolution.</summary>
        public System.Drawing.Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            var (pixels, w, h) = RenderPixels(page, width, height, flags);
            var bitmap = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++)
                Marshal.Copy(pixels, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
            bitmap.UnlockBits(data);
            bitmap.SetResolution(dpiX, dpiY);
            return bitmap;
        }

        /// <summary>BGRA pixels of one page fitted into the given size; white behind the page unless transparent.</summary>
        internal (byte[] Pixels, int Width, int Height) RenderPixels(int page, int width, int height, PdfRenderFlags flags)
        {
            if (_bytes == null) throw new ObjectDisposedException(nameof(PdfDocument));
            if (page < 0 || page >= PageCount) throw new ArgumentOutOfRangeException(nameof(page));
            using var reader = DocLib.Instance.GetDocReader(_bytes, new PageDimensions(Math.Max(1, width), Math.Max(1, height)));
            using var pageReader = reader.GetPageReader(page);
            int w = pageReader.GetPageWidth(), h = pageReader.GetPageHeight();
            byte[] pixels = (flags & PdfRenderFlags.Annotations) != 0
                ? pageReader.GetImage(RenderFlags.RenderAnnotations)
                : pageReader.GetImage();
            if ((flags & PdfRenderFlags.Transparent) == 0)
            {
                // Blend onto white, so empty parts of the page show as paper.
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    int a = pixels[i + 3];
                    if (a == 255) continue;
                    for (int c = 0; c < 3; c++)
                        pixels[i + c] = (byte)((pixels[i + c] * a + 255 * (255 - a)) / 255);
                    pixels[i + 3] = 255;
                }
            }
            return (pixels, w, h);
        }

        public void Dispose()
        {
            _bytes = null;
        }
    }
}

namespace PdfiumViewer
{
    /// <summary>Shows every page of a PDF one under another, scaled by <see cref="Zoom"/>.</summary>
    public class PdfRenderer : ContentControl, IDisposable
    {
        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
            nameof(Zoom), typeof(double), typeof(PdfRenderer), new PropertyMetadata(1.0, (d, _) => ((PdfRenderer)d).ApplyZoom()));

        public static readonly DependencyProperty PageProperty = DependencyProperty.Register(
            nameof(Page), typeof(int), typeof(PdfRenderer), new PropertyMetadata(0, (d, _) => ((PdfRenderer)d).ShowPage()));

        private readonly StackPanel _pages = new() { HorizontalAlignment = HorizontalAlignment.Center };
        private Stream _stream;
        private bool _disposeStream;

        public PdfRenderer()
        {
            Content = _pages;
        }

        public PdfRenderFlags Flags { get; set; } = PdfRenderFlags.None;

        public PdfDocument Document { get; private set; }

        public bool IsDocumentLoaded => Document != null;

        public double Zoom
        {
            get => (double)GetValue(ZoomProperty);
            set => SetValue(ZoomProperty, value);
        }

        /// <summary>Zero-based page brought into view.</summary>
        public int Page
        {
            get => (int)GetValue(PageProperty);
            set => SetValue(PageProperty, value);
        }

        /// <summary>Loads the PDF from the stream and shows its pages; with <paramref name="dispose"/> the stream is closed on unload.</summary>
        public void OpenPdf(Stream stream, bool dispose = false)
        {
            UnLoad();
            _stream = stream;
            _disposeStream = dispose;
            Document = new PdfDocument(stream);
            for (int i = 0; i < Document.PageCount; i++)
            {
                var size = Document.PageSizes[i];
                int w = Math.Max(1, (int)Math.Round(size.Width * 96 / 72));
                int h = Math.Max(1, (int)Math.Round(size.Height * 96 / 72));
                var (pixels, pw, ph) = Document.RenderPixels(i, w, h, Flags | PdfRenderFlags.Annotations);
                var source = BitmapSource.Create(pw, ph, 96, 96, PixelFormats.Bgra32, null, pixels, pw * 4);
                source.Freeze();
                _pages.Children.Add(new System.Windows.Controls.Image { Source = source, Width = w, Height = h, Margin = new Thickness(0, 0, 0, 8) });
            }
            ApplyZoom();
        }

        /// <summary>Drops the pages and the document.</summary>
        public void UnLoad()
        {
            _pages.Children.Clear();
            Document?.Dispose();
            Document = null;
            if (_disposeStream) _stream?.Dispose();
            _stream = null;
        }

        public void Dispose() => UnLoad();

        private void ApplyZoom()
        {
            double z = Zoom > 0 ? Zoom : 1;
            _pages.LayoutTransform = new ScaleTransform(z, z);
        }

        private void ShowPage()
        {
            if (Page >= 0 && Page < _pages.Children.Count)
                ((FrameworkElement)_pages.Children[Page]).BringIntoView();
        }
    }
}

// Stand-in for the SharpVectors package (not served here): SvgViewbox reads the SVG its Source names
// and draws it through the served Svg.Skia, showing the result stretched like a Viewbox.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using Svg.Skia;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]
[assembly: XmlnsPrefix("http://sharpvectors.codeplex.com/svgc/", "svgc")]

namespace SharpVectors.Converters
{
    /// <summary>Shows an SVG file or resource. A relative Source is taken from the XAML file's own address.</summary>
    public class SvgViewbox : Viewbox, IUriContext
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            nameof(Source), typeof(Uri), typeof(SvgViewbox), new PropertyMetadata(null, (d, _) => ((SvgViewbox)d).Load()));

        private readonly Image _image = new();

        public SvgViewbox()
        {
            Child = _image;
        }

        public Uri Source
        {
            get => (Uri)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public Uri BaseUri { get; set; }

        private void Load()
        {
            _image.Source = null;
            if (Source == null) return;
            try
            {
                Uri uri = Source.IsAbsoluteUri ? Source : BaseUri != null ? new Uri(BaseUri, Source) : Source;
                using Stream stream = Open(uri);
                if (stream == null) return;
                _image.Source = Render(stream);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("SVG load failed for " + Source + ": " + ex.Message);
            }
        }

        private static Stream Open(Uri uri)
        {
            if (!uri.IsAbsoluteUri)
                return File.Exists(uri.OriginalString) ? File.OpenRead(uri.OriginalString) : null;
            if (uri.IsFile)
                return File.Exists(uri.LocalPath) ? File.OpenRead(uri.LocalPath) : null;
            if (uri.Scheme == "pack" && Application.Current != null)
                return Application.GetResourceStream(uri)?.Stream;
            return null;
        }

        /// <summary>Draws the SVG picture into a bitmap at twice its own size, so it stays sharp when stretched.</summary>
        private static BitmapSource Render(Stream stream)
        {
            using var svg = new SKSvg();
            SKPicture picture = svg.Load(stream);
            if (picture == null) return null;
            SKRect bounds = picture.CullRect;
            int w = Math.Max(1, (int)Math.Ceiling(bounds.Width * 2));
            int h = Math.Max(1, (int)Math.Ceiling(bounds.Height * 2));
            using var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.Scale(2f);
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.DrawPicture(picture);
            }
            var source = BitmapSource.Create(w, h, 192, 192, PixelFormats.Pbgra32, null, bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
            source.Freeze();
            return source;
        }
    }
}

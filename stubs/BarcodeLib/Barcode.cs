// Stand-in for the BarcodeLib package (not served here; namespace BarcodeStandard): the bars come
// from the served ZXing.Net encoders (check digits the symbology needs are added here) and are drawn
// with SkiaSharp, with an optional text label under them.
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace BarcodeStandard
{
    /// <summary>The symbologies the program can ask for.</summary>
    public enum Type
    {
        Unspecified,
        UpcA,
        UpcE,
        UpcSupplemental2Digit,
        UpcSupplemental5Digit,
        Ean13,
        Jan13,
        Ean8,
        Itf14,
        Codabar,
        PostNet,
        Bookland,
        Code11,
        Code39,
        Code39Extended,
        Code39Mod43,
        Code93,
        Logmars,
        MsiMod10,
        MsiMod11,
        Msi2Mod10,
        MsiMod11Mod10,
        Interleaved2Of5,
        Interleaved2Of5Mod10,
        Standard2Of5,
        Standard2Of5Mod10,
        Code128,
        Code128A,
        Code128B,
        Code128C,
        Telepen,
        Fim,
        Pharmacode
    }

    public enum SaveTypes
    {
        Png,
        Jpg,
        Webp
    }

    public enum AlignmentPositions
    {
        Center,
        Left,
        Right
    }

    /// <summary>Encodes a value as a barcode image.</summary>
    public class Barcode
    {
        private SKImage _image;

        public AlignmentPositions Alignment { get; set; } = AlignmentPositions.Center;

        /// <summary>Text shown under the bars instead of the encoded value.</summary>
        public string AlternateLabel { get; set; }

        public bool IncludeLabel { get; set; }

        public SKFont LabelFont { get; set; }

        public int Width { get; set; } = 300;

        public int Height { get; set; } = 150;

        public Type EncodedType { get; private set; }

        public SKImage EncodedImage => _image;

        /// <summary>Draws <paramref name="data"/> in the given symbology, colours and size; the image is also kept for <see cref="GetImageData"/>.</summary>
        public SKImage Encode(Type type, string data, SKColorF foreColor, SKColorF backColor, int width, int height)
        {
            if (string.IsNullOrEmpty(data)) throw new ArgumentException("Nothing to encode.", nameof(data));
            Width = Math.Max(1, width);
            Height = Math.Max(1, height);
            EncodedType = type;

            string label = string.IsNullOrEmpty(AlternateLabel) ? data : AlternateLabel;
            SKFont font = LabelFont ?? new SKFont(SKTypeface.Default, Math.Max(8, Height / 8f));
            float labelHeight = IncludeLabel ? font.Spacing + 2 : 0;
            int barHeight = Math.Max(1, (int)(Height - labelHeight));

            bool[] modules = Modules(type, data);

            var fore = (SKColor)foreColor;
            var back = (SKColor)backColor;
            using var surface = SKSurface.Create(new SKImageInfo(Width, Height));
            SKCanvas canvas = surface.Canvas;
            canvas.Clear(back);

            // Whole pixels per module when they fit, so every bar has the same width.
            float module = Width >= modules.Length ? (float)Math.Floor(Width / (double)modules.Length) : Width / (float)modules.Length;
            float barsWidth = module * modules.Length;
            float left = Alignment switch
            {
                AlignmentPositions.Left => 0,
                AlignmentPositions.Right => Width - barsWidth,
                _ => (Width - barsWidth) / 2
            };
            using (var paint = new SKPaint { Color = fore, IsAntialias = false, Style = SKPaintStyle.Fill })
            {
                for (int i = 0; i < modules.Length; i++)
                {
                    if (!modules[i]) continue;
                    int run = 1;
                    while (i + run < modules.Length && modules[i + run]) run++;
                    canvas.DrawRect(left + i * module, 0, run * module, barHeight, paint);
                    i += run - 1;
                }
                if (IncludeLabel)
                {
                    float textWidth = font.MeasureText(label);
                    float x = Alignment switch
                    {
                        AlignmentPositions.Left => left,
                        AlignmentPositions.Right => left + barsWidth - textWidth,
                        _ => left + (barsWidth - textWidth) / 2
                    };
                    canvas.DrawText(label, x, barHeight - font.Metrics.Ascent + 1, SKTextAlign.Left, font, paint);
                }
            }
            _image?.Dispose();
            _image = surface.Snapshot();
            return _image;
        }

        /// <summary>The last encoded image in the given file format.</summary>
        public byte[] GetImageData(SaveTypes saveType)
        {
            if (_image == null) throw new InvalidOperationException("Encode a value first.");
            SKEncodedImageFormat format = saveType switch
            {
                SaveTypes.Jpg => SKEncodedImageFormat.Jpeg,
                SaveTypes.Webp => SKEncodedImageFormat.Webp,
                _ => SKEncodedImageFormat.Png
            };
            using SKData data = _image.Encode(format, 100);
            return data.ToArray();
        }

        /// <summary>The row of modules (true = bar) for the value, quiet zones included.</summary>
        private static bool[] Modules(Type type, string data)
        {
            if (type is Type.Standard2Of5 or Type.Standard2Of5Mod10)
                return Standard2Of5(type == Type.Standard2Of5Mod10 ? data + Mod10(data, 3, 1) : data);

            var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 10 };
            BarcodeFormat format;
            string content = data;
            switch (type)
            {
                case Type.UpcA: format = BarcodeFormat.UPC_A; break;
                case Type.UpcE: format = BarcodeFormat.UPC_E; break;
                case Type.Ean13:
                case Type.Jan13: format = BarcodeFormat.EAN_13; break;
                case Type.Bookland:
                    format = BarcodeFormat.EAN_13;
                    string isbn = new string(data.Where(char.IsDigit).ToArray());
                    content = isbn.Length == 10 ? "978" + isbn.Substring(0, 9) : isbn;
                    break;
                case Type.Ean8: format = BarcodeFormat.EAN_8; break;
                case Type.Itf14:
                    // 13 digits get their check digit; ITF-14 is 14 digits.
                    format = BarcodeFormat.ITF;
                    content = data.Length == 13 ? data + Mod10(data, 3, 1) : data;
                    break;
                case Type.Interleaved2Of5:
                    // Digits are encoded in pairs, so an odd count gets a leading zero.
                    format = BarcodeFormat.ITF;
                    content = data.Length % 2 == 1 ? "0" + data : data;
                    break;
                case Type.Interleaved2Of5Mod10:
                    format = BarcodeFormat.ITF;
                    content = data + Mod10(data, 3, 1);
                    if (content.Length % 2 == 1) content = "0" + content;
                    break;
                case Type.Codabar: format = BarcodeFormat.CODABAR; break;
                case Type.Code39:
                case Type.Code39Extended:
                case Type.Logmars: format = BarcodeFormat.CODE_39; break;
                case Type.Code39Mod43:
                    format = BarcodeFormat.CODE_39;
                    content = data + Mod43(data);
                    break;
                case Type.Code93: format = BarcodeFormat.CODE_93; break;
                case Type.MsiMod10:
                    format = BarcodeFormat.MSI;
                    content = data + MsiMod10(data);
                    break;
                case Type.Msi2Mod10:
                    format = BarcodeFormat.MSI;
                    content = data + MsiMod10(data);
                    content += MsiMod10(content);
                    break;
                case Type.MsiMod11:
                    format = BarcodeFormat.MSI;
                    content = data + Mod11(data);
                    break;
                case Type.MsiMod11Mod10:
                    format = BarcodeFormat.MSI;
                    content = data + Mod11(data);
                    content += MsiMod10(content);
                    break;
                case Type.Code128A: format = BarcodeFormat.CODE_128; hints[EncodeHintType.FORCE_CODE_SET] = "A"; break;
                case Type.Code128B: format = BarcodeFormat.CODE_128; hints[EncodeHintType.FORCE_CODE_SET] = "B"; break;
                case Type.Code128C: format = BarcodeFormat.CODE_128; hints[EncodeHintType.FORCE_CODE_SET] = "C"; break;
                case Type.Code128:
                case Type.Unspecified: format = BarcodeFormat.CODE_128; break;
                default:
                    // Code 11, PostNet, Telepen, FIM, Pharmacode and the UPC 2- and 5-digit
                    // supplements all reach this throw in this stub, whereas BarcodeLib encodes
                    // each of them.
                    throw new NotSupportedException($"The {type} symbology is not available in this build.");
            }

            // Width 0 asks for the minimal width: one matrix column per module.
            BitMatrix matrix = new MultiFormatWriter().encode(content, format, 0, 1, hints);
            var row = new bool[matrix.Width];
            for (int x = 0; x < matrix.Width; x++) row[x] = matrix[x, 0];
            return row;
        }

        /// <summary>Weighted modulo-10 check digit, weights applied from the rightmost digit.</summary>
        private static string Mod10(string digits, int firstWeight, int secondWeight)
        {
            int sum = 0;
            for (int i = digits.Length - 1, k = 0; i >= 0; i--, k++)
                sum += Digit(digits[i]) * (k % 2 == 0 ? firstWeight : secondWeight);
            return ((10 - sum % 10) % 10).ToString();
        }

        /// <summary>MSI (Luhn) modulo-10 check digit.</summary>
        private static string MsiMod10(string digits)
        {
            int sum = 0;
            for (int i = digits.Length - 1, k = 0; i >= 0; i--, k++)
            {
                int d = Digit(digits[i]);
                if (k % 2 == 0) { d *= 2; if (d > 9) d -= 9; }
                sum += d;
            }
            return ((10 - sum % 10) % 10).ToString();
        }

        /// <summary>MSI modulo-11 check digit with weights 2..7 from the right; a result of 10 cannot be shown and is refused.</summary>
        private static string Mod11(string digits)
        {
            int sum = 0;
            for (int i = digits.Length - 1, k = 0; i >= 0; i--, k++)
                sum += Digit(digits[i]) * (2 + k % 6);
            int check = (11 - sum % 11) % 11;
            if (check == 10) throw new ArgumentException("This value has no single-digit modulo 11 check digit.");
            return check.ToString();
        }

        private const string Code39Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

        private static string Mod43(string data)
        {
            int sum = 0;
            foreach (char c in data.ToUpperInvariant())
            {
                int v = Code39Chars.IndexOf(c);
                if (v < 0) throw new ArgumentException($"'{c}' cannot be encoded in Code 39.");
                sum += v;
            }
            return Code39Chars[sum % 43].ToString();
        }

        private static int Digit(char c) =>
            c is >= '0' and <= '9' ? c - '0' : throw new ArgumentException("Only digits can be encoded in this symbology.");

        /// <summary>
        /// Standard (industrial) 2 of 5: each digit is five bars, two of them wide, with narrow spaces;
        /// start is wide-wide-narrow and stop wide-narrow-wide. Narrow = 1 module, wide = 3.
        /// </summary>
        private static bool[] Standard2Of5(string data)
        {
            string[] patterns = { "NNWWN", "WNNNW", "NWNNW", "WWNNN", "NNWNW", "WNWNN", "NWWNN", "NNNWW", "WNNWN", "NWNWN" };
            var modules = new List<bool>();
            void Quiet() => modules.AddRange(Enumerable.Repeat(false, 10));
            void Bar(char width)
            {
                modules.AddRange(Enumerable.Repeat(true, width == 'W' ? 3 : 1));
                modules.Add(false);
            }
            Quiet();
            foreach (char w in "WWN") Bar(w);
            foreach (char c in data)
                foreach (char w in patterns[Digit(c)]) Bar(w);
            foreach (char w in "WNW") Bar(w);
            Quiet();
            return modules.ToArray();
        }
    }
}

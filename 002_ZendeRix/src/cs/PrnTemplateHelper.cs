using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ZendeRix.Models;
using static ZendeRix.Models.BarcodeModel;
using ZendeRix.VM;

namespace ZendeRix.cs
{
    /// <summary>
    /// Central helper for the PRN barcode label template:
    ///
    ///   - Resolves placeholders ({name}, {ArticleNo}, {X+nn}, {ShopName}...) for one barcode cell
    ///   - Builds the template block(s) and wraps them with the per-printer settings.
    ///   - The settings-side Test Print buttons call BuildPreview() to show a sample.
    ///
    /// Command reference (ALL CAPS, as the printer expects):
    ///   SIZE w mm,h mm          GAP mm,ymm          DIRECTION 0,0        REFERENCE 0,0
    ///   OFFSET mm               SET PEEL/CUTTER/PARTIAL_CUTTER ON|OFF    SET TEAR ON|OFF
    ///   CLS   PRINT n,copies
    ///   TEXT x,y,"font",rot,xMul,yMul,"content"
    ///   BARCODE x,y,"type",height,human,rot,narrow,wide,"content"
    ///   QRCODE x,y,<0|L|M|Q|H>,cellWidth,A,rot,"content"
    ///
    /// When PrnSettings.PrnLanguage is "ZPL", BuildLabelBlock() translates each TEXT/BARCODE/QRCODE
    /// line of the resolved template into ZPL (see BuildZplBlock).
    /// </summary>
    public static class PrnTemplateHelper
    {
        /// <summary>
        /// Default on-label layout when PrnUseCustomTemplate is off (or the template is empty).
        /// </summary>
        public const string DefaultPrnTemplate = "TEXT {X+20},18,\"0\",0,10,10,\"{name}\"\r\nTEXT {X+20},56,\"0\",0,7,7,\"{Brnd}\"\r\nTEXT {X+20},86,\"0\",0,9,9,\"{SPriceText} {SPwTax}\"\r\nBARCODE {X+20},118,\"39\",48,1,0,2,4,\"{id}\"\r\nQRCODE {X+300},18,L,4,A,0,\"{id}\"";

        /// <summary>
        /// Placeholder list, surfaced in the template textbox tooltip.
        /// </summary>
        public const string PlaceholderHelp = "{ShopName} {name} {NameAli} {id} {code} {ArticleNo} {SPriceText} {SPwTax} {SP} {MRP} {MrpDiscount} {size} {weight} {Desc} {Brnd} {Deprt} {Color} {Supplier} {BatchNo} {Qty} {Tax} {VariantName}  |  Position: {X} {X+nn} {X-nn}";

        /// <summary>
        /// 8 dots per mm is the conversion used for every mm-to-dot value in this class.
        /// </summary>
        public const double DotsPerMm = 8.0; // 203 DPI printer

        /// <summary>
        /// Runs the print action with the printer profile saved for the given format applied,
        /// restoring the previous settings afterwards.
        /// </summary>
        public static void RunWithFormatProfile(string formatName, Action printAction)
        {
            PrnProfile saved = null;
            try
            {
                PrnProfile profile = LoadProfileForFormat(formatName);
                if (profile != null)
                {
                    // Capture must come before Apply; otherwise the finally block would restore
                    // the profile's own values instead of the user's settings.
                    saved = PrnProfile.Capture(SettingsModel._PelbevanSet);
                    profile.Apply(SettingsModel._PelbevanSet);
                }
                printAction();
            }
            finally
            {
                // Restores only when a profile was applied. Because saved is captured before
                // Apply, the earlier settings come back even if Apply or the print action throws.
                saved?.Apply(SettingsModel._PelbevanSet);
            }
        }

        /// <summary>
        /// Loads the profile stored in the format's .prn file in the print folder, or null.
        /// </summary>
        private static PrnProfile LoadProfileForFormat(string formatName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(formatName)) return null;
                string fileName = formatName.Trim();
                // Maps "Fmt.json" and "Fmt" to "Fmt.prn" and leaves "Fmt.prn" as it is, so the
                // profile is always looked up under the .prn name.
                if (fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    fileName = fileName.Substring(0, fileName.Length - 5);
                if (!fileName.EndsWith(".prn", StringComparison.OrdinalIgnoreCase))
                    fileName += ".prn";
                string path = Path.Combine(PelbeVanSettingsHelper2.GetService().PrintBaseFolder(), fileName);
                if (!File.Exists(path)) return null;
                return PrnProfile.FromFileContent(File.ReadAllText(path));
            }
            catch
            {
                // Any failure while building the path, reading the file or parsing it returns
                // null, so the print still runs with the current settings.
                return null;
            }
        }

        /// <summary>
        /// Resolves placeholders for one barcode cell+offset.
        /// </summary>
        public static string ReplacePlaceholders(string template, BarcodeSingle b, double additionalX)
        {
            if (string.IsNullOrEmpty(template)) return "";
            // Position tokens are resolved first: {X}, {X+nn} and {X-nn}. The captured group
            // includes its sign. With additionalX 416, {X+300} becomes 716. The (int) cast
            // truncates toward zero.
            return Regex.Replace(template, @"\{X([+\-]\d+)?\}", m =>
            {
                double value = additionalX;
                if (m.Groups[1].Success)
                    value += m.Groups[1].Value.ToDouble();
                return ((int)value).ToString();
            })
            .Replace("{ShopName}", SettingsModel._PelbevanSet.ShopName)
            .Replace("{SPriceText}", SettingsModel._PelbevanSet.SPriceText)
            .Replace("{name}", b.name)
            .Replace("{NameAli}", b.NameAli)
            .Replace("{id}", b.id)
            .Replace("{code}", b.code)
            .Replace("{ArticleNo}", b.ArticleNo)
            .Replace("{SPwTax}", b.SPwTax.ToString())
            .Replace("{SP}", b.SP.ToString())
            .Replace("{MRP}", b.MRP.ToString())
            .Replace("{MrpDiscount}", b.MrpDiscount.ToString())
            .Replace("{size}", b.size)
            .Replace("{weight}", b.weight)
            .Replace("{Desc}", b.Desc)
            .Replace("{Brnd}", b.Brnd)
            .Replace("{Deprt}", b.Deprt)
            .Replace("{Color}", b.Color)
            .Replace("{Supplier}", b.Supplier)
            .Replace("{BatchNo}", b.BatchNo)
            .Replace("{Qty}", b.Qty.ToString())
            .Replace("{Tax}", b.Tax.ToString())
            .Replace("{VariantName}", b.VariantName);
        }

        /// <summary>
        /// Dot-offset applied to the SECOND label when two labels are printed side-by-side:
        /// it is pushed to the right by the first cell's width plus the gap (BarW + BarGapH, in mm->dots).
        /// Single-label mode or the first label returns 0.
        /// </summary>
        public static double LabelXOffsetDots(bool isFirstItem)
        {
            // In two-label mode with BarW 50 and BarGapH 2, the second cell shifts by (50 + 2) * 8
            // = 416 dots.
            return (!SettingsModel._PelbevanSet.BarTwoLable || isFirstItem)
                ? 0
                : (SettingsModel._PelbevanSet.BarW.ToDouble() + SettingsModel._PelbevanSet.BarGapH) * DotsPerMm;
        }

        /// <summary>
        /// Resolves the template for one barcode cell. additionalX holds the two-cell x-offset for the second item.
        /// </summary>
        public static string ResolveLabel(BarcodeSingle b, bool isFirstItem)
        {
            double additionalX = LabelXOffsetDots(isFirstItem);
            string template = (SettingsModel._PelbevanSet.PrnUseCustomTemplate
                               && !string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.PrnTemplate))
                              ? SettingsModel._PelbevanSet.PrnTemplate
                              : DefaultPrnTemplate;
            return ReplacePlaceholders(template, b, additionalX);
        }

        /// <summary>
        /// Builds the full PRN block for the given label(s) in the configured printer language.
        /// </summary>
        public static string BuildLabelBlock(BarcodeSingle first, BarcodeSingle second = null)
        {
            string label1 = ResolveLabel(first, isFirstItem: true);
            // The leading CRLF keeps the second cell's first command on its own line. With no
            // second item this is empty, and the TSPL block gets one blank line before PRINT.
            string label2 = second != null ? "\r\n" + ResolveLabel(second, isFirstItem: false) : "";
            // Any value other than "ZPL" (case-insensitive), including null, falls back to TSPL.
            if (string.Equals(SettingsModel._PelbevanSet.PrnLanguage, "ZPL", StringComparison.OrdinalIgnoreCase))
                return BuildZplBlock(label1, label2);
            return BuildTsplBlock(label1, label2);
        }

        /// <summary>
        /// Builds a TSPL block from already-resolved per-cell block text.
        /// </summary>
        private static string BuildTsplBlock(string barcode1, string barcode2)
        {
            return $"SIZE {SettingsModel._PelbevanSet.BarW} mm, {SettingsModel._PelbevanSet.BarH} mm\r\n" +
                   $"GAP {SettingsModel._PelbevanSet.BarGapV} mm, {SettingsModel._PelbevanSet.BarGapH} mm\r\n" +
                   "DIRECTION 0,0\r\n" +
                   "REFERENCE 0,0\r\n" +
                   $"OFFSET {SettingsModel._PelbevanSet.BarOffset} mm\r\n" +
                   $"SET PEEL {SettingsModel._PelbevanSet.BarPeelString}\r\n" +
                   $"SET CUTTER {SettingsModel._PelbevanSet.BarCutterString}\r\n" +
                   $"SET PARTIAL_CUTTER {SettingsModel._PelbevanSet.BarPartialCutterString}\r\n" +
                   $"SET TEAR {SettingsModel._PelbevanSet.BarTearString}\r\n" +
                   "CLS\r\n" +
                   $"{barcode1}\r\n" +
                   $"{barcode2}\r\n" +
                   "PRINT 1,1\r\n";
        }

        /// <summary>
        /// PrnLanguage == "ZPL": builds an equivalent ZPL label block for the resolved TEXT/BARCODE/QRCODE lines.
        ///   width  = (BarTwoLable ? 2*BarW+BarGapH : BarW) mm
        ///   height = BarH mm
        ///   label home x = PrnXOffset mm
        /// The media command follows the printer flags (BarCutter -> ^MMC, BarPeel -> ^MMP, else ^MMT tear-off).
        /// Lines that are not TEXT/BARCODE/QRCODE are skipped.
        /// </summary>
        private static string BuildZplBlock(params string[] resolvedLabels)
        {
            // Two-label width covers both cells and the gap between them. For example, (2 * 50 +
            // 2) mm * 8 = 816 dots.
            int widthDots = (int)((SettingsModel._PelbevanSet.BarTwoLable
                ? SettingsModel._PelbevanSet.BarW.ToDouble() * 2 + SettingsModel._PelbevanSet.BarGapH
                : SettingsModel._PelbevanSet.BarW.ToDouble()) * DotsPerMm);
            int heightDots = (int)(SettingsModel._PelbevanSet.BarH.ToDouble() * DotsPerMm);

            var zpl = new StringBuilder();
            zpl.Append("^XA\r\n");
            // A negative PrnXOffset is clamped to 0, so the label home never moves left of the
            // print head.
            int xOffsetDots = Math.Max(0, (int)(SettingsModel._PelbevanSet.PrnXOffset * DotsPerMm));
            zpl.Append("^LS0\r\n");
            zpl.Append("^LH").Append(xOffsetDots).Append(",0\r\n");
            // Max(1, ...) keeps ^PW and ^LL at least 1 dot when BarW or BarH is zero or
            // unparsable.
            zpl.Append("^PW").Append(Math.Max(1, widthDots)).Append("\r\n");
            zpl.Append("^LL").Append(Math.Max(1, heightDots)).Append("\r\n");
            // Cutter takes precedence over peel when both flags are set.
            zpl.Append(SettingsModel._PelbevanSet.BarCutter ? "^MMC\r\n"
                : SettingsModel._PelbevanSet.BarPeel ? "^MMP\r\n"
                : "^MMT\r\n");
            foreach (var label in resolvedLabels)
            {
                if (string.IsNullOrWhiteSpace(label)) continue;
                // Line endings are normalised so that both CRLF and bare LF split into lines. A
                // null from Parse leaves that line out of the ZPL.
                foreach (var line in label.Replace("\r\n", "\n").Split('\n'))
                {
                    var el = PrnElement.Parse(line);
                    if (el == null) continue;
                    zpl.Append(ElementToZpl(el));
                }
            }
            zpl.Append("^PQ1\r\n");
            zpl.Append("^XZ\r\n");
            return zpl.ToString();
        }

        /// <summary>Translates one parsed template element into a single ZPL field, or "" if unsupported.</summary>
        private static string ElementToZpl(PrnElement el)
        {
            int x = (int)el.X.ToDouble();
            int y = (int)el.Y.ToDouble();
            string rot = ZplRotation(el.Rotation.ToDouble());

            if (el.IsText)
            {
                // TSPL multipliers are scaled by 8 dots: multiplier 10 gives a 80-dot font, with a
                // 10-dot floor.
                int height = Math.Max(10, (int)(el.YMul.ToDouble() * DotsPerMm));
                int width  = Math.Max(10, (int)(el.XMul.ToDouble() * DotsPerMm));
                string text = TruncateToWidth(ZplEscape(el.Content), CellRightMargin(x), width);
                return $"^FO{x},{y}^A0{rot},{height},{width}^FD{text}^FS\r\n";
            }

            if (el.IsBarcode)
            {
                string content = ZplEscape(el.Content);
                if (string.IsNullOrWhiteSpace(content)) return "";
                // Barcode height is used directly as dots, unlike the text multipliers.
                int height = Math.Max(10, (int)el.Height.ToDouble());
                int narrow = Math.Max(1, (int)el.Narrow.ToDouble());
                string human = el.Human ? "Y" : "N";
                if (el.BarType == "128")
                    return $"^BY{narrow}^FO{x},{y}^BC{rot},{height},{human},N,N^FD{content}^FS\r\n";
                // Every other barcode type is printed as Code 39 (^B3).
                return $"^BY{narrow}^FO{x},{y}^B3{rot},N,{height},{human},N^FD{content}^FS\r\n";
            }

            if (el.IsQr)
            {
                string content = ZplEscape(el.Content);
                if (string.IsNullOrWhiteSpace(content)) return "";
                // Magnification is clamped to 1..10. Only the first letter of the ECC value is
                // used, and it defaults to L.
                int mag = Math.Max(1, Math.Min(10, (int)el.CellWidth.ToDouble()));
                string ecc = string.IsNullOrWhiteSpace(el.Ecc) ? "L" : el.Ecc.Trim().ToUpperInvariant()[..1];
                return $"^FO{x},{y}^BQN,2,{mag}^FD{ecc}A,{content}^FS\r\n";
            }

            return "";
        }

        /// <summary>
        /// Rough char-width-based clipper so the ZPL TEXT (which has no wrap/clip property) fits the
        /// cell's available width; char advance is assumed ~0.5*charWidthDots.
        /// </summary>
        private static string TruncateToWidth(string text, int availDots, int charWidthDots)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Advance has an 8-dot floor. For example, width 80 gives an advance of 40, so 400
            // available dots fit 10 characters. At least one character is always kept.
            double advance = Math.Max(8.0, charWidthDots * 0.5);
            int maxChars = (int)(availDots / advance);
            if (maxChars < 1) maxChars = 1;
            return text.Length > maxChars ? text.Substring(0, maxChars).TrimEnd() : text;
        }

        // Horizontal room from x to the right edge of its cell: the full label width in single-label
        // mode, or the matching cell's x range in two-label mode.
        private static int CellRightMargin(int x)
        {
            double cellWidth = SettingsModel._PelbevanSet.BarW.ToDouble() * DotsPerMm;
            if (SettingsModel._PelbevanSet.BarTwoLable)
            {
                double cellStride = (SettingsModel._PelbevanSet.BarW.ToDouble() + SettingsModel._PelbevanSet.BarGapH) * DotsPerMm;
                // For the first cell, the right edge is the stride, so the gap counts as room.
                // With stride 416 and cell 400, x = 100 gets 316 dots and x = 500 gets 816 - 500 =
                // 316. The result never drops below 20.
                double right = x >= cellStride ? cellStride + cellWidth : cellStride;
                return Math.Max(20, (int)(right - x));
            }
            return Math.Max(20, (int)(cellWidth - x));
        }

        /// <summary>Maps the 0/90/180/270 template rotation to ZPL's N/R/I/B field orientation.</summary>
        private static string ZplRotation(double deg)
        {
            // Normalises negative and overflowing angles: -90 and 270 both map to B, and 450 maps
            // to R. Angles that are not multiples of 90 fall to N.
            int r = (((int)deg) % 360 + 360) % 360;
            return r switch
            {
                90 => "R",
                180 => "I",
                270 => "B",
                _ => "N"
            };
        }

        /// <summary>'^' and '~' are ZPL command prefixes, so they are replaced with a space in field data.</summary>
        private static string ZplEscape(string s)
        {
            // Null content becomes an empty string, so the barcode and QR checks skip the field.
            return (s ?? "").Replace("^", " ").Replace("~", " ");
        }

        /// <summary>
        /// Builds a TSPL sample label block for the settings preview; in two-label mode the
        /// second cell repeats the sample product.
        /// </summary>
        public static string BuildPreview()
        {
            var demo1 = new BarcodeSingle
            {
                name = "Sample Product Name",
                id = "1001",
                code = "8901234567890",
                ArticleNo = "ART-001",
                SP = 100,
                MRP = 120,
                Tax = 5,
                size = "M",
                weight = "500g",
                Brnd = "BrandX",
                Color = "Blue",
                BatchNo = "B001",
                Qty = 1
            };
            // The second cell uses a copy of the same sample, so the preview shows the two-label
            // offset.
            var demo2 = SettingsModel._PelbevanSet.BarTwoLable ? demo1.ShallowCopy() : null;
            string l1 = ResolveLabel(demo1, isFirstItem: true);
            string l2 = demo2 != null ? "\r\n" + ResolveLabel(demo2, isFirstItem: false) : "";
            // The preview is always TSPL, whatever PrnLanguage is set to.
            return BuildTsplBlock(l1, l2);
        }
    }
}

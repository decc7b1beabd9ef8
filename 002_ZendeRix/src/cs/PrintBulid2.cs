/*
 * Builds printer command text for product labels in TSPL or ZPL from a line-based template with
 * brace placeholders, reading layout and printer options from the shared
 * Models.SettingsModel._PelbevanSet object. BuildLabelBlock resolves one or two labels through
 * ResolveLabel and ReplacePlaceholders, then either wraps them in a TSPL job or converts each
 * parsed template line into ZPL fields. RunWithFormatProfile can apply a saved profile file to
 * those settings for the length of a print action and restore them afterwards. PrintBulid2 holds
 * one process-wide IPrintBulid service that must be set before GetService is called.
 */
using System;

namespace ZendeRix.cs
{
    public class PrintBulid2
    {
        /// <summary>
        /// Public and static, so any code can replace it; GetService is the checked path and throws
        /// while it is unset.
        /// </summary>
        public static IPrintBulid? _currentService;
        public static void SetService(IPrintBulid service)
        {
            _currentService = service;
        }
        public static IPrintBulid GetService()
        {
            if (_currentService == null)
            {
                throw new InvalidOperationException($"IPrintBulid is not set.");
            }
            return _currentService;
        }

    }
    public static class PrnTemplateHelper
    {
        /// <summary>
        /// Built-in TSPL template: name, brand, price line, a Code 39 barcode and a QR code, each
        /// positioned relative to {X}.
        /// </summary>
        public const string DefaultPrnTemplate = "TEXT {X+20},18,\"0\",0,10,10,\"{name}\"\r\nTEXT {X+20},56,\"0\",0,7,7,\"{Brnd}\"\r\nTEXT {X+20},86,\"0\",0,9,9,\"{SPriceText} {SPwTax}\"\r\nBARCODE {X+20},118,\"39\",48,1,0,2,4,\"{id}\"\r\nQRCODE {X+300},18,L,4,A,0,\"{id}\"";
        /// <summary>
        /// Lists the tokens ReplacePlaceholders recognises; the X tokens take a signed whole-number
        /// offset.
        /// </summary>
        public const string PlaceholderHelp = "{ShopName} {name} {NameAli} {id} {code} {ArticleNo} {SPriceText} {SPwTax} {SpwWithQty} {SP} {MRP} {MrpDiscount} {size} {weight} {Desc} {Brnd} {Deprt} {Color} {Supplier} {BatchNo} {Qty} {Tax} {VariantName}" +
            "  |  Position: {X} {X+nn} {X-nn}";
        /// <summary>
        /// Millimetre-to-dot factor used for every size and offset calculation below; 8 dots per mm
        /// matches a 203 dpi print head.
        /// </summary>
        public const double DotsPerMm = 8.0;
        public static void RunWithFormatProfile(string formatName, Action printAction)
        {
            // Stays null unless a profile was applied, so the finally block only restores settings
            // that were actually changed.
            VM.PrnProfile? previous = null;
            try
            {
                VM.PrnProfile? profile = LoadProfileForFormat(formatName);
                if (profile != null)
                {
                    previous = VM.PrnProfile.Capture(Models.SettingsModel._PelbevanSet);
                    profile.Apply(Models.SettingsModel._PelbevanSet);
                }
                printAction();
            }
            finally
            {
                // Restores the captured settings even when printAction throws.
                previous?.Apply(Models.SettingsModel._PelbevanSet);
            }
        }
        private static VM.PrnProfile? LoadProfileForFormat(string formatName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(formatName)) return null;
                string name = formatName.Trim();
                // Normalises ' Shelf.json ' and 'Shelf' both to 'Shelf.prn'; a name already ending
                // in .prn is kept as is.
                if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 5);
                if (!name.EndsWith(".prn", StringComparison.OrdinalIgnoreCase)) name += ".prn";
                string path = System.IO.Path.Combine(PelbeVanSettingsHelper2.GetService().PrintBaseFolder(), name);
                // A missing file, or any exception while resolving or reading, yields null, so
                // printing goes on with the current settings.
                if (!System.IO.File.Exists(path)) return null;
                return VM.PrnProfile.FromFileContent(System.IO.File.ReadAllText(path));
            }
            catch
            {
                return null;
            }
        }
        public static string ReplacePlaceholders(string template, Models.BarcodeModel.BarcodeSingle b, double additionalX)
        {
            if (string.IsNullOrEmpty(template)) return "";
            // X tokens are resolved first. If the offset text parses as 20 and additionalX is 416,
            // {X+20} becomes 436; a bare {X} gives 416. The sum is truncated to an integer.
            string result = System.Text.RegularExpressions.Regex.Replace(
                template,
                @"\{X([+\-]\d+)?\}",
                m =>
                {
                    double x = additionalX;
                    if (m.Groups[1].Success) x += ZendeRixHelper.ToDouble(m.Groups[1].Value);
                    return ((int)x).ToString();
                });
            // Numeric fields use the current culture's default ToString format; string fields that
            // are null remove their token, since Replace treats a null replacement as empty.
            return result
                .Replace("{ShopName}", Models.SettingsModel._PelbevanSet.ShopName)
                .Replace("{SPriceText}", Models.SettingsModel._PelbevanSet.SPriceText)
                .Replace("{name}", b.name)
                .Replace("{NameAli}", b.NameAli)
                .Replace("{id}", b.id)
                .Replace("{code}", b.code)
                .Replace("{ArticleNo}", b.ArticleNo)
                .Replace("{SpwWithQty}", b.SpwWithQty.ToString())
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
        public static double LabelXOffsetDots(bool isFirstItem)
        {
            // Only the second label of a two-up row is shifted. For example, BarW 50 mm and
            // BarGapH 2 mm give (50+2)*8 = 416 dots.
            if (!Models.SettingsModel._PelbevanSet.BarTwoLable || isFirstItem) return 0.0;
            return (ZendeRixHelper.ToDouble(Models.SettingsModel._PelbevanSet.BarW) + Models.SettingsModel._PelbevanSet.BarGapH) * DotsPerMm;
        }
        public static string ResolveLabel(Models.BarcodeModel.BarcodeSingle b, bool isFirstItem)
        {
            double offsetX = LabelXOffsetDots(isFirstItem);
            // A custom template is used only when enabled and not blank; otherwise the TSPL
            // default applies, even for ZPL output.
            string template = (Models.SettingsModel._PelbevanSet.PrnUseCustomTemplate && !string.IsNullOrWhiteSpace(Models.SettingsModel._PelbevanSet.PrnTemplate))
                ? Models.SettingsModel._PelbevanSet.PrnTemplate
                : DefaultPrnTemplate;
            return ReplacePlaceholders(template, b, offsetX);
        }
        public static string BuildLabelBlock(Models.BarcodeModel.BarcodeSingle first, Models.BarcodeModel.BarcodeSingle second = null)
        {
            string label1 = ResolveLabel(first, true);
            // The leading line break keeps the second label's commands on their own lines.
            string label2 = (second != null) ? ("\r\n" + ResolveLabel(second, false)) : "";
            // The language check ignores case; any other value, including null, produces TSPL.
            if (string.Equals(Models.SettingsModel._PelbevanSet.PrnLanguage, "ZPL", StringComparison.OrdinalIgnoreCase))
                return BuildZplBlock(label1, label2);
            return BuildTsplBlock(label1, label2);
        }
        /// <summary>
        /// Emits one TSPL job: size and gap in mm, fixed direction and reference, printer mode
        /// settings, then CLS, both label bodies and PRINT 1,1. An empty second label leaves a
        /// blank line.
        /// </summary>
        private static string BuildTsplBlock(string barcode1, string barcode2)
        {
            return $"SIZE {Models.SettingsModel._PelbevanSet.BarW} mm, {Models.SettingsModel._PelbevanSet.BarH} mm\r\n" +
                   $"GAP {Models.SettingsModel._PelbevanSet.BarGapV} mm, {Models.SettingsModel._PelbevanSet.BarGapH} mm\r\n" +
                   "DIRECTION 0,0\r\nREFERENCE 0,0\r\n" +
                   $"OFFSET {Models.SettingsModel._PelbevanSet.BarOffset} mm\r\n" +
                   $"SET PEEL {Models.SettingsModel._PelbevanSet.BarPeelString}\r\n" +
                   $"SET CUTTER {Models.SettingsModel._PelbevanSet.BarCutterString}\r\n" +
                   $"SET PARTIAL_CUTTER {Models.SettingsModel._PelbevanSet.BarPartialCutterString}\r\n" +
                   $"SET TEAR {Models.SettingsModel._PelbevanSet.BarTearString}\r\n" +
                   $"CLS\r\n{barcode1}\r\n{barcode2}\r\nPRINT 1,1\r\n";
        }
        private static string BuildZplBlock(params string[] resolvedLabels)
        {
            // Page width spans both cells in two-up mode: BarW 50 and BarGapH 2 give (50*2+2)*8 =
            // 816 dots, against 400 in single mode.
            int wDots = (int)((Models.SettingsModel._PelbevanSet.BarTwoLable
                ? (ZendeRixHelper.ToDouble(Models.SettingsModel._PelbevanSet.BarW) * 2 + Models.SettingsModel._PelbevanSet.BarGapH)
                : ZendeRixHelper.ToDouble(Models.SettingsModel._PelbevanSet.BarW)) * DotsPerMm);
            int hDots = (int)(ZendeRixHelper.ToDouble(Models.SettingsModel._PelbevanSet.BarH) * DotsPerMm);
            var z = new System.Text.StringBuilder();
            z.Append("^XA\r\n");
            // PrnXOffset in mm becomes the label home X in dots, clamped at zero so a negative
            // setting cannot move the origin left.
            int labelHomeX = Math.Max(0, (int)(Models.SettingsModel._PelbevanSet.PrnXOffset * DotsPerMm));
            z.Append("^LS0\r\n");
            z.Append($"^LH{labelHomeX},0\r\n");
            // Width and length are kept at least 1 dot even when the size settings do not parse.
            z.Append($"^PW{Math.Max(1, wDots)}\r\n");
            z.Append($"^LL{Math.Max(1, hDots)}\r\n");
            // The cutter setting takes precedence over peel; with neither set, tear-off mode is
            // used.
            z.Append(Models.SettingsModel._PelbevanSet.BarCutter ? "^MMC\r\n" : (Models.SettingsModel._PelbevanSet.BarPeel ? "^MMP\r\n" : "^MMT\r\n"));
            foreach (var block in resolvedLabels)
            {
                if (string.IsNullOrWhiteSpace(block)) continue;
                // Each template line is parsed on its own; lines for which Parse returns null add
                // nothing to the ZPL output.
                foreach (var line in block.Replace("\r\n", "\n").Split('\n'))
                {
                    var el = VM.PrnElement.Parse(line);
                    if (el == null) continue;
                    z.Append(ElementToZpl(el));
                }
            }
            z.Append("^PQ1\r\n");
            z.Append("^XZ\r\n");
            return z.ToString();
        }
        private static string ElementToZpl(VM.PrnElement el)
        {
            // Template coordinates are reused as ZPL dots without scaling.
            int x = (int)ZendeRixHelper.ToDouble(el.X);
            int y = (int)ZendeRixHelper.ToDouble(el.Y);
            string rot = ZplRotation(ZendeRixHelper.ToDouble(el.Rotation));
            if (el.IsText)
            {
                // Font height and width are the multipliers times 8, with a 10-dot floor: a
                // multiplier of 10 gives 80 dots, and 0 gives 10.
                int charH = Math.Max(10, (int)(ZendeRixHelper.ToDouble(el.YMul) * DotsPerMm));
                int charW = Math.Max(10, (int)(ZendeRixHelper.ToDouble(el.XMul) * DotsPerMm));
                string text = TruncateToWidth(ZplEscape(el.Content), CellRightMargin(x), charW);
                return $"^FO{x},{y}^A0{rot},{charH},{charW}^FD{text}^FS\r\n";
            }
            if (el.IsBarcode)
            {
                string data = ZplEscape(el.Content);
                if (string.IsNullOrWhiteSpace(data)) return "";
                // Bar height and narrow module width are read as dots, floored at 10 and 1.
                int h = Math.Max(10, (int)ZendeRixHelper.ToDouble(el.Height));
                int m = Math.Max(1, (int)ZendeRixHelper.ToDouble(el.Narrow));
                string hum = el.Human ? "Y" : "N";
                // Only type 128 maps to Code 128; every other type, including 39, becomes Code 39
                // with no check digit.
                if (el.BarType == "128")
                    return $"^BY{m}^FO{x},{y}^BC{rot},{h},{hum},N,N^FD{data}^FS\r\n";
                return $"^BY{m}^FO{x},{y}^B3{rot},N,{h},{hum},N^FD{data}^FS\r\n";
            }
            if (el.IsQr)
            {
                string data = ZplEscape(el.Content);
                if (string.IsNullOrWhiteSpace(data)) return "";
                // QR magnification is the cell width clamped to 1..10, so 12 becomes 10.
                int mag = Math.Max(1, Math.Min(10, (int)ZendeRixHelper.ToDouble(el.CellWidth)));
                // Only the first letter of the error-correction level is kept, defaulting to L;
                // the data is prefixed with it and A for automatic input mode.
                string ecc = string.IsNullOrWhiteSpace(el.Ecc) ? "L" : el.Ecc.Trim().ToUpperInvariant().Substring(0, 1);
                return $"^FO{x},{y}^BQN,2,{mag}^FD{ecc}A,{data}^FS\r\n";
            }
            return "";
        }
        /// <summary>
        /// Counts a character as half the font width, at least 8 dots: 200 available dots with an
        /// 80-dot font allow 200/40 = 5 characters. At least one character is always kept.
        /// </summary>
        private static string TruncateToWidth(string text, int availDots, int charWidthDots)
        {
            if (string.IsNullOrEmpty(text)) return text;
            double charW = Math.Max(8, charWidthDots * 0.5);
            int maxChars = (int)(availDots / charW);
            if (maxChars < 1) maxChars = 1;
            if (text.Length > maxChars)
                return text.Substring(0, maxChars).TrimEnd();
            return text;
        }
        /// <summary>
        /// Width from x to the end of its cell. In single mode with BarW 50 this is 400 - x. In
        /// two-up mode, x at or past the second cell's start uses that cell's end; otherwise the
        /// first cell ends where the second starts. A 20-dot floor applies.
        /// </summary>
        private static int CellRightMargin(int x)
        {
            double cellW = ZendeRixHelper.ToDouble(Models.SettingsModel._PelbevanSet.BarW) * DotsPerMm;
            if (Models.SettingsModel._PelbevanSet.BarTwoLable)
            {
                double offset2 = (ZendeRixHelper.ToDouble(Models.SettingsModel._PelbevanSet.BarW) + Models.SettingsModel._PelbevanSet.BarGapH) * DotsPerMm;
                double cellEnd = x >= offset2 ? (offset2 + cellW) : offset2;
                return Math.Max(20, (int)(cellEnd - x));
            }
            return Math.Max(20, (int)(cellW - x));
        }
        private static string ZplRotation(double deg)
        {
            // Normalises the angle to 0..359, so -90 maps to 270 (B); angles that are not
            // multiples of 90 fall back to N.
            int r = ((int)deg % 360 + 360) % 360;
            switch (r)
            {
                case 90: return "R";
                case 180: return "I";
                case 270: return "B";
                default: return "N";
            }
        }
        /// <summary>
        /// Caret and tilde begin ZPL commands, so they become spaces in field data; null becomes
        /// empty.
        /// </summary>
        private static string ZplEscape(string s) => (s ?? "").Replace("^", " ").Replace("~", " ");
        public static string BuildPreview()
        {
            var b = new Models.BarcodeModel.BarcodeSingle
            {
                name = "Sample Product Name",
                id = "1001",
                code = "8901234567890",
                ArticleNo = "ART-001",
                SP = 100.0,
                MRP = 120.0,
                Tax = 5.0,
                size = "M",
                weight = "500g",
                Brnd = "BrandX",
                Color = "Blue",
                BatchNo = "B001",
                Qty = 1.0
            };
            // In two-up mode, the second cell previews a shallow copy of the same sample.
            var b2 = Models.SettingsModel._PelbevanSet.BarTwoLable ? b.ShallowCopy() : null;
            string label1 = ResolveLabel(b, true);
            string label2 = (b2 != null) ? ("\r\n" + ResolveLabel(b2, false)) : "";
            // The preview always renders TSPL, whatever PrnLanguage is set to.
            return BuildTsplBlock(label1, label2);
        }
    }
}

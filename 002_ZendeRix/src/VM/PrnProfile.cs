using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZendeRix.Models;

namespace ZendeRix.VM;

/// <summary>
/// One drawing command of a TSPL label template: TEXT, BARCODE or QRCODE, with its arguments as
/// written (quotes removed). The ZPL export turns these into ZPL fields.
/// </summary>
public sealed class PrnElement
{
    public string Command { get; private set; } = "";
    public bool IsText => Command == "TEXT";
    public bool IsBarcode => Command == "BARCODE";
    public bool IsQr => Command == "QRCODE";

    public string X { get; private set; } = "";
    public string Y { get; private set; } = "";
    public string Rotation { get; private set; } = "0";
    /// <summary>The printed text, barcode data or QR data.</summary>
    public string Content { get; private set; } = "";

    // TEXT x,y,"font",rot,xMul,yMul,"content"
    public string Font { get; private set; } = "";
    public string XMul { get; private set; } = "";
    public string YMul { get; private set; } = "";

    // BARCODE x,y,"type",height,human,rot,narrow,wide,"content"
    public string BarType { get; private set; } = "";
    public string Height { get; private set; } = "";
    public bool Human { get; private set; }
    public string Narrow { get; private set; } = "";
    public string Wide { get; private set; } = "";

    // QRCODE x,y,ecc,cellWidth,mode,rot,"content"
    public string Ecc { get; private set; } = "";
    public string CellWidth { get; private set; } = "";

    /// <summary>
    /// Reads one template line. Lines of other commands, blank lines and lines with too few
    /// arguments give null. An optional alignment (TEXT, BARCODE) or model/mask (QRCODE) before
    /// the content is skipped: the content is always the last argument.
    /// </summary>
    public static PrnElement? Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var trimmed = line.Trim();
        int space = trimmed.IndexOf(' ');
        if (space <= 0) return null;
        var command = trimmed.Substring(0, space).Trim().ToUpperInvariant();
        var args = SplitArgs(trimmed.Substring(space + 1));
        switch (command)
        {
            case "TEXT" when args.Count >= 7:
                return new PrnElement
                {
                    Command = command, X = args[0], Y = args[1], Font = args[2], Rotation = args[3],
                    XMul = args[4], YMul = args[5], Content = args[^1]
                };
            case "BARCODE" when args.Count >= 9:
                return new PrnElement
                {
                    Command = command, X = args[0], Y = args[1], BarType = args[2], Height = args[3],
                    Human = args[4] != "0", Rotation = args[5], Narrow = args[6], Wide = args[7], Content = args[^1]
                };
            case "QRCODE" when args.Count >= 7:
                return new PrnElement
                {
                    Command = command, X = args[0], Y = args[1], Ecc = args[2], CellWidth = args[3],
                    Rotation = args[5], Content = args[^1]
                };
            default:
                return null;
        }
    }

    /// <summary>Splits on commas outside double quotes, then trims each value and removes its quotes.</summary>
    internal static List<string> SplitArgs(string s)
    {
        var parts = new List<string>();
        var cur = new StringBuilder();
        bool inQuotes = false;
        foreach (char c in s ?? "")
        {
            if (c == '"') inQuotes = !inQuotes;
            if (c == ',' && !inQuotes)
            {
                parts.Add(cur.ToString());
                cur.Clear();
                continue;
            }
            cur.Append(c);
        }
        parts.Add(cur.ToString());
        return parts.Select(v =>
        {
            var t = v.Trim();
            return t.Length >= 2 && t[0] == '"' && t[^1] == '"' ? t.Substring(1, t.Length - 2) : t;
        }).ToList();
    }
}

/// <summary>
/// The label-printer settings a barcode format carries in its .prn file: label size, gaps,
/// offset, the cutter/peel/tear mode and the label template. Applied while that format prints,
/// then the captured settings are put back. A value the file does not set is left as it is.
/// </summary>
public sealed class PrnProfile
{
    public string? BarW { get; set; }
    public string? BarH { get; set; }
    public double? BarGapV { get; set; }
    public double? BarGapH { get; set; }
    public double? BarOffset { get; set; }
    public bool? BarPeel { get; set; }
    public bool? BarCutter { get; set; }
    public bool? BarPartialCutter { get; set; }
    public bool? BarTear { get; set; }
    public bool? BarTwoLable { get; set; }
    public string? PrnLanguage { get; set; }
    public bool? PrnUseCustomTemplate { get; set; }
    public string? PrnTemplate { get; set; }
    public double? PrnXOffset { get; set; }

    /// <summary>Every label-printer setting as it stands now.</summary>
    public static PrnProfile Capture(SettingsModel.MSet set) => new()
    {
        BarW = set.BarW,
        BarH = set.BarH,
        BarGapV = set.BarGapV,
        BarGapH = set.BarGapH,
        BarOffset = set.BarOffset,
        BarPeel = set.BarPeel,
        BarCutter = set.BarCutter,
        BarPartialCutter = set.BarPartialCutter,
        BarTear = set.BarTear,
        BarTwoLable = set.BarTwoLable,
        PrnLanguage = set.PrnLanguage,
        PrnUseCustomTemplate = set.PrnUseCustomTemplate,
        PrnTemplate = set.PrnTemplate,
        PrnXOffset = set.PrnXOffset,
    };

    /// <summary>Writes the values this profile holds into the settings.</summary>
    public void Apply(SettingsModel.MSet set)
    {
        if (BarW != null) set.BarW = BarW;
        if (BarH != null) set.BarH = BarH;
        if (BarGapV.HasValue) set.BarGapV = BarGapV.Value;
        if (BarGapH.HasValue) set.BarGapH = BarGapH.Value;
        if (BarOffset.HasValue) set.BarOffset = BarOffset.Value;
        if (BarPeel.HasValue) set.BarPeel = BarPeel.Value;
        if (BarCutter.HasValue) set.BarCutter = BarCutter.Value;
        if (BarPartialCutter.HasValue) set.BarPartialCutter = BarPartialCutter.Value;
        if (BarTear.HasValue) set.BarTear = BarTear.Value;
        if (BarTwoLable.HasValue) set.BarTwoLable = BarTwoLable.Value;
        if (PrnLanguage != null) set.PrnLanguage = PrnLanguage;
        if (PrnUseCustomTemplate.HasValue) set.PrnUseCustomTemplate = PrnUseCustomTemplate.Value;
        if (PrnTemplate != null) set.PrnTemplate = PrnTemplate;
        if (PrnXOffset.HasValue) set.PrnXOffset = PrnXOffset.Value;
    }

    /// <summary>
    /// Reads a TSPL .prn file: SIZE, GAP, OFFSET and the SET PEEL/CUTTER/PARTIAL_CUTTER/TEAR
    /// switches become settings, and its TEXT/BARCODE/QRCODE lines become the custom template.
    /// Other commands (CLS, PRINT, DIRECTION ...) are ignored.
    /// </summary>
    public static PrnProfile FromFileContent(string content)
    {
        var p = new PrnProfile();
        var template = new List<string>();
        foreach (var raw in (content ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var upper = line.ToUpperInvariant();
            if (upper.StartsWith("SIZE "))
            {
                var a = PrnElement.SplitArgs(line.Substring(5));
                if (a.Count >= 2) { p.BarW = Number(a[0]); p.BarH = Number(a[1]); }
            }
            else if (upper.StartsWith("GAP "))
            {
                var a = PrnElement.SplitArgs(line.Substring(4));
                if (a.Count >= 2) { p.BarGapV = ToDouble(Number(a[0])); p.BarGapH = ToDouble(Number(a[1])); }
            }
            else if (upper.StartsWith("OFFSET "))
                p.BarOffset = ToDouble(Number(line.Substring(7)));
            else if (upper.StartsWith("SET PARTIAL_CUTTER "))
                p.BarPartialCutter = IsOn(upper.Substring(19));
            else if (upper.StartsWith("SET CUTTER "))
                p.BarCutter = IsOn(upper.Substring(11));
            else if (upper.StartsWith("SET PEEL "))
                p.BarPeel = IsOn(upper.Substring(9));
            else if (upper.StartsWith("SET TEAR "))
                p.BarTear = IsOn(upper.Substring(9));
            else if (PrnElement.Parse(line) != null)
                template.Add(line);
        }
        if (template.Count > 0)
        {
            p.PrnLanguage ??= "TSPL";
            p.PrnUseCustomTemplate = true;
            p.PrnTemplate = string.Join("\r\n", template);
        }
        return p;
    }

    /// <summary>"50 mm" gives "50"; "2.5mm" gives "2.5".</summary>
    private static string Number(string value)
    {
        var s = (value ?? "").Trim();
        int i = 0;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == '-')) i++;
        return s.Substring(0, i);
    }

    private static double? ToDouble(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static bool IsOn(string value) => value.Trim().StartsWith("ON");
}

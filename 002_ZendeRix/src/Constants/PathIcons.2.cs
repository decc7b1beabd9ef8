/*
 * Shrinks SVG text in three regex passes: remove the XML declaration, comments, metadata blocks
 * and sodipodi:namedview elements, then remove whitespace between tags, then turn runs of two or
 * more whitespace characters into one space and trim.
 */
using System.Text.RegularExpressions;

namespace ZendeRix.Constants;

public static partial class PathIcons
{
    private static readonly Regex SvgNoiseRegex = new Regex(
    @"(<\?xml.*?\?>)|<!--.*?-->|<metadata[^>]*>.*?</metadata>|<sodipodi:namedview[^>]*/>|<sodipodi:namedview[^>]*>.*?</sodipodi:namedview>",
    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    public static string OptimizeSvg(string svg)
    {
        // Null, empty or whitespace-only input comes back unchanged.
        if (string.IsNullOrWhiteSpace(svg))
            return svg;

        // Remove noise
        var cleaned = SvgNoiseRegex.Replace(svg, string.Empty);

        // Remove whitespace between tags
        cleaned = Regex.Replace(cleaned, @">\s+<", "><");

        // Collapse multiple spaces into one
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim();

        return cleaned;
    }
}

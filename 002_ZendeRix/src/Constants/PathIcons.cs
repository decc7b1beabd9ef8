using System.Text.RegularExpressions;
namespace ZendeRix.Constants;

public static partial class PathIcons
{
    public static string OptimizeSvg(string svg)
    {
        // Null, empty or whitespace input comes back unchanged, including null.
        if (string.IsNullOrWhiteSpace(svg)) return svg;

        // 1. Strip structural noise (Tags matched as a whole block)
        svg = SvgNoiseRegex.Replace(svg, string.Empty);

        // 2. Remove gaps between tags: ">  <" -> "><"
        svg = Regex.Replace(svg, @">\s+<", "><");
        // 3. Collapse internal whitespace: "d=\"M  10   20\"" -> "d=\"M 10 20\""
        return Regex.Replace(svg, @"\s{2,}", " ").Trim();
    }
    /// <summary>
    /// Singleline lets lazy .*? span newlines, so multi-line comments and metadata go whole, each
    /// match stopping at the first closer.
    /// </summary>
    private static readonly Regex SvgNoiseRegex = new Regex(
        @"(<\?xml.*?\?>)|" +               // XML Header
        @"<!--.*?-->|" +                   // Comments
        @"<metadata[^>]*>.*?</metadata>|" + // Metadata blocks
        @"<sodipodi:namedview[^>]*/>|" +   // Editor settings (self-closing)
        @"<sodipodi:namedview[^>]*>.*?</sodipodi:namedview>", // Editor settings (with children)
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline
    );
}

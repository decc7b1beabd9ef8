using System;
using System.Collections.Concurrent;
using SkiaSharp;

namespace ZendeRix.cs
{
    /// <summary>
    /// Typefaces for printed documents (SkiaSharp): the face of a family in a style, cached; a default
    /// face when the family is missing; a face that has a given character; and whether a face must be
    /// emboldened by the renderer because the family has no real face as heavy as asked.
    /// </summary>
    public static class PrintFonts
    {
        public const string DefaultFamily = "Arial";

        private static readonly ConcurrentDictionary<string, SKTypeface> _cache = new(StringComparer.OrdinalIgnoreCase);
        private static SKTypeface? _default;

        /// <summary>The regular face of the default family, else the system default face.</summary>
        public static SKTypeface Default
            => _default ??= SKFontManager.Default.MatchFamily(DefaultFamily, SKFontStyle.Normal) ?? SKTypeface.Default;

        /// <summary>The face of the family in the style (null family: the default family; null style: normal).</summary>
        public static SKTypeface FromFamily(string? family, SKFontStyle? style)
        {
            var st = style ?? SKFontStyle.Normal;
            string fam = string.IsNullOrWhiteSpace(family) ? DefaultFamily : family.Trim();
            string key = fam + "|" + st.Weight + "|" + st.Width + "|" + (int)st.Slant;
            return _cache.GetOrAdd(key, _ =>
                SKFontManager.Default.MatchFamily(fam, st)
                ?? SKFontManager.Default.MatchFamily(DefaultFamily, st)
                ?? Default);
        }

        /// <summary>A face that has the character, in the style; the default face when none has it.</summary>
        public static SKTypeface MatchCharacter(int codepoint, SKFontStyle style)
            => SKFontManager.Default.MatchCharacter(null, style ?? SKFontStyle.Normal, null, codepoint) ?? Default;

        /// <summary>True when the style asks for a bold weight the face does not have (synthetic bold needed).</summary>
        public static bool NeedsEmbolden(SKTypeface? typeface, SKFontStyle? style)
        {
            if (typeface == null || style == null) return false;
            return style.Weight >= (int)SKFontStyleWeight.SemiBold && typeface.FontWeight < style.Weight - 100;
        }
    }
}

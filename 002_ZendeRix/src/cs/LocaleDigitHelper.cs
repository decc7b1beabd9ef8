using System.Text;

namespace ZendeRix.cs
{
    /// <summary>Writes the ASCII digits of a text in the native digits of a language (print output).</summary>
    public static class LocaleDigitHelper
    {
        /// <summary>
        /// Arabic (ar) gets Arabic-Indic digits (U+0660), Persian and Urdu (fa, ur) Extended Arabic-Indic digits
        /// (U+06F0); any other language keeps the text as it is.
        /// </summary>
        public static string ToNativeDigitString(string? text, string? lang)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string l = (lang ?? "").ToLowerInvariant();
            char zero;
            if (l.StartsWith("fa") || l.StartsWith("ur")) zero = '\u06F0';
            else if (l.StartsWith("ar")) zero = '\u0660';
            else return text;
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
                sb.Append(c >= '0' && c <= '9' ? (char)(zero + (c - '0')) : c);
            return sb.ToString();
        }
    }
}

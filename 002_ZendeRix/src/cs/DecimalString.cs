using System.Globalization;

namespace ZendeRix.cs
{
    /// <summary>
    /// Amounts that web shops send as decimal strings ("12.50").
    /// </summary>
    public static class DecimalString
    {
        /// <summary>The amount the text holds (invariant culture, "." decimals), or 0 when it holds none.</summary>
        public static decimal ParseOrZero(string? text)
            => decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0m;
    }
}

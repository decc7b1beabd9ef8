using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.cs
{
    /// <summary>
    /// What a weighing-scale or GS1 label holds: the item code and either a weight or a price.
    /// </summary>
    public class ScaleBarcodeResult
    {
        /// <summary>True when the scan was read as a scale or GS1 label.</summary>
        public bool Matched { get; set; }
        /// <summary>The item code as printed on the label.</summary>
        public string ExtractedCode { get; set; } = "";
        /// <summary>The item code with leading zeros dropped, the way items are keyed.</summary>
        public string? Uid { get; set; }
        /// <summary>The label carries a price, not a weight.</summary>
        public bool IsPriceMode { get; set; }
        /// <summary>Weight in kilograms (3 decimals on the label).</summary>
        public double ConvertedQty { get; set; }
        /// <summary>Price (2 decimals on the label).</summary>
        public double ConvertedPrice { get; set; }

        /// <summary>
        /// Reads a 13-digit in-store label laid out as prefix (3), item code (4), value (1 + 4) and
        /// check digit: "2" starts every such label (GS1 restricted circulation). Prefixes 20-22
        /// carry a weight in grams, 23-29 a price in hundredths. Null for anything else.
        /// </summary>
        public static ScaleBarcodeResult? ParseBarcode(string barcode, string country)
        {
            var m = Regex.Match(barcode ?? "", @"^(\d{3})(\d{4})(\d)(\d{5})$");
            if (!m.Success || barcode![0] != '2') return null;

            string code = m.Groups[2].Value;
            // The value is the flag digit and the first four digits of the last group; the final
            // digit is the EAN check digit.
            long value = long.Parse(m.Groups[3].Value + m.Groups[4].Value.Substring(0, 4), CultureInfo.InvariantCulture);
            bool priceMode = barcode[1] >= '3';

            var r = new ScaleBarcodeResult
            {
                Matched = true,
                ExtractedCode = code,
                Uid = TrimZeros(code),
                IsPriceMode = priceMode,
            };
            if (priceMode) r.ConvertedPrice = value / 100.0;
            else r.ConvertedQty = value / 1000.0;
            return r;
        }

        internal static string TrimZeros(string code)
        {
            var t = (code ?? "").TrimStart('0');
            return t.Length == 0 ? "0" : t;
        }
    }

    /// <summary>
    /// The "UID extractor" of the sales settings: reads the item code, weight or price out of a scale
    /// label or a GS1 element string before the scan is looked up.
    /// </summary>
    public static class ScaleBarcodeParser
    {
        /// <summary>
        /// A GS1 element string "01" + GTIN-14 followed by net weight "310n" + 6 digits (kg with n
        /// decimals) or price "392n" + digits (n decimals) gives the GTIN as the code. Otherwise the
        /// 13-digit scale layout of <see cref="ScaleBarcodeResult.ParseBarcode"/> is tried. Null when
        /// neither fits.
        /// </summary>
        public static ScaleBarcodeResult? Parse(string scan, SalesSettings settings)
        {
            if (string.IsNullOrWhiteSpace(scan)) return null;
            scan = scan.Trim().Replace("(", "").Replace(")", "");

            var gs1 = Regex.Match(scan, @"^01(\d{14})(?:310(\d)(\d{6})|392(\d)(\d{1,15}))$");
            if (gs1.Success)
            {
                string gtin = gs1.Groups[1].Value;
                var r = new ScaleBarcodeResult { Matched = true, ExtractedCode = gtin, Uid = ScaleBarcodeResult.TrimZeros(gtin) };
                if (gs1.Groups[2].Success)
                {
                    r.ConvertedQty = long.Parse(gs1.Groups[3].Value, CultureInfo.InvariantCulture) / Math.Pow(10, gs1.Groups[2].Value[0] - '0');
                }
                else
                {
                    r.IsPriceMode = true;
                    r.ConvertedPrice = long.Parse(gs1.Groups[5].Value, CultureInfo.InvariantCulture) / Math.Pow(10, gs1.Groups[4].Value[0] - '0');
                }
                return r;
            }

            return ScaleBarcodeResult.ParseBarcode(scan, PelbevanPref._govRules?.TaxCountry ?? "Generic");
        }
    }
}

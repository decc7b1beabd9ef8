/*
 * Writes out a money amount in English words, using Indian grouping (Thousand, Lakh, Crore) when
 * PelbevanPref._orgRules.NumberSystem says so and international grouping (Thousand, Million,
 * Billion, Trillion) otherwise. ConvertAmount splits the amount into a whole part and hundredths,
 * writes each part with the same converter, and adds the currency and fractional-unit names from
 * PelbevanPref._CurrencyList. Each converter looks up 0–19 and the tens directly, then recurses on
 * the quotient and remainder for each larger scale.
 */
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;

namespace ZendeRix.cs
{


    public class NumberToWords
    {


        /// <summary>
        /// Indexed directly for values 0–19, and also used for the hundreds digit.
        /// </summary>
        private static String[] units = { "Zero", "One", "Two", "Three",
               "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
               "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen",
               "Sixteen", "Seventeen", "Eighteen", "Nineteen" };

        /// <summary>
        /// Indexed by the tens digit; entries 0 and 1 stay empty because values below 20 go through
        /// units.
        /// </summary>
        private static String[] tens = {
               "",        // 0
               "",        // 1
               "Twenty",  // 2
               "Thirty",  // 3
               "Forty",   // 4
               "Fifty",   // 5
               "Sixty",   // 6
               "Seventy", // 7
               "Eighty",  // 8
               "Ninety"   // 9
           };

        public static string ConvertAmount(double amount)
        {

            String words = "";

            try
            {
                // The cast truncates toward zero. A negative amount gives a negative index into
                // units, and the swallowed exception then leaves the result empty.
                Int64 intPortion = (Int64)amount;
                // For example, 12.999 gives (0.999)*100 = 99.9, which rounds to 100; the next line
                // carries that into the whole part, giving 13 and 0.
                Int64 fractPortion = (Int64)Math.Round((amount - intPortion) * 100);
                if (fractPortion == 100) { intPortion++; fractPortion = 0; }
                var Currency = PelbevanPref._CurrencyList.Currency == "" ? "" : " " + PelbevanPref._CurrencyList.Currency;
                // An empty FunctionalUnit falls back to " Point ", and an empty Currency adds
                // nothing.
                var FunctionalUnit = PelbevanPref._CurrencyList.FunctionalUnit == "" ? " Point " : " " + PelbevanPref._CurrencyList.FunctionalUnit;

                // Only the exact string "Indian" selects Indian grouping.
                if (PelbevanPref._orgRules.NumberSystem == "Indian")
                {
                    // For example, 1250.5 with Currency "Rupees" and FunctionalUnit "Paise" gives
                    // "One Thousand  Two Hundred And Fifty Rupees Fifty Paise"; a zero fractional
                    // part drops the second half.
                    words = fractPortion == 0 ? ConvertIndian(intPortion) + Currency :
                    ConvertIndian(intPortion) + Currency + " " + ConvertIndian(fractPortion) + FunctionalUnit;
                }
                else
                {
                    words = fractPortion == 0 ? ConvertInternational(intPortion) + Currency :
                     ConvertInternational(intPortion) + Currency + " " + ConvertInternational(fractPortion) + FunctionalUnit;
                }


            }
            catch { }



            return words;
        }

        /// <summary>
        /// Each scale word ends with a space and the remainder starts with one, so groups are
        /// separated by two spaces. For example, 1234567 gives "One Million  Two Hundred And Thirty
        /// Four Thousand  Five Hundred And Sixty Seven".
        /// </summary>
        public static String ConvertInternational(Int64 i)
        {
            if (i < 20)
            {
                return units[i];
            }
            if (i < 100)
            {
                return tens[i / 10] + ((i % 10 > 0) ? " " + ConvertInternational(i % 10) : "");
            }
            if (i < 1000)
            {
                // For example, 105 gives "One Hundred And Five", and 300 gives "Three Hundred".
                return units[i / 100] + " Hundred"
                        + ((i % 100 > 0) ? " And " + ConvertInternational(i % 100) : "");
            }
            if (i < 1000000)
            {
                return ConvertInternational(i / 1000) + " Thousand "
                        + ((i % 1000 > 0) ? " " + ConvertInternational(i % 1000) : "");
            }
            if (i < 1000000000)
            {
                return ConvertInternational(i / 1000000) + " Million "
                        + ((i % 1000000 > 0) ? " " + ConvertInternational(i % 1000000) : "");
            }
            if (i < 1000000000000L)
            {
                return ConvertInternational(i / 1000000000) + " Billion "
                        + ((i % 1000000000 > 0) ? " " + ConvertInternational(i % 1000000000) : "");
            }
            if (i < 1000000000000000L)
            {
                return ConvertInternational(i / 1000000000000L) + " Trillion "
                        + ((i % 1000000000000L > 0) ? " " + ConvertInternational(i % 1000000000000L) : "");
            }
            // From 10^15 up there is no scale word: the quotient is written and followed by two
            // spaces.
            return ConvertInternational(i / 1000000000000000L) + "  "
                    + ((i % 1000000000000000L > 0) ? " " + ConvertInternational(i % 1000000000000000L) : "");
        }


        public static String ConvertIndian(Int64 i)
        {
            if (i < 20)
            {
                return units[i];
            }
            if (i < 100)
            {
                return tens[i / 10] + ((i % 10 > 0) ? " " + ConvertIndian(i % 10) : "");
            }
            if (i < 1000)
            {
                return units[i / 100] + " Hundred"
                        + ((i % 100 > 0) ? " And " + ConvertIndian(i % 100) : "");
            }
            // Thousands go up to 99,999; above that, Lakh covers 10^5 to below 10^7. For example,
            // 1234567 gives "Twelve Lakh  Thirty Four Thousand  Five Hundred And Sixty Seven".
            if (i < 100000)
            {
                return ConvertIndian(i / 1000) + " Thousand "
                        + ((i % 1000 > 0) ? " " + ConvertIndian(i % 1000) : "");
            }
            if (i < 10000000)
            {
                return ConvertIndian(i / 100000) + " Lakh "
                        + ((i % 100000 > 0) ? " " + ConvertIndian(i % 100000) : "");
            }
            // Crore covers everything from 10^7 to below 10^12, so the crore count can itself run
            // into thousands.
            if (i < 1000000000000L)
            {
                return ConvertIndian(i / 10000000) + " Crore "
                        + ((i % 10000000 > 0) ? " " + ConvertIndian(i % 10000000) : "");
            }

            return ConvertIndian(i / 1000000000000L) + "  "
                    + ((i % 1000000000000L > 0) ? " " + ConvertIndian(i % 1000000000000L) : "");
        }
    }
}

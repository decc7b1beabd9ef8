/*
 * Turns a JSON document of currency rates into a list of code and rate pairs, and describes a
 * currency along with a format string sized by its fractional unit. The rate parser reads only the
 * first property of the root object and treats that property's value as the map of codes to rates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace ZendeRix.Models
{
    public class CurrencyApiResponse
    {
        public Dictionary<string, Dictionary<string, decimal>> Data { get; set; }
    }

    public class CurrencyRateFetcher
    {
        public static async Task<List<CurrencyRate>> GetCurrencyRatesAsync(string json)
        {
            var document = JsonDocument.Parse(json);
            // Only the first root property is used; an empty root object makes First throw, and a
            // root that is not an object makes EnumerateObject throw.
            var root = document.RootElement.EnumerateObject().First();
            var bdtRates = root.Value;

            var list = new List<CurrencyRate>();
            // Each property of the inner object becomes one entry, and GetDouble throws if a value
            // is not a JSON number.
            foreach (var rate in bdtRates.EnumerateObject())
            {
                list.Add(new CurrencyRate
                {
                    CurrencyCode = rate.Name,
                    Rate = rate.Value.GetDouble()
                });
            }

            return list;
        }
    }

    public class CurrencyRate
    {
        public string CurrencyCode { get; set; }
        public double Rate { get; set; }
    }

    public class Currency
    {
        public string StateOrTerritory { get; set; }
        public string CurrencyName { get; set; }
        public string Symbol { get; set; }
        public string ISO { get; set; }
        public string FractionalUnit { get; set; }
        public int NumberToBasic { get; set; }

        public string CurrencyStringFormat
        {
            get
            {
                // Decimal places equal the digit count of NumberToBasic minus one, so 100 gives
                // "{0:N2}", 1000 gives "{0:N3}" and 1 gives "{0:N0}".
                return "{0:N" + (NumberToBasic.ToString().Length - 1) + "}";
            }
        }
    }
}

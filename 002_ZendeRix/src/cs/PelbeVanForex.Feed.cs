// Stand-in for the live exchange-rate feed. The code fetches "the day's rates" from a feed that no
// file names (no provider, address or key), so there is nothing to call: no rate is found, and the
// callers ask for the rate to be entered by hand, as they do when the feed has none.
namespace ZendeRix.cs
{
    public static partial class PelbeVanForex
    {
        /// <summary>The feed's rates for <paramref name="currencies"/> on <paramref name="date"/>, keyed
        /// by upper-case code; the stand-in finds none.</summary>
        public static Task<Dictionary<string, double>> FetchRatesAsync(IEnumerable<string> currencies,
            DateTime date, string cs = "")
            => Task.FromResult(new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase));
    }
}

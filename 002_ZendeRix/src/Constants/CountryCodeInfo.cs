/*
 * Plain mutable record of three string properties, each defaulting to empty rather than null.
 */
namespace ZendeRix.Constants
{
    public class CountryCodeInfo
    {
        public string Code { get; set; } = "";
        public string Country { get; set; } = "";
        public string ISO2 { get; set; } = "";
    }
}

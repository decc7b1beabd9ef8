/*
 * Holds a code, country name and ISO2 value, each defaulting to empty.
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

/*
 * Holds two strings, en and nl, both empty by default.
 */
namespace ZendeRix.Models
{
    public class map
    {
        public string en { get; set; } = "";
        public string nl { get; set; } = "";
    }
}

/*
 * Pairs a text Content with an int Value, both settable.
 */
namespace ZendeRix.Models
{
    public class StringContentIntValueModel
    {
        public string Content { get; set; }
        public int Value { get; set; }
    }
}

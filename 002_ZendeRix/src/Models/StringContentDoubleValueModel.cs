/*
 * Pairs a text Content with a double Value, both settable.
 */
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public class StringContentDoubleValueModel
    {
        public string Content { get; set; }
        public double Value { get; set; }
    }
}

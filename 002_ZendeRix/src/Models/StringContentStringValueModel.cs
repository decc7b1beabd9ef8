/*
 * Pairs a text Content with a string Value, both settable.
 */
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public class StringContentStringValueModel
    {
        public string Content { get; set; }
        public string Value { get; set; }
    }
}

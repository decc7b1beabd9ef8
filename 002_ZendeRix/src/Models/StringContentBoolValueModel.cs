/*
 * Pairs a text Content with a bool Value, both settable.
 */
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public class StringContentBoolValueModel
    {
        public string Content { get; set; }
        public bool Value { get; set; }
    }
}

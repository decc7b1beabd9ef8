/*
 * Pairs a text Content with an ItemsType Value, both settable.
 */
namespace ZendeRix.Models
{
    public class StringContentItemsTypeValueModel
    {
        public string Content { get; set; }
        public Constants.ItemsType Value { get; set; }
    }
}

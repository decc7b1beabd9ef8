/*
 * Holds extra menu settings as five strings that start empty, and wraps a key with a list of
 * MenuDatas so that together they can be used as a LINQ grouping.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ZendeRix.Models
{
    public class MenuMore
    {
        /// <summary>
        /// DefaultValue only records metadata, and the "" initializers are what actually set each
        /// starting value.
        /// </summary>
        [DefaultValue("")]
        public string pram { get; set; } = "";
        [DefaultValue("")]
        public string footer { get; set; } = "";
        [DefaultValue("")]
        public string footer1 { get; set; } = "";
        [DefaultValue("")]
        public string sql { get; set; } = "";
        [DefaultValue("")]
        public string mode { get; set; } = "";
    }

    internal sealed class MenuGrouping : IGrouping<string, MenuDatas>
    {
        private readonly List<MenuDatas> _items;

        public string Key { get; }

        public MenuGrouping(string key, List<MenuDatas> items)
        {
            Key = key;
            // A null list is replaced by an empty one, so enumeration never meets null, and a
            // non-null list is kept by reference.
            _items = items ?? new List<MenuDatas>();
        }

        public IEnumerator<MenuDatas> GetEnumerator()
            => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();
    }


}

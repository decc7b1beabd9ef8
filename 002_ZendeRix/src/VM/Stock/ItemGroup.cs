/*
 * Groups search-library items under one key, with the main item (or, lacking one, the first) as
 * its representative. Non-main items are split into plain ones and multi-code variants bucketed by
 * VIdx. GetChildIndex maps a non-main item to a flat position after StartIndex.
 */
using System.Collections.Generic;
using System.Linq;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Stock
{
    public class ItemGroup
    {
        public string Key { get; }
        public List<ItemsSearchLibrary> Items { get; }
        /// <summary>
        /// Null when the list is empty.
        /// </summary>
        public ItemsSearchLibrary FirstItem => Items.FirstOrDefault(x => x.IsMain) ?? Items.FirstOrDefault();
        public int StartIndex { get; set; }

        public bool HasMultiCode { get; }
        public List<ItemsSearchLibrary> NonMultiCodeItems { get; }
        public List<MultiCodeVariantGroup> MultiCodeGroups { get; }

        public ItemGroup(string key, List<ItemsSearchLibrary> items)
        {
            Key = key;
            Items = items;

            HasMultiCode = items.Any(x => !x.IsMain && x.Variant?.MultiCode == true);

            // The main item is kept out of both lists; items with a null Variant land here.
            NonMultiCodeItems = items.Where(x => !x.IsMain && x.Variant?.MultiCode != true).ToList();

            MultiCodeGroups = items
                .Where(x => !x.IsMain && x.Variant?.MultiCode == true)
                .GroupBy(x => x.Variant.VIdx)
                .Select(g =>
                {
                    // Name and type for the whole group come from its first item; a null becomes
                    // an empty string.
                    var first = g.First();
                    return new MultiCodeVariantGroup(
                        g.Key,
                        first.Variant.VName ?? "",
                        first.Variant.VType ?? "",
                        g.Select(v => new SelectableVariant(v)).ToList()
                    );
                })
                .ToList();
        }

        public int GetChildIndex(ItemsSearchLibrary item)
        {
            if (item == null)
                return StartIndex;
            var nonMain = Items.Where(x => !x.IsMain).ToList();
            var idx = nonMain.IndexOf(item);
            if (idx < 0) return StartIndex;
            // The main item holds StartIndex, so children follow it. For example, StartIndex 10
            // with the second non-main item (idx 1) gives 12. Null or unknown items fall back to
            // StartIndex.
            return StartIndex + 1 + idx;
        }
    }
}

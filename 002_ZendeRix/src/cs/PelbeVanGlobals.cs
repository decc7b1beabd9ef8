using ZendeRix.Constants;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Program-wide access objects; <see cref="accessItems"/> finds the items a label is printed
    /// for (cs/PelbeVanItemHelper.DisplayCreateItemMenu).
    /// </summary>
    public sealed class PelbeVanGlobals
    {
        public static PelbeVanGlobals _instance { get; } = new PelbeVanGlobals();

        public ItemAccess accessItems { get; } = new ItemAccess();

        /// <summary>One item (or child code) an id stands for: <see cref="Id"/> is the UID, or the child's code.</summary>
        public sealed record ItemEntry(string Id, ItemType Type);

        public sealed class ItemAccess
        {
            /// <summary>
            /// The loaded catalogue's entries whose UID or barcode is <paramref name="id"/>: an
            /// item gives its UID, a child code its own code; each once.
            /// </summary>
            public async IAsyncEnumerable<ItemEntry> GetItems(string id)
            {
                if (string.IsNullOrWhiteSpace(id) || ItemsModel._itemList == null) yield break;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in ItemsModel._itemList.ItemSearchList.ToList())
                {
                    if (entry == null || !(entry.UID == id || string.Equals(entry.Barcode, id, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    ItemEntry? found = entry.IsChild && entry.Child != null
                        ? new ItemEntry(entry.Child.Code, ItemType.Child)
                        : entry.IsMain ? new ItemEntry(entry.UID, ItemType.Main) : null;
                    if (found != null && seen.Add(found.Id))
                        yield return found;
                }
                await Task.CompletedTask;
            }
        }
    }
}

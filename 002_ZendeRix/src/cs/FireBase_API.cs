using System.Collections.Concurrent;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Stand-in for the online item feed the item master sends to (units, pack conversions,
    /// prices, items and composite items). No outside server is called: each send is kept in
    /// this process's own store, keyed so that a later send of the same thing replaces it.
    /// </summary>
    public static class FireBase_API
    {
        public class FeedSettings
        {
            /// <summary>Send every saved item to the feed (off unless set).</summary>
            public bool SyncOnlineItemChanges { get; set; }
        }

        public static FeedSettings Settings { get; } = new();

        /// <summary>Units by their code.</summary>
        public static ConcurrentDictionary<string, UoMValue> Units { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Pack conversions by "from|to" unit code.</summary>
        public static ConcurrentDictionary<string, UoMValue> PackConversions { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Items (as JSON) by UID.</summary>
        public static ConcurrentDictionary<string, string> Items { get; } = new();
        /// <summary>Item prices by UID: selling price, MRP and VAT.</summary>
        public static ConcurrentDictionary<string, (double SellingPrice, double MRP, double VAT)> Prices { get; } = new();
        /// <summary>Composite units by item UID.</summary>
        public static ConcurrentDictionary<string, List<UoMValue>> ComposteItems { get; } = new();

        /// <summary>Sends the unit the conversion leads to; a unit without a code is not sent.</summary>
        public static Task SendUnit(UoMValue unit)
        {
            var code = unit?.ToUQC;
            if (!string.IsNullOrWhiteSpace(code)) Units[code] = unit.ShallowCopy();
            return Task.CompletedTask;
        }

        /// <summary>Sends a pack conversion; one without both unit codes is not sent.</summary>
        public static Task SendPackConversion(UoMValue unit)
        {
            if (unit != null && !string.IsNullOrWhiteSpace(unit.FromUQC) && !string.IsNullOrWhiteSpace(unit.ToUQC))
                PackConversions[unit.FromUQC + "|" + unit.ToUQC] = unit.ShallowCopy();
            return Task.CompletedTask;
        }

        /// <summary>Sends the item's prices; an item without a UID is not sent.</summary>
        public static Task SendPrices(ItemsModel.ItemsMain item)
        {
            if (!string.IsNullOrEmpty(item?.uidx)) Prices[item.uidx] = (item.SellingPrice, item.MRP, item.VAT);
            return Task.CompletedTask;
        }

        /// <summary>Sends the whole item; an item without a UID is not sent.</summary>
        public static Task ItemsToFirebaseAsync(ItemsModel.ItemsMain item)
        {
            if (!string.IsNullOrEmpty(item?.uidx)) Items[item.uidx] = JsonConvert.SerializeObject(item);
            return Task.CompletedTask;
        }

        /// <summary>Sends the composite units of the item, replacing those sent before.</summary>
        public static Task AddComposteItemAsync(ItemsModel.ItemsMain item, List<ItemsModel.ComposteUnit> composte)
        {
            if (!string.IsNullOrEmpty(item?.uidx))
                ComposteItems[item.uidx] = (composte ?? new()).Where(c => c?.Unit != null).Select(c => c.Unit.ShallowCopy()).ToList();
            return Task.CompletedTask;
        }
    }
}

using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Records on the local item the ids an online store gave it when it was pushed
    /// (cs/PelbeVanOnlineItemHelper.SyncOnlineItems), clearing its "to update" mark, and brings the
    /// loaded catalogue's copies of those items up to date afterwards.
    /// </summary>
    public class OnlineItemHelper
    {
        private readonly HashSet<string> _changed = new(StringComparer.Ordinal);
        private readonly object _lock = new();

        /// <summary>The Valtero product id of the item.</summary>
        public void jheelreturnid(int id, string uid)
            => Record(uid, d => d.ecom.Valtero.id = id.ToString());

        /// <summary>The Ecwid product id and combination id of the item.</summary>
        public void ecwidreturnid(int id, string vid, string uid)
            => Record(uid, d => { d.ecom.Ecwid.id = id.ToString(); d.ecom.Ecwid.variantId = vid ?? ""; });

        /// <summary>The WooCommerce product id and variation id of the item, and the parent product of a variation.</summary>
        public void Wooreturnid(int id, string vid, string uid, string parentid)
        {
            Record(uid, d => { d.ecom.Woo.id = id.ToString(); d.ecom.Woo.variantId = vid ?? ""; });
            if (!string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(parentid))
                Wait(PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `parentid` = @parent WHERE `UID` = @uid;",
                    new Dictionary<string, object?> { ["@parent"] = parentid, ["@uid"] = uid }));
        }

        /// <summary>Reloads the items whose online ids were recorded since the last call into the loaded catalogue.</summary>
        public void OnlineItemUpdate()
        {
            string[] uids;
            lock (_lock)
            {
                uids = _changed.ToArray();
                _changed.Clear();
            }
            if (ItemsModel._itemList == null) return;
            foreach (var uid in uids)
            {
                var item = new ItemsModel.ItemsMain();
                if (Wait(item.FromDB(uid, false)))
                    ItemsModel._itemList.AddEditItems(item);
            }
        }

        private void Record(string uid, Action<ItemsModel.more_details> set)
        {
            if (string.IsNullOrEmpty(uid)) return;
            var key = new Dictionary<string, object?> { ["@uid"] = uid };
            string json = Wait(PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `items` WHERE `UID` = @uid;", key));
            var details = ZendeRixHelper.TryDeserialize<ItemsModel.more_details>(string.IsNullOrWhiteSpace(json) ? "{}" : json) ?? new ItemsModel.more_details();
            set(details);
            Wait(PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `moredetails` = @md, `verify` = '' WHERE `UID` = @uid;",
                new Dictionary<string, object?> { ["@md"] = Newtonsoft.Json.JsonConvert.SerializeObject(details), ["@uid"] = uid }));
            lock (_lock) _changed.Add(uid);
        }

        // The sync calls these from a worker thread and reads the result at once.
        private static T Wait<T>(Task<T> task) => Task.Run(() => task).GetAwaiter().GetResult();
    }
}

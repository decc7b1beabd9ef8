namespace ZendeRix.Models
{
    /// <summary>One POS order type: its key ("Table Order" ...), the name shown, and its symbol.</summary>
    public class PosOrderTypeItem
    {
        public string Key { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Symbol { get; set; } = "";
    }

    /// <summary>
    /// The POS order types the outlet uses (table, home delivery, take away, online) and where the
    /// KOT of each type is printed: on a printer of this PC (by name) or on remote printers (by
    /// id), from the desktop, from the PWA, or both.
    /// </summary>
    public class PosOrderTypes : IDisposable
    {
        public const string TableOrderKey = "Table Order";
        public const string DeliveryOrderKey = "Home Delivery";
        public const string TakeAwayOrderKey = "Take Away";
        public const string OnlineOrderKey = "Online Order";

        public bool TableOrder { get; set; } = true;
        public bool DeliveryOrder { get; set; } = true;
        public bool TakeAwayOrder { get; set; } = true;
        public bool OnlineOrder { get; set; }

        /// <summary>KOT printers are chosen by remote printer id rather than by printer name.</summary>
        public bool OrderTypePrinterIsRemote { get; set; }

        /// <summary>Per order type key: the KOT printer name, the remote printer ids, and whether desktop and PWA orders print a KOT copy.</summary>
        public Dictionary<string, string> KotPrinters { get; set; } = new();
        public Dictionary<string, List<int>> KotPrinterRemoteIds { get; set; } = new();
        public Dictionary<string, bool> KotDesktop { get; set; } = new();
        public Dictionary<string, bool> KotPwa { get; set; } = new();

        /// <summary>The order types in their fixed order: table, home delivery, take away, online.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public List<PosOrderTypeItem> OrderTypeList => new()
        {
            new PosOrderTypeItem { Key = TableOrderKey, DisplayName = "Table Order", Symbol = "Table" },
            new PosOrderTypeItem { Key = DeliveryOrderKey, DisplayName = "Home Delivery", Symbol = "Delivery" },
            new PosOrderTypeItem { Key = TakeAwayOrderKey, DisplayName = "Take Away", Symbol = "TakeAway" },
            new PosOrderTypeItem { Key = OnlineOrderKey, DisplayName = "Online Order", Symbol = "Online" },
        };

        /// <summary>The order types served at a table.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public List<PosOrderTypeItem> DineInOrderTypes => OrderTypeList.Where(x => IsDineInOrderType(x.Key)).ToList();

        /// <summary>Table orders are dine-in ("DineIn" is the same type under another name).</summary>
        public bool IsDineInOrderType(string key)
            => string.Equals(Normalise(key), TableOrderKey, StringComparison.OrdinalIgnoreCase);

        public bool IsOrderTypeEnabled(string key) => Normalise(key) switch
        {
            TableOrderKey => TableOrder,
            DeliveryOrderKey => DeliveryOrder,
            TakeAwayOrderKey => TakeAwayOrder,
            OnlineOrderKey => OnlineOrder,
            _ => false,
        };

        /// <summary>The printer name the KOT of this order type goes to; "" for the default printer.</summary>
        public string GetKotPrinterForOrderType(string orderType)
            => KotPrinters.TryGetValue(Normalise(orderType), out var p) ? p ?? "" : "";

        public List<int> GetKotPrinterRemoteIdsForOrderType(string orderType)
            => KotPrinterRemoteIds.TryGetValue(Normalise(orderType), out var ids) && ids != null ? ids.ToList() : new List<int>();

        /// <summary>Whether a desktop (or PWA) order of this type prints its order-type KOT copy; off when not set.</summary>
        public bool GetKotDesktopForOrderType(string orderType)
            => KotDesktop.TryGetValue(Normalise(orderType), out var on) && on;

        public bool GetKotPwaForOrderType(string orderType)
            => KotPwa.TryGetValue(Normalise(orderType), out var on) && on;

        /// <summary>The key of an order type written in any of the names the code uses.</summary>
        private static string Normalise(string orderType)
        {
            string t = (orderType ?? "").Trim();
            if (t.Equals("DineIn", StringComparison.OrdinalIgnoreCase) || t.Equals("Table", StringComparison.OrdinalIgnoreCase)) return TableOrderKey;
            if (t.Equals("Delivery", StringComparison.OrdinalIgnoreCase)) return DeliveryOrderKey;
            if (t.Equals("Takeaway", StringComparison.OrdinalIgnoreCase)) return TakeAwayOrderKey;
            if (t.Equals("Online", StringComparison.OrdinalIgnoreCase)) return OnlineOrderKey;
            foreach (var k in new[] { TableOrderKey, DeliveryOrderKey, TakeAwayOrderKey, OnlineOrderKey })
                if (t.Equals(k, StringComparison.OrdinalIgnoreCase)) return k;
            return t;
        }

        public PosOrderTypes ShallowCopy()
        {
            var copy = (PosOrderTypes)MemberwiseClone();
            copy.KotPrinters = new Dictionary<string, string>(KotPrinters);
            copy.KotPrinterRemoteIds = KotPrinterRemoteIds.ToDictionary(x => x.Key, x => x.Value?.ToList() ?? new List<int>());
            copy.KotDesktop = new Dictionary<string, bool>(KotDesktop);
            copy.KotPwa = new Dictionary<string, bool>(KotPwa);
            return copy;
        }

        public void Dispose()
        {
            TableOrder = true;
            DeliveryOrder = true;
            TakeAwayOrder = true;
            OnlineOrder = false;
            OrderTypePrinterIsRemote = false;
            KotPrinters.Clear();
            KotPrinterRemoteIds.Clear();
            KotDesktop.Clear();
            KotPwa.Clear();
        }
    }
}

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
        /// <summary>The bill printer of each order type (local name, or print-server printer ids), and how many KOT copies it prints.</summary>
        public Dictionary<string, string> Printers { get; set; } = new();
        public Dictionary<string, List<int>> PrinterRemoteIds { get; set; } = new();
        public Dictionary<string, int> KotPrintCounts { get; set; } = new();
        /// <summary>The tables ("floor:table") an order type may use; none listed = every table.</summary>
        public Dictionary<string, List<string>> TableScopes { get; set; } = new();

        private string Get(Dictionary<string, string> d, string key) => d.TryGetValue(key, out var v) ? v ?? "" : "";
        private void Set(Dictionary<string, string> d, string key, string value) { if (string.IsNullOrEmpty(value)) d.Remove(key); else d[key] = value; }
        private static int GetId(Dictionary<string, List<int>> d, string key) => d.TryGetValue(key, out var l) && l?.Count > 0 ? l[0] : 0;
        private static void SetId(Dictionary<string, List<int>> d, string key, int id) { if (id <= 0) d.Remove(key); else d[key] = new List<int> { id }; }

        // The per-type printers as the organisation rules screen edits them.
        [Newtonsoft.Json.JsonIgnore] public string TableOrderPrinterName { get => Get(Printers, TableOrderKey); set => Set(Printers, TableOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public string DeliveryOrderPrinterName { get => Get(Printers, DeliveryOrderKey); set => Set(Printers, DeliveryOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public string TakeAwayOrderPrinterName { get => Get(Printers, TakeAwayOrderKey); set => Set(Printers, TakeAwayOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public string OnlineOrderPrinterName { get => Get(Printers, OnlineOrderKey); set => Set(Printers, OnlineOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public string TableOrderKotPrinterName { get => Get(KotPrinters, TableOrderKey); set => Set(KotPrinters, TableOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public string DeliveryOrderKotPrinterName { get => Get(KotPrinters, DeliveryOrderKey); set => Set(KotPrinters, DeliveryOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public string TakeAwayOrderKotPrinterName { get => Get(KotPrinters, TakeAwayOrderKey); set => Set(KotPrinters, TakeAwayOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public string OnlineOrderKotPrinterName { get => Get(KotPrinters, OnlineOrderKey); set => Set(KotPrinters, OnlineOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public int TableOrderPrinterRemoteId { get => GetId(PrinterRemoteIds, TableOrderKey); set => SetId(PrinterRemoteIds, TableOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public int DeliveryOrderPrinterRemoteId { get => GetId(PrinterRemoteIds, DeliveryOrderKey); set => SetId(PrinterRemoteIds, DeliveryOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public int TakeAwayOrderPrinterRemoteId { get => GetId(PrinterRemoteIds, TakeAwayOrderKey); set => SetId(PrinterRemoteIds, TakeAwayOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public int OnlineOrderPrinterRemoteId { get => GetId(PrinterRemoteIds, OnlineOrderKey); set => SetId(PrinterRemoteIds, OnlineOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public int TableOrderKotPrinterRemoteId { get => GetId(KotPrinterRemoteIds, TableOrderKey); set => SetId(KotPrinterRemoteIds, TableOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public int DeliveryOrderKotPrinterRemoteId { get => GetId(KotPrinterRemoteIds, DeliveryOrderKey); set => SetId(KotPrinterRemoteIds, DeliveryOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public int TakeAwayOrderKotPrinterRemoteId { get => GetId(KotPrinterRemoteIds, TakeAwayOrderKey); set => SetId(KotPrinterRemoteIds, TakeAwayOrderKey, value); }
        [Newtonsoft.Json.JsonIgnore] public int OnlineOrderKotPrinterRemoteId { get => GetId(KotPrinterRemoteIds, OnlineOrderKey); set => SetId(KotPrinterRemoteIds, OnlineOrderKey, value); }

        /// <summary>The order types the business added, with their own printers and tables.</summary>
        public System.Collections.ObjectModel.ObservableCollection<PosOrderTypeConfigItem> CustomOrderTypes { get; set; } = new();

        private PosOrderTypeConfigItem? Custom(string orderType)
            => CustomOrderTypes?.FirstOrDefault(c => string.Equals(c.Key, (orderType ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>The bill printer of the order type ("" = the default printer) and its print-server printers.</summary>
        public string GetPrinterForOrderType(string orderType)
            => Custom(orderType) is { } c ? c.PrinterName ?? "" : Get(Printers, Normalise(orderType));
        public List<int> GetPrinterRemoteIdsForOrderType(string orderType)
        {
            if (Custom(orderType) is { } c) return c.PrinterRemoteId > 0 ? new List<int> { c.PrinterRemoteId } : new List<int>();
            return PrinterRemoteIds.TryGetValue(Normalise(orderType), out var ids) && ids != null ? ids.ToList() : new List<int>();
        }

        /// <summary>How many KOT copies the order type prints (1 when not set).</summary>
        public int GetKotPrintCountForOrderType(string orderType)
        {
            if (Custom(orderType) is { } c) return c.KotPrintCount > 0 ? c.KotPrintCount : 1;
            return KotPrintCounts.TryGetValue(Normalise(orderType), out var n) && n > 0 ? n : 1;
        }

        /// <summary>The table of the floor may take orders of this type (every table when the type lists none).</summary>
        public bool OrderTypeAllowsTable(string orderType, string floorId, string tableId)
        {
            var tables = Custom(orderType)?.AllowedTables;
            if (tables == null) TableScopes.TryGetValue(Normalise(orderType), out tables);
            if (tables == null || tables.Count == 0) return true;
            return tables.Contains((floorId ?? "").Trim() + ":" + (tableId ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The table-scope picker of the table order type (the dine-in tables it may use).</summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Collections.ObjectModel.ObservableCollection<TableScopeOption> TableOrderTableScope { get; } = new();

        /// <summary>Builds the table-scope pickers of the table order type and of every added order type from the floors.</summary>
        public void BuildTableScopePickers(IEnumerable<SingleFloor> floors)
        {
            if (!TableScopes.TryGetValue(TableOrderKey, out var allowed) || allowed == null)
                TableScopes[TableOrderKey] = allowed = new List<string>();
            TableOrderTableScope.Clear();
            foreach (var o in TableScopeOption.For(floors, allowed)) TableOrderTableScope.Add(o);
            foreach (var c in CustomOrderTypes ?? new())
                c.BuildTableScopePicker(floors);
        }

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
            copy.Printers = new Dictionary<string, string>(Printers);
            copy.PrinterRemoteIds = PrinterRemoteIds.ToDictionary(x => x.Key, x => x.Value?.ToList() ?? new List<int>());
            copy.KotPrintCounts = new Dictionary<string, int>(KotPrintCounts);
            copy.TableScopes = TableScopes.ToDictionary(x => x.Key, x => x.Value?.ToList() ?? new List<string>());
            copy.CustomOrderTypes = new System.Collections.ObjectModel.ObservableCollection<PosOrderTypeConfigItem>((CustomOrderTypes ?? new()).Select(c => c.ShallowCopy()));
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
            Printers.Clear();
            PrinterRemoteIds.Clear();
            KotPrintCounts.Clear();
            TableScopes.Clear();
            CustomOrderTypes?.Clear();
        }
    }
}

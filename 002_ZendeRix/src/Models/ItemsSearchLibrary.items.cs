namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>
        /// The stock figures the billing search shows on an entry, its categories and the
        /// duplicate filter of the search results.
        /// </summary>
        public partial class ItemsSearchLibrary
        {
            /// <summary>Stock coming in on held documents (the stock overlay of the search).</summary>
            public double StockInHold { get; set; }

            /// <summary>Stock going out on held documents.</summary>
            public double StockOutHold { get; set; }

            /// <summary>The item's whole stock forecast, put on its main entry.</summary>
            public double MergedStock { get; set; }

            /// <summary>The item is not sold, only used in production.</summary>
            public bool ProdOnly => Item != null && !Item.AllowSales;

            /// <summary>
            /// The item's department, main and sub category, URL-escaped and joined by commas
            /// ("Dairy,Frozen%20Food").
            /// </summary>
            public string Cat => Item == null ? "" : string.Join(",",
                new[] { Item.Category, Item.main, Item.sub }
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => Uri.EscapeDataString(c.Trim())));

            /// <summary>
            /// The entries with one row kept where several show the same thing (same item, name,
            /// sub name, barcode and price), as a central barcode can map to several variants or
            /// batches alike; the first of each stays and the order is kept.
            /// </summary>
            public static List<ItemsSearchLibrary> DeduplicateForSearch(IEnumerable<ItemsSearchLibrary> entries)
            {
                var list = new List<ItemsSearchLibrary>();
                if (entries == null) return list;
                var seen = new HashSet<(string, string, string, string, double)>();
                foreach (var e in entries)
                {
                    if (e == null) continue;
                    double price = e.IsVariant && e.Variant != null ? e.Variant.VPrice : e.Item?.SellingPrice ?? 0;
                    if (seen.Add((e.UID ?? "", e.Name ?? "", e.SubName ?? "", e.Barcode ?? "", price)))
                        list.Add(e);
                }
                return list;
            }
        }
    }
}

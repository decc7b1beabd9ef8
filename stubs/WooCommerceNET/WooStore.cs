// Stand-in for the WooCommerceNET package (not served here): the in-process shop behind a store
// address. It numbers new records, merges updates field by field, moves deleted products to the
// trash unless forced, and answers lists with the status filter, search and paging the shop API has.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using WooCommerceNET.WooCommerce.v3;

namespace WooCommerceNET
{
    internal sealed class WooStore
    {
        /// <summary>
        /// Shops live only in this static map for the life of the process, keyed by the address
        /// with surrounding spaces and final slashes cut and letter case ignored, so two addresses
        /// that differ only in case or a trailing slash share one shop; unlike a real web shop,
        /// nothing is kept once the process ends.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WooStore> Stores = new(StringComparer.OrdinalIgnoreCase);

        private readonly object _gate = new();
        private readonly List<Product> _products = new();
        private readonly Dictionary<ulong, List<Variation>> _variations = new();
        private readonly List<ProductCategory> _categories = new();
        private readonly List<Order> _orders = new();
        private ulong _nextId = 1;

        public static WooStore For(string url) => Stores.GetOrAdd(url.Trim().TrimEnd('/'), _ => new WooStore());

        // ---- products ----

        public Product AddProduct(Product product)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            if (string.IsNullOrWhiteSpace(product.name))
                throw new WooException(400, "woocommerce_rest_missing_name", "A product needs a name.");
            lock (_gate)
            {
                var stored = Clone(product);
                stored.id = _nextId++;
                stored.date_created = DateTime.Now;
                stored.date_modified = stored.date_created;
                stored.type ??= "simple";
                stored.status ??= "publish";
                FillCategories(stored);
                Reprice(stored);
                _products.Add(stored);
                return Clone(stored);
            }
        }

        public Product UpdateProduct(ulong id, Product changes)
        {
            lock (_gate)
            {
                var stored = FindProduct(id);
                Merge(stored, changes);
                stored.id = id;
                stored.date_modified = DateTime.Now;
                FillCategories(stored);
                Reprice(stored);
                return Clone(stored);
            }
        }

        public Product DeleteProduct(ulong id, bool force)
        {
            lock (_gate)
            {
                var stored = FindProduct(id);
                if (force)
                {
                    _products.Remove(stored);
                    _variations.Remove(id);
                }
                else
                {
                    stored.status = "trash";
                    stored.date_modified = DateTime.Now;
                }
                return Clone(stored);
            }
        }

        public List<Product> ListProducts(Dictionary<string, string> parms)
        {
            lock (_gate)
            {
                string status = Param(parms, "status");
                IEnumerable<Product> q = _products;
                q = string.IsNullOrEmpty(status) || status == "any"
                    ? q.Where(p => p.status != "trash")
                    : q.Where(p => p.status == status);
                string search = Param(parms, "search");
                if (!string.IsNullOrEmpty(search))
                    q = q.Where(p => (p.name ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase));
                string sku = Param(parms, "sku");
                if (!string.IsNullOrEmpty(sku))
                    q = q.Where(p => p.sku == sku);
                return Page(q.OrderByDescending(p => p.id), parms).Select(Clone).ToList();
            }
        }

        // ---- variations ----

        public Variation AddVariation(Variation variation, ulong parentId)
        {
            if (variation == null) throw new ArgumentNullException(nameof(variation));
            lock (_gate)
            {
                FindProduct(parentId);
                var stored = Clone(variation);
                stored.id = _nextId++;
                stored.date_created = DateTime.Now;
                stored.price = stored.sale_price ?? stored.regular_price;
                if (!_variations.TryGetValue(parentId, out var list))
                    _variations[parentId] = list = new List<Variation>();
                list.Add(stored);
                return Clone(stored);
            }
        }

        public List<Variation> ListVariations(ulong parentId, Dictionary<string, string> parms)
        {
            lock (_gate)
            {
                FindProduct(parentId);
                var list = _variations.TryGetValue(parentId, out var l) ? l : new List<Variation>();
                return Page(list.OrderBy(v => v.id), parms).Select(Clone).ToList();
            }
        }

        public Variation DeleteVariation(ulong id, ulong parentId)
        {
            lock (_gate)
            {
                FindProduct(parentId);
                var stored = _variations.TryGetValue(parentId, out var list) ? list.FirstOrDefault(v => v.id == id) : null;
                if (stored == null)
                    throw new WooException(404, "woocommerce_rest_product_variation_invalid_id", "Invalid ID.");
                list.Remove(stored);
                return Clone(stored);
            }
        }

        // ---- categories ----

        public List<ProductCategory> ListCategories(Dictionary<string, string> parms)
        {
            lock (_gate)
            {
                IEnumerable<ProductCategory> q = _categories.OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase);
                string search = Param(parms, "search");
                if (!string.IsNullOrEmpty(search))
                    q = q.Where(c => (c.name ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase));
                return Page(q, parms).Select(Clone).ToList();
            }
        }

        /// <summary>Adds a category (the program never creates one through the API; a test or a shop owner does).</summary>
        internal ProductCategory AddCategory(ProductCategory category)
        {
            lock (_gate)
            {
                var stored = Clone(category);
                stored.id = _nextId++;
                // The slug is only trimmed, lower-cased and has its spaces turned into hyphens, so
                // "Tea & Cake" gives "tea-&-cake", whereas WordPress strips such characters from
                // slugs.
                stored.slug ??= (stored.name ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '-');
                _categories.Add(stored);
                return Clone(stored);
            }
        }

        // ---- orders ----

        public List<Order> ListOrders(Dictionary<string, string> parms)
        {
            lock (_gate)
            {
                string status = Param(parms, "status");
                IEnumerable<Order> q = _orders;
                if (!string.IsNullOrEmpty(status) && status != "any")
                    q = q.Where(o => o.status == status);
                return Page(q.OrderByDescending(o => o.date_created).ThenByDescending(o => o.id), parms).Select(Clone).ToList();
            }
        }

        public Order GetOrder(ulong id)
        {
            lock (_gate)
            {
                var order = _orders.FirstOrDefault(o => o.id == id)
                    ?? throw new WooException(404, "woocommerce_rest_shop_order_invalid_id", "Invalid ID.");
                return Clone(order);
            }
        }

        /// <summary>Takes an order as a shopper would place it: numbers it and its lines and works out the totals.</summary>
        internal Order PlaceOrder(Order order)
        {
            lock (_gate)
            {
                var stored = Clone(order);
                stored.id = _nextId++;
                stored.date_created ??= DateTime.Now;
                stored.status ??= "processing";
                stored.line_items ??= new List<OrderLineItem>();
                foreach (var line in stored.line_items)
                {
                    line.id = _nextId++;
                    line.total ??= (line.price ?? 0) * (line.quantity ?? 0);
                }
                stored.shipping_total ??= 0;
                stored.total_tax ??= 0;
                stored.total ??= stored.line_items.Sum(l => l.total ?? 0) + stored.shipping_total + stored.total_tax;
                _orders.Add(stored);
                return Clone(stored);
            }
        }

        // ---- helpers ----

        private Product FindProduct(ulong id) =>
            _products.FirstOrDefault(p => p.id == id)
            ?? throw new WooException(404, "woocommerce_rest_product_invalid_id", "Invalid ID.");

        private void FillCategories(Product product)
        {
            if (product.categories == null) return;
            foreach (var line in product.categories)
            {
                var category = _categories.FirstOrDefault(c => c.id == line.id);
                if (category != null)
                {
                    line.name = category.name;
                    line.slug = category.slug;
                }
            }
        }

        private static void Reprice(Product product)
        {
            product.price = product.sale_price ?? product.regular_price;
            product.on_sale = product.sale_price.HasValue && product.regular_price.HasValue && product.sale_price < product.regular_price;
            if (product.manage_stock == true && product.stock_quantity.HasValue)
                product.stock_status = product.stock_quantity > 0 ? "instock" : "outofstock";
        }

        /// <summary>Copies every field the caller set (not null) onto the stored record.</summary>
        private static void Merge<T>(T target, T changes)
        {
            if (changes == null) return;
            foreach (PropertyInfo p in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanRead || !p.CanWrite) continue;
                object value = p.GetValue(changes);
                if (value != null) p.SetValue(target, value);
            }
        }

        private static IEnumerable<T> Page<T>(IEnumerable<T> items, Dictionary<string, string> parms)
        {
            // Paging values are quietly corrected here: per_page 0 becomes 1, 500 becomes 100, a
            // missing or non-numeric value becomes 10, and page 0 becomes 1, whereas the WordPress
            // REST API answers such values with a 400 error.
            int perPage = Math.Clamp(Number(Param(parms, "per_page"), 10), 1, 100);
            int page = Math.Max(1, Number(Param(parms, "page"), 1));
            return items.Skip((page - 1) * perPage).Take(perPage);
        }

        private static string Param(Dictionary<string, string> parms, string name) =>
            parms != null && parms.TryGetValue(name, out var v) ? v : null;

        private static int Number(string text, int fallback) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;

        private static T Clone<T>(T item) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(item));
    }
}

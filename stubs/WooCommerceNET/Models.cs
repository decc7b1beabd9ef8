// Stand-in for the WooCommerceNET package (not served here): the v3 endpoints and records the
// program uses. Fields left null are not sent, so an update changes only the fields it sets.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WooCommerceNET.WooCommerce.v2
{
    /// <summary>A key/value pair attached to a variation.</summary>
    public class VariationMeta
    {
        public ulong? id { get; set; }

        public string key { get; set; }

        public object value { get; set; }
    }
}

namespace WooCommerceNET.WooCommerce.v3
{
    /// <summary>The shop endpoints for one <see cref="RestAPI"/>.</summary>
    public class WCObject
    {
        public WCObject(RestAPI api)
        {
            API = api ?? throw new ArgumentNullException(nameof(api));
            Product = new ProductEndpoint(api);
            Order = new OrderEndpoint(api);
            Category = new CategoryEndpoint(api);
        }

        public RestAPI API { get; }

        public ProductEndpoint Product { get; }

        public OrderEndpoint Order { get; }

        public CategoryEndpoint Category { get; }
    }

    public class ProductEndpoint
    {
        private readonly RestAPI _api;

        internal ProductEndpoint(RestAPI api)
        {
            _api = api;
            Variations = new VariationEndpoint(api);
        }

        public VariationEndpoint Variations { get; }

        /// <summary>One page of products (parameters per_page, page, status, search, sku).</summary>
        public Task<List<Product>> GetAll(Dictionary<string, string> parms = null) => Task.Run(() => _api.Store.ListProducts(parms));

        /// <summary>
        /// Each endpoint method here runs the matching WooStore call on a worker thread through
        /// Task.Run instead of sending an HTTP request, so nothing leaves the process and an unset
        /// address or key faults the returned task with a WooException.
        /// </summary>
        public Task<Product> Add(Product item) => Task.Run(() => _api.Store.AddProduct(item));

        public Task<Product> Update(ulong id, Product item) => Task.Run(() => _api.Store.UpdateProduct(id, item));

        /// <summary>Moves the product to the trash, or removes it for good when <paramref name="force"/> is set.</summary>
        public Task<Product> Delete(ulong id, bool force = false) => Task.Run(() => _api.Store.DeleteProduct(id, force));
    }

    public class VariationEndpoint
    {
        private readonly RestAPI _api;

        internal VariationEndpoint(RestAPI api) => _api = api;

        public Task<Variation> Add(Variation item, ulong parentId) => Task.Run(() => _api.Store.AddVariation(item, parentId));

        /// <summary>One page of a product's variations (parameters per_page, page).</summary>
        public Task<List<Variation>> GetAll(ulong parentId, Dictionary<string, string> parms = null) => Task.Run(() => _api.Store.ListVariations(parentId, parms));

        public Task<Variation> Delete(ulong id, ulong parentId) => Task.Run(() => _api.Store.DeleteVariation(id, parentId));
    }

    public class OrderEndpoint
    {
        private readonly RestAPI _api;

        internal OrderEndpoint(RestAPI api) => _api = api;

        /// <summary>One page of orders, newest first (parameters per_page, page, status).</summary>
        public Task<List<Order>> GetAll(Dictionary<string, string> parms = null) => Task.Run(() => _api.Store.ListOrders(parms));

        public Task<Order> Get(ulong id) => Task.Run(() => _api.Store.GetOrder(id));
    }

    public class CategoryEndpoint
    {
        private readonly RestAPI _api;

        internal CategoryEndpoint(RestAPI api) => _api = api;

        public Task<List<ProductCategory>> GetAll(Dictionary<string, string> parms = null) => Task.Run(() => _api.Store.ListCategories(parms));
    }

    public class Product
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
        public string type { get; set; }
        public string status { get; set; }
        public string description { get; set; }
        public string short_description { get; set; }
        public string sku { get; set; }
        public decimal? price { get; set; }
        public decimal? regular_price { get; set; }
        public decimal? sale_price { get; set; }
        public bool? on_sale { get; set; }
        public bool? manage_stock { get; set; }
        public int? stock_quantity { get; set; }
        public string stock_status { get; set; }
        public DateTime? date_created { get; set; }
        public DateTime? date_modified { get; set; }
        public List<ProductCategoryLine> categories { get; set; }
        public List<ProductImage> images { get; set; }
        public List<ProductAttributeLine> attributes { get; set; }
    }

    public class ProductCategoryLine
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
    }

    public class ProductImage
    {
        public ulong? id { get; set; }
        public string src { get; set; }
        public string name { get; set; }
    }

    public class ProductAttributeLine
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public bool? visible { get; set; }
        public bool? variation { get; set; }
        public List<string> options { get; set; }
    }

    public class ProductCategory
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
        public ulong? parent { get; set; }
    }

    public class Variation
    {
        public ulong? id { get; set; }
        public string sku { get; set; }
        public decimal? price { get; set; }
        public decimal? regular_price { get; set; }
        public decimal? sale_price { get; set; }
        public bool? manage_stock { get; set; }
        public int? stock_quantity { get; set; }
        public string stock_status { get; set; }
        public DateTime? date_created { get; set; }
        public List<VariationAttribute> attributes { get; set; }
        public List<WooCommerceNET.WooCommerce.v2.VariationMeta> meta_data { get; set; }
    }

    public class VariationAttribute
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string option { get; set; }
    }

    public class Order
    {
        public ulong? id { get; set; }
        public string status { get; set; }
        public DateTime? date_created { get; set; }
        public string payment_method { get; set; }
        public decimal? total { get; set; }
        public decimal? total_tax { get; set; }
        public decimal? shipping_total { get; set; }
        public OrderBilling billing { get; set; } = new();
        public OrderShipping shipping { get; set; } = new();
        public List<OrderLineItem> line_items { get; set; } = new();
    }

    public class OrderBilling
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string address_1 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postcode { get; set; }
        public string country { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
    }

    public class OrderShipping
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string address_1 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postcode { get; set; }
        public string country { get; set; }
    }

    public class OrderLineItem
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public ulong? product_id { get; set; }
        public int? quantity { get; set; }
        public decimal? price { get; set; }
        public decimal? total { get; set; }
    }
}

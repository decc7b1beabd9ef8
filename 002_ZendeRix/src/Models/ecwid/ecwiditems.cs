using Newtonsoft.Json;

namespace ZendeRix.Models.ecwid
{
    /// <summary>
    /// An Ecwid product as it is created, updated, enabled or disabled
    /// (cs/PelbeVanOnlineItemHelper): sku, name, price, stock, description, categories and the
    /// options buyers choose from.
    /// </summary>
    public class ecwiditems : IDisposable
    {
        public string sku { get; set; } = "";
        public string name { get; set; } = "";
        public double price { get; set; }
        public int quantity { get; set; }
        public string description { get; set; } = "";
        /// <summary>Shown in the store (a new product is).</summary>
        public bool enabled { get; set; } = true;
        public List<int> categoryIds { get; set; } = new List<int>();
        public int defaultCategoryId { get; set; }
        public List<products.Option> options { get; set; } = new List<products.Option>();

        /// <summary>Empties the product back to a new one.</summary>
        public void Dispose()
        {
            sku = ""; name = ""; price = 0; quantity = 0; description = ""; enabled = true;
            categoryIds = new List<int>(); defaultCategoryId = 0; options = new List<products.Option>();
        }
    }
}

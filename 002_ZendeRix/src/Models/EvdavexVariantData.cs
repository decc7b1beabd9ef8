using System.Globalization;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>A variant of an Evdavex product.</summary>
    public class EvdavexVariantData
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("product_id")] public int ProductId { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("price")] public double Price { get; set; }
        [JsonProperty("sku")] public string Sku { get; set; } = "";
    }

    /// <summary>POST v1/products/{id}/variants/add: a new variant.</summary>
    public class EvdavexAddVariantRequest
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("price")] public double Price { get; set; }
        [JsonProperty("sku")] public string Sku { get; set; } = "";
    }

    /// <summary>PUT v1/variants/{id}: the variant fields to change; they travel as query parameters.</summary>
    public class EvdavexEditVariantRequest
    {
        public string Name { get; set; }
        public double? Price { get; set; }
        public string Sku { get; set; }

        /// <summary>The fields set, as query parameters.</summary>
        public Dictionary<string, string> GetQueryParams()
        {
            var q = new Dictionary<string, string>();
            if (Name != null) q["name"] = Name;
            if (Price.HasValue) q["price"] = Price.Value.ToString(CultureInfo.InvariantCulture);
            if (Sku != null) q["sku"] = Sku;
            return q;
        }
    }
}

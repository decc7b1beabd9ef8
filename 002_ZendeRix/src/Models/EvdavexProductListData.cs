/*
 * Deserializes one page of a branch's product list along with the paging figures the reply
 * carries.
 */
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>GET branch/{id}/products: one page of a branch's products.</summary>
    public class EvdavexProductListData
    {
        [JsonProperty("products")] public List<EvdavexProduct> Products { get; set; } = new();
        /// <summary>
        /// The current and last page tell whether more pages follow: page 2 with last page 3 leaves
        /// one more to fetch.
        /// </summary>
        [JsonProperty("current_page")] public int CurrentPage { get; set; }
        [JsonProperty("last_page")] public int LastPage { get; set; }
        [JsonProperty("total")] public int Total { get; set; }

        /// <summary>One Evdavex product.</summary>
        public class EvdavexProduct
        {
            [JsonProperty("id")] public int Id { get; set; }
            [JsonProperty("name")] public string Name { get; set; } = "";
            [JsonProperty("sku")] public string Sku { get; set; } = "";
            [JsonProperty("price")] public double Price { get; set; }
            /// <summary>
            /// Not nullable, so a product without a stock figure reads as 0.
            /// </summary>
            [JsonProperty("stock_weight_kg")] public double StockWeightKg { get; set; }
            [JsonProperty("image")] public string Image { get; set; } = "";
            [JsonProperty("status")] public string Status { get; set; } = "";
        }
    }
}

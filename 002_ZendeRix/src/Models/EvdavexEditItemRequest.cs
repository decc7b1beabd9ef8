/*
 * Describes a partial product edit and the fields the reply returns.
 */
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>PUT v1/items/{id}: the product fields to change (null ones are left as they are).</summary>
    public class EvdavexEditItemRequest
    {
        /// <summary>
        /// NullValueHandling.Ignore drops null properties from the JSON body, so only the fields
        /// that were set are sent; an empty string is not null and is sent as it is.
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string Name { get; set; }
        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)] public string Description { get; set; }
        /// <summary>
        /// Price and category are nullable, so 0 can be sent as a real value while null keeps the
        /// key out of the body.
        /// </summary>
        [JsonProperty("price", NullValueHandling = NullValueHandling.Ignore)] public double? Price { get; set; }
        [JsonProperty("category_id", NullValueHandling = NullValueHandling.Ignore)] public int? CategoryId { get; set; }
        [JsonProperty("image", NullValueHandling = NullValueHandling.Ignore)] public string Image { get; set; }
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)] public string Status { get; set; }
    }

    /// <summary>The product after an edit.</summary>
    public class EvdavexEditItemData
    {
        [JsonProperty("product_id")] public int ProductId { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("price")] public double Price { get; set; }
    }
}

/*
 * Builds the query parameters for adding a branch product and reads back the created product's id
 * and name; each JsonProperty name matches the key GetQueryParams uses for that field.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>POST v1/items/add: a new product (menu) of a branch; the fields travel as query parameters.</summary>
    public class EvdavexAddItemRequest
    {
        /// <summary>
        /// Defaults to branch 1 when the caller sets none.
        /// </summary>
        [JsonProperty("branch_id")] public int BranchId { get; set; } = 1;
        [JsonProperty("category_id")] public int? CategoryId { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("description")] public string Description { get; set; } = "";
        [JsonProperty("price")] public double Price { get; set; }
        [JsonProperty("sku")] public string Sku { get; set; } = "";
        [JsonProperty("image")] public string Image { get; set; } = "";
        [JsonProperty("stock_weight_kg")] public double? StockWeightKg { get; set; }
        [JsonProperty("status")] public string Status { get; set; } = "active";

        /// <summary>The fields as query parameters (empty ones left out).</summary>
        public Dictionary<string, string> GetQueryParams()
        {
            // Branch, name and price are always sent, and a null name goes as empty text;
            // invariant culture keeps a price of 12.5 as "12.5" whatever the machine's locale.
            var q = new Dictionary<string, string>
            {
                ["branch_id"] = BranchId.ToString(CultureInfo.InvariantCulture),
                ["name"] = Name ?? "",
                ["price"] = Price.ToString(CultureInfo.InvariantCulture),
            };
            // The optional fields follow. A nullable is sent only when it has a value, and text
            // only when it is not blank, so a Status of "" or spaces is left out rather than sent
            // empty.
            if (CategoryId.HasValue) q["category_id"] = CategoryId.Value.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(Description)) q["description"] = Description;
            if (!string.IsNullOrWhiteSpace(Sku)) q["sku"] = Sku;
            if (!string.IsNullOrWhiteSpace(Image)) q["image"] = Image;
            if (StockWeightKg.HasValue) q["stock_weight_kg"] = StockWeightKg.Value.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(Status)) q["status"] = Status;
            return q;
        }
    }

    /// <summary>The product Evdavex made.</summary>
    public class EvdavexAddItemData
    {
        [JsonProperty("product_id")] public int ProductId { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
    }
}

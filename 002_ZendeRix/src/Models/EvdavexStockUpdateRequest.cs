using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>POST v1/stock/update: the stock (in kg) of a product in a branch, and why it changed.</summary>
    public class EvdavexStockUpdateRequest
    {
        [JsonProperty("branch_id")] public int BranchId { get; set; } = 1;
        [JsonProperty("product_id")] public int ProductId { get; set; }
        [JsonProperty("stock_weight_kg")] public double StockWeightKg { get; set; }
        [JsonProperty("reason")] public string Reason { get; set; } = "";
    }

    /// <summary>The stock Evdavex holds after an update.</summary>
    public class EvdavexStockUpdateData
    {
        [JsonProperty("branch_id")] public int BranchId { get; set; }
        [JsonProperty("product_id")] public int ProductId { get; set; }
        [JsonProperty("previous_stock_kg")] public double PreviousStockKg { get; set; }
        [JsonProperty("stock_weight_kg")] public double StockWeightKg { get; set; }
    }
}

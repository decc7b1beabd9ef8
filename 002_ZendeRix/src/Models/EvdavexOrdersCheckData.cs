using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>GET v1/orders/check: the orders found and how many.</summary>
    public class EvdavexOrdersCheckData
    {
        [JsonProperty("orders")] public List<EvdavexOrderSummary> Orders { get; set; } = new();
        [JsonProperty("total_orders")] public int TotalOrders { get; set; }
    }
}

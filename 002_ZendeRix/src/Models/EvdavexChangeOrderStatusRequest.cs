using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>PUT v1/orders/{id}/status: the new status (EvdavexHelper.OrderStatus), with a reason when cancelling.</summary>
    public class EvdavexChangeOrderStatusRequest
    {
        [JsonProperty("status")] public string Status { get; set; } = "";
        [JsonProperty("cancel_reason", NullValueHandling = NullValueHandling.Ignore)] public string CancelReason { get; set; }
    }

    /// <summary>The order's status after the change.</summary>
    public class EvdavexChangeOrderStatusData
    {
        [JsonProperty("order_id")] public int OrderId { get; set; }
        [JsonProperty("status")] public string Status { get; set; } = "";
        [JsonProperty("previous_status")] public string PreviousStatus { get; set; } = "";
    }
}

namespace ZendeRix.Models;

/// <summary>
/// A status change of a website order sent back to the website: the order, its new status, the
/// PelbeVan invoice it was billed as (null when none) and the courier tracking number (null when none).
/// </summary>
public class JalrarixOrderStatusEvent
{
    public string OrderId { get; set; } = "";
    public string Status { get; set; } = "";
    public string? ErpOrderId { get; set; }
    public string? TrackingNumber { get; set; }
}

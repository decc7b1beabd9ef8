namespace ZendeRix.Models;

/// <summary>
/// Uppercase with underscores. Cancelled has a double l here, unlike Canceled for Amazon and
/// Evdavex, so the same status cannot share one constant.
/// </summary>
public static class FlipkartOrderStatus
{
    public const string Approved = "APPROVED";
    public const string PackingInProgress = "PACKING_IN_PROGRESS";
    public const string Packed = "PACKED";
    public const string ReadyToDispatch = "READY_TO_DISPATCH";
    public const string FormFailed = "FORM_FAILED";
    public const string FormGenerated = "FORM_GENERATED";
    public const string PickupComplete = "PICKUP_COMPLETE";
    public const string Shipped = "SHIPPED";
    public const string Delivered = "DELIVERED";
    public const string Cancelled = "CANCELLED";
    public const string ReturnRequested = "RETURN_REQUESTED";
    public const string Returned = "RETURNED";
}

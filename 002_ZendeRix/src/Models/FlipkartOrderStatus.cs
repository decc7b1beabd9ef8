namespace ZendeRix.Models;

/// <summary>
/// Upper snake_case text; Cancelled has two l's here but one in Amazon and Evdavex, so copy each
/// platform's spelling exactly.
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

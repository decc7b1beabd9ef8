namespace ZendeRix.cs;

/// <summary>Values for an invoice's delivery state.</summary>
public static class InvoiceDeliveryState
{
    /// <summary>
    /// These are plain strings, so spelling, case and spacing must match exactly wherever compared.
    /// </summary>
    public const string NotDelivered = "Not Delivered";
    public const string Partial = "Partially Delivered";
    public const string Delivered = "Delivered";
}

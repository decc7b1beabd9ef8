/*
 * Holds order status strings as const fields whose values match their member names exactly; being
 * const, they are copied into referencing code at compile time.
 */
namespace ZendeRix.Models;

public static class AmazonOrderStatus
{
    public const string Pending = "Pending";
    public const string Unshipped = "Unshipped";
    public const string PartiallyShipped = "PartiallyShipped";
    public const string Shipped = "Shipped";
    public const string Canceled = "Canceled";
    public const string Unfulfillable = "Unfulfillable";
    public const string InvoiceUnconfirmed = "InvoiceUnconfirmed";
    public const string PendingAvailability = "PendingAvailability";
}

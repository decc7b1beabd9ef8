/*
 * String constants for Amazon order states in PascalCase, with Canceled spelled with one l; as
 * const values they are copied into each caller at compile time.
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

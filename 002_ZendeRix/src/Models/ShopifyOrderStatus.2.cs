/*
 * Holds lowercase order status strings as constants, with any alongside open, closed and
 * cancelled.
 */
namespace ZendeRix.Models;

public static class ShopifyOrderStatus
{
    public const string Open = "open";
    public const string Closed = "closed";
    public const string Cancelled = "cancelled";
    public const string Any = "any";
}

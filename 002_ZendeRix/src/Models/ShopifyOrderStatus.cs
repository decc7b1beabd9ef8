/*
 * Lowercase Shopify order status strings, including any to cover every status.
 */
namespace ZendeRix.Models;

public static class ShopifyOrderStatus
{
    public const string Open = "open";
    public const string Closed = "closed";
    public const string Cancelled = "cancelled";
    public const string Any = "any";
}

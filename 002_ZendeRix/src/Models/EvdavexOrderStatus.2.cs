/*
 * Holds lowercase order status strings as constants; OutForDelivery is the only multi-word value
 * and uses underscores.
 */
namespace ZendeRix.Models;

public static class EvdavexOrderStatus
{
    public const string Pending = "pending";
    public const string Processed = "processed";
    public const string Shipped = "shipped";
    public const string OutForDelivery = "out_for_delivery";
    public const string Delivered = "delivered";
    public const string Canceled = "canceled";
}

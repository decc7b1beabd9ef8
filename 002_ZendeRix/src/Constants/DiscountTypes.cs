/*
 * Lists the kinds of discount as an enumeration. No member sets a value, so each takes its
 * zero-based position, and inserting or reordering members renumbers every later one.
 */
namespace ZendeRix.Constants
{
    public enum DiscountTypes
    {
        BuyXGetY,
        BundleDiscount,
        ComboOffer,
        FlatDiscount,
        Introductory,
        PaymentMethodDiscount,
        TieredDiscount,
        FlashSale,
        SeasonalDiscount,
        BulkPurchaseDiscount,
        ReferralDiscount,
        LoyaltyDiscount,
        CouponCode,
        EarlyBird,
        GroupCouponDiscount,
        BuyNPayHighestX,
        BuySpecificItemsGetFreeItems
    }
}

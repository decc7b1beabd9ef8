/*
 * Names the kinds of discount rule the program tells apart, from buy-X-get-Y and bundle offers to
 * coupon, loyalty and referral discounts.
 */
namespace ZendeRix.Constants;

public enum DiscountTypes
{
    BuyXGetY,
    BundleDiscount,
    ComboOffer,
    FlatDiscount,
    Introductory,
    PaymentMethodDiscount,
    TieredDiscount ,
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

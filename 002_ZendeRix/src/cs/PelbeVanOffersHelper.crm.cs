using static ZendeRix.Models.OffersModel;

namespace ZendeRix.cs
{
    public static partial class PelbeVanOffersHelper
    {
        /// <summary>
        /// Makes <paramref name="count"/> new coupon codes for a coupon-code offer (issued now, expiring
        /// after the offer's coupon duration), keeps them on the offer in memory and appends them to
        /// the offer's stored codes. Returns the codes made (none for a missing or unsaved offer).
        /// </summary>
        public static async Task<List<GiftCouponMd>> GenerateOfferCouponsAsync(OfferModelMain offer, int count)
        {
            var codes = new List<GiftCouponMd>();
            if (offer == null || offer.OfferId <= 0 || count <= 0) return codes;
            var now = DateTime.Now;
            var expiry = CalculateCouponExpiry(now, offer.CouponDuration, offer.CouponDurationType);
            var taken = new HashSet<string>((offer.CouponCodes ?? new()).Select(c => c.CouponCode), StringComparer.OrdinalIgnoreCase);
            while (codes.Count < count)
            {
                var code = ZendeRixHelper.RandomString(8, false, true);
                if (!taken.Add(code)) continue;
                codes.Add(new GiftCouponMd
                {
                    CouponCode = code,
                    IsRedeemed = false,
                    IssuedDate = now,
                    ExpiryDate = expiry,
                    LimitAmount = offer.DiscountValue,
                    OfferAmountBy = offer.DiscountBy ?? "amount",
                });
            }
            offer.CouponCodes ??= new System.Collections.ObjectModel.ObservableCollection<GiftCouponMd>();
            foreach (var c in codes) offer.CouponCodes.Add(c);
            await AppendCouponsToOfferAsync(offer.OfferId, codes);
            return codes;
        }
    }
}

/*
 * Checks coupon offers without a database. Bill builds a one-line trading bill whose pre-offer
 * total equals the item price, and each test evaluates a hand-built offer against it. The percent
 * coupon must apply once its code is typed. The department coupon must be selected while the bill
 * is eligible, but refused once the typed code is one already redeemed.
 */
using System.Collections.ObjectModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.OffersModel;

namespace Security.Tests.Sales;

/// <summary>Coupon codes typed on a bill, as the sales screen's offers panel evaluates them.</summary>
public class OfferCouponTests
{
    private static InvoiceMainDatas Bill(double amount)
    {
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        inv.Data.Add(new InvoiceData { uid = "OC1", Name = "Kettle", Code = "OC1", qty = 1, price = amount });
        // The total is set by hand because nothing in Bill recalculates totals.
        inv.TotalSumBeforeOffers = amount;
        return inv;
    }

    [Fact]
    public void Percent_coupon_typed_on_the_bill_takes_its_percent_off()
    {
        // A window of one day either side of now keeps the offer current whenever the test runs.
        var offer = new OfferModelMain
        {
            OfferId = 5201, OfferName = "Ten off", IsActive = true,
            DiscountType = new DiscountTypesMd { DiscountCode = DiscountTypes.CouponCode },
            DiscountBy = "percent", DiscountValue = 10,
            StartTime = DateTime.Now.AddDays(-1), EndTime = DateTime.Now.AddDays(1),
            CouponCodes = new ObservableCollection<GiftCouponMd> { new() { CouponCode = "SAVE10" } },
        };
        var inv = Bill(500);
        inv.OfferCouponCode = "SAVE10"; // typed in the offers panel, Apply

        PelbeVanOffersHelper.EvaluateAllOffers(new[] { offer }, inv, "", true);

        Assert.True(offer.IsApplicable, offer.ApplicabilityReason);
        // Ten percent of 500 is 50, compared to two decimal places.
        Assert.Equal(50, offer.ComputedDiscountAmount, 2);
    }

    [Fact]
    public void Department_coupon_redeemed_on_an_earlier_bill_is_refused_on_a_new_bill()
    {
        // The minimum purchase of 200 is below the 500 bill, so only the redeemed code can make
        // the offer fail.
        var offer = new OfferModelMain
        {
            OfferId = 5202, OfferName = "Dept coupon", IsActive = true,
            DiscountType = new DiscountTypesMd { DiscountCode = DiscountTypes.GroupCouponDiscount },
            GroupCouponDepartments = new ObservableCollection<string> { "All" },
            MinimumPurchaseValue = 200, LimitAmount = 100, LimitAmountBy = "amount",
            CouponCodes = new ObservableCollection<GiftCouponMd> { new() { CouponCode = "G-OLD", IsRedeemed = true } },
        };
        var offers = new[] { offer };
        var inv = Bill(500);
        var line = inv.Data[0];
        // The bill is evaluated empty and then with its line, which follows the order in which
        // offers are evaluated as a bill fills.
        inv.Data.Clear();
        PelbeVanOffersHelper.EvaluateAllOffers(offers, inv, "", true); // a new bill opens
        inv.Data.Add(line);
        PelbeVanOffersHelper.EvaluateAllOffers(offers, inv, ""); // an item is added: "Eligible for 1 coupon ... on save", selected
        Assert.True(offer.IsSelectedForApply, offer.ApplicabilityReason);

        inv.OfferCouponCode = "G-OLD"; // the code a customer already used on an earlier bill
        PelbeVanOffersHelper.EvaluateAllOffers(offers, inv, "");

        Assert.False(offer.IsApplicable, offer.ApplicabilityReason);
        // A refused coupon leaves no discount, so the computed amount is 0.
        Assert.Equal(0, offer.ComputedDiscountAmount);
    }
}

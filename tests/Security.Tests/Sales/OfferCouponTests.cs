using System.Collections.ObjectModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.OffersModel;

namespace Security.Tests.Sales;

/// <summary>Issue 52: coupon codes typed on a bill, as the sales screen's offers panel evaluates them.</summary>
public class OfferCouponTests
{
    private static InvoiceMainDatas Bill(double amount)
    {
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        inv.Data.Add(new InvoiceData { uid = "OC1", Name = "Kettle", Code = "OC1", qty = 1, price = amount });
        inv.TotalSumBeforeOffers = amount;
        return inv;
    }

    [Fact]
    public void Percent_coupon_typed_on_the_bill_takes_its_percent_off()
    {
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
        Assert.Equal(50, offer.ComputedDiscountAmount, 2);
    }
}

using ZendeRix.Models.SalesModel;

namespace Security.Tests.Models;

/// <summary>
/// The amounts of one invoice line: discount on the amount before tax, tax and cess on what is
/// left, and the price with tax worked back to the price without it.
/// </summary>
public class InvoiceLineTests
{
    [Fact]
    public void DiscountComesOffBeforeTaxAndCessAreCharged()
    {
        var line = new InvoiceData { price = 200, qty = 3, Tax = 18, Cess = 1, DiscountPerOnTaxable = 10 };

        Assert.Equal(600, line.GrossAmt, 9);
        Assert.Equal(60, line.TotalDiscountWithoutTax, 9);
        Assert.Equal(540, line.TaxableAmt, 9);
        Assert.Equal(97.2, line.TaxAmt, 9);
        Assert.Equal(5.4, line.CessAmt, 9);
        Assert.Equal(642.6, line.total, 9);
    }

    [Fact]
    public void DiscountAmountSetsTheMatchingPercentageWithinNoneToAll()
    {
        var line = new InvoiceData { price = 50, qty = 4 };

        line.TotalDiscountWithoutTax = 30;
        Assert.Equal(15, line.DiscountPerOnTaxable, 9);
        Assert.Equal(15, line.disc, 9);

        // More than the line is worth takes all of it and no more; a negative one takes nothing.
        line.TotalDiscountWithoutTax = 500;
        Assert.Equal(100, line.DiscountPerOnTaxable, 9);
        Assert.Equal(0, line.total, 9);
        line.disc = -5;
        Assert.Equal(0, line.DiscountPerOnTaxable, 9);

        // A line worth nothing cannot carry a discount amount.
        var free = new InvoiceData { price = 0, qty = 2 };
        free.TotalDiscountWithoutTax = 10;
        Assert.Equal(0, free.DiscountPerOnTaxable, 9);
    }

    [Fact]
    public void PriceWithTaxIsWorkedBackToThePriceWithoutTax()
    {
        var line = new InvoiceData { Tax = 18, Cess = 2 };

        line.PriceincTax = 240;
        Assert.Equal(200, line.price, 9);
        Assert.Equal(240, line.PriceincTax, 9);

        // Changing the rate keeps the price without tax and moves the price with it.
        line.Tax = 5;
        Assert.Equal(200, line.price, 9);
        Assert.Equal(214, line.PriceincTax, 9);
    }

    [Fact]
    public void ReturnedLineCountsAgainstTheBillAndCopiesStandApart()
    {
        var line = new InvoiceData { price = 10, qty = 2, Tax = 5, isReturn = true };
        Assert.Equal(-1, line.Sign);
        Assert.Equal(21, line.total, 9);

        line.moreDetails.descri = "first";
        var copy = line.ShallowCopy();
        copy.qty = 5;
        copy.moreDetails.descri = "changed";
        Assert.Equal(2, line.qty, 9);
        Assert.Equal("first", line.moreDetails.descri);
    }
}

namespace ZendeRix.Models.SalesModel;

public partial class InvoiceData
{
    /// <summary>
    /// The line's price or discount changed outside its setters (the price-change window): the
    /// views read the line's amounts again.
    /// </summary>
    public void RefreshLineTotals()
    {
        OnPropertyChanged(nameof(price));
        OnPropertyChanged(nameof(GrossAmt));
        OnPropertyChanged(nameof(ntotal));
        OnPropertyChanged(nameof(TotalDiscountWithoutTax));
        OnPropertyChanged(nameof(TaxableAmt));
        OnPropertyChanged(nameof(TaxAmt));
        OnPropertyChanged(nameof(CessAmt));
        OnPropertyChanged(nameof(total));
    }

    /// <summary>
    /// The discount in money with the line's tax and cess on it. Setting it sets the discount
    /// that gives it (before tax).
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public double TotalDiscountWithTax
    {
        get => ZendeRix.cs.ZendeRixHelper.TaxCalc(TotalDiscountWithoutTax, TotalTaxPercent);
        set => TotalDiscountWithoutTax = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, TotalTaxPercent);
    }

    /// <summary>The discount dialog's figures of the line: the discount amount before tax, and with tax.</summary>
    [Newtonsoft.Json.JsonIgnore] public double discAmtWoTxTemp => TotalDiscountWithoutTax;
    [Newtonsoft.Json.JsonIgnore] public double discAmtWTxTemp => TotalDiscountWithTax;

    /// <summary>
    /// The discount percentage grossed up by the line's tax and cess (disc at 10% and 18% tax
    /// reads 11.8); setting it works the percentage before tax back out.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public double discWTxP
    {
        get => ZendeRix.cs.ZendeRixHelper.TaxCalc(disc, TotalTaxPercent);
        set => disc = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, TotalTaxPercent);
    }
}

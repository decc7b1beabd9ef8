using Newtonsoft.Json;

namespace ZendeRix.Models.SalesModel;

/// <summary>The party's own currency put on the payment (001 Controls/PartyCurrencyBadge).</summary>
public partial class InvPaymentModel
{
    private string _partyCurrency = "";
    private double _partyRate;

    /// <summary>
    /// The conversion on the payment came from the document (ApplyDocumentCurrency), not from the
    /// party's currency: such a payment is recomputed from the bill and is left alone.
    /// </summary>
    [JsonIgnore]
    public bool ConvFromDocument => HasCurrencyConvert && !(ConvCurrency == _partyCurrency && ConvRate == _partyRate);

    /// <summary>
    /// The payment is in the party's currency at <paramref name="rate"/> home units per unit.
    /// <paramref name="rateSet"/> (the rate was stamped on the document itself) changes nothing here:
    /// either way the rate is the one the payment is made at.
    /// </summary>
    public void ApplyPartyCurrency(string currency, double rate, bool rateSet)
    {
        ConvCurrency = currency ?? "";
        ConvRate = rate > 0 ? rate : 1;
        _partyCurrency = ConvCurrency;
        _partyRate = ConvRate;
        RaiseAmounts();
    }

    /// <summary>The party trades in the home currency: a party conversion put on earlier is taken off.</summary>
    public void ClearPartyCurrency()
    {
        if (ConvFromDocument) return;
        _partyCurrency = "";
        _partyRate = 0;
        ConvCurrency = "";
        ConvRate = 1;
        RaiseAmounts();
    }
}

using static ZendeRix.cs.PelbeVanForex;

namespace ZendeRix.VM.Finance;

// The ViewModel for one cash receipt: foreign and booked amounts beside the rate taken and
// the market rate, with the margin.

/// <summary>One cash receipt, ready to show in the list.</summary>
public sealed class CashReceiptRow(CashReceipt r)
{
    /// <summary>The receipt the row shows.</summary>
    public CashReceipt Receipt { get; } = r;

    /// <summary>The date.</summary>
    public string DateText => Receipt.Date.ToString("dd-MM-yyyy");

    /// <summary>The reference the clerk gave.</summary>
    public string Reference => Receipt.Reference;

    /// <summary>The currency.</summary>
    public string Currency => Receipt.Currency;

    /// <summary>What was taken, in the currency.</summary>
    public double Foreign => Receipt.Foreign;

    /// <summary>What it posts as, in the home currency.</summary>
    public double Booked => Receipt.Booked;

    /// <summary>The rate taken.</summary>
    public string RateText => Receipt.Rate.ToString("0.00##");

    /// <summary>The market rate, or a dash when there is none.</summary>
    public string MarketText => Receipt.Market > 0 ? Receipt.Market.ToString("0.00##") : "—";

    /// <summary>The margin on the receipt.</summary>
    public double Margin => Receipt.Margin;
}

using ZendeRix.cs;

namespace ZendeRix.VM.Crm;

/// <summary>One registered card in the card manager list.</summary>
public class CardRow
{
    public PelbeVanCard Card { get; set; } = null!;

    /// <summary>Spendable wallet of a prepaid card; null for other kinds.</summary>
    public double? Balance { get; set; }

    /// <summary>The card's kind as the user reads it, e.g. "Staff card".</summary>
    public string KindText => (Card?.Kind ?? "") switch
    {
        "staff" => "Staff card",
        "prepaid" => "Prepaid card",
        "customer" => "Customer card",
        var k => string.IsNullOrEmpty(k) ? "Card" : k + " card"
    };
}

using static ZendeRix.cs.PelbeVanForex;

namespace ZendeRix.VM.Finance;

/// <summary>One party in a picker: their name, their currency, and the mark the row is
/// shown with.</summary>
public sealed class PartyCard(Party p)
{
    /// <summary>The party the card shows.</summary>
    public Party Party { get; } = p;

    /// <summary>The party's name.</summary>
    public string Name => Party.Name;

    /// <summary>The currency the party bills in.</summary>
    public string Currency => Party.Currency;

    /// <summary>The first letter of the name, for the round mark beside the row.</summary>
    public string Initial => string.IsNullOrWhiteSpace(Party.Name) ? "?"
        : Party.Name.Trim()[..1].ToUpperInvariant();

    /// <summary>The kind in words, as the row is keyed.</summary>
    public string KindText => Party.Kind switch
    {
        "customer" => "Customer",
        "supplier" => "Supplier",
        _ => "Ledger",
    };

    /// <summary>The mark's colour: customers blue, suppliers orange, ledgers purple — one
    /// colour per kind.</summary>
    public string Accent => Party.Kind switch
    {
        "customer" => "#2f6fde",
        "supplier" => "#f2711c",
        _ => "#6a4c93",
    };
}

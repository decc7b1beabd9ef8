using static ZendeRix.cs.PelbeVanForex;

namespace ZendeRix.VM.Finance;

// The ViewModel for one cash exchange: the currency changed and what came out, its journal
// and carrying, and the gain or loss.

/// <summary>One cash exchange, ready to show in the list.</summary>
public sealed class CashExchangeRow(CashExchange x)
{
    /// <summary>The exchange the row shows.</summary>
    public CashExchange Exchange { get; } = x;

    /// <summary>The swap in words.</summary>
    public string Title => $"{Exchange.Currency} {Exchange.Foreign:N2} → {Exchange.Received:N2}"
        + $" into {Exchange.ToAccount}";

    /// <summary>The date, the journal raised, and the carrying beside the note.</summary>
    public string Sub => $"{Exchange.Date:dd MMM yyyy}  ·  journal {Exchange.Jvno}"
        + $"  ·  carried at {Exchange.Booked:N2}"
        + (Exchange.Note == "" ? "" : "  ·  " + Exchange.Note);

    /// <summary>Whether the float gained.</summary>
    public bool IsGain => Exchange.Gain >= 0.01;

    /// <summary>Whether the float lost.</summary>
    public bool IsLoss => Exchange.Gain <= -0.01;

    /// <summary>The gain or loss, signed.</summary>
    public string GainText => Exchange.Gain >= 0 ? $"+{Exchange.Gain:N2}" : $"−{-Exchange.Gain:N2}";
}

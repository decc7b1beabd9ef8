using System;
using static ZendeRix.cs.PelbeVanForex;

namespace ZendeRix.VM.Finance;

// The ViewModel for one currency at the counter: how much is in hand, where the cash came
// from, what it is carried at, and what it is worth at today's rate.

/// <summary>One currency at the counter, ready to show.</summary>
public sealed class CashCard(CashHolding h, string home)
{
    /// <summary>The holding the card shows.</summary>
    public CashHolding Holding { get; } = h;

    /// <summary>The home (base) currency name.</summary>
    public string Home { get; } = home;

    /// <summary>The ISO currency code.</summary>
    public string Currency => Holding.Currency;

    /// <summary>The currency's name.</summary>
    public string Name => Holding.Name;

    /// <summary>How much is in hand, in the currency.</summary>
    public string OnHandText => $"{Holding.Symbol}{Holding.OnHand:N2}";

    /// <summary>Where the cash came from, in words. Paid-out and changed parts appear only when
    /// the till actually has them.</summary>
    public string FlowText => $"Taken {Holding.Collected:N2}"
        + (Holding.PaidOut > 0 ? $"  ·  paid out {Holding.PaidOut:N2}" : "")
        + (Holding.Exchanged > 0 ? $"  ·  changed {Holding.Exchanged:N2}" : "");

    /// <summary>What the cash in hand is carried at in the books.</summary>
    public string BookedText => $"In the books at {Holding.BookedOnHand:N2} {Home}";

    /// <summary>The worth of the cash in hand, in words, or the note that there is no
    /// market rate.</summary>
    public string WorthText => Holding.Worth is double w
        ? $"Worth {w:N2} {Home} at {Holding.Market:0.00##}"
          + (Holding.MarketDate is DateTime d ? $" ({d:dd MMM})" : "")
        : "No market rate entered";

    /// <summary>The unrealised gain on the current till, in the home currency (0 if no market rate).</summary>
    public double Unrealised => Holding.Unrealised ?? 0;

    /// <summary>Whether the till is currently in gain.</summary>
    public bool IsGain => Unrealised >= 0.01;

    /// <summary>Whether the till is currently in loss.</summary>
    public bool IsLoss => Unrealised <= -0.01;

    /// <summary>The unrealised amount in words.</summary>
    public string UnrealisedText => Holding.Unrealised is double g
        ? (g >= 0 ? $"+{g:N2}" : $"−{-g:N2}")
        : "—";

    /// <summary>The margin at the counter and, where there is one, the margin already
    /// realised.</summary>
    public string MarginText => $"Margin at the counter {(Holding.CounterMargin >= 0 ? "+" : "−")}"
        + $"{Math.Abs(Holding.CounterMargin):N2}"
        + (Math.Abs(Holding.Realised) >= 0.01
            ? $"  ·  realised {(Holding.Realised >= 0 ? "+" : "−")}{Math.Abs(Holding.Realised):N2}"
            : "");

    /// <summary>Whether there is cash in hand to swap out of this currency.</summary>
    public bool CanExchange => Holding.OnHand > 0;
}

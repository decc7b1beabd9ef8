using System;
using static ZendeRix.cs.PelbeVanForex;

namespace ZendeRix.VM.Finance;

// The ViewModel for one currency traded at the counter.
// A card says where the rate the next bill is struck at comes from and where it stands, the
// take / do not take switch, and the margin the bills taken so far have earned or lost.

/// <summary>One currency traded at the sales counter, ready to show.</summary>
public sealed class CounterCard(CounterQuote q, string home)
{
    /// <summary>The quote the card shows.</summary>
    public CounterQuote Quote { get; } = q;

    /// <summary>The home currency name, for the rate in words.</summary>
    public string Home { get; } = home;

    /// <summary>The ISO currency code.</summary>
    public string Currency => Quote.Currency;

    /// <summary>The currency's name.</summary>
    public string Name => Quote.Name;

    /// <summary>The currency's symbol.</summary>
    public string Symbol => Quote.Symbol;

    /// <summary>Whether the till is taking this currency now.</summary>
    public bool Accept => Quote.Setting.Accept;

    /// <summary>The take / do not take switch, in words.</summary>
    public string AcceptText => Accept ? "Taken at the till" : "Not taken now";

    /// <summary>The margin rule in words.</summary>
    public string ModeText => Quote.Setting.Mode switch
    {
        "fixed" => "fixed rate",
        "percent" => $"market less {Quote.Setting.Margin:0.##}%",
        _ => $"market less {Quote.Setting.Margin:0.00##}",
    };

    /// <summary>The market rate in words, or the note that there is no rate yet.</summary>
    public string MarketText => Quote.Market is double m
        ? $"Market 1 {Currency} = {m:0.00##} {Home}"
          + (Quote.MarketDate is DateTime d ? $"  ·  {d:dd MMM yyyy}" : "")
        : "No market rate entered";

    /// <summary>The rate the till pays now, or a dash while there is none.</summary>
    public string CounterText => Quote.Counter is double c
        ? $"1 {Currency} = {c:0.00##} {Home}"
        : "—";

    /// <summary>The margin, per unit, on the bills taken so far.</summary>
    public double MarginPerUnit => Quote.MarginPerUnit ?? 0;

    /// <summary>Whether the till has earned on this currency so far.</summary>
    public bool IsGain => Quote.MarginPerUnit is > 1e-5;

    /// <summary>Whether the till has lost on this currency so far.</summary>
    public bool IsLoss => Quote.MarginPerUnit is < -1e-5;

    /// <summary>The margin on the bills taken, in the home currency per unit.</summary>
    public string MarginText => Quote.MarginPerUnit is double mg
        ? (mg > 1e-5 ? $"+{mg:0.00##} {Home} per {Currency}"
            : mg < -1e-5 ? $"−{-mg:0.00##} {Home} per {Currency}" : "no margin")
        : "margin unknown";

    /// <summary>A worked example of a bill, where both rates are known.</summary>
    public string ExampleText
    {
        get
        {
            // A missing, zero or negative counter rate yields an empty string, which keeps the
            // division below from running on zero.
            if (Quote.Counter is not double c || c <= 0) return "";
            // The customer pays the 1,000 bill divided by the counter rate, rounded to cents. At a
            // counter rate of 1.25 that is 800.00.
            var foreign = Math.Round(1000 / c, 2);
            // With no market rate there is no worth to compare, so only the foreign amount is
            // shown.
            if (Quote.Market is not double m)
                return $"A bill of 1,000 {Home} → the customer pays {Symbol}{foreign:N2} {Currency}";
            var worth = Math.Round(foreign * m, 2);
            // The gap is the market worth less the 1,000 billed, so a positive gap means the till
            // gained. At a market rate of 1.30, 1,040.00 − 1,000 = +40.00.
            var gap = Math.Round(worth - 1000, 2);
            // The sign is chosen apart from Math.Abs so a loss shows "−". A zero gap reads
            // "+0.00".
            return $"A bill of 1,000 {Home} → the customer pays {Symbol}{foreign:N2}, "
                + $"worth {worth:N2} at market: margin {(gap >= 0 ? "+" : "−")}{Math.Abs(gap):N2}";
        }
    }
}

using System;
using static ZendeRix.cs.PelbeVanForex;

namespace ZendeRix.VM.Finance;

// The ViewModel for one currency the rates are quoted in, on the rates screen.

/// <summary>One currency's row on the rates screen: the rate now, where it comes from, and
/// how it moved since the one before.</summary>
public sealed class RateCard(
    string iso, string name, string symbol, string home, Rate latest, Rate? previous, int count)
{
    /// <summary>The currency's ISO code.</summary>
    public string Iso { get; } = iso;

    /// <summary>The currency's name.</summary>
    public string Name { get; } = name;

    /// <summary>The currency's symbol.</summary>
    public string Symbol { get; } = symbol;

    /// <summary>The home currency, so the rate is readable without the header.</summary>
    public string Home { get; } = home;

    /// <summary>The rate the card shows.</summary>
    public Rate Latest { get; } = latest;

    /// <summary>The rate the card compares against, or null when there is only one.</summary>
    public Rate? Previous { get; } = previous;

    /// <summary>How many rates are on file for this currency.</summary>
    public int Count { get; } = count;

    /// <summary>The figure, in words, to at most four decimal places.</summary>
    public string RateText => $"1 {Iso} = {Latest.Value:0.####} {Home}";

    /// <summary>The date stamp above the figure, with where the rate came from.</summary>
    public string DateText => $"{Latest.Date:dd MMM yyyy}  ·  {Latest.Source}";

    /// <summary>How the latest moved since the one before, as a percentage to two places (0 when
    /// only one rate is on file or the old one is zero).</summary>
    public double ChangePct => Previous is { Value: not 0 }
        ? Math.Round((Latest.Value - Previous.Value) / Previous.Value * 100, 2)
        : 0;

    /// <summary>Whether the rate rose.</summary>
    public bool IsUp => Previous is not null && ChangePct > 0;

    /// <summary>Whether the rate fell.</summary>
    public bool IsDown => Previous is not null && ChangePct < 0;

    /// <summary>The change in words.</summary>
    public string ChangeText => Previous is null ? "first rate"
        : ChangePct == 0 ? "no change"
        : $"{(ChangePct > 0 ? "▲" : "▼")} {Math.Abs(ChangePct):0.##}% since {Previous.Date:dd MMM}";

    /// <summary>How many rates are on file, in words.</summary>
    public string CountText => $"{Count} rate{(Count == 1 ? "" : "s")}";
}

using System;
using static ZendeRix.cs.PelbeVanForex;

namespace ZendeRix.VM.Finance;

// The ViewModel for one foreign account's ledger line, or the opening line. The signs stay
// as they were given.

/// <summary>One ledger line of a foreign account, ready to show in the list.</summary>
public sealed class ForexLedgerRow(LedgerLine l)
{
    /// <summary>When the line was taken, or <see cref="DateTime.MinValue"/> for the opening line.</summary>
    public System.DateTime Date { get; } = l.Date;

    /// <summary>The date, or "Opening" for the opening line.</summary>
    public string DateText => Date == System.DateTime.MinValue ? "Opening" : Date.ToString("dd-MM-yyyy");

    /// <summary>The line's reference.</summary>
    public string Reference { get; } = l.Reference;

    /// <summary>The line's details.</summary>
    public string Details { get; } = l.Details;

    /// <summary>The home-currency debit.</summary>
    public double Debit { get; } = l.Debit;

    /// <summary>The home-currency credit.</summary>
    public double Credit { get; } = l.Credit;

    /// <summary>The rate on the line, or 0.</summary>
    public double Rate { get; } = l.Rate;

    /// <summary>Whether the row's rate was set on the line.</summary>
    public bool RateSet { get; } = l.RateSet;

    /// <summary>The rate line: the rate with " (set)" when the row's rate was set, "no rate" when
    /// there is none, "revaluation" for an adjustment line.</summary>
    public string RateText => Revaluation ? "revaluation"
        : (!(Rate <= 0) ? Rate.ToString("0.######") + (RateSet ? " (set)" : "") : "no rate");

    /// <summary>The debit in the foreign currency.</summary>
    public double ForeignDebit { get; } = l.ForeignDebit;

    /// <summary>The credit in the foreign currency.</summary>
    public double ForeignCredit { get; } = l.ForeignCredit;

    /// <summary>The foreign-currency balance on the line.</summary>
    public double ForeignBalance { get; } = l.ForeignBalance;

    /// <summary>The line's home-currency balance, sign kept.</summary>
    public double HomeBalance { get; } = l.HomeBalance;

    /// <summary>Whether the line is a revaluation.</summary>
    public bool Revaluation { get; } = l.Revaluation;

}

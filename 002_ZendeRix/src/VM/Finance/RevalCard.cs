using static ZendeRix.cs.PelbeVanForex;

namespace ZendeRix.VM.Finance;

// The ViewModel for one foreign account row on the revaluation run page: currency, foreign
// balance, the revalued amount, and whether this account would post.

/// <summary>One foreign account's row on the revaluation run page, ready to show.</summary>
public sealed class RevalCard(RevalRow r, string home)
{
    /// <summary>The row the card shows.</summary>
    public RevalRow Row { get; } = r;

    /// <summary>The home (base) currency name.</summary>
    public string Home { get; } = home;

    /// <summary>The account's name.</summary>
    public string Name => Row.Party.Name;

    /// <summary>The account's currency.</summary>
    public string Currency => Row.Party.Currency;

    /// <summary>The foreign balance times the rate, and the revalued amount.</summary>
    public string WorthText =>
        $"{Row.Party.Currency} {Row.ForeignBalance:N2} × {Row.Rate:0.####} = {Row.Revalued:N2}";

    /// <summary>The balance as the books carry it now.</summary>
    public string BooksText => $"In the books {Row.HomeBalance:N2}";

    /// <summary>The adjusting entry's size, sign and all.</summary>
    public double Difference => Row.Difference;

    /// <summary>Whether the account posts as a gain.</summary>
    public bool IsGain => !Row.Blocked && Row.Difference >= 0.01;

    /// <summary>Whether the account posts as a loss.</summary>
    public bool IsLoss => !Row.Blocked && Row.Difference <= -0.01;

    /// <summary>The adjusting entry's size in words, signed.</summary>
    public string DifferenceText => IsGain ? $"+{Row.Difference:N2}"
        : IsLoss ? $"−{System.Math.Abs(Row.Difference):N2}" : "0.00";

    /// <summary>What a run does with this account, in words.</summary>
    public string Label => Row.Blocked ? "already revalued"
        : IsGain ? "gain" : IsLoss ? "loss" : "no change";

    /// <summary>The row's note.</summary>
    public string Note => Row.Note;
}

using static ZendeRix.cs.PelbeVanCounterCloseHelper;

namespace ZendeRix.Models.Sealed;

/// <summary>
/// A `daily_closing` row read with its snapshot: the closing time and the day-close report
/// (moredetails) it stored.
/// </summary>
public sealed class DailyClosingModel
{
    public DateTime ClosingDate { get; init; }
    public DailyCloseVM Moredetails { get; init; } = new();
}

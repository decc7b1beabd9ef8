namespace ZendeRix.Models.Sealed;

/// <summary>
/// An open counter of the `opening` table as the counter closing reads it: its `moredetails`
/// JSON, the opening amount (`cr`) and the day it was opened, all as text.
/// </summary>
public sealed class OpeningCounterClosingRow
{
    public string More { get; init; } = "";
    public string Cr { get; init; } = "";
    public string Date { get; init; } = "";
}

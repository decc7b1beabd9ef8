namespace ZendeRix.VM.Stock;

/// <summary>
/// How the stock grid's single date selector reads: until a date, an inclusive range, or from a date onward.
/// </summary>
public enum StockDateMode
{
    /// <summary>Stock <b>as of</b> the chosen date — <c>trans_date &lt;= chosen</c>.</summary>
    Till,

    /// <summary>Stock within an explicit inclusive range — <c>From ≤ trans_date ≤ Till</c>.</summary>
    Range,

    /// <summary>Stock from the chosen date onward — <c>trans_date &gt;= chosen</c>, with no upper bound.</summary>
    From
}

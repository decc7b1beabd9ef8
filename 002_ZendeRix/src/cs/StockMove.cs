using System;

namespace ZendeRix.cs
{
    /// <summary>
    /// One stock movement fed to <see cref="StockValuationEngine.Run"/>. A receipt carries QtyIn and,
    /// unless AtAverage is set, its InValue; an issue carries QtyOut and is valued at the running cost.
    /// AtAverage receipts (returns, credit-ins) come back at the running average instead of a price.
    /// LocKey names the outlet location when the valuation is split by outlet.
    /// </summary>
    public readonly record struct StockMove(DateTime Date, string Uid, StockMoveKind Kind,
        decimal InValue = 0m, decimal QtyIn = 0m, decimal QtyOut = 0m, bool AtAverage = false)
    {
        public string LocKey { get; init; } = "";
    }

    /// <summary>Quantity, value and average unit cost of one uid at a point in time. The default is empty stock.</summary>
    public readonly record struct StockPosition(decimal Qty, decimal Value, decimal AvgCost);
}

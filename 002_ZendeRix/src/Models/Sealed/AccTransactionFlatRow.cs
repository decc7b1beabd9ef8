/*
 * Carries one account transaction as a flat record whose init-only properties are fixed once an
 * object initializer sets them.
 */
using System;

namespace ZendeRix.Models.Sealed;

/// <summary>
/// One transaction row.
/// </summary>
public sealed class AccTransactionFlatRow
{
    public int Id { get; init; }
    public DateTime Date { get; init; }
    public double Amount { get; init; }
    public string FromAcc { get; init; } = "";
    public string ToAcc { get; init; } = "";
    public string Type { get; init; } = "";
    /// <summary>
    /// Declared non-nullable but left null unless an initializer sets it; the same holds for
    /// MoreDetails.
    /// </summary>
    public string EntryNo { get; init; } = null!;
    public string PelbevanRef { get; init; } = "";
    public string Particular { get; init; } = "";
    public string Reference { get; init; } = "";
    public string Prefix { get; init; } = "";
    public string Ccc { get; init; } = "";
    public AccTransMoreDetails MoreDetails { get; init; } = null!;
    public DateTime? CreatedAt { get; init; }
}

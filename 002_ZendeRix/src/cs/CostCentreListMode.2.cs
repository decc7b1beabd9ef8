namespace ZendeRix.cs;

/// <summary>
/// ItemsOnly is 0 and the default; values follow declaration order, so reordering members changes
/// their integer values.
/// </summary>
public enum CostCentreListMode
{
    /// <summary>CostCentreCategory = 1; only cost items, no placeholder.</summary>
    ItemsOnly,
    /// <summary>Cost items + empty placeholder first row.</summary>
    WithEmptyFirst,
    /// <summary>Empty placeholder only (no cost items).</summary>
    WithAllEmptyIdx,
    /// <summary>All cost items + "All" first row (DB id=0).</summary>
    WithAllIdxAll,
    /// <summary>Cost items + both empty and "All" placeholders.</summary>
    WithEmptyAndAll,
}

namespace ZendeRix.cs;

/// <summary>How GetCostCentreList(combo=2) assembles the cost-centre dropdown.</summary>
public enum CostCentreListMode
{
    /// <summary>Items only — no header row.</summary>
    ItemsOnly = 0,

    /// <summary>"--Choose CostCentre--" / Id 0, then items.</summary>
    WithEmptyFirst = 1,

    /// <summary>Items, then "All Inv" / Idx 0 at the end.</summary>
    WithAllEmptyIdx = 2,

    /// <summary>"--Choose CostCentre--" / Id 0 first, then items, then "All Inv" / Idx 0 last.</summary>
    WithAllIdxAll = 3,

    /// <summary>"--Choose CostCentre--" / Id 0 first, then items, then "All Inv" / Idx 0, then "All" / Idx 0 last.</summary>
    WithEmptyAndAll = 4,

    /// <summary>The cost-centre picker (001 UC_CostCenterCombo): "All" pinned first, choosing it clears the value (empty idx).</summary>
    All = 5,

    /// <summary>The cost-centre picker: "All" pinned first, stored as the literal "All".</summary>
    AllOnly = 6,

    /// <summary>The cost-centre picker: "(None)" pinned first (empty idx).</summary>
    IncludeNone = 7,

    /// <summary>The cost-centre picker: "(None)" (empty idx) and "All" (idx "All") pinned first.</summary>
    NoneAndAll = 8
}

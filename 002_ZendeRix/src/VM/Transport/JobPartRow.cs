using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>A part/material a worker used on a job — an item + quantity.
/// Observable so the job card's Parts editor can take qty changes.</summary>
public partial class JobPartRow : ObservableObject
{
    public string ItemUid { get; init; } = "";
    public string ItemName { get; init; } = "";
    public string Unit { get; init; } = "";

    /// <summary>
    /// Defaults to one, so a newly added part counts once until edited.
    /// </summary>
    [ObservableProperty] private double _qty = 1;

    /// <summary>
    /// Takes Qty as it stands when called.
    /// </summary>
    public JobPart ToPart() => new() { ItemUid = ItemUid, ItemName = ItemName, Unit = Unit, Qty = Qty };
}

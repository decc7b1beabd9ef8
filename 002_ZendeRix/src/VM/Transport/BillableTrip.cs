using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>A completed trip not billed yet, offered for the freight invoice; ticking it refreshes the totals.</summary>
public partial class BillableTrip : ObservableObject
{
    private readonly Action _changed;

    public BillableTrip(TransportTrip trip, string basis, Action changed)
    {
        Trip = trip;
        Basis = basis;
        _changed = changed;
    }

    public TransportTrip Trip { get; }

    /// <summary>How the freight is worked out, e.g. "12 MT × 45 · minimum fare".</summary>
    public string Basis { get; }

    [ObservableProperty] private bool _isSelected;

    partial void OnIsSelectedChanged(bool value) => _changed?.Invoke();
}

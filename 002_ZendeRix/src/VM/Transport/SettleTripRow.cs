/*
 * Wraps a transport trip as a selectable row that starts selected and calls the owner's callback
 * each time selection changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

public partial class SettleTripRow : ObservableObject
{
    private readonly Action _changed;

    public TransportTrip Trip { get; }

    /// <summary>
    /// The initializer sets the field directly, so starting selected fires no callback.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;

    public SettleTripRow(TransportTrip t, string qty, Action changed)
    {
        Trip = t; QtyText = qty; _changed = changed;
    }

    /// <summary>
    /// Plain properties, so setting these raises no change notification.
    /// </summary>
    public string QtyText { get; set; }
    public double ShortageAmount { get; set; }
    public bool PodBlocked { get; set; }
    public double ChargeShare { get; set; }

    partial void OnIsSelectedChanged(bool value) => _changed();
}

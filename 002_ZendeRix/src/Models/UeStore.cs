using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZendeRix.Models;

/// <summary>
/// One of this account's Uber Eats stores.
/// </summary>
public sealed class UeStore : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    public string StoreId { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// When false the store is still listed, but Display marks it as switched off.
    /// </summary>
    public bool IntegrationEnabled { get; init; }
    private bool _autoAccept;
    /// <summary>
    /// Take an order when it arrives, without anyone looking at it.
    /// </summary>
    public bool AutoAccept
    {
        get => _autoAccept;
        // Raises only on a real change, so the echo from a two-way binding stops here.
        set { if (_autoAccept == value) return; _autoAccept = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoAccept))); }
    }

    // Minutes until an auto-accepted order is marked ready.
    private int _readyMinutes = 15;
    public int ReadyMinutes
    {
        get => _readyMinutes;
        // Any int is taken; no range is kept here.
        set { if (_readyMinutes == value) return; _readyMinutes = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReadyMinutes))); }
    }

    // Named, so the no-integration one says which store and why nothing comes
    // of it.
    public string Display => (Name.Length > 0 ? Name : StoreId) + (IntegrationEnabled ? "" : " (switched off on Uber)");
}

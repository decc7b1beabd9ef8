using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// One treatment choice: its key, the label shown, and whether it tracks litres.
public sealed record CategoryChoice(string Key, string Label, bool TracksLitres = false)
{
    /// <summary>
    /// Controls that display the item without a member path show the label.
    /// </summary>
    public override string ToString() => Label;
}

/// One toll and the dropdown that sets its treatment.
public partial class TollRowVM : ObservableObject
{
    public TransportToll Toll { get; }
    public List<string> Choices { get; } = PelbeVanTransportTolls.Treatments.ToList();

    /// The toll's status, or once posted, its number and whether a driver voucher
    /// is attached.
    public string StatusText => !Toll.IsPosted ? Toll.Status
        : $"Posted · {Toll.ExpId}{(Toll.JvNo.Length > 0 ? " · driver" : "")}";

    /// <summary>
    /// Sets the backing field directly so the generated setter and OnTreatmentChanged do not run,
    /// and building a row never saves its treatment.
    /// </summary>
    public TollRowVM(TransportToll t) { Toll = t; _treatment = t.Treatment; }

    [ObservableProperty]
    string _treatment;

    /// Only an open toll takes a new treatment. Guarded on the value itself, so
    /// write-backs of the same value do not echo back.
    partial void OnTreatmentChanged(string value)
    {
        if (!Toll.IsOpen || value == Toll.Treatment) return;
        // The toll is updated before the save call, so a later write of the same value meets the
        // guard and returns.
        Toll.Treatment = value;
        PelbeVanTransportTolls.SetTreatmentAsync(Toll.Id, value);
    }
}

/// One treatment ledger on the Transport page, built-in or added, with its pick list.
public partial class CategoryRow : ObservableObject
{
    public string Key { get; init; } = "";
    public bool BuiltIn { get; init; }
    public string KindText => BuiltIn ? "Built-in" : "Added";
    [ObservableProperty] string _name = "";
    [ObservableProperty] string _ledgerId = "";
    [ObservableProperty] bool _tracksLitres;
    [ObservableProperty] bool _shown = true;

    public IList<TransportPick> Ledgers { get; init; } = new List<TransportPick>();
}

using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>A charge or credit as it sits in the demand form / register — quantity and rate editable where the kind allows, the amount otherwise.</summary>
public partial class TripChargeRow : ObservableObject
{
    private readonly Action _changed;
    /// <summary>
    /// Set while Push copies the charge into the row, so the handlers do not write the same figures
    /// back or mark the qty typed.
    /// </summary>
    private bool _pushing;

    [ObservableProperty] private double _qty;
    [ObservableProperty] private double _rate;
    [ObservableProperty] private double _amount;

    public TripChargeRow(TripCharge c, Action changed)
    {
        Charge = c;
        _changed = changed;
        _qty = c.Qty;
        _rate = c.Rate;
        _amount = c.Amount;
    }

    public TripCharge Charge { get; }
    public string Name => Charge.Name;

    /// <summary>How this row charges, with its free hours, owner share or no-tax tag beside it.</summary>
    public string KindText => ChargeKind.Label(Charge.Kind) + (Charge.Kind == "PerHour" && Charge.FreeHours > 0 ? $" · {Charge.FreeHours:0.##} h free" : "")
        + (Charge.OwnerSharePct > 0 ? $" · owner {Charge.OwnerSharePct:0.##}%" : "")
        + (Charge.PureAgent ? " · no tax" : "");

    public bool QtyEditable => Charge.Kind is "PerHour" or "PerDay" or "PerStop" or "Flat";
    public bool AmountEditable => Charge.Kind == "Actual";
    public bool RateEditable => Charge.Kind != "Actual";

    public void Push()
    {
        _pushing = true;
        Qty = Charge.Qty; Rate = Charge.Rate; Amount = Charge.Amount;
        _pushing = false;
    }

    /// <summary>Take the charge type's current terms — the rate (except on an actual line), the free hours and the owner share.</summary>
    public void Retake(TransportChargeTypeDef terms)
    {
        // An actual line keeps the rate it has.
        if (Charge.Kind != "Actual") Charge.Rate = terms.Rate;
        Charge.FreeHours = terms.FreeHours;
        Charge.OwnerSharePct = terms.OwnerSharePct;
        // Refreshes the bound fields from the charge after the terms changed it.
        Push();
        OnPropertyChanged(nameof(KindText));
    }

    /// <summary>
    /// QtyTyped marks a quantity the user entered.
    /// </summary>
    partial void OnQtyChanged(double value) { if (_pushing) return; Charge.Qty = value; Charge.QtyTyped = true; _changed(); }
    partial void OnRateChanged(double value) { if (_pushing) return; Charge.Rate = value; _changed(); }
    /// <summary>
    /// The amount is written back only on an actual line. On other kinds an edit stays in the row
    /// and is not taken into the charge.
    /// </summary>
    partial void OnAmountChanged(double value) { if (_pushing || !AmountEditable) return; Charge.Amount = value; _changed(); }
}

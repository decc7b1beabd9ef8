using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>
/// One goods line of the demand form, bound straight to the row. Quantities are in the line's own unit; weight and volume
/// are defaulted from the item but kept once typed. A line is either Carry (consignor's goods, no value)
/// or Sell (the sale) — sell lines carry the selling price and the tax.
/// </summary>
public partial class TripLineVM : ObservableObject
{
    private readonly Action _changed;
    private readonly TransportSettings _s;

    [ObservableProperty] private string _lineType;          // Carry | Sell
    [ObservableProperty] private string _itemUid;
    [ObservableProperty] private string _itemName;
    [ObservableProperty] private string _unit;               // the line's own unit
    [ObservableProperty] private double _qty;
    [ObservableProperty] private double _rate;               // sell only — price per line unit
    [ObservableProperty] private bool _rateInclusive;        // sell only
    [ObservableProperty] private double _taxPct;             // sell only, whole %
    private double _weightKg;                                 // canonical — shown via the weight unit
    private double _volumeM3;                                 // canonical — shown via the volume unit
    [ObservableProperty] private double _billQty;             // what gets billed; auto-pushed, overridable
    [ObservableProperty] private bool _billQtyManual;         // set when the user types the bill qty — engine pushes leave it alone
    [ObservableProperty] private string _notes;

    /// <summary>Which weight / volume input the user has typed — those are kept rather than re-defaulted from the item.</summary>
    private bool _weightTyped, _volumeTyped;
    private bool _pushing;                                    // the engine settling an auto-push — don't count it as the user's typing

    public TripLineVM(TransportTripItem line, TransportItemFacts facts, TransportSettings s, Action changed)
    {
        _s = s;
        Facts = facts;
        _changed = changed;
        // Backing fields are set directly so the change handlers, which re-default weight and
        // volume and raise _changed, do not fire while the line is loaded.
        _lineType = line.LineType;
        _itemUid = line.ItemUid;
        _itemName = line.ItemName;
        _unit = line.Unit;
        _qty = line.Qty;
        _rate = line.Rate;
        _rateInclusive = line.RateInclusive;
        _taxPct = line.TaxPct;
        _weightKg = line.WeightKg;
        _volumeM3 = line.VolumeM3;
        _billQty = line.BillQty;
        _billQtyManual = line.BillQtyManual;
        _notes = line.Notes;
        // The line's own unit stays selectable even when neither the item nor the settings list it.
        Units = new ObservableCollection<string>((facts?.Units ?? Enumerable.Empty<string>())
            .Concat(s.Units.Select(u => u.Name)).Append(line.Unit).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    public TransportItemFacts Facts { get; }
    public ObservableCollection<string> Units { get; }
    public List<string> LineTypes { get; } = TripLineType.All.ToList();

    /// <summary>
    /// False when Facts is null, so an item not picked from the list can never be sold.
    /// </summary>
    public bool CanSell => Facts is { NotSellable: false, IsService: false };
    public bool IsSell => LineType == "Sell";
    /// <summary>The goods value of a sell line (qty × price). 0 for a carried line.</summary>
    public double Value => IsSell ? System.Math.Round(Qty * Rate, 2) : 0;

    /// <summary>Weight of this line in the transport weight unit.</summary>
    public double Weight
    {
        get => System.Math.Round(_s.WeightOut(_weightKg), 3);
        // The typed figure is in the transport weight unit, and its factor converts it to
        // kilograms, or 1 when the unit is not found. With a factor of 1000, 2.5 becomes 2500 kg.
        // Negatives clamp to 0.
        set { _weightKg = System.Math.Max(0, value) * (_s.FindUnit(_s.WeightUnit)?.Factor ?? 1); _weightTyped = true; OnPropertyChanged(nameof(Weight)); _changed(); }
    }
    public double Volume
    {
        get => System.Math.Round(_s.VolumeOut(_volumeM3), 4);
        // Same as Weight, converted to cubic metres.
        set { _volumeM3 = System.Math.Max(0, value) * (_s.FindUnit(_s.VolumeUnit)?.Factor ?? 1); _volumeTyped = true; OnPropertyChanged(nameof(Volume)); _changed(); }
    }

    /// <summary>Take a figure from the engine without counting it as a typed override.</summary>
    public void PushBillQty(double v) { _pushing = true; BillQty = v; _pushing = false; }

    private void Defaults()
    {
        var (wt, vol) = PelbeVanTransport.DefaultWeightVolume(ToLine(), Facts, _s);
        // A typed weight of zero or less counts as untyped, so it is defaulted again and loses its
        // typed flag.
        if (!_weightTyped || _weightKg <= 0) { _weightKg = wt; _weightTyped = false; OnPropertyChanged(nameof(Weight)); }
        if (!_volumeTyped || _volumeM3 <= 0) { _volumeM3 = vol; _volumeTyped = false; OnPropertyChanged(nameof(Volume)); }
    }

    public TransportTripItem ToLine() => new()
    {
        LineType = LineType,
        ItemUid = ItemUid, ItemName = ItemName, Unit = Unit, Qty = Qty,
        // A carry is free — stray sell figures kept from a flip are not the consignor's charge.
        Rate = IsSell ? Rate : 0, RateInclusive = IsSell && RateInclusive, TaxPct = IsSell ? TaxPct : 0,
        WeightKg = System.Math.Round(_weightKg, 3), VolumeM3 = System.Math.Round(_volumeM3, 4),
        BillQty = BillQty, BillQtyManual = BillQtyManual, Notes = Notes
    };

    partial void OnLineTypeChanged(string value)
    {
        if (value == "Sell")
        {
            if (!CanSell)
            {
                // This re-enters the handler as Carry, which raises IsSell, Value and _changed.
                // The return keeps them from firing twice.
                LineType = "Carry";
                TransportCommon.Info(Facts == null ? "Pick the item from the list to sell it." : $"\"{ItemName}\" can be carried but not sold from a trip (service, batch or variant item).");
                return;
            }
            // Setting Unit runs OnUnitChanged, which re-defaults weight and volume.
            Unit = Facts.BaseUnit; // a sold line stays in the item's own unit
            // Take the item's price only where no rate was quoted yet.
            if (Rate <= 0) { Rate = Facts.SellingPrice; RateInclusive = Facts.PriceInclusive; }
            // Unlike the rate, the tax always follows the item on a flip to Sell.
            TaxPct = Facts.TaxPct;
        }
        OnPropertyChanged(nameof(IsSell)); OnPropertyChanged(nameof(Value)); _changed();
    }

    partial void OnUnitChanged(string value)
    {
        // The reassignment re-enters with the base unit and runs Defaults there, so returning
        // avoids a second pass.
        if (IsSell && Facts != null && !value.Equals(Facts.BaseUnit, StringComparison.OrdinalIgnoreCase)) { Unit = Facts.BaseUnit; return; }
        Defaults(); _changed();
    }
    /// <summary>
    /// Weight and volume follow quantity unless the user typed them.
    /// </summary>
    partial void OnQtyChanged(double value) { Defaults(); OnPropertyChanged(nameof(Value)); _changed(); }
    partial void OnRateChanged(double value) { OnPropertyChanged(nameof(Value)); _changed(); }
    /// <summary>
    /// Only the user's edit marks the figure manual. Engine pushes through PushBillQty leave the
    /// flag as it was.
    /// </summary>
    partial void OnBillQtyChanged(double value) { if (!_pushing) { BillQtyManual = true; _changed(); } }
    partial void OnBillQtyManualChanged(bool value) { if (!_pushing) _changed(); }
}

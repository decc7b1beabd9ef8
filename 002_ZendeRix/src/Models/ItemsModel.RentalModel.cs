/*
 * Holds an item's rental pricing: model-level rate, tax, minimum charge, deposit and overage
 * penalty, plus an observable list of RentalSlab rows. The model subscribes to the list and to
 * each slab. When a slab's IsDefault turns true, it clears the flag on every other slab and copies
 * that slab's figures into the model-level properties, so the model mirrors the default slab. The
 * Resolve methods pick a slab for a booked unit count and optional period, falling back to the
 * default slab and then the model fields. Json.NET hooks decide which fields are written, and
 * replacing Slabs on load re-runs the wiring and sync.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using ZendeRix.cs;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {

        /// <summary>
        /// Holds rental pricing configuration for a single item.
        /// Contains a default rate plus additional slabs.
        /// </summary>
        public partial class RentalModel : INotifyPropertyChanged, IDisposable
        {
            private double _defaultRate;
            private double _taxPercent;
            private double _minimumAmount;
            private double _securityDeposit;
            private double _exceedPenaltyAmount;
            private ObservableCollection<ItemsModel.RentalSlab> _slabs;
            /// <summary>
            /// Re-entrancy guard, set while one slab is being made default so that the IsDefault
            /// changes made on the other slabs are ignored by OnSlabPropertyChanged.
            /// </summary>
            private bool _syncingDefault;

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Period for the default rate. D/M/Y.
            /// </summary>
            [DefaultValue("D")] public string DefaultPeriod { get => _defaultPeriod; set { if (_defaultPeriod == value) return; _defaultPeriod = value; OnPropertyChanged(); } }

            /// <summary>Default (base) rate.</summary>
            [DefaultValue(0.0)] public double DefaultRate { get => _defaultRate; set { if (_defaultRate == value) return; _defaultRate = value; OnPropertyChanged(); OnPropertyChanged(nameof(DefaultRateWtax)); } }
            /// <summary>
            /// The gross value is computed from the stored net rate and TaxPercent by the helper
            /// and never stored itself. Setting it stores the reversed net figure and announces
            /// DefaultRate as well. It is left out of the JSON because DefaultRate already carries
            /// the value.
            /// </summary>
            [JsonIgnore] public double DefaultRateWtax { get => ZendeRix.cs.ZendeRixHelper.TaxCalc(_defaultRate, _taxPercent); set { var net = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_defaultRate == net) return; _defaultRate = net; OnPropertyChanged(nameof(DefaultRate)); OnPropertyChanged(); } }
            /// <summary>
            /// Both gross properties derive from the tax percentage, so they are announced along
            /// with it.
            /// </summary>
            [DefaultValue(0.0)] public double TaxPercent { get => _taxPercent; set { if (_taxPercent == value) return; _taxPercent = value; OnPropertyChanged(); OnPropertyChanged(nameof(DefaultRateWtax)); OnPropertyChanged(nameof(MinimumAmountWtax)); } }
            [DefaultValue(0.0)] public double MinimumAmount { get => _minimumAmount; set { if (_minimumAmount == value) return; _minimumAmount = value; OnPropertyChanged(); OnPropertyChanged(nameof(MinimumAmountWtax)); } }
            /// <summary>
            /// Same net/gross pairing as DefaultRateWtax, applied to the minimum charge.
            /// </summary>
            [JsonIgnore] public double MinimumAmountWtax { get => ZendeRix.cs.ZendeRixHelper.TaxCalc(_minimumAmount, _taxPercent); set { var net = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_minimumAmount == net) return; _minimumAmount = net; OnPropertyChanged(nameof(MinimumAmount)); OnPropertyChanged(); } }
            [DefaultValue(0.0)] public double SecurityDeposit { get => _securityDeposit; set { if (_securityDeposit == value) return; _securityDeposit = value; OnPropertyChanged(); } }
            [DefaultValue("Fixed")] public string ExceedPenaltyMode { get => _exceedPenaltyMode; set { if (_exceedPenaltyMode == value) return; _exceedPenaltyMode = value; OnPropertyChanged(); } }
            [DefaultValue(0.0)] public double ExceedPenaltyAmount { get => _exceedPenaltyAmount; set { if (_exceedPenaltyAmount == value) return; _exceedPenaltyAmount = value; OnPropertyChanged(); } }
            /// <summary>
            /// Json.NET calls ShouldSerializeX methods by name. When a default slab exists, the
            /// model-level fields are left out because the Slabs setter copies them back from that
            /// slab on load. Otherwise zero amounts are skipped, while DefaultRate and
            /// ExceedPenaltyMode are always written.
            /// </summary>
            private bool HasDefaultSlab() => _slabs != null && _slabs.Any(s => s.IsDefault);
            public bool ShouldSerializeDefaultRate() => !HasDefaultSlab();
            public bool ShouldSerializeTaxPercent() => !HasDefaultSlab() && _taxPercent != 0.0;
            public bool ShouldSerializeMinimumAmount() => !HasDefaultSlab() && _minimumAmount != 0.0;
            public bool ShouldSerializeSecurityDeposit() => !HasDefaultSlab() && _securityDeposit != 0.0;
            public bool ShouldSerializeExceedPenaltyMode() => !HasDefaultSlab();
            public bool ShouldSerializeExceedPenaltyAmount() => !HasDefaultSlab() && _exceedPenaltyAmount != 0.0;
        
            /// <summary>
            /// These initializers match the DefaultValue attributes, so an unconfigured model
            /// reports period D and a Fixed penalty mode.
            /// </summary>
            private string _defaultPeriod = "D";

            private string _exceedPenaltyMode = "Fixed";

            /// <summary>
            /// Replace makes Json.NET build a new collection and assign it through the setter
            /// instead of adding into the one the getter returns, so the hook-up and default sync
            /// below run on load.
            /// </summary>
            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
            public ObservableCollection<RentalSlab> Slabs
            {
                get
                {
                    // Lazily creates and subscribes an empty list, so callers can add slabs
                    // without assigning a collection first; after a null assignment, the next read
                    // creates a fresh list.
                    if (_slabs == null)
                    {
                        _slabs = new ObservableCollection<RentalSlab>();
                        _slabs.CollectionChanged += OnSlabsChanged;
                    }
                    return _slabs;
                }
                set
                {
                    // Detaches from the outgoing list and its slabs before replacing it, so they
                    // no longer drive this model.
                    if (_slabs != null)
                    {
                        _slabs.CollectionChanged -= OnSlabsChanged;
                        foreach (var s in _slabs) s.PropertyChanged -= OnSlabPropertyChanged;
                    }
                    _slabs = value;
                    if (_slabs != null)
                    {
                        _slabs.CollectionChanged += OnSlabsChanged;
                        foreach (var s in _slabs)
                        {
                            // A slab with no tax of its own inherits the model's positive tax.
                            // This runs before the sync, so a zero-tax default slab passes the
                            // model tax back into TaxPercent instead of zeroing it.
                            if (s.TaxPercent == 0 && _taxPercent > 0) s.TaxPercent = _taxPercent;
                            s.PropertyChanged += OnSlabPropertyChanged;
                        }
                        // Copies values from the default slab, if there is one; with no default
                        // slab the model fields keep their values.
                        SyncFromDefaultSlab();
                    }
                    OnPropertyChanged(nameof(Slabs));
                }
            }

            /// <summary>
            /// An empty list is left out of the JSON, just like a null one.
            /// </summary>
            public bool ShouldSerializeSlabs() { return _slabs != null && _slabs.Any(); }

            private void OnSlabsChanged(object? sender, NotifyCollectionChangedEventArgs e)
            {
                // Keeps slab subscriptions in step with adds and removes. A Clear raises Reset
                // with no OldItems, so in that case nothing is detached here.
                if (e.OldItems != null) foreach (RentalSlab s in e.OldItems) s.PropertyChanged -= OnSlabPropertyChanged;
                if (e.NewItems != null) foreach (RentalSlab s in e.NewItems) s.PropertyChanged += OnSlabPropertyChanged;
            }

            private void OnSlabPropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                if (_syncingDefault) return;
                // Only a slab becoming default triggers work; turning a flag off leaves the model
                // fields as they are.
                if (e.PropertyName == nameof(RentalSlab.IsDefault) && sender is RentalSlab changed && changed.IsDefault)
                {
                    _syncingDefault = true;
                    try
                    {
                        // Clearing the other flags fires this handler again for each of them, and
                        // the guard turns each of those calls into an immediate return. The
                        // finally block resets the guard even if a setter throws.
                        if (_slabs != null) foreach (RentalSlab s in _slabs) { if (!ReferenceEquals(s, changed) && s.IsDefault) s.IsDefault = false; }
                        SyncFromDefaultSlab();
                    }
                    finally { _syncingDefault = false; }
                }
            }

            private void SyncFromDefaultSlab()
            {
                RentalSlab? def = GetDefaultSlab();
                if (def == null) return;
                // Goes through the setters so the gross dependents are notified; a null penalty
                // mode becomes Fixed.
                DefaultRate = def.RatePerUnit; TaxPercent = def.TaxPercent; SecurityDeposit = def.SecurityDeposit; MinimumAmount = def.MinimumAmount; ExceedPenaltyMode = def.ExceedPenaltyMode ?? "Fixed"; ExceedPenaltyAmount = def.ExceedPenaltyAmount;
            }

            /// <summary>
            /// If several slabs are flagged, the first in list order wins.
            /// </summary>
            public RentalSlab? GetDefaultSlab() { return _slabs?.FirstOrDefault(s => s.IsDefault); }

            // Resolve the rate to apply for a given booked quantity using the Slabs
            // ladder. Returns the first slab whose [MinUnits, MaxUnits] band contains
            // the booked quantity (MaxUnits 0 = open-ended), otherwise falls back to:
            // (a) the slab flagged IsDefault, (b) the model-level DefaultRate.
            public double ResolveRate(int units) { return ResolveRate(units, null); }

            /// <summary>
            /// Example: with slabs in order D 1–5, D 6–open and M 1–open, units 3 with period M
            /// returns the M slab's rate, and with no period the first D slab's rate. Units 0
            /// matches no band, since all start at 1, so the default slab's rate or DefaultRate is
            /// used.
            /// </summary>
            public double ResolveRate(int units, string? period)
            {
                RentalSlab? slab = ResolveSlab(units, period);
                if (slab != null) return slab.RatePerUnit;
                RentalSlab? def = GetDefaultSlab();
                return def?.RatePerUnit ?? DefaultRate;
            }

            /// <summary>
            /// The period comparison ignores case. If no slab of the requested period covers the
            /// units, the first slab of any period that does is returned; MaxUnits 0 means no upper
            /// bound. Because the default slab is in the list, it is only reached as a fallback
            /// when its own band misses the units.
            /// </summary>
            public RentalSlab? ResolveSlab(int units, string? period)
            {
                if (_slabs == null || _slabs.Count == 0) return null;
                if (!string.IsNullOrEmpty(period))
                {
                    RentalSlab? periodMatch = _slabs.FirstOrDefault(s => string.Equals(s.Period, period, StringComparison.OrdinalIgnoreCase) && s.MinUnits <= units && (s.MaxUnits == 0 || s.MaxUnits >= units));
                    if (periodMatch != null) return periodMatch;
                }
                return _slabs.FirstOrDefault(s => s.MinUnits <= units && (s.MaxUnits == 0 || s.MaxUnits >= units));
            }

            // Resolve the effective tax percentage for a booked quantity. Slab-level
            // TaxPercent wins (higher tiers can be taxed at a different rate); falls back
            // to the per-slab IsDefault tax, then to the model-level TaxPercent.
            public double ResolveTaxPercent(int units, string period)
            {
                // A matched slab's tax is used even when it is zero.
                RentalSlab? slab = ResolveSlab(units, period);
                if (slab != null) return slab.TaxPercent;
                RentalSlab? def = GetDefaultSlab();
                return def?.TaxPercent ?? TaxPercent;
            }

            // Resolve the effective minimum amount ("preset minimum charge") given the
            // booked quantity and period. Mirrors ResolveTaxPercent: slab-level wins,
            // then default slab, then the model-level fallback.
            public double ResolveMinimumAmount(int units, string period)
            {
                RentalSlab? slab = ResolveSlab(units, period);
                if (slab != null) return slab.MinimumAmount;
                RentalSlab? def = GetDefaultSlab();
                return def?.MinimumAmount ?? MinimumAmount;
            }

            // Resolve the effective security deposit for a booked quantity. Same
            // fallback ladder as ResolveTaxPercent: slab -> default slab -> model.
            public double ResolveSecurityDeposit(int units, string period)
            {
                RentalSlab? slab = ResolveSlab(units, period);
                if (slab != null) return slab.SecurityDeposit;
                RentalSlab? def = GetDefaultSlab();
                return def?.SecurityDeposit ?? SecurityDeposit;
            }

            // Resolve penalty parameters from the same rate slab used for quantity/rate.
            // Item-level penalty fields are fallback only.
            public (string Mode, double Amount) ResolvePenalty(int units, string period)
            {
                // Works like the other resolvers, but a null or empty mode at any level is
                // reported as Fixed, and the amount comes from the same level as the mode.
                RentalSlab? slab = ResolveSlab(units, period);
                if (slab != null) return (string.IsNullOrEmpty(slab.ExceedPenaltyMode) ? "Fixed" : slab.ExceedPenaltyMode, slab.ExceedPenaltyAmount);
                RentalSlab? def = GetDefaultSlab();
                if (def != null) return (string.IsNullOrEmpty(def.ExceedPenaltyMode) ? "Fixed" : def.ExceedPenaltyMode, def.ExceedPenaltyAmount);
                return (string.IsNullOrEmpty(ExceedPenaltyMode) ? "Fixed" : ExceedPenaltyMode, ExceedPenaltyAmount);
            }

            /// <summary>
            /// Every slab is detached by hand and the collection handler removed before clearing,
            /// since a Reset carries no OldItems. Afterwards the model keeps the empty list and its
            /// current field values.
            /// </summary>
            public void Dispose()
            {
                if (_slabs != null) { foreach (RentalSlab s in _slabs) s.PropertyChanged -= OnSlabPropertyChanged; _slabs.CollectionChanged -= OnSlabsChanged; _slabs.Clear(); }
            }
}

    }

}

/*
 * Nested inside ItemsModel are the rental tariff, warranty/guarantee and subscription models,
 * built for data binding and JSON persistence through Newtonsoft.Json. Each property setter raises
 * PropertyChanged only when the value changes, and also notifies any computed property derived
 * from it, such as the tax-inclusive Wtax views. RentalModel watches its Slabs collection and
 * every slab in it; marking a slab IsDefault clears that flag on the other slabs and copies the
 * slab's values into the model-level fields. The Resolve methods pick a slab for a booked quantity
 * and optional period, then fall back to the default slab and then to the model-level values.
 * WarrantyGuaranteeModel turns durations or fixed expiry dates into end dates and builds a
 * one-line summary for display.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// Container class for all item-related shared models.
    /// </summary>
    public partial class ItemsModel
    {
        /// <summary>
        /// Tiered rental rate per time unit. When the booked quantity falls in a slab's
        /// band, that slab's rate is used; otherwise the slab flagged IsDefault supplies the rate.
        /// </summary>
        public partial class RentalSlab : INotifyPropertyChanged
        {
            /// <summary>
            /// Field defaults for a new slab: period code "D" and a lower unit bound of 1.
            /// </summary>
            private string _period = "D";
            private int _minUnits = 1;

            /// <summary>
            /// Starts as "Fixed"; ShouldSerializeExceedPenaltyMode leaves "Fixed" out of the JSON,
            /// so on reload the field initializer supplies it again.
            /// </summary>
            [DefaultValue("Fixed")]
            public string ExceedPenaltyMode { get => _exceedPenaltyMode; set { if (_exceedPenaltyMode != value) { _exceedPenaltyMode = value; OnPropertyChanged(); } } }
            private string _exceedPenaltyMode = "Fixed";
            /// <summary>
            /// Besides its own notification, this clears the cached tax-inclusive text so that box
            /// is reformatted from the new amount. The typed net text in _exceedPenaltyAmountInput
            /// is not cleared, so what the user typed stays as typed.
            /// </summary>
            [DefaultValue(0d)]
            public double ExceedPenaltyAmount { get => _exceedPenaltyAmount; set { if (_exceedPenaltyAmount != value) { _exceedPenaltyAmount = value;  OnPropertyChanged(); OnPropertyChanged(nameof(ExceedPenaltyAmountWtax)); _exceedPenaltyAmountWtaxInput = null; OnPropertyChanged(nameof(ExceedPenaltyAmountWtaxInput)); } } }
            /// <summary>
            /// Text-box binding: the getter returns the raw typed text if there is any, otherwise
            /// the formatted amount. The setter pushes a value into ExceedPenaltyAmount only when
            /// double.TryParse succeeds with the current culture, so a half-typed "1." or "abc" is
            /// kept as text and the numeric amount stays unchanged.
            /// </summary>
            [JsonIgnore] public string ExceedPenaltyAmountInput { get => _exceedPenaltyAmountInput ?? Fmt(_exceedPenaltyAmount); set { if (_exceedPenaltyAmountInput != value) { _exceedPenaltyAmountInput = value; OnPropertyChanged(); if (double.TryParse(value, out double parsed)) ExceedPenaltyAmount = parsed; } } }
            /// <summary>
            /// Computed on each read from the stored amount and this slab's _taxPercent, so nothing
            /// separate is stored. The setter stores ZendeRixHelper.ReverseCalc's result as the
            /// amount, raises both notifications and drops the cached net text so the other box
            /// reformats.
            /// </summary>
            [JsonIgnore] public double ExceedPenaltyAmountWtax { get => ZendeRixHelper.TaxCalc(_exceedPenaltyAmount, _taxPercent, true); set { double net = ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_exceedPenaltyAmount != net) { _exceedPenaltyAmount = net; OnPropertyChanged(nameof(ExceedPenaltyAmount)); OnPropertyChanged(); _exceedPenaltyAmountInput = null; OnPropertyChanged(nameof(ExceedPenaltyAmountInput)); } } }
            /// <summary>
            /// Same pattern as ExceedPenaltyAmountInput, but parsed text goes through the
            /// ExceedPenaltyAmountWtax setter. That setter clears only the net-side cache, so this
            /// gross text stays as typed.
            /// </summary>
            [JsonIgnore] public string ExceedPenaltyAmountWtaxInput { get => _exceedPenaltyAmountWtaxInput ?? Fmt(ExceedPenaltyAmountWtax); set { if (_exceedPenaltyAmountWtaxInput != value) { _exceedPenaltyAmountWtaxInput = value; OnPropertyChanged(); if (double.TryParse(value, out double parsed)) ExceedPenaltyAmountWtax = parsed; } } }

            /// <summary>
            /// Writes back to _minimumAmount with the same reverse conversion as the penalty. It
            /// invalidates only the net text cache (_minimumAmountInput), leaving the typed gross
            /// text untouched.
            /// </summary>
            [JsonIgnore] public double MinimumAmountWtax { get => ZendeRixHelper.TaxCalc(_minimumAmount, _taxPercent, true); set { double net = ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_minimumAmount != net) { _minimumAmount = net; OnPropertyChanged(nameof(MinimumAmount)); OnPropertyChanged(); _minimumAmountInput = null; OnPropertyChanged(nameof(MinimumAmountInput)); } } }
            /// <summary>
            /// Unparseable text stays cached and shown, and MinimumAmount keeps its old value.
            /// </summary>
            [JsonIgnore] public string MinimumAmountWtaxInput { get => _minimumAmountWtaxInput ?? Fmt(MinimumAmountWtax); set { if (_minimumAmountWtaxInput != value) { _minimumAmountWtaxInput = value; OnPropertyChanged(); if (double.TryParse(value, out double parsed)) MinimumAmountWtax = parsed; } } }

            /// <summary>
            /// IsDefault is written only when true, so a missing property in stored JSON means
            /// false.
            /// </summary>
            public bool ShouldSerializeIsDefault() => _isDefault;

            // Per-slab tax / deposit overrides: only persist when non-zero so the
            // rental-model defaults remain the fallback when a tier hasn't been tuned.
            public bool ShouldSerializeTaxPercent() => _taxPercent != 0;
            public bool ShouldSerializeSecurityDeposit() => _securityDeposit != 0;

            // Per-slab penalty / minimum amount: only persist when non-zero, mirroring the
            // ShouldSerializeTaxPercent / ShouldSerializeSecurityDeposit pattern above.
            public bool ShouldSerializeMinimumAmount() => _minimumAmount != 0;
            /// <summary>
            /// Omitted when empty or "Fixed". Because the initializer supplies "Fixed", a stored
            /// empty mode also comes back as "Fixed" on reload.
            /// </summary>
            public bool ShouldSerializeExceedPenaltyMode() => !string.IsNullOrEmpty(_exceedPenaltyMode) && _exceedPenaltyMode != "Fixed";
            public bool ShouldSerializeExceedPenaltyAmount() => _exceedPenaltyAmount != 0;

            /// <summary>
            /// MemberwiseClone copies every field value as it stands, so reference-typed members
            /// end up shared between the original and the copy.
            /// </summary>
            public RentalSlab ShallowCopy() { return (RentalSlab)this.MemberwiseClone(); }
        } 
        /// <summary>
        /// Rental tariff model: model-level defaults plus a ladder of rate slabs.
        /// Resolution priority: ResolveSlab match → GetDefaultSlab() → model-level default.
        /// </summary>
        public class RentalModel : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            /// <summary>
            /// Stored and notified only. None of the Resolve methods in this class read
            /// DefaultPeriod when matching slabs.
            /// </summary>
            [DefaultValue("D")] public string DefaultPeriod { get => _defaultPeriod; set { if (_defaultPeriod != value) { _defaultPeriod = value; OnPropertyChanged(); } } }
            private string _defaultPeriod = "D";
            /// <summary>
            /// DefaultRateWtax is computed from _defaultRate, so it is notified too and bound gross
            /// views refresh.
            /// </summary>
            [DefaultValue(0d)] public double DefaultRate { get => _defaultRate; set { if (_defaultRate != value) { _defaultRate = value; OnPropertyChanged(); OnPropertyChanged(nameof(DefaultRateWtax)); } } }
            private double _defaultRate;
            /// <summary>
            /// The setter stores ReverseCalc's result in _defaultRate, so the tax-inclusive value
            /// is never stored itself.
            /// </summary>
            [JsonIgnore] public double DefaultRateWtax { get => ZendeRixHelper.TaxCalc(_defaultRate, _taxPercent, true); set { double net = ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_defaultRate != net) { _defaultRate = net; OnPropertyChanged(nameof(DefaultRate)); OnPropertyChanged(); } } }
            /// <summary>
            /// Both gross views depend on _taxPercent, so both are renotified. Changing this later
            /// does not push the new rate into existing slabs; that copy happens only in the Slabs
            /// setter.
            /// </summary>
            [DefaultValue(0d)] public double TaxPercent { get => _taxPercent; set { if (_taxPercent != value) { _taxPercent = value; OnPropertyChanged(); OnPropertyChanged(nameof(DefaultRateWtax)); OnPropertyChanged(nameof(MinimumAmountWtax)); } } }
            private double _taxPercent;

            private double _minimumAmount;
            private double _securityDeposit;
            /// <summary>
            /// When a default slab exists, SyncFromDefaultSlab overwrites this value.
            /// </summary>
            [DefaultValue(0d)] public double MinimumAmount { get => _minimumAmount; set { if (_minimumAmount != value) { _minimumAmount = value; OnPropertyChanged(); OnPropertyChanged(nameof(MinimumAmountWtax)); } } }
            /// <summary>
            /// Mirrors DefaultRateWtax: reading converts _minimumAmount with _taxPercent, and
            /// writing reverse-converts it.
            /// </summary>
            [JsonIgnore] public double MinimumAmountWtax { get => ZendeRixHelper.TaxCalc(_minimumAmount, _taxPercent, true); set { double net = ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_minimumAmount != net) { _minimumAmount = net; OnPropertyChanged(nameof(MinimumAmount)); OnPropertyChanged(); } } }
            [DefaultValue(0d)] public double SecurityDeposit { get => _securityDeposit; set { if (_securityDeposit != value) { _securityDeposit = value; OnPropertyChanged(); } } }

            [DefaultValue("Fixed")] public string ExceedPenaltyMode { get => _exceedPenaltyMode; set { if (_exceedPenaltyMode != value) { _exceedPenaltyMode = value; OnPropertyChanged(); } } }
            /// <summary>
            /// This model-level amount is used by ResolvePenalty only when no slab matches and no
            /// slab is flagged default.
            /// </summary>
            [DefaultValue(0d)] public double ExceedPenaltyAmount { get => _exceedPenaltyAmount; set { if (_exceedPenaltyAmount != value) { _exceedPenaltyAmount = value; OnPropertyChanged(); } } }
            private string _exceedPenaltyMode = "Fixed";
            private double _exceedPenaltyAmount;

            /// <summary>
            /// Stays null until the Slabs getter or setter runs. Code that reads _slabs directly
            /// must handle null.
            /// </summary>
            private ObservableCollection<RentalSlab>? _slabs;
            /// <summary>
            /// Set while OnSlabPropertyChanged clears other slabs' IsDefault flags, so the
            /// notifications raised by those writes are ignored instead of being handled again.
            /// </summary>
            private bool _syncingDefault;

            /// <summary>
            /// Scans every slab on each call, and each ShouldSerialize method below calls it.
            /// </summary>
            private bool HasDefaultSlab() { return _slabs != null && _slabs.Any(s => s.IsDefault); }
            /// <summary>
            /// While a slab is flagged default, the model-level fields only mirror it, so they are
            /// left out of the JSON; SyncFromDefaultSlab rebuilds them after load when the Slabs
            /// setter runs.
            /// </summary>
            public bool ShouldSerializeDefaultRate() => !HasDefaultSlab();
            public bool ShouldSerializeTaxPercent() => !HasDefaultSlab() && _taxPercent != 0;
            public bool ShouldSerializeMinimumAmount() => !HasDefaultSlab() && _minimumAmount != 0;
            public bool ShouldSerializeSecurityDeposit() => !HasDefaultSlab() && _securityDeposit != 0;
            public bool ShouldSerializeExceedPenaltyMode() => !HasDefaultSlab();
            public bool ShouldSerializeExceedPenaltyAmount() => !HasDefaultSlab() && _exceedPenaltyAmount != 0;
            /// <summary>
            /// Replace makes Json.NET build a new collection and assign it through the setter,
            /// instead of adding items to the one returned by the getter. That is what runs the
            /// event wiring and SyncFromDefaultSlab after load.
            /// </summary>
            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
            public ObservableCollection<RentalSlab> Slabs
            {
                get
                {
                    // Lazily creates the collection on first read and hooks CollectionChanged, so
                    // slabs added later get their PropertyChanged handler.
                    if (_slabs == null)
                    {
                        _slabs = new ObservableCollection<RentalSlab>();
                        _slabs.CollectionChanged += OnSlabsChanged;
                    }
                    return _slabs;
                }
                set
                {
                    // Detaches from the outgoing collection and its slabs first, so they no longer
                    // call back into this model.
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
                            // A slab with zero tax takes over the model's tax rate. This runs
                            // before SyncFromDefaultSlab, so a default slab saved without tax
                            // keeps the model's rate. For example, model 18 with a slab at 0 gives
                            // a slab at 18.
                            if (s.TaxPercent == 0 && _taxPercent > 0) s.TaxPercent = _taxPercent;
                            s.PropertyChanged += OnSlabPropertyChanged;
                        }
                        // Copies the default slab's values into the model-level fields; when no
                        // slab is flagged, the model keeps its current values.
                        SyncFromDefaultSlab();
                    }
                    // Raised even when value is null, so bindings see the collection being
                    // removed.
                    OnPropertyChanged(nameof(Slabs));
                }
            }
            /// <summary>
            /// An empty or never-created collection is left out of the JSON.
            /// </summary>
            public bool ShouldSerializeSlabs() { return _slabs != null && _slabs.Any(); }
            /// <summary>
            /// Keeps per-slab subscriptions in step with adds, removes and replaces. A Reset from
            /// Clear() carries no OldItems, which is why Dispose detaches slabs itself before
            /// clearing.
            /// </summary>
            private void OnSlabsChanged(object? sender, NotifyCollectionChangedEventArgs e)
            {
                if (e.OldItems != null) foreach (RentalSlab s in e.OldItems) s.PropertyChanged -= OnSlabPropertyChanged;
                if (e.NewItems != null) foreach (RentalSlab s in e.NewItems) s.PropertyChanged += OnSlabPropertyChanged;
            }
            /// <summary>
            /// Only a slab turning IsDefault on triggers work. Other edits, even to the default
            /// slab's rate or tax, are not copied into the model-level fields by this handler.
            /// </summary>
            private void OnSlabPropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                if (_syncingDefault) return;
                if (e.PropertyName == nameof(RentalSlab.IsDefault) && sender is RentalSlab changed && changed.IsDefault)
                {
                    _syncingDefault = true;
                    try
                    {
                        // Leaves the slab that just turned default as the only one flagged; each
                        // cleared slab raises IsDefault=false, which the guard above ignores.
                        if (_slabs != null) foreach (RentalSlab s in _slabs) { if (!ReferenceEquals(s, changed) && s.IsDefault) s.IsDefault = false; }
                        // Runs inside the guard, and the finally block resets the flag even if a
                        // setter throws.
                        SyncFromDefaultSlab();
                    }
                    finally { _syncingDefault = false; }
                }
            }
            private void SyncFromDefaultSlab()
            {
                RentalSlab? def = GetDefaultSlab();
                if (def == null) return;
                // Goes through the public setters, so each changed field raises its notifications.
                // A null penalty mode on the slab becomes "Fixed".
                DefaultRate = def.RatePerUnit; TaxPercent = def.TaxPercent; SecurityDeposit = def.SecurityDeposit; MinimumAmount = def.MinimumAmount; ExceedPenaltyMode = def.ExceedPenaltyMode ?? "Fixed"; ExceedPenaltyAmount = def.ExceedPenaltyAmount;
            }
            /// <summary>
            /// The first flagged slab in collection order, or null when there are no slabs or none
            /// is flagged.
            /// </summary>
            public RentalSlab? GetDefaultSlab() { return _slabs?.FirstOrDefault(s => s.IsDefault); }
            // Resolve the rate to apply for a given booked quantity using the Slabs
            // ladder. Returns the first slab whose [MinUnits, MaxUnits] band contains
            // the booked quantity (MaxUnits 0 = open-ended), otherwise falls back to:
            // (a) the slab flagged IsDefault, (b) the model-level DefaultRate.
            public double ResolveRate(int units) { return ResolveRate(units, null); }
            /// <summary>
            /// For example, with slabs [D, 1-6 units, rate 100] and [W, 1-0 open-ended, rate 80],
            /// units 3 with period "W" gives 80, and period "M" gives 100 from the period-free
            /// pass. With units 0 neither band matches, so the default slab's rate is used, or
            /// DefaultRate if no slab is flagged.
            /// </summary>
            public double ResolveRate(int units, string? period)
            {
                RentalSlab? slab = ResolveSlab(units, period);
                if (slab != null) return slab.RatePerUnit;
                RentalSlab? def = GetDefaultSlab();
                return def?.RatePerUnit ?? DefaultRate;
            }
            public RentalSlab? ResolveSlab(int units, string? period)
            {
                // No slabs means no match, and every caller then falls back to the default slab or
                // the model.
                if (_slabs == null || _slabs.Count == 0) return null;
                // First pass: the slab must match the period case-insensitively and its unit band
                // must contain units. A null or empty period skips this pass.
                if (!string.IsNullOrEmpty(period))
                {
                    RentalSlab? periodMatch = _slabs.FirstOrDefault(s => string.Equals(s.Period, period, StringComparison.OrdinalIgnoreCase) && s.MinUnits <= units && (s.MaxUnits == 0 || s.MaxUnits >= units));
                    if (periodMatch != null) return periodMatch;
                }
                // Second pass ignores Period, so a slab from another period can still win on units
                // alone. The first slab in collection order wins when bands overlap.
                return _slabs.FirstOrDefault(s => s.MinUnits <= units && (s.MaxUnits == 0 || s.MaxUnits >= units));
            }
            // Resolve the effective tax percentage for a booked quantity. Slab-level
            // TaxPercent wins (higher tiers can be taxed at a different rate); falls back
            // to the per-slab IsDefault tax, then to the model-level TaxPercent.
            public double ResolveTaxPercent(int units, string period)
            {
                RentalSlab? slab = ResolveSlab(units, period);
                // A matched slab's own tax is returned even when it is 0; the fallback applies
                // only when no slab matches.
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
                // As with tax, a matched slab with MinimumAmount 0 returns 0 and does not fall
                // back to the default slab or the model.
                if (slab != null) return slab.MinimumAmount;
                RentalSlab? def = GetDefaultSlab();
                return def?.MinimumAmount ?? MinimumAmount;
            }
            // Resolve the effective security deposit for a booked quantity. Same
            // fallback ladder as ResolveTaxPercent: slab -> default slab -> model.
            public double ResolveSecurityDeposit(int units, string period)
            {
                RentalSlab? slab = ResolveSlab(units, period);
                // The first match over period and units decides the result here, the same way as
                // in the other Resolve methods.
                if (slab != null) return slab.SecurityDeposit;
                RentalSlab? def = GetDefaultSlab();
                return def?.SecurityDeposit ?? SecurityDeposit;
            }
            // Resolve penalty parameters from the same rate slab used for quantity/rate.
            // Item-level penalty fields are fallback only.
            public (string Mode, double Amount) ResolvePenalty(int units, string period)
            {
                RentalSlab? slab = ResolveSlab(units, period);
                // An empty or null mode on the chosen source is reported as "Fixed", so callers
                // always receive a non-empty mode with its amount.
                if (slab != null) return (string.IsNullOrEmpty(slab.ExceedPenaltyMode) ? "Fixed" : slab.ExceedPenaltyMode, slab.ExceedPenaltyAmount);
                RentalSlab? def = GetDefaultSlab();
                if (def != null) return (string.IsNullOrEmpty(def.ExceedPenaltyMode) ? "Fixed" : def.ExceedPenaltyMode, def.ExceedPenaltyAmount);
                return (string.IsNullOrEmpty(ExceedPenaltyMode) ? "Fixed" : ExceedPenaltyMode, ExceedPenaltyAmount);
            }
            public void Dispose()
            {
                // Per-slab handlers are removed before Clear(), since the Reset it raises lists no
                // old items for OnSlabsChanged to detach.
                if (_slabs != null) { foreach (RentalSlab s in _slabs) s.PropertyChanged -= OnSlabPropertyChanged; _slabs.CollectionChanged -= OnSlabsChanged; _slabs.Clear(); }
            }
        }

        /// <summary>
        /// Warranty / guarantee terms for an item, with end-date resolution and a one-line summary.
        /// </summary>
        public class WarrantyGuaranteeModel : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// Backing fields. Durations are counts in the unit named by the period codes "D", "W",
            /// "M" or "Y", and the expiry dates are used only when the matching duration is 0 or
            /// less.
            /// </summary>
            private bool _enabled;
            private int _warrantyDuration;
            private int _guaranteeDuration;
            private DateTime? _warrantyExpiry;
            private DateTime? _guaranteeExpiry;
            /// <summary>
            /// Both parts count by default; turning one off hides it from end dates,
            /// HasMeaningfulContent and the summary.
            /// </summary>
            private bool _includeWarranty = true;
            private bool _includeGuarantee = true;
            private string _warrantyPeriod = "M";
            private string _guaranteePeriod = "M";
            private string _provider = string.Empty;
            private string _contact = string.Empty;
            private string _terms = string.Empty;
            private string _coverageNotes = string.Empty;
            private string _reportRemark = string.Empty;

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            /// <summary>
            /// HasData and Summary are computed from every other property, so each setter calls
            /// this before raising its own notification.
            /// </summary>
            private void NotifySummary() { OnPropertyChanged(nameof(HasData)); OnPropertyChanged(nameof(Summary)); }

            [DefaultValue(false)] public bool Enabled { get => _enabled; set { if (_enabled != value) { _enabled = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(true)] public bool IncludeWarranty { get => _includeWarranty; set { if (_includeWarranty != value) { _includeWarranty = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(true)] public bool IncludeGuarantee { get => _includeGuarantee; set { if (_includeGuarantee != value) { _includeGuarantee = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(0)] public int WarrantyDuration { get => _warrantyDuration; set { if (_warrantyDuration != value) { _warrantyDuration = value; NotifySummary(); OnPropertyChanged(); } } }
            /// <summary>
            /// Null is stored as "M". The codes are not checked, so an unknown code is kept and
            /// later treated as months.
            /// </summary>
            [DefaultValue("M")] public string WarrantyPeriod { get => _warrantyPeriod; set { if (_warrantyPeriod != value) { _warrantyPeriod = value ?? "M"; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(0)] public int GuaranteeDuration { get => _guaranteeDuration; set { if (_guaranteeDuration != value) { _guaranteeDuration = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("M")] public string GuaranteePeriod { get => _guaranteePeriod; set { if (_guaranteePeriod != value) { _guaranteePeriod = value ?? "M"; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(null)] public DateTime? WarrantyExpiry { get => _warrantyExpiry; set { if (_warrantyExpiry != value) { _warrantyExpiry = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(null)] public DateTime? GuaranteeExpiry { get => _guaranteeExpiry; set { if (_guaranteeExpiry != value) { _guaranteeExpiry = value; NotifySummary(); OnPropertyChanged(); } } }
            /// <summary>
            /// Null is stored as an empty string, so the string getters never return null.
            /// </summary>
            [DefaultValue("")] public string Provider { get => _provider; set { if (_provider != value) { _provider = value ?? string.Empty; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("")] public string Contact { get => _contact; set { if (_contact != value) { _contact = value ?? string.Empty; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("")] public string Terms { get => _terms; set { if (_terms != value) { _terms = value ?? string.Empty; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("")] public string CoverageNotes { get => _coverageNotes; set { if (_coverageNotes != value) { _coverageNotes = value ?? string.Empty; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("")] public string ReportRemark { get => _reportRemark; set { if (_reportRemark != value) { _reportRemark = value ?? string.Empty; NotifySummary(); OnPropertyChanged(); } } }
            /// <summary>
            /// A blank remark is left out of the JSON.
            /// </summary>
            public bool ShouldSerializeReportRemark() => !string.IsNullOrWhiteSpace(_reportRemark);

            /// <summary>
            /// Requires Enabled, while IsValidForSave below ignores it and checks content only.
            /// </summary>
            [JsonIgnore] public bool HasData => Enabled && HasMeaningfulContent();
            [JsonIgnore] public string Summary => BuildSummary();

            public bool ShouldSerialize() => Enabled && HasMeaningfulContent();
            public bool IsValidForSave() => HasMeaningfulContent();

            /// <summary>
            /// Returns null when the model is disabled or warranty is excluded. A positive duration
            /// wins over WarrantyExpiry, and the anchor's time of day is dropped first.
            /// </summary>
            public DateTime? ResolveWarrantyEndDate(DateTime anchor)
            {
                if (!Enabled || !IncludeWarranty) return null;
                // For example, 2 with "W" adds 14 days to the anchor date. AddMonths clamps to
                // month end, so an anchor on the 31st plus 1 "M" lands on the last day of a
                // shorter month.
                if (WarrantyDuration > 0) return AddPeriod(anchor.Date, WarrantyDuration, WarrantyPeriod);
                return WarrantyExpiry?.Date;
            }
            public DateTime? ResolveGuaranteeEndDate(DateTime anchor)
            {
                if (!Enabled || !IncludeGuarantee) return null;
                if (GuaranteeDuration > 0) return AddPeriod(anchor.Date, GuaranteeDuration, GuaranteePeriod);
                // Same order of rules as the warranty date: exclusion or disabled gives null, then
                // a positive duration, then the stored expiry with its time dropped.
                return GuaranteeExpiry?.Date;
            }
            private static DateTime AddPeriod(DateTime anchor, int duration, string periodCode)
            {
                switch (periodCode)
                {
                    case "D": return anchor.AddDays(duration);
                    case "W": return anchor.AddDays(duration * 7);
                    case "M": return anchor.AddMonths(duration);
                    case "Y": return anchor.AddYears(duration);
                    // Any code other than D, W, M or Y is treated as months.
                    default: return anchor.AddMonths(duration);
                }
            }
            /// <summary>
            /// Ignores Enabled and ReportRemark. Contact and CoverageNotes make the model count as
            /// filled in, even though BuildSummary never shows them.
            /// </summary>
            private bool HasMeaningfulContent()
            {
                if (IncludeWarranty && (WarrantyDuration > 0 || WarrantyExpiry.HasValue)) return true;
                if (IncludeGuarantee && (GuaranteeDuration > 0 || GuaranteeExpiry.HasValue)) return true;
                return !string.IsNullOrWhiteSpace(Terms) || !string.IsNullOrWhiteSpace(Provider) || !string.IsNullOrWhiteSpace(Contact) || !string.IsNullOrWhiteSpace(CoverageNotes);
            }
            private static string FormatPeriod(int duration, string periodCode)
            {
                // A duration of 0 or less yields an empty string, but its callers only pass
                // positive durations.
                if (duration <= 0) return string.Empty;
                string unit;
                switch (periodCode)
                {
                    case "D": unit = duration == 1 ? "day" : "days"; break;
                    case "W": unit = duration == 1 ? "week" : "weeks"; break;
                    case "M": unit = duration == 1 ? "month" : "months"; break;
                    case "Y": unit = duration == 1 ? "year" : "years"; break;
                    // An unknown code always gives the plural "months", even for a duration of 1.
                    default: unit = "months"; break;
                }
                return $"{duration} {unit}";
            }
            private string BuildSummary()
            {
                // Disabled or empty models give an empty string. A model whose only content is
                // Contact or CoverageNotes passes this check but still ends up with an empty
                // summary.
                if (!Enabled || !HasMeaningfulContent()) return string.Empty;
                List<string> parts = new List<string>();
                if (IncludeWarranty)
                {
                    // Duration beats the expiry date, matching ResolveWarrantyEndDate. The expiry
                    // is printed with the current culture's month abbreviation.
                    if (WarrantyDuration > 0) parts.Add("Warranty: " + FormatPeriod(WarrantyDuration, WarrantyPeriod));
                    else if (WarrantyExpiry.HasValue) parts.Add("Warranty until " + WarrantyExpiry.Value.ToString("dd-MMM-yyyy"));
                }
                if (IncludeGuarantee)
                {
                    if (GuaranteeDuration > 0) parts.Add("Guarantee: " + FormatPeriod(GuaranteeDuration, GuaranteePeriod));
                    else if (GuaranteeExpiry.HasValue) parts.Add("Guarantee until " + GuaranteeExpiry.Value.ToString("dd-MMM-yyyy"));
                }
                if (!string.IsNullOrWhiteSpace(Provider)) parts.Add("Provider: " + Provider.Trim());
                if (!string.IsNullOrWhiteSpace(Terms))
                {
                    string terms = Terms.Trim();
                    // Trimmed terms over 80 characters are cut to 80 and followed by an ellipsis,
                    // keeping the summary to one short line.
                    if (terms.Length > 80) terms = terms.Substring(0, 80) + "…";
                    parts.Add(terms);
                }
                // For example, a 2-year warranty plus a provider gives "Warranty: 2 years ·
                // Provider: …" with the trimmed provider name.
                return string.Join(" · ", parts);
            }
            /// <summary>
            /// MemberwiseClone copies every field, including the PropertyChanged delegate, so
            /// handlers attached to this instance are also attached to the copy.
            /// </summary>
            public WarrantyGuaranteeModel DeepCopy() { return (WarrantyGuaranteeModel)this.MemberwiseClone(); }
            /// <summary>
            /// Assigns through the setters, so each changed value raises its notifications. A null
            /// argument throws a NullReferenceException.
            /// </summary>
            public void CopyFrom(WarrantyGuaranteeModel other)
            {
                Enabled = other.Enabled; IncludeWarranty = other.IncludeWarranty; IncludeGuarantee = other.IncludeGuarantee;
                WarrantyDuration = other.WarrantyDuration; WarrantyPeriod = other.WarrantyPeriod;
                GuaranteeDuration = other.GuaranteeDuration; GuaranteePeriod = other.GuaranteePeriod;
                WarrantyExpiry = other.WarrantyExpiry; GuaranteeExpiry = other.GuaranteeExpiry;
                Provider = other.Provider; Contact = other.Contact; Terms = other.Terms; CoverageNotes = other.CoverageNotes; ReportRemark = other.ReportRemark;
            }
            /// <summary>
            /// Resets every property to its field-initializer value through the setters, so bound
            /// views see the cleared state.
            /// </summary>
            public void Dispose()
            {
                Enabled = false; IncludeWarranty = true; IncludeGuarantee = true;
                WarrantyDuration = 0; WarrantyPeriod = "M";
                GuaranteeDuration = 0; GuaranteePeriod = "M";
                WarrantyExpiry = null; GuaranteeExpiry = null;
                Provider = string.Empty; Contact = string.Empty; Terms = string.Empty; CoverageNotes = string.Empty; ReportRemark = string.Empty;
            }
        }

        /// <summary>
        /// Subscription model with booking slots.
        /// </summary>
        public partial class SubScriptionModel : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// Backs Val, and the setter below raises notification only on change.
            /// </summary>
            private int _val;

            private ObservableCollection<BookingSlot> _slots;

            private ObservableCollection<string> _det;

            /// <summary>
            /// Json.NET compares against this default, so it can leave 0 out of the JSON when the
            /// serializer's default-value handling is set to ignore defaults.
            /// </summary>
            [System.ComponentModel.DefaultValue(0)]
            public int Val { get => _val; set { if (_val != value) { _val = value; OnPropertyChanged(); } } }

        }
    }
}

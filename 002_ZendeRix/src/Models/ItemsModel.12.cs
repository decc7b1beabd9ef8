/*
 * Nested model classes for item data: a rental rate card with unit-range slabs, warranty and
 * guarantee cover, subscription bookings, and a set of stored numeric values. RentalModel keeps a
 * slab collection, keeps at most one slab flagged default when flags change, copies that slab into
 * its scalar rate, tax, deposit, minimum and penalty properties, and resolves each of them for a
 * unit count and period through one fallback chain. WarrantyGuaranteeModel turns its fields into
 * an end date per tier and a one-line summary. Every class raises PropertyChanged from guarded
 * setters and resets or unhooks state in Dispose. Methods named ShouldSerialize plus a property
 * name follow the Newtonsoft.Json convention for leaving empty values out of the JSON.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using static ZendeRix.Models.POSTreeGridModel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using RestSharp;
using System.Collections.Specialized;
using ZendeRix.Models;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {

        /// <summary>
        /// Rental rate card for a Rental-type item.
        /// Rate is per unit per day/week/month as chosen in the booking flow.
        /// </summary>
        public partial class RentalModel : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// Initial values of these fields; "Fixed" is also the mode that SyncFromDefaultSlab
            /// and ResolvePenalty substitute whenever a mode is null or empty.
            /// </summary>
            private string _defaultPeriod = "D";
            private string _exceedPenaltyMode = "Fixed";

            // ── Multi-period slabs ────────────────────────────────────────────
            // Optional list of period×unit combinations, each with its own rate.
            // When non-empty, this is the ONLY rate source — CheckRental / the
            // booking flow must resolve rate through ResolveRate() / ResolveSlab().
            // When null or empty, callers fall back to DefaultRate (legacy path).
            public ObservableCollection<RentalSlab> Slabs
            {
                // The getter creates the collection on first read and subscribes to it at once, so
                // callers never see null and slabs added later through Add are wired by
                // OnSlabsChanged.
                get
                {
                    if (_slabs == null)
                    {
                        _slabs = new ObservableCollection<RentalSlab>();
                        _slabs.CollectionChanged += OnSlabsChanged;
                    }
                    return _slabs;
                }
                // Assigning a new collection unhooks the old one and its slabs first, so edits to
                // discarded slabs no longer reach this model. Items already inside the new
                // collection raise no CollectionChanged, hence the explicit loop that wires each
                // one. Assigning null is allowed; the next read of Slabs then creates a fresh
                // empty collection.
                set
                {
                    // Unhook old collection first
                    if (_slabs != null)
                    {
                        _slabs.CollectionChanged -= OnSlabsChanged;
                        foreach (var s in _slabs)
                            s.PropertyChanged -= OnSlabPropertyChanged;
                    }

                    _slabs = value;

                    if (_slabs != null)
                    {
                        _slabs.CollectionChanged += OnSlabsChanged;
                        // Tax inheritance runs before the sync below, so a default slab with tax 0
                        // first takes the card's tax, say 18, and the sync then copies 18 back
                        // instead of setting TaxPercent to 0. A slab with its own tax, say 5,
                        // keeps it. The handler is attached only after this write, so it does not
                        // see it.
                        foreach (var s in _slabs)
                        {
                            // Inherit global TaxPercent onto any slab whose own tax is unset (0)
                            if (s.TaxPercent == 0 && _taxPercent > 0)
                                s.TaxPercent = _taxPercent;

                            s.PropertyChanged += OnSlabPropertyChanged;
                        }
                        // Initial sync: make sure the legacy aliases reflect
                        // the default slab the moment Slabs is assigned.
                        SyncFromDefaultSlab();
                    }

                    // Raised on every assignment, including null and the same collection again.
                    OnPropertyChanged(nameof(Slabs));
                }
            }

            // Properly skip serialisation when collection is empty.
            public bool ShouldSerializeSlabs() =>
                _slabs != null && _slabs.Any();

            // Wire/unwire property-change events on slabs as they are added/removed.
            private void OnSlabsChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                // A removed slab stops notifying this model and an added one starts; a Replace
                // action fills both lists and is handled by the two branches in turn. A Reset
                // raised by Clear carries no OldItems, which is why Dispose unhooks each slab
                // itself before clearing.
                if (e.OldItems != null)
                    foreach (RentalSlab s in e.OldItems)
                        s.PropertyChanged -= OnSlabPropertyChanged;
                if (e.NewItems != null)
                    foreach (RentalSlab s in e.NewItems)
                        s.PropertyChanged += OnSlabPropertyChanged;
            }

            /// <summary>
            /// Keeps a single default: when one slab's IsDefault turns true, every other flagged
            /// slab is cleared and the scalar mirrors are refreshed. Example: A is default, B is
            /// then flagged, A becomes false and DefaultRate and the other mirrors take B's values.
            /// Turning a flag off does nothing else, so the mirrors keep the last default's values.
            /// </summary>
            private void OnSlabPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // When the default-slab flag changes, re-derive the legacy mirrors.
                if (_syncingDefault) return;
                if (e.PropertyName == nameof(RentalSlab.IsDefault))
                {
                    // Only one slab may carry IsDefault == true at a time.
                    if (sender is RentalSlab changed && changed.IsDefault)
                    {
                        // Clearing the other flags raises IsDefault changes that re-enter this
                        // handler; the flag makes those calls return at once, and finally resets
                        // it even if a setter throws.
                        _syncingDefault = true;
                        try
                        {
                            if (_slabs != null)
                                foreach (var s in _slabs)
                                    if (!ReferenceEquals(s, changed) && s.IsDefault)
                                        s.IsDefault = false;
                            SyncFromDefaultSlab();
                        }
                        finally { _syncingDefault = false; }
                    }
                }
            }

            /// <summary>
            /// Mirror the default slab's rate / tax / deposit / etc. into the
            /// legacy scalars. Called when Slabs is assigned or the default flag
            /// changes so DefaultRate etc. stay consistent for existing call-sites.
            /// </summary>
            private void SyncFromDefaultSlab()
            {
                // GetDefaultSlab takes the first flagged slab, so if an assigned collection
                // already has two flags set, the earlier one is mirrored; the single-default rule
                // is applied only when a flag changes. With no flagged slab the mirrors keep their
                // values rather than being zeroed.
                var def = GetDefaultSlab();
                if (def == null) return;

                DefaultRate = def.RatePerUnit;
                TaxPercent = def.TaxPercent;
                SecurityDeposit = def.SecurityDeposit;
                MinimumAmount = def.MinimumAmount;
                ExceedPenaltyMode = def.ExceedPenaltyMode ?? "Fixed";
                ExceedPenaltyAmount = def.ExceedPenaltyAmount;
            }

            /// <summary>
            /// The slab flagged as default, or null when none is flagged.
            /// </summary>
            public RentalSlab? GetDefaultSlab()
                => _slabs?.FirstOrDefault(s => s.IsDefault);

            /// <summary>
            /// Resolve the rate to use for a given unit count using slab logic.
            /// If Slabs is empty, falls back to DefaultRate.
            /// The caller's selected period is ignored — slabs carry their own period.
            /// </summary>
            public double ResolveRate(int units)
                => ResolveRate(units, null);

            /// <summary>
            /// Overload that factors in the caller's booking <paramref name="period"/>.
            /// The slab matching the chosen period (Day / Week / Month) is selected
            /// first, with a fallback to any slab that covers the unit count regardless
            /// of period, then the default slab, and finally DefaultRate.
            /// ResolveRate(int) delegates here with null.
            /// </summary>
            public double ResolveRate(int units, string? period)
            {
                // Fallback chain: the slab ResolveSlab finds, then the default slab even when its
                // unit range does not cover units, then DefaultRate. The tax, minimum, deposit and
                // penalty resolvers below repeat the same chain. ResolveRate(int) arrives here
                // with a null period, which skips the period match.
                var slab = ResolveSlab(units, period);
                if (slab != null) return slab.RatePerUnit;
                return GetDefaultSlab()?.RatePerUnit ?? DefaultRate;
            }

            // ── New-style resolution methods ──────────────────────────────────
            // CheckRental passes the caller's booking period so the matching slab
            // is chosen first.  Old callers that pass null still work.
            public RentalSlab? ResolveSlab(int units, string? period)
            {
                // A null or empty slab list yields null, which sends every resolver to its
                // fallback.
                if (_slabs == null || _slabs.Count == 0) return null;

                // Priority 1 — slab with a matching period whose range covers units
                if (!string.IsNullOrEmpty(period))
                {
                    // Period comparison ignores case and MaxUnits 0 means no upper bound. The
                    // earliest matching slab in collection order wins, so overlapping ranges
                    // resolve by position. Example: slabs Day 1-6 at 100 and Week 1-0 at 500;
                    // units 3 with "W" picks Week at 500; units 10 with "D" finds no Day slab
                    // covering 10, and the period-agnostic pass below returns Week at 500 despite
                    // the period.
                    var byPeriod = _slabs.FirstOrDefault(s =>
                        string.Equals(s.Period, period, StringComparison.OrdinalIgnoreCase) &&
                        s.MinUnits <= units &&
                        (s.MaxUnits == 0 || s.MaxUnits >= units));
                    if (byPeriod != null) return byPeriod;
                }

                // Priority 2 — any slab whose range covers units (period-agnostic fallback)
                return _slabs.FirstOrDefault(s =>
                    s.MinUnits <= units &&
                    (s.MaxUnits == 0 || s.MaxUnits >= units));
            }

            /// <summary>
            /// Same order as ResolveRate: covering slab, then default slab, then the TaxPercent
            /// scalar.
            /// </summary>
            public double ResolveTaxPercent(int units, string? period)
            {
                var slab = ResolveSlab(units, period);
                if (slab != null) return slab.TaxPercent;
                return GetDefaultSlab()?.TaxPercent ?? TaxPercent;
            }

            /// <summary>
            /// Same chain, ending at the MinimumAmount scalar.
            /// </summary>
            public double ResolveMinimumAmount(int units, string? period)
            {
                var slab = ResolveSlab(units, period);
                if (slab != null) return slab.MinimumAmount;
                return GetDefaultSlab()?.MinimumAmount ?? MinimumAmount;
            }

            /// <summary>
            /// Same chain, ending at the SecurityDeposit scalar.
            /// </summary>
            public double ResolveSecurityDeposit(int units, string? period)
            {
                var slab = ResolveSlab(units, period);
                if (slab != null) return slab.SecurityDeposit;
                return GetDefaultSlab()?.SecurityDeposit ?? SecurityDeposit;
            }

            /// <summary>
            /// Each level swaps a null or empty mode for "Fixed" but keeps that level's amount, so
            /// the returned mode is never empty. The scalar pair is used only when no slab covers
            /// units and none is flagged default.
            /// </summary>
            public (string Mode, double Amount) ResolvePenalty(int units, string? period)
            {
                var slab = ResolveSlab(units, period);
                if (slab != null)
                    return (string.IsNullOrEmpty(slab.ExceedPenaltyMode) ? "Fixed" : slab.ExceedPenaltyMode,
                            slab.ExceedPenaltyAmount);
                var def = GetDefaultSlab();
                if (def != null)
                    return (string.IsNullOrEmpty(def.ExceedPenaltyMode) ? "Fixed" : def.ExceedPenaltyMode,
                            def.ExceedPenaltyAmount);
                // Legacy fallback
                return (string.IsNullOrEmpty(ExceedPenaltyMode) ? "Fixed" : ExceedPenaltyMode, ExceedPenaltyAmount);
            }

            /// <summary>
            /// Handlers are removed before Clear, so the Reset from Clear neither reaches
            /// OnSlabsChanged nor leaves any slab subscribed. The collection emptied is the very
            /// object given to the Slabs setter, so any other holder of it sees it empty as well;
            /// _slabs itself stays non-null.
            /// </summary>
            public void Dispose()
            {
                if (_slabs != null)
                {
                    foreach (var s in _slabs)
                        s.PropertyChanged -= OnSlabPropertyChanged;
                    _slabs.CollectionChanged -= OnSlabsChanged;
                    _slabs.Clear();
                }
            }
        }

        /// <summary>
        /// Optional extended warranty / guarantee cover metadata for an item,
        /// serialised as a single JSON blob.
        /// </summary>
        public class WarrantyGuaranteeModel : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// Raised by every setter for its own property and, through NotifySummary, for HasData
            /// and Summary.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            /// <summary>
            /// HasData and Summary are computed and have no setters, so each editable setter calls
            /// this to tell bindings that both may have changed.
            /// </summary>
            private void NotifySummary()
            {
                OnPropertyChanged(nameof(HasData));
                OnPropertyChanged(nameof(Summary));
            }

            // ── One of Duration+Period OR Expiry per tier ─────────────────
            // The user picks ONE of: enter a duration (e.g. "12 months") OR pick
            // a specific expiry date. The non-relevant side is left null/zero so
            // the stored JSON stays compact.
            private bool _enabled;
            /// <summary>
            /// Setters here share one pattern: return when the value is unchanged, store it, notify
            /// the derived values, then the property itself. The DefaultValue attribute repeats the
            /// field's initial value.
            /// </summary>
            [DefaultValue(false)]
            public bool Enabled
            {
                get { return this._enabled; }
                set
                {
                    if (this._enabled == value) return;
                    this._enabled = value;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Both tiers start included, so once enabled, a model counts a warranty or guarantee
            /// as soon as a duration or expiry is entered.
            /// </summary>
            private bool _includeWarranty = true;
            [DefaultValue(true)]
            public bool IncludeWarranty
            {
                get { return this._includeWarranty; }
                set
                {
                    if (this._includeWarranty == value) return;
                    this._includeWarranty = value;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            private bool _includeGuarantee = true;
            [DefaultValue(true)]
            public bool IncludeGuarantee
            {
                get { return this._includeGuarantee; }
                set
                {
                    if (this._includeGuarantee == value) return;
                    this._includeGuarantee = value;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            private int _warrantyDuration;
            [DefaultValue(0)]
            public int WarrantyDuration
            {
                get { return this._warrantyDuration; }
                set
                {
                    if (this._warrantyDuration == value) return;
                    this._warrantyDuration = value;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            private string _warrantyPeriod = "M";
            [DefaultValue("M")]
            public string WarrantyPeriod
            {
                get { return this._warrantyPeriod; }
                set
                {
                    if (this._warrantyPeriod == value) return;
                    // The unchanged check compares the incoming value before null is replaced by
                    // "M", so assigning null while the period is "M" still stores "M" and raises
                    // the notifications. Codes are later matched case-sensitively, so "w" or "d"
                    // would be treated as months.
                    this._warrantyPeriod = value ?? "M";
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            private int _guaranteeDuration;
            [DefaultValue(0)]
            public int GuaranteeDuration
            {
                get { return this._guaranteeDuration; }
                set
                {
                    if (this._guaranteeDuration == value) return;
                    this._guaranteeDuration = value;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            private string _guaranteePeriod = "M";
            [DefaultValue("M")]
            public string GuaranteePeriod
            {
                get { return this._guaranteePeriod; }
                set
                {
                    if (this._guaranteePeriod == value) return;
                    this._guaranteePeriod = value ?? "M";
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// An expiry is used only while the matching duration is 0; a positive duration hides
            /// it both in end-date resolution and in the summary.
            /// </summary>
            private DateTime? _warrantyExpiry;
            [DefaultValue(null)]
            public DateTime? WarrantyExpiry
            {
                get { return this._warrantyExpiry; }
                set
                {
                    if (this._warrantyExpiry == value) return;
                    this._warrantyExpiry = value;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            private DateTime? _guaranteeExpiry;
            [DefaultValue(null)]
            public DateTime? GuaranteeExpiry
            {
                get { return this._guaranteeExpiry; }
                set
                {
                    if (this._guaranteeExpiry == value) return;
                    this._guaranteeExpiry = value;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            // ── Meta ──────────────────────────────────────────────────────
            private string _provider = string.Empty;
            [DefaultValue("")]
            public string Provider
            {
                get { return this._provider; }
                set
                {
                    if (this._provider == value) return;
                    // Null is stored as an empty string, so this and the other text properties
                    // always read back non-null.
                    this._provider = value ?? string.Empty;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            private string _contact = string.Empty;
            [DefaultValue("")]
            public string Contact
            {
                get { return this._contact; }
                set
                {
                    if (this._contact == value) return;
                    this._contact = value ?? string.Empty;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            private string _terms = string.Empty;
            [DefaultValue("")]
            public string Terms
            {
                get { return this._terms; }
                set
                {
                    if (this._terms == value) return;
                    this._terms = value ?? string.Empty;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            private string _coverageNotes = string.Empty;
            [DefaultValue("")]
            public string CoverageNotes
            {
                get { return this._coverageNotes; }
                set
                {
                    if (this._coverageNotes == value) return;
                    this._coverageNotes = value ?? string.Empty;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// ReportRemark is not counted by HasMeaningfulContent, so a model holding only a
            /// remark is treated as empty by HasData, ShouldSerialize and IsValidForSave.
            /// </summary>
            private string _reportRemark = string.Empty;
            [DefaultValue("")]
            public string ReportRemark
            {
                get { return this._reportRemark; }
                set
                {
                    if (this._reportRemark == value) return;
                    this._reportRemark = value ?? string.Empty;
                    NotifySummary();
                    OnPropertyChanged();
                }
            }

            /// <summary>Skip serialising an empty remark.</summary>
            public bool ShouldSerializeReportRemark() => !string.IsNullOrWhiteSpace(_reportRemark);

            // ── Computed (read-only) ─────────────────────────────────────

            /// <summary>True when the editor has been enabled AND at least one tier carries a value.</summary>
            [JsonIgnore]
            public bool HasData => Enabled && HasMeaningfulContent();

            /// <summary>
            /// Short human-readable summary powered by either the duration or the expiry.
            ///
            /// Formats example:
            ///   "Warranty: 12 months · Guarantee: 6 months · Provider: ACME"
            /// </summary>
            [JsonIgnore]
            public string Summary => BuildSummary();

            /// <summary>
            /// Suppress serialisation when there is nothing meaningful to store —
            /// keeps the blob tiny for the 99 % of items that don't need this metadata.
            /// </summary>
            public bool ShouldSerialize()
            {
                // Same test as HasData. IsValidForSave differs by ignoring Enabled: a disabled
                // model with a 12-month warranty gives false here but true there.
                return Enabled && HasMeaningfulContent();
            }

            /// <summary>
            /// Returns true when the model contains at least one meaningful value —
            /// used to decide whether to persist the blob or simply clear it.
            /// </summary>
            public bool IsValidForSave()
                => HasMeaningfulContent();

            /// <summary>
            /// Resolve the cover-end date for the warranty tier — either the anchor
            /// date + duration in the chosen period, or the explicit expiry the user
            /// picked. Returns null when the tier is disabled or has no useful anchor.
            /// </summary>
            public DateTime? ResolveWarrantyEndDate(DateTime anchor)
            {
                // The result starts from the anchor's date part, dropping any time of day, and a
                // positive duration wins over the explicit expiry, which is returned date-only
                // when used. Example: duration 2 with period "W" gives the anchor date plus 14
                // days.
                if (!Enabled || !IncludeWarranty) return null;
                if (WarrantyDuration > 0)
                    return AddPeriod(anchor.Date, WarrantyDuration, WarrantyPeriod);
                return WarrantyExpiry?.Date;
            }

            /// <summary>
            /// Same as <see cref="ResolveWarrantyEndDate"/> but for the guarantee tier.
            /// </summary>
            public DateTime? ResolveGuaranteeEndDate(DateTime anchor)
            {
                // Returns null while the model is disabled or the guarantee tier is excluded, even
                // when a duration or expiry is stored.
                if (!Enabled || !IncludeGuarantee) return null;
                if (GuaranteeDuration > 0)
                    return AddPeriod(anchor.Date, GuaranteeDuration, GuaranteePeriod);
                return GuaranteeExpiry?.Date;
            }

            /// <summary>Helper that maps the period code (D/W/M/Y) to a DateTime offset.</summary>
            private static DateTime AddPeriod(DateTime anchor, int duration, string periodCode)
            {
                // Matching is ordinal and case-sensitive. AddMonths and AddYears clamp to the last
                // valid day, so the 31st plus one month can land on the 30th or on the last day of
                // February.
                switch (periodCode)
                {
                    case "D": return anchor.AddDays(duration);
                    case "W": return anchor.AddDays(duration * 7);
                    case "M": return anchor.AddMonths(duration);
                    case "Y": return anchor.AddYears(duration);
                    // Any other code, including null or a lowercase letter, is treated as months,
                    // the same default FormatPeriod uses.
                    default: return anchor.AddMonths(duration);
                }
            }

            /// <summary>
            /// A tier counts only while it is included, so excluding it hides a stored duration or
            /// expiry from this test. Any non-blank Terms, Provider, Contact or CoverageNotes also
            /// counts.
            /// </summary>
            private bool HasMeaningfulContent()
            {
                if (IncludeWarranty && (WarrantyDuration > 0 || WarrantyExpiry != null)) return true;
                if (IncludeGuarantee && (GuaranteeDuration > 0 || GuaranteeExpiry != null)) return true;
                if (!string.IsNullOrWhiteSpace(Terms) || !string.IsNullOrWhiteSpace(Provider) ||
                    !string.IsNullOrWhiteSpace(Contact) || !string.IsNullOrWhiteSpace(CoverageNotes))
                    return true;
                return false;
            }

            private static string FormatPeriod(int duration, string periodCode)
            {
                // Examples: (1, "W") gives "1 week", (3, "Y") gives "3 years", (2, "Q") gives "2
                // months"; a zero or negative duration gives an empty string.
                if (duration <= 0) return string.Empty;
                string unit = periodCode switch
                {
                    "D" => duration == 1 ? "day" : "days",
                    "W" => duration == 1 ? "week" : "weeks",
                    "M" => duration == 1 ? "month" : "months",
                    "Y" => duration == 1 ? "year" : "years",
                    _ => "months",
                };
                return $"{duration} {unit}";
            }

            private string BuildSummary()
            {
                // Empty unless HasData would be true. Passing this check can still yield an empty
                // summary: a model with only Contact or CoverageNotes set adds no part.
                if (!Enabled || !HasMeaningfulContent()) return string.Empty;

                var parts = new System.Collections.Generic.List<string>();
                if (IncludeWarranty)
                {
                    // For each included tier the duration is preferred; the expiry is shown only
                    // when the duration is 0, formatted dd-MMM-yyyy with the current culture's
                    // month names.
                    if (WarrantyDuration > 0)
                        parts.Add("Warranty: " + FormatPeriod(WarrantyDuration, WarrantyPeriod));
                    else if (WarrantyExpiry != null)
                        parts.Add("Warranty until " + WarrantyExpiry.Value.ToString("dd-MMM-yyyy"));
                }
                if (IncludeGuarantee)
                {
                    if (GuaranteeDuration > 0)
                        parts.Add("Guarantee: " + FormatPeriod(GuaranteeDuration, GuaranteePeriod));
                    else if (GuaranteeExpiry != null)
                        parts.Add("Guarantee until " + GuaranteeExpiry.Value.ToString("dd-MMM-yyyy"));
                }
                if (!string.IsNullOrWhiteSpace(Provider))
                    parts.Add("Provider: " + Provider.Trim());
                if (!string.IsNullOrWhiteSpace(Terms))
                {
                    var t = Terms.Trim();
                    // Terms longer than 80 characters after trimming are cut to 80 and given an
                    // ellipsis, so this part never exceeds 81 characters.
                    if (t.Length > 80) t = t.Substring(0, 80) + "…";
                    parts.Add(t);
                }
                // Parts keep the order warranty, guarantee, provider, terms, e.g. "Warranty: 12
                // months · Guarantee: 6 months" when only the two durations are set.
                return string.Join(" · ", parts);
            }

            /// <summary>
            /// Copy of this instance so subsequent edits don't mutate the same
            /// instance the caller is still holding.
            /// </summary>
            public WarrantyGuaranteeModel DeepCopy()
                => (WarrantyGuaranteeModel)MemberwiseClone();

            /// <summary>
            /// Bulk-copy every editable field from <paramref name="other"/> into this
            /// instance, so the same object keeps tracking edits without swapping pointers.
            /// </summary>
            public void CopyFrom(WarrantyGuaranteeModel other)
            {
                // Assignment goes through the setters, so each changed field raises its own
                // notifications and HasData and Summary are refreshed after each step. A null
                // other throws on the first read. DeepCopy's MemberwiseClone, by contrast, also
                // copies the PropertyChanged delegate, so the clone notifies the original's
                // subscribers.
                this.Enabled = other.Enabled;
                this.IncludeWarranty = other.IncludeWarranty;
                this.IncludeGuarantee = other.IncludeGuarantee;
                this.WarrantyDuration = other.WarrantyDuration;
                this.WarrantyPeriod = other.WarrantyPeriod;
                this.GuaranteeDuration = other.GuaranteeDuration;
                this.GuaranteePeriod = other.GuaranteePeriod;
                this.WarrantyExpiry = other.WarrantyExpiry;
                this.GuaranteeExpiry = other.GuaranteeExpiry;
                this.Provider = other.Provider;
                this.Contact = other.Contact;
                this.Terms = other.Terms;
                this.CoverageNotes = other.CoverageNotes;
                this.ReportRemark = other.ReportRemark;
            }

            /// <summary>
            /// Restores every field to its initial value through the setters, raising
            /// notifications; PropertyChanged subscribers stay attached and the object remains
            /// usable afterwards.
            /// </summary>
            public void Dispose()
            {
                Enabled = false;
                IncludeWarranty = true;
                IncludeGuarantee = true;
                WarrantyDuration = 0;
                WarrantyPeriod = "M";
                GuaranteeDuration = 0;
                GuaranteePeriod = "M";
                WarrantyExpiry = null;
                GuaranteeExpiry = null;
                Provider = string.Empty;
                Contact = string.Empty;
                Terms = string.Empty;
                CoverageNotes = string.Empty;
                ReportRemark = string.Empty;
            }
        }

        /// <summary>
        /// Holds a subscription's value, period, type, booked items, slots and detail strings;
        /// Slots and Det are created lazily and, like Items, are left out of the JSON when empty.
        /// </summary>
        public class SubScriptionModel : INotifyPropertyChanged, IDisposable
        {
            private int _val;
            private ObservableCollection<BookingSlot> _slots;
            private ObservableCollection<string> _det;
            private string _period = string.Empty;
            private string _type = string.Empty;
            /// <summary>
            /// Items starts as an empty list and Slote as a fresh slot, while _slots and _det stay
            /// null until first read.
            /// </summary>
            private List<BookingItem> _items = new List<BookingItem>();
            private BookingSlot _slote = new BookingSlot();

            [DefaultValue(0)]
            public int Val
            {
                get { return this._val; }
                set
                {
                    if (_val != value)
                    {
                        _val = value;
                        OnPropertyChanged(nameof(Val));
                    }
                }
            }

            [DefaultValue("")]
            public string Period
            {
                get { return this._period; }
                set
                {
                    if (_period != value)
                    {
                        _period = value;
                        OnPropertyChanged(nameof(Period));
                    }
                }
            }

            [DefaultValue("")]
            public string Type
            {
                get { return this._type; }
                set
                {
                    if (_type != value)
                    {
                        _type = value;
                        OnPropertyChanged(nameof(Type));
                    }
                }
            }

            public List<BookingItem> Items
            {
                get => _items;
                set
                {
                    // The setter compares references, so assigning the same list again raises
                    // nothing, and adding or removing entries inside the List raises no
                    // notification at all.
                    if (!ReferenceEquals(_items, value))
                    {
                        _items = value;
                        OnPropertyChanged(nameof(Items));
                    }
                }
            }

            // Skip serialisation when the list has no entries.
            public bool ShouldSerializeItems() => Items != null && Items.Any();

            public ObservableCollection<BookingSlot> Slots
            {
                // Reading Slots replaces null with an empty collection, and the setter stores any
                // value, null included, without raising PropertyChanged. Because the getter
                // materialises a collection, the null test in ShouldSerializeSlots always passes
                // and Any alone decides.
                get => _slots ??= [];
                set => _slots = value;
            }

            // Skip serialising an empty Slots list — saves "Slots":[] on every item.
            public bool ShouldSerializeSlots() => Slots != null && Slots.Any();

            public ObservableCollection<string> Det
            {
                // Same lazy creation and silent setter as Slots; ShouldSerializeDet likewise
                // always finds a collection and only Any decides.
                get => _det ??= [];
                set => _det = value;
            }

            // Skip serialising an empty Det list.
            public bool ShouldSerializeDet() => Det != null && Det.Any();

            /// <summary>
            /// JsonIgnore keeps this slot out of the stored JSON. The getter never returns null,
            /// and the setter's check compares references since BookingSlot defines no equality of
            /// its own.
            /// </summary>
            [JsonIgnore]
            public BookingSlot Slote
            {
                get => _slote ??= new BookingSlot();
                set
                {
                    if (_slote == value) return;
                    _slote = value;
                    OnPropertyChanged(nameof(Slote));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// Only Det is emptied; Items, Slots, Slote and the scalar fields keep their values.
            /// Det's getter makes the null-conditional always reach Clear.
            /// </summary>
            public void Dispose()
            {
                Det?.Clear();
            }
        }


        /// <summary>
        /// Holds an Id and a unit count behind change-guarded setters; Dispose sets both to 0
        /// through the setters, raising notifications.
        /// </summary>
        public class BookingSlot : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
               => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private int _id;
            [DefaultValue(0)]
            public int Id
            {
                get { return this._id; }
                set
                {
                    if (_id == value) return;
                    this._id = value;
                    OnPropertyChanged();
                }
            }

            private int _Units;
            public int Units
            {
                get { return this._Units; }
                set
                {
                    if (_Units == value) return;
                    this._Units = value;
                    OnPropertyChanged();
                }
            }

            public void Dispose()
            {
                Id = 0;
                Units = 0;
            }
            /// <summary>
            /// MemberwiseClone also copies the PropertyChanged delegate, so handlers subscribed to
            /// the original are invoked by changes made on the copy.
            /// </summary>
            public BookingSlot ShallowCopy()
                 => (BookingSlot)this.MemberwiseClone();
        }

        /// <summary>
        /// Pairs a Uid with a Qty behind setters that notify only on a real change; Dispose sets
        /// both to 0 through those setters.
        /// </summary>
        public class BookingItem : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private int _uid;
            public int Uid
            {
                get { return this._uid; }
                set
                {
                    if (_uid != value)
                    {
                        this._uid = value;
                        OnPropertyChanged(nameof(Uid));
                    }
                }
            }
            private int _qty;
            public int Qty
            {
                get { return this._qty; }
                set
                {
                    if (_qty != value)
                    {
                        this._qty = value;
                        OnPropertyChanged(nameof(Qty));
                    }
                }
            }
            public void Dispose()
            {
                Uid = 0;
                Qty = 0;
            }
        }


        /// <summary>
        /// Stores an id and a set of doubles, all starting at 1. No member here derives CftCalc or
        /// Sqf from the others, so callers must set each value themselves.
        /// </summary>
        public class ItemCubicFeet : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private int _id = 1;

            [DefaultValue(1)]
            public int id
            {
                get { return this._id; }
                set
                {
                    if (_id == value) return;
                    this._id = value;
                    OnPropertyChanged();
                }
            }

            private double _LF = 1;

            [DefaultValue(1.0)]
            public double L
            {
                get { return this._LF; }
                set
                {
                    // Setters in this class compare doubles with ==; NaN never equals itself, so
                    // reassigning NaN raises PropertyChanged every time.
                    if (_LF == value) return;
                    this._LF = value;
                    OnPropertyChanged();
                }
            }

            private double _WI = 1;

            [DefaultValue(1.0)]
            public double W
            {
                get { return this._WI; }
                set
                {
                    if (_WI == value) return;
                    this._WI = value;
                    OnPropertyChanged();
                }
            }

            private double _TI = 1;

            [DefaultValue(1.0)]
            public double T
            {
                get { return this._TI; }
                set
                {
                    if (_TI == value) return;
                    this._TI = value;
                    OnPropertyChanged();
                }
            }
            private double _conv = 1;

            [DefaultValue(1.0)]
            public double conv
            {
                get { return this._conv; }
                set
                {
                    if (_conv == value) return;
                    this._conv = value;
                    OnPropertyChanged();
                }
            }
            private double _qty = 1;

            /// <summary>
            /// JsonIgnore keeps qty out of the JSON, so a deserialised instance always starts with
            /// qty at 1 while the other values are restored.
            /// </summary>
            [JsonIgnore]
            public double qty
            {
                get { return this._qty; }
                set
                {
                    if (_qty == value) return;
                    this._qty = value;
                    OnPropertyChanged();
                }
            }
            private double _val = 1;

            [DefaultValue(1.0)]
            public double val
            {
                get { return this._val; }
                set
                {
                    if (_val == value) return;
                    this._val = value;
                    OnPropertyChanged();
                }
            }
            private double _CftCalc = 1;


            [DefaultValue(1.0)]
            public double CftCalc
            {
                get { return this._CftCalc; }
                set
                {
                    if (_CftCalc == value) return;
                    this._CftCalc = value;
                    OnPropertyChanged();
                }
            }
            private double _Sqf = 1;


            [DefaultValue(1.0)]
            public double Sqf
            {
                get { return this._Sqf; }
                set
                {
                    if (_Sqf == value) return;
                    this._Sqf = value;
                    OnPropertyChanged();
                }
            }
            private double _LM = 1;


            [DefaultValue(1.0)]
            public double LM
            {
                get { return this._LM; }
                set
                {
                    if (_LM == value) return;
                    this._LM = value;
                    OnPropertyChanged();
                }
            }
            private double _WM = 1;


            [DefaultValue(1.0)]
            public double WM
            {
                get { return this._WM; }
                set
                {
                    if (_WM == value) return;
                    this._WM = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Restores the initial values, so id goes back to 1 rather than 0; each change raises
            /// PropertyChanged.
            /// </summary>
            public void Dispose()
            {
                id = 1;
                L = 1.0;
                W = 1.0;
                T = 1.0;
                LM = 1.0;
                WM = 1.0;
                conv = 1.0;
                Sqf = 1.0;
                qty = 1.0;
                val = 1.0;
                CftCalc = 1.0;
            }
            /// <summary>
            /// The clone shares the original's PropertyChanged handlers, since MemberwiseClone
            /// copies the event's delegate field along with the values.
            /// </summary>
            public ItemCubicFeet ShallowCopy()
                 => (ItemCubicFeet)this.MemberwiseClone();
        }
    }
}

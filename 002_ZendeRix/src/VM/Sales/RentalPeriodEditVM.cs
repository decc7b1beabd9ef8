/*
 * Edits the rental period and price of one invoice line. The constructor snapshots the line's
 * price, quantity, tax and rental fields, builds the period dropdown, seeds start, units and
 * period, and opens in rental mode. In rental mode, changing RentStart, RentUnits or RentPer
 * recomputes RentEnd through RecalcEndDate, while a direct RentEnd edit derives RentUnits back
 * from the dates; both paths end in Recalculate, which resolves rate, tax and minimum from the
 * rental model and refreshes the display texts. The _suppressDateSync flag keeps these setters
 * from re-triggering each other. Done writes rental or original sale values into the line and
 * notifies it and the optional parent, Cancel restores the snapshot, and both then call CloseFn.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// Editing only changes private fields; the InvoiceData line is written solely in Done and
    /// Cancel, so closing without either leaves the line as it was.
    /// </summary>
    public class RentalPeriodEditVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// The initializer is replaced in the constructor by the result of BuildAvailablePeriods.
        /// </summary>
        public List<StringContentStringValueModel> AvailablePeriods { get; private set; }
            = new List<StringContentStringValueModel>();

        private readonly InvoiceData _data;
        /// <summary>
        /// Either the item's rent configuration or a fresh RentalModel when the item has none, so
        /// it is never null once the constructor has run.
        /// </summary>
        private readonly RentalModel _rental;
        /// <summary>
        /// Optional; null is allowed and is only used to forward the change notification in Done.
        /// </summary>
        private readonly InvoiceMainDatas _parent;

        // Guards the RentStart/RentEnd sync logic against re-entry when we
        // programmatically set the other property to keep them consistent.
        private bool _suppressDateSync;

        // Snapshot of originals for Cancel
        private readonly double _origPrice;
        /// <summary>
        /// Forced to 1 when the line's qty is zero or negative, so pricing always multiplies by at
        /// least 1 and Cancel writes 1 back in that case.
        /// </summary>
        private readonly double _origQty;
        private readonly double _origTax;
        private readonly string _origUoM;
        private readonly DateTime? _origRentStart;
        private readonly DateTime? _origRentEnd;
        private readonly int _origRentUnits;
        private readonly string _origRentPer;
        private readonly bool _origRentalMode;

        // ── Editable calculation params ─────────────────────────────────────

        private DateTime? _rentStart;
        /// <summary>
        /// Moving the start keeps RentUnits and shifts the end by the same number of periods, e.g.
        /// 3 days from 1 Mar ends 4 Mar; moving the start to 5 Mar makes the end 8 Mar.
        /// </summary>
        public DateTime? RentStart
        {
            get => _rentStart;
            set
            {
                if (_rentStart == value) return;
                _rentStart = value;
                OnPropertyChanged();

                // Outside rental mode the value is only stored and announced; the end date and
                // totals are not touched.
                if (!_isRentalMode) return;

                // If the new start is after the current end, move the end
                // to the start so that the invariant end >= start holds.
                if (_rentStart.HasValue && _rentEnd.HasValue && _rentEnd.Value < _rentStart.Value)
                {
                    // The end is set with sync suppressed so RentEnd does not re-derive units;
                    // RecalcEndDate then overwrites it from the unchanged units anyway.
                    _suppressDateSync = true;
                    RentEnd = _rentStart;
                    _suppressDateSync = false;
                }

                RecalcEndDate();
                Recalculate();
            }
        }

        private DateTime? _rentEnd;
        public DateTime? RentEnd
        {
            get => _rentEnd;
            set
            {
                if (_rentEnd == value) return;
                _rentEnd = value;
                OnPropertyChanged();

                // Direct RentEnd edits recompute RentUnits so the invariant holds.
                if (!_isRentalMode) return;
                // Suppressed writes come from RecalcEndDate or the start setter, which already
                // derived the end from units; deriving units again here would feed back into them.
                if (_suppressDateSync) return;
                // With either date missing, units and totals stay as they were.
                if (!_rentStart.HasValue || !_rentEnd.HasValue) return;

                var start = _rentStart.Value;
                var end = _rentEnd.Value;

                // Clamp end >= start defensively. The DatePicker binding can
                // fire this setter mid-edit with a transient invalid state.
                if (end < start)
                {
                    // The field is written directly and the change raised so the picker shows the
                    // clamped value without re-entering this setter.
                    _suppressDateSync = true;
                    _rentEnd = start;
                    OnPropertyChanged(nameof(RentEnd));
                    _suppressDateSync = false;
                    end = start;
                }

                // After clamping, identical start and end means a same-day rental.
                if (end == start)
                {
                    // Same-day rental. RentUnits 0 is the sentinel for that.
                    _suppressDateSync = true;
                    // RentUnits still runs RecalcEndDate, which sets the end to the start again,
                    // leaving it unchanged.
                    RentUnits = 0;
                    _suppressDateSync = false;
                    Recalculate();
                    return;
                }

                // Derive RentUnits from the elapsed interval and the current
                // RentPer. Floor to at least 1 — never store a non-zero date
                // range with units=0 (that would be ambiguous with the
                // same-day sentinel).
                var per = string.IsNullOrEmpty(_rentPer) ? "D" : _rentPer.ToUpperInvariant();
                // Fractional periods are rounded up in the switch below, so any partial period
                // counts as a whole one, e.g. 90 minutes in H gives 2.
                var delta = end - start;
                int derivedUnits;
                // The period is upper-cased here, and an empty period means days. RecalcEndDate
                // upper-cases it too and sends unmatched codes to days.
                switch (per)
                {
                    case "H": derivedUnits = (int)Math.Ceiling(delta.TotalHours); break;
                    case "D": derivedUnits = (int)Math.Ceiling(delta.TotalDays); break;
                    case "W": derivedUnits = (int)Math.Ceiling(delta.TotalDays / 7.0); break;
                    // Example: 15 Jan to 20 Mar gives 0*12 + 2 + 1 = 3 months; 15 Jan to 10 Mar
                    // gives 2; 31 Jan to 1 Feb gives 1.
                    case "M":
                        // Calendar-aware month count: count boundaries crossed,
                        // adding 1 only if the end's day-of-month is past the start's.
                        derivedUnits = Math.Max(1, (end.Year - start.Year) * 12
                                                   + (end.Month - start.Month)
                                                   + (end.Day > start.Day ? 1 : 0));
                        break;
                    case "Y":
                        // Example: 10 Jun 2020 to 20 Jul 2021 gives 1 + 1 = 2 years; 10 Jun 2020
                        // to 1 Jan 2022 gives 2 + 0 = 2.
                        derivedUnits = Math.Max(1, (end.Year - start.Year)
                                                   + ((end.Month > start.Month
                                                       || (end.Month == start.Month && end.Day > start.Day)) ? 1 : 0));
                        break;
                    default: derivedUnits = (int)Math.Ceiling(delta.TotalDays); break;
                }
                // Final safety: must be at least 1 here since end > start.
                derivedUnits = Math.Max(1, derivedUnits);

                _suppressDateSync = true;
                // The RentUnits setter runs RecalcEndDate, so the end snaps to a whole number of
                // periods: 1 Mar 09:00 to 2 Mar 10:00 in days is 1.04 days, rounded up to 2, and
                // the end becomes 3 Mar 09:00.
                RentUnits = derivedUnits;
                _suppressDateSync = false;

                Recalculate();
            }
        }

        private int _rentUnits;
        /// <summary>
        /// This setter does not check _suppressDateSync, so every change, including one derived
        /// from RentEnd, reruns RecalcEndDate and Recalculate.
        /// </summary>
        public int RentUnits
        {
            get => _rentUnits;
            set
            {
                if (_rentUnits == value) return;
                _rentUnits = value;
                OnPropertyChanged();
                if (!_isRentalMode) return;
                RecalcEndDate();
                Recalculate();
            }
        }

        private string _rentPer = "D";
        /// <summary>
        /// Changing the period keeps the unit count and moves the end, e.g. 3 D becomes 3 W and the
        /// end moves from start+3 days to start+21 days. The value is stored as given; the
        /// calculations upper-case it.
        /// </summary>
        public string RentPer
        {
            get => _rentPer;
            set
            {
                if (_rentPer == value) return;
                _rentPer = value;
                OnPropertyChanged();
                if (!_isRentalMode) return;
                RecalcEndDate();
                Recalculate();
            }
        }

        public InvoiceData Data => _data;
        /// <summary>
        /// Exposes the rental model's own collection, not a copy made here.
        /// </summary>
        public ObservableCollection<RentalSlab> Slabs => _rental.Slabs;

        // ── Available periods for the dropdown ──────────────────────────────

        private List<StringContentStringValueModel> BuildAvailablePeriods()
        {
            // Case-insensitive, so slab codes like "d" still get a label; codes not listed are
            // shown as their raw code.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["H"] = "Hours",
                ["D"] = "Days",
                ["W"] = "Weeks",
                ["M"] = "Months",
                ["Y"] = "Years",
            };

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<StringContentStringValueModel>();

            if (_rental?.Slabs != null)
            {
                foreach (var slab in _rental.Slabs)
                {
                    if (string.IsNullOrEmpty(slab.Period)) continue;
                    // The set is case-insensitive, so "d" and "D" give one entry, keeping the
                    // first spelling met.
                    if (!seen.Add(slab.Period)) continue;
                    var content = dict.TryGetValue(slab.Period, out var label) ? label : slab.Period;
                    list.Add(new StringContentStringValueModel { Content = content, Value = slab.Period });
                }
            }

            // When no slab has a period, a single entry from DefaultPeriod (or "D") is added, so
            // the list is never empty.
            if (list.Count == 0)
            {
                var defaultKey = !string.IsNullOrEmpty(_rental?.DefaultPeriod) ? _rental.DefaultPeriod : "D";
                var defaultContent = dict.TryGetValue(defaultKey, out var defaultLabel) ? defaultLabel : defaultKey;
                list.Add(new StringContentStringValueModel { Content = defaultContent, Value = defaultKey });
            }

            return list;
        }

        // ── New mode-toggle properties ──────────────────────────────────────

        private bool _isRentalMode;

        /// <summary>
        /// Both IsRentalMode and IsSaleMode are announced before ApplyMode refreshes the display.
        /// </summary>
        public bool IsRentalMode
        {
            get => _isRentalMode;
            set
            {
                if (_isRentalMode == value) return;
                _isRentalMode = value;
                OnPropertyChanged();          // IsRentalMode
                OnPropertyChanged(nameof(IsSaleMode));
                ApplyMode();
            }
        }

        public bool IsSaleMode
        {
            get => !_isRentalMode;
            // Forwards the inverted value to IsRentalMode, so notifications and ApplyMode run once
            // through that setter.
            set { if (!_isRentalMode == value) return; IsRentalMode = !value; }
        }

        // ── Calculated info display ──────────────────────────────────────────

        private string _rateText = "";
        public string RateText { get => _rateText; private set { if (_rateText != value) { _rateText = value; OnPropertyChanged(); } } }

        private string _rateIncText = "";
        public string RateIncText { get => _rateIncText; private set { if (_rateIncText != value) { _rateIncText = value; OnPropertyChanged(); } } }

        private string _unitsText = "";
        public string UnitsText { get => _unitsText; private set { if (_unitsText != value) { _unitsText = value; OnPropertyChanged(); } } }

        private string _totalExcText = "";
        public string TotalExcText { get => _totalExcText; private set { if (_totalExcText != value) { _totalExcText = value; OnPropertyChanged(); } } }

        private string _totalIncText = "";
        public string TotalIncText { get => _totalIncText; private set { if (_totalIncText != value) { _totalIncText = value; OnPropertyChanged(); } } }

        /// <summary>
        /// Read on each use from the current currency setting, e.g. 2 decimals gives "N2".
        /// </summary>
        private static string CurrFmt => "N" + PelbevanPref._runtime._CurrencyList.CurrencyDecimal.ToString();

        [JsonIgnore]
        public bool Confirmed { get; private set; } = false;

        /// <summary>
        /// Close action injected by the page/window that owns this ViewModel.
        /// Called by Done/Cancel after the model has been updated.
        /// </summary>
        [JsonIgnore]
        public System.Action CloseFn { get; set; }

        /// <summary>
        /// ICommand for the DONE button.
        /// </summary>
        [JsonIgnore]
        public ICommand DoneCommand => new RelayCommand(_ => Done(), null);

        /// <summary>
        /// ICommand for the CANCEL button.
        /// </summary>
        [JsonIgnore]
        public ICommand CancelCommand => new RelayCommand(_ => Cancel(), null);

        // ── Constructor ──────────────────────────────────────────────────────

        public RentalPeriodEditVM(InvoiceData invoiceData, InvoiceMainDatas parent = null)
        {
            _data = invoiceData;
            _rental = invoiceData.item_More?.Rent ?? new RentalModel();
            _parent = parent;

            // ── Snapshot originals for Cancel ────────────────────────────────
            _origPrice = _data.price;
            // A stored qty of 0 or below becomes 1 here.
            _origQty = _data.qty > 0 ? _data.qty : 1;
            _origTax = _data.Tax;
            _origUoM = _data.qtyin?.UoM ?? "";
            _origRentStart = _data.moreDetails.rent_start;
            _origRentEnd = _data.moreDetails.rent_end;
            _origRentUnits = _data.moreDetails.RentUnits;
            _origRentPer = _data.moreDetails.RentPer ?? "";
            _origRentalMode = _data.moreDetails.RentalMode;

            // ── Build available periods ───────────────────────────────────────
            AvailablePeriods = BuildAvailablePeriods();

            // ── Derive initial RentPer ────────────────────────────────────────
            var initialPer = _data.moreDetails.RentPer ?? "";
            // Fallback order: stored RentPer, then the default slab's period, then DefaultPeriod,
            // then "D".
            if (string.IsNullOrEmpty(initialPer))
            {
                var defaultSlab = _rental.GetDefaultSlab();
                initialPer = defaultSlab?.Period ?? _rental.DefaultPeriod;
                if (string.IsNullOrEmpty(initialPer)) initialPer = "D";
            }
            // A period not offered in the dropdown is replaced by the first offered one, matched
            // case-insensitively.
            if (AvailablePeriods.Count > 0 && !AvailablePeriods.Any(p => string.Equals(p.Value, initialPer, StringComparison.OrdinalIgnoreCase)))
                initialPer = AvailablePeriods[0].Value;
            _rentPer = initialPer;

            // ── Derive initial RentUnits ──────────────────────────────────────
            // RentUnits=0 legitimately means "same day" once a date range exists.
            // For a fresh invoice with no range set, fall back to 1 so the rate
            // calc and the picker UX have a sane starting value.
            int initialUnits = _data.moreDetails.RentUnits;
            // A stored 0 is kept only if the line was saved in rental mode, where it means same
            // day.
            if (initialUnits == 0 && !_origRentalMode)
                initialUnits = 1;
            _rentUnits = initialUnits;

            // ── Derive initial RentStart / RentEnd ────────────────────────────
            _rentStart = _data.moreDetails.rent_start ?? DateTime.Now.Date;
            _rentEnd = _data.moreDetails.rent_end; // leave null if not set — RecalcEndDate will fill it

            // ── Decide initial mode ───────────────────────────────────────────
            // Always start in rental mode.
            _isRentalMode = true;

            // Fields were set directly above so no setter ran; in rental mode ApplyMode's
            // RecalcEndDate replaces any stored end with start plus units.
            ApplyMode();
        }

        /// <summary>
        /// The sale branch shows the snapshot figures only and leaves the dates and units
        /// untouched.
        /// </summary>
        private void ApplyMode()
        {
            if (_isRentalMode)
            {
                RecalcEndDate();
                Recalculate();
            }
            else
            {
                // ── Sale mode — restore original values ──────────────────────
                double base_total = _origPrice * _origQty;
                double total_inc = ZendeRixHelper.TaxCalc(base_total, _origTax, true);
                string fmt = CurrFmt;

                double priceEx = _origPrice;
                double priceInc = ZendeRixHelper.TaxCalc(priceEx, _origTax, true);

                RateText = priceEx.ToString(fmt);
                RateIncText = priceInc.ToString(fmt);
                // Quantity is shown with up to two decimals and no trailing zeros, e.g. 2.50 shows
                // as 2.5.
                UnitsText = _origQty.ToString("0.##");
                TotalExcText = base_total.ToString(fmt);
                TotalIncText = total_inc.ToString(fmt);
            }
        }

        // ── Core calculations ────────────────────────────────────────────────

        /// <summary>
        /// Recomputes RentEnd from RentStart, RentUnits and the current period.
        /// Called by the RentStart/RentUnits/RentPer setters and by ApplyMode.
        /// </summary>
        private void RecalcEndDate()
        {
            // AddHours, AddMonths and the like throw when the result leaves the DateTime range;
            // the catch clears the flag so later RentEnd edits are not silenced, and the end stays
            // as it was.
            try
            {
                if (!_rentStart.HasValue) return;

                // Negative units are treated like 0, i.e. same day.
                int units = Math.Max(0, _rentUnits);
                var start = _rentStart.Value;

                // RentUnits=0 sentinel = same-day rental. End date collapses to
                // start.
                if (units == 0)
                {
                    _suppressDateSync = true;
                    RentEnd = start;
                    _suppressDateSync = false;
                    return;
                }

                DateTime end;
                var per = (_rentPer ?? "D").ToUpperInvariant();

                switch (per)
                {
                    case "H":
                        end = start.AddHours(units);
                        break;
                    case "D":
                        end = start.AddDays(units);   // Full calendar-day offsets
                        break;
                    case "W":
                        end = start.AddDays(units * 7);
                        break;
                    case "M":
                        // AddMonths clamps to the month's last day, e.g. 31 Jan plus 1 month gives
                        // 28 or 29 Feb.
                        end = start.AddMonths(units);
                        break;
                    case "Y":
                        end = start.AddYears(units);
                        break;
                    default:
                        end = start.AddDays(units);
                        break;
                }

                _suppressDateSync = true;
                RentEnd = end;
                _suppressDateSync = false;
            }
            catch
            {
                _suppressDateSync = false;
            }
        }

        /// <summary>
        /// Updates display fields (RateText, UnitsText, TotalExcText, TotalIncText)
        /// based on the current RentUnits and RentPer.
        /// </summary>
        private void Recalculate()
        {
            int units = _rentUnits;
            // Rate, tax and minimum are looked up with at least 1 unit, so a same-day rental uses
            // the one-unit tier.
            int evalUnits = Math.Max(1, units);
            string per = _rentPer;

            double rate = _rental.ResolveRate(evalUnits, per);
            double qty = _origQty > 0 ? _origQty : 1;

            // ── 1. Calculate display values ──
            double tax = _rental.ResolveTaxPercent(evalUnits, per);
            double minimum = _rental.ResolveMinimumAmount(evalUnits, per);

            double priceEx;
            if (units == 0)
            {
                // Same day charges the minimum when one is set, otherwise one unit's rate.
                priceEx = minimum > 0 ? minimum : rate;
            }
            else
            {
                // Example: rate 50, 3 units, minimum 200 gives 150, raised to 200.
                priceEx = rate * units;
                if (minimum > 0 && priceEx < minimum)
                    priceEx = minimum;
            }

            // A slab tax of 0 or below falls back to the line's original tax.
            double effectiveTax = tax > 0 ? tax : _origTax;
            double baseTotal = priceEx * qty;
            double totalInc = ZendeRixHelper.TaxCalc(baseTotal, effectiveTax, true);
            // The inclusive rate shown is per single unit, not for the whole period.
            double priceInc = ZendeRixHelper.TaxCalc(rate, effectiveTax, true);

            string fmt = CurrFmt;

            RateText      = rate.ToString(fmt);
            RateIncText   = priceInc.ToString(fmt);
            // Example: 3 units and qty 2 display as "3 × 2".
            UnitsText     = units == 0 ? "Same day \u00d7 " + qty.ToString("0.##") : $"{units} \u00d7 {qty.ToString("0.##")}";
            TotalExcText  = baseTotal.ToString(fmt);
            TotalIncText  = totalInc.ToString(fmt);
        }

        /// <summary>
        /// Commits the edit: the rental branch recomputes the price the same way as Recalculate, so
        /// the stored price matches the total shown divided by qty.
        /// </summary>
        private void Done()
        {
            if (_isRentalMode)
            {
                // Write back period and dates
                _data.moreDetails.RentPer = _rentPer;
                _data.moreDetails.RentUnits = _rentUnits;
                _data.moreDetails.rent_start = _rentStart;
                _data.moreDetails.rent_end = _rentEnd;
                _data.moreDetails.RentalMode = true;

                int units = _rentUnits;
                int evalUnits = Math.Max(1, units);
                string per = _rentPer;

                double rate = _rental.ResolveRate(evalUnits, per);

                double tax = _rental.ResolveTaxPercent(evalUnits, per);
                double minimum = _rental.ResolveMinimumAmount(evalUnits, per);

                double priceEx;
                if (units == 0)
                {
                    priceEx = minimum > 0 ? minimum : rate;
                }
                else
                {
                    priceEx = rate * units;
                    if (minimum > 0 && priceEx < minimum)
                        priceEx = minimum;
                }

                // When the slab gives no positive tax, the line keeps its current tax rather than
                // the fallback used for display.
                if (tax > 0) _data.Tax = tax;
                _data.price = priceEx;
                _data.qty = _origQty > 0 ? _origQty : 1;
                // Runs after tax, price and qty are all written so it sees the final values.
                _data.OnPriceWithoutTaxChange();
            }
            else
            {
                // Sale mode — restore original values
                _data.Tax = _origTax;
                _data.price = _origPrice;
                _data.qty = _origQty;
                _data.OnPriceWithoutTaxChange();
                // Sale mode clears every rental field so the line no longer carries a period.
                _data.moreDetails.rent_start = null;
                _data.moreDetails.rent_end = null;
                _data.moreDetails.RentUnits = 0;
                _data.moreDetails.RentPer = "";
                _data.moreDetails.RentalMode = false;
            }

            // The line is notified before the parent, then Confirmed is set and the owner closes.
            _data.inputchenge();
            _parent?.inputchenge();
            Confirmed = true;
            // Invoke the close action wired by the owner, if any.
            CloseFn?.Invoke();
        }

        /// <summary>
        /// Restores every snapshot value, including qty raised to 1 if it was 0 or less, and,
        /// unlike Done, calls neither inputchenge.
        /// </summary>
        private void Cancel()
        {
            _data.Tax = _origTax;
            _data.price = _origPrice;
            _data.qty = _origQty;
            _data.OnPriceWithoutTaxChange();
            _data.moreDetails.rent_start = _origRentStart;
            _data.moreDetails.rent_end = _origRentEnd;
            _data.moreDetails.RentUnits = _origRentUnits;
            _data.moreDetails.RentPer = _origRentPer;
            _data.moreDetails.RentalMode = _origRentalMode;
            Confirmed = false;
            CloseFn?.Invoke();
        }

        /// <summary>
        /// Holds nothing that needs releasing.
        /// </summary>
        public void Dispose() { }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// One rental line in the Return Items section of the sales invoice page.
    /// Edits to the ReturnQty, RentEnd and ReturnDate drive a live recompute
    /// of the penalty.
    /// </summary>
    public sealed class RentalReturnLine : ObservableObject
    {
        // Original invoice link
        public int    SalesItemId  { get; set; }
        public string InvoiceNo    { get; set; } = "";
        public string ItemId       { get; set; } = "";
        public string ItemName     { get; set; } = "";

        // Original rental quantity
        public double Qty { get; set; }

        // Quantity being returned (capped between 0 and Qty)
        public double ReturnQty
        {
            get => _returnQty;
            set
            {
                // Negative input becomes 0. The upper cap applies only when Qty > 0, so with Qty 0
                // any non-negative value is kept. Example: Qty 5, value 7 gives 5.
                var capped = value < 0 ? 0 : value;
                if (Qty > 0 && capped > Qty) capped = Qty; // never allow over-return
                // Compares the capped value, so setting 7 while already at 5 raises no
                // notifications.
                if (_returnQty == capped) return;
                _returnQty = capped;
                // Recompute runs before the notifications so listeners read the updated Penalty
                // and IsPartial.
                RecomputePenalty();
                OnPropertyChanged(nameof(ReturnQty));
                OnPropertyChanged(nameof(RemainingQty));
                OnPropertyChanged(nameof(Penalty));
                OnPropertyChanged(nameof(PenaltyText));
                OnPropertyChanged(nameof(IsPartial));
            }
        }
        private double _returnQty;

        /// <summary>Qty - ReturnQty (preview of what would remain after this return).</summary>
        public double RemainingQty => Math.Max(0, Qty - ReturnQty);

        /// <summary>
        /// True when only part of the line is being returned.
        /// </summary>
        public bool IsPartial => ReturnQty > 0 && ReturnQty < Qty;

        // Rental period
        public int                  RentUnits { get; set; }
        public DateTime?            RentStart { get; set; }
        public DateTime? RentEnd
        {
            get => _rentEnd;
            set
            {
                if (_rentEnd == value) return;
                _rentEnd = value;
                // Exceeded units and penalties are recomputed before notifying, so bindings never
                // read the stale values.
                RecomputeAll();
                OnPropertyChanged(nameof(RentEnd));
                OnPropertyChanged(nameof(ExceededUnits));
                OnPropertyChanged(nameof(FullLinePenalty));
                OnPropertyChanged(nameof(Penalty));
                OnPropertyChanged(nameof(PenaltyText));
            }
        }
        private DateTime? _rentEnd;
        public string               RentPer   { get; set; } = "";   // H/D/W/M/Y

        /// <summary>
        /// Actual return timestamp. Every change recomputes the exceeded
        /// units and the penalty.
        /// </summary>
        public DateTime ReturnDate
        {
            get => _returnDate;
            set
            {
                if (_returnDate == value) return;
                _returnDate = value;
                RecomputeAll();
                OnPropertyChanged(nameof(ReturnDate));
                OnPropertyChanged(nameof(ExceededUnits));
                OnPropertyChanged(nameof(FullLinePenalty));
                OnPropertyChanged(nameof(Penalty));
                OnPropertyChanged(nameof(PenaltyText));
            }
        }
        private DateTime _returnDate;

        public int ExceededUnits
        {
            get => _exceededUnits;
            private set
            {
                if (_exceededUnits == value) return;
                _exceededUnits = value;
                OnPropertyChanged(nameof(ExceededUnits));
                OnPropertyChanged(nameof(PenaltyText));
            }
        }
        private int _exceededUnits;

        public double RatePerUnit            { get; set; }
        public double PenaltyAmountConfigured { get; set; }
        public double TaxPercent             { get; set; }

        public double FullLinePenalty
        {
            get => _fullLinePenalty;
            private set
            {
                if (_fullLinePenalty == value) return;
                _fullLinePenalty = value;
                OnPropertyChanged(nameof(FullLinePenalty));
            }
        }
        private double _fullLinePenalty;  // computed against the FULL Qty (before partial-return proration)

        public double Penalty
        {
            get => _penalty;
            private set
            {
                if (_penalty == value) return;
                _penalty = value;
                OnPropertyChanged(nameof(Penalty));
                OnPropertyChanged(nameof(PenaltyText));
            }
        }
        private double _penalty;

        /// <summary>True when the penalty value was edited by hand (override locked).</summary>
        public bool PenaltyOverridden
        {
            get => _penaltyOverridden;
            private set
            {
                if (_penaltyOverridden == value) return;
                _penaltyOverridden = value;
                OnPropertyChanged(nameof(PenaltyOverridden));
            }
        }
        private bool _penaltyOverridden;

        /// <summary>
        /// Locks the penalty at the rounded value; RecomputePenalty leaves it alone until
        /// ClearPenaltyOverride runs.
        /// </summary>
        internal void OverridePenalty(double value)
        {
            _penaltyOverridden = true;
            OnPropertyChanged(nameof(PenaltyOverridden));
            // Rounded to 2 decimals, e.g. 12.3456 gives 12.35.
            var rounded = Math.Round(value, 2);
            // Penalty and PenaltyText are still raised when the rounded value is unchanged, so
            // bindings re-read the stored value.
            if (_penalty == rounded)
            {
                OnPropertyChanged(nameof(Penalty));
                OnPropertyChanged(nameof(PenaltyText));
                return;
            }
            _penalty = rounded;
            OnPropertyChanged(nameof(Penalty));
            OnPropertyChanged(nameof(PenaltyText));
        }

        internal void ClearPenaltyOverride()
        {
            // Does nothing when no override is set, so it triggers no recompute.
            if (!_penaltyOverridden) return;
            _penaltyOverridden = false;
            OnPropertyChanged(nameof(PenaltyOverridden));
            // Runs a full recompute because RecomputePenalty returned early while the override was
            // set.
            RecomputeAll();
        }

        public double LineTotal { get; set; }

        /// <summary>
        /// A zero penalty on a late line means nothing is configured for it; a zero penalty on a
        /// line that isn't late reads as on time.
        /// </summary>
        public string PenaltyText
            => Penalty > 0
                ? $"{Penalty:0.##} ({(PenaltyMode == "Multiplier" ? $"{PenaltyAmountConfigured}× × {ExceededUnits}" : "Fixed")}{(TaxPercent > 0 ? $" +{TaxPercent:0.##}%" : "")})"
                : ExceededUnits <= 0 ? "On time" : "(no penalty configured)";

        /// <summary>
        /// Recompute the EFFECTIVE penalty for this line based on how much of
        /// the line is actually being returned:
        ///
        ///   effective = fullLinePenalty × (lineReturnQty / lineQty)
        ///
        /// Only the returned portion of the line owes a penalty.
        /// </summary>
        internal void RecomputePenalty()
        {
            // A hand-edited penalty stays put when the user touches qty/date.
            if (_penaltyOverridden)
            {
                return;
            }

            // Guards the division below; nothing returned means no penalty.
            if (Qty <= 0 || ReturnQty <= 0)
            {
                Penalty = 0;
                return;
            }
            // Example: FullLinePenalty 30, Qty 4, ReturnQty 1 gives 30 × 0.25 = 7.50.
            var returnFraction = ReturnQty / Qty;
            Penalty = Math.Round(FullLinePenalty * returnFraction, 2);
        }

        /// <summary>
        /// Recompute everything that depends on the current date: how many
        /// units / days / weeks / months / years have elapsed past the
        /// committed rent-end, and the resulting penalty.
        /// </summary>
        internal void RecomputeAll()
        {
            // An unset ReturnDate (default) is measured against today.
            var ex = ComputeExceededUnitsInternal(RentPer, RentEnd, ReturnDate == default ? DateTime.Today : ReturnDate);
            double fullPen = 0;
            // No penalty unless the line is late and an amount is configured. ExceededUnits is
            // still updated below.
            if (ex > 0 && PenaltyAmountConfigured > 0)
            {
                if (string.Equals(PenaltyMode, "Multiplier", StringComparison.OrdinalIgnoreCase))
                {
                    var rate = RatePerUnit;
                    // With no explicit rate, the rate is the per-item, per-rent-unit price.
                    // Example: LineTotal 120, Qty 2, RentUnits 3 gives 20.
                    if (rate <= 0 && Qty > 0 && RentUnits > 0 && LineTotal > 0)
                        rate = (LineTotal / Qty) / Math.Max(1, RentUnits);
                    // Example: amount 1.5, rate 20, 3 units late gives 90.00.
                    fullPen = Math.Round(PenaltyAmountConfigured * rate * ex, 2);
                }
                else
                {
                    // Fixed mode charges the configured amount once, however many units late.
                    fullPen = Math.Round(PenaltyAmountConfigured, 2);
                }
                // Tax is applied to the already rounded amount and rounded again. Example: 90 at
                // 10% gives 99.00.
                if (TaxPercent > 0)
                    fullPen = Math.Round(fullPen * (1 + (TaxPercent / 100)), 2);
            }
            // Both values must be set before RecomputePenalty, which prorates FullLinePenalty.
            ExceededUnits = ex;
            FullLinePenalty = fullPen;
            RecomputePenalty();
        }

        private static int ComputeExceededUnitsInternal(string rentPer, DateTime? rentEnd, DateTime returnDate)
        {
            if (!rentEnd.HasValue) return 0;
            // The return time is compared with the start of the rent-end day. Both sides are then
            // cut to dates, so a return on the rent-end day gives 0 units.
            if (returnDate <= rentEnd.Value.Date) return 0;

            // The delta is whole days, so "H" counts 24 per day late.
            var delta = returnDate.Date - rentEnd.Value.Date;
            // An empty or unknown period code is treated as days.
            var per = string.IsNullOrEmpty(rentPer) ? "D" : rentPer.ToUpperInvariant();
            // "M" and "Y" count calendar boundaries and ignore the day. Example: rent end 31 Jan,
            // returned 1 Feb gives 1 month.
            return per switch
            {
                "H" => (int)Math.Ceiling(delta.TotalHours),
                "D" => (int)Math.Ceiling(delta.TotalDays),
                "W" => (int)Math.Ceiling(delta.TotalDays / 7),
                "M" => (int)Math.Max(0, (returnDate.Year - rentEnd.Value.Year) * 12 + (returnDate.Month - rentEnd.Value.Month)),
                "Y" => (int)Math.Max(0, returnDate.Year - rentEnd.Value.Year),
                _ => (int)Math.Ceiling(delta.TotalDays)
            };
        }

        /// <summary>
        /// Any value other than "Multiplier" (any case) is computed as a fixed penalty.
        /// </summary>
        public string PenaltyMode { get; set; } = "Fixed";
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.cs
{
    /// <summary>
    /// 🚜 Time-based vehicle hire — rented-in equipment (compactors, graders)
    /// paid by the time put to work rather than tyres moved.
    /// </summary>
    public static class HireBasis
    {
        public const string Hour = "Hour", Day = "Day", Month = "Month";

        /// <summary>
        /// Normalize returns these exact spellings, so " day " becomes "Day". Null, blank or
        /// unknown input becomes Hour.
        /// </summary>
        public static readonly string[] All = { Hour, Day, Month };

        /// <summary>A canonical basis — anything unrecognised is per hour, the
        /// commonest shape.</summary>
        public static string Normalize(string b) =>
            All.FirstOrDefault(x => x.Equals((b ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? Hour;

        /// <summary>The unit of the work done under a basis.</summary>
        public static string UnitOf(string b) =>
            Normalize(b) switch { Day => "days", Month => "month", _ => "hrs" };
    }

    public sealed class TransportHireContract
    {
        public long Id { get; set; }

        /// <summary>
        /// Ids of zero or below print "New". Otherwise the number is padded to four digits, so 7
        /// gives "HC-0007", while 12345 prints in full.
        /// </summary>
        public string ContractNo => Id > 0 ? $"HC-{Id:0000}" : "New";

        public string CustomerId { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Site { get; set; } = "";

        /// <summary>Optional: which machine.</summary>
        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";

        /// <summary>
        /// Set when the object is built, at midnight of that day, with no time part.
        /// </summary>
        public DateTime ValidFrom { get; set; } = DateTime.Today;
        /// <summary>
        /// Null means open-ended, and ValidityText then prints only the start date.
        /// </summary>
        public DateTime? ValidTo { get; set; }

        /// <summary>Unit of work the rate is quoted on: <see cref="HireBasis"/>.</summary>
        public string RateBasis { get; set; } = HireBasis.Hour;

        /// <summary>The quoted rate, per <see cref="RateBasis"/>.</summary>
        public double Rate { get; set; }

        /// <summary>Hires arrive with or without their operator.</summary>
        public bool Operated { get; set; } = true;

        /// <summary>Diesel is supplied by the client.</summary>
        public bool DieselByClient { get; set; }

        /// <summary>Hours in a shift.</summary>
        public double DayHours { get; set; } = 8;

        /// <summary>Minimum hours a day (0 = none).</summary>
        public double MinHoursDay { get; set; }

        /// <summary>Quantity guaranteed a month (0 = none).</summary>
        public double GuaranteedQty { get; set; }

        /// <summary>Overtime rate per hour (0 = none).</summary>
        public double OtRate { get; set; }

        /// <summary>Idle/standby rate per hour (0 = none).</summary>
        public double IdleRate { get; set; }

        /// <summary>Breakdown/maintenance days allowed in a month.</summary>
        public double BreakdownDays { get; set; }

        /// <summary>One-off mobilisation and demobilisation charges (0 = none).</summary>
        public double MobAmount { get; set; }
        public double DemobAmount { get; set; }
        public string MobInvoice { get; set; } = "";
        public string DemobInvoice { get; set; } = "";

        public string Status { get; set; } = "Active";
        public string Notes { get; set; } = "";

        /// <summary>
        /// Exact, case-sensitive match: only "Active" counts, and "active" does not.
        /// </summary>
        public bool IsActive => Status == "Active";

        /// <summary>Per-month entries, keyed by month.</summary>
        public Dictionary<string, string> Months { get; set; } =
            new(StringComparer.Ordinal);

        // ── derived display ──

        public string ValidityText =>
            $"from {ValidFrom:dd-MM-yyyy}" + (ValidTo is { } d ? $" to {d:dd-MM-yyyy}" : "");

        /// <summary>
        /// Goes through Normalize, so an unrecognised basis still reports "hrs".
        /// </summary>
        public string Unit => HireBasis.UnitOf(RateBasis);

        public string RateText
        {
            get
            {
                // The basis prints as stored, lower-cased, so "Day" reads "per day".
                var t = $"{Rate:#,0.##} per {RateBasis.ToLowerInvariant()}";
                if (Operated) t += " · with operator";
                else t += " · bare";
                // The monthly guarantee is left out when the rate is already per month.
                if (RateBasis != HireBasis.Month && GuaranteedQty > 0) t += $" · {GuaranteedQty:0.##} {Unit} a month guaranteed";
                if (MinHoursDay > 0) t += $" · min {MinHoursDay:0.##} h a day";
                if (OtRate > 0) t += $" · OT {OtRate:#,0.##}/h";
                if (IdleRate > 0) t += $" · idle {IdleRate:#,0.##}/h";
                if (BreakdownDays > 0) t += $" · {BreakdownDays:0.##} breakdown day(s) allowed";
                if (MobAmount > 0) t += $" · mob {MobAmount:#,0.##}";
                if (DemobAmount > 0) t += $" · demob {DemobAmount:#,0.##}";
                if (DieselByClient) t += " · diesel by client";
                return t;
            }
        }

        /// <summary>Contract number, vehicle and, if any, site.</summary>
        public string Title => ContractNo + " · " + VehicleNo + (Site.Length > 0 ? " · " + Site : "");
    }

    /// <summary>One line of a hire bill.</summary>
    public sealed record HireBillLine(string Kind, string Text, double Qty, string Unit, double Rate)
    {
        /// <summary>
        /// Each line is rounded to cents on its own, so 12.5 × 333.333 = 4166.66625 bills as
        /// 4166.67.
        /// </summary>
        public double Amount => Math.Round(Qty * Rate, 2);

        /// <summary>The quantity as printed — "12.5 hrs", not "12.50000".</summary>
        public string QtyText => $"{Qty:0.##} {Unit}";
    }

    /// <summary>
    /// One day's working-hours record for a hired machine.
    /// </summary>
    public sealed class HireDay
    {
        public DateTime Date { get; set; }
        public double Worked { get; set; }
        public double Idle { get; set; }
        /// <summary>Breakdown/maintenance hours.</summary>
        public double Breakdown { get; set; }
        public double Diesel { get; set; }
        public List<TransportTrip> Logs { get; set; } = new();

        /// <summary>A day with breakdown hours and no working hours.</summary>
        public bool BreakdownDay => Breakdown > 0 && Worked <= 0;

        /// <summary>A day with log entries that isn't a breakdown day.</summary>
        public bool OnSite => Logs.Count > 0 && !BreakdownDay;

        public double Normal { get; set; }
        public double Overtime { get; set; }
        public double TopUp { get; set; }
    }

    /// <summary>
    /// One machine's bill for one period — its lines, days, logs and the total.
    /// </summary>
    public sealed class HireBill
    {
        public TransportHireContract Contract { get; set; } = new();
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public List<HireBillLine> Lines { get; set; } = new();
        public List<HireDay> Days { get; set; } = new();
        public List<TransportTrip> Logs { get; set; } = new();
        public List<string> Notes { get; set; } = new();
        public string Error { get; set; } = "";

        /// <summary>
        /// Sums the already-rounded line amounts, so the total always equals the sum of the printed
        /// lines.
        /// </summary>
        public double Total => Math.Round(Lines.Sum(l => l.Amount), 2);

        public string RunId => PelbeVanTransportHire.RunId(Contract, From, To);
    }
}

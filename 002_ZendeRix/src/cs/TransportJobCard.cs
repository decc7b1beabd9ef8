using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.cs
{
    /// <summary>Humanise a duration of days: "1 day", "2 days", "0.5 days", "3.5 days".</summary>
    internal static class TransportDays
    {
        /// <summary>1 → "1 day"; 0.5 → "0.5 days"; 3.50 → "3.5 days". One decimal place.</summary>
        public static string Text(double d)
            => Math.Abs(d - 1) < 0.05 ? "1 day" : $"{d:0.#} days";
    }

    /// <summary>
    /// A service plan: a job/preventive schedule per vehicle — "service every 5000 km"
    /// or "every 30 days" — so due-work is visible instead of remembered.
    /// </summary>
    public sealed class TransportServicePlan
    {
        public long Id { get; set; }
        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";

        /// <summary>e.g. "Engine oil change".</summary>
        public string Task { get; set; } = "";

        /// <summary>0 = not a distance interval.</summary>
        public double EveryDistance { get; set; }

        /// <summary>Engine-hours interval. 0 = not an hours interval.</summary>
        public double EveryHours { get; set; }

        /// <summary>0 = not a day interval.</summary>
        public int EveryDays { get; set; }

        /// <summary>
        /// A null LastDate shows as "never". A LastOdo or LastHmr of 0 is left out of LastText.
        /// </summary>
        public DateTime? LastDate { get; set; }
        public double LastOdo { get; set; }
        public double LastHmr { get; set; }
        public bool Active { get; set; } = true;

        /// <summary>Current readings of the vehicle, so the dues are computed against today.</summary>
        public double CurrentOdo { get; set; }
        public double CurrentHmr { get; set; }

        /// <summary>The interval, as text — "5,000 km / 90 days".</summary>
        public string EveryText => string.Join(" / ", new[] {
            EveryDistance > 0 ? $"{EveryDistance:#,0.##} km" : "",
            EveryHours    > 0 ? $"{EveryHours:#,0.##} h" : "",
            EveryDays     > 0 ? TransportDays.Text(EveryDays) : ""}.Where(x => x.Length > 0));

        /// <summary>
        /// Example output: "dd-MM-yyyy at 12,500 · 340.5 h". The odometer is shown with no decimals
        /// and the hours with one.
        /// </summary>
        public string LastText => LastDate is null ? "never"
            : $"{LastDate:dd-MM-yyyy}" + (LastOdo > 0 ? $" at {LastOdo:#,0}" : "") + (LastHmr > 0 ? $" · {LastHmr:#,0.#} h" : "");

        /// <summary>
        /// DueText, IsDue and IsOverdue are plain settable values; nothing in this class works them
        /// out from the intervals.
        /// </summary>
        public string DueText { get; set; } = "";
        public bool IsDue { get; set; }
        public bool IsOverdue { get; set; }
    }

    /// <summary>One part consumed on a job — stock out at cost.</summary>
    public sealed class JobPart
    {
        public string ItemUid { get; set; } = "";
        public string ItemName { get; set; } = "";
        public double Qty { get; set; }
        public string Unit { get; set; } = "";

        /// <summary>Cost per unit at issue time.</summary>
        public double UnitCost { get; set; }

        /// <summary>
        /// Each line is rounded to 2 decimals on its own, e.g. 3 × 4.456 = 13.368 → 13.37.
        /// </summary>
        public double Amount => Math.Round(Qty * UnitCost, 2);
    }

    /// <summary>
    /// A vehicle break-down / workshop job card — the front end of the truck's history.
    ///
    /// Open/Closed. Opened when the vehicle goes in; closed when it comes back and what was done
    /// is recorded. The gap between those two is carried as `DowntimeDays`.
    ///
    /// Two money heads: parts from stock, and labour/outside work.
    /// </summary>
    public sealed class TransportJob
    {
        /// <summary>
        /// An Id of 0 or below means unsaved ("New"). Saved ids are padded to four digits: 7 →
        /// "JOB-0007", and 12345 stays "JOB-12345".
        /// </summary>
        public long Id { get; set; }

        /// <summary>"JOB-0001"; "New" until saved.</summary>
        public string JobNo => Id <= 0 ? "New" : $"JOB-{Id:0000}";

        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";

        /// <summary>null while the truck is still in the workshop.</summary>
        public DateTime? DateOut { get; set; }

        /// <summary>
        /// This uses local time, the same clock DowntimeDays reads while the job is open.
        /// </summary>
        public DateTime DateIn { get; set; } = DateTime.Now;

        /// <summary>Odometer / engine hours as they stood on the way in.</summary>
        public double Odo { get; set; }
        public double Hmr { get; set; }

        /// <summary>What the truck came in for — "wheel bearing, right front".</summary>
        public string Complaint { get; set; } = "";

        /// <summary>What the workshop actually did. Filled on close.</summary>
        public string WorkDone { get; set; } = "";

        /// <summary>The service plans this job satisfied. Empty = an unplanned repair.</summary>
        public List<long> PlanIds { get; set; } = new List<long>();

        // ── Parts from stock ────────────────────────────────────────────────
        public List<JobPart> Parts { get; set; } = new List<JobPart>();
        /// <summary>
        /// This sums the already-rounded line amounts, so the total matches the lines as shown.
        /// Rounding again clears floating-point noise from the sum.
        /// </summary>
        public double PartsAmount => Math.Round(Parts.Sum(p => p.Amount), 2);
        public string PartsExpId { get; set; } = "";   // the MySQL expense this parts charge posted under

        // ── Work done outside (garage bill, alignment, welding) ─────────────
        public double OutsideAmount { get; set; }
        public string OutsidePaidFromId { get; set; } = "";
        public string OutsideBillNo { get; set; } = "";
        public string OutsideExpId { get; set; } = "";

        /// <summary>"Open" while the vehicle is in the workshop.</summary>
        public string Status { get; set; } = "Open";

        /// <summary>
        /// This is an exact, case-sensitive match, so any other Status value, including "open",
        /// counts as closed.
        /// </summary>
        public bool IsOpen => Status == "Open";

        /// <summary>Days the truck sat off the road. Ongoing while open.</summary>
        public double DowntimeDays
            => Math.Round(((DateOut ?? DateTime.Now) - DateIn).TotalDays, 1);

        public string Title => JobNo + " · " + VehicleNo;

        /// <summary>
        /// DowntimeDays is rounded to one decimal, so "1 day" appears only at exactly 1.0. Other
        /// values read like "0.3 days" or "0 days".
        /// </summary>
        public string StatusText => IsOpen
            ? $"Open · {TransportDays.Text(DowntimeDays)}"
            : $"Closed {DateOut:dd-MM-yyyy} · {TransportDays.Text(DowntimeDays)} off the road";
    }

    /// <summary>
    /// A tyre, tracked from delivery to scrap and every fitting between.
    ///
    /// The row's Status is where the tyre is — "Store" or "Fitted" among others. `VehicleId` /
    /// `VehicleNo` / `Position` say where it sits while Status is "Fitted".
    /// </summary>
    public sealed class TransportTyre
    {
        public long Id { get; set; }

        public string SerialNo { get; set; } = "";
        public string Brand { get; set; } = "";
        public string Size { get; set; } = "";
        public DateTime BoughtDate { get; set; } = DateTime.Today;
        public double Cost { get; set; }

        /// <summary>
        /// Status is compared exactly against "Fitted". RunNow and WhereText use the vehicle and
        /// Position only in that state; otherwise WhereText shows the raw status.
        /// </summary>
        public string Status { get; set; } = "Store";
        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        /// <summary>The tyre's slot on the vehicle while fitted.</summary>
        public string Position { get; set; } = "";

        /// <summary>Distance run in earlier fittings.</summary>
        public double RunBefore { get; set; }

        /// <summary>Odometer when the CURRENT fitting began. 0 when not fitted.</summary>
        public double FittedOdo { get; set; }

        /// <summary>The truck's odometer right now, so the tyre's run can be shown live.</summary>
        public double CurrentOdo { get; set; }

        /// <summary>Run of the current fitting; the whole run is earlier stints + this one.</summary>
        public double RunNow => Status == "Fitted" && CurrentOdo > FittedOdo
            ? CurrentOdo - FittedOdo : 0;
        /// <summary>
        /// RunNow counts only while the tyre is fitted and the odometer has moved past FittedOdo,
        /// so a lower reading adds nothing. Example: 40,000 before, fitted at 120,000, now 125,500
        /// → 45,500. With a Cost of 30,000 and a RetreadCost of 6,000, CostPerDistance is 36,000 /
        /// 45,500 → 0.791. A zero run gives 0 instead of dividing by zero.
        /// </summary>
        public double TotalRun => Math.Round(RunBefore + RunNow, 1);

        /// <summary>Money spent retreading this tyre.</summary>
        public double RetreadCost { get; set; }

        /// <summary>Cost per KM so far.</summary>
        public double CostPerDistance
            => TotalRun > 0 ? Math.Round((Cost + RetreadCost) / TotalRun, 3) : 0;

        /// <summary>
        /// This starts empty, so a new tyre never has a null history.
        /// </summary>
        public List<TyreEvent> Events { get; set; } = new List<TyreEvent>();

        public string Notes { get; set; } = "";

        /// <summary>Where it is — vehicle and slot while fitted, else the status.</summary>
        public string WhereText => Status == "Fitted"
            ? $"{VehicleNo} · {Position}"
            : Status;
    }

    /// <summary>
    /// One row of a tyre's life — delivered, fitted, unfitted, retreaded, scrapped.
    /// </summary>
    public sealed record TyreEvent(DateTime Date, string Action, string VehicleNo, string Position,
                                   double Odo, double Run, double Cost);
}

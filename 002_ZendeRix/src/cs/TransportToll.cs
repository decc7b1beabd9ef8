/*
 * Holds one toll ledger entry as settable properties, with empty-string defaults so the computed
 * display and status properties below can test lengths and compare values directly.
 */
using System;
using System.Globalization;
using MySqlConnector;

namespace ZendeRix.cs
{
    // Toll / FASTag ledger entry.
    public sealed class TransportToll
    {
        public long Id { get; set; }
        public DateTime TxnTime { get; set; }
        public double Amount { get; set; }
        public string Kind { get; set; } = "Toll";
        public string Source { get; set; } = "";
        public string TxnRef { get; set; } = "";
        public string VehicleText { get; set; } = "";
        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public string Place { get; set; } = "";
        public string TripNo { get; set; } = "";
        public string DriverId { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string Treatment { get; set; } = "Company";
        public string Status { get; set; } = "Open";
        public string ExpId { get; set; } = "";
        public string JvNo { get; set; } = "";
        public string Flag { get; set; } = "";
        public string Notes { get; set; } = "";

        /// <summary>
        /// The invariant culture keeps this day-month-year text the same under any machine locale.
        /// </summary>
        public string TimeText => TxnTime.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
        /// <summary>
        /// A non-empty VehicleId selects the matched form, e.g. VehicleNo "KA01", empty TripNo and
        /// DriverName "D1" give "KA01 · no trip · D1"; otherwise the raw VehicleText is shown with
        /// " · no vehicle".
        /// </summary>
        public string MatchText => VehicleId.Length > 0
            ? VehicleNo + (TripNo.Length > 0 ? " · " + TripNo : " · no trip") + (DriverName.Length > 0 ? " · " + DriverName : "")
            : VehicleText + " · no vehicle";
        /// <summary>
        /// Comparison is exact and case-sensitive, so any other Status leaves both IsOpen and
        /// IsPosted false.
        /// </summary>
        public bool IsOpen => Status == "Open";
        public bool IsPosted => Status == "Posted";
    }
}

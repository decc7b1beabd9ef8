/*
 * Holds one row of the vehicle-wise expense report as plain settable properties, plus a short text
 * form of its date for display.
 */
using MySql.Data.MySqlClient;
using System;

namespace ZendeRix.cs
{
    /// <summary>
    /// One row of the vehicle-wise expense report.
    /// </summary>
    public sealed class RecoverableExpense
    {
        public string ExpId { get; set; } = "";
        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public DateTime Date { get; set; }
        public string Category { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public double Amount { get; set; }
        public string LedgerId { get; set; } = "";
        public string Notes { get; set; } = "";

        /// <summary>
        /// Uses the invariant culture and drops the year, so 5 March of any year shows as 05-03.
        /// </summary>
        public string DateText => Date.ToString("dd-MM", System.Globalization.CultureInfo.InvariantCulture);
    }
}

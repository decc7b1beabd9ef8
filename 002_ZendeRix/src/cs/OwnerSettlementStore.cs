using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZendeRix.cs
{
    /// <summary>
    /// One settlement ledger entry (what we owe the owner).  Lines are the
    /// individual trips / rent lines it was computed from.
    /// </summary>
    public sealed class OwnerSettlement
    {
        public long Id { get; set; }
        public string SettlementNo { get; set; } = "";
        public DateTime SettleDate { get; set; } = DateTime.Today;
        public string OwnerId { get; set; } = "";
        public string OwnerName { get; set; } = "";
        public string JvNo { get; set; } = "";
        public DateTime? PeriodFrom { get; set; }
        public DateTime? PeriodTo { get; set; }
        public double Gross { get; set; }
        public double Deductions { get; set; }
        public double Net { get; set; }
        public double GstPct { get; set; }
        public double GstTaxable { get; set; }
        public double Igst { get; set; }
        public double Cgst { get; set; }
        public double Sgst { get; set; }
        /// <summary>
        /// Rounded so that leftover fractions from double addition do not show, e.g. 9.0000001
        /// becomes 9.
        /// </summary>
        public double GstTotal => Math.Round(Igst + Cgst + Sgst, 2);
        public double TdsPct { get; set; }
        public double TdsBase { get; set; }
        public double TdsAmount { get; set; }
        public double Paid { get; set; }
        /// <summary>
        /// Only a Posted entry can have anything due, so any other status gives 0. Overpayment is
        /// floored at 0. For example, Net 1000.004 with Paid 400 gives 600.00, and Paid 1200 gives
        /// 0.
        /// </summary>
        public double Due => Status == "Posted" ? Math.Max(0, Math.Round(Net - Paid, 2)) : 0;

        // Snapshots of the owner's statutory IDs as they stood at settlement time.
        public string OwnerGst { get; set; } = "";
        public string TdsNote { get; set; } = "";
        public string TdsPan { get; set; } = "";
        /// <summary>
        /// Status is compared by exact, case-sensitive text: "Posted" and "Cancelled".
        /// </summary>
        public string Status { get; set; } = "Posted";
        public string CancelReason { get; set; } = "";
        public string Notes { get; set; } = "";
        public string UserName { get; set; } = "";
        public List<OwnerSettlementLine> Lines { get; set; } = new List<OwnerSettlementLine>();

        // Remittance status, derived from Paid.
        public bool IsCancelled => Status == "Cancelled";
        /// <summary>
        /// Due is already rounded to 2 places, so above 0.005 means at least 0.01 is owed.
        /// </summary>
        public bool CanPay => !IsCancelled && Due > 0.005;
        /// <summary>
        /// Cancelled is checked first. Because Due is 0 for any status other than Posted, such an
        /// entry also reads "Paid".
        /// </summary>
        public string DueState => IsCancelled ? "Cancelled" : (Due <= 0.005 ? "Paid" : (Paid > 0.005 ? "Part paid" : "Unpaid"));

        // Display form of SettleDate, no time part, dd-MM-yyyy.
        public string DateText => SettleDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
    }

    public sealed class OwnerSettlementLine
    {
        public string LineType { get; set; } = "Trip";   // Trip, Rent, Advance, Other
        public string RefNo { get; set; } = "";
        public DateTime RefDate { get; set; }
        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public string Basis { get; set; } = "";          // e.g. Advance 2000 MTS @ Rs.6.75
        public double Qty { get; set; }
        public string Unit { get; set; } = "";
        public double Rate { get; set; }
        public double Amount { get; set; }
        public string LedgerId { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>The owner-bill GST choice: no GST breakup, GST under reverse
    /// charge at a flat 5%, or plain forward GST with a free rate.</summary>
    public sealed record OwnerGstChoice(string Mode, double Pct)
    {
        public const string None = "";
        public const string Rcm5 = "RCM5";
        public const string Forward = "FCM";
        /// <summary>
        /// Value equality means any (None, 0) choice compares equal to this shared instance.
        /// </summary>
        public static readonly OwnerGstChoice NoGst = new OwnerGstChoice(None, 0);
    }
}

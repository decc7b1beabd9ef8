/*
 * Defines the stock audit data shapes: one audit's report with its result and log, a listing of
 * audit rows for a date range, and the feedback line for a single scan. Most of it is read and
 * written through Newtonsoft.Json, so property names are the wire names. The read-only Text and
 * Kind properties build display strings from the stored values, handing number and time formatting
 * to StockAuditFormat. The list properties start empty rather than null, so views can iterate them
 * without checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZendeRix.Models;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// Bundles one audit's info, its computed result and its activity log; the posted flag tells
    /// whether the result was written or only previewed.
    /// </summary>
    public class StockAuditReport
    {
        public StockAuditInfo audit { get; set; }

        /// <summary>
        /// False = result is a preview, nothing written.
        /// </summary>
        public bool posted { get; set; }

        public StockAuditResult result { get; set; }

        public List<StockAuditLogEntry> log { get; set; } = new List<StockAuditLogEntry>();
    }

    public class StockAuditResult
    {
        public int countedLines { get; set; }
        public int matched { get; set; }
        public int over { get; set; }

        /// <summary>
        /// short is a C# keyword, so the property is named shortage and mapped back to the JSON
        /// name short.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("short")]
        public int shortage { get; set; }

        public int zeroedLines { get; set; }

        public int adjustedLines { get; set; }

        public double qtyGain { get; set; }

        public double qtyLoss { get; set; }

        public double? valueGain { get; set; }
        public double? valueLoss { get; set; }
        public double? netValue { get; set; }

        public List<StockAuditResultLine> lines { get; set; } = new List<StockAuditResultLine>();

        public List<StockAuditResultLine> zeroed { get; set; } = new List<StockAuditResultLine>();

        public StockAuditUncounted uncounted { get; set; }
        public string narration { get; set; } = "";

        public string postedAt { get; set; } = "";

        public string postedBy { get; set; } = "";

        public string adjustmentNo { get; set; } = "";

        public int skippedOtherAudits { get; set; }

        public List<StockAuditOverlap> otherAudits { get; set; } = new List<StockAuditOverlap>();

        public string zeroBlockedBy { get; set; } = "";

        /// <summary>
        /// Reads only the zeroedLines count and not the zeroed list, so the count alone decides
        /// whether zeroed lines are treated as present.
        /// </summary>
        public bool HasZeroed { get { return zeroedLines > 0; } }

        /// <summary>
        /// An uncounted block whose query failed carries an error and is not shown.
        /// </summary>
        public bool HasUncounted
        {
            get
            {
                // A null block also yields false; an error that is null or empty counts as no
                // error.
                return uncounted != null
                    && string.IsNullOrEmpty(uncounted.error);
            }
        }
    }

    public class StockAuditLogEntry
    {
        public string at { get; set; } = "";

        public string byName { get; set; } = "";

        public string action { get; set; } = "";
        public string text { get; set; } = "";

        /// <summary>
        /// Display form of <see cref="at"/>.
        /// </summary>
        public string AtText { get { return StockAuditFormat.When(at); } }
    }

    public class StockAuditRecentScan
    {
        /// <summary>
        /// Defaults to the local time when the object is created, so a scan that is never given a
        /// time is stamped at construction.
        /// </summary>
        public DateTime At { get; set; } = DateTime.Now;
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";

        public string Label { get; set; } = "";

        /// <summary>The change applied (negative = deducted); 0 where the line was SET or unknown.</summary>
        public double Delta { get; set; }

        /// <summary>The count AFTER the scan, where the server knew it.</summary>
        public double? Counted { get; set; }

        public string Error { get; set; } = "";

        public bool IsError
        {
            // Any non-empty Error marks the scan as failed, and that switches DeltaText off.
            get { return Error.Length > 0; }
        }

        public string AtText { get { return At.ToString("HH:mm:ss", CultureInfo.CurrentCulture); } }

        public string DeltaText
        {
            // An error has no delta worth showing — the verdict IS the line.
            get
            {
                if (IsError) return "";
                // An exact zero is shown as set, so a scan whose change really was zero also reads
                // set. A Delta of -2, for example, goes on to StockAuditFormat.Signed.
                if (Delta == 0) return "set";
                return StockAuditFormat.Signed(Delta);
            }
        }

        public string CountedText
        {
            // A null Counted gives an empty string; a value of 12 gives "= " followed by
            // StockAuditFormat.Qty(12).
            get { return Counted == null ? "" : "= " + StockAuditFormat.Qty(Counted); }
        }
    }

    public class StockAuditReportList
    {
        public string from { get; set; } = "";
        public string to { get; set; } = "";

        public bool showCost { get; set; }

        public List<StockAuditReportRow> rows { get; set; } = new List<StockAuditReportRow>();
    }

    public class StockAuditReportRow
    {
        public int id { get; set; }
        public string auditNo { get; set; } = "";
        public string name { get; set; } = "";
        public string locationId { get; set; } = "";
        public string locationName { get; set; } = "";

        public string status { get; set; } = "";
        public bool blind { get; set; }
        public List<string> departments { get; set; } = new List<string>();

        public string createdAt { get; set; } = "";
        public string createdBy { get; set; } = "";
        public string closedAt { get; set; } = "";
        public string closedBy { get; set; } = "";

        public string adjustmentNo { get; set; } = "";

        public int lineCount { get; set; }
        public int itemCount { get; set; }
        public double scanCount { get; set; }

        public bool hidden { get; set; }

        public bool fromPostedResult { get; set; }

        public int? matched { get; set; }
        public int? over { get; set; }

        /// <summary>
        /// Mapped to the JSON name short, as in StockAuditResult; null here and in the fields below
        /// means the row carries no figure for it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("short")]
        public int? shortage { get; set; }

        public int? zeroed { get; set; }

        public double? qtyGain { get; set; }
        public double? qtyLoss { get; set; }

        public double? valueGain { get; set; }
        public double? valueLoss { get; set; }
        public double? netValue { get; set; }

        public int SlNo { get; set; }

        public string CreatedText { get { return StockAuditFormat.When(createdAt); } }
        public string ClosedText { get { return StockAuditFormat.When(closedAt); } }

        public string ScopeText
        {
            get
            {
                // An empty department list means the audit had no department limit; for example,
                // Dairy and Bakery give "Dairy, Bakery".
                return departments.Count == 0
                    ? "All departments"
                    : string.Join(", ", departments);
            }
        }

        /// <summary>
        /// Both pass the nullable quantities straight to StockAuditFormat.Signed, which also
        /// receives null when no figure is present.
        /// </summary>
        public string GainText { get { return StockAuditFormat.Signed(qtyGain); } }
        public string LossText { get { return StockAuditFormat.Signed(qtyLoss); } }

        public string NetKind
        {
            get
            {
                // A missing netValue gives an empty kind, so no verdict is shown.
                if (netValue == null) return "";
                // Any net whose magnitude is under 0.005 counts as a match: 0.004 or -0.003 read
                // as match, -0.01 as short and 3.2 as over.
                if (Math.Abs((double)netValue) < 0.005) return "match";
                return (double)netValue > 0 ? "over" : "short";
            }
        }
    }
}

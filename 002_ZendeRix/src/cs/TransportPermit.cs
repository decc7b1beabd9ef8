namespace ZendeRix.cs;

/// <summary>One transporter permit / MoU / e-way limit - the allowed quantity in the permit unit, royalty rate and DMF %, balance, lifecycle.</summary>
public sealed class TransportPermit
{
    /// <summary>
    /// Compared against UsedPct, which includes exactly 90%.
    /// </summary>
    public const double LowAtPct = 90; // % used that raises the "running low" alert

    public long Id { get; set; }
    public string PermitNo { get; set; } = "";
    public string PermitType { get; set; } = "Transit pass";    // see PelbeVanTransport.PermitTypes
    public string Source { get; set; } = "";
    public string Material { get; set; } = "";
    public double QtyAllowed { get; set; }
    public string Unit { get; set; } = "MT";
    public DateTime ValidFrom { get; set; } = DateTime.Today;
    public DateTime? ValidTo { get; set; }
    public double RoyaltyRate { get; set; }
    public double DmfPct { get; set; }
    public string JvNo { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Status { get; set; } = "Active";              // Active / Closed
    public double QtyUsed { get; set; }
    public int Trips { get; set; }

    /// <summary>Allowance left in the permit unit, rounded to 4 (zero or less means nothing is left - the alert says Used up).</summary>
    public double Balance => Math.Round(QtyAllowed - QtyUsed, 4);
    /// <summary>% of the allowance used, capped at 100 for the progress bar.</summary>
    public double UsedPct => QtyAllowed > 0 ? Math.Min(100, QtyUsed * 100 / QtyAllowed) : 0;
    /// <summary>"23.605 MT left" - the dashboard line.</summary>
    public string LeftText => $"{Balance:#,0.###} {Unit} left";
    /// <summary>
    /// Any status other than "Closed" counts as active, including a blank one.
    /// </summary>
    public bool IsActive => Status != "Closed";
    /// <summary>The health cue - expired / expires soon (within 7 days) / used up / running low (90% used) / '' (fine).</summary>
    public string Alert
    {
        get
        {
            // Order matters: an expired permit would also pass the "Expires soon" test, and expiry
            // outranks usage alerts.
            if (IsExpiredOn(DateTime.Today)) return "Expired";
            // The window runs from today through 7 days ahead. A permit ending today is "Expires
            // soon", not expired.
            if (ValidTo.HasValue && ValidTo.Value.Date <= DateTime.Today.AddDays(7)) return "Expires soon";
            // Balance is rounded to 4 places, so a tiny leftover remainder still reads as used up.
            // A permit with zero allowed quantity lands here.
            if (Balance <= 0) return "Used up";
            if (QtyAllowed > 0 && UsedPct >= LowAtPct) return "Running low";
            return "";
        }
    }
    /// <summary>Allowance x rate x (1 + DMF) to the paise; QtyAllowed counts in the permit Unit.</summary>
    public double RoyaltyTotal => Math.Round(QtyAllowed * RoyaltyRate * (1 + DmfPct / 100), 2);
    /// <summary>
    /// Not capped at the allowance. For example, 100 MT used at rate 50 with 30% DMF gives
    /// 100*50*1.3 = 6500.
    /// </summary>
    public double RoyaltyUsed => Math.Round(QtyUsed * RoyaltyRate * (1 + DmfPct / 100), 2);
    /// <summary>True when the date is past the window (no end date = open ended).</summary>
    public bool IsExpiredOn(DateTime d) => ValidTo.HasValue && d.Date > ValidTo.Value.Date;
    /// <summary>The validity line - "01-07-2026 to 30-06-2027" or "01-07-2026 onward" (no end date = open ended).</summary>
    public string ValidityText => $"{ValidFrom:dd-MM-yyyy}{(ValidTo.HasValue ? $" to {ValidTo:dd-MM-yyyy}" : " onward")}";
    /// <summary>The dashboard card sub-line - "Royalty slip · Quarry A · 01-07-2026 to 30-06-2027".</summary>
    public string SubText => string.Join(" · ", new[] { PermitType, Source, ValidityText }.Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>The dashboard card third line - "<used> of <allowed> <unit> used · <left> left · <n> trip(s)".</summary>
    public string UsageText => $"{QtyUsed:0.###} of {QtyAllowed:0.###} {Unit} used · {Balance:0.###} left · {Trips} trip(s)";
}

using System;

namespace ZendeRix.VM.Crm;

/// <summary>One reward-points entry of the sales points report, as shown (all text).</summary>
public class SalesPointReport
{
    /// <summary>dd-MM-yyyy.</summary>
    public string Date { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Invoice { get; set; } = "";
    public string Reward { get; set; } = "";

    public SalesPointReport ShallowCopy() => (SalesPointReport)MemberwiseClone();
}

/// <summary>One reward-points entry as read from the database.</summary>
public class SalesPointReportRow
{
    public DateTime? Date { get; set; }
    public string CustomerName { get; set; } = "";
    public string Invoice { get; set; } = "";
    public double Reward { get; set; }
}

using Newtonsoft.Json;

namespace ZendeRix.Models;

/// <summary>
/// A sales deal of the CRM pipeline, stored as `moredetails` of its `deals` row (the row id is
/// <see cref="idx"/>): what is sold, to whom, its value, stage, win probability and expected close.
/// </summary>
public class DealModel
{
    /// <summary>The stages a deal goes through; Won and Lost close it.</summary>
    public static IReadOnlyList<string> Stages { get; } = new List<string>
    {
        "Prospect", "Qualified", "Proposal", "Negotiation", "Won", "Lost",
    };

    /// <summary>The `deals` row id ("" until saved).</summary>
    [JsonIgnore] public string idx { get; set; } = "";
    public string Title { get; set; } = "";
    public string ContactName { get; set; } = "";
    public double Value { get; set; }
    public string Stage { get; set; } = "Prospect";
    /// <summary>The chance of winning in percent.</summary>
    public int Probability { get; set; }
    public DateTime? ExpectedCloseAt { get; set; }
    /// <summary>The lead (its idx) the deal came from, when any.</summary>
    public string LeadId { get; set; } = "";
    public string AssignedStaffId { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    /// <summary>True while the deal is neither won nor lost.</summary>
    [JsonIgnore] public bool IsOpen => !IsWon && !string.Equals(Stage, "Lost", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsWon => string.Equals(Stage, "Won", StringComparison.OrdinalIgnoreCase);
    /// <summary>The value weighted by the win probability.</summary>
    [JsonIgnore] public double WeightedValue => Value * Math.Clamp(Probability, 0, 100) / 100.0;
}

/// <summary>The pipeline totals of the deals list.</summary>
public class DealForecast
{
    public int OpenCount { get; set; }
    public double OpenValue { get; set; }
    /// <summary>The open deals' values weighted by their probability.</summary>
    public double WeightedOpenValue { get; set; }
    public int WonCount { get; set; }
    public double WonValue { get; set; }
}

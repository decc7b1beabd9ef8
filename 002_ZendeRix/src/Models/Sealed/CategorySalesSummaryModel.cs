namespace ZendeRix.Models.Sealed;

/// <summary>
/// Sales of one item category over a period: the summed bill total and quantity
/// (day close department summary).
/// </summary>
public sealed class CategorySalesSummaryModel
{
    public string Category { get; init; } = "";
    public double? Total { get; init; }
    public double? Count { get; init; }
}

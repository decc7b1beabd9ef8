namespace ZendeRix.Models.Sealed;

/// <summary>One account transaction row as read for the account transaction report.</summary>
public sealed class AccountTransactionDataFlow
{
    public string? mode { get; init; }
    public string? Narration { get; init; }
    public DateTime? Date { get; init; }
    public string? BeneID { get; init; }
    public double? Debit { get; init; }
    public double? Credit { get; init; }
    public string? RefNo { get; init; }
    public string? Name { get; init; }
}

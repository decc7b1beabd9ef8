/*
 * Carries one cheque report row as init-only values fixed when the row is built; every field is
 * nullable, so a column that is not set stays null.
 */
namespace ZendeRix.Models.Sealed;

/// <summary>One cheque transaction row as read for the cheque report.</summary>
public sealed class ChequeReportDataRow
{
    public string? TxnId { get; init; }
    public DateTime? EntryDate { get; init; }
    public DateTime? ChequeDate { get; init; }
    public string? Refference { get; init; }
    public string? Narration { get; init; }
    public string? SincAID { get; init; }
    public string? TxnPrefix { get; init; }
    public string? TxnEntryNo { get; init; }
    public string? Bank { get; init; }
    public string? Beneficiary { get; init; }
    public double? Amount { get; init; }
    /// <summary>
    /// Null when not set, which is not the same as zero days.
    /// </summary>
    public int? Days { get; init; }
    public string? CheqStatus { get; init; }
}

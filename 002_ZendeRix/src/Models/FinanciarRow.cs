/*
 * Holds one financed bill as read. Every column is nullable and init-only, so a row is fixed once
 * built and any column may be absent.
 */
namespace ZendeRix.Models
{
    /// <summary>One financed bill as read for the financier report, before conversion.</summary>
    public sealed class FinanciarRow
    {
        public double? Slno { get; init; }
        public string? InvoiceNo { get; init; }
        public DateTime? OrderDate { get; init; }
        public DateTime? InvoiceDate { get; init; }
        public string? Customer { get; init; }
        /// <summary>
        /// Amounts are nullable doubles, and C# lifted arithmetic turns any null operand into a
        /// null result: SubTotal 100 minus a null Discount gives null, not 100. Callers must choose
        /// a value for null before summing.
        /// </summary>
        public double? SubTotal { get; init; }
        public double? Discount { get; init; }
        public double? TaxAmd { get; init; }
        public double? RoundOff { get; init; }
        public double? Total { get; init; }
        public double? FreightCharge { get; init; }
        public double? TotalWithFreight { get; init; }
        public double? AgentCommission { get; init; }
        public string? Method { get; init; }
        public string? Ccc { get; init; }
        public double? AdvanceAmount { get; init; }
        public double? TenderCash { get; init; }
        public double? UPI { get; init; }
        public double? Card { get; init; }
        public double? Due { get; init; }
        public double? Wallet { get; init; }
        public double? Bal { get; init; }
        public double? FinanceAmount { get; init; }
        public string? FinanceName { get; init; }
        public string? Mode { get; init; }
        public string? Table { get; init; }
        /// <summary>
        /// ClosingTime is kept as text, unlike the two dates above, so it is not parsed or checked
        /// here.
        /// </summary>
        public string? ClosingTime { get; init; }
        public string? Extra { get; init; }
    }
}

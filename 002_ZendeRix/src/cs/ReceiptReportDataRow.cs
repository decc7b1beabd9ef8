/*
 * Holds one voucher row for the receipt, payment and contra report as a plain mutable record with
 * no logic. The string properties start as empty strings, so a field a row leaves unset reads as
 * blank rather than null.
 */
namespace ZendeRix.cs
{
    /// <summary>A receipt, payment or contra voucher as the voucher report reads it (PelbeVanFinanceHelper2).</summary>
    public class ReceiptReportDataRow
    {
        public int id { get; set; }
        /// <summary>
        /// Left unset, this stays at DateTime.MinValue.
        /// </summary>
        public DateTime date { get; set; }
        public string VoucherNO { get; set; } = "";
        public string Receiptid { get; set; } = "";
        public string ReceiptFrom { get; set; } = "";
        public string ReceiptAccount { get; set; } = "";
        public string PaymentTo { get; set; } = "";
        public string PaymentAccount { get; set; } = "";
        public string ContraTo { get; set; } = "";
        public string ContraAccount { get; set; } = "";
        public string Narration { get; set; } = "";
        public string AC { get; set; } = "";
        public string PaymentMethod { get; set; } = "";
        public string AgentName { get; set; } = "";
        public string journalRef { get; set; } = "";
        public string Reference { get; set; } = "";
        public double Amount { get; set; }
        public string ParticularId { get; set; } = "";
        public string LastEditedUser { get; set; } = "";
    }
}

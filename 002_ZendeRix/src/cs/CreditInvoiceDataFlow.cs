namespace ZendeRix.cs
{
    /// <summary>A credit bill of a party that a payment can settle (chk: picked), as PelbeVanFinanceHelper2 reads it.</summary>
    public class CreditInvoiceDataFlow
    {
        public bool chk { get; set; }
        public DateTime Date { get; set; }
        public string InvoiceNo { get; set; } = "";
        public double GTotal { get; set; }
    }
}

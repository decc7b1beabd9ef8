namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// One cheque of the cheque management screen as its print and Excel export list it: the
    /// voucher, both accounts, the cheque's number, date and state, and the amount.
    /// </summary>
    public class Acctransprint
    {
        public string id { get; set; } = "";
        public DateTime Date { get; set; }
        public string Voucher { get; set; } = "";
        public string FromAccountname { get; set; } = "";
        public string ToAccountname { get; set; } = "";
        public string Narration { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Paymentmethod { get; set; } = "";
        public DateTime? ChequeDate { get; set; }
        public string ChequeNumber { get; set; } = "";
        public string CheqStatus { get; set; } = "";
        public string chqremark { get; set; } = "";
        public double Amount { get; set; }

        public Acctransprint ShallowCopy() => (Acctransprint)MemberwiseClone();
    }
}

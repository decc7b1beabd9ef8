namespace ZendeRix.VM.Finance
{
    /// <summary>One row of the card / UPI / wallet settlement query, before it is shown as a UPIWallet.</summary>
    public class WalletUpiCardDataRow
    {
        public string InvoiceNo { get; set; } = "";
        public string invoicetype { get; set; } = "";
        public DateTime Date { get; set; }
        public string Customer { get; set; } = "";
        public string Method { get; set; } = "";
        public string refinvoice { get; set; } = "";
        public double SubTotal { get; set; }
        public double Discount { get; set; }
        public double Taxamd { get; set; }
        public double? InvoiceTotal { get; set; }
        public string PaidAmount { get; set; } = "";
        public double? CardAmount { get; set; }
        /// <summary>"Pending", "confirm", "Partial" or (v1) the REC reference of the settlement.</summary>
        public string Status { get; set; } = "";
        public string ver { get; set; } = "";
        public string accID { get; set; } = "";
        public string Comm { get; set; } = "";
        /// <summary>The part already settled (Partial rows).</summary>
        public double SettledAmt { get; set; }
    }
}

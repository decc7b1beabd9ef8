namespace ZendeRix.Models
{
    /// <summary>
    /// What the IRP returns for a registered e-invoice: the IRN, the acknowledgement number and
    /// date, the signed invoice and QR code, and the e-way bill made with it.
    /// </summary>
    public class IRNData
    {
        public long AckNo { get; set; }
        public DateTime? AckDt { get; set; }
        public string Irn { get; set; } = "";
        public string SignedInvoice { get; set; } = "";
        public string SignedQRCode { get; set; } = "";
        public string Status { get; set; } = "";
        public long? EwbNo { get; set; }
        public string EwbDt { get; set; } = "";
        public string EwbValidTill { get; set; } = "";
        public string Remarks { get; set; } = "";

        public IRNData ShallowCopy() => (IRNData)MemberwiseClone();

        public void Dispose()
        {
            AckNo = 0; AckDt = null; Irn = ""; SignedInvoice = ""; SignedQRCode = ""; Status = "";
            EwbNo = null; EwbDt = ""; EwbValidTill = ""; Remarks = "";
        }
    }
}

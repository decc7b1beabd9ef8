namespace ZendeRix.Models.ZatcaModel;

/// <summary>
/// The ZATCA (Saudi e-invoicing) record of one invoice: its UUID and hash, the QR code, the
/// invoice counter value, and what the clearance or reporting service answered.
/// </summary>
public class ZatcaInvInfo
{
    public string UUID { get; set; } = "";
    public string InvoiceHash { get; set; } = "";
    public string QrCode { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string ClearanceStatus { get; set; } = "";
    public string ReportingStatus { get; set; } = "";
    public bool IsValid { get; set; }

    public ZatcaInvInfo ShallowCopy() => (ZatcaInvInfo)MemberwiseClone();

    public void Dispose()
    {
        UUID = ""; InvoiceHash = ""; QrCode = ""; SerialNumber = ""; ClearanceStatus = ""; ReportingStatus = ""; IsValid = false;
    }
}

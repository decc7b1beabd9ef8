namespace ZendeRix.Models.ZatcaModel;

/// <summary>
/// One invoice made ready for ZATCA (ZatcaHelper.InvoiceToXml): its UBL XML, the UUID it carries,
/// the SHA-256 hash of the XML and the signature of that hash with this PC's CSR key.
/// </summary>
public class ZatcaInvoiceProperties
{
    public string InvoiceNo { get; set; } = "";
    public string UUID { get; set; } = "";
    public string InvoiceHash { get; set; } = "";
    public string InvoiceSignature { get; set; } = "";
    public string InvoiceXml { get; set; } = "";
}

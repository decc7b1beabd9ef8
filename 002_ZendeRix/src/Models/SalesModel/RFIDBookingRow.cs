namespace ZendeRix.Models.SalesModel;

/// <summary>A booking found for a scanned RFID tag: where it is stored, its slot and customer.</summary>
public class RFIDBookingRow
{
    public string Table { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string InvoiceType { get; set; } = "";
    public string Sid { get; set; } = "";
    public string CosName { get; set; } = "";
    public string CosId { get; set; } = "";
}

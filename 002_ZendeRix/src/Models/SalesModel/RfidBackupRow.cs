namespace ZendeRix.Models.SalesModel;

/// <summary>A booking whose RFID tag is checked in, as the RFID backup reload reads it.</summary>
public class RfidBackupRow
{
    public string Table { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string Invoicetype { get; set; } = "";
    public string RFID { get; set; } = "";
    public string Slotid { get; set; } = "";
}

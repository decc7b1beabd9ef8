namespace ZendeRix.Models.SalesModel;

/// <summary>A bill with check-ins, as the check-in history reads it.</summary>
public class CheckinHistoryRow
{
    public string InvoiceNo { get; set; } = "";
    public string InvoiceType { get; set; } = "";
    public string Table { get; set; } = "";
}

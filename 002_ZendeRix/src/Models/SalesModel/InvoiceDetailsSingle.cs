using System.Collections.ObjectModel;
using ZendeRix.Constants;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// A saved bill as the booking and RFID check-in screens hold it: its number, table, mode,
/// status, customer and lines, plus the full bill (InvoiceDtx1) they load to save a check-out.
/// </summary>
public class InvoiceDetailsSingle : IDisposable
{
    public string InvoiceNo { get; set; } = "";
    public string Table { get; set; } = "";
    /// <summary>The table the bill was read from.</summary>
    public string tableTemp { get; set; } = "";
    public BillMode BillMode { get; set; } = BillMode.Bill1;
    public string BillStatus { get; set; } = "";
    /// <summary>The RFID tag checked in on the booking.</summary>
    public string rfid { get; set; } = "";
    public Customer Customerx { get; set; } = new();
    /// <summary>The line being read; a copy of it goes to <see cref="Data"/>.</summary>
    public InvoiceData InvoiceData { get; set; } = new();
    public ObservableCollection<InvoiceData> Data { get; set; } = new();
    public InvoiceMainDatas InvoiceDtx1 { get; set; } = new();

    public void AddInvoice(InvoiceData line) => Data.Add(line);

    /// <summary>A copy with its own list of lines (the lines themselves are shared).</summary>
    public InvoiceDetailsSingle ShallowCopy()
    {
        var copy = (InvoiceDetailsSingle)MemberwiseClone();
        copy.Data = new ObservableCollection<InvoiceData>(Data);
        return copy;
    }

    /// <summary>Clears it for the next bill.</summary>
    public void Dispose()
    {
        InvoiceNo = ""; Table = ""; tableTemp = ""; BillStatus = ""; BillMode = BillMode.Bill1;
        Customerx = new();
        InvoiceData = new();
        Data.Clear();
    }
}

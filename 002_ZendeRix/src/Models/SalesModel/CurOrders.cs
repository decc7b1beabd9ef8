using System.Collections.ObjectModel;
using ZendeRix.Constants;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// A running order (or booking) as the order list shows it: its number, mode, customer, the
/// payment taken so far, its lines and its `moredetails` (order type, total, balance ...).
/// </summary>
public class CurOrders
{
    public string InvoiceNo { get; set; } = "";
    public BillMode BillMode { get; set; } = BillMode.Unknown;
    public Customer Customerx { get; set; } = new();
    public string Ref { get; set; } = "";
    public string RefInvoice { get; set; } = "";
    /// <summary>The cost centre, the cash and card taken, and the KOT/bill number text.</summary>
    public string CCC { get; set; } = "";
    public double CashpaidTxt { get; set; }
    public double cardamt { get; set; }
    public string invvvtxt { get; set; } = "";
    public InvMoreDetails moredetails { get; set; } = new();
    public ObservableCollection<InvoiceData> Data { get; set; } = new();

    /// <summary>False while the order is being opened into the bill, so it is not opened twice.</summary>
    public bool ButtonEnable { get; set; } = true;
}

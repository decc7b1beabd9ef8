namespace ZendeRix.Models.SalesModel;

/// <summary>A count of an item on the line being entered: the units counted (qtyc) and, on a booking series, the units booked (BaQty).</summary>
public class InvoiceItemCount
{
    public string UID { get; set; } = "";
    public double qtyc { get; set; }
    public double BaQty { get; set; }
}

namespace ZendeRix.cs
{
    /// <summary>
    /// A bill as the reprint list reads it: number, customer, rounded total, "Closed" (sales_items)
    /// or "UnClosed" (sales_items_temp), and the print template stored with a closed bill.
    /// </summary>
    public class Reprintmodel
    {
        public string InvoiceNo { get; set; } = "";
        public string Customer { get; set; } = "";
        public double Total { get; set; }
        public string c { get; set; } = "";
        public string print { get; set; } = "";
    }
}

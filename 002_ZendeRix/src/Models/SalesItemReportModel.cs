namespace ZendeRix.Models
{
    /// <summary>One bill of an item's sales history: date, customer, invoice, quantity and selling price.</summary>
    public class SalesItemReportModel
    {
        public DateTime? Date { get; set; }
        public string CosName { get; set; } = "";
        public string InvoiceNo { get; set; } = "";
        public double Qty { get; set; }
        public double Selling { get; set; }
    }
}

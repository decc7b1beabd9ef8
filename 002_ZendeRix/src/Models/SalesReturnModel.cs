/*
 * Carries one returned line of the sales return report as settable values with no logic; text
 * fields start as "", so an unset one is empty rather than null.
 */
namespace ZendeRix.Models
{
    /// <summary>One returned line as read for the sales return report.</summary>
    public class SalesReturnModel
    {
        /// <summary>
        /// Not nullable: a row whose date is never set reads as DateTime.MinValue.
        /// </summary>
        public DateTime Date { get; set; }
        public string InvoiceNo { get; set; } = "";
        public string uid { get; set; } = "";
        public string Item { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public double Tax { get; set; }
        public double Qty { get; set; }
        public double ValueOfGoods { get; set; }
        public double TaxAmd { get; set; }
        public double Total { get; set; }
    }
}

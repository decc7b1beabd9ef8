/*
 * Holds one MIS period's sales totals; the period bounds are strings that start empty, and every
 * amount, count and quantity is a double that starts at 0.
 */
namespace ZendeRix.Models
{
    /// <summary>The sales totals of an MIS period (PelbeVanFinanceHelper2.MISTotalCalculation).</summary>
    public class TotalSalesCalc
    {
        /// <summary>
        /// The bounds are kept as text, so no date format is checked here.
        /// </summary>
        public string DateFrom { get; set; } = "";
        public string DateTo { get; set; } = "";
        public double Total { get; set; }
        public double Cancelled { get; set; }
        public double Cash { get; set; }
        public double Credit { get; set; }
        public double Card { get; set; }
        public double UPI { get; set; }
        public double TotalCost { get; set; }
        public double Return { get; set; }
        public double TotalNo { get; set; }
        public double TotalProfit { get; set; }
        public double TotalQty { get; set; }
        public double Unaccounted { get; set; }
    }
}

/*
 * Holds one MIS period's purchase totals as settable doubles with no logic of their own; each one
 * stays 0 until the totals calculation fills it in.
 */
namespace ZendeRix.Models
{
    /// <summary>The purchase totals of an MIS period (PelbeVanFinanceHelper2.MISTotalCalculation).</summary>
    public class TotalPurchaseCalc
    {
        public double Total { get; set; }
        public double Cash { get; set; }
        public double Credit { get; set; }
        public double Card { get; set; }
        public double UPI { get; set; }
        public double Bank { get; set; }
        public double Return { get; set; }
        public double TotalNo { get; set; }
        public double TotalQty { get; set; }
    }
}

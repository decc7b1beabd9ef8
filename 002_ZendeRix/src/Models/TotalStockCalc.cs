namespace ZendeRix.Models
{
    /// <summary>The stock totals of an MIS period (PelbeVanFinanceHelper2.MISTotalCalculation).</summary>
    public class TotalStockCalc
    {
        public double Total { get; set; }
        public double OpeningQty { get; set; }
        public double OpeningValue { get; set; }
        public double ClosingQty { get; set; }
        public double ClosingValue { get; set; }
    }
}

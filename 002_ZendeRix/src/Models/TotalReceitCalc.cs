namespace ZendeRix.Models
{
    /// <summary>The receipt, expense and payment totals of an MIS period (PelbeVanFinanceHelper2.MISTotalCalculation).</summary>
    public class TotalReceitCalc
    {
        public double BankRec { get; set; }
        public double TotalRec { get; set; }
        public double CashRec { get; set; }
        public double OtherRec { get; set; }
        public double BankExp { get; set; }
        public double CashExp { get; set; }
        /// <summary>Expenses plus payments.</summary>
        public double TotalExpences { get; set; }
        public double TotalExpence { get; set; }
        public double OtherExp { get; set; }
        public double BankPay { get; set; }
        public double TotalPay { get; set; }
        public double OtherPay { get; set; }
        public double CashPay { get; set; }
        /// <summary>Sales profit less expenses.</summary>
        public double TotalProfit { get; set; }
    }
}

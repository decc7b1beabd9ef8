namespace ZendeRix.Models
{
    /// <summary>One main group of the trial balance in the MIS report, with its accounts (PelbeVanFinanceHelper2.BuildTrialCalc).</summary>
    public class TotalTrialCalc
    {
        public string MainGroup { get; set; } = "";
        public List<LargeQueryModel.TBSingle> AccList { get; set; } = new();
        public double SumOpening { get; set; }
        public double SumDebit { get; set; }
        public double SumCredit { get; set; }
        public double SumBalance { get; set; }
        public string BalanceColor { get; set; } = "";
    }
}

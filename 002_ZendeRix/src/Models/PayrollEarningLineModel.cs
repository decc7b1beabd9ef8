namespace ZendeRix.Models
{
    /// <summary>One earning line of a staff member's payroll: the component, its monthly figure and what was earned in the period.</summary>
    public class PayrollEarningLineModel
    {
        public string ComponentName { get; set; } = "";
        public double MonthlyAmount { get; set; }
        public double EarnedAmount { get; set; }
    }
}

namespace ZendeRix.Models
{
    /// <summary>An expense line of the day summary ("Total Expenses" ...; "Closing day" carries when the day closed).</summary>
    public class ExpData
    {
        public string expence { get; set; } = "";
        public double Amount { get; set; }
        public string Dayclose { get; set; } = "";
    }
}

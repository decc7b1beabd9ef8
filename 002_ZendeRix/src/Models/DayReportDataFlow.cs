namespace ZendeRix.Models
{
    /// <summary>One day book entry as read from the database: date, description, reference and amounts.</summary>
    public class DayReportDataFlow
    {
        public DateTime? Date { get; set; }
        public string Description { get; set; } = "";
        public string Ref { get; set; } = "";
        public double? Debit { get; set; }
        public double? Credit { get; set; }
    }
}

/*
 * A plain data holder for one subscription report line: a typed date, item, customer and
 * description, two dates kept as strings, and two whole-number fields.
 */
namespace ZendeRix.Models
{
    /// <summary>One subscription line as read for the subscription report.</summary>
    public class SubscriptionReportModel
    {
        public DateTime Date { get; set; }
        public string Item { get; set; } = "";
        public string Customer { get; set; } = "";
        public string Description { get; set; } = "";
        public string StrDate { get; set; } = "";
        public string EndDate { get; set; } = "";
        public int Period { get; set; }
        public int Validity { get; set; }
    }
}

/*
 * Holds ten string values for one row, each starting as an empty string, so readers get an empty
 * string rather than null unless a caller assigns null.
 */
namespace ZendeRix.VM.More
{
    public class InvoiceNoRow
    {
        public string GlobalPref { get; set; } = "";
        public string InvoiceNo { get; set; } = "";
        public string OrderNo { get; set; } = "";
        public string EstimateNo { get; set; } = "";
        public string ItemUID { get; set; } = "";
        public string Receipt { get; set; } = "";
        public string Payment { get; set; } = "";
        public string Contra { get; set; } = "";
        public string Journal { get; set; } = "";
        public string Expense { get; set; } = "";
    }
}

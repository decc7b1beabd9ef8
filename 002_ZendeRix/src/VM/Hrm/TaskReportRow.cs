namespace ZendeRix.VM.Hrm
{
    /// <summary>One task visit of the task report: who did which task for which customer, and when.</summary>
    public class TaskReportRow
    {
        public string Date { get; set; } = "";
        public string task_Customer { get; set; } = "";
        public string CheckInTime { get; set; } = "";
        public string CheckOutTime { get; set; } = "";
        public string staff { get; set; } = "";
        public string task { get; set; } = "";
        public string Note { get; set; } = "";
    }
}

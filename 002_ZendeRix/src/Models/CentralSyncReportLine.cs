namespace ZendeRix.Models
{
    /// <summary>One line (item, quantity, rate, total) of a Central Sync payload shown in the report's detail pane.</summary>
    public class CentralSyncReportLine
    {
        public string Name { get; set; } = "";
        public double Qty { get; set; }
        public double Rate { get; set; }
        public double Total { get; set; }
    }
}

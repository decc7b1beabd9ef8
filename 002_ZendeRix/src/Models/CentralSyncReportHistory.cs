namespace ZendeRix.Models
{
    /// <summary>One log of the same central id and table, in the Central Sync report's history pane.</summary>
    public class CentralSyncReportHistory
    {
        public DateTime? SyncTime { get; set; }
        public string Mode { get; set; } = "";
        public string Status { get; set; } = "";
        public string From { get; set; } = "";
    }
}

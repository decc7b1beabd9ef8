namespace ZendeRix.Models
{
    /// <summary>
    /// The central sync service's reply: whether it worked, its message, the central id given to
    /// what was sent, the logs asked for ("syncdata") and the branches ("getbranches").
    /// </summary>
    public partial class CentralSyncResponseModel
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public string centralSyncId { get; set; } = "";
        public List<CentralSyncActivityLogs> data { get; set; } = new();
        public List<CentralSyncBranches> branches { get; set; } = new();

        /// <summary>The branches' stock of one item ("getbranchstockavailable").</summary>
        public List<CentralItemStockRespose> stock { get; set; } = new();
    }
}

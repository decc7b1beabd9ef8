namespace ZendeRix.Models
{
    public partial class CentralSyncResponseModel
    {
        /// <summary>The branches' stock of one item ("getbranchstockavailable").</summary>
        public List<CentralItemStockRespose> stock { get; set; } = new();
    }
}

namespace ZendeRix.Models
{
    /// <summary>
    /// One branch's stock of an item in the central sync reply to "getbranchstockavailable"
    /// (CentralSyncResponseModel.stock): the branch (as in CentralSyncBranches) and its stock.
    /// </summary>
    public class CentralItemStockRespose
    {
        public string Name { get; set; } = "";
        public string branch_id { get; set; } = "";
        public double stock { get; set; }

        public CentralItemStockRespose ShallowCopy() => (CentralItemStockRespose)MemberwiseClone();
    }
}

using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.VM.Stock;

namespace ZendeRix.Models
{
    /// <summary>A central sync log of a stock transfer another branch sent: sync_data holds the transfer.</summary>
    public class CentralSyncActivityLogsStockTransfer : CentralSyncActivityLogs
    {
        private StockTransferVM _pending;
        private bool _pendingResolved;

        /// <summary>
        /// The transfer in sync_data, read once (so changes made to it while accepting stay);
        /// null unless the row is for stock transfers and holds valid JSON.
        /// </summary>
        [JsonIgnore]
        public StockTransferVM _pendingItem
        {
            get
            {
                if (!_pendingResolved)
                {
                    _pending = central_table == "stocktransfer" && ZendeRixHelper.IsValidJson(sync_data)
                        ? JsonConvert.DeserializeObject<StockTransferVM>(sync_data)
                        : null;
                    _pendingResolved = true;
                }
                return _pending;
            }
        }
    }
}

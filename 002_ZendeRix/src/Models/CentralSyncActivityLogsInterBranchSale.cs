using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>A central sync log of a sale another branch made to this one: sync_data holds the sale summary.</summary>
    public class CentralSyncActivityLogsInterBranchSale : CentralSyncActivityLogs
    {
        private InvCentralSyncSummary _pending;
        private bool _pendingResolved;

        /// <summary>
        /// The sale in sync_data, read once; null unless the row is for inter-branch sales and
        /// holds valid JSON.
        /// </summary>
        [JsonIgnore]
        public InvCentralSyncSummary _pendingItem
        {
            get
            {
                if (!_pendingResolved)
                {
                    _pending = central_table == "interbranchsale" && ZendeRixHelper.IsValidJson(sync_data)
                        ? JsonConvert.DeserializeObject<InvCentralSyncSummary>(sync_data)
                        : null;
                    _pendingResolved = true;
                }
                return _pending;
            }
        }
    }
}

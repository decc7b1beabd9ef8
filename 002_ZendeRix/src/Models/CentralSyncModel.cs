using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// The shared central sync state (CentralSyncStatic._centralSync): whether sync is on, the
    /// logs other branches sent that wait here (items, stock transfers, inter-branch sales), the
    /// last central stock answer, and the busy state of a running accept or reject.
    /// </summary>
    public partial class CentralSyncModel : ObservableObject
    {
        /// <summary>Central sync is on when this branch has a central branch id and the licence names central branches.</summary>
        public bool IsEnabled =>
            !string.IsNullOrEmpty(PelbevanPref._orgRules?.CentralSyncBranchId)
            && (PelbevanPref._runtime?._pelbevanVersionFileData?.HasCentralBranches ?? false);

        /// <summary>Logs pulled from the central service in this session.</summary>
        public ObservableCollection<CentralSyncActivityLogs> logs { get; set; } = new();

        [ObservableProperty] public partial ObservableCollection<CentralSyncActivityLogsItems> itemsLog { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<CentralSyncActivityLogsStockTransfer> stockTransferLog { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<CentralSyncActivityLogsInterBranchSale> InterBranchSaleLog { get; set; } = new();

        public int ItemsLogCount => itemsLog?.Count ?? 0;
        public int StockTransferLogCount => stockTransferLog?.Count ?? 0;
        public int InterBranchSaleLogCount => InterBranchSaleLog?.Count ?? 0;

        /// <summary>The status the panel shows ("pending", "accept" or "reject").</summary>
        [ObservableProperty] public partial string SelectedStaus { get; set; } = "pending";
        /// <summary>The item whose central stock is looked up.</summary>
        [ObservableProperty] public partial ItemsModel.ItemsMain SelectedItem { get; set; }
        /// <summary>The last answer of the central service.</summary>
        [ObservableProperty] public partial CentralSyncResponseModel _response { get; set; } = new();
        [ObservableProperty] public partial bool IsLoading { get; set; }
        [ObservableProperty] public partial bool FlyoutOpen { get; set; }

        [ObservableProperty] public partial bool IsBusy { get; set; }
        [ObservableProperty] public partial string BusyText { get; set; } = "";
        [ObservableProperty] public partial double BusyProgress { get; set; }

        /// <summary>Shows how far a batch is, e.g. "Accepting 30 / 120..." at 25%.</summary>
        public void ReportBusy(string verb, int done, int total)
        {
            BusyText = $"{verb} {done:N0} / {total:N0}...";
            BusyProgress = total <= 0 ? 0 : done * 100.0 / total;
        }

        /// <summary>
        /// Reloads the logs in SelectedStaus from `centralsyncactivity`, the latest log per
        /// central id and table, split by table.
        /// </summary>
        public async Task LoadPendingLogs()
        {
            IsLoading = true;
            try
            {
                var p = new Dictionary<string, object?> { ["@status"] = string.IsNullOrEmpty(SelectedStaus) ? "pending" : SelectedStaus };
                const string sql = "SELECT `id`, `sync_id`, `sincamob_id`, `sincamob_name`, `sincamob_branch_id`, `central_sync_id`, `central_table`, `sync_mode`, `sync_data`, `sync_time`, `status` " +
                                   "FROM `centralsyncactivity` WHERE `status` = @status AND `central_table` = @table ORDER BY `id`;";
                itemsLog = new ObservableCollection<CentralSyncActivityLogsItems>(await Latest<CentralSyncActivityLogsItems>(sql, "items", p));
                stockTransferLog = new ObservableCollection<CentralSyncActivityLogsStockTransfer>(await Latest<CentralSyncActivityLogsStockTransfer>(sql, "stocktransfer", p));
                InterBranchSaleLog = new ObservableCollection<CentralSyncActivityLogsInterBranchSale>(await Latest<CentralSyncActivityLogsInterBranchSale>(sql, "interbranchsale", p));
                OnPropertyChanged(nameof(ItemsLogCount));
                OnPropertyChanged(nameof(StockTransferLogCount));
                OnPropertyChanged(nameof(InterBranchSaleLogCount));
            }
            finally
            {
                IsLoading = false;
            }
        }

        private static async Task<List<T>> Latest<T>(string sql, string table, Dictionary<string, object?> p) where T : CentralSyncActivityLogs, new()
        {
            var parameters = new Dictionary<string, object?>(p) { ["@table"] = table };
            var rows = await PelbeVanDb.MySQLSelectTAsync(sql, r => new T
            {
                id = r.GetInt32("id"),
                sync_id = r.GetInt32("sync_id"),
                sincamob_id = r.IsDBNull(r.GetOrdinal("sincamob_id")) ? "" : r.GetString("sincamob_id"),
                sincamob_name = r.IsDBNull(r.GetOrdinal("sincamob_name")) ? "" : r.GetString("sincamob_name"),
                sincamob_branch_id = r.IsDBNull(r.GetOrdinal("sincamob_branch_id")) ? "" : r.GetString("sincamob_branch_id"),
                central_sync_id = r.IsDBNull(r.GetOrdinal("central_sync_id")) ? "" : r.GetString("central_sync_id"),
                central_table = r.IsDBNull(r.GetOrdinal("central_table")) ? "" : r.GetString("central_table"),
                sync_mode = r.IsDBNull(r.GetOrdinal("sync_mode")) ? "" : r.GetString("sync_mode"),
                sync_data = r.IsDBNull(r.GetOrdinal("sync_data")) ? "{}" : r.GetString("sync_data"),
                sync_time = r.IsDBNull(r.GetOrdinal("sync_time")) ? default : r.GetDateTime("sync_time"),
                status = r.IsDBNull(r.GetOrdinal("status")) ? "" : r.GetString("status"),
            }, "", parameters);
            // Rows come oldest first, so the last of each central id is its latest log.
            return rows.GroupBy(x => x.central_sync_id).Select(g => g.Last()).ToList();
        }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models.CentralDashboard
{
    /// <summary>
    /// One branch card on the central dashboard: where its database is, whether it answered,
    /// and its totals for the selected period (filled by CentralDashboardHelper.FetchAsync).
    /// </summary>
    public partial class BranchOverview : ObservableObject
    {
        /// <summary>The branch database's connection settings.</summary>
        public MySqlSettings Source { get; set; } = new();

        [ObservableProperty] public partial string BranchName { get; set; } = "";
        [ObservableProperty] public partial string Host { get; set; } = "";
        [ObservableProperty] public partial string Port { get; set; } = "";
        [ObservableProperty] public partial BranchStatus Status { get; set; }
        [ObservableProperty] public partial string LastError { get; set; } = "";

        public int SincamobId { get; set; }
        public string RememberedUsername { get; set; } = "";
        public string RememberedPassword { get; set; } = "";
        public string AccessLevel { get; set; } = "login";

        [ObservableProperty] public partial double SalesTotal { get; set; }
        [ObservableProperty] public partial int TxnCount { get; set; }
        [ObservableProperty] public partial double ReturnTotal { get; set; }
        [ObservableProperty] public partial double CancelledTotal { get; set; }
        [ObservableProperty] public partial double PayLaterTotal { get; set; }
        [ObservableProperty] public partial double OrdersTotal { get; set; }
    }
}

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.CentralDashboard;

namespace ZendeRix.VM
{
    /// <summary>
    /// Overview of N PelbeVan branch-databases, refreshed together for the selected period.
    /// </summary>
    public partial class CentralDashboardVM : ObservableObject
    {
        [ObservableProperty] private DashboardPeriod _selectedPeriod;
        [ObservableProperty] private bool            _isRefreshing;
        [ObservableProperty] private bool            _hasBranches;
        [ObservableProperty] private string          _emptyMessage = "";

        public ObservableCollection<BranchOverview> Branches { get; } = new();
        public System.Collections.Generic.IEnumerable<DashboardPeriod> AvailablePeriods { get; }
            = Enum.GetValues<DashboardPeriod>();

        private CancellationTokenSource? _cts;
        private Action<BranchOverview>?  _onOpenBranch;

        public IAsyncCommand RefreshCommand    { get; }
        public ICommand      OpenBranchCommand { get; }

        public CentralDashboardVM()
        {
            RefreshCommand = new RelayCommandAsync(async _ => await RefreshAsync());
            OpenBranchCommand = new RelayCommand<BranchOverview>(b =>
            {
                // A null parameter is ignored, and nothing happens until a handler is set.
                if (b is null) return;
                _onOpenBranch?.Invoke(b);
            });
        }

        /// <summary>Wires the UI action that opens a branch.</summary>
        public void SetOpenBranchHandler(Action<BranchOverview> handler) => _onOpenBranch = handler;

        partial void OnSelectedPeriodChanged(DashboardPeriod value)
        {
            // A refresh still running for the old period is cancelled and let go, so this one is
            // not dropped. Not awaited because the generated change hook returns void. The
            // refresh runs in the background.
            _cts?.Cancel();
            IsRefreshing = false;
            _ = RefreshAsync();
        }

        /// <summary>
        /// Builds one BranchOverview (with a MySqlSettings) per branch database from the
        /// current PelbevanPref — no connection is probed yet. Branches are read from
        /// _pelbevanVersionFileData.CentralBranches; the older shared database settings list
        /// is still honoured as a fallback.
        /// </summary>
        public async Task LoadBranchesAsync()
        {
            Branches.Clear();

            // A missing runtime or version data counts as no configured branches and leads to the
            // fallback list.
            var cb = PelbevanPref._runtime?._pelbevanVersionFileData?.CentralBranches
                     ?? new System.Collections.Generic.List<CentralBranchInfo>();

            if (cb.Count > 0)
            {
                foreach (var br in cb)
                {
                    // A blank host becomes "localhost" and a blank port becomes "3323". The
                    // overview copies these resolved values.
                    var ms = new MySqlSettings
                    {
                        Username = br.username,
                        Password = br.password,
                        Host     = string.IsNullOrWhiteSpace(br.host) ? "localhost" : br.host,
                        Port     = string.IsNullOrWhiteSpace(br.port) ? "3323" : br.port,
                        DataBase = br.database,
                    };
                    // Missing remembered credentials become empty strings, and a missing access
                    // level defaults to "login".
                    Branches.Add(new BranchOverview
                    {
                        Source   = ms,
                        BranchName = br.DisplayName,
                        Host     = ms.Host,
                        Port     = ms.Port,
                        Status   = BranchStatus.Loading,
                        SincamobId        = br.sincamob_id,
                        RememberedUsername = br.remembered_username ?? "",
                        RememberedPassword = br.remembered_password ?? "",
                        AccessLevel        = br.access_level ?? "login",
                    });
                }

                // When configured branches exist, the older settings file is never read.
                HasBranches  = true;
                EmptyMessage = "";
                return;
            }

            // Fallback: older shared database settings list (primary + secondary).
            var file = await PelbeVanSettingsHelper2.GetService().ReadDBSettingsFile();
            // Primary entries come first, followed by the previous-database entries.
            foreach (var s in file.Mysql.Concat(file.prevDB))
            {
                Branches.Add(new BranchOverview
                {
                    Source     = s,
                    BranchName = string.IsNullOrWhiteSpace(s.DataBase) ? "(unnamed)" : s.DataBase,
                    Host       = s.Host,
                    Port       = s.Port,
                    Status     = BranchStatus.Loading,
                });
            }

            HasBranches  = Branches.Count > 0;
            EmptyMessage = HasBranches ? "" : "No branches configured. Open PelbeVan settings to add one.";
        }

        /// <summary>
        /// Resets every branch and fetches its metrics. Called on period change and by
        /// Refresh. Branches are fetched concurrently.
        /// </summary>
        public async Task RefreshAsync()
        {
            // A call made while a refresh is running is dropped, not queued. A period change
            // cancels the running refresh first, so it is not dropped.
            if (IsRefreshing) return;

            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            IsRefreshing = true;
            try
            {
                // Totals are zeroed first so figures from the previous period are never shown
                // beside the new status.
                foreach (var b in Branches)
                {
                    b.Status     = BranchStatus.Loading;
                    b.SalesTotal = 0;
                    b.TxnCount   = 0;
                }

                // The period is read once so every branch is fetched for the same period, even if
                // the selection changes mid-refresh.
                var period = SelectedPeriod;

                var tasks = new System.Collections.Generic.List<Task>();
                // All fetches are started before any is awaited, so branches load concurrently and
                // one slow branch does not delay the others.
                foreach (var b in Branches)
                    tasks.Add(CentralDashboardHelper.FetchAsync(b, period, token));

                // Only cancellation is swallowed here. Any other fetch exception propagates to the
                // caller.
                try { await Task.WhenAll(tasks); }
                catch (OperationCanceledException) { }
            }
            finally
            {
                if (!token.IsCancellationRequested)
                    IsRefreshing = false;
            }
        }
    }
}

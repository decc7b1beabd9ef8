/*
 * Polls a local inbox table and shows its ORDER rows counted per status and all rows counted per
 * entity type, with a last-sync and pending-count line. Construction reads the settings: if the
 * integration is enabled and an API key is set, a polling loop starts that refreshes until the
 * token source is cancelled or the setting is turned off. The sync command runs one sync tick and
 * then refreshes at once. The status command hands a status filter to the orders report view model
 * through a static field before navigating there. Dispose cancels the loop.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Dashboard
{
    public partial class GalnorioWidgetVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Created only when polling starts; it stays null if settings block polling, so Dispose
        /// then has nothing to cancel.
        /// </summary>
        private CancellationTokenSource? _cts;

        [ObservableProperty]
        private int _pendingOnServer;

        /// <summary>
        /// Set for the life of the loop, so a second StartPollingAsync call returns at once instead
        /// of starting another loop.
        /// </summary>
        private bool _busy;

        public ObservableCollection<StringContentIntValueModel> InboxByType { get; } = new();
        public ObservableCollection<StringContentIntValueModel> OrderStatusCounts { get; } = new();

        [ObservableProperty]
        private string _errorText = string.Empty;

        [ObservableProperty]
        private string _statusText = string.Empty;

        public GalnorioWidgetVM()
        {
            var cfg = SettingsModel._PelbevanSet.ecom.galnorio;
            // When polling is blocked here, both collections stay empty and only ErrorText is
            // shown.
            if (!cfg.Enable)
            {
                ErrorText = "GalnoRio integration is disabled in settings.";
                return;
            }
            if (string.IsNullOrWhiteSpace(cfg.ApiKey))
            {
                ErrorText = "GalnoRio API key is not configured. Please set it in the application settings.";
                return;
            }
            _cts = new CancellationTokenSource();
            // The task is not awaited. RefreshInboxAsync catches its own exceptions and a
            // cancelled delay ends the loop, so faults surface through ErrorText instead.
            _ = StartPollingAsync(_cts.Token);
        }

        public void Dispose()
        {
            // Cancelling makes the pending Task.Delay throw, which ends the polling loop.
            try { _cts?.Cancel(); _cts?.Dispose(); } catch { /* shutdown */ }
            _cts = null;
        }

        public string GalnorioLogo
        {
            get
            {
                return @"<svg viewBox=""0 0 652 476"" xmlns=""http://www.w3.org/2000/svg"" class=""h-[1em] w-auto"" aria-hidden=""true""><path fill=""#D41B31"" fill-rule=""evenodd"" d=""M627.494 233.479C531.075 243.053 421.894 202.471 373.465 0L643 0C648.523 0 652.419 5.314 651.706 11.844L627.494 233.479ZM609.806 395.387L601.922 467.562C601.412 472.229 597.235 476 592.59 476L59.41 476C54.765 476 50.588 472.229 50.078 467.562L0.294 11.844C-0.419 5.314 3.477 0 9 0L202.289 0C232.135 122.291 330.968 401.875 609.806 395.387Z""></path></svg>";
            }
        }

        public ICommand SyncNowClick
        {
            get
            {
                // The getter builds a new command object on every read.
                return new RelayCommandAsync(async _ =>
                {
                    StatusText = "Syncing…";
                    await GalnorioSyncService.TickAsync();
                    await RefreshInboxAsync();
                });
            }
        }

        public ICommand OpenStatusCommand
        {
            get
            {
                return new RelayCommand(param =>
                {
                    // Normalises the parameter, so " shipped " becomes "SHIPPED". A null or blank
                    // parameter does nothing.
                    var status = (param?.ToString() ?? "").Trim().ToUpperInvariant();
                    if (string.IsNullOrWhiteSpace(status)) return;
                    try
                    {
                        // Set before Navigate so the value is already in place when the report
                        // page opens.
                        GalnorioOrdersReportVM.PendingStatusFilter = status;
                        PelbeVanMainHelper2.GetService().Navigate(new MenuDatas { Uri = Constants.MenuUri.GalnorioOrders, Submenu = "Galnorio Orders" });
                    }
                    catch { /* nav-only */ }
                });
            }
        }

        private async Task StartPollingAsync(CancellationToken ct)
        {
            if (_busy) return;        // already polling
            _busy = true;
            try
            {
                // Enable is checked on each pass, so turning the setting off stops polling after
                // the current delay.
                while (!ct.IsCancellationRequested && SettingsModel._PelbevanSet.ecom.galnorio.Enable)
                {
                    await RefreshInboxAsync();
                    // The interval is in seconds with a floor of 10: a PullInterval of 5 or 0
                    // waits 10 seconds, and 30 waits 30.
                    var interval = Math.Max(10, SettingsModel._PelbevanSet.ecom.galnorio.PullInterval);
                    try { await Task.Delay(interval * 1000, ct); }
                    catch (TaskCanceledException) { return; }
                }
            }
            finally
            {
                _busy = false;
            }
        }

        private async Task RefreshInboxAsync()
        {
            try
            {
                // A NULL status counts as NEW, and grouping on the upper-cased value merges "new"
                // and "NEW" into one row.
                var dt = await PelbeVanDb.MySQLSelectAdaAsync(
                    "SELECT UPPER(COALESCE(status,'NEW')) AS s, COUNT(*) AS cnt " +
                    "FROM galnorio_inbox WHERE entity_type='ORDER' " +
                    "GROUP BY UPPER(COALESCE(status,'NEW'))");
                // Case-insensitive, so the lookup matches GalnorioOrderStatus.All whatever its
                // casing.
                var byStatus = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow r in dt.Rows)
                {
                    string s = r["s"]?.ToString()?.ToUpperInvariant() ?? "";
                    if (string.IsNullOrEmpty(s)) continue;
                    byStatus[s] = Convert.ToInt32(r["cnt"]?.ToString() ?? "0");
                }

                // If the second query below fails, OrderStatusCounts is already rebuilt but
                // InboxByType keeps its previous rows.
                OrderStatusCounts.Clear();
                // One row per known status, in the order of GalnorioOrderStatus.All, with 0 where
                // the inbox has none. Inbox statuses outside that list are not shown.
                foreach (var status in GalnorioOrderStatus.All)
                {
                    OrderStatusCounts.Add(new StringContentIntValueModel
                    {
                        Content = ToTitleCase(status),
                        Value = byStatus.TryGetValue(status, out var n) ? n : 0
                    });
                }

                // Rows arrive sorted by entity type and are added in that order.
                var dtType = await PelbeVanDb.MySQLSelectAdaAsync(
                    "SELECT entity_type, COUNT(*) AS cnt FROM galnorio_inbox GROUP BY entity_type ORDER BY entity_type");
                InboxByType.Clear();
                foreach (DataRow r in dtType.Rows)
                    InboxByType.Add(new StringContentIntValueModel { Content = r["entity_type"]?.ToString() ?? "", Value = Convert.ToInt32(r["cnt"]?.ToString() ?? "0") });

                // The pending count and last-sync time come from settings, not from the database.
                PendingOnServer = SettingsModel._PelbevanSet.ecom.galnorio.PendingCount;
                var lastSync = SettingsModel._PelbevanSet.ecom.galnorio.LastSyncAt;
                // For example, "Last sync: 14:05:09 · 3 pending", or without the pending part when
                // the count is 0.
                StatusText = lastSync.HasValue
                    ? $"Last sync: {lastSync:HH:mm:ss}" + (PendingOnServer > 0 ? $" · {PendingOnServer} pending" : "")
                    : "Awaiting first sync…";
                // Cleared only after both queries succeed, so an earlier failure message stays
                // until a full refresh works.
                ErrorText = string.Empty;
                // These calls run after every refresh. Any exception they throw is also reported
                // as an inbox read failure.
                await EcomUnattendedHelper.CheckGalnorio();
                await EcomUnattendedHelper.RefreshUnattended();
            }
            catch (Exception ex) { ErrorText = "Inbox read failed: " + ex.Message; }
        }

        /// <summary>
        /// Upper-cases the first character and lower-cases the rest using the current culture, so
        /// "NEW" becomes "New" and "IN_TRANSIT" becomes "In_transit".
        /// </summary>
        private static string? ToTitleCase(string? s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return char.ToUpper(s[0]) + s.Substring(1).ToLower();
        }
    }
}

/*
 * Drives a dashboard tile that polls the order portal for the current day and counts orders per
 * status. The constructor checks configuration and starts the poll loop only when that check
 * returns no error. The loop alternates a fetch with a cancellable delay until Dispose cancels the
 * token or sync becomes inactive. Each successful fetch rebuilds GroupedOrders and sounds an alert
 * the first time an order with a new-like status is seen, remembering its id in _alerted for the
 * life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// Dashboard tile for PelneNex: today's orders grouped count-wise
    /// by status. Polls the portal at the configured interval and pops an
    /// alert when new orders appear. Clicking the tile opens the Jalrarix
    /// Galleria orders view.
    /// </summary>
    public partial class PelneNexWidgetVM : ObservableObject, IDisposable
    {
        [ObservableProperty] private string _errorText = string.Empty;
        [ObservableProperty] private string _statusText = string.Empty;

        public ObservableCollection<StringContentIntValueModel> GroupedOrders { get; set; }
            = new ObservableCollection<StringContentIntValueModel>();

        /// <summary>
        /// Stays null when configuration failed and is reset after Dispose, which is why every use
        /// goes through ?.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Never cleared, so an order alerts at most once per instance even though it reappears on
        /// every poll.
        /// </summary>
        private readonly HashSet<string> _alerted = new HashSet<string>();


        public PelneNexWidgetVM()
        {
            // A non-null message means the loop never starts and the tile shows only that text.
            string cfgErr = PelneNexHelper.ConfigError();
            if (cfgErr != null) { ErrorText = cfgErr; return; }

            _cts = new CancellationTokenSource();
            // The task is discarded, so the constructor returns at once, and an exception from the
            // loop ends polling without reaching any caller.
            _ = StartCheckingOrders(_cts.Token);
        }

        /// <summary>
        /// Stop the poll loop.
        /// </summary>
        public void Dispose()
        {
            // Cancelling wakes the pending Task.Delay, whose TaskCanceledException breaks the
            // loop.
            try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
            _cts = null;
        }


        public ICommand ExploreClick => new RelayCommand(_ =>
        {
            var obj = new MenuDatas
            {
                Uri = MenuUri.PelneNexOrders,
                Submenu = "PelneNex Orders",
            };

            PelbeVanMainHelper2.GetService().Navigate(obj);
        });


        /// <summary>
        /// Poll the portal for today's orders, waiting the configured
        /// interval (at least 30s) between checks.
        /// </summary>
        private async Task StartCheckingOrders(CancellationToken ct)
        {
            // Active is rechecked on each pass, so turning sync off stops polling after the
            // current wait.
            while (!ct.IsCancellationRequested && PelneNexSync.Active)
            {
                await CheckForNewOrders(ct);

                try
                {
                    // The interval is in seconds with a floor of 30: a setting of 10 waits 30000
                    // ms, and 120 waits 120000 ms.
                    await Task.Delay(
                        Math.Max(30, SettingsModel._PelbevanSet.ecom.pelneNex.OrderCheckInterval) * 1000,
                        ct
                    );
                }
                catch (TaskCanceledException) { break; }
            }
        }

        private async Task CheckForNewOrders(CancellationToken ct)
        {
            JalrarixApiResult<List<JalrarixOrder>> res = await PelneNexHelper.ListOrdersAsync(
                orderApiStartDate: DateTime.Today,
                cancellationToken: ct
            );

            // On failure only ErrorText changes, so the previous grouping and StatusText stay on
            // screen.
            if (!res.IsSuccess || res.Data == null)
            {
                ErrorText = res.Message;
                return;
            }

            ErrorText = string.Empty;


            // The grouping is rebuilt from scratch on each successful poll, so counts never carry
            // over between polls.
            GroupedOrders.Clear();


            // Keeps orders placed today plus those without a timestamp, because a null
            // OrderPlacedAt maps to MinValue, which the second test accepts.
            List<JalrarixOrder> todaysOrders = res.Data.Where(o =>
                (o.OrderPlacedAt ?? DateTime.MinValue).Date == DateTime.Today ||
                (o.OrderPlacedAt ?? DateTime.MinValue) == DateTime.MinValue
            ).ToList();


            foreach (var order in todaysOrders)
            {
                // Add returns false for an id already seen; thanks to short-circuiting, an order
                // is recorded only while its status is new-like.
                if (IsNew(order.Status) && _alerted.Add(order.OrderId))
                    PelbeVanHelper2.GetService().Alert2();

                // A null or empty status is grouped as "unknown", and underscores become spaces
                // before title-casing, e.g. "ready_to_ship" becomes "ready to ship" first.
                string statusDisplay = ZendeRixHelper.ToTitleCase(
                    string.IsNullOrEmpty(order.Status) ? "unknown" : order.Status.Replace("_", " ")
                );

                // Groups match on the exact display text, found by a linear search for each order.
                var existing = GroupedOrders.FirstOrDefault(x => x.Content == statusDisplay);

                if (existing != null)
                    existing.Value += 1;
                else
                    GroupedOrders.Add(new StringContentIntValueModel
                    {
                        Content = statusDisplay,
                        Value = 1
                    });
            }

            StatusText = $"Last update: {DateTime.Now:HH:mm:ss} - " +
                         (todaysOrders.Count == 0
                             ? "No orders today."
                             : $"Today: {todaysOrders.Count} order(s)");

        }

        /// <summary>
        /// Compares trimmed, lower-cased text against five statuses, so " Pending " counts as new,
        /// and null becomes empty and does not.
        /// </summary>
        internal static bool IsNew(string status)
        {
            var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
            return normalized == "processing" || normalized == "pending" ||
                   normalized == "placed" || normalized == "new" ||
                   normalized == "created";
        }
    }
}

/*
 * A background poll that starts in the constructor only when Flipkart is enabled and both app
 * credentials are set; otherwise ErrorText explains why and no poll runs. StartCheckingOrders
 * loops over CheckForNewOrders and a cancellable wait. Each pass rebuilds GroupedOrders, while
 * AlertedOrders persists across passes so a shipment is alerted at most once while this instance
 * lives. Dispose cancels the token, which ends the wait and so ends the loop.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using System.Collections.ObjectModel;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// The Flipkart dashboard widget: while Flipkart is on in the settings, every minute it reads
    /// the shipments of yesterday and today, counts them by state and alerts once for each new
    /// shipment waiting to be packed (APPROVED/PACKING_IN_PROGRESS), like the Amazon widget.
    /// </summary>
    public partial class FlipkartWidgetVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Seconds between polls; multiplied by 1000 for Task.Delay.
        /// </summary>
        public const int CheckIntervalSeconds = 60;

        /// <summary>
        /// Stays null when the constructor returns early, so Dispose uses null-conditional calls.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Keeps a second call from starting another loop; cleared in finally so a new start works
        /// once the loop ends.
        /// </summary>
        bool _isChecking;

        [ObservableProperty] public partial string ErrorText { get; set; } = "";
        [ObservableProperty] public partial string StatusText { get; set; } = "";

        public ObservableCollection<StringContentIntValueModel> GroupedOrders { get; } = new();
        /// <summary>
        /// Snapshots of the shipments already alerted, matched by ShipmentId.
        /// </summary>
        public ObservableCollection<FlipkartShipment> AlertedOrders { get; } = new();

        public FlipkartWidgetVM()
        {
            var fk = SettingsModel._PelbevanSet.ecom.flipkart;
            if (!fk.Enable) { ErrorText = "Flipkart integration is disabled in settings."; return; }
            if (string.IsNullOrWhiteSpace(fk.AppId) || string.IsNullOrWhiteSpace(fk.AppSecret))
            {
                ErrorText = "Flipkart app id / secret is not configured.";
                return;
            }
            _cts = new CancellationTokenSource();
            // Started without awaiting so the constructor returns at once; the loop carries on by
            // itself.
            _ = StartCheckingOrders(_cts.Token);
        }

        public void Dispose()
        {
            // Cancelling wakes the pending Task.Delay, so the loop breaks instead of waiting out
            // the rest of the minute.
            try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
            _cts = null;
        }

        public System.Windows.Input.ICommand ExploreClick => new RelayCommand(_ =>
            PelbeVanMainHelper2.GetService().Navigate(new MenuDatas { Uri = ZendeRix.Constants.MenuUri.FlipkartReport, Submenu = "Flipkart Report" }));

        async Task StartCheckingOrders(CancellationToken ct)
        {
            if (_isChecking) return;
            _isChecking = true;
            try
            {
                // Enable is read again on each pass, so switching Flipkart off in settings ends
                // the loop after the current wait.
                while (!ct.IsCancellationRequested && SettingsModel._PelbevanSet.ecom.flipkart.Enable)
                {
                    await CheckForNewOrders(ct);
                    // A cancelled wait throws TaskCanceledException, which is the normal way out
                    // of the loop.
                    try { await Task.Delay(CheckIntervalSeconds * 1000, ct); }
                    catch (TaskCanceledException) { break; }
                }
            }
            finally { _isChecking = false; }
        }

        static bool IsNew(string status) =>
            string.Equals(status, "APPROVED", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "PACKING_IN_PROGRESS", StringComparison.OrdinalIgnoreCase);

        async Task CheckForNewOrders(CancellationToken ct)
        {
            FlipkartApiResponse<FlipkartShipmentsSearchData> response;
            try
            {
                // The window covers two calendar days, e.g. "2024-05-09" to "2024-05-10" when
                // today is the 10th.
                response = await FlipkartHelper.CheckOrdersAsync(
                    dateFrom: DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"),
                    dateTo: DateTime.Today.ToString("yyyy-MM-dd"),
                    cancellationToken: ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { ErrorText = ex.Message; return; }

            // On a failed or empty response the previous GroupedOrders and StatusText stay as they
            // were, and only ErrorText changes.
            if (response == null || !response.IsSuccess || response.Data?.Shipments == null)
            {
                ErrorText = response?.Message ?? "Failed to check Flipkart orders.";
                return;
            }
            ErrorText = "";
            // Counts are rebuilt from scratch on each successful pass, so states that no longer
            // occur disappear.
            GroupedOrders.Clear();
            var shipments = response.Data.Shipments;
            StatusText = shipments.Count == 0
                ? $"Last update: {DateTime.Now:HH:mm:ss} - No orders found."
                : $"Last update: {DateTime.Now:HH:mm:ss} - Total Orders: {shipments.Count}";
            foreach (var s in shipments)
            {
                // Two polls returning the same APPROVED shipment alert only on the first, because
                // its ShipmentId is then in AlertedOrders.
                if (IsNew(s.ShipmentStatus) && !AlertedOrders.Any(x => x.ShipmentId == s.ShipmentId))
                {
                    PelbeVanHelper2.GetService().Alert2();
                    MessageBox2.GetService().ShowN($"New Flipkart order {s.OrderId} - {s.TotalPrice:N2}", "Flipkart", 2);
                    AlertedOrders.Add(s.ShallowCopy());
                }
                // A missing status becomes "Unknown"; "PACKING_IN_PROGRESS" becomes "packing in
                // progress" before ToTitleCase, so statuses that differ only in case share one
                // group.
                var statusDisplay = (string.IsNullOrEmpty(s.ShipmentStatus) ? "Unknown" : s.ShipmentStatus).Replace("_", " ").ToLowerInvariant().ToTitleCase();
                var existing = GroupedOrders.FirstOrDefault(x => x.Content == statusDisplay);
                if (existing != null) existing.Value += 1;
                else GroupedOrders.Add(new StringContentIntValueModel { Content = statusDisplay, Value = 1 });
            }
        }
    }
}

/*
 * Polls one delivery platform for today's orders on a repeating timer and counts them by displayed
 * status into GroupedOrders. It also sounds an alert when open orders appear that it has not seen
 * before. The constructor starts the loop only when the platform API reports no configuration
 * error; otherwise it only sets ErrorText. Dispose cancels the loop's token, which ends the wait
 * between checks. Orders already open on the first successful poll still sound the alert, but they
 * do not show the count message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// Delivery Hero dashboard widget. The same class serves each delivery platform
    /// given by <see cref="Platform"/>.
    /// </summary>
    public partial class DeliveryHeroWidgetVM : ObservableObject, IDisposable
    {
        public ObservableCollection<StringContentIntValueModel> GroupedOrders { get; set; }= new();
        [ObservableProperty] private string _errorText = string.Empty;
        [ObservableProperty] private string _statusText = string.Empty;

        private CancellationTokenSource? _cts;
        /// <summary>
        /// Holds each open order id already counted, compared case-insensitively, so each id raises
        /// the alert at most once while this instance lives; nothing removes entries.
        /// </summary>
        private readonly HashSet<string> _alerted = new(StringComparer.OrdinalIgnoreCase);  // newly-seen OPEN order ids
        /// <summary>
        /// Stays true until a poll succeeds, because a failed poll returns before it is cleared.
        /// </summary>
        private bool _firstRound = true;

        public DeliveryHeroWidgetVM(DeliveryHeroPlatform platform)
        {
            Platform = platform;
            string? err = Platform.Api.ConfigError();
            if (err != null)
            {
                ErrorText = err;
                return;
            }
            _cts = new CancellationTokenSource();
            _ = StartCheckingOrders(_cts.Token);
        }

        public void Dispose()
        {
            try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
            _cts = null;
        }

        public DeliveryHeroPlatform Platform { get; }
        private string Via => Platform.Name;

        /// <summary>
        /// Opens this platform's own orders page.
        /// </summary>
        public ICommand ExploreClick => new RelayCommand(_ =>
        {
            PelbeVanMainHelper2.GetService().Navigate(new MenuDatas
            {
                Uri = Platform.OrdersMenu, Submenu = Platform.OrdersMenuTitle
            });
        });
        private async Task StartCheckingOrders(CancellationToken ct)
        {
            // The loop also ends once the API reports inactive, which is checked before each poll.
            while (!ct.IsCancellationRequested && Platform.Api.Active)
            {
                await CheckForNewOrders(ct);
                try
                {
                    // The interval is in seconds with a floor of 15: a setting of 5 waits 15 s,
                    // and a setting of 60 waits 60 s. Cancelling the token throws here and ends
                    // the loop.
                    await Task.Delay(Math.Max(15, Platform.Settings.OrderCheckInterval) * 1000, ct);
                }
                catch (TaskCanceledException) { break; }
            }
        }

        private async Task CheckForNewOrders(CancellationToken ct)
        {
            var res = await Platform.Api.ListOrdersAsync(DateTime.Today, DateTime.Now, ct);
            if (ct.IsCancellationRequested) return;
            // On failure the previous groups stay shown alongside the error message.
            if (!res.IsSuccess || res.Data == null)
            {
                ErrorText = res.Message;
                return;
            }

            ErrorText = string.Empty;
            GroupedOrders.Clear();

            int newlyOpen = 0;
            foreach (var o in res.Data)
            {
                if (o.IsOpen && _alerted.Add(o.OrderId)) newlyOpen++; // HashSet.Add -> true only the first time
                string? st = o.StatusDisplay;
                var group = GroupedOrders.FirstOrDefault(x => x.Content == st);
                if (group != null) group.Value += 1;
                else GroupedOrders.Add(new StringContentIntValueModel { Content = st, Value = 1 });
            }

            if (newlyOpen > 0)
            {
                PelbeVanHelper2.GetService().Alert2();
                // don't pop the "N new" box for orders that already existed when the widget loaded.
                if (!_firstRound) MessageBox2.GetService().ShowN($"{newlyOpen} new {Via} order(s)", Via);
            }
            _firstRound = false;

            StatusText = $"Last update: {DateTime.Now:HH:mm:ss} - {(res.Data.Count == 0 ? "No orders today." : $"Today: {res.Data.Count} order(s)")}";
        }
    }
}

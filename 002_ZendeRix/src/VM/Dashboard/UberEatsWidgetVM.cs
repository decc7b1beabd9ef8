/*
 * Polls today's Uber Eats orders in a background loop that the constructor starts. Each pass
 * counts the orders by their status display text into GroupedOrders. It also raises an alert and a
 * notification for orders that need an answer and that UeAlerts has not seen before. The loop runs
 * until Dispose cancels the token or UberEatsCloud.Active turns false. If ConfigError returns a
 * message, no loop starts and that message becomes ErrorText.
 */
using System;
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
    public partial class UberEatsWidgetVM : ObservableObject, IDisposable
    {
        [ObservableProperty] private string _errorText = "";
        [ObservableProperty] private string _statusText = "";
        private CancellationTokenSource _cts;

        public ObservableCollection<StringContentIntValueModel> GroupedOrders { get; }
            = new ObservableCollection<StringContentIntValueModel>();

        public UberEatsWidgetVM()
        {
            // On a configuration error the loop never starts and _cts stays null, which Dispose
            // handles through its null-conditional calls.
            var err = UberEatsCloud.ConfigError();
            if (err != null) { ErrorText = err; return; }
            _cts = new CancellationTokenSource();
            // The task is discarded, so the only things that stop the loop are the token and
            // UberEatsCloud.Active.
            _ = LoopAsync(_cts.Token);
        }

        public void Dispose()
        {
            try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
            _cts = null;
        }

        public ICommand ExploreClick => new RelayCommand(_ => PelbeVanMainHelper2.GetService().Navigate(new MenuDatas
        {
            Uri = MenuUri.UberEatsOrders,
            Submenu = "Uber Eats Orders",
        }));

        private async Task LoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && UberEatsCloud.Active)
            {
                // The query window runs from midnight today to one minute past the current time.
                var res = await UberEatsCloud.ListOrdersAsync(DateTime.Today, DateTime.Now.AddMinutes(1), ct);
                // This is checked after the await so that a result arriving after Dispose does not
                // update any bound properties.
                if (ct.IsCancellationRequested) break;
                if (!res.IsSuccess)
                {
                    ErrorText = res.Message;
                }
                else
                {
                    ErrorText = "";
                    // The list is rebuilt on every poll, so the counts reflect only the latest
                    // result; for example, statuses A, B, A give the rows A=2 and B=1.
                    GroupedOrders.Clear();
                    int newAlert = 0;
                    foreach (var o in res.Data)
                    {
                        // IsNew runs only when NeedsAnswer is true, so an order that does not need
                        // an answer is not recorded yet and can still alert on a later poll.
                        if (o.NeedsAnswer && UeAlerts.IsNew(o.OrderId)) newAlert++;
                        var g = GroupedOrders.FirstOrDefault(x => x.Content == o.StatusDisplay);
                        if (g != null) g.Value++;
                        else GroupedOrders.Add(new StringContentIntValueModel { Content = o.StatusDisplay, Value = 1 });
                    }
                    if (newAlert > 0)
                    {
                        PelbeVanHelper2.GetService().Alert2();
                        MessageBox2.GetService().ShowN(
                            $"{newAlert} new Uber Eats order(s) — accept or deny within 11 minutes",
                            "Uber Eats");
                    }
                    StatusText = "Last update: " + DateTime.Now.ToString("HH:mm:ss") + " - "
                        + (res.Data.Count == 0 ? "No orders today." : $"Today: {res.Data.Count} order(s)");
                }
                // The interval setting is in seconds with a floor of 10, so a setting of 5 waits
                // 10000 ms; cancelling during the wait ends the loop.
                try { await Task.Delay(Math.Max(10, SettingsModel._PelbevanSet.ecom.uberEats.OrderCheckInterval) * 1000, ct); }
                catch (TaskCanceledException) { break; }
            }
        }
    }
}

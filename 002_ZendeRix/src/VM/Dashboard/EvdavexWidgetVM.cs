/*
 * A dashboard widget view model that checks three integration settings and, only if all pass,
 * starts polling the order service for today's orders on a repeating delay. Each successful poll
 * rebuilds GroupedOrders as a count of orders per display status. It also raises one alert for
 * each pending order whose id has not been seen before and records that order in AlertedOrders.
 * Dispose cancels the token that the polling loop waits on, which ends the loop. ExploreClick
 * navigates to the report page.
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
    public partial class EvdavexWidgetVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Rebuilt on every successful check, with one entry per distinct display status and Value
        /// holding that status's count for today.
        /// </summary>
        public ObservableCollection<StringContentIntValueModel> GroupedOrders { get; set; } = new ObservableCollection<StringContentIntValueModel>();
        /// <summary>
        /// Only ever appended to, so it remembers across polls which order ids have already
        /// triggered an alert; an order that stays pending for many polls alerts once.
        /// </summary>
        public ObservableCollection<EvdavexOrderSummary> AlertedOrders { get; set; } = new ObservableCollection<EvdavexOrderSummary>();
        /// <summary>
        /// Created only when all three settings checks pass; otherwise it stays null, which
        /// Dispose's null-conditional calls allow for.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Makes StartCheckingOrders return at once if a loop is already running; the finally block
        /// in that method resets it.
        /// </summary>
        private bool _isCheckingOrders = false;

        /// <summary>
        /// Set by the constructor's settings checks and by a failed poll, and cleared after each
        /// successful response.
        /// </summary>
        [ObservableProperty]
        private string _errorText = string.Empty;

        /// <summary>
        /// Updated only on successful responses, so after a failed poll it still shows the time of
        /// the last good update.
        /// </summary>
        [ObservableProperty]
        private string _statusText = string.Empty;

        /// <summary>
        /// The checks run in order and stop at the first failure. For example, if the integration
        /// is enabled but the base URL is blank, only the URL message is shown, the API key is
        /// never checked, and no polling starts.
        /// </summary>
        public EvdavexWidgetVM()
        {
            if (!SettingsModel._PelbevanSet.ecom.EvdavexEnable)
            {
                ErrorText = "Evdavex integration is disabled in settings.";
                return;
            }
            if (string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.EvdavexBaseUrl))
            {
                ErrorText = "Evdavex Base URL is not configured. Please set it in the application settings.";
                return;
            }
            if (string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.EvdavexApiKey))
            {
                ErrorText = "Evdavex API key is not configured. Please set it in the application settings.";
                return;
            }

            // Start order checking loop
            _cts = new CancellationTokenSource();
            // The returned task is not awaited: the loop runs its first check until that check's
            // first await, then the constructor returns while polling continues.
            StartCheckingOrders(_cts.Token);
        }


        /// <summary>
        /// Cancelling makes the pending Task.Delay throw TaskCanceledException, which ends the
        /// loop. Exceptions from Cancel or Dispose are swallowed, and clearing the field turns
        /// later Dispose calls into no-ops.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _cts?.Cancel();
                _cts?.Dispose();
            }
            catch
            {
            }
            _cts = null;
        }

        /// <summary>
        /// A new RelayCommand is built each time the property is read.
        /// </summary>
        public ICommand ExploreClick=> new RelayCommand(OnExploreClicked);
        private void OnExploreClicked(object obj)
        {
            PelbeVanMainHelper2.GetService().Navigate(new MenuDatas() { Uri = MenuUri.EvdavexReport, Submenu = "Evdavex Report" });
        }

        // Evdavex logo SVG
        public string EvdavexLogo => @"<svg xmlns=""http://www.w3.org/2000/svg"" id=""Layer_1"" version=""1.1"" viewBox=""0 0 470.89 127.93""><defs><style>.st0 {fill: #0e6baa;}.st1 {fill: #1890d3;}.st2 {fill: #1c9af1;}</style></defs><g><path class=""st1"" d=""M120.34,69.88c-.71.57-1.85,1.1-3.41,1.6-1.56.5-3.27.75-5.11.75-2.2,0-4.12-.32-5.75-.96-1.63-.64-2.73-1.56-3.3-2.77-.85-1.7-1.86-3.94-3.04-6.71-1.17-2.77-2.42-5.840-3.73-9.21-1.32-3.37-2.65-6.96-3.99-10.76-1.35-3.8-2.68-7.6-3.99-11.4-1.31-3.8-2.54-7.49-3.67-11.08-1.14-3.58-2.1-6.91-2.88-9.96.71-.78,1.76-1.49,3.14-2.13,1.38-.64,2.89-.96,4.53-.96,1.99,0,3.53.44,4.63,1.33,1.1.89,2.01,2.4,2.72,4.53,2.48,7.95,4.95,15.69,7.4,23.22,2.45,7.53,5.06,15.23,7.83,23.11h.53c1.28-3.62,2.57-7.49,3.89-11.61,1.31-4.12,2.61-8.36,3.89-12.73s2.54-8.77,3.78-13.21c1.24-4.44,2.4-8.82,3.46-13.15,1.85-.99,4.01-1.49,6.5-1.49,1.99,0,3.64.44,4.95,1.33,1.31.89,1.97,2.36,1.97,4.42,0,1.28-.39,3.41-1.17,6.39-.78,2.98-1.78,6.37-2.98,10.17-1.21,3.8-2.57,7.83-4.1,12.09-1.53,4.26-3.05,8.33-4.58,12.2-1.53,3.87-2.95,7.31-4.26,10.33-1.31,3.02-2.4,5.24-3.25,6.66Z""/><path class=""st1"" d=""M153.95,69.56c-1.31-1.35-1.97-3.16-1.97-5.43V14.07c0-2.27.66-4.06,1.97-5.38,1.31-1.31,3.11-1.97,5.38-1.97h35.26c.35.57.67,1.32.96,2.24.28.92.43,1.95.43,3.09,0,1.85-.43,3.27-1.28,4.26-.85,1-2.02,1.49-3.51,1.49h-25.78v15.13h25.99c.35.57.69,1.3,1.01,2.18.32.89.48,1.9.48,3.04,0,3.83-1.63,5.75-4.9,5.75h-22.58v16.51h29.61c.35.57.69,1.33,1.01,2.29.32.96.48,2.01.48,3.14,0,3.83-1.63,5.75-4.9,5.75h-32.27c-2.27,0-4.07-.67-5.38-2.02Z""/><path class=""st1"" d=""M223.34,71.27c-.64.14-1.54.32-2.72.53-1.17.21-2.43.32-3.78.32-2.7,0-4.6-.5-5.7-1.49-1.1-.99-1.65-2.66-1.65-5.01V12.15c0-1.35.35-2.38,1.07-3.09.71-.71,1.7-1.28,2.98-1.7,2.27-.78,4.95-1.33,8.04-1.65,3.09-.32,6.27-.48,9.53-.48,9.37,0,16.4,1.94,21.09,5.81,4.69,3.87,7.03,9.21,7.03,16.03,0,4.47-1.17,8.36-3.52,11.66s-5.58,5.84-9.69,7.62c3.12,4.05,6.12,7.9,9,11.56,2.88,3.66,5.02,6.52,6.44,8.57-.57,1.85-1.56,3.29-2.98,4.31-1.42,1.03-2.98,1.54-4.69,1.54-2.2,0-3.89-.5-5.06-1.49-1.17-.99-2.33-2.34-3.46-4.05l-12.04-18h-9.91v22.48ZM231.86,37.93c4.05,0,7.3-.89,9.75-2.66,2.45-1.77,3.67-4.47,3.67-8.09,0-7.17-4.79-10.76-14.38-10.76-1.42,0-2.79.07-4.1.21-1.31.14-2.54.28-3.67.43v20.88h8.73Z""/><path class=""st1"" d=""M318.2,9.01c.32.96.48,2.01.48,3.14,0,1.92-.44,3.37-1.33,4.37-.89.99-2.11,1.49-3.67,1.49h-14.7v53.26c-.57.14-1.46.32-2.66.53-1.21.21-2.45.32-3.73.32-2.7,0-4.62-.5-5.75-1.49-1.14-.99-1.7-2.66-1.7-5.01V18.01h-17.89c-.36-.64-.69-1.42-1.01-2.34-.32-.92-.48-1.950-.48-3.09,0-1.99.44-3.46,1.33-4.42.89-.96,2.11-1.44,3.67-1.44h46.44c.35.57.69,1.33,1.01,2.29Z""/><path class=""st1"" d=""M336.68,72.12c-2.7,0-4.62-.5-5.75-1.49-1.14-.99-1.7-2.66-1.7-5.01V6.72c.64-.14,1.56-.32,2.77-.53,1.21-.21,2.41-.32,3.62-.32,2.56,0,4.44.46,5.65,1.38,1.21.92,1.81,2.63,1.81,5.11v58.9c-.64.14-1.54.32-2.72.53-1.17.21-2.4.32-3.67.32Z""/><path class=""st1"" d=""M408.47,15.03c0,1.42-.39,2.65-1.17,3.67-.78,1.03-1.67,1.83-2.66,2.4-1.85-1.21-3.91-2.31-6.18-3.3-2.27-.99-5.08-1.49-8.41-1.49-6.04,0-10.85,1.95-14.43,5.86-3.59,3.91-5.38,9.55-5.38,16.94s1.85,13.17,5.54,16.94c3.690,3.76,8.66,5.65,14.91,5.65,3.27,0,6.09-.44,8.47-1.33,2.38-.89,4.49-1.93,6.34-3.14.99.64,1.81,1.51,2.45,2.61.64,1.1.96,2.36.96,3.78,0,1.21-.32,2.31-.96,3.3-.64.99-1.7,1.88-3.2,2.66-1.42.85-3.43,1.65-6.02,2.4-2.59.75-5.81,1.12-9.64,1.12-4.69,0-9.04-.69-13.05-2.08-4.01-1.38-7.51-3.48-10.49-6.28-2.98-2.8-5.33-6.34-7.03-10.6-1.7-4.26-2.56-9.27-2.56-15.02s.85-10.42,2.56-14.65c1.7-4.22,4.03-7.78,6.98-10.65,2.95-2.88,6.39-5.06,10.33-6.55,3.94-1.49,8.11-2.24,12.52-2.24,3.05,0,5.82.27,8.31.8,2.49.53,4.62,1.26,6.39,2.18,1.77.92,3.12,1.99,4.05,3.2.92,1.21,1.38,2.49,1.38,3.83Z""/><path class=""st1"" d=""M440,61.68c4.12,0,7.14-.8,9.05-2.4,1.92-1.6,2.88-3.6,2.88-6.02,0-2.2-.75-3.96-2.24-5.27-1.49-1.31-3.76-2.43-6.82-3.36l-6.82-2.13c-2.7-.85-5.15-1.81-7.35-2.88-2.2-1.07-4.08-2.32-5.65-3.78-1.56-1.45-2.77-3.16-3.62-5.11-.85-1.95-1.28-4.28-1.28-6.98,0-5.75,2.17-10.31,6.5-13.69,4.33-3.37,10.26-5.06,17.79-5.06,2.98,0,5.73.23,8.25.69,2.52.46,4.7,1.1,6.55,1.92,1.85.82,3.28,1.83,4.31,3.04,1.03,1.21,1.54,2.56,1.54,4.05s-.34,2.65-1.01,3.68c-.68,1.03-1.51,1.86-2.5,2.5-1.7-1.21-3.96-2.25-6.76-3.14-2.81-.89-5.88-1.33-9.21-1.33-3.69,0-6.5.66-8.41,1.97-1.92,1.31-2.88,3.11-2.88,5.38,0,1.85.66,3.27,1.97,4.26,1.31.99,3.39,1.95,6.23,2.88l6.07,1.92c6.18,1.85,10.97,4.37,14.38,7.56,3.41,3.2,5.11,7.53,5.11,12.99,0,2.91-.57,5.58-1.7,7.99-1.14,2.42-2.79,4.49-4.95,6.23-2.17,1.74-4.87,3.09-8.1,4.05-3.23.96-6.91,1.44-11.02,1.44-3.27,0-6.27-.28-9-.85-2.73-.57-5.1-1.33-7.08-2.29-1.99-.96-3.53-2.09-4.63-3.41-1.1-1.31-1.65-2.75-1.65-4.31s.48-3.04,1.44-4.21c.96-1.17,2.08-2.04,3.36-2.61,1.77,1.56,4.12,3,7.03,4.31,2.91,1.32,6.32,1.97,10.23,1.97Z""/></g><path class=""st0"" d=""M25.58,47.5c-1.01,1.01-1.64,2.41-1.64,3.96,0,2.58,1.75,4.75,4.12,5.39h1.21c.57,5.45,2.64,10.46,5.8,14.6h-5.27c-7.12,0-13.37-3.73-16.91-9.34-1.93-3.08-3.05-6.71-3.05-10.61s1.12-7.54,3.05-10.61c.8-1.27,1.74-2.44,2.8-3.5,3.61-3.62,8.6-5.85,14.11-5.85h9.6c-4.43,3.76-7.72,8.83-9.28,14.6h-2.3c-.86.28-1.63.75-2.25,1.37Z""/><path class=""st2"" d=""M65.97,61.13c2.38,2.64,3.86,6.29,3.86,10.33h-34.76c-3.16-4.14-5.23-9.14-5.8-14.6h27.39c3.64,0,6.93,1.63,9.31,4.27Z""/><path class=""st2"" d=""M56.66,46.13h-26.54c1.56-5.77,4.85-10.84,9.28-14.6h30.43c0,4.03-1.48,7.69-3.86,10.33-2.38,2.64-5.67,4.27-9.31,4.27Z""/><path class=""st0"" d=""M45.51,5.78c-8.5,5.94-10.61,12.62-11.13,15.73H9.84c0-4.35,1.76-8.27,4.61-11.12s6.79-4.61,11.13-4.61h19.93Z""/><path class=""st2"" d=""M69.83,5.78c0,4.34-1.76,8.27-4.61,11.12-2.85,2.85-6.78,4.61-11.13,4.61h-19.72c.52-3.11,2.63-9.79,11.13-15.73h24.32Z""/></svg>";

        /// <summary>
        /// Cancellation is only seen between polls, so a check already in progress runs to
        /// completion. The loop also stops when EvdavexEnable is false at the top of an iteration,
        /// because that setting is read again on each pass.
        /// </summary>
        private async Task StartCheckingOrders(CancellationToken ct)
        {
            if (_isCheckingOrders) return;
            _isCheckingOrders = true;

            try
            {
                while (!ct.IsCancellationRequested && SettingsModel._PelbevanSet.ecom.EvdavexEnable)
                {
                    await CheckForNewOrders();
                    try
                    {
                        // The interval is given in seconds and is read again on every pass. A
                        // value of 30 gives a 30000 ms delay, and a changed setting takes effect
                        // after the next check.
                        await Task.Delay(SettingsModel._PelbevanSet.ecom.EvdavexOrderCheckinterval * 1000, ct);
                    }
                    catch (TaskCanceledException) { return; }
                }
            }
            finally
            {
                _isCheckingOrders = false;
            }
        }

        private async Task CheckForNewOrders()
        {
            // Today's local date is used for both ends of the range, formatted as yyyy-MM-dd, so
            // only the current day's orders are requested.
            var response = await ZendeRix.Helper.EvdavexHelper.CheckOrdersAsync(dateFrom:DateTime.Today.ToString("yyyy-MM-dd"), dateTo: DateTime.Today.ToString("yyyy-MM-dd"));
            // A null at any level or an unsuccessful result counts as a failure. GroupedOrders and
            // StatusText then keep the values from the last successful poll.
            if (response == null || !response.IsSuccess || response.Data == null || response.Data.Orders == null)
            {
                ErrorText = "Failed to check orders. Please ensure your Evdavex API key and Base URL are correct, and that the Evdavex service is reachable.";
                return;
            }
            ErrorText = string.Empty;
            // The list is cleared before counting so that the counts reflect only this response,
            // not previous polls.
            GroupedOrders.Clear();
            if (response.Data.Orders.Count == 0)
            {
                StatusText = $"Last update: {DateTime.Now:HH:mm:ss} - No orders found for today.";
            }
            else
            {
                foreach (var order in response.Data.Orders)
                {
                    // The status is compared after ToLower, so "Pending" and "PENDING" both match,
                    // and a null status never matches. The Any check on OrderId keeps an order
                    // from alerting twice.
                    if (order.Status?.ToLower() == "pending" && !AlertedOrders.Any(x => x.OrderId == order.OrderId))
                    {
                        // Trigger alert only if this order hasn't been alerted before
                        PelbeVanHelper2.GetService().Alert2();
                        // The value stored is the result of ShallowCopy, not the response object
                        // itself.
                        AlertedOrders.Add(order.ShallowCopy());
                    }
                    // This runs on every iteration with the same text. The total comes from
                    // response.Data.TotalOrders rather than from counting the Orders list.
                    StatusText = $"Last update: {DateTime.Now:HH:mm:ss} - Total Orders: {response.Data.TotalOrders}";
                    // Underscores become spaces before ToTitleCase is called, so
                    // "out_for_delivery" reaches it as "out for delivery". A null status is
                    // grouped under "Unknown Status".
                    string statusDisplay = ZendeRixHelper.ToTitleCase(order.Status?.Replace("_", " ") ?? "Unknown Status");

                    // If the order status already exists in GroupedOrders, increment its value
                    var existingStatus = GroupedOrders.FirstOrDefault(x => x.Content == statusDisplay);

                    // Entries are matched on display text. With statuses pending, pending and
                    // shipped, the first pending adds an entry with Value 1, the second raises it
                    // to 2, and shipped adds its own entry with Value 1. Raw statuses that map to
                    // the same display text share one entry.
                    if (existingStatus != null)
                    {
                        // Increment the value for the existing status
                        existingStatus.Value += 1;
                    }
                    else
                    {
                        // Add a new status with value 1
                        GroupedOrders.Add(new StringContentIntValueModel
                        {
                            Content = statusDisplay,
                            Value = 1
                        });
                    }
                }
            }
        }
    }
}

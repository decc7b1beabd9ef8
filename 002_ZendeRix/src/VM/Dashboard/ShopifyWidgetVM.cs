/*
 * Backs a dashboard widget that polls Shopify for today's orders and summarizes them by status.
 * The constructor checks the Shopify settings and, only if all three pass, starts a background
 * polling loop tied to a cancellation token that Dispose cancels. Each poll rebuilds GroupedOrders
 * as status/count pairs and updates StatusText or ErrorText. New open orders raise an alert and a
 * notification, and are remembered in AlertedOrders so later polls do not announce them again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Dashboard
{
    public partial class ShopifyWidgetVM : ObservableObject , IDisposable
    {
        /// <summary>
        /// Set by the constructor when a setting is missing, by a failed poll, and cleared by each
        /// successful poll.
        /// </summary>
        [ObservableProperty] string _errorText = string.Empty;
        [ObservableProperty] string _statusText = string.Empty;
        /// <summary>
        /// Created only when all settings checks pass, so it stays null if the constructor returned
        /// early.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Guards StartCheckingOrders against running a second loop at the same time.
        /// </summary>
        private bool _isCheckingOrders = false;

        /// <summary>
        /// Each entry pairs a display status with the number of today's orders in it.
        /// </summary>
        public ObservableCollection<StringContentIntValueModel> GroupedOrders { get; set; } = [];
        /// <summary>
        /// Holds copies of every open order already announced, for the lifetime of this instance;
        /// matching is by Id only.
        /// </summary>
        public ObservableCollection<ShopifyOrder> AlertedOrders { get; set; } = [];

        public ShopifyWidgetVM()
        {
            // Each failed check sets ErrorText and returns before the token source exists, so no
            // polling starts and Dispose has nothing to cancel.
            if (!SettingsModel._PelbevanSet.ecom.shopify.Enable)
            {
                ErrorText = "Shopify integration is disabled in settings.";
                return;
            }
            if (string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.shopify.ShopDomain))
            {
                ErrorText = "Shopify shop domain is not configured. Please set it in the application settings.";
                return;
            }

            if (string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ecom.shopify.AccessToken))
            {
                ErrorText = "Shopify access token is not configured. Please set it in the application settings.";
                return;
            }
            _cts = new CancellationTokenSource();
            // Started without awaiting, so the constructor returns at once while polling continues
            // in the background.
            _ = StartCheckingOrders(_cts.Token);
        }

        public void Dispose()
        {
            // Any exception from cancelling or disposing is swallowed, and the field is cleared so
            // a repeated Dispose does nothing.
            try
            {
                _cts?.Cancel();
                _cts?.Dispose();
            }
            catch { }
            _cts = null;
        }
        /// <summary>
        /// A new command object is created on every read of this property.
        /// </summary>
        public ICommand ExploreClick => new RelayCommand(OnExploreClicked, null);
        void OnExploreClicked(object? obj)
        {
            PelbeVanMainHelper2.GetService().Navigate(new MenuDatas()
            {
                 Uri = Constants.MenuUri.ShopifyReport,
                 Submenu = "Shopify Report"
            });
        }
        /// <summary>
        /// Inline SVG markup for the widget's logo, returned unchanged on each read.
        /// </summary>
        public string ShopifyLogo => ""+
            "<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.2\" baseProfile=\"tiny-ps\" viewBox=\"0 0 1373 1557\" width=\"1373\" height=\"1557\">"+
              "\t\t<style>"+
                "\t\ttspan { white-space:pre }"+
                "\t\t.shp0 { fill: #95bf47 } "+
                "\t\t.shp1 { fill: #5e8e3e } "+
                "\t\t.shp2 { fill: #ffffff } "+
              "\t</style>"+
              "\t<path id=\"Layer\" fill-rule=\"evenodd\" class=\"shp0\" d=\"M1373.4 1453.55L958.13 1556.82L0 1391.05C0 1391.05 114.33 506.66 118.56 475.52C124.26 434.32 125.64 432.98 169.34 419.24C170.68 418.81 231.21 400.07 317.78 373.24C327.02 307.03 359.62 221.51 402.45 153.44C463.33 56.69 538.41 2.23 613.8 0.07C652.87 -1.1 685.47 12.16 710.9 39.37C712.71 41.36 714.44 43.39 716.17 45.46C720.22 45.12 724.24 44.73 728.3 44.73C728.38 44.73 728.43 44.73 728.51 44.73C786.89 44.82 835.21 78.12 868.19 141.09C878.42 160.61 885.59 180.05 890.47 195.86C919.61 186.83 936.93 181.47 937.01 181.43C943.97 179.36 961.84 176.59 970.99 185.75C980.15 194.91 1072.8 284.92 1072.8 284.92C1072.8 284.92 1183.6 286.6 1189.25 287.08C1194.95 287.55 1201.81 291.91 1202.89 299.78C1203.97 307.64 1373.4 1453.55 1373.4 1453.55ZM745.27 96.52C763.06 142.43 767.59 195.56 768.15 233.74C795.35 225.31 820.44 217.54 842.5 210.72C830.63 172.1 802.48 107.36 745.27 96.52ZM693.15 102.43C670.96 111.59 652.22 127.62 638.84 142C602.83 180.65 573.51 239.61 558.06 298.83C613.02 281.81 667.81 264.83 718.02 249.29C718.54 207.61 714.01 145.97 693.15 102.43ZM371.49 356.57C412.59 343.88 457.24 330.01 502.87 315.89C517.51 238.92 554.21 159.14 602.1 107.75C620.57 87.92 640.26 72.72 660.64 62.14C647.9 53.76 633.01 49.87 615.31 50.26C498.95 53.63 397.44 235.42 371.49 356.57Z\"/>"+
              "\t<path id=\"Layer\" class=\"shp1\" d=\"M1189.29 287.12C1183.64 286.65 1072.85 284.96 1072.85 284.96C1072.85 284.96 980.19 194.95 971.04 185.79C967.63 182.38 963.01 180.61 958.17 179.88L958.21 1556.78L1373.44 1453.55C1373.44 1453.55 1204.02 307.68 1202.94 299.82C1201.86 291.96 1194.95 287.6 1189.29 287.12Z\"/>"+
              "\t<path id=\"Layer\" class=\"shp2\" d=\"M728 500.7L679.77 681.2C679.77 681.2 625.97 656.71 562.2 660.73C468.68 666.65 467.68 725.64 468.64 740.46C473.73 821.18 686.03 838.81 697.95 1027.9C707.32 1176.65 619.06 1278.41 491.91 1286.44C339.28 1296.07 255.26 1206.02 255.26 1206.02L287.6 1068.41C287.6 1068.41 372.18 1132.25 439.88 1127.97C484.09 1125.16 499.89 1089.19 498.3 1063.75C491.65 958.45 318.77 964.66 307.85 791.64C298.65 646.04 394.24 498.5 605.16 485.2C686.42 479.97 728 500.7 728 500.7Z\"/>"+
            "</svg>";
        private async Task StartCheckingOrders(CancellationToken ct)
        {
            // A second call while a loop is active returns immediately without polling.
            if (_isCheckingOrders)
            {
                return;
            }
            _isCheckingOrders = true;
            try
            {
                // The Enable setting is re-read on every pass, so turning it off ends the loop
                // after the current wait.
                while (!ct.IsCancellationRequested && SettingsModel._PelbevanSet.ecom.shopify.Enable)
                {
                    // The first check runs immediately, before any delay.
                    await CheckForNewOrders();
                    try
                    {
                        // The interval setting is in seconds; for example, 30 gives a 30000 ms
                        // wait. Cancelling the token during the wait ends the loop through the
                        // catch below.
                        await Task.Delay(SettingsModel._PelbevanSet.ecom.shopify.OrderCheckInterval * 1000, ct);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Reset even if the loop exits through an exception, so polling can be started
                // again.
                _isCheckingOrders = false;
            }
        }

        private async Task CheckForNewOrders()
        {
            // Asks for orders of any status with both date bounds set to today, so each poll
            // covers only the current day.
            var response = await ShopifySyncHelper.CheckOrdersAsync(
                null,
                null,
                null,
                DateTime.Today.ToString("yyyy-MM-dd"),
                DateTime.Today.ToString("yyyy-MM-dd"),
                "any",
                null);
            // On failure, the previous GroupedOrders and StatusText are left as they were, and
            // only ErrorText changes.
            if (response == null || !response.IsSuccess || response.Data == null || response.Data.Orders == null)
            {
                ErrorText = "Failed to check orders. Please ensure your Shopify shop domain and access token are correct, and that the Shopify service is reachable.";
                return;
            }
            ErrorText = string.Empty;
            // Counts are rebuilt from scratch on each successful poll rather than updated.
            GroupedOrders.Clear();
            if (response.Data.Orders.Count == 0)
            {
                StatusText = $"Last update: {DateTime.Now:HH:mm:ss} - No orders found for today.";
                return;
            }
            foreach (var order in response.Data.Orders)
            {
                // On the first poll, every open order of the day is announced, because
                // AlertedOrders starts empty.
                if (order.DerivedStatus == "open" && !AlertedOrders.Any(x => x.Id == order.Id))
                {
                    PelbeVanHelper2.GetService().Alert2();
                    MessageBox2.GetService().ShowN($"New Shopify order {order.Name ?? ("#" + order.OrderNumber)} - {order.TotalPrice:N2} {order.Currency}", "Shopify", 2);
                    AlertedOrders.Add(order.ShallowCopy());
                }
                // Written once per order with the same value, so it ends up showing the response's
                // total.
                StatusText = $"Last update: {DateTime.Now:HH:mm:ss} - Total Orders: {response.Data.TotalOrders}";
                // Underscores become spaces before the title-casing extension is applied. For
                // example, statuses open, open and paid give two groups: one with count 2 and one
                // with count 1.
                var statusDisplay = order.DerivedStatus.Replace("_", " ").ToTitleCase();
                // Groups are matched by their display text, so raw statuses that format to the
                // same text share one group.
                var orderGroup = GroupedOrders.FirstOrDefault(x => x.Content == statusDisplay);
                if (orderGroup != null)
                {
                    orderGroup.Value += 1;
                }
                else
                {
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

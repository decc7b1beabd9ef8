/*
 * Backs the Shopify order report screen. A search sends the date range, text filters and chosen
 * status to ShopifySyncHelper, fills SearchResults, tags each order with the local invoice number
 * recorded for it, then raises change notifications for the totals. Clicking a row fetches that
 * order's details and hands them to the view through OrderDetailLoaded. The view reports status
 * edits through OnOrderStatusChangedFromView, which writes the server's answer back onto the row
 * object.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ZendeRix.VM.Dashboard
{
    public partial class ShopifyReportVM : ObservableObject
    {
        [ObservableProperty] DateTime _dateFrom = DateTime.Today;
        [ObservableProperty] DateTime _dateTo = DateTime.Today;
        [ObservableProperty] string _searchEmail = string.Empty;
        [ObservableProperty] string _searchPhone = string.Empty;
        [ObservableProperty] string _searchInvoiceId = string.Empty;
        [ObservableProperty] string _searchOrderStatus = "All";
        [ObservableProperty] string _errorText = string.Empty;

        public ShopifyReportVM()
        {
        }

        /// <summary>
        /// Both commands are expression-bodied, so each read of the property builds a new command
        /// instance.
        /// </summary>
        public IAsyncCommand SearchClick => new RelayCommandAsync(async (_) => await OnSearchClicked());
        public ICommand RowClickCommand => new RelayCommand<ShopifyOrder>(OnRowClicked);
        public event Action<ShopifyOrder>? OrderDetailLoaded;

        /// <summary>
        /// Called by the view when a status is picked for a row. It skips null rows, blank statuses
        /// and a status equal to the current DerivedStatus (compared ignoring case), so
        /// re-selecting the same value makes no request.
        /// </summary>
        public async Task OnOrderStatusChangedFromView(ShopifyOrder? summary, string newStatus)
        {
            if (summary == null || string.IsNullOrWhiteSpace(newStatus))
                return;

            if (string.Equals(summary.DerivedStatus, newStatus, StringComparison.OrdinalIgnoreCase))
                return;

            var response = await ShopifySyncHelper.ChangeOrderStatusAsync(
                id: summary.Id,
                status: newStatus
            );

            if (response == null || !response.IsSuccess || response.Data == null)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowE(response?.Message ?? "Failed to change Shopify order status.", "Shopify", 2);
                return;
            }

            // The four fields are copied onto the existing row object only on success, so the
            // bound item updates in place. On failure the row keeps its old values.
            summary.CancelledAt = response.Data.CancelledAt;
            summary.ClosedAt = response.Data.ClosedAt;
            summary.FinancialStatus = response.Data.FinancialStatus;
            summary.FulfillmentStatus = response.Data.FulfillmentStatus;
        }

        private async void OnRowClicked(ShopifyOrder? obj)
        {
            var response = await ShopifySyncHelper.GetOrderDetailsAsync(obj.Id);

            if (response == null || !response.IsSuccess || response.Data == null)
            {
                ZendeRix.cs.MessageBox2.GetService().Debug("Failed to load Shopify order details. Please ensure your shop domain and access token are correct, and that Shopify is reachable.", "");
                return;
            }

            // The details response gets the invoice number that the search step attached to the
            // row, so the detail view can show it.
            response.Data.ConvertedInvoiceNo = obj.ConvertedInvoiceNo ?? string.Empty;

            OrderDetailLoaded?.Invoke(response.Data);
        }

        private async Task OnSearchClicked()
        {
            // "All" is sent as a null status, and both dates go as yyyy-MM-dd strings with the
            // time part dropped.
            var result = await ZendeRix.Helper.ShopifySyncHelper.CheckOrdersAsync(
                invoiceId: SearchInvoiceId,
                phone: SearchPhone,
                email: SearchEmail,
                dateFrom: DateFrom.ToString("yyyy-MM-dd"),
                dateTo: DateTo.ToString("yyyy-MM-dd"),
                status: SearchOrderStatus == "All" ? null : SearchOrderStatus
            );

            // Results are cleared before the outcome is checked, so a failed search leaves an
            // empty grid and zero totals.
            SearchResults.Clear();
            if (result == null || !result.IsSuccess || result.Data == null || result.Data.Orders == null)
            {
                ErrorText = result?.Message ?? "Failed to search orders. Please ensure your Shopify shop domain and access token are correct, and that Shopify is reachable.";
                RefreshSummary();
                return;
            }
            ErrorText = string.Empty;
            var invoiceMap = await LoadConvertedShopifyInvoicesAsync();
            foreach (var order in result.Data.Orders)
            {
                var orderKey = order.Id.ToString();

                if (!string.IsNullOrEmpty(orderKey) &&
                    invoiceMap.TryGetValue(orderKey, out var invoiceNo))
                {
                    order.ConvertedInvoiceNo = invoiceNo;
                }

                SearchResults.Add(order);
            }

            RefreshSummary();
        }

        /// <summary>
        /// Builds a map from order reference to local invoice number. It reads sales_items rows
        /// whose MoreDetails JSON has Orderx.Via equal to Shopify and a non-empty Orderx.ViaRef.
        /// Keys compare ignoring case, and the first row for a repeated reference wins. A null
        /// table or any exception returns whatever was gathered so far, possibly nothing, so a
        /// search still shows orders, just without invoice numbers.
        /// </summary>
        private static async Task<Dictionary<string, string>> LoadConvertedShopifyInvoicesAsync()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var query = @"SELECT `RefNo` AS 'InvoiceNo',   JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`, '$.Orderx.ViaRef')) AS via_ref FROM `moredetails` WHERE `Table` = 'sales_items'   AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`, '$.Orderx.Via')) = 'Shopify'   AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`, '$.Orderx.ViaRef')) IS NOT NULL   AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`, '$.Orderx.ViaRef')) <> '' ;";

                var dt = await ZendeRix.cs.PelbeVanDb.MySQLSelectAda(query, true);

                if (dt == null)
                    return map;

                foreach (System.Data.DataRow row in dt.Rows)
                {
                    var viaRef = row["via_ref"]?.ToString() ?? "";
                    var invoiceNo = row["InvoiceNo"]?.ToString() ?? "";

                    if (!string.IsNullOrEmpty(viaRef) && !string.IsNullOrEmpty(invoiceNo) && !map.ContainsKey(viaRef))
                    {
                        map[viaRef] = invoiceNo;
                    }
                }
            }
            catch { }

            return map;
        }
        /// <summary>
        /// The three summary properties are computed from SearchResults and raise nothing on their
        /// own, so this must run after every change to the collection.
        /// </summary>
        private void RefreshSummary()
        {
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(OrdersCount));
            OnPropertyChanged(nameof(ItemsCount));
        }
        /// <summary>
        /// "All" is prepended for the search filter only; OrderStatusAvailable offers the same
        /// statuses without it, for editing a row.
        /// </summary>
        public List<string> OrderStatusOptions => new List<string>
        {
            "All"
        }.Concat(ShopifySyncHelper.OrderStatus).ToList();
        public List<string> OrderStatusAvailable => ShopifySyncHelper.OrderStatus.ToList();
        public double TotalAmount => SearchResults.Sum(x => x.TotalPrice);
        public double OrdersCount => SearchResults.Count();
        public double ItemsCount => SearchResults.Sum(x => x.LineItemCount);
        public ObservableCollection<ShopifyOrder> SearchResults { get; set; } = new();
    }
}

/*
 * View model for a Shopify order report screen. Searching sends the date range, email, phone,
 * invoice id and status filters to ShopifySyncHelper and fills SearchResults. Each order whose id
 * matches a local sales invoice is tagged with that invoice number, and the totals are then
 * re-announced. Clicking a row loads that order's details and passes them to the view through
 * OrderDetailLoaded. Inline status edits go through ChangeOrderStatusAsync, and the returned
 * values are copied onto the row.
 */
using ZendeRix.Constants;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Dashboard
{
    public partial class ShopifyReportVM : ObservableObject
    {
        public ObservableCollection<ShopifyOrder> SearchResults { get; set; } = new();

        /// <summary>
        /// A new command is built on every read of this property, and each one wraps
        /// OnSearchClicked.
        /// </summary>
        public IAsyncCommand SearchClick =>
            new RelayCommandAsync(async (_) => await OnSearchClicked());

        // Raised when a clicked row's order details are loaded so the view can show them.
        public event Action<ShopifyOrder>? OrderDetailLoaded;

        // Called from the view when the user changes an order status inline in the grid
        public async Task OnOrderStatusChangedFromView(ShopifyOrder? summary, string newStatus)
        {
            if (summary == null || string.IsNullOrWhiteSpace(newStatus))
                return;

            // No remote call is made when the chosen status already matches the row's derived
            // status, compared ignoring case, so "closed" against "Closed" does nothing.
            if (string.Equals(summary.DerivedStatus, newStatus, StringComparison.OrdinalIgnoreCase))
                return;

            var result = await ShopifySyncHelper.ChangeOrderStatusAsync(summary.Id, newStatus);
            if (result == null || !result.IsSuccess || result.Data == null)
            {
                MessageBox2.GetService().ShowE(result?.Message ?? "Failed to change Shopify order status.", "Shopify");
                return;
            }

            // The existing row object is updated in place from the returned order instead of
            // re-running the search.
            summary.CancelledAt = result.Data.CancelledAt;
            summary.ClosedAt = result.Data.ClosedAt;
            summary.FinancialStatus = result.Data.FinancialStatus;
            summary.FulfillmentStatus = result.Data.FulfillmentStatus;
        }

        public List<string> OrderStatusOptions
        {
            get
            {
                // "All" is placed first as the no-filter choice, and OnSearchClicked turns it into
                // a null status; OrderStatusAvailable below gives the same statuses without it.
                var list = new List<string> { "All" };
                list.AddRange(ShopifySyncHelper.OrderStatus);
                return list;
            }
        }

        public List<string> OrderStatusAvailable
        {
            get { return ShopifySyncHelper.OrderStatus.ToList(); }
        }

        /// <summary>
        /// These totals are computed from SearchResults on each read and have no backing fields, so
        /// RefreshSummary must run after the collection changes. For example, orders priced 10.5
        /// and 4.5 with 1 and 3 line items give 15, 2 and 4.
        /// </summary>
        public double TotalAmount => SearchResults.Sum(x => x.TotalPrice);
        public double OrdersCount => SearchResults.Count();
        public double ItemsCount => SearchResults.Sum(x => x.LineItemCount);

        public ICommand RowClickCommand => new RelayCommand<ShopifyOrder>(
            OnRowClicked
        );
        [ObservableProperty] DateTime _dateFrom = DateTime.Today;
        [ObservableProperty] DateTime _dateTo = DateTime.Today;
        [ObservableProperty] string _searchEmail = string.Empty;
        [ObservableProperty] string _searchPhone = string.Empty;
        [ObservableProperty] string _searchInvoiceId = string.Empty;
        [ObservableProperty] string _searchOrderStatus = "All";
        [ObservableProperty] string _errorText = string.Empty;


        private async void OnRowClicked(ShopifyOrder obj)
        {
            var result = await ShopifySyncHelper.GetOrderDetailsAsync(obj.Id);

            if (result == null || !result.IsSuccess || result.Data == null)
            {
                MessageBox2.GetService().Debug("Failed to load Shopify order details. Please ensure your shop domain and access token are correct, and that Shopify is reachable.");
                return;
            }

            // The details are fetched fresh and do not carry the local invoice number found during
            // search, so it is copied from the clicked row, with null becoming an empty string.
            result.Data.ConvertedInvoiceNo = obj.ConvertedInvoiceNo ?? string.Empty;
            OrderDetailLoaded?.Invoke(result.Data);
        }


        private async Task OnSearchClicked()
        {
            // Only the date part is sent, as yyyy-MM-dd, and the "All" status is sent as null.
            var _result = await ShopifySyncHelper.CheckOrdersAsync(
                invoiceId: SearchInvoiceId,
                phone: SearchPhone,
                email: SearchEmail,
                dateFrom: DateFrom.ToString("yyyy-MM-dd"),
                dateTo: DateTo.ToString("yyyy-MM-dd"),
                status: SearchOrderStatus == "All" ? null : SearchOrderStatus
                );

            // The grid is cleared before the result is checked, so a failed search shows no rows
            // and zero totals rather than old results.
            SearchResults.Clear();

            if (_result == null || !_result.IsSuccess || _result.Data == null || _result.Data.Orders == null)
            {
                ErrorText = _result?.Message ?? "Failed to search orders. Please ensure your Shopify shop domain and access token are correct, and that Shopify is reachable.";
                RefreshSummary();
                return;
            }

            ErrorText = string.Empty;
            var convertedMap = await LoadConvertedShopifyInvoicesAsync();
            foreach (var item in _result.Data.Orders)
            {
                // The numeric order id is turned into text to match the via_ref keys of the map.
                var keyId = item.Id.ToString();
                if (!string.IsNullOrEmpty(keyId) && convertedMap.TryGetValue(keyId, out var invoiceNo))
                {
                    item.ConvertedInvoiceNo = invoiceNo;
                }
                SearchResults.Add(item);
            }

            RefreshSummary();
        }

        // Shopify order id (ViaRef) -> local sales invoice number (via moredetails JSON Via="Shopify")
        private static async Task<Dictionary<string, string>> LoadConvertedShopifyInvoicesAsync()
        {
            // Keys are compared ignoring case.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Takes moredetails rows of sales_items whose JSON Orderx.Via is 'Shopify' and
                // whose Orderx.ViaRef is not empty, and returns RefNo as the invoice number.
                const string sql = "SELECT `RefNo` AS 'InvoiceNo',   JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`, '$.Orderx.ViaRef')) AS via_ref FROM `moredetails` WHERE `Table` = 'sales_items'   AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`, '$.Orderx.Via')) = 'Shopify'   AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`, '$.Orderx.ViaRef')) IS NOT NULL   AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`, '$.Orderx.ViaRef')) <> '' ;";
                var dt = await PelbeVanDb.MySQLSelectAda(sql, true);
                if (dt == null)
                {
                    return map;
                }

                foreach (DataRow row in dt.Rows)
                {
                    var viaRef = row["via_ref"]?.ToString() ?? "";
                    var invoiceNo = row["InvoiceNo"]?.ToString() ?? "";
                    // When several invoices share one ViaRef, the first row returned wins and
                    // later ones are ignored.
                    if (!string.IsNullOrEmpty(viaRef) && !string.IsNullOrEmpty(invoiceNo) && !map.ContainsKey(viaRef))
                    {
                        map[viaRef] = invoiceNo;
                    }
                }
            }
            catch
            {
                // Keep search usable even if the lookup query fails.
            }

            // A null table or any exception still returns the map, possibly empty or partly
            // filled, so the search lists orders without invoice numbers instead of failing.
            return map;
        }

        /// <summary>
        /// Property-change notifications are raised by hand so the bound totals reread
        /// SearchResults.
        /// </summary>
        private void RefreshSummary()
        {
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(OrdersCount));
            OnPropertyChanged(nameof(ItemsCount));
        }


    

        public ShopifyReportVM()
        {
        }
}
}

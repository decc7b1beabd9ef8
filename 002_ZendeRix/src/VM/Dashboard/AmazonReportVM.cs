/*
 * View model for an Amazon order report screen. Search filters bound to observable properties are
 * passed to AmazonSpApiHelper.CheckOrdersAsync, the returned orders replace the contents of
 * SearchResults, and the summary totals are recomputed from that collection. Clicking a row
 * fetches full order details and passes them to listeners through OrderDetailLoaded. The view can
 * also request a status change, which goes to the helper before the local order is updated.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Dashboard
{
    public partial class AmazonReportVM : ObservableObject
    {
        [ObservableProperty] private DateTime _dateFrom = DateTime.Today;
        [ObservableProperty] private DateTime _dateTo = DateTime.Today;

        [ObservableProperty] private string _searchEmail =string.Empty;
        [ObservableProperty] private string _searchPhone = string.Empty;
        [ObservableProperty] private string _searchInvoiceId = string.Empty;
        /// <summary>
        /// "All" stands for no status filter: OnSearchClicked sends null in its place, and
        /// OrderStatusOptions puts it ahead of the helper's status list.
        /// </summary>
        [ObservableProperty] private string _searchOrderStatus = "All";
        [ObservableProperty] private string _errorText = string.Empty;

        /// <summary>
        /// Each read of these expression-bodied command properties builds a new command instance.
        /// </summary>
        public IAsyncCommand SearchClick => new RelayCommandAsync(async _ => await OnSearchClicked());
        public ObservableCollection<AmazonOrder> SearchResults { get; set; } = new ObservableCollection<AmazonOrder>();
        public event Action<AmazonOrder>? OrderDetailLoaded;
        public ICommand RowClickCommand => new RelayCommand<AmazonOrder>(OnRowClicked);

        public async Task OnOrderStatusChangedFromView(AmazonOrder? summary, string? newStatus)
        {
            if (summary == null) return;
            if (string.IsNullOrWhiteSpace(newStatus)) return;
            // A case-insensitive match skips the remote call, so changing "Shipped" to "shipped"
            // does nothing.
            if (string.Equals(summary.OrderStatus, newStatus, StringComparison.OrdinalIgnoreCase))
                return;


            var result = await AmazonSpApiHelper.ChangeOrderStatusAsync(summary.AmazonOrderId, newStatus);

            if (result == null || !result.IsSuccess)
            {
                MessageBox2.GetService().ShowE(result?.Message ?? "Failed to change Amazon order status.", "Amazon");
                return;
            }

            // The local status changes only after the helper reports success, so a failed request
            // leaves the row as it was.
            summary.OrderStatus = newStatus;

         
        }

        private async void OnRowClicked(AmazonOrder obj)
        {
            var result = await AmazonSpApiHelper.GetOrderDetailsAsync(obj.AmazonOrderId);

            // A failed or empty result only produces a debug message, and OrderDetailLoaded is
            // raised only when order data is present.
            if (result == null || !result.IsSuccess || result.Data == null)
            {
                MessageBox2.GetService().Debug(result?.Message ?? "Failed to load Amazon order details.");
                return;
            }

            OrderDetailLoaded?.Invoke(result.Data);
        }

        private async Task OnSearchClicked()
        {
            var result = await AmazonSpApiHelper.CheckOrdersAsync(
               SearchInvoiceId,
               SearchPhone,
               SearchEmail,
               DateFrom.ToString("yyyy-MM-dd"),
               DateTo.ToString("yyyy-MM-dd"),
               SearchOrderStatus == "All" ? null : SearchOrderStatus
            );

            // The list is cleared before the result is checked, so a failed search shows no rows
            // and zero totals.
            SearchResults.Clear();

            if (result == null || !result.IsSuccess || result.Data == null || result.Data.Orders == null)
            {
                ErrorText = result?.Message ?? "Failed to search Amazon orders.";
                RefreshSummary();
                return;
            }

            ErrorText = string.Empty;

            foreach (var item in result.Data.Orders)
            {
                SearchResults.Add(item);
            }

            RefreshSummary();
        }

        /// <summary>
        /// The totals below are computed on read and have no backing fields, so the view only
        /// re-reads them when these notifications are raised. Adding items to SearchResults alone
        /// does not refresh them.
        /// </summary>
        private void RefreshSummary()
        {
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(OrdersCount));
            OnPropertyChanged(nameof(ItemsCount));
        }

        public List<string> OrderStatusOptions => new List<string> { "All" }.Concat(AmazonSpApiHelper.OrderStatus).ToList();
        public List<string> OrderStatusAvailable => AmazonSpApiHelper.OrderStatus.ToList();

        public double TotalAmount => SearchResults.Sum(x => x.TotalAmount);
        /// <summary>
        /// The row count is returned as a double, so three rows gives 3.0.
        /// </summary>
        public double OrdersCount => SearchResults.Count();
        public double ItemsCount => SearchResults.Sum(x => x.LineItemCount);
    }
}

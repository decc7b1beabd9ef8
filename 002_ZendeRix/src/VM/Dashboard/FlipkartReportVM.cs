/*
 * Backs a shipment report screen where the search fields and date range feed a single query
 * through the helper. The returned shipments replace the contents of SearchResults, and then the
 * three totals are re-announced so bound views recompute them. Clicking a row fetches that
 * shipment's full details and passes them to subscribers of OrderDetailLoaded. The view reports
 * status edits back through OnOrderStatusChangedFromView. Search errors land in ErrorText, while
 * failures of the other two actions go to the message box service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace ZendeRix.VM.Dashboard
{
    public partial class FlipkartReportVM : ObservableObject
    {
        /// <summary>
        /// Both dates default to today, so a first search without edits covers only the current
        /// day; nothing checks that DateFrom precedes DateTo.
        /// </summary>
        [ObservableProperty]
        private DateTime _dateFrom = DateTime.Today;

        [ObservableProperty]
        private DateTime _dateTo = DateTime.Today;

        [ObservableProperty]
        private string _searchEmail = string.Empty;

        [ObservableProperty]
        private string _searchPhone = string.Empty;

        [ObservableProperty]
        private string _searchInvoiceId = string.Empty;

        /// <summary>
        /// "All" means no status filter: OnSearchClicked sends null for it, and OrderStatusOptions
        /// lists it first.
        /// </summary>
        [ObservableProperty]
        private string _searchOrderStatus = "All";

        [ObservableProperty]
        private string _errorText = string.Empty;


        public ObservableCollection<FlipkartShipment> SearchResults { get; set; } = new ObservableCollection<FlipkartShipment>();

        /// <summary>
        /// Both lists are rebuilt on every read; OrderStatusOptions adds the "All" filter entry,
        /// while OrderStatusAvailable holds only real statuses.
        /// </summary>
        public List<string> OrderStatusOptions => new List<string> { "All" }.Concat(FlipkartHelper.OrderStatus).ToList();
        public List<string> OrderStatusAvailable => FlipkartHelper.OrderStatus.ToList();

        /// <summary>
        /// Each read of these properties creates a new command object.
        /// </summary>
        public IAsyncCommand SearchClick => new RelayCommandAsync(async _ => await OnSearchClicked());
        public ICommand RowClickCommand => new RelayCommand<FlipkartShipment>(OnRowClicked);

        public event Action<FlipkartShipment> OrderDetailLoaded;

        /// <summary>
        /// These totals are computed from SearchResults on each read, and only RefreshSummary
        /// raises change notifications for them, so collection edits made elsewhere stay invisible
        /// until it runs.
        /// </summary>
        public double TotalAmount => SearchResults.Sum(x => x.TotalPrice);
        public double OrdersCount => SearchResults.Count();
        public double ItemsCount => SearchResults.Sum(x => x.LineItemCount);

        public FlipkartReportVM()
        {
        }

        /// <summary>
        /// Returns without a call when either argument is missing or the status already matches
        /// ignoring case, e.g. "Shipped" against "shipped"; on failure the local status is left as
        /// it was.
        /// </summary>
        public async System.Threading.Tasks.Task OnOrderStatusChangedFromView(FlipkartShipment? summary, string? newStatus)
        {
            if (summary == null || string.IsNullOrWhiteSpace(newStatus))
                return;

            if (string.Equals(summary.ShipmentStatus, newStatus, System.StringComparison.OrdinalIgnoreCase))
                return;

            var res = await FlipkartHelper.ChangeOrderStatusAsync(
                summary.ShipmentId ?? "",
                newStatus,
                null,
                default);

            if (res == null || !res.IsSuccess)
            {
                MessageBox2.GetService().ShowE(
                    res?.Message ?? "Failed to change Flipkart shipment status.", "Flipkart");
                return;
            }

            summary.ShipmentStatus = newStatus;
        }

        /// <summary>
        /// Because this is async void, an exception from the helper has no caller to reach; details
        /// are handed on only when they actually came back.
        /// </summary>
        private async void OnRowClicked(FlipkartShipment obj)
        {
            var res = await FlipkartHelper.GetOrderDetailsAsync(obj.ShipmentId ?? "", default);
            if (res == null || !res.IsSuccess || res.Data == null)
            {
                MessageBox2.GetService().Debug(
                    res?.Message ?? "Failed to load Flipkart shipment details.", "");
                return;
            }

            OrderDetailLoaded?.Invoke(res.Data);
        }

        private async System.Threading.Tasks.Task OnSearchClicked()
        {
            var res = await FlipkartHelper.CheckOrdersAsync(
                invoiceId: SearchInvoiceId,
                phone: SearchPhone,
                email: SearchEmail,
                dateFrom: DateFrom.ToString("yyyy-MM-dd"),
                dateTo: DateTo.ToString("yyyy-MM-dd"),
                status: SearchOrderStatus == "All" ? null : SearchOrderStatus
            );

            // Clearing happens before the success check, so a failed search leaves an empty list
            // and zeroed totals instead of the previous results.
            SearchResults.Clear();

            if (res == null || !res.IsSuccess || res.Data == null || res.Data.Shipments == null)
            {
                ErrorText = res?.Message ?? "Failed to search Flipkart shipments.";
                RefreshSummary();
                return;
            }

            // Clears an error left by an earlier failed search.
            ErrorText = string.Empty;

            foreach (var x in res.Data.Shipments)
                SearchResults.Add(x);

            RefreshSummary();
        }

        private void RefreshSummary()
        {
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(OrdersCount));
            OnPropertyChanged(nameof(ItemsCount));
        }
    }
}

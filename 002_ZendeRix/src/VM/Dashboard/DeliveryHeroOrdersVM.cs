using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Constants;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// Orders that came in from a delivery platform. One screen for all of
    /// them: which one is decided where the window is opened, and the
    /// platform carries the right API client and settings into this model.
    /// Everything that differs between them lives in
    /// <see cref="DeliveryHeroPlatform"/>.
    ///
    /// All the communication happens here: the detail dialog, the status
    /// buttons, the outlet open/close buttons and sending the catalogue.
    /// </summary>
    public partial class DeliveryHeroOrdersVM : ObservableObject
    {
        /// <summary>Set by the window that opens this model, so the
        /// detail dialog can be shown. Kept out of bindings.</summary>
        private IDeliveryHeroOrdersView _view;

        /// <summary>True while an order is being added to the invoice, so
        /// the Add to Invoice button cannot be pressed twice for the same
        /// order.</summary>
        [ObservableProperty]
        private bool _isAddingToInvoice;

        /// <summary>Guards <see cref="OnRowClicked"/> against the row
        /// click firing again (or the dialog being asked twice) while a
        /// dialog for the same order is already open.</summary>
        private bool _isShowingDetail;

        /// <summary>From / to filter of the platform orders list. Default is today.</summary>
        [ObservableProperty]
        private DateTime _dateFrom = DateTime.Today;

        [ObservableProperty]
        private DateTime _dateTo = DateTime.Today;

        /// <summary>Matches the display no, the rider code, the order id, a product in the bill or the
        /// customer phone.</summary>
        [ObservableProperty]
        private string _searchText = String.Empty;

        /// <summary>
        /// "All" and "Not billed" are compared as plain strings in OnSearchClicked. The other
        /// entries are compared with each order's StatusDisplay, so they must give the same text
        /// that StatusDisplay gives.
        /// </summary>
        public List<string> OrderStatusOptions { get; } = new() { "All", DhOrder.Label("RECEIVED"), DhOrder.Label("READY_FOR_PICKUP"), DhOrder.Label("DISPATCHED"), DhOrder.Label("CANCELLED"), "Not billed" };
        [ObservableProperty]
        private string _searchOrderStatus = "All";

        public ObservableCollection<DhOrder> SearchResults { get; set; } = new();

        [ObservableProperty]
        private string _errorText = String.Empty;

        public DeliveryHeroOrdersVM(DeliveryHeroPlatform platform)
        {
            Platform = platform;

            // Nothing can work until the outlet is configured — say so now
            // instead of failing on every button press.
            string config = Platform.Api.ConfigError();
            // When the outlet is not configured, the outlet status is never asked for, so
            // OutletStatus stays empty.
            if (config != null)
            {
                ErrorText = config;
                return;
            }
            // A constructor cannot await, so the first outlet read runs on its own and fills
            // OutletStatus when it returns.
            _ = RefreshOutletAsync();
        }

        /// <summary>Everything that is not shared between the platforms.</summary>
        public DeliveryHeroPlatform Platform { get; }

        private string Via => Platform.Name;

        /// <summary>Hint on the Send catalogue button.</summary>
        public string SendCatalogTip => "Send the selling price (and stock, if switched on in Settings) of every item switched on for " + Via;


        /// <summary>Called once by the window, with itself, so that a row
        /// click can ask it to open the detail dialog.</summary>
        public void SetView(IDeliveryHeroOrdersView view) => _view = view;

        //
        // ICommands
        //

        public IAsyncCommand SearchClick => new RelayCommandAsync(async _ => await OnSearchClicked());
        public ICommand RowClickCommand => new RelayCommand<DhOrder>(OnRowClicked);

        //
        // Footer summaries — recomputed from the visible rows whenever the list changes. Cancelled
        // orders are left out of the sales total (though they stay in the list, marked as such).
        //

        public double TotalAmount => SearchResults.Where(o => !DhStatus.IsCancelled(o.Status)).Sum(x => x.Payment.OrderTotal);
        /// <summary>
        /// This counts the rows left after the status filter, not every order the platform
        /// returned.
        /// </summary>
        public double OrdersCount => SearchResults.Count;
        public double ItemsCount => SearchResults.Sum(x => x.ItemCount);

        /// <summary>Loads the orders in the From/To range, then applies the search text and the status filter.</summary>
        private async Task OnSearchClicked()
        {
            ErrorText = String.Empty;

            DateTime from = DateFrom.Date;
            // This is the last second of the To day, so the whole day is included: a To of any day
            // ends at 23:59:59 that day.
            DateTime to   = DateTo.Date.AddDays(1).AddSeconds(-1);

            DhApiResult<List<DhOrder>> result = await Platform.Api.ListOrdersAsync(from, to);

            // The list is cleared only after the reply arrives, so the old rows stay visible while
            // the request runs.
            SearchResults.Clear();
            if (!result.IsSuccess || result.Data == null)
            {
                ErrorText = result.Message;
                // The totals are computed properties and send no change notice of their own, so
                // every path that changes the list must call this.
                RefreshSummary();
                return;
            }

            // Some pages of a multi-page result could not be read — show what came through and say so.
            if (!string.IsNullOrWhiteSpace(result.Message))            
                ErrorText = "Some pages were not read: " + result.Message;            

            // The platforms keep the last 60 days only. Said once, when the range reaches back past those 60 days.
            if (DateFrom.Date < DateTime.Today.AddDays(-60))
                ErrorText = (ErrorText.Length > 0 ? ErrorText + "\n" : "") + Via + " keeps the last 60 days of orders.";

            // An empty query matches every order.
            string q = SearchText.Trim();

            // Names are matched on any part of the text, but a SKU must equal the whole query. The
            // rows are shown newest first.
            foreach (DhOrder o in result.Data.Where(o => (q.Length == 0 || o.DisplayNo.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                      || o.OrderCode.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                      || o.OrderId.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                      || o.CustomerPhone.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                      || (o.Items.Any(i => (i.Name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) || Same(i.Sku, q)))))
                .OrderByDescending(o => o.OrderPlacedAt).ToList())
            {
                SearchResults.Add(o);
            }

            // The billed marks are set before the status filter runs, so "Not billed" sees them.
            await LoadBilledInvoicesAsync();

            // Status filter applied locally.
            if (SearchOrderStatus != "All")
            {
                // This is copied to a list before the Clear below, because the query reads
                // SearchResults lazily. Clearing first would leave nothing to copy.
                var filtered = SearchOrderStatus == "Not billed"
                    ? SearchResults.Where(o => !o.IsBilled && !DhStatus.IsCancelled(o.Status)).ToList()
                    : SearchResults.Where(o => o.StatusDisplay == SearchOrderStatus).ToList();

                SearchResults.Clear();
                foreach (var o in filtered)
                    SearchResults.Add(o);
            }

            RefreshSummary();
        }

        /// <summary>True when the two hold the same value, ignoring case and surrounding spaces.</summary>
        private static bool Same(string a, string b) => !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>Marks the rows already saved as invoices, so the grid shows it.</summary>
        private async Task LoadBilledInvoicesAsync()
        {
            try
            {
                // An order with no invoice gets an empty mark, which also wipes any mark left from
                // an earlier search.
                Dictionary<string, string> invoices = await PlatformBilling.FindInvoicesAsync(Via, SearchResults.Select(o => o.OrderId));

                foreach (DhOrder o in SearchResults)
                    o.PelbevanInvoice = invoices.TryGetValue(o.OrderId, out string invoice) ? invoice : "";
            }
            catch (Exception)
            {
                // the marker is a convenience — the orders still load without it
            }
        }

        private void RefreshSummary()
        {
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(OrdersCount));
            OnPropertyChanged(nameof(ItemsCount));
        }

        /// <summary>The invoice an order was billed into, anywhere in the books, '' when there is none — for the detail
        /// dialog and the row's bill mark.</summary>
        internal Task<string> FindInvoiceForOrderAsync(string orderId) => PlatformBilling.FindInvoiceAsync(Via, orderId);

        //
        // Detail dialog, status changes and billing
        //

        /// <summary>Opens the order's full detail. The single-order endpoint is asked again here; when that fails
        /// the dialog is shown with the list row, and the row keeps its statuses in step.</summary>
        private async void OnRowClicked(DhOrder obj)
        {
            // A second click while the dialog is already open does nothing.
            if (_isShowingDetail || obj == null) return;
            // The flag is set before the first await, so a click that comes while the order is
            // being fetched is dropped.
            _isShowingDetail = true;

            try
            {
                DhApiResult<DhOrder> full = await Platform.Api.GetOrderAsync(obj.OrderId);

                // If the fetch fails, the dialog works on the list row itself, so changes show in
                // the grid with no forwarding.
                DhOrder order = obj;
                // A success whose order has no OrderId is treated as a failure, and the list row
                // is used instead.
                if (full.IsSuccess && full.Data != null && !string.IsNullOrWhiteSpace(full.Data.OrderId))
                {     
                    order = full.Data;
                    order.PelbevanInvoice = obj.PelbevanInvoice; // carried over from the list, changes persist to the list row below
                    // The fresh copy is shown in the dialog. These handlers copy its status and
                    // invoice changes back to the row in the grid. Each click makes a new copy, so
                    // the handlers do not pile up on the row.
                    obj.Status = order.Status;
                    order.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DhOrder.Status)) obj.Status = order.Status; };
                    order.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DhOrder.PelbevanInvoice)) obj.PelbevanInvoice = order.PelbevanInvoice; };
                }

                _view?.ShowOrderDetail(order, this);
            }
            finally
            {
                _isShowingDetail = false;
            }
        }

        /// <summary>A status button in the dialog was picked — ready, or a cancel reason.</summary>
        public async Task OnStatusPickedFromView(DhOrder order, string picked)
        {
            // Picking the status the order already shows sends nothing.
            if (string.IsNullOrWhiteSpace(picked) || picked == order.StatusDisplay)
                return;

            if (picked == DhOrder.Label(order.HandoverStatus))
            {
                await ChangeStatusAsync(order, order.HandoverStatus, null, confirm: true);
                return;
            }

            // must be one of the cancel reasons
            var reason = DhStatus.CancelReasons.FirstOrDefault(r => DhOrder.CancelLabel(r.Item2) == picked);
            // A label that matches none of the cancel reasons sends nothing.
            if (reason.Item1 != null)
                await ChangeStatusAsync(order, "CANCELLED", reason.Item1, confirm: true);
        }

        /// <summary>Sends a status change to the order's provider and shows the new status on success, a message otherwise. confirm double-checks the change with the staff member, who cannot change the
        /// status back afterwards.</summary>
        public async Task<bool> ChangeStatusAsync(DhOrder order, string status, string cancelReason, bool confirm)
        {
            // An order that is no longer open has nothing left to do — the button says so instead of asking the provider.
            if (!order.IsOpen)
            {
                // This check uses the status held locally. The provider is not asked.
                MessageBox2.GetService().ShowN($"Order {order.DisplayNo} is already {order.StatusDisplay}." , Via);
                return false;
            }

            if (confirm)
            {
                // The reason's code is sent to the provider. Its label is only used for the
                // question shown here.
                string text = DhStatus.IsCancelled(status)
                    ? $"Cancel {Via} order {order.DisplayNo}{(cancelReason is null ? "" : " (" + DhStatus.CancelReasons.FirstOrDefault(x => x.Item1 == cancelReason).Item2 + ")")}?"
                    : $"Mark {Via} order {order.DisplayNo} as {DhOrder.Label(status)}?";

                // the rider code ties the dispatch note to this order on both ends
                if (!DhStatus.IsCancelled(status) && !string.IsNullOrWhiteSpace(order.OrderCode))
                    text += "\n\nRider code: " + order.OrderCode;

                text += $"\n\nThis cannot be undone on {Via}.";

                // Anything but Yes, including closing the box, leaves the order unchanged.
                if (await MessageBox2.GetService().ShowMD(text, Via, MessageBoxButton.YesNo, MessageBoxImage.Question, false, "", "", "") != MessageBoxResult.Yes)
                    return false;
            }

            DhApiResult<DhOrder> result = await Platform.Api.UpdateOrderStatusAsync(order, status, cancelReason);

            if (!result.IsSuccess)
            {
                MessageBox2.GetService().ShowE(result.Message, Via);
                return false;
            }

            // prefer what the API reports back, fall back to what was asked for
            order.Status = !string.IsNullOrWhiteSpace(result.Data?.Status) ? result.Data.Status : status;
            // The status is set above, so StatusDisplay already shows the new value.
            MessageBox2.GetService().ShowI("Order " + order.DisplayNo + ": " + order.StatusDisplay );

            return true;
        }

        //
        // Shop open / close
        //

        private async Task RefreshOutletAsync()
        {
            DhApiResult<DhVendorStatus> result = await Platform.Api.GetOutletStatusAsync();
            ShowOutlet(result);
        }

        private void ShowOutlet(DhApiResult<DhVendorStatus> r)
        {
            if (r.IsSuccess && r.Data != null)
            {
                OutletStatus = r.Data.Display;          // "OPEN"
                OutletIsOpen = r.Data.IsOpen;
                return;
            }

            // When the read fails, the outlet is shown as not open.
            OutletStatus = "Outlet status unknown";
            OutletIsOpen = false;
        }

        [ObservableProperty]
        private string _outletStatus = "";

        [ObservableProperty]
        private bool _outletIsOpen;

        public IAsyncCommand RefreshOutletCommand => new RelayCommandAsync(async _ => await RefreshOutletAsync());

        public IAsyncCommand OpenOutletCommand => new RelayCommandAsync(async _ =>
            await SetOutletAsync("OPEN", null, null, "Open the outlet on " + Via + "?"));

        /// <summary>Closes the outlet for 30 minutes because the kitchen is too busy.</summary>
        public IAsyncCommand BusyOutletCommand => new RelayCommandAsync(async _ =>
            await SetOutletAsync("CLOSED_UNTIL", "TOO_BUSY_KITCHEN", DateTime.Now.AddMinutes(30), "Close the outlet on " + Via + " for 30 minutes (kitchen too busy)?"));

        public IAsyncCommand CloseTodayCommand => new RelayCommandAsync(async _ =>
            await SetOutletAsync("CLOSED_TODAY", "CLOSED", null, "Close the outlet on " + Via + " for the rest of today?"));

        private async Task SetOutletAsync(string status, string reason, DateTime? until, string question)
        {
            // The configuration is checked before the question, so staff are never asked to
            // confirm a change that cannot be sent.
            string config = Platform.Api.ConfigError();
            if (config != null)
            {
                MessageBox2.GetService().ShowE(config, Via);
                return;
            }

            if (await MessageBox2.GetService().ShowMD(question, Via, MessageBoxButton.YesNo, MessageBoxImage.Question, false, "", "", "") != MessageBoxResult.Yes)
                return;

            DhApiResult<DhVendorStatus> result = await Platform.Api.SetOutletStatusAsync(status, reason, until);

            if (!result.IsSuccess)
            {
                MessageBox2.GetService().ShowE(result.Message, Via);
                return;
            }

            // read back anyway — the platform may adjust/verify
            if (string.IsNullOrWhiteSpace(result.Data?.Status))
                await RefreshOutletAsync();
            else
                ShowOutlet(result);
        }

        //
        // Catalogue push
        //

        /// <summary>Sends the selling price (and stock, when switched on) of the items switched on for this
        /// platform.</summary>
        public IAsyncCommand SendCatalogCommand => new RelayCommandAsync(async _ =>
        {
            string config = Platform.Api.ConfigError();
            if (config != null)
            {
                MessageBox2.GetService().ShowE(config, Via);
                return;
            }

            // Only what is switched on for THIS platform.
            List<ItemsMain> items = ItemsModel._itemList?.ItemList?.Where(Platform.Sync.IsListed).ToList() ?? new();

            // When no item list is loaded, this is treated the same as having no items switched
            // on.
            if (items.Count == 0)
            {
                MessageBox2.GetService().ShowN($"No item is switched on for {Via}. Switch it on in the item's {Via} card (Item Master), or link it from an order.", Via);
                return;
            }

            // The setting is read once, so the question and the push agree even if Settings
            // changes in between.
            bool withStock = Platform.Settings.SendStock;

            if (await MessageBox2.GetService().ShowMD($"Send the selling price{(withStock ? " and stock" : "")} of {items.Count} item(s) to {Via}?" +
                 (withStock ? "\n\nItems at or below the sales buffer go unavailable there." : ""),
                Via, MessageBoxButton.YesNo, MessageBoxImage.Question, false, "", "", "" ) != MessageBoxResult.Yes)
                return;

            DhApiResult<int> result = await Platform.Sync.PushItemsAsync(items, withStock);

            if (result.IsSuccess)
                MessageBox2.GetService().ShowS($"Sent {result.Data} item(s). {Via} applies them in the background; unknown SKUs are skipped there.");
            else
                MessageBox2.GetService().ShowE(result.Message, Via);
        });

        //
        // Add an order's items to a PelbeVan invoice
        //

        /// <summary>An order delivered by the vendor's own courier with cash
        /// still to collect is paid in cash, so the bill is marked Cash.
        /// Everything else went through the platform.</summary>
        private static bool IsCashOnDelivery(DhOrder order) => order.IsVendorDelivery && order.Payment.CashToCollect > 0.009;

        /// <summary>Builds a PelbeVan invoice from the order — each order line is
        /// matched to a PelbeVan item; the match is required, a line without one
        /// stops the whole thing with a list of what is missing. The bill
        /// carries the customer fields, reference and comment lines.</summary>
        /// <param name="print">Skips the "open the invoice" question and prints
        /// the invoice straight away.</param>
        public async Task<bool> AddOrderToInvoiceAsync(DhOrder order, bool print = false)
        {
            // The flag is set before the first await, so a second press during the checks or the
            // save returns at once. The finally block clears it on every return.
            if (IsAddingToInvoice)
                return false;

            IsAddingToInvoice = true;

            try
            {
                if (DhStatus.IsCancelled(order.Status))
                {
                    MessageBox2.GetService().ShowE($"Order {order.DisplayNo} is cancelled on {Via}.", Via);
                    return false;
                }

                List<DhOrderItem> lines = order.BilledItems;

                if (lines.Count == 0)
                {
                    MessageBox2.GetService().ShowE("This order has no items to bill.", Via);
                    return false;
                }

                // The invoice search is done before matching or saving, so an order already billed
                // is never billed twice.
                string existingInv = await FindInvoiceForOrderAsync(order.OrderId);
                if (!string.IsNullOrWhiteSpace(existingInv))
                {
                    order.PelbevanInvoice = existingInv; // shows the row as billed
                    if (await MessageBox2.GetService().ShowMD($"{Via} order {order.DisplayNo} was already billed as invoice {existingInv}.\n\nOpen the invoice?", "Already billed",
                                                              MessageBoxButton.YesNo, MessageBoxImage.Question, false, "", "", "") == MessageBoxResult.Yes)
                    {
                        try
                        {
                            PelbeVanHelper2.GetService().OpenInvPreview(existingInv, "", "sales_items", true, true, true, false, false, false);
                        }
                        catch (Exception) { }
                    }
                    return false;
                }

                // ── match every line first, so one message can say what is missing ──
                var matches = lines.Select(l => (Line: l, Item: Platform.Sync.FindForLine(l))).ToList();
                // Every line is matched first, so one message can list all the links that are
                // missing. Example: 8 unmatched lines show 5 names and then "… and 3 more".
                var unmatched = matches.Where(m => m.Item == null).Select(m => m.Line.Name + (string.IsNullOrWhiteSpace(m.Line.Sku) ? "" : " (SKU " + m.Line.Sku + ")")).ToList();

                if (unmatched.Any())
                {
                    string missing = string.Join("\n", unmatched.Take(5).Select(l => " • " + l));

                    if (unmatched.Count > 5)
                        missing += $"\n … and {unmatched.Count - 5} more";

                    MessageBox2.GetService().ShowE("These " + Via + " items are not linked to a PelbeVan item:\n\n" + missing + "\n\nOpen the order and link them, or give the PelbeVan item that SKU as its code or barcode.", Via);
                    return false;
                }

                // ── amounts ──
                // The bill is the goods alone: the delivery fee / service /
                // container charges are the platform's charge to the customer.
                // The order discount, capped at the subtotal, comes off the lines.
                double subtotal      = Math.Round(lines.Sum(l => l.UnitPrice * l.Quantity), 2);
                // The discount is capped so the invoice never goes below zero. Example: a subtotal
                // of 40.00 with a discount of 50.00 gives a discount of 40.00 and an invoice of
                // 0.00.
                double orderDiscount = Math.Min(order.Payment.DiscountAmount, subtotal);
                bool   isCash        = IsCashOnDelivery(order);

                // Example: 2 × 12.50 + 1 × 8.00 = 33.00, less a 5.00 discount, gives an invoice of
                // 28.00. This is the figure shown in the question; the saved lines keep their own
                // prices, and the discount goes along separately.
                double grossTotal = subtotal - orderDiscount;

                List<string> notes = new();
                if (orderDiscount > 0) notes.Add($"Order discount {orderDiscount:N2} is spread over the lines.");

                // These fees are only reported here and are never billed. A total below 0.009
                // counts as zero.
                double feesIgnored = order.Payment.DeliveryFee + order.Payment.ServiceFee + order.Payment.ContainerCharge + order.Payment.AdditionalFeesTotal;
                if (feesIgnored > 0.009) notes.Add($"Delivery / service / container fees {feesIgnored:N2} are not on the invoice{(order.IsVendorDelivery && order.Payment.DeliveryFee > 0 ? " — add a delivery item if you bill your delivery fee." : ".")}");

                if (await MessageBox2.GetService().ShowMD($"Create a PelbeVan invoice for {Via} order {order.DisplayNo} ({lines.Count} item(s))?\n\n" +
                    $"   Invoice:  {grossTotal:N2}\n" +
                    $"   Customer pays {Via}:  {order.Payment.OrderTotal:N2}\n" +
                    $"   Paid by:  {(isCash ? "Cash (your courier collects)" : Via + " (bank)")}" +
                    (notes.Count > 0 ? "\n\n" + string.Join("\n", notes) : ""),
                    "Add to Invoice", MessageBoxButton.YesNo, MessageBoxImage.Question, false, "", "", "") != MessageBoxResult.Yes)
                    return false;

                // ── reference + comment lines ──
                DateTime placedAt = order.OrderPlacedAt == DateTime.MinValue ? DateTime.Now : order.OrderPlacedAt;

                // The comment lines are written in this order: rider code, transport, pre-order
                // time, then the customer's comment.
                List<string> commentLines = new();
                if (!string.IsNullOrWhiteSpace(order.OrderCode))
                    commentLines.Add("Rider code " + order.OrderCode);
                commentLines.Add(order.TransportDisplay);
                if (order.IsPreorder && order.PromisedForLocal != null)
                    commentLines.Add($"Pre-order for {(DateTime)order.PromisedForLocal:dd-MM HH:mm}");
                if (!string.IsNullOrWhiteSpace(order.Comment))
                    commentLines.Add(order.Comment.Trim());

                // The address is only filled for the vendor's own delivery. Any part that contains
                // '*' is left out.
                var addr = order.Customer.DeliveryAddress;
                string deliveryAddress = addr != null && order.IsVendorDelivery
                    ? string.Join(" · ", new[] { addr.OneLine, addr.Instructions }.Where(s => !string.IsNullOrWhiteSpace(s) && !s.Contains('*')))
                    : "";

                // Every line has a matched item by now, because a single unmatched line returned
                // above.
                PlatformBilling.SaveResult saved = await PlatformBilling.SaveAsync(new PlatformBill
                {
                    Platform        = Via,
                    OrderId         = order.OrderId,
                    DisplayNo       = order.DisplayNo.Length > 0 ? order.DisplayNo : order.OrderId,
                    Lines           = matches.Select(m => new PlatformBillLine(m.Item.Item, m.Line.Name, m.Line.Quantity, m.Line.UnitPrice, "")).ToList(),
                    OrderDiscount   = orderDiscount,
                    Cash            = isCash,
                    CustomerName    = order.CustomerName,
                    CustomerPhone   = order.CustomerPhone,
                    DeliveryAddress = deliveryAddress,
                    Notes           = commentLines,
                    PlacedAt        = placedAt
                }, print);

                if (!saved.Ok)
                {
                    MessageBox2.GetService().ShowE(saved.Error, Via);
                    return false;
                }

                order.PelbevanInvoice = saved.Shown;
                // The invoice is already saved here. If the handover update below fails, it only
                // shows its message and the invoice stays.
                MessageBox2.GetService().ShowS($"{Via} order {order.DisplayNo} saved as invoice {order.PelbevanInvoice}.", "");

                // Marks the order ready for handover once it is billed, when switched on in Settings.
                if (Platform.Settings.MarkReadyOnBill && order.IsOpen)
                    await ChangeStatusAsync(order, order.HandoverStatus, null, confirm: false);

                // With print, the invoice has already gone to the printer, so the question is
                // skipped.
                if (!print)
                    if (await MessageBox2.GetService().ShowMD("Open the invoice now?", "Invoice Created",
                                                              MessageBoxButton.YesNo, MessageBoxImage.Question, false, "", "", "") == MessageBoxResult.Yes)
                    {
                        try
                        {
                            PelbeVanHelper2.GetService().OpenInvPreview(saved.InvoiceNo, saved.BillMode, saved.Table, true, true, true, false, false, false);
                        }
                        catch (Exception) { }
                    }

                return true;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE("Could not add to invoice: " + ex.Message, Via);
                return false;
            }
            finally
            {
                IsAddingToInvoice = false;
            }
        }


    }
}

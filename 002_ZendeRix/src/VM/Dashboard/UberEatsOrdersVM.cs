/*
 * Lists Uber Eats orders for a date range, keeps them refreshed on a timer, and passes order,
 * store and billing actions to UberEatsCloud and PlatformBilling. Start is called from the
 * constructor. It launches a store load and a polling loop that keeps calling SearchAsync, which
 * rebuilds SearchResults while reusing the order objects already shown. Accept, deny, ready and
 * billing each update the UeOrder in place through CopyFrom or its invoice field, so the grid and
 * any open detail view see the change. IsAddingToInvoice blocks a second billing run and pauses
 * polling while an invoice is being built.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Constants;
using System.Windows.Input;
using ZendeRix.Helper;
using System.Linq;

namespace ZendeRix.VM.Dashboard
{
    // Uber Eats orders, fetched directly from Uber's API. A tap updates Uber Eats immediately,
    // and billing takes a finished order into a PelbeVan invoice.
    public partial class UberEatsOrdersVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// This is the platform key for PlatformBilling lookups and saves, and the title of every
        /// message box here. Changing it changes which invoices are recognised as Uber Eats ones.
        /// </summary>
        private const string Via = "Uber Eats";

        /// <summary>
        /// A non-null source means polling is running. Start checks it so it never launches a
        /// second loop, and Stop clears it so Start can run again.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Stays null until SetView is called; until then, opening a row refreshes the order but
        /// shows nothing.
        /// </summary>
        private IUberEatsOrdersView? _view;

        /// <summary>
        /// Apart from "All" and "Not billed", these strings are compared with
        /// UeOrder.StatusDisplay, so they must match that text exactly for the filter to find
        /// anything.
        /// </summary>
        public List<string> OrderStatusOptions { get; } = new() { "All", "New", "Accepted", "Ready", "Handed off", "Completed", "Cancelled", "Denied", "Not billed" };
        public ObservableCollection<UeOrder> SearchResults { get; } = [];
        public ObservableCollection<UeStore> Stores { get; } = [];

        [ObservableProperty] bool _isAddingToInvoice;
        /// <summary>
        /// These are plain flags rather than observable properties; they only stop SearchAsync and
        /// OnRowClicked from running twice at once.
        /// </summary>
        bool _searching;
        bool _isShowingDetail;

        [ObservableProperty] UeStore? _selectedStore;
        [ObservableProperty] bool _storeIsOnline;
        [ObservableProperty] DateTime _dateFrom = DateTime.Today;
        [ObservableProperty] DateTime _dateTo = DateTime.Today;
        [ObservableProperty] string _searchText = "";
        [ObservableProperty] string _searchOrderStatus = "All";
        [ObservableProperty] string _errorText = "";
        [ObservableProperty] string _lastUpdate = "";
        [ObservableProperty] string _storeStatus = "";

        public UberEatsOrdersVM()
        {
            Start();
        }

        /// <summary>
        /// ConfigError returns null when setup is complete; any other value is shown and nothing is
        /// started. Stores are loaded only while the list is empty, so a restart after Stop keeps
        /// the stores already fetched.
        /// </summary>
        public void Start()
        {
            if (_cts is not null) return;

            string problem = UberEatsCloud.ConfigError();
            if (problem is not null)
            {
                ErrorText = problem;
                return; // not set up yet — tell the user what to do instead of polling forever
            }

            _cts = new CancellationTokenSource();
            if (Stores.Count == 0) _ = LoadStoresAsync();
            _ = AutoRefreshAsync(_cts.Token);
        }

        public void Stop()
        {
            // Cancelling ends AutoRefreshAsync at its next delay. Exceptions from cancel or
            // dispose are ignored, so Stop can be called repeatedly.
            try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
            _cts = null;
        }

        public void Dispose() => Stop();

        public void SetView(IUberEatsOrdersView view) => _view = view;

        /// <summary>
        /// These have no backing field, so the UI sees new values only when RefreshSummary raises
        /// their change notifications. The total leaves out cancelled orders, while the counts
        /// include them.
        /// </summary>
        public double TotalAmount => SearchResults.Where(o => !o.IsCancelled).Sum(o => o.OrderTotal);
        public double OrdersCount => SearchResults.Count;
        public double ItemsCount => SearchResults.Sum(o => o.ItemCount);
        public int WaitingCount => SearchResults.Count(o => o.NeedsAnswer);

        public IAsyncCommand SearchClick => new RelayCommandAsync(async _ => { await SearchAsync(showErrors: true); });

        public ICommand RowClickCommand => new RelayCommand<UeOrder>(OnRowClicked);

        /// <summary>
        /// Accepting from a row uses the configured default ready time; other callers can pass
        /// their own value to AcceptAsync.
        /// </summary>
        public ICommand AcceptRowCommand => new RelayCommandAsync(async p => { if (p is UeOrder o) await AcceptAsync(o, SettingsModel._PelbevanSet.ecom.uberEats.DefaultReadyMinutes); });
        public ICommand ReadyRowCommand => new RelayCommandAsync(async p => { if (p is UeOrder o) await MarkReadyAsync(o, confirm: true); });

        private async Task AutoRefreshAsync(CancellationToken ct)
        {
            // Ranges that end before today are not searched, and searching pauses while BillAsync
            // holds IsAddingToInvoice; the loop still wakes every interval to check again.
            while (!ct.IsCancellationRequested)
            {
                if (DateTo.Date >= DateTime.Today && !IsAddingToInvoice)
                    await SearchAsync(false);

                // The interval setting is in seconds with a floor of ten: a setting of 5 waits 10
                // s, and 60 waits 60 s. Cancelling the token makes Task.Delay throw
                // TaskCanceledException, which ends the loop.
                try { await Task.Delay(Math.Max(10, SettingsModel._PelbevanSet.ecom.uberEats.OrderCheckInterval) * 1000, ct); }
                catch (TaskCanceledException) { break; }
            }
        }

        private async Task SearchAsync(bool showErrors)
        {
            // Only one search runs at a time; a tick or click that arrives during a search returns
            // at once without queuing another.
            if (_searching) return;
            _searching = true;
            try
            {
                (DateTime start, DateTime end) = (DateFrom.Date, DateTo.Date.AddDays(1).AddSeconds(-1));

                // The range covers whole days: with both pickers on one day, it runs from 00:00:00
                // to 23:59:59 of that day.
                UeResult<List<UeOrder>> got = await UberEatsCloud.ListOrdersAsync(start, end);
                if (!got.IsSuccess)
                {
                    ErrorText = got.Message;
                    // A user search clears the grid on failure so stale rows are not read as
                    // results; a polling failure leaves the rows as they were.
                    if (showErrors) { SearchResults.Clear(); RefreshSummary(); }
                    return;   // transient API trouble — keep what is on screen
                }
                ErrorText = "";

                string q = SearchText.Trim();
                // An empty search text matches everything. Otherwise an order is kept when the
                // text appears, ignoring case, in its display number, order id, customer name or
                // any line title.
                List<UeOrder> orders = got.Data.Where(o =>
                        q.Length == 0
                        || o.DisplayId.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || o.OrderId.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || o.CustomerName.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || o.Lines.Any(l => l.Title.Contains(q, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                string status = SearchOrderStatus;
                // "Not billed" is not a status string, so it is skipped here and applied after the
                // invoice lookup below.
                if (status != "All" && status != "Not billed")
                    orders = orders.Where(o => o.StatusDisplay == SearchOrderStatus).ToList();

                // Keep the existing view models where an order is on screen, so open detail rows and
                // the detail dialog stay wired up while the list refreshes.
                var existing = SearchResults.ToDictionary(o => o.OrderId, StringComparer.OrdinalIgnoreCase);
                // Shown orders are matched by OrderId ignoring case; those ids must be unique that
                // way or ToDictionary throws, and the finally still clears _searching. Orders the
                // API no longer returns drop out, because only the fresh list is walked.
                var next = new List<UeOrder>();
                foreach (UeOrder fresh in orders)
                {
                    if (existing.TryGetValue(fresh.OrderId, out UeOrder? keep))
                    {
                        keep.CopyFrom(fresh);
                        next.Add(keep);
                    }
                    else next.Add(fresh);
                }

                // The get-only collection is emptied and refilled in the order the API returned,
                // so bindings to the same instance see the new contents.
                SearchResults.Clear();
                foreach (UeOrder o in next) SearchResults.Add(o);

                // Alert on new waiting orders.
                if (next.Count(o => o.NeedsAnswer && UeAlerts.IsNew(o.OrderId)) > 0)
                    PelbeVanHelper2.GetService().Alert2();

                LastUpdate = "Updated " + DateTime.Now.ToString("HH:mm:ss");
                RefreshSummary();

                // Mark what has already been billed to a PelbeVan invoice.
                try
                {
                    // One batch lookup maps order ids to invoice numbers, and orders missing from
                    // the map get an empty invoice. A failure here is swallowed, so the order list
                    // stays on screen without invoice marks.
                    Dictionary<string, string> billed = await PlatformBilling.FindInvoicesAsync(Via, next.Select(o => o.OrderId));
                    foreach (UeOrder o in next) o.PelbevanInvoice = billed.TryGetValue(o.OrderId, out string? inv) ? inv : "";
                }
                catch (Exception) { }

                // "Not billed" can only be applied after the invoice lookup, because it depends on
                // PelbevanInvoice. If that lookup failed, IsBilled reflects whatever each order
                // held before.
                if (SearchOrderStatus == "Not billed")
                {
                    // Not billed keeps only orders that are not billed, not cancelled and not
                    // still waiting for an answer.
                    foreach (UeOrder o in next.Where(o => o.IsBilled || o.IsCancelled || o.NeedsAnswer).ToList())
                        SearchResults.Remove(o);
                    RefreshSummary();
                }
            }
            finally
            {
                _searching = false;
            }
        }

        private void RefreshSummary()
        {
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(OrdersCount));
            OnPropertyChanged(nameof(ItemsCount));
            OnPropertyChanged(nameof(WaitingCount));
        }

        /// <summary>
        /// As an async void handler, exceptions from GetOrderAsync or the view reach no caller. The
        /// flag stops a double click from opening two dialogs, and if the refresh fails the detail
        /// opens with the data already held.
        /// </summary>
        private async void OnRowClicked(UeOrder? row)
        {
            if (_isShowingDetail || row is null) return;
            _isShowingDetail = true;
            try
            {
                // Refresh from Uber Eats when the row is opened.
                UeResult<UeOrder> fresh = await UberEatsCloud.GetOrderAsync(row.OrderId);
                if (fresh.IsSuccess) row.CopyFrom(fresh.Data);
                _view?.ShowOrderDetail(row, this);
            }
            finally { _isShowingDetail = false; }
        }

        // ------------------------------------------------------------------ order actions

        private void Apply(UeOrder order, UeResult<UeOrder> r, string done)
        {
            // On failure the error is shown and the order is left unchanged. On success the order
            // takes the state the server returned, so the grid shows the new status before the
            // next poll.
            if (!r.IsSuccess) { MessageBox2.GetService().ShowE(r.Message, Via); return; }
            order.CopyFrom(r.Data);
            MessageBox2.GetService().ShowI($"Order {order.DisplayId}: {done}");
            RefreshSummary();
        }

        public async Task AcceptAsync(UeOrder order, int readyMinutes)
        {
            // Only orders still waiting for an answer can be accepted. The ready time sent is at
            // least one minute, so 0 or -5 is sent as 1.
            if (!order.NeedsAnswer) { MessageBox2.GetService().ShowN($"Order {order.DisplayId} is already {order.StatusDisplay}.", Via); return; }
            Apply(order, await UberEatsCloud.AcceptAsync(order.OrderId, Math.Max(1, readyMinutes)), $"accepted, ready in {readyMinutes} min");
        }

        public async Task DenyOrCancelAsync(UeOrder order, string reasonCode, string reasonLabel)
        {
            if (order.IsClosed) { MessageBox2.GetService().ShowN($"Order {order.DisplayId} is already {order.StatusDisplay}.", Via); return; }

            bool deny = order.NeedsAnswer;   // a new order is denied; an accepted one is cancelled
            if (await MessageBox2.GetService().ShowMD(
                    $"{(deny ? "Deny" : "Cancel")} Uber Eats order {order.DisplayId} ({reasonLabel})?\n\nThis cannot be undone on Uber Eats.",
                    Via, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Whichever call is chosen receives the reason code and label unchanged, and Apply
            // reports the matching verb.
            UeResult<UeOrder> r = deny
                ? await UberEatsCloud.DenyAsync(order.OrderId, reasonCode, reasonLabel)
                : await UberEatsCloud.CancelAsync(order.OrderId, reasonCode, reasonLabel);
            Apply(order, r, deny ? "denied" : "cancelled");
        }

        public async Task MarkReadyAsync(UeOrder order, bool confirm)
        {
            // BillAsync passes confirm false, so marking an order ready after billing needs no
            // second dialog.
            if (!order.CanMarkReady) { MessageBox2.GetService().ShowN($"Order {order.DisplayId} is {order.StatusDisplay}.", Via); return; }
            if (confirm && await MessageBox2.GetService().ShowMD(
                    $"Tell Uber Eats order {order.DisplayId} is ready for pickup?",
                    Via, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Apply(order, await UberEatsCloud.MarkReadyAsync(order.OrderId), "ready for pickup");
        }

        // -------------------------------------------------------------------- store + pause

        private async Task LoadStoresAsync()
        {
            UeResult<List<UeStore>> r = await UberEatsCloud.GetStoresAsync();
            // On failure the store list is left as it was and the message becomes the store
            // status.
            if (!r.IsSuccess) { StoreStatus = r.Message; return; }

            Stores.Clear();
            foreach (UeStore s in r.Data) Stores.Add(s);
            if (Stores.Count == 0) StoreStatus = "No store connected — Settings → Third Party → Uber Eats → Connect store";

            // Setting SelectedStore fires OnSelectedStoreChanged, which fetches that store's
            // status. With no stores it is null, so no status fetch replaces the "No store
            // connected" text.
            SelectedStore = Stores.FirstOrDefault();
        }

        /// <summary>
        /// Each selection change starts a status fetch without waiting for it.
        /// </summary>
        partial void OnSelectedStoreChanged(UeStore? value) => _ = RefreshStoreStatusAsync();

        private async Task RefreshStoreStatusAsync()
        {
            if (SelectedStore is null) return;
            UeResult<(string Status, DateTime? PausedUntil, string Reason)> r = await UberEatsCloud.GetStoreStatusAsync(SelectedStore.StoreId);
            // A failed lookup shows the store as not online instead of keeping the previous state.
            if (!r.IsSuccess) { StoreStatus = "Store status unknown"; StoreIsOnline = false; return; }

            (string status, DateTime? until, string reason) = r.Data;
            // Only the exact string "ONLINE" counts as online. A paused store reads like "Paused
            // until 14:30 · Busy", and the time and reason parts are left out when absent.
            StoreIsOnline = status == "ONLINE";
            StoreStatus = StoreIsOnline
                ? "Online"
                : "Paused" + (until is null ? "" : $" until {until:HH:mm}") + (reason.Length > 0 ? " · " + reason : "");
        }

        public IAsyncCommand RefreshStoreCommand => new RelayCommandAsync(async _ => { await RefreshStoreStatusAsync(); });

        public IAsyncCommand OnlineCommand => new RelayCommandAsync(async _ => { await SetStoreAsync(true, null, "Take the store online on Uber Eats?"); });
        public IAsyncCommand Pause30Command => new RelayCommandAsync(async _ => { await SetStoreAsync(false, 30, "Pause the store on Uber Eats for 30 minutes?"); });
        public IAsyncCommand PauseTodayCommand => new RelayCommandAsync(async _ =>
        {
            // Counts the minutes until midnight, rounded up: at 22:15:30 that is 104.5, sent as
            // 105.
            int left = (int)Math.Ceiling((DateTime.Today.AddDays(1) - DateTime.Now).TotalMinutes);
            await SetStoreAsync(false, left, "Pause the store on Uber Eats for the rest of today?");
        });

        private async Task SetStoreAsync(bool online, int? minutes, string question)
        {
            // The store is read once, before the dialog, so the call targets the store named in
            // the question even if the selection changes while the dialog is open.
            UeStore? st = SelectedStore;
            if (st is null) { MessageBox2.GetService().ShowN("No Uber Eats store is connected.", Via); return; }
            if (await MessageBox2.GetService().ShowMD(question + "\n\n" + st.Display,
                    Via, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Going online sends an empty reason, and a pause sends a fixed one. After success the
            // status is fetched again rather than assumed.
            UeResult<bool> r = await UberEatsCloud.SetStoreStatusAsync(st.StoreId, online, minutes, online ? "" : "Paused from PelbeVan");
            if (!r.IsSuccess) { MessageBox2.GetService().ShowE(r.Message, Via); return; }
            await RefreshStoreStatusAsync();
        }

        // ------------------------------------------------------------------------ to invoice

        public async Task<bool> BillAsync(UeOrder order, bool print)
        {
            // The flag rejects a second billing request while one runs and also pauses
            // AutoRefreshAsync; the finally clears it on every exit, including exceptions.
            if (IsAddingToInvoice) return false;
            IsAddingToInvoice = true;
            try
            {
                if (order.IsCancelled)
                { MessageBox2.GetService().ShowE($"Order {order.DisplayId} is {order.StatusDisplay} on Uber Eats.", Via); return false; }
                if (order.NeedsAnswer)
                { MessageBox2.GetService().ShowE("Accept the order before billing it.", Via); return false; }
                if (order.Lines.Count == 0)
                { MessageBox2.GetService().ShowE("This order has no items to bill.", Via); return false; }

                // A fresh lookup for this one order keeps it from being billed twice, even when
                // the grid's invoice mark is out of date.
                string done = await PlatformBilling.FindInvoiceAsync(Via, order.OrderId);
                if (!string.IsNullOrEmpty(done))
                {
                    order.PelbevanInvoice = done;
                    MessageBox2.GetService().ShowN($"Uber Eats order {order.DisplayId} was already billed as invoice {done}.", Via);
                    return false;
                }

                // Resolve each line to its PelbeVan item; unlinked lines block billing.
                var matches = order.Lines.Select(l => (Line: l, Match: UberEatsCloud.FindForLine(l))).ToList();
                // Only the first six unlinked titles are listed, which keeps the message short for
                // large orders.
                var unresolved = matches.Where(m => m.Match is null).Select(m => m.Line.Title).ToList();
                if (unresolved.Count > 0)
                {
                    MessageBox2.GetService().ShowE(
                        "These Uber Eats items are not linked to a PelbeVan item:\n\n" +
                        string.Join("\n", unresolved.Take(6).Select(t => " • " + t)) +
                        "\n\nOpen the order and link them.", Via);
                    return false;
                }

                // Lines with no price cannot be invoiced.
                if (order.Lines.Any(l => !l.HasPrice || l.Total < 0) || order.Lines.Sum(l => l.Total) <= 0)
                {
                    // Billing needs every line priced and non-negative and a positive sum, so an
                    // order totalling 0 is also refused.
                    MessageBox2.GetService().ShowE(
                        "Uber Eats sent no price for some lines of this order, so it cannot be billed from here.", Via);
                    return false;
                }

                // Promotions are capped at the subtotal: a subtotal of 20.00 with promotions of
                // 25.00 gives a discount of 20.00 and an invoice of 0.00. Cash is set only for own
                // delivery with more than 0.009 due, so a residue below a cent counts as no cash.
                double subTotal = Math.Round(order.Lines.Sum(l => l.Total), 2);
                double discount = Math.Min(order.Promotions, subTotal);
                bool cash = order.IsOwnDelivery && order.CashDue > 0.009;

                var warn = new List<string>();
                if (discount > 0) warn.Add($"Promotions {discount:N2} are spread over the lines.");
                // Fees and tips are only mentioned in the confirmation; they are not put into the
                // bill built below.
                if (order.Fees + order.Tips > 0.009) warn.Add($"Fees and tips {(order.Fees + order.Tips):N2} are not on the invoice.");

                if (await MessageBox2.GetService().ShowMD(
                        $"Create a PelbeVan invoice for Uber Eats order {order.DisplayId} ({order.Lines.Count} item(s))?\n\n" +
                        $"   Invoice:  {subTotal - discount:N2}\n" +
                        $"   Customer pays Uber Eats:  {order.OrderTotal:N2}\n" +
                        $"   Paid by:  {(cash ? "Cash (your courier collects)" : "Uber Eats (bank)")}" +
                        (warn.Count > 0 ? "\n\n" + string.Join("\n", warn) : ""),
                        "Add to Invoice", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return false;

                var notes = new List<string> { order.FulfillmentDisplay };
                if (order.CourierName.Length > 0) notes.Add("Courier " + order.CourierName);
                if (order.SpecialInstructions.Length > 0) notes.Add(order.SpecialInstructions);

                // Match! cannot be null here, because any unresolved line returned earlier. The
                // display number falls back to the Uber order id when there is no display id, and
                // the address is kept only for own deliveries.
                var bill = new PlatformBill
                {
                    Platform = Via,
                    OrderId = order.OrderId,
                    DisplayNo = order.DisplayId.Length > 0 ? order.DisplayId : order.OrderId,
                    Lines = matches.Select(m => new PlatformBillLine(m.Match!.Item, m.Line.Title, m.Line.Quantity, m.Line.UnitPrice, m.Line.Description)).ToList(),
                    OrderDiscount = discount,
                    Cash = cash,
                    CustomerName = order.CustomerName,
                    CustomerPhone = order.CustomerPhone,
                    DeliveryAddress = order.IsOwnDelivery ? order.DeliveryAddress : "",
                    Notes = notes,
                    PlacedAt = order.PlacedAt
                };

                PlatformBilling.SaveResult saved = await PlatformBilling.SaveAsync(bill, print);
                if (!saved.Ok)
                { MessageBox2.GetService().ShowE(saved.Error, Via); return false; }

                // The invoice number is stored on the order so the row shows as billed straight
                // away, without waiting for the next search.
                order.PelbevanInvoice = saved.Shown;
                MessageBox2.GetService().ShowS($"Uber Eats order {order.DisplayId} saved as invoice {saved.Shown}.");

                // Marking ready happens only after the invoice is saved, so a failed ready call
                // leaves the invoice in place and shows its own error.
                if (SettingsModel._PelbevanSet.ecom.uberEats.MarkReadyOnBill && order.CanMarkReady)
                    await MarkReadyAsync(order, confirm: false);

                // The preview is offered only when not printing. A failure opening it is ignored,
                // since the invoice is already saved.
                if (!print && await MessageBox2.GetService().ShowMD(
                        "Open the invoice now?", "Invoice Created", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        PelbeVanHelper2.GetService().OpenInvPreview(
                            saved.InvoiceNo, saved.BillMode, saved.Table);
                    }
                    catch (Exception) { }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is reported and the method returns false.
                // Nothing here undoes an invoice that was saved before the failure.
                MessageBox2.GetService().ShowE("Could not add to invoice: " + ex.Message, Via);
                return false;
            }
            finally { IsAddingToInvoice = false; }
        }
    }
}

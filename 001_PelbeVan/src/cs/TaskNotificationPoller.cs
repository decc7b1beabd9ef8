/*
 * Starts and stops this desktop app's background services: task pollers, a UDP event bus, LAN
 * discovery, pairing, print queue, phone-order (PWA) hooks and caller-ID pop-ups. Start places
 * static callbacks on PwaApiServer, the table helpers and the notifier view models. Requests that
 * reach those callbacks on other threads are moved onto the WPF dispatcher, where an invoice is
 * loaded, changed and saved. Each callback reports back through a TaskCompletionSource: for bills,
 * null means saved and a string is the error text; for prints, a bool. Bus events and order-change
 * events fan out to screen refreshes and pollers. Stop detaches the handlers Start attached and
 * stops the services and the minute ticker.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using ZendeRix.VM;
using ZendeRix.VM.Restaurant;
using ZendeRix.Models;
using System.Threading.Tasks;
using ZendeRix.Helper;
using ZendeRix.Models.SalesModel;
using System.Linq;
using ZendeRix.Constants;
using ZendeRix.cs;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.cs
{
    /// <summary>
    /// All state here is static: the minute ticker field is the only stored value, and the rest is
    /// delegate wiring into other static services.
    /// </summary>
    public static class TaskNotificationPoller
    {
        /// <summary>
        /// Each hook is assigned before the matching service's Start call, so anything the service
        /// raises after starting already finds its callback set.
        /// </summary>
        public static void Start()
        {
            // 1) Wire the UI's "fresh items" sound into the shared poller.
            TaskNotificationPollerVM.OnAlertSound = OneShotChime;
            TaskNotificationPollerVM.Start();

            // 1b) Task-assignment poller + looping alarm.
            TaskAssignmentPollerVM.OnAlarmStart = LoopingAlarm.Start;
            // LoopingAlarm's own Start and Stop become the poller's alarm hooks, so the poller
            // alone decides when the alarm loops and when it ends.
            TaskAssignmentPollerVM.OnAlarmStop = LoopingAlarm.Stop;
            TaskAssignmentPollerVM.Start();

            // 1c) Event Bus over the UDP broadcast transport.
            TaskEventBusVM.OnEvent += OnBusEvent;
            // The task from StartAsync is discarded, so Start goes on without waiting for the bus,
            // and a failure inside that task is not seen here.
            TaskEventBusVM.StartAsync(new ZendeRix.cs.UdpBroadcastTransport());

            // 1d) LAN Direct Connect: start the UDP announce listener.
            ZendeRix.cs.LanDiscoveryHelper.StartListener();

            // 1e) Firm-to-firm pairing host.
            NodePairingHost.Install();

            // 1f) Print queue — only when this PC is the print server.
            if (ZendeRix.cs.PrintQueueHelper.IsPrintServerActive())
            {
                // The print queue starts only when IsPrintServerActive is true, but Stop calls
                // PrintQueueHelper.Stop either way.
                ZendeRix.cs.PrintQueueHelper.Start();
            }

            // The bool is copied from settings once, at Start; a later change to the setting does
            // not reach PwaApiServer unless this line runs again.
            PwaApiServer.PwaNotifyEnabled = SettingsModel._PelbevanSet.PwaAlertsEnabled;
            // Any local list change publishes a typed bus event so other devices refresh
            // in near real time — same path as reservations.
            PwaApiServer.PwaEventPublisher = (op, invoiceNo, byUserId) =>
                TaskEventBusVM.PublishAsync("PwaOrder", op, invoiceNo, byUserId);
            // All three publishers send type "PwaOrder" and differ only in the op string
            // ("table-service", "table-reservation" or the server's own op). On the receiving
            // device, OnBusEvent routes any "PwaOrder" event to
            // PwaEventNotifierVM.NotifyRemoteChange.
            TableServiceHelper.Publisher = (tableKey, byUserId) => TaskEventBusVM.PublishAsync("PwaOrder", "table-service", tableKey, byUserId);
            TableReservationHelper.Publisher = (what, byUserId) => TaskEventBusVM.PublishAsync("PwaOrder", "table-reservation", what, byUserId);
            // Removing before adding keeps a single subscription even if Start runs twice. Service
            // and reservation changes share one handler because both end in the same active-tables
            // refresh.
            TableServiceHelper.Changed -= OnTableServiceChanged;
            TableServiceHelper.Changed += OnTableServiceChanged;
            TableReservationHelper.Changed -= OnTableServiceChanged;
            TableReservationHelper.Changed += OnTableServiceChanged;
            // The ticker is created only once; a second Start finds the field set and returns.
            StartTableServiceTicker();
            // Both legacy clean-ups run fire-and-forget, and their tasks are discarded.
            _ = TableReservationHelper.MigrateLegacyPwaHoldsAsync();
            _ = TableReservationHelper.PurgeLegacyTableStatusRowsAsync();

            // Phone settle/edit runs on the UI thread.
            PwaApiServer.BillActionHandler = RunBillActionOnUiAsync;
            PwaApiServer.PayLaterSettleHandler = RunPayLaterSettleOnUiAsync;
            PwaApiServer.PayLaterEditHandler = RunPayLaterEditOnUiAsync;

            // Direct print on this workstation's own printers; results go back to the phone.
            PwaApiServer.LocalKotPrintHandler = RunLocalKotPrintOnUiAsync;
            PwaApiServer.LocalMasterKotPrintHandler = RunLocalMasterKotPrintOnUiAsync;
            PwaApiServer.LocalBillPrintHandler = RunLocalBillPrintOnUiAsync;

            // Kiosk on-screen receipt print.
            PwaApiServer.KioskPrinterNamesProvider = KioskSlipPrinter.PrinterNames;
            PwaApiServer.KioskImagePrintHandler = KioskSlipPrinter.PrintPngAsync;

            // Floor-printer route — `placed` / `running` / `running-delete` / `cancelled`.
            PwaApiServer.FloorEventHandler = RunFloorEventOnUiAsync;

            // Per-workstation phone-order print delivery.
            PwaDevicePrintHost.Install();

            PwaEventNotifierVM.OnAlertSound = OneShotChime;
            PwaEventNotifierVM.OrdersChanged -= OnPwaOrdersChanged;
            PwaEventNotifierVM.OrdersChanged += OnPwaOrdersChanged;
            PwaEventNotifierVM.Start();

            // Caller-ID pop-ups.
            CallerIdHost.Install(OneShotChime);
            // App boot resumes any online shop this PC was running.
            try { PwaHostServer.TryAutoStartAll(); } catch { }
        }

        /// <summary>Table-service toggles / timer ticks from any thread → UI thread.</summary>
        private static void OnTableServiceChanged()
        {
            // The whole body is in a try with an empty catch, so a failed refresh never reaches
            // the thread that raised Changed.
            try
            {
                var d = Application.Current?.Dispatcher;
                // With no dispatcher, Refresh runs on the calling thread. When the caller is
                // already the UI thread, it runs inline. Otherwise BeginInvoke queues it and
                // returns without waiting.
                if (d == null || d.CheckAccess())
                {
                    Refresh(d); return;
                }
                d.BeginInvoke(new Action(() => Refresh(d)));
            }
            catch { }
        }

        /// <summary>
        /// The field is null until StartTableServiceTicker runs. Stop sets it back to null, so a
        /// later Start can build a new ticker.
        /// </summary>
        private static System.Timers.Timer? _tableServiceTicker;

        /// <summary>Once-a-minute table-service timer advance.</summary>
        private static void StartTableServiceTicker()
        {
            if (_tableServiceTicker != null) return;
            // The interval is 60,000 ms, and AutoReset makes it fire every minute until stopped,
            // not only once.
            var t = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds) { AutoReset = true };
            // With no SynchronizingObject set, Elapsed is raised on a thread-pool thread, so the
            // tick has to be queued onto the dispatcher.
            t.Elapsed += (_, _) =>
            {
                try
                {
                    var d = Application.Current?.Dispatcher;
                    // When there is no dispatcher (no running Application), the tick is skipped,
                    // not run off the UI thread.
                    d?.BeginInvoke(new Action(() => ZendeRix.cs.PelbeVanInvoiceHelper.TickTableServiceElapsed()));
                }
                catch { }
            };
            t.Start();
            _tableServiceTicker = t;
        }

        /// <summary>
        /// Each refresh has its own try, so a throw from one still lets the next ones run. The
        /// catches cover only what is thrown before each call returns.
        /// </summary>
        private static void OnPwaOrdersChanged(object? sender, EventArgs e)
        {
            try { ZendeRix.cs.PelbeVanInvoiceHelper.RefreshActiveTablesPreservingSelectionAsync(); }
            catch { }
            try { ZendeRix.cs.PelbeVanInvoiceHelper.RefreshRestOrderListPreservingFiltersAsync(); }
            catch { }
            // The KDS event is raised only when something subscribed to it; a null event is
            // skipped by the ?. operator.
            try { SalesModelStatic.KdsRefreshEvent?.Invoke(); }
            catch { }
        }

        /// <summary>
        /// The dispatcher parameter is not read; the refresh call is the same as the one in
        /// OnPwaOrdersChanged.
        /// </summary>
        private static void Refresh(Dispatcher? d)
        {
            try { ZendeRix.cs.PelbeVanInvoiceHelper.RefreshActiveTablesPreservingSelectionAsync(); }
            catch { }
        }

        public static void Stop()
        {
            // The bus handler is detached before the bus stops, so an event that arrives while it
            // shuts down does not reach OnBusEvent.
            TaskEventBusVM.OnEvent -= OnBusEvent;
            TaskEventBusVM.Stop();
            TaskNotificationPollerVM.Stop();
            TaskAssignmentPollerVM.Stop();
            PwaEventNotifierVM.OrdersChanged -= OnPwaOrdersChanged;
            TableServiceHelper.Changed -= OnTableServiceChanged;
            TableReservationHelper.Changed -= OnTableServiceChanged;
            // The ticker is stopped, disposed and cleared in that order, so no further Elapsed
            // runs and Start can build a new one.
            _tableServiceTicker?.Stop();
            _tableServiceTicker?.Dispose();
            _tableServiceTicker = null;
            PwaEventNotifierVM.Stop();
            CallerIdHost.Uninstall();
            // The alarm is stopped directly as well as through the poller's Stop, so it cannot
            // keep looping after shutdown.
            LoopingAlarm.Stop();
            ZendeRix.cs.LanDiscoveryHelper.Stop();
            ZendeRix.cs.PrintQueueHelper.Stop();
        }

        /// <summary>Save a phone/captain bill exactly like this PC would — on the UI thread.</summary>
        private static Task<string?> RunBillActionOnUiAsync(string invoiceNo, string action, bool print,
            bool? kot, PwaApiServer.BillPaymentDetails? payment)
        {
            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // on the UI thread when TrySetResult is called from the dispatcher lambda.
            var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher, the task completes at once with an error text, and nothing is
            // loaded.
            if (dispatcher == null) { tcs.TrySetResult("PelbeVan is not running on this PC."); return tcs.Task; }

            // InvokeAsync only starts the async lambda, and its operation is discarded. The result
            // reaches the caller only through tcs, and any exception becomes its message.
            _ = dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // The bill is read from the "orders" table as a running order, which is where
                    // phone and captain orders sit until billed.
                    var inv = new InvoiceMainDatas(SalesWindowType.RestaurantPOS)
                    { InvoiceNo = invoiceNo, Table = "orders", BillMode = BillMode.RunningOrder };
                    await inv.LoadInvoice("RunningOrder", false, true);
                    inv.printOriginPwa = true;
                    // Reset before saving so a flag left over from loading cannot count as
                    // success.
                    inv.InvoiceSaveSuccess = false;
                    // "paylater" keeps the running-order mode and saves through PayLaterInvoice.
                    // The print flag decides printing, and the KOT choice is applied first.
                    if (action == "paylater")
                    {
                        ApplyDirectInvoiceKot(inv, kot);
                        await ZendeRix.cs.PelbeVanInvoiceHelper.PayLaterInvoice(inv, false, "", print);
                    }
                    else
                    {
                        // Any other action becomes a POS bill. At most one payment flag turns on:
                        // for example "upi" sets only XUPI, and an unknown action leaves all seven
                        // false.
                        inv.BillMode = BillMode.PosBill;
                        inv.editing = false;
                        inv.SetDefaultJson();
                        inv.invPay.XCash = action == "cash";
                        inv.invPay.XCard = action == "card";
                        inv.invPay.XUPI = action == "upi";
                        inv.invPay.XBank = action == "bank";
                        inv.invPay.XWallet = action == "wallet";
                        inv.invPay.XDue = action == "due";
                        inv.invPay.XPart = action == "part";
                        // Cash pays the full rounded total. Bank and part details are filled
                        // before CalcTotalBalance, so the balance sees those amounts.
                        if (inv.invPay.XCash) inv.invPay.cash = inv.totalSumRound;
                        if (inv.invPay.XBank) ApplyBankPayment(inv, payment?.Bank);
                        if (inv.invPay.XPart) ApplyPartPayment(inv, payment);
                        inv.invPay.CalcTotalBalance();
                        // The KOT choice is applied last, after payment setup and just before the
                        // save.
                        ApplyDirectInvoiceKot(inv, kot);
                        await ZendeRix.cs.PelbeVanInvoiceHelper.PaySaveInvoice(inv, print, BillMode.PosBill);
                    }
                    // Because the flag was reset to false before saving, only a save that sets it
                    // again counts as success.
                    if (!inv.InvoiceSaveSuccess)
                    {
                        tcs.TrySetResult("PelbeVan did not save the bill — check the message on the counter PC.");
                        return;
                    }
                    // Device print reporting happens only after a successful save, and before the
                    // caller is released with null.
                    PwaDevicePrint.ReportSavedInvoice(inv.InvoiceNo);
                    tcs.TrySetResult(null);
                }
                catch (Exception ex) { tcs.TrySetResult(ex.Message); }
            });
            return tcs.Task;
        }

        /// <summary>Settle a parked Pay Later bill from a phone — the same save the
        /// counter's Settle action runs.</summary>
        private static Task<string?> RunPayLaterSettleOnUiAsync(string invoiceNo, string action, bool print,
            PwaApiServer.BillPaymentDetails? payment)
        {
            var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) { tcs.TrySetResult("PelbeVan is not running on this PC."); return tcs.Task; }

            _ = dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    var inv = new InvoiceMainDatas(SalesWindowType.RestaurantPOS)
                    { InvoiceNo = invoiceNo, Table = "sales_items", BillMode = BillMode.PayLater };
                    await inv.LoadInvoice();
                    inv.printOriginPwa = true;
                    var pay = inv.invPay;
                    pay.Dispose();
                    pay.Payee = inv.Customerx.cosid;
                    pay.invTotal = inv.totalSumRound;
                    // The spendable wallet comes from three values: the ledger balance, the
                    // customer's due amount and the sum of receipt credits. The badge shows the
                    // balance from the other side of the ledger.
                    double balance = await ZendeRix.cs.PelbeVanFinanceHelper.GetAccountBalance(
                        inv.Customerx.cosid, "", default, default);
                    double credit = await ZendeRix.cs.PelbeVanInvoiceHelper.GetCustomerFinanceReceiptCreditSumAsync(
                        inv.Customerx.cosid);
                    pay.spendableWallet = ZendeRix.cs.PelbeVanInvoiceHelper.ComputeSpendableWallet(
                        balance, inv.Customerx.DueAmount, credit);
                    pay.walletBalance = ZendeRix.cs.PelbeVanInvoiceHelper.WalletBadgeOppositeLedger(balance);
                    // Settling prints no KOT.
                    inv.printKOT = false;
                    inv.printMasterKOT = false;
                    inv.BillMode = BillMode.PosBill;
                    inv.SetDefaultJson();
                    pay.XCash = action == "cash";
                    pay.XCard = action == "card";
                    pay.XUPI = action == "upi";
                    pay.XBank = action == "bank";
                    pay.XWallet = action == "wallet";
                    // XDue is forced off, so a settle cannot park the bill as due again. Even
                    // action "due" leaves every flag false.
                    pay.XDue = false;
                    pay.XPart = action == "part";
                    if (pay.XCash) pay.cash = inv.totalSumRound;
                    if (pay.XBank) ApplyBankPayment(inv, payment?.Bank);
                    if (pay.XPart) ApplyPartPayment(inv, payment);
                    pay.CalcTotalBalance();
                    // The success flag is reset just before PaySaveInvoice, for the same reason as
                    // in RunBillActionOnUiAsync.
                    inv.InvoiceSaveSuccess = false;
                    await ZendeRix.cs.PelbeVanInvoiceHelper.PaySaveInvoice(inv, print, BillMode.PosBill);
                    if (!inv.InvoiceSaveSuccess)
                    {
                        tcs.TrySetResult("PelbeVan did not save the bill — check the message on the counter PC.");
                        return;
                    }
                    PwaDevicePrint.ReportSavedInvoice(inv.InvoiceNo);
                    tcs.TrySetResult(null);
                }
                catch (Exception ex) { tcs.TrySetResult(ex.Message); }
            });
            return tcs.Task;
        }

        /// <summary>Apply a Pay Later line edit from a phone: rebuild the invoice's lines to
        /// match what the waiter set (kept lines and new ones), then save it as Pay Later
        /// again — the same engine the counter uses.</summary>
        private static Task<string?> RunPayLaterEditOnUiAsync(string invoiceNo,
            IReadOnlyList<PwaApiServer.PayLaterEditLine> lines)
        {
            var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) { tcs.TrySetResult("PelbeVan is not running on this PC."); return tcs.Task; }

            _ = dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    var inv = new InvoiceMainDatas(SalesWindowType.RestaurantPOS)
                    { InvoiceNo = invoiceNo, Table = "sales_items", BillMode = BillMode.PayLater };
                    await inv.LoadInvoice();
                    inv.printOriginPwa = true;
                    // Direct print off: this save must not KOT to the kitchen directly.
                    inv.printKOT = false;
                    inv.printMasterKOT = false;

                    // Only lines that are not cancelled and carry a uid take part in matching.
                    // Cancelled lines stay on the invoice untouched.
                    var live = inv.Data.Where(d => !d.CancelOrder && !string.IsNullOrEmpty(d.uid)).ToList();
                    var kept = new HashSet<InvoiceData>();

                    // Kept lines — same product and code as before the edit, name preferred.
                    foreach (var g in lines.Where(q => q.Existing)
                                           .GroupBy(r => (r.Uid, r.Code, r.Name)))
                    {
                        // A null code and an empty code count as equal. The kept set stops two
                        // groups from claiming the same invoice line.
                        var match = live.Where(d => !kept.Contains(d) && d.uid == g.Key.Uid &&
                                                     (d.Code ?? "") == (g.Key.Code ?? "")).ToList();
                        var named = match.Where(d => d.Name == g.Key.Name).ToList();
                        // A line with the same name is preferred; otherwise the first uid and code
                        // match is used.
                        if (named.Count > 0) match = named;
                        // A group with no match ends the request before saving, so the stored bill
                        // is not changed.
                        if (match.Count == 0)
                        {
                            tcs.TrySetResult("'" + g.Key.Name + "' is no longer on this bill — it was changed on PelbeVan. "
                                           + "Reopen the bill and try again.");
                            return;
                        }
                        var keptLine = match[0];
                        keptLine.qty = g.Sum(s => s.Qty);
                        kept.Add(keptLine);
                    }

                    // Every live line that no group claimed is removed, because the phone's list
                    // is treated as the full new set of kept lines.
                    foreach (var d in live.Where(d => !kept.Contains(d)))
                        inv.RemoveData(d, false, false);

                    var items = ItemsModel._itemList;

                    // New lines — a child item matched by its barcode or child code, else the item by uid.
                    foreach (var l in lines.Where(t => !t.Existing))
                    {
                        ItemsMain? item = null;
                        if (!string.IsNullOrEmpty(l.Code))
                        {
                            var byCode = items.ItemSearchList.FirstOrDefault(x =>
                                x.UID == l.Uid && x.IsChild && x.Child != null &&
                                (string.Equals(x.Barcode, l.Code, StringComparison.Ordinal) ||
                                 string.Equals(x.Child.Code, l.Code, StringComparison.Ordinal)));
                            if (byCode != null)
                                item = ZendeRix.cs.PelbeVanItemHelper.BarcodeLibToItem(byCode, l.Qty).Item1;
                        }
                        item ??= items.GetItemByUid(l.Uid);
                        if (item == null) { tcs.TrySetResult("'" + l.Name + "' was not found in PelbeVan's item list."); return; }
                        await ZendeRix.cs.PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, true, item);
                        // ItemsMainToInvoiceData leaves the new line in inv._InvoiceData, and the
                        // overrides below change that line before it is added to the list.
                        var d = inv._InvoiceData!;
                        // Per-unit price override.
                        if (l.UnitPriceIncTax > 0)
                        {
                            d.PriceincTax = l.UnitPriceIncTax;
                            // The current price is copied into Sprice0, and the line is marked as
                            // manual with the tax-inclusive price the phone sent.
                            d.Sprice0 = d.price;
                            d.moreDetails.ManualSellingPrice = true;
                            d.moreDetails.ManualPriceincTax = d.PriceincTax;
                        }
                        d.qty = l.Qty;
                        if (!string.IsNullOrWhiteSpace(l.Notes)) d.moreDetails.descri = l.Notes;

                        // A line that cannot be added ends the request with an error, and nothing
                        // is saved.
                        if (!await ZendeRix.cs.PelbeVanInvoiceHelper.InvoiceDataToList(inv))
                        {
                            tcs.TrySetResult("Could not add '" + l.Name + "' to the bill."); return;
                        }
                    }

                    // inputchenge runs once, after all removals and additions, before the
                    // empty-bill check and the save.
                    inv.inputchenge();

                    // Example: a phone that removes every line and adds none gets this error, and
                    // the bill stays as stored.
                    if (!inv.Data.Any(d => !d.CancelOrder && !string.IsNullOrEmpty(d.uid)))
                    {
                        tcs.TrySetResult("A bill must keep at least one item."); return;
                    }

                    inv.InvoiceSaveSuccess = false;
                    // The edit is saved as Pay Later again with printing off; the result text
                    // depends only on InvoiceSaveSuccess.
                    await ZendeRix.cs.PelbeVanInvoiceHelper.PayLaterInvoice(inv, false, "", false);
                    tcs.TrySetResult(inv.InvoiceSaveSuccess ? null
                        : "PelbeVan did not save the change — check the message on the counter PC.");
                }
                catch (Exception ex) { tcs.TrySetResult(ex.Message); }
            });
            return tcs.Task;
        }

        /// <summary>Fill BankId/BankName/PaymentMethod and the Cheque/Online detail (plus
        /// Cheque Status). BankPay = the bill total.</summary>
        private static void ApplyBankPayment(InvoiceMainDatas inv, PwaApiServer.BillBankDetails? bank)
        {
            // A null bank leaves the payment untouched, including BankPay, so the bank flag stays
            // set with no bank amount.
            if (bank == null) { return; }
            var pay = inv.invPay;
            pay.BankId = bank.Id;
            pay.BankName = bank.Name;
            pay.PaymentMethod = bank.Method;
            pay.BankRemarks = bank.Remarks;
            // "Cheque" is matched case-sensitively. Any other method takes the transaction number
            // and date path.
            if (bank.Method == "Cheque")
            {
                pay.ChequeNumber = bank.ChequeNo;
                pay.ChequeDate = ParseDay(bank.ChequeDate);
                // A blank cheque status keeps whatever status the payment object already holds.
                if (!string.IsNullOrWhiteSpace(bank.ChequeStatus))
                    pay.SelectedChequeStatus = bank.ChequeStatus;
            }
            else
            {
                pay.TrxNo = bank.TrxNo;
                pay.TrxDate = ParseDay(bank.TrxDate);
            }
            // The bank is charged the whole rounded total, as cash is in the callers.
            pay.BankPay = inv.totalSumRound;
        }

        /// <summary>Fill a part-paid set from the Part Paid picker's lines.</summary>
        private static void ApplyPartPayment(InvoiceMainDatas inv, PwaApiServer.BillPaymentDetails? payment)
        {
            // A null payment leaves the part set unchanged, so no additional lines are added.
            if (payment == null) return;
            var pay = inv.invPay;
            // Cash, bank pay and earlier additional lines are cleared, so only the picker's lines
            // make up the part payment.
            pay.cash = 0;
            pay.BankPay = 0;
            pay.ClearaddPay();
            foreach (var line in payment.Lines)
            {
                // Example: method "upi" with 200 gives channel "UPI" and amount 200. An unmapped
                // method such as "Cheque" passes through as written.
                var ap = new AdditionalPayment { ccc = PartChannelName(line.Method), amt = line.Amount };
                // Both "bank" (mapped) and "Bank" (passed through) end up as "Bank" here; bank
                // details are copied only when the line carries them.
                if (ap.ccc == "Bank" && line.Bank != null)
                {
                    ap.bankId = line.Bank.Id;
                    ap.bankName = line.Bank.Name;
                    ap.paymentMethod = line.Bank.Method;
                    ap.bankRemarks = line.Bank.Remarks;
                    if (line.Bank.Method == "Cheque")
                    {
                        ap.chequeNumber = line.Bank.ChequeNo;
                        ap.chequeDate = ParseDay(line.Bank.ChequeDate);
                        if (!string.IsNullOrWhiteSpace(line.Bank.ChequeStatus))
                            ap.chequeStatus = line.Bank.ChequeStatus;
                    }
                    else
                    {
                        ap.trxNo = line.Bank.TrxNo;
                        ap.trxDate = ParseDay(line.Bank.TrxDate);
                    }
                }
                pay.AddaddPay(ap);
            }
            pay.UsePartDue = payment.UsePartDue;
        }

        /// <summary>
        /// Maps the lowercase method names the phone sends to the channel names that part payments
        /// use; unknown names are returned unchanged.
        /// </summary>
        private static string PartChannelName(string method) => method switch
        {
            "cash" => "Cash",
            "card" => "Card",
            "upi" => "UPI",
            "bank" => "Bank",
            "wallet" => "Wallet",
            _ => method,
        };

        /// <summary>
        /// Parses with invariant culture. Null, empty or unparseable text gives null, not an
        /// exception.
        /// </summary>
        private static DateTime? ParseDay(string? value)
            => DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d : null;

        /// <summary>Attach the bill's own KOT choice (null leaves it unchanged); no KOT
        /// also turns the master KOT off.</summary>
        private static void ApplyDirectInvoiceKot(InvoiceMainDatas inv, bool? kot)
        {
            // null keeps the loaded KOT settings. true turns on printKOT and leaves the master KOT
            // as loaded. false turns both off.
            if (!kot.HasValue) return;
            inv.printKOT = kot.Value;
            if (!kot.Value) inv.printMasterKOT = false;
        }

        /// <summary>Kitchen KOT from this workstation's own printers.
        /// jobType: KOTFirst | KOTNew | KOTCancel.</summary>
        private static Task<bool> RunLocalKotPrintOnUiAsync(string jobType, string invoiceNo, string billFormat, string refMode)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) { tcs.TrySetResult(false); return tcs.Task; }

            _ = dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // "KOTFirst" sets both the new flag and the first-print flag. "KOTNew" sets
                    // only the new flag. "KOTCancel" sets only the cancel flag. Any other job type
                    // clears all three.
                    bool isNew = jobType == "KOTFirst" || jobType == "KOTNew";
                    bool isCancel = jobType == "KOTCancel";
                    tcs.TrySetResult(await ZendeRix.cs.PrintBulid.PrintCoreKot(
                        billFormat, "", "orders", invoiceNo, false, null, "", null, refMode,
                        isNew, isCancel, jobType == "KOTFirst", 0, "", false, null));
                }
                catch { tcs.TrySetResult(false); }
            });
            return tcs.Task;
        }

        /// <summary>Bill print from this workstation's printers.</summary>
        private static Task<bool> RunLocalBillPrintOnUiAsync(string invoiceNo, string table, string billFormat)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) { tcs.TrySetResult(false); return tcs.Task; }

            _ = dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // The table name comes from the caller, so this one path prints from whichever
                    // table the request names.
                    tcs.TrySetResult(await ZendeRix.cs.PrintBulid.PrintCoreBill(
                        billFormat, "", table, invoiceNo, false, false));
                }
                catch { tcs.TrySetResult(false); }
            });
            return tcs.Task;
        }

        /// <summary>Master KOT on this workstation, addressed to one named printer.</summary>
        private static Task<bool> RunLocalMasterKotPrintOnUiAsync(string invoiceNo, string billFormat, string refMode, string printerName)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) { tcs.TrySetResult(false); return tcs.Task; }

            _ = dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    bool ok = await ZendeRix.cs.PrintBulid.PrintCoreBill(
                        billFormat,
                        new PrintTargetModel { PrinterName = printerName, IsRemote = false },
                        "orders", invoiceNo, false, false, null, refMode, null, null);
                    tcs.TrySetResult(ok);
                }
                catch { tcs.TrySetResult(false); }
            });
            return tcs.Task;
        }

        /// <summary>
        /// This returns a completed task at once. The caller does not wait for the floor print, and
        /// errors inside are swallowed.
        /// </summary>
        static Task RunFloorEventOnUiAsync(string eventName, string invoiceNo)
        {
            // Floor printing for phone / kiosk orders, on the UI thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return Task.CompletedTask;
            _ = dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    var floor = await FloorPrintHelper.GetFloorNoAsync("orders", invoiceNo, "");
                    // An order with no floor number is not printed at all.
                    if (string.IsNullOrEmpty(floor)) return;
                    var inv = new InvoiceMainDatas(SalesWindowType.RestaurantPOS) { InvoiceNo = invoiceNo, Table = "orders", BillMode = BillMode.RunningOrder };
                    // An event name outside the four cases builds the invoice but prints nothing.
                    switch (eventName)
                    {
                        case "placed":
                            await FloorPrintHelper.OrderPlacedAsync(floor, "orders", invoiceNo, inv, fromPwa: true);
                            break;
                        case "running":
                            inv.RunningOrder = true;
                            await FloorPrintHelper.RunningOrderAsync(floor, "orders", invoiceNo, inv, null, fromPwa: true);
                            break;
                        case "running-delete":
                        {
                            // Both delete and cancel set DeleteOrder; a running order that is not
                            // deleted uses the RunningOrder flag.
                            inv.DeleteOrder = true;
                            await FloorPrintHelper.RunningOrderAsync(floor, "orders", invoiceNo, inv, "Delete order print at floor " + floor, fromPwa: true);
                            break;
                        }
                        case "cancelled":
                            inv.DeleteOrder = true;
                            await FloorPrintHelper.OrderCancelledAsync(floor, "orders", invoiceNo, inv, null, fromPwa: true);
                            break;
                    }
                }
                catch { }
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// One shared delegate serves the task poller, the PWA notifier and caller ID, and a
        /// failure to play a sound is swallowed.
        /// </summary>
        private static readonly Action OneShotChime = () =>
        {
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        };

        /// <summary>
        /// Every event first goes to NotifyChange. The type then picks at most one extra action,
        /// matched without regard to case, so "dailytask" counts as "DailyTask".
        /// </summary>
        private static void OnBusEvent(object? a, TaskEvent evt)
        {
            // Any relayed change → refresh the affected collections here.
            try { TaskNotificationPollerVM.NotifyChange(evt.Type); } catch { }

            if (string.Equals(evt.Type, "DailyTask", StringComparison.OrdinalIgnoreCase))
            {
                // Only the assignment named by evt.Idx is checked, and the returned task is
                // discarded.
                try { _ = TaskAssignmentPollerVM.TickSingleAsync(evt.Idx); } catch { }
            }
            else if (string.Equals(evt.Type, "Lead", StringComparison.OrdinalIgnoreCase))
            {
                try { _ = LeadNotifyVM.CheckSingleAsync(evt.Idx, evt.ByUserId); } catch { }
            }
            else if (string.Equals(evt.Type, "Ticket", StringComparison.OrdinalIgnoreCase))
            {
                // Ticket events only ask the poller to tick soon; they carry no single id to
                // check.
                try { TaskNotificationPollerVM.TickSoon(); } catch { }
            }
            else if (string.Equals(evt.Type, "PwaOrder", StringComparison.OrdinalIgnoreCase))
            {
                // Phone order published from another device — refresh PWA panels here now.
                try { PwaEventNotifierVM.NotifyRemoteChange(); } catch { }
            }
        }
    }
}

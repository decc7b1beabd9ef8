using System.Collections.Concurrent;
using System.Data;
using Microsoft.VisualBasic;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper;

/// <summary>
/// PWA read/act API — these methods run inside the PelbeVan process and talk to MySQL from the signed-in
/// PelbeVan session. The handheld PWA never sends SQL — it asks a fixed question and gets back the answer.
/// </summary>
public static partial class PwaApiServer
{
    #region Print queue
    /// <summary>
    /// Queue an application-side print job (KOTNew / KOTFirst / KOTCancel / KOTVoid / Bill).
    ///
    /// KOTs are offered to a connected device first and honour the KOT printing toggle. A zero printer route
    /// prints the KOT on this PC via <see cref="LocalKotPrintHandler"/> (an identical round printed within the
    /// last three minutes is skipped); otherwise one <c>print_queue</c> row is written per target printer.
    /// Pure writes — a failure never breaks the save these are fired next to.
    /// </summary>
    private static async Task EnqueuePrintAsync(string jobType, string invoiceNo)
    {
        bool isBill = jobType == "Bill";
        try
        {
            if (!isBill)
                await OfferDeviceKotAsync(jobType, invoiceNo);   // device print offer first — the queue below still runs
            // KOT printing toggle (Settings > Print > where KOTs print): when OFF no KOT slip prints anywhere.
            // Bills are untouched by this toggle.
            if (!isBill && !ZendeRix.Models.SettingsModel._PelbevanSet.KotPrintOnPwa)
            {
                await LogKotAsync(invoiceNo, jobType + " not printed — KOT printing from the PWA is off (Settings > Print > 1. Where KOTs print).");
                return;
            }
            var (printerId, routeFormat) = PrintRoute(isBill);
            var billFormat = routeFormat;
            // This check comes after the device offer and the toggle log, so both can still run
            // for an empty invoice number. Only the queueing below is skipped.
            if (string.IsNullOrEmpty(invoiceNo)) return;
            // Cancel and void always use the OrderCancel format, whatever the route says. Any
            // other job with no route format prints as "Order".
            billFormat = (jobType is "KOTCancel" or "KOTVoid") ? "OrderCancel" : billFormat;
            if (string.IsNullOrWhiteSpace(billFormat)) billFormat = "Order";
            var machine = Environment.MachineName;

            // The order's own invoicetype is used when present. A missing row or an empty value
            // falls back to OrderMode.
            var modeRaw = await ScalarAsync($"SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            var refMode = modeRaw;
            if (string.IsNullOrEmpty(refMode))
                refMode = OrderMode;

            // A zero or negative route means local printing on this PC rather than a print_queue
            // row.
            if (printerId <= 0)
            {
                // A zero route for a bill means nothing is meant to print.
                if (isBill) return;
                if (LocalKotPrintHandler == null)
                {
                    await LogKotAsync(invoiceNo, jobType + " not printed — local printing, but this PC has no local print handler (is PelbeVan running?)");
                    return;
                }
                // The handler and the arguments are copied into locals, so the background task
                // uses the values seen here even if the static is reassigned before the task runs.
                var handler = LocalKotPrintHandler;
                var jt = jobType;
                var inv = invoiceNo;
                var fmt = billFormat;
                var mode = refMode;
                // This runs in the background: the caller returns before printing, and every
                // failure inside is logged, never rethrown.
                _ = Task.Run(async () =>
                {
                    // The key check, the render and the key record all run inside the gate, so a
                    // duplicate event waiting here compares against the key stored by the render
                    // ahead of it. Release sits in the outer finally so a throw can never leave
                    // the gate held.
                    await LocalKotRenderGate.WaitAsync();
                    try
                    {
                        string lineKey;
                        try
                        {
                            // Which rows make up the round: a cancel reads the deleted rows, a
                            // first or new KOT reads only the rows not yet marked (empty
                            // refinvoice), and any other job reads every row. With no matching
                            // rows COALESCE gives an empty list, so the key becomes "KOTNew|".
                            var lineSql = jt == "KOTCancel"
                                ? $"SELECT COALESCE(GROUP_CONCAT(`slno` ORDER BY `slno`),'') FROM `orders` WHERE `InvoiceNo`='{Es(inv)}' AND `refinvoice` IN ('delete1','delete');"
                                : (jt is "KOTFirst" or "KOTNew"
                                    ? $"SELECT COALESCE(GROUP_CONCAT(`slno` ORDER BY `slno`),'') FROM `orders` WHERE `InvoiceNo`='{Es(inv)}' AND `refinvoice`='';"
                                    : $"SELECT COALESCE(GROUP_CONCAT(`slno` ORDER BY `slno`),'') FROM `orders` WHERE `InvoiceNo`='{Es(inv)}';");
                            lineKey = jt + "|" + await ScalarAsync(lineSql);
                            // Duplicate guard: the key is the job type plus the sorted line
                            // numbers the query above picked, such as "KOTNew|3,4,5". A second
                            // event with the same key for this invoice within three minutes is
                            // skipped. A KOTNew and a KOTFirst for the same rows never match each
                            // other, because the job type is part of the key.
                            if (LocalKotPrinted.TryGetValue(inv, out var prev) && prev.Item1 == lineKey && DateTime.UtcNow - prev.Item2 < TimeSpan.FromMinutes(3))
                            {
                                await LogKotAsync(inv, $"{jt} skipped — identical to the round printed {(int)(DateTime.UtcNow - prev.Item2).TotalSeconds}s ago (duplicate event)");
                                return;
                            }
                            var printed = await handler(jt, inv, fmt, mode);
                            await LogKotAsync(inv, printed
                                ? $"{jt} printed locally ({fmt}/{mode})"
                                : $"{jt} NOT printed — local render returned false ({fmt}/{mode})");
                            // The key is stored only after a successful render, so a render that
                            // returned false can be retried at once by the next event.
                            if (printed)
                                LocalKotPrinted[inv] = (lineKey, DateTime.UtcNow);
                            // Once the new round has gone out locally, mark its rows so the NEXT add reads as new.
                            // Deferred while queued KOT jobs are still pending — they render from these rows.
                            if (printed && jt is "KOTFirst" or "KOTNew")
                            {
                                if (await ZendeRix.cs.PrintQueueHelper.HasPendingKotJobsAsync("orders", inv))
                                {
                                    await LogKotAsync(inv, $"{jt} row marking deferred — queued KOT job still pending (floor copy renders from these rows)");
                                }
                                else
                                    await ExecAsync($"UPDATE `orders` SET `refinvoice`='Edit' WHERE `InvoiceNo`='{Es(inv)}' AND `refinvoice`='';", throwOnError: true);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The log call is wrapped in its own try so a logging failure cannot
                            // escape the background task.
                            try { await LogKotAsync(inv, jt + " local print threw: " + ex.Message); }
                            catch { /* logging must never cascade */ }
                        }
                    }
                    finally
                    {
                        LocalKotRenderGate.Release();
                    }
                });
                return;
            }
            // Device routing — each scoped KOT printer gets its own print_queue row, joined by the route's
            // printer when any scoped one exists; otherwise the route's printer alone.
            var targets = new List<int>();
            if (!isBill)
            {
                try
                {
                    // The route's printer is added only when at least one scoped printer exists,
                    // and never twice. If this lookup throws, targets stays empty and the check
                    // below falls back to the route's printer alone.
                    var (scoped, hasScoped) = await PrintBulid.ResolveKotPrinterIdsAsync(
                        "orders", invoiceNo, jobType is "KOTNew" or "KOTFirst",
                        jobType == "KOTCancel");
                    targets.AddRange(scoped);
                    if (hasScoped && !targets.Contains(printerId)) targets.Add(printerId);
                }
                catch { /* routing never alters the legacy queue on failure */ }
            }
            // Bills, and KOTs with no scoped printer, always reach this point with exactly one
            // target: the route's printer.
            if (targets.Count == 0) targets.Add(printerId);
            // One multi-row INSERT is sent, with one row per target: targets [4, 7] give two rows.
            // The doubled braces in the interpolated string write a literal "{}" into moredetails.
            await ExecAsync("INSERT INTO `print_queue` (`PrinterID`,`JobType`,`RefTable`,`RefInvoiceNo`,`RefMode`,`BillFormat`,`Category`,`RequestedByPC`,`moredetails`) VALUES " +
                string.Join(", ", targets.Select(target =>
                    $"({target},'{Es(jobType)}','orders','{Es(invoiceNo)}','{Es(refMode)}','{Es(billFormat)}','','{Es(machine)}','{{}}')")) + ";", throwOnError: false);
        }
        catch { /* a failed queue insert must never break the table save these are fired next to */ }
    }

    /// <summary>
    /// Extra KOT copies for the order's type — only when that type's KOT switch is on
    /// (<see cref="PosOrderTypes.GetKotPwaForOrderType"/>) and its KOT print count is above zero. The copies are
    /// queued to the print server for the type's remote printers, or printed on this PC on the type's KOT
    /// printer (falling back to the type's printer, then the bill printer).
    /// </summary>
    private static async Task EnqueueOrderTypeKotCopiesAsync(string invoiceNo)
    {
        try
        {
            if (string.IsNullOrEmpty(invoiceNo)) return;
            var pos = ZendeRix.Models.PelbevanPref._orgRules?.POS;
            if (pos == null) return;
            // JSON_VALID keeps a non-JSON MoreDetails from raising an SQL error. Such a row yields
            // an empty order type instead.
            var otRaw = await ScalarAsync("SELECT COALESCE(CASE WHEN JSON_VALID(`MoreDetails`) THEN `MoreDetails`->>'$.Orderx.orderType' ELSE NULL END,'') FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            var orderType = otRaw;
            if (!pos.GetKotPwaForOrderType(orderType)) return;
            int copies = pos.GetKotPrintCountForOrderType(orderType);
            if (copies <= 0) return;
            var modeRaw = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            var refMode = modeRaw;
            if (string.IsNullOrEmpty(refMode)) refMode = OrderMode;
            if (pos.OrderTypePrinterIsRemote)
            {
                var ids = pos.GetKotPrinterRemoteIdsForOrderType(orderType);
                if (ids.Count == 0) ids = pos.GetPrinterRemoteIdsForOrderType(orderType);    // legacy fallback
                if (ids.Count == 0)
                {
                    await LogKotAsync(invoiceNo, "Extra KOT copies for \"" + orderType + "\" not printed — set to Print Server but no print-server printer is assigned to that order type (Organization Rules > POS > POS Order Types).");
                    return;
                }
                // ids times copies rows are written. Two printers with three copies each give six
                // rows. Each row is a 'Bill' job in the 'Order' format.
                var values = string.Join(", ", ids.SelectMany(id =>
                    Enumerable.Range(0, copies).Select(_ =>
                        $"({id},'Bill','orders','{Es(invoiceNo)}','{Es(refMode)}','Order','','{Es(Environment.MachineName)}','{{}}')")));
                await ExecAsync("INSERT INTO `print_queue` (`PrinterID`,`JobType`,`RefTable`,`RefInvoiceNo`,`RefMode`,`BillFormat`,`Category`,`RequestedByPC`,`moredetails`) VALUES " + values + ";",
                    throwOnError: false);
                await LogKotAsync(invoiceNo, $"{copies} extra KOT copy(ies) for \"{orderType}\" queued to the print server (Order/{refMode}).");
            }
            else
            {
                if (LocalMasterKotPrintHandler == null)
                {
                    await LogKotAsync(invoiceNo, "Extra KOT copies for \"" + orderType + "\" not printed — local printing, but this PC has no local print handler (is PelbeVan running?)");
                    return;
                }
                var printer = pos.GetKotPrinterForOrderType(orderType);
                // Printer fallback runs from the type's KOT printer, to the type's printer, to the
                // first bill printer.
                if (string.IsNullOrEmpty(printer)) printer = pos.GetPrinterForOrderType(orderType);   // legacy fallback
                if (string.IsNullOrEmpty(printer)) printer = ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1;
                var handler = LocalMasterKotPrintHandler;
                var inv = invoiceNo;
                var mode = refMode;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The copies print one after another on the same printer. The log line is
                        // written only after all of them have printed.
                        for (int i = 0; i < copies; i++)
                            await handler(inv, "Order", mode, printer);
                        await LogKotAsync(inv, $"{copies} extra KOT copy(ies) for \"{orderType}\" printed locally @ {printer}");
                    }
                    catch (Exception exA) { try { await LogKotAsync(inv, "Extra KOT copies local print threw: " + exA.Message); } catch { } }
                });
            }
        }
        catch { /* a failed extra-KOT insert must never break the table save these are fired next to */ }
    }
    #endregion

    #region PWA bell event feed
    /// <summary>
    /// Fires right after one of OUR actions was appended to the trail.
    /// </summary>
    public static event Action PwaEventQueued;

    /// <summary>
    /// SQL for the latest status the app recorded in <c>Orderx.status</c> for one order.
    /// </summary>
    private static string OrderxStatusOf(string invoiceNo)
        => $"SELECT `MoreDetails`->>'$.Orderx.status' FROM `moredetails` WHERE `Table`='orders' " +
           $"AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} ORDER BY `id` DESC LIMIT 1;";

    /// <summary>
    /// Every current (not deleted) line of an order — the PWA's write payload for the next edit.
    /// </summary>
    private static Task<List<OrderWriteLine>> CaptureLinesAsync(string invoiceNo)
        => QueryAsync(
            $"SELECT `ItemID`,`Item`,`GTotal`,`Qty`,{LineNoteSql("")} AS LineNote,`code`,`moredetails` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' " +
            $"AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ORDER BY `slno`;",
            r => { var qty = D(r, "Qty"); return new OrderWriteLine
            {
                ProductId = S(r, "ItemID"), ProductName = S(r, "Item"),
                UnitPrice = qty > 0 ? D(r, "GTotal") / qty : D(r, "GTotal"),
                Qty = qty, Notes = S(r, "LineNote"),
                Code = S(r, "code"),
                // The line's addons, read from its moredetails
                Addons = ParseLineAddons(S(r, "moredetails"))
            }; });

    /// <summary>
    /// Queue one PWA bell alert: appended to the order's embedded <c>Orderx.History</c> with
    /// <c>state:pending</c> and the <c>undo</c> intent. Best-effort like EnqueuePrintAsync — a failed write
    /// must never break the kitchen taking the order.
    /// </summary>
    private static async Task QueuePwaEventAsync(string op, string invoiceNo, string title, string body,
        JObject? undo, string actorId, string actorName)
    {
        try
        {
            // The suppress flag is raised by SettleBillEventAsync for the length of its handler
            // call, so the trail writes made while settling add no new bell event.
            if (!PwaNotifyEnabled || _suppressPwaFeed.Value) return;
            var record = new JObject
            {
                ["mode"] = PwaHistoryMode,
                ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["user"] = actorId,
                ["UserName"] = actorName,
                ["EventId"] = "evt-" + Guid.NewGuid().ToString("N"),
                ["state"] = "pending",
                ["op"] = op,
                ["title"] = title,
                ["body"] = body,
                ["undo"] = undo.ToString(Formatting.None),
                ["actedBy"] = "",
                ["actedAt"] = ""
            };
            // JSON_SET first puts an empty History array in place when none exists, so that
            // JSON_ARRAY_APPEND always has an array to append to. CAST AS JSON appends the record
            // as an object rather than as a quoted string. Inside the record, undo is itself a
            // string, which is why the readers unwrap one quoted layer.
            await ExecAsync(
                "UPDATE `moredetails` SET `MoreDetails`=JSON_ARRAY_APPEND(JSON_SET(COALESCE(`MoreDetails`,'{}')," +
                "'$.Orderx.History',COALESCE(`MoreDetails`->'$.Orderx.History', JSON_ARRAY()))," +
                "'$.Orderx.History',CAST('" + Es(record.ToString(Formatting.None)) + "' AS JSON)) " +
                $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};",
                throwOnError: true);
            // The event is raised only after the trail write has succeeded, so listeners always
            // find the new record.
            try { PwaEventQueued?.Invoke(); } catch { /* the live wake-up is an optimisation, never a failure */ }
            await PwaEventBusPublish(op, invoiceNo, actorId);
        }
        catch { /* the trail is last-N diagnostics — it must never break the action it records */ }
    }

    /// <summary>
    /// Publishes a bell event at the broker — set by the host; it carries only the op, the invoice and the
    /// actor id.
    /// </summary>
    public static Func<string, string, string, Task> PwaEventPublisher { get; set; }

    /// <summary>
    /// Handler set by the host that settles one invoice from the signed-in desk session. Returns null when the
    /// invoice was billed, otherwise the reason.
    /// </summary>
    public static Func<string, string, bool, bool?, BillPaymentDetails, Task<string>> BillActionHandler { get; set; }

    /// <summary>
    /// Desk/Bell settle for one queued Bill Request — claims the request first, then routes into the same
    /// pipeline the PWA's own Settle tap uses (<see cref="BillActionHandler"/>). Returns null on success,
    /// otherwise a text the caller shows as a toast.
    /// </summary>
    public static async Task<string> SettleBillEventAsync(string eventId, string action, string byName)
    {
        if (BillActionHandler == null) return "Billing runs on the PelbeVan counter PC — open PelbeVan there and try again.";
        var ev = await ReadEventAsync(eventId);
        if (ev == null) return "This alert is no longer available.";
        // A missing "invoice" token casts to null, and that null becomes an empty string.
        var invoiceNo = (string)ev["invoice"] ?? "";
        if (string.IsNullOrEmpty(invoiceNo)) return "This alert has no order attached.";
        // Claim first (single-press race).
        var claimedState = action == BillActionCash ? "billed-cash" : "billed-paylater";
        if (!await ClaimPwaEventAsync(eventId, claimedState, byName))
            return "Another counter already handled this.";
        // The settle handler's own trail append must not fan out a second bell round — the original request
        // is already answered by the claim above.
        _suppressPwaFeed.Value = true;
        // The flag is cleared in finally, so a handler that throws still leaves later writes able
        // to queue events. The exception text comes back as the toast.
        string reason;
        try { reason = await BillActionHandler(invoiceNo, action, false, null, null); }
        catch (Exception ex) { reason = ex.Message; }
        finally { _suppressPwaFeed.Value = false; }
        // Nothing was billed: hand the request back to the feed so it can be settled again.
        if (reason != null) await ReleasePwaEventClaimAsync(eventId, claimedState);
        return reason;
    }

    private static async Task PwaEventBusPublish(string op, string invoiceNo, string actorId)
    {
        try { if (PwaEventPublisher != null) await PwaEventPublisher(op, invoiceNo, actorId); }
        catch { /* the relay is a live nudge only — the order write already happened */ }
    }

    /// <summary>
    /// Every PENDING bell event with its full identity. <b>One query reads every table the app writes the
    /// trail to</b> (<c>orders</c>, <c>sales_items</c> and <c>kioskcall</c>) — a per-table filter here would
    /// make part of an order's feed go missing.
    ///
    /// JSON_TABLE over the trail.
    /// </summary>
    public static async Task<List<PwaPendingEvent>> LoadPendingPwaEventsAsync()
    {
        try
        {
            // The rows are sorted on the "yyyy-MM-dd HH:mm:ss" time text, which sorts the same way
            // as the real times. The feed therefore holds the 50 oldest pending events inside the
            // three-day window.
            return await QueryAsync(
                "SELECT m.`Table` AS RefTable, m.`RefNo` AS RefNo, jt.eventId, jt.op, jt.title, jt.body, jt.byName, jt.at, jt.undoJson " +
                $"FROM `moredetails` m, " +
                $"JSON_TABLE(m.`MoreDetails`,'$.Orderx.History[*]' COLUMNS (" +
                $"eventId VARCHAR(64) PATH '$.EventId', state VARCHAR(24) PATH '$.state', op VARCHAR(40) PATH '$.op', " +
                $"title VARCHAR(200) PATH '$.title', body VARCHAR(400) PATH '$.body', byName VARCHAR(120) PATH '$.UserName', " +
                $"at VARCHAR(40) PATH '$.time', undoJson JSON PATH '$.undo' ERROR ON ERROR)) jt " +
                $"WHERE m.`Table` IN {PwaEventTables} AND jt.state='pending' " +
                // Recency cap: a pending row older than 3 days is dead history, never an actionable notification.
                "AND m.`updated_at` >= (NOW() - INTERVAL 3 DAY) " +
                "ORDER BY jt.at LIMIT 50;",
                r =>
                {
                    var undo = S(r, "undoJson");
                    var unavailable = false;
                    try
                    {
                        // The undo is stored as a JSON string holding the intent object.
                        var json = undo.StartsWith("\"") ? JToken.Parse(undo)?.ToString() : undo;
                        if (!string.IsNullOrWhiteSpace(json))
                            unavailable = ((bool?)JObject.Parse(json)["unavailable"]) == true;
                    }
                    catch { /* an unreadable undo reads as fully undoable — fail open, never strand an event */ }
                    return new PwaPendingEvent
                    {
                        Id = S(r, "eventId"), RefTable = S(r, "RefTable"), Op = S(r, "op"),
                        InvoiceNo = S(r, "RefNo"), Title = S(r, "title"), Body = S(r, "body"),
                        ByName = S(r, "byName"), At = S(r, "at"),
                        UndoUnavailable = unavailable
                    };
                });
        }
        catch { return new List<PwaPendingEvent>(); }
    }

    /// <summary>
    /// Pending events; each Bill Request carries its customer's bill-method palette, read per event so a
    /// change is picked up by the next poll.
    /// </summary>
    public static async Task<List<PwaPendingEvent>> LoadPendingWithMethodsAsync()
    {
        var events = await LoadPendingPwaEventsAsync();
        // Only Bill Request events get a method lookup. The lookups run one event at a time.
        foreach (var e in events)
            if (e.Op == OpBillRequest)
                e.Methods = await BillMethodsForAsync(e.InvoiceNo);   // the CUSTOMER's own permissions subset
        return events;
    }

    /// <summary>
    /// SQL path into <c>Orderx.History</c> for one event's field — JSON_SEARCH finds the event's '…$.EventId'
    /// leaf and REPLACE swaps it for the wanted sibling field.
    /// </summary>
    private static string HistoryPath(string eventId, string field)
        => "REPLACE(JSON_UNQUOTE(JSON_SEARCH(`MoreDetails`,'one','" + Es(eventId) + "',NULL,'$.Orderx.History[*].EventId'))," +
           "'.EventId','." + field + "')";

    /// <summary>
    /// Nothing to prune — pending events age out of the feed through the recency cap in
    /// <see cref="LoadPendingPwaEventsAsync"/>.
    /// </summary>
    public static Task PrunePwaEventsAsync() =>
        Task.CompletedTask;

    /// <summary>
    /// Bill settle methods for the customer on an INVOICE — the customer is read off the order.
    /// </summary>
    public static async Task<List<string>> BillMethodsForAsync(string invoiceNo)
    {
        string cosId = "";
        // If the read fails, cosId stays empty and the guest palette is returned.
        try { cosId = await ScalarAsync("SELECT `Cosid` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;"); }
        catch { /* unreadable customer → guest palette */ }
        return await BillMethodsForCustomerAsync(cosId);
    }

    /// <summary>
    /// Bill settle methods for a CUSTOMER (the organization's payment rules + the customer's wallet) — ids such
    /// as "cash", "card", "upi", "bank", "due", "wallet" and "part". Due and wallet need a real customer.
    /// </summary>
    internal static async Task<List<string>> BillMethodsForCustomerAsync(string cosId)
    {
        var methods = new List<string>();
        try
        {
            var pay = ZendeRix.Models.PelbevanPref._orgRules?.Pay;
            // Without payment rules, Cash is the only method offered.
            if (pay == null) return new List<string> { BillActionCash };
            if (pay.Cash) methods.Add(BillActionCash);
            if (pay.Card) methods.Add("card");
            if (pay.UPI) methods.Add("upi");
            if (pay.Bank) methods.Add("bank");
            // Both an empty id and "0" count as a guest, so Due and Wallet are never offered to
            // them.
            var withCustomer = !string.IsNullOrWhiteSpace(cosId) && cosId != "0";
            if (pay.Due && withCustomer) methods.Add("due");
            if (pay.Wallet && withCustomer)
            {
                try
                {
                    var raw = await PelbeVanFinanceHelper.GetAccountBalance(cosId);
                    var due = await PelbeVanInvoiceHelper.GetCustomerOutstandingDueAsync(cosId);
                    var rec = await PelbeVanInvoiceHelper.GetCustomerFinanceReceiptCreditSumAsync(cosId);
                    // Wallet is offered only when the spendable amount is above zero.
                    if (PelbeVanInvoiceHelper.ComputeSpendableWallet(raw, due, rec) > 0)
                        methods.Add("wallet");
                }
                catch { /* unreadable balance → wallet chip hidden, never a crash */ }
            }
            // Part is offered only when at least one of the methods already on the palette can
            // serve as a leg.
            if (pay.Part && methods.Any(m => PartLineMethods.Contains(m)))
                methods.Add("part");      // Split only when a real leg (wallet included) is on the palette
        }
        catch { /* unreadable customer/rules → Cash only, never a crash */ }
        // The palette is never empty: Cash is added when no other method is allowed.
        if (methods.Count == 0) methods.Add(BillActionCash);
        return methods;
    }

    /// <summary>
    /// Read one event back by Id with its undo intent — pending or resolved, same loose undo reading as
    /// <see cref="LoadPendingPwaEventsAsync"/>.
    /// </summary>
    private static async Task<JObject> ReadEventAsync(string eventId)
    {
        // An empty id returns null without running a query.
        if (string.IsNullOrEmpty(eventId)) return null;
        try
        {
            var rows = await QueryAsync(
                $"SELECT m.`RefNo` AS RefNo, jt.op, jt.user, jt.undoJson FROM `moredetails` m, " +
                $"JSON_TABLE(m.`MoreDetails`,'$.Orderx.History[*]' COLUMNS (" +
                $"eventId VARCHAR(64) PATH '$.EventId', op VARCHAR(40) PATH '$.op', user VARCHAR(64) PATH '$.user', " +
                $"undoJson JSON PATH '$.undo' ERROR ON ERROR)) jt " +
                $"WHERE m.`Table` IN {PwaEventTables} AND jt.eventId='{Es(eventId)}' LIMIT 1;",
                r => (Inv: S(r, "RefNo"), Op: S(r, "op"), User: S(r, "user"), Undo: S(r, "undoJson")));
            if (rows.Count == 0) return null;
            // The undo defaults to an empty object, so callers always receive an "undo" token.
            JObject undo = new JObject();
            try
            {
                var undoText = rows[0].Undo;
                var json = undoText.StartsWith("\"") ? JToken.Parse(undoText)?.ToString() : undoText;
                if (!string.IsNullOrWhiteSpace(json)) undo = JObject.Parse(json);
            }
            catch { /* an unreadable undo leaves an empty intent */ }
            // SettleBillEventAsync reads the invoice from the "invoice" key.
            return new JObject { ["op"] = rows[0].Op, ["invoice"] = rows[0].Inv, ["byUserId"] = rows[0].User, ["undo"] = undo };
        }
        catch { return null; }
    }

    /// <summary>
    /// Claim one pending event by flipping its state exactly once. <c>JSON_SEARCH</c> finds the row by its
    /// unique EventId (null when it does not exist) and the <c>state=pending</c> guard makes the claim safe
    /// against two staff members pressing Undo / Dismiss / Revert together.
    /// </summary>
    public static async Task<bool> ClaimPwaEventAsync(string eventId, string state, string byName)
    {
        // An empty id never claims anything.
        if (string.IsNullOrEmpty(eventId)) return false;
        try
        {
            // state/actedBy/actedAt rewritten together, guarded on state=pending so the claim is atomic.
            return await ExecAsync(
                "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`," +
                HistoryPath(eventId, "state") + ",'" + Es(state) + "'," +
                HistoryPath(eventId, "actedBy") + ",'" + Es(byName) + "'," +
                HistoryPath(eventId, "actedAt") + $",'{DateTime.UtcNow:o}') " +
                $"WHERE `Table` IN {PwaEventTables} AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`," +
                HistoryPath(eventId, "state") + "))='pending';", throwOnError: true) > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Return one claimed event to pending, only while it still holds the given claimed state.
    /// </summary>
    private static async Task ReleasePwaEventClaimAsync(string eventId, string state)
    {
        try
        {
            await ExecAsync(
                "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`," +
                HistoryPath(eventId, "state") + ",'pending'," +
                HistoryPath(eventId, "actedBy") + ",''," +
                HistoryPath(eventId, "actedAt") + ",'') " +
                $"WHERE `Table` IN {PwaEventTables} AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`," +
                HistoryPath(eventId, "state") + "))='" + Es(state) + "';", throwOnError: false);
        }
        catch { /* the toast still reports the failure */ }
    }
    #endregion

}

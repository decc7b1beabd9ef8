using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySqlConnector;
using ZendeRix.Models;
using static ZendeRix.Helper.TableReservationHelper;
using static ZendeRix.Helper.TableServiceHelper;

namespace ZendeRix.Helper;

public static partial class PwaApiServer
{
    /// <summary>The counter's pay-later edit save — <see cref="PayLaterEditHandler"/>.</summary>
    private static async Task<(int Status, string Json)> PayLaterEditEndpoint(string billId, string body, string actorId, string actorName)
    {
        string invoiceNo = await PayLaterSaleAsync(billId);
        if (invoiceNo.Length == 0)
            return Err(404, "This bill is no longer on credit — it was settled or cancelled.");
        JToken? payLater = JObject.FromObject(await PermissionsForAsync("user-" + actorId))["payLater"];
        if (payLater == null || !payLater.Value<bool>())
            return Err(403, "Changing a pay-later bill needs the Pay Later permission.");

        JArray items;
        try { items = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body)["items"] as JArray ?? new JArray(); }
        catch { return Err(400, "Unreadable item list"); }
        var existing = await QueryAsync(
            "SELECT `id`,`ItemID`,`code`,`Item`,`Qty`,`GTotal` FROM `sales_items` " +
            $"WHERE `InvoiceNo`='{Es(invoiceNo)}' AND `BillStatus`!='Disable' AND `Ref`='';",
            r => new
            {
                Id = S(r, "id"),
                Uid = S(r, "ItemID"),
                Code = S(r, "code"),
                Name = S(r, "Item"),
                Qty = D(r, "Qty"),
                GTotal = D(r, "GTotal"),
            });
        var byLineId = existing.ToDictionary(x => "line-" + x.Id);
        var lines = new List<PayLaterEditLine>();
        var novel = new JArray();
        foreach (var item in items.OfType<JObject>())
        {
            string id = (string?)item["id"] ?? "";
            double qty = (double?)item["qty"] ?? 0;
            if (qty <= 0) continue;
            if (byLineId.TryGetValue(id, out var kept))
            {
                lines.Add(new PayLaterEditLine
                {
                    Uid = kept.Uid,
                    Code = kept.Code,
                    Name = kept.Name,
                    Qty = qty,
                    Existing = true,
                });
            }
            else novel.Add(item);
        }

        // genuinely new lines are resolved like a fresh add
        var newLines = LinesFromPayload(novel);
        await ResolveLineItemsAsync(newLines);
        lines.AddRange(newLines.Select(n => new PayLaterEditLine
        {
            Uid = n.ProductId,
            Code = n.Code,
            Name = n.ProductName,
            Qty = n.Qty,
            UnitPriceIncTax = n.UnitPrice,
            Notes = n.Notes,
        }));
        if (lines.Count == 0)
            return Err(409, "A bill must keep at least one item — cancel it on PelbeVan instead of removing everything.");

        // credit limit — current due, less the old total, plus the new total
        (double? limit, double due) = await CreditOfAsync(await OrderCustomerAsync(invoiceNo, "sales_items"));
        if (limit != null)
        {
            // Reference price for a KEPT line = what that same line already cost;
            // new lines use their resolved price.
            var unitByKey = new Dictionary<(string Uid, string Code, string Name), double>();
            foreach (var x in existing)
                unitByKey[(x.Uid, x.Code, x.Name)] = x.Qty > 0 ? x.GTotal / x.Qty : 0;
            double oldTotal = existing.Sum(x => x.GTotal), newTotal =
                lines.Sum(l => l.Qty * (l.Existing && unitByKey.TryGetValue(
                    (l.Uid, l.Code, l.Name), out double u) ? u : l.UnitPriceIncTax));
            if (Math.Round(due - oldTotal + newTotal, 2) > limit.Value + 0.005)
                return Err(409, $"Credit limit exceeded — this change would take the customer past their limit of {limit.Value:0.##}.");
        }

        if (PayLaterEditHandler == null)
            return Err(501, "Billing runs on the PelbeVan counter PC — open PelbeVan there and try again.");
        string? editErr;
        try { editErr = await PayLaterEditHandler(invoiceNo, lines); }
        catch (Exception ex) { return Err(409, ex.Message); }
        if (!string.IsNullOrEmpty(editErr)) return Err(409, editErr);
        try
        {
            string who = string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName;
            await ExecAsync($"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Pay Later Edited'," +
                $"'{Es(invoiceNo)} by {Es(who)} : {lines.Count} line(s)','{DateTime.Now:yyyy-MM-dd HH:mm:ss}');", true);
        }
        catch { /* a missed audit row never fails the save */ }
        return await Bills(invoiceNo);
    }

    // ---------------------------------------------------------------- pay-later bills ---

    /// <summary>
    /// The bill number when this id is an open pay-later bill (not disabled); empty otherwise.
    /// </summary>
    private static async Task<string> PayLaterSaleAsync(string billId)
    {
        string id = (await ScalarAsync(
            "SELECT `InvoiceNo` FROM `sales_items` WHERE " +
            $"`InvoiceNo`='{Es(billId)}' AND `invoicetype`='PayLater' AND `BillStatus`!='Disable' LIMIT 1;") ?? "").Trim();
        return id;
    }

    /// <summary>The payment methods a pay-later bill may settle with — the customer's methods
    /// minus 'due', with plain cash the floor so the list is never empty.</summary>
    private static async Task<List<string>> PayLaterSettleMethodsAsync(string cosId)
    {
        List<string> methods = await BillMethodsForCustomerAsync(cosId);
        methods.Remove("due");
        if (methods.Count == 0) methods.Add(BillActionCash);
        return methods;
    }

    /// <summary>
    /// Settles a pay-later bill from the app through <see cref="PayLaterSettleHandler"/>,
    /// after the payment permission, the offered methods and the payment details are checked.
    /// </summary>
    private static async Task<(int Status, string Json)> SettlePayLaterAsync(
        string invoiceNo, string actorId, string actorName, string body)
    {
        string chosen = "";
        bool print = false;
        BillPaymentDetails? payment = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                var v = JObject.Parse(body);
                chosen = ((string?)v["method"] ?? "").ToLowerInvariant();
                print = (bool?)v["print"] ?? false;
                payment = ParseBillPayment(v, chosen);
            }
            catch { }
        }
        if (chosen.Length == 0)
            return Err(409, "Pick how this bill was paid.");
        if (!await CanTakePaymentAsync(actorId))
            return Err(403, "Settling a bill needs the Payment permission — ask a staff member who can take payment.");
        // Server-side the SAME gate the screen was built from.
        string customerId = await OrderCustomerAsync(invoiceNo, "sales_items");
        if (!(await PayLaterSettleMethodsAsync(customerId)).Contains(chosen))
            return Err(409, "'" + chosen + "' is not available for this bill — reopen it and pick again.");
        if (chosen == "part" && (payment?.UsePartDue ?? false))
            return Err(409, "This bill is already on credit — collect the full amount to settle it.");
        string? partErr = await ValidateBillPaymentAsync(invoiceNo, chosen, payment, "sales_items");
        if (partErr != null) return Err(409, partErr);
        if (PayLaterSettleHandler == null)
            return Err(501, "Billing runs on the PelbeVan counter PC — open PelbeVan there and try again.");
        string? sErr;
        try { sErr = await PayLaterSettleHandler(invoiceNo, chosen, print, payment); }
        catch (Exception ex) { return Err(409, ex.Message); }
        if (!string.IsNullOrEmpty(sErr)) return Err(409, sErr);
        // verify it actually left the credit list
        if ((await PayLaterSaleAsync(invoiceNo)).Length > 0)
            return Err(409, "The bill could not be settled — check the message on the PelbeVan counter PC.");
        await OfferDeviceBillAsync("invoice");
        await QueuePwaEventAsync(OpBillPaidLater, invoiceNo,
            $"Pay-later bill settled ({chosen}{(print ? ", printed" : "")}) · {invoiceNo}",
            $"Settled from the PWA by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
            new JObject { ["unavailable"] = true }, actorId, actorName);
        return Ok(new
        {
            billId = invoiceNo,
            billNo = "BILL-" + invoiceNo,
            orderId = invoiceNo,
            orderNo = "ORD-" + invoiceNo,
            items = Array.Empty<object>(),
            subtotal = 0,
            tax = 0,
            discount = 0,
            round = 0,
            grandTotal = 0,
            status = "Settled",
            tendered = Array.Empty<object>(),
            createdAt = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
        });
    }

    /// <summary>
    /// Bills an order. An id that is no open order but an open pay-later bill is settled
    /// instead. With a chosen method the order is billed through <see cref="BillActionHandler"/>
    /// after the permission, method, payment and credit checks; without one the order is
    /// marked BillRequested and left waiting for confirmation at the counter.
    /// </summary>
    private static async Task<(int Status, string Json)> BillFromOrder(
        string orderId, string actorId = "", string actorName = "", string body = "")
    {
        string invoiceNo = await ResolveOrderInvoice(orderId);
        if (string.IsNullOrEmpty(invoiceNo))
        {
            // not an open order → maybe an open pay-later bill with this id
            string credit = await PayLaterSaleAsync(orderId);
            if (credit.Length == 0)
                return Err(404, "Order '" + orderId + "' not found");
            return await SettlePayLaterAsync(credit, actorId, actorName, body);
        }
        string chosen = "";
        bool print = false;
        bool? kot = null;                 // null = the server's printing settings decide
        BillPaymentDetails? payment = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                var v = JObject.Parse(body);
                chosen = ((string?)v["method"] ?? "").ToLowerInvariant();
                print = (bool?)v["print"] ?? false;
                kot = (bool?)v["kot"];
                payment = ParseBillPayment(v, chosen);
            }
            catch { }
        }
        if (!string.IsNullOrEmpty(chosen))
        {
            // Without the Payment permission any method other than pay-later becomes 'due'.
            bool canPay = chosen == BillActionPayLater || await CanTakePaymentAsync(actorId);
            if (!canPay) { chosen = "due"; payment = null; }
            // Server-side the SAME gate the screen was built from.
            List<string> offered = await BillMethodsForAsync(invoiceNo);
            if (canPay && chosen != BillActionPayLater && !offered.Contains(chosen))
                return Err(409, "'" + chosen + "' is not available for this order — reopen the bill and pick again.");
            string? payErr = await ValidateBillPaymentAsync(invoiceNo, chosen, payment, "orders");
            if (payErr != null) return Err(409, payErr);
            // 'Due' (and the 'part' remainder) lands on a customer's credit.
            double dueAmount = chosen switch
            {
                "due" => await OrderTotalAsync(invoiceNo, "orders"),
                "part" when payment?.UsePartDue ?? false => Math.Max(0, Math.Round(
                    await OrderTotalAsync(invoiceNo, "orders") - payment.LinesTotal, 2)),
                _ => 0,
            };
            if (chosen == "due" && (await OrderCustomerAsync(invoiceNo, "orders")).Length == 0)
                return Err(409, "A due bill needs a customer on the order — add one, or ask a staff member who can take payment.");
            // the credit-limit rules gate it BEFORE anything is billed or printed
            string? dueErr = await CreditProblemAsync(await OrderCustomerAsync(invoiceNo, "orders"), dueAmount);
            if (dueErr != null) return Err(409, dueErr);
            if (BillActionHandler == null)
                return Err(501, "Billing runs on the PelbeVan counter PC — open PelbeVan there and try again.");
            string? handlerErr;
            try { handlerErr = await BillActionHandler(invoiceNo, chosen, print, kot, payment); }
            catch (Exception ex) { return Err(409, ex.Message); }
            if (!string.IsNullOrEmpty(handlerErr)) return Err(409, handlerErr);
            await OfferDeviceBillAsync(chosen == BillActionPayLater ? BillActionPayLater : "invoice");
            await QueuePwaEventAsync(OpBillPaidLater, invoiceNo,
                $"Billed ({chosen}{(print ? ", printed" : "")}{(kot == true ? ", with KOT" : "")}) · {invoiceNo}",
                $"Settled from the PWA by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
                new JObject { ["unavailable"] = true }, actorId, actorName);
            return Ok(new
            {
                billId = invoiceNo,
                billNo = "BILL-" + invoiceNo,
                orderId = invoiceNo,
                orderNo = "ORD-" + invoiceNo,
                items = Array.Empty<object>(),
                subtotal = 0,
                tax = 0,
                discount = 0,
                round = 0,
                grandTotal = 0,
                status = chosen == BillActionPayLater ? "Credit" : "Settled",
                tendered = Array.Empty<object>(),
                createdAt = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            });
        }
        // Park for confirmation AT the counter instead.
        string prevStatus = await ScalarAsync(OrderxStatusOf(invoiceNo));
        await ExecAsync(
            "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`, '$.Orderx.status', 'BillRequested') " +
            $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};", true);
        var (status, ordJson) = await Orders(invoiceNo);
        if (status != 200) return (status, ordJson);
        var order = JObject.Parse(ordJson);
        // the waiting marker is attributed to whoever asked
        await QueuePwaEventAsync(OpBillRequest, invoiceNo,
            "Bill requested · " + ((string?)order["tableName"] ?? invoiceNo),
            $"{(double?)order["total"] ?? 0:0.00} · by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
            new JObject { ["prevStatus"] = string.IsNullOrEmpty(prevStatus) ? "Served" : prevStatus },
            actorId, actorName);
        return Ok(new
        {
            billId = invoiceNo,
            billNo = "BILL-" + invoiceNo,
            orderId = invoiceNo,
            orderNo = "ORD-" + invoiceNo,
            tableId = (string?)order["tableId"],
            tableName = (string?)order["tableName"],
            floorName = (string?)order["floorName"],
            customerId = (string?)order["customerId"],
            items = order["items"],
            subtotal = (double?)order["subtotal"] ?? 0,
            tax = (double?)order["tax"] ?? 0,
            discount = 0,
            round = 0,
            grandTotal = (double?)order["total"] ?? 0,
            status = "Open",      // awaiting confirmation at the counter
            tendered = Array.Empty<object>(),
            createdAt = (string?)order["createdAt"],
        });
    }

    // ================================================================
    // Tables & reservations
    // ================================================================

    /// <summary>Reservation envelope; null when there is no reservation.</summary>
    private static object? ReservationDto(TableReservation? r)
    {
        if (r == null) return null;
        return new
        {
            id = r.Id,
            bookingNo = r.BookingNo,
            tokenNo = r.TokenDisplay,
            customerName = r.CustomerName,
            customerPhone = r.CustomerPhone,
            customerId = r.CustomerId,
            guests = r.Guests,
            status = r.Status,
            remarks = r.Remarks,
            from = r.Start.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            to = r.End.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            runningNow = r.RunningNow,
            isSeated = r.IsSeated,
        };
    }

    /// <summary>A table's service envelope for the floor plan: null when the table has no
    /// service state set.</summary>
    private static object? ServiceDto(IReadOnlyDictionary<string, TableServiceState> map, string tableKey)
    {
        if (!map.TryGetValue(tableKey, out TableServiceState? s) || !s.IsSet) return null;
        return new
        {
            status = s.Status,
            since = s.Since?.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            by = s.By,
            byName = s.ByName,
            note = s.Note,
        };
    }

    /// <summary>Table service action — {action, note?, customerName?, customerId?, phone?,
    /// remarks?}. Applied with the caller's table powers; a refusal answers 403. Returns the
    /// table's fresh floor-plan envelope.</summary>
    private static async Task<(int Status, string Json)> TableServiceEndpoint(string tableId, string body, string actorId, string actorName)
    {
        var v = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        string action = ((string?)v["action"] ?? "").Trim();
        string note = (string?)v["note"] ?? "";
        if (string.IsNullOrEmpty(action)) return Err(400, "An action is required");

        var booking = new BookingInput                        // reserve only
        {
            CustomerName = (string?)v["customerName"] ?? "",
            CustomerId = (string?)v["customerId"] ?? "",
            CustomerPhone = (string?)v["phone"] ?? "",
            Remarks = (string?)v["remarks"] ?? "",
        };
        TableServicePowers powers = await TablePowersForAsync("user-" + actorId);
        (_, string? err) = await TableServiceHelper.ApplyAsync(tableId, action, powers, actorId, actorName, note, booking);
        if (err != null) return Err(403, err);

        (int status, string json) = await FloorPlan();        // read-back: the table's fresh envelope
        if (status != 200) return (status, json);
        var tables = JObject.Parse(json)["tables"] as JArray;
        var row = tables?.OfType<JObject>().FirstOrDefault(t => (string?)t["id"] == tableId);
        if (row == null) return Err(404, "Table '" + tableId + "' not found");
        return (200, row.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>The table's service history, capped at 50 entries.</summary>
    private static async Task<(int Status, string Json)> TableServiceHistoryEndpoint(string tableId)
    {
        var rows = await TableServiceHelper.LoadHistoryAsync(tableId, 50);
        return Ok(rows.Select(e => new
        {
            time = (string?)e["time"] ?? "",
            status = (string?)e["status"] ?? "",
            action = (string?)e["action"] ?? "",
            from = (string?)e["from"] ?? "",
            user = (string?)e["user"] ?? "",
            userName = (string?)e["UserName"] ?? "",
            note = (string?)e["note"] ?? "",
        }));
    }

    /// <summary>Table status change — {status, from?, guests?, customerName?, customerId?,
    /// phone?, notes?}. "Reserved" books the table, "Available" releases its booking,
    /// "Occupied" checks it in. Returns the fresh table for patch-in-place.</summary>
    private static async Task<(int Status, string Json)> TableStatusEndpoint(string tableId, string body)
    {
        var v = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        string status = (string?)v["status"] ?? "";

        int colon = tableId.IndexOf(':');
        if (colon <= 0 || colon == tableId.Length - 1)
            return Err(400, "'" + tableId + "' is not a valid table id");
        string floor = tableId.Substring(0, colon), table = tableId.Substring(colon + 1);

        if (status == "Reserved")
        {
            DateTime? from = null;
            if (DateTime.TryParse((string?)v["from"], out DateTime parsed)) from = parsed;
            (bool ok, string? err, _) = await TableReservationHelper.ReserveAsync(floor, table,
                (string?)v["customerName"] ?? "", from, (int?)v["guests"] ?? 0,
                (string?)v["phone"] ?? "", (string?)v["customerId"] ?? "",
                (string?)v["notes"] ?? "", false);
            if (!ok) return Err(409, err!);
        }
        else if (status == "Available")
        {
            (bool ok, string? err) = await TableReservationHelper.ReleaseAsync(floor, table, "");
            if (!ok) return Err(409, err!);
        }
        else if (status == "Occupied")
        {
            await TableReservationHelper.CheckInAsync(floor, table, "");
        }

        (int s, string json) = await FloorPlan();
        if (s != 200) return (s, json);
        var tables = JObject.Parse(json)["tables"] as JArray;
        var row = tables?.OfType<JObject>().FirstOrDefault(t => (string?)t["id"] == tableId);
        if (row == null) return Err(404, "Table '" + tableId + "' not found");
        return (200, row.ToString(Newtonsoft.Json.Formatting.None));
    }

    /// <summary>Sync push — applies the queued order, bill and customer changes one by one
    /// and reports per-item results; other entities are rejected.</summary>
    private static async Task<(int Status, string Json)> SyncPush(string body, string actorId, string actorName)
    {
        var v = JObject.Parse(body);
        var items = v["items"] as JArray ?? new JArray();
        var accepted = new List<string>();
        var rejected = new List<object>();
        bool mayOrder = (await TablePowersForAsync("user-" + actorId)).TakeOrders;
        foreach (var item in items.OfType<JObject>())
        {
            string id = (string?)item["id"] ?? "";
            string entity = (string?)item["entity"] ?? "";
            string op = (string?)item["operation"] ?? "";
            var payload = item["payload"] as JObject ?? new JObject();
            try
            {
                switch (entity)
                {
                    case "order":
                        if (!mayOrder)
                            throw new InvalidOperationException("You don't have permission to take orders.");
                        await ApplyOrderPush(op, payload, actorId, actorName);
                        accepted.Add(id);
                        break;
                    case "bill":
                    {
                        // only 'create' is accepted; it bills through BillFromOrder
                        if (op == "create")
                        {
                            string orderId = (string?)payload["orderId"] ?? "";
                            if (!string.IsNullOrEmpty(orderId))
                                await BillFromOrder(orderId, actorId, actorName);
                            accepted.Add(id);
                        }
                        else
                            rejected.Add(new { id, message = "Settlement is done at the PelbeVan desktop cashier (payments + accounting)." });
                        break;
                    }
                    case "customer":
                        await ApplyCustomerPush(op, payload);
                        accepted.Add(id);
                        break;
                    default:
                        rejected.Add(new { id, message = "'" + entity + "' changes are not accepted from the PWA — use PelbeVan desktop." });
                        break;
                }
            }
            catch (Exception ex) { rejected.Add(new { id, message = ex.Message }); }
        }
        return Ok(new { accepted, rejected, remote = Array.Empty<object>() });   // always empty
    }
}

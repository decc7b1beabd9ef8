using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Security.Cryptography;

namespace ZendeRix.Helper;

public static partial class PwaApiServer
{
    private static async Task ApplyOrderPush(string operation, JObject payload, string actorId, string actorName)
    {
        string localId = (string)payload["id"] ?? "";
        var lines = LinesFromPayload(payload["items"] as JArray);
        string status = (string)payload["status"] ?? "Preparing";
        var invoiceNo = await ResolveOrderInvoice(localId);
        // This branch also runs for an update whose order the server cannot find, so an edit to an
        // order that never reached the server is inserted whole instead of being lost.
        if (operation == "create" || string.IsNullOrEmpty(invoiceNo))
        {
            // Already applied (e.g. the app replayed this push because its reply was lost)? Never
            // double-insert — the rows are there, we're done
            if (!string.IsNullOrEmpty(invoiceNo))
                return;
            if (lines.Count == 0)
                throw new InvalidOperationException("Order has no items");

            // Resolve the order type once; the floor-scope check and the INSERT below
            // must both agree on it
            var dineInType = (string)payload["dineInType"];
            // A blank dineInType falls back to type, then to DineIn.
            if (string.IsNullOrWhiteSpace(dineInType))
                dineInType = (string)payload["type"] ?? "DineIn";

            // Refuse an order seated at a table outside this terminal's floor plan
            var tableRefusal = TableOutOfScopeMessage(dineInType, (string)payload["tableId"] ?? "");
            if (tableRefusal != null)
                throw new InvalidOperationException(tableRefusal);
            await InsertOrderRows(lines, localId, (string)payload["tableId"] ?? "",
                dineInType,
                (string)payload["customerId"] ?? "", (string)payload["customerName"] ?? "",
                // A cancelled order the app never managed to push arrives whole — there are no
                // rows to cancel, so it is stored as a preparing order
                status == "Cancelled" ? "Preparing" : MapPwaStatusToOrderx(status),
                (string)payload["notes"] ?? "", actorId, actorName,
                payload["manualDiscount"]?.Value<double?>() ?? payload["discount"]?.Value<double?>() ?? 0,
                "PelbeVan PWA");
            return;
        }
        // Existing order — a cancellation is terminal
        if (status == "Cancelled")
        {
            // A cancellation returns before line reconciliation, so any lines sent with it are
            // ignored.
            await CancelOrderDb(invoiceNo, "Cancelled from PWA", actorId, actorName);
            return;
        }
        // Lines added, removed or re-quantified on the device are reconciled here, and only
        // when the device's line set differs from the server's rows
        var orderRows = await QueryAsync($"SELECT `ItemID`,{LineNoteSql("")} AS LineNote,SUM(`Qty`) AS q FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') GROUP BY `ItemID`,LineNote;",
            r => new KeyValuePair<string, double>(S(r, "ItemID") + "\x01" + S(r, "LineNote"), Math.Round(D(r, "q"), 2)));
        var serverMap = new Dictionary<string, double>();
        foreach (var kv in orderRows)
            serverMap[kv.Key] = kv.Value;
        var incoming = new Dictionary<string, double>();
        foreach (var l in lines)
        {
            // The key joins product id and line note with \x01, exactly as the server-side map is
            // keyed, so one product with two different notes counts as two lines.
            var k = l.ProductId + "\x01" + l.Notes;
            // Quantities are rounded to two decimals and summed per key, matching SUM(`Qty`)
            // rounded the same way; lines of 1 and 0.5 of the same product and note compare as
            // 1.5.
            incoming[k] = (incoming.TryGetValue(k, out var v) ? v : 0) + Math.Round(l.Qty, 2);
        }
        // An empty line set never reaches the edit, so a status-only push cannot wipe the order.
        // The count test catches server lines the device dropped, and the 0.001 tolerance absorbs
        // leftover float noise.
        if (lines.Count > 0 &&
            (serverMap.Count != incoming.Count || incoming.Any(kv => !serverMap.TryGetValue(kv.Key, out var have)
                                                                     || Math.Abs(have - kv.Value) > 0.001)))
        {
            // A refused line edit does not block the status change below; the status is applied
            // either way.
            try
            {
                await EditOrderDeltaCore(invoiceNo, lines, actorId, actorName, true);
            }
            catch (InvalidOperationException)
            {
            }
        }
        await SetOrderxStatusAndFireKot(invoiceNo, MapPwaStatusToOrderx(status), actorId, actorName);
    }

    /// <summary>
    /// Any status not listed, including null, maps to Preparing.
    /// </summary>
    private static string MapPwaStatusToOrderx(string pwaStatus) => pwaStatus switch
    {
        "Open" => "Open",
        "Placed" => "Placed",
        "Suspended" => "Hold",
        "Cooking" => "Cooking",
        "Ready" => "Ready",
        "Served" => "Served",
        _ => "Preparing",
    };

    private static async Task ApplyCustomerPush(string operation, JObject payload)
    {
        string id = (string)payload["id"] ?? "";
        if (string.IsNullOrEmpty(id))
            throw new InvalidOperationException("Customer id missing");
        if (operation == "delete")
        {
            // Match the POS customer screen: soft-disable only; transactions stay attached.
            await ExecAsync($"UPDATE `customer` SET `status`='Disabled' WHERE `id`='{Es(id)}';", true);
            return;
        }
        string name = (string)payload["name"] ?? "", phone = (string)payload["phone"] ?? "",
            address = (string)payload["address"] ?? "", gst = (string)payload["gstNumber"] ?? "";
        // A missing or null loyaltyPoints stores 0.
        double points = (double?)payload["loyaltyPoints"] ?? 0;
        // Upsert keyed on id: insert when the row is absent, otherwise update.
        bool exists = !string.IsNullOrEmpty(await ScalarAsync($"SELECT `id` FROM `customer` WHERE `id`='{Es(id)}' LIMIT 1;"));
        if (!exists)
        {
            // A new customer starts Active, with zero opening and credit, today as DueDate and
            // openingDate, and an empty JSON object in moredetails.
            await ExecAsync("INSERT INTO `customer` (`id`,`Name`,`MobNo`,`UID`,`address`,`place`,`DueDate`,`state`,`statecode`,`GSTIN`,`group`,`opening`,`openingDate`,`code`,`Credit`,`Giftcard`,`status`,`Point`,`moredetails`) VALUES " +
                            $"('{Es(id)}','{Es(name)}','{Es(phone)}','','{Es(address)}','','{DateTime.Now:yyyy-MM-dd}','','','{Es(gst)}','','0','{DateTime.Now:yyyy-MM-dd}','','0','','Active','{points}','{{}}');", true);
        }
        else
        {
            // Only the pushed fields are overwritten. Status, credit and opening keep their server
            // values, so a disabled customer stays disabled.
            await ExecAsync($"UPDATE `customer` SET `Name`='{Es(name)}', `MobNo`='{Es(phone)}', `address`='{Es(address)}', " +
                            $"`GSTIN`='{Es(gst)}', `Point`='{points}' WHERE `id`='{Es(id)}';", true);
        }
    }

    private static async Task<(int, string)> SyncPull()
    {
        var (_, menuJson) = await Menu();
        var (_, floorJson) = await FloorPlan();
        var (_, customersJson) = await Customers(null);
        var (_, ordersJson) = await Orders(null);
        var (_, billsJson) = await Bills(null);
        // UTC to the second, as yyyy-MM-ddTHH:mm:ssZ.
        string serverTime = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        // Each part is already serialized JSON and is spliced in as a raw value. Notifications are
        // always an empty list.
        return (200, "{\"menu\":" + menuJson +
                     ",\"floorPlan\":" + floorJson +
                     ",\"customers\":" + customersJson +
                     ",\"orders\":" + ordersJson +
                     ",\"bills\":" + billsJson +
                     ",\"notifications\":[],\"serverTime\":\"" + serverTime + "\"}");
    }

    /// <summary>HMAC-signed bearer for a paired kiosk. Stateless on purpose — verifying
    /// one costs only a SHA-256.</summary>
    private static string IssueKioskToken(string userId, string name, string mode, string tableRef,
        int loginId, int branchId)
    {
        // exp is in Unix milliseconds, the same unit as tokenExpiresAt in the pairing reply.
        long exp = DateTimeOffset.UtcNow.Add(KioskTokenLife).ToUnixTimeMilliseconds();
        var claims = JsonConvert.SerializeObject(new
        {
            sub = userId, name, role = "Kiosk", scope = "k", exp,
            kmode = mode, table = tableRef, lid = loginId, bid = branchId,
        });
        // Token shape is base64(JSON claims) + "." + uppercase hex HMAC-SHA256, 64 characters. The
        // MAC covers the base64 text, not the raw JSON, so the payload must be hashed exactly as
        // received.
        string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(claims));
        using var mac = new HMACSHA256(TokenKey);
        string sig = Convert.ToHexString(mac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload)));
        return payload + "." + sig;
    }

    private static async Task<(int, string)> KioskHandleAsync(string method, string path, string[] seg,
        string query, string body, string bearer)
    {
        // Pairing, the table list and the printer list take a manager's token, so they are routed
        // before the kiosk token check.
        if (method == "POST" && path == "/v1/kiosk/pair") return await KioskPair(body, bearer);
        if (method == "GET" && path == "/v1/kiosk/tables") return await KioskTables(bearer, query);
        // Kiosk printers — the printer list and slip printing also accept a manager's token
        if (method == "GET" && path == "/v1/kiosk/printers") return await KioskPrinters(bearer);
        // With a manager token, printing is decided here, including any refusal. Any other bearer
        // falls through to the kiosk route further down.
        if (method == "POST" && path == "/v1/kiosk/print" && ValidateToken(bearer, "a") != null)
        {
            var (_, pErr) = await KioskManagerAsync(bearer);
            return pErr ?? await KioskPrint(body);
        }

        var claims = ValidateToken(bearer, "k");
        if (claims is null) return Err(401, "This kiosk is not paired — ask a manager to set it up.");
        // The "user-" prefix is stripped here. KioskOrderCreate adds it back before checking the
        // pairing staff's powers.
        var kiosk = new KioskIdentity(
            ((string)claims["sub"] ?? "").Replace("user-", ""),
            (string)claims["name"] ?? "Kiosk",
            (string)claims["kmode"] ?? KioskModeCounter,
            (string)claims[KioskModeTable] ?? "",
            TokenBranch(claims));
        var (eventUserId, eventLoginId) = await AuditIdentityAsync(claims);
        // These scopes stay in force until the handler returns, so every route below runs as the
        // pairing staff member at the kiosk's login.
        using var audit = PelbeVanAuditContext.Push(eventUserId, eventLoginId);
        using var reportScope = PelbeVanBranchScope.PushReport(-1, new[] { eventLoginId });
        using var rightsScope = PelbeVanBranchScope.PushRights(await RightsMapAsync(eventUserId));
        await PelbeVanBranchScope.EnsureWarmAsync("");
        if (method == "GET" && path == "/v1/kiosk/ping")
            return Ok(new
            {
                loggedIn = true, name = kiosk.Name, mode = kiosk.IsTable ? KioskModeTable : KioskModeCounter,
                tableRef = kiosk.TableRef, branchId = kiosk.BranchId,
                branchName = await KioskBranchNameAsync(kiosk.BranchId),
            });
        if (method == "GET" && path == "/v1/kiosk/menu")
            return await Menu();   // kiosks order from the menu, never the money
        if (method == "POST" && path == "/v1/kiosk/print")
            return await KioskPrint(body);
        // Only order creation needs the Sell right. Ping, menu and print still answer for a kiosk
        // whose staff member lost it.
        if (method == "POST" && path == "/v1/kiosk/orders" && !PelbeVanBranchScope.Can(OutletRight.Sell))
            return Err(403, "The staff member who paired this kiosk can no longer sell at this outlet — ask a manager to pair it again.");

        if (method == "POST" && path == "/v1/kiosk/orders")
            return await KioskOrderCreate(body, kiosk);

        // Table kiosks get the table, call and bill routes. Counter kiosks instead get GET
        // /v1/kiosk/orders/{invoice}, with the last segment percent-decoded.
        if (kiosk.IsTable)
        {
            if (method == "GET" && path == "/v1/kiosk/table") return await KioskTableState(kiosk);
            if (method == "POST" && path == "/v1/kiosk/calls") return await KioskCall(body, kiosk);
            if (method == "POST" && path == "/v1/kiosk/bill") return await KioskBillRequest(kiosk);
        }
        else if (method == "GET" && seg.Length == 4 && seg[1] == "kiosk" && seg[2] == "orders")
        {
            return await KioskOrderSummary(Uri.UnescapeDataString(seg[3]));
        }
        return Err(404, "Unknown endpoint " + path);
    }

    /// <summary>Manager token check plus the Take orders permission.</summary>
    private static async Task<(JObject? claims, (int, string)? err)> KioskManagerAsync(string bearer)
    {
        var claims = ValidateToken(bearer, "a");
        if (claims is null) return (null, Err(401, "Sign in as a manager to set up this kiosk."));
        string role = ((string)claims["role"]) ?? "";
        // Only these three roles may pair or manage kiosks. Any other role, or none, gets 403.
        if (role is not ("Admin" or "Manager" or "Cashier"))
            return (null, Err(403, "Only an admin, manager or cashier can set up a kiosk."));
        if (!(await TablePowersForAsync((string)claims["sub"] ?? "")).TakeOrders)
            return (null, Err(403, "This staff member does not have the Take orders permission."));
        return (claims, null);
    }

    private static async Task<(int, string)> KioskPair(string body, string bearer)
    {
        var (staff, err) = await KioskManagerAsync(bearer);
        if (staff is null) return err!.Value;
        var req = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        string name = ((string)req["name"] ?? "").Trim();
        if (name.Length == 0) name = "Kiosk";
        // Names are trimmed, blank becomes "Kiosk", and anything over 40 characters keeps its
        // first 40.
        if (name.Length > 40) name = name[..40];
        // Any mode other than the table mode becomes a counter kiosk.
        string mode = (string)req["mode"] == KioskModeTable ? KioskModeTable : KioskModeCounter;
        string tableRef = "", tableName = "";
        if (mode == KioskModeTable)
        {
            tableRef = ((string)req["tableId"] ?? "").Trim();
            if (!KioskTableRef.IsMatch(tableRef))
                return Err(400, "Choose the floor and the table, majlis, hut or seat this kiosk stands on.");
            var refusal = TableOutOfScopeMessage("DineIn", tableRef);
            if (refusal != null)
                return Err(409, refusal);
        }
        int loginId = await TokenLoginIdAsync(staff);
        var (branch, branchState, branchErr) = await ResolveBranchAsync(loginId, RequestedBranchId(req));
        if (branchErr is not null) return branchErr.Value;
        // With no branch resolved, the kiosk is bound to branch 1.
        int branchId = branch?.Id ?? 1;
        if (mode == KioskModeTable)
        {
            // Split at the first colon only: floor id before it, place id after it.
            var parts = tableRef.Split(':', 2);
            tableName = KioskPlaceName(await LoadFloorLabelsAsync(branchId), parts[0], parts[1]);
        }
        return Ok(new
        {
            name,
            mode,
            tableRef,
            tableName,
            manager = (string)staff["name"] ?? "",
            branchId,
            branchName = branch?.Name ?? "",
            branches = branchState.Allowed.Select(BranchDto).ToList(),
            kioskToken = IssueKioskToken((string)staff["sub"] ?? "", name, mode, tableRef, loginId, branchId),
            tokenExpiresAt = DateTimeOffset.UtcNow.Add(KioskTokenLife).ToUnixTimeMilliseconds(),
        });
    }

    private static async Task<string> KioskBranchNameAsync(int branchId)
    {
        // Any lookup failure yields an empty name, so ping never fails on it.
        try { return (await PelbeVanBranches.GetAsync(branchId, ConnString))?.Name ?? ""; }
        catch { return ""; }
    }

    // Kiosk direct printing: registered by a host that has printer drivers; while either is
    // unset, no printers are listed and kiosk slips cannot be printed directly
    public static Func<IReadOnlyList<string>>? KioskPrinterNamesProvider { get; set; }
    public static Func<string, byte[], int, double, Task>? KioskImagePrintHandler { get; set; }

    private static async Task<(int, string)> KioskPrinters(string bearer)
    {
        var (claims, err) = await KioskManagerAsync(bearer);
        if (claims is null) return err!.Value;
        var provider = KioskPrinterNamesProvider;
        // Listing needs both hooks, because a printer that cannot be printed to is of no use.
        if (provider is null || KioskImagePrintHandler is null)
            return Ok(new { supported = false, names = Array.Empty<string>() });
        // The provider is synchronous and is run off the request thread.
        var names = await Task.Run(() => provider());
        return Ok(new { supported = true, names });
    }

    private static async Task<(int, string)> KioskPrint(string body)
    {
        var handler = KioskImagePrintHandler;
        var provider = KioskPrinterNamesProvider;
        if (handler is null || provider is null)
            return Err(503, "This PelbeVan cannot print kiosk slips — update PelbeVan on the counter PC.");
        var req = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        string printer = ((string)req["printer"] ?? "").Trim();
        string image = (string)req["image"] ?? "";
        // Copies are clamped to 1–3 and width to 40–120 mm, defaulting to 80; a request for 10
        // copies at 30 mm prints 3 at 40.
        int copies = Math.Clamp(req["copies"]?.Value<int?>() ?? 1, 1, 3);
        double widthMm = Math.Clamp(req["widthMm"]?.Value<double?>() ?? 80, 40, 120);
        if (printer.Length == 0) return Err(400, "Choose the kiosk's printer in its settings.");
        // Only a printer the PC actually has is ever handed to the driver,
        // so a bearer token can never name a file device
        var installed = await Task.Run(() => provider());
        if (!installed.Contains(printer, StringComparer.OrdinalIgnoreCase))
            return Err(404, "The printer \"" + printer + "\" is not installed on the PelbeVan PC.");
        // A data URL such as "data:image/png;base64,…" is decoded from after its comma. Bare
        // base64 is decoded whole.
        int comma = image.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? image.IndexOf(',') : -1;
        byte[] png;
        try { png = Convert.FromBase64String(comma >= 0 ? image[(comma + 1)..] : image); }
        catch (FormatException) { return Err(400, "The slip image is not valid."); }
        // Checks the opening bytes of the PNG signature and rejects anything shorter than the
        // signature.
        if (png.Length < 8 || png[0] != 0x89 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G')
            return Err(400, "The slip image is not a PNG.");
        try { await handler(printer, png, copies, widthMm); }
        catch (Exception e) { return Err(502, "The printer did not take the slip: " + e.Message); }
        return Ok(new { printed = true, printer });
    }

    private static string KioskPlaceName(FloorLabels labels, string floorId, string placeId)
    {
        string named = labels.TableNames(floorId, placeId) ?? placeId;
        var m = KioskSeatId.Match(placeId);
        // Only a place without its own label and matching KioskSeatId gets the generated "Seat …"
        // name.
        return named == placeId && m.Success ? "Seat " + m.Groups[1].Value + m.Groups[2].Value : named;
    }

    private static async Task<(int, string)> KioskTables(string bearer, string query)
    {
        var (claims, err) = await KioskManagerAsync(bearer);
        if (claims is null) return err!.Value;
        int branchId = TokenBranch(claims);
        // ?branchId= switches to another outlet the manager may use
        if (int.TryParse(GetQueryParam(query, "branchId"), out int wanted) && wanted > 0 && wanted != branchId)
        {
            var (branch, _, bErr) = await ResolveBranchAsync(await TokenLoginIdAsync(claims), wanted);
            if (bErr is not null) return bErr.Value;
            if (branch is not null) branchId = branch.Id;
        }
        string floor = await ScalarAsync(OutletFloors.SelectSql(OutletFloors.ModeFor(branchId)));
        JArray floors;
        // Malformed floor JSON lists no floors rather than failing.
        try { floors = JArray.Parse(string.IsNullOrWhiteSpace(floor) ? "[]" : floor); }
        catch { floors = new JArray(); }
        var labels = new FloorLabels(floor);
        var pos = PelbevanPref._orgRules?.POS;
        var result = new List<object>();
        int anon = 0;
        foreach (var f in floors.OfType<JObject>())
        {
            // Floors without an Id are numbered 1, 2, … among themselves.
            string floorId = f["Id"]?.ToString() ?? ((++anon).ToString());
            string floorName = (string)f["FloorName"] ?? "";
            if (string.IsNullOrWhiteSpace(floorName)) floorName = "Floor " + floorId;
            var groups = new List<object>();
            void Add(string kind, string title, IEnumerable<string> ids)
            {
                var list = labels.OrderedTables(floorId, kind, ids);
                if (list.Count > 0) groups.Add(new { kind, title, items = list });
            }
            // TableNo 3 yields T1, T2 and T3. A negative or missing count yields none.
            Add(KioskModeTable, "Tables", Enumerable.Range(1, Math.Max(0, (int?)f["TableNo"] ?? 0)).Select(i => "T" + i));
            Add("majlis", "Majlis", Enumerable.Range(1, Math.Max(0, (int?)f["MajlisNo"] ?? 0)).Select(i => "M" + i));
            Add("hut", "Huts", Enumerable.Range(1, Math.Max(0, (int?)f["HutNo"] ?? 0)).Select(i => "H" + i));
            foreach (var row in (f["rows"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string rowName = ((string?)row["nm"] ?? "").Trim();
                int rowNo = (int?)row["no"] ?? 0;
                // Rows without a name or with no seats are skipped. Seat ids are row name,
                // underscore, seat number.
                if (rowName.Length == 0 || rowNo <= 0) continue;
                Add("seat", "Seats · Row " + rowName, Enumerable.Range(1, rowNo).Select(i => $"{rowName}_{i}"));
            }
            // Floors with nothing to place a kiosk on are left out.
            if (groups.Count > 0) result.Add(new { floorId, floorName, groups });
        }
        return Ok(result);
    }

    private static async Task<(int, string)> KioskSettings()
    {
        var (_, settingsJson) = await Settings();
        var settings = JObject.Parse(settingsJson);
        var pos = PelbevanPref._orgRules?.POS;
        // With no org rules loaded, both order types stay enabled.
        settings["dineIn"] = pos?.TableOrder ?? true;
        settings["takeaway"] = pos?.TakeAwayOrder ?? true;
        return Ok(settings);
    }

    private static async Task<(int, string)> KioskOrderCreate(string body, KioskIdentity kiosk)
    {
        // Rechecked on every order, so withdrawing the pairing staff member's Take orders
        // permission stops the kiosk at once.
        if (!(await TablePowersForAsync("user-" + kiosk.ActorId)).TakeOrders)
            return Err(403, "This kiosk has been switched off — please order at the counter.");
        var req = JObject.Parse(body);
        string clientRef = ((string)req["clientRef"] ?? "").Trim();
        if (!KioskClientRef.IsMatch(clientRef)) return Err(400, "Order reference missing");
        // The prefixed reference is the idempotency key, so a repeat clientRef returns the first
        // order.
        string localId = "kiosk-" + clientRef;
        // A dropped reply gets one retry from the kiosk — never a second order
        var existing = await ResolveOrderInvoice(localId);
        if (!string.IsNullOrEmpty(existing))
            return await KioskOrderSummary(existing);
        var lines = LinesFromPayload(req["items"] as JArray);
        if (lines.Count == 0) return Err(400, "Your order is empty");
        // At most 100 lines, with no line over 99.
        if (lines.Count > 100 || lines.Any(l => l.Qty > 99))
            return Err(400, "That order is too large for the kiosk — please order with a member of staff.");
        string customer = ((string)req["customerName"] ?? "").Trim();
        if (customer.Length > 40) customer = customer[..40];
        // sendToKitchen false stores the order as Open instead of Preparing.
        bool sendToKitchen = (bool?)req["sendToKitchen"] ?? true;
        if (kiosk.IsTable)
            return await KioskTableRound(lines, clientRef, localId, customer, sendToKitchen, kiosk);
        // Anything other than exactly "Takeaway" is DineIn.
        string type = (string)req["type"] == "Takeaway" ? "Takeaway" : "DineIn";
        string typeLabel = type == "Takeaway" ? "Take away" : "Eat here";
        string notes = $"{KioskVia} · {kiosk.Name} · {typeLabel}"
                       + (customer.Length > 0 ? " · " + customer : "")
                       + " · pay at counter";
        // Counter orders carry no table, no customer id and no discount.
        var invoiceNo = await InsertOrderRows(lines, localId, "", type, "", customer,
            sendToKitchen ? "Preparing" : "Open", notes, kiosk.ActorId, kiosk.Name, 0, KioskVia);
        return await KioskOrderSummary(invoiceNo);
    }
}

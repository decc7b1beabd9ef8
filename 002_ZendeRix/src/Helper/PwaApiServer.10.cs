using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ZendeRix.cs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ClosedXML.Excel;
using MySqlConnector;
using PdfSharp.Pdf;

namespace ZendeRix.Helper;

public static partial class PwaApiServer
{
    /// <summary>
    /// Kiosk "Save round" — `client_ref` is recorded in the order's
    /// KioskRounds list and is the server-side double-tap guard (a repeat
    /// returns the current state instead of writing twice).
    /// </summary>
    private static async Task<(int Code, string Json)> KioskTableRound(List<OrderWriteLine> lines, string clientRef, string viaRef, string customerName, bool sendToKitchen, KioskIdentity kiosk)
    {
        var invoiceNo = await KioskRunningOrderAsync(kiosk);
        if (!string.IsNullOrEmpty(invoiceNo))
        {
            // JSON_SEARCH returns a path only when this client_ref is already in KioskRounds. A
            // repeated tap then gets the current state and nothing is written.
            var already = await ScalarAsync("SELECT JSON_SEARCH(COALESCE(`MoreDetails`->'$.Orderx.KioskRounds', JSON_ARRAY()),'one','" + Es(clientRef) +
                "') " +
                "FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='" + Es(invoiceNo) + "' AND `mode` IN " + OrderModes + " ORDER BY `id` DESC LIMIT 1;");
            if (!string.IsNullOrEmpty(already)) return await KioskTableState(kiosk);
            // EditOrderDeltaCore is given the order's full line list, so the stored lines are
            // loaded first and the round is added to them.
            var combined = await CaptureLinesAsync(invoiceNo);
            combined.AddRange(lines); // existing lines plus this round
            try { await EditOrderDeltaCore(invoiceNo, combined, kiosk.ActorId, kiosk.Name, sendToKitchen); }
            catch (InvalidOperationException) { invoiceNo = ""; } // bill closed since this page loaded → fresh running order
        }
        // Reached when there is no running order, and also when the edit above failed because the
        // bill was closed.
        if (string.IsNullOrEmpty(invoiceNo))
        {
            var scope = TableOutOfScopeMessage("DineIn", kiosk.TableRef);
            if (scope != null) return Err(409, scope);
            var kname = "PelbeVan Kiosk · " + kiosk.Name + (customerName.Length > 0 ? " · " + customerName : "");
            invoiceNo = await InsertOrderRows(lines, viaRef, kiosk.TableRef, "DineIn", "", customerName, sendToKitchen ? "Preparing" : "Open", kname, kiosk.ActorId, kiosk.Name, 0, KioskVia);
            // The table is marked Booked only when a new order is opened for it.
            await TableServiceHelper.SetAutomaticAsync(kiosk.TableRef, "Booked", kiosk.ActorId, kiosk.Name);
        }
        // Runs on both paths, so client_ref lands on whichever order took the round. KioskRoundAt
        // feeds last_round_at in the table state.
        await ExecAsync("UPDATE `moredetails` SET " +
            "`MoreDetails`=JSON_SET(`MoreDetails`," +
            "'$.Orderx.KioskRoundAt','" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "'," +
            "'$.Orderx.KioskRounds',JSON_ARRAY_APPEND(COALESCE(`MoreDetails`->'$.Orderx.KioskRounds', JSON_ARRAY()),'$','" + Es(clientRef) + "')) " +
            "WHERE `Table`='orders' AND `RefNo`='" + Es(invoiceNo) + "' AND `mode` IN " + OrderModes + ";", true);
        return await KioskTableState(kiosk);
    }

    // The table's latest open order that has not been converted to a bill yet.
    private static Task<string> KioskRunningOrderAsync(KioskIdentity kiosk) =>
        ScalarAsync("SELECT o.`InvoiceNo` FROM `orders` o LEFT OUTER JOIN `moredetails` m " +
            "ON o.`InvoiceNo`=m.`RefNo` AND o.`invoicetype`=m.`mode` AND m.`Table`='orders' " +
            "WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') " +
            "AND COALESCE(o.`invoicetype`,'') <> 'Converted' " +
            "AND COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','')='" + Es(kiosk.Floor) + "' AND " +
            "JSON_SEARCH(COALESCE(m.`MoreDetails`->'$.Orderx.BookingTables', JSON_ARRAY()),'one','" +
            Es(kiosk.TableId) + "') IS NOT NULL " + (cs.PelbeVanBranchScope.And("o.`outlet_id`") ?? "") + " ORDER BY o.`id` DESC LIMIT 1;");

    // The table screen: the table, its running order and recent call slips.
    private static async Task<(int Code, string Json)> KioskTableState(KioskIdentity kiosk)
    {
        var labels = await LoadFloorLabelsAsync();
        object? order = null;
        var invoiceNo = await KioskRunningOrderAsync(kiosk);
        if (!string.IsNullOrEmpty(invoiceNo))
        {
            var got = await Orders(invoiceNo);
            if (got.Code == 200)
            {
                // DateParseHandling.None keeps createdAt as the stored string, so order_date and
                // the roundAt fallback pass through unchanged.
                var paper = JsonConvert.DeserializeObject<JObject>(got.Json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!;
                var signals = await QueryAsync("SELECT COALESCE(m.`MoreDetails`->>'$.Orderx.status','') AS St, COALESCE(m.`MoreDetails`->>'$.Orderx.KioskRoundAt','') AS RoundAt, " +
                    "(SELECT o.`invvid` FROM `orders` o WHERE o.`InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1) AS Kot " +
                    "FROM `moredetails` m WHERE m.`Table`='orders' AND m.`RefNo`='" + Es(invoiceNo) + "' AND m.`mode` IN " + OrderModes + " ORDER BY m.`id` DESC LIMIT 1;",
                    r => (St: S(r, "St"), RoundAt: S(r, "RoundAt"), Kot: S(r, "Kot")));
                var orderxStatus = signals.Count > 0 ? signals[0].St : "";
                // Time of the latest round, else when the order was first placed.
                var roundAt = signals.Count > 0 && signals[0].RoundAt.Length > 0 ? signals[0].RoundAt : (string?)paper["createdAt"] ?? "";
                order = new
                {
                    id = invoiceNo,
                    invoice_prefix = signals.Count > 0 ? signals[0].Kot : "",
                    status = orderxStatus == "BillRequested" ? "Served" : (string?)paper["status"] ?? "Preparing",
                    bill_requested = orderxStatus == "BillRequested",
                    total = ((double?)paper["total"]) ?? 0,
                    vat = ((double?)paper["discount"]) ?? 0,
                    items = ((paper["items"] as JArray) ?? new JArray()).OfType<JObject>().Select(i => new
                    {
                        item = (string)i["productName"],
                        qty = ((double?)i["qty"]) ?? 0,
                        total = ((double?)i["lineTotal"]) ?? 0,
                        notes = (string)i["notes"],
                    }),
                    order_date = (string)paper["createdAt"],
                    last_round_at = roundAt,
                };
            }
        }
        return Ok(new
        {
            table = new { table_ref = kiosk.TableRef, name = KioskPlaceName(labels, kiosk.Floor, kiosk.TableId), floor = labels.FloorName(kiosk.Floor) },
            now = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            order = order,
            calls = (await KioskRecentCallsAsync(kiosk, TimeSpan.FromMinutes(30))).Select(c => new { id = c.Id, label = c.Label, state = c.State, at = c.At, acted_by = c.ActedBy }),
        });
    }

    // Call slips on the table's call row made within `window`.
    private static async Task<List<KioskCallView>> KioskRecentCallsAsync(KioskIdentity kiosk, TimeSpan window)
    {
        // Uses the newest call row for the table if several exist.
        var mdJson = await ScalarAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + KioskCallTable + "' " +
            "AND `RefNo`='" + Es(kiosk.TableRef) + "' ORDER BY `id` DESC LIMIT 1;");
        var slips = new List<KioskCallView>();
        // With no call row, or JSON that does not parse, the table has no slips.
        if (!ZendeRixHelper.IsValidJson(mdJson)) return slips;
        var cutoff = DateTime.Now - window;
        foreach (var entry in ((JObject.Parse(mdJson)["Orderx"]?["History"] as JArray) ?? new JArray()).OfType<JObject>())
        {
            if ((string)entry["op"] != OpTableCall) continue;
            // Entries with a missing or unparseable time are skipped. Times are written with the
            // local clock, so comparing them with the local cutoff is consistent.
            if (!DateTime.TryParse((string)entry["time"] ?? "", out var at) || at < cutoff) continue;
            slips.Add(new KioskCallView(
                (string)entry["EventId"] ?? "",
                (string)entry["label"] ?? (string)entry["title"] ?? "",
                (string)entry["state"] ?? "pending",
                at.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                (string)entry["actedBy"] ?? ""));
        }
        return slips;
    }

    private static async Task<(int Code, string Json)> KioskCall(string body, KioskIdentity kiosk)
    {
        // An empty body becomes an empty object, which then fails the label check with 400.
        var req = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        var label = ((string)req["label"] ?? "").Trim();
        if (label.Length == 0) return Err(400, "What do you need?");
        // Labels are cut before the duplicate check, so two long labels that share their first 40
        // characters count as the same call.
        if (label.Length > 40) label = label.Substring(0, 40);
        // A second tap on the same thing while it's still open is a mistake,
        // not a second ask.
        if ((await KioskRecentCallsAsync(kiosk, TimeSpan.FromMinutes(5))).Any(c => c.State == "pending" && string.Equals(c.Label, label, StringComparison.OrdinalIgnoreCase)))
            return await KioskTableState(kiosk);

        var name = KioskPlaceName(await LoadFloorLabelsAsync(), kiosk.Floor, kiosk.TableId);
        var entry = new JObject
        {
            ["mode"] = PwaHistoryMode, ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["user"] = kiosk.ActorId, ["UserName"] = kiosk.Name,
            ["EventId"] = "evt-" + Guid.NewGuid().ToString("N"), ["state"] = "pending",
            ["op"] = OpTableCall, ["label"] = label, ["title"] = name + " · " + label,
            ["body"] = "From the table kiosk (" + kiosk.Name + ")",
            ["undo"] = new JObject { ["unavailable"] = true }.ToString(Newtonsoft.Json.Formatting.None), // nothing voids a slip — it's answered
            ["actedBy"] = "", ["actedAt"] = "",
        };
        var tableRef = Es(kiosk.TableRef);
        // UPDATE on a missing row changes nothing, so the table's call row is created once before
        // the first append.
        if (string.IsNullOrEmpty(await ScalarAsync("SELECT `id` FROM `moredetails` WHERE `Table`='" + KioskCallTable +
            "' AND `RefNo`='" + tableRef + "' LIMIT 1;")))
            await ExecAsync("INSERT INTO `moredetails` (`MoreDetails`,`Table`,`RefNo`,`mode`) VALUES " +
                "('{\"Orderx\":{\"History\":[]}}','" + KioskCallTable + "','" + tableRef + "','KioskCall');");
        // JSON_SET first makes sure History exists, so the append still works on a row without it.
        // CAST AS JSON appends the entry as an object rather than as a quoted string.
        await ExecAsync("UPDATE `moredetails` SET `MoreDetails`=" +
            "JSON_ARRAY_APPEND(JSON_SET(`MoreDetails`,'$.Orderx.History'," +
            "COALESCE(`MoreDetails`->'$.Orderx.History', JSON_ARRAY())),'$.Orderx.History'," +
            "CAST('" + Es(entry.ToString(Newtonsoft.Json.Formatting.None)) + "' AS JSON)) " +
            "WHERE `Table`='" + KioskCallTable + "' AND `RefNo`='" + tableRef + "';");
        // Each call drops at most the oldest slip, so the history stays at the cap if every append
        // goes through here. With a cap of 50, an append making 51 entries removes index 0 and
        // leaves 50.
        await ExecAsync("UPDATE `moredetails` SET `MoreDetails`=JSON_REMOVE(`MoreDetails`,'$.Orderx.History[0]') " +
            "WHERE `Table`='" + KioskCallTable + "' AND `RefNo`='" + tableRef + "' " +
            "AND JSON_LENGTH(`MoreDetails`->'$.Orderx.History') > " + KioskCallHistoryCap + ";");
        try { PwaEventQueued?.Invoke(); } catch { /* a UI ping can't fail a call slip that's already saved */ }
        await PwaEventBusPublish(OpTableCall, kiosk.TableRef, kiosk.ActorId);
        return await KioskTableState(kiosk);
    }

    // Kiosk "Bill" button — converts the running order to a bill unless a
    // bill has already been requested.
    private static async Task<(int Code, string Json)> KioskBillRequest(KioskIdentity kiosk)
    {
        var invoiceNo = await KioskRunningOrderAsync(kiosk);
        if (string.IsNullOrEmpty(invoiceNo)) return Err(409, "There is nothing to bill yet.");
        // A bill is made only when none has been requested yet, so repeated Bill taps do not bill
        // twice.
        if (await ScalarAsync(OrderxStatusOf(invoiceNo)) != "BillRequested")
        {
            var billed = await BillFromOrder(invoiceNo, kiosk.ActorId, kiosk.Name, "");
            // A failed conversion returns its own code and message instead of the table state.
            if (billed.Code != 200) return billed;
        }
        return await KioskTableState(kiosk);
    }

    // Order summary for the kiosk: lines, KOT number, customer and total.
    private static async Task<(int Code, string Json)> KioskOrderSummary(string orderId)
    {
        var invoiceNo = await ResolveOrderInvoice(orderId);
        if (string.IsNullOrEmpty(invoiceNo)) return Err(404, "Order not found");
        var rows = await QueryAsync("SELECT `Item`,`Qty`,`GTotal`,`invvid`,`CosName` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) +
            "' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ORDER BY `slno`;",
            r => (Item: S(r, "Item"), Qty: D(r, "Qty"), Total: D(r, "GTotal"), Kot: S(r, "invvid"), Cus: S(r, "CosName")));
        // An order whose lines are all deleted is reported as not found.
        if (rows.Count == 0) return Err(404, "Order not found");
        return Ok(new
        {
            invoice_no = invoiceNo, kot_no = rows[0].Kot,
            customer = rows[0].Cus == "Guest" ? "" : rows[0].Cus,
            total = Math.Round(rows.Sum(r => r.Total), 2),
            items = rows.Select(r => new { item = r.Item, qty = r.Qty, total = Math.Round(r.Total, 2) }),
        });
    }

    private static readonly ConcurrentDictionary<string, (int, DateTime)> _loginIdCache = new();
    private static readonly TimeSpan LoginIdCacheLife = TimeSpan.FromMinutes(5);
    /// <summary>
    /// AsyncLocal keeps the value per async call flow, so concurrent requests do not see each
    /// other's right.
    /// </summary>
    private static readonly AsyncLocal<OutletRight?> _appRight = new();
    private static readonly ConcurrentDictionary<string, (bool, Dictionary<int, OutletRight>, DateTime)> _rightsCache = new();
    private static readonly TimeSpan RightsCacheLife = TimeSpan.FromSeconds(60);
    private static readonly SemaphoreSlim LocalKotRenderGate = new(1, 1);
    private static readonly ConcurrentDictionary<string, (string, DateTime)> LocalKotPrinted = new();
    private static readonly byte[] TokenKey = LoadOrCreateTokenKey();
    private static readonly JsonSerializerSettings Json = new() { NullValueHandling = NullValueHandling.Ignore };
    private static readonly string[] DbDateFormats = { "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" };
    private static readonly AsyncLocal<bool> _suppressPwaFeed = new();

    public static bool PwaNotifyEnabled { get; set; } = true;

    internal static readonly HashSet<string> PartLineMethods = new(StringComparer.OrdinalIgnoreCase) { "cash", "card", "upi", "bank", "wallet" };

    private static readonly TimeSpan KioskTokenLife = TimeSpan.FromDays(365);
    /// <summary>
    /// A client_ref is 8 to 64 letters, digits, underscores or hyphens.
    /// </summary>
    private static readonly Regex KioskClientRef = new("^[A-Za-z0-9_-]{8,64}$", RegexOptions.Compiled);
    /// <summary>
    /// Two segments of 1 to 20 such characters, joined by a colon.
    /// </summary>
    private static readonly Regex KioskTableRef = new("^[A-Za-z0-9_-]{1,20}:[A-Za-z0-9_-]{1,20}$", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the letters and digits before the underscore, group 2 the digits after it.
    /// </summary>
    private static readonly Regex KioskSeatId = new("^([A-Za-z0-9]+)_([0-9]+)$", RegexOptions.Compiled);

    private sealed record LoginBranches(bool Legacy, List<PelbeVanBranch> Allowed);

    private sealed class ActiveTableInfo
    {
        public double Amount;
        public string OrderId = "";
    }

    private sealed class FloorLabels
    {
        private readonly List<(string Id, string Name, Dictionary<string, string> Tables)> _floors = new();

        public FloorLabels(string floorJson)
        {
            JArray floors;
            // Malformed floor JSON leaves no floors, so every lookup falls back to raw table ids.
            try { floors = JArray.Parse(string.IsNullOrWhiteSpace(floorJson) ? "[]" : floorJson); }
            catch { floors = new JArray(); }
            var index = 0;
            foreach (var floor in floors.OfType<JObject>())
            {
                // A floor without Id gets its 1-based position, so the third such floor is "3".
                var id = floor["Id"]?.ToString() ?? (index + 1).ToString();
                var name = (string?)floor["FloorName"] ?? "";
                if (string.IsNullOrWhiteSpace(name)) name = "Floor " + id;
                // Table ids match regardless of case.
                var tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (floor["TableNames"] is JObject names)
                {
                    foreach (var prop in names.Properties())
                    {
                        var label = prop.Value?.ToString() ?? "";
                        // Blank labels are skipped, so those tables show their raw id.
                        if (!string.IsNullOrWhiteSpace(label)) tables[prop.Name] = label.Trim();
                    }
                }
                _floors.Add((id, name, tables));
                index++;
            }
        }

        private static IEnumerable<string> Split(string csv) =>
            (csv ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

        public string? TableNames(string flr, string tableIdsCsv)
        {
            var ids = Split(tableIdsCsv).ToList();
            if (ids.Count == 0) return null;
            // FirstOrDefault on a value-tuple list returns a default tuple when no floor matches,
            // so Tables and Name come back null rather than throwing.
            var floor = _floors.FirstOrDefault(f => f.Id == (flr ?? "").Trim());
            return string.Join(", ", ids.Select(id =>
            {
                if (floor.Tables != null && floor.Tables.TryGetValue(id, out var name)) return name;
                // Other floors are searched only when the floor id is unknown. The first floor
                // that has this table id supplies its label.
                if (floor.Tables == null)
                {
                    foreach (var other in _floors)
                        if (other.Tables.TryGetValue(id, out var found)) return found;
                }
                return id;
            }));
        }

        public string? FloorName(string flr) =>
            _floors.FirstOrDefault(f => f.Id == (flr ?? "").Trim()).Name;
    }

    private sealed class OrderWriteLine
    {
        public double UnitPrice;
        public double DiscountPercent;
        public double Vat;
        public bool Resolved;
        public double ItemDisc;
        public string ProductId = "";
        public string ProductName = "";
        public double Qty = 1;
        public string Notes = "";
        public string Code = "";
        public double Bundle = 1;
        public string QtyIn = "NOS";
        public string Nick = "";
        public string VariantId = "";
        public string VariantName = "";
        public List<(string, double)> Addons = new();
        public string Description = "";
    }

    public sealed class PwaPendingEvent
    {
        public bool UndoUnavailable;
        public string Id = "";
        public string RefTable = "orders";
        public string Op = "";
        public string InvoiceNo = "";
        public string Title = "";
        public string Body = "";
        public string ByName = "";
        public string At = "";
        public List<string> Methods = new();
    }

    public sealed class BillBankDetails
    {
        public string Id = "";
        public string Name = "";
        public string Method = "";
        public string TrxNo = "";
        public string TrxDate = "";
        public string ChequeNo = "";
        public string ChequeDate = "";
        public string ChequeStatus = "";
        public string Remarks = "";
    }

    public sealed class BillPaymentLine
    {
        public double Amount;
        public BillBankDetails? Bank;
        public string Method = "";
    }

    public sealed class BillPaymentDetails
    {
        public BillBankDetails? Bank;
        public bool UsePartDue;
        /// <summary>
        /// Recomputed from Lines on every read.
        /// </summary>
        public double LinesTotal => Lines.Sum(l => l.Amount);
        public string Method = "";
        public List<BillPaymentLine> Lines = new();
    }
}

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Embedded web server for the PWA: customers, settings, counters and print routing.
    /// </summary>
    public static partial class PwaApiServer
    {
        #region data — /api/customers

        private static async Task<(int status, string json)> Customers(string? q)
        {
            // MasterAnd's fragment is appended directly after the status test, so it has to bring
            // its own connector or be empty.
            string where = "`status` != 'Disabled'" + PelbeVanBranchScope.MasterAnd("customers", "`outlet_id`"); // outlet-scoped
            if (!string.IsNullOrWhiteSpace(q))
                where += $" AND (`Name` LIKE '%{Es(q!)}%' OR `MobNo` LIKE '%{Es(q!)}%')";
            // Sorted by name and capped at 2000 rows. Blank address or GSTIN is sent as null.
            List<object> rows = await QueryAsync("SELECT `id`,`Name`,`MobNo`,`address`,`GSTIN`,`Point`,`Credit`,`updated_at` " +
                $"FROM `customer` WHERE {where} ORDER BY `Name` LIMIT 2000;", r => (object)new
                {
                    id = S(r, "id"), name = S(r, "Name"), phone = S(r, "MobNo"),
                    address = string.IsNullOrWhiteSpace(S(r, "address")) ? null : S(r, "address"),
                    gstNumber = string.IsNullOrWhiteSpace(S(r, "GSTIN")) ? null : S(r, "GSTIN"),
                    loyaltyPoints = D(r, "Point"), creditBalance = D(r, "Credit"),
                    updatedAt = ParseDbDate(S(r, "updated_at"))
                });
            return Ok(rows);
        }

        /// <summary>
        /// POS-side customer create — the POS's own shape, so the desktop Customers screen sees it too.
        /// <c>idSource</c> picks the id: "accno" (default) the next counter.AccNo, "random" a PWA-prefixed epoch-ms.
        /// GSTIN→customer.GSTIN; the rest of the POS's customer defaults stay empty.
        /// </summary>
        private static async Task<(int status, string json)> CustomerCreate(string body)
        {
            JObject req = JObject.Parse(body);
            string name = (string?)req["name"] ?? "";
            if (string.IsNullOrWhiteSpace(name)) return Err(400, "Customer name is required");
            // Any value other than "random", compared case-insensitively, takes the counter path,
            // unknown values included.
            string idSource = ((string?)req["idSource"] ?? "accno").ToLowerInvariant();
            // The epoch-ms id is the default. It stays for "random" and is replaced only when the
            // counter returns a non-blank value.
            string id = "PWA" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (idSource != "random")
            {
                // counter.AccNo — scoped to the branch counter_pref row; falls back to PWA-prefixed epoch-ms
                string accNo = "";
                // Any counter failure is swallowed so creation still succeeds with the epoch-ms
                // id.
                try { accNo = await NextCounterAsync("AccNo"); } catch { }
                if (!string.IsNullOrWhiteSpace(accNo)) id = accNo;
            }
            string phone = (string?)req["phone"] ?? "";
            string address = (string?)req["address"] ?? "";
            string gst = (string?)req["gstNumber"] ?? "";

            // The POS columns the PWA does not supply are written as '' or '0'. `{{}}` becomes a
            // literal {} for moredetails, and both dates use the local date.
            await ExecAsync("INSERT INTO `customer` (`id`,`Name`,`MobNo`,`UID`,`address`,`place`,`DueDate`,`state`,`statecode`,`GSTIN`,`group`,`opening`,`openingDate`,`code`,`Credit`,`Giftcard`,`status`,`Point`,`moredetails`) VALUES " +
                $"('{Es(id)}','{Es(name)}','{Es(phone)}','','{Es(address)}','','{DateTime.Now:yyyy-MM-dd}','','','{Es(gst)}','','0','{DateTime.Now:yyyy-MM-dd}','','0','','Active','0','{{}}');", true);

            // The response echoes the request values without reading the row back, so it carries
            // no updatedAt.
            return Ok(new
            {
                id, name, phone,
                address = string.IsNullOrWhiteSpace(address) ? null : address,
                gstNumber = string.IsNullOrWhiteSpace(gst) ? null : gst,
                loyaltyPoints = 0d, creditBalance = 0d
            });
        }

        /// <summary>POS-side customer update — partial body {name,phone,address,gstNumber,loyaltyPoints},
        /// only fields present are set; returns the current row read back, or 404.</summary>
        private static async Task<(int status, string json)> CustomerUpdate(string id, string body)
        {
            JObject req = JObject.Parse(body);
            var sets = new List<string>();
            // Presence is tested on the token, so a key sent as JSON null counts as present and is
            // written.
            if (req["name"] != null) sets.Add($"`Name`='{Es((string?)req["name"])}'");
            if (req["phone"] != null) sets.Add($"`MobNo`='{Es((string?)req["phone"])}'");
            if (req["address"] != null) sets.Add($"`address`='{Es((string?)req["address"])}'");
            if (req["gstNumber"] != null) sets.Add($"`GSTIN`='{Es((string?)req["gstNumber"])}'");
            // An explicit JSON null is still a token here, so it sets Point to 0 rather than
            // leaving it untouched.
            if (req["loyaltyPoints"] != null) sets.Add($"`Point`='{(double?)req["loyaltyPoints"] ?? 0}'");
            // A body with none of the known keys skips the UPDATE and only reads the row back.
            if (sets.Count > 0)
                await ExecAsync($"UPDATE `customer` SET {string.Join(", ", sets)} WHERE `id`='{Es(id)}';", true);

            List<object> rows = await QueryAsync("SELECT `id`,`Name`,`MobNo`,`address`,`GSTIN`,`Point`,`Credit`,`updated_at` " +
                $"FROM `customer` WHERE `id`='{Es(id)}' LIMIT 1;", r => (object)new
                {
                    id = S(r, "id"), name = S(r, "Name"), phone = S(r, "MobNo"),
                    address = string.IsNullOrWhiteSpace(S(r, "address")) ? null : S(r, "address"),
                    gstNumber = string.IsNullOrWhiteSpace(S(r, "GSTIN")) ? null : S(r, "GSTIN"),
                    loyaltyPoints = D(r, "Point"), creditBalance = D(r, "Credit"),
                    updatedAt = ParseDbDate(S(r, "updated_at"))
                });
            // The read-back decides the 404, so an unknown id returns 404 even though the UPDATE
            // above ran and matched nothing.
            return rows.Count > 0 ? Ok(rows[0]) : Err(404, $"Customer '{id}' not found");
        }

        #endregion

        #region data — /api/settings

        /// <summary>Display currency for the PWA cart from the POS pelbevan_pref Currency row (moredetails JSON).
        /// Fallback "INR"/"₹" with 2 decimals.</summary>
        internal static async Task<(string iso, string symbol, int decimals)> CurrencyFromPrefAsync()
        {
            string iso = "INR", symbol = "₹"; int decimals = 2;
            try
            {
                string more = await ScalarAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='Currency' LIMIT 1;");
                JObject p = JObject.Parse(more);
                string? i = (string?)p["ISO"]; if (!string.IsNullOrWhiteSpace(i)) iso = i!.Trim();
                string? s = (string?)p["Symbol"]; if (!string.IsNullOrWhiteSpace(s)) symbol = s!.Trim();
                int? d = p.Value<int?>("CurrencyDecimal");
                // Only 0–4 decimals are accepted; any other value keeps 2. If CurrencyDecimal
                // fails to convert, the catch keeps the ISO and symbol already taken from the row.
                if (d.HasValue && d.Value >= 0 && d.Value <= 4) decimals = d.Value;
            }
            catch { /* not configured / unparsable → fallback */ }
            return (iso, symbol, decimals);
        }

        private static async Task<(int status, string json)> Settings()
        {
            // company name lives in the JSON `company`.`company` column; a hard-coded name is the last-resort fallback.
            string companyJson = await ScalarAsync("SELECT `company` FROM `company` ORDER BY `id` DESC LIMIT 1;");
            string name = "PelbeVan Restaurant";
            try
            {
                // When the column is not JSON, a non-blank value under 100 characters is used as
                // the name itself; anything else keeps the default.
                JObject j = JObject.Parse(companyJson);
                // Key precedence is Name, then name, then company; if none are present the
                // hard-coded name stays.
                name = (string?)j["Name"] ?? (string?)j["name"] ?? (string?)j["company"] ?? name;
            }
            catch { if (!string.IsNullOrWhiteSpace(companyJson) && companyJson.Length < 100) name = companyJson; }

            var currency = await CurrencyFromPrefAsync();
            string iso = currency.iso, symbol = currency.symbol; int decimals = currency.decimals;

            var mgr = await ManagerPasswordAsync();

            return Ok(new
            {
                companyId = "settings", companyName = name, companyCode = "PELBEVAN",
                defaultCurrencyIsoCode = iso, currencySymbol = symbol,
                currencyDecimal = decimals, currencyValueInHomeCurrency = 0,
                kOTPrinterId = 0, multiCurrencyEnabled = true,
                autoSyncStartTime = "00:00", autoSyncEndTime = "23:59",
                // Manager password gate: only whether the check is on; the password is verified server-side.
                managerPasswordRequired = mgr.Item1
            });
        }

        /// <summary>
        /// POST /api/manager-password-verify — compares the typed password with the stored manager
        /// password and returns only the outcome (no secret is returned to the browser).
        /// </summary>
        private static async Task<(int status, string json)> ManagerPasswordVerifyEndpoint(string body)
        {
            var mp = await ManagerPasswordAsync();
            // When the check is off, the body is not read and the reply is ok.
            if (!mp.Item1) // desktop skips the prompt entirely
                return Ok(new { ok = true, required = false });
            string password = "";
            try { password = (string?)JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body)["password"] ?? ""; } catch { }
            if (password.Length == 0) return Ok(new { ok = false, required = true, error = "Manager password is blank" });
            string actual;
            // A decrypt failure is reported as a denial rather than thrown.
            try { actual = ZendeRixHelper.Decrypt(mp.Item2, "MANAGER_PASSWORD_KEY_PLACEHOLDER"); }
            catch { return Ok(new { ok = false, required = true, error = "Access denied" }); }
            // Ordinal, case-sensitive comparison; only the outcome leaves this method.
            return string.Equals(actual, password) ? Ok(new { ok = true, required = true })
                                                   : Ok(new { ok = false, required = true, error = "Manager password is incorrect" });
        }

        #endregion

        #region data — counters & mappings

        /// <summary>APP MODE counter_pref for the invoiceno counter row — hook first, else the branch scope.</summary>
        private static string CounterPref(string column = "invoiceno")
        {
            // A provider overrides the branch scope and receives no column, so the same pref
            // applies to every counter column.
            if (CounterPrefProvider != null)
                return CounterPrefProvider() ?? "";
            try { return PelbeVanBranchScope.CounterPref(column); }
            catch { return ""; }
        }

        /// <summary>
        /// Reserve and return the next number from an `invoiceno` counter column, scoped to the current
        /// branch counter_pref row; falls back to main when the branch lacks its own row; "" on failure
        /// (caller falls back to epoch ids).
        /// </summary>
        internal static async Task<string> NextCounterAsync(string column)
        {
            // LAST_INSERT_ID and ROW_COUNT are per connection, so both bump attempts run on this
            // one connection opened here rather than through the shared helpers.
            using var conn = new MySqlConnection(ConnString);
            await conn.OpenAsync();
            await PelbeVanAuditContext.ApplyAsync(conn, ConnString);
            // Escaped once here; BumpCounterAsync puts escapedPref into the SQL as given, so it
            // must not be escaped again there.
            string pref = Es(CounterPref(column));
            string? val = await BumpCounterAsync(conn, column, pref);
            if (!string.IsNullOrEmpty(val)) return val!;
            // branch without its own row ⇒ fall back to the main counter
            if (!string.IsNullOrEmpty(pref))
            {
                val = await BumpCounterAsync(conn, column, "");
                if (!string.IsNullOrEmpty(val)) return val!;
            }
            // Both attempts came back empty here, or the pref was already empty so main was the
            // only attempt; the result is "".
            return val ?? "";
        }

        private static async Task<string?> BumpCounterAsync(MySqlConnection conn, string column, string escapedPref)
        {
            string bump = $"UPDATE `invoiceno` SET `{column}`=`{column}`+1 WHERE `global_pref`='{escapedPref}';";
            // LAST_INSERT_ID(expr) stores the bumped value on this connection, so the SELECT that
            // follows reads back exactly the number this UPDATE produced, even while other
            // connections bump the same row. ROW_COUNT()>0 makes the result NULL when no
            // `invoiceno` row has this global_pref, which the caller treats as a miss.
            using var cmd = new MySqlCommand($"UPDATE `invoiceno` SET `{column}`=LAST_INSERT_ID(`{column}`+1) WHERE `global_pref`='{escapedPref}';" +
                " SELECT IF(ROW_COUNT()>0, LAST_INSERT_ID(), NULL);", conn);
            object? result = await cmd.ExecuteScalarAsync();
            // NULL (no matching row) becomes "", so this method never returns null and the caller
            // sees "" for a miss.
            string? val = result is null or DBNull ? "" : result.ToString() ?? "";
            // Only a bump that hit a row is written to the sync log, in its plain +1 form; a
            // missed branch attempt leaves no sync entry.
            if (!string.IsNullOrEmpty(val)) await PelbeVanDb.LogToSyncAsync(bump, ConnString);
            return val;
        }

        /// <summary>orderx.Status → the order_items.LiveStatus vocabulary the PWA uses
        /// (Hold→Suspended, BillRequested→Served, anything else unknown→Preparing).</summary>
        private static string MapOrderStatus(string orderxStatus)
        {
            switch (orderxStatus)
            {
                case "Placed": return "Placed";
                case "Hold":
                case "Suspended": return "Suspended";
                case "Cooking": return "Cooking";
                case "Ready": return "Ready";
                case "Served":
                case "BillRequested": return "Served";
                case "Open": return "Open";
                case "Cancelled": return "Cancelled";
                // Matching is case-sensitive, so a differently cased status also becomes
                // "Preparing".
                default: return "Preparing"; // anything else
            }
        }

        /// <summary>Build POS sales_items.MoreDetails from a PWA line — the JSON shape
        /// (descri / discType / nick / Addon / SCat) POS carts use.</summary>
        private static string LineMoreDetailsJson(OrderWriteLine line, double vat, string discType = "")
        {
            return LineMoreDetailsJson(line.Addons, vat, line.Notes, line.Nick, line.Description, discType);
        }

        private static string LineMoreDetailsJson(List<(string desc, double price)> lineAddons, double vat, string notes, string nick, string description = "", string discType = "")
        {
            // Addons carry the menu price as-written. `descri` prefers the line note, falling back to
            // the menu item's Description.
            var o = new JObject();
            // A note that is only whitespace falls through to the menu Description.
            string deschri = (notes ?? "").Trim();
            if (deschri.Length == 0) deschri = (description ?? "").Trim();
            if (deschri.Length > 0) o["descri"] = deschri;
            // only written when a discount type was given
            if (!string.IsNullOrEmpty(discType)) o["discType"] = discType;
            string nickTrim = (nick ?? "").Trim();
            if (nickTrim.Length > 0) o["nick"] = nickTrim;
            if (lineAddons.Count > 0)
            {
                var arr = new JArray();
                double sumBase = 0;
                foreach (var ad in lineAddons)
                {
                    // Addon prices are taken as tax-inclusive. Example: price 105 at vat 5 gives
                    // base 105 / 1.05 = 100. When vat is 0 or negative the price is used
                    // unchanged.
                    double basePrice = vat > 0 ? ad.price / (1 + vat / 100) : ad.price;
                    sumBase += basePrice;
                    arr.Add(new JObject { ["Desc"] = ad.desc, ["Price"] = Math.Round(ad.price, 4), ["PriceWithoutTax"] = Math.Round(basePrice, 4), ["type"] = "Addon" });
                }
                // Addon holds the sum of the unrounded bases, and AddonWithTax re-applies vat to
                // that sum. Example: addons 105 and 52.5 at vat 5 give Addon 150 and AddonWithTax
                // 157.5.
                o["Addon"] = Math.Round(sumBase, 4);
                o["AddonWithTax"] = Math.Round(vat > 0 ? sumBase * (1 + vat / 100) : sumBase, 4);
                o["SCat"] = arr;
            }
            // With no descri, discType, nick or addons the result is "{}".
            return o.Count == 0 ? "{}" : o.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>Per-line description SQL — the line's own MoreDetails.descri first, else the menu
        /// item.Description, else Tx. <c>alias</c> is "" for a bare table or a table alias.</summary>
        private static string LineNoteSql(string alias = "")
        {
            string p = alias.Length == 0 ? "" : alias + ".";
            // JSON_VALID guards the ->> so rows with non-JSON moredetails skip to the item lookup.
            // An empty descri and a blank item Description each fall through to the next value,
            // ending at Tx and then ''. Pass alias without a trailing dot.
            return $"COALESCE(NULLIF(NULLIF(CASE WHEN JSON_VALID({p}`moredetails`) THEN {p}`moredetails`->>'$.descri' END,''), " +
                $"(SELECT NULLIF(TRIM(li.`Description`),'') FROM `items` li WHERE li.`UID`={p}`ItemID` LIMIT 1)),{p}`Tx`,'')";
        }

        /// <summary>$.SCat entries as (desc, price).</summary>
        private static List<(string desc, double price)> ParseLineAddons(string lineMoreJson)
        {
            var list = new List<(string, double)>();
            if (string.IsNullOrWhiteSpace(lineMoreJson) || !ZendeRixHelper.IsValidJson(lineMoreJson)) return list;
            try
            {
                JObject root = JObject.Parse(lineMoreJson);
                if (root["SCat"] is JArray arr)
                    foreach (var tok in arr)
                    {
                        if (tok is not JObject o) continue;
                        string d = ((string?)o["Desc"] ?? "").Trim();
                        if (d.Length == 0) continue;
                        // Reads the tax-inclusive Price that LineMoreDetailsJson writes, so a line
                        // written there comes back with the same prices. A missing Price becomes
                        // 0, and entries with a blank Desc are dropped.
                        double pr = (double?)o["Price"] ?? 0;
                        list.Add((d, pr));
                    }
            }
            catch { }
            return list;
        }

        /// <summary>Where this PC routes print jobs: (printerId, defaultFormat). printerId &gt; 0 = remote (queue), 0 = local render.</summary>
        private static (int printerId, string defaultFormat) PrintRoute(bool isBill)
        {
            // The provider receives "Bill" or "KOT" and its answer is used as is.
            if (PrintRouteProvider != null)
                return PrintRouteProvider(isBill ? "Bill" : "KOT");
            try
            {
                SettingsModel.MSet s = SettingsModel._PelbevanSet;
                // A printer id is used only when its remote flag is set; otherwise 0 means render
                // here. KOTs always default to "Order".
                return isBill
                    ? (s.BillPrinterIsRemote1 ? s.BillPrinterRemoteId1 : 0, string.IsNullOrWhiteSpace(s.billform1) ? "Order" : s.billform1)
                    : (s.KOTPrinterIsRemote ? s.KOTPrinterRemoteId : 0, "Order");
            }
            catch { return (0, ""); }
        }

        /// <summary>Writes one poslog trace row for a print outcome.</summary>
        private static async Task LogKotAsync(string invoiceNo, string message)
        {
            try
            {
                // The invoice column stores "invoice : message". Failures are swallowed by the
                // catch below.
                await ExecAsync("INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES " +
                    $"('PWA KOT','{Es(invoiceNo)} : {Es(message)}','{DateTime.Now:yyyy-MM-dd HH:mm:ss}');", false);
            }
            catch { /* tracing may never block a completed order */ }
        }

        /// <summary>
        /// Master KOT for a PWA order: skipped (with a trace row) when master KOT or PWA master KOT
        /// printing is off; queued to the print server when the Master KOT printer is remote;
        /// otherwise rendered on this PC through <see cref="LocalMasterKotPrintHandler"/> in the background.
        /// </summary>
        private static async Task EnqueueMasterKotAsync(string invoiceNo, string billFormat)
        {
            try
            {
                SettingsModel.MSet s = SettingsModel._PelbevanSet;
                // These two cases return without a trace row; every later skip writes one.
                if (!s.MasterKOT || string.IsNullOrEmpty(invoiceNo)) return; // master off entirely
                if (!s.MasterKotOnPwa)
                {
                    await LogKotAsync(invoiceNo, "Master KOT not printed — master KOT printing from the PWA is off (Settings > Print > 3. Master KOT).");
                    return;
                }
                string refMode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                // Without an orders row, the mode falls back to OrderMode.
                if (string.IsNullOrEmpty(refMode)) refMode = OrderMode;
                if (s.MasterKotIsRemote)
                {
                    // no print-server printer assigned ⇒ one visible trace row instead of an enqueue
                    if (s.MasterPrinterRemoteId <= 0)
                    {
                        await LogKotAsync(invoiceNo, "Master KOT not printed — it is set to Print Server but no print-server printer is assigned to it (Settings > Printer > KOT Printing > 3. Master KOT and extra copies).");
                        return;
                    }
                    // The master KOT is queued as a 'Bill' job against the `orders` table on the
                    // master printer.
                    await ExecAsync("INSERT INTO `print_queue` (`PrinterID`,`JobType`,`RefTable`,`RefInvoiceNo`,`RefMode`,`BillFormat`,`Category`,`RequestedByPC`,`moredetails`) VALUES " +
                        $"({s.MasterPrinterRemoteId},'Bill','orders','{Es(invoiceNo)}','{Es(refMode)}','{Es(billFormat)}','','{Es(Environment.MachineName)}','{{}}');", false);
                    await LogKotAsync(invoiceNo, $"Master KOT queued to the print server ({billFormat}/{refMode}).");
                    return;
                }
                if (LocalMasterKotPrintHandler == null)
                {
                    await LogKotAsync(invoiceNo, "Master KOT not printed — local printing, but this PC has no local print handler (is PelbeVan running?)");
                    return;
                }
                // local render: the Master KOT printer, else the Bill printer
                string printer = string.IsNullOrEmpty(s.MasterPrinter) ? s.BillPrinter1 : s.MasterPrinter;
                // The handler is read once, so the background task uses the one checked for null
                // above.
                var handler = LocalMasterKotPrintHandler;
                string inv = invoiceNo, fmt = billFormat, mode = refMode;
                // Background, so the reply does not wait on the print
                _ = Task.Run(async () =>
                {
                    try
                    {
                        bool ok = await handler(inv, fmt, mode, printer);
                        await LogKotAsync(inv, ok
                            ? $"Master KOT printed locally ({fmt}/{mode}) @ {printer}"
                            : $"Master KOT NOT printed — local render returned false ({fmt}/{mode})");
                    }
                    catch (Exception ex)
                    {
                        // Logging failures inside the fire-and-forget task are swallowed so no
                        // exception escapes the task.
                        try { await LogKotAsync(inv, "Master KOT local print threw: " + ex.Message); } catch { }
                    }
                });
            }
            catch { /* tracing may never block a completed order */ }
        }

        #endregion

        #region writes — dispatch + shared plumbing

        #region writes — POST /api/print

        /// <summary>POST /api/print — KOT jobs are queued for the print server; a Bill is queued when the
        /// bill printer is remote, otherwise rendered on this PC by <see cref="LocalBillPrintHandler"/>
        /// in the background.</summary>
        private static async Task<(int status, string json)> PrintEndpoint(string body)
        {
            string jobType, invoiceNo, position, fmt;
            try
            {
                var req = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                jobType = ((string?)req["jobType"] ?? "").Trim();
                invoiceNo = ((string?)req["invoiceNo"] ?? "").Trim();
                position = ((string?)req[KioskModeTable] ?? "sales_items").Trim();
                // the format template a local render should use; empty ⇒ the route's default
                fmt = ((string?)req["billFormat"] ?? "").Trim();
            }
            catch { return Err(400, "Malformed request body"); }
            if (invoiceNo.Length == 0) return Err(400, "invoiceNo is required");
            bool jobOk = jobType == "Bill" || jobType == "KOTFirst" || jobType == "KOTNew" || jobType == "KOTCancel" || jobType == "KOTVoid";
            if (!jobOk)
                return Err(400, "jobType must be Bill, KOTFirst, KOTNew, KOTCancel or KOTVoid");
            if (position != "sales_items" && position != "sales_items_temp" && position != "orders")
                return Err(400, "Unknown table");
            // KOT jobs are always queued, whatever the KOT route says; only a Bill can render
            // locally.
            if (jobType != "Bill")
            {
                await EnqueuePrintAsync(jobType, invoiceNo);
                return (202, "{\"queued\":true}");
            }
            var (printerId, defaultFmt) = PrintRoute(isBill: true);
            if (printerId > 0) { await EnqueuePrintAsync(jobType, invoiceNo); return (202, "{\"queued\":true}"); }
            var handler = LocalBillPrintHandler;
            if (handler == null) return Err(503, "This PC has no local print handler (is PelbeVan running?)");
            // A billFormat in the request overrides the route default, which is "" when the print
            // settings could not be read.
            string formatName = fmt.Length > 0 ? fmt : defaultFmt;
            string invSnap = invoiceNo, table = position;
            _ = Task.Run(async () => // ack first; the print runs in the background
            {
                try
                {
                    bool ok = await handler(invSnap, table, formatName);
                    await LogKotAsync(invSnap, ok ? $"Bill printed locally for PelbeVan_Web ({formatName}/{table})" : $"Bill NOT printed — local render returned false ({formatName}/{table})");
                }
                catch (Exception ex) { try { await LogKotAsync(invSnap, "Bill local print threw: " + ex.Message); } catch { } }
            });
            // 202 is returned before the print finishes; the outcome is recorded only in poslog.
            return (202, "{\"queued\":true}");
        }

        #endregion

        #region writes — /api/device/print-jobs, /api/device/settings

        private static (int status, string json) DevicePrintJobsEndpoint(string? query)
        {
            // The device id from the request context wins over the query parameter.
            string device = DeviceIdFor(query);
            if (device.Length == 0) return Err(400, "device is required");
            return (200, PwaDevicePrint.JobsJson(device));
        }

        private static (int status, string json) DevicePrintAckEndpoint(string? query, string body)
        {
            string device = DeviceIdFor(query);
            if (device.Length == 0) return Err(400, "device is required");
            return Ok(new { acked = PwaDevicePrint.Ack(device, PwaDevicePrint.ParseAckIds(body)) });
        }

        private static async Task<(int status, string json)> DevicePrintSettingsGet(string? query)
        {
            string device = DeviceIdFor(query);
            if (device.Length == 0) return Err(400, "device is required");
            string? json = await PwaDevicePrint.LoadDeviceSettingsAsync(device);
            // already a JSON object literal (or null for "nothing saved yet")
            return (200, "{\"settings\":" + (json ?? "null") + "}");
        }

        /// <summary>PUT /api/device/settings — save one device's sanitised settings.</summary>
        private static async Task<(int status, string json)> DevicePrintSettingsPut(string? query, string body)
        {
            string device = DeviceIdFor(query);
            if (device.Length == 0) return Err(400, "device is required");
            JObject? settings = PwaDevicePrint.SanitizeSettings(body);
            if (settings == null) return Err(400, "Malformed settings");
            // A false save is reported as 400, not a server error.
            if (!await PwaDevicePrint.SaveDeviceSettingsAsync(device, settings))
                return Err(400, "Settings could not be saved for that device id");
            return Ok(new { ok = true });
        }

        #endregion

        /// <summary>The id a /api/device/* request is about: the current request's device id,
        /// else the <c>device</c> query parameter.</summary>
        private static string DeviceIdFor(string? query)
        {
            string device = PwaDevicePrint.Current?.Prefs.DeviceId ?? "";
            if (device.Length == 0) device = (GetQueryParam(query, "device") ?? "").Trim();
            return device;
        }

        #endregion

        #region PC_Sec.print_queue delivery — the PIPE / kiosk printing transport

        /// <summary>
        /// Offers a KOT copy to the requesting device when its prefs want KOTs; void/cancel jobs use the
        /// "OrderCancel" format, others the KOT route's default.
        /// </summary>
        private static async Task OfferDeviceKotAsync(string jobType, string invoiceNo)
        {
            try
            {
                PwaDevicePrint.RequestContext? ctx = PwaDevicePrint.Current;
                // Nothing is offered without a request context, a kot preference or an invoice
                // number.
                if (ctx == null || !ctx.Prefs.Wants("kot") || string.IsNullOrEmpty(invoiceNo)) return;
                string format = PrintRoute(isBill: false).defaultFormat;
                bool isVoid = jobType == "KOTCancel" || jobType == "KOTVoid";
                string billFormat = isVoid ? "OrderCancel" : format;
                // Void and cancel use "OrderCancel"; a blank route default falls back to "Order".
                if (string.IsNullOrWhiteSpace(billFormat)) billFormat = "Order";
                string mode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                if (string.IsNullOrEmpty(mode)) mode = OrderMode;
                await PwaDevicePrint.OfferKotAsync(jobType, invoiceNo, billFormat, mode);
            }
            catch { /* delivery may never fail a completed commit */ }
        }

        /// <summary>
        /// Offers a bill copy of the just-saved sale to the requesting device when its prefs want that kind.
        /// </summary>
        private static async Task OfferDeviceBillAsync(string kind)
        {
            try
            {
                PwaDevicePrint.RequestContext? ctx = PwaDevicePrint.Current;
                if (ctx == null || !ctx.Prefs.Wants(kind)) return;
                // the saver's own InvoiceNo
                string invoiceNo = ctx.SavedInvoiceNo;
                if (string.IsNullOrEmpty(invoiceNo))
                {
                    await LogKotAsync("", "Device " + kind + " copy skipped — the desktop did not report the saved invoice number.");
                    return;
                }
                // A copy is offered only for an invoice that already has sales_items rows.
                bool exists = !string.IsNullOrEmpty(await ScalarAsync("SELECT `InvoiceNo` FROM `sales_items` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;"));
                if (!exists)
                {
                    await LogKotAsync(invoiceNo, "Device " + kind + " copy skipped — no sale exists under that invoice number.");
                    return;
                }
                // format persisted in moredetails Orderx.BillJson, else the bill route's default
                string format = await ScalarAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.BillJson','') FROM `moredetails` WHERE `Table`='sales_items' AND `RefNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                if (string.IsNullOrWhiteSpace(format)) format = PrintRoute(isBill: true).defaultFormat;
                await PwaDevicePrint.OfferBillAsync(kind, invoiceNo, "sales_items", format);
            }
            catch { /* delivery may never fail a completed commit */ }
        }

        #endregion
    }
}

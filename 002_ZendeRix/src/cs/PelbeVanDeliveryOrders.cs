/*
 * Records deliveries of goods against sales invoices and sales orders in MySQL, using a header
 * table and a line table that are created on first use. GetInvoiceAsync is the central step: it
 * reads an invoice's or order's rows, gives each one a position-based line key, and adds up what
 * was already delivered by earlier non-cancelled deliveries, by legacy delivery notes and by
 * billed sales-order deliveries. CreateAsync checks a request against that pending picture and
 * takes a number from the `invoiceno` counter. It writes the header and lines in one batch, then
 * re-reads to catch a concurrent over-delivery. SetStatusAsync later moves the order through its
 * statuses with an UPDATE that only applies if the status is unchanged. Caches keyed per
 * connection string remember which schema checks have already succeeded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    // ════════════════════════════════════════════════════════════════════════
    // Delivery orders — implementation
    // ════════════════════════════════════════════════════════════════════════
    public static class PelbeVanDeliveryOrders
    {
        /// <summary>
        /// Table names spliced into the SQL. OrdersTable is also the `source_table` value that
        /// SameKind and the order branches compare against, so an order delivery and an invoice
        /// delivery are told apart by that one string.
        /// </summary>
        public const string HeaderTable = "delivery_order";
        public const string OrdersTable = "orders";
        public const string LineTable = "delivery_order_items";
        /// <summary>
        /// The `mode` value under which LoadSettingsAsync and SaveSettingsAsync find their row in
        /// `pelbevan_pref`.
        /// </summary>
        public const string SettingsMode = "DeliveryOrderSettings";

        /// <summary>Quantity comparisons use a small epsilon: lines carry decimal quantities
        /// and floating point would otherwise reject "delivering 0.30 of 0.30".</summary>
        private const double Eps = 1e-5;

        /// <summary>CREATE-if-missing script for the header and line tables.</summary>
        public const string CreateTablesSql =
@"CREATE TABLE IF NOT EXISTS `delivery_order` (
  `id` int NOT NULL AUTO_INCREMENT,
  `do_no` varchar(45) NOT NULL,
  `branch` varchar(20) NOT NULL DEFAULT '',
  `series` varchar(20) NOT NULL DEFAULT '',
  `fy_key` varchar(12) NOT NULL DEFAULT '',
  `seq_no` int NOT NULL DEFAULT 0,
  `do_date` datetime NOT NULL,
  `source_table` varchar(30) NOT NULL DEFAULT 'sales_items',
  `invoice_no` varchar(45) NOT NULL,
  `invoice_date` date DEFAULT NULL,
  `cus_id` varchar(45) NOT NULL DEFAULT '',
  `cus_name` varchar(150) NOT NULL DEFAULT '',
  `cus_phone` varchar(45) NOT NULL DEFAULT '',
  `ship_to` varchar(600) NOT NULL DEFAULT '',
  `vehicle_no` varchar(45) NOT NULL DEFAULT '',
  `driver_name` varchar(100) NOT NULL DEFAULT '',
  `driver_phone` varchar(45) NOT NULL DEFAULT '',
  `transporter` varchar(120) NOT NULL DEFAULT '',
  `lr_no` varchar(45) NOT NULL DEFAULT '',
  `eway_bill_no` varchar(45) NOT NULL DEFAULT '',
  `receiver_name` varchar(120) NOT NULL DEFAULT '',
  `receiver_phone` varchar(45) NOT NULL DEFAULT '',
  `notes` varchar(600) NOT NULL DEFAULT '',
  `status` varchar(20) NOT NULL DEFAULT 'Pending',
  `total_qty` double NOT NULL DEFAULT 0,
  `total_amount` double NOT NULL DEFAULT 0,
  `is_final` tinyint NOT NULL DEFAULT 0,
  `dispatched_at` datetime DEFAULT NULL,
  `delivered_at` datetime DEFAULT NULL,
  `cancelled_at` datetime DEFAULT NULL,
  `cancel_reason` varchar(255) NOT NULL DEFAULT '',
  `user_name` varchar(80) NOT NULL DEFAULT '',
  `billed_invoice` varchar(45) NOT NULL DEFAULT '',
  `moredetails` json DEFAULT NULL,
  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`),
  UNIQUE KEY `uq_delivery_order_no` (`do_no`),
  UNIQUE KEY `uq_delivery_order_seq` (`branch`, `series`, `fy_key`, `seq_no`),
  KEY `ix_delivery_order_invoice` (`invoice_no`),
  KEY `ix_delivery_order_date` (`do_date`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;
CREATE TABLE IF NOT EXISTS `delivery_order_items` (
  `id` int NOT NULL AUTO_INCREMENT,
  `do_no` varchar(45) NOT NULL,
  `invoice_no` varchar(45) NOT NULL,
  `line_key` varchar(80) NOT NULL,
  `sales_row_id` int NOT NULL DEFAULT 0,
  `item_id` varchar(45) NOT NULL DEFAULT '',
  `item_name` varchar(200) NOT NULL DEFAULT '',
  `unit` varchar(20) NOT NULL DEFAULT '',
  `invoiced_qty` double NOT NULL DEFAULT 0,
  `qty` double NOT NULL DEFAULT 0,
  `rate` double NOT NULL DEFAULT 0,
  `amount` double NOT NULL DEFAULT 0,
  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (`id`),
  KEY `ix_doi_do` (`do_no`),
  KEY `ix_doi_invoice` (`invoice_no`, `line_key`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;";

        /// <summary>For databases made before sales orders could be delivered: adds the column
        /// that records which sales invoice a sales-order delivery was billed on.</summary>
        public const string AddBilledColumnSql =
            "ALTER TABLE `delivery_order` ADD COLUMN `billed_invoice` VARCHAR(45) NOT NULL DEFAULT '' AFTER `user_name`;";

        /// <summary>The `invoiceno` table's column for the running counter. Kept as a constant so
        /// the preview and the take read the same column.</summary>
        public const string CounterColumn = "deliveryorder";

        /// <summary>The document-type code this series is shortened to.</summary>
        public const string NumberCode = "DO";

        /// <summary>For databases made before the counter existed.</summary>
        public const string AddCounterColumnSql =
            "ALTER TABLE `invoiceno` ADD COLUMN `deliveryorder` INT NOT NULL DEFAULT 100000 AFTER `stocktransfer`;";

        /// <summary>Header columns wanted for a <see cref="DeliveryOrder"/>, in reader order.
        /// <c>moredetails</c> is a real JSON column, read as a string.</summary>
        private const string HeaderCols =
            "`id`,`do_no`,`series`,`do_date`,`source_table`,`invoice_no`,`invoice_date`,`cus_id`,`cus_name`,`cus_phone`," +
            "`ship_to`,`vehicle_no`,`driver_name`,`driver_phone`,`transporter`,`lr_no`,`eway_bill_no`,`receiver_name`,`receiver_phone`,`notes`," +
            "`status`,`total_qty`,`total_amount`,`is_final`,`dispatched_at`,`delivered_at`,`cancelled_at`,`cancel_reason`,`user_name`,`created_at`,`billed_invoice`,CAST(`moredetails` AS CHAR) AS `md`";

        /// <summary>
        /// Keyed by the connection-string argument exactly as passed. Only true is ever stored, so
        /// a failed or incomplete schema check is simply retried on the next call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _ready = new();
        /// <summary>
        /// Caches only a positive outlet_id probe. A database without that column is probed again
        /// on every register listing.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _hasOutlet = new();

        public static async Task<bool> EnsureTablesAsync(string cs = "")
        {
            // Fast path: once both tables and the added columns have been confirmed for this
            // connection string, no query is sent.
            if (_ready.TryGetValue(cs, out var done) && done) return true;
            var exists = false;
            try
            {
                // Counts how many of the two table names exist in the current schema. Only "2"
                // means both are present; a thrown probe leaves `exists` false, so creation is
                // attempted next.
                exists = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME IN ('delivery_order','delivery_order_items');",
                    cs, logging: false) == "2";
            }
            catch { }
            // In view-only mode nothing is created. A missing table then makes this return false,
            // and callers return an empty list, null or a failure message.
            if (!exists && !PelbeVanDb.IsViewOnlyMode)
            {
                try
                {
                    await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                    await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    // Both statements are CREATE IF NOT EXISTS, so running the script when only
                    // one table is missing creates just that one and leaves the other untouched.
                    cmd.CommandText = CreateTablesSql;
                    await cmd.ExecuteNonQueryAsync();
                    exists = true;
                }
                catch (Exception e)
                {
                    // The failure is only logged. `exists` stays false and nothing is cached, so
                    // the next call tries again.
                    MessageBox2.GetService().Debug($"{HeaderTable}: {e.Message}", "Delivery Orders");
                }
            }
            if (exists)
            {
                // Both column checks catch their own errors. `_ready` is therefore set even when
                // an ALTER failed, and this path will not run them again for the same connection
                // string in this process.
                await EnsureCounterColumnAsync(cs);    // harmless to re-run; a no-op once applied
                await EnsureBilledColumnAsync(cs);     // added after delivery_order shipped (see AddBilledColumnSql)
                _ready[cs] = true;
            }
            return exists;
        }

        /// <summary>Adds <c>delivery_order.billed_invoice</c> on a database that predates it.
        /// Idempotent (information_schema probe first) and best-effort.</summary>
        private static async Task EnsureBilledColumnAsync(string cs)
        {
            try
            {
                // Returns early when the column is already there (count "1") or when the database
                // is view-only; only otherwise is the ALTER issued.
                if (await PelbeVanDb.MySQLStringAsync(
                        "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                        "AND TABLE_NAME = 'delivery_order' AND COLUMN_NAME = 'billed_invoice';", cs, logging: false) == "1"
                    || PelbeVanDb.IsViewOnlyMode) return;
                await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                await conn.OpenAsync();
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = AddBilledColumnSql;
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception e)
            {
                MessageBox2.GetService().Debug($"{HeaderTable}.billed_invoice: {e.Message}", "Delivery Orders");
            }
        }

        /// <summary>Header rows are kept to the same kind as the table, so an invoice and a
        /// sales order with the same number never mix.</summary>
        private static string SameKind(string col, string table)
            => table == OrdersTable ? $"{col} = 'orders'" : $"{col} <> 'orders'";

        /// <summary>The branch-scope condition for <paramref name="column"/>, or a blank when the
        /// header table has no outlet column.</summary>
        private static async Task<string> OutletAndAsync(string column, string cs)
        {
            // The outlet_id probe runs until it once succeeds. `has` defaults to false when the
            // dictionary has no entry.
            if (!_hasOutlet.TryGetValue(cs, out var has))
            {
                has = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'delivery_order' AND COLUMN_NAME = 'outlet_id';",
                    cs, logging: false) == "1";
                if (has) _hasOutlet[cs] = true;
            }
            // The single-space result lets ListAsync trim it to an empty string and add no branch
            // condition.
            return has ? PelbeVanBranchScope.ReportAnd(column) : " ";
        }

        // ── Configuration ────────────────────────────────────────────────────

        /// <summary>The document settings, or defaults when none are saved yet.</summary>
        public static async Task<DeliveryOrderSettings> LoadSettingsAsync(string cs = "")
        {
            // Starts from defaults so that every failure path below still returns a usable
            // settings object.
            var s = new DeliveryOrderSettings();
            try
            {
                // If more than one row exists for the mode, the newest one by id is read.
                var md = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = @m ORDER BY `id` DESC LIMIT 1;",
                    new Dictionary<string, object> { ["@m"] = SettingsMode }, cs);
                // Blank JSON keeps the defaults, and so does a null result from deserializing.
                // Malformed JSON throws and is caught below, which also yields defaults.
                if (!string.IsNullOrWhiteSpace(md))
                    s = Newtonsoft.Json.JsonConvert.DeserializeObject<DeliveryOrderSettings>(md) ?? new DeliveryOrderSettings();
            }
            catch { s = new DeliveryOrderSettings(); }
            // Normalization runs on every load, so callers get the fallback template names even if
            // blanks were stored earlier.
            NormalizePrint(s);
            return s;
        }

        /// <summary>Trims and empty-guards the stored print-template stems (a <c>.json</c> suffix
        /// is stripped by <see cref="CleanTemplateName"/>). Used by both load and save.</summary>
        private static void NormalizePrint(DeliveryOrderSettings s)
        {
            // For example, a stored " Slip.json " becomes "Slip", and a blank value becomes
            // "DeliveryOrder" (or "DeliveryOrder_Prices" for the priced template).
            s.PrintTemplate = CleanTemplateName(s.PrintTemplate, "DeliveryOrder");
            s.PrintTemplateWithPrices = CleanTemplateName(s.PrintTemplateWithPrices, "DeliveryOrder_Prices");
            s.Printer = (s.Printer ?? "").Trim();
        }

        /// <summary>Saves the document settings. Empty string on success, otherwise an
        /// explanation. One row per mode, settings JSON in <c>moredetails</c>.</summary>
        public static async Task<string> SaveSettingsAsync(DeliveryOrderSettings s, string cs = "")
        {
            // Terms is trimmed only here on save, not on load, so a value stored elsewhere with
            // spaces is read back unchanged.
            s.Terms = (s.Terms ?? "").Trim();
            NormalizePrint(s);
            // Terms is deliberately serialised even when empty: saving "" has to overwrite a
            // previously stored value.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(s, new Newtonsoft.Json.JsonSerializerSettings
            {
                DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Include,
            });
            var p = new Dictionary<string, object> { ["@m"] = SettingsMode, ["@j"] = json };
            // The existence check looks at the newest row for the mode, but the UPDATE below
            // rewrites every row with that mode. Each of them therefore ends up holding the same
            // JSON.
            var exists = !string.IsNullOrEmpty(await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `pelbevan_pref` WHERE `mode` = @m ORDER BY `id` DESC LIMIT 1;", p, cs));
            var ok = exists
                ? await PelbeVanDb.MySQLWorkAsync("UPDATE `pelbevan_pref` SET `moredetails` = @j WHERE `mode` = @m;", p, cs: cs)
                : await PelbeVanDb.MySQLWorkAsync("INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES (@m, @j);", p, cs: cs);
            // Callers treat an empty string as success. The database error itself is not passed
            // on.
            return ok ? "" : "The settings could not be saved.";
        }

        // ── Running number ───────────────────────────────────────────────────
        // A `deliveryorder` counter column in the `invoiceno` table; the number is then
        // formatted per branch.
        // `_counterReady`: in-process marker that the column has been confirmed or added.
        private static readonly ConcurrentDictionary<string, bool> _counterReady = new();

        /// <summary>True once <c>invoiceno.deliveryorder</c> exists (adding it when missing and
        /// allowed).</summary>
        public static async Task<bool> EnsureCounterColumnAsync(string cs = "")
        {
            // Same pattern as EnsureTablesAsync: a cached true skips the probe, while a false
            // result is never cached.
            if (_counterReady.TryGetValue(cs, out var done) && done) return true;
            var has = false;
            try
            {
                // Only "1" counts as present, because the probe counts matching column names in
                // the current schema.
                has = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                    "AND TABLE_NAME = 'invoiceno' AND COLUMN_NAME = 'deliveryorder';", cs, logging: false) == "1";
                // The ALTER adds the column with a default of 100000, so every existing
                // `invoiceno` row starts at that value.
                if (!has && !PelbeVanDb.IsViewOnlyMode)
                {
                    await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                    await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = AddCounterColumnSql;
                    await cmd.ExecuteNonQueryAsync();
                    has = true;
                }
            }
            catch (Exception e)
            {
                MessageBox2.GetService().Debug($"invoiceno.{CounterColumn}: {e.Message}", "Delivery Orders");
            }
            // `has` is true only if the probe found the column or the ALTER completed without
            // throwing.
            if (has) _counterReady[cs] = true;
            return has;
        }

        /// <summary>The <see cref="DeliveryNumberFormat"/> read from the organization rules.
        /// Defaults when nothing is configured: bare digits.</summary>
        public static async Task<DeliveryNumberFormat> LoadNumberFormatAsync(string cs = "")
        {
            try
            {
                // JSON_EXTRACT returns the `invNoF` sub-object as JSON text. A missing path yields
                // nothing, and a value that parses to something other than an object falls through
                // to the defaults.
                var md = await PelbeVanDb.MySQLStringAsync(
                    "SELECT JSON_EXTRACT(`moredetails`, '$.invNoF') FROM `pelbevan_pref` WHERE `mode` = 'OrgRules' ORDER BY `id` DESC LIMIT 1;",
                    cs, logging: false);
                if (!string.IsNullOrWhiteSpace(md) && Newtonsoft.Json.Linq.JToken.Parse(md) is Newtonsoft.Json.Linq.JObject f)
                {
                    // MinDigits may be stored as a number or as a string, because both pass
                    // through ToString. An unparsable value leaves `min` at 0.
                    int.TryParse(f["MinDigits"]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var min);
                    // The clamp keeps padding within 0 to 12. For example, a MinDigits of 20 pads
                    // to 12 digits and -3 means no padding.
                    return new DeliveryNumberFormat(
                        StringField("PrefDO", f), StringField("SuffDO", f), Math.Clamp(min, 0, 12),
                        f["GpSep"]?.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)f["GpSep"] ?? "-" : "-",
                        StringField("GpPos", f));
                }
            }
            catch { }
            // Reached when nothing is configured or anything above throws: no prefix, no suffix,
            // no padding, "-" as separator and the branch placed first.
            return new DeliveryNumberFormat("", "", 0, "-", "");
        }

        /// <summary>The printed number for <paramref name="number"/>: zero-padded to
        /// <see cref="DeliveryNumberFormat.MinDigits"/>, wrapped in prefix, code and suffix,
        /// and joined with <paramref name="branch"/>.</summary>
        public static string FormatNumber(DeliveryNumberFormat f, long number, string branch = "")
        {
            // Worked example: with MinDigits 6, number 42 becomes "000042". With an empty prefix
            // and suffix this gives "DO000042". A number longer than MinDigits is left as it is.
            var digits = number.ToString(CultureInfo.InvariantCulture);
            if (f.MinDigits > 0) digits = digits.PadLeft(f.MinDigits, '0');
            var no = f.Prefix + NumberCode + digits + f.Suffix;
            // GpPos "last" appends the branch, and any other value prepends it. With branch "B1"
            // and separator "-", the results are "DO000042-B1" or "B1-DO000042". An empty branch
            // adds nothing.
            if (!string.IsNullOrEmpty(branch))
                no = (f.GpPos == "last" ? no + f.GpSep + branch : branch + f.GpSep + no);
            return no;
        }

        /// <summary>
        /// Looks for a clash with either unique key of the header table: the same formatted number,
        /// or the same branch, series and sequence. `fy_key` is matched as '' and `series` as
        /// NumberCode because those are the values CreateAsync writes.
        /// </summary>
        private static async Task<bool> NumberTakenAsync(string doNo, string branch, long seq, string cs)
            => await PelbeVanDb.MySQLStringAsync(
                   "SELECT 1 FROM `delivery_order` WHERE `do_no` = @no OR (`branch` = @br AND `series` = @s AND `fy_key` = '' AND `seq_no` = @seq) LIMIT 1;",
                   new Dictionary<string, object> { ["@no"] = doNo, ["@br"] = branch ?? "", ["@s"] = NumberCode, ["@seq"] = seq }, cs) == "1";

        /// <summary>
        /// Returns null, not 0, when there is no row for the prefix or the value is not numeric.
        /// PreviewNextNumberAsync relies on this to fall back to the base row.
        /// </summary>
        private static async Task<long?> ReadCounterAsync(string globalPref, string cs)
            => long.TryParse(await PelbeVanDb.MySQLStringAsync(
                   $"SELECT `{CounterColumn}` FROM `invoiceno` WHERE `global_pref` = @gp LIMIT 1;",
                   new Dictionary<string, object> { ["@gp"] = globalPref ?? "" }, cs),
                   NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : (long?)null;

        /// <summary>Takes the next number from the series and returns it (LAST_INSERT_ID(expr)
        /// and read-back in one round trip). 0 when there is no counter.</summary>
        private static async Task<long> TakeNumberAsync(string globalPref, string cs)
        {
            // A single round trip increments the counter and reads it back. LAST_INSERT_ID(expr)
            // stores the new value for this session, and the SELECT returns it only if the UPDATE
            // matched a row. Example: a counter at 100000 becomes 100001 and 100001 is returned.
            // With no row, NULL parses to nothing and 0 comes back.
            async Task<long> Take(string gp)
            {
                var v = await PelbeVanDb.MySQLStringAsync(
                    $"UPDATE `invoiceno` SET `{CounterColumn}`=LAST_INSERT_ID(`{CounterColumn}`+1) WHERE `global_pref`=@gp; "
                    + "SELECT IF(ROW_COUNT() > 0, LAST_INSERT_ID(), NULL);",
                    new Dictionary<string, object> { ["@gp"] = gp }, cs);
                return long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0L;
            }
            // A branch without its own counter row draws from the row with an empty `global_pref`.
            // If that row is also missing, the result is 0, which CreateAsync reports as having no
            // counter.
            var v = await Take(globalPref ?? "");
            // No row for this Global_Pref: fall back to the base counter.
            return v == 0 && !string.IsNullOrEmpty(globalPref) ? await Take("") : v;
        }

        /// <summary>What the next saved delivery order would be numbered, per branch.</summary>
        public static async Task<string> PreviewNextNumberAsync(string branch = "", string cs = "")
        {
            // Runs the table and column checks first, so the counter column exists before it is
            // read.
            await EnsureTablesAsync(cs);
            var f = await LoadNumberFormatAsync(cs);
            // Reads the counter without incrementing it. Two clients can therefore preview the
            // same number, and the number actually saved comes from TakeNumberAsync at save time.
            var cur = await ReadCounterAsync(branch ?? "", cs);
            if (cur == null && !string.IsNullOrEmpty(branch))
                cur = await ReadCounterAsync("", cs);
            // Example: a fresh counter at the 100000 default, with default formatting and branch
            // "B1", previews as "B1-DO100001". A missing counter previews as number 1.
            return FormatNumber(f, (cur ?? 0) + 1, branch ?? "");
        }

        // ── Source detection ─────────────────────────────────────────────────

        /// <summary>Which table an invoice row lives in. The caller's hint wins when present,
        /// otherwise the modern table is probed first, then the legacy one. Empty string when
        /// the number is unknown.</summary>
        public static async Task<string> ResolveSourceTableAsync(string invoiceNo, string hint, string cs = "")
        {
            // Only the three known table names are accepted as hints. Any other hint is ignored
            // and the number is probed. The `orders` table is never probed, so a sales order is
            // found only when the caller passes OrdersTable.
            if (hint == "sales_items" || hint == "sales" || hint == OrdersTable) return hint;
            var p = new Dictionary<string, object> { ["@inv"] = invoiceNo };
            const string sql = "SELECT 1 FROM `{0}` WHERE `InvoiceNo` = @inv LIMIT 1;";
            // The modern table wins: a number that exists in both tables resolves to
            // `sales_items`.
            if (await PelbeVanDb.MySQLStringAsync(string.Format(sql, "sales_items"), p, cs) == "1") return "sales_items";
            // The legacy `sales` table is queried only after confirming it exists, so databases
            // without it don't raise an error.
            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales';", cs, logging: false) == "1"
                && await PelbeVanDb.MySQLStringAsync(string.Format(sql, "sales"), p, cs) == "1") return "sales";
            return "";
        }

        /// <summary>
        /// Fills <see cref="InvoiceDeliveryInfo.InvoiceType"/> for a set of list rows: B2C by
        /// default, otherwise classified from the shipment marks in the bill's moredetails.
        /// </summary>
        private static async Task FillInvoiceTypesAsync(IEnumerable<InvoiceDeliveryInfo> invoices, string cs)
        {
            // Grouped by source table because `moredetails` rows are matched on their `Table`
            // column, which must equal the table the invoice came from.
            foreach (var group in invoices.GroupBy(i => i.SourceTable))
            {
                // Several list rows can share one number (for example an invoice and an order with
                // the same number in different groups), so each number maps to a list of rows, all
                // of which are updated together.
                var byNo = group.GroupBy(i => i.InvoiceNo, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
                // Every row is set to B2C first, so invoices with no `moredetails` row, or with no
                // matching marks, keep that default.
                foreach (var i in group) i.InvoiceType = "B2C";
                // Chunks of 400 keep each IN list and its parameter count bounded on long lists.
                foreach (var chunk in byNo.Keys.Chunk(400))
                {
                    var p = new Dictionary<string, object> { ["@tbl"] = group.Key };
                    var names = new List<string>();
                    for (var j = 0; j < chunk.Length; j++) { names.Add("@r" + j); p["@r" + j] = chunk[j]; }
                    // JSON_VALID guards each extraction, so a row whose `MoreDetails` is not valid
                    // JSON yields NULLs instead of failing the whole query.
                    await foreach (var (no, expImp, sez, supTyp) in PelbeVanDb.MySQLStreamAsync(
                        "SELECT m.`RefNo`, " +
                        "IF(JSON_VALID(m.`MoreDetails`), JSON_UNQUOTE(JSON_EXTRACT(m.`MoreDetails`, '$.Shipmentx.ExportInv')), NULL) AS `ex`, " +
                        "IF(JSON_VALID(m.`MoreDetails`), JSON_UNQUOTE(JSON_EXTRACT(m.`MoreDetails`, '$.Shipmentx.SEZ')), NULL) AS `sez`, " +
                        "IF(JSON_VALID(m.`MoreDetails`), JSON_UNQUOTE(JSON_EXTRACT(m.`MoreDetails`, '$.Shipmentx.SupTyp')), NULL) AS `st` " +
                        "FROM `moredetails` m WHERE m.`Table` = @tbl AND m.`RefNo` IN (" + string.Join(",", names) + ") ORDER BY m.`id`;",
                        r => (r.SafeStr("RefNo"), r.SafeStr("ex"), r.SafeStr("sez"), r.SafeStr("st")), cs, p))
                        if (byNo.TryGetValue(no, out var rows))
                        {
                            // The export and SEZ marks count as set only for the text "true" in
                            // any letter case. Anything else, including a missing value, counts as
                            // false.
                            var t = DeliveryOrderTypes.Classify(string.Equals(expImp, "true", StringComparison.OrdinalIgnoreCase), string.Equals(sez, "true", StringComparison.OrdinalIgnoreCase), supTyp);
                            foreach (var i in rows) i.InvoiceType = t;
                        }
                }
            }
        }

        /// <summary>
        /// Delivered quantity recorded inside a sales line's <c>moredetails</c> before this
        /// feature existed: every note under the <c>DeliveryNoteQtyHistory</c> key, each entry
        /// carrying a numeric <c>Qty</c>. Summed, that is what has already been delivered.
        /// </summary>
        private static double LegacyDelivered(string lineJson)
        {
            // The substring test skips JSON parsing for the common line that has no delivery-note
            // history.
            if (string.IsNullOrWhiteSpace(lineJson) || !lineJson.Contains("DeliveryNoteQtyHistory")) return 0;
            try
            {
                // Example: a history of [{"Qty":2},{"Qty":1.5}] sums to 3.5. An entry without a
                // numeric Qty adds 0, and a key that does not hold an array returns 0.
                return JObject.Parse(lineJson)["DeliveryNoteQtyHistory"] is JArray hist
                    ? hist.Sum(t => ((double?)t["Qty"]).GetValueOrDefault()) : 0;
            }
            catch { return 0; }
        }

        /// <summary>One invoice's lines, its totals to date and every delivery already raised
        /// against it. Null when the number is unknown.</summary>
        public static async Task<InvoiceDeliveryInfo> GetInvoiceAsync(string invoiceNo, string tableHint = "", string cs = "")
        {
            // The number is trimmed before every lookup, so surrounding spaces from input still
            // match. A blank number returns null without any query.
            invoiceNo = (invoiceNo ?? "").Trim();
            if (invoiceNo.Length == 0) return null;
            // Returns null when the tables can't be confirmed, which callers treat the same as an
            // unknown number.
            if (!await EnsureTablesAsync(cs)) return null;
            var table = await ResolveSourceTableAsync(invoiceNo, tableHint, cs);
            if (table.Length == 0) return null;

            var info = new InvoiceDeliveryInfo { InvoiceNo = invoiceNo, SourceTable = table };
            var p = new Dictionary<string, object> { ["@inv"] = invoiceNo, ["@src"] = table };
            // Counts how many times each item id has been seen so that NextLineKey can number
            // repeated items. This only works because the rows below are read in id order.
            var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
            var any = false;
            var isOrder = table == OrdersTable;

            // For a sales order every row must be of type SalesOrder; a refinvoice other than
            // empty or 'Edit' means the order has been converted.
            const string sql = "SELECT `id`, COALESCE(`ItemID`,'') AS `ItemID`, COALESCE(`Item`,'') AS `Item`, "
                             + "COALESCE(`Qtyin`,'') AS `Qtyin`, COALESCE(`Qty`,0) AS `Qty`, COALESCE(`Total`,0) AS `Total`, "
                             + "`Date`, COALESCE(`CosName`,'') AS `CosName`, COALESCE(`Cosid`,'') AS `Cosid`, "
                             + "COALESCE(`BillStatus`,'') AS `BillStatus`, COALESCE(`invoicetype`,'') AS `invoicetype`, "
                             + "CAST(`moredetails` AS CHAR) AS `md`, ";
            // Order rows whose `refinvoice` is 'delete1' or 'delete' are left out entirely.
            // Invoice tables have no such column here, so a constant '' is selected and RefInvoice
            // is always empty for them.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(sql + (isOrder ? "COALESCE(`refinvoice`,'') AS `ri` " : "'' AS `ri` ")
                             + "FROM `" + table + "` WHERE `InvoiceNo` = @inv "
                             + (isOrder ? "AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') " : "")
                             + "ORDER BY `id`;", r => (
                       Id: Convert.ToInt64(r["id"]), ItemId: r.SafeStr("ItemID"), Item: r.SafeStr("Item"), Unit: r.SafeStr("Qtyin"),
                       Qty: Convert.ToDouble(r["Qty"], CultureInfo.InvariantCulture), Total: Convert.ToDouble(r["Total"], CultureInfo.InvariantCulture),
                       Date: AsDate(r["Date"]), CosName: r.SafeStr("CosName"), Cosid: r.SafeStr("Cosid"),
                       Status: r.SafeStr("BillStatus"), Type: r.SafeStr("invoicetype"), Md: r["md"] as string,
                       RefInvoice: r.SafeStr("ri")), cs, p))
            {
                // A sales-order number with any row not typed SalesOrder is treated as unknown,
                // and the method returns null.
                if (isOrder && !string.Equals(r.Type.Trim(), "SalesOrder", StringComparison.OrdinalIgnoreCase)) return null;
                // One converted row is enough to mark the whole order converted. CreateAsync then
                // refuses to deliver it.
                if (isOrder && r.RefInvoice.Length > 0 && !string.Equals(r.RefInvoice, "Edit", StringComparison.OrdinalIgnoreCase)) info.OrderConverted = true;
                any = true;
                // The invoice date comes from the first row read. Customer id and name likewise
                // come from the first row that has them.
                info.InvoiceDate ??= r.Date;
                if (info.CusId.Length == 0) info.CusId = r.Cosid;
                if (info.CusName.Length == 0) info.CusName = r.CosName;
                // A single disabled row turns the whole result into a marker object with no lines,
                // whose CusName is "__CANCELLED__". CreateAsync checks for that marker.
                if (r.Status == "Disable") return new InvoiceDeliveryInfo { InvoiceNo = invoiceNo, SourceTable = table, CusName = "__CANCELLED__" };
                // Returns and non-positive quantities are not deliverable lines.
                if (r.Type == "Return" || r.Qty <= Eps) continue;
                // The total only includes deliverable lines, so returns and zero-quantity rows
                // don't count towards it.
                info.InvoiceTotal += r.Total;
                // Rate is the line's unit value rounded to 4 places. For example, a Total of 100
                // over a Qty of 3 gives 33.3333. Invoice lines start from their legacy
                // delivery-note quantity, while order lines start at 0.
                info.Lines.Add(new DeliverableLine
                {
                    LineKey = NextLineKey(occurrences, r.ItemId), RowId = r.Id, ItemId = r.ItemId, ItemName = r.Item, Unit = r.Unit,
                    InvoicedQty = r.Qty, Rate = r.Qty > Eps ? Math.Round(r.Total / r.Qty, 4) : 0,
                    DeliveredQty = isOrder ? 0 : LegacyDelivered(r.Md),
                });
            }
            // No rows at all, or only filtered-out order rows, means the number is unknown and the
            // method returns null.
            if (!any) return null;

            // What earlier delivery orders delivered of each line, keyed by the same
            // position-based key (see NextLineKey).
            var byKey = new Dictionary<string, double>(StringComparer.Ordinal);
            // Sums quantities per line key over non-cancelled deliveries of the same kind. The
            // invoice number is matched on both header and line rows, so an order and an invoice
            // sharing a number don't mix.
            await foreach (var (k, q) in PelbeVanDb.MySQLStreamAsync(
                "SELECT i.`line_key`, SUM(i.`qty`) AS `q` FROM `delivery_order_items` i JOIN `delivery_order` h ON h.`do_no` = i.`do_no` "
                + "WHERE i.`invoice_no` = @inv AND h.`invoice_no` = @inv AND " + SameKind("h.`source_table`", table) + " AND h.`status` <> 'Cancelled' GROUP BY i.`line_key`;",
                r => (k: r.SafeStr("line_key"), q: Convert.ToDouble(r["q"], CultureInfo.InvariantCulture)), cs, p))
                byKey[k] = q;
            // Quantities from delivery orders are added on top of the legacy figure. A key with no
            // match, such as one from a line that has since been removed, is ignored.
            foreach (var l in info.Lines) if (byKey.TryGetValue(l.LineKey, out var done)) l.DeliveredQty += done;

            // Orders get their delivered quantity split into billed and unbilled. Invoices instead
            // absorb sales-order deliveries that were billed on them. Both must run before the
            // totals below.
            if (isOrder) await FillOrderBillingAsync(info, cs);
            else await AddBilledOrderDeliveriesAsync(info, cs);

            // The invoice-level delivered figure caps each line at its invoiced quantity. For
            // example, a line invoiced 5 with 6 delivered counts as 5, so over-delivery on one
            // line can't hide pending quantity on another.
            info.InvoicedQty = info.Lines.Sum(l => l.InvoicedQty);
            info.DeliveredQty = info.Lines.Sum(l => Math.Min(l.InvoicedQty, l.DeliveredQty));
            info.InvoiceTotal = Math.Round(info.InvoiceTotal, 2);

            // The customer master overrides the header fields only when a customer id was found on
            // the rows. An empty master name keeps the name taken from the bill.
            if (info.CusId.Length > 0)
                await foreach (var (name, phone, address, place, gstin) in PelbeVanDb.MySQLStreamAsync(
                    "SELECT COALESCE(`Name`,'') AS `Name`, COALESCE(`MobNo`,'') AS `MobNo`, COALESCE(`address`,'') AS `address`, COALESCE(`place`,'') AS `place`, COALESCE(`GSTIN`,'') AS `GSTIN` FROM `customer` WHERE `id` = @c LIMIT 1;",
                    r => (name: r.SafeStr("Name"), phone: r.SafeStr("MobNo"), address: r.SafeStr("address"), place: r.SafeStr("place"), gstin: r.SafeStr("GSTIN")), cs, new() { ["@c"] = info.CusId }))
                {
                    if (name.Length > 0) info.CusName = name;
                    info.CusPhone = phone;
                    // Address and place are joined with ", ", and blank parts are skipped. Address
                    // "A" with an empty place gives just "A".
                    info.CusAddress = string.Join(", ", new[] { address, place }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
                    info.CusGstin = gstin;
                }

            // The related deliveries, at most 500, come back newest first by delivery date, then
            // by id.
            info.Deliveries = await ListAsync(new DeliveryOrderListFilter { InvoiceNo = invoiceNo, SourceTable = table, Limit = 500 }, cs);
            // For an invoice, sales-order deliveries billed on it are listed too.
            if (!isOrder)
            {
                var billed = await ListAsync(new DeliveryOrderListFilter { BilledInvoice = invoiceNo, Limit = 500 }, cs);
                if (billed.Count > 0)
                    info.Deliveries = info.Deliveries.Concat(billed).OrderByDescending(d => d.DoDate).ThenByDescending(d => d.Id).ToList();
            }
            // Both the count and the latest number skip cancelled deliveries. LastDoNo is the
            // newest non-cancelled one, or empty when there is none.
            info.DeliveryCount = info.Deliveries.Count(d => d.Status != "Cancelled");
            info.LastDoNo = info.Deliveries.Where(d => d.Status != "Cancelled").Select(d => d.DoNo).FirstOrDefault() ?? "";
            return info;
        }

        /// <summary>The key a line reports under: its item id with a running number of how often
        /// that item has been seen, counted in row order — so an item appearing on several rows
        /// is still told apart.</summary>
        public static string NextLineKey(Dictionary<string, int> occurrences, string itemId)
        {
            // A null item id is treated as an empty id, which gives keys like "#1", "#2".
            itemId ??= "";
            occurrences.TryGetValue(itemId, out var n);
            // Worked example: rows for items A, B and A give the keys "A#1", "B#1" and "A#2".
            // Reordering or deleting rows shifts these keys, and stored delivery lines are matched
            // on them.
            occurrences[itemId] = ++n;
            return itemId + "#" + n;
        }

        /// <summary>The given invoice numbers that exist as sales invoices and are not
        /// disabled.</summary>
        private static async Task<HashSet<string>> LiveInvoicesAsync(IReadOnlyCollection<string> invoiceNos, string cs)
        {
            // Ordinal comparison, so invoice numbers that differ only in letter case are treated
            // as different numbers.
            var live = new HashSet<string>(StringComparer.Ordinal);
            if (invoiceNos.Count == 0) return live;
            var hasSales = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales';",
                cs, logging: false) == "1";
            // Duplicates are removed first, then chunks of 200 keep each IN list bounded.
            foreach (var chunk in invoiceNos.Distinct(StringComparer.Ordinal).Chunk(200))
            {
                var p = new Dictionary<string, object>();
                var names = new List<string>();
                for (var i = 0; i < chunk.Length; i++) { names.Add("@b" + i); p["@b" + i] = chunk[i]; }
                // A number counts as live if it appears, not disabled, in either sales table.
                foreach (var table in hasSales ? new[] { "sales_items", "sales" } : new[] { "sales_items" })
                    await foreach (var no in PelbeVanDb.MySQLStreamAsync(
                        $"SELECT DISTINCT `InvoiceNo` FROM `{table}` WHERE `InvoiceNo` IN ({string.Join(",", names)}) "
                        + "AND COALESCE(`BillStatus`,'') <> 'Disable';", r => r.SafeStr("InvoiceNo"), cs, p))
                        live.Add(no);
            }
            return live;
        }

        /// <summary>
        /// Splits, onto the order's lines, what has been delivered and billed on a live sales
        /// invoice from what has been delivered but not yet billed, and records the delivery
        /// orders that are still unbilled.
        /// </summary>
        private static async Task FillOrderBillingAsync(InvoiceDeliveryInfo info, string cs)
        {
            // Collects one entry per line of every non-cancelled delivery raised on this order, in
            // delivery id order.
            var rows = new List<(string DoNo, string BilledInvoice, string LineKey, double Qty)>();
            await foreach (var (doNo, bi, lk, q) in PelbeVanDb.MySQLStreamAsync(
                "SELECT h.`do_no`, COALESCE(h.`billed_invoice`,'') AS `bi`, i.`line_key`, i.`qty` FROM `delivery_order` h "
                + $"JOIN `{LineTable}` i ON i.`do_no` = h.`do_no` WHERE h.`invoice_no` = @inv AND h.`source_table` = 'orders' "
                + "AND h.`status` <> 'Cancelled' ORDER BY h.`id`;",
                r => (DoNo: r.SafeStr("do_no"), BilledInvoice: r.SafeStr("bi"), LineKey: r.SafeStr("line_key"), Qty: Convert.ToDouble(r["qty"], CultureInfo.InvariantCulture)), cs, new() { ["@inv"] = info.InvoiceNo }))
                rows.Add((doNo, bi, lk, q));
            // Only the billed-invoice numbers that are actually recorded are checked for being
            // live.
            var live = await LiveInvoicesAsync(rows.Where(x => x.BilledInvoice.Length > 0).Select(x => x.BilledInvoice).ToList(), cs);
            var lines = info.Lines.ToDictionary(l => l.LineKey, StringComparer.Ordinal);
            foreach (var (doNo, bi, lk, q) in rows)
            {
                // A delivery counts as billed only if its invoice still exists and is not
                // disabled. Once that invoice is disabled, the same delivery counts as unbilled
                // again and reappears in UnbilledDoNos.
                var billed = bi.Length > 0 && live.Contains(bi);
                if (lines.TryGetValue(lk, out var l))
                {
                    // A delivery line whose key is no longer on the order still affects
                    // UnbilledDoNos below, but adds to no line's figures.
                    if (billed) l.BilledQty += q; else l.UnbilledDeliveredQty += q;
                }
                // Each unbilled delivery number is listed once, in the order it was first seen,
                // even though it appears once per line.
                if (!billed && !info.UnbilledDoNos.Contains(doNo)) info.UnbilledDoNos.Add(doNo);
            }
            // Only live invoice numbers are reported, sorted ordinally.
            info.BilledInvoices = live.OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Sales-order deliveries billed on this invoice count as delivered on its lines with the
        /// same item. Only ever raises a line's delivered figure, and never beyond the invoiced
        /// quantity.
        /// </summary>
        private static async Task AddBilledOrderDeliveriesAsync(InvoiceDeliveryInfo info, string cs)
        {
            // Quantities are grouped by item id, not by line key, because an order's keys don't
            // correspond to the invoice's keys.
            const string sql =
                "SELECT i.`item_id`, SUM(i.`qty`) AS `q` FROM `delivery_order` h "
                + "JOIN `" + LineTable + "` i ON i.`do_no` = h.`do_no` WHERE h.`billed_invoice` = @inv "
                + "AND h.`source_table` = 'orders' AND h.`status` <> 'Cancelled' GROUP BY i.`item_id`;";
            await foreach (var (itemId, q) in PelbeVanDb.MySQLStreamAsync(sql,
                r => (ItemId: r.SafeStr("item_id"), Q: Convert.ToDouble(r["q"], CultureInfo.InvariantCulture)), cs,
                new Dictionary<string, object> { ["@inv"] = info.InvoiceNo }))
            {
                // Example: item X has 5 billed, and its invoice lines are invoiced 3 (1 delivered)
                // and 4 (0 delivered). The first line takes 2 and the second takes 3, leaving 0.
                // Anything that fits no line's remaining room is dropped.
                var left = q;
                foreach (var l in info.Lines.Where(l => string.Equals(l.ItemId, itemId, StringComparison.Ordinal)))
                {
                    if (left <= Eps) break;
                    // Max(0, …) keeps an already over-delivered line from receiving a negative
                    // amount.
                    var add = Math.Min(left, Math.Max(0, l.InvoicedQty - l.DeliveredQty));
                    l.DeliveredQty += add;
                    left -= add;
                }
            }
        }

        /// <summary>
        /// Ties not-yet-billed sales-order deliveries to the sales invoice they were billed on.
        /// Only <paramref name="doNos"/> are set (all unbilled ones when
        /// <paramref name="fullOrder"/>). Returns whether, afterwards, nothing of the order is
        /// left to bill.
        /// </summary>
        public static async Task<bool> BillOrderAsync(string orderNo, string invoiceNo, bool fullOrder,
            IReadOnlyCollection<string> doNos, string cs = "")
        {
            // If the tables can't be confirmed or the order isn't found, the method simply returns
            // `fullOrder` and changes nothing.
            if (!await EnsureTablesAsync(cs)) return fullOrder;
            var info = await GetInvoiceAsync(orderNo, OrdersTable, cs);
            if (info == null) return fullOrder;
            // With `fullOrder`, or with no list given, every unbilled delivery is included.
            // Otherwise only the listed numbers that are actually unbilled are included, so
            // numbers already billed or unknown are ignored.
            var ids = fullOrder || doNos == null
                ? info.UnbilledDoNos
                : info.UnbilledDoNos.Where(d => doNos.Contains(d, StringComparer.Ordinal)).ToList();
            if (ids.Count > 0)
            {
                // The invoice number is trimmed and cut to the column's 45 characters before it is
                // stored.
                var p = new Dictionary<string, object> { ["@ord"] = info.InvoiceNo, ["@bi"] = Cut(invoiceNo, 45) };
                var names = new List<string>();
                for (var i = 0; i < ids.Count; i++) { names.Add("@d" + i); p["@d" + i] = ids[i]; }
                // The UPDATE is restricted to order deliveries of this order number, so a matching
                // delivery number from another source is not touched.
                await PelbeVanDb.MySQLWorkAsync(
                    $"UPDATE `delivery_order` SET `billed_invoice` = @bi WHERE `source_table` = '{OrdersTable}' "
                    + "AND `invoice_no` = @ord AND `do_no` IN (" + string.Join(",", names) + ");", p, "", cs);
            }
            // A full-order billing reports that nothing is left to bill without re-reading the
            // order.
            if (fullOrder) return true;
            var refreshed = await GetInvoiceAsync(orderNo, OrdersTable, cs);
            // Otherwise the order is re-read, and the method returns true only if every line's
            // ToBillQty is within Eps of zero. An order that can't be re-read reports false.
            return refreshed != null && refreshed.Lines.All(l => l.ToBillQty <= Eps);
        }

        /// <summary>
        /// <paramref name="invoiceTypes"/> are the GST buckets (see
        /// ZendeRix.Models.DeliveryOrderTypes). Empty or null = no filter.
        /// </summary>
        public static async Task<List<InvoiceDeliveryInfo>> ListInvoicesAsync(
            DateTime from, DateTime to, string state = "", string search = "", string cs = "", int limit = 2000,
            string cusId = "", IReadOnlyCollection<string> invoiceTypes = null, bool includeSalesOrders = false)
        {
            // The empty list doubles as the result when the tables are missing.
            var list = new List<InvoiceDeliveryInfo>();
            if (!await EnsureTablesAsync(cs)) return list;
            var hasSales = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales';",
                cs, logging: false) == "1";
            var tables = hasSales ? new[] { "sales_items", "sales" } : new[] { "sales_items" };
            // Only the date parts of the range are used, so the BETWEEN on `Date` compares against
            // midnight of each end.
            var p = new Dictionary<string, object> { ["@f"] = from.Date, ["@t"] = to.Date };
            var extra = "";
            // The search matches invoice number or customer name anywhere in the text. The same
            // `extra` fragment is reused by the legacy and order queries below.
            if (!string.IsNullOrWhiteSpace(search))
            {
                extra = " AND (s.`InvoiceNo` LIKE @q OR s.`CosName` LIKE @q) ";
                p["@q"] = "%" + search.Trim() + "%";
            }
            if (!string.IsNullOrWhiteSpace(cusId))
            {
                extra += " AND s.`Cosid` = @cus ";
                p["@cus"] = cusId.Trim();
            }

            // Modern sales_items first, so a number present in both tables lists from there.
            var byNo = new Dictionary<string, InvoiceDeliveryInfo>(StringComparer.Ordinal);
            // Each table contributes its own header query and its own legacy scan, and the scan
            // only updates invoices listed from that same table.
            foreach (var t in tables)
            {
                // Returns, disabled rows and non-positive quantities are excluded from the totals,
                // matching the line rules in GetInvoiceAsync. The row limit is clamped to 1 to
                // 10000.
                await foreach (var inv in PelbeVanDb.MySQLStreamAsync(
                    "SELECT s.`InvoiceNo`, MIN(s.`Date`) AS `d`, MAX(COALESCE(s.`CosName`,'')) AS `cn`, "
                    + "MAX(COALESCE(s.`Cosid`,'')) AS `ci`, SUM(s.`Qty`) AS `q`, SUM(s.`Total`) AS `tot` "
                    + $"FROM `{t}` s WHERE s.`Date` BETWEEN @f AND @t AND s.`Qty` > 0 "
                    + "AND COALESCE(s.`invoicetype`,'') <> 'Return' AND COALESCE(s.`BillStatus`,'') <> 'Disable' "
                    + extra + PelbeVanBranchScope.ReportAnd("s.`outlet_id`")
                    + $" GROUP BY s.`InvoiceNo` ORDER BY MIN(s.`Date`) DESC, MAX(s.`id`) DESC LIMIT {Math.Clamp(limit, 1, 10000)};",
                    r => new InvoiceDeliveryInfo
                    {
                        InvoiceNo = r.SafeStr("InvoiceNo"), SourceTable = t, InvoiceDate = AsDate(r["d"]),
                        CusName = r.SafeStr("cn"), CusId = r.SafeStr("ci"),
                        InvoicedQty = Convert.ToDouble(r["q"], CultureInfo.InvariantCulture),
                        InvoiceTotal = Math.Round(Convert.ToDouble(r["tot"], CultureInfo.InvariantCulture), 2),
                    }, cs, p))
                    byNo.TryAdd(inv.InvoiceNo, inv);

                // Quantities delivered through the older per-line delivery notes.
                await foreach (var (no, qty, md) in PelbeVanDb.MySQLStreamAsync(
                    "SELECT s.`InvoiceNo`, s.`Qty`, CAST(s.`moredetails` AS CHAR) AS `md` "
                    + $"FROM `{t}` s WHERE s.`Date` BETWEEN @f AND @t AND s.`Qty` > 0 AND COALESCE(s.`BillStatus`,'') <> 'Disable' "
                    + "AND JSON_CONTAINS_PATH(s.`moredetails`, 'one', '$.DeliveryNoteQtyHistory') " + extra + ";",
                    r => (no: r.SafeStr("InvoiceNo"), qty: Convert.ToDouble(r["Qty"], CultureInfo.InvariantCulture), md: r["md"] as string), cs, p))
                    if (byNo.TryGetValue(no, out var h) && h.SourceTable == t)
                        h.DeliveredQty += Math.Min(qty, LegacyDelivered(md));
            }

            // Sales orders that are not converted, with their own delivered totals.
            var orders = new Dictionary<string, InvoiceDeliveryInfo>(StringComparer.Ordinal);
            // Sales orders are listed only on request, using the same date, search and branch
            // filters.
            if (includeSalesOrders)
            {
                // `conv` is 1 when any row of the order carries a real `refinvoice`. Such orders
                // are read but not listed.
                await foreach (var (inv, conv) in PelbeVanDb.MySQLStreamAsync(
                    "SELECT s.`InvoiceNo`, MIN(s.`Date`) AS `d`, MAX(COALESCE(s.`CosName`,'')) AS `cn`, "
                    + "MAX(COALESCE(s.`Cosid`,'')) AS `ci`, SUM(s.`Qty`) AS `q`, SUM(s.`Total`) AS `tot`, "
                    + "MAX(CASE WHEN COALESCE(s.`refinvoice`,'') NOT IN ('','Edit') THEN 1 ELSE 0 END) AS `conv` "
                    + $"FROM `{OrdersTable}` s WHERE s.`Date` BETWEEN @f AND @t AND s.`Qty` > 0 "
                    + "AND TRIM(COALESCE(s.`invoicetype`,'')) = 'SalesOrder' AND COALESCE(s.`BillStatus`,'') <> 'Disable' "
                    + "AND COALESCE(s.`refinvoice`,'') NOT IN ('delete1','delete') "
                    + extra + PelbeVanBranchScope.ReportAnd("s.`outlet_id`")
                    + $" GROUP BY s.`InvoiceNo` ORDER BY MIN(s.`Date`) DESC, MAX(s.`id`) DESC LIMIT {Math.Clamp(limit, 1, 10000)};",
                    r => (inv: new InvoiceDeliveryInfo
                    {
                        InvoiceNo = r.SafeStr("InvoiceNo"), SourceTable = OrdersTable, InvoiceDate = AsDate(r["d"]),
                        CusName = r.SafeStr("cn"), CusId = r.SafeStr("ci"),
                        InvoicedQty = Convert.ToDouble(r["q"], CultureInfo.InvariantCulture),
                        InvoiceTotal = Math.Round(Convert.ToDouble(r["tot"], CultureInfo.InvariantCulture), 2),
                    }, conv: Convert.ToInt32(r["conv"]) == 1), cs, p))
                    if (!conv) orders.TryAdd(inv.InvoiceNo, inv);

                // This aggregate covers every non-cancelled order delivery regardless of date.
                // Only numbers present in `orders` are used.
                if (orders.Count > 0)
                    await foreach (var (no, n, q, last) in PelbeVanDb.MySQLStreamAsync(
                        "SELECT h.`invoice_no`, COUNT(DISTINCT h.`do_no`) AS `n`, SUM(i.`qty`) AS `q`, MAX(h.`id`) AS `last` "
                        + "FROM `delivery_order` h JOIN `delivery_order_items` i ON i.`do_no` = h.`do_no` "
                        + "WHERE h.`status` <> 'Cancelled' AND h.`source_table` = 'orders' GROUP BY h.`invoice_no`;",
                        r => (no: r.SafeStr("invoice_no"), n: Convert.ToInt32(r["n"]), q: Convert.ToDouble(r["q"], CultureInfo.InvariantCulture),
                              last: Convert.ToInt64(r["last"])), cs))
                        if (orders.TryGetValue(no, out var o))
                        {
                            // The delivered quantity is capped at the ordered quantity. LastDoNo
                            // is found by looking up the header with the largest id.
                            o.DeliveredQty = Math.Min(o.InvoicedQty, q);
                            o.DeliveryCount = n;
                            o.LastDoNo = await PelbeVanDb.MySQLStringAsync("SELECT `do_no` FROM `delivery_order` WHERE `id` = @id;",
                                new() { ["@id"] = last }, cs);
                        }
            }

            if (byNo.Count == 0 && orders.Count == 0) return list;
            await FillInvoiceTypesAsync(byNo.Values.Concat(orders.Values), cs);

            var d = new Dictionary<string, object> { ["@f"] = from.Date, ["@t"] = to.Date };
            // Invoice deliveries are counted if their stored invoice date falls in the range or is
            // missing.
            await foreach (var (no, n, q, last) in PelbeVanDb.MySQLStreamAsync(
                "SELECT h.`invoice_no`, COUNT(DISTINCT h.`do_no`) AS `n`, SUM(i.`qty`) AS `q`, MAX(h.`id`) AS `last` "
                + "FROM `delivery_order` h JOIN `delivery_order_items` i ON i.`do_no` = h.`do_no` "
                + "WHERE h.`status` <> 'Cancelled' AND h.`source_table` <> 'orders' "
                + "AND (h.`invoice_date` BETWEEN @f AND @t OR h.`invoice_date` IS NULL) GROUP BY h.`invoice_no`;",
                r => (no: r.SafeStr("invoice_no"), n: Convert.ToInt32(r["n"]), q: Convert.ToDouble(r["q"], CultureInfo.InvariantCulture),
                      last: Convert.ToInt64(r["last"])), cs, d))
                if (byNo.TryGetValue(no, out var o))
                {
                    // Adds to the legacy quantity already collected, then caps the sum at the
                    // invoiced quantity. Example: 4 invoiced, 1 legacy and 5 from deliveries gives
                    // 4.
                    o.DeliveredQty = Math.Min(o.InvoicedQty, o.DeliveredQty + q);
                    o.DeliveryCount = n;
                    o.LastDoNo = await PelbeVanDb.MySQLStringAsync("SELECT `do_no` FROM `delivery_order` WHERE `id` = @id;",
                        new() { ["@id"] = last }, cs);
                }
            // Sales-order deliveries billed on an invoice count towards that invoice.
            await foreach (var (bill, n, q, last) in PelbeVanDb.MySQLStreamAsync(
                "SELECT h.`billed_invoice`, COUNT(DISTINCT h.`do_no`) AS `n`, SUM(i.`qty`) AS `q`, MAX(h.`id`) AS `last` "
                + "FROM `delivery_order` h JOIN `delivery_order_items` i ON i.`do_no` = h.`do_no` "
                + "WHERE h.`status` <> 'Cancelled' AND h.`source_table` = 'orders' AND h.`billed_invoice` <> '' GROUP BY h.`billed_invoice`;",
                r => (bill: r.SafeStr("billed_invoice"), n: Convert.ToInt32(r["n"]), q: Convert.ToDouble(r["q"], CultureInfo.InvariantCulture),
                      last: Convert.ToInt64(r["last"])), cs))
                if (byNo.TryGetValue(bill, out var o))
                {
                    o.DeliveredQty = Math.Min(o.InvoicedQty, o.DeliveredQty + q);
                    o.DeliveryCount += n;
                    // The billed delivery's number is used only when no invoice delivery supplied
                    // one.
                    if (o.LastDoNo.Length == 0) o.LastDoNo = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `do_no` FROM `delivery_order` WHERE `id` = @id;", new() { ["@id"] = last }, cs);
                }

            // A null or empty type list means no type filter.
            var anyType = invoiceTypes == null || invoiceTypes.Count == 0;
            foreach (var inv in byNo.Values.Concat(orders.Values))
            {
                // An empty or null state lets everything through. "Open" keeps anything not yet
                // Delivered, and any other value must equal State exactly.
                var ok = state == "" || state == null ? true : state == "Open" ? inv.State != "Delivered" : inv.State == state;
                if (ok && !anyType && !invoiceTypes.Contains(inv.InvoiceType, StringComparer.OrdinalIgnoreCase)) ok = false;
                if (ok) list.Add(inv);
            }
            // Newest invoice date first, with ties broken by invoice number in descending ordinal
            // order.
            return list.OrderByDescending(x => x.InvoiceDate).ThenByDescending(x => x.InvoiceNo, StringComparer.Ordinal).ToList();
        }

        // ── Listing ──────────────────────────────────────────────────────────

        /// <summary>Maps a <c>delivery_order</c> row. <paramref name="r"/>'s columns are
        /// expected to contain the full header column list used by the SELECT statement
        /// that wraps this mapper.</summary>
        private static DeliveryOrder MapHeader(MySqlDataReader r)
        {
            // Dates go through AsDate, so NULL, invalid and zero dates become null. A missing
            // delivery date becomes DateTime.MinValue.
            DateTime? Dt(string f) => AsDate(r[f]);
            var h = new DeliveryOrder
            {
                Id = Convert.ToInt64(r["id"]), DoNo = r.SafeStr("do_no"), Series = r.SafeStr("series"),
                DoDate = Dt("do_date") ?? DateTime.MinValue, SourceTable = r.SafeStr("source_table"),
                InvoiceNo = r.SafeStr("invoice_no"), InvoiceDate = Dt("invoice_date"),
                CusId = r.SafeStr("cus_id"), CusName = r.SafeStr("cus_name"), CusPhone = r.SafeStr("cus_phone"),
                ShipTo = r.SafeStr("ship_to"), VehicleNo = r.SafeStr("vehicle_no"), DriverName = r.SafeStr("driver_name"),
                DriverPhone = r.SafeStr("driver_phone"), Transporter = r.SafeStr("transporter"), LrNo = r.SafeStr("lr_no"),
                EwayBillNo = r.SafeStr("eway_bill_no"), ReceiverName = r.SafeStr("receiver_name"), ReceiverPhone = r.SafeStr("receiver_phone"), Notes = r.SafeStr("notes"),
                Status = r.SafeStr("status"), TotalQty = Convert.ToDouble(r["total_qty"], CultureInfo.InvariantCulture),
                TotalAmount = Convert.ToDouble(r["total_amount"], CultureInfo.InvariantCulture),
                IsFinal = Convert.ToInt32(r["is_final"]) == 1,
                DispatchedAt = Dt("dispatched_at"), DeliveredAt = Dt("delivered_at"), CancelledAt = Dt("cancelled_at"),
                CancelReason = r.SafeStr("cancel_reason"), CreatedBy = r.SafeStr("user_name"), CreatedAt = Dt("created_at"),
                BilledInvoice = r.SafeStr("billed_invoice"),
            };
            // Only the "History" array is taken from `moredetails`. Unparsable JSON leaves History
            // as the object was created with.
            var md = r["md"] as string ?? "";
            if (md.Length > 0)
                try { h.History = JObject.Parse(md)["History"]?.ToObject<List<DeliveryStatusEvent>>() ?? new(); } catch { }
            return h;
        }

        /// <summary>
        /// Filters combine with AND. The invoice-number filter takes precedence over the
        /// billed-invoice filter, and only when neither is given is the branch-scoped register
        /// used.
        /// </summary>
        public static async Task<List<DeliveryOrder>> ListAsync(DeliveryOrderListFilter f, string cs = "")
        {
            var list = new List<DeliveryOrder>();
            if (!await EnsureTablesAsync(cs)) return list;
            var where = new List<string> { "1=1" };
            var p = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(f.InvoiceNo))
            {
                where.Add("`invoice_no` = @inv");
                // The invoice filter adds SameKind using the filter's SourceTable. Leaving that
                // empty therefore selects only non-order deliveries.
                p["@inv"] = f.InvoiceNo.Trim();
                where.Add(SameKind("`source_table`", f.SourceTable ?? ""));
            }
            else if (!string.IsNullOrWhiteSpace(f.BilledInvoice))
            {
                where.Add("`billed_invoice` = @bi");
                p["@bi"] = f.BilledInvoice.Trim();
                where.Add("`source_table` = 'orders'"); // only sales-order deliveries are ever "billed on" an invoice
            }
            else
            {
                // The register honours the branch scope; the per-invoice lookups above do not.
                var and = (await OutletAndAsync("`outlet_id`", cs)).Trim();
                // The fragment is trimmed and its first four characters are dropped before it
                // joins the list. A blank fragment, when there is no outlet column, adds no
                // condition.
                if (and.Length > 4) where.Add(and[4..]);
                if (!f.IncludeSalesOrders) where.Add("`source_table` <> 'orders'");
            }
            // From counts from midnight of its day. To is exclusive at the next midnight, so every
            // time on the To day is included.
            if (f.From.HasValue) { where.Add("`do_date` >= @f"); p["@f"] = f.From.Value.Date; }
            if (f.To.HasValue) { where.Add("`do_date` < @t"); p["@t"] = f.To.Value.Date.AddDays(1); }
            if (!string.IsNullOrWhiteSpace(f.Status))
            {
                // "Open" is shorthand for the two active statuses. Any other text is matched
                // exactly as a status.
                if (f.Status == "Open") where.Add("`status` IN ('Pending','Dispatched')");
                else { where.Add("`status` = @st"); p["@st"] = f.Status; }
            }
            if (!string.IsNullOrWhiteSpace(f.Search))
            {
                where.Add("(`do_no` LIKE @q OR `invoice_no` LIKE @q OR `cus_name` LIKE @q OR `vehicle_no` LIKE @q OR `driver_name` LIKE @q OR `receiver_name` LIKE @q)");
                p["@q"] = "%" + f.Search.Trim() + "%";
            }
            if (!string.IsNullOrWhiteSpace(f.CusId)) { where.Add("`cus_id` = @cus"); p["@cus"] = f.CusId.Trim(); }
            // Only "Full" and "Partial" filter on `is_final`. Any other Type value is ignored.
            if (f.Type == "Full" || f.Type == "Partial") where.Add(f.Type == "Full" ? "`is_final` = 1" : "`is_final` = 0");
            // Rows come newest first, and the limit is clamped to 1 to 10000.
            await foreach (var h in PelbeVanDb.MySQLStreamAsync(
                $"SELECT {HeaderCols} FROM `{HeaderTable}` WHERE {string.Join(" AND ", where)} ORDER BY `do_date` DESC, `id` DESC LIMIT {Math.Clamp(f.Limit, 1, 10000)};",
                MapHeader, cs, p))
                list.Add(h);
            return list;
        }

        /// <summary>One delivery order with its lines, and each line's delivered total over
        /// the earlier delivery orders (so the caller can show "delivered X of Y").</summary>
        public static async Task<DeliveryOrder> GetAsync(string doNo, string cs = "")
        {
            // Returns null both for an unknown number and when the tables can't be confirmed.
            if (!await EnsureTablesAsync(cs)) return null;
            DeliveryOrder h = null;
            var p = new Dictionary<string, object> { ["@no"] = (doNo ?? "").Trim() };
            // The header is read with the same columns as HeaderCols, so MapHeader can be reused.
            await foreach (var x in PelbeVanDb.MySQLStreamAsync<DeliveryOrder>(
                "SELECT `id`,`do_no`,`series`,`do_date`,`source_table`,`invoice_no`,`invoice_date`,`cus_id`,`cus_name`,`cus_phone`,`ship_to`,`vehicle_no`,`driver_name`,`driver_phone`,`transporter`,`lr_no`,`eway_bill_no`,`receiver_name`,`receiver_phone`,`notes`,`status`,`total_qty`,`total_amount`,`is_final`,`dispatched_at`,`delivered_at`,`cancelled_at`,`cancel_reason`,`user_name`,`created_at`,`billed_invoice`,CAST(`moredetails` AS CHAR) AS `md` FROM `delivery_order` WHERE `do_no` = @no LIMIT 1;",
                MapHeader, cs, p))
                h = x;
            if (h == null) return null;

            await foreach (var l in PelbeVanDb.MySQLStreamAsync(
                "SELECT `line_key`,`item_id`,`item_name`,`unit`,`invoiced_qty`,`qty`,`rate`,`amount` FROM `delivery_order_items` WHERE `do_no` = @no ORDER BY `id`;",
                r => new DeliveryOrderLine { LineKey = r.SafeStr("line_key"), ItemId = r.SafeStr("item_id"), ItemName = r.SafeStr("item_name"), Unit = r.SafeStr("unit"),
                    InvoicedQty = Convert.ToDouble(r["invoiced_qty"], CultureInfo.InvariantCulture), Qty = Convert.ToDouble(r["qty"], CultureInfo.InvariantCulture),
                    Rate = Convert.ToDouble(r["rate"], CultureInfo.InvariantCulture), Amount = Convert.ToDouble(r["amount"], CultureInfo.InvariantCulture) }, cs, p))
                h.Lines.Add(l);

            // What the earlier delivery orders delivered of each line, by the NextLineKey key.
            var prev = new Dictionary<string, double>(StringComparer.Ordinal);
            // Only deliveries with a smaller id than this one count as earlier, so the figure
            // reflects what was delivered before this order, not after it.
            await foreach (var (k, q) in PelbeVanDb.MySQLStreamAsync(
                "SELECT i.`line_key`, SUM(i.`qty`) AS `q` FROM `delivery_order_items` i JOIN `delivery_order` h ON h.`do_no` = i.`do_no` "
                + "WHERE h.`invoice_no` = @inv AND " + SameKind("h.`source_table`", h.SourceTable) + " AND h.`status` <> 'Cancelled' AND h.`id` < @id GROUP BY i.`line_key`;",
                r => (k: r.SafeStr("line_key"), q: Convert.ToDouble(r["q"], CultureInfo.InvariantCulture)), cs, new() { ["@inv"] = h.InvoiceNo, ["@id"] = h.Id }))
                prev[k] = q;
            // The same legacy delivery-note scan as GetInvoiceAsync.
            if (h.SourceTable == "sales_items" || h.SourceTable == "sales")
            {
                // The keys are rebuilt with the same row order and the same skip rule as
                // GetInvoiceAsync, so they match the keys stored on the lines.
                var seen = new Dictionary<string, int>(StringComparer.Ordinal);
                await foreach (var x in PelbeVanDb.MySQLStreamAsync(
                    "SELECT COALESCE(`ItemID`,'') AS `ItemID`, COALESCE(`Qty`,0) AS `Qty`, COALESCE(`invoicetype`,'') AS `t`, "
                    + $"CAST(`moredetails` AS CHAR) AS `md` FROM `{h.SourceTable}` WHERE `InvoiceNo` = @inv ORDER BY `id`;",
                    r => (ItemId: r.SafeStr("ItemID"), Qty: Convert.ToDouble(r["Qty"], CultureInfo.InvariantCulture),
                          Type: r.SafeStr("t"), Md: r["md"] as string), cs, new() { ["@inv"] = h.InvoiceNo }))
                {
                    if (x.Type == "Return" || x.Qty <= Eps) continue;
                    var key = NextLineKey(seen, x.ItemId);
                    var done = LegacyDelivered(x.Md);
                    // Legacy quantities are added to any delivery-order quantity already collected
                    // under the same key.
                    if (done > 0) prev[key] = (prev.TryGetValue(key, out var q) ? q : 0) + done;
                }
            }
            // Lines without an earlier delivery keep their default PreviouslyDelivered.
            foreach (var l in h.Lines) if (prev.TryGetValue(l.LineKey, out var done)) l.PreviouslyDelivered = done;
            return h;
        }

        /// <summary>Creates the delivery order: header, lines, number and initial events.
        /// Returns the saved order (re-read from the database, so the caller prints exactly
        /// what was stored).</summary>
        public static async Task<DeliveryResult<DeliveryOrder>> CreateAsync(CreateDeliveryOrderRequest req, string user, DateTime now, string branch = "", string cs = "")
        {
            // A null branch becomes empty, which means no branch in the number and the base
            // counter row.
            branch = (branch ?? "").Trim();
            if (!await EnsureTablesAsync(cs)) return DeliveryResult<DeliveryOrder>.Fail("The delivery order tables could not be created.");
            // Everything below is checked against a fresh read of the invoice, not against figures
            // sent by the caller.
            var inv = await GetInvoiceAsync(req.InvoiceNo, req.SourceTable, cs);
            if (inv == null) return DeliveryResult<DeliveryOrder>.Fail($"{(req.SourceTable == OrdersTable ? "Sales order" : "Invoice")} {req.InvoiceNo} was not found.");
            var kind = inv.IsSalesOrder ? "sales order" : "invoice";
            if (inv.CusName == "__CANCELLED__") return DeliveryResult<DeliveryOrder>.Fail($"{inv.SourceLabel} {req.InvoiceNo} is cancelled.");
            // A converted order must never become a delivery.
            if (inv.OrderConverted) return DeliveryResult<DeliveryOrder>.Fail($"Sales order {req.InvoiceNo} is already converted to a sales invoice — deliver against the invoice instead.");
            if (inv.Lines.Count == 0) return DeliveryResult<DeliveryOrder>.Fail($"This {kind} has no items to deliver.");
            // PendingQty comes from the model. A total within Eps of zero counts as fully
            // delivered.
            if (inv.PendingQty <= Eps) return DeliveryResult<DeliveryOrder>.Fail($"This {kind} is already fully delivered.");

            var status = string.IsNullOrWhiteSpace(req.Status) ? "Pending" : req.Status;
            // A new delivery can start only in one of the three forward statuses. Cancelled is
            // reachable only through SetStatusAsync.
            if (status != "Pending" && status != "Dispatched" && status != "Delivered")
                return DeliveryResult<DeliveryOrder>.Fail("A new delivery order must be Pending, Dispatched or Delivered.");
            var cfg = await LoadSettingsAsync(cs);
            if (status == "Delivered" && cfg.RequireReceiverOnDelivered && string.IsNullOrWhiteSpace(req.ReceiverName))
                return DeliveryResult<DeliveryOrder>.Fail("Enter who received the goods.");

            // Resolve the lines and their quantities against what is still pending.
            var lines = new List<(DeliverableLine L, double Qty)>();
            // With DeliverAllPending, every line with something pending is delivered in full and
            // any lines in the request are ignored.
            if (req.DeliverAllPending)
            {
                foreach (var l in inv.Lines.Where(l => l.PendingQty > Eps)) lines.Add((l, l.PendingQty));
            }
            else
                {
                var byKey = inv.Lines.ToDictionary(l => l.LineKey, StringComparer.Ordinal);
                // Quantities at or below Eps are dropped. Repeated entries for one key are summed,
                // so two entries of 1 and 2 for "A#1" ask for 3.
                foreach (var g in (req.Lines ?? new()).Where(x => x.Qty > Eps).GroupBy(x => x.LineKey ?? ""))
                {
                    // An unknown line key fails the write — never silently skipped.
                    if (!byKey.TryGetValue(g.Key, out var l))
                        return DeliveryResult<DeliveryOrder>.Fail($"Line {g.Key} is not on invoice {inv.InvoiceNo}.");
                    var q = Math.Round(g.Sum(x => x.Qty), 4);
                    // The Eps margin lets a request equal to the pending quantity pass despite
                    // floating-point error.
                    if (q > l.PendingQty + Eps)
                        return DeliveryResult<DeliveryOrder>.Fail($"{l.ItemName}: only {Fmt(l.PendingQty)} {l.Unit} left to deliver (asked {Fmt(q)}).");
                    lines.Add((l, q));
                }
            }
            if (lines.Count == 0)
                return DeliveryResult<DeliveryOrder>.Fail("Enter a quantity to deliver for at least one item.");

            // The delivery is final when, after this request, no line has anything pending.
            // Example: pending 2 and 3, with 2 and 3 requested, makes this final.
            var isFinal = inv.Lines.All(l => l.PendingQty - lines.Where(x => x.L.LineKey == l.LineKey).Sum(x => x.Qty) <= Eps);
            // A date-only request gets the current time of day added, while a request carrying its
            // own time keeps that time. Without a date, `now` is used.
            var doDate = req.DoDate.HasValue
                ? req.DoDate.Value.Date.Add(now.TimeOfDay) : now;
            if (req.DoDate.HasValue && req.DoDate.Value.TimeOfDay != TimeSpan.Zero) doDate = req.DoDate.Value;

            // Number: one counter, then formatted per branch. The unique key guards a race
            // between two clients.
            var fmtOut = await LoadNumberFormatAsync(cs);
            var shipTo = string.IsNullOrWhiteSpace(req.ShipTo) ? inv.CusAddress : req.ShipTo.Trim();
            // History always begins with a Pending "Created" event. A different starting status
            // adds a second event with the same timestamp.
            var events = new List<DeliveryStatusEvent> { new() { Status = "Pending", At = now, By = user ?? "", Note = "Created" } };
            if (status != "Pending") events.Add(new() { Status = status, At = now, By = user ?? "", });
            var md = Newtonsoft.Json.JsonConvert.SerializeObject(new { History = events, IsFinal = isFinal });
            var totalQty = Math.Round(lines.Sum(x => x.Qty), 4);
            // The amount is quantity times rate, rounded to 2 places here and again per line
            // below.
            var totalAmt = Math.Round(lines.Sum(x => x.Qty * x.L.Rate), 2);

            // Up to six numbers are tried. Each attempt consumes a counter value, even when that
            // number is skipped as taken.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                var seq = await TakeNumberAsync(branch, cs);
                // Zero means neither the branch row nor the base counter row exists.
                if (seq <= 0) return DeliveryResult<DeliveryOrder>.Fail("There is no delivery order counter: the `invoiceno` table has no row for this branch.");
                var doNo = FormatNumber(fmtOut, seq, branch);
                // A number already in use, for example from a counter reset, is skipped before any
                // write.
                if (await NumberTakenAsync(doNo, branch, seq, cs)) continue;
                var p = new Dictionary<string, object>
                {
                    ["@no"] = doNo, ["@br"] = branch, ["@series"] = NumberCode, ["@fy"] = "", ["@seq"] = seq,
                    ["@date"] = doDate, ["@src"] = inv.SourceTable, ["@inv"] = inv.InvoiceNo, ["@invd"] = (object)inv.InvoiceDate?.Date ?? DBNull.Value,
                    ["@cid"] = inv.CusId, ["@cname"] = Cut(inv.CusName, 150), ["@cph"] = Cut(inv.CusPhone, 45),
                    ["@ship"] = Cut(shipTo, 600),
                    ["@veh"] = Cut(req.VehicleNo, 45), ["@drv"] = Cut(req.DriverName, 100), ["@drvp"] = Cut(req.DriverPhone, 45),
                    ["@trn"] = Cut(req.Transporter, 120), ["@lr"] = Cut(req.LrNo, 45), ["@ewb"] = Cut(req.EwayBillNo, 45),
                    ["@rcv"] = Cut(req.ReceiverName, 120), ["@rcvp"] = Cut(req.ReceiverPhone, 45), ["@notes"] = Cut(req.Notes, 600), ["@st"] = status,
                    ["@tq"] = totalQty, ["@ta"] = totalAmt, ["@final"] = isFinal ? 1 : 0,
                    ["@disp"] = status == "Dispatched" || status == "Delivered" ? now : DBNull.Value,
                    ["@delv"] = status == "Delivered" ? now : DBNull.Value,
                    ["@by"] = Cut(user, 80), ["@md"] = md,
                };
                // The header and every line go in one multi-statement batch, and the line
                // parameters are suffixed with the line index to keep them distinct.
                var sb = new StringBuilder();
                sb.Append($"INSERT INTO `{HeaderTable}` (`do_no`,`branch`,`series`,`fy_key`,`seq_no`,`do_date`,`source_table`,`invoice_no`,`invoice_date`,`cus_id`,`cus_name`,`cus_phone`,`ship_to`,`vehicle_no`,`driver_name`,`driver_phone`,`transporter`,`lr_no`,`eway_bill_no`,`receiver_name`,`receiver_phone`,`notes`,`status`,`total_qty`,`total_amount`,`is_final`,`dispatched_at`,`delivered_at`,`user_name`,`moredetails`) ");
                sb.Append("VALUES (@no,@br,@series,@fy,@seq,@date,@src,@inv,@invd,@cid,@cname,@cph,@ship,@veh,@drv,@drvp,@trn,@lr,@ewb,@rcv,@rcvp,@notes,@st,@tq,@ta,@final,@disp,@delv,@by,@md); ");
                var li = 0;
                foreach (var (l, q) in lines)
                {
                    sb.Append($"INSERT INTO `{LineTable}` (`do_no`,`invoice_no`,`line_key`,`sales_row_id`,`item_id`,`item_name`,`unit`,`invoiced_qty`,`qty`,`rate`,`amount`) ");
                    sb.Append($"VALUES (@no,@inv,@lk{li},@rid{li},@iid{li},@inm{li},@unit{li},@iq{li},@q{li},@rate{li},@amt{li}); ");
                    p[$"@lk{li}"] = l.LineKey; p[$"@rid{li}"] = l.RowId; p[$"@iid{li}"] = Cut(l.ItemId, 45); p[$"@inm{li}"] = Cut(l.ItemName, 200);
                    p[$"@unit{li}"] = Cut(l.Unit, 20); p[$"@iq{li}"] = l.InvoicedQty; p[$"@q{li}"] = q; p[$"@rate{li}"] = l.Rate; p[$"@amt{li}"] = Math.Round(q * l.Rate, 2);
                    li++;
                }
                // On a failed write, a number that is now taken points to a race with another
                // client, so the next number is tried. Any other failure ends the attempt.
                if (!await PelbeVanDb.MySQLWorkAsync(sb.ToString(), p, cs: cs))
                {
                    // A race for the number: the unique key refused. Try the next number.
                    if (await NumberTakenAsync(doNo, branch, seq, cs)) continue;
                    return DeliveryResult<DeliveryOrder>.Fail("The delivery order could not be saved.");
                }
                // The order is re-read so the result reflects exactly what was stored.
                var saved = await GetAsync(doNo, cs);
                // Another delivery saved at the same time may have pushed the invoice over its
                // quantities: the newest of them gives way.
                var after = await GetInvoiceAsync(inv.InvoiceNo, inv.SourceTable, cs);
                // The invoice is re-read after saving. Any line delivered beyond its invoiced
                // quantity means two deliveries overlapped.
                if (after != null && after.Lines.Any(l => l.DeliveredQty > l.InvoicedQty + Eps))
                {
                    var mine = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT COALESCE(MAX(`id`), 0) FROM `{HeaderTable}` WHERE `invoice_no` = @inv AND {SameKind("`source_table`", inv.SourceTable)} AND `status` <> 'Cancelled';",
                        new() { ["@inv"] = inv.InvoiceNo }, cs);
                    // Only the delivery with the highest non-cancelled id cancels itself, so of
                    // two concurrent saves the older one stays.
                    if (saved == null || saved.Id >= ZendeRixHelper.ConvertToInt(mine))
                    {
                        // The cancellation goes through SetStatusAsync, so it is recorded in
                        // History with its reason like any other cancellation.
                        await SetStatusAsync(doNo, "Cancelled", user, now, "Over-delivery: another delivery was saved for this invoice at the same time.", "", cs);
                        return DeliveryResult<DeliveryOrder>.Fail("Another delivery for this invoice was saved at the same moment. Reload and try again.");
                    }
                }
                return saved != null ? DeliveryResult<DeliveryOrder>.Success(saved) : DeliveryResult<DeliveryOrder>.Fail("Saved, but could not be read back.");
            }
            // Reached only after all six numbers were found taken.
            return DeliveryResult<DeliveryOrder>.Fail("Could not allocate a delivery order number: the numbers after the counter are already used. Check the Delivery Order counter in Organization Rules.");
        }

        /// <summary>Moves an order forward (or cancels it). The receiver is stored on
        /// the header.</summary>
        public static async Task<string> SetStatusAsync(string doNo, string status, string user, DateTime now, string note = "", string receiverName = "", string cs = "", string receiverPhone = "")
        {
            // The current row is read first. Its status becomes the expected value in the guarded
            // UPDATE.
            var h = await GetAsync(doNo, cs);
            if (h == null) return "Delivery order " + doNo + " was not found.";
            if (!DeliveryStatus.All.Contains(status)) return "Unknown status.";
            // Which moves are allowed is decided by DeliveryStatus.CanMove. The message depends on
            // whether the order is cancelled, delivered, or in another status.
            if (!DeliveryStatus.CanMove(h.Status, status))
                return h.Status == "Cancelled" ? "This delivery order is cancelled."
                    : h.Status == "Delivered" ? "This delivery order is already delivered and cannot be changed."
                    : $"Cannot move from {h.Status} to {status}.";
            if (status == "Cancelled" && string.IsNullOrWhiteSpace(note)) return "Enter a reason for cancelling.";
            // A blank receiver keeps the stored name and phone, so a status change without
            // receiver details does not erase them.
            var rcv = string.IsNullOrWhiteSpace(receiverName) ? h.ReceiverName : receiverName.Trim();
            var rcvp = string.IsNullOrWhiteSpace(receiverPhone) ? h.ReceiverPhone : receiverPhone.Trim();
            if (status == "Delivered" && string.IsNullOrWhiteSpace(rcv)
                && (await LoadSettingsAsync(cs)).RequireReceiverOnDelivered) return "Enter who received the goods.";
            // The new event is appended to the history that was read, and the whole history is
            // rewritten into `moredetails` together with IsFinal.
            h.History.Add(new() { Status = status, At = now, By = user ?? "", Note = note ?? "" });
            var md = Newtonsoft.Json.JsonConvert.SerializeObject(new { h.History, h.IsFinal });
            var p = new Dictionary<string, object>
            {
                ["@no"] = h.DoNo, ["@st"] = status, ["@from"] = h.Status,
                ["@md"] = md, ["@now"] = now,
                ["@rcv"] = Cut(rcv, 120), ["@rcvp"] = Cut(rcvp, 45), ["@why"] = Cut(note, 255),
            };
            // Any status other than Dispatched and Delivered that passed the checks above sets the
            // cancellation columns. Delivered also fills `dispatched_at` if it was never set.
            var extra = status switch
            {
                "Dispatched" => "`dispatched_at` = @now, `receiver_name` = @rcv, `receiver_phone` = @rcvp",
                "Delivered" => "`delivered_at` = @now, `dispatched_at` = COALESCE(`dispatched_at`, @now), `receiver_name` = @rcv, `receiver_phone` = @rcvp",
                _ => "`cancelled_at` = @now, `cancel_reason` = @why",
            };
            // The WHERE is the concurrency check: a row that moved underneath us updates 0 rows
            // rather than overwriting the other person's change.
            var n = await PelbeVanDb.MySQLWorkAffectedRowsAsync($"UPDATE `{HeaderTable}` SET `status` = @st, {extra}, `moredetails` = @md WHERE `do_no` = @no AND `status` = @from;", p, cs);
            // One affected row is success. Zero means the status changed since the read, and any
            // other count is reported as a failure.
            return n == 1 ? "" : n == 0 ? "Someone else changed this delivery order. Reload and try again." : "The status could not be saved.";
        }

        /// <summary>Editable, non-movement header fields. Cancelled orders are read only.</summary>
        public static async Task<string> UpdateDetailsAsync(string doNo, CreateDeliveryOrderRequest d, string cs = "")
        {
            // Delivered orders can still be edited; only cancelled ones are refused.
            var h = await GetAsync(doNo, cs);
            if (h == null) return "Delivery order " + doNo + " was not found.";
            if (h.Status == "Cancelled") return "This delivery order is cancelled.";
            // Every listed field is overwritten from the request after trimming and cutting, so a
            // field left empty in the request is cleared on the row.
            if (!await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `delivery_order` SET `ship_to`=@ship,`vehicle_no`=@veh,`driver_name`=@drv,`driver_phone`=@drvp,`transporter`=@trn,`lr_no`=@lr,`eway_bill_no`=@ewb,`receiver_name`=@rcv,`receiver_phone`=@rcvp,`notes`=@notes WHERE `do_no`=@no;",
                new Dictionary<string, object>
                {
                    ["@no"] = h.DoNo, ["@ship"] = Cut(d.ShipTo, 600), ["@veh"] = Cut(d.VehicleNo, 45),
                    ["@drv"] = Cut(d.DriverName, 100), ["@drvp"] = Cut(d.DriverPhone, 45), ["@trn"] = Cut(d.Transporter, 120),
                    ["@lr"] = Cut(d.LrNo, 45), ["@ewb"] = Cut(d.EwayBillNo, 45), ["@rcv"] = Cut(d.ReceiverName, 120),
                    ["@rcvp"] = Cut(d.ReceiverPhone, 45), ["@notes"] = Cut(d.Notes, 600),
                }, cs: cs)) return "The delivery order could not be saved.";
            return "";
        }

        // ── Dashboard summary ────────────────────────────────────────────────

        public static async Task<Dictionary<string, double>> SummaryAsync(DateTime from, DateTime to, string cs = "", bool includeSalesOrders = true)
        {
            // All four statuses and Qty start at 0, so the dashboard gets every key even on an
            // empty range.
            var s = new Dictionary<string, double> { ["Pending"] = 0, ["Dispatched"] = 0, ["Delivered"] = 0, ["Cancelled"] = 0, ["Qty"] = 0 };
            if (!await EnsureTablesAsync(cs)) return s;
            // Counts rows per status in the date range (To is inclusive by day). Qty sums
            // `total_qty` over Delivered rows only.
            await foreach (var (st, n, q) in PelbeVanDb.MySQLStreamAsync(
                "SELECT `status`, COUNT(*) AS `n`, SUM(CASE WHEN `status` = 'Delivered' THEN `total_qty` ELSE 0 END) AS `q` "
                + "FROM `delivery_order` WHERE `do_date` >= @f AND `do_date` < @t " + (includeSalesOrders ? "" : "AND `source_table` <> 'orders' ")
                + "GROUP BY `status`;",
                r => (st: r.SafeStr("status"), n: Convert.ToDouble(r["n"]), q: r["q"] is DBNull ? 0 : Convert.ToDouble(r["q"], CultureInfo.InvariantCulture)), cs,
                new() { ["@f"] = from.Date, ["@t"] = to.Date.AddDays(1) }))
            {
                // Each status count replaces its preset 0, and the quantities add up into Qty.
                s[st] = n; s["Qty"] += q;
            }
            return s;
        }

        // ── Plumbing ─────────────────────────────────────────────────────────

        /// <summary>A DATE/DATETIME column value as a DateTime; null for DBNull, invalid or
        /// zero dates.</summary>
        private static DateTime? AsDate(object v)
        {
            // A MySqlDateTime is converted only when valid. Anything else, including DBNull,
            // becomes null.
            var dt = v switch { DateTime d => (DateTime?)d, MySqlDateTime m when m.IsValidDateTime => m.GetDateTime(), _ => null };
            // A year of 1 is treated as missing, so DateTime.MinValue-style values also come back
            // as null.
            return dt.HasValue && dt.Value.Year > 1 ? dt.Value : null;
        }

        /// <summary>
        /// Trims, turns null into an empty string, and cuts to the column width. For example, "
        /// abcdef " with max 3 gives "abc".
        /// </summary>
        private static string Cut(string s, int max)
        {
            s = (s ?? "").Trim();
            return s.Length <= max ? s : s[..max];
        }

        /// <summary>
        /// Up to three decimals with no trailing zeros: 2.5 prints "2.5", 1.23456 prints "1.235"
        /// and 3 prints "3".
        /// </summary>
        public static string Fmt(double q) => q.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// A print-template stem: trimmed, a trailing ".json" stripped, at most 120 characters;
        /// <paramref name="fallback"/> when empty.
        /// </summary>
        internal static string CleanTemplateName(string n, string fallback)
        {
            // A name that is only ".json" is empty after stripping, so the fallback is returned.
            n = (n ?? "").Trim();
            if (n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) n = n[..^5].Trim();
            return n.Length == 0 ? fallback : Cut(n, 120);
        }

        /// <summary>The string value of <paramref name="k"/> in the number-format settings, or
        /// an empty string when it is missing or not a string.</summary>
        private static string StringField(string k, JObject f) => f[k]?.Type == JTokenType.String ? (string)f[k] ?? "" : "";
    }
}

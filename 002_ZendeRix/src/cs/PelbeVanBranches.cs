using System.Collections.Concurrent;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace ZendeRix.cs
{
    /// <summary>
    /// Multi-outlet (multi-branch) support. Each outlet has its own stock location; "SHARE" settings
    /// decide which data is organised per outlet (counter) or shared across outlets (organisation).
    /// Branch-aware columns (branch_id) are added lazily by PelbeVanBranchSchema.
    /// </summary>
    public static class PelbeVanBranches
    {
        // Schema detection is memoised per connection string (schema availability - the `outlet`
        // table - is effectively permanent once the feature has initialised).
        private static readonly ConcurrentDictionary<string, bool> _hasTables = new();

        /// <summary>Id of the single main outlet - stock limited to it is NOT treated as per-outlet (the full picture).</summary>
        public const int MainBranchId = 1;

        /// <summary>Serialises "give each outlet its own location" runs (see <see cref="GiveOutletsOwnLocationsAsync"/>).</summary>
        private static readonly SemaphoreSlim _ownLocationLock = new(1, 1);

        /// <summary>Connection strings the duplicate-location retirement has already run for.</summary>
        private static readonly ConcurrentDictionary<string, bool> _dupesChecked = new();

        /// <summary>
        /// Map reads these columns by position. GetAsync repeats the same list, so change both
        /// together.
        /// </summary>
        private const string SelectSql =
            "SELECT `id`, `code`, `name`, IFNULL(`address`,''), `phone`, `email`, `tax_no`, `main_location_id`, `status`, `created_at`, IFNULL(`moredetails`,'') FROM `outlet` ";

        /// <summary>
        /// Column ordinals follow the SELECT list of SelectSql and GetAsync.
        /// </summary>
        private static PelbeVanBranch Map(MySqlDataReader r)
        {
            var b = new PelbeVanBranch
            {
                Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2), Address = r.GetString(3),
                Phone = r.GetString(4), Email = r.GetString(5), TaxNo = r.GetString(6), MainLocationId = r.GetInt32(7),
                Status = r.GetString(8), CreatedAt = r.IsDBNull(9) ? null : r.GetDateTime(9),
            };
            return b.WithShare(r.GetString(10));
        }

        /// <summary>Reads who shares the core stock registers with this outlet, off legacy moredetails.</summary>
        private static PelbeVanBranch WithShare(this PelbeVanBranch b, string moredetails)
        {
            // With empty moredetails every field except CounterPref keeps the value PelbeVanBranch
            // starts with.
            if (string.IsNullOrWhiteSpace(moredetails))
            {
                b.CounterPref = null;
                return b;
            }
            try
            {
                var o = JObject.Parse(moredetails);
                // A present counterPref key that holds JSON null reads as "" (inherit the
                // default-org series), while an absent key stays null (never pinned). SaveAsync
                // and PinLegacySeriesAsync only auto-pin outlets whose value is null, so keep the
                // two cases distinct.
                b.CounterPref = o["counterPref"] is { } cp ? (string)cp ?? "" : null;
                var cash = (string)o["cashAccount"];
                // A missing or empty cashAccount becomes "0", meaning no ledger of the outlet's
                // own.
                b.CashAccountId = cash is { Length: > 0 } ? cash : "0";
                b.CashAccountFrom = (string)o["cashAccountFrom"] ?? "";
                if (o["offline"] is JObject offline)
                {
                    b.OfflineBilling = ((bool?)offline["enabled"]) ?? false;
                    // A missing, zero or negative block falls back to 50, e.g. 0 -> 50 and 20 ->
                    // 20. No upper limit is applied here; SaveAsync clamps it to 5..1000.
                    b.OfflineBlock = ((int?)offline["block"] ?? 0) is > 0 and var k ? k : 50;
                }
                // Without a share object, all share flags keep their current values.
                if (o["share"] is not JObject s)
                    return b;
                // Each absent flag keeps its current value.
                b.ShareItems = (bool?)s["items"] ?? b.ShareItems;
                b.ShareStock = (bool?)s["stock"] ?? b.ShareStock;
                b.ShareCustomers = (bool?)s["customers"] ?? b.ShareCustomers;
                b.ShareSuppliers = (bool?)s["suppliers"] ?? b.ShareSuppliers;
                b.ShareStaff = (bool?)s["staff"] ?? b.ShareStaff;
            }
            catch { }
            // A parse failure is swallowed. Fields assigned before the exception keep their new
            // values and the rest stay as they were.
            return b;
        }

        /// <summary>
        /// The keys must match the ones WithShare reads back.
        /// </summary>
        private static string ShareJson(PelbeVanBranch b) => JsonConvert.SerializeObject(new Dictionary<string, bool>
        {
            ["items"] = b.ShareItems,
            ["stock"] = b.ShareStock,
            ["customers"] = b.ShareCustomers,
            ["suppliers"] = b.ShareSuppliers,
            ["staff"] = b.ShareStaff,
        });

        /// <summary>True once the `outlet` and `login_outlet` tables exist. Memoised after the first success.</summary>
        public static async Task<bool> HasTablesAsync(string cs = "")
        {
            // The key is the resolved string, so "" and the explicit default connection share one
            // entry.
            var key = PelbeVanDb.ResolveConnectionString(cs);
            // Only a positive result is memoised. A miss is re-queried each call, so tables
            // created later are noticed.
            if (_hasTables.TryGetValue(key, out bool known) && known) return true;
            // "2" means both tables are present; one table alone counts as missing.
            bool has = (await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME IN ('outlet','login_outlet');", cs)) == "2";
            if (has) _hasTables[key] = true;
            return has;
        }

        private static PelbeVanBranch ImplicitMain() => new() { Id = MainBranchId, Code = "MAIN", Name = "Main Outlet" };

        /// <summary>All outlets, main first.</summary>
        public static async Task<List<PelbeVanBranch>> ListAsync(bool includeInactive = true, string cs = "")
        {
            // Before the tables exist, there is exactly one outlet: an in-memory main.
            if (!await HasTablesAsync(cs))
                return new List<PelbeVanBranch> { ImplicitMain() };
            // Ordering by id puts main (id 1) first when ids start at 1.
            return await PelbeVanDb.MySQLSelectTAsync(SelectSql + (includeInactive ? "" : "WHERE `status` = 'active' ") + "ORDER BY `id`;", Map, cs);
        }

        public static async Task<PelbeVanBranch?> GetAsync(int id, string cs = "")
        {
            if (!await HasTablesAsync(cs))
                return id == MainBranchId ? ImplicitMain() : null;
            const string q = "SELECT `id`, `code`, `name`, IFNULL(`address`,''), `phone`, `email`, `tax_no`, `main_location_id`, `status`, `created_at`, IFNULL(`moredetails`,'') FROM `outlet` WHERE `id` = @id;";
            return (await PelbeVanDb.MySQLSelectTAsync(q, Map, cs, new() { ["@id"] = id })).FirstOrDefault();
        }

        /// <summary>
        /// Saves an outlet (create when Id = 0). Naming/association + shared-data settings are enforced here too.
        /// Returns (id, error-or-empty).
        /// </summary>
        public static async Task<(int id, string error)> SaveAsync(PelbeVanBranch b, string cs = "")
        {
            b.Name = (b.Name ?? "").Trim();
            // Codes are stored upper-cased, so the duplicate check and the series lookups use one
            // casing.
            b.Code = (b.Code ?? "").Trim().ToUpperInvariant();
            if (b.Name.Length == 0)
                return (0, "Outlet name is required.");
            if (b.Code.Length > 20)
                return (0, "Outlet code can be at most 20 characters.");
            // Only main may keep an empty code.
            if (b.Id != MainBranchId && b.Code.Length == 0)
                return (0, "Outlet code is required.");
            // The code is the invoice-series number for an outlet with no series of its own and
            // (re)links invoices on an outlet copy's replay - dashes would break the series,
            // letters would defeat the numeric suffix matching. Letters+digits only (the number
            // can be picked straight from the list now).
            if (b.Id != MainBranchId && !System.Text.RegularExpressions.Regex.IsMatch(b.Code, "^[A-Z0-9]+$"))
                return (0, "Outlet code can only have letters and digits.");
            // This is checked before the status is normalised below, so main with any value other
            // than "active" is refused.
            if (b.Id == MainBranchId && b.Status != "active")
                return (0, "The main outlet cannot be disabled.");
            if (b.Id == MainBranchId)
                b.MainLocationId = 0; // main uses the org-level location
            // Any status other than the two known values becomes "active".
            if (b.Status != "active" && b.Status != "inactive")
                b.Status = "active";

            // The schema is ensured before the duplicate query and the writes that depend on it.
            await PelbeVanBranchSchema.EnsureAsync(cs);
            // The @code <> '' test keeps empty codes (allowed only for main) from matching each
            // other.
            string dup = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM `outlet` WHERE `id` <> @id AND (`name` = @name OR (@code <> '' AND `code` = @code));",
                new() { ["@id"] = b.Id, ["@name"] = b.Name, ["@code"] = b.Code }, cs);
            // An empty result (no value returned) is treated as no duplicate.
            if (dup != "0" && dup != "")
                return (0, "Another outlet already uses this name or code.");

            // New def branches get their own stock location of their own (same name as the
            // organisation's default one) instead of sharing the register-selector location.
            if (b.Id != MainBranchId && b.MainLocationId <= 0)
            {
                // The location is created before the outlet row exists. Its outlet_id is set by
                // the link-back update after the save. An outlet named "North" gets "North Stock",
                // the same name GiveOutletsOwnLocationsAsync looks for.
                string nl = await PelbeVanDb.MySQLStringAsync(
                    "INSERT INTO `location` (`location`,`system_id`,`moredetails`,`status`) " +
                    "VALUES ('" + PelbeVanDb.MEs(b.Name + " Stock") + "','','{}',''); SELECT LAST_INSERT_ID();",
                    cs, true);
                if (!int.TryParse(nl, out int nlid) || nlid <= 0)
                    return (0, "Could not create the outlet's stock location.");
                b.MainLocationId = nlid;
            }

            var p = new Dictionary<string, object?>
            {
                ["@id"] = b.Id, ["@code"] = b.Code, ["@name"] = b.Name, ["@address"] = b.Address ?? "",
                ["@phone"] = b.Phone ?? "", ["@email"] = b.Email ?? "", ["@tax"] = b.TaxNo ?? "",
                ["@loc"] = b.MainLocationId, ["@status"] = b.Status,
            };

            // An outlet's own stock register (the location it was just given, or the main stock
            // location of an outlet that already has one) can only belong to one outlet.
            dup = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM `outlet` WHERE `id` <> @id AND (`name` = @name OR (@code <> '' AND `code` = @code));", p, cs);
            if (dup != "0" && dup != "")
                return (0, "Another outlet already uses this name or code.");

            // A new outlet has Id 0, so no outlet is excluded and any existing owner of the
            // location counts.
            if (b.MainLocationId > 0 && await PelbeVanDb.MySQLStringAsync(
                $"SELECT COUNT(*) FROM `outlet` WHERE `id` <> {b.Id} AND `main_location_id` = {b.MainLocationId};", cs) != "0")
                return (0, "That location is already another outlet's stock location.");

            // New def branches ride the counter named after them - a default-1
            // series - while legacy outlets get none and keep billing from
            // Default-org. The series the code names gets a counter row so
            // existing series can be pinned by just picking their number.
            if (b.CounterPref == null && b.Id > 0 && !b.IsMain && b.Code.Length > 0
                && await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM `invoiceno` WHERE `global_pref` = '" + PelbeVanDb.MEs(b.Code) + "';", cs) != "0")
                b.CounterPref = b.Code;

            // From here on CounterPref is never null, so every saved outlet stores a counterPref
            // key. An empty value means the outlet bills from the default-org series.
            b.CounterPref = (b.CounterPref ?? "").Trim();
            // An empty series is allowed and means inherit.
            if (b.CounterPref.Length > 45
                || !System.Text.RegularExpressions.Regex.IsMatch(b.CounterPref, "^[A-Za-z0-9_-]*$"))
                return (0, "The invoice series code can only have letters, digits, - and _ (at most 45).");
            // Examples: 0 -> 50, 3 -> 5, 5000 -> 1000, 200 -> 200.
            b.OfflineBlock = Math.Clamp(b.OfflineBlock <= 0 ? 50 : b.OfflineBlock, 5, 1000);

            // The cash/bank ledger the sale/purchase cash-mode money postings land on (main keeps Cash A/C)
            b.CashAccountId = string.IsNullOrWhiteSpace(b.CashAccountId) || b.Id == MainBranchId
                ? "0" : b.CashAccountId.Trim();
            // The ledger must be an `accounts` row in `Group` 3. An empty result is accepted like
            // "1".
            if (b.CashAccountId != "0" && await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM `accounts` WHERE `id` = @acc AND `Group` = 3;",
                new() { ["@acc"] = b.CashAccountId }, cs) is not ("1" or ""))
                return (0, "The cash account must be a cash or bank ledger (Cash-in-hand / Bank accounts group).");

            // Cash-book "From date": only a freshly picked ledger (or brand-new outlet) starts
            // fresh from now - the stored boundary survives resaving the same ledger.
            var prev = b.Id > 0 ? await GetAsync(b.Id, cs) : null;
            // A new outlet, or a changed ledger, starts its cash book at the database's current
            // time. Re-saving the same ledger keeps its stored boundary. A ledger whose boundary
            // was empty from the start stays empty. With no ledger ("0"), the boundary is cleared.
            if (b.CashAccountId == "0")
                b.CashAccountFrom = "";
            else if (prev == null || prev.CashAccountId != b.CashAccountId || string.IsNullOrEmpty(prev.CashAccountFrom))
                b.CashAccountFrom = prev != null && prev.CashAccountId == b.CashAccountId
                    && string.IsNullOrEmpty(prev.CashAccountFrom)
                    ? "" // an account set from the start has no earlier history to hide
                    : await PelbeVanDb.MySQLStringAsync("SELECT DATE_FORMAT(NOW(), '%Y-%m-%d %H:%i:%s');", cs) ?? "";
            else
                b.CashAccountFrom = prev.CashAccountFrom; // untouched ledger

            // Offline selling mints replay numbers out of the series block - a second
            // series the offline register also numbers from would collide, and one without
            // its own series points back at Default-org (now core again) and has no block
            // to reserve. Both refused while enabling (or re-saving) offline selling.
            if (b.OfflineBilling && await OfflineBlockerAsync(b, cs) is { } why)
                return (0, why);

            // SHARE flags travel in moredetails JSON: share.*, counter pref, offline settings
            p["@more"] = "{\"share\":" + ShareJson(b) + ",\"counterPref\":" + JsonConvert.SerializeObject(b.CounterPref)
                + ",\"offline\":{\"enabled\":" + (b.OfflineBilling ? "true" : "false") + ",\"block\":" + b.OfflineBlock + "}"
                + ",\"cashAccount\":" + JsonConvert.SerializeObject(b.CashAccountId)
                + ",\"cashAccountFrom\":" + JsonConvert.SerializeObject(b.CashAccountFrom ?? "") + "}";
            int id;
            // The update writes only the five keys into moredetails through JSON_SET, so any other
            // keys stored there survive. A NULL or non-object moredetails is replaced by an empty
            // object first.
            if (b.Id > 0)
            {
                // branch saves are field-level by intent; read-merge-write can't lose a stray key
                if (!await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `outlet` SET `code`=@code, `name`=@name, `address`=@address, `phone`=@phone, `email`=@email, " +
                    "`tax_no`=@tax, `main_location_id`=@loc, `status`=@status, " +
                    "`moredetails`=JSON_SET(IF(JSON_TYPE(COALESCE(`moredetails`, JSON_OBJECT()))='OBJECT', COALESCE(`moredetails`, JSON_OBJECT()), JSON_OBJECT()), " +
                    "'$.share', CAST(JSON_EXTRACT(@more, '$.share') AS JSON), '$.counterPref', JSON_UNQUOTE(JSON_EXTRACT(@more, '$.counterPref')), '$.offline', CAST(JSON_EXTRACT(@more, '$.offline') AS JSON), '$.cashAccount', JSON_UNQUOTE(JSON_EXTRACT(@more, '$.cashAccount')), '$.cashAccountFrom', JSON_UNQUOTE(JSON_EXTRACT(@more, '$.cashAccountFrom'))) WHERE `id`=@id;", p, "", cs))
                    return (0, "Could not save the outlet.");
                id = b.Id;
            }
            else
            {
                string r = await PelbeVanDb.MySQLStringAsync(
                    "INSERT INTO `outlet` (`code`,`name`,`address`,`phone`,`email`,`tax_no`,`main_location_id`,`status`,`moredetails`) VALUES (" +
                    $"'{PelbeVanDb.MEs(b.Code)}','{PelbeVanDb.MEs(b.Name)}','{PelbeVanDb.MEs(b.Address ?? "")}','{PelbeVanDb.MEs(b.Phone ?? "")}'," +
                    $"'{PelbeVanDb.MEs(b.Email ?? "")}','{PelbeVanDb.MEs(b.TaxNo ?? "")}',{b.MainLocationId},'{PelbeVanDb.MEs(b.Status)}','{PelbeVanDb.MEs((string)p["@more"]!)}'); SELECT LAST_INSERT_ID();",
                    cs, true);
                if (!int.TryParse(r, out id) || id <= 0)
                    return (0, "Could not save the outlet.");
            }

            // link the chosen location back to this outlet (idempotent)
            if (b.MainLocationId > 0)
                await PelbeVanDb.MySQLWorkAsync($"UPDATE `location` SET `outlet_id` = {id} WHERE `id` = {b.MainLocationId} AND `outlet_id` <> {id};", "", cs);

            // This runs after the insert, so a new outlet's id can be stored on its counter row.
            if (b.CounterPref.Length > 0)
                await EnsureCounterRowAsync(b.CounterPref, id, cs);

            // The def invoice columns appear after the first save (the schema is lazy) -
            // index them in the background so reports on a big outlet don't crawl.
            if (id != MainBranchId)
            {
                // The connection string is resolved before the fire-and-forget task starts, so the
                // index run targets the same database. The caller does not observe failures of
                // that run.
                string forIndex = PelbeVanDb.ResolveConnectionString(cs);
                _ = Task.Run(() => PelbeVanBranchSchema.EnsureBranchIndexesAsync(forIndex));
            }

            // The scope cache is invalidated and then warmed, so the next reads see the saved
            // outlet.
            PelbeVanBranchScope.Invalidate(cs);
            await PelbeVanBranchScope.WarmAsync(cs);
            return (id, "");
        }

        /// <summary>
        /// Guarantees a series' `invoiceno` counter row on a per-outlet def
        /// database so billing and replay can see and number from it.
        /// The new row copies the counter columns of the default-org row.
        /// </summary>
        public static async Task EnsureCounterRowAsync(string code, int branchId, string cs = "")
        {
            if (string.IsNullOrWhiteSpace(code))
                return;
            string esc = PelbeVanDb.MEs(code);
            if (await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM `invoiceno` WHERE `global_pref` = '" + esc + "';", cs) != "0")
                return;
            // Key and audit columns are excluded so the copy gets its own series code and outlet
            // id. An empty list means the table has no copyable columns, or does not exist.
            var cols = await PelbeVanDb.MySQLSelectTAsync("" +
                "SELECT `COLUMN_NAME` FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND `COLUMN_NAME` NOT IN " +
                "('global_pref','outlet_id','created_by','updated_by','created_at','updated_at','sync_rowid') ORDER BY ORDINAL_POSITION;",
                r => r.GetString(0), cs);
            if (cols.Count == 0)
                return;
            string colList = string.Join(",", cols.Select(c => "`" + c + "`"));
            // Copies the counter columns of the default-org row (global_pref ''). If that row is
            // missing, the SELECT yields nothing and no row is inserted.
            await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `invoiceno` (`global_pref`,`outlet_id`,{colList}) SELECT '{esc}',{branchId},{colList} FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1;", "", cs);
        }

        /// <summary>
        /// Outlets created before per-outlet locations share the register-selector location as their
        /// stock location (wherever the default org is - normally main, location 1). Give each of them
        /// its own organisation-level `location` of the same name - reusing an existing same-named one —
        /// and point the outlet at it. Run on startup after the schema is updated; idempotent.
        /// Returns true when it changed anything.
        /// </summary>
        public static async Task<bool> GiveOutletsOwnLocationsAsync(IEnumerable<PelbeVanBranch> outlets, string cs = "")
        {
            // The caller's list only decides whether to run at all. The outlets to fix are re-read
            // from the database under the lock.
            if (!outlets.Any(b => !b.IsMain && b.MainLocationId <= 0))
                return false;

            // Two concurrent callers (db-change watcher + register open)
            // otherwise each create the same missing location.
            await _ownLocationLock.WaitAsync();
            try
            {
                bool changed = false;
                // Re-read under the lock, so a waiter that enters after another caller finished
                // finds no rows left to fix.
                var rows = await PelbeVanDb.MySQLSelectTAsync(
                    $"SELECT `id`, `name` FROM `outlet` WHERE `id` <> {MainBranchId} AND `main_location_id` <= 0;",
                    r => new { Id = r.GetInt32(0), Name = r.GetString(1) }, cs);
                foreach (var row in rows)
                {
                    string want = row.Name + " Stock";
                    // An existing non-disabled "NAME Stock" location already tied to this outlet
                    // is reused (lowest id), so reruns create nothing new.
                    string loc = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT `id` FROM `location` WHERE `outlet_id` = {row.Id} AND `location` = '{PelbeVanDb.MEs(want)}' AND COALESCE(`status`,'') <> 'Disable' ORDER BY `id` LIMIT 1;", cs);
                    if (string.IsNullOrEmpty(loc))
                        loc = await PelbeVanDb.MySQLStringAsync(
                            $"INSERT INTO `location` (`location`,`system_id`,`moredetails`,`status`,`outlet_id`) VALUES ('{PelbeVanDb.MEs(want)}','','{{}}','',{row.Id}); SELECT LAST_INSERT_ID();", cs, true);
                    if (int.TryParse(loc, out int lid) && lid > 0)
                    {
                        // The `main_location_id` <= 0 guard leaves alone an outlet that was
                        // pointed at a location in the meantime.
                        await PelbeVanDb.MySQLWorkAsync($"UPDATE `outlet` SET `main_location_id` = {lid} WHERE `id` = {row.Id} AND `main_location_id` <= 0;", "", cs);
                        changed = true;
                    }
                }
                // Retire duplicate "NAME Stock" locations per outlet that nothing uses yet.
                // Always under the lock so every waiter actually runs it.
                await DisableDuplicateOutletLocationsAsync(cs, force: true);
                // The result reflects only location assignment, not the retirement step.
                return changed;
            }
            finally { _ownLocationLock.Release(); }
        }

        /// <summary>
        /// Retires (status 'Disable') duplicate own-locations: a def outlet's usable location
        /// shares its NAME with the one main_location_id points at, and it holds no stock yet.
        /// Idempotent; runs once per connection string (or whenever GiveOutletsOwnLocationsAsync forces it).
        /// </summary>
        public static async Task DisableDuplicateOutletLocationsAsync(string cs = "", bool force = false)
        {
            string key = PelbeVanDb.ResolveConnectionString(cs);
            if (!force && _dupesChecked.ContainsKey(key))
                return;
            // Candidates are non-disabled locations tied to an outlet that share the name of that
            // outlet's main location but have a different id, and that have no stock_available row
            // (loc_id 'LC_' + id) and no stocktransfer row under either id form.
            string ids = await PelbeVanDb.MySQLStringAsync(
                "SELECT GROUP_CONCAT(l.`id`) FROM `location` l " +
                "JOIN `outlet` b ON b.`id` = l.`outlet_id` AND b.`main_location_id` > 0 AND b.`main_location_id` <> l.`id` " +
                "JOIN `location` m ON m.`id` = b.`main_location_id` AND m.`location` = l.`location` " +
                "WHERE COALESCE(l.`status`,'') <> 'Disable' " +
                "AND NOT EXISTS (SELECT 1 FROM `stock_available` s WHERE s.`loc_id` = CONCAT('LC_', l.`id`)) " +
                "AND NOT EXISTS (SELECT 1 FROM `stocktransfer` t WHERE t.`loc_id` = l.`id` OR t.`loc_id` = CONCAT('LC_', l.`id`));", cs);
            // Only a list of digits and commas is spliced into the IN clause. A NULL GROUP_CONCAT
            // (no candidates) comes back empty and skips the update.
            if (!string.IsNullOrWhiteSpace(ids) && System.Text.RegularExpressions.Regex.IsMatch(ids, "^[0-9,]+$"))
                await PelbeVanDb.MySQLWorkAsync("UPDATE `location` SET `status` = 'Disable' WHERE `id` IN (" + ids + ");", "", cs);
            // The key is marked even when nothing was found, so unforced calls run once per
            // database.
            _dupesChecked[key] = true;
        }

        /// <summary>
        /// Why offline billing can't work for a def outlet, as a message - or null when it can:
        /// the outlet needs an invoice series of its own, shared with no other outlet.
        /// </summary>
        public static async Task<string?> OfflineBlockerAsync(PelbeVanBranch b, string cs = "")
        {
            string pref = (b.CounterPref ?? "").Trim();
            // An empty or blank series always blocks offline billing.
            if (pref.Length == 0)
                return "Offline billing needs an invoice number series of the outlet's own "
                     + "(Invoice numbers: pick or create a series, not \"Inherit\").";
            foreach (var o in await ListAsync(true, cs))
            {
                if (o.Id == b.Id)
                    continue;
                // Matching ignores case and also covers inactive outlets, since the list includes
                // them.
                if (string.Equals((o.CounterPref ?? "").Trim(), pref, StringComparison.OrdinalIgnoreCase))
                    return $"Offline billing needs an invoice series of the outlet's own, but {o.Name} "
                         + $"also numbers from \"{pref}\".";
            }
            return null;
        }

        /// <summary>
        /// def customer routes each belong to one outlet (`RouteListV2` in pelbevan_pref). Empty map when none carry one.
        /// </summary>
        public static async Task<Dictionary<string, int>> RouteOwnersAsync(string cs = "")
        {
            var map = new Dictionary<string, int>();
            string details = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'RoutCustomer' LIMIT 1;", cs) ?? "";
            // Missing or invalid JSON gives an empty map.
            if (!ZendeRixHelper.IsValidJson(details))
                return map;
            try
            {
                if (JObject.Parse(details)["RouteListV2"] is JArray list)
                    foreach (var t in list)
                        if ((int?)t["outlet"] is > 0 and var owner && (string?)t["id"] is { Length: > 0 } rid)
                            map[rid] = owner;
            }
            catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "PelbeVanBranches.RouteOwners"); }
            return map;
        }

        /// <summary>The invoice-number series in use across every outlet, for the counter editor's series picker.</summary>
        public static async Task<List<string>> CounterSeriesAsync(string cs = "")
            => await PelbeVanDb.MySQLSelectTAsync(
                "SELECT DISTINCT `global_pref` FROM `invoiceno` ORDER BY `global_pref`;",
                r => r.IsDBNull(0) ? "" : r.GetString(0), cs);

        /// <summary>
        /// An outlet created before per-outlet series keeps none (it bills off
        /// Default-org) and MUST stay that way - but every branch written so
        /// far got its series set at the first save. For each outlet without a
        /// series pref, pin the series its code names when that series exists
        /// (billing numbers visibly continue there right away), else pin
        /// "inherit". Idempotent; returns true when it pinned anything.
        /// </summary>
        public static async Task<bool> PinLegacySeriesAsync(IEnumerable<PelbeVanBranch> outlets, string cs = "")
        {
            bool changed = false;
            // Only outlets whose key is absent are touched. Each one gets a value (possibly ""),
            // so a rerun finds nothing left and returns false.
            foreach (var b in outlets.Where(o => o.CounterPref == null))
            {
                string pref = "";
                if (!b.IsMain && b.Code.Length > 0
                    && await PelbeVanDb.MySQLStringAsync(
                        "SELECT COUNT(*) FROM `invoiceno` WHERE `global_pref` = '" + PelbeVanDb.MEs(b.Code) + "';", cs) != "0")
                    pref = b.Code;
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `outlet` SET `moredetails` = JSON_SET(IF(JSON_TYPE(COALESCE(`moredetails`, JSON_OBJECT()))='OBJECT', COALESCE(`moredetails`, JSON_OBJECT()), JSON_OBJECT()), '$.counterPref', @p) WHERE `id` = @id;",
                    new Dictionary<string, object?> { ["@p"] = pref, ["@id"] = b.Id }, "", cs);
                // This counts as a change even when "" was pinned.
                changed = true;
            }
            return changed;
        }

        public static async Task<bool> SetStatusAsync(int id, bool active, string cs = "")
        {
            // Main is never deactivated; false is returned without touching the database.
            if (id == MainBranchId && !active)
                return false;
            bool ok = await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `outlet` SET `status`=@s WHERE `id`=@id;", new Dictionary<string, object?> { ["@s"] = active ? "active" : "inactive", ["@id"] = id }, "", cs);
            // The cache is invalidated whether or not the update succeeded.
            PelbeVanBranchScope.Invalidate(cs);
            return ok;
        }

        /// <summary>Returns (all, outlet ids) for a login: empty assignment means full access to every outlet.</summary>
        public static async Task<(bool all, List<int> outletIds)> GetLoginBranchesAsync(int loginId, string cs = "")
        {
            // Before the tables exist, every login has full access.
            if (!await HasTablesAsync(cs))
                return (true, new List<int>());
            const string q = "SELECT `outlet_id` FROM `login_outlet` WHERE `login_id` = @l ORDER BY `outlet_id`;";
            var rows = await PelbeVanDb.MySQLSelectTAsync(q, r => new BoxedInt(r.GetInt32(0)), cs, new() { ["@l"] = loginId });
            // No rows means all outlets, and the list is then empty.
            return (rows.Count == 0, rows.Select(x => x.Value).ToList());
        }

        /// <summary>Carrier for a DB value read inside a select callback.</summary>
        private sealed class BoxedInt(int v) { public int Value { get; } = v; }

        /// <summary>
        /// Every listed outlet is granted full rights.
        /// </summary>
        public static Task<bool> SetLoginBranchesAsync(int loginId, bool all, IEnumerable<int> branchIds, string cs = "")
            => SetLoginOutletRightsAsync(loginId, all, branchIds.Select(i => (i, OutletRight.Full)), cs);

        /// <summary>Replaces a login's outlet assignment (all = no assignment rows; otherwise per outlet, with sub-rights).</summary>
        public static async Task<bool> SetLoginOutletRightsAsync(int loginId, bool all,
            IEnumerable<(int outletId, OutletRight rights)> outlets, string cs = "")
        {
            if (loginId <= 0)
                return false;
            await PelbeVanBranchSchema.EnsureAsync(cs);
            // With all = false, ids of 0 or less are dropped and only the first entry per outlet
            // is kept. An empty result writes no rows, which GetLoginOutletRightsAsync reads as
            // full access, the same as all = true.
            var rows = all
                ? new List<(int outletId, OutletRight rights)>()
                : outlets.Where(o => o.outletId > 0).GroupBy(o => o.outletId).Select(g => g.First()).OrderBy(o => o.outletId).ToList();
            var sb = new System.Text.StringBuilder();
            // The delete and the insert go in one batch, so the new set fully replaces the old
            // one.
            sb.Append($"DELETE FROM `login_outlet` WHERE `login_id` = {loginId};");
            if (rows.Count > 0)
                sb.Append("INSERT INTO `login_outlet` (`login_id`, `outlet_id`, `rights`) VALUES ")
                  .Append(string.Join(",", rows.Select(o => $"({loginId},{o.outletId},'{OutletRights.ToText(o.rights)}')"))).Append(';');
            return await PelbeVanDb.MySQLWorkAsync(sb.ToString(), "", cs);
        }

        /// <summary>Sub-rights per allowed outlet; all = true means unrestricted (full rights).</summary>
        public static async Task<(bool all, Dictionary<int, OutletRight> rights)> GetLoginOutletRightsAsync(int loginId, string cs = "")
        {
            var map = new Dictionary<int, OutletRight>();
            // A non-positive login or missing tables means unrestricted access with an empty map.
            if (loginId <= 0 || !await HasTablesAsync(cs))
                return (true, map);
            // the sub-rights column is added lazily; pre-upgrade rows (= full) otherwise
            bool hasRights = (await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'login_outlet' AND COLUMN_NAME = 'rights';", cs)) == "1";
            // Without the rights column, every row reads as the full set of sub-rights.
            string q = "SELECT `outlet_id`, " + (hasRights ? "`rights`" : "'sell,purchase,transfer,stock,finance'") +
                       " FROM `login_outlet` WHERE `login_id` = @l;";
            var rows = await PelbeVanDb.MySQLSelectTAsync(q,
                r => new { Id = r.GetInt32(0), Rights = r.IsDBNull(1) ? "" : r.GetString(1) }, cs, new() { ["@l"] = loginId });
            foreach (var row in rows)
                map[row.Id] = OutletRights.Parse(row.Rights);
            return (rows.Count == 0, map);
        }

        /// <summary>Outlets a login may see for views/reports - the active, allowed ones.</summary>
        public static async Task<List<PelbeVanBranch>> AllowedForLoginAsync(int loginId, string cs = "", OutletRight need = OutletRight.Operate)
        {
            var active = await ListAsync(false, cs);
            // A login id of 0 or less sees every active outlet.
            if (loginId <= 0)
                return active;
            var (all, rights) = await GetLoginOutletRightsAsync(loginId, cs);
            // Sharing any one bit with need is enough. Inactive outlets are never returned because
            // only active ones are listed.
            return all ? active : active.Where(b => rights.TryGetValue(b.Id, out var r) && (r & need) != 0).ToList();
        }

        /// <summary>
        /// The outlet ids a login may view, or null when the login has full access to every outlet
        /// (the common case: no assignment rows). Inactive assigned outlets stay listed - their data
        /// may need reviewing. Sorted ascending.
        /// </summary>
        public static async Task<List<int>?> ViewableIdsForLoginAsync(int loginId, string cs = "")
        {
            if (loginId <= 0)
                return null;
            var (all, rights) = await GetLoginOutletRightsAsync(loginId, cs);
            // Every assigned outlet is listed, even one whose rights include no bits.
            return all ? null : rights.Keys.OrderBy(i => i).ToList();
        }

        /// <summary>True when the login may use the outlet (an active outlet it has operating rights on).</summary>
        public static async Task<bool> CanUseAsync(int loginId, int branchId, string cs = "")
            => (await AllowedForLoginAsync(loginId, cs)).Any(b => b.Id == branchId);

        /// <summary>The login id of a staff row (via login.staff_id), or 0.</summary>
        public static async Task<int> LoginIdForStaffAsync(string staffId, string cs = "")
        {
            if (string.IsNullOrWhiteSpace(staffId))
                return 0;
            string id = await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `login` WHERE `staff_id` = @s ORDER BY `id` LIMIT 1;", new() { ["@s"] = staffId }, cs);
            // A missing or non-numeric id gives 0. With several logins on one staff row, the
            // lowest id wins.
            return int.TryParse(id, out int v) ? v : 0;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace ZendeRix.cs
{
    /// <summary>
    /// Branch schema helper (multi-outlet). Idempotent, one connection:
    ///   1. CREATE the branch tables (outlet, login_outlet) and the other tables this build
    ///      relies on, in utf8mb4.
    ///   2. Add outlet_id / created_by / updated_by to every table that lacks them (shared
    ///      masters default outlet_id to 0, all others to 1) and keep the audit triggers current.
    /// </summary>
    public static class PelbeVanBranchSchema
    {
        // Audit triggers (created_by / updated_by / outlet_id stamping).
        private const string TriggerPrefix = "pelbevan_a1_";
        // Insert triggers on owned shared masters: they assign outlet_id only when the user
        // owns the entity, distinguishable from TriggerPrefix (a1) by name.
        private const string OwnTriggerPrefix = "pelbevan_a2_";

        /// <summary>
        /// Its parameters are the user id, the active outlet and the owned-entity list, matching
        /// the variables the triggers read.
        /// </summary>
        public const string ContextProc = "pelbevan_audit_ctx2";

        // Set by a central-sync apply; synced rows already carry their outlet_id /
        // created_by / updated_by, so the audit triggers must not re-stamp them.
        private const string SyncGuard = "@pelbevan_sync_apply";

        // Wraps an audit trigger body so it stands down while a central-sync apply
        // holds @pelbevan_sync_apply.
        private static string Guarded(string setStatement)
        {
            return $"IF IFNULL({SyncGuard}, 0) = 0 THEN {setStatement}; END IF";
        }

        /// <summary>
        /// Tables excluded from audit columns and triggers: bookkeeping / sync tables, and
        /// pelbevan_edit_log, the audit's own output.
        /// </summary>
        private static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase)
        {
            "update", "syc", "sycdown", "web_refresh_tokens", "centralsync_repair_plan",
            "pelbevan_edit_log",
        };
        /// <summary>
        /// Tables starting with "sync_" or "_" are excluded as well as the listed names.
        /// </summary>
        private static bool IsExcluded(string t)
            => Excluded.Contains(t) || t.StartsWith("sync_", StringComparison.OrdinalIgnoreCase) || t.StartsWith("_", StringComparison.OrdinalIgnoreCase);

        // Branch bookkeeping tables that must NOT carry outlet_id themselves (they ARE the
        // branch record / grant).
        private static readonly HashSet<string> NoBranchColumn = new(StringComparer.OrdinalIgnoreCase)
        {
            "outlet", "login_outlet",
        };

        /// <summary>
        /// Shared MASTER / setup tables — one row set for the whole company, read and
        /// written by every branch. They get outlet_id too (default 0 = all branches), but
        /// their insert triggers don't stamp the active branch; owned masters
        /// (EntityOfTable) take the active branch only when outlet_id is 0 and the user
        /// owns the entity.
        /// </summary>
        public static readonly HashSet<string> SharedTables = new(StringComparer.OrdinalIgnoreCase)
        {
            "accgroupmain", "accgroups", "accounts", "account_balance",
            "items", "itemvariant", "batches", "brand", "category", "maincat", "subcat", "quntityin",
            "customer", "customergroup", "supplier", "agent", "staff_register", "staff_jobtitle",
            "staff_wage_config", "staff_employee_status", "shift_master", "login", "powers", "powerof",
            "company", "cost_centres", "message_templates", "offers", "loyaltycard", "pelbevan_card",
            "codeadv", "damagestatusadd", "servicestatusadd", "room_type", "transport_vehicle",
            "transport_document", "transport_rate_card", "transport_hire_contract",
            "pelbevan_pref", "sincareports", "moredetails", "web_print_templates"
        };

        public static bool IsShared(string table) => SharedTables.Contains(table);

        /// <summary>Heavy transactional tables to index (outlet_id [+ a date column]) when a
        /// company already has other branches. Date = the date column, or null if there's
        /// none.</summary>
        private static readonly (string Table, string Date)[] IndexedTables = new[]
        {
            ("sales_items", "Date"), ("sales_items_temp", null), ("orders", "Date"), ("estimate", "Date"),
            ("inventory", "Date"), ("goodsreceipt", null), ("lpo", null), ("acctransaction", "date"),
            ("journal", "Date"), ("expence", "Date"), ("stocktransfer", "transferdate"),
            ("opening", "date"), ("daily_closing", null), ("jobcard", null), ("location", null)
        };

        /// <summary>
        /// Keyed by resolved connection string. An entry is set only when every index ALTER in a
        /// pass succeeded.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _indexed = new();

        /// <summary>
        /// Process-wide and keyed by resolved connection string. Set only by a fully successful
        /// pass or a stamp hit.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _ready = new();
        // When the persisted schema stamp last vouched for each database (set on a
        // stamp fast-path hit, cleared after a full pass).
        private static readonly ConcurrentDictionary<string, DateTime> _stampedAt = new();

        /// <summary>
        /// Single entry point: ensure the branch tables exist and the outlet/audit columns
        /// and triggers are in place on every table. Idempotent + quiet.
        /// </summary>
        /// <param name="trustStampFor">
        /// Opt-in schema-stamp fast path for per-request callers. A stamp no older than
        /// this, on the SAME database (same build + schema version + table set),
        /// short-circuits to true without the repair pass. Default null = full repair.
        /// </param>
        public static async Task<bool> EnsureAsync(string cs = "", TimeSpan? trustStampFor = null)
        {
            // Resolving first lets callers passing "" and callers passing the explicit string
            // share one cache entry.
            var conn = PelbeVanDb.ResolveConnectionString(cs);
            // A verified database skips all work unless the caller passes trustStampFor and the
            // in-memory stamp time is older than it. Example: stamped at 10:00 with trustStampFor
            // of 5 minutes, a call at 10:06 falls through and re-reads the stamp. A full pass
            // removes the _stampedAt entry, and after that this entry never ages out.
            if (_ready.TryGetValue(conn, out var ready) && ready
                && (!trustStampFor.HasValue
                    || !_stampedAt.TryGetValue(conn, out var at) || DateTime.UtcNow - at <= trustStampFor.Value))
                return true; // already verified this run — skip the round-trips unless the stamp is stale

            // View-only has no ALTER privilege; every probe+ALTER would fail. Skip repair entirely.
            if (PelbeVanDb.IsViewOnlyMode) return false;

            // Persisted schema stamp (see SchemaStamp): a fresh, matching stamp skips the repair below.
            if (trustStampFor.HasValue
                && await SchemaStamp.CurrentSinceAsync(conn, trustStampFor.Value) is DateTime persisted)
            {
                // Keeps the stamp's own time rather than now, so age is still measured from the
                // last real verification.
                _stampedAt[conn] = persisted;
                _ready[conn] = true;
                return true;
            }

            using var _progress = DbUpdateProgress.Lazy("Updating database…");
            var pass = new PassState();
            // Every Exec call on this async path records denials and transient failures into this
            // pass, including calls passed as delegates to the period-lock, fixed-asset and
            // edit-log helpers. It is cleared in the finally, so the index pass at the end runs
            // with no pass.
            _pass.Value = pass;
            bool allOk = true;
            try
            {
            // Trigger bodies contain @pelbevan_uid and similar names; AllowUserVariables makes
            // MySqlConnector send these as session variables instead of rejecting them as missing
            // parameters.
            await using var c = new MySqlConnection(
                new MySqlConnectionStringBuilder(PelbeVanSettingsHelper.Unpooled(conn)) { AllowUserVariables = true }.ConnectionString);
            await c.OpenAsync();
            // Cap lock waits for the DDL below.
            await using (var lw = new MySqlCommand("SET SESSION lock_wait_timeout = 60;", c)) await lw.ExecuteNonQueryAsync();

            // Every base table that exists right now (the branch tables don't yet, first run).
            var tables = new List<string>();
            // Views are left out, since they cannot take columns or triggers.
            await using (var cmd = new MySqlCommand(
                "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE';", c))
            await using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync()) tables.Add(r.GetString(0));

            // 1. The branch tables and the other tables this build needs (offline sales,
            // route schedule, fixed assets, forex). Existing tables are skipped.
            var haveTable = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase);
            foreach (var ddl in new[] { CreateBranchSql, CreateLoginBranchSql, CreateOfflineBlockSql,
                                        CreateOfflineSaleSql, CreateRouteScheduleSql,
                // The fixed-assets register and its depreciation runs.
                "CREATE TABLE IF NOT EXISTS `pelbevan_fixed_asset` (`id` int NOT NULL AUTO_INCREMENT, `code` varchar(45) NOT NULL DEFAULT '', `name` varchar(150) NOT NULL, `category` varchar(80) NOT NULL DEFAULT '', `asset_acc` varchar(45) NOT NULL DEFAULT '', `accum_acc` varchar(45) NOT NULL DEFAULT '', `dep_acc` varchar(45) NOT NULL DEFAULT '', `purchase_date` date NULL, `use_date` date NULL, `cost` double NOT NULL DEFAULT 0, `salvage` double NOT NULL DEFAULT 0, `method` varchar(3) NOT NULL DEFAULT 'SLM', `rate` double NOT NULL DEFAULT 0, `opening_dep` double NOT NULL DEFAULT 0, `opening_dep_upto` date NULL, `disposed_on` date NULL, `disposal_value` double NOT NULL DEFAULT 0, `disposal_jvno` varchar(45) NOT NULL DEFAULT '', `status` varchar(12) NOT NULL DEFAULT 'active', `notes` varchar(250) NOT NULL DEFAULT '', `acq_mode` varchar(10) NOT NULL DEFAULT 'books', `acq_acc` varchar(45) NOT NULL DEFAULT '', `acq_jvno` varchar(45) NOT NULL DEFAULT '', `acq_doc` varchar(45) NOT NULL DEFAULT '', `acq_items` text NULL, `cost_centre` varchar(45) NOT NULL DEFAULT '', PRIMARY KEY (`id`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
                "CREATE TABLE IF NOT EXISTS `pelbevan_fixed_asset_dep` (`id` int NOT NULL AUTO_INCREMENT, `asset_id` int NOT NULL, `from_date` date NOT NULL, `to_date` date NOT NULL, `amount` double NOT NULL, `jvno` varchar(45) NOT NULL DEFAULT '', `kind` varchar(10) NOT NULL DEFAULT 'run', PRIMARY KEY (`id`), KEY `idx_fad_asset` (`asset_id`, `to_date`), KEY `idx_fad_jvno` (`jvno`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;" }
                .Concat(PelbeVanForex.CreateSql))
            {
                // DDL not of the form CREATE TABLE with a backtick-quoted name yields null and is
                // executed every time.
                var name = CreatedTable(ddl);
                if (name != null && haveTable.Contains(name)) continue;
                if (await Exec(c, ddl))
                {
                    await PelbeVanDb.LogToSyncAsync(ddl, conn);
                    // A failed CREATE leaves the name out of `tables`, so no ALTER or trigger is
                    // attempted on a missing table.
                    if (name != null && haveTable.Add(name)) tables.Add(name);
                }
                else allOk = false;
            }

            // Upgrade from the first branch preview: login_outlet may predate the rights column.
            await using (var cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'login_outlet' AND COLUMN_NAME = 'rights';", c))
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0)
                {
                    // Uses the same default rights string as CreateLoginBranchSql, so upgraded and
                    // freshly created tables agree.
                    var addRights = "ALTER TABLE `login_outlet` ADD COLUMN `rights` varchar(120) NOT NULL DEFAULT 'sell,purchase,transfer,stock,finance' AFTER `outlet_id`;";
                    if (await Exec(c, addRights)) await PelbeVanDb.LogToSyncAsync(addRights, conn);
                    else allOk = false;
                }

            // Outlet 1 must exist because per-branch columns default to 1 and the insert trigger
            // falls back to 1.
            if (!await Exec(c, SeedMainBranchSql)) allOk = false;

            // 2. Audit columns on every table that's missing them.
            var cols = new Dictionary<string, Dictionary<string, (string Type, string Default)>>(StringComparer.OrdinalIgnoreCase);
            await using (var cmd = new MySqlCommand(
                "SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, COLUMN_DEFAULT FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND COLUMN_NAME IN ('outlet_id','created_by','updated_by');", c))
            await using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                {
                    var t = r.GetString(0);
                    if (!cols.TryGetValue(t, out var d)) cols[t] = d = new(StringComparer.OrdinalIgnoreCase);
                    d[r.GetString(1)] = (r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3));
                }

            // 3. The audit trigger family:
            //      - BEFORE INSERT stamps created_by / updated_by from the session context,
            //        and outlet_id on per-branch tables when it is 0.
            //      - BEFORE UPDATE re-stamps updated_by with the current user unless the
            //        statement changed it itself. outlet_id is left untouched on UPDATE.
            var triggers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Audit triggers minted before the sync stand-down guard; their bodies no longer
            // match, so they are dropped and recreated below.
            var unguarded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // `_` is a LIKE wildcard, so the prefixes are escaped with backslashes to match them
            // literally.
            await using (var cmd = new MySqlCommand(
                $"SELECT TRIGGER_NAME, ACTION_STATEMENT FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE() AND (TRIGGER_NAME LIKE '{TriggerPrefix.Replace("_", @"\_")}%' OR TRIGGER_NAME LIKE '{OwnTriggerPrefix.Replace("_", @"\_")}%');", c))
            await using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                {
                    triggers.Add(r.GetString(0));
                    var body = r.IsDBNull(1) ? "" : r.GetString(1);
                    // A NULL ACTION_STATEMENT becomes "" and is treated as unguarded, so that
                    // trigger is rebuilt.
                    if (!body.Contains(SyncGuard, StringComparison.OrdinalIgnoreCase)) unguarded.Add(r.GetString(0));
                }

            // 3a. Context procedure that sets the session variables the trigger bodies read.
            if (!await EnsureContextProcAsync(c, conn)) allOk = false;
            // 3c. Period lock table and its guards.
            if (!await PelbeVanPeriodLock.EnsureAsync(c, Exec)) allOk = false;
            // 3e. Fixed-asset columns.
            if (!await PelbeVanFixedAssets.EnsureColumnsAsync(c, Exec)) allOk = false;

            foreach (var ddl in tables)
            {
                // The loop variable holds a table name, not DDL.
                if (IsExcluded(ddl)) continue;
                // Tables with none of the three columns get an empty map, so all three columns are
                // added.
                cols.TryGetValue(ddl, out var have);
                have ??= new(StringComparer.OrdinalIgnoreCase);
                bool wantBranch = !NoBranchColumn.Contains(ddl);
                bool shared = IsShared(ddl);

                var add = new List<string>();
                if (wantBranch && !have.ContainsKey("outlet_id"))  add.Add($"ADD COLUMN `outlet_id` int NOT NULL DEFAULT {(shared ? 0 : 1)}");
                if (!have.ContainsKey("created_by"))               add.Add("ADD COLUMN `created_by` int NULL");
                if (!have.ContainsKey("updated_by"))               add.Add("ADD COLUMN `updated_by` int NULL");
                if (add.Count > 0)
                {
                    // All missing columns go into one ALTER, so each table is altered at most once
                    // here.
                    var alter = "ALTER TABLE `" + ddl + "` " + string.Join(", ", add) + ";";
                    if (await Exec(c, alter))
                    {
                        await PelbeVanDb.LogToSyncAsync(alter, conn);
                        // Records the new columns with the defaults just added, so the trigger
                        // decisions below see them without querying again.
                        if (wantBranch && !have.ContainsKey("outlet_id"))  have["outlet_id"]  = ("int", shared ? "0" : "1");
                        if (!have.ContainsKey("created_by"))               have["created_by"] = ("int", null);
                        if (!have.ContainsKey("updated_by"))               have["updated_by"] = ("int", null);
                    }
                    else { allOk = false; continue; } // don't write triggers that reference columns that don't exist
                }

                // Columns of any type other than int or bigint are left unstamped, because the
                // triggers assign integer user ids.
                bool stampCreated = IsInt(have, "created_by");
                bool stampUpdated = IsInt(have, "updated_by");
                // Shared masters never stamp outlet_id — a 0 ("all branches") must stay 0.
                bool stampBranch = wantBranch && !shared && IsInt(have, "outlet_id");
                // Owned shared masters (EntityOfTable) take the active branch on insert only
                // when the user owns the entity.
                bool ownable = wantBranch && shared && IsInt(have, "outlet_id") && EntityOfTable.TryGetValue(ddl, out _);
                var triName  = TriggerPrefix    + "bi_" + ddl;  // a1 insert trigger
                var triIns   = (ownable ? OwnTriggerPrefix : TriggerPrefix) + "bi_" + ddl; // a2 = owned (scoped stamp)
                var triUpd   = TriggerPrefix    + "bu_" + ddl;
                // MySQL identifiers are limited to 64 characters. The prefix plus "bi_" or "bu_"
                // takes 15, so table names longer than 49 characters get no triggers.
                if (triIns.Length > 64 || triUpd.Length > 64) continue; // identifier limit; practically unreachable
                var setIns = new List<string>();
                // IFNULL keeps a value the INSERT supplied itself and stamps only when it is NULL.
                if (stampCreated) setIns.Add("NEW.`created_by` = IFNULL(NEW.`created_by`, @pelbevan_uid)");
                if (stampUpdated) setIns.Add("NEW.`updated_by` = IFNULL(NEW.`updated_by`, @pelbevan_uid)");
                // A 0 outlet on a per-branch table means the active branch.
                if (stampBranch)  setIns.Add("NEW.`outlet_id` = IF(NEW.`outlet_id` = 0, IFNULL(@pelbevan_outlet, 1), NEW.`outlet_id`)");
                // Owned shared masters: a 0 outlet takes the active branch only when the user
                // owns the entity; otherwise it stays central.
                if (ownable)
                    setIns.Add("NEW.`outlet_id` = IF(NEW.`outlet_id` = 0 AND FIND_IN_SET('" + EntityOfTable[ddl] + "', IFNULL(@pelbevan_own, '')) > 0, IFNULL(@pelbevan_outlet, 0), NEW.`outlet_id`)");
                // Rebuild an insert trigger minted before the sync guard.
                if (setIns.Count > 0 && unguarded.Contains(triIns))
                {
                    if (await Exec(c, "DROP TRIGGER IF EXISTS `" + triIns + "`;"))
                    { triggers.Remove(triIns); unguarded.Remove(triIns); }
                    else allOk = false;
                }
                // No SET clauses means no insert trigger is created.
                if (setIns.Count > 0 && !triggers.Contains(triIns))
                {
                    // The body is a single IF statement, so no BEGIN…END or delimiter change is
                    // needed.
                    if (await Exec(c, $"CREATE TRIGGER `{triIns}` BEFORE INSERT ON `{ddl}` FOR EACH ROW " + Guarded("SET " + string.Join(", ", setIns))))
                        triggers.Add(triIns);
                    else allOk = false;
                }
                // Cross-family dedup: once an a2 owns this table, an a1 leftover just
                // duplicates the SET and clobbers our scoping.
                if (ownable && triggers.Contains(triIns) && triggers.Contains(triName))
                {
                    // Both a1 and a2 would fire BEFORE INSERT on the same table, so the a1
                    // leftover is dropped only once the a2 trigger is confirmed to exist.
                    if (await Exec(c, "DROP TRIGGER IF EXISTS `" + triName + "`;")) triggers.Remove(triName);
                    else allOk = false;
                }
                if (stampUpdated && unguarded.Contains(triUpd))
                {
                    if (await Exec(c, $"DROP TRIGGER IF EXISTS `{triUpd}`;")) { triggers.Remove(triUpd); unguarded.Remove(triUpd); }
                    else allOk = false;
                }
                if (stampUpdated && !triggers.Contains(triUpd))
                {
                    // `<=>` is the null-safe comparison, so an UPDATE that leaves updated_by as it
                    // was (both NULL counts as equal) gets the current user; a NULL @pelbevan_uid
                    // keeps the old value. Example: OLD 5 with the column untouched and uid 9
                    // stores 9, while an explicit SET of 7 stays 7. A statement that explicitly
                    // writes back the old value is also treated as untouched.
                    if (await Exec(c, $"CREATE TRIGGER `{triUpd}` BEFORE UPDATE ON `{ddl}` FOR EACH ROW " + Guarded("SET NEW.`updated_by` = IF(NEW.`updated_by` <=> OLD.`updated_by`, IFNULL(@pelbevan_uid, OLD.`updated_by`), NEW.`updated_by`)")))
                        triggers.Add(triUpd);
                    else allOk = false;
                }

                // Once the insert trigger turns a 0 outlet into the active branch, per-branch
                // tables default outlet_id to 0.
                if (stampBranch && triggers.Contains(triIns) && have.TryGetValue("outlet_id", out var oidCol) && oidCol.Default != "0")
                {
                    // Runs only after the insert trigger is confirmed. Without the trigger, a
                    // default of 0 would be stored as-is and mean "all branches" on a per-branch
                    // table. The default is compared as the string that information_schema
                    // reports.
                    var alter = "ALTER TABLE `" + ddl + "` ALTER COLUMN `outlet_id` SET DEFAULT 0;";
                    if (await Exec(c, alter)) await PelbeVanDb.LogToSyncAsync(alter, conn);
                    else allOk = false;
                }
            }

            // 3f. The change ledger (pelbevan_edit_log).
            if (!await PelbeVanEditLog.EnsureAsync(c, Exec)) allOk = false;
            }
            catch (Exception e)
            {
                // Any exception marks the pass transient, so the stamp is left unchanged and the
                // next call redoes the repair.
                allOk = false;
                pass.Transient = true;
                MessageBox2.GetService().Debug(e.Message, "PelbeVanBranchSchema");
            }
            finally { _pass.Value = null; }

            // Removing the stamp time means a database verified by a full pass is trusted for the
            // rest of the process whatever trustStampFor says.
            if (allOk) { _ready[conn] = true; _stampedAt.TryRemove(conn, out _); }
            // Stamp only repaired/converged schemas or permanent failures. Transient
            // failures leave the old stamp untouched so the next call retries the work.
            if (allOk || !pass.Transient) await SchemaStamp.SaveAsync(conn);

            // Has this company made more than the "Main Outlet" branch? If so, ensure the
            // outlet_id read indexes on the heavy tables.
            if (allOk
                && await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `outlet` WHERE `id` <> 1;", cs, false) is var others
                && others != "0" && others != "")
                await EnsureBranchIndexesAsync(cs);
            return allOk;
        }

        /// <summary>
        /// The outlet table carries created_by and updated_by but never outlet_id (see
        /// NoBranchColumn).
        /// </summary>
        private const string CreateBranchSql = "CREATE TABLE IF NOT EXISTS `outlet` ( `id` int NOT NULL AUTO_INCREMENT, `code` varchar(20) NOT NULL DEFAULT '', `name` varchar(150) NOT NULL, `address` text NULL, `phone` varchar(50) NOT NULL DEFAULT '', `email` varchar(150) NOT NULL DEFAULT '', `tax_no` varchar(50) NOT NULL DEFAULT '', `main_location_id` int NOT NULL DEFAULT 0, `status` varchar(10) NOT NULL DEFAULT 'active', `moredetails` json NULL, `created_by` int NULL, `updated_by` int NULL, `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, PRIMARY KEY (`id`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
        private const string CreateLoginBranchSql = "CREATE TABLE IF NOT EXISTS `login_outlet` ( `login_id` int NOT NULL, `outlet_id` int NOT NULL, `rights` varchar(120) NOT NULL DEFAULT 'sell,purchase,transfer,stock,finance', `created_by` int NULL, `updated_by` int NULL, `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, PRIMARY KEY (`login_id`, `outlet_id`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";

        private const string CreateOfflineBlockSql = "CREATE TABLE IF NOT EXISTS `offline_block` ( `id` int NOT NULL AUTO_INCREMENT, `device_id` varchar(64) NOT NULL, `global_pref` varchar(45) NOT NULL, `counter` varchar(45) NOT NULL, `from_no` bigint NOT NULL, `to_no` bigint NOT NULL, `last_used` bigint NOT NULL DEFAULT 0, `status` varchar(20) NOT NULL DEFAULT 'open', `outlet_id` int NOT NULL DEFAULT 1, `created_by` int NULL, `updated_by` int NULL, `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, PRIMARY KEY (`id`), KEY `idx_offline_block_device` (`device_id`, `status`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
        private const string CreateOfflineSaleSql = "CREATE TABLE IF NOT EXISTS `offline_sale` ( `client_id` varchar(64) NOT NULL, `device_id` varchar(64) NOT NULL, `block_id` int NOT NULL, `raw_no` bigint NOT NULL, `invoice_no` varchar(60) NOT NULL DEFAULT '', `billed_at` datetime NULL, `status` varchar(20) NOT NULL DEFAULT 'saved', `outlet_id` int NOT NULL DEFAULT 1, `created_by` int NULL, `updated_by` int NULL, `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, PRIMARY KEY (`client_id`), KEY `idx_offline_sale_block` (`block_id`, `raw_no`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
        private const string CreateRouteScheduleSql = "CREATE TABLE IF NOT EXISTS `route_schedule` ( `id` int NOT NULL AUTO_INCREMENT, `sched_date` date NOT NULL, `route_id` varchar(20) NOT NULL DEFAULT '', `van_id` int NOT NULL DEFAULT 0, `status` varchar(20) NOT NULL DEFAULT 'planned', `transfer_no` varchar(45) NOT NULL DEFAULT '', `note` varchar(500) NOT NULL DEFAULT '', `outlet_id` int NOT NULL DEFAULT 1, `created_by` int NULL, `updated_by` int NULL, `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, PRIMARY KEY (`id`), UNIQUE KEY `uk_route_schedule_day` (`sched_date`, `route_id`) ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;";
        private const string SeedMainBranchSql = "INSERT INTO `outlet` (`id`, `code`, `name`) SELECT 1, 'MAIN', 'Main Outlet' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM `outlet` WHERE `id` = 1);";

        /// <summary>
        /// information_schema reports DATA_TYPE as a bare lower-case name such as int or bigint.
        /// </summary>
        private static bool IsInt((string Type, string Default) col)
            => col.Type.Equals("int", StringComparison.OrdinalIgnoreCase) || col.Type.Equals("bigint", StringComparison.OrdinalIgnoreCase);

        private static bool IsInt(Dictionary<string, (string Type, string Default)> have, string col)
            => have.TryGetValue(col, out var t) && IsInt(t);

        /// <summary>
        /// Make sure the context-setter procedure exists (created only when missing) and
        /// drop the cached audit context for this connection after creating it.
        /// </summary>
        private static async Task<bool> EnsureContextProcAsync(MySqlConnection c, string conn)
        {
            await using var cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_NAME = '" + ContextProc + "';", c);
            bool exists = Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
            // An existing procedure is never replaced or compared. A changed body or parameter
            // list only reaches existing databases under a new ContextProc name.
            if (exists)
                return true;
            // Sets the three session variables the trigger bodies read. p_own is the
            // comma-separated entity list tested with FIND_IN_SET, limited to 100 characters.
            bool ok = await Exec(c, "CREATE PROCEDURE `" + ContextProc + "`(IN p_uid INT, IN p_outlet INT, IN p_own VARCHAR(100)) SET @pelbevan_uid = p_uid, @pelbevan_outlet = p_outlet, @pelbevan_own = p_own;");
            // Cleared after every creation attempt, including a failed one.
            PelbeVanAuditContext.Forget(conn);
            return ok;
        }

        private static string CreatedTable(string ddl)
        {
            // Only a backtick-quoted table name is recognised.
            var m = Regex.Match(ddl, @"^\s*CREATE\s+TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?`([^`]+)`", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>"CREATE TRIGGER" / "CREATE PROCEDURE" / null for anything else.</summary>
        private static string RoutineKind(string sql)
            => sql.StartsWith("CREATE TRIGGER", StringComparison.OrdinalIgnoreCase) ? "CREATE TRIGGER"
             : sql.StartsWith("CREATE PROCEDURE", StringComparison.OrdinalIgnoreCase) ? "CREATE PROCEDURE"
             : null;

        private static async Task<bool> Exec(MySqlConnection c, string sql)
        {
            var pass = _pass.Value;
            // Only CREATE TRIGGER and CREATE PROCEDURE are classified. DROP TRIGGER is still
            // attempted after a denial of its kind.
            var kind = RoutineKind(sql);
            // Once trigger/procedure DDL was denied in this pass, skip the rest of that kind.
            if (pass != null && kind != null && pass.Denied.ContainsKey(kind)) return false;
            // Statements guarded by NOT EXISTS are no-op checks; anything else is real schema work.
            bool idempotentNoOp = sql.IndexOf("NOT EXISTS", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!idempotentNoOp) DbUpdateProgress.MarkWork(null, sql);
            try
            {
                await using var cmd = c.CreateCommand();
                cmd.CommandText = sql;
                // MySqlConnector defaults to 30s, which aborts long ALTERs on big tables.
                // No driver timeout.
                cmd.CommandTimeout = 0;
                // Exec never throws. Every failure comes back as false after logging.
                await cmd.ExecuteNonQueryAsync();
                return true;
            }
            catch (Exception ex)
            {
                if (pass != null)
                {
                    // A failure that is not a MySqlException gets code 0, which is neither denied
                    // nor permanent, so it marks the pass transient.
                    var code = ex is MySqlException me ? me.Number : 0;
                    // A denial never marks the pass transient, so a pass that fails only on
                    // privileges still saves the stamp. A denied statement of no routine kind,
                    // such as an ALTER, records nothing here.
                    if (DeniedCodes.Contains(code))
                    {
                        // Out of privileges for trigger/procedure DDL: record it for this
                        // pass so later statements of the same kind are skipped.
                        if (kind != null) pass.Denied[kind] = true;
                    }
                    else if (!PermanentCodes.Contains(code))
                        pass.Transient = true; // retry next run instead of stamping the schema
                }
                MessageBox2.GetService().Debug(ex.Message + "\n" + sql, "PelbeVanBranchSchema");
                return false;
            }
        }

        /// <summary>The pass being executed on this async path, if any (flows into
        /// awaited continuations, so nested callers see the same pass).</summary>
        private static readonly AsyncLocal<PassState> _pass = new();

        /// <summary>One pass's status: transient-failure flag + per-kind denials.</summary>
        private sealed class PassState
        {
            /// <summary>
            /// Written from awaited continuations that may run on other threads.
            /// </summary>
            public volatile bool Transient;
            public readonly ConcurrentDictionary<string, bool> Denied = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>MySQL errors that are the account's missing privileges: 1044/1142 =
        /// database/table privilege, 1227 = SUPER or similar, 1370 = routine privilege,
        /// 1419 = trigger/routine creation with binary logging.</summary>
        private static readonly HashSet<int> DeniedCodes = new() { 1044, 1142, 1227, 1370, 1419 };

        /// <summary>MySQL errors that won't fix themselves by retrying (syntax, unsupported
        /// feature, trigger already exists). They don't mark the pass transient; every
        /// other failure (connection hiccups, lock waits) does.</summary>
        private static readonly HashSet<int> PermanentCodes = new() { 1064, 1235, 1359 };

        /// <summary>Shared masters that take the active branch on insert when the user owns
        /// the named entity (@pelbevan_own).</summary>
        public static readonly Dictionary<string, string> EntityOfTable = new(StringComparer.OrdinalIgnoreCase)
        {
            ["items"] = "items", ["itemvariant"] = "items", ["batches"] = "items",
            ["customer"] = "customers", ["supplier"] = "suppliers", ["staff_register"] = "staff"
        };

        // ---- Schema stamp -------------------------------------------------------------
        //
        // Remembers, in a small local JSON file, that a database passed a verification
        // pass under this build: {build, `update`.`version`, table count, hash of the
        // table names}. A later process calling with trustStampFor reads it back and, if
        // it still matches and is recent enough, skips the repair pass. Any change of
        // version or table set invalidates it.
        private static class SchemaStamp
        {
            private static string FilePath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "outlet-schema.json");
            /// <summary>
            /// The module version id changes with every build, so a new build invalidates every
            /// saved stamp.
            /// </summary>
            private static readonly string Build = typeof(PelbeVanBranchSchema).Assembly.ManifestModule.ModuleVersionId.ToString("N");
            private static readonly object FileGate = new();
            private sealed class Entry { public string Stamp { get; set; } = ""; public DateTime At { get; set; } }

            private static string KeyOf(string conn)
            {
                var b = new MySqlConnectionStringBuilder(conn);
                // Credentials and other options are not part of the key, so any login to the same
                // server, port and database shares one entry.
                return $"{b.Server}|{b.Port}|{b.Database}".ToLowerInvariant();
            }

            /// <summary>{build} | {version} | {table count} | {hash(table set)} — names are
            /// lower-cased so two spellings of one schema produce the same stamp.</summary>
            private static async Task<string> ReadAsync(string conn)
            {
                try
                {
                    await using var c = new MySqlConnection(conn);
                    await c.OpenAsync();
                    // `update`.`version` may be missing — then "", and the table list decides.
                    await using var cmd = new MySqlCommand("SELECT `version` FROM `update` LIMIT 1; SHOW TABLES;", c);
                    await using var r = await cmd.ExecuteReaderAsync();
                    // A missing row or NULL version gives "". If the `update` table is missing,
                    // the exception below returns null.
                    string version = await r.ReadAsync() && !r.IsDBNull(0) ? r.GetValue(0)?.ToString() ?? "" : "";
                    var names = new List<string>();
                    if (await r.NextResultAsync())
                        while (await r.ReadAsync()) names.Add(r.GetString(0).ToLowerInvariant());
                    // A null stamp is never saved and never matches.
                    if (names.Count == 0) return null; // listing failed or brand new DB
                    names.Sort(StringComparer.Ordinal);
                    // The first 12 bytes of the SHA-256 become 24 hex characters.
                    var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", names))), 0, 12);
                    return $"{Build}|{version}|{names.Count}|{hash}";
                }
                catch (Exception e) { MessageBox2.GetService().Debug(e.Message, "PelbeVanBranchSchema.Stamp"); return null; }
            }

            private static Dictionary<string, Entry> Load()
            {
                // An unreadable or corrupt file counts as empty, and the next save rewrites it
                // with only the new entry.
                try { if (System.IO.File.Exists(FilePath)) return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Entry>>(System.IO.File.ReadAllText(FilePath)) ?? new(); }
                catch { }
                return new();
            }

            public static async Task<DateTime?> CurrentSinceAsync(string conn, TimeSpan maxAge)
            {
                if (OperatingSystem.IsBrowser()) return null;
                // The lock covers only the file read. ReadAsync is awaited outside it because
                // await is not allowed inside lock.
                Entry e; lock (FileGate) Load().TryGetValue(KeyOf(conn), out e);
                // Both At and now are UTC, so the age comparison is not affected by local time
                // changes.
                if (e == null || DateTime.UtcNow - e.At > maxAge) return null;
                var now = await ReadAsync(conn);
                return now != null && now == e.Stamp ? e.At : null;
            }

            public static async Task SaveAsync(string conn)
            {
                if (OperatingSystem.IsBrowser()) return;
                var now = await ReadAsync(conn);
                if (now == null) return;
                try
                {
                    lock (FileGate)
                    {
                        var all = Load();
                        all[KeyOf(conn)] = new Entry { Stamp = now, At = DateTime.UtcNow };
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                        // Writing to a temporary file and then moving it over the old one keeps an
                        // interrupted write from leaving a half-written stamp file. FileGate only
                        // orders writers within this process.
                        var tmp = FilePath + ".tmp";
                        System.IO.File.WriteAllText(tmp, Newtonsoft.Json.JsonConvert.SerializeObject(all, Newtonsoft.Json.Formatting.Indented));
                        System.IO.File.Move(tmp, FilePath, true);
                    }
                }
                catch (Exception e) { MessageBox2.GetService().Debug(e.Message, "PelbeVanBranchSchema.Stamp"); }
            }
        }

        // ---- Read-efficiency indexes -------------------------------------------------

        private static readonly SemaphoreSlim _indexGate = new(1, 1);

        /// <summary>
        /// For every heavy table: add `idx_{t}_outlet` on outlet_id, plus the table's date
        /// column when it has one. Once per database per session; cheap no-op when they exist.
        /// </summary>
        public static async Task EnsureBranchIndexesAsync(string cs = "")
        {
            var conn = PelbeVanDb.ResolveConnectionString(cs);
            if (_indexed.ContainsKey(conn)) return;
            await _indexGate.WaitAsync();
            try
            {
                // Checked again after acquiring the gate, because another caller may have finished
                // while this one waited.
                if (_indexed.ContainsKey(conn)) return;
                await using var c = new MySqlConnection(PelbeVanSettingsHelper.Unpooled(conn));
                try
                {
                    await c.OpenAsync();
                    var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Collects table names that already have any idx_…_outlet index. The index
                    // columns are not compared.
                    await using (var cmd = new MySqlCommand(
                        "SELECT DISTINCT TABLE_NAME, INDEX_NAME FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() " +
                        "AND INDEX_NAME LIKE 'idx!_%!_outlet' ESCAPE '!';", c))
                    await using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) existing.Add(r.GetString(0));
                    var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    await using (var cmd = new MySqlCommand(
                        "SELECT CONCAT(TABLE_NAME,'.',COLUMN_NAME) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                        "AND (COLUMN_NAME = 'outlet_id' OR COLUMN_NAME IN ('Date','date','transferdate'));", c))
                    await using (var r = await cmd.ExecuteReaderAsync()) while (await r.ReadAsync()) cols.Add(r.GetString(0));

                    bool all = true;
                    foreach (var (t, dateCol) in IndexedTables)
                    {
                        // Tables without outlet_id are skipped and do not count as failures.
                        if (existing.Contains(t) || !cols.Contains(t + ".outlet_id")) continue;
                        // outlet_id leads; the date column, where present, serves range filters within a branch.
                        var cols2 = (dateCol != null && cols.Contains(t + "." + dateCol)) ? "`outlet_id`, `" + dateCol + "`" : "`outlet_id`";
                        // With no pass active, denials here are not tracked and do not stop later
                        // ALTERs.
                        all &= await Exec(c, $"ALTER TABLE `{t}` ADD INDEX `idx_{t}_outlet` ({cols2});");
                    }
                    // Any failed ALTER leaves the database unmarked, so a later call tries again.
                    if (all) _indexed[conn] = true; // else retry next session
                }
                catch (Exception e) { MessageBox2.GetService().Debug(e.Message, "PelbeVanBranchSchema.Indexes"); }
            }
            finally { _indexGate.Release(); }
        }
    }
}

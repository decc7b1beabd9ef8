using MySqlConnector;

namespace ZendeRix.cs;

/// <summary>
/// The id lanes that let several bases of ONE store write to one exchange server (same outlets)
/// without colliding when they are later merged.
/// </summary>
/// <remarks>
/// <para>
/// A single base numbers its own documents: the invoice book, the payment book, the cash book. With
/// one person at one computer there is no need for anyone else to know any of this.
/// </para>
/// <para>
/// With two bases there is. Each numbers on its own with <c>MAX(id) + 1</c>, so two bases that start
/// working at the same time choose the same number.
/// </para>
/// <para>
/// The lane is the fix: each base writes only to the ids that are congruent to its slot modulo
/// <see cref="Lanes"/>. Base 1 uses 801, 811, 821; base 2 uses 802, 812, 822. They cannot meet, and
/// the next id is the next one in the lane after the greatest id in the table. When they merge, their
/// ids do not collide.
/// </para>
/// <para>
/// Every lane statement is the connection's own (SET SESSION). Only <see cref="ConfigureAsync"/>, when
/// asked for a server-wide lane, sends SET PERSIST to the server the connection points at.
/// </para>
/// </remarks>
public static class PelbeVanBaseLanes
{
    /// <summary>
    /// How many bases one server can take, and the step between the ids of one lane.
    /// </summary>
    public const int Lanes = 10;

    /// <summary>
    /// The cloud hub: lane 0 of <see cref="Lanes"/>, so ids that are 0 mod 10.
    /// </summary>
    public const int HubSlot = 10;

    /// <summary>The table every base finds itself on.</summary>
    public const string Table = "_pelbevan_base";

    /// <summary>
    /// The series code the table names for this session, read from <see cref="_codes"/> with no
    /// database work: "" when none is configured. For the places that cannot be async.
    /// </summary>
    public static string CachedCode(string provider = "")
        => _codes.TryGetValue(PelbeVanDb.ResolveConnectionString(provider), out var code) ? code : "";

    /// <summary>
    /// Only 1–10 ASCII letters or digits, which fits the VARCHAR(10) column.
    /// </summary>
    private static bool IsValidCode(string code)
        => code.Length is >= 1 and <= 10 && code.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// 1 to Lanes inclusive. Lanes itself is the hub slot, whose ids fall in lane 0.
    /// </summary>
    public static bool IsValidSlot(int slot) => slot is >= 1 and <= Lanes;

    /// <summary>
    /// The statement a base runs when its connection opens: every identity it generates afterwards
    /// is in its own lane. Run as a command on the same connection so it survives the pool keeping
    /// connections open for minutes.
    /// </summary>
    public static string SessionSql(int slot)
        => $"SET SESSION auto_increment_increment = {Lanes}, auto_increment_offset = {slot};";

    /// <summary>
    /// The expression that puts an id into its lane, for tables that allocate explicitly instead
    /// of using AUTO_INCREMENT.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The old tables allocate <c>MAX(id) + 1</c>, which is exactly what puts two bases on the same
    /// number. A lane-aware MAX cannot go BACKWARDS either: it is the next id in the lane after the
    /// GREATEST of the table's MAX and the passed floor, so ids from peers that arrived by
    /// replication are respected and this base cannot stomp their number.
    /// </para>
    /// <para>
    /// The caller passes its own localMax as <c>floor</c> and gets a lane-aligned number above it.
    /// </para>
    /// </remarks>
    public static string NextIdExpr(int slot, string table, string column = "id", long floor = 0)
        => $"SELECT (FLOOR(GREATEST(COALESCE(MAX(`{column}`), 0), {floor}) / {Lanes}) + 1) * {Lanes} + {slot % Lanes} FROM `{table}`";

    /// <summary>
    /// This session's slot, or 0 when the database names none. Read once per database and cached;
    /// <see cref="Forget"/> when the answer changes (the Setup screen does).
    /// </summary>
    /// <remarks>
    /// Zero is the normal case: a single base has no table to read and no reason to look.
    /// </remarks>
    public static async Task<int> SlotAsync(string provider = "")
    {
        var cs = PelbeVanDb.ResolveConnectionString(provider);
        // A slot cached by ApplySessionAsync arrives without a code, so a non-zero slot is trusted
        // only once its code is cached as well; otherwise the row is read again to load the code.
        if (_slots.TryGetValue(cs, out var cached) && (cached == 0 || _codes.ContainsKey(cs))) return cached;

        var raw = await PelbeVanDb.MySQLStringAsync($"SELECT `slot` FROM `{Table}` WHERE `id` = 1", provider);
        var slot = int.TryParse(raw, out var parsed) && IsValidSlot(parsed) ? parsed : 0;

        // A zero is cached only when the table is missing. An existing table without a valid slot
        // is read again on every call, so a row written later is picked up without Forget.
        if (slot > 0 || !await TableExistsAsync(provider))
        {
            // A code is read only for a base with a lane.
            var rawCode = slot > 0 ? await PelbeVanDb.MySQLStringAsync($"SELECT `code` FROM `{Table}` WHERE `id` = 1", provider) : "";
            var storedCode = rawCode.Trim();
            // A stored code that fails the format check is cached as "". CachedCode then reports
            // no code, and BaseInfoAsync returns null.
            _codes[cs] = IsValidCode(storedCode) ? storedCode : "";
            _slots[cs] = slot;
        }

        return slot;
    }

    /// <summary>
    /// Lane-aware replacement for a bare <c>SELECT MAX(col) + 1</c>, or that same expression in a
    /// base.
    /// </summary>
    public static async Task<string> NextIdAsync(string table, string column = "id", long floor = 0,
        string provider = "", string where = "")
    {
        var slot = await SlotAsync(provider);
        // With a lane the next id is the next lane id above the greater of MAX and floor. For slot
        // 1 with MAX 815 that is (81 + 1) * 10 + 1 = 821. The hub (slot 10) adds 10 % 10 = 0 and
        // gets 820. Without a lane it is plain MAX + 1, or floor + 1 when floor is higher.
        var sql = slot > 0 ? NextIdExpr(slot, table, column, floor) : $"SELECT GREATEST(COALESCE(MAX(`{column}`), 0), {floor}) + 1 FROM `{table}`";
        // The filter follows FROM, so it limits which rows MAX looks at, not which rows are
        // numbered.
        if (where.Length > 0) sql += " WHERE " + where;
        return await PelbeVanDb.MySQLStringAsync(sql, provider);
    }

    /// <summary>
    /// What this database says about its base, or null when it says nothing (no table, no lane,
    /// or the table has been emptied).
    /// </summary>
    public static async Task<BaseInfo?> BaseInfoAsync(string provider = "")
    {
        var slot = await SlotAsync(provider);
        if (slot == 0) return null;

        // The code was cached by the SlotAsync call just above.
        var code = CachedCode(provider);
        var outletsCsv = await PelbeVanDb.MySQLStringAsync($"SELECT `outlets` FROM `{Table}` WHERE `id` = 1", provider);
        // Non-numeric and non-positive entries are dropped, so a blank or damaged CSV gives an
        // empty list.
        var ids = (outletsCsv ?? "").Split(',').Select(x => int.TryParse(x, out var v) ? v : 0).Where(v => v > 0).ToList();
        var source = await SyncSourceId.LocationAsync();
        // All three must be present. A table written before code and outlets existed yields null,
        // not a partial record.
        if (code.Length == 0 || ids.Count == 0 || source.Length == 0) return null;   // pre-network table

        return new BaseInfo(slot, code, ids, source,
            await PelbeVanDb.MySQLStringAsync($"SELECT `label` FROM `{Table}` WHERE `id` = 1", provider) ?? "",
            LegacySource: await SyncSourceId.GetAsync());
    }

    /// <summary>
    /// The next book number in this base's own lane, or the ordinary statement when there is no
    /// lane: the call sites with one statement for both cases.
    /// </summary>
    public static async Task<string> NextDocNoAsync(Constants.VoucherRefMode mode, string legacySql)
        => await SlotAsync() == 0
            ? await PelbeVanDb.MySQLStringAsync(legacySql)
            : ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(mode, await ZendeRixHelper.GetInvoiceNo(mode, true));

    /// <summary>The next document number as it would be shown, without taking it.</summary>
    public static async Task<string> PreviewDocNoAsync(Constants.VoucherRefMode mode, string legacySql)
        => await SlotAsync() == 0
            ? await PelbeVanDb.MySQLStringAsync(legacySql)
            : ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(mode,
                await ZendeRixHelper.GetInvoiceNo(mode, track: false));

    /// <summary>
    /// Applies the prefix and suffix to a raw number when this database has a lane.
    /// </summary>
    /// <remarks>
    /// Guarded by <see cref="SlotAsync"/> like every entry point: an outlet with no base, or one
    /// without the lane tables at all, shows and stores its ordinary number.
    /// </remarks>
    public static async Task<string> WithBaseCodeAsync(Constants.VoucherRefMode mode, string raw)
        => string.IsNullOrEmpty(raw) || await SlotAsync() == 0
            ? raw
            : ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(mode, raw);

    /// <summary>
    /// Sets a base's lane on one connection: run whenever a connection opens, so the lane applies
    /// to every connection the pool hands out.
    /// </summary>
    public static async Task ApplySessionAsync(MySqlConnection conn, string connectionString, CancellationToken ct = default)
    {
        try
        {
            // Reads on the opening connection itself and never calls SlotAsync. It caches only the
            // slot, never the code.
            if (!_slots.TryGetValue(connectionString, out var slot))
            {
                // Only read the slot, never the rest of SlotAsync.
                var probe = conn.CreateCommand();
                await using (probe)
                {
                    probe.CommandText = $"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{Table}';";
                    slot = 0;
                    if (Convert.ToInt32(await probe.ExecuteScalarAsync(ct)) > 0)
                    {
                        probe.CommandText = $"SELECT `slot` FROM `{Table}` WHERE `id` = 1;";
                        var value = await probe.ExecuteScalarAsync(ct);
                        // A missing row or NULL slot counts as no lane.
                        slot = value is null or DBNull ? 0 : Convert.ToInt32(value);
                        if (!IsValidSlot(slot)) slot = 0;
                    }
                    // Zero is cached here even when the table exists but has no row. SlotAsync
                    // then returns that zero as well until Forget is called.
                    _slots[connectionString] = slot;
                }
            }

            // Without a lane the session keeps the server's own increment and offset.
            if (slot == 0) return;

            var cmd = conn.CreateCommand();
            await using (cmd)
            {
                cmd.CommandText = SessionSql(slot);
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }
        catch (Exception ex)
        {
            // Opening a connection must not fail because of the lane: the base setting can be fixed
            // later. Logged quietly.
            ZendeRix.cs.MessageBox2.GetService().Debug(ex.Message, "PelbeVanBaseLanes");
        }
    }

    /// <summary>
    /// Everything the Setup screen shows: this database's lane, the table the others share, and
    /// whether the server-wide settings are in place.
    /// </summary>
    public static async Task<LaneStatus> CheckAsync(string provider = "")
    {
        // Cleared first so the Setup screen shows what the database holds now.
        Forget(provider);
        var slot = await SlotAsync(provider);
        var label = slot > 0 ? await PelbeVanDb.MySQLStringAsync($"SELECT `label` FROM `{Table}` WHERE `id` = 1", provider) : "";
        // These are the server-wide values, not this session's, so they show whether SET PERSIST
        // or my.ini took effect.
        var inc = ToInt(await PelbeVanDb.MySQLStringAsync("SELECT @@GLOBAL.auto_increment_increment", provider));
        var off = ToInt(await PelbeVanDb.MySQLStringAsync("SELECT @@GLOBAL.auto_increment_offset", provider));

        // The counters this base still lacks: the invoiceno row for its code.
        var low = new List<string>();
        var code = CachedCode(provider);
        if (slot > 0 && code.Length > 0
            && ToInt(await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `invoiceno` WHERE `global_pref` = '{code}'", provider)) == 0)
            low.Add($"the counter row {code} is missing from invoiceno (Save again below to create it)");

        return new LaneStatus(slot, CachedCode(provider), label, inc, off, low);
    }

    /// <summary>
    /// Records this database's slot, code, outlets and label, and gives the code its own counter
    /// row. When asked for a server-wide lane it also tries to set it with SET PERSIST on the target
    /// server, which needs a MySQL admin login.
    /// </summary>
    /// <remarks>
    /// The slot and the code are both fixed on first configuration and then only re-saved
    /// unchanged: a base that had already been counting would otherwise send one document number
    /// twice.
    /// </remarks>
    public static async Task<ConfigureResult> ConfigureAsync(int slot, string code, string label, bool serverWide,
        IReadOnlyCollection<int> outlets, string provider = "")
    {
        // IsValidSlot accepts 1–10, and 10 is the hub.
        if (!IsValidSlot(slot))
            return new ConfigureResult(false, $"Slot must be 1–{Lanes - 1} for a base, or {HubSlot} for the cloud hub.", null);

        // A null collection counts as empty. Duplicates and non-positive ids are dropped, and the
        // rest are sorted, so the stored CSV comes out the same for the same set.
        var outletIds = (outlets ?? []).Where(o => o > 0).Distinct().OrderBy(o => o).ToList();
        if (outletIds.Count == 0 || outletIds.Count > 50)
            return new ConfigureResult(false, "Name the outlet(s) this base works as (1–50 outlet ids).", null);

        // Upper-cased before the check, so "br2" is stored as BR2. The code is placed inside
        // quoted SQL below, so it must pass IsValidCode first.
        code = (code ?? "").Trim().ToUpperInvariant();
        if (!IsValidCode(code))
            return new ConfigureResult(false, "The base code must be 1–10 letters or digits, e.g. BR2.", null);

        // The cloud hub shares its MySQL server with other customers, so it never sets the
        // server-wide lane.
        if (serverWide && slot == HubSlot)
            return new ConfigureResult(false, "The cloud hub shares its MySQL server with other customers: use the session setting only.", null);

        // The cache is dropped so the slot and code checks below compare against the database, not
        // a stale session value.
        Forget(provider);

        var current = await SlotAsync(provider);
        if (current > 0 && current != slot)
            return new ConfigureResult(false, $"This database is already slot {current}. Changing it could make two bases share a lane.", null);

        var existingCode = CachedCode(provider);
        if (current > 0 && existingCode.Length > 0 && existingCode != code)
            return new ConfigureResult(false, $"This database already numbers documents as {existingCode}. Changing the code would mix two series.", null);

        // Create the table, or add the columns an older version of it lacks.
        var labelKey = PelbeVanDb.MEs((label ?? "").Trim());
        // Cut to the column's 100 characters.
        if (labelKey.Length > 100) labelKey = labelKey[..100];
        var ok = await PelbeVanDb.MySQLWork_NONSYNCAsync(
            "CREATE TABLE IF NOT EXISTS `_pelbevan_base` (`id` TINYINT NOT NULL PRIMARY KEY, `slot` TINYINT NOT NULL, "
          + "`code` VARCHAR(10) NOT NULL DEFAULT '', `outlets` VARCHAR(400) NOT NULL DEFAULT '', "
          + "`label` VARCHAR(100) NOT NULL DEFAULT '', `set_at` DATETIME NOT NULL) ENGINE=InnoDB;",
            provider: provider);
        // Each step runs only while the previous one succeeded. The first failure skips the rest
        // and ends in the error below.
        if (ok && ToInt(await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '_pelbevan_base' AND COLUMN_NAME = 'code'", provider)) == 0)
            ok = await PelbeVanDb.MySQLWork_NONSYNCAsync($"ALTER TABLE `{Table}` ADD COLUMN `code` VARCHAR(10) NOT NULL DEFAULT '' AFTER `slot`;", provider: provider);
        if (ok && ToInt(await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '_pelbevan_base' AND COLUMN_NAME = 'outlets'", provider)) == 0)
            ok = await PelbeVanDb.MySQLWork_NONSYNCAsync($"ALTER TABLE `{Table}` ADD COLUMN `outlets` VARCHAR(400) NOT NULL DEFAULT '' AFTER `code`;", provider: provider);
        // The update leaves `slot` and `set_at` out, so the slot written by the first insert is
        // kept. This matches the refusal above to change a slot.
        if (ok) ok = await PelbeVanDb.MySQLWork_NONSYNCAsync(
            $"INSERT INTO `{Table}` (`id`, `slot`, `code`, `outlets`, `label`, `set_at`) VALUES (1, {slot}, '{code}', "
          + $"'{string.Join(",", outletIds)}', '{labelKey}', NOW()) "
          + $"ON DUPLICATE KEY UPDATE `code` = VALUES(`code`), `outlets` = VALUES(`outlets`), `label` = VALUES(`label`);",
            provider: provider);
        if (!ok)
            return new ConfigureResult(false, "Could not record the slot in this database.", null);

        // Dropped again so CheckAsync below reads the code just written.
        Forget(provider);                                    // the next read must see the new code

        // Give this series its own counter row in invoiceno, copied from the default row, if it
        // has none yet.
        if (ToInt(await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `invoiceno` WHERE `global_pref` = '{code}'", provider)) == 0)
        {
            // Key, generated, auto-increment and timestamp columns are left out, so the copy takes
            // everything else from the default row ('' prefix) under the new code. Without a
            // default row the insert adds nothing.
            var cols = await PelbeVanDb.MySQLStringAsync(
                "SELECT GROUP_CONCAT(CONCAT('`', COLUMN_NAME, '`') ORDER BY ORDINAL_POSITION) FROM information_schema.COLUMNS "
              + "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' "
              + "AND COLUMN_NAME NOT IN ('global_pref','created_at','updated_at') AND EXTRA NOT LIKE '%GENERATED%' "
              + "AND EXTRA NOT LIKE '%auto_increment%'", provider);
            // Empty when invoiceno has no usable columns, in which case no counter row is made.
            if (!string.IsNullOrEmpty(cols))
                await PelbeVanDb.MySQLWork_NONSYNCAsync(
                    $"INSERT INTO `invoiceno` (`global_pref`, {cols}) SELECT '{code}', {cols} FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1;", provider: provider);
        }

        var note = $"Slot {slot} ({code}) set.";
        if (serverWide)
        {
            // Both statements go in one call. A false result is reported as a note and does not
            // undo the slot already recorded.
            note += await PelbeVanDb.MySQLWork_NONSYNCAsync($"SET PERSIST auto_increment_increment = {Lanes}; SET PERSIST auto_increment_offset = {slot};", provider: provider)
                ? " Server-wide lane set (kept across MySQL restarts)."
                : $" The server-wide lane could not be set (needs a MySQL admin login). PelbeVan still uses the lane "
                      + $"for its own writes. To cover other writers, add to my.ini [mysqld]: auto_increment_increment={Lanes} "
                      + $"and auto_increment_offset={slot}, then restart MySQL.";
        }

        // The returned status is re-read after the writes.
        return new ConfigureResult(true, note, await CheckAsync(provider));
    }

    /// <summary>
    /// Drops what this session has learned, so the next read asks the database. The Setup screen
    /// calls it after writing, because a reconfigured lane must take effect on the connections
    /// already in the pool, which keep whatever setting they were opened with until they are
    /// recycled.
    /// </summary>
    public static void Forget(string provider = "")
    {
        // Entries are keyed by the resolved connection string, so providers that resolve to the
        // same string share one entry.
        var cs = PelbeVanDb.ResolveConnectionString(provider);
        _slots.TryRemove(cs, out _);
        _codes.TryRemove(cs, out _);
    }

    private static async Task<bool> TableExistsAsync(string provider)
        => ToInt(await PelbeVanDb.MySQLStringAsync(
            "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '_pelbevan_base'", provider)) > 0;

    /// <summary>
    /// Null or non-numeric text reads as 0, so a failed COUNT looks like no rows.
    /// </summary>
    private static int ToInt(string? s) => int.TryParse(s, out var v) ? v : 0;

    /// <summary>
    /// The counter tables that are SHARED between bases.
    /// </summary>
    public static readonly string[] SharedCounters = { "itemuid", "AccNo", "Od", "costcentre", "attendance" };

    /// <summary>
    /// Both caches are keyed by resolved connection string. _slots can hold an entry without a
    /// matching _codes entry.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _slots = new();
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _codes = new();

    /// <summary>
    /// What one base is, exactly as its database says: the slot, the series its numbers are written
    /// against, the outlets those numbers are for, and where those outlets live.
    /// </summary>
    /// <param name="LegacySource">The former sync source id, where this database once recorded it.</param>
    public sealed record BaseInfo(int Slot, string Code, IReadOnlyList<int> Outlets, string Source,
                                  string Label, string LegacySource = "")
    {
        /// <summary>The base as the sync server reads it in a request body.</summary>
        public object Payload() => new
        {
            slot = Slot,
            code = Code,
            outlets = Outlets,
            source = Source,
            label = Label,
            legacySource = LegacySource
        };
    }

    /// <summary>What <see cref="CheckAsync"/> reports for the Setup screen.</summary>
    /// <param name="ServerIncrement">The server's global auto_increment_increment.</param>
    /// <param name="CountersBelowRange">The counter problems found, as messages for the Setup
    /// screen.</param>
    public sealed record LaneStatus(int Slot, string Code, string Label,
        int ServerIncrement, int ServerOffset, IReadOnlyList<string> CountersBelowRange)
    {
        public bool IsMultiBase => Slot > 0;

        /// <summary>
        /// True only when the server's global increment is Lanes and its offset equals this slot.
        /// </summary>
        public bool ServerWide => ServerIncrement == Lanes && ServerOffset == Slot;

        public bool CountersOk => CountersBelowRange.Count == 0;
    }

    /// <param name="Status">Null when nothing was changed.</param>
    public sealed record ConfigureResult(bool Ok, string Message, LaneStatus? Status);
}

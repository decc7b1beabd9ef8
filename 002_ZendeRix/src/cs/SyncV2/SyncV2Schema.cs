using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace ZendeRix.cs.SyncV2;

/// <summary>
/// Schema discovery (read from information_schema over a normal app connection), the
/// trigger DDL that captures local changes, and the local outbox objects.
/// </summary>

internal sealed class V2Column
{
    public string Name = "";
    public string DataType = "";    // lower-cased, from information_schema
    public string ColumnType = "";  // full, e.g. decimal(10,4), enum('a','b')
    public string IsNullable = "YES";
    public string? Default;         // null = none (or NULL literal; ambiguous, treat as none)
    public string Extra = "";
    public bool IsGenerated => Extra.Contains("VIRTUAL GENERATED", StringComparison.OrdinalIgnoreCase)
                            || Extra.Contains("STORED GENERATED", StringComparison.OrdinalIgnoreCase);
}

internal sealed class V2Table
{
    public string Name = "";
    public string Collation = "";
    public List<V2Column> Columns = new();
    public List<string> PrimaryKey = new();                                       // column names, in order
    public SortedDictionary<string, (bool IsUnique, List<string> Cols)> Indexes
        = new(StringComparer.Ordinal);                                            // includes PRIMARY

    /// The identity used to push a row: PK else first unique index. Null = never synced.
    public List<string>? Key;
    /// Columns we cannot carry (binary family).
    public List<V2Column> SkippedBinary = new();
    public string? Unsupported;                                                   // why never synced
    public bool Syncable => Unsupported == null && Key != null;
}

internal static class SyncV2Schema
{
    internal static readonly Regex Ident = new(@"^[A-Za-z0-9_]{1,64}$", RegexOptions.Compiled);

    // What we never capture. Exact names and prefixes both match case-insensitively.
    // sync_ tables are our own and must never be captured.
    static readonly HashSet<string> DenyExact = new(StringComparer.OrdinalIgnoreCase)
    {
        "syc", "sycdown", "print_queue", "sales_items_temp",
        "stock_audit", "stock_audit_line", "centralsync_repair_plan",
        "pelbevan_edit_log", "sincamenus", "pelbevan_notification",
        "pelbevan_notification_source", "pelbevan_notification_state",
    };
    static readonly string[] DenyPrefix = ["sync_", "galnorio_", "_pelbevan_", "_snap_", "_old_"];

    public static bool TableAllowed(string name)
        => Ident.IsMatch(name)
        && !DenyExact.Contains(name)
        && !DenyPrefix.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>Types that ship as text (CAST AS CHAR) rather than as the native value.</summary>
    static readonly HashSet<string> AsText = new(StringComparer.OrdinalIgnoreCase)
    {
        "decimal", "numeric", "bigint", "date", "datetime", "timestamp", "time", "year", "json",
    };

    /// <summary>Byte types: wire has no representation.</summary>
    static readonly HashSet<string> Binary = new(StringComparer.OrdinalIgnoreCase)
    {
        "binary", "varbinary", "tinyblob", "blob", "mediumblob", "longblob", "bit",
        "geometry", "point", "linestring", "polygon", "multipoint", "multilinestring",
        "multipolygon", "geometrycollection",
    };

    /// <summary>
    /// No escaping is done, so a name containing a backtick would break the statement.
    /// </summary>
    public static string Q(string ident) => "`" + ident + "`";

    /// <summary>
    /// These types reach the JSON as strings. A decimal(10,4) holding 1.5 ships as "1.5000" rather
    /// than as a JSON number.
    /// </summary>
    public static string ValueExpr(V2Column c, string prefix)
        => AsText.Contains(c.DataType)
            ? $"CAST({prefix}.{Q(c.Name)} AS CHAR)"
            : $"{prefix}.{Q(c.Name)}";

    /// <summary>
    /// Column names go into single-quoted JSON keys without escaping. ReadAsync marks tables with
    /// names outside Ident unsupported.
    /// </summary>
    public static string JsonObject(IEnumerable<V2Column> cols, string prefix)
        => "JSON_OBJECT(" + string.Join(",",
            cols.Select(c => $"'{c.Name}'," + ValueExpr(c, prefix))) + ")";

    /// <summary>
    /// This requires Key to be non-null, and every key name must still be in Columns; First throws
    /// otherwise.
    /// </summary>
    public static IEnumerable<V2Column> KeyColumns(V2Table t)
        => t.Key!.Select(k => t.Columns.First(c =>
            string.Equals(c.Name, k, StringComparison.OrdinalIgnoreCase)));

    /// Key preference: PRIMARY, else the first unique index in name order. Null = not syncable.
    public static List<string>? PickKey(V2Table t)
    {
        if (t.Indexes.TryGetValue("PRIMARY", out var p))
            return p.Cols;
        // Indexes sort ordinally, so upper-case names come before lower-case ones: "UX_code" wins
        // over "a_code".
        foreach (var (_, idx) in t.Indexes)
        {
            if (idx.IsUnique) return idx.Cols;
        }
        return null;
    }

    /// <summary>One information_schema pass. Column order in the returned table IS the wire
    /// order; it must be identical on every peer (ORDINAL_POSITION is).</summary>
    public static async Task<Dictionary<string, V2Table>> ReadAsync(
        MySqlConnection conn, CancellationToken ct = default)
    {
        var t = new Dictionary<string, V2Table>(StringComparer.OrdinalIgnoreCase);

        using (var cmd = new MySqlCommand(
            @"SELECT TABLE_NAME, COALESCE(TABLE_COLLATION,'') FROM information_schema.TABLES
             WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE'", conn))
        using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                t[r.GetString(0)] = new V2Table { Name = r.GetString(0), Collation = r.GetString(1) };

        using (var cmd = new MySqlCommand(
            @"SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, COLUMN_TYPE, IS_NULLABLE,
                     COLUMN_DEFAULT, EXTRA
              FROM information_schema.COLUMNS
             WHERE TABLE_SCHEMA = DATABASE()
             ORDER BY TABLE_NAME, ORDINAL_POSITION", conn))
        using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
            {
                // Columns of views and other non-base tables are skipped here.
                if (!t.TryGetValue(r.GetString(0), out var tab)) continue;
                tab.Columns.Add(new V2Column
                {
                    Name = r.GetString(1),
                    DataType = r.GetString(2).ToLowerInvariant(),
                    ColumnType = r.GetString(3).ToLowerInvariant(),
                    IsNullable = r.GetString(4),
                    Default = r.IsDBNull(5) ? null : r.GetString(5),
                    Extra = r.IsDBNull(6) ? "" : r.GetString(6),
                });
            }

        using (var cmd = new MySqlCommand(
            @"SELECT TABLE_NAME, INDEX_NAME, NON_UNIQUE, COLUMN_NAME
              FROM information_schema.STATISTICS
             WHERE TABLE_SCHEMA = DATABASE()
             ORDER BY TABLE_NAME, INDEX_NAME, SEQ_IN_INDEX", conn))
        using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
            {
                // An index made only of expressions never gets an entry.
                if (r.IsDBNull(3)) continue; // NULL column_name = functional index; ignore
                if (!t.TryGetValue(r.GetString(0), out var tab)) continue;
                var idx = r.GetString(1);
                // The first row of an index fixes its uniqueness. Convert.ToInt32 accepts whatever
                // integer type the driver returns for NON_UNIQUE.
                if (!tab.Indexes.TryGetValue(idx, out var e))
                    tab.Indexes[idx] = e = (Convert.ToInt32(r.GetValue(2)) == 0, new List<string>());
                e.Cols.Add(r.GetString(3));
            }

        foreach (var tab in t.Values)
        {
            if (tab.Indexes.TryGetValue("PRIMARY", out var pk)) tab.PrimaryKey = pk.Cols;
            tab.Key = PickKey(tab);

            // Key and PrimaryKey are set before this check, so denied tables still carry them.
            if (!TableAllowed(tab.Name)) { tab.Unsupported = "local table"; continue; }
            if (tab.Key == null) { tab.Unsupported = "no primary or unique key"; continue; }
            if (tab.Columns.Any(c => !Ident.IsMatch(c.Name)))
            { tab.Unsupported = "column name outside [A-Za-z0-9_]"; continue; }

            var binaryCols = tab.Columns.Where(c => Binary.Contains(c.DataType)).ToList();
            // This must run before the binary columns are removed below. KeyColumns looks key
            // names up in Columns and would throw if a key column were gone.
            if (binaryCols.Any(c => tab.Key.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
            { tab.Unsupported = "binary key column"; continue; } // wire cannot carry the identity
            // Binary columns are left off the wire, so one that is NOT NULL with no default could
            // not be filled on insert at a peer.
            if (binaryCols.Any(c => c.IsNullable != "YES" && c.Default == null))
            { tab.Unsupported = "binary column that can't be left empty"; continue; }
            // Binary non-key columns are left off the wire and remembered in SkippedBinary.
            foreach (var c in binaryCols) tab.Columns.Remove(c);
            tab.SkippedBinary = binaryCols;
        }
        return t;
    }

    /// <summary>First 6 hex of SHA-256 over the table name and key definition. Keeps trigger
    /// names short and changes when the key changes.</summary>
    public static string TableHash(V2Table t)
    {
        // Only the table name and key column names and types feed the hash. "k1|items|id:int;"
        // hashes to 6 lowercase hex, so a changed key renames all three triggers and reconcile
        // replaces them.
        var sb = new StringBuilder("k1|").Append(t.Name).Append('|');
        foreach (var c in KeyColumns(t)) sb.Append(c.Name).Append(':').Append(c.DataType).Append(';');
        var h = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(h)[..6].ToLowerInvariant();
    }

    public const string TriggerPrefix = "pelbevan_s";

    /// <summary>Trigger name. Identifiers are capped at 64 chars in MySQL; a name that would
    /// exceed that uses a hash of the table name instead.</summary>
    public static string TriggerName(V2Table t, char op, string hash)
    {
        // The prefix, 6 hex, two underscores and op take 19 characters. Table names up to 45
        // characters keep the readable form. Longer names (up to 64) become 39 characters using 20
        // hex of the name.
        var name = $"{TriggerPrefix}{hash}_{op}_{t.Name}";
        if (name.Length <= 64) return name;
        // Pathologically long table name: key on a hash of the name instead.
        var h = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(t.Name)))[..20].ToLowerInvariant();
        return $"{TriggerPrefix}{hash}_{op}_{h}";
    }

    /// <summary>One shared outbox row shape. U = insert or update; D = delete. The row's key
    /// columns ride in <c>pk</c> as a JSON object.</summary>
    private static string OutboxInsert(V2Table t, char op, string prefix)
        => $"INSERT INTO `sync_outbox` (`tbl`,`op`,`pk`) VALUES ('{t.Name}','{op}',{JsonObject(KeyColumns(t), prefix)});";

    /// <summary>The three triggers for one table. The UPDATE trigger emits a DELETE for the old
    /// key only when the key itself changed, then always an upsert for the new key. Nothing is
    /// queued while <c>@pelbevan_sync_apply</c> is set.</summary>
    public static IEnumerable<(string name, string ddl)> TriggersFor(V2Table t)
    {
        var h = TableHash(t);
        // Key-only equality for key-transition detection, as a single <=> conjunction.
        string keyChanged = "NOT (" + string.Join(" AND ",
            KeyColumns(t).Select(c => $"OLD.{Q(c.Name)} <=> NEW.{Q(c.Name)}")) + ")";

        var iTrg = TriggerName(t, 'i', h);
        var uTrg = TriggerName(t, 'u', h);
        var dTrg = TriggerName(t, 'd', h);

        // Any non-NULL value of @pelbevan_sync_apply suppresses capture, including 0 and ''. Only
        // an unset or NULL variable queues rows.
        yield return (iTrg,
            $"CREATE TRIGGER {Q(iTrg)} AFTER INSERT ON {Q(t.Name)} FOR EACH ROW BEGIN " +
            $"IF @pelbevan_sync_apply IS NULL THEN {OutboxInsert(t, 'U', "NEW")} END IF; END");

        // The D for the old key is inserted before the U for the new key, so the delete gets the
        // lower seq.
        yield return (uTrg,
            $"CREATE TRIGGER {Q(uTrg)} AFTER UPDATE ON {Q(t.Name)} FOR EACH ROW BEGIN " +
            $"IF @pelbevan_sync_apply IS NULL THEN " +
            $"IF {keyChanged} THEN {OutboxInsert(t, 'D', "OLD")} END IF; " +
            $"{OutboxInsert(t, 'U', "NEW")} END IF; END");

        yield return (dTrg,
            $"CREATE TRIGGER {Q(dTrg)} AFTER DELETE ON {Q(t.Name)} FOR EACH ROW BEGIN " +
            $"IF @pelbevan_sync_apply IS NULL THEN {OutboxInsert(t, 'D', "OLD")} END IF; END");
    }

    /// <summary>Outcome of a trigger reconcile.</summary>
    public sealed class ReconcileResult
    {
        public List<string> Problems = new();
        public List<string> NewlyCaptured = new();
    }

    /// <summary>Trigger reconcile against the schema: creates missing triggers, drops stale
    /// ones, and reports tables that could not be captured and tables newly captured.</summary>
    public static async Task<ReconcileResult> ReconcileTriggersAsync(
        MySqlConnection conn, Dictionary<string, V2Table> schema, CancellationToken ct = default)
    {
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tablesWithTriggers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = new MySqlCommand(
            @"SELECT TRIGGER_NAME, EVENT_OBJECT_TABLE FROM information_schema.TRIGGERS
             WHERE TRIGGER_SCHEMA = DATABASE() AND TRIGGER_NAME LIKE 'pelbevan\_s%'", conn))
        using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) { existing.Add(r.GetString(0)); tablesWithTriggers.Add(r.GetString(1)); }

        // CREATE and DROP TRIGGER wait for a metadata lock on the table. This bounds that wait to
        // 15 seconds, and then the statement throws. The setting stays on this connection
        // afterwards.
        await Exec(conn, "SET SESSION lock_wait_timeout = 15", ct);

        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new ReconcileResult();
        foreach (var t in schema.Values.OrderBy(x => x.Name, StringComparer.Ordinal))
        {
            // The "local table" text must match the string set in ReadAsync exactly, or denied
            // tables get reported as problems.
            if (!t.Syncable) { if (t.Unsupported != "local table") result.Problems.Add(t.Name + ": " + t.Unsupported); continue; }
            foreach (var (name, ddl) in TriggersFor(t))
            {
                wanted.Add(name);
                // Triggers are matched by name only. The name changes only with the key hash, so
                // editing the trigger body in TriggersFor leaves existing triggers on the old body
                // until they are dropped.
                if (!existing.Contains(name)) await Exec(conn, ddl, ct);
            }
            // A table counts as newly captured only if it had none of our triggers before this
            // run. A table whose key changed still had old triggers, so it is not listed.
            if (!tablesWithTriggers.Contains(t.Name)) result.NewlyCaptured.Add(t.Name);
        }
        // Stale triggers are dropped only after all missing ones are created. For a table whose
        // key changed, old and new triggers both exist in between, and one write can queue two
        // outbox rows.
        foreach (var stale in existing.Where(n => !wanted.Contains(n)))
            await Exec(conn, "DROP TRIGGER IF EXISTS " + Q(stale), ct);
        return result;
    }

    /// <summary>Queue every row of a syncable table as U. Returns rows queued.</summary>
    public static async Task<long> QueueWholeTableAsync(MySqlConnection conn, V2Table t, CancellationToken ct = default)
    {
        var n = t.Name;
        using var cmd = new MySqlCommand(
            $"INSERT INTO `sync_outbox` (`tbl`,`op`,`pk`) SELECT '{n}','U',{JsonObject(KeyColumns(t), Q(n))} FROM {Q(n)}", conn)
            { CommandTimeout = 600 };
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Drop every pelbevan-prefixed trigger (all ours).</summary>
    public static async Task DropAllTriggersAsync(MySqlConnection conn, CancellationToken ct = default)
    {
        var names = new List<string>();
        using (var cmd = new MySqlCommand(
            @"SELECT TRIGGER_NAME FROM information_schema.TRIGGERS
             WHERE TRIGGER_SCHEMA = DATABASE() AND TRIGGER_NAME LIKE 'pelbevan\_s%'", conn))
        using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) names.Add(r.GetString(0));
        // Names outside Ident are left alone, since Q would not quote them safely.
        foreach (var g in names.Where(n => Ident.IsMatch(n)))
            await Exec(conn, "DROP TRIGGER IF EXISTS " + Q(g), ct);
    }

    /// <summary>Cheap fingerprint over the columns and indexes of the current database;
    /// changes whenever either changes. Returns '' when the server returns nothing.</summary>
    public static async Task<string> FingerprintAsync(MySqlConnection conn, CancellationToken ct = default)
    {
        // Sums of CRC32 do not depend on row order. An empty schema gives "0:0/0:0". Changes to
        // nullability, defaults, EXTRA or collation alone do not change it.
        using var cmd = new MySqlCommand(
            @"SELECT CONCAT(
               (SELECT CONCAT(COUNT(*),':',COALESCE(SUM(CRC32(CONCAT_WS('|',TABLE_NAME,COLUMN_NAME,COLUMN_TYPE,ORDINAL_POSITION))),0))
                FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE()),
               '/',
               (SELECT CONCAT(COUNT(*),':',COALESCE(SUM(CRC32(CONCAT_WS('|',TABLE_NAME,INDEX_NAME,NON_UNIQUE,SEQ_IN_INDEX,COLUMN_NAME))),0))
                FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE())
              )",
            conn);
        return Convert.ToString(await cmd.ExecuteScalarAsync(ct)) ?? "";
    }

    /// <summary>Schema descriptor of one table: name, collation, primary key, the other
    /// unique indexes, and every carried column.</summary>
    public static object SchemaPayload(V2Table t) => new
    {
        name = t.Name,
        col = t.Collation,
        pk = t.PrimaryKey,
        indexes = t.Indexes.Where(i => i.Key != "PRIMARY" && i.Value.IsUnique)
                             .Select(i => new { name = i.Key, columns = i.Value.Cols }),
        columns = t.Columns.Select(c => new { name = c.Name, type = c.ColumnType, nullable = c.IsNullable, @default = c.Default, extra = c.Extra })
    };

    /// <summary>Local control objects, idempotent.</summary>
    public static async Task EnsureLocalObjectsAsync(MySqlConnection conn, CancellationToken ct = default)
    {
        await Exec(conn,
            @"CREATE TABLE IF NOT EXISTS `sync_outbox` (
              `seq` BIGINT NOT NULL AUTO_INCREMENT,
              `tbl` VARCHAR(64) NOT NULL,
              `op` CHAR(1) NOT NULL,
              `pk` JSON NULL,
              `created_at` DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
              PRIMARY KEY (`seq`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4", ct);
        // seq has no AUTO_INCREMENT here; it holds the seq of the outbox row that failed.
        await Exec(conn,
            @"CREATE TABLE IF NOT EXISTS `sync_outbox_failed` (
              `seq` BIGINT NOT NULL,
              `tbl` VARCHAR(64) NOT NULL,
              `op` CHAR(1) NOT NULL,
              `pk` JSON NULL,
              `created_at` DATETIME(3) NOT NULL,
              `code` VARCHAR(64) NOT NULL DEFAULT '',
              `detail` TEXT NULL,
              `failed_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
              PRIMARY KEY (`seq`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4", ct);
        await Exec(conn,
            @"CREATE TABLE IF NOT EXISTS `sync_state` (`k` VARCHAR(64) NOT NULL, `v` TEXT NULL, PRIMARY KEY (`k`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4", ct);

        // These tables get a hidden surrogate key when they have no unique key at all,
        // so their rows can be located.
        foreach (var table in new[] { "reorderlevel", "goodsreceipt" })
        {
            // A missing table or a failed ALTER is logged and skipped. Other exceptions propagate.
            try
            {
                // The count includes PRIMARY, so any primary or unique index skips the ALTER.
                using var kc = new MySqlCommand(
                    "SELECT COUNT(*) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @t AND NON_UNIQUE = 0", conn);
                kc.Parameters.AddWithValue("@t", table);
                long keys = Convert.ToInt64(await kc.ExecuteScalarAsync(ct));
                if (keys > 0) continue;

                // INVISIBLE keeps the column out of SELECT * and column-less INSERTs.
                // AUTO_INCREMENT numbers the existing rows.
                await Exec(conn, "ALTER TABLE " + Q(table) + " "
                    + "ADD COLUMN `sync_rowid` BIGINT NOT NULL AUTO_INCREMENT INVISIBLE, "
                    + "ADD PRIMARY KEY (`sync_rowid`)", ct);
            }
            catch (MySqlException ex) { MessageBox2.GetService().Debug("Sync v2: no sync key for " + table + ": " + ex.Message, "SyncV2"); }
        }
    }

    internal static async Task Exec(MySqlConnection conn, string sql, CancellationToken ct = default)
    {
        using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 120 };
        await cmd.ExecuteNonQueryAsync(ct);
    }
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.cs;

/// <summary>
/// The PelbeVan edit log.
/// <para>It is kept <b>inside the database</b>. Triggers on the watched
/// tables record every change with its old and new values, and on some
/// tables every addition as well.</para>
/// <para>The user and the outlet come from the connection variables
/// <c>@pelbevan_uid</c> and <c>@pelbevan_outlet</c>. The database user is recorded
/// too, so a write from outside PelbeVan shows with no user. Nothing is logged
/// while <c>@pelbevan_sync_apply</c> is set.</para>
/// <para>Entries are never updated: a guard trigger rejects every
/// <c>UPDATE</c>. A second guard rejects any <c>DELETE</c> from a session
/// that has set <c>@pelbevan_uid</c>.</para>
/// </summary>
public static class PelbeVanEditLog
{
    /// <summary>
    /// The create statement and the guards spell this name out, so changing it here alone leaves
    /// them on the old name.
    /// </summary>
    public const string Table = "pelbevan_edit_log";
    /// <summary>
    /// Only triggers starting with this prefix are found for dropping. After a rename, triggers
    /// made under the old prefix stay in place.
    /// </summary>
    private const string TriggerPrefix = "pelbevan_el";
    /// <summary>
    /// Part of every trigger's hash. Changing it renames, and so recreates, every log trigger.
    /// </summary>
    private const string ConfigVersion = "2";

    internal const string CreateTableSql =
        "CREATE TABLE IF NOT EXISTS `pelbevan_edit_log` (" +
        "`id` bigint NOT NULL AUTO_INCREMENT, " +
        "`at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, " +
        "`uid` int NULL, " +
        "`outlet_id` int NULL, " +
        "`tbl` varchar(64) NOT NULL, " +
        "`row_id` varchar(64) NOT NULL DEFAULT '', " +
        "`doc` varchar(250) NOT NULL DEFAULT '', " +
        "`doc_date` date NULL, " +
        "`action` char(1) NOT NULL, " +
        "`old_values` json NULL, " +
        "`new_values` json NULL, " +
        "`db_user` varchar(120) NOT NULL DEFAULT '', " +
        "PRIMARY KEY (`id`), " +
        "KEY `idx_el_at` (`at`), " +
        "KEY `idx_el_doc` (`tbl`, `doc`(64)), " +
        "KEY `idx_el_uid` (`uid`, `at`)" +
        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

    /// <summary>
    /// The watched tables: name, a label for people, the expression that
    /// names the document a row belongs to, and the expression for its date.
    /// Columns listed in Ignore and binary columns are never logged.
    /// </summary>
    private static readonly Watched[] Tables =
    [
        new("sales_items",   "Sales bill",      "{R}.`InvoiceNo`",               "{R}.`Date`"),
        new("moredetails",   "Bill details",    "{R}.`RefNo`",                   null),
        new("inventory",     "Purchase",        "{R}.`InvNo`",                   "{R}.`Date`"),
        new("acctransaction","Voucher",         "IF({R}.`entryno` <> '', {R}.`entryno`, {R}.`Reference`)", "{R}.`date`", Inserts: true),
        new("expence",       "Expense",         "{R}.`RefNo`",                   "{R}.`Date`", Inserts: true),
        new("journal",       "Journal",         "{R}.`jvno`",                    "{R}.`Date`", Inserts: true),
        new("stocktransfer", "Stock transfer",  "{R}.`transferid`",              "{R}.`transferdate`"),
        new("accounts",      "Account",         "{R}.`AccountName`",             null,  Inserts: true),
        new("customer",      "Customer",        "{R}.`Name`",                    null,  Inserts: true, Ignore: ["Point"]),
        new("supplier",      "Supplier",        "{R}.`Supplier`",                null,  Inserts: true),
        new("items",         "Item",            "{R}.`Name`",                    null,  Ignore: ["Qty", "Quantityin", "last_updated", "verify", "dated"]),
        new("pelbevan_fixed_asset", "Fixed asset",   "{R}.`name`",                    "{R}.`purchase_date`", Inserts: true),
        new("pelbevan_period_lock", "Period lock",   "'Books locked up to'",          "{R}.`lock_date`",     Inserts: true, Ignore: ["set_at", "set_by"]),

        // The transport module's own records.
        new("transport_vehicle",           "Vehicle",          "{R}.`vehicle_no`", null, Inserts: true),
        new("transport_trip",              "Trip",             "{R}.`trip_no`",    "{R}.`trip_date`",
            Inserts: true, Ignore: ["billed_amount", "stock_moves"]),
        new("transport_owner_settlement",  "Owner settlement", "{R}.`settlement_no`", "{R}.`settle_date`",
            Inserts: true),
        new("transport_hire_contract",     "Hire contract",
            "CONCAT('HC-', LPAD({R}.`id`, 4, '0'), ' ', {R}.`vehicle_no`)",
            "{R}.`valid_from`",
            Inserts: true, Ignore: ["mob_invoice", "demob_invoice"]),
    ];

    private sealed record Watched(string Table, string Label, string Doc, string? Date,
        bool Inserts = false, params string[] Ignore);

    /// <summary>
    /// The label of a watched table, or the table name itself when it is not watched.
    /// </summary>
    public static string LabelOf(string table)
        => Tables.FirstOrDefault(t => t.Table.Equals(table, StringComparison.OrdinalIgnoreCase))?.Label ?? table;

    /// The watched tables with their labels.
    public static IReadOnlyList<(string Key, string Label)> RecordedTables
        => Tables.Select(t => (t.Table, t.Label)).ToList();

    /// <summary>
    /// Columns that are never logged, on any table.
    /// </summary>
    private static readonly HashSet<string> AlwaysIgnore = new(StringComparer.OrdinalIgnoreCase)
    {
        "created_at", "updated_at", "created_by", "updated_by",
    };

    /// <summary>
    /// Column types that are logged as text rather than as their own JSON type.
    /// </summary>
    private static readonly HashSet<string> AsText = new(StringComparer.OrdinalIgnoreCase)
    {
        "decimal", "numeric", "bigint", "date", "datetime", "timestamp", "time", "year",
    };

    private static readonly HashSet<string> Binary = new(StringComparer.OrdinalIgnoreCase)
    {
        "binary", "varbinary", "tinyblob", "blob", "mediumblob", "longblob", "bit", "geometry",
    };

    /// <summary>
    /// Columns an added or deleted row is summarised by, in this order.
    /// </summary>
    private static readonly string[] Headline =
    [
        "Item", "Itemname", "itemname", "Name", "AccountName", "Supplier",
        "Particular", "Particuler", "Expence", "Qty", "quantity", "Price",
        "Amount", "Debit", "Credit", "GTotal", "TotalPrice", "BillStatus",
        "Date", "date", "lock_date",
    ];

    /// <summary>An identifier, quoted.</summary>
    private static string Q(string ident) => "`" + ident + "`";

    /// <summary>
    /// A column's value as the trigger logs it: the types in <see cref="AsText"/>
    /// as text, everything else as it is.
    /// </summary>
    private static string Val(string row, string col, string type)
        => AsText.Contains(type)
            ? $"CAST({row}.{Q(col)} AS CHAR)"
            : $"{row}.{Q(col)}";

    /// <summary>
    /// The <c>INSERT</c> of one log entry: user and outlet from the connection
    /// variables, the document and its date from the table's expressions, and
    /// the database user from <c>USER()</c>.
    /// </summary>
    private static string Insert(Watched w, string pk, string row, char action,
        string oldExpr, string newExpr)
        => $"INSERT INTO `{Table}` " +
           "(`uid`,`outlet_id`,`tbl`,`row_id`,`doc`,`doc_date`,`action`,`old_values`,`new_values`,`db_user`) VALUES (" +
           $"@pelbevan_uid, @pelbevan_outlet, '{w.Table}', CAST({row}.{Q(pk)} AS CHAR), " +
           $"LEFT(IFNULL({w.Doc.Replace("{R}", row)}, ''), 250), {(w.Date == null ? "NULL" : w.Date.Replace("{R}", row))}, '{action}', {oldExpr}, {newExpr}, " +
           "LEFT(IFNULL(USER(), ''), 120));";

    /// <summary>
    /// A trigger's body. A <c>CONTINUE</c> handler swallows any error inside it,
    /// so the row change goes through even when its entry cannot be written,
    /// and nothing is logged while <c>@pelbevan_sync_apply</c> is set.
    /// </summary>
    private static string Body(string inner)
        => "BEGIN " +
           "DECLARE o JSON DEFAULT NULL; DECLARE n JSON DEFAULT NULL; " +
           "DECLARE od JSON DEFAULT NULL; DECLARE nd JSON DEFAULT NULL; " +
           "DECLARE k JSON DEFAULT NULL; DECLARE i INT DEFAULT 0; DECLARE p VARCHAR(400) DEFAULT ''; " +
           "DECLARE CONTINUE HANDLER FOR SQLEXCEPTION BEGIN END; " +
           "IF @pelbevan_sync_apply IS NULL THEN " + inner + " END IF; END";

    /// <summary>
    /// Creates the log table, its guards and the triggers on the watched
    /// tables on a connection the caller has opened, and drops log triggers
    /// that are no longer wanted. Returns false if a step failed.
    /// </summary>
    internal static async Task<bool> EnsureAsync(
        MySqlConnection c,
        Func<MySqlConnection, string, Task<bool>> exec)
    {
        // Only this result and the watched-table triggers feed the return value. The guard
        // statements' results are not checked.
        var ok = await exec(c, CreateTableSql);

        /// The log's own guards: no entry is ever updated, and none is
        /// deleted from a session that has set the user variable.
        await exec(c,
            "CREATE TRIGGER IF NOT EXISTS `pelbevan_el_guard_u` BEFORE UPDATE ON `pelbevan_edit_log` FOR EACH ROW " +
            "SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'The PelbeVan edit log cannot be changed.';");
        // Both guards use IF NOT EXISTS and carry no hash, so editing their text never replaces
        // guards already in a database.
        await exec(c,
            "CREATE TRIGGER IF NOT EXISTS `pelbevan_el_guard_d` BEFORE DELETE ON `pelbevan_edit_log` FOR EACH ROW BEGIN " +
            "IF @pelbevan_uid IS NOT NULL THEN " +
            "SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'The PelbeVan edit log cannot be changed.'; " +
            "END IF; END");

        var existing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var cmd = new MySqlCommand(
            "SELECT TRIGGER_NAME, EVENT_OBJECT_TABLE FROM information_schema.TRIGGERS " +
            $"WHERE TRIGGER_SCHEMA = DATABASE() AND TRIGGER_NAME LIKE '{TriggerPrefix}%' " +
            "AND TRIGGER_NAME NOT LIKE 'pelbevan_el\\_guard%';", c);
        await using (cmd)
        {
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                existing[r.GetString(0)] = r.GetString(1);
        }

        /// The columns of each watched table, in order, and its primary key columns.
        var cols = new Dictionary<string, List<(string Name, string Type)>>(StringComparer.OrdinalIgnoreCase);
        var keys = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var inList = string.Join(",", Tables.Select(t => $"'{t.Table}'"));
        var cmd2 = new MySqlCommand(
            $"SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, COLUMN_KEY FROM information_schema.COLUMNS " +
            $"WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME IN ({inList}) ORDER BY TABLE_NAME, ORDINAL_POSITION;", c);
        await using (cmd2)
        {
            await using var r = await cmd2.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var t = r.GetString(0);
                // Rows arrive in column order, so all[0] is the table's first column and key
                // columns keep their order.
                if (!cols.TryGetValue(t, out var list)) cols[t] = list = [];
                list.Add((r.GetString(1), r.GetString(2)));
                if (r.GetString(3) == "PRI")
                {
                    if (!keys.TryGetValue(t, out var k)) keys[t] = k = [];
                    k.Add(r.GetString(1));
                }
            }
        }

        /// A table with a single-column primary key names its rows by it;
        /// any other table by its first column.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in Tables)
        {
            // A watched table missing from the database gets no triggers, and any old ones are
            // dropped below.
            if (!cols.TryGetValue(w.Table, out var all)) continue;
            // A composite key, or no key at all, falls back to the first column, which then may
            // not tell rows apart in row_id.
            var pk = keys.TryGetValue(w.Table, out var k) && k.Count == 1 ? k[0] : all[0].Name;
            foreach (var (name, sql) in TriggersFor(w, pk, all))
            {
                // MySQL names stop at 64 characters. A name is the prefix (8), the hash (6) and
                // "_u_" (3), 17 in all, so a table name longer than 47 characters gets no
                // triggers.
                if (name.Length > 64) continue;
                wanted.Add(name);
                // A trigger whose name already exists is left alone, because the same name means
                // the same hash and so the same body.
                if (!existing.ContainsKey(name) && !await exec(c, sql))
                    ok = false;
            }
        }
        // Any prefixed trigger not wanted on this run is dropped. This includes the triggers of a
        // table that is no longer listed or no longer exists.
        foreach (var (name, _) in existing)
            if (!wanted.Contains(name) && !await exec(c, $"DROP TRIGGER IF EXISTS {Q(name)};"))
                ok = false;
        return ok;
    }

    /// <summary>
    /// The trigger set for one table. Each name carries a short hash of the
    /// table's configuration and columns, so a change gets new names and the
    /// stale triggers are dropped.
    /// </summary>
    private static IEnumerable<(string Name, string Sql)> TriggersFor(Watched w, string pk,
        List<(string Name, string Type)> cols)
    {
        // Ignore entries match case-insensitively. Binary columns are left out here but still
        // count towards the hash.
        var logged = cols.Where(c => !AlwaysIgnore.Contains(c.Name)
                                     && !w.Ignore.Contains(c.Name, StringComparer.OrdinalIgnoreCase)
                                     && !Binary.Contains(c.Type)).ToList();
        var b = new StringBuilder(ConfigVersion).Append('|')
            .Append(w.Table).Append('|').Append(w.Doc).Append('|').Append(w.Date).Append('|').Append(w.Inserts)
            .Append('|').Append(string.Join(",", w.Ignore)).Append('|');
        foreach (var c in cols) b.Append(c.Name).Append(':').Append(c.Type).Append(';');
        // The first six hex digits of a SHA-256 over the version, the table's settings and every
        // column name and type, ignored and binary columns included. A change to any of these
        // gives new trigger names, so the old triggers are dropped and new ones created.
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(b.ToString())))[..6].ToLowerInvariant();
        // For example, hash "a1b2c3" on journal gives pelbevan_ela1b2c3_u_journal.
        string TName(char op) => $"{TriggerPrefix}{h}_{op}_{w.Table}";
        // The whole row of logged columns, used for additions and deletions. Changes log only the
        // columns that differed.
        string Obj(string row) => "JSON_OBJECT(" + string.Join(",",
            logged.Select(c => $"'{c.Name}'," + Val(row, c.Name, c.Type))) + ")";

        var upd = new StringBuilder("SET o = JSON_OBJECT(), n = JSON_OBJECT(); ");
        foreach (var c in logged)
        {
            var read = $"SET o = JSON_SET(o, '$.\"{c.Name}\"', {Val("OLD", c.Name, c.Type)}), n = JSON_SET(n, '$.\"{c.Name}\"', {Val("NEW", c.Name, c.Type)});";
            if (!c.Type.Equals("json", StringComparison.OrdinalIgnoreCase))
            {
                // <=> is null-safe, so NULL to a value counts as a change and NULL to NULL does
                // not. Only changed columns enter o and n.
                upd.Append($"IF NOT (OLD.{Q(c.Name)} <=> NEW.{Q(c.Name)}) THEN {read} END IF; ");
            }
            else
            {
                /// Two JSON objects are compared key by key, and only the
                /// keys that changed are logged; anything else as one value.
                var a = $"OLD.{Q(c.Name)}"; var z = $"NEW.{Q(c.Name)}";
                // JSON_MERGE_PRESERVE serves only to collect both objects' keys. A key missing on
                // one side extracts as NULL there, so it shows as added or removed. If no key
                // differs, the column is left out.
                upd.Append($"IF NOT ({a} <=> {z}) THEN " +
                    $"IF JSON_TYPE({a}) = 'OBJECT' AND JSON_TYPE({z}) = 'OBJECT' THEN " +
                    $"SET k = JSON_KEYS(JSON_MERGE_PRESERVE({a}, {z})), i = 0, od = JSON_OBJECT(), nd = JSON_OBJECT(); " +
                    $"WHILE i < JSON_LENGTH(k) DO SET p = CONCAT('$.\"', JSON_UNQUOTE(JSON_EXTRACT(k, CONCAT('$[', i, ']'))), '\"'); " +
                    $"IF NOT (JSON_EXTRACT({a}, p) <=> JSON_EXTRACT({z}, p)) THEN " +
                    $"SET od = JSON_SET(od, p, JSON_EXTRACT({a}, p)), nd = JSON_SET(nd, p, JSON_EXTRACT({z}, p)); END IF; " +
                    "SET i = i + 1; END WHILE; " +
                    $"IF JSON_LENGTH(od) > 0 THEN SET o = JSON_SET(o, '$.\"{c.Name}\"', od), n = JSON_SET(n, '$.\"{c.Name}\"', nd); END IF; " +
                    "ELSE " + read + " END IF; END IF; ");
            }
        }
        // An update that alters only ignored or binary columns, or nothing at all, writes no
        // entry.
        upd.Append($"IF JSON_LENGTH(o) > 0 THEN {Insert(w, pk, "NEW", 'U', "o", "n")} END IF;");

        // Every body runs only while @pelbevan_sync_apply is NULL. Any value, even 0 or an empty
        // string, turns logging off for that session.
        var u = TName('u'); var d = TName('d'); var ins = TName('i');
        yield return (u, $"CREATE TRIGGER {Q(u)} AFTER UPDATE ON {Q(w.Table)} FOR EACH ROW {Body(upd.ToString())}");
        // The deleted row's key and document come from OLD. The full row goes in as old values,
        // with new values NULL.
        yield return (d, $"CREATE TRIGGER {Q(d)} AFTER DELETE ON {Q(w.Table)} FOR EACH ROW {Body(Insert(w, pk, "OLD", 'D', Obj("OLD"), "NULL"))}");
        // Additions are logged only for tables marked Inserts. Changes and deletions are logged
        // for every watched table.
        if (w.Inserts)
            yield return (ins, $"CREATE TRIGGER {Q(ins)} AFTER INSERT ON {Q(w.Table)} FOR EACH ROW {Body(Insert(w, pk, "NEW", 'I', "NULL", Obj("NEW")))}");
    }

    /// <summary>
    /// Unknown codes pass through unchanged.
    /// </summary>
    public static string ActionName(string code) => code switch
    {
        "U" => "Changed",
        "D" => "Deleted",
        "I" => "Added",
        _ => code,
    };

    /// <summary>
    /// What the log page asks for. A filter left null or blank is not applied;
    /// the date range always is.
    /// </summary>
    public sealed class Filter
    {
        /// A login's id, 0 for changes made outside PelbeVan, or <c>null</c>
        /// for every change.
        public int? UserId { get; set; }
        public string? Table { get; set; }
        /// U, D or I, or null for all three.
        public string? Action { get; set; }
        /// Matched against the row's own reference.
        public string? Search { get; set; }
        public DateTime From { get; set; } = DateTime.Today.AddDays(-7);
        public DateTime To { get; set; } = DateTime.Today;
        public DateTime? DocOnOrBefore { get; set; }
        public int? OutletId { get; set; }
        /// The most entries read, kept between 1 and 20000.
        public int Limit { get; set; } = 2000;
    }

    /// <summary>A column a change altered, with its previous and new value as text.</summary>
    public sealed class Field
    {
        public string Name { get; set; } = "";
        public string Old { get; set; } = "";
        public string New { get; set; } = "";
    }

    public sealed class Entry
    {
        public long Id { get; set; }
        /// Server time, which the database writes.
        public DateTime At { get; set; }
        public int? UserId { get; set; }
        /// <c>login.Name</c>, which is the person rather than the ID; a row
        /// no login accounts for is a write from outside PelbeVan.
        public string User { get; set; } = "";
        public int? OutletId { get; set; }
        public string Table { get; set; } = "";
        public string What { get; set; } = "";
        /// The row's primary key, as text, so the same link finds the row
        /// whether its key is a number or a voucher number.
        public string RowId { get; set; } = "";
        /// The bill or voucher number, where there is one.
        public string Document { get; set; } = "";
        /// The date the row itself is about, as opposed to when it was changed.
        public DateTime? DocumentDate { get; set; }
        public string Action { get; set; } = "";
        public string DbUser { get; set; } = "";
        public List<Field> Fields { get; set; } = [];
        public string Summary { get; set; } = "";
    }

    public static async Task<List<Entry>> QueryAsync(Filter f, string cs = "")
    {
        // The range is always applied. The time of From is dropped, and To covers its whole day
        // because the upper bound is the midnight after it.
        var where = new List<string>
        {
            $"e.`at` >= '{f.From:yyyy-MM-dd} 00:00:00'",
            $"e.`at` < '{f.To.Date.AddDays(1):yyyy-MM-dd} 00:00:00'",
        };
        // 0 selects entries with no user, which are the writes from outside PelbeVan.
        if (f.UserId is { } uid)
            where.Add(uid == 0 ? "e.`uid` IS NULL" : $"e.`uid` = {uid}");
        if (!string.IsNullOrWhiteSpace(f.Table))
            where.Add($"e.`tbl` = '{PelbeVanDb.MEs(f.Table)}'");
        // Any other action text adds no filter rather than matching nothing.
        if (f.Action is "U" or "D" or "I")
            where.Add($"e.`action` = '{f.Action}'");
        // % and _ are escaped so a search for them matches those characters rather than any text.
        if (!string.IsNullOrWhiteSpace(f.Search))
            where.Add($"e.`doc` LIKE '%{PelbeVanDb.MEs(f.Search.Trim()).Replace("%", "\\%").Replace("_", "\\_")}%'");
        if (f.DocOnOrBefore is { } docTo)
            where.Add($"e.`doc_date` <= '{docTo:yyyy-MM-dd}'");
        if (f.OutletId is { } outlet)
            where.Add($"e.`outlet_id` = {outlet}");
        // Newest first, so the clamped limit keeps the most recent entries. The reader below reads
        // these columns by position, so their order must not change.
        var sql =
            "SELECT e.`id`, DATE_FORMAT(e.`at`, '%Y-%m-%d %H:%i:%s'), e.`uid`, " +
            "IFNULL(NULLIF(l.`Name`, ''), IFNULL(l.`username`, '')), e.`outlet_id`, " +
            "e.`tbl`, e.`row_id`, e.`doc`, DATE_FORMAT(e.`doc_date`, '%Y-%m-%d'), e.`action`, " +
            "IFNULL(CAST(e.`old_values` AS CHAR), ''), IFNULL(CAST(e.`new_values` AS CHAR), ''), " +
            "e.`db_user` " +
            $"FROM `{Table}` e LEFT JOIN `login` l ON l.`id` = e.`uid` " +
            $"WHERE {string.Join(" AND ", where)} " +
            $"ORDER BY e.`id` DESC LIMIT {Math.Clamp(f.Limit, 1, 20000)};";

        var list = new List<Entry>();
        // Each call opens its own connection, whereas EnsureAsync works on the caller's.
        await using var c = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
        await c.OpenAsync();
        await using var cmd = new MySqlCommand(sql, c);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Dates come back as fixed-format text. The DATE_FORMAT patterns and the ParseExact
            // patterns must change together.
            var e = new Entry
            {
                Id = r.GetInt64(0),
                At = DateTime.ParseExact(r.GetString(1), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                UserId = r.IsDBNull(2) ? null : r.GetInt32(2),
                User = r.IsDBNull(3) ? "" : r.GetString(3),
                OutletId = r.IsDBNull(4) ? null : r.GetInt32(4),
                Table = r.GetString(5),
                RowId = r.GetString(6),
                Document = r.GetString(7),
                DocumentDate = r.IsDBNull(8) ? null : DateTime.ParseExact(r.GetString(8), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Action = ActionName(r.GetString(9)),
                DbUser = r.GetString(12),
            };
            e.What = LabelOf(e.Table);
            // No uid means outside PelbeVan. A uid with no login row, or with a blank name and
            // username, shows as "User" and the id.
            if (e.UserId is null) e.User = "Outside PelbeVan";
            else if (e.User == "") e.User = $"User {e.UserId}";
            // A NULL snapshot arrives as an empty string, which Parse turns into null.
            e.Fields = Fields(r.GetString(10), r.GetString(11));
            e.Summary = Summarise(e);
            list.Add(e);
        }
        return list;
    }

    /// <summary>Every login with its name, for the filter box.</summary>
    public static async Task<List<(int Id, string Name)>> UsersAsync(string cs = "")
    {
        var list = new List<(int, string)>();
        // ORDER BY 2 sorts by the shown name. A login with both fields blank sorts as NULL and
        // reads as "".
        const string sql =
            "SELECT l.`id`, IFNULL(NULLIF(l.`Name`, ''), l.`username`) FROM `login` l ORDER BY 2;";
        await using var c = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
        await c.OpenAsync();
        await using var cmd = new MySqlCommand(sql, c);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        return list;
    }

    /// <summary>
    /// What a value reads as: null as blank, an object or array as compact
    /// JSON, a float without trailing noise, anything else as its own text.
    /// </summary>
    private static string Text(JToken? t) => t switch
    {
        null or { Type: JTokenType.Null } => "",
        { Type: JTokenType.Object or JTokenType.Array } => t.ToString(Formatting.None),
        { Type: JTokenType.Float } f => ((double)f).ToString("0.######", CultureInfo.InvariantCulture),
        _ => t.ToString(),
    };

    /// <summary>
    /// What changed between two snapshots. A column that holds an object on
    /// both sides yields one line per key that actually changed, named
    /// <c>column.key</c>, rather than the whole object twice. A key present
    /// on only one side is an addition or a removal and shows with nothing
    /// on the other side.
    /// </summary>
    private static List<Field> Fields(string oldJson, string newJson)
    {
        var o = Parse(oldJson);
        var nw = Parse(newJson);
        var names = new List<string>();
        // Names keep first-seen order, old snapshot first, and each appears once.
        foreach (var p in (o?.Properties() ?? Enumerable.Empty<JProperty>())
                         .Concat(nw?.Properties() ?? Enumerable.Empty<JProperty>()))
            if (!names.Contains(p.Name)) names.Add(p.Name);

        var fields = new List<Field>();
        foreach (var name in names)
        {
            /// Object-against-object compared key by key; everything else
            /// as one field, whatever its type.
            if (o?[name] is JObject before && nw?[name] is JObject after)
            {
                foreach (var key in before.Properties().Select(p => p.Name)
                             .Union(after.Properties().Select(p => p.Name)))
                {
                    if (JToken.DeepEquals(before[key], after[key])) continue;
                    fields.Add(new Field { Name = $"{name}.{key}", Old = Text(before[key]), New = Text(after[key]) });
                }
            }
            else
            {
                // For an addition or a deletion one side is null, so every column lands here with
                // the other side blank.
                fields.Add(new Field { Name = name, Old = Text(o?[name]), New = Text(nw?[name]) });
            }
        }
        return fields;
    }

    private static JObject? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Text that is not a JSON object also gives null, so the entry shows no fields rather than
        // failing.
        try { return JObject.Parse(json); }
        catch { return null; }
    }

    private static string Summarise(Entry e)
    {
        // This compares against ActionName's text, so the two must stay in step. Any other action
        // takes the addition path below. Nine changed fields give six listed and " (+3 more)".
        if (e.Action == "Changed")
            return string.Join(", ", e.Fields.Take(6)
                       .Select(f => $"{f.Name} {Short(f.Old)} → {Short(f.New)}"))
                   + (e.Fields.Count > 6 ? $" (+{e.Fields.Count - 6} more)" : "");

        /// An addition or a removal is summarised by the row itself: up to
        /// five of its headline columns that are not blank.
        var v = e.Fields.ToDictionary(f => f.Name, f => e.Action == "Deleted" ? f.Old : f.New, StringComparer.Ordinal);
        // The dictionary is case-sensitive, so "Date" and "date", or "Itemname" and "itemname",
        // each match only their own column. Matches follow Headline order.
        return string.Join(", ", Headline.Where(v.ContainsKey).Where(k => v[k] != "")
            .Take(5).Select(k => $"{k} {Short(v[k])}"));
    }

    /// <summary>
    /// Up to 40 characters are shown whole. Longer text is cut to 37 plus an ellipsis, 38 in all,
    /// and blank shows as "(blank)".
    /// </summary>
    private static string Short(string s) => s.Length <= 40 ? (s == "" ? "(blank)" : s) : s[..37] + "…";
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;

namespace ZendeRix.cs;

// PelbeVanNotifications holds the logic for reading and maintaining the
// notification feed: the shared tables, the canonical feed query, staleness-driven
// refresh and per-user read/delete. Pure and static, no references to any UI
// framework. The table DDL lives here, next to the logic that uses it.
//
// Staleness model (see NOTIFICATION_CENTER_DESIGN.md section 8): a source is
// refreshed when its cached computed_on is not today, its cached age exceeds the
// provider's MaxAge, or its watermark has moved. A fresh source costs a single-row
// read, so the work scales with what changed. A source that ran but found nothing
// writes no row, so absence in the source table also means stale, which recomputes.
// The read, the provider compute and the reconcile all run on workers rather than
// the caller.
public static class PelbeVanNotifications
{
    public const string NotificationTable = "pelbevan_notification";
    public const string StateTable = "pelbevan_notification_state";
    public const string SourceTable = "pelbevan_notification_source";

    // Top-N rows kept per type in the shared table (NOTIFICATION_CENTER_DESIGN.md section 1).
    public const int PerGroup = 25;
    // Resolved rows are physically removed after this many days (design section 3.3).
    private const int PurgeAfterDays = 30;
    // How long a worker keeps the single-flight refresh claim (design section 6.4).
    private const int ClaimSeconds = 120;
    // Multi-row upserts are chunked by row count (design section 8.1).
    private const int UpsertBatch = 200;

    // Creates the three notification tables idempotently. Run on startup with the
    // rest of the schema setup, so tables exist before anything reads or writes.
    public const string CreateTablesSql =
        "CREATE TABLE IF NOT EXISTS `pelbevan_notification` (" +
        "  `id` bigint NOT NULL AUTO_INCREMENT," +
        "  `type` varchar(40) NOT NULL," +
        "  `ref_key` varchar(120) NOT NULL," +
        "  `category` varchar(80) NOT NULL DEFAULT ''," +
        "  `title` varchar(200) NOT NULL DEFAULT ''," +
        "  `message` varchar(500) NOT NULL DEFAULT ''," +
        "  `value` double DEFAULT NULL," +
        "  `value_kind` varchar(10) NOT NULL DEFAULT ''," +
        "  `sort_value` double NOT NULL DEFAULT 0," +
        "  `severity` varchar(10) NOT NULL DEFAULT 'info'," +
        "  `click_action` varchar(40) NOT NULL DEFAULT ''," +
        "  `click_menu` int NOT NULL DEFAULT 0," +
        "  `click_args` text," +
        "  `target_user` varchar(45) NOT NULL DEFAULT ''," +
        "  `source` varchar(10) NOT NULL DEFAULT 'system'," +
        "  `moredetails` text," +
        "  `is_active` tinyint NOT NULL DEFAULT 1," +
        "  `seen_token` bigint NOT NULL DEFAULT 0," +
        "  `raised_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
        "  `expires_at` datetime DEFAULT NULL," +
        "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
        "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
        "  PRIMARY KEY (`id`)," +
        "  UNIQUE KEY `uq_pelbevan_notification_type_ref` (`type`,`ref_key`)," +
        "  KEY `ix_pelbevan_notification_active` (`is_active`,`type`)" +
        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;" +
        "CREATE TABLE IF NOT EXISTS `pelbevan_notification_state` (" +
        "  `notification_id` bigint NOT NULL," +
        "  `user_id` varchar(45) NOT NULL," +
        "  `read_at` datetime DEFAULT NULL," +
        "  `deleted_at` datetime DEFAULT NULL," +
        "  PRIMARY KEY (`notification_id`,`user_id`)," +
        "  KEY `ix_pelbevan_notification_state_user` (`user_id`)" +
        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;" +
        "CREATE TABLE IF NOT EXISTS `pelbevan_notification_source` (" +
        "  `type` varchar(40) NOT NULL," +
        "  `watermark` varchar(120) NOT NULL DEFAULT ''," +
        "  `computed_on` date NOT NULL DEFAULT '1000-01-01'," +
        "  `computed_at` datetime NOT NULL DEFAULT '1000-01-01 00:00:00'," +
        "  `refresh_claim_until` datetime DEFAULT NULL," +
        "  PRIMARY KEY (`type`)" +
        ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3;";

    // A row counts as read only when it was read after the row was (re-)raised. Rows
    // use one shared id space, so id alone cannot tell a read-then-expired row from a
    // new occurrence of the same condition; every read in the design rests on this
    // check. The feed and the totals share this one definition.
    private const string IsReadExpr = "(s.`read_at` IS NOT NULL AND s.`read_at` >= n.`raised_at`)";

    private static string Cs(string connectionString)
    {
        // Caches keyed by connection string use the resolved value, so "" and the explicit default
        // share one entry.
        return string.IsNullOrEmpty(connectionString) ? PelbeVanDb.strProvider : connectionString;
    }

    // Returns the cached feed plus a refresh task when a source is stale. In view-only
    // mode, or when the tables cannot be created, the feed is computed live from the
    // providers instead and no refresh is started.
    public static async Task<(NotificationFeed feed, Task<bool> refresh)> GetFeedAsync(
        string userId, string connectionString = "", IReadOnlyCollection<int> allowedMenus = null, bool unreadOnly = false)
    {
        string cs = Cs(connectionString);
        if (PelbeVanDb.IsViewOnlyMode)
            return (await ComputeLiveFeedAsync(cs, allowedMenus), null);

        // null means the read itself failed, which is not the same as an empty source
        // table. Confirm the tables exist before deciding the cache is unavailable.
        var sources = await ReadSourcesAsync(cs);
        if (sources == null)
        {
            if (!await EnsureTablesAsync(cs))
                return (await ComputeLiveFeedAsync(cs, allowedMenus), null);
            sources = new Dictionary<string, SourceRow>(StringComparer.Ordinal);
        }

        // First use: nothing cached and nothing counted today. A worker computes one
        // page per provider in the background; until then the feed is empty rather than
        // computed on the caller's UI thread.
        if (sources.Count == 0)
        {
            // The first refresh is awaited here, so the feed loaded next already holds its rows.
            // No refresh task is handed back.
            await StartRefresh(cs);
            return (await LoadFeedAsync(userId, cs, allowedMenus, unreadOnly), null);
        }

        var feed = await LoadFeedAsync(userId, cs, allowedMenus, unreadOnly);
        // This stops at the first stale provider. The refresh pass re-checks every provider
        // itself, so the early exit loses nothing.
        bool stale = await AnyStaleAsync(sources, cs);
        return (feed, stale ? StartRefresh(cs) : null);
    }

    // The top PerGroup rows per type, with per-type totals and unread counts, in one
    // query using window functions.
    public static async Task<NotificationFeed> LoadFeedAsync(
        string userId, string connectionString = "", IReadOnlyCollection<int> allowedMenus = null, bool unreadOnly = false)
    {
        string cs = Cs(connectionString);
        // A null user becomes "". It then sees only rows addressed to everyone and joins state
        // rows stored under an empty user id.
        string u = PelbeVanDb.MEs(userId ?? "");
        string sql =
            "SELECT `id`,`type`,`category`,`title`,`message`,`value`,`value_kind`,`severity`,`click_action`,`click_menu`,`click_args`,`raised_at`,`is_read`,`cnt`,`unread` " +
            "FROM ( SELECT x.*, ROW_NUMBER() OVER (PARTITION BY x.`type` ORDER BY x.`sort_value` DESC, x.`raised_at` DESC, x.`id` DESC) AS `rn`, COUNT(*) OVER (PARTITION BY x.`type`) AS `cnt`, SUM(1 - x.`is_read`) OVER (PARTITION BY x.`type`) AS `unread` FROM (  " +
            "SELECT n.`id`,n.`type`,n.`category`,n.`title`,n.`message`,n.`value`,n.`value_kind`,n.`sort_value`,n.`severity`,n.`click_action`,n.`click_menu`,n.`click_args`,n.`raised_at`,IF((s.`read_at` IS NOT NULL AND s.`read_at` >= n.`raised_at`), 1, 0) AS `is_read` " +
            "FROM " + VisibleFrom(u) + "  WHERE " + VisibleWhere(u, allowedMenus) + (unreadOnly ? " AND NOT (s.`read_at` IS NOT NULL AND s.`read_at` >= n.`raised_at`)" : "") + " ) x) y WHERE `rn` <= " + PerGroup.ToString() + " ORDER BY `type`, `rn`;";

        // g is a value tuple, but items is a shared List, so adding through the copy fills the
        // stored list. cat, cnt and unr come from the type's first row; the window values are the
        // same on every row of a partition anyway.
        var ordered = new Dictionary<string, (string cat, int cnt, int unr, List<NotificationItem> items)>();
        var order = new List<string>();
        await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, r => (MapItem(r), Convert.ToInt32(r["cnt"]), Convert.ToInt32(r["unread"])), cs))
        {
            if (!ordered.TryGetValue(row.Item1.Type, out var g))
            {
                g = (row.Item1.Category, row.Item2, row.Item3, new List<NotificationItem>());
                ordered[row.Item1.Type] = g;
                order.Add(row.Item1.Type);
            }
            g.items.Add(row.Item1);
        }

        var groups = new List<NotificationGroup>();
        foreach (string type in order.OrderBy(NotificationProviders.DisplayOrder).ThenBy(t => t, StringComparer.Ordinal))
        {
            var g = ordered[type];
            // The rn = 1 row, highest sort_value, supplies the group's click target.
            NotificationItem f = g.items[0];
            groups.Add(new NotificationGroup(type, string.IsNullOrEmpty(g.cat) ? type : g.cat, g.cnt, g.unr, f.ClickAction, f.ClickMenu, f.ClickArgs, g.items));
        }
        return new NotificationFeed(groups, groups.Sum(x => x.Count), groups.Sum(x => x.Unread));
    }

    // One page of the details screen: unbounded, filterable, searchable, with per-type
    // totals and unread counts so every chip can show how many are in it.
    public static async Task<NotificationPage> LoadPageAsync(
        string userId, string connectionString = "", IReadOnlyCollection<int> allowedMenus = null,
        string type = null, string status = "all", string search = null, int offset = 0, int limit = 50)
    {
        string cs = Cs(connectionString);
        string u = PelbeVanDb.MEs(userId ?? "");
        string where = VisibleWhere(u, allowedMenus);
        string filters = "";
        if (!string.IsNullOrEmpty(type))
            filters += " AND n.`type` = '" + PelbeVanDb.MEs(type) + "'";
        if (status == "unread")
            filters += " AND NOT (s.`read_at` IS NOT NULL AND s.`read_at` >= n.`raised_at`)";
        else if (status == "read")
            filters += " AND (s.`read_at` IS NOT NULL AND s.`read_at` >= n.`raised_at`)";
        if (!string.IsNullOrWhiteSpace(search))
        {
            // MEs runs first, then % and _ are escaped. The user's text then matches literally
            // under LIKE's default backslash escape.
            string q = PelbeVanDb.MEs(search.Trim()).Replace("%", "\\%").Replace("_", "\\_");
            filters += " AND (n.`title` LIKE '%" + q + "%' OR n.`message` LIKE '%" + q + "%' OR n.`category` LIKE '%" + q + "%')";
        }
        // For example offset -5 and limit 500 become LIMIT 0, 200. A limit of 0 still returns one
        // row.
        limit = Math.Clamp(limit, 1, UpsertBatch);
        offset = Math.Max(0, offset);

        var items = new List<NotificationItem>();
        await foreach (var item in PelbeVanDb.MySQLStreamAsync(
            "SELECT n.`id`,n.`type`,n.`category`,n.`title`,n.`message`,n.`value`,n.`value_kind`,n.`sort_value`,n.`severity`,n.`click_action`,n.`click_menu`,n.`click_args`,n.`raised_at`,IF((s.`read_at` IS NOT NULL AND s.`read_at` >= n.`raised_at`), 1, 0) AS `is_read` " +
            "FROM " + VisibleFrom(u) + " WHERE " + where + filters +
            " ORDER BY n.`raised_at` DESC, n.`sort_value` DESC, n.`id` DESC LIMIT " + offset + ", " + limit + ";",
            MapItem, cs))
            items.Add(item);

        int total = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
            "SELECT COUNT(*) FROM " + VisibleFrom(u) + " WHERE " + where + filters + ";", cs, exceptionFlag: false));

        var types = new List<NotificationTypeCount>();
        // The chip counts use only the visibility filter, not type, status or search, so every
        // chip shows its full count while one is selected. total uses the same filters as the
        // page.
        await foreach (var t in PelbeVanDb.MySQLStreamAsync(
            "SELECT n.`type`, MAX(n.`category`) AS `category`, COUNT(*) AS `cnt`, SUM(IF((s.`read_at` IS NOT NULL AND s.`read_at` >= n.`raised_at`), 0, 1)) AS `unread` " +
            "FROM " + VisibleFrom(u) + " WHERE " + where + " GROUP BY n.`type`;",
            r => new NotificationTypeCount(Str(r["type"]), Str(r["category"]), Convert.ToInt32(r["cnt"]), Convert.ToInt32(r["unread"])), cs))
            types.Add(t);
        types = types.OrderBy(t => NotificationProviders.DisplayOrder(t.Type)).ThenBy(t => t.Type, StringComparer.Ordinal).ToList();

        return new NotificationPage(items, total, types, types.Sum(t => t.Unread));
    }

    // The shared feed table LEFT JOINs the per-user state on the user's id.
    private static string VisibleFrom(string u)
    {
        return "`pelbevan_notification` n LEFT JOIN `pelbevan_notification_state` s ON s.`notification_id` = n.`id` AND s.`user_id` = '" + u + "'";
    }

    // Rows this user can see: active, unexpired, addressed to everyone or to them,
    // not deleted by this user at or after the latest raised_at (design sections 3.5, 7.8).
    // allowedMenus null means an unrestricted caller; the production caller always
    // passes the permission-derived list, so an empty list admits only untagged rows.
    private static string VisibleWhere(string u, IReadOnlyCollection<int> allowedMenus)
    {
        string where =
            "n.`is_active` = 1 " +
            "AND (n.`expires_at` IS NULL OR n.`expires_at` > NOW()) " +
            "AND n.`target_user` IN ('', '" + u + "') " +
            "AND NOT (s.`deleted_at` IS NOT NULL AND s.`deleted_at` >= n.`raised_at`)";
        if (allowedMenus != null)
        {
            // Ids of zero or below are ignored. Rows with click_menu 0 carry no menu tag and pass
            // any list.
            var menus = allowedMenus.Where(i => i > 0).Distinct().ToList();
            where += menus.Count == 0
                ? " AND n.`click_menu` = 0"
                : " AND (n.`click_menu` = 0 OR n.`click_menu` IN (" + string.Join(",", menus.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "))";
        }
        return where;
    }

    // Column order: 0 id, 1 type, 2 category, 3 title, 4 message, 5 value,
    // 6 value_kind, 7 sort_value, 8 severity, 9 click_action, 10 click_menu,
    // 11 click_args, 12 raised_at, 13 is_read.
    private const string ItemColumns =
        "n.`id`,n.`type`,n.`category`,n.`title`,n.`message`,n.`value`,n.`value_kind`,n.`sort_value`,n.`severity`,n.`click_action`,n.`click_menu`,n.`click_args`,n.`raised_at`," +
        "IF((s.`read_at` IS NOT NULL AND s.`read_at` >= n.`raised_at`), 1, 0) AS `is_read`";

    private static NotificationItem MapItem(MySqlDataReader r)
    {
        long id = Convert.ToInt64(r["id"]);
        string type = Str(r["type"]);
        string category = Str(r["category"]);
        string title = Str(r["title"]);
        string message = Str(r["message"]);
        double? value = r["value"] is DBNull ? null : Convert.ToDouble(r["value"], CultureInfo.InvariantCulture);
        string valueKind = Str(r["value_kind"]);
        string severity = Str(r["severity"]);
        string clickAction = Str(r["click_action"]);
        int clickMenu = Convert.ToInt32(r["click_menu"]);
        string clickArgs = r["click_args"] is DBNull ? null : Str(r["click_args"]);
        DateTime raisedAt = Convert.ToDateTime(r["raised_at"]);
        bool read = Convert.ToInt32(r["is_read"]) == 1;
        return new NotificationItem(id, type, category, title, message, value, valueKind, severity, clickAction, clickMenu, clickArgs, raisedAt, read);
    }

    // Marks the given notifications read for this user.
    public static Task MarkReadAsync(string userId, IEnumerable<long> ids, string connectionString = "")
        => SetStateAsync(userId, ids, "`read_at` = NOW()", "`read_at`", connectionString);

    // Soft delete: deleted_at stays useful for support, and the row reappears if it
    // is re-raised, because deleted_at then predates the new raised_at.
    public static Task DeleteAsync(string userId, IEnumerable<long> ids, string connectionString = "")
        => SetStateAsync(userId, ids, "`deleted_at` = NOW(), `read_at` = COALESCE(`read_at`, NOW())", "`read_at`, `deleted_at`", connectionString);

    public static async Task MarkAllReadAsync(string userId, string type = null, string connectionString = "")
    {
        if (PelbeVanDb.IsViewOnlyMode)
            return;
        string cs = Cs(connectionString);
        string u = PelbeVanDb.MEs(userId ?? "");
        string typeFilter = string.IsNullOrEmpty(type) ? "" : " AND `type` = '" + PelbeVanDb.MEs(type) + "'";
        // Set-based: one INSERT ... SELECT marks every active row addressed to this user,
        // idempotent under the same ON DUPLICATE KEY UPDATE as the id-list paths.
        await ExecAsync(
            "INSERT INTO `pelbevan_notification_state` (`notification_id`, `user_id`, `read_at`) " +
            "SELECT `id`, '" + u + "', NOW() FROM `pelbevan_notification` " +
            "WHERE `is_active` = 1 AND `target_user` IN ('', '" + u + "')" + typeFilter +
            " ON DUPLICATE KEY UPDATE `read_at` = NOW();",
            cs);
    }

    // Upserts one state row per id for this user. ids are numbers, so they are written
    // as literals; a failed write is swallowed by ExecAsync.
    private static async Task SetStateAsync(string userId, IEnumerable<long> ids, string update, string insertCols, string connectionString)
    {
        if (PelbeVanDb.IsViewOnlyMode)
            return;
        // Live-feed items carry id 0, so marking or deleting them does nothing.
        var list = ids.Where(i => i > 0).Distinct().ToList();
        if (list.Count == 0)
            return;
        string u = PelbeVanDb.MEs(userId ?? "");
        // Tuple values: one NOW() per inserted state column.
        string colValues = insertCols.Contains("deleted_at") ? "NOW(), NOW()" : "NOW()";
        var sb = new StringBuilder("INSERT INTO `pelbevan_notification_state` (`notification_id`, `user_id`, " + insertCols + ") VALUES ");
        sb.Append(string.Join(",", list.Select(i => "(" + i.ToString(CultureInfo.InvariantCulture) + ", '" + u + "', " + colValues + ")")));
        sb.Append(" ON DUPLICATE KEY UPDATE ").Append(update).Append(';');
        await ExecAsync(sb.ToString(), Cs(connectionString));
    }

    // ---------- Lazy staleness ----------

    private static readonly ConcurrentDictionary<string, bool> _tablesReady = new();
    private static readonly ConcurrentDictionary<string, Task<bool>> _inFlight = new();

    private sealed record SourceRow(string Watermark, bool IsToday, double AgeSeconds);

    // Pushes one app-raised notification into the shared table. ON DUPLICATE KEY UPDATE
    // is atomic, so a repeated raise of the same type and ref_key updates the row and
    // re-raises it instead of failing.
    //
    // Returns false on a database failure or in view-only mode; the push never throws
    // into business logic, so the bool only distinguishes an applied push from a
    // skipped one.
    public static async Task<bool> PushAsync(NotificationInput n, string connectionString = "")
    {
        if (PelbeVanDb.IsViewOnlyMode || string.IsNullOrEmpty(n.Type) || string.IsNullOrEmpty(n.RefKey))
            return false;
        string cs = Cs(connectionString);
        if (!await EnsureTablesAsync(cs))
            return false;
        // Token 0 and source 'app' keep this row out of the seen_token retire sweep. reRaise bumps
        // raised_at, so any earlier read_at or deleted_at now predates it: the row is unread and
        // visible again for every user.
        return await ExecAsync(UpsertSql(new[] { n }, "app", 0, true), cs) >= 0;
    }

    // Immediate dismissal of one active row (design sections 4.2, 5.6).
    // Bypasses the watermark on purpose: a resolve is a deliberate condition-cleared,
    // not a business change.
    public static async Task ResolveAsync(string type, string refKey, string connectionString = "")
    {
        if (PelbeVanDb.IsViewOnlyMode)
            return;
        // This goes through no table check and no watermark, and a failure is swallowed. The row's
        // updated_at moves, so its purge countdown starts now.
        await ExecAsync(
            "UPDATE `pelbevan_notification` SET `is_active` = 0 WHERE `type` = '" +
            PelbeVanDb.MEs(type) + "' AND `ref_key` = '" + PelbeVanDb.MEs(refKey) + "';",
            Cs(connectionString));
    }

    // Creates the three notification tables when they are missing. Idempotent,
    // and cached per connection string once it has succeeded.
    public static async Task<bool> EnsureTablesAsync(string connectionString = "")
    {
        string cs = Cs(connectionString);
        if (PelbeVanDb.IsViewOnlyMode)
            return false;
        // Only success is cached, so a failed check or create is retried on the next call.
        if (_tablesReady.TryGetValue(cs, out bool ready) && ready)
            return true;
        bool exists = false;
        try
        {
            exists = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() " +
                "AND TABLE_NAME IN ('" + NotificationTable + "','" + StateTable + "','" + SourceTable + "');",
                cs, exceptionFlag: false) == "3";
        }
        catch { }
        if (!exists)
            exists = await ExecAsync(CreateTablesSql, cs) >= 0;
        if (exists)
            _tablesReady[cs] = true;
        return exists;
    }

    // Public request to refresh what is stale for the given connection string. A worker
    // recomputes the stale providers and reconciles them. Single-flight: a second caller
    // joins the in-flight task rather than starting another refresh.
    public static Task<bool> RefreshStaleAsync(string connectionString = "")
        => StartRefresh(Cs(connectionString));

    private static Task<bool> StartRefresh(string cs)
    {
        // The task removes itself from _inFlight when it finishes, so the next request after a
        // pass completes starts a new one.
        return _inFlight.GetOrAdd(cs, _ => Task.Run(async () =>
        {
            try
            {
                return await RefreshPassAsync(cs);
            }
            catch
            {
                return false; // a failed pass must not mark anything computed
            }
            finally
            {
                _inFlight.TryRemove(cs, out var _);
            }
        }));
    }

    // Source cache rows; null means the read itself failed. Watermark is the raw
    // cached string, empty when the source had no watermark column.
    private static async Task<Dictionary<string, SourceRow>> ReadSourcesAsync(string cs)
    {
        var map = new Dictionary<string, SourceRow>(StringComparer.Ordinal);
        try
        {
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                "SELECT `type`, `watermark`, (`computed_on` = CURDATE()) AS `today`, TIMESTAMPDIFF(SECOND, `computed_at`, NOW()) AS `age` FROM `" + SourceTable + "`;",
                r => (type: Str(r["type"]), row: new SourceRow(Str(r["watermark"]),
                      Convert.ToInt32(r["today"]) == 1, Convert.ToDouble(r["age"]))), cs))
                map[row.type] = row.row;
        }
        catch
        {
            return null;
        }
        return map;
    }

    private static async Task<bool> AnyStaleAsync(Dictionary<string, SourceRow> sources, string cs)
    {
        var watermarks = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var provider in NotificationProviders.All)
        {
            if (await IsStaleAsync(provider, sources, watermarks, cs))
                return true;
        }
        return false;
    }

    private static async Task<bool> IsStaleAsync(NotificationProvider p, Dictionary<string, SourceRow> sources,
        Dictionary<string, string> watermarks, string cs)
    {
        if (!sources.TryGetValue(p.Type, out var row))
            return true; // never computed
        // For example a MaxAge of 15 minutes marks a source stale once its age reaches 900
        // seconds.
        if (!row.IsToday || row.AgeSeconds >= p.MaxAge.TotalSeconds)
            return true; // the day rolled, or the cached result has aged out
        if (p.WatermarkSql == null)
            return false;
        string cached = row.Watermark;
        string live = await WatermarkAsync(p.WatermarkSql, watermarks, cs);
        // A failed watermark read yields "". It counts as unchanged only if the cached watermark
        // is also "".
        return cached != live;
    }

    private static async Task<string> WatermarkAsync(string sql, Dictionary<string, string> cache, string cs)
    {
        // The cache is keyed by the SQL text, so providers sharing one watermark query run it once
        // per pass.
        if (cache.TryGetValue(sql, out var v))
            return v;
        try
        {
            v = await PelbeVanDb.MySQLStringAsync(sql, cs, exceptionFlag: false) ?? "";
        }
        catch
        {
            v = ""; // the source table may not exist yet
        }
        cache[sql] = v;
        return v;
    }

    // Providers are independent of one another (design section 5), so a failure in one
    // neither fails the pass nor marks that provider computed.
    private static async Task<bool> RefreshPassAsync(string cs)
    {
        var sources = await ReadSourcesAsync(cs) ?? new Dictionary<string, SourceRow>(StringComparer.Ordinal);
        var watermarks = new Dictionary<string, string>(StringComparer.Ordinal);
        bool any = false;
        foreach (var p in NotificationProviders.All)
        {
            try
            {
                if (!await IsStaleAsync(p, sources, watermarks, cs))
                    continue;
                // The watermark is read before the claim and before LoadAsync. A change landing
                // during the compute then leaves a mismatch that forces another pass.
                string watermark = p.WatermarkSql == null ? "" : await WatermarkAsync(p.WatermarkSql, watermarks, cs);
                // If a step below throws, the claim is never cleared. This provider stays blocked
                // for other workers until the claim lapses after ClaimSeconds, 120 s, and is then
                // retried.
                if (!await ClaimAsync(p.Type, cs))
                    continue; // another worker is computing this provider right now

                var items = await p.LoadAsync(cs);
                await ReconcileAsync(p.Type, items, cs);
                // Watermark recorded is the one read BEFORE this provider's SELECT
                // (section 8: cheap conservative recheck beats a missed update).
                await ExecAsync(
                    "UPDATE `" + SourceTable + "` SET `watermark` = '" + PelbeVanDb.MEs(watermark) +
                    "', `computed_on` = CURDATE(), `computed_at` = NOW(), `refresh_claim_until` = NULL WHERE `type` = '" + PelbeVanDb.MEs(p.Type) + "';",
                    cs);
                any = true;
            }
            catch
            {
                // leave this provider stale for the next poll; keep the rest going
            }
        }
        // An update that returns -1 does not throw, so `any` can be true while the source row
        // stays stale. The next poll recomputes it.
        if (any)
        {
            // Clean pass -- state rows whose notification was purged (design section 6.6).
            // Only runs when something refreshed, so reads do not pay for writes.
            await ExecAsync(
                "DELETE s FROM `" + StateTable + "` s LEFT JOIN `" + NotificationTable + "` n ON n.`id` = s.`notification_id` WHERE n.`id` IS NULL;",
                cs);
        }
        return any;
    }

    // Single-claim conditional update; the source row is seeded first so the update
    // has a row to claim.
    private static async Task<bool> ClaimAsync(string type, string cs)
    {
        string t = PelbeVanDb.MEs(type);
        // INSERT IGNORE makes seeding a no-op when the row exists. A freshly seeded row keeps the
        // default computed_on of 1000-01-01, so it reads stale until the pass records it.
        await ExecAsync("INSERT IGNORE INTO `" + SourceTable + "` (`type`) VALUES ('" + t + "');", cs);
        int claimed = await ExecAsync(
            "UPDATE `" + SourceTable + "` SET `refresh_claim_until` = NOW() + INTERVAL " + ClaimSeconds +
            " SECOND WHERE `type` = '" + t + "' AND (`refresh_claim_until` IS NULL OR `refresh_claim_until` < NOW());",
            cs);
        // Only one worker can turn a null or lapsed claim into a future one. ExecAsync's -1 on
        // failure also lands here as "not claimed".
        return claimed > 0;
    }

    // Reconcile semantics (design section 4.5):
    //  1. upsert every returned row with the next seen_token; a condition that returns
    //     after an expiry is an active row again (the is_active = 0 branch sets
    //     raised_at = NOW())
    //  2. only after every chunk succeeds, retire this provider's system rows with an
    //     older token, which also catches a resolve on a quiet day
    //  3. purge this provider's rows resolved more than PurgeAfterDays ago
    // An empty batch is reconciled all the same (it retires everything), so the
    // caller never skips the call.
    private static async Task ReconcileAsync(string type, List<NotificationInput> items, string cs)
    {
        // Ticks give each pass a token that differs from the last one, so rows this pass did not
        // write can be told apart. The value, about 6.4e17 today, fits the bigint column.
        long token = DateTime.UtcNow.Ticks;
        string t = PelbeVanDb.MEs(type);
        // One row per ref_key or the chunks below will fight over it (seen_token tie).
        var unique = items.Where(i => !string.IsNullOrEmpty(i.RefKey))
            .GroupBy(i => i.RefKey, StringComparer.Ordinal)
            .Select(g => g.First())
            .Select(i => { i.Type = type; return i; })
            .ToList();
        // A chunk that fails throws before the retire step, so a partial pass never deactivates
        // rows it had no chance to re-see. Rows already written by earlier chunks stay active, and
        // the caller's catch leaves the provider stale.
        for (int i = 0; i < unique.Count; i += UpsertBatch)
        {
            int rc = await ExecAsync(UpsertSql(unique.Skip(i).Take(UpsertBatch), "system", token, false), cs);
            if (rc < 0)
                throw new InvalidOperationException("notification upsert failed");
        }
        // Retire and purge go in one roundtrip.
        await ExecAsync(
            // Retire only system rows this pass did not see; app-pushed rows stay until
            // resolved or expired, so they are not swept here.
            "UPDATE `" + NotificationTable + "` SET `is_active` = 0 WHERE `type` = '" + t +
            "' AND `source` = 'system' AND `is_active` = 1 AND `seen_token` <> " + token + ";" +
            "DELETE FROM `" + NotificationTable + "` WHERE `type` = '" + t +
            "' AND `is_active` = 0 AND `updated_at` < NOW() - INTERVAL " + PurgeAfterDays + " DAY;",
            cs);
    }

    // Builds one multi-row upsert for a chunk of rows (design section 8.1).
    // reRaise=true always bumps raised_at, so a push re-raises a resolved-but-unread row.
    // reRaise=false (the system refresh path) bumps raised_at only on an
    // inactive -> active transition, which is the whole "re-arm on a new or changed
    // condition" rule (section 4.1) in one statement.
    private static string UpsertSql(IEnumerable<NotificationInput> rows, string source, long token, bool reRaise)
    {
        var sb = new StringBuilder("INSERT INTO `" + NotificationTable + "` (`type`,`ref_key`,`category`,`title`,`message`,`value`,`value_kind`,`sort_value`,`severity`,`click_action`,`click_menu`,`click_args`,`target_user`,`source`,`moredetails`,`is_active`,`seen_token`,`raised_at`,`expires_at`) VALUES ");
        bool first = true;
        foreach (var n in rows)
        {
            if (!first)
                sb.Append(',');
            first = false;
            // Each text is cut to its column width from the table DDL: type 40, ref_key 120,
            // category 80, title 200, message 500, value_kind and severity 10, target_user 45.
            // Non-finite Value becomes NULL and non-finite SortValue becomes 0. ExpiresAt is
            // written as a plain local timestamp and compared with the database's NOW().
            sb.Append('(')
              .Append(Q(n.Type, 40)).Append(',').Append(Q(n.RefKey, ClaimSeconds)).Append(',').Append(Q(n.Category, 80)).Append(',')
              .Append(Q(n.Title, UpsertBatch)).Append(',').Append(Q(n.Message, 500)).Append(',')
              .Append(n.Value.HasValue && double.IsFinite(n.Value.Value) ? n.Value.Value.ToString("R", CultureInfo.InvariantCulture) : "NULL").Append(',')
              .Append(Q(n.ValueKind, 10)).Append(',').Append(double.IsFinite(n.SortValue) ? n.SortValue.ToString("R", CultureInfo.InvariantCulture) : "0").Append(',')
              .Append(Q(string.IsNullOrEmpty(n.Severity) ? "info" : n.Severity, 10)).Append(',')
              .Append(Q(n.ClickAction, 40)).Append(',').Append(n.ClickMenu.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(n.ClickArgs == null ? "NULL" : Q(n.ClickArgs)).Append(',')
              .Append(Q(n.TargetUser, 45)).Append(',').Append(Q(source, 10)).Append(',')
              .Append(n.MoreDetails == null ? "NULL" : Q(n.MoreDetails)).Append(",1,")
              .Append(token.ToString(CultureInfo.InvariantCulture)).Append(",NOW(),")
              .Append(n.ExpiresAt.HasValue ? "'" + n.ExpiresAt.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'" : "NULL")
              .Append(')');
        }
        // MySQL applies ON DUPLICATE KEY UPDATE assignments left to right, so `raised_at` must
        // stay ahead of `is_active` = 1. The IF then still sees the old is_active and re-raises
        // only a row that was inactive. Moved after it, is_active would already be 1 and a
        // returning condition would keep its old raised_at, staying read or deleted. `source` is
        // also overwritten here, so whichever path wrote a row last decides whether the system
        // retire sweep may touch it.
        sb.Append(" ON DUPLICATE KEY UPDATE ")
          .Append(reRaise ? "`raised_at` = NOW()," : "`raised_at` = IF(`is_active` = 0, NOW(), `raised_at`),")
          .Append("`is_active` = 1, `category` = VALUES(`category`), `title` = VALUES(`title`), `message` = VALUES(`message`),")
          .Append("`value` = VALUES(`value`), `value_kind` = VALUES(`value_kind`), `sort_value` = VALUES(`sort_value`), `severity` = VALUES(`severity`),")
          .Append("`click_action` = VALUES(`click_action`), `click_menu` = VALUES(`click_menu`), `click_args` = VALUES(`click_args`),")
          .Append("`target_user` = VALUES(`target_user`), `source` = VALUES(`source`), `moredetails` = VALUES(`moredetails`),")
          .Append("`seen_token` = VALUES(`seen_token`), `expires_at` = VALUES(`expires_at`);");
        return sb.ToString();
    }

    // One quoted SQL literal, cut to max characters when max > 0, with MEs applied
    // exactly once.
    private static string Q(string s, int max = 0)
    {
        // The text is cut before escaping, so an escape sequence is never split in half.
        s ??= "";
        if (max > 0 && s.Length > max)
            s = s.Substring(0, max);
        return "'" + PelbeVanDb.MEs(s) + "'";
    }

    // Returns affected rows, -1 on failure. Opens its own connection and reports to
    // the profiler.
    private static async Task<int> ExecAsync(string sql, string cs)
    {
        // View-only mode reports -1 like a failure, so callers such as PushAsync return false
        // there.
        if (PelbeVanDb.IsViewOnlyMode || string.IsNullOrEmpty(sql))
            return -1;
        using var op = PelbevanDbProfiler.Begin("exec", sql);
        try
        {
            await using var conn = new MySqlConnection(Cs(cs));
            await conn.OpenAsync();
            op?.Opened();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            int rows = await cmd.ExecuteNonQueryAsync();
            op?.Executed();
            return rows;
        }
        catch (Exception ex)
        {
            op?.Failed(ex.Message);
            return -1; // a missed write just means the feed goes out a little later
        }
    }

    /// <summary>
    /// null and DBNull both read as "".
    /// </summary>
    private static string Str(object v) => v == null || v is DBNull ? "" : v.ToString() ?? "";

    // The degraded path (no cache table): every provider computed live against raw data.
    private static async Task<NotificationFeed> ComputeLiveFeedAsync(string cs, IReadOnlyCollection<int> allowedMenus)
    {
        var groups = new List<NotificationGroup>();
        foreach (var provider in NotificationProviders.All)
        {
            List<NotificationInput> all;
            try { all = await provider.LoadAsync(cs); }
            catch { continue; }
            if (all.Count == 0)
                continue;
            // The menu gate uses the first row's ClickMenu for the whole provider.
            if (allowedMenus != null && all[0].ClickMenu > 0 && !allowedMenus.Contains(all[0].ClickMenu))
                continue;
            // The live path sorts by SortValue only. Items get id 0 and raised_at now and are all
            // unread, so 40 rows show 25 items with Count 40 and Unread 40. Groups keep provider
            // order rather than DisplayOrder.
            var items = all.OrderByDescending(i => i.SortValue).Take(PerGroup).Select(i => new NotificationItem(
                0, provider.Type, i.Category, i.Title, i.Message, i.Value, i.ValueKind,
                i.Severity, i.ClickAction, i.ClickMenu, i.ClickArgs, DateTime.Now, false)).ToList();
            groups.Add(new NotificationGroup(provider.Type, all[0].Category, all.Count, all.Count,
                items[0].ClickAction, items[0].ClickMenu, items[0].ClickArgs, items));
        }
        return new NotificationFeed(groups, groups.Sum(x => x.Count), groups.Sum(x => x.Unread));
    }

}

using System.Net.Http;
using System.Text;
using System.Text.Json;
using MySqlConnector;

namespace ZendeRix.cs.SyncV2;

// The reader side of V2. Pull the versions made after a local watermark, and apply
// them to the local tables blindly.
//
// Blind means exactly one thing: apply the row the origin wrote, as is. Never
// recompute an amount, a balance or a stock figure here; the local recomputes are
// driven by the Impact each pull reports.
//
// Apply is idempotent. An update carries the row image and is applied as an upsert,
// a delete carries the primary key. So it is safe to apply the same page twice.
//
// Rows are applied as snapshots, not as deltas. A snapshot upsert does not depend on
// the row already being present, which is what lets every statement run with
// FOREIGN_KEY_CHECKS off and no ordering by table.

internal static class SyncV2Puller
{
    // How far back the first page of a due rewind reaches (sent as sinceSec).
    private const int RewindSeconds = 15 * 60;

    private const int PageSize = 500;

    // Tables that are never applied from another branch. `invoiceno` is a per-branch
    // counter; the two balance tables are derived locally.
    internal static readonly HashSet<string> NeverApply = new(StringComparer.OrdinalIgnoreCase)
    {
        "invoiceno", "account_balance", "stock_available",
    };

    // Columns that name the accounts a row posts to; an applied row marks those
    // accounts for the local rebalance.
    internal static readonly Dictionary<string, string[]> LedgerColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["acctransaction"] = new[] { "AccountDr", "AccountCr" },
        ["journal"] = new[] { "ParticulerId" },
        ["sales_items"] = new[] { "Cosid" },
        ["orders"] = new[] { "Cosid" },
        ["inventory"] = new[] { "SupplierId", "account" },
        ["expence"] = new[] { "account", "PayeeRef" },
    };

    // Tables whose rows move stock; applying one flags a stock recompute.
    internal static readonly HashSet<string> StockSources = new(StringComparer.OrdinalIgnoreCase)
    {
        "sales_items", "orders", "inventory", "itemvariant", "preproduction",
        "postproduction", "stocktransfer", "stocktransferv2", "lpo", "goodsreceipt",
    };

    // Anti-entropy is bounded: one rewound window per RewindEvery, however many pages
    // the catch-up took.
    private static readonly TimeSpan RewindEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// This collects what a pull changed so the local recomputes can be limited to it. Account ids
    /// compare case-sensitively.
    /// </summary>
    internal sealed class Impact
    {
        public readonly HashSet<string> Accounts = new(StringComparer.Ordinal);
        public bool Stock;
        // Products whose Stock_Available an applied movement just invalidated, so the
        // local recompute refreshes only them instead of every item in the firm.
        public readonly HashSet<string> ItemsChanged = new(StringComparer.Ordinal);

        // Items this pull hard-deleted locally.
        public readonly HashSet<string> ItemsDeleted = new(StringComparer.Ordinal);

        /// <summary>
        /// Merges one page's impact into the running total for the pull.
        /// </summary>
        public void Add(Impact o)
        {
            Accounts.UnionWith(o.Accounts);
            Stock |= o.Stock;
            ItemsChanged.UnionWith(o.ItemsChanged);
            ItemsDeleted.UnionWith(o.ItemsDeleted);
        }
    }

    internal sealed class PullOutcome
    {
        public int Applied, Skipped, Pages;
        public readonly Impact Impact = new();
        public string Code = "", Detail = "";
        /// <summary>
        /// A pull is successful only while no error code has been set.
        /// </summary>
        public bool Ok => Code.Length == 0;
    }

    // Pulls until the server says there is nothing newer than the watermark, or
    // maxPages is reached.
    internal static async Task<PullOutcome> PullAsync(MySqlConnection conn, SyncV2Client.Device dev,
        Dictionary<string, V2Table> schema, PelbeVanBaseLanes.BaseInfo baseInfo, int maxPages, CancellationToken ct)
    {
        var outcome = new PullOutcome();
        // The caller's sql_mode is captured before ApplyPageAsync overrides it, so the finally
        // block can put it back.
        await using var sm = new MySqlCommand("SELECT @@SESSION.sql_mode", conn);
        var sqlMode = (await sm.ExecuteScalarAsync(ct))?.ToString() ?? "";

        // A missing or unparseable pull_seq starts from 0, which pulls everything.
        long after = long.TryParse(await GetStateAsync(conn, "pull_seq", ct), out var a) ? a : 0;
        // A missing or unreadable stamp makes the rewind due, so the first pull on a fresh
        // database rewinds.
        var rewindDue = !DateTime.TryParse(await GetStateAsync(conn, "pull_rewind_at", ct), out var last)
                        || DateTime.UtcNow - last > RewindEvery;

        // Cancellation is checked only between pages, never inside a page's transaction.
        for (var page = 0; !ct.IsCancellationRequested && page < maxPages; page++)
        {
            var request = JsonSerializer.SerializeToUtf8Bytes(new
            {
                after,
                limit = PageSize,
                sinceSec = page == 0 && rewindDue ? RewindSeconds : 0,
                lane = baseInfo.Payload(),
            });
            var reply = await SyncV2Client.CallAsync(dev, HttpMethod.Post, "/v2/sync/pull", request,
                TimeSpan.FromSeconds(120), ct);
            if (!reply.Ok)
            {
                // A failure with no code still gets one so Ok is false. Pages committed before the
                // failure stay applied.
                outcome.Code = reply.Code.Length > 0 ? reply.Code : "pull_failed";
                outcome.Detail = reply.Detail;
                return outcome;
            }

            var after2 = reply.Body.TryGetProperty("last_seq", out var ls) && ls.TryGetInt64(out var l) ? l : after;
            var more = reply.Body.TryGetProperty("more", out var mv) && mv.ValueKind == JsonValueKind.True;

            var (applied, skipped, impact) = await ApplyPageAsync(conn, schema, reply.Body, after,
                                                                  page == 0 && rewindDue ? DateTime.UtcNow.ToString("o") : null,
                                                                  sqlMode, ct);
            outcome.Applied += applied;
            outcome.Skipped += skipped;
            outcome.Impact.Add(impact);
            outcome.Pages++;
            // If the server reports a lower last_seq, the watermark is kept. For example, with
            // after 1200 and last_seq 1100, it stays at 1200.
            after = Math.Max(after, after2);
            if (!more) break;
        }
        return outcome;
    }

    // Applies one page in one transaction and advances the watermark with it.
    internal static async Task<(int applied, int skipped, Impact impact)> ApplyPageAsync(MySqlConnection conn,
        Dictionary<string, V2Table> schema, JsonElement body, long after, string? rewindStamp, string sqlMode, CancellationToken ct)
    {
        var applied = 0;
        var skipped = 0;
        var impact = new Impact();

        var lastSeq = body.TryGetProperty("last_seq", out var v) && v.TryGetInt64(out var x) ? x : after;
        var changes = body.TryGetProperty("changes", out var ch) && ch.ValueKind == JsonValueKind.Array
            ? ch.EnumerateArray().ToList() : new List<JsonElement>();

        // Mark the session as a sync apply, switch off foreign key checks and use a
        // non-strict sql_mode; the session is restored afterwards.
        await SyncV2Schema.Exec(conn,
            "SET @pelbevan_sync_apply = 1, SESSION foreign_key_checks = 0, SESSION sql_mode = 'NO_ENGINE_SUBSTITUTION'", ct);
        try
        {
            await using var tx = await conn.BeginTransactionAsync(ct);
            // Each change counts once, as applied or skipped, by its return value. A skipped
            // change does not stop the page, and the watermark still moves past it.
            foreach (var ch2 in changes)
                (await ApplyAsync(conn, tx, schema, ch2, impact, ct) ? ref applied : ref skipped)++;
            // This runs in the page transaction, so it commits or rolls back together with the
            // rows and the watermark.
            await SyncV2Derived.MarkPendingAsync(conn, tx, impact, ct);
            // The watermark only moves forward. A page without last_seq falls back to `after` and
            // writes nothing.
            if (lastSeq > after)
                await SetStateAsync(conn, tx, "pull_seq", lastSeq.ToString(), ct);
            // The rewind stamp commits with the first page, so a failed first page leaves the
            // rewind due for the next pull.
            if (rewindStamp is not null)
                await SetStateAsync(conn, tx, "pull_rewind_at", rewindStamp, ct);
            await tx.CommitAsync(ct);
        }
        finally
        {
            // Restore the pooled session to the state it came with.
            await using var reset = new MySqlCommand(
                @"SET @pelbevan_sync_apply = NULL, SESSION foreign_key_checks = 1,
                     SESSION sql_mode = @m", conn);
            reset.Parameters.AddWithValue("@m", sqlMode);
            // CancellationToken.None lets the reset run even when the pull was cancelled mid-page.
            await reset.ExecuteNonQueryAsync(CancellationToken.None);
        }
        return (applied, skipped, impact);
    }

    // Applies one change as an upsert/delete by the server's column list. Returns false
    // for anything that cannot be applied safely.
    private static async Task<bool> ApplyAsync(MySqlConnection conn, MySqlTransaction tx,
        Dictionary<string, V2Table> schema, JsonElement ch, Impact impact, CancellationToken ct)
    {
        var tbl = ch.TryGetProperty("tbl", out var t) ? t.GetString() ?? "" : "";
        var op = ch.TryGetProperty("op", out var o) ? o.GetString() ?? "" : "";
        if (!SyncV2Schema.TableAllowed(tbl) || NeverApply.Contains(tbl)) return false;
        // Falls back to a case-insensitive search by table name when the dictionary key differs.
        if (!schema.TryGetValue(tbl, out var T))
            T = schema.Values.FirstOrDefault(x => string.Equals(x.Name, tbl, StringComparison.OrdinalIgnoreCase));
        // A table without a key can neither be upserted nor deleted by key.
        if (T is null || T.Key is null) return false;

        if (op == "D")
        {
            if (!ch.TryGetProperty("pk", out var pk) || pk.ValueKind != JsonValueKind.Object) return false;
            var keys = SyncV2Schema.KeyColumns(T).ToList();
            var dsql = $"DELETE FROM {SyncV2Schema.Q(T.Name)} WHERE " +
                       string.Join(" AND ", keys.Select((k, i) => $"{SyncV2Schema.Q(k.Name)} <=> @k{i}"));
            await using var dc = new MySqlCommand(dsql, conn, tx);
            for (var i = 0; i < keys.Count; i++)
                if (!TryGet(pk, keys[i].Name, out var jv)) return false;
                else dc.Parameters.AddWithValue("@k" + i, ToParam(jv, keys[i]));
            // Impact is noted before the delete so the lookup can still read the stored row and
            // collect the accounts it posted to.
            await NoteImpactAsync(conn, tx, T, pk, null, impact, ct);
            await dc.ExecuteNonQueryAsync(ct);
            return true;
        }
        if (op != "U" || !ch.TryGetProperty("row", out var row) || row.ValueKind != JsonValueKind.Object)
            return false;

        var cols = new List<(V2Column c, JsonElement v)>();
        foreach (var c in T.Columns)
            if (!c.IsGenerated && TryGet(row, c.Name, out var v)) cols.Add((c, v));
        var keys2 = new HashSet<string>(T.Key, StringComparer.OrdinalIgnoreCase);
        // Without every key column the upsert could not hit the existing row and might insert a
        // second one.
        if (!keys2.All(k => cols.Any(c => string.Equals(c.c.Name, k, StringComparison.OrdinalIgnoreCase)))) return false;

        var sb = new StringBuilder();
        sb.Append("INSERT INTO ").Append(SyncV2Schema.Q(T.Name)).Append(" (")
            .Append(string.Join(",", cols.Select(c => SyncV2Schema.Q(c.c.Name)))).Append(") VALUES (")
            .Append(string.Join(",", cols.Select((_, i) => "@v" + i))).Append(")");
        var upd = cols.Where(c => !keys2.Contains(c.c.Name))
                      .Select(c => SyncV2Schema.Q(c.c.Name) + "=VALUES(" + SyncV2Schema.Q(c.c.Name) + ")").ToList();
        // When every column is a key column, a no-op assignment keeps ON DUPLICATE KEY UPDATE
        // valid. For a table keyed on (a,b) it emits `a`=`a`, so replaying the row does not fail
        // on the duplicate.
        sb.Append(" ON DUPLICATE KEY UPDATE ")
          .Append(upd.Count > 0 ? string.Join(",", upd) : SyncV2Schema.Q(cols[0].c.Name) + "=" + SyncV2Schema.Q(cols[0].c.Name));

        // This runs before the upsert so the lookup reads the accounts the row held before it was
        // overwritten. That is how a row moved from one account to another marks both.
        await NoteImpactAsync(conn, tx, T, row, row, impact, ct);
        await using var cmd = new MySqlCommand(sb.ToString(), conn, tx);
        for (var i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue("@v" + i, ToParam(cols[i].v, cols[i].c));
        await cmd.ExecuteNonQueryAsync(ct);
        return true;
    }

    // Notes what an applied row means for the local recomputes: stock, changed or
    // deleted items, and the accounts the row posts to. A null image means a delete.
    private static async Task NoteImpactAsync(MySqlConnection conn, MySqlTransaction tx, V2Table T,
        JsonElement keySource, JsonElement? image, Impact impact, CancellationToken ct)
    {
        if (StockSources.Contains(T.Name))
            impact.Stock = true;

        // items.UID is the quantity key, so a catalogue change refreshes that row and
        // nothing else. A hard delete can no longer be refreshed -- the id has left the
        // table -- so it is dropped from the cache instead.
        if (string.Equals(T.Name, "items", StringComparison.OrdinalIgnoreCase)
            && keySource.ValueKind == JsonValueKind.Object
            && TryGet(keySource, "UID", out var uidEl) && uidEl.ValueKind == JsonValueKind.String)
        {
            var uid = uidEl.GetString() ?? "";
            if (uid.Length > 0)
                (image is null ? impact.ItemsDeleted : impact.ItemsChanged).Add(uid);
        }

        if (!LedgerColumns.TryGetValue(T.Name, out var cols)) return;
        // Only ledger columns the local table actually has are read, so the lookup never names an
        // absent column.
        var present = cols.Where(c => T.Columns.Any(x => string.Equals(x.Name, c, StringComparison.OrdinalIgnoreCase))).ToList();
        if (present.Count == 0) return;
        // "0" is added for every applied ledger-table row, even when the row carries no account
        // values.
        impact.Accounts.Add("0");

        void Add(JsonElement r)
        {
            foreach (var c in present)
                if (TryGet(r, c, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                    AddAccount(impact, v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText());
        }

        if (image is { } after) Add(after);

        // Rows can move between accounts, so the accounts the stored row holds before
        // the apply are noted too.
        var keys = SyncV2Schema.KeyColumns(T).ToList();
        var lookup = "SELECT " + string.Join(",", present.Select(SyncV2Schema.Q)) +
                     " FROM " + SyncV2Schema.Q(T.Name) + " WHERE " +
                     string.Join(" AND ", keys.Select((k, i) => $"{SyncV2Schema.Q(k.Name)} <=> @k{i}"));
        await using var sel = new MySqlCommand(lookup, conn, tx);
        for (var i = 0; i < keys.Count; i++)
            if (!TryGet(keySource, keys[i].Name, out var v)) return;
            else sel.Parameters.AddWithValue("@k" + i, ToParam(v, keys[i]));

        await using var rd = await sel.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
            for (var k = 0; k < present.Count; k++)
                if (!rd.IsDBNull(k))
                    AddAccount(impact, rd.GetValue(k)?.ToString());
    }

    // A tiny sanity bound only.
    private static void AddAccount(Impact impact, string? id)
    {
        id = id?.Trim();
        // Trimmed ids that are empty or longer than 64 characters are dropped.
        if (!string.IsNullOrEmpty(id) && id.Length <= 64)
            impact.Accounts.Add(id);
    }

    private static bool TryGet(JsonElement obj, string name, out JsonElement value)
    {
        // The name match is case-insensitive, and the first matching property wins.
        foreach (var x in obj.EnumerateObject())
            if (string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) { value = x.Value; return true; }
        value = default; return false;
    }

    internal static object ToParam(JsonElement v, V2Column col)
    {
        // Booleans become 1/0. Objects and arrays pass as their raw JSON text.
        return v.ValueKind switch
        {
            JsonValueKind.Null or JsonValueKind.Undefined => DBNull.Value,
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            JsonValueKind.String => v.GetString() ?? "",
            // Numbers pass as their raw text, so large BIGINT/DECIMAL values keep
            // their precision.
            JsonValueKind.Number => v.GetRawText(),
            _ => v.GetRawText(),
        };
    }

    private static async Task<string?> GetStateAsync(MySqlConnection conn, string key, CancellationToken ct)
    {
        await using var cmd = new MySqlCommand("SELECT `v` FROM `sync_state` WHERE `k` = @k", conn);
        cmd.Parameters.AddWithValue("@k", key);
        // A NULL value comes back as DBNull, whose text is empty, so the callers' parsers treat it
        // like a missing key.
        return await cmd.ExecuteScalarAsync(ct) is { } v ? v.ToString() : null;
    }

    private static async Task SetStateAsync(MySqlConnection conn, MySqlTransaction tx, string key, string value, CancellationToken ct)
    {
        await using var cmd = new MySqlCommand(
            "INSERT INTO `sync_state` (`k`,`v`) VALUES (@k,@v) ON DUPLICATE KEY UPDATE `v` = VALUES(`v`)", conn, tx);
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}

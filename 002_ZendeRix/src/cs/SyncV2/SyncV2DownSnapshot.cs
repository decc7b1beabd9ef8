/*
 * Replaces local table contents with a full snapshot fetched from the sync server. RunAsync
 * refuses to start while sync_outbox holds rows, or when no base payload exists outside download
 * mode. It then opens the snapshot with a begin call and pages each usable table through chunk
 * calls into a "_snap_"-prefixed copy. Only after every table is staged does SwapAsync copy the
 * staged rows into the real tables, and FinishAsync record the snapshot sequence in sync_state.
 * Every step uses the one connection passed in, and SwapAsync restores the session settings it
 * changes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace ZendeRix.cs.SyncV2;

internal static class SyncV2DownSnapshot
{
    /// <summary>
    /// Rows asked for per chunk call; StageRowsAsync splits each reply again into inserts of at
    /// most 500 rows.
    /// </summary>
    private const int ChunkRows = 2000;
    private const string StagePrefix = "_snap_";

    /// <summary>
    /// Result of one run: Ok is true only while Code is empty, so every early return sets Code, and
    /// Tables is filled only on success.
    /// </summary>
    internal sealed class Outcome
    {
        public string Code = "";
        public string Detail = "";
        public int Tables;
        public int Rows;
        public bool Ok => Code.Length == 0;
    }

    internal static async Task<Outcome> RunAsync(MySqlConnection conn, SyncV2Client.Device dev,
        Dictionary<string, V2Table> schema, PelbeVanBaseLanes.BaseInfo baseInfo, CancellationToken ct, bool download = false)
    {
        var outcome = new Outcome();
        await using (var p = new MySqlCommand("SELECT COUNT(*) FROM `sync_outbox`", conn))
        {
            // Any pending outbox row stops the run before the server is contacted, because the
            // swap deletes and re-inserts whole tables.
            if (Convert.ToInt64(await p.ExecuteScalarAsync(ct)) > 0)
            {
                outcome.Code = "outbox_pending";
                return outcome;
            }
        }

        object? baseObj = baseInfo == null ? null : baseInfo.Payload();
        // With download set, no base payload is needed, and the begin and chunk bodies carry the
        // download flag instead of baseInfo.
        if (baseObj == null && !download)
        {
            outcome.Code = "base_required";
            return outcome;
        }
        V2Reply d = await SyncV2Client.CallAsync(dev, HttpMethod.Post, "/v2/sync/down/begin",
            download ? JsonSerializer.SerializeToUtf8Bytes(new { download = true })
                     : JsonSerializer.SerializeToUtf8Bytes(new { baseInfo = baseObj }),
            TimeSpan.FromSeconds(60), ct);
        if (!d.Ok)
        {
            // The server's own code is kept when it sends one; the generic code is only a
            // fallback.
            outcome.Code = d.Code.Length > 0 ? d.Code : "down_begin_failed";
            outcome.Detail = d.Detail;
            return outcome;
        }
        // The sequence is read now but written as pull_seq only in FinishAsync, after every table
        // has been swapped.
        long snapshotSeq = d.Body.GetProperty("snapshot_seq").GetInt64();
        var staged = new List<V2Table>();
        foreach (JsonElement ej in d.Body.GetProperty("tables").EnumerateArray())
        {
            // Tables that are unknown locally, not allowed, or without a key are skipped: not
            // staged, not swapped and not counted.
            V2Table? T = Local(schema, ej.GetProperty("name").GetString() ?? "");
            if (T == null)
            {
                continue;
            }
            await StageBeginAsync(conn, T, ct);
            // Paging cursor: null on the first request, then the "last" value from each reply is
            // sent back until the server reports done.
            JsonElement? last = null;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                V2Reply r = await SyncV2Client.CallAsync(dev, HttpMethod.Post, "/v2/sync/down/chunk",
                    download ? JsonSerializer.SerializeToUtf8Bytes(new { download = true, table = T.Name, last, limit = ChunkRows })
                             : JsonSerializer.SerializeToUtf8Bytes(new { baseInfo = baseObj, table = T.Name, last, limit = ChunkRows }),
                    TimeSpan.FromSeconds(120), ct);
                if (!r.Ok)
                {
                    outcome.Code = r.Code.Length > 0 ? r.Code : "down_chunk_failed";
                    // A failed chunk returns before any swap, so the real tables stay as they were
                    // and already-filled stage tables remain until the next StageBeginAsync drops
                    // them.
                    return outcome;
                }
                // Counts the rows received in the reply, including any part that StageRowsAsync
                // skips because none of its columns match.
                outcome.Rows += await StageRowsAsync(conn, T, r.Body.GetProperty("rows"), ct);
                if (r.Body.GetProperty("done").ValueKind == JsonValueKind.True)
                {
                    break;
                }
                // Clone detaches the cursor from the reply's JSON document so it stays usable for
                // the next request.
                last = r.Body.GetProperty("last").Clone();
            }
            staged.Add(T);
        }
        await SwapAsync(conn, staged, ct);
        await FinishAsync(conn, snapshotSeq, ct);
        outcome.Tables = staged.Count;
        return outcome;
    }

    /// <summary>
    /// Tries an exact dictionary lookup first, then a case-insensitive match on the table name; a
    /// table without a Key counts as unusable.
    /// </summary>
    internal static V2Table? Local(Dictionary<string, V2Table> schema, string name)
    {
        if (!SyncV2Schema.TableAllowed(name) || SyncV2Puller.NeverApply.Contains(name))
        {
            return null;
        }
        if (!schema.TryGetValue(name, out V2Table? T))
        {
            T = schema.Values.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        return T is { Key: not null } ? T : null;
    }

    private static string Stage(V2Table T) => StagePrefix + T.Name;

    private static IEnumerable<V2Column> Writable(V2Table T) => T.Columns.Where(c => !c.IsGenerated);

    /// <summary>
    /// MySQL identifiers allow 64 characters, so with the six-character prefix only table names of
    /// up to 58 characters can be staged. CREATE TABLE LIKE gives the stage the live table's
    /// columns and indexes, and any old stage is dropped first.
    /// </summary>
    internal static async Task StageBeginAsync(MySqlConnection conn, V2Table T, CancellationToken ct)
    {
        if (Stage(T).Length > 64)
        {
            throw new InvalidOperationException("table name too long to stage: " + T.Name);
        }
        await SyncV2Schema.Exec(conn, "DROP TABLE IF EXISTS " + SyncV2Schema.Q(Stage(T)), ct);
        await SyncV2Schema.Exec(conn, "CREATE TABLE " + SyncV2Schema.Q(Stage(T)) + " LIKE " + SyncV2Schema.Q(T.Name), ct);
    }

    internal static async Task<int> StageRowsAsync(MySqlConnection conn, V2Table T, JsonElement rows, CancellationToken ct)
    {
        if (rows.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }
        List<V2Column> cols = Writable(T).ToList();
        var items = rows.EnumerateArray().ToList();
        const int part = 500;
        for (int i = 0; i < items.Count; i += part)
        {
            List<JsonElement> chunk = items.Skip(i).Take(part).ToList();
            // The column list for each part of up to 500 rows comes from the part's first row: a
            // column missing there is left out for the whole part, while a column missing from a
            // later row is bound as NULL.
            List<V2Column> use = cols.Where(c => chunk[0].EnumerateObject()
                .Any(p => string.Equals(p.Name, c.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (use.Count == 0)
            {
                continue;
            }
            var sb = new StringBuilder($"INSERT INTO {SyncV2Schema.Q(Stage(T))} ({string.Join(",", use.Select(c => SyncV2Schema.Q(c.Name)))}) VALUES ");
            await using var cmd = new MySqlCommand { Connection = conn };
            for (int r = 0; r < chunk.Count; r++)
            {
                if (r > 0)
                {
                    sb.Append(',');
                }
                sb.Append('(');
                for (int c = 0; c < use.Count; c++)
                {
                    if (c > 0)
                    {
                        sb.Append(',');
                    }
                    // Parameter names are unique per row and column, e.g. row 3, column 1 is
                    // @p3_1; a full part of 500 rows with 10 columns binds 5000 parameters.
                    string pname = $"@p{r}_{c}";
                    sb.Append(pname);
                    JsonElement v = default;
                    bool present = false;
                    foreach (JsonProperty pr in chunk[r].EnumerateObject())
                    {
                        if (string.Equals(pr.Name, use[c].Name, StringComparison.OrdinalIgnoreCase)) { v = pr.Value; present = true; break; }
                    }
                    cmd.Parameters.AddWithValue(pname, present ? SyncV2Puller.ToParam(v, use[c]) : DBNull.Value);
                }
                sb.Append(')');
            }
            cmd.CommandText = sb.ToString();
            cmd.CommandTimeout = 300;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // Returns how many array elements arrived, not how many rows were inserted.
        return items.Count;
    }

    internal static async Task SwapAsync(MySqlConnection conn, IEnumerable<V2Table> tables, CancellationToken ct)
    {
        string sqlMode;
        await using (var sm = new MySqlCommand("SELECT @@SESSION.sql_mode", conn))
        {
            sqlMode = (await sm.ExecuteScalarAsync(ct))?.ToString() ?? "";
        }
        // The current sql_mode is read first so that the finally block can put it back. With
        // foreign key checks off, the tables can be emptied and refilled in any order.
        await SyncV2Schema.Exec(conn, "SET @pelbevan_sync_apply = 1, SESSION foreign_key_checks = 0, SESSION sql_mode = 'NO_ENGINE_SUBSTITUTION'", ct);
        try
        {
            foreach (V2Table T in tables)
            {
                // Columns in SkippedBinary are not in the snapshot. Their values are copied from
                // the live row with the same key into the stage before the delete, so they survive
                // the swap; stage rows without a live match keep whatever the stage holds.
                List<string> keep = T.SkippedBinary.Select(c => SyncV2Schema.Q(c.Name)).ToList();
                string writable = string.Join(",", Writable(T).Select(c => SyncV2Schema.Q(c.Name)).Concat(keep));
                // Each table commits on its own, so a failure on a later table leaves the earlier
                // tables already replaced.
                await using MySqlTransaction tx = await conn.BeginTransactionAsync(ct);
                if (keep.Count > 0 && T.Key is { Count: > 0 })
                {
                    string on = string.Join(" AND ", T.Key.Select(k => "s." + SyncV2Schema.Q(k) + " = l." + SyncV2Schema.Q(k)));
                    string sets = string.Join(",", keep.Select(c => "s." + c + " = l." + c));
                    await using var upd = new MySqlCommand($"UPDATE {SyncV2Schema.Q(Stage(T))} s JOIN {SyncV2Schema.Q(T.Name)} l ON {on} SET {sets}", conn, tx)
                    { CommandTimeout = 600 };
                    await upd.ExecuteNonQueryAsync(ct);
                }
                await using (var del = new MySqlCommand("DELETE FROM " + SyncV2Schema.Q(T.Name), conn, tx) { CommandTimeout = 600 })
                {
                    await del.ExecuteNonQueryAsync(ct);
                }
                await using (var ins = new MySqlCommand($"INSERT INTO {SyncV2Schema.Q(T.Name)} ({writable}) SELECT {writable} FROM {SyncV2Schema.Q(Stage(T))}", conn, tx) { CommandTimeout = 600 })
                {
                    await ins.ExecuteNonQueryAsync(ct);
                }
                await tx.CommitAsync(ct);
                // The stage is dropped only after the commit, so a failed swap leaves its staged
                // rows in place.
                await SyncV2Schema.Exec(conn, "DROP TABLE IF EXISTS " + SyncV2Schema.Q(Stage(T)), ct);
            }
        }
        finally
        {
            await using var rs = new MySqlCommand("SET @pelbevan_sync_apply = NULL, SESSION foreign_key_checks = 1, SESSION sql_mode = @m", conn);
            rs.Parameters.AddWithValue("@m", sqlMode);
            // Runs with CancellationToken.None so the session is restored even when the swap was
            // cancelled.
            await rs.ExecuteNonQueryAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Writes all markers in one transaction. A null value deletes the key, so pull_rewind_at is
    /// cleared, and every other key is upserted; the timestamp is local time.
    /// </summary>
    internal static async Task FinishAsync(MySqlConnection conn, long snapshotSeq, CancellationToken ct)
    {
        await using MySqlTransaction tx = await conn.BeginTransactionAsync(ct);
        foreach (var kv in new[]
        {
            ("pull_seq", snapshotSeq.ToString()),
            ("pull_rewind_at", (string?)null),
            ("derived_stock", "1"),
            ("derived_accounts", "*"),
            ("down_snapshot_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
        })
        {
            await using var up = new MySqlCommand(
                kv.Item2 == null ? "DELETE FROM `sync_state` WHERE `k` = @k"
                                 : "INSERT INTO `sync_state` (`k`,`v`) VALUES (@k,@v) ON DUPLICATE KEY UPDATE `v` = VALUES(`v`)",
                conn, tx);
            up.Parameters.AddWithValue("@k", kv.Item1);
            if (kv.Item2 != null) up.Parameters.AddWithValue("@v", kv.Item2);
            await up.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }
}

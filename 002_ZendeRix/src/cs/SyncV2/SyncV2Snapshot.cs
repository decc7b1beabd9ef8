/*
 * Re-seeds the cloud copy of the local MySQL data. RunAsync opens a read-only consistent-snapshot
 * transaction and records every sync_outbox seq visible in it. StreamAsync then sends the schema,
 * begins a cloud snapshot, streams each accepted syncable table through SendTableAsync as chunked
 * POSTs, and commits the snapshot. The local transaction is committed in a finally block, and the
 * recorded seqs are returned only when the cloud commit succeeded, so the caller trims only
 * backlog rows the snapshot really contains.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using MySqlConnector;
using ZendeRix.cs.SyncV2;

namespace ZendeRix.cs.SyncV2;

/// <summary>
/// Re-seeds the client's cloud slice over HTTPS chunks.
///
/// Consistency: a REPEATABLE READ transaction with a consistent read snapshot streams every
/// syncable table; the outbox backlog captured in the SAME snapshot is handed back so the caller can
/// trim it once the snapshot is committed.
/// </summary>
internal static class SyncV2Snapshot
{
    /// <summary>
    /// Ok is set only after the cloud commit succeeds; on failure Code holds the error code, with
    /// the table name appended when a table failed.
    /// </summary>
    internal sealed class Result
    {
        public bool Ok;
        public int Tables;
        public long Rows;
        /// <summary>Backlog rows (sync_outbox seq) the snapshot covers — trim only after commit.</summary>
        public List<long> CoveredSeqs = new();
        public string Code = "";
    }

    /// <summary>
    /// Rows fetched per SELECT page, independent of chunk size.
    /// </summary>
    private const int PageRows = 2000;
    /// <summary>
    /// The chunk size is counted as string length plus one separator per row, which is characters
    /// rather than UTF-8 bytes.
    /// </summary>
    private const int ChunkBytes = 1_572_864;
    private const int ChunkRows = 10_000;

    /// <summary>
    /// Makes up to four calls, retrying only the listed transient codes and waiting 3, 6, 9 and 12
    /// seconds after each failed call. Any other code returns at once, and cancellation during a
    /// wait throws.
    /// </summary>
    private static async Task<V2Reply> CallWithRetryAsync(SyncV2Client.Device dev, string path, byte[] body, CancellationToken ct)
    {
        var r = V2Reply.Local("network");
        for (var attempt = 0; attempt < 4 && !ct.IsCancellationRequested; attempt++)
        {
            r = await SyncV2Client.CallAsync(dev, HttpMethod.Post, path, body, TimeSpan.FromMinutes(3), ct);
            if (r.Ok || r.Code is not ("retry" or "network" or "timeout" or "rate_limited" or "server_error" or "cloud_db_unreachable" or "bad_reply"))
                return r;
            await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), ct);
        }
        return r;
    }

    /// <summary>
    /// The rows are already JSON object text produced by MySQL, so they are joined raw. Only the
    /// snapshot id and table name go through the serializer for escaping.
    /// </summary>
    private static byte[] ChunkBody(string snapshotId, string table, int part, List<string> rows, bool last)
    {
        var sb = new StringBuilder(rows.Sum(r => r.Length + 1) + 200);
        sb.Append("{\"snapshot_id\":").Append(JsonSerializer.Serialize(snapshotId));
        sb.Append(",\"table\":").Append(JsonSerializer.Serialize(table));
        sb.Append(",\"part\":").Append(part);
        sb.Append(",\"last\":").Append(last ? "true" : "false");
        sb.Append(",\"rows\":[").AppendJoin(',', rows).Append("]}");
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Streams one table's rows under the caller's consistent snapshot transaction as chunks of
    /// JSON row objects, paging by keyset over the key columns. Returns (rows, "") or (null, error code).
    /// </summary>
    private static async Task<(long? Rows, string Code)> SendTableAsync(MySqlConnection conn, SyncV2Client.Device dev,
        string snapshotId, V2Table t, Action<string> progress, CancellationToken ct)
    {
        var keyCols = SyncV2Schema.KeyColumns(t).ToList();
        var keyList = string.Join(",", keyCols.Select(c => SyncV2Schema.Q(c.Name)));
        // Keyset pagination: row comparison over the key columns.
        var basePredicate = $"SELECT {keyList}, CAST({SyncV2Schema.JsonObject(t.Columns, SyncV2Schema.Q(t.Name))} AS CHAR) FROM {SyncV2Schema.Q(t.Name)}";
        // Row-value comparison resumes strictly after the last key read, which relies on the key
        // columns being unique and matching the ORDER BY.
        var cursorPredicate = " WHERE (" + keyList + ") > (" + string.Join(",", keyCols.Select((_, i) => "@k" + i)) + ")";

        object[]? last = null;
        var pending = new List<string>();
        var pendingBytes = 0;
        var part = 0;
        long sent = 0;

        // On success the part number advances and the buffer resets. On failure the buffer is kept
        // and the code is returned to stop the table.
        async Task<string?> flush(bool final)
        {
            var br = await CallWithRetryAsync(dev, "/v2/sync/snapshot/chunk",
                ChunkBody(snapshotId, t.Name, part, pending, final), ct);
            if (!br.Ok)
            {
                MessageBox2.GetService().Debug($"Sync v2 snapshot {t.Name} part {part}: {br.Code} {(br.Body.ValueKind == JsonValueKind.Undefined ? "" : br.Body.GetRawText())}", "SyncV2");
                return br.Code;
            }
            sent += pending.Count;
            part++;
            pending.Clear();
            pendingBytes = 0;
            progress($"Snapshot: {t.Name} ({sent:N0} rows)");
            return null;
        }

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The first query has no cursor, and later queries continue after the last key.
            var sql = basePredicate + (last is null ? "" : cursorPredicate) + $" ORDER BY {keyList} LIMIT {PageRows}";
            await using var cmd = new MySqlCommand(sql, conn);
            cmd.CommandTimeout = 300;
            // Parameters are bound positionally as @k0, @k1 and so on, in the same order as
            // keyCols.
            if (last is not null) for (var i = 0; i < keyCols.Count; i++) cmd.Parameters.AddWithValue("@k" + i, last[i]);
            var page = 0;
            await using (var r = await cmd.ExecuteReaderAsync(ct))
            {
                while (await r.ReadAsync(ct))
                {
                    page++;
                    last = new object[keyCols.Count];
                    // The cursor advances on every row read, so rows left unread after an early
                    // break are fetched again by the next query.
                    for (var i = 0; i < keyCols.Count; i++) last[i] = r.GetValue(i);
                    var row = r.GetString(keyCols.Count);
                    pending.Add(row);
                    pendingBytes += row.Length + 1;
                    // Stops reading mid-page once the chunk is full. For example, with rows of
                    // about 1,000 characters, the chunk fills at 1,572 rows, and the next query
                    // starts after the 1,572nd key.
                    if (pendingBytes >= ChunkBytes || pending.Count >= ChunkRows) break;
                }
            }
            if (pendingBytes >= ChunkBytes || pending.Count >= ChunkRows)
            {
                var err = await flush(false);
                if (err is not null) return (null, err);
                continue; // more rows may remain on this page
            }
            // A short page without a flush means the table is exhausted, so any pending rows go
            // out in the final flush.
            if (page >= PageRows) continue; // full page, definitely more follows
            break;
        }
        // Always sent, even with nothing pending, so an empty table still produces one part marked
        // last.
        var last2 = await flush(true);
        return last2 is not null ? (null, last2) : (sent, "");
    }

    internal static async Task<Result> RunAsync(MySqlConnection conn, SyncV2Client.Device dev,
        Action<string> progress, CancellationToken ct, object? beginBody = null)
    {
        var res = new Result();
        var schema = await SyncV2Schema.ReadAsync(conn, ct);
        var tables = schema.Values.Where(t => t.Syncable).OrderBy(t => t.Name, StringComparer.Ordinal).ToList();

        // The isolation level must be set before the transaction starts, so that every later read
        // sees the same snapshot.
        await SyncV2Schema.Exec(conn, "SET SESSION TRANSACTION ISOLATION LEVEL REPEATABLE READ", ct);
        await SyncV2Schema.Exec(conn, "START TRANSACTION WITH CONSISTENT SNAPSHOT, READ ONLY", ct);
        try
        {
            // The outbox is read inside the snapshot, so the seqs correspond to exactly the data
            // being streamed.
            await using (var bc = new MySqlCommand("SELECT `seq` FROM `sync_outbox`", conn))
            await using (var br = await bc.ExecuteReaderAsync(ct))
                while (await br.ReadAsync(ct)) res.CoveredSeqs.Add(br.GetInt64(0));

            await StreamAsync(conn, dev, schema, tables, res, progress, ct, beginBody);
        }
        finally
        {
            // Uses CancellationToken.None so the read-only transaction still ends after
            // cancellation or an exception.
            await SyncV2Schema.Exec(conn, "COMMIT", CancellationToken.None);
        }
        if (!res.Ok) res.CoveredSeqs.Clear(); // only commit covers the backlog
        return res;
    }

    private static async Task StreamAsync(MySqlConnection conn, SyncV2Client.Device dev,
        Dictionary<string, V2Table> schema, List<V2Table> tables, Result res, Action<string> progress, CancellationToken ct, object? beginBody = null)
    {
        progress("Snapshot: sending table structure…");
        var (accepted, refused, code) = await SyncV2Uploader.SendSchemaAsync(dev, schema,
            tables.Select(t => t.Name), ct);
        // A refused schema stops the run before any snapshot is begun on the cloud.
        if (!accepted) { res.Code = code; return; }
        // Tables the cloud refused keep their current cloud rows and are left out of the snapshot.
        tables = tables.Where(t => !refused.Contains(t.Name)).ToList();
        if (refused.Count > 0)
            MessageBox2.GetService().Debug(
                "Sync v2 snapshot leaves out: " + string.Join(", ", refused), "SyncV2");
        // The backlog of a refused table is not covered by this snapshot, so the whole backlog is kept.
        if (refused.Count > 0) res.CoveredSeqs.Clear();

        // Without a beginBody, an empty JSON object is posted.
        var begin = await CallWithRetryAsync(dev, "/v2/sync/snapshot/begin", SyncV2Client.Json(beginBody ?? new { }), ct);
        if (!begin.Ok) { res.Code = begin.Code; return; }
        var snapshotId = begin.Body.GetProperty("snapshot_id").GetString() ?? "";

        try
        {
            foreach (var t in tables)
            {
                var (rows, err) = await SendTableAsync(conn, dev, snapshotId, t, progress, ct);
                // The abort is sent with CancellationToken.None and its reply is ignored. The
                // failing table's code and name go into Result.
                if (rows is null) { res.Code = err + " (" + t.Name + ")"; await SyncV2Client.CallAsync(dev, HttpMethod.Post, "/v2/sync/snapshot/abort", SyncV2Client.Json(new { snapshot_id = snapshotId }), TimeSpan.FromSeconds(60), CancellationToken.None); return; }
                res.Rows += rows.Value;
                res.Tables++;
            }

            progress("Snapshot: switching the cloud over…");
            // The commit names only the tables actually streamed, since refused ones were filtered
            // out above.
            var commit = await CallWithRetryAsync(dev, "/v2/sync/snapshot/commit",
                SyncV2Client.Json(new { snapshot_id = snapshotId, tables = tables.Select(t => t.Name) }), ct);
            // A failed commit returns without an abort call, and Ok stays false.
            if (!commit.Ok) { res.Code = commit.Code; return; }
            res.Ok = true;
        }
        catch
        {
            // Exceptions, including cancellation, abort the cloud snapshot and are rethrown.
            // RunAsync's finally still commits the local transaction.
            await SyncV2Client.CallAsync(dev, HttpMethod.Post, "/v2/sync/snapshot/abort",
                SyncV2Client.Json(new { snapshot_id = snapshotId }), TimeSpan.FromSeconds(60), CancellationToken.None);
            throw;
        }
    }
}

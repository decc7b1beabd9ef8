using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace ZendeRix.cs.SyncV2
{
    // The v2 upload pass. It drains `sync_outbox`; the entries carry no data: a U row is joined
    // back to the table, the live row is read as JSON and inlined, and D rows ship without an image.
    internal static class SyncV2Uploader
    {
        // Caps on one batch.
        private const int MaxRows = 500;
        /// <summary>
        /// 2,097,152 bytes, compared against the character estimate in Fit.
        /// </summary>
        private const int MaxBytes = 2 * 1024 * 1024;
        private const int KeysPerQuery = 200;

        internal enum PassResult
        {
            Drained, // queue empty
            MoreLeft, // batch cap reached, more entries pending
            Busy, // cloud held the push lock
            Retry, // transient failure; caller backs off
            Stop // permanent failure that needs operator attention
        }

        internal sealed class PushOutcome
        {
            public PassResult Result;
            public int Applied;
            public int Rejected;
            public string Code = "";
            public string Detail = "";
        }

        // The oldest unsent entries, oldest first. The key is rendered to text so one reader
        // serves single-column and composite primary keys alike.
        private sealed class Row
        {
            public long Seq;
            public string Tbl = "";
            public string Op = "";
            public string? Pk;
            public string? Image; // the live row as JSON; null for D and for a gone row
            public bool Gone; // U but the row is missing; treated as done
        }

        private static async Task<List<Row>> ReadBatchAsync(MySqlConnection conn, CancellationToken ct)
        {
            var rows = new List<Row>();
            await using var cmd = new MySqlCommand(
                $"SELECT `seq`, `tbl`, `op`, CAST(`pk` AS CHAR) FROM `sync_outbox` ORDER BY `seq` LIMIT {MaxRows}", conn);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                rows.Add(new Row
                {
                    Seq = r.GetInt64(0),
                    Tbl = r.GetString(1),
                    Op = r.GetString(2),
                    Pk = r.IsDBNull(3) ? null : r.GetString(3)
                });
            }
            return rows;
        }

        // One key value as the MySQL parameter the key tuple needs.
        private static object KeyParam(JsonElement v) => v.ValueKind switch
        {
            JsonValueKind.String => v.GetString()!,
            JsonValueKind.Null => DBNull.Value,
            _ => v.GetRawText() // numbers, true, false: passed as their JSON text
        };

        // Reads the live row behind every update entry, grouped by table so each table is fetched
        // with one query per chunk of keys, and fills in Image. A key that no longer exists
        // marks the row gone.
        private static async Task LoadImagesAsync(MySqlConnection conn,
            Dictionary<string, V2Table> schema, List<Row> rows, CancellationToken ct)
        {
            foreach (var group in rows.Where(r => r.Op == "U").GroupBy(r => r.Tbl, StringComparer.OrdinalIgnoreCase))
            {
                if (!schema.TryGetValue(group.Key, out var t) || !t.Syncable)
                {
                    // Gone entries are deleted as done without being sent. So a U entry for an
                    // unknown or unsyncable table leaves the queue unsent, and so does a keyless
                    // entry (below); the table's keyed entries still ship.
                    foreach (var r in group) r.Gone = true; // no table: nothing to ship
                    continue;
                }
                var keyCols = SyncV2Schema.KeyColumns(t).ToList();
                var keyJson = SyncV2Schema.JsonObject(keyCols, SyncV2Schema.Q(t.Name));
                var select = $"SELECT CAST({keyJson} AS CHAR), "
                           + $"CAST({SyncV2Schema.JsonObject(t.Columns, SyncV2Schema.Q(t.Name))} AS CHAR) "
                           + $"FROM {SyncV2Schema.Q(t.Name)} WHERE ";
                // A single-column key compares the bare column. A composite key uses a row
                // constructor matched against (@k0,@k1) tuples.
                var tuple = keyCols.Count == 1
                    ? SyncV2Schema.Q(keyCols[0].Name)
                    : "(" + string.Join(",", keyCols.Select(c => SyncV2Schema.Q(c.Name))) + ")";

                var images = new Dictionary<string, string>(StringComparer.Ordinal);
                // Duplicate entries for one row share a single lookup, and each gets the same
                // image.
                var keys = group.Where(r => r.Pk != null).Select(r => r.Pk!).Distinct(StringComparer.Ordinal).ToList();
                for (var i = 0; i < keys.Count; i += KeysPerQuery)
                {
                    // 300 seconds per key chunk.
                    await using var cmd = new MySqlCommand { Connection = conn, CommandTimeout = 300 };
                    var tuples = new List<string>();
                    var p = 0;
                    foreach (var pkText in keys.Skip(i).Take(KeysPerQuery))
                    {
                        using var pk = JsonDocument.Parse(pkText);
                        var parts = new List<string>();
                        foreach (var c in keyCols)
                        {
                            // The counter runs across all keys of the chunk, so every placeholder
                            // is unique in the command. One chunk binds KeysPerQuery times the
                            // number of key columns.
                            var name = "@k" + p++;
                            parts.Add(name);
                            cmd.Parameters.AddWithValue(name,
                                pk.RootElement.TryGetProperty(c.Name, out var v) ? KeyParam(v) : DBNull.Value);
                        }
                        tuples.Add(keyCols.Count == 1 ? parts[0] : "(" + string.Join(",", parts) + ")");
                    }
                    cmd.CommandText = select + tuple + " IN (" + string.Join(",", tuples) + ")";
                    await using var r = await cmd.ExecuteReaderAsync(ct);
                    while (await r.ReadAsync(ct))
                        images[r.GetString(0)] = r.GetString(1);
                }
                foreach (var row in group)
                    if (row.Pk != null && images.TryGetValue(row.Pk, out var img)) row.Image = img;
                    else row.Gone = true;
            }
        }

        // The longest prefix of the ordered queue that fits the body caps. Always takes the
        // first usable row so one oversized row cannot wedge the uploader behind an estimate.
        private static List<Row> Fit(List<Row> rows)
        {
            var take = new List<Row>();
            var bytes = 0;
            foreach (var r in rows)
            {
                // Gone rows cost nothing because they are never sent. A shipped row is estimated
                // in characters, plus 40 for its framing. For example, table "items" (5), a key
                // {"id":7} (8) and a 100-character image give 153.
                var est = r.Gone ? 0 : r.Tbl.Length + (r.Pk?.Length ?? 0) + (r.Image?.Length ?? 0) + 40;
                // The break is allowed only after a shipped row is in the batch. So the first live
                // row always goes, even if it alone is over MaxBytes, and any leading gone rows
                // ride along free.
                if (take.Any(x => !x.Gone) && bytes + est > MaxBytes) break;
                take.Add(r);
                bytes += est;
            }
            return take;
        }

        // batch_id is a SHA-256 of the serialised changes with its version and variant bits
        // forced to v5, so an identical retry can be recognised and an edited one cannot be.
        private static byte[] BuildBody(IEnumerable<Row> rows, PelbeVanBaseLanes.BaseInfo? baseInfo = null)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartArray();
                foreach (var r in rows)
                {
                    w.WriteStartObject();
                    w.WriteNumber("seq", r.Seq);
                    w.WriteString("tbl", r.Tbl);
                    w.WriteString("op", r.Op);
                    // Key and image are written as raw JSON. The writer validates them, so
                    // malformed text throws instead of corrupting the body.
                    if (r.Pk != null) { w.WritePropertyName("pk"); w.WriteRawValue(r.Pk); }
                    if (r.Image != null) { w.WritePropertyName("row"); w.WriteRawValue(r.Image); }
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            // The id is hashed over the changes array only. A retry with the same rows gets the
            // same id even if the base payload differs.
            var line = ms.ToArray();
            var hash = SHA256.HashData(line);
            // Keeps the high nibble of byte 6 at 5 and the top two bits of byte 8 at 10, the UUID
            // v5 version and variant marks. For example, 0xA3 at byte 6 becomes 0x53.
            hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
            hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
            // Only the first 16 of the 32 hash bytes are used, which gives 32 hex characters. The
            // next line groups them 8-4-4-4-12.
            var h = Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
            var b = $"{h[..8]}-{h.Substring(8, 4)}-{h.Substring(12, 4)}-{h.Substring(16, 4)}-{h.Substring(20, 12)}";

            var outMs = new List<byte>(line.Length + 80);
            // The body is stitched from bytes so the hashed changes array is sent exactly as
            // hashed.
            outMs.AddRange(Encoding.UTF8.GetBytes("{\"batch_id\":\"" + b + "\","));
            if (baseInfo != null)
                outMs.AddRange(Encoding.UTF8.GetBytes("\"base\":" + JsonSerializer.Serialize(baseInfo.Payload()) + ","));
            outMs.AddRange(Encoding.UTF8.GetBytes("\"changes\":"));
            outMs.AddRange(line);
            outMs.Add((byte)'}');
            return outMs.ToArray();
        }

        // Removes acknowledged entries from the outbox; rejected ones leave a copy in
        // sync_outbox_failed first so nothing disappears from sight.
        private static async Task ApplyAnswerAsync(MySqlConnection conn, IEnumerable<long> done,
            List<(long Seq, string Code, string Detail)> rejected, CancellationToken ct)
        {
            // The failed copy and the delete commit together, so an error leaves every entry still
            // in the outbox.
            await using var tx = await conn.BeginTransactionAsync(ct);
            // With INSERT IGNORE, a copy the failed table's keys reject is skipped instead of
            // aborting the transaction.
            foreach (var (seq, code, detail) in rejected)
            {
                await using var cmd = new MySqlCommand(
                    "INSERT IGNORE INTO `sync_outbox_failed` "
                    + "(`seq`,`tbl`,`op`,`pk`,`created_at`,`code`,`detail`) "
                    + "SELECT `seq`,`tbl`,`op`,`pk`,`created_at`,@code,@detail FROM `sync_outbox` WHERE `seq` = @seq", conn, tx);
                // The code is cut to 64 characters, while the detail is stored as given.
                cmd.Parameters.AddWithValue("@code", code.Length > 64 ? code[..64] : code);
                cmd.Parameters.AddWithValue("@detail", detail);
                cmd.Parameters.AddWithValue("@seq", seq);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            // The seqs are longs, so they are inlined as literals in chunks of MaxRows. An empty
            // list runs no delete and commits an empty transaction.
            var all = done.Concat(rejected.Select(x => x.Seq)).ToList();
            for (var i = 0; i < all.Count; i += MaxRows)
            {
                var list = string.Join(",", all.Skip(i).Take(MaxRows));
                await using var cmd = new MySqlCommand($"DELETE FROM `sync_outbox` WHERE `seq` IN ({list})", conn, tx);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
        }

        private static List<long> Seqs(JsonElement body, string name)
        {
            var list = new List<long>();
            if (body.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.Number) list.Add(e.GetInt64());
            return list;
        }

        private static List<(long Seq, string Code, string Detail)> Rejections(JsonElement body)
        {
            var list = new List<(long, string, string)>();
            if (body.TryGetProperty("rejected", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                    if (e.TryGetProperty("seq", out var s) && s.ValueKind == JsonValueKind.Number)
                        list.Add((s.GetInt64(),
                            e.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "",
                            e.TryGetProperty("detail", out var d) ? d.GetString() ?? "" : ""));
            return list;
        }

        // Sends the table specs for the named tables. Returns the tables the cloud would not take
        // so the caller routes their captures to sync_outbox_failed instead of retrying them
        // forever. A transport failure is reported through the returned code.
        internal static async Task<(bool Ok, HashSet<string> Refused, string Code)> SendSchemaAsync(
            SyncV2Client.Device dev, Dictionary<string, V2Table> schema, IEnumerable<string> tables, CancellationToken ct)
        {
            var refused = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = tables.ToList();
            var specs = names.Where(schema.ContainsKey).Select(t => schema[t]).Where(t => t.Syncable).ToList();
            foreach (var refusedTable in names.Where(t => !schema.ContainsKey(t) || !schema[t].Syncable))
                refused.Add(refusedTable);
            // Schema specs go up 100 tables per request.
            const int slice = 100; // the cloud's v2_max_schema_batch
            for (var i = 0; i < specs.Count; i += slice)
            {
                var r = await SyncV2Client.CallAsync(dev, HttpMethod.Post, "/v2/sync/schema",
                    SyncV2Client.Json(new { tables = specs.Skip(i).Take(slice).Select(SyncV2Schema.SchemaPayload) }),
                    TimeSpan.FromMinutes(5), ct);
                // Slices before the failing one have already been accepted, and the refusals found
                // so far are returned.
                if (!r.Ok) return (false, refused, r.Code);
                if (r.Body.TryGetProperty("skipped", out var skipped))
                    foreach (var s in skipped.EnumerateArray())
                    {
                        var name = s.GetProperty("table").GetString() ?? "";
                        var code = s.GetProperty("code").GetString() ?? "";
                        // A column-level skip or a key conflict does not refuse the whole table.
                        if (!s.TryGetProperty("column", out _) && code != "key_conflict") refused.Add(name);
                        MessageBox2.GetService().Debug(
                            $"Sync v2 schema: {name} {(s.TryGetProperty("column", out var c) ? c.GetString() : "")} {code}", "SyncV2");
                    }
            }
            return (true, refused, "");
        }

        // The whole pass: ship batches until the queue is empty, full, or something needs an
        // operator. Local failures propagate as exceptions; remote answers are reported through
        // the outcome.
        internal static async Task<PushOutcome> PushAsync(MySqlConnection conn, SyncV2Client.Device dev,
            Dictionary<string, V2Table> schema, int maxBatches, CancellationToken ct)
        {
            var outcome = new PushOutcome();
            var schemaSent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Read once before the loop and sent with every batch.
            var baseInfo = await PelbeVanBaseLanes.BaseInfoAsync("");
            for (var batch = 0; batch < maxBatches && !ct.IsCancellationRequested; batch++)
            {
                var all = await ReadBatchAsync(conn, ct);
                // Drained is reported only when the queue read comes back empty.
                if (all.Count == 0) { outcome.Result = PassResult.Drained; return outcome; }
                await LoadImagesAsync(conn, schema, all, ct);
                var fit = Fit(all);
                var gone = fit.Where(r => r.Gone).Select(r => r.Seq).ToList();
                var send = fit.Where(r => !r.Gone).ToList();

                if (send.Count == 0) // only rows with no live image: nothing to ship
                {
                    // A batch of only gone rows is cleared locally and still uses one of
                    // maxBatches.
                    await ApplyAnswerAsync(conn, gone, new(), ct);
                    continue;
                }

                var reply = await SyncV2Client.CallAsync(dev, HttpMethod.Post, "/v2/sync/push", BuildBody(send, baseInfo),
                    TimeSpan.FromSeconds(120), ct);
                if (reply.Ok)
                {
                    var applied = Seqs(reply.Body, "applied");
                    var rejected = Rejections(reply.Body);
                    // Gone rows are removed only with a successful answer. After a failed push
                    // they are read and re-checked on the next pass.
                    await ApplyAnswerAsync(conn, applied.Concat(gone), rejected, ct);
                    outcome.Applied += applied.Count;
                    outcome.Rejected += rejected.Count;
                    // Applied and rejected entries are already removed before this check, and so
                    // are the gone rows.
                    if (applied.Count + rejected.Count == 0)
                    {
                        // The cloud answered but made no decision on these rows. Stop rather than
                        // spin: the queue re-offers the same rows, so a second pass cannot help.
                        outcome.Result = PassResult.Retry;
                        outcome.Code = "no_progress";
                        return outcome;
                    }
                    continue;
                }

                switch (reply.Code)
                {
                    case "schema_needed":
                    {
                        // Each table's spec is sent once per pass; a table asked for again after
                        // being sent is treated as refused.
                        var needed = new List<string>();
                        if (reply.Body.TryGetProperty("tables", out var arr))
                            foreach (var t in arr.EnumerateArray()) needed.Add(t.GetString() ?? "");
                        var fresh = needed.Where(t => !schemaSent.Contains(t)).ToList();
                        // Anything already in schemaSent was sent earlier in this pass and was
                        // asked for again, so it counts as refused.
                        var refused = new HashSet<string>(needed.Where(schemaSent.Contains), StringComparer.OrdinalIgnoreCase);
                        if (fresh.Count > 0)
                        {
                            var (ok, newRefused, code) = await SendSchemaAsync(dev, schema, fresh, ct);
                            if (!ok) { outcome.Result = PassResult.Retry; outcome.Code = code; return outcome; }
                            foreach (var t in fresh) schemaSent.Add(t);
                            refused.UnionWith(newRefused);
                        }
                        if (refused.Count > 0)
                        {
                            // A refused table can never be admitted by this uploader. Move its
                            // pending captures in this batch to the failure lane now; otherwise
                            // the same queue would come back and this method would spin.
                            var rejected = send.Where(x => refused.Contains(x.Tbl))
                                .Select(x => (x.Seq, "schema_refused", "")).ToList();
                            await ApplyAnswerAsync(conn, new List<long>(), rejected, ct);
                            outcome.Rejected += rejected.Count;
                        }
                        // The cap on schema round trips is the schemaSent size check below.
                        batch--; // a schema round trip does not spend a batch on the cap
                        // Bounds the schema sends so an endless schema cycle cannot run forever.
                        if (schemaSent.Count > MaxRows)
                        { outcome.Result = PassResult.Retry; return outcome; }
                        continue;
                    }
                    case "too_large":
                        // Fit always admits the first live row, so a lone row the cloud calls too
                        // large is moved aside rather than offered again. The gone rows are
                        // cleared with it.
                        if (send.Count == 1)
                        {
                            await ApplyAnswerAsync(conn, gone,
                                new() { (send[0].Seq, "row_too_large", "") }, ct);
                            outcome.Rejected++;
                            continue;
                        }
                        // With several rows there is no way to tell which one is too large, so the
                        // pass stops.
                        outcome.Code = reply.Code; outcome.Detail = reply.Detail;
                        outcome.Result = PassResult.Stop; return outcome;
                    default:
                        outcome.Code = reply.Code; outcome.Detail = reply.Detail;
                        // Any code not listed here stops the pass.
                        outcome.Result = reply.Code switch
                        {
                            "busy" => PassResult.Busy,
                            "retry" or "network" or "timeout" or "cloud_db_unreachable"
                                or "rate_limited" or "server_error" or "bad_reply" => PassResult.Retry,
                            _ => PassResult.Stop
                        };
                        return outcome;
                }
            }
            // This is also returned when cancellation ends the loop early.
            outcome.Result = PassResult.MoreLeft;
            return outcome;
        }
    }
}

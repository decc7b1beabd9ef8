using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.cs
{
    /// <summary>
    /// Keeps the MySQL sync outbox (syc) small and fast by moving already-sent rows
    /// (sycsys = 'ADDED') into a daily gzip archive under
    /// settings/DBLogs/SyncArchive/syc_&lt;database&gt;_&lt;yyyy-MM-dd&gt;.jsonl.gz.
    /// </summary>
    public static class SyncOutboxArchive
    {
        /// <summary>
        /// Rows are archived only when their sycsys equals this marker; rows with any other value
        /// stay in the outbox.
        /// </summary>
        private const string Done = "ADDED";
        /// <summary>
        /// A named server lock through GET_LOCK; both entry points use the same name, so scheduled
        /// passes and the one-off clean exclude each other.
        /// </summary>
        private const string LockName = "pelbevan_syc_archive";
        private static readonly TimeSpan RunEvery = TimeSpan.FromHours(1);
        /// <summary>
        /// Used when a pass stopped at MaxRowsPerPass with old rows possibly left.
        /// </summary>
        private static readonly TimeSpan BacklogRetry = TimeSpan.FromMinutes(1);
        private const int KeepDays = 2;
        private const int BatchRows = 500;
        /// <summary>
        /// Caps one scheduled pass at 20000 / 500 = 40 batches before control returns to the sync
        /// loop.
        /// </summary>
        private const int MaxRowsPerPass = 20000;
        /// <summary>
        /// OPTIMIZE waits until this many deletes add up across passes, so the table is not rebuilt
        /// every hour.
        /// </summary>
        private const long OptimizeAfterRows = 20000;

        /// <summary>
        /// A process-wide counter, reset only after an OPTIMIZE that reports no error row.
        /// </summary>
        private static long _deletedSinceOptimize;
        /// <summary>
        /// MinValue makes the first call after start-up run at once.
        /// </summary>
        private static DateTime _nextRunUtc = DateTime.MinValue;
        /// <summary>
        /// 0 means idle and 1 means a pass is running. It is swapped atomically, so overlapping
        /// calls return instead of queueing.
        /// </summary>
        private static int _running;

        public static string ArchiveFolder => Path.Combine("settings", "DBLogs", "SyncArchive");

        /// <summary>
        /// Called from the sync loop. Archives on its own schedule (hourly), guarded by a named
        /// lock so several PCs on the same branch do not archive the same table at once.
        /// </summary>
        public static async Task RunIfDueAsync(string connectionString, CancellationToken ct = default)
        {
            if (OperatingSystem.IsBrowser() || string.IsNullOrWhiteSpace(connectionString)) return;
            if (!SyncDB.IsDataSyncEnabled || PelbeVanDb.IsViewOnlyMode) return;
            if (DateTime.UtcNow < _nextRunUtc) return;
            // Exchange returns the old value; 1 means another call already owns the pass.
            if (Interlocked.Exchange(ref _running, 1) == 1) return;

            try
            {
                var (archived, moreToDo) = await ArchiveAsync(connectionString, ct).ConfigureAwait(false);

                // A big backlog gets another pass sooner than the regular hourly schedule.
                _nextRunUtc = DateTime.UtcNow + (moreToDo ? BacklogRetry : RunEvery);

                if (archived > 0)
                    MessageBox2.GetService().Debug($"Archived {archived:N0} synced rows from syc to {ArchiveFolder}", "SyncArchive");
            }
            catch (OperationCanceledException)
            {
                // app is closing
            }
            catch (Exception ex)
            {
                // After a failure, wait the full hour rather than the one-minute backlog retry.
                _nextRunUtc = DateTime.UtcNow + RunEvery;
                MessageBox2.GetService().Debug("Sync outbox archive failed: " + ex.Message, "SyncArchive");
            }
            finally
            {
                // Always cleared, even on cancellation, so a later call can start.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>
        /// Archive rows older than <see cref="KeepDays"/> days. Returns how many rows were written to the archive
        /// and whether more old rows remain (called in bounded passes so a long catch-up never stalls the sync loop).
        /// </summary>
        internal static async Task<(int Archived, bool MoreToDo)> ArchiveAsync(string connectionString, CancellationToken ct)
        {
            // GET_LOCK is owned by this session, so disposing this connection also frees the lock
            // if RELEASE_LOCK is never reached.
            await using var conn = new MySqlConnection(connectionString);
            // GET_LOCK with timeout 0 gives up at once and returns 0 while another session holds
            // the lock; a null result also counts as not acquired.
            await conn.OpenAsync(ct).ConfigureAwait(false);

            // Another PC of the same branch may archive at the same time — only one of them does it.
            if (Convert.ToInt32(await ScalarAsync(conn, $"SELECT GET_LOCK('{LockName}', 0)", ct).ConfigureAwait(false) ?? 0) != 1)
                return (0, false);

            try
            {
                // Version-safe: never touch the outbox before every server has upgraded to a build that stamps created_at.
                var hasCreatedAt = Convert.ToInt32(await ScalarAsync(conn,
                    "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'syc' AND COLUMN_NAME = 'created_at'", ct).ConfigureAwait(false) ?? 0) > 0;
                // Without created_at the age filter cannot be applied, so nothing is moved.
                if (!hasCreatedAt) return (0, false);

                // The file name uses today's local date, so a pass that runs past midnight keeps
                // writing to the file chosen here.
                var file = await ArchiveFileAsync(conn, ct).ConfigureAwait(false);
                // The delete re-checks sycsys, so a row read here but changed before its delete
                // stays in syc even though it is already in the archive.
                var (archived, moreToDo) = await MoveBatchesAsync(conn, file,
                    $"`sycsys` = @done AND `created_at` < NOW() - INTERVAL @keep DAY",
                    p => { p.AddWithValue("@done", Done); p.AddWithValue("@keep", KeepDays); },
                    deleteGuard: $"`sycsys` = @done", maxRows: MaxRowsPerPass, ct).ConfigureAwait(false);

                // OPTIMIZE only once the backlog is cleared, so a catch-up run does not rebuild
                // the table between passes.
                if (!moreToDo && _deletedSinceOptimize >= OptimizeAfterRows && !ct.IsCancellationRequested)
                    await TryOptimizeAsync(conn, ct).ConfigureAwait(false);

                return (archived, moreToDo);
            }
            finally
            {
                // CancellationToken.None lets the lock be released even after ct has fired.
                try { await ScalarAsync(conn, $"SELECT RELEASE_LOCK('{LockName}')", CancellationToken.None).ConfigureAwait(false); }
                catch { /* the lock is released when the connection closes */ }
            }
        }

        /// <summary>
        /// One-off: archive *every* row of syc that existed when it started into the daily gzip, then delete it.
        /// Returns rows archived, the file written to and an error message (null on success).
        /// </summary>
        public static async Task<(int Archived, string Folder, string Error)> ArchiveAllAndCleanAsync(
            string connectionString, IProgress<int>? progress = null, CancellationToken ct = default)
        {
            // In view-only mode no connection is opened and no lock is taken.
            if (PelbeVanDb.IsViewOnlyMode) return (0, "", "Read-only access to this branch.");

            // Declared outside the try so the error result can still report the file path.
            var file = "";
            try
            {
                await using var conn = new MySqlConnection(connectionString);
                await conn.OpenAsync(ct).ConfigureAwait(false);

                // Another PC of the same branch may archive at the same time — wait briefly, never stack up.
                if (Convert.ToInt32(await ScalarAsync(conn, $"SELECT GET_LOCK('{LockName}', 60)", ct).ConfigureAwait(false) ?? 0) != 1)
                    return (0, "", "Another PC is archiving the sync table right now. Try again in a minute.");

                try
                {
                    // Snapshot first: only rows that existed when the clean started are touched.
                    // New rows written while it runs stay for the next pass.
                    var maxId = Convert.ToInt64(await ScalarAsync(conn, "SELECT IFNULL(MAX(`idsyc`), 0) FROM `syc`", ct).ConfigureAwait(false) ?? 0);
                    // IFNULL turns an empty table into 0, which returns success with no file.
                    if (maxId == 0) return (0, "", null);   // empty syc — nothing to archive

                    // Here a missing created_at does not stop the run; archive lines then carry an
                    // empty created_at.
                    var hasCreatedAt = Convert.ToInt32(await ScalarAsync(conn,
                        "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'syc' AND COLUMN_NAME = 'created_at'", ct).ConfigureAwait(false) ?? 0) > 0;

                    file = await ArchiveFileAsync(conn, ct).ConfigureAwait(false);
                    // There is no delete guard and no row cap: every row up to the snapshot id is
                    // archived and deleted, whatever its sycsys.
                    var (archived, _) = await MoveBatchesAsync(conn, file,
                        "`idsyc` <= @max", p => p.AddWithValue("@max", maxId),
                        deleteGuard: null, maxRows: int.MaxValue, ct, progress, hasCreatedAt).ConfigureAwait(false);

                    // Runs regardless of the delete count; its failures are logged and swallowed
                    // inside.
                    await TryOptimizeAsync(conn, ct).ConfigureAwait(false);
                    return (archived, file, null);
                }
                finally
                {
                    try { await ScalarAsync(conn, $"SELECT RELEASE_LOCK('{LockName}')", CancellationToken.None).ConfigureAwait(false); }
                    catch { /* the lock is released when the connection closes */ }
                }
            }
            catch (Exception ex)
            {
                // Errors come back as a message, not an exception; file is empty if the failure
                // happened before a file was chosen.
                return (0, file, ex.Message);
            }
        }

        // "syc_<database>_<yyyy-MM-dd>.jsonl.gz" — database name is in the file name so several MySQL databases share one folder.
        private static async Task<string> ArchiveFileAsync(MySqlConnection conn, CancellationToken ct)
        {
            // DATABASE() is NULL with no default schema; ScalarAsync maps that to null, so the
            // name falls back to "db".
            var db = Convert.ToString(await ScalarAsync(conn, "SELECT DATABASE()", ct).ConfigureAwait(false)) ?? "db";
            Directory.CreateDirectory(ArchiveFolder);
            // For example, database shop gives syc_shop_<yyyy-MM-dd>.jsonl.gz.
            return Path.Combine(ArchiveFolder, $"syc_{SafeFileName(db)}_{DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.jsonl.gz");
        }

        /// <param name="where">Row filter — always written as @paramName so it stays injection-safe.</param>
        /// <param name="addParams">Fills the @params used by <paramref name="where"/> and <paramref name="deleteGuard"/>.</param>
        /// <param name="deleteGuard">Extra DELETE condition (re-check sycsys = 'ADDED'); null = trust the snapshot.</param>
        private static async Task<(int Archived, bool MoreToDo)> MoveBatchesAsync(MySqlConnection conn, string file, string where,
            Action<MySqlParameterCollection> addParams, string? deleteGuard, int maxRows, CancellationToken ct,
            IProgress<int>? progress = null, bool hasCreatedAt = true)
        {
            // Keyset paging: each batch starts after the last id read, so rows left behind by the
            // delete guard are not read again in this pass.
            long afterId = 0;
            var archived = 0;

            while (!ct.IsCancellationRequested)
            {
                // Checked before each batch. With 500-row batches and a 20000 cap, this stops
                // after exactly 40 full batches and reports MoreToDo without checking for rows
                // left.
                if (archived >= maxRows)
                    return (archived, true);

                var ids = new List<long>(BatchRows);
                var lines = new List<string>(BatchRows);

                await using (var cmd = conn.CreateCommand())
                {
                    // Seconds allowed for each batch query.
                    cmd.CommandTimeout = 300;
                    cmd.CommandText =
                        "SELECT `idsyc`, `sycsql`, `syctime`, `sycuser`, `sycsys`, " + (hasCreatedAt ? "`created_at`" : "NULL") + " " +
                        $"FROM `syc` WHERE `idsyc` > @last AND {where} ORDER BY `idsyc` LIMIT @n";
                    cmd.Parameters.AddWithValue("@last", afterId);
                    cmd.Parameters.AddWithValue("@n", BatchRows);
                    // The where text is interpolated into the SQL, but its values are bound
                    // through these parameters.
                    addParams(cmd.Parameters);

                    await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await r.ReadAsync(ct).ConfigureAwait(false))
                    {
                        // GetValue plus Convert accepts any integer type for idsyc.
                        var id = Convert.ToInt64(r.GetValue(0));
                        lines.Add(JsonConvert.SerializeObject(new
                        {
                            idsyc = id,
                            sql = r.IsDBNull(1) ? "" : r.GetString(1),
                            syctime = r.IsDBNull(2) ? "" : r.GetString(2),
                            sycuser = r.IsDBNull(3) ? "" : r.GetString(3),
                            sycsys = r.IsDBNull(4) ? "" : r.GetString(4),
                            created_at = r.IsDBNull(5) ? "" : r.GetDateTime(5).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        }));
                        ids.Add(id);
                    }
                }

                // An empty batch ends the pass with MoreToDo false.
                if (ids.Count == 0) break;   // nothing (left) old enough

                // Append (never overwrite) this batch to today's gzip file — lines stay readable once gunzipped.
                await using (var fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // Each batch is written as its own gzip member. gunzip reads concatenated
                    // members as one stream, and leaveOpen keeps fs open for the flush after the
                    // gzip trailer is written.
                    await using (var gz = new GZipStream(fs, CompressionLevel.Optimal, leaveOpen: true))
                    await using (var w = new StreamWriter(gz, new UTF8Encoding(false)))
                    {
                        foreach (var line in lines) await w.WriteLineAsync(line).ConfigureAwait(false);
                    }

                    // Make sure the batch is on disk before its rows are deleted.
                    await fs.FlushAsync(CancellationToken.None).ConfigureAwait(false);
                    // Flush(true) asks the OS to write through to disk before the rows are
                    // deleted.
                    fs.Flush(true);
                }

                // Remove only what was archived.
                await using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 300;
                    // The ids are numbers read from the table, joined as plain integers.
                    cmd.CommandText = "DELETE FROM `syc` WHERE `idsyc` IN (" + string.Join(",", ids) + ")"
                                      + (deleteGuard != null ? " AND " + deleteGuard : "");
                    // The guard uses the same @names as the filter, so the same filler supplies
                    // them.
                    addParams(cmd.Parameters);
                    var deleted = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    // Counts rows actually deleted, which can be fewer than the batch when the
                    // guard rejects some.
                    _deletedSinceOptimize += deleted;
                }

                // Counts rows written to the archive, not rows deleted.
                archived += ids.Count;
                afterId = ids[^1];
                progress?.Report(archived);

                // Fewer than BatchRows rows means nothing matched beyond this id.
                if (ids.Count < BatchRows) break;   // last (partial) batch — no need for one more query
            }

            return (archived, false);
        }

        /// <summary>
        /// OPTIMIZE TABLE syc waits on a metadata lock — a short lock_wait_timeout keeps it from
        /// stalling behind sync writes. Failures are skipped quietly and retried on a later pass.
        /// </summary>
        private static async Task TryOptimizeAsync(MySqlConnection conn, CancellationToken ct)
        {
            try
            {
                // Applies to this connection's session only.
                await ScalarAsync(conn, "SET SESSION lock_wait_timeout = 5", ct).ConfigureAwait(false);

                bool failed = false;
                await using (var cmd = conn.CreateCommand())
                {
                    // Seconds allowed for the table rebuild itself.
                    cmd.CommandTimeout = 600;
                    cmd.CommandText = "OPTIMIZE TABLE `syc`";
                    await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                    while (await r.ReadAsync(ct).ConfigureAwait(false))
                    {
                        // "Table is already up to date" is still OK — only real errors (e.g. lock wait timeout) count as a failure
                        var message = Convert.ToString(r["Msg_type"]);
                        // OPTIMIZE reports problems as result rows rather than exceptions.
                        if (string.Equals(message, "error", StringComparison.OrdinalIgnoreCase))
                            failed = true;
                    }
                }

                // On failure the counter is kept, so the next eligible pass tries again.
                if (!failed)
                    _deletedSinceOptimize = 0;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("OPTIMIZE TABLE syc skipped: " + ex.Message, "SyncArchive");
            }
        }

        private static async Task<object?> ScalarAsync(MySqlConnection conn, string sql, CancellationToken ct)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = 60;
            var v = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // DBNull is mapped to null so callers' ?? defaults apply.
            return v is DBNull ? null : v;
        }

        private static string SafeFileName(string s)
        {
            // The set of invalid characters depends on the OS, so the same database name can map
            // to different file names on different systems.
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }
    }
}

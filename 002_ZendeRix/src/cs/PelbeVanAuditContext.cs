using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace ZendeRix.cs
{
    /// <summary>
    /// Ambient audit identity stamped onto every connection.
    ///
    /// AsyncLocal: each request (HTTP, queue consumer, background task) gets its own
    /// logical context — per-user values never leak across concurrent requests on a
    /// thread-pool thread.
    /// </summary>
    public static class PelbeVanAuditContext
    {
        private static readonly AsyncLocal<Ctx?> _override = new();

        /// <summary>
        /// Per-operation lock-wait override, async-flow scoped.
        /// Restored on dispose, like Push.
        /// </summary>
        private static readonly AsyncLocal<int> _lockWait = new();

        // per-connection-string probe cache: does the connected schema have the
        // procedure yet? (an instance not yet migrated must stay quiet).
        private static readonly ConcurrentDictionary<string, bool> _procReady = new();

        /// <summary>
        /// Even Push(null, null) hides the logged-in user, because Current falls back to the login
        /// only when no override is set.
        /// </summary>
        public static IDisposable Push(int? userId, int? branchId)
        {
            var prev = _override.Value;
            _override.Value = new Ctx(userId, branchId);
            return new Scope(prev);
        }

        // What the next ApplyAsync will stamp on this logical flow.
        public static (int? userId, int? branchId) Current
        {
            get
            {
                var o = _override.Value;
                if (o != null) return (o.UserId, o.BranchId);
                // fall back to the logged-in user. `userId` is a STRING in the login
                // model — parse it before stamping.
                var l = PelbeVanNonRefHelper._loginData;
                int uid;
                // A login id that is missing, non-numeric or <= 0 becomes null: "0" and "abc" both
                // stamp no user.
                int? userId = (l?.userId != null && int.TryParse(l.userId, out uid) && uid > 0) ? uid : (int?)null;
                int? branchId = (l != null && l.branchId > 0) ? l.branchId : (int?)null;
                return (userId, branchId);
            }
        }

        /// <summary>
        /// Bounds the lock_wait_timeout this flow sets, for the duration of the
        /// returned scope; <= 0 keeps the connection's own setting.
        /// </summary>
        public static IDisposable LimitLockWait(int seconds)
        {
            var prev = _lockWait.Value;
            // A nested scope with seconds <= 0 switches the outer limit off until it is disposed.
            _lockWait.Value = seconds;
            return new LockWaitScope(prev);
        }

        /// <summary>
        /// Drops the cached probe result for the connection string so the next
        /// ApplyAsync probes again.
        /// </summary>
        internal static void Forget(string connectionString)
        {
            _procReady.TryRemove(connectionString, out _);
        }

        public static async Task ApplyAsync(MySqlConnection conn, string connectionString, CancellationToken ct = default)
        {
            // this flow's own lock-wait budget, if a limiting scope is open
            int lockWait = _lockWait.Value;
            if (lockWait > 0)
            {
                try
                {
                    await using var lw = conn.CreateCommand();
                    lw.CommandText = $"SET SESSION lock_wait_timeout = {lockWait};";
                    await lw.ExecuteNonQueryAsync(ct);
                }
                catch (Exception ex)
                {
                    // A failed lock-wait setting is only logged, and the audit stamp still runs.
                    MessageBox2.GetService().Debug(ex.Message, nameof(PelbeVanAuditContext));
                }
            }

            await PelbeVanBaseLanes.ApplySessionAsync(conn, connectionString, ct);

            var (uid, br) = Current;
            // Nothing is stamped when there is no user and the branch is absent or 1; the
            // lock-wait and base-lane steps above have already run either way.
            if (uid == null && (br == null || br == 1)) return;

            try
            {
                // One probe per connection string; the result is reused for every later
                // connection.
                if (!_procReady.TryGetValue(connectionString, out var ready))
                {
                    await using var probe = conn.CreateCommand();
                    probe.CommandText = "SELECT COUNT(*) FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_NAME = 'pelbevan_audit_ctx2';";
                    var c = await probe.ExecuteScalarAsync(ct);
                    ready = Convert.ToInt32(c) > 0;
                    _procReady[connectionString] = ready;
                }
                if (!ready) return;          // older instance: trails stay empty, never break saves

                // An absent branch sends an empty list rather than NULL.
                var own = br == null ? "" : PelbeVanBranchScope.OwnEntitiesOf(br.Value);

                await using var cmd = conn.CreateCommand();
                // Ids are ints and go into the SQL text as digits, with NULL when absent; the
                // entity list goes in as a parameter.
                cmd.CommandText = $"CALL `pelbevan_audit_ctx2`({(uid?.ToString() ?? "NULL")}, {(br?.ToString() ?? "NULL")}, @own);";
                cmd.Parameters.AddWithValue("@own", own);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // ANY failure (including the probe) drops the cached result so the next connection probes again — best effort only
                Forget(connectionString);
                MessageBox2.GetService().Debug(ex.Message, $"{nameof(PelbeVanAuditContext)}");
            }
        }
 
        // INSERT/UPDATE/REPLACE statements.
        public static bool IsWrite(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return false;
            // Only the first word after leading whitespace counts, so "  update t" is a write.
            var s = sql.AsSpan().TrimStart();
            return s.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("REPLACE", StringComparison.OrdinalIgnoreCase);
        }

        private sealed record Ctx(int? UserId, int? BranchId);
        private sealed class Scope : IDisposable
        {
            private readonly Ctx? _restore; private bool _disposed;
            public Scope(Ctx? restore) => _restore = restore;
            /// <summary>
            /// A second Dispose does nothing, so it cannot undo a Push made after the first one.
            /// </summary>
            public void Dispose(){ if (_disposed) return; _disposed = true; _override.Value = _restore; }
        }
        private sealed class LockWaitScope : IDisposable
        {
            private readonly int _restore; private bool _disposed;
            public LockWaitScope(int restore) => _restore = restore;
            public void Dispose(){ if (_disposed) return; _disposed = true; _lockWait.Value = _restore; }
        }
    }
}

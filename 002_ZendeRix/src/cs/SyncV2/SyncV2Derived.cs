/*
 * Records which derived data, stock availability and account balances, needs recomputing after
 * sync changes, and later performs that work. Pending work lives in the sync_state table under
 * derived_stock and derived_accounts, so it survives restarts. MarkPendingAsync merges new impacts
 * inside the writer's transaction, and RunPendingAsync reads, clears and executes them on its own
 * connection. Rebuild frequency is limited by process-local timestamps, so deferred work stays in
 * the table for a later run.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using ZendeRix.Models;

namespace ZendeRix.cs.SyncV2;

internal static class SyncV2Derived
{
    /// <summary>
    /// A scoped recompute handles at most this many account ids. More than that triggers a full
    /// balance rebuild.
    /// </summary>
    internal const int MaxScopedAccounts = 300;
    private const int MaxStoredAccounts = 5000;       // beyond this the key becomes '*' and we full-rebuild
    internal static TimeSpan StockEvery = TimeSpan.FromSeconds(60);
    internal static TimeSpan FullBalanceEvery = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Per-process values. MinValue means the first run after start is never deferred.
    /// </summary>
    private static DateTime _lastStockUtc = DateTime.MinValue;
    private static DateTime _lastFullBalanceUtc = DateTime.MinValue;

    /// <summary>
    /// Merge an impact into the durable marker in the CALLER's transaction.
    /// </summary>
    internal static async Task MarkPendingAsync(MySqlConnection conn, MySqlTransaction tx, SyncV2Puller.Impact impact, CancellationToken ct)
    {
        if (impact.Stock)
        {
            await SetAsync(conn, tx, "derived_stock", "1", ct);
        }
        if (impact.Accounts.Count == 0)
        {
            return;
        }
        var current = await GetAsync(conn, tx, "derived_accounts", ct);
        // "*" already means rebuild everything, so nothing needs adding.
        if (current == "*")
        {
            return;
        }
        var set = new HashSet<string>(Split(current), StringComparer.Ordinal);
        set.UnionWith(impact.Accounts);
        // E.g. stored "A\nB" plus impact {B, C} stores A, B and C newline-joined in set order. A
        // union above 5000 ids collapses to "*".
        await SetAsync(conn, tx, "derived_accounts", set.Count > MaxStoredAccounts ? "*" : string.Join("\n", set), ct);
    }

    internal sealed class RunResult
    {
        public int AccountsRecomputed;
        public bool FullBalanceRebuild;
        public bool StockRebuilt;
        public bool StockDeferred;
    }

    /// <summary>Drain the durable marker.</summary>
    internal static async Task<RunResult> RunPendingAsync(MySqlConnection conn, CancellationToken ct)
    {
        var result = new RunResult();

        if (await GetAsync(conn, null, "derived_stock", ct) == "1")
        {
            // Within StockEvery of the last rebuild the flag is left set, so a later run performs
            // the rebuild.
            if (DateTime.UtcNow - _lastStockUtc < StockEvery)
            {
                result.StockDeferred = true;
            }
            else
            {
                await RebuildStockAsync(conn, ct);
                // Cleared only after a successful rebuild. If the rebuild throws, the flag stays
                // and the exception propagates.
                await SetAsync(conn, null, "derived_stock", null, ct);
                _lastStockUtc = DateTime.UtcNow;
                result.StockRebuilt = true;
            }
        }

        var accounts = await GetAsync(conn, null, "derived_accounts", ct);
        if (accounts != null)
        {
            var ids = Split(accounts).ToList();
            // E.g. "*" or 301 ids selects the full rebuild.
            var full = accounts == "*" || ids.Count > MaxScopedAccounts;
            // A deferred full rebuild returns with the marker intact. Scoped recomputes are never
            // deferred.
            if (full && DateTime.UtcNow - _lastFullBalanceUtc < FullBalanceEvery)
            {
                return result;
            }
            await SetAsync(conn, null, "derived_accounts", null, ct);      // marker first; concurrent writes re-dirty
            try
            {
                if (full)
                {
                    await PelbeVanAccountBalanceHelper.RebuildAllAsync();
                    _lastFullBalanceUtc = DateTime.UtcNow;
                    result.FullBalanceRebuild = true;
                }
                else
                {
                    await PelbeVanAccountBalanceHelper.RecomputeBalancesFromLedgerAsync(ids, "", "");
                    result.AccountsRecomputed = ids.Count;
                }
            }
            catch
            {
                // Re-read and merge: a neighbouring deferred impact may have re-dirtied the same key
                // between the clear and this failure.
                var tx = await conn.BeginTransactionAsync(ct);
                try
                {
                    // Restore turns "*" into enough ids to exceed MaxStoredAccounts, so the merge
                    // writes "*" again.
                    await MarkPendingAsync(conn, tx, Restore(accounts), ct);
                    await tx.CommitAsync(ct);
                }
                finally { await tx.DisposeAsync(); }
                throw;
            }
        }

        return result;
    }

    internal static async Task RebuildStockAsync(MySqlConnection conn, CancellationToken ct)
    {
        var finalSql = new LargeQueryModel().GenerateStockAvailableQuery(null, null, false);
        // The session variable is 1 for the whole rebuild and is reset to NULL in finally, even
        // when the rebuild fails.
        await SyncV2Schema.Exec(conn, "SET @pelbevan_sync_apply = 1", ct);
        try
        {
            var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                // The delete and insert share one transaction, so a failed insert rolls the delete
                // back. Each command is allowed 600 seconds.
                await using (var c = new MySqlCommand("DELETE FROM `stock_available`", conn, tx) { CommandTimeout = 600 })
                {
                    await c.ExecuteNonQueryAsync(ct);
                }
                await using (var c = new MySqlCommand("INSERT INTO `stock_available` (uid, loc_id, batch_id, variant_id, stock_in, stock_out, stock_in_hold, stock_out_hold, last_updated) (" + finalSql + ")", conn, tx) { CommandTimeout = 600 })
                {
                    await c.ExecuteNonQueryAsync(ct);
                }
                await tx.CommitAsync(ct);
            }
            finally { await tx.DisposeAsync(); }
        }
        finally
        {
            await SyncV2Schema.Exec(conn, "SET @pelbevan_sync_apply = NULL");
        }
        // Reached only after a successful commit.
        PelbeVanItemHelper.InvalidateLiveStockCache();
    }

    /// <summary>Decode an impact back out of its durable form.</summary>
    private static SyncV2Puller.Impact Restore(string accounts)
    {
        var impact = new SyncV2Puller.Impact();
        if (accounts == "*")
        {
            // i runs from 0 to 5000, giving 5001 distinct placeholder ids, one more than
            // MaxStoredAccounts, so MarkPendingAsync stores "*".
            for (var i = 0; i <= MaxStoredAccounts; i++) { impact.Accounts.Add("\x01" + i); }
        }
        else
        {
            impact.Accounts.UnionWith(Split(accounts));
        }
        return impact;
    }

    /// <summary>
    /// Null, empty and "*" yield no ids, and blank lines are dropped.
    /// </summary>
    private static IEnumerable<string> Split(string s)
        => string.IsNullOrEmpty(s) || s == "*" ? [] : s.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    private static async Task<string?> GetAsync(MySqlConnection conn, MySqlTransaction? tx, string key, CancellationToken ct)
    {
        await using var cmd = new MySqlCommand("SELECT `v` FROM `sync_state` WHERE `k` = @k", conn, tx);
        cmd.Parameters.AddWithValue("@k", key);
        var raw = await cmd.ExecuteScalarAsync(ct);
        // Null means there is no row for the key.
        return raw is null ? null : Convert.ToString(raw);
    }

    private static async Task SetAsync(MySqlConnection conn, MySqlTransaction? tx, string key, string? value, CancellationToken ct)
    {
        // A null value deletes the row. Otherwise the key is upserted.
        await using var cmd = new MySqlCommand(value is null ? "DELETE FROM `sync_state` WHERE `k` = @k"
            : "INSERT INTO `sync_state` (`k`,`v`) VALUES (@k,@v) ON DUPLICATE KEY UPDATE `v` = VALUES(`v`)", conn, tx);
        cmd.Parameters.AddWithValue("@k", key);
        if (value is not null) { cmd.Parameters.AddWithValue("@v", value); }
        await cmd.ExecuteNonQueryAsync(ct);
    }
}

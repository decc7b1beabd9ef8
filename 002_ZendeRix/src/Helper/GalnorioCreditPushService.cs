using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Drains the credit outbox to GalnoRio every <c>CreditPushInterval</c> seconds.
    ///
    /// Each tick:
    ///   1. claims up to 25 due outbox rows, builds account-level payloads, pushes them to
    ///      GalnoRio in one HTTP call, and acts on the per-account result flags.
    ///   2. accounts flagged <c>resync_required</c> are immediately re-pushed with their full state.
    ///
    /// On every SweepEveryTicks-th tick a drift sweep runs first, covering the window since
    /// the previous successful sweep.
    /// </summary>
    public static class GalnorioCreditPushService
    {
        /// <summary>
        /// Caps both the outbox rows claimed per tick and the accounts in one push request. A tick
        /// therefore pushes at most 25 accounts, plus any full-state resyncs those results trigger.
        /// </summary>
        private const int BatchSize = 25;            // outbox rows claimed per push
        /// <summary>
        /// The sweep runs on every 15th tick that passes the settings guards. At the 30-second
        /// minimum interval, that is at most once per 15 × 30 = 450 s (7.5 min). At a 60-second
        /// interval, it is every 15 min.
        /// </summary>
        private const int SweepEveryTicks = 15; // drift sweep runs on every 15th tick

        /// <summary>
        /// Serialises Start and Stop. Startup and settings-change handlers can call them from
        /// different threads, and without this lock a race could leave two timers running.
        /// </summary>
        private static readonly object _gate = new object();

        private static Timer _timer;
        private static int _running;       // Interlocked: 1 = a tick is currently draining
        private static int _tickCount;     // Interlocked increment per tick; full sweep on every Nth tick
        private static int _autoPollWired; // Interlocked: 1 = settings subscription attached

        /// <summary>
        /// (Re)starts (or stops) the push timer based on settings. Idempotent — safe to call
        /// after the user saves the settings page.
        /// </summary>
        public static void Start()
        {
            lock (_gate)
            {
                // Always dispose the old timer first, so a restart or a disable never leaves it
                // firing. Stop takes the same lock, which is allowed because a C# lock is
                // re-entrant on the same thread.
                Stop();
                var settings = SettingsModel._PelbevanSet.ecom.galnorio;
                if (!settings.Enable || !settings.CreditBookEnable)
                    return;

                // The interval is floored at 30 seconds, so a setting of 0 or 10 runs every 30 s.
                var intervalSeconds = Math.Max(30, settings.CreditPushInterval);
                var interval = TimeSpan.FromSeconds(intervalSeconds);

                // The returned task is discarded. TickAsync catches its own exceptions, and
                // overlapping timer callbacks are turned away by its _running guard.
                _timer = new Timer(_ => _ = TickAsync(), null,
                    dueTime: TimeSpan.FromSeconds(10), // first tick after a short warm-up
                    period: interval);
            }
        }

        /// <summary>
        /// Idempotent entry called at startup. Subscribes once to the relevant settings so
        /// toggling them restarts the timer, then (if enabled) initialises the credit helper
        /// and starts the timer. Initialisation failures are logged, not thrown.
        /// </summary>
        public static async Task StartAutoPushIfEnabledAsync()
        {
            // Subscribe once per process; any change to the relevant settings restarts the timer.
            if (Interlocked.CompareExchange(ref _autoPollWired, 1, 0) == 0)
            {
                // Attached once per process and never detached. The CompareExchange above ensures
                // repeated startup calls don't add a second handler.
                SettingsModel._PelbevanSet.ecom.galnorio.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(SettingsModel.Galnoriosettings.Enable)
                        || args.PropertyName == nameof(SettingsModel.Galnoriosettings.CreditBookEnable)
                        || args.PropertyName == nameof(SettingsModel.Galnoriosettings.CreditPushInterval))
                    {
                        // Start takes _gate, so restarts raised from any thread are serialised.
                        // Turning a flag off only stops the timer.
                        Start();
                    }
                };
            }

            var settings = SettingsModel._PelbevanSet.ecom.galnorio;
            if (!settings.Enable || !settings.CreditBookEnable)
                return;

            try
            {
                // An initialisation failure still lets the timer start. TickAsync retries
                // initialisation on each tick while IsInitialised is false.
                await GalnorioCreditHelper.InitializeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug($"[credit-push] init failed: {ex.Message}");
            }

            Start();
        }

        public static void Stop()
        {
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// One push pass. Re-entrance is guarded by Interlocked so a slow GalnoRio response can't
        /// stack ticks. Every SweepEveryTicks-th tick also runs the drift sweep before pushing.
        /// Returns the number of accounts actually pushed (0 if the tick was a no-op).
        /// </summary>
        public static async Task<int> TickAsync(CancellationToken cancellationToken = default)
        {
            // If a tick is already running, overlapping timer callbacks and PushNowAsync return 0
            // immediately instead of waiting.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
                return 0;

            try
            {
                var settings = SettingsModel._PelbevanSet.ecom.galnorio;
                if (!settings.Enable || !settings.CreditBookEnable || string.IsNullOrWhiteSpace(settings.ApiKey))
                    return 0;

                if (!GalnorioCreditHelper.IsInitialised)
                    await GalnorioCreditHelper.InitializeAsync().ConfigureAwait(false);

                // Sweep for drifted accounts since the last successful sweep (or the last day).
                var sweepTickNo = Interlocked.Increment(ref _tickCount);
                // Ticks that return early at the guards above, or whose initialisation throws,
                // don't advance the counter.
                if (sweepTickNo % SweepEveryTicks == 0)
                {
                    try
                    {
                        // The first sweep covers the last day. Later sweeps start from the
                        // previous successful sweep's start time.
                        var since = _lastSweepAt ?? DateTime.Now.AddDays(-1);
                        // Captured before the sweep runs, so changes made during the sweep fall
                        // inside the next window.
                        var now = DateTime.Now;
                        // Windows overlap by 5 minutes. A sweep that started at 10:00 makes the
                        // next one cover from 9:55.
                        await GalnorioCreditHelper.SweepDriftedAsync(since.AddMinutes(-5)).ConfigureAwait(false);
                        // Only set on success. After a failed sweep, the next sweep, 15 ticks
                        // later, re-covers the same window.
                        _lastSweepAt = now;
                    }
                    catch (Exception ex)
                    {
                        MessageBox2.GetService().Debug($"[credit-push] sweep failed: {ex.Message}");
                    }
                }

                var pushed = await PushOnceAsync(fullReplace: false, cancellationToken).ConfigureAwait(false);

                // A failure here is swallowed so that it can't turn a completed push into a
                // reported tick failure.
                try { settings.PendingCount = await GalnorioCreditHelper.PendingCountAsync().ConfigureAwait(false); }
                catch { }

                return pushed;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug($"[credit-push] tick failed: {ex.Message}");
                return 0;
            }
            finally
            {
                // Released in finally, so no return path or exception can leave later ticks locked
                // out.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>
        /// Builds one payload from up to BatchSize freshly-claimed due rows, then POSTs it
        /// and applies the per-account results.
        /// </summary>
        private static async Task<int> PushOnceAsync(bool fullReplace, CancellationToken cancellationToken)
        {
            var claims = await GalnorioCreditHelper.ClaimDueAsync(BatchSize).ConfigureAwait(false);
            if (claims.Count == 0)
                return 0;

            // One timestamp for the whole batch. It is passed both to the build step and to
            // MarkSuccessAsync.
            var capturedAt = DateTime.Now;
            var payload = new GalnorioCreditPushRequest();
            var byId = new Dictionary<string, GalnorioCreditHelper.CreditOutboxClaim>(StringComparer.Ordinal);

            foreach (var claim in claims)
            {
                try
                {
                    var account = await GalnorioCreditHelper.BuildAccountPushAsync(
                        claim.EntityId, claim.SyncedUpto, fullReplace, capturedAt).ConfigureAwait(false);
                    // A null account means there is nothing to send. Its row is completed with no
                    // network call.
                    if (account == null)
                    {
                        // Nothing to push for this account; complete its outbox row.
                        await GalnorioCreditHelper.MarkSuccessAsync(
                            claim.EntityId, claim.DirtySeq, capturedAt).ConfigureAwait(false);
                        continue;
                    }
                    payload.Accounts.Add(account);
                    byId[claim.EntityId] = claim;
                }
                catch (Exception ex)
                {
                    // A build failure fails only this row; the remaining accounts are still
                    // pushed.
                    await GalnorioCreditHelper.MarkFailureAsync(claim.EntityId, claim.Attempts,
                        "build: " + ex.Message).ConfigureAwait(false);
                }
            }

            // If every claim was empty or failed to build, no HTTP call is made.
            if (payload.Accounts.Count == 0)
                return 0;

            var call = await GalnorioHelper.PushCreditAsync(payload, cancellationToken).ConfigureAwait(false);
            if (!call.Ok || call.Data == null)
            {
                var err = call.Error ?? $"HTTP {(int)call.Status}";
                // On 403, only accounts that went into the payload are marked disabled. Rows
                // already completed above are untouched.
                if (call.Status == System.Net.HttpStatusCode.Forbidden)
                {
                    // Credit book is disabled for this vendor on the server: mark the claimed rows disabled.
                    foreach (var kv in byId) await GalnorioCreditHelper.MarkDisabledAsync(kv.Key).ConfigureAwait(false);
                    MessageBox2.GetService().Debug($"[credit-push] credit book is off for this vendor; retrying in 30 min ({err})");
                    return 0;
                }

                // Any other failure marks every account in the payload failed with the same error
                // text.
                foreach (var kv in byId)
                    await GalnorioCreditHelper.MarkFailureAsync(kv.Key, kv.Value.Attempts, err).ConfigureAwait(false);
                return 0;
            }

            // Apply per-account outcome. Rejected accounts go through MarkFailureAsync;
            // accepted ones are completed, and those flagged resync_required are queued
            // for an immediate full-state re-push.
            var needsResync = new List<string>();
            var ok = 0;
            foreach (var row in call.Data.Results)
            {
                // Results for ids not in this batch are ignored. An account in the payload with no
                // result row is neither completed nor failed here.
                if (!byId.TryGetValue(row.PelbevanCustomerId, out var claim))
                    continue;
                if (!row.Ok)
                {
                    await GalnorioCreditHelper.MarkFailureAsync(claim.EntityId, claim.Attempts,
                        row.Error ?? "rejected").ConfigureAwait(false);
                    continue;
                }
                await GalnorioCreditHelper.MarkSuccessAsync(claim.EntityId, claim.DirtySeq, capturedAt).ConfigureAwait(false);
                ok++;
                // A full-replace push never queues another resync, so a server resync flag can't
                // repeat indefinitely.
                if (row.ResyncRequired && !fullReplace)
                    needsResync.Add(claim.EntityId);
            }

            // Re-push the full state of every account the server asked to resync.
            foreach (var accId in needsResync)
                await ResyncAccountAsync(accId, cancellationToken).ConfigureAwait(false);

            // Counts only accepted accounts from this batch. Resyncs that follow are not included.
            return ok;
        }

        /// <summary>
        /// Immediately re-pushes the FULL computed state for one account. On success the
        /// account's outbox row is completed up to the dirty sequence read before building.
        /// False if the account can't be built or the call fails.
        /// </summary>
        public static async Task<bool> ResyncAccountAsync(
            string accId, CancellationToken cancellationToken = default)
        {
            var capturedAt = DateTime.Now;
            // Read before building, so the row is completed only up to this sequence. Changes made
            // during the build keep it due.
            var dirtySeq = await GalnorioCreditHelper.GetDirtySeqAsync(accId).ConfigureAwait(false);
            // Passing null for SyncedUpto together with fullReplace = true builds the account's
            // full state.
            var account = await GalnorioCreditHelper.BuildAccountPushAsync(
                    accId, null, true, capturedAt)
                .ConfigureAwait(false);
            if (account == null)
            {
                return false;
            }

            var call = await GalnorioHelper.PushCreditAsync(
                new GalnorioCreditPushRequest { Accounts = { account } }, cancellationToken).ConfigureAwait(false);
            // On failure the outbox row is left as it was; no failure mark is written here.
            if (!call.Ok || call.Data == null)
            {
                MessageBox2.GetService().Debug($"[credit-push] resync failed for {accId}: {call.Error}");
                return false;
            }

            foreach (var row in call.Data.Results)
            {
                if (string.Equals(row.PelbevanCustomerId, accId, StringComparison.Ordinal) && !row.Ok)
                {
                    MessageBox2.GetService().Debug($"[credit-push] resync rejected for {accId}: {row.Error ?? "rejected"}");
                    return false;
                }
            }

            await GalnorioCreditHelper.MarkSuccessAsync(
                accId, dirtySeq, capturedAt).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Runs a push tick right away for a linked account.
        /// No-op if the account isn't linked or the feature is off.
        /// </summary>
        public static async Task PushNowAsync(string accId, CancellationToken cancellationToken = default)
        {
            var settings = SettingsModel._PelbevanSet.ecom.galnorio;
            // Runs a whole tick, not a push for this account alone. If a tick is already running,
            // this returns with nothing done.
            if (!settings.Enable || !settings.CreditBookEnable || !GalnorioCreditHelper.IsLinked(accId))
                return;
            await TickAsync(cancellationToken).ConfigureAwait(false);
        }

        // Start time of the last successful sweep; the next sweep window begins 5 min before it.
        private static DateTime? _lastSweepAt;
    }
}

/*
 * Runs the second version of cloud sync for one MySQL database. A pass checks the mode and this
 * PC's registration with the cloud, and keeps capture triggers in line with the tables. It then
 * uploads the rows queued in sync_outbox and, on a registered location, pulls and applies the
 * other locations' changes before recomputing balances and stock. The provider set by
 * PrepareAsync, the cached mode and device, the schema fingerprint and the backoff clock all live
 * in static fields shared by every caller. Passes, reloads, discards, downloads and manual
 * snapshots first take a one-slot semaphore, and passes and snapshots also take a MySQL named lock
 * so other PCs wait. Progress such as mode, pull_seq, downloaded_seq and snapshot_target is kept
 * as key-value rows in sync_state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using ZendeRix.Constants;
using ZendeRix.Models;
namespace ZendeRix.cs.SyncV2;

/// <summary>
/// The driver of cloud sync version 2, called by SyncDB's pass instead of the v1 push and pull when this
/// database is switched over.
///
/// One pass, in order: decide the mode with the cloud, register this PC, upload the queued changes, then
/// fetch what the other locations did and bring balances and stock up to date. This file keeps the local
/// ledger (sync_outbox, sync_state).
///
/// Transport: one sync exchange at a time, guarded in process by a semaphore and across PCs by a MySQL
/// lock named after the database.
/// </summary>
public static class CloudSyncV2
{
    /// <summary>
    /// Provider set by PrepareAsync and used by OpenAsync for every pass connection; while it is
    /// empty, RunPassAsync returns false at once and LocalProblem reports that sync is still
    /// starting.
    /// </summary>
    private static string _provider = "";
    /// <summary>"v1" or "v2" once known, "" before the first check.</summary>
    private static string _mode = "";
    /// <summary>The cloud's multi_base flag from its last list of locations.</summary>
    internal static bool HubSaysMultiBase
    {
        get;
        private set;
    }
    /// <summary>
    ///  The company's outlets (id, code, name) as the cloud listed them in its last list of locations.</summary>

    internal static IReadOnlyList<(int id, string code, string name)> CompanyOutlets
    {
        // Replaced only by ListBasesAsync after an Ok reply; it starts as an empty list.
        get;
        private set;
    } = [];

    /// <summary>
    /// One-slot gate, so only one pass, permission check, reload request, discard, download or
    /// manual snapshot runs at a time in this process; passes wait zero seconds, the others between
    /// 20 seconds and one minute.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// When RefreshModeAsync last ran; a pass asks again once more than ModeRecheck has passed.
    /// HandleStop sets it to MinValue to force a check, and RunPassAsync backdates it to get a
    /// sooner one.
    /// </summary>
    private static DateTime _modeCheckedUtc;
    /// <summary>
    /// Registration loaded or enrolled by RefreshModeAsync; null means this PC cannot call the
    /// cloud, and it is cleared after a bad_signature reply.
    /// </summary>
    private static SyncV2Client.Device? _device;
    /// <summary>Whether the cloud copy holds more than one location, asked again after ModeRecheck.
    /// Null until answered, which is read as single base.</summary>
    private static bool? _multiBaseCompany;
    /// <summary>
    /// When _multiBaseCompany was last answered; MinValue makes the next IsMultiBaseCompanyAsync
    /// ask the cloud again.
    /// </summary>
    private static DateTime _multiBaseCheckedUtc;
    /// <summary>
    /// Ten minutes, shared by the mode cache and the multi-base cache.
    /// </summary>
    private static readonly TimeSpan ModeRecheck = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Consecutive failed passes, kept between 0 and 6; it sets the length of the Backoff wait.
    /// </summary>
    private static int _failures;
    /// <summary>
    /// Passes before this moment return without work; RequestReloadAsync resets it so its own pass
    /// is not skipped.
    /// </summary>
    private static DateTime _nextAttemptUtc;
    /// <summary>
    /// Set once EnsureLocalAsync has created the local sync objects, so later calls skip that work.
    /// </summary>
    private static bool _localReady;
    /// <summary>Named after the database, so installs of other databases on the same MySQL server do not block each other.</summary>
    private const string LockSql = "CONCAT('sincav2_', MD5(DATABASE()))";
    /// <summary>
    /// Tables as last read by EnsureTriggersAsync, handed to the uploader and puller; null forces a
    /// fresh read on the next trigger check.
    /// </summary>
    private static Dictionary<string, V2Table>? _schema;
    /// <summary>
    /// Schema fingerprint the triggers were last reconciled for; empty means the triggers were
    /// dropped or never built. RunPassAsync also uses a non-empty value as the sign that there are
    /// triggers to drop.
    /// </summary>
    private static string _fingerprint = "";
    /// <summary>The provider this database last stood aside for: the triggers are dropped once, then quiet until
    /// the target changes.</summary>
    private static string _stoodAsideFor = "";
    /// <summary>
    /// Error code left by the last RefreshModeAsync, empty on success; CheckPermissionAsync turns
    /// it into a message for the user.
    /// </summary>
    private static string _modeError = "";
    /// <summary>
    /// Matches TRUNCATE, an optional TABLE keyword and an optionally backquoted name of letters,
    /// digits and underscores, with the name in group 1. For example "truncate table `items`"
    /// yields items.
    /// </summary>
    private static readonly Regex TruncateRe = new("\\bTRUNCATE\\s+(?:TABLE\\s+)?`?([A-Za-z0-9_]+)`?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// True while v2 is in charge of this database; written by PrepareAsync from the stored mode
    /// and by every pass, and volatile so readers on other threads see the latest write.
    /// </summary>
    public static volatile bool Active;

    /// <summary>
    ///  Asks the cloud whether the company has more than one location and remembers the answer for
    /// ModeRecheck.</summary>
    internal static async Task<bool> IsMultiBaseCompanyAsync(CancellationToken ct = default)
    {
        // The cached answer is reused for ModeRecheck; a failed or non-array reply leaves both the
        // answer and its time unchanged, so the next call asks again.
        if (_multiBaseCompany == null || DateTime.UtcNow - _multiBaseCheckedUtc > ModeRecheck)
        {
            JsonElement? bases = await ListBasesAsync(ct);
            if (bases.HasValue && bases.Value.ValueKind == JsonValueKind.Array)
            {
                // A non-empty bases array counts as multi-base, and so does an empty one when the
                // cloud's multi_base flag is true; an empty array with the flag false counts as
                // single base.
                _multiBaseCompany = bases.Value.GetArrayLength() > 0 || HubSaysMultiBase;
                _multiBaseCheckedUtc = DateTime.UtcNow;
            }
        }
        // A question never answered (null) reads as false.
        return _multiBaseCompany == true;
    }

    /// <summary>
    ///  This database is not one of the company's locations while the company has some: it must not touch
    /// the cloud. The triggers are dropped once per target.</summary>
    private static async Task StandAsideAsync(MySqlConnection conn, CancellationToken ct)
    {
        // A claimed slot above zero means this database is registered but its setup is unfinished,
        // so its triggers are left in place.
        var hasSlot = await PelbeVanBaseLanes.SlotAsync("") > 0;
        Status(hasSlot
                ? "Cloud sync: this location's multi-base setup is not finished (Settings ▸ Database ▸ Multi-base sync)"
                : "Cloud sync: this database is not one of the company's multi-base locations, so it does not sync");
        // Without a slot, the triggers are dropped only the first time for the current provider;
        // later passes only show the status line.
        if (hasSlot || _stoodAsideFor == _provider) return;
        await SyncV2Schema.DropAllTriggersAsync(conn, ct);
        // Clearing the fingerprint and schema makes EnsureTriggersAsync rebuild the triggers if
        // this database takes part later.
        _fingerprint = "";
        _schema = null;
        _stoodAsideFor = _provider;
    }

    internal static bool HasDevice => _device != null;
    /// <summary>
    /// True as soon as either the active flag or the cached cloud mode says v2.
    /// </summary>
    internal static bool OnV2 => Active || _mode == "v2";

    /// <summary>
    ///  Asks the cloud again when this PC is not yet on v2 or not registered, and returns the problem to
    /// report, or null when this database can take part.</summary>
    internal static async Task<string?> RefreshNowAsync(CancellationToken ct = default)
    {
        // The cloud is asked only when this PC is not yet on v2 or has no registration; otherwise
        // only the local settings are checked.
        if ((!OnV2 || _device == null) && await CheckPermissionAsync(ct) is { } problem)
            return problem;
        return LocalProblem();
    }

    /// <summary>
    ///  Refreshes the mode and this PC's registration with the cloud and returns the reason when sync
    /// cannot run, or null.</summary>
    internal static async Task<string?> CheckPermissionAsync(CancellationToken ct = default)
    {
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(20), ct))
            return "Sync is busy (a full upload is running). Try again when it finishes.";
        try
        {
            // Before PrepareAsync has set a provider, the application's current provider is used
            // instead.
            string provider = _provider.Length > 0 ? _provider : PelbeVanDb.strProvider;
            await using MySqlConnection conn = new(V2ConnectionString(provider));
            await conn.OpenAsync(ct);
            // The local objects must exist first, because RefreshModeAsync reads the stored mode
            // from sync_state.
            await EnsureLocalAsync(conn, ct);
            await RefreshModeAsync(conn, ct);
        }
        catch (Exception ex) { return "Couldn't check: " + ex.Message; }
        finally { _ = _gate.Release(); }
        // A cloud error code takes precedence over the mode and registration checks below.
        if (_modeError.Length > 0)
        {
            return _modeError switch
            {
                "no_licence_key" => "This PC has no licence key to ask the cloud with. Sign in to the licence again.",
                "network" or "timeout" => "The cloud can't be reached. Check the internet and try again.",
                "sync_not_configured" => "The cloud isn't set up for multi-base sync yet. Call PelbeVan support.",
                "device_revoked" => "This PC's sync access was revoked. Call PelbeVan support.",
                "licence_inactive" or "licence_expired" => "The licence is inactive or expired.",
                _ => "The cloud refused the check (" + _modeError + "). Call PelbeVan support.",
            };
        }
        if (!OnV2) return "Multi-base sync is not switched on for this licence. Ask PelbeVan support to switch it on.";
        // Reached only when the cloud mode is v2 but enrolment produced no device without leaving
        // an error code.
        if (_device == null) return "This PC couldn't register with the cloud. Check the internet and try again.";
        return null;
    }

    /// <summary>
    ///  Asks for the whole company to be sent down again: drops pull_seq so the next pass reloads this
    /// location from the cloud, then starts that pass. The reload waits until this PC's queued changes are
    /// uploaded.</summary>
    internal static async Task<string?> RequestReloadAsync(CancellationToken ct = default)
    {
        // A database with no base info cannot be reloaded; it needs its setup saved first.
        if (await PelbeVanBaseLanes.BaseInfoAsync("") == null) return "This database isn't a location yet. Set it up and Save: its first sync loads the company data.";
        if (!OnV2 || _device == null) return "Use Check Multi-base Sync Permission in the Sync card first.";
        if (LocalProblem() is { } problem) return problem;
        // Passes run against _provider, so when that resolves to a different connection than the
        // default one, the reload would land in another database.
        if (!string.Equals(PelbeVanDb.ResolveConnectionString(_provider), PelbeVanDb.ResolveConnectionString(""), StringComparison.Ordinal))
            return "Sync is running for another database. Sign in again, then try.";
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(30), ct))
            return "Sync is busy (a reload or upload is running). Try again when it finishes.";
        // The queue size is read inside the gate so the message can say how many changes the
        // reload waits for.
        long pending;
        try
        {
            await using MySqlConnection conn = await OpenAsync(ct);
            await EnsureLocalAsync(conn, ct);
            await using (MySqlCommand cmd = new("SELECT COUNT(*) FROM `sync_outbox`", conn))
                pending = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
            // Without pull_seq the next pass treats the pull as snapshot_needed and runs the down
            // snapshot that reloads this location.
            await SetStateAsync(conn, "pull_seq", null, ct);
            // Clearing the backoff time keeps the pass started below from returning early.
            _nextAttemptUtc = DateTime.MinValue;
        }
        finally { _ = _gate.Release(); }
        // Started after the gate is released, because RunPassAsync waits zero seconds for it; it
        // is not tied to the caller's token.
        _ = Task.Run(() => RunPassAsync(CancellationToken.None));
        // Both success texts start with __ok__, unlike the problem texts above, and the pending
        // count picks which one is shown.
        return pending > 0
            ? $"__ok__Reload requested. It starts once this PC's {pending:N0} change(s) are uploaded; the sync status shows its progress."
            : "__ok__Reload started. The sync status shows its progress; the card shows \"last full reload\" when it's done.";
    }

    /// <summary>
    ///  Empties this PC's pending list (sync_outbox and sync_outbox_failed) before a fresh company copy, so
    /// none of these changes is sent. Returns how many rows were dropped.</summary>
    internal static async Task<long> DiscardPendingForNewLocationAsync(CancellationToken ct = default)
    {
        // Unlike the other entry points, a busy gate here throws instead of returning a message.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(60), ct))
            throw new InvalidOperationException("Sync is busy (an upload is running). Try again when it finishes.");
        try
        {
            await using MySqlConnection conn = new(V2ConnectionString(_provider.Length > 0 ? _provider : PelbeVanDb.strProvider));
            await conn.OpenAsync(ct);
            await EnsureLocalAsync(conn, ct);
            // Both tables are counted before the deletes, so the sum is the number of rows
            // dropped.
            long inOutbox = await CountAsync(conn, "sync_outbox", ct);
            long inFailed = await CountAsync(conn, "sync_outbox_failed", ct);
            long dropped = inOutbox + inFailed;
            await SyncV2Schema.Exec(conn, "DELETE FROM `sync_outbox`", ct);
            await SyncV2Schema.Exec(conn, "DELETE FROM `sync_outbox_failed`", ct);
            // When what was downloaded does not match the pull cursor, the cursor is dropped too.
            string? downedState = await GetStateAsync(conn, "downloaded_seq", ct);
            // For example, downloaded_seq "500" with pull_seq "500" keeps the cursor, while "500"
            // with "620", or no downloaded_seq at all, drops it so the next pass reloads.
            bool downLost = downedState == null || downedState != await GetStateAsync(conn, "pull_seq", ct);
            if (downLost)
                await SetStateAsync(conn, "pull_seq", null, ct);
            // downloaded_seq is removed in every case, because the state it described no longer
            // applies once the queue is emptied.
            await SetStateAsync(conn, "downloaded_seq", null, ct);
            return dropped;
        }
        finally { _ = _gate.Release(); }
    }

    /// <summary>
    ///  First sync on a PC that has only an empty database and a licence: creates PelbeVan's own tables from the
    /// built-in structure when they are missing, checks the permission with the cloud, and downloads the
    /// company's data. Nothing is uploaded.</summary>
    internal static async Task<string?> DownloadCompanyAsync(Action<string> progress, CancellationToken ct = default)
    {
        string provider = _provider.Length > 0 ? _provider : PelbeVanDb.strProvider;
        // Only a database that is not a location yet may take this path.
        if (await PelbeVanBaseLanes.BaseInfoAsync(provider) != null)
            return "This database is already a location: use Load company data from the cloud instead.";

        // A database without the login table gets PelbeVan's own tables first.
        int tables;
        await using (MySqlConnection conn = new(V2ConnectionString(provider)))
        {
            await conn.OpenAsync(ct);
            await using MySqlCommand cmd = new("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'login'", conn);
            // A count of zero means there is no login table in the current schema.
            tables = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
        }
        // No login table means PelbeVan's tables are missing.
        if (tables == 0)
        {
            // The structure script comes from the program itself; an empty result stops the
            // download before anything is changed.
            var sql = SetupWizardHelper.EmbeddedDbStructureSql();
            if (string.IsNullOrEmpty(sql))
                return "The built-in database structure is missing from this build.";
            progress.Invoke("Download: creating PelbeVan's tables…");
            // The import runs synchronously on the thread pool, through the MySqlBackup importer
            // of the MySql.Data client rather than MySqlConnector. AllowUserVariables lets the
            // script's @ variables pass instead of being taken for parameters.
            await Task.Run(() =>
            {
                MySql.Data.MySqlClient.MySqlConnectionStringBuilder csb = new(
                    PelbeVanSettingsHelper.Unpooled(provider)) { AllowUserVariables = true };
                using MySql.Data.MySqlClient.MySqlConnection conn = new(csb.ConnectionString);
                using MySql.Data.MySqlClient.MySqlCommand cmd = new() { Connection = conn };
                conn.Open();
                using MySql.Data.MySqlClient.MySqlBackup mb = new(cmd);
                mb.ImportInfo.EnableParallelProcessing = false;
                mb.ImportFromString(sql);
            }, ct);
        }

        // The permission check takes and releases the gate itself, so it must finish before this
        // method waits on the non-reentrant gate below.
        string? problem = await CheckPermissionAsync(ct);
        if (problem != null) return problem;
        // Forces a fresh multi-base answer instead of the cached one.
        _multiBaseCheckedUtc = DateTime.MinValue;
        if (!await IsMultiBaseCompanyAsync(ct))
            return "This licence's cloud copy has no locations yet: set up the first location on its own PC first.";

        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(60), ct))
            return "Sync is busy. Try again in a minute.";
        try
        {

            await using MySqlConnection conn = new(V2ConnectionString(provider));
            await conn.OpenAsync(ct);
            await EnsureLocalAsync(conn, ct);
            await SyncV2Schema.Exec(conn, "DELETE FROM `sync_outbox`", ct);      // a used copy may have rows queued; they go nowhere now
            await SyncV2Schema.Exec(conn, "DELETE FROM `sync_outbox_failed`", ct);
            progress.Invoke("Download: fetching the company data…");
            // The schema is read fresh here rather than taken from the cache, since the tables may
            // have just been created.
            var schema = await SyncV2Schema.ReadAsync(conn, ct);
            // A successful permission check leaves a device in place, which is why the
            // null-forgiving operator holds. No base info is passed, and the run is flagged as a
            // download.
            var outcome = await SyncV2DownSnapshot.RunAsync(conn, _device!, schema, null, ct, download: true);
            // The snapshot's code is shown with underscores turned into spaces, for example a code
            // like no_data reads "no data".
            if (!outcome.Ok) return "The download stopped: " + outcome.Code.Replace('_', ' ');
            // What the snapshot carried is at the cloud's version, so the ordinary pass does not download it again.
            await SetStateAsync(conn, "downloaded_seq", await GetStateAsync(conn, "pull_seq", ct), ct);
            progress.Invoke($"Download: {outcome.Tables} tables, {outcome.Rows:N0} rows; bringing balances and stock up to date…");
            // The totals result is not used; this call only brings balances and stock up to date
            // after the load.
            _ = await SyncV2Derived.RunPendingAsync(conn, ct);
            progress.Invoke($"Download done: {outcome.Tables} tables, {outcome.Rows:N0} rows from the cloud");
            return null;
        }
        finally { _ = _gate.Release(); }
    }

    /// <summary>
    ///  Makes the in-memory item list show the synced items without a restart: finds the oldest changed
    /// row of this pass and has the UI thread note the changes and reload the list.</summary>
    private static async Task RefreshItemsInMemoryAsync(MySqlConnection conn, SyncV2Puller.Impact impact, CancellationToken ct)
    {
        try
        {
            // Ends as the smallest positive last_updated among the changed items, or 0 when none
            // was found. Items go in chunks of 500 parameters, so 1200 items give three queries of
            // 500, 500 and 200.
            long oldest = 0;
            foreach (var chunk in impact.ItemsChanged.Chunk(500))
            {
                await using var cmd = new MySqlCommand { Connection = conn };
                var uids = new List<string>();
                for (int i = 0; i < chunk.Length; i++) { uids.Add("@u" + i); _ = cmd.Parameters.AddWithValue("@u" + i, chunk[i]); }
                cmd.CommandText = $"SELECT MIN(CAST(`last_updated` AS UNSIGNED)) FROM `items` WHERE `UID` IN ({string.Join(",", uids)})";
                object? got = await cmd.ExecuteScalarAsync(ct);
                // Null, non-numeric or zero values are skipped, so they never lower the minimum.
                if (got != null && got != DBNull.Value && long.TryParse(got.ToString(), out long low) && low > 0)
                    oldest = oldest == 0 ? low : Math.Min(oldest, low);
            }
            List<string> deleted = impact.ItemsDeleted.ToList(); // capture; the UI thread reads it later
            // The UI work runs later on the UI thread; errors there are only logged and never
            // reach this method.
            UiThreadBridge.InvokeOnUiThread(async () =>
            {
                try
                {
                    PelbeVanItemHelper.NoteItemsChangedElsewhere(oldest, deleted);
                    // The list is reloaded only when a changed item with a positive stamp was
                    // found; deletions alone are only noted.
                    if (oldest > 0) await PelbeVanItemHelper.LoadItems();
                }
                catch (Exception ex) { MessageBox2.GetService().Debug("Multi-base item refresh: " + ex.Message, "SyncV2"); }
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MessageBox2.GetService().Debug("Multi-base item refresh: " + ex.Message, "SyncV2");
        }
    }

    /// <summary>What blocks a sync before anything else can run, in the words to show someone who can fix it.</summary>
    internal static string? LocalProblem()
    {
        // The checks run in order and the first one that fails is the message shown.
        var s = SettingsModel._PelbevanSet;
        if (s.SycDown) return "This PC has Sync Down on. Multi-base sync uses Sync: untick Sync Down, tick Sync, save, then come back here.";
        if (!s.Syc) return "Sync is off on this PC. Tick Sync, save, then come back here.";
        // Missing organisation rules count as sync turned off.
        if (PelbevanPref._orgRules?.OrgSyncEnabled != true) return "Sync is turned off in this database's Organization Rules. Turn it on there, then come back here.";
        if (_provider.Length == 0) return "Sync is starting on this PC. Try again in a minute.";
        return null;
    }

    /// <summary>
    ///  The company's locations as the cloud lists them (its "bases" array), or null when it can't be
    /// asked. Also refreshes CompanyOutlets and HubSaysMultiBase from the same answer.</summary>
    internal static async Task<JsonElement?> ListBasesAsync(CancellationToken ct = default)
    {
        // Reads the device once, so a reset on another thread cannot change it between the check
        // and the call.
        var d = _device;
        if (d is null || !OnV2) return null;
        // The request body is an empty JSON object, with a 20-second timeout.
        V2Reply r = await SyncV2Client.CallAsync(d, HttpMethod.Post, "/v2/sync/bases", Encoding.UTF8.GetBytes("{}"), TimeSpan.FromSeconds(20), ct);
        if (r.Ok)
        {
            List<(int, string, string)> rows = [];
            // Outlets without a positive integer id are skipped; a missing code or name becomes an
            // empty string.
            if (r.Body.TryGetProperty("outlets", out var outs) && outs.ValueKind == JsonValueKind.Array)
                foreach (var o in outs.EnumerateArray())
                    if (o.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out int outletId) && outletId > 0)
                        rows.Add((outletId,
                            o.TryGetProperty("code", out var codeEl) ? codeEl.GetString() ?? "" : "",
                            o.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : ""));
            // Both properties change only on an Ok reply; a failed call keeps the previous list
            // and flag.
            CompanyOutlets = rows;
            HubSaysMultiBase = r.Body.TryGetProperty("multi_base", out var mb) && mb.ValueKind == JsonValueKind.True;
        }
        // The element is cloned so it stays usable after the reply is gone. It is returned
        // whatever its kind, so callers check for an array themselves.
        return r.Ok && r.Body.TryGetProperty("bases", out var arr) ? arr.Clone() : null;
    }

    /// <summary>
    ///  Registers this database as the company's location <paramref name="code"/> with the outlets the
    /// operator picked. Returns the slot (1 to 10), or 0 with the reason the cloud refused; retries a
    /// few times while the cloud is busy.</summary>
    internal static async Task<(int slot, string reason)> ClaimSlotAsync(string code, string label, IReadOnlyCollection<int> outlets, bool cloudCopy, int currentSlot = 0, CancellationToken ct = default)
    {
        // Without a device or v2 mode, the claim is refused locally before any call is made.
        var dev = _device;
        if (dev is null || !OnV2) return (0, "This PC isn't registered with the cloud yet. Use Check Multi-base Sync Permission in the Sync card, then save again.");
        // An empty location identity stops the claim, since the cloud needs it as source.
        string source = await SyncSourceId.LocationAsync();
        if (source.Length == 0) return (0, "Couldn't read this database's identity from MySQL. Try again.");
        // The claim carries the chosen code and outlets, this database's source and ledger ids,
        // whether it is the cloud copy, and the slot it already holds (0 by default).
        var claim = new
        {
            code,
            label,
            outlets,
            source,
            ledger_id = await SyncSourceId.GetAsync(),
            cloud_copy = cloudCopy,
            current_slot = currentSlot,
        };
        byte[] body = SyncV2Client.Json(claim);
        // A busy reply is retried up to five times with 3-second pauses, so there are at most six
        // calls; any other reply returns from the first pass through the loop.
        for (int attempt = 0; ; attempt++)
        {
            V2Reply r = await SyncV2Client.CallAsync(dev, HttpMethod.Post, "/v2/sync/bases/claim", body, TimeSpan.FromSeconds(30), ct);
            // Only an Ok reply with an integer slot from 1 to 10 succeeds; any other slot value
            // falls through to the refusal text.
            if (r.Ok && r.Body.TryGetProperty("slot", out var slot) && slot.TryGetInt32(out int got) && got is >= 1 and <= 10)
                return (got, "");
            if (r.Code == "busy" && attempt < 5) { await Task.Delay(3000, ct); continue; }
            // The cloud's detail text is used only when the body is an object with a string
            // detail; otherwise it is empty.
            string detail = r.Body.ValueKind == JsonValueKind.Object && r.Body.TryGetProperty("detail", out var det) && det.ValueKind == JsonValueKind.String ? det.GetString() ?? "" : "";
            string why = r.Code switch
            {
                "code_taken" => "That code is already used by another location. " + detail,
                "outlet_taken" => "An outlet you ticked belongs to another location. " + detail,
                "code_fixed" => "This location is already registered. " + detail,
                "no_free_slot" => "All 9 location slots of this company are used. Call PelbeVan support.",
                "slot_taken" => "Another server is already the cloud copy. " + detail,
                "base_retired" => "This server's earlier location was retired. Call PelbeVan support. " + detail,
                "base_conflict" => detail,
                "busy" => "The cloud is busy. Try again in a minute.",
                "network" or "timeout" => "The cloud can't be reached. Check the internet and try again.",
                "" => "The cloud gave no slot.",
                _ => "The cloud refused (" + r.Code + "). " + detail,
            };
            return (0, why);
        }
    }

    /// <summary>Shows the line in the sync view's server status.</summary>
    private static void Status(string s) => SyncDB._syncVM.serverStatus = s;

    /// <summary>This PC's licence id, key and database name.</summary>
    private static (int id, string key, string dbName) Licence()
    {
        // Missing runtime data gives id 0 and empty strings, which RefreshModeAsync reports as
        // no_licence_key.
        var v = PelbevanPref._runtime?._pelbevanVersionFileData;
        return (v?.id ?? 0, v?.api_secret ?? "", v?.db_name ?? "");
    }

    /// <summary>
    /// Opens against _provider, so PrepareAsync must have run; the caller owns and disposes the
    /// connection.
    /// </summary>
    private static async Task<MySqlConnection> OpenAsync(CancellationToken ct)
    {
        MySqlConnection conn = new(V2ConnectionString(_provider));
        await conn.OpenAsync(ct);
        return conn;
    }

    /// <summary>
    /// Every connection in this class is built from this string, with AllowUserVariables switched
    /// on.
    /// </summary>
    internal static string V2ConnectionString(string provider) =>
        new MySqlConnectionStringBuilder(PelbeVanSettingsHelper.Unpooled(provider)) { AllowUserVariables = true }.ConnectionString;

    private static async Task<string?> GetStateAsync(MySqlConnection conn, string key, CancellationToken ct)
    {
        // A missing key returns null, and so does any value that is not a string.
        await using MySqlCommand cmd = new("SELECT `v` FROM `sync_state` WHERE `k` = @k", conn);
        _ = cmd.Parameters.AddWithValue("@k", key);
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>
    /// A null value deletes the key and any other value is upserted. For example
    /// SetStateAsync(conn, "pull_seq", null, ct) removes the pull cursor.
    /// </summary>
    private static async Task SetStateAsync(MySqlConnection conn, string key, string? value, CancellationToken ct)
    {
        await using MySqlCommand cmd = new(
            value == null ? "DELETE FROM `sync_state` WHERE `k` = @k"
            : "INSERT INTO `sync_state` (`k`,`v`) VALUES (@k,@v) ON DUPLICATE KEY UPDATE `v` = VALUES(`v`)", conn);
        _ = cmd.Parameters.AddWithValue("@k", key);
        _ = cmd.Parameters.AddWithValue("@v", value);
        _ = await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>The local sync objects must exist once per process before anything reads them.</summary>
    private static async Task EnsureLocalAsync(MySqlConnection conn, CancellationToken ct)
    {
        // Only the first call in the process does any work.
        if (_localReady) return;
        await SyncV2Schema.EnsureLocalObjectsAsync(conn, ct);
        _localReady = true;
    }

    /// <summary>
    ///  Reads the stored mode for this database (no row at all means v1). When it cannot be read, this
    /// database stays inactive.</summary>
    public static async Task PrepareAsync(string provider)
    {
        // A new provider resets the cached mode, fingerprint and schema, so the next pass checks
        // the mode and rebuilds the triggers for it.
        _provider = provider;
        _mode = "";
        _fingerprint = "";
        _schema = null;
        try
        {
            await using MySqlConnection conn = await OpenAsync(CancellationToken.None);
            await EnsureLocalAsync(conn, CancellationToken.None);
            // Active is true only when the stored mode is exactly "v2"; no row means false. On
            // failure the error is logged and Active is not written.
            Active = await GetStateAsync(conn, "mode", CancellationToken.None) == "v2";
        }
        catch (Exception ex) { MessageBox2.GetService().Debug("Sync v2 prepare: " + ex.Message, "SyncV2"); }
    }

    /// <summary>True when v2 is active for exactly this provider.</summary>
    internal static bool Covers(string resolvedProvider) =>
        Active && _provider.Length > 0 && resolvedProvider == _provider;

    /// <summary>
    /// Works out this PC's mode and registration: loads or enrols a device, asks the cloud's
    /// status, and stores a changed mode. Every failure keeps the stored mode and leaves an error
    /// code in _modeError.
    /// </summary>
    private static async Task RefreshModeAsync(MySqlConnection conn, CancellationToken ct)
    {
        // The time is set first, so a failed check also waits ModeRecheck before a pass asks
        // again.
        _modeCheckedUtc = DateTime.UtcNow;
        _modeError = "";
        // No stored mode counts as v1.
        var persisted = await GetStateAsync(conn, "mode", ct) ?? "v1";
        var (id, secret, _) = Licence();
        if (id <= 0 || secret.Trim().Length == 0) { _modeError = "no_licence_key"; _mode = persisted; return; }
        // At most two rounds; the second runs only after a bad_signature reply to the first.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            _device ??= SyncV2Client.LoadDevice(id);
            if (_device == null)
            {
                // No enrolment for this licence yet: try to become one.
                var (dev, error) = await SyncV2Client.EnrolAsync(id, secret, ct);
                if (dev == null)
                {
                    // The expected errors (not configured, network, timeout) are not logged; all
                    // of them are still kept for the message.
                    if (error != "sync_not_configured" && error != "network" && error != "timeout")
                        MessageBox2.GetService().Debug("Sync v2 enrol: " + error, "SyncV2");
                    _modeError = error;
                    _mode = persisted;
                    return;
                }
                _device = dev;
            }
            V2Reply r = await SyncV2Client.CallAsync(_device, HttpMethod.Get, "/v2/sync/status", null, TimeSpan.FromSeconds(30), ct);
            if (r.Ok)
            {
                // Any answer other than "v2" counts as v1, and the stored mode is written only
                // when it changes.
                _mode = r.Body.TryGetProperty("mode", out var m) && m.GetString() == "v2" ? "v2" : "v1";
                if (_mode != persisted) await SetStateAsync(conn, "mode", _mode, ct);
                return;
            }
            // The stored registration no longer fits: forget it once locally and enrol again.
            if (r.Code == "bad_signature" && attempt == 0) { SyncV2Client.ForgetDevice(id); _device = null; continue; }
            if (r.Code == "device_revoked" || r.Code == "licence_inactive" || r.Code == "licence_expired")
                Status("Cloud sync refused: " + r.Code.Replace('_', ' '));
            // A reply with no code is recorded by its HTTP status, for example "http_503".
            _modeError = r.Code.Length > 0 ? r.Code : "http_" + r.Status;
            _mode = persisted;
            return;
        }
    }

    /// <summary>
    /// MySQL's GET_LOCK returns 1 when it gets the lock, 0 on timeout and NULL on error; null is
    /// read as 0, so only 1 counts. The command timeout is 30 seconds longer than the server-side
    /// wait.
    /// </summary>
    private static async Task<bool> TryLockAsync(MySqlConnection conn, int waitSeconds, CancellationToken ct)
    {
        await using MySqlCommand cmd = new($"SELECT GET_LOCK({LockSql}, {waitSeconds})", conn) { CommandTimeout = waitSeconds + 30 };
        object? got = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt64(got ?? 0L) == 1;
    }

    private static async Task UnlockAsync(MySqlConnection conn)
    {
        try
        {
            // Errors are ignored here; MySQL also frees a named lock when the session that holds
            // it ends.
            await SyncV2Schema.Exec(conn, "DO RELEASE_LOCK(" + LockSql + ")", default);
        }
        catch
        {
        }
    }

    /// <summary>The licence and database a snapshot was taken for.</summary>
    private static string Target()
    {
        // For example licence id 42 and database "shop" give "42:shop".
        var (id, _, dbName) = Licence();
        return $"{id}:{dbName}";
    }

    private static async Task<long> CountAsync(MySqlConnection conn, string table, CancellationToken ct)
    {
        // The table name is quoted by SyncV2Schema.Q before it goes into the SQL.
        await using MySqlCommand cmd = new("SELECT COUNT(*) FROM " + SyncV2Schema.Q(table), conn);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }

    private static async Task<long> CountWhereAsync(MySqlConnection conn, string table, string where, CancellationToken ct)
    {
        // The where clause is pasted into the SQL as it is, so callers pass fixed text.
        await using MySqlCommand cmd = new("SELECT COUNT(*) FROM " + SyncV2Schema.Q(table) + " WHERE " + where, conn);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>
    ///  Brings the capture triggers in line with the tables when the schema's fingerprint changed. Tables
    /// captured for the first time after a snapshot of this target have their existing rows queued.</summary>
    private static async Task<bool> EnsureTriggersAsync(MySqlConnection conn, CancellationToken ct)
    {
        // When the fingerprint is unchanged and a schema is loaded, nothing is rebuilt.
        string fp = await SyncV2Schema.FingerprintAsync(conn, ct);
        if (fp == _fingerprint && _schema != null) return true;
        try
        {
            var schema = await SyncV2Schema.ReadAsync(conn, ct);
            var result = await SyncV2Schema.ReconcileTriggersAsync(conn, schema, ct);
            foreach (string problem in result.Problems)
                MessageBox2.GetService().Debug("Sync v2 does not capture " + problem, "SyncV2");
            // Existing rows are queued only when snapshot_target already equals this licence and
            // database; before the first snapshot nothing is queued here.
            if (result.NewlyCaptured.Count > 0 && await GetStateAsync(conn, "snapshot_target", ct) == Target())
            {
                foreach (string name in result.NewlyCaptured)
                {
                    long queued = await SyncV2Schema.QueueWholeTableAsync(conn, schema[name], ct);
                    MessageBox2.GetService().Debug($"Sync v2 now captures {name}; queued its {queued} existing row(s)", "SyncV2");
                }
            }
            // The schema and fingerprint are kept only after success, so a MySQL error makes the
            // next call try again; other exception types pass up to the caller.
            _schema = schema;
            _fingerprint = fp;
            return true;
        }
        catch (MySqlException ex)
        {
            Status("Cloud sync cannot start: " + ex.Message);
            MessageBox2.GetService().Debug("Sync v2 triggers: " + ex.Message, "SyncV2");
            return false;
        }
    }

    /// <summary>
    ///  Uploads the whole database to the cloud, then drops the queued rows the snapshot covered and
    /// records the target it was taken for.</summary>
    private static async Task<bool> SnapshotCoreAsync(MySqlConnection conn, CancellationToken ct, object? beginBody = null)
    {
        // Status serves as the progress callback, so the snapshot's steps show in the sync status.
        var res = await SyncV2Snapshot.RunAsync(conn, _device!, Status, ct, beginBody);
        if (!res.Ok)
        {
            Status("Cloud snapshot failed: " + res.Code.Replace('_', ' '));
            return false;
        }
        // Deletes the covered seqs in batches of 1000; for example 2500 seqs take three statements
        // of 1000, 1000 and 500. Queued rows the snapshot did not cover stay.
        for (int i = 0; i < res.CoveredSeqs.Count; i += 1000)
            await SyncV2Schema.Exec(conn, "DELETE FROM `sync_outbox` WHERE `seq` IN (" + string.Join(",", res.CoveredSeqs.Skip(i).Take(1000)) + ")", ct);
        await SyncV2Schema.Exec(conn, "DELETE FROM `sync_outbox_failed`", ct);
        // Recording the target stops later passes from taking another first snapshot; snapshot_at
        // is local time text.
        await SetStateAsync(conn, "snapshot_target", Target(), ct);
        await SetStateAsync(conn, "snapshot_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ct);
        Status($"Cloud snapshot done: {res.Tables} tables, {res.Rows:N0} rows");
        return true;
    }

    /// <summary>
    ///  One sync pass on this database: mode check, triggers, first snapshot when due, upload of the queue,
    /// then the other locations' changes. Returns whether v2 is in charge of this database.</summary>
    public static async Task<bool> RunPassAsync(CancellationToken ct)
    {
        // Nothing runs until PrepareAsync has set a provider.
        if (_provider.Length == 0) return false;
        // A zero wait means an overlapping pass or other gated operation makes this pass skip,
        // reporting the current Active value.
        if (!await _gate.WaitAsync(0, ct)) return Active;
        try
        {
            await using MySqlConnection conn = await OpenAsync(ct);
            await EnsureLocalAsync(conn, ct);
            if (_mode == "" || DateTime.UtcNow - _modeCheckedUtc > ModeRecheck)
                await RefreshModeAsync(conn, ct);
            if (_mode != "v2")
            {
                // On leaving v2, the triggers are dropped and the snapshot target forgotten once;
                // a later return to v2 on a database with no base info therefore starts with a new
                // snapshot.
                if (Active || _fingerprint.Length > 0)
                {
                    await SyncV2Schema.DropAllTriggersAsync(conn, ct);
                    await SetStateAsync(conn, "snapshot_target", null, ct);
                    _fingerprint = "";
                    _schema = null;
                }
                Active = false;
                return false;
            }
            Active = true;
            if (_device == null)
            {
                // Backdates the last check so the next mode refresh comes after one minute instead
                // of ten: now minus 9 minutes passes the 10-minute mark one minute later.
                _modeCheckedUtc = DateTime.UtcNow - ModeRecheck + TimeSpan.FromMinutes(1);
                Status("Cloud sync: waiting to register this PC");
                return true;
            }
            // During a backoff the pass reports v2 in charge but does no work.
            if (DateTime.UtcNow < _nextAttemptUtc) return true;
            var baseInfo = await PelbeVanBaseLanes.BaseInfoAsync("");
            // A database with no base info stands aside only when the company has several
            // locations; in a single-base company it goes on with snapshots and uploads alone.
            if (baseInfo == null && await IsMultiBaseCompanyAsync(ct))
            {
                await StandAsideAsync(conn, ct);
                return true;
            }
            // A zero wait means another PC holding the lock makes this pass skip instead of
            // queueing behind it.
            if (!await TryLockAsync(conn, 0, ct))
            {
                Status("Cloud sync: another PC on this network is uploading");
                return true;
            }
            try
            {
                try
                {
                    // Marks syc rows with an empty sycsys as ADDED; a MySQL error here is ignored
                    // and the pass goes on.
                    await SyncV2Schema.Exec(conn, "UPDATE `syc` SET `sycsys` = 'ADDED' WHERE `sycsys` = ''", ct);
                }
                catch (MySqlException)
                {
                }
                if (!await EnsureTriggersAsync(conn, ct))
                {
                    Backoff();
                    return true;
                }
                // A registered location only records the target, with no snapshot upload; a
                // database with no base info uploads a full snapshot first.
                if (await GetStateAsync(conn, "snapshot_target", ct) != Target())
                {
                    if (baseInfo != null)
                        await SetStateAsync(conn, "snapshot_target", Target(), ct);
                    else
                    {
                        Status("Cloud sync: first full copy (snapshot)…");
                        if (!await SnapshotCoreAsync(conn, ct))
                        {
                            Backoff();
                            return true;
                        }
                    }
                }
                // Sends queued rows through the uploader with the current device and schema.
                var push = await SyncV2Uploader.PushAsync(conn, _device, _schema, 40, ct);
                long queued = await CountAsync(conn, "sync_outbox", ct);
                // not_owner failures older than one day are removed, so the refused count covers
                // only the last day.
                await SyncV2Schema.Exec(conn, "DELETE FROM `sync_outbox_failed` WHERE `code` = 'not_owner' AND `failed_at` < NOW() - INTERVAL 1 DAY", ct);
                long refused = await CountWhereAsync(conn, "sync_outbox_failed", "`code` = 'not_owner'", ct);
                // Rows needing attention are the failed rows other than not_owner refusals.
                long needAttention = await CountAsync(conn, "sync_outbox_failed", ct) - refused;
                SyncDB._syncVM.total = queued;
                // The queue size and the number of applied rows go to the view model's total and
                // remaing fields.
                SyncDB._syncVM.remaing = push.Applied;
                switch (push.Result)
                {
                    case SyncV2Uploader.PassResult.Drained:
                    case SyncV2Uploader.PassResult.MoreLeft:
                        _failures = 0;
                        string undone = refused > 0 ? $" · {refused} change(s) to another location's records were refused and undone here" : "";
                        Status((needAttention > 0 ? $"Cloud sync up to date ({needAttention} row(s) need attention)"
                            : queued > 0 ? $"Cloud sync: {queued:N0} change(s) to send"
                            : "Cloud sync up to date") + undone);
                        break;
                    case SyncV2Uploader.PassResult.Busy:
                        Status("Cloud sync: waiting (cloud is busy with a full copy)");
                        break;
                    case SyncV2Uploader.PassResult.Retry:
                        Backoff();
                        bool offline = push.Code == "network" || push.Code == "timeout";
                        Status(offline
                            ? $"Cloud sync: waiting for connection ({queued:N0} change(s) queued)"
                            : $"Cloud sync: the cloud could not take the changes ({push.Code.Replace('_', ' ')}), retrying ({queued:N0} change(s) queued)");
                        break;
                    case SyncV2Uploader.PassResult.Stop:
                        if (!LocationRefused(push.Code, push.Detail))
                            HandleStop(push.Code);
                        break;
                }
                // The pull runs only for a registered location and only when the upload drained or
                // left more; Busy, Retry and Stop skip it.
                if (baseInfo != null && push.Result is SyncV2Uploader.PassResult.Drained or SyncV2Uploader.PassResult.MoreLeft)
                {
                    // With no pull cursor the pull is skipped and a reload is requested directly.
                    SyncV2Puller.PullOutcome pull = await GetStateAsync(conn, "pull_seq", ct) == null
                        ? new SyncV2Puller.PullOutcome { Code = "snapshot_needed" }
                        : await SyncV2Puller.PullAsync(conn, _device, _schema, baseInfo, 20, ct);
                    if (pull.Code == "snapshot_needed")
                    {
                        Status("Cloud sync: reloading from the cloud (this location was behind)…");
                        // This reload passes the location's base info and a false download flag,
                        // unlike the first download.
                        var reload = await SyncV2DownSnapshot.RunAsync(conn, _device, _schema, baseInfo, ct, false);
                        if (reload.Ok)
                            Status($"Cloud sync: reloaded {reload.Tables} table(s), {reload.Rows:N0} row(s) from the cloud");
                        else if (LocationRefused(reload.Code, reload.Detail))
                        {
                        }
                        else if (reload.Code == "outbox_pending")
                            Status("Cloud sync: reload waits until this PC's changes are uploaded");
                        else
                        {
                            Backoff();
                            Status("Cloud sync: reload from the cloud failed (" + reload.Code + ")");
                        }
                    }
                    else if (!LocationRefused(pull.Code, pull.Detail) && !pull.Ok)
                    {
                        Backoff();
                        Status("Cloud sync: could not fetch other locations' changes (" + pull.Code + ")");
                    }
                    // Changed or deleted items refresh the in-memory list; otherwise a count of
                    // applied changes is shown.
                    if (pull.Impact.ItemsChanged.Count > 0 || pull.Impact.ItemsDeleted.Count > 0)
                        await RefreshItemsInMemoryAsync(conn, pull.Impact, ct);
                    else if (pull.Applied > 0)
                        Status($"Cloud sync: {pull.Applied:N0} change(s) from other locations applied");
                    try
                    {
                        // A failure of the balance and stock work is only logged and does not fail
                        // the pass.
                        var derived = await SyncV2Derived.RunPendingAsync(conn, ct);
                        if (derived.StockRebuilt || derived.AccountsRecomputed > 0 || derived.FullBalanceRebuild)
                            Status("Cloud sync: other locations' changes applied; balances and stock updated");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        MessageBox2.GetService().Debug("Sync v2 totals after pull: " + ex.Message, "SyncV2");
                    }
                }
                return true;
            }
            finally
            {
                // The named lock is released on every path out, including errors.
                await UnlockAsync(conn);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Unexpected errors back off and keep the current Active value as the result.
            Backoff();
            MessageBox2.GetService().Debug("Sync v2 pass: " + ex.Message, "SyncV2");
            return Active;
        }
        finally { _ = _gate.Release(); }
    }

    /// <summary>
    /// Example: failure 1 waits 20 seconds, 2 waits 40, 3 waits 80 and 4 waits 160; 5 would be 320
    /// and is capped at 300, as is 6.
    /// </summary>
    private static void Backoff()
    {
        _failures = Math.Min(_failures + 1, 6);
        _nextAttemptUtc = DateTime.UtcNow.AddSeconds(Math.Min(300, 10 * (1 << _failures)));
    }

    /// <summary>True when the cloud refused this location itself; the pass then waits and says what to do.</summary>
    private static bool LocationRefused(string code, string detail)
    {
        // Only these three codes refuse this location itself; any other code returns false and
        // leaves handling to the caller.
        string? why = code switch
        {
            "base_unknown" => "the cloud no longer knows this location",
            "base_conflict" => "the cloud gave this location's place to another database",
            "base_retired" => "this location was retired on the cloud",
            _ => null,
        };
        if (why == null) return false;
        // Failures are set to the cap, so a later Backoff keeps to the five-minute wait.
        _failures = 6;
        _nextAttemptUtc = DateTime.UtcNow.AddMinutes(5);
        // When the detail already names Multi-base Sync, only a full stop is added; otherwise
        // setup instructions are appended.
        Status("Cloud sync stopped: " + why + (detail.Length > 0 ? " (" + detail + ")" : "")
            + (detail.Contains("Multi-base Sync", StringComparison.OrdinalIgnoreCase) ? "." : ". Set this location up again (Settings ▸ Database ▸ Multi-base Sync ▸ Save), or call PelbeVan support."));
        return true;
    }

    /// <summary>
    /// Handles a Stop result that is not a location refusal.
    /// </summary>
    private static void HandleStop(string code)
    {
        switch (code)
        {
            // The stored registration is forgotten and the mode cleared, so the next pass runs
            // RefreshModeAsync and enrols again.
            case "bad_signature":
                SyncV2Client.ForgetDevice(Licence().id);
                _device = null;
                _mode = "";
                return;
            // Clearing the mode makes the next pass ask the cloud before doing anything.
            case "sync_v2_not_enabled":
                _mode = "";
                return;
            // Any other stop backs off and forces a mode check on the next pass.
            default:
                Backoff();
                Status("Cloud sync stopped: " + code.Replace('_', ' '));
                _modeCheckedUtc = DateTime.MinValue;
                return;
        }
    }

    /// <summary>
    ///  Full upload of this database on request (Manual Sync). When the cloud copy is shared by several
    /// locations, it replaces the company copy only after a confirmation and a support password.</summary>
    public static async Task<bool> RunSnapshotAsync(CancellationToken ct = default)
    {
        // Returns false only when v2 is not active here; every other outcome returns true once it
        // has been handled.
        if (!Active || _provider.Length == 0) return false;
        object? beginBody = null;
        // The multi-base question is asked fresh, since replacing a shared copy needs the current
        // answer.
        _multiBaseCheckedUtc = DateTime.MinValue;
        if (await IsMultiBaseCompanyAsync(ct))
        {
            // Lists the locations again to show their codes in the warning; codes that are missing
            // or empty are left out.
            JsonElement? bases = await ListBasesAsync(ct);
            string codes = bases.HasValue && bases.Value.ValueKind == JsonValueKind.Array
                ? string.Join(", ", bases.Value.EnumerateArray()
                    .Select(b => b.TryGetProperty("code", out var c) ? c.GetString() : "")
                    .Where(c => !string.IsNullOrEmpty(c)))
                : "";
            var answer = await MessageBox2.GetService().ShowMD(
                "This licence's cloud copy is shared by several locations (" + codes + ").\n\nA Manual Sync here REPLACES the whole company copy with this database, and every location, this one included, must then be set up again on its Multi-base Sync card (their data is reloaded from this one).\n\nDo this only with PelbeVan support. Continue?",
                "Manual Sync — multi-base", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, false, "", "", "");
            // Declining counts as handled and returns true with nothing done.
            if (answer != MessageBoxResult.Yes) return true;
            string password = await MessageBox2.GetService().ShowOptions(new List<string>(), false, true,
                "Temporary access password from PelbeVan support for this PC (PelbeVan ID " + SupportCode.MachineIdDisplay() + "):", "Support authorisation");
            // A wrong password shows the support code's failure text and stops.
            if (!SupportCode.IsValid(password))
            {
                MessageBox2.GetService().ShowE(SupportCode.FailureMessage(password, "The temporary access password is not right for this PC."), "Manual Sync", 2);
                return true;
            }
            // This begin body asks the cloud for a support reset of the shared copy.
            beginBody = new { support_reset = true, support_machine = SupportCode.MachineIdDisplay() };
        }
        if (!await _gate.WaitAsync(TimeSpan.FromMinutes(1), ct))
        {
            MessageBox2.GetService().ShowE("Cloud sync is busy. Try again in a minute.", "Manual Sync", 2);
            return true;
        }
        try
        {
            await using MySqlConnection conn = await OpenAsync(ct);
            // An unregistered PC gets one mode refresh before giving up.
            if (_device == null)
                await RefreshModeAsync(conn, ct);
            if (_device == null)
            {
                MessageBox2.GetService().ShowE("This PC is not registered for cloud sync yet.", "Manual Sync", 2);
                return true;
            }
            // Unlike a pass, a manual snapshot waits up to 60 seconds for the named lock.
            if (!await TryLockAsync(conn, 60, ct))
            {
                MessageBox2.GetService().ShowE("Another PC on this network is syncing. Try again in a minute.", "Manual Sync", 2);
                return true;
            }
            try
            {
                if (!await EnsureTriggersAsync(conn, ct))
                {
                    MessageBox2.GetService().ShowE(SyncDB._syncVM.serverStatus, "Manual Sync", 2);
                    return true;
                }
                if (await SnapshotCoreAsync(conn, ct, beginBody))
                {
                    if (beginBody != null)
                    {
                        // After a reset no location is registered, so the company is cached as
                        // single base and the stand-aside target is cleared.
                        _multiBaseCompany = false;
                        _multiBaseCheckedUtc = DateTime.UtcNow;
                        _stoodAsideFor = "";
                        Status("Cloud snapshot done: the company copy restarted from this database");
                        MessageBox2.GetService().ShowS("The cloud copy now holds this database, and no location is registered.\n\nSet this database up on Settings ▸ Database ▸ Multi-base Sync (Save), then set up each other location again: their next sync reloads them from this copy.", "Manual Sync", 2);
                    }
                    else
                        MessageBox2.GetService().ShowS(SyncDB._syncVM.serverStatus, "Manual Sync", 2);
                }
                else
                    MessageBox2.GetService().ShowE(SyncDB._syncVM.serverStatus, "Manual Sync", 2);
                // Failures were already shown to the user, so the method still returns true.
                return true;
            }
            finally
            {
                await UnlockAsync(conn);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MessageBox2.GetService().ShowE("Cloud snapshot failed: " + ex.Message, "Manual Sync", 2);
            return true;
        }
        finally { _ = _gate.Release(); }
    }

    /// <summary>
    /// A cheap case-insensitive check to run before the regex in NoteTruncatesAsync.
    /// </summary>
    internal static bool MentionsTruncate(string sql) => sql.Contains("truncate", StringComparison.OrdinalIgnoreCase);

    /// <summary>Queues a truncate marker for each captured table the statement truncates.</summary>
    internal static async Task NoteTruncatesAsync(string sql)
    {
        try
        {
            // Names are kept only when the schema allows the table, and are deduplicated without
            // regard to case. For example "TRUNCATE items; truncate TABLE `Items`" gives one
            // entry.
            var tables = TruncateRe.Matches(sql)
                .Select(m => m.Groups[1].Value)
                .Where(SyncV2Schema.TableAllowed)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (tables.Count == 0) return;
            await using MySqlConnection conn = await OpenAsync(CancellationToken.None);
            foreach (string table in tables)
            {
                // A marker row carries only the table name and op 'T'; the method runs without the
                // gate, and any error is logged, not thrown.
                await using MySqlCommand cmd = new("INSERT INTO `sync_outbox` (`tbl`,`op`) VALUES (@t,'T')", conn);
                _ = cmd.Parameters.AddWithValue("@t", table);
                _ = await cmd.ExecuteNonQueryAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug("Sync v2 truncate note: " + ex.Message, "SyncV2");
        }
    }
}

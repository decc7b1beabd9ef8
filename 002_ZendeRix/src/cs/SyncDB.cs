using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace ZendeRix.cs
{
    public class SyncDB
    {
        //Sync engine toggles (separate flags, by design):
        //  IsDataSyncEnabled — data sync: local DB -> cloud server.
        //  IsHqSyncDownOutboxEnabled — HQ->store channel, used in SyncDown mode.
        //
        // Data sync needs the Local-DB process flag AND the organization rules flag, and
        // is off in SyncDown mode:
        //   runs iff  Syc == true  &&  SycDown == false  &&  OrgSyncEnabled == true
        public static bool IsDataSyncEnabled =>
            SettingsModel._PelbevanSet.Syc
            && !SettingsModel._PelbevanSet.SycDown
            && (PelbevanPref._orgRules?.OrgSyncEnabled == true);

        public static bool IsHqSyncDownOutboxEnabled =>
            SettingsModel._PelbevanSet.SycDown && (PelbevanPref._orgRules?.OrgSyncEnabled == true);

        // Applies a just-saved Sync checkbox state: stop/start the sync loop and refresh
        // the status bar.
        public static void RestartSyncLoop()
        {
            lock (_syncLock)
            {
                _syncCts?.Cancel();
                _syncCts?.Dispose();
                _syncCts = null;

                if (IsDataSyncEnabled)
                {
                    _syncCts = new CancellationTokenSource();
                    _ = AutoSyncTimer(_syncCts.Token);
                }
                else
                {
                    if (SettingsModel._PelbevanSet.SycDown)
                    {
                        SyncDB._syncVM.serverStatus = "HQ Sync Down mode";
                        return;
                    }

                    if (SettingsModel._PelbevanSet.Syc && PelbevanPref._orgRules?.OrgSyncEnabled != true)
                    {
                        SyncDB._syncVM.serverStatus = "Sync disabled (Organization Rules)";
                        return;
                    }

                    SyncDB._syncVM.serverStatus = "Sync disabled";
                }
            }
        }

        public static SyncDB.SyncVM _syncVM = new();

        private static readonly RestClient _backupClient = new RestClient("https://sync-api.example:8081/");
        private static readonly RestClient _switchClient = new RestClient("https://sync-api.example:8081");

        // Row states in the `syc` outbox.
        private const string SycPending = "";
        private const string SycSending = "SENDING";
        private const string SycDone = "ADDED";

        // Data sync (AutoSync / ManualSync) runs ONLY when IsDataSyncEnabled is true.
        // Either flag off => AutoSyncTimer exits and manual sync refuses.
        private static CancellationTokenSource? _syncCts;
        private static readonly object _syncLock = new object();
        private static readonly SemaphoreSlim _syncGate = new(1, 1);

        public static async Task AutoSyncTimer(CancellationToken ct = default)
        {
            // Self-guard: nothing (and above all no [MySQL] work) runs unless sync is on.
            if (!IsDataSyncEnabled) return;

            if (IsBlockedSyncServer(PelbeVanSettingsHelper.ExtractDataFromConnectionString(PelbeVanDb.strProvider, MySqlConnStringNodes.host)))
            {
                MessageBox2.GetService().ShowE("Sync is not allowed on this server.\nPlease contact Contoso Support", "Sync Error");
                return;
            }

            try
            {
                using var hub = PelbevanDbProfiler.Screen("bg:sync");
                await ZendeRix.cs.SyncV2.CloudSyncV2.PrepareAsync(PelbeVanDb.strProvider);
                string _syncedDb = PelbeVanDb.strProvider;
                while (!ct.IsCancellationRequested)
                {
                    if (!await ZendeRix.cs.SyncV2.CloudSyncV2.RunPassAsync(ct))
                    {
                        await Sycsinca(ct);
                        await Sycsyncdown();
                    }

                    // Archive housekeeping, after the sync work, only while the loop
                    // still works on the database it started with.
                    if (string.Equals(PelbeVanDb.strProvider, _syncedDb, StringComparison.Ordinal))
                        await SyncOutboxArchive.RunIfDueAsync(_syncedDb, ct);

                    // v2 runs continuously; keep v1's 30s cadence while it's standing by.
                    await Task.Delay(ZendeRix.cs.SyncV2.CloudSyncV2.Active ? 10000 : 30000, ct);
                }
            }
            catch (OperationCanceledException) { }

            _syncVM.serverStatus = "Sync stopped";
        }

        // Sync password gate: when Settings -> Database has a password
        // (SettingsModel.SyncPass), the entered value must match it once decrypted.
        // When no sync password is set, VerifySyncPassword returns true.

        public static bool VerifySyncPassword(string password)
        {
            if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.SyncPass)) return true;
            try
            {
                return ZendeRixHelper.Decrypt(SettingsModel._PelbevanSet.SyncPass, "SYNC_PASSWORD_KEY_PLACEHOLDER") == password;
            }
            catch
            {
                return false;
            }
        }

        // Asks the customer for the sync password when one is set.
        public static async Task<bool> ConfirmSyncPasswordIfRequiredAsync()
        {
            if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.SyncPass)) return true;
            return await PelbeVanInvoiceHelper2.GetService().ShowSyncPassword();
        }

        // Live progress VM for the manual cloud sync (dashboard card).
        private const int ManualSteps = 3; // 1 backup , 2 restore , 3 done

        // Only one Manual Sync at a time (double-click / card open + settings button).
        private static int _manualSyncBusy;

        // How long an auto-sync call may wait for the cloud server before giving up.
        private const int SyncRequestTimeoutSeconds = 30;

        private static void ManualStep(int step, string text)
        {
            _syncVM.manualSteps = ManualSteps;
            _syncVM.manualStep = step;
            _syncVM.manualStatus = "Manual sync: " + text;
        }

        // Records the result of the last manual sync for the card. Separate from
        // serverStatus, which the auto-sync loop keeps overwriting.
        private static void FinishManual(string text, bool failed)
        {
            _syncVM.lastManualSyncFailed = failed;
            _syncVM.lastManualSync = $"Last manual sync {DateTime.Now:dd-MM HH:mm}: {text}";
        }

        // Runs the work while the card shows the step with its elapsed time.
        private static async Task<T> WithElapsedAsync<T>(int step, string text, Func<Task<T>> work)
        {
            var sw = Stopwatch.StartNew();
            using var stop = new CancellationTokenSource();
            Task ticker = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    ManualStep(step, $"{text} ({sw.Elapsed:mm\\:ss})");
                    try
                    {
                        await Task.Delay(1000, stop.Token);
                    }
                    catch (OperationCanceledException) { }
                }
            });
            try
            {
                return await work();
            }
            finally
            {
                stop.Cancel();
                await ticker;
            }
        }

        // Sync must never run against the vendor's own cloud database servers.
        private static bool IsBlockedSyncServer(string? serverName)
        {
            return PelbeVanTransportDriver.IsTorlenorCloudHost(serverName)
                   || serverName.Trim() switch
                   {
                       "db.vendor-cloud.example" => true,
                       "203.0.113.10" => true,
                       "203.0.113.11" => true,
                       "203.0.113.12" => true,
                       "203.0.113.13" => true,
                       "203.0.113.14" => true,
                       "203.0.113.15" => true,
                       _ => false
                   };
        }

        // Shared cloud database: other locations may also sync into the same cloud
        // database, and a manual backup REPLACES the whole cloud copy with this PC's
        // database. A user-initiated sync proceeds only after an explicit, warned
        // confirmation (and the sync password, if one is set); an automatic one is skipped.
        private static async Task ManualSyncDumpAsync(bool userInitiated)
        {
            ManualStep(1, "preparing…");

            string? _dbName = PelbeVanSettingsHelper.ExtractDataFromConnectionString(PelbeVanDb.strProvider, MySqlConnStringNodes.database);
            string? _hostName = PelbeVanSettingsHelper.ExtractDataFromConnectionString(PelbeVanDb.strProvider, MySqlConnStringNodes.host);

            if (IsBlockedSyncServer(_hostName))
            {
                FinishManual("not allowed on this server", true);
                MessageBox2.GetService().ShowE("Sync is not allowed on this server.\nPlease contact Contoso Support", "Sync Error");
                return;
            }

            // Ask the server first: is another location already syncing into this cloud
            // database?
            string syncSource = await SyncSourceId.GetAsync(); // "" = identity cannot be determined
            bool confirmOthers = false;
            if (syncSource.Length > 0)
            {
                var check = await ZendeRixHelper.RestPost("v2/pelbevan_sync_source_check",
                    new { invoice_id = SettingsModel._PelbevanSet.SystemIDv2, old_id = SettingsModel._PelbevanSet.SystemIDv3, source_id = syncSource });
                if (check != null && check.success && check.message2 == "others")
                {
                    if (!userInitiated)
                    {
                        FinishManual("skipped — other locations also sync into this cloud database", true);
                        SyncDB._syncVM.serverStatus = "Auto sync failed on a row - Manual Sync skipped (shared cloud database)";
                        // Shown once per session instead of on every failing row.
                        if (System.Threading.Interlocked.Exchange(ref _sharedCloudSkipShown, 1) == 0)
                            MessageBox2.GetService().ShowE(
                                "An auto-sync row failed, but the automatic Manual Sync was NOT run.\n\n" +
                                "This cloud database also holds data from other locations:\n" + SyncSourceId.DescribeOthers(check.data) + "\n\n" +
                                "A Manual Sync would replace it with this PC's database and erase their data. " +
                                "Auto sync retries the row; if it keeps failing, contact Contoso Support.",
                                "Manual Sync skipped");
                        return;
                    }

                    // A YES from the customer must still pass the sync password gate.
                    bool proceed = await MessageBox2.GetService().ShowMD(
                        "Other locations also sync into this cloud database:\n" + SyncSourceId.DescribeOthers(check.data) +
                        "\n\nThis PC uses: " + SyncSourceId.Label +
                        "\n\nManual Sync REPLACES the whole cloud copy with this PC's database. " +
                        "Everything the other locations synced will be ERASED from the cloud." +
                        "\n\nContinue only if those locations are closed for good, or their data must be re-sent anyway." +
                        "\n\nReplace the cloud copy with this database?",
                        "Shared cloud database",
                        MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes;
                    if (proceed)
                        proceed = await ConfirmSyncPasswordIfRequiredAsync();
                    if (!proceed)
                    {
                        FinishManual("cancelled — other locations also sync into this cloud database", true);
                        return;
                    }

                    confirmOthers = true;
                }
            }

            // The whole database goes up, so every outbox row queued so far counts as sent
            // once the cloud confirms the upload.
            int maxQueuedId = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`idsyc`), 0) FROM `syc`;"));

            int success = await WithElapsedAsync(2,
                $"creating backup of {_dbName}…",
                () => PelbeVanDb.backupdbasync("", "", ["syc"], false));

            // The backup is zipped into the backup folder under the database name and date.
            DateTime now = DateTime.Now;
            string backupFileName = $"{_dbName}{now:dd-MM-}pelbevan.zip";
            string sqlName = $"{now:dd-MM-}pelbevan.sql";
            string localZip = Path.Combine(SettingsModel._PelbevanSet.BackupFolder, backupFileName);

            if (success != 1 || !File.Exists(localZip))
            {
                FinishManual("failed — the backup could not be created", true);
                MessageBox2.GetService().ShowE("Manual Sync stopped: the database backup could not be created.", "ManualSync Failed");
                return;
            }

            string sizeText = $"{new FileInfo(localZip).Length / 1048576.0:0.0} MB";

            var client = _backupClient;

            var request = new RestRequest("v2/BackupFileRe_v2", Method.Post);
            request.AddFile("backup", localZip);
            var payload = new
            {
                deviceid = SettingsModel._PelbevanSet.SystemID,
                invoice_id = SettingsModel._PelbevanSet.SystemIDv2,
                sql_file_path = sqlName,
                old_id = SettingsModel._PelbevanSet.SystemIDv3,
                source_id = syncSource,
                source_label = SyncSourceId.Label,
                confirm_others = confirmOthers
            };
            request.AlwaysMultipartFormData = true;
            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddQueryParameter("json", JsonConvert.SerializeObject(payload), true);
            // The cloud restores the upload before replying.
            request.Timeout = TimeSpan.FromMinutes(30);

            RestResponse res = await WithElapsedAsync(3, $"uploading {sizeText} — cloud restores it before replying…",
                () => client.ExecutePostAsync(request));
            syncResponseModel? response = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(res.Content))
                    response = JsonConvert.DeserializeObject<syncResponseModel>(res.Content);
            }
            catch (JsonException) { }

            if (response == null)
            {
                string msg = res.ResponseStatus == ResponseStatus.TimedOut
                    ? "The sync server did not reply in time. The upload may still be restoring on the server - wait a few minutes before retrying."
                    : res.ErrorMessage ?? ((int)res.StatusCode == 0
                        ? "No reply from the sync server."
                        : $"The sync server returned {(int)res.StatusCode} {res.StatusDescription}.");

                FinishManual(res.ResponseStatus == ResponseStatus.TimedOut
                             ? "no reply in time — the cloud may still be restoring"
                             : "failed — " + msg, true);
                // The cloud may still restore the upload that holds these rows, so they are not sent again.
                if (res.ResponseStatus == ResponseStatus.TimedOut)
                    await PelbeVanDb.MySQLWork_NONSYNCAsync($"UPDATE `syc` SET `sycsys` = 'ADDED' WHERE `idsyc` <= {maxQueuedId}");
                MessageBox2.GetService().ShowE(msg, "ManualSync Failed");
                return;
            }

            if (response.success == "true")
            {
                await PelbeVanDb.MySQLWork_NONSYNCAsync($"UPDATE `syc` SET `sycsys` = 'ADDED' WHERE `idsyc` <= {maxQueuedId}");
                FinishManual("completed (" + sizeText + " uploaded)", false);
                MessageBox2.GetService().ShowS("Status OK.", response.message);
            }
            else
            {
                string detail = string.IsNullOrWhiteSpace(response.data)
                                ? response.message
                                : response.data;
                FinishManual("failed — " + detail, true);
                MessageBox2.GetService().ShowE(detail,
                    response.message == "source_others" ? "Manual Sync refused" : response.message);
            }
        }

        // Create backup of local database and upload to server.
        // Only one manual sync runs at a time.
        public static async Task ManualSyncFile(bool userInitiated = true)
        {
            if (!IsDataSyncEnabled)
            {
                MessageBox2.GetService().ShowN("Enable Sync in Settings → Database and Organization Rules → System to sync data.", "Sync disabled");
                return;
            }

            if (Interlocked.Exchange(ref _manualSyncBusy, 1) == 1)
            {
                MessageBox2.GetService().ShowN(
                    "Manual Sync is already running. Its progress is shown on the Cloud Sync card.",
                    "Manual Sync");
                return;
            }

            SyncDB._syncVM.manualSyncRunning = true;
            try
            {
                // v2 verifies and repairs the cloud copy in place instead of replacing
                // the whole database with a backup upload. The backup path below remains
                // when v2 does not take the sync.
                if (await ZendeRix.cs.SyncV2.CloudSyncV2.RunSnapshotAsync())
                {
                    // The snapshot reports its outcome in serverStatus.
                    var snapText = SyncDB._syncVM.serverStatus ?? "";
                    bool snapDone = snapText.StartsWith("Cloud snapshot done", StringComparison.OrdinalIgnoreCase);
                    FinishManual(
                        snapText.StartsWith("Cloud snapshot", StringComparison.OrdinalIgnoreCase)
                            ? snapText
                            : "did not start",
                        !snapDone);
                    return;
                }

                await ManualSyncDumpAsync(userInitiated);
            }
            finally
            {
                _syncVM.manualStatus = null;
                _syncVM.manualSyncRunning = false;
                Interlocked.Exchange(ref _manualSyncBusy, 0);
            }
        }

        // The shared-cloud skip message is shown only once per session.
        private static int _sharedCloudSkipShown;

        public static async Task Sycsinca(System.Threading.CancellationToken ct = default)
        {
            if(IsDataSyncEnabled)
                await syncMysql(ct);
        }
        // Only one sync pass runs at a time. A tick that finds one busy returns
        // immediately: the running sync picks the backlog up in its own loop.
        public static async Task syncMysql(System.Threading.CancellationToken ct = default)
        {
            if (!await _syncGate.WaitAsync(0, ct))
                return; // another sync is already running -- this tick stands down
            try
            {
                await SyncPendingAsync(ct);
            }
            finally
            {
                _syncGate.Release();
            }
        }

        private static async Task SyncPendingAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                // A sync that was killed between the claim and MarkSyncedAsync leaves its
                // rows at 'SENDING'; release claims that stay stuck there.
                await ReleaseStaleClaimsAsync();

                _syncVM.remaing = 0;

                _syncVM.total = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("select COUNT(idsyc) FROM `syc` WHERE `sycsys` = ''; "));
                _syncVM.serverStatus = "Synchronize with cloud";

                string sql = "SELECT `idsyc`, `sycsql` FROM syc WHERE `sycsys` = ''; ";

                // Collect the pending rows first, then claim and send each.
                var pending = new List<Syc>();
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql,
                               r => new Syc { Idsyc = r.GetInt32("idsyc"), Sycsql = r.GetString("sycsql") }))
                    pending.Add(row);

                foreach (Syc item in pending)
                {
                    if (ct.IsCancellationRequested)
                        break;

                    string idsyc = item.Idsyc.ToString() ?? "";
                    string? sql2 = item.Sycsql;
                    if (!string.IsNullOrEmpty(sql2))
                    {
                        // Atomic claim: a second instance (or an overlapping tick) that reads
                        // the same unsent row sees 0 rows changed and skips it instead of
                        // resending. Only the winner flips the row to SENDING.
                        int claimed = await PelbeVanDb.MySQLWork_NONSYNC_CountAsync(
                            $"UPDATE `syc` SET `sycsys` = '{SycSending}' WHERE `idsyc` = '{PelbeVanDb.MEs(idsyc)}' AND `sycsys` = '{SycPending}';");
                        if (claimed == 0)
                            continue; // another instance owns it
                        if (claimed < 0)
                        {
                            // Local database unavailable: try again next sync cycle.
                            _syncVM.serverStatus = "Sync paused - local database unavailable";
                            return;
                        }

                        string tres;
                        try
                        {
                            tres = await loadfromweb(sql2, idsyc);
                        }
                        catch (Exception)
                        {
                            // An unexpected fault must not strand the row at SENDING --
                            // release it so the next pass retries.
                            await ReleaseClaimAsync(idsyc);
                            throw;
                        }

                        if (tres == "Success")
                        {
                            _syncVM.serverStatus = "Synchronizing " + idsyc;
                            _syncVM.remaing++;
                        }
                        else if (tres == "ack_failed")
                        {
                            _syncVM.serverStatus = "Sync paused - could not update local sync status";
                            return;
                        }
                        else if (tres == "unauthorized" || tres == "not_found")
                        {
                            await ReleaseClaimAsync(idsyc);
                            MessageBox2.GetService().ShowE("Cloud Synchronization Unauthorized\nPlease Contact Contoso Support", string.Empty, 10);
                            MessageBox2.GetService().ShowI("TURNING OFF SYNC.\nPlease Contact Contoso Support", string.Empty, 10);
                            SettingsModel._PelbevanSet.Syc = false;
                            _syncVM.serverStatus = "Synchronization failed @ " + idsyc;
                            return;
                        }
                        else if (tres == "query_error")
                        {
                            await ReleaseClaimAsync(idsyc); // failed attempt: let the next passes retry it
                            MessageBox2.GetService().ShowE("Last Auto-Sync attempt(s) failed", string.Empty, 6);

                            if (SettingsModel._PelbevanSet.FailureAutoManualSync)
                            {
                                MessageBox2.GetService().ShowI("Performing ManualSync...", string.Empty, 6);
                                await ManualSyncFile(userInitiated: false);
                                return;
                            }

                            MessageBox2.GetService().ShowI("Please Contact Contoso Support", string.Empty, 6);
                            _syncVM.serverStatus = "Synchronization failed @ " + idsyc;
                            return; // stop here
                        }
                        else
                        {
                            await ReleaseClaimAsync(idsyc);
                            _syncVM.serverStatus = "Sync paused - waiting for connection";
                            return;
                        }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowN(ex.Message, "Sync");
            }
        }

        private static async Task ReleaseClaimAsync(string idsyc)
        {
            await PelbeVanDb.MySQLWork_NONSYNC_CountAsync(
                $"UPDATE `syc` SET `sycsys` = '{SycPending}' WHERE `idsyc` = '{PelbeVanDb.MEs(idsyc)}' AND `sycsys` = '{SycSending}';");
        }

        // Rows first seen 'SENDING' are released two minutes later, provided they are
        // STILL 'SENDING' by then.
        private static List<string>? _staleClaims;
        private static DateTime _staleClaimsSeenUtc;
        private static bool _staleClaimsScanned;

        private static async Task ReleaseStaleClaimsAsync()
        {
            if (!_staleClaimsScanned)
            {
                var found = new List<string>();
                await foreach (var idsyc in PelbeVanDb.MySQLStreamAsync(
                               $"SELECT `idsyc` FROM `syc` WHERE `sycsys` = '{SycSending}';",
                               r => r.GetInt32("idsyc")))
                    found.Add(idsyc.ToString());

                _staleClaimsScanned = true;
                _staleClaimsSeenUtc = DateTime.UtcNow;
                _staleClaims = found.Count > 0 ? found : null;
                return;
            }

            if (_staleClaims == null)
                return; // nothing was stuck when first seen
            if (DateTime.UtcNow - _staleClaimsSeenUtc < TimeSpan.FromMinutes(2))
                return; // give a live transfer time to finish
            foreach (string idsyc in _staleClaims)
                await ReleaseClaimAsync(idsyc); // guarded: no-op if it finished meanwhile
            _staleClaims = null;
        }

        // Sends one outbox statement to the cloud server and marks the row as sent.
        private static async Task<string> loadfromweb(string sql, string idsyc)
        {
            try
            {
                var data = new
                {
                    invoice_id = SettingsModel._PelbevanSet.SystemIDv2,
                    old_id = SettingsModel._PelbevanSet.SystemIDv3,
                    sql = sql,
                    idsyc = idsyc,
                    source_label = SyncSourceId.Label.Length > 0 ? SyncSourceId.Label : SettingsModel._PelbevanSet.ShopName,
                    source_id = await SyncSourceId.GetAsync()
                };
                Responsex res = await ZendeRixHelper.RestPost("v2/pelbevan_database_switch_v2", data, "", SyncRequestTimeoutSeconds, true);
                if (res != null && res.success)
                {
                    await AddDBLogs(idsyc, sql, "auto");
                    SyncResult result = JsonConvert.DeserializeObject<SyncResult>(res.data);
                    if (result.message == "ban")
                        await PelbeVanDb.MySQLWorkAsync(result.sqlid);

                    if (!await MarkSyncedAsync(idsyc))
                        return "ack_failed";

                    _syncVM.serverStatus = "Sync added...";
                    return "Success";
                }

                _syncVM.serverStatus = "Auto sync failed";
                MessageBox2.GetService().Debug(res == null ? "no response" : JsonConvert.SerializeObject(res), "Auto sync failed - HTTP RESPONSE FALSE");
                return res?.message2 ?? "";
            }
            catch (Exception ex)
            {
                _syncVM.serverStatus = "Auto sync failed";
                MessageBox2.GetService().Debug(ex.Message, "Auto Sync failed");
                return "";
            }
        }

        private static async Task<bool> MarkSyncedAsync(string idsyc)
        {
            string sql = $"UPDATE `syc` SET `sycsys` = '{SycDone}' WHERE `idsyc` = '{PelbeVanDb.MEs(idsyc)}';";
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (await PelbeVanDb.MySQLWork_NONSYNC_CountAsync(sql) >= 0)
                    return true;
                await Task.Delay(500);
            }
            MessageBox2.GetService().Debug("Could not mark syc #" + idsyc + " as ADDED", "Sync");
            return false;
        }

        public static async Task<bool> manualBackup(string sql)
        {
            try
            {
                var client = _switchClient;
                var Req = new RestRequest("v2/pelbevan_database_switch_v2", Method.Post);

                SyncData sd = new SyncData();
                sd.idsyc = "1";
                sd.sql = sql;
                sd.pelbevan_system_id = SettingsModel._PelbevanSet.SystemIDv2;
                Req.AddJsonBody(sd);

                var result = await client.ExecutePostAsync(Req);
                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    _syncVM.serverStatus = "Sync added...";
                    return true;
                }
                else if (result.StatusCode == System.Net.HttpStatusCode.Accepted)
                {
                    _syncVM.serverStatus = "Sync added with no effects...";
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Manual Sync");
                return false;
            }
        }

        // Appends one applied statement to the daily sync log file.
        public static async Task<bool> AddDBLogs(string queryId, string query, string SyncType = "auto")
        {
            try
            {
                if (!Directory.Exists("settings/DBLogs/"))
                    Directory.CreateDirectory("settings/DBLogs/");

                string userId = PelbevanPref._runtime.LoginData.userId;
                if (userId == "")
                    userId = "ByPass";

                string line = JsonConvert.SerializeObject(new
                {
                    date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    user_id = userId,
                    query_id = queryId,
                    query = query
                });
                await File.AppendAllTextAsync("settings/DBLogs/" + SyncType + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".json", line + Environment.NewLine);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        #region SyncDown
        // Pulls the pending HQ statements, applies them in order, and acknowledges
        // only the ones that were applied, so a failed one is pulled again.
        public static async Task Sycsyncdown()
        {
            if (!IsDataSyncEnabled)
                return;

            try
            {
                var pull = new
                {
                    api_key = PelbevanPref._runtime._pelbevanVersionFileData.api_key,
                    api_secret = PelbevanPref._runtime._pelbevanVersionFileData.api_secret,
                    id = PelbevanPref._runtime._pelbevanVersionFileData.id,
                    last_id = 0,
                    source_id = await SyncSourceId.GetAsync(),
                    source_label = SyncSourceId.Label
                };
                Responsex res = await ZendeRixHelper.RestPost("v2/pelbevan_syncdown_pull_v2", pull);
                if (res == null || !res.success)
                    return;

                List<SyncDownData> records = JsonConvert.DeserializeObject<List<SyncDownData>>(res.data ?? "[]");
                if (records == null || !records.Any())
                    return;

                _syncVM.serverStatus = $"SyncDown: {records.Count} pending";
                var doneIds = new List<string>();
                foreach (SyncDownData rec in records)
                {
                    if (string.IsNullOrWhiteSpace(rec.query) || string.IsNullOrEmpty(rec.id))
                        continue;

                    try
                    {
                        if (await PelbeVanDb.MySQLWork_NONSYNCAsync(rec.query))
                        {
                            doneIds.Add(rec.id);
                            await AddDBLogs(rec.id, rec.query, "syncdown");
                            _syncVM.serverStatus = "SyncDown applied #" + rec.id;
                            continue;
                        }

                        _syncVM.serverStatus = "SyncDown failed #" + rec.id;
                        MessageBox2.GetService().Debug("SyncDown query failed: " + rec.query, "SyncDown Error");
                    }
                    catch (Exception ex)
                    {
                        MessageBox2.GetService().Debug("SyncDown #" + rec.id + ": " + ex.Message, "SyncDown Error");
                    }
                }

                if (doneIds.Any())
                {
                    var ack = new
                    {
                        api_key = PelbevanPref._runtime._pelbevanVersionFileData.api_key,
                        api_secret = PelbevanPref._runtime._pelbevanVersionFileData.api_secret,
                        id = PelbevanPref._runtime._pelbevanVersionFileData.id,
                        ids = doneIds,
                        source_id = await SyncSourceId.GetAsync()
                    };
                    await ZendeRixHelper.RestPost("v2/pelbevan_syncdown_ack_v2", ack);
                    _syncVM.serverStatus = $"SyncDown complete — {doneIds.Count} applied";
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "Sycsyncdown");
            }
        }

        // Status of the cloud sync for the UI.
        public class SyncVM : IDisposable, INotifyPropertyChanged
        {
            private string _serverStatus = "Synchronize with cloud";
            private double _remaing = 0;
            private double _total = 0;

            private bool _manualSyncRunning;
            private string? _manualStatus;
            private int _manualStep;
            private int _manualSteps = 1;
            private string _lastManualSync = "";
            private bool _lastManualSyncFailed;

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            // Expose the existing MSettings instance
            public SettingsModel.MSet _PelbevanSet => SettingsModel._PelbevanSet;

            public string serverStatus
            {
                get { return _serverStatus; }
                set
                {
                    _serverStatus = value;
                    OnPropertyChanged(nameof(serverStatus));
                    OnPropertyChanged(nameof(displayStatus));
                }
            }

            public double remaing
            {
                get { return _remaing; }
                set { _remaing = value; OnPropertyChanged(nameof(remaing)); RaiseDisplay(); }
            }
            public double total
            {
                get { return _total; }
                set { _total = value; OnPropertyChanged(nameof(total)); RaiseDisplay(); }
            }

            public bool manualSyncRunning
            {
                get { return _manualSyncRunning; }
                set { _manualSyncRunning = value; OnPropertyChanged(nameof(manualSyncRunning)); OnPropertyChanged(nameof(canStartManualSync)); }
            }
            public bool canStartManualSync => !_manualSyncRunning;

            public string? manualStatus
            {
                get { return _manualStatus; }
                set { _manualStatus = value; OnPropertyChanged(nameof(manualStatus)); OnPropertyChanged(nameof(displayStatus)); RaiseDisplay(); }
            }
            public int manualStep
            {
                get { return _manualStep; }
                set { _manualStep = value; OnPropertyChanged(nameof(manualStep)); RaiseDisplay(); }
            }
            public int manualSteps
            {
                get { return _manualSteps; }
                set { _manualSteps = value; OnPropertyChanged(nameof(manualSteps)); RaiseDisplay(); }
            }

            // Last manual-sync outcome, e.g. "Last manual sync 28-05 14:32: completed (809 MB uploaded)".
            // Empty until the first run.
            public string lastManualSync
            {
                get { return _lastManualSync; }
                set { _lastManualSync = value; OnPropertyChanged(nameof(lastManualSync)); OnPropertyChanged(nameof(hasLastManualSync)); }
            }
            public bool hasLastManualSync => !string.IsNullOrEmpty(_lastManualSync);

            // The last manual sync ended in an error: the outcome line turns red.
            public bool lastManualSyncFailed
            {
                get { return _lastManualSyncFailed; }
                set { _lastManualSyncFailed = value; OnPropertyChanged(nameof(lastManualSyncFailed)); }
            }

            // Unified view: while a manual sync runs it drives the shared bar/label,
            // otherwise the background auto-sync status stays visible.
            public string displayStatus => _manualStatus ?? _serverStatus;
            public double displayValue => _manualStatus != null ? _manualStep : _remaing;
            public double displayMax => _manualStatus != null ? _manualSteps : _total;
            public string displayCounter => _manualStatus != null
                                                ? $"Step {_manualStep} of {_manualSteps}"
                                                : $"{_remaing} / {_total} synchronized";

            private void RaiseDisplay()
            {
                OnPropertyChanged(nameof(displayValue));
                OnPropertyChanged(nameof(displayMax));
                OnPropertyChanged(nameof(displayCounter));
            }

            public void Dispose()
            {
                serverStatus = "Synchronize with cloud";
                remaing = 0;
                total = 0;
            }
        }

        #endregion
    }
}

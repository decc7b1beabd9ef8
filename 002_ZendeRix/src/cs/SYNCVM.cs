/*
 * Pushes SQL statements queued in the local `syc` outbox table to a remote sync endpoint. It also
 * pulls remote statements down and runs them locally, and reports progress through one shared
 * SyncVM whose property changes can drive the UI. RestartSyncLoop starts AutoSyncTimer, which
 * every 30 seconds runs an upload pass (Sycsinca, syncMysql, SyncPendingAsync) and then a download
 * pass (Sycsyncdown). Each outbox row moves through a status column, from pending to SENDING while
 * claimed and to ADDED once accepted; failed uploads go back to pending. A one-slot semaphore
 * stops upload passes from overlapping, and a remote query error falls back to uploading a whole
 * backup file through ManualSyncFile.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using Newtonsoft.Json;
using RestSharp;

#region Sync ViewModel
namespace ZendeRix.cs
{
    /// <summary>
    /// Every member is static, so the loop, the upload gate and the stale-claim bookkeeping are
    /// shared by the whole process.
    /// </summary>
    public class SyncDB
    {
        /// <summary>
        /// Single shared view model; every sync method writes its status text and counters here.
        /// </summary>
        public static SyncVM _syncVM = new();
        /// <summary>
        /// Cancellation source of the running AutoSyncTimer loop, or null when none runs; replaced
        /// only inside RestartSyncLoop under _syncLock.
        /// </summary>
        private static CancellationTokenSource? _syncCts;
        /// <summary>
        /// Serializes RestartSyncLoop so two concurrent restarts cannot both cancel and start
        /// loops.
        /// </summary>
        private static readonly object _syncLock = new();
        /// <summary>
        /// One slot, taken with a zero timeout in syncMysql, so an upload pass that starts while
        /// another runs is skipped instead of queued.
        /// </summary>
        private static readonly SemaphoreSlim _syncGate = new(1, 1);
        /// <summary>
        /// Set after the first stale-claim scan and not cleared anywhere here, so that scan runs
        /// once per process.
        /// </summary>
        private static bool _staleClaimsScanned;
        // rows found in SENDING on the first pass; released back to pending once two minutes have passed
        private static List<string>? _staleClaims;
        /// <summary>
        /// UTC time of the stale-claim scan; the release waits until two minutes after it.
        /// </summary>
        private static DateTime _staleClaimsSeenUtc;
        /// <summary>
        /// Values of the sycsys column: a row is pending, then SENDING while its upload is in
        /// flight, then ADDED once the remote side accepted it, or back to pending if the upload
        /// fails.
        /// </summary>
        private const string SycPending = "";
        private const string SycSending = "SENDING";
        private const string SycDone = "ADDED";
        /// <summary>
        /// Timeout in seconds handed to the per-row upload request in loadfromweb.
        /// </summary>
        private const int SyncRequestTimeoutSeconds = 30;
        /// <summary>
        /// Stops any running loop, then starts a new one only when Syc is on and SycDown is off;
        /// otherwise it only sets a status text. The new loop's Task is discarded, so the caller
        /// does not wait for it.
        /// </summary>
        public static void RestartSyncLoop()
        {
            lock (_syncLock)
            {
                // Cancelling ends the old loop's pending delay with OperationCanceledException,
                // which AutoSyncTimer catches to exit and set "Sync stopped".
                _syncCts?.Cancel();
                _syncCts?.Dispose();
                _syncCts = null;
                if (SettingsModel._PelbevanSet.Syc && !SettingsModel._PelbevanSet.SycDown)
                {
                    _syncCts = new CancellationTokenSource();
                    _ = AutoSyncTimer(_syncCts.Token);
                }
                else
                    _syncVM.serverStatus = SettingsModel._PelbevanSet.SycDown ? "HQ Sync Down mode" : "Sync disabled";
            }
        }

        public static async Task AutoSyncTimer(CancellationToken ct = default)
        {
            // Rechecks the settings so a direct call obeys them as well as calls from
            // RestartSyncLoop.
            if (!SettingsModel._PelbevanSet.Syc || SettingsModel._PelbevanSet.SycDown)
                return;
            var host = PelbeVanSettingsHelper.ExtractDataFromConnectionString(PelbeVanDb.strProvider, MySqlConnStringNodes.host);
            // Refuses to run when the connection string's host is in this fixed list, showing an
            // error and returning before any loop starts.
            if (host == "db.hq-sync.example" || host == "db1.hq-sync.example" || host == "db2.hq-sync.example" || host == "db3.hq-sync.example" || host == "db4.hq-sync.example" || host == "db5.hq-sync.example" || host == "203.0.113.10" || host == "203.0.113.11" || host == "203.0.113.12" || host == "203.0.113.13" || host == "203.0.113.14" || host == "203.0.113.15")
            {
                MessageBox2.GetService().ShowE("Sync is not allowed on this server.\nPlease contact TORLENOR INFO PVT LTD", "Sync Error");
                return;
            }
            try
            {
                // Cancellation is seen at the loop test or during the delay; Sycsyncdown takes no
                // token, so a download pass that has begun runs to its end.
                while (!ct.IsCancellationRequested)
                {
                    await Sycsinca(ct);
                    await Sycsyncdown();
                    await Task.Delay(30_000, ct);
                }
            }
            catch (OperationCanceledException) { }
            _syncVM.serverStatus = "Sync stopped";
        }

        public static bool VerifySyncPassword(string password)
        {
            // With no stored SyncPass any input is accepted; otherwise the stored value is
            // decrypted and compared with an exact string match, and a decryption exception gives
            // false.
            if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.SyncPass))
                return true;
            try
            {
                return ZendeRixHelper.Decrypt(SettingsModel._PelbevanSet.SyncPass, "SYNC_PASSWORD_KEY_PLACEHOLDER") == password;
            }
            catch
            {
                return false;
            }
        }

        public static async Task<bool> ConfirmSyncPasswordIfRequiredAsync()
        {
            // Same empty-password shortcut as VerifySyncPassword; otherwise the answer comes from
            // the password dialog.
            if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.SyncPass))
                return true;
            return await PelbeVanInvoiceHelper2.GetService().ShowSyncPassword();
        }

        public static async Task ManualSyncFile()
        {
            // The whole database goes up, so the outbox rows queued so far count as sent once the upload succeeds.
            var maxQueuedId = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`idsyc`), 0) FROM `syc`;"));
            PelbevanPref._runtime.AddProgressData("Database", "Backup Started...");
            await PelbeVanDb.backupdbasync();
            PelbevanPref._runtime.AddProgressData("Databse", "Initializing ManualSync...");

            var database = PelbeVanSettingsHelper.ExtractDataFromConnectionString(PelbeVanDb.strProvider, MySqlConnStringNodes.database);
            var host = PelbeVanSettingsHelper.ExtractDataFromConnectionString(PelbeVanDb.strProvider, MySqlConnStringNodes.host);
            // Same host refusal as AutoSyncTimer, but checked after the backup has already been
            // made.
            if (host == "db.hq-sync.example" || host == "db1.hq-sync.example" || host == "db2.hq-sync.example" || host == "db3.hq-sync.example" || host == "db4.hq-sync.example" || host == "db5.hq-sync.example" || host == "203.0.113.10" || host == "203.0.113.11" || host == "203.0.113.12" || host == "203.0.113.13" || host == "203.0.113.14" || host == "203.0.113.15")
            {
                MessageBox2.GetService().ShowE("Sync is not allowed on this server.\nPlease contact TORLENOR INFO PVT LTD", "Sync Error");
                return;
            }
            // The names carry only day and month, for example database shop gives shop, then
            // dd-MM-, then pelbevan.zip; the .sql name is sent to the server as originalfilename.
            var zipfilename = database + DateTime.Now.ToString("dd-MM-") + "pelbevan.zip";
            var destfilename = DateTime.Now.ToString("dd-MM-") + "pelbevan.sql";

            var zipfile = Path.Combine(SettingsModel._PelbevanSet.BackupFolder, zipfilename);
            // When the zip is not found, nothing is uploaded and no message is shown.
            if (File.Exists(zipfile))
            {
                var client = new RestClient(new RestClientOptions("https://backup.hq-sync.example:8081/"));
                var request = new RestRequest("BackupFileRe", Method.Post);
                request.AddFile("backup", zipfile);
                var data = new
                {
                    systemid = SettingsModel._PelbevanSet.SystemID,
                    systemidv2 = SettingsModel._PelbevanSet.SystemIDv2,
                    originalfilename = destfilename,
                    systemidv3 = SettingsModel._PelbevanSet.SystemIDv3
                };

                request.AlwaysMultipartFormData = true; // Ensures it's treated as multipart
                request.AddHeader("Content-Type", "multipart/form-data");
                // The file travels as the multipart part named backup, while the system
                // identifiers travel as one JSON string in the json query parameter.
                request.AddQueryParameter("json", JsonConvert.SerializeObject(data));

                var response = await client.ExecutePostAsync(request);

                var post_response = JsonConvert.DeserializeObject<syncResponseModel>(response.Content!.ToString());
                // Success is the string "true" in the reply; any other value shows the reply's
                // data and message as an error and leaves the outbox untouched.
                if (post_response!.success == "true")
                {
                    // Marks every row up to the captured max as ADDED, whether it was pending or
                    // SENDING.
                    await PelbeVanDb.MySQLWorkAffectedRowsAsync("UPDATE `syc` SET `sycsys` = '" + SycDone + "' WHERE `idsyc` <= @max",
                        new Dictionary<string, object?> { ["@max"] = maxQueuedId });
                    MessageBox2.GetService().ShowS("Status OK.", post_response.message);
                }
                else
                {
                    MessageBox2.GetService().ShowE(post_response.data, post_response.message);
                }
            }
        }

        public static async Task Sycsinca(CancellationToken ct = default)
        {
            // Checks only Syc, not SycDown, so a direct call runs the upload in down mode too.
            if (SettingsModel._PelbevanSet.Syc)
                await syncMysql(ct);
        }
        public static async Task syncMysql(CancellationToken ct = default)
        {
            // A false result means another pass holds the gate; returning here also skips the
            // Release in the finally block, which must run only after a successful wait.
            if (!await _syncGate.WaitAsync(0, ct))
                return;
            try
            {
                await SyncPendingAsync(ct);
            }
            finally
            {
                _syncGate.Release();
            }
        }

        private static async Task SyncPendingAsync(CancellationToken ct)
        {
            try
            {
                // Runs first, so rows released back to pending here are picked up by this same
                // pass's select.
                await ReleaseStaleClaimsAsync();

                // total is the pending count at the start of the pass; remaing counts rows
                // uploaded successfully during it.
                _syncVM.remaing = 0;
                _syncVM.total = ZendeRixHelper.ConvertToInt(
                    await PelbeVanDb.MySQLStringAsync("select COUNT(idsyc) FROM `syc` WHERE `sycsys` = ''; "));
                _syncVM.serverStatus = "Synchronize with cloud";

                var sql = "SELECT `idsyc`, `sycsql` FROM syc WHERE `sycsys` = '" + SycPending + "'; ";
                List<Syc> pending = new();
                // All pending rows are read into a list before any claim, so the streaming query
                // has finished before the first UPDATE runs.
                await foreach (var s in PelbeVanDb.MySQLStreamAsync(sql,
                                   r => new Syc { Idsyc = r.GetInt32("idsyc"), Sycsql = r.GetString("sycsql") }))
                    pending.Add(s);

                foreach (var row in pending)
                {
                    if (ct.IsCancellationRequested)
                        break;
                    var idsyc = row.Idsyc.ToString() ?? "";
                    var sycsql = row.Sycsql;
                    if (string.IsNullOrEmpty(sycsql))
                        continue;

                    // The claim updates the row only if it is still pending. A count of 0 means
                    // another pass already claimed or finished it, so it is skipped; a negative
                    // count stops the pass as a local database failure.
                    var claim = $"UPDATE `syc` SET `sycsys` = '{SycSending}' " +
                                $"WHERE `idsyc` = '{PelbeVanDb.MEs(idsyc)}' AND `sycsys` = '{SycPending}';";
                    var claimed = await PelbeVanDb.MySQLWork_NONSYNC_CountAsync(claim);
                    if (claimed == 0)
                        continue;
                    if (claimed < 0)
                    {
                        _syncVM.serverStatus = "Sync paused - local database unavailable";
                        return;
                    }

                    string res;
                    try
                    {
                        // If the upload throws, the claim is released before rethrowing so the row
                        // does not stay SENDING; the outer catch then shows the message.
                        res = await loadfromweb(sycsql, idsyc);
                    }
                    catch (Exception)
                    {
                        await ReleaseClaimAsync(idsyc);
                        throw;
                    }

                    // Branches on the result of loadfromweb: "Success" continues with the next
                    // row, and every other result ends the pass until the next timer tick.
                    if (res == "Success")
                    {
                        _syncVM.serverStatus = "Synchronizing " + idsyc;
                        _syncVM.remaing++;
                    }
                    else if (res == "ack_failed")
                    {
                        _syncVM.serverStatus = "Sync paused - could not update local sync status";
                        return;
                    }
                    else if (res == "unauthorized" || res == "not_found")
                    {
                        await ReleaseClaimAsync(idsyc);
                        MessageBox2.GetService().ShowE("Cloud Synchronization Unauthorized\nPlease Contact TORLENOR INFO PVT LTD", string.Empty, 10);
                        MessageBox2.GetService().ShowI("TURNING OFF SYNC.\nPlease Contact TORLENOR INFO PVT LTD", string.Empty, 10);
                        // Switching Syc off makes Sycsinca and Sycsyncdown do nothing on later
                        // ticks, but the timer loop itself keeps running.
                        SettingsModel._PelbevanSet.Syc = false;
                        _syncVM.serverStatus = "Synchronization failed @ " + idsyc;
                        return;
                    }
                    else if (res == "query_error")
                    {
                        await ReleaseClaimAsync(idsyc);
                        MessageBox2.GetService().ShowE("Last Auto-Sync attempt(s) failed", string.Empty, 6);
                        MessageBox2.GetService().ShowI("Performing ManualSync...", string.Empty, 6);
                        // The full-file upload runs while this pass still holds _syncGate, so
                        // other upload passes are skipped until it finishes.
                        await ManualSyncFile();
                        return;
                    }
                    else
                    {
                        // An empty or unrecognized result, including a missing response, releases
                        // the row so the next tick tries it again.
                        await ReleaseClaimAsync(idsyc);
                        _syncVM.serverStatus = "Sync paused - waiting for connection";
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowN(ex.Message, "Sync", 2);
            }
        }

        private static async Task ReleaseClaimAsync(string idsyc)
        {
            // The SENDING condition keeps this from reverting a row that has meanwhile been marked
            // ADDED.
            var reset = $"UPDATE `syc` SET `sycsys` = '{SycPending}' " +
                        $"WHERE `idsyc` = '{PelbeVanDb.MEs(idsyc)}' AND `sycsys` = '{SycSending}';";
            await PelbeVanDb.MySQLWork_NONSYNC_CountAsync(reset);
        }

        // Rows still marked SENDING from an earlier run are collected on the first pass and
        // released back to pending on a later pass, once at least two minutes have gone by.
        private static async Task ReleaseStaleClaimsAsync()
        {
            // The first call only records which rows are SENDING and returns. Later calls release
            // that recorded set once, after the wait, and rows that become SENDING after the scan
            // are not collected here.
            if (!_staleClaimsScanned)
            {
                var found = new List<string>();
                await foreach (var id in PelbeVanDb.MySQLStreamAsync(
                    "SELECT `idsyc` FROM `syc` WHERE `sycsys` = '" + SycSending + "';",
                    r => r.GetInt32("idsyc")))
                    found.Add(id.ToString());
                _staleClaimsScanned = true;
                _staleClaimsSeenUtc = DateTime.UtcNow;
                // Null when nothing was found, so later calls return at once.
                _staleClaims = found.Count > 0 ? found : null;
                return;
            }
            if (_staleClaims == null)
                return;
            // With the scan at time t, a pass at t+90 seconds returns here, while one at t+120
            // seconds or later releases the rows.
            if (DateTime.UtcNow - _staleClaimsSeenUtc < TimeSpan.FromMinutes(2))
                return;
            foreach (var id in _staleClaims)
                await ReleaseClaimAsync(id);
            _staleClaims = null;
        }
        public static async Task Sycsyncdown()
        {
            // Runs even when SycDown is on, because only Syc is checked here.
            if (!SettingsModel._PelbevanSet.Syc) return;
            try
            {
                var data = new
                {
                    api_key = PelbevanPref._runtime._pelbevanVersionFileData.api_key,
                    api_secret = PelbevanPref._runtime._pelbevanVersionFileData.api_secret,
                    id = PelbevanPref._runtime._pelbevanVersionFileData.id,
                    idsyc = 0
                };
                var res = await ZendeRixHelper.RestPost("v2/pelbevan_syncdown_pull", data);
                if (res == null || !res.success) return;

                // A null data field is read as an empty JSON array.
                var pending = JsonConvert.DeserializeObject<List<SyncDownData>>(res.data ?? "[]");
                if (pending == null || !pending.Any()) return;

                _syncVM.serverStatus = $"SyncDown: {pending.Count} pending";
                var doneIds = new List<string>();

                foreach (var rec in pending)
                {
                    // Records without a query or id are skipped and left out of the
                    // acknowledgement.
                    if (string.IsNullOrWhiteSpace(rec.query) || string.IsNullOrEmpty(rec.id)) continue;
                    // Each record has its own try, so one failing statement is logged and the rest
                    // still run; only records that ran go into doneIds.
                    try
                    {
                        var ok = await PelbeVanDb.MySQLWork_NONSYNCAsync(rec.query);
                        if (ok)
                        {
                            doneIds.Add(rec.id);
                            await AddDBLogs(rec.id, rec.query, "syncdown");
                            _syncVM.serverStatus = "SyncDown applied #" + rec.id;
                        }
                        else
                        {
                            _syncVM.serverStatus = "SyncDown failed #" + rec.id;
                            MessageBox2.GetService().Debug("SyncDown query failed: " + rec.query, "SyncDown Error");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox2.GetService().Debug("SyncDown #" + rec.id + ": " + ex.Message, "SyncDown Error");
                    }
                }

                if (doneIds.Any())
                {
                    var ackData = new
                    {
                        api_key = PelbevanPref._runtime._pelbevanVersionFileData.api_key,
                        api_secret = PelbevanPref._runtime._pelbevanVersionFileData.api_secret,
                        id = PelbevanPref._runtime._pelbevanVersionFileData.id,
                        ids = doneIds
                    };
                    // All applied ids are acknowledged in one request; its reply is not checked.
                    await ZendeRixHelper.RestPost("v2/pelbevan_syncdown_ack", ackData);
                    _syncVM.serverStatus = $"SyncDown complete — {doneIds.Count} applied";
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "Sycsyncdown");
            }
        }

        /// <summary>
        /// Returns "Success", "ack_failed", the server's message2 on a rejected request, or an
        /// empty string on a missing response or an exception.
        /// </summary>
        private static async Task<string> loadfromweb(string sql, string idsyc)
        {
            try
            {
                var data = new
                {
                    systemidv2 = SettingsModel._PelbevanSet.SystemIDv2,
                    systemidv3 = SettingsModel._PelbevanSet.SystemIDv3,
                    sql = sql,
                    idsyc = idsyc,
                    hqcode = SettingsModel._PelbevanSet.ShopName
                };
                var res = await ZendeRixHelper.RestPost("v2/pelbevan_database_switch", data,timeout:SyncRequestTimeoutSeconds,showmessage2:true);
                if (res != null && res.success)
                {
                    // The statement is logged before the reply is parsed or the local status is
                    // updated.
                    await AddDBLogs(idsyc, sql.ToString(), "auto");
                    var xres = JsonConvert.DeserializeObject<SyncResult>(res.data);
                    if(xres.message == "ban")
                    {
                        // When the reply's message is "ban", the returned sqlid is run as a local
                        // statement before the row is marked.
                        await PelbeVanDb.MySQLWorkAsync(xres.sqlid, "", "");
                    }
                    // A failure to mark the row ADDED is reported as ack_failed, which makes
                    // SyncPendingAsync stop and leave the row SENDING.
                    if (!await MarkSyncedAsync(idsyc))
                        return "ack_failed";
                    _syncVM.serverStatus = "Sync added...";
                    return "Success";
                }
                else
                {
                    _syncVM.serverStatus = "Auto sync failed";
                    MessageBox2.GetService().Debug(res == null ? "no response" : JsonConvert.SerializeObject(res), "Auto sync failed - HTTP RESPONSE FALSE");
                    // The remote message2 becomes the code SyncPendingAsync branches on, such as
                    // unauthorized or query_error.
                    return res?.message2 ?? "";
                }
            }
            catch (Exception ex)
            {
                _syncVM.serverStatus = "Auto sync failed";
                MessageBox2.GetService().Debug(ex.Message, "Auto Sync failed");
                return "";
            }
        }

        // The cloud already accepted this row. Three attempts cover a momentary local hiccup;
        // the caller's ack_failed path stops syncing.
        private static async Task<bool> MarkSyncedAsync(string idsyc)
        {
            var sql = "UPDATE `syc` SET `sycsys` = '" + SycDone + "' WHERE `idsyc` = '" + PelbeVanDb.MEs(idsyc) + "';";
            // Any count of 0 or more counts as done, even 0 rows; only a negative count retries.
            // Three failures each wait 500 ms, about 1.5 seconds in all, before giving up.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (await PelbeVanDb.MySQLWork_NONSYNC_CountAsync(sql) >= 0)
                    return true;
                await Task.Delay(500);
            }
            MessageBox2.GetService().Debug("Could not mark syc #" + idsyc + " as ADDED", "Sync");
            return false;
        }


        /// <summary>
        /// Posts one statement with the fixed idsyc "1". HTTP 200 and 202 both return true with
        /// different status texts, any other code returns false without a message, and an exception
        /// is shown and returns false.
        /// </summary>
        public static async Task<bool> manualBackup(string sql)
        {
            try
            {

                var client = new RestClient("https://backup.hq-sync.example:8081");
                var request = new RestRequest("pelbevan_database_switch", Method.Post);

                request.AddJsonBody(new SyncData()
                {
                    idsyc = "1",
                    sql = sql,
                    pelbevan_system_id = SettingsModel._PelbevanSet.SystemIDv2
                });



                var response = await client.ExecutePostAsync(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _syncVM.serverStatus = "Sync added...";
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.Accepted)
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
        /// <summary>
        /// Appends one JSON line per call to a file named SyncType, an underscore and the local
        /// date, under settings/DBLogs relative to the working directory, so each local day starts
        /// a new file.
        /// </summary>
        public static async Task<bool> AddDBLogs(string queryId, string query, string SyncType = "auto")
        {
            try
            {
                if (!Directory.Exists("settings/DBLogs/"))
                    Directory.CreateDirectory("settings/DBLogs/");

                string roleid = PelbevanPref._runtime.LoginData.userId;
                if (roleid == "")
                {
                    // An empty user id is logged as ByPass.
                    roleid = "ByPass";
                }

                var x = JsonConvert.SerializeObject(new { createdtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), roleid, queryId, query });

                await File.AppendAllTextAsync("settings/DBLogs/" + SyncType + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".json", x + Environment.NewLine);
                return true; ;
            }
            catch (Exception ex)
            {
                // Failures are written to the console and reported as false, so callers are not
                // interrupted by logging errors.
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Setters raise PropertyChanged even when the value is unchanged. Dispose only resets the
        /// three values to their starting state and leaves subscribers attached.
        /// </summary>
        public class SyncVM : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Read on each access, so it reflects whatever object SettingsModel._PelbevanSet holds
            /// at that moment.
            /// </summary>
            public SettingsModel.MSet _PelbevanSet => SettingsModel._PelbevanSet;

            private string _serverStatus = "Synchronize with cloud";
            private double _remaing;
            private double _total;

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            public string serverStatus
            {
                get => _serverStatus;
                set { _serverStatus = value; OnPropertyChanged(nameof(serverStatus)); }
            }

            public double remaing
            {
                get => _remaing;
                set { _remaing = value; OnPropertyChanged(nameof(remaing)); }
            }

            public double total
            {
                get => _total;
                set { _total = value; OnPropertyChanged(nameof(total)); }
            }

            public void Dispose()
            {
                serverStatus = "Synchronize with cloud";
                remaing = 0;
                total = 0;
            }
        }

    }
}
#endregion

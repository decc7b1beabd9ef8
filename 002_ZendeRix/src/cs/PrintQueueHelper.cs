using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;

namespace ZendeRix.cs
{
    /// <summary>
    /// Network print queue.
    ///
    /// Any print that is NOT directed at a printer local to this machine is queued in the
    /// `print_queue` table instead of printing locally.
    ///
    /// An instance with the Printer Server flag ON picks those jobs up here, prints each one
    /// on its LOCAL attached printer, then marks the queue row done.
    ///
    /// Jobs are pushed, not polled: the instance that inserts a `print_queue` row also
    /// publishes a `PrintJob` event on the cross-instance bus (TaskEventBusVM) and sends it
    /// directly to the printer's configured server host. The 2-second poll below is only a
    /// safety net for jobs whose push was missed.
    /// </summary>
    public static class PrintQueueHelper
    {
        /// <summary>
        /// Every print-queue message uses this Type and is told apart only by Op;
        /// HandleIncomingEvent ignores any event with a different Type.
        /// </summary>
        public const string EventType = "PrintJob";
        private const string OpQueued = "queued";
        private const string OpTemplateRequest = "templateRequest"; // print server -> asks the PC that queued the job for a template it doesn't have locally
        private const string OpTemplateReady = "templateReady"; // an instance answering that request
        /// <summary>
        /// Seconds EnqueueAsync waits before its own template re-check. It is shorter than
        /// TemplateRequestTimeout (45 s), so an unanswered request can still be served before the
        /// timeout sweep counts it as a failed attempt.
        /// </summary>
        private static int PrintQueueCheckingDelay = SettingsModel._PelbevanSet.Debug == true ? 30 : 30;

        /// <summary>
        /// Shared by the timeout sweep, MarkFailedAttempt and the pending SELECT. A job whose
        /// Attempts reaches 3 is 'failed' and is no longer selected.
        /// </summary>
        private const int MaxAttempts = 3;
        /// <summary>
        /// At most 25 jobs are claimed per sweep. Any others stay pending for the next pushed event
        /// or the 2 s poll.
        /// </summary>
        private const int BatchSize = 25;

        /// <summary>
        /// How long a job waits in `awaiting_template` for the requesting PC to send its
        /// template back before the attempt is counted as failed.
        /// </summary>
        private static readonly System.TimeSpan TemplateRequestTimeout = System.TimeSpan.FromSeconds(45);

        /// <summary>Safety-net interval only — pushed events trigger ProcessQueueAsync immediately.</summary>
        private static readonly System.TimeSpan PollInterval = System.TimeSpan.FromSeconds(2);

        // Shared (app-wide) state — an instance either has the Printer Server flag ON or not.
        private static bool _subscribed;
        private static System.Threading.Timer _pollTimer;
        /// <summary>
        /// MinValue makes the first sweep after start-up run the awaiting_template timeout check
        /// straight away.
        /// </summary>
        private static System.DateTime _lastTimeoutSweepUtc = System.DateTime.MinValue;
        /// <summary>
        /// Captured only on the first Start. Later Start calls from other threads keep it, and Stop
        /// does not clear it.
        /// </summary>
        private static System.Threading.SynchronizationContext _uiContext;

        /// <summary>
        /// Re-entrancy guard — collapses bursts of events into a single sweep.
        /// </summary>
        private static bool _isProcessing;

        /// <summary>
        /// Only the file's existence is checked. The timestamp written into it is never read here.
        /// </summary>
        private static string FlagFilePath => System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "PelbeVan", "printserver.flag");

        // ------------------------------------------------------------------
        // Print server flag (per-machine, one flag covers every app)
        // ------------------------------------------------------------------
        /// <summary>
        /// Whether this instance is the network print daemon — picks queued jobs for
        /// printers attached to this machine and prints them. The flag is a per-machine
        /// file, so every app on the same machine sees the same value.
        /// </summary>
        public static bool IsPrintServerActive()
        {
            // Any IO error reads as "not a print server", and ProcessQueueAsync then does nothing.
            try { return System.IO.File.Exists(FlagFilePath); }
            catch { return false; }
        }

        /// <summary>Turn the network print daemon on/off for this machine (and for every app that checks IsPrintServerActive).</summary>
        public static void SetPrintServerActive(bool active)
        {
            // File errors are swallowed, but Start/Stop still run. Because ProcessQueueAsync
            // re-checks the file every sweep, a failed write leaves the timer running with every
            // sweep returning early.
            try
            {
                var dir = System.IO.Path.GetDirectoryName(FlagFilePath);
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                if (active)
                    System.IO.File.WriteAllText(FlagFilePath, System.DateTime.UtcNow.ToString("o"));
                else if (System.IO.File.Exists(FlagFilePath))
                    System.IO.File.Delete(FlagFilePath);
            }
            catch { }
            // Start and Stop are both guarded, so calling either one repeatedly is harmless.
            if (active) Start(); else Stop();
        }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------
        /// <summary>Subscribe to the event bus and start the safety-net poll.</summary>
        public static void Start()
        {
            // Handlers (event + timer callback) post process-queue work onto the
            // thread that called Start, when it has a synchronization context.
            if (_uiContext == null) _uiContext = System.Threading.SynchronizationContext.Current;

            // Keeps repeated Start calls from adding the handler twice.
            if (!_subscribed)
            {
                TaskEventBusVM.OnEvent += OnBusEvent;
                _subscribed = true;
            }
            // The first tick comes 2 s after Start and then every 2 s. The callback runs on a
            // thread-pool thread and hands the sweep to the captured context.
            if (_pollTimer == null)
                _pollTimer = new System.Threading.Timer(_ => RunOnUiThread(), null, PollInterval, PollInterval);
        }

        /// <summary>Unsubscribe from the event bus and stop the safety-net poll timer.</summary>
        public static void Stop()
        {
            // Only the bus subscription and the poll are stopped. A sweep that is already running
            // finishes normally.
            if (_subscribed) { TaskEventBusVM.OnEvent -= OnBusEvent; _subscribed = false; }
            _pollTimer?.Dispose();
            _pollTimer = null;
        }

        private static void OnBusEvent(object sender, TaskEvent evt) => HandleIncomingEvent(evt);

        /// <summary>Routes an incoming bus event: template requests addressed to this PC are answered, anything else triggers a queue sweep.</summary>
        internal static void HandleIncomingEvent(TaskEvent evt)
        {
            // A null event also returns here, because its Type compares unequal to EventType.
            if (evt?.Type != EventType) return;
            // Events for other tenants on the same bus are dropped. The comparison is ordinal, so
            // tenant names differing only in case do not match.
            if (!string.Equals(evt.Tenant, TaskEventBusVM.CurrentTenant, System.StringComparison.Ordinal)) return;
            // Targeted lookup request — only the PC that queued the job should answer it
            // (matched by ByUserId = that PC's MachineName).
            if (evt.Op == OpTemplateRequest)
            {
                // For template requests, ByUserId carries the target PC's name rather than a user
                // id. It is compared case-insensitively with this machine's name.
                if (string.Equals(evt.ByUserId, System.Environment.MachineName, System.StringComparison.OrdinalIgnoreCase))
                    _ = RespondToTemplateRequestAsync(evt.Idx); // fire-and-forget
                return;
            }
            // 'queued' and 'templateReady' do not process their own Idx. They only start a full
            // sweep, which picks up every pending job.
            RunOnUiThread(); // fire-and-forget
        }

        private static void RunOnUiThread()
        {
            // Post returns at once, and the sweep runs later on the captured context. With no
            // context, the sweep starts on the calling thread.
            if (_uiContext != null) _uiContext.Post(state => { _ = ProcessQueueAsync(); }, null);
            else _ = ProcessQueueAsync();
        }

        /// <summary>
        /// Queue one print job instead of printing it on this machine. Any error is
        /// swallowed silently.
        /// </summary>
        public static async Task EnqueueAsync(int printerId, string jobType, string refTable, string refInvoiceNo, string billFormat, string category, string refMode = "", string floorNo="")
        {
            try
            {
                // The login user id only travels in the events. The row records the machine name
                // in RequestedByPC, and that is where template requests are sent.
                var byUserId = PelbevanPref._runtime?.LoginData?.userId ?? "";
                var machine = System.Environment.MachineName;
                // templateJson: ship the template's contents along with the job, not just its
                // name, so a print server without its own copy can still print it.
                var templateJson = "";
                try
                {
                    // Read on the enqueuing PC. If the read fails, templateJson stays empty and
                    // the row is still inserted.
                    var templateContents = await PelbeVanPrintHelper.GetPrintData(billFormat);
                    templateJson = templateContents;
                }
                catch
                {
                    // Never block the queue insert over a template lookup failure.
                }
                var moredetails = new Dictionary<string, string>();
                if (!string.IsNullOrWhiteSpace(templateJson)) moredetails["templateJson"] = templateJson;
                if (!string.IsNullOrWhiteSpace(floorNo)) moredetails["floorNo"] = floorNo;
                // With neither a template nor a floor, "{}" is stored, and ExtractMoreDetail
                // returns "" for both keys.
                var moredetailsJson = moredetails.Count == 0 ? "{}" : JsonConvert.SerializeObject(moredetails);
                // LAST_INSERT_ID in the same batch returns the id of the row just inserted, which
                // becomes the Idx of every event about this job.
                var sql = "INSERT INTO `print_queue` (`PrinterID`,`JobType`,`RefTable`,`RefInvoiceNo`,`RefMode`,`BillFormat`,`Category`,`RequestedByPC`,`moredetails`) " +
                          "VALUES (@printerId,@jobType,@refTable,@refInvoiceNo,@refMode,@billFormat,@category,@machine,@md); SELECT LAST_INSERT_ID();";

                var p = new Dictionary<string, object>
                {
                    ["@printerId"] = printerId,
                    ["@jobType"] = jobType ?? "",
                    ["@refTable"] = refTable ?? "",
                    ["@refInvoiceNo"] = refInvoiceNo ?? "",
                    ["@refMode"] = refMode ?? "",
                    ["@billFormat"] = billFormat ?? "",
                    ["@category"] = category ?? "",
                    ["@machine"] = machine,
                    ["@md"] = moredetailsJson,
                };
                var newId = await PelbeVanDb.MySQLStringAsync(sql, p);
                if(newId != "")
                {
                    // Without a numeric id, no push and no re-check happen. The job is then found
                    // only by the 2 s poll.
                    if (int.TryParse(newId, out int newJobId) == false) return;
                    // Tell every instance on this tenant right now, without blocking the caller.
                    _ = System.Threading.Tasks.Task.Run(() => {
                        // The bus broadcast ...
                        try { TaskEventBusVM.PublishAsync(EventType, OpQueued, newId, byUserId); } catch { }
                        // ... and a targeted POST straight to this printer's configured server host.
                        var evt = new TaskEvent { Tenant = TaskEventBusVM.CurrentTenant, Type = EventType, Op = OpQueued, Idx = newId, At = System.DateTime.UtcNow.ToString("o"), ByUserId = byUserId };
                        // Runs on the thread pool, so the caller returns as soon as the insert
                        // completes. Push failures only delay the job until the next poll.
                        _ = NotifyPrintServerAsync(printerId, evt);
                    });
                    // Always scheduled. FulfillTemplateRequestAsync changes nothing unless the row
                    // is in 'awaiting_template' when the delay ends.
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(PrintQueueCheckingDelay));
                        try { await FulfillTemplateRequestAsync(newJobId,billFormat); } catch { }
                    }); // safety net for a template request lost in transit — see FulfillTemplateRequestAsync; runs detached after the delay
                }
                
            }
            catch
            {
                // Silent on enqueue failure.
            }
        }

        // ------------------------------------------------------------------
        // Queue processing
        // ------------------------------------------------------------------

        /// <summary>
        /// Claim pending jobs, atomically moving each to `printing` before work begins so
        /// two concurrent background instances can never grab the same job twice.
        /// </summary>
        public static async Task ProcessQueueAsync()
        {
            // The flag file is re-read on every sweep, so deleting it stops printing even while
            // the timer is still running.
            if (IsPrintServerActive() == false) return;
            // A sweep triggered while another one runs is dropped, not queued. The next event or
            // poll tick picks up whatever it missed.
            if (_isProcessing) return;
            _isProcessing = true;
            try
            {
                // `awaiting_template` never resolved — count it as a failed attempt so it stops sitting in the queue forever.
                if (System.DateTime.UtcNow - _lastTimeoutSweepUtc >= TemplateRequestTimeout)
                {
                    // Limits the timeout check to at most once every 45 s, however often sweeps
                    // run.
                    _lastTimeoutSweepUtc = System.DateTime.UtcNow;
                    // Matches rows left in 'awaiting_template' with no update for more than 45
                    // seconds.
                    var timedOutWhere = "`Status`='awaiting_template' AND " +
                        $"`updated_at` < (NOW() - INTERVAL {(int)TemplateRequestTimeout.TotalSeconds} SECOND)";
                    // A cheap existence probe, so the UPDATE only runs when something has actually
                    // timed out.
                    var anyTimedOut = await PelbeVanDb.MySQLStringAsync($"SELECT 1 FROM `print_queue` WHERE {timedOutWhere} LIMIT 1;");
                    // Status is assigned before Attempts. MySQL evaluates single-table UPDATE
                    // assignments left to right, so the IF still sees the old count. For example,
                    // Attempts 2 gives 3 and 'failed', while Attempts 0 gives 1 and 'pending'.
                    // Swapping the two assignments would fail jobs one attempt early.
                    if (!string.IsNullOrEmpty(anyTimedOut))
                        await PelbeVanDb.MySQLWork_NONSYNC_CountAsync(
                            "UPDATE `print_queue` SET " +
                            $"`Status`=IF(`Attempts`+1 >= {MaxAttempts}, 'failed', 'pending'), " +
                            "`Attempts`=`Attempts`+1, `ErrorMessage`='Timed out waiting for the print template from the requesting PC.' " +
                            $"WHERE {timedOutWhere};");
                }

                // All rows are read before any claim or print, so no reader stays open during the
                // long per-job work. Jobs whose printer is inactive or missing are never selected
                // and stay pending. Jobs are taken oldest id first.
                var jobs = new List<PrintQueueModel>();
                await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                     "SELECT q.`id`,q.`PrinterID`,q.`JobType`,q.`RefTable`,q.`RefInvoiceNo`,q.`RefMode`,q.`BillFormat`,q.`Category`,q.`Attempts`,q.`moredetails`,q.`RequestedByPC`, " +
                     "p.`LocalPrinterName` AS 'LocalPrinterName' " +
                     "FROM `print_queue` q INNER JOIN `printer_configuration` p ON q.`PrinterID` = p.`id` " +
                     $"WHERE q.`Status`='pending' AND q.`Attempts` < {MaxAttempts} AND p.`Active`=1 " +
                     $"ORDER BY q.`id` ASC LIMIT {BatchSize};",
                     r => new PrintQueueModel
                     {
                         Id = r.GetInt32("id"),
                         PrinterID = r.GetInt32("PrinterID"),
                         JobType = r.IsDBNull("JobType") ? "" : r.GetString("JobType"),
                         RefTable = r.IsDBNull("RefTable") ? "" : r.GetString("RefTable"),
                         RefInvoiceNo = r.IsDBNull("RefInvoiceNo") ? "" : r.GetString("RefInvoiceNo"),
                         RefMode = r.IsDBNull("RefMode") ? "" : r.GetString("RefMode"),
                         BillFormat = r.IsDBNull("BillFormat") ? "" : r.GetString("BillFormat"),
                         Category = r.IsDBNull("Category") ? "" : r.GetString("Category"),
                         Attempts = r.GetInt32("Attempts"),
                         RequestedByPC = r.IsDBNull("RequestedByPC") ? "" : r.GetString("RequestedByPC"),
                         LocalPrinterName = r.IsDBNull("LocalPrinterName") ? "" : r.GetString("LocalPrinterName"),
                         TemplateJson = ExtractTemplateJson(r.IsDBNull("moredetails") ? "" : r.GetString("moredetails")),
                         FloorNo = ExtractFloorNo(r.IsDBNull("moredetails") ? "" : r.GetString("moredetails")),
                     }))
                {
                    jobs.Add(r);
                }

                foreach (var job in jobs)
                {
                    // Atomic claim — only proceed if this instance wins the pending→printing transition.
                    var claimed = await PelbeVanDb.MySQLWorkAffectedRowsAsync(
                        "UPDATE `print_queue` SET `Status`='printing' WHERE `id`=@id AND `Status`='pending';",
                        new Dictionary<string, object> { ["@id"] = job.Id });
                    // Another instance won the claim, or the status changed after the SELECT, so
                    // this job is skipped.
                    if (claimed <= 0) continue;
                    // The alert plays once per claimed job, not once per sweep.
                    if (SettingsModel._PelbevanSet.PrintServerAlertSound == true)
                    {
                        var helper2 = PelbeVanHelper2.GetService();
                        helper2.Alert3();
                    }
                    // Jobs are printed one after another, so a slow print delays the rest of the
                    // batch.
                    await ProcessSingleJobAsync(job);
                }
            }
            finally { _isProcessing = false; }
        }

        /// <summary>
        /// Pull the optional `templateJson` entry — the bill format template's contents,
        /// snapshotted at enqueue time — out of the queue row's `moredetails` JSON blob
        /// (see EnqueueAsync). Returns "" when the blob is empty, lacks the key, or is
        /// malformed JSON.
        /// </summary>
        private static string ExtractTemplateJson(string moreDetailsJson)
            => ExtractMoreDetail(moreDetailsJson, "templateJson");

        private static string ExtractFloorNo(string moreDetailsJson)
            => ExtractMoreDetail(moreDetailsJson, "floorNo");

        private static string ExtractMoreDetail(string moreDetailsJson, string key)
        {
            if (string.IsNullOrWhiteSpace(moreDetailsJson)) return "";
            try
            {
                // Values must deserialize as strings. A blob that doesn't makes every key read as
                // "".
                var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(moreDetailsJson);
                return obj != null && obj.TryGetValue(key, out var value) ? value ?? "" : "";
            }
            catch { return ""; }
        }

        private static async Task ProcessSingleJobAsync(PrintQueueModel job)
        {
            try
            {
                // A shipped template is saved before printing. The print calls pass templateJson
                // null, so they rely on the local file.
                if (!PelbeVanPrintHelper.TemplateExistsLocally(job.BillFormat))
                {
                    if (!string.IsNullOrWhiteSpace(job.TemplateJson))
                    {
                        // Save the copy shipped with the job so this and future jobs can use it.
                         System.Console.WriteLine($"Handshake complete: received \"{job.BillFormat}\" template from {job.RequestedByPC} for job {job.Id}. Saving and printing.", "PrintQueueHelper");
                        MessageBox2.GetService().ShowI($"Print template \"{job.BillFormat}\" isn't installed on this PC. Saving the copy fetched from {job.RequestedByPC} for this and future jobs.", "Network Print Server");
                        // Once saved, TemplateExistsLocally succeeds for later jobs with this
                        // format, so they skip the handshake.
                        await PelbeVanPrintHelper.SaveTemplateLocally(job.BillFormat, job.TemplateJson);
                    }
                    else
                    {
                        // Ask the requesting PC for its copy; the job waits in `awaiting_template`
                        // until the template arrives or the request times out.
                        MessageBox2.GetService().ShowI($"Print template \"{job.BillFormat}\" isn't installed on this PC. Asking {job.RequestedByPC} for a copy...", "Network Print Server");
                        // The row leaves 'printing' without using up an attempt. After this, only
                        // an answered request, Fulfill's 'failed' update or the timeout sweep
                        // moves it on.
                        await PelbeVanDb.MySQLWorkAsync(
                            "UPDATE `print_queue` SET `Status`='awaiting_template' WHERE `id`=@id;",
                            new Dictionary<string, object> { ["@id"] = job.Id });
                        // The request goes out both on the bus and directly. ByUserId names the
                        // target PC, so HandleIncomingEvent answers only there.
                        try { TaskEventBusVM.PublishAsync(EventType, OpTemplateRequest, job.Id.ToString(), job.RequestedByPC); } catch { }
                        // And a direct send straight to the requesting PC.
                        var evt = new TaskEvent { Tenant = TaskEventBusVM.CurrentTenant, Type = EventType, Op = OpTemplateRequest, Idx = job.Id.ToString(), At = System.DateTime.UtcNow.ToString("o"), ByUserId = job.RequestedByPC };
                        _ = LanDiscoveryHelper.SendDirectAsync(job.RequestedByPC, evt);
                        
                        // The job stays in 'awaiting_template' and is neither marked done nor
                        // failed here.
                        return;
                    }
                }
                bool ok;

                if (job.JobType == "Bill")
                    ok = await PrintBulid.PrintCoreBill(job.BillFormat, job.LocalPrinterName, job.RefTable, job.RefInvoiceNo, Nprint: false, printerd: false,
                        forcePrinterName: job.LocalPrinterName, forceInvoiceType: job.RefMode);
                else if (job.JobType == "KOTCancel")
                {
                    ok = await PrintBulid.PrintCoreKot(job.BillFormat, job.LocalPrinterName, job.RefTable, job.RefInvoiceNo, false, null, "",
                        job.LocalPrinterName, job.RefMode, false, true, false, job.PrinterID, job.FloorNo, true, null);
                    // The bill-wide delete of 'delete1' order rows runs only after the last
                    // KOTCancel sibling for this bill and mode has finished. A sibling still
                    // pending or printing defers it to that sibling.
                    if (ok && !await HasUnfinishedSiblingsAsync(job))
                        await PelbeVanDb.MySQLWorkAsync(
                            "DELETE FROM `orders` WHERE `InvoiceNo`=@inv AND `refinvoice`='delete1';",
                            new Dictionary<string, object> { ["@inv"] = job.RefInvoiceNo });
                }
                else if (job.JobType == "KOTNew" || job.JobType == "KOTFirst" || job.JobType == "KOTRunning")
                {
                    bool prestigeCheck = job.JobType == "KOTFirst";
                    ok = await PrintBulid.PrintCoreKot(job.BillFormat, job.LocalPrinterName, job.RefTable, job.RefInvoiceNo, false, null, "",
                        job.LocalPrinterName, job.RefMode, true, false, prestigeCheck, job.PrinterID, job.FloorNo, false, null);
                    // KOTRunning skips this step. KOTNew and KOTFirst mark the bill's rows with a
                    // blank refinvoice as 'Edit' once, after the last sibling of the same type.
                    if (ok && job.JobType != "KOTRunning" && !await HasUnfinishedSiblingsAsync(job))
                        await PelbeVanDb.MySQLWorkAsync(
                            "UPDATE `orders` SET `refinvoice`='Edit' WHERE `InvoiceNo`=@inv AND `refinvoice`='';",
                            new Dictionary<string, object> { ["@inv"] = job.RefInvoiceNo });
                }
                else
                    ok = await PrintBulid.PrintCoreKot(job.BillFormat, job.LocalPrinterName, job.RefTable, job.RefInvoiceNo, false, null, "",
                        job.LocalPrinterName, job.RefMode, false, false, false, job.PrinterID, job.FloorNo, false, null);

                // A false result counts as one attempt and the job returns to 'pending' until
                // MaxAttempts is reached.
                if (ok)
                {
                    await PelbeVanDb.MySQLWorkAsync(
                        "UPDATE `print_queue` SET `Status`='done' WHERE `id`=@id;",
                        new Dictionary<string, object> { ["@id"] = job.Id });
                }
                else
                {
                    await MarkFailedAttempt(job, "Print returned false");
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, from saving the template, a status update or the print itself,
                // costs one attempt.
                await MarkFailedAttempt(job, ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Template hand-off (request-if-missing flow)
        // ------------------------------------------------------------------

        /// <summary>
        /// Requesting-PC side of the handshake: look up the job's template name and hand it
        /// to FulfillTemplateRequestAsync.
        /// </summary>
        private static async Task RespondToTemplateRequestAsync(string jobIdRaw)
        {
            // A non-numeric Idx is ignored.
            if (!int.TryParse(jobIdRaw, out var jobId)) return;
            try
            {
                // Answers only while the job still waits. A job that was already answered, timed
                // out or failed returns no row here and gets no reply.
                var row = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT `BillFormat` FROM `print_queue` WHERE `id`={jobId} AND `Status`='awaiting_template' LIMIT 1;");
                if (string.IsNullOrEmpty(row)) return;
                await FulfillTemplateRequestAsync(jobId, row);
            }
            catch { }
        }

        /// <summary>
        /// Shared by the template-request handler and the delayed re-check right after
        /// `EnqueueAsync`: sends the requested template back via `moredetails` (status back
        /// to `pending` so the normal claim + print path handles it) when this instance has
        /// it, or marks the job `failed` if it doesn't — the WHERE clause guards against two
        /// instances both answering the same request.
        /// </summary>
        private static async Task FulfillTemplateRequestAsync(int jobId, string billFormat)
        {
            // Without a local copy the contents are "", which leads to the 'failed' branch.
            var templateContents = PelbeVanPrintHelper.TemplateExistsLocally(billFormat) ? await PelbeVanPrintHelper.GetPrintData(billFormat) : "";
            if (!string.IsNullOrWhiteSpace(templateContents))
            {
                var existingFloorNo = ExtractFloorNo(await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `print_queue` WHERE `id`=@id LIMIT 1;", new Dictionary<string, object> { ["@id"] = jobId }));
                var details = new Dictionary<string, string> { ["templateJson"] = templateContents };
                if (!string.IsNullOrWhiteSpace(existingFloorNo)) details["floorNo"] = existingFloorNo;
                var moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(details);
                // The status guard makes the reply one-shot. The bus copy, the direct copy and the
                // delayed re-check can all arrive, but only the first affects a row.
                var sent = await PelbeVanDb.MySQLWorkAffectedRowsAsync(
                    "UPDATE `print_queue` SET `moredetails`=@md,`Status`='pending' WHERE `id`=@id AND `Status`='awaiting_template';",
                    new Dictionary<string, object> { ["@md"] = moredetails, ["@id"] = jobId });
                // Notifies only when this call actually moved the job back to 'pending'.
                if (sent > 0)
                {
                    System.Console.WriteLine($"Handshake: sending template back for job {jobId} from '{System.Environment.MachineName}' to the print server.", "PrintQueueHelper");
                    var evt = new TaskEvent { Tenant = TaskEventBusVM.CurrentTenant, Type = EventType, Op = OpTemplateReady, Idx = jobId.ToString(), At = System.DateTime.UtcNow.ToString("o"), ByUserId = System.Environment.MachineName };
                    try { TaskEventBusVM.PublishAsync(EventType, OpTemplateReady, jobId.ToString(), System.Environment.MachineName); } catch { }
                    _ = NotifyPrintServerByJobIdAsync(jobId, evt); // direct send to the print server's configured ServerHost
                }
            }
            else
            {
                // Fails the job outright, whatever its Attempts. The status guard leaves alone a
                // job that was already answered.
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `print_queue` SET `Status`='failed',`ErrorMessage`=@err WHERE `id`=@id AND `Status`='awaiting_template';",
                    new Dictionary<string, object>
                    {
                        ["@err"] = $"Requested template \"{billFormat}\" isn't available on {System.Environment.MachineName} (the requesting PC) either.",
                        ["@id"] = jobId
                    });
            }
        }

        /// <summary>
        /// Direct delivery of a print-queue job event to the PC that will print it, independent of the bus broadcast.
        /// `printer_configuration.ServerHost` holds the print-server PC's machine name or LAN IP; when it is empty the direct push is skipped.
        /// </summary>
        private static async Task NotifyPrintServerAsync(int printerId, TaskEvent evt)
        {
            try
            {
                var serverHost = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT `ServerHost` FROM `printer_configuration` WHERE `id`={printerId} LIMIT 1;");
                // With no ServerHost, only the bus broadcast and the poll can deliver the job.
                if (string.IsNullOrWhiteSpace(serverHost))
                {
                    System.Console.WriteLine(
                        $"printer_configuration id={printerId} has no ServerHost set — skipping direct push, falling back to UDP/polling. " +
                        $"Set ServerHost (the print-server PC's name or IP) in Printer Configuration to enable it.",
                        "PrintQueueHelper");
                    return;
                }
                await LanDiscoveryHelper.SendDirectAsync(serverHost, evt);
            }
            catch { }
        }

        /// <summary>Job-id variant of <see cref="NotifyPrintServerAsync(int,TaskEvent)"/> — looks up the destination server through the queue row's printer.</summary>
        private static async Task NotifyPrintServerByJobIdAsync(int jobId, TaskEvent evt)
        {
            try
            {
                var serverHost = await PelbeVanDb.MySQLStringAsync(
                    "SELECT p.`ServerHost` FROM `print_queue` q INNER JOIN `printer_configuration` p ON q.`PrinterID` = p.`id` " +
                    $"WHERE q.`id`={jobId} LIMIT 1;");
                if (string.IsNullOrWhiteSpace(serverHost))
                {
                    System.Console.WriteLine($"print_queue id={jobId}'s printer_configuration has no ServerHost set — skipping direct push, falling back to UDP/polling.", "PrintQueueHelper");
                    return;
                }
                await LanDiscoveryHelper.SendDirectAsync(serverHost, evt);
            }
            catch { }
        }

        /// <summary>
        /// KOT jobs still queued (not done or failed) for this bill.
        /// </summary>
        public static async Task<bool> HasPendingKotJobsAsync(string table, string invoiceNo)
        {
            try
            {
                // Returns false for an empty invoice number without querying.
                if (string.IsNullOrEmpty(invoiceNo)) return false;
                // Rows that are 'printing' or 'awaiting_template' also count as still queued.
                var sql = "SELECT 1 FROM `print_queue` " +
                          "WHERE `RefTable`=@tbl AND `RefInvoiceNo`=@inv " +
                          "AND `JobType` IN ('KOT','KOTFirst','KOTNew','KOTRunning','KOTCancel','KOTVoid') " +
                          "AND `Status` NOT IN ('done','failed') LIMIT 1;";
                var any = await PelbeVanDb.MySQLStringAsync(sql, new Dictionary<string, object>
                {
                    ["@tbl"] = table ?? "",
                    ["@inv"] = invoiceNo
                });
                return !string.IsNullOrEmpty(any);
            }
            catch { return true; } // fail safe: assume jobs still pending
        }

        /// <summary>
        /// Another queued job of the same type for the same bill+mode hasn't finished yet — used
        /// by the KOT jobs to do their bill-wide side effect only once, on the last sibling.
        /// </summary>
        private static async Task<bool> HasUnfinishedSiblingsAsync(PrintQueueModel job)
        {
            try
            {
                // The job's own row is excluded because it is still 'printing' at this point. A
                // sibling that is 'awaiting_template' or 'printing' counts as unfinished.
                var sql = "SELECT 1 FROM `print_queue` WHERE `id`<>@id AND `JobType`=@jt " +
                          "AND `RefTable`=@tbl AND `RefInvoiceNo`=@inv AND `RefMode`=@mode " +
                          "AND `Status` NOT IN ('done','failed') LIMIT 1;";
                var any = await PelbeVanDb.MySQLStringAsync(sql, new Dictionary<string, object>
                {
                    ["@id"] = job.Id,
                    ["@jt"] = job.JobType ?? "",
                    ["@tbl"] = job.RefTable ?? "",
                    ["@inv"] = job.RefInvoiceNo ?? "",
                    ["@mode"] = job.RefMode ?? ""
                });
                return !string.IsNullOrEmpty(any);
            }
            catch { return true; } // fail safe: don't run the once-per-bill step if the check itself failed
        }

        private static async Task MarkFailedAttempt(PrintQueueModel job, string error)
        {
            // Uses Attempts as read when the job was selected. For example, 2 becomes 3 and the
            // job is 'failed'; 0 becomes 1 and it returns to 'pending'.
            var newAttempts = job.Attempts + 1;
            var newStatus = newAttempts >= MaxAttempts ? "failed" : "pending";
            // The error text is cut to its first 500 characters before it is stored.
            var sql = "UPDATE `print_queue` SET `Attempts`=@attempts,`Status`=@status,`ErrorMessage`=@err WHERE `id`=@id;";
            await PelbeVanDb.MySQLWorkAsync(sql, new Dictionary<string, object>
            {
                ["@attempts"] = newAttempts,
                ["@status"] = newStatus,
                ["@err"] = error?.Length > 500 ? error.Substring(0, 500) : (error ?? ""),
                ["@id"] = job.Id
            });
        }
    }
}

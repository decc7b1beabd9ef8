/*
 * Pulls new punch logs from biometric devices, matches them to enabled staff, and writes one
 * staff_attendance row per staff per day plus one attendance_logs row per punch. Control runs
 * through numbered phases in one method: load per-device last-sync times and staff, read the
 * devices, and group punches by staff and date. It then reuses or allocates a per-date idx, merges
 * punches into existing records or builds new ones, and flushes batched SQL. Auto-checkout and
 * late/half-day rules then run over the records that already existed. The phases share local maps
 * and must run in this order, because each reads what earlier ones filled; the advanced per-device
 * last-sync map is saved at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs.DatabaseServices;
using ZendeRix.Models;
using StaffDb = ZendeRix.Models.HrmModel.StaffDb;

namespace ZendeRix.cs
{
    public partial class PelbevanHRMHelper2
    {
        /// <summary>
        /// Reloads staff_Attendence through LoadAttendenceEmployee at the end, after sending short
        /// status texts to onProgress between phases; a debug message box reports per-phase
        /// timings. If the devices return no logs, it returns early without saving last-sync times,
        /// clearing devices or reloading the view.
        /// </summary>
        public static async Task SyncBiometricAttendnace(ObservableCollection<StaffAttModel>? staff_Attendence, Action<string>? onProgress = null)
        {
            // One stopwatch is restarted at phase boundaries, and diag collects the timing lines
            // shown in the final debug message.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var diag = new System.Collections.Generic.List<string>();
            onProgress?.Invoke("Loading last sync data...");

            // ── Phase 1a: Load last-sync per device from pelbevan_pref ──
            var lastSyncJson = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'BiometricLastSync'");
            // Maps a device key to its last synced punch time; it goes to the device reader, is
            // advanced after writing, and is saved back.
            var deviceLastSync = new Dictionary<string, DateTime>();
            if (!string.IsNullOrEmpty(lastSyncJson))
            {
                // A missing row, malformed JSON or an unparsable value leaves that device without
                // an entry rather than stopping the sync.
                try
                {
                    var saved = JsonConvert.DeserializeObject<Dictionary<string, string>>(lastSyncJson);
                    if (saved != null)
                    {
                        foreach (var kv in saved)
                        {
                            // Values are saved below as "yyyy-MM-dd HH:mm:ss", which
                            // DateTime.TryParse reads back.
                            if (DateTime.TryParse(kv.Value, out var dt))
                                deviceLastSync[kv.Key] = dt;
                        }
                    }
                }
                catch { }
            }
            diag.Add($"LastSync load: {sw.ElapsedMilliseconds}ms (found {deviceLastSync.Count} device(s), values: {string.Join(", ", deviceLastSync.Select(k => $"{k.Key}={k.Value:yyyy-MM-dd HH:mm:ss}"))})");
            sw.Restart();

            // ── Phase 1: Load employee list ──
            onProgress?.Invoke("Loading employee list...");
            await ZendeRix.Models.PelbevanPref._hrmModel.LoadEmployeeList();
            // Only staff whose WorkingX setting is enabled take part; this same list decides who
            // receives absent rows later.
            var workingStaff = ZendeRix.Models.PelbevanPref._hrmModel.ActiveEmployeeList
                .Where(x => x.HRMmore?.WorkingX?.Enable ?? false).ToList();
            diag.Add($"LoadEmployeeList: {sw.ElapsedMilliseconds}ms ({workingStaff.Count} staff)");

            // Build zkId lookup
            var zkLookup = new Dictionary<string, StaffDb>();
            // Each staff member is reachable under zkId, every per-device enroll id and
            // employeeid. TryAdd keeps the first staff that claims a key, so if two staff share an
            // id, punches go to whichever came first in ActiveEmployeeList.
            foreach (var staff in workingStaff)
            {
                if (!string.IsNullOrEmpty(staff.HRMmore.zkId)) zkLookup.TryAdd(staff.HRMmore.zkId, staff);
                foreach (var enrollId in staff.HRMmore.zkDeviceEnrolls.Values)
                {
                    if (!string.IsNullOrEmpty(enrollId)) zkLookup.TryAdd(enrollId, staff);
                }
                if (!string.IsNullOrEmpty(staff.HRMmore.employeeid)) zkLookup.TryAdd(staff.HRMmore.employeeid, staff);
            }

            // ── Phase 2: Read device logs (incremental per device) ──
            onProgress?.Invoke("Connecting to biometric devices...");
            sw.Restart();
            // Captured before Task.Run, so device messages raised on the worker thread are shown
            // through the UI context; when there is no context they are dropped.
            var uiCtx = SynchronizationContext.Current;
            // The blocking device read runs off the calling thread, looks up to 30 days back, and
            // receives deviceLastSync so each device can be read from where it stopped.
            var rawLogs = await Task.Run(() => BiometricHelper.GetWorkingBiometricLatestEntries2(
                scannedIp: ZendeRix.Models.SettingsModel._PelbevanSet.hrm_zk_device,
                daysBack: 30,
                onProgress: (msg) => uiCtx?.Post(_ => MessageBox2.GetService().Success(msg), null),
                deviceLastSync: deviceLastSync));
            diag.Add($"Device read: {sw.ElapsedMilliseconds}ms ({rawLogs.Count} raw logs)");
            if (!rawLogs.Any())
            {
                MessageBox2.GetService().Debug($"No new biometric logs found\n\nDiagnostics:\n{string.Join("\n", diag)}", "Sync Biometric");
                return;
            }

            // ── Phase 3: Match employees & group by (staff, date) ──
            onProgress?.Invoke("Matching logs to employees...");
            sw.Restart();
            int totalLogs = 0;
            var matched = new Dictionary<(string staffId, DateTime date), (StaffDb member, List<MachineInfo> logs)>();
            // Logs whose IndRegID matches no key in zkLookup are skipped and not counted in
            // totalLogs.
            foreach (var log in rawLogs)
            {
                if (!zkLookup.TryGetValue(log.IndRegID.ToString(), out var staff))
                    continue;

                totalLogs++;
                // The grouping key is staff registration id plus calendar day, so all punches of
                // one person on one date share one list; for example, three punches on the same
                // day give one entry holding three logs.
                var key = (staff.id_staff_reg, log.DateTime.Date);
                if (!matched.ContainsKey(key)) matched[key] = (staff, new List<MachineInfo>());
                matched[key].logs.Add(log);
            }

            // ── Phase 4: BATCH read existing records ──
            onProgress?.Invoke("Preparing attendance records...");

            // Distinct, ascending dates of matched punches; every later per-date loop walks this
            // list.
            var allDates = matched.Keys.Select(k => k.date).Distinct().OrderBy(d => d).ToList();

            // Batch-check which dates already have an attendance idx
            int totalAtt = 0;
            onProgress?.Invoke($"Checking existing records for {allDates.Count} day(s)...");
            var dateIdxMap = new Dictionary<DateTime, string>();
            var existingIdxSet = new HashSet<string>();

            if (allDates.Any())
            {
                var dateClause = string.Join(",", allDates.Select(d => $"'{d:yyyy-MM-dd}'"));
                // GROUP BY returns each distinct (idx, date) pair, and rows with an empty idx are
                // excluded.
                var existingSql = $"SELECT `idx`, `att_date` AS dt FROM `staff_attendance` WHERE `att_date` IN ({dateClause}) AND `idx` != '' GROUP BY `idx`, `att_date`";
                await foreach (var (idx, dtStr) in PelbeVanDb.MySQLStreamAsync(existingSql, r =>
                    (r.IsDBNull(r.GetOrdinal("idx")) ? "" : r.GetString("idx"),
                     r.IsDBNull(r.GetOrdinal("dt")) ? "" : r.GetDateTime("dt").ToString("yyyy-MM-dd"))))
                {
                    // If one date has several idx values, the last streamed pair wins in
                    // dateIdxMap, while every idx still goes into existingIdxSet.
                    if (!string.IsNullOrEmpty(idx) && DateTime.TryParse(dtStr, out var dt))
                    {
                        dateIdxMap[dt.Date] = idx;
                        existingIdxSet.Add(idx);
                    }
                }
            }

            // Batch-allocate idx for dates that don't have one, using a single counter increment
            var datesNeedingIdx = allDates.Where(d => !dateIdxMap.ContainsKey(d)).ToList();
            // One counter bump reserves a block of ids for all new dates. Example: three dates
            // need an idx and the counter reads 120 after adding 3, so startIdx is 118 and the
            // dates in ascending order get 118, 119 and 120.
            if (datesNeedingIdx.Any())
            {
                // The UPDATE and the SELECT travel in one command string, so the value read back
                // is the counter after this increment.
                var incSql = $"UPDATE `invoiceno` SET `attendance`=`attendance`+{datesNeedingIdx.Count} WHERE `global_pref`='{PelbeVanDb.MEs(ZendeRix.Models.SettingsModel._PelbevanSet.CounterPref ?? "")}'; " +
                             $"SELECT `attendance` FROM `invoiceno` WHERE `global_pref`='{PelbeVanDb.MEs(ZendeRix.Models.SettingsModel._PelbevanSet.CounterPref ?? "")}';";
                var newCounterRes = await PelbeVanDb.MySQLStringAsync(incSql, "", true);
                var newCounter = ZendeRixHelper.ConvertToInt(newCounterRes);
                var startIdx = newCounter - datesNeedingIdx.Count + 1;
                for (var i = 0; i < datesNeedingIdx.Count; i++)
                    dateIdxMap[datesNeedingIdx[i]] = (startIdx + i).ToString();
            }

            // Batch-load ALL existing staff_attendance records for the existing idx values
            var existingRecords = new Dictionary<(string staffId, DateTime date), (StaffAttModel att, long id)>();
            // Only records under an idx that existed before this run are loaded; freshly allocated
            // idx values have no rows yet.
            if (existingIdxSet.Any())
            {
                onProgress?.Invoke($"Loading existing records for {existingIdxSet.Count} day(s)...");
                var safeDateIdxList = String.Join(",", existingIdxSet.Select(i => $"'{PelbeVanDb.MEs(i)}'"));
                var existingSql = $"SELECT `id`, `staff_id`, `att_date`, `moredetails` FROM `staff_attendance` WHERE `idx` IN ({safeDateIdxList})";
                await foreach (var (id, staffId, attDate, moredetails) in PelbeVanDb.MySQLStreamAsync(existingSql, r =>
                    (r.GetInt64("id"),
                     r.IsDBNull(r.GetOrdinal("staff_id")) ? "" : r.GetString("staff_id"),
                     r.GetDateTime("att_date"),
                     r.IsDBNull(r.GetOrdinal("moredetails")) ? "" : r.GetString("moredetails"))))
                {
                    var att = ZendeRixHelper.TryDeserialize<StaffAttModel>(moredetails);
                    if (att != null)
                    {
                        // Keyed by trimmed staff id and date, so lookups from the logs query and
                        // from matched staff line up despite stray whitespace; rows whose
                        // moredetails does not deserialize are left out.
                        var key = (staffId.Trim(), attDate.Date);
                        existingRecords[key] = (att, id);
                    }
                }

                // Load existing logs for ALL existing records in one query
                var logsSql = $"SELECT `staff_id`, `punch_time`, `in_out`, `machine_id` FROM `attendance_logs` WHERE `attendance_id` IN ({safeDateIdxList}) ORDER BY `punch_time`";
                // Stored punches attach by staff id and punch date, not by attendance_id, so a
                // punch joins a loaded record only for the same person on the same calendar day;
                // ordering by punch_time adds them chronologically.
                await foreach (var (staffId, punchTime, inOut, machineId) in PelbeVanDb.MySQLStreamAsync(logsSql, r =>
                    (r.GetString("staff_id").Trim(), r.GetDateTime("punch_time"), r.GetInt32("in_out"), r.GetInt32("machine_id"))))
                {
                    var key = (staffId, punchTime.Date);
                    if (existingRecords.TryGetValue(key, out var entry))
                    {
                        entry.att.AddLogs(new AttendanceLogs { time = punchTime, inOut = inOut, mid = machineId });
                    }
                }
            }

            // ── Phase 5: Build attendance objects ──
            onProgress?.Invoke("Building attendance records...");

            // toInsert and toUpdate collect staff_attendance SQL; punchInserts holds punch rows
            // for merged records and newPunchInserts those for new records. None of it runs until
            // every date is processed.
            var toInsert = new List<string>();
            var toUpdate = new List<string>();
            var punchInserts = new List<string>();
            var newPunchInserts = new List<string>();

            foreach (var date in allDates)
            {
                var idx = dateIdxMap[date];
                var safeIdx = PelbeVanDb.MEs(idx);
                // True when the date's idx came from the database rather than from the new counter
                // block; this decides whether absent rows are generated.
                var hasExistingRecords = existingIdxSet.Contains(idx);
                // Staff handled for this date, used to leave them out of the absent rows.
                var staffProcessed = new HashSet<string>();

                foreach (var grp in matched.Where(k => k.Key.date == date.Date))
                {
                    var staff = grp.Value.member;
                    var logs = grp.Value.logs;
                    var sortedLogs = logs.OrderBy(x => x.DateTime).ToList();

                    var existsKey = (staff.id_staff_reg?.Trim() ?? "", date.Date);
                    // An existing record is merged only when the date already had an idx and a
                    // record was loaded for this staff and date; otherwise a new row is built.
                    if (hasExistingRecords && existingRecords.TryGetValue(existsKey, out var atexist))
                    {
                        var existingAttendance = atexist.att;

                        // Clean up stale auto-checkout logs: if biometric logs exist now,
                        // remove synthetic punches (machine_id=0, in_out=1) from before
                        if (sortedLogs.Any(l => l.dwInOutMode == 1))
                        {
                            // When the device now reports any check-out, earlier synthetic
                            // check-outs (in_out 1, machine 0) are removed from the object, and
                            // AutoCheckout rows are deleted by the DELETE that runs immediately,
                            // so a real check-out replaces the synthetic one.
                            var autoLogs = existingAttendance.logs
                                .Where(l => l.inOut == 1 && l.mid == 0).ToList();
                            await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `attendance_logs` WHERE `attendance_id` = '{safeIdx}' AND `staff_id` = '{PelbeVanDb.MEs(staff.id_staff_reg)}' AND `source` = 'AutoCheckout'");
                            foreach (var al in autoLogs)
                                existingAttendance.logs.Remove(al);
                        }

                        // Punch times already in the record act as the duplicate filter; only
                        // device logs with a new timestamp are added and queued for
                        // attendance_logs.
                        var existingTimes = new HashSet<DateTime>(existingAttendance.logs.Select(l => l.time));
                        foreach (var log in sortedLogs)
                        {
                            if (!existingTimes.Contains(log.DateTime))
                            {
                                existingAttendance.AddLogs(new AttendanceLogs { inOut = log.dwInOutMode, mid = log.MachineNumber, time = log.DateTime });
                                punchInserts.Add($"('{safeIdx}', '{PelbeVanDb.MEs(staff.id_staff_reg)}', '{log.DateTime:yyyy-MM-dd HH:mm:ss}', {log.dwInOutMode}, {log.MachineNumber}, 'Biometric')");
                            }
                        }

                        // Check-in and check-out are recomputed from all logs, old and new, with
                        // inOut 0 as in and 1 as out.
                        var checkIns = existingAttendance.logs.Where(l => l.inOut == 0).ToList();
                        var checkOuts = existingAttendance.logs.Where(l => l.inOut == 1).ToList();

                        // With no explicit check-in, the earliest log of any kind is used. The
                        // list is not empty here, because each matched group holds at least one
                        // log that is either already stored or was just added.
                        TimeSpan dynamicCheckIn = checkIns.Any()
                            ? checkIns.Min(l => l.time.TimeOfDay)
                            : existingAttendance.logs.Min(l => l.time.TimeOfDay);

                        // Without any check-out log the check-out stays null, which the
                        // auto-checkout phase later looks for.
                        TimeSpan? dynamicCheckOut = checkOuts.Any()
                            ? checkOuts.Max(l => l.time.TimeOfDay)
                            : null;

                        existingAttendance.TimeCheckIn = dynamicCheckIn;
                        existingAttendance.TimeCheckOut = dynamicCheckOut;

                        // Datefrm and Dateto combine the date with these times; with no check-out,
                        // Dateto equals the check-in moment. For example, check-in 09:12:30 and no
                        // out give 09:12:30 on that date for both.
                        existingAttendance.Datefrm = new DateTime(date.Year, date.Month, date.Day, dynamicCheckIn.Hours, dynamicCheckIn.Minutes, dynamicCheckIn.Seconds);
                        existingAttendance.Dateto = dynamicCheckOut.HasValue
                            ? new DateTime(date.Year, date.Month, date.Day, dynamicCheckOut.Value.Hours, dynamicCheckOut.Value.Minutes, dynamicCheckOut.Value.Seconds)
                            : new DateTime(date.Year, date.Month, date.Day, dynamicCheckIn.Hours, dynamicCheckIn.Minutes, dynamicCheckIn.Seconds);

                        // A merged record is set to Biometric and Present whatever it held before;
                        // phase 8.8 may later turn Present into Half Day.
                        existingAttendance.Source = "Biometric";
                        existingAttendance.Status = "Present";

                        var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(existingAttendance, ZendeRixHelper.JsonSettings));
                        // The row is updated in place by its primary key id, and the JSON carries
                        // the full record including its logs.
                        toUpdate.Add($"UPDATE `staff_attendance` SET `moredetails`='{json}', `att_source`='Biometric' WHERE `id`={atexist.id}");
                        staffProcessed.Add(staff.id_staff_reg);
                        totalAtt++;
                        continue;
                    }

                    // On the new-record path the same in/out rule is applied to this day's device
                    // logs only. sortedLogs is never empty, because a group is created only when a
                    // log is added to it.
                    var checkIns2 = sortedLogs.Where(x => x.dwInOutMode == 0).ToList();
                    var checkOuts2 = sortedLogs.Where(x => x.dwInOutMode == 1).ToList();

                    var checkIn = checkIns2.Any()
                        ? checkIns2.Min(x => x.DateTime.TimeOfDay)
                        : sortedLogs.First().DateTime.TimeOfDay;

                    // Takes the latest check-out of the day; for example, outs at 13:00 and 18:05
                    // give 18:05.
                    var checkOut = checkOuts2.Any()
                        ? checkOuts2.Max(x => x.DateTime.TimeOfDay)
                        : (TimeSpan?)null;

                    // Staff details are copied onto the record, and EmployeeId falls back to zkId
                    // when employeeid is empty.
                    var attendance = new StaffAttModel
                    {
                        idx = idx,
                        StaffId = staff.id_staff_reg,
                        StaffName = staff.FullName,
                        zkId = staff.HRMmore.zkId,
                        EmployeeId = string.IsNullOrEmpty(staff.HRMmore.employeeid) ? staff.HRMmore.zkId : staff.HRMmore.employeeid,
                        Designation = staff.Job ?? "",
                        Department2 = staff.HRMmore.Department ?? "",
                        JoinDate = staff.JoinDate?.ToString("yyyy-MM-dd") ?? "",
                        Mobile = staff.Mobile ?? "",
                        Email = staff.Email ?? "",
                        Gender = staff.Gender ?? "",
                        ShiftId = staff.HRMmore.DefaultShiftId,
                        Source = "Biometric",
                        Status = "Present",
                        TimeCheckIn = checkIn,
                        TimeCheckOut = checkOut,
                        Datefrm = new DateTime(date.Year, date.Month, date.Day, checkIn.Hours, checkIn.Minutes, checkIn.Seconds),
                        Dateto = checkOut != null ? new DateTime(date.Year, date.Month, date.Day, checkOut.Value.Hours, checkOut.Value.Minutes, checkOut.Value.Seconds) : new DateTime(date.Year, date.Month, date.Day, checkIn.Hours, checkIn.Minutes, checkIn.Seconds),
                    };

                    // Every device log goes into the record and into newPunchInserts; no duplicate
                    // filter applies, since nothing is stored under this record yet.
                    foreach (var log in sortedLogs)
                    {
                        attendance.AddLogs(new AttendanceLogs { inOut = log.dwInOutMode, mid = log.MachineNumber, time = log.DateTime });
                        newPunchInserts.Add($"('{safeIdx}', '{PelbeVanDb.MEs(staff.id_staff_reg)}', '{log.DateTime:yyyy-MM-dd HH:mm:ss}', {log.dwInOutMode}, {log.MachineNumber}, 'Biometric')");
                    }

                    var jsonConfig = PelbeVanDb.MEs(JsonConvert.SerializeObject(attendance, ZendeRixHelper.JsonSettings));
                    var safeStaffId = PelbeVanDb.MEs(staff.id_staff_reg ?? "");
                    // The values tuple follows the column order of the phase 8 INSERT: idx,
                    // att_date, staff_id, shift_id, att_source, moredetails.
                    toInsert.Add($"('{safeIdx}', '{date:yyyy-MM-dd}', '{safeStaffId}', {staff.HRMmore.DefaultShiftId}, 'Biometric', '{jsonConfig}')");
                    staffProcessed.Add(staff.id_staff_reg);
                    // totalAtt counts merged and new present records; the absent rows below are
                    // not counted.
                    totalAtt++;
                }

                // Insert absent records for staff not in biometric data
                if (!hasExistingRecords)
                {
                    // Only on dates whose idx was newly allocated does every other enabled staff
                    // member get a Not Marked row, with a default 09:00 to 18:00 window and source
                    // Manual. Dates that already had records get no absent rows.
                    foreach (var staff in workingStaff.Where(s => !staffProcessed.Contains(s.id_staff_reg)))
                    {
                        var absentAtt = new StaffAttModel
                        {
                            idx = idx,
                            StaffId = staff.id_staff_reg,
                            StaffName = staff.FullName,
                            zkId = staff.HRMmore.zkId,
                            EmployeeId = string.IsNullOrEmpty(staff.HRMmore.employeeid) ? staff.HRMmore.zkId : staff.HRMmore.employeeid,
                            Designation = staff.Job ?? "",
                            Department2 = staff.HRMmore.Department ?? "",
                            JoinDate = staff.JoinDate?.ToString("yyyy-MM-dd") ?? "",
                            Mobile = staff.Mobile ?? "",
                            Email = staff.Email ?? "",
                            Gender = staff.Gender ?? "",
                            ShiftId = staff.HRMmore.DefaultShiftId,
                            Status = "Not Marked",
                            TimeCheckIn = new TimeSpan(9, 0, 0),
                            TimeCheckOut = new TimeSpan(18, 0, 0),
                            Datefrm = new DateTime(date.Year, date.Month, date.Day, 9, 0, 0),
                            Dateto = new DateTime(date.Year, date.Month, date.Day, 18, 0, 0),
                        };
                        var jsonAbsent = PelbeVanDb.MEs(JsonConvert.SerializeObject(absentAtt, ZendeRixHelper.JsonSettings));
                        var safeStaffIdAbs = PelbeVanDb.MEs(staff.id_staff_reg ?? "");
                        toInsert.Add($"('{safeIdx}', '{date:yyyy-MM-dd}', '{safeStaffIdAbs}', {staff.HRMmore.DefaultShiftId}, 'Manual', '{jsonAbsent}')");
                    }
                }
            }

            // ── Phase 6: Batch UPDATE existing records ──
            if (toUpdate.Any())
            {
                // Updates run as semicolon-joined statements, 100 per command. Example: 250
                // updates give (250 + 99) / 100 = 3 commands, holding 100, 100 and 50.
                var bSz = 100;
                var bCt = (toUpdate.Count + bSz - 1) / bSz;
                for (var b = 0; b < bCt; b++)
                {
                    onProgress?.Invoke($"Updating existing records {b + 1}/{bCt} ({toUpdate.Count} total)...");
                    var batch = toUpdate.Skip(b * bSz).Take(bSz);
                    await PelbeVanDb.MySQLWorkAsync(string.Join("; ", batch) + ";");
                }
            }

            // ── Phase 7: Batch INSERT punch logs for existing records ──
            if (punchInserts.Any())
            {
                // Punch rows for merged records go 500 per multi-row INSERT IGNORE, so a row MySQL
                // rejects for a duplicate key is skipped without failing the rest of the batch.
                var bSz = 500;
                var bCt = (punchInserts.Count + bSz - 1) / bSz;
                for (var b = 0; b < bCt; b++)
                {
                    onProgress?.Invoke($"Saving punch logs (existing) {b + 1}/{bCt}...");
                    var batch = punchInserts.Skip(b * bSz).Take(bSz);
                    await PelbeVanDb.MySQLWorkAsync($"INSERT IGNORE INTO `attendance_logs` (`attendance_id`, `staff_id`, `punch_time`, `in_out`, `machine_id`, `source`) VALUES {string.Join(", ", batch)};");
                }
            }

            // ── Phase 8: Batch INSERT ──
            if (toInsert.Any())
            {
                // New attendance rows, absent ones included, are inserted 500 per statement with
                // the same ceiling-division batch count.
                var bSz = 500;
                var bCt = (toInsert.Count + bSz - 1) / bSz;
                for (var b = 0; b < bCt; b++)
                {
                    onProgress?.Invoke($"Saving new records {b + 1}/{bCt} ({toInsert.Count} total)...");
                    var batch = toInsert.Skip(b * bSz).Take(bSz);
                    await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `staff_attendance` (`idx`, `att_date`, `staff_id`, `shift_id`, `att_source`, `moredetails`) VALUES {string.Join(", ", batch)};");
                }
            }

            // ── Phase 8.5: Batch INSERT punch logs for new records ──
            if (newPunchInserts.Any())
            {
                // Punches for the new records are written after those records exist, using the
                // same batching as phase 7.
                var bSz = 500;
                var bCt = (newPunchInserts.Count + bSz - 1) / bSz;
                for (var b = 0; b < bCt; b++)
                {
                    onProgress?.Invoke($"Saving punch logs (new) {b + 1}/{bCt}...");
                    var batch = newPunchInserts.Skip(b * bSz).Take(bSz);
                    await PelbeVanDb.MySQLWorkAsync($"INSERT IGNORE INTO `attendance_logs` (`attendance_id`, `staff_id`, `punch_time`, `in_out`, `machine_id`, `source`) VALUES {string.Join(", ", batch)};");
                }
            }

            // ── Phase 8.7: Auto-checkout for staff with missing checkout ──
            var orgRules = ZendeRix.Models.PelbevanPref._orgRules;
            // Runs only when enabled with a positive hour count. It covers only records loaded
            // from the database for staff matched in this run, so records created in this run are
            // not considered.
            if (orgRules.AutoCheckoutEnabled && orgRules.AutoCheckoutHours > 0)
            {
                onProgress?.Invoke("Processing auto-checkouts...");
                var autoCheckoutCount = 0;
                var autoCheckoutPunches = new List<string>();
                var autoCheckoutAttUpdates = new List<string>();
                foreach (var date in allDates)
                {
                    var idx = dateIdxMap[date];
                    foreach (var grp in matched.Where(k => k.Key.date == date.Date))
                    {
                        var staff = grp.Value.member;

                        // Check existing record for staff without checkout
                        if (!existingRecords.TryGetValue(
                                (staff.id_staff_reg?.Trim() ?? "", date.Date), out var atExist) || atExist.att == null)
                            continue;
                        var existing = atExist.att;
                        // Skipped when a check-out is already set, including one just recomputed
                        // from device logs in phase 5.
                        if (existing.TimeCheckOut.HasValue)
                            continue; // checkout already exists

                        // Find last check-in log
                        var lastCheckIn = existing.logs
                            .Where(l => l.inOut == 0)
                            .OrderByDescending(l => l.time)
                            .FirstOrDefault();
                        // The auto-checkout time is counted from the latest check-in log in the
                        // record; a record with no check-in log is left alone.
                        if (lastCheckIn == null) continue;

                        // Example: a last check-in at 09:00 with AutoCheckoutHours 9 gives a
                        // check-out at 18:00. If the clock has not yet passed 18:00, the staff
                        // member is skipped and can be handled on a later sync.
                        var autoCheckoutTime = lastCheckIn.time.AddHours(orgRules.AutoCheckoutHours);
                        // Only auto-checkout if that time has passed
                        if (autoCheckoutTime > DateTime.Now) continue;

                        // Remove previous auto-checkout logs to avoid duplicates
                        await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `attendance_logs` WHERE `attendance_id` = '{PelbeVanDb.MEs(idx)}' AND `staff_id` = '{PelbeVanDb.MEs(staff.id_staff_reg)}' AND `source` = 'AutoCheckout'");

                        // Add auto-checkout punch
                        autoCheckoutPunches.Add($"('{PelbeVanDb.MEs(idx)}', '{PelbeVanDb.MEs(staff.id_staff_reg)}', '{autoCheckoutTime:yyyy-MM-dd HH:mm:ss}', 1, 0, 'AutoCheckout')");

                        // Update existing record object
                        existing.TimeCheckOut = autoCheckoutTime.TimeOfDay;
                        // Dateto takes the full moment while TimeCheckOut keeps only the time of
                        // day, so a check-in at 20:00 plus 9 hours gives 05:00 on the following
                        // day.
                        existing.Dateto = autoCheckoutTime;
                        existing.AddLogs(new AttendanceLogs { time = autoCheckoutTime, inOut = 1, mid = 0 });

                        // The serialized object already holds its phase 5 changes, so this UPDATE
                        // writes them together with the auto-checkout punch.
                        var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(existing, ZendeRixHelper.JsonSettings));
                        if (existingRecords.TryGetValue((staff.id_staff_reg?.Trim() ?? "", date.Date), out var atExistRec))
                            autoCheckoutAttUpdates.Add($"UPDATE `staff_attendance` SET `moredetails`='{json}' WHERE `id`={atExistRec.id}");
                        autoCheckoutCount++;
                    }
                }

                // The punches and the record updates are each sent as one command, without the
                // batching used in the earlier phases.
                if (autoCheckoutPunches.Any())
                    await PelbeVanDb.MySQLWorkAsync($"INSERT IGNORE INTO `attendance_logs` (`attendance_id`, `staff_id`, `punch_time`, `in_out`, `machine_id`, `source`) VALUES {string.Join(", ", autoCheckoutPunches)};");
                if (autoCheckoutAttUpdates.Any())
                    await PelbeVanDb.MySQLWorkAsync(string.Join("; ", autoCheckoutAttUpdates) + ";");
                if (autoCheckoutCount > 0)
                    diag.Add($"Auto-checkout: {autoCheckoutCount} staff");
            }

            // ── Phase 8.8: Late/HalfDay computation for existing records ──
            onProgress?.Invoke("Computing late/half-day status...");
            var lateCount = 0;
            int halfDayCount = 0;
            var lateStatusUpdates = new List<string>();
            {
                // Shifts are looked up by Id; a record with ShiftId 0 or an unknown shift is
                // skipped below.
                var shifts = (await PelbevanHRMHelper2.LoadShifts()).ToDictionary(s => s.Id, s => s);
                // Only records that existed before this run are evaluated, carrying their phase 5
                // and auto-checkout changes. Each needs both check-in and check-out set.
                foreach (var kv in existingRecords)
                {
                    var att = kv.Value.att;
                    var id = kv.Value.id;

                    // Only present or work-from-home records are evaluated
                    if (att.Status != "Present" && att.Status != "WorkFromHome") continue;
                    if (!att.TimeCheckIn.HasValue || !att.TimeCheckOut.HasValue) continue;

                    // Resolve shift
                    ShiftModel shift = null;
                    if (att.ShiftId > 0 && shifts.TryGetValue(att.ShiftId, out var resolved))
                        shift = resolved;
                    if (shift == null) continue;

                    // Late computation
                    var shiftStart = shift.StartTime;
                    // Example: shift start 09:00, check-in 09:20 and LateGraceMinutes 10 give 20 -
                    // 10 = 10 late minutes; a check-in at 09:05 gives -5, which is clamped to 0.
                    var lateDiff = att.TimeCheckIn.Value - shiftStart;
                    var rawLate = (int)lateDiff.TotalMinutes - orgRules.LateGraceMinutes;
                    if (rawLate < 0) rawLate = 0;
                    att.LateMinutes = rawLate;
                    if (rawLate > 0) lateCount++;

                    // Overtime = actual work time - shift work minutes
                    var shiftWork = shift.WorkMinutes;
                    // Overtime is the actual work minutes beyond the shift's WorkMinutes, floored
                    // at 0; for example, 530 worked against 480 gives 50.
                    var actualWork = att.TimeDiff.TotalMinutes;
                    var otRaw = (int)(actualWork - shiftWork);
                    att.OvertimeMinutes = otRaw > 0 ? otRaw : 0;

                    // Half-day detection
                    // Use org rule if set, otherwise default to shift half-work-time
                    var minHours = orgRules.HalfDayMinHours > 0
                        ? orgRules.HalfDayMinHours
                        : (shiftWork / 60.0) / 2.0; // shift work in hours / 2
                    // Example: with HalfDayMinHours 0 and an 8-hour shift of 480 minutes, the
                    // minimum is 4 hours, so WorkHours of 3.5 marks a half day.
                    var isHalfDay = false;

                    // Worked less than minimum hours
                    if (att.WorkHours < minHours)
                        isHalfDay = true;

                    // Late triggers half-day
                    if (rawLate > 0)
                    {
                        // Lateness rules are tried in order: reaching LateHalfDayThreshold, then
                        // LateAction HalfDay, then ExtraWork. Under ExtraWork, 10 late minutes
                        // with multiplier 2 need 20 minutes beyond the shift, so 15 extra gives a
                        // half day.
                        if (orgRules.LateHalfDayThreshold > 0 && rawLate >= orgRules.LateHalfDayThreshold)
                            isHalfDay = true;
                        else if (orgRules.LateAction == "HalfDay")
                            isHalfDay = true;
                        else if (orgRules.LateAction == "ExtraWork")
                        {
                            var extraMins = rawLate * orgRules.LateExtraMultiplier;
                            if (actualWork - shiftWork < extraMins)
                                isHalfDay = true;
                        }
                    }

                    if (isHalfDay)
                    {
                        if (att.Status == "Present" || att.Status == "WorkFromHome")
                        {
                            att.Status = "Half Day";
                            halfDayCount++;

                            // Determine early/late half
                            var noonTime = shiftStart.Add(TimeSpan.FromMinutes(shiftWork / 2.0));
                            var inTime = (TimeSpan)att.TimeCheckIn;
                            if (inTime > noonTime)
                                att.Afternoon = true;
                            else
                                att.BeforeMorning = true;

                            // Only half-day records are written back here; LateMinutes and
                            // OvertimeMinutes set on other records stay in memory.
                            var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(att, ZendeRixHelper.JsonSettings));
                            lateStatusUpdates.Add($"UPDATE `staff_attendance` SET `moredetails`='{json}' WHERE `id`={id}");
                        }
                    }
                }
            }

            if (lateStatusUpdates.Any())
            {
                // Uses the same 100-statement batching as phase 6.
                var bSz = 100;
                var bCt = (lateStatusUpdates.Count + bSz - 1) / bSz;
                for (var b = 0; b < bCt; b++)
                {
                    var batch = lateStatusUpdates.Skip(b * bSz).Take(bSz);
                    await PelbeVanDb.MySQLWorkAsync(string.Join("; ", batch) + ";");
                }
            }

            if (lateCount > 0 || halfDayCount > 0)
                diag.Add($"Late/HalfDay: {lateCount} late, {halfDayCount} half-day");

            // ── Compute max log time per device for incremental tracking ──
            foreach (var deviceGroup in rawLogs.Where(x => !string.IsNullOrEmpty(x.DeviceUniqueId)).GroupBy(x => x.DeviceUniqueId))
                deviceLastSync[deviceGroup.Key] = deviceGroup.Max(x => x.DateTime);

            // ── Save last-sync timestamp per device to DB ──
            {
                // Each device seen in this run advances to its latest punch, devices without logs
                // this time keep their loaded value, and logs lacking a DeviceUniqueId move no
                // entry. The map is stored as formatted strings under mode BiometricLastSync.
                var syncJson = JsonConvert.SerializeObject(deviceLastSync.ToDictionary(k => k.Key, v => v.Value.ToString("yyyy-MM-dd HH:mm:ss")));
                await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("BiometricLastSync", PelbeVanDb.MEs(syncJson)));
                // The stopwatch was last restarted before phase 3, so this figure covers
                // everything from matching through the save.
                diag.Add($"DB save: {sw.ElapsedMilliseconds}ms ({allDates.Count} day(s), {totalAtt} present)");
            }

            // ── Phase: Clear synced logs from devices (if enabled) ──
            var attLogsCleared = 0;
            // Device logs are cleared only when essl_clear_logs is set, after the last-sync times
            // are saved, and off the calling thread like the read.
            if (ZendeRix.Models.SettingsModel._PelbevanSet.essl_clear_logs)
            {
                onProgress?.Invoke("Clearing synced logs from devices...");
                sw.Restart();
                attLogsCleared = await System.Threading.Tasks.Task.Run(() => BiometricHelper.ClearAllDeviceLogs());
                diag.Add($"Clear devices: {sw.ElapsedMilliseconds}ms ({attLogsCleared} cleared)");
            }
            else
            {
                diag.Add("Clear devices: skipped (disabled in settings)");
            }

            onProgress?.Invoke("Refreshing attendance view...");
            sw.Restart();
            // Reloads the caller's collection so the view shows the rows just written.
            await PelbevanHRMHelper2.LoadAttendenceEmployee(staff_Attendence);
            diag.Add($"Reload UI: {sw.ElapsedMilliseconds}ms");
            // totalLogs counts matched punches only, and the day count covers every date that had
            // a matched punch.
            MessageBox2.GetService().Debug($"Synced {allDates.Count} day(s): {totalLogs} logs matched, {totalAtt} present\n\nDiagnostics:\n{string.Join("\n", diag)}", "Sync Biometric");
        }
    }
}

/*
 * Posts a prepared payroll run to the journal, and reads and writes shift, wage-rate and
 * attendance data for the HRM screens. SavePayrolJour works as a gate. CheckPayrollOverlap
 * compares the run with every payroll row already saved in moredetails. Account mappings from
 * PelbevanPref._orgRules are then checked, and the user must confirm. Only then does it assign a
 * journal number, store salaries and insert a new moredetails row, which later overlap checks will
 * read. The PayrollVM's ShowProgress and ProgressValue carry progress throughout. The remaining
 * methods build SQL text with PelbeVanDb.MEs around string values and read rows through
 * MySQLStreamAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.HRM;
using ZendeRix.Models;
using ZendeRix.Models.HrmModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace ZendeRix.cs
{
    public partial class PelbevanHRMHelper2
    {
        /// <summary>
        /// Returns true only when the final moredetails insert succeeds. Every earlier exit
        /// (overlap, missing mapping, declined confirmation, failed insert) clears ShowProgress and
        /// returns false, so the caller can rely on the flag being reset.
        /// </summary>
        public static async Task<bool> SavePayrolJour(VM.Hrm.PayrollVM _payRoll)
        {
            _payRoll.ShowProgress = true;
            // A non-empty result means either a real conflict or a failure to read saved runs.
            // Both block posting, because CheckPayrollOverlap turns exceptions into a message.
            var overlapMessage = await CheckPayrollOverlap(_payRoll);

            if (!string.IsNullOrEmpty(overlapMessage))
            {
                MessageBox2.GetService().Alert(overlapMessage, "Salary Settled Already", MessageType.Notification);
                _payRoll.ShowProgress = false;
                return false;
            }

            // ── Validate payroll account mapping ──
            var missingMappings = new List<string>();

            // Check salary account
            if (_payRoll.Data.Sum(x => x.BS) > 0
                && string.IsNullOrWhiteSpace(PelbevanPref._orgRules.BasicPayAccId))
                missingMappings.Add("SALARY ACCOUNT is not mapped");

            // Check allowance accounts
            foreach (var allowRule in PelbevanPref._orgRules.AllowenceList.Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.Allowence)))
            {
                // Sums one allowance across all staff, matching the earning's component name
                // case-insensitively. Staff without that earning add 0. A mapping is demanded only
                // when the total is positive, so an active allowance that nobody earned this run
                // needs no account.
                var totalAllow = _payRoll.Data.Sum(stf =>
                    stf.PayrollEarnings.FirstOrDefault(e => string.Equals(e.ComponentName, allowRule.Allowence, StringComparison.OrdinalIgnoreCase))?.EarnedAmount ?? 0
                );
                if (totalAllow > 0 && string.IsNullOrWhiteSpace(allowRule.AllowAccId))
                    missingMappings.Add($"Allowance account missing: {allowRule.Allowence}");
            }

            // Check deduction accounts
            foreach (var deductRule in PelbevanPref._orgRules.DeductionList.Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.Deduction)))
            {
                // Uses the staff deduction whose name matches exactly. If there is no such entry,
                // or StaffDeduction is null, a rule whose name contains "ESI" falls back to the
                // staff's ESI figure and any other rule counts 0. For example, a rule "ESI
                // Employee" with no matching entry still totals the ESI amounts.
                var totalDeduction = _payRoll.Data.Sum(stf =>
                    stf.moredetails.StaffDeduction?.FirstOrDefault(x => x.Deduction == deductRule.Deduction)?.EarnedAmount
                    ?? (deductRule.Deduction.Contains("ESI", StringComparison.OrdinalIgnoreCase) ? stf.ESI : 0)
                );
                if (totalDeduction > 0 && string.IsNullOrWhiteSpace(deductRule.DeductAccId))
                    missingMappings.Add($"Deduction account missing: {deductRule.Deduction}");
            }

            // Every gap is collected before alerting, so the user sees all unmapped salary,
            // allowance and deduction accounts in one message rather than one at a time.
            if (missingMappings.Count > 0)
            {
                var msg = "Please map payroll accounts before posting:\n\n" + string.Join("\n", missingMappings.Select(m => $"• {m}"));
                msg += "\n\nTo fix this:\n1. Go to HRM → Organization Rules\n2. Scroll to 'SALARY ACCOUNT' section\n3. Click 'Auto Gen.' button to auto-create accounts\n   OR select existing accounts from dropdowns";

                MessageBox2.GetService().Alert(msg, "Payroll account mapping required", MessageType.Notification);
                _payRoll.ShowProgress = false;
                return false;
            }

            _payRoll.ShowProgress = true;
            // Only a Yes answer proceeds. Any other result skips straight to the final reset and
            // returns false without touching the database.
            if (await MessageBox2.GetService().ShowMD("Please confirm to post to the journal. Once posted, it can not be edited", "Posting to Journal") == MessageBoxResult.Yes)
            {
                //get invoice no
                string newInvNo = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.journal, true);
                // The journal number is placed on the view model before the salary store and
                // net-salary posting steps that follow.
                _payRoll.JournalId = newInvNo;

                _payRoll.StoreStaffSalary();

                // CosMored is cleared and then refilled for this run, so no values from an earlier
                // run remain.
                _payRoll.CosMored.Dispose();
                _payRoll.CosMored.Mode = "PayRoll";
                // Next payroll reference is the largest existing payroll RefNo plus one. With no
                // payroll rows yet, COALESCE gives 100000, so the first run gets 100001. The WHERE
                // filter matches the insert below, so the numbers stay in one sequence.
                _payRoll.CosMored.PayRolId = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(RefNo), 100000) + 1 FROM moredetails WHERE `Table` = 'PayRoll' AND `mode` = 'PayRoll' "));
                // Ref uses the current clock, not the payroll period, formatted as the year
                // followed by the full month name.
                _payRoll.CosMored.Ref = DateTime.Now.ToString("yyyy-MMMM");
                _payRoll.CosMored.user = PelbevanPref._runtime.LoginData.userId;

                //Jsonize moredetails
                var moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(_payRoll.MoreDetails, ZendeRixHelper.JsonSettings);

                //save moredetails
                string _sql = "";
                //entry net salary account
                if (_payRoll.Payx.TNS > 0)
                {
                    // The net salary account is posted only when total net salary is positive. It
                    // is awaited before the moredetails insert runs.
                    await _payRoll.SaveNetSAccount();
                }
                // ProgressValue steps through 10, 80 and 100 as the posting advances.
                _payRoll.ProgressValue = 10;
                //save payroll moredetails (includes mode column for PELBEVAN DB compatibility)
                _sql += $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(moredetails)}', 'PayRoll', 'PayRoll', '{_payRoll.CosMored.PayRolId}');";
                _payRoll.ProgressValue = 80;
                if (await PelbeVanDb.MySQLWorkAsync(_sql))
                {
                    MessageBox2.GetService().ShowS("PayRoll Successfully Saved");
                    _payRoll.ProgressValue = 100;
                    // Holds the completed progress on screen for two seconds before hiding it.
                    await Task.Delay(2000);
                    // close progress;
                    _payRoll.ShowProgress = false;
                    return true;
                }
                else
                {
                    _payRoll.ProgressValue = 100;
                    _payRoll.ShowProgress = false;
                    MessageBox2.GetService().Alert("PayRoll could not be saved");
                    return false;
                }
            }
            _payRoll.ShowProgress = false;
            return false;
        }

        /// <summary>
        /// Checks whether the proposed payroll run overlaps any already committed one.
        /// Rules:
        ///  - Monthly vs Monthly  (or null/legacy WageType) → reject if YEAR + MONTH already saved
        ///                           or the date ranges overlap.
        ///  - Daily vs Daily      → reject if date ranges overlap AND all staff in the
        ///                           current run are already processed.
        ///  - Monthly vs Daily / Daily vs Monthly → allowed (different frequencies).
        /// </summary>
        public static async Task<string?> CheckPayrollOverlap(VM.Hrm.PayrollVM _payRoll)
        {
            // Any exception, including a database failure, becomes a returned message rather than
            // propagating. SavePayrolJour treats that message as a reason to stop.
            try
            {
                // A null wage type becomes an empty string. Saved types are never empty after
                // inference below, so a run with no selected wage type never matches any saved run
                // and is never blocked.
                var currentWageType = (_payRoll.SelectedWageType ?? "").Trim();
                // Time of day is dropped from both ends so every comparison below is in whole
                // days.
                var currentStart = _payRoll.dateFrom.Date;
                var currentEnd = _payRoll.dateTo.Date;

                // Load committed runs
                var query = @"SELECT `MoreDetails` FROM `moredetails` WHERE `Table` = 'PayRoll' AND `mode` = 'PayRoll'";
                var savedPayrolls = new List<PayRollMoredetails>();
                // Streams every committed payroll row; empty JSON is skipped before deserializing.
                await foreach (var json in PelbeVanDb.MySQLStreamAsync(query, r => r.GetString("MoreDetails")))
                {
                    if (!string.IsNullOrEmpty(json))
                    {
                        try
                        {
                            var pm = JsonConvert.DeserializeObject<PayRollMoredetails>(json, ZendeRixHelper.JsonSettings);
                            if (pm != null) savedPayrolls.Add(pm);
                        }
                        catch { /* skip unreadable rows */ }
                    }
                }

                foreach (var saved in savedPayrolls)
                {
                    var savedWageType = (saved.WageType ?? "").Trim();

                    // Legacy rows (null / empty WageType) are inferred from range length
                    if (string.IsNullOrEmpty(savedWageType))
                    {
                        // Counts days inclusively: a run from the 1st to the 30th gives 29 + 1 =
                        // 30 and is treated as Monthly, while the 1st to the 15th gives 15 and is
                        // treated as Daily.
                        var savedDays = (saved.EndDate.Date - saved.StartDate.Date).TotalDays + 1;
                        savedWageType = savedDays >= 28 && savedDays <= 31 ? "Monthly" : "Daily";
                    }

                    // Only check same-frequency conflicts
                    if (!string.Equals(savedWageType, currentWageType, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Only the literal "Monthly" counts as monthly. Any other matching type, such
                    // as a saved and current type that are both some third value, goes through the
                    // Daily branch.
                    var currentMonthly = string.Equals(currentWageType, "Monthly", StringComparison.OrdinalIgnoreCase);
                    var savedMonthly = string.Equals(savedWageType, "Monthly", StringComparison.OrdinalIgnoreCase);

                    if (currentMonthly && savedMonthly)
                    {
                        // Year-Month must match OR ranges overlap
                        if (saved.Year == _payRoll.Year &&
                            string.Equals(saved.Month, _payRoll.Month, StringComparison.OrdinalIgnoreCase))
                            return $"Salary for the month of {saved.Month} {saved.Year} is already settled.";

                        // Inclusive overlap test: the ranges clash when each one starts on or
                        // before the other ends. A run from the 25th of one month to the 24th of
                        // the next overlaps a saved full calendar month for the second month, even
                        // though Year and Month differ.
                        if (currentStart <= saved.EndDate.Date && currentEnd >= saved.StartDate.Date)
                            return $"Salary for the period {saved.StartDate:dd-MMM-yyyy} to {saved.EndDate:dd-MMM-yyyy} is already settled in {saved.Month} {saved.Year}.";
                    }
                    else if (!currentMonthly && !savedMonthly)
                    {
                        // Daily vs Daily: only block when ranges overlap AND all staff in the
                        // current run are already processed.
                        if (currentStart <= saved.EndDate.Date && currentEnd >= saved.StartDate.Date)
                        {
                            // All returns true for an empty collection, so a run with no staff
                            // that overlaps a saved daily run is reported as settled.
                            var allAlreadyProcessed = _payRoll.Data.All(s => s.IsProcessed);
                            if (allAlreadyProcessed)
                                return $"Salary for the dates {currentStart:dd-MMM-yyyy} to {currentEnd:dd-MMM-yyyy} is completely settled for all staff.";
                        }
                    }
                    // Monthly ↔ Daily combination is always allowed — fall through
                }
            }
            catch (Exception ex)
            {
                return $"Could not verify existing payrolls: {ex.Message}";
            }

            // Null means no conflicting same-frequency run was found.
            return null; // null / empty = no overlap, proceed
        }

        /// <summary>
        /// Acts only when the draft file exists. Yes restores the draft into the given view model,
        /// and any other answer deletes the draft through DeleteDraft.
        /// </summary>
        public static async void LoadPayrollDraft(VM.Hrm.PayrollVM _payRoll)
        {
            if (File.Exists("settings/PayrollDraft.json"))
            {
                if (await MessageBox2.GetService().ShowMD("Do you want to open the draft?", "Draft", MessageBoxButton.YesNo, icon: MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Double-check file still exists before reading
                    if (!File.Exists("settings/PayrollDraft.json")) return;

                    // The whole PayrollVM is deserialized from the file. Its parts are copied onto
                    // the live view model below rather than replacing it.
                    var draft = JsonConvert.DeserializeObject<VM.Hrm.PayrollVM>(
                        System.IO.File.ReadAllText("settings/PayrollDraft.json"), ZendeRixHelper.JsonSettings);

                    // Purge stale calc-type values (>100 means the amount was accidentally overwritten)
                    foreach (var stf in draft.Data ?? new ObservableCollection<StaffDb>())
                    {
                        if (stf?.HRMmore?.StaffDeduction != null)
                        {
                            foreach (var ded in stf.HRMmore.StaffDeduction)
                            {
                                if ((ded.CalcType == "PercentageOfBasicPay" ||
                                     ded.CalcType == "PercentageOfBasicPayPlusDA" ||
                                     ded.CalcType == "PercentageOfGrossSalary" ||
                                     ded.CalcType == "1" || ded.CalcType == "2" || ded.CalcType == "3") &&
                                    ded.Amount > 100)
                                {
                                    // For example, a percentage-type deduction holding 150 is
                                    // reset to 0, while one holding 100 or less is kept.
                                    ded.Amount = 0;
                                }
                            }
                        }
                    }

                    // Each staff entry is shallow-copied into a new collection, so the live view
                    // model does not hold the deserialized draft's own instances.
                    var dataS = new List<StaffDb>();
                    foreach (var itm in draft.Data)
                        dataS.Add(itm.ShallowCopy());

                    _payRoll.Data = new ObservableCollection<StaffDb>(dataS);
                    _payRoll.Payx = draft.Payx.ShallowCopy();
                    _payRoll.CosMored = draft.CosMored.ShallowCopy();
                    _payRoll.JournalAcc = draft.JournalAcc.ShallowCopy();
                    _payRoll.dateFrom = draft.dateFrom;
                    _payRoll.dateTo = draft.dateTo;
                    // Dates are set before inputChange and the recalculation, so those steps see
                    // the draft's period.
                    _payRoll.inputChange();

                    // Recalculate all staff after draft load to ensure correct values
                    _payRoll.SetupLeaveBudgetEnforcement();
                    _payRoll.RecalculateAllStaffPayroll();
                }
                else
                {
                    _payRoll.DeleteDraft();
                }

            }
        }

        public static async Task<ObservableCollection<ShiftModel>> LoadShifts(bool activeOnly = false)
        {
            // With activeOnly, only rows whose status is exactly 'Active' are returned; otherwise
            // all shifts, ordered by id.
            var where = activeOnly ? " WHERE `status` = 'Active'" : "";
            var query = $"SELECT `id`,`name`,`start_time`,`end_time`,`break_minutes`,`is_overnight`,`work_days`,`status` FROM `shift_master`{where} ORDER BY `id`;";
            var list = new ObservableCollection<ShiftModel>();
            // NULL columns get defaults: empty name, start 00:00, end 18:00, no break, not
            // overnight (true only when the column is 1), Mon–Fri work days and status Active.
            await foreach (var s in PelbeVanDb.MySQLStreamAsync(query, r => new ZendeRix.Models.Sealed.HrmClasses.ShiftMasterRow
            {
                Id = r.GetInt32("id"),
                Name = r.IsDBNull(r.GetOrdinal("name")) ? "" : r.GetString("name"),
                StartTime = r.IsDBNull(r.GetOrdinal("start_time")) ? TimeSpan.Zero : r.GetTimeSpan("start_time"),
                EndTime = r.IsDBNull(r.GetOrdinal("end_time")) ? new TimeSpan(18, 0, 0) : r.GetTimeSpan("end_time"),
                BreakMinutes = r.IsDBNull(r.GetOrdinal("break_minutes")) ? 0 : r.GetInt32("break_minutes"),
                IsOvernight = !r.IsDBNull(r.GetOrdinal("is_overnight")) && r.GetInt32("is_overnight") == 1,
                WorkDays = r.IsDBNull(r.GetOrdinal("work_days")) ? "Mon,Tue,Wed,Thu,Fri" : r.GetString("work_days"),
                Status = r.IsDBNull(r.GetOrdinal("status")) ? "Active" : r.GetString("status")
            }))
            {
                // Each streamed row is copied field by field into a ShiftModel for the bindable
                // collection.
                list.Add(new ShiftModel
                {
                    Id = s.Id,
                    Name = s.Name,
                    StartTime = s.StartTime,
                    EndTime = s.EndTime,
                    BreakMinutes = s.BreakMinutes,
                    IsOvernight = s.IsOvernight,
                    WorkDays = s.WorkDays,
                    Status = s.Status
                });
            }
            return list;
        }

        public static async Task SaveShift(ShiftModel shift)
        {
            // A blank name is rejected before any database work.
            if (string.IsNullOrWhiteSpace(shift.Name))
            {
                MessageBox2.GetService().Alert("Shift name cannot be empty");
                return;
            }
            // Times are written as hours:minutes:seconds, e.g. nine and a half hours becomes
            // "09:30:00".
            var start = shift.StartTime.ToString("hh\\:mm\\:ss");
            var end = shift.EndTime.ToString("hh\\:mm\\:ss");
            // Id 0 marks a shift not yet stored, so it is inserted. Any other Id updates the
            // existing row with that id.
            if (shift.Id == 0)
            {
                await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `shift_master` (`name`,`start_time`,`end_time`,`break_minutes`,`is_overnight`,`work_days`,`status`) VALUES ('{PelbeVanDb.MEs(shift.Name)}','{start}','{end}','{shift.BreakMinutes}','{(shift.IsOvernight ? 1 : 0)}','{PelbeVanDb.MEs(shift.WorkDays)}','{PelbeVanDb.MEs(shift.Status)}');");
                MessageBox2.GetService().ShowS("Shift Added");
            }
            else
            {
                await PelbeVanDb.MySQLWorkAsync($"UPDATE `shift_master` SET `name`='{PelbeVanDb.MEs(shift.Name)}',`start_time`='{start}',`end_time`='{end}',`break_minutes`='{shift.BreakMinutes}',`is_overnight`='{(shift.IsOvernight ? 1 : 0)}',`work_days`='{PelbeVanDb.MEs(shift.WorkDays)}',`status`='{PelbeVanDb.MEs(shift.Status)}' WHERE `id`='{shift.Id}';");
                MessageBox2.GetService().ShowS("Shift Updated");
            }
        }

        public static async Task DeleteShift(ShiftModel shift)
        {
            // A null shift, or one with Id 0 that was never stored, has nothing to delete.
            if (shift == null || shift.Id == 0) { MessageBox2.GetService().ShowI("No shift selected"); return; }
            if (await MessageBox2.GetService().ShowMD($"Delete shift '{shift.Name}'?", "Confirm") != MessageBoxResult.Yes) return;
            // Runs only after the user confirms. The message string is passed to MySQLWorkAsync
            // along with the statement.
            await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `shift_master` WHERE `id`='{shift.Id}';", "Shift Deleted");
        }

        public static async Task SaveWageConfig(WageConfigModel config)
        {
            // Without a staff id neither statement runs.
            if (string.IsNullOrEmpty(config.StaffId))
            {
                MessageBox2.GetService().Alert("Staff not selected");
                return;
            }
            // Closes the staff member's open-ended rate by ending it the day before the new one
            // starts; a new rate from the 1st ends the old one on the last day of the previous
            // month. This must run before the insert, or the same WHERE would also close the new
            // open row.
            await PelbeVanDb.MySQLWorkAsync($"UPDATE `staff_wage_config` SET `effective_to`='{config.EffectiveFrom.AddDays(-1):yyyy-MM-dd}' WHERE `staff_id`='{PelbeVanDb.MEs(config.StaffId)}' AND `effective_to` IS NULL;");
            // The new row has no effective_to, so it becomes the single open rate for the staff
            // member.
            await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `staff_wage_config` (`staff_id`,`wage_type`,`rate`,`overtime_rate`,`overtime_multiplier`,`effective_from`) VALUES ('{PelbeVanDb.MEs(config.StaffId)}','{PelbeVanDb.MEs(config.WageType)}','{config.Rate}','{config.OvertimeRate}','{config.OvertimeMultiplier}','{config.EffectiveFrom:yyyy-MM-dd}');", "Wage Config Saved");
        }

        public static async Task<WageConfigModel> LoadCurrentWageConfig(string staffId)
        {
            // Picks rows still in force (open, or ending today or later) and takes the one with
            // the latest effective_from. A row whose effective_from lies ahead also qualifies and,
            // being latest, wins.
            var query = $"SELECT * FROM `staff_wage_config` WHERE `staff_id`='{PelbeVanDb.MEs(staffId)}' AND (`effective_to` IS NULL OR `effective_to` >= CURDATE()) ORDER BY `effective_from` DESC LIMIT 1;";
            WageConfigModel result = null;
            await foreach (var data in PelbeVanDb.MySQLStreamAsync(query, r => new ZendeRix.Models.Sealed.HrmClasses.WageConfigRow
            {
                Id = r.GetInt32("id"),
                StaffId = r.GetString("staff_id"),
                WageType = r.GetString("wage_type"),
                Rate = r.GetFloat("rate"),
                OvertimeRate = r.GetFloat("overtime_rate"),
                OvertimeMultiplier = r.GetFloat("overtime_multiplier"),
                EffectiveFrom = r.GetDateTime("effective_from"),
                EffectiveTo = r.IsDBNull(r.GetOrdinal("effective_to")) ? (DateTime?)null : r.GetDateTime("effective_to")
            }))
            {
                result = new WageConfigModel
                {
                    Id = data.Id,
                    StaffId = data.StaffId.ToString(),
                    WageType = data.WageType,
                    Rate = data.Rate,
                    OvertimeRate = data.OvertimeRate,
                    OvertimeMultiplier = data.OvertimeMultiplier,
                    EffectiveFrom = data.EffectiveFrom,
                    EffectiveTo = data.EffectiveTo
                };
                // Only the first row, already the newest by the ORDER BY, is used.
                break;
            }
            // When no row qualifies, returns a blank config carrying only the staff id, never
            // null.
            return result ?? new WageConfigModel { StaffId = staffId };
        }

        public static async Task<AttendanceSummary> GetAttendanceSummary(string staffId, DateTime from, DateTime to)
        {
            // An empty staff id drops the filter, so the summary covers every staff member in the
            // range.
            var staffCond = string.IsNullOrEmpty(staffId) ? "" : $" AND `staff_id` = '{PelbeVanDb.MEs(staffId)}'";
            // BETWEEN includes both the from and to dates.
            var query = $"SELECT `moredetails` FROM `staff_attendance` WHERE `att_date` BETWEEN '{from:yyyy-MM-dd}' AND '{to:yyyy-MM-dd}'{staffCond};";
            var summary = new AttendanceSummary { StaffId = staffId, From = from, To = to };
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, r => new ZendeRix.Models.Sealed.StaffAttendance
            {
                Moredetails = ZendeRixHelper.TryDeserialize<StaffAttModel>(r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails")) ?? new StaffAttModel()
            }))
            {
                var att = row.Moredetails;
                summary.TotalRecords++;
                // Absent 1 is a full absence, 0.5 is a half day counting half present, and 0 is
                // present. Rows with 0, 0.5 and 1 give present 1.5, half days 1, absent 1 and
                // records 3. Any other value counts only toward TotalRecords and the hour totals.
                summary.TotalAbsent += att.Absent == 1 ? 1 : 0;
                summary.TotalHalfDays += (att.Absent == 0.5) ? 1 : 0;
                summary.TotalPresent += (att.Absent == 0) ? 1 : (att.Absent == 0.5 ? 0.5 : 0);
                // Work hours, overtime hours and late minutes are summed for every row, whatever
                // its absence value.
                summary.TotalWorkHours += att.WorkHours;
                summary.TotalOvertimeHours += att.OvertimeHours;
                summary.TotalLateMinutes += att.LateMinutes;
            }
            return summary;
        }
    }
}

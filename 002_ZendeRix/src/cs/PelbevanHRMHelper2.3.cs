/*
 * Builds payroll rows for a payroll period, loads a staff attendance report, and posts payroll
 * expense entries. LoadEmployees reloads the active staff list and fetches each employee's account
 * balance and attendance summary concurrently. It skips staff with no wage type, a "Free service"
 * wage type, or no working days unless a mass attendance entry overlaps the period, then computes
 * pay by wage type and hands a copy of each row to the payroll view model. LoadAttendenceReport
 * streams staff_attendance rows for a date window, rebuilds check-in and check-out timestamps, and
 * adds them to the report view model. SavePayrollExpence validates the selection, account and
 * payee, asks for confirmation, saves one expense per selected staff, then replaces the stored
 * payroll details record and reloads the view model.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.HrmModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM;
using ZendeRix.VM.Hrm;
using System.Collections.ObjectModel;
using System.Data.Common;
using static ZendeRix.Models.HRMmoreDetails;

namespace ZendeRix.cs
{
    public partial class PelbevanHRMHelper2
    {
        /// <summary>
        /// Any exception from loading or calculating is caught at the end and shown as a message.
        /// This stops the loop, but rows already passed to StaffRegAdd are not removed here.
        /// </summary>
        public static async Task LoadEmployees(PayrollVM _payroll)
        {
            try
            {
                // The employee list is reloaded before ActiveEmployeeList is read, so the snapshot
                // below reflects the reload.
                await PelbevanPref._hrmModel.LoadEmployeeList();
                // Only staff that pass every filter get a number, so SlNo runs 1, 2, 3… with no
                // gaps for skipped staff.
                int index = 1;
                _payroll.Data.Clear();

                // ToList takes one snapshot, so the balance tasks, the summary tasks and the row
                // loop all walk the same employees.
                var allEmployees = PelbevanPref._hrmModel.ActiveEmployeeList.ToList();

                // Use PayRoll period (not calendar month) so daily / time-based pay match imported attendance for these dates.
                double payrollPeriodDays = Math.Max(1, (_payroll.dateTo.Date - _payroll.dateFrom.Date).TotalDays + 1);

                // Warm up balance and attendance summary lookups in parallel.
                var balanceTasks = allEmployees.Select(emp => new
                {
                    id = emp.id,
                    Task = PelbeVanFinanceHelper.GetAccountBalance(emp.id, "")
                }).ToList();

                // Both task lists are built before anything is awaited, so balance and summary
                // lookups for all employees run concurrently. Each summary uses the payroll's own
                // from/to dates.
                var attSummaryTasks = allEmployees
                    .Select(emp => new
                    {
                        id = emp.id,
                        Task = GetAttendanceSummary(emp.id, _payroll.dateFrom, _payroll.dateTo)
                    })
                    .ToList();

                // Wait for both caches to be populated
                await Task.WhenAll(balanceTasks.Select(x => (Task)x.Task).Concat(attSummaryTasks.Select(x => (Task)x.Task)));

                // Build lookup dictionaries for quick access
                var balanceLookup = balanceTasks.ToDictionary(x => x.id, x => x.Task.Result);
                // Result does not block here because WhenAll has already completed every task, and
                // a faulted task would have thrown at the await. ToDictionary throws on a
                // duplicate employee id, which the catch turns into a message that ends the whole
                // load.
                var attSummaryLookup = attSummaryTasks.ToDictionary(x => x.id, x => x.Task.Result);

                // Each employee passes through the filters, the processed-date scan, the base
                // setup and then one wage-type branch. Every branch that is reached adds exactly
                // one row.
                foreach (StaffDb _temp in allEmployees)
                {
                    // Staff with no HRMmore or an empty wage type are skipped. This guarantees
                    // HRMmore is non-null for the next check.
                    if (string.IsNullOrEmpty(_temp.HRMmore?.WageType)) continue;
                    // The comparison trims and ignores case, so " free SERVICE " is skipped as
                    // well.
                    if (string.Equals(_temp.HRMmore.WageType.Trim(), "Free service", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // ── Criteria: Do not show employees without Working Days configured ──
                    // A staff is considered to "have no Working Days" if EITHER of the following is true:
                    //   1. WorkingX is set and all 7 days are explicitly false.
                    //   2. The WeeklyOffDays string contains all 7 days of the week (Mon..Sun).
                    bool noWorkingDays = false;
                    // A null WorkingX does not mark the staff as having no working days; only the
                    // off-days string can then decide.
                    if (_temp.HRMmore?.WorkingX != null)
                    {
                        var wx = _temp.HRMmore.WorkingX;
                        // All seven day flags must be false. One true day keeps the staff.
                        if (!wx.mon && !wx.tue && !wx.wed && !wx.thu && !wx.fri && !wx.sat && !wx.sun)
                        {
                            noWorkingDays = true;
                        }
                    }

                    // The off-days string is checked only when WorkingX has not already decided.
                    if (!noWorkingDays)
                    {
                        if (!string.IsNullOrEmpty(_temp.HRMmore?.WeeklyOffDays))
                        {
                            // For example, "Sat, ,Sun" becomes ["Sat","Sun"], because empty pieces
                            // are dropped. Contains is exact and case-sensitive, so "mon" or
                            // "Monday" never match.
                            var offDays = _temp.HRMmore.WeeklyOffDays.Split(',').Select(d => d.Trim()).Where(d => !string.IsNullOrEmpty(d)).ToList();
                            // Duplicates inflate Count, so the seven Contains checks are what
                            // actually require every day to be present.
                            if (offDays.Count >= 7 &&
                                offDays.Contains("Mon") && offDays.Contains("Tue") &&
                                offDays.Contains("Wed") && offDays.Contains("Thu") &&
                                offDays.Contains("Fri") && offDays.Contains("Sat") &&
                                offDays.Contains("Sun"))
                            {
                                noWorkingDays = true;
                            }
                        }
                    }

                    // If there are no working days enabled, skip this staff entirely (UNLESS mass attendance was configured)
                    if (noWorkingDays)
                    {
                        // A staff with no working days is still kept when a default (mass)
                        // attendance entry covers part of the payroll period.
                        bool hasMassAttendance = false;
                        // If the default attendance list is missing, hasMassAttendance stays false
                        // and the staff is skipped.
                        if (PelbevanPref._staffAttendenceList?.DefaultAttendence != null)
                        {
                            // Matches the entry's StaffId against either id or id_staff_reg,
                            // trimmed and ignoring case. The overlap test is inclusive at both
                            // ends: an entry from the 10th to the 20th overlaps a period from the
                            // 1st to the 10th.
                            hasMassAttendance = PelbevanPref._staffAttendenceList.DefaultAttendence.Any(att =>
                                (string.Equals(att.StaffId?.Trim(), _temp.id?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(att.StaffId?.Trim(), _temp.id_staff_reg?.Trim(), StringComparison.OrdinalIgnoreCase)) &&
                                att.Datefrm.Date <= _payroll.dateTo.Date &&
                                att.Dateto.Date >= _payroll.dateFrom.Date);
                        }

                        // No overlapping mass attendance means the staff gets no payroll row.
                        if (!hasMassAttendance)
                        {
                            continue;
                        }
                    }

                    // All later field changes go to the result of ShallowCopy rather than to the
                    // list entry _temp.
                    var _staffreg = _temp.ShallowCopy();

                    // SlNo is assigned before the wage-type branch, so rows keep their numbering
                    // order.
                    _staffreg.SlNo = index;
                    index++;

                    // Apply pending balance
                    double balanceDue = balanceLookup.TryGetValue(_staffreg.id, out var bal) ? bal : 0;

                    // Every row is stamped with the whole payroll period, whatever the wage type.
                    _staffreg.StartDate = _payroll.dateFrom;
                    _staffreg.EndDate = _payroll.dateTo;

                    // Track processed dates to prevent double payment
                    HashSet<DateTime> processedDates = new HashSet<DateTime>();
                    // Earlier payroll runs of the same wage type that include this staff mark
                    // their days as processed.
                    if (_payroll.MoredetailsList != null)
                    {
                        foreach (var prevPayroll in _payroll.MoredetailsList)
                        {
                            // Infer the wage type from the period length when it was not stored
                            var currentWageType = prevPayroll.WageType?.Trim() ?? "";
                            // For example, a stored run from the 1st to the 30th spans 30 days and
                            // is treated as Monthly. A run of 7 days, or one of 32 days, is
                            // treated as Daily.
                            if (string.IsNullOrEmpty(currentWageType))
                            {
                                double pDays = (prevPayroll.EndDate.Date - prevPayroll.StartDate.Date).TotalDays + 1;
                                currentWageType = pDays >= 28 && pDays <= 31 ? "Monthly" : "Daily";
                            }
                            // SeqStaffId is compared only when idx is non-empty. StaffId is
                            // matched against the trimmed id or id_staff_reg, ignoring case.
                            if (string.Equals(currentWageType, _payroll.SelectedWageType, StringComparison.OrdinalIgnoreCase) &&
                                prevPayroll.payrollSlaryStaff != null &&
                                prevPayroll.payrollSlaryStaff.Any(s =>
                                    (!string.IsNullOrEmpty(_staffreg.idx) && s.SeqStaffId == _staffreg.idx) ||
                                    string.Equals(s.StaffId, _staffreg.id?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(s.StaffId, _staffreg.id_staff_reg?.Trim(), StringComparison.OrdinalIgnoreCase)))
                            {
                                // Every day of a matching run is added, both ends included. The
                                // HashSet merges days shared by overlapping runs.
                                for (var d = prevPayroll.StartDate.Date; d <= prevPayroll.EndDate.Date; d = d.AddDays(1))
                                {
                                    processedDates.Add(d);
                                }
                            }
                        }
                    }
                    // For daily wage, if 5 of a 15-day period's dates were already processed,
                    // NumDays becomes 10. Processed dates outside the period are not counted, and
                    // the result never drops below 0.
                    _staffreg.ProcessedDates = processedDates;

                    // Sync NumDays: For daily wage, count only days NOT already processed in other runs
                    if ((_staffreg.HRMmore?.WageType ?? "").Trim().ToLowerInvariant() == "daily")
                    {
                        // Count already processed days within this payroll range
                        var processedCount = processedDates.Count(d => d >= _payroll.dateFrom.Date && d <= _payroll.dateTo.Date);
                        // Clamp NumDays so it never goes negative.
                        _staffreg.NumDays = Math.Max(0, payrollPeriodDays - processedCount);
                    }
                    else
                    {
                        // payrollPeriodDays counts both ends, so a period from the 1st to the 15th
                        // gives 15. A dateTo earlier than dateFrom still gives 1.
                        _staffreg.NumDays = payrollPeriodDays; // Reset to period length for monthly/hourly
                    }

                    // Pending balance is pre-filled as deduction
                    if (balanceDue > 0)
                    {
                        // Only a positive balance is written. A zero or negative balance leaves
                        // BalanceD and Deduct as they are on the copy.
                        _staffreg.BalanceD = balanceDue;
                        _staffreg.Deduct = balanceDue;
                    }

                    // Init leave list
                    _staffreg.EmployeeLeaveList = new ObservableCollection<StaffLeavesModel>(BuildEmployeeLeaveTypes(_staffreg.HRMmore));

                    // These run after NumDays, the balance and the leave list are set. SalaryDays,
                    // read in the daily/weekly branch, is read after both calls.
                    _staffreg.LeaveCalc();
                    _staffreg.inputchange();

                    // Sync OTAmount from AttendanceSummary (pre-computed, no recomputation needed)
                    if (attSummaryLookup.TryGetValue(_staffreg.id, out var empSummary) && empSummary.TotalOvertimeHours > 0)
                    {
                        // A missing HRMmore or multiplier gives 0, so OTAmount becomes 0. For
                        // example, 4.5 hours × 150 gives 675. With no summary or zero hours,
                        // OTAmount is left unchanged.
                        var multiplier = _staffreg.HRMmore?.OvertimeMultiplier ?? 0;
                        _staffreg.OTAmount = Math.Round(empSummary.TotalOvertimeHours * multiplier, 2);
                    }

                    // Identify wage type, falling back to Monthly if null
                    var wageType = (_staffreg.HRMmore?.WageType ?? "Monthly").Trim().ToLowerInvariant();

                    // Branch names are matched after trimming and lower-casing. Monthly and any
                    // unrecognised wage type fall to the final else.
                    if (wageType == "daily" || wageType == "weekly" || wageType == "bi-weekly" || wageType == "biweekly")
                    {
                        // Daily and weekly/biweekly staff get a single payroll row
                        // spanning the entire date range.
                        double daysCount = _staffreg.SalaryDays;

                        // Despite its name, this holds a per-day rate for daily staff and a
                        // per-week rate for weekly and bi-weekly staff. For example, a salary of
                        // 30000 with no DailyRate gives 1000 per day, and with no WeeklyRate gives
                        // 7000 per week. Bi-weekly reads WeeklyRate as well.
                        double monthlyAmount = wageType switch
                        {
                            "daily" => _staffreg.HRMmore.DailyRate > 0 ? _staffreg.HRMmore.DailyRate : _staffreg.salary_staff / 30d,
                            "weekly" => _staffreg.HRMmore.WeeklyRate > 0 ? _staffreg.HRMmore.WeeklyRate : (_staffreg.salary_staff / 30d) * 7d,
                            "bi-weekly" or "biweekly" => _staffreg.HRMmore.WeeklyRate > 0
                                ? _staffreg.HRMmore.WeeklyRate
                                : (_staffreg.salary_staff / 30d) * 7d,
                            _ => 0d
                        };

                        // Calculate total merged Basic
                        var basic = wageType switch
                        {
                            "daily" => Math.Round(daysCount * monthlyAmount, 2),
                            "weekly" => Math.Round((monthlyAmount / 7d) * daysCount, 2),
                            "bi-weekly" or "biweekly" => Math.Round((monthlyAmount / 7d) * daysCount, 2),
                            _ => 0d
                        };

                        // For example, 12 salary days at 1000 per day gives 12000. A weekly rate
                        // of 7000 over 12 days gives 7000/7 × 12 = 12000.
                        _staffreg.BS = basic;

                        // Rebuild a single clean payroll earning row
                        _staffreg.PayrollEarnings.Clear();
                        // The displayed monthly figure is the rate × 26 for daily staff (1000
                        // becomes 26000) and × 4 otherwise (7000 becomes 28000). Bi-weekly rows
                        // are also labelled "Weekly Wage".
                        _staffreg.PayrollEarnings.Add(new PayrollEarningLineModel
                        {
                            ComponentName = wageType == "daily" ? "Daily Wage" : "Weekly Wage",
                            MonthlyAmount = Math.Round(monthlyAmount * (wageType == "daily" ? 26 : 4), 2),
                            EarnedAmount = basic
                        });

                        // Gross equals basic in this branch; OTAmount is not added here.
                        _staffreg.GrossSal = basic;

                        // Deductions
                        double pfEligibleBasic = Math.Min(basic, 15000);
                        // PF applies to basic capped at 15000. For example, a basic of 20000 at a
                        // PF of 12 gives 15000/100 × 12 = 1800.
                        _staffreg.PF = Math.Round((pfEligibleBasic / 100) * _staffreg.HRMmore.PF, 2);
                        // ESI is computed by HRMmoreDetails from the full, uncapped basic.
                        _staffreg.ESI = HRMmoreDetails.ComputeStatutoryEsiContribution(basic, _staffreg.HRMmore.ESI);
                        // WFR and INS are prorated over 30 days. For example, a WFR of 300 over 12
                        // days gives 120.
                        _staffreg.WLF = Math.Round((_staffreg.HRMmore.WFR / 30d) * daysCount, 2);
                        _staffreg.INS = Math.Round((_staffreg.HRMmore.INS / 30d) * daysCount, 2);
                        _staffreg.TDS = Math.Round((basic / 100) * _staffreg.HRMmore.TDS, 2);
                        _staffreg.PRO = 0;
                        // The total includes Deduct, which may hold the pending balance set
                        // earlier.
                        _staffreg.TotalDeduct = Math.Round(_staffreg.PF + _staffreg.ESI + _staffreg.TDS + _staffreg.WLF + _staffreg.INS + _staffreg.Deduct, 2);
                        // Net pay is clamped at 0, so a gross of 12000 against 13000 of deductions
                        // gives 0.
                        _staffreg.NetSal = Math.Max(0, Math.Round(_staffreg.GrossSal - _staffreg.TotalDeduct, 2));
                        _staffreg.inputchange();

                        // Add exactly one row covering the PayRoll's entire start-end dates
                        _payroll.StaffRegAdd(_staffreg.ShallowCopy(), false);
                    }
                    // ── HOURLY: Use pre-computed AttendanceSummary (no recomputation) ──
                    else if (wageType == "hourly" && attSummaryLookup.TryGetValue(_staffreg.id, out var hourlySummary))
                    {
                        // A zero or negative HourlyRate is treated as 0.
                        var hourlyRate = _staffreg.HRMmore.HourlyRate > 0 ? _staffreg.HRMmore.HourlyRate : 0;
                        // For example, 160 work hours at 100 per hour gives 16000.
                        var hourlyBasic = Math.Round(hourlySummary.TotalWorkHours * hourlyRate, 2);
                        var otAmount = _staffreg.OTAmount;
                        // Overtime is folded into basic and gross here, and it also appears as its
                        // own earning line below.
                        var totalHourlyBasic = Math.Round(hourlyBasic + otAmount, 2);

                        _staffreg.BS = totalHourlyBasic;

                        // Rebuild payroll earnings for hourly
                        _staffreg.PayrollEarnings.Clear();
                        _staffreg.PayrollEarnings.Add(new PayrollEarningLineModel
                        {
                            ComponentName = "Hourly Wage",
                            MonthlyAmount = Math.Round(hourlyRate * 8 * 26, 2), // Est monthly (8h × 26 days)
                            EarnedAmount = hourlyBasic
                        });
                        // The Overtime line is added only for a positive amount and carries no
                        // monthly figure.
                        if (otAmount > 0)
                        {
                            // Include OT line item
                            _staffreg.PayrollEarnings.Add(new PayrollEarningLineModel
                            {
                                ComponentName = "Overtime",
                                MonthlyAmount = 0,
                                EarnedAmount = otAmount
                            });
                        }

                        // Gross includes overtime, so PF, ESI and TDS are all computed on basic
                        // plus overtime.
                        _staffreg.GrossSal = totalHourlyBasic;

                        // PF/ESI
                        var hPfEligibleBasic = Math.Min(totalHourlyBasic, 15000);
                        // PF uses the same 15000 cap as the daily/weekly branch.
                        _staffreg.PF = Math.Round((hPfEligibleBasic / 100) * _staffreg.HRMmore.PF, 2);
                        // ESI here is rounded up to a whole unit rather than taken from the
                        // statutory helper. For example, 16675 at 0.75 gives 125.06, which becomes
                        // 126.
                        _staffreg.ESI = Math.Ceiling(totalHourlyBasic / 100 * _staffreg.HRMmore.ESI);
                        _staffreg.TDS = Math.Round((totalHourlyBasic / 100) * _staffreg.HRMmore.TDS, 2);
                        // WLF and INS are zeroed and are also left out of the total below.
                        _staffreg.WLF = 0;
                        _staffreg.INS = 0;
                        _staffreg.PRO = 0;

                        _staffreg.TotalDeduct = Math.Round(_staffreg.PF + _staffreg.ESI + _staffreg.TDS + _staffreg.Deduct, 2);
                        _staffreg.NetSal = Math.Max(0, Math.Round(_staffreg.GrossSal - _staffreg.TotalDeduct, 2));
                        _staffreg.inputchange();
                        _payroll.StaffRegAdd(_staffreg.ShallowCopy(), false);
                    }
                    // Contract always uses fixed salary
                    else if (wageType == "contract")
                    {
                        // A contract row pays the whole salary, whatever the days worked; a
                        // non-positive salary becomes 0.
                        var contractBasic = _staffreg.salary_staff > 0 ? _staffreg.salary_staff : 0;
                        _staffreg.BS = contractBasic;
                        _staffreg.PayrollEarnings.Clear();
                        _staffreg.PayrollEarnings.Add(new PayrollEarningLineModel
                        {
                            ComponentName = "Contract",
                            MonthlyAmount = contractBasic,
                            EarnedAmount = contractBasic
                        });
                        _staffreg.GrossSal = contractBasic;
                        // Contract rows carry no PF, ESI, TDS, WLF or INS; only Deduct is
                        // subtracted.
                        _staffreg.TotalDeduct = Math.Round(_staffreg.Deduct, 2);
                        _staffreg.NetSal = Math.Max(0, Math.Round(contractBasic - _staffreg.TotalDeduct, 2));
                        _staffreg.inputchange();
                        _payroll.StaffRegAdd(_staffreg.ShallowCopy(), false);
                    }
                    else
                    {
                        // Monthly and unrecognised wage types skip the calculations in this method
                        // and are passed to StaffRegAdd with true.
                        _payroll.StaffRegAdd(_staffreg.ShallowCopy(), true);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is shown to the user, and the method returns without
                // rethrowing.
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        /// <summary>
        /// The staff filter and the date window both come from VM.SearchAtt.
        /// </summary>
        public static async Task LoadAttendenceReport(StaffAttendenceReportVM VM)
        {
            // The staff filter is added only when a StaffId is given. The JSON_VALID guard makes
            // rows with invalid JSON yield null, so they never match it.
            var isBranch = string.IsNullOrEmpty(VM.SearchAtt.StaffId) ? "" : " AND (CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.StaffId' ELSE null END) = '" + PelbeVanDb.MEs(VM.SearchAtt.StaffId) + "'";
            // The period filter compares the date part of the stored Datefrm text against the two
            // dates, both ends inclusive. A missing Datefrm compares as an empty string.
            var isPeriod = $" WHERE (LEFT(COALESCE(moredetails->>'$.Datefrm', ''), 10) BETWEEN '{VM.SearchAtt.DateFrom:yyyy-MM-dd}' AND '{VM.SearchAtt.DateTo:yyyy-MM-dd}') {isBranch} ";
            // isPeriod already starts with WHERE, so the staff clause is appended with AND.
            string CmdText = "SELECT * FROM staff_attendance " + isPeriod;
            // Dispose runs before any row is streamed, so it happens ahead of every AddStaffAtt
            // below.
            VM.Dispose();
            
            // A null or undeserialisable moredetails column becomes an empty StaffAttModel, and a
            // null idx becomes "".
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(CmdText, r => new StaffAttendance
            {
                Moredetails = ZendeRixHelper.TryDeserialize<StaffAttModel>(r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails")) ?? new StaffAttModel(),
                Idx = r.IsDBNull(r.GetOrdinal("idx")) ? "" : r.GetString("idx")
            }))
            {
                // The row's idx column is copied into the model.
                row.Moredetails.idx = row.Idx;
                var StaffAtt = new StaffAttModel();
                StaffAtt = row.Moredetails;
                // Timestamps are rebuilt only when both check-in and check-out times are present.
                if (StaffAtt.TimeCheckIn != null)
                {
                    if (StaffAtt.TimeCheckOut != null)
                    {
                        // Keeps the date part of Datefrm and replaces its time with the check-in
                        // time.
                        StaffAtt.Datefrm = new DateTime(StaffAtt.Datefrm.Year, StaffAtt.Datefrm.Month, StaffAtt.Datefrm.Day, StaffAtt.TimeCheckIn.Value.Hours, StaffAtt.TimeCheckIn.Value.Minutes, StaffAtt.TimeCheckIn.Value.Seconds);
                        // The check-out day is the later of Dateto's date and Datefrm's date.
                        var timeout = StaffAtt.Dateto.Date >= StaffAtt.Datefrm.Date ? StaffAtt.Dateto.Date : StaffAtt.Datefrm.Date;
                        // For example, a check-in at 22:00 and a check-out at 06:00 on the same
                        // day moves the check-out to the next day.
                        if (StaffAtt.TimeCheckOut.Value < StaffAtt.TimeCheckIn.Value && timeout == StaffAtt.Datefrm.Date)
                        {
                            timeout = StaffAtt.Datefrm.Date.AddDays(1);
                        }
                        // The check-out time is applied to the chosen day.
                        StaffAtt.Dateto = new DateTime(timeout.Year, timeout.Month, timeout.Day, StaffAtt.TimeCheckOut.Value.Hours, StaffAtt.TimeCheckOut.Value.Minutes, StaffAtt.TimeCheckOut.Value.Seconds);
                        StaffAtt.InputChange();
                    }
                }
                // When both times are present, InputChange runs twice: once after the rebuild and
                // once here.
                StaffAtt.InputChange();
                VM.AddStaffAtt(StaffAtt.ShallowCopy());
            }
        }

        /// <summary>
        /// Returns true only after the expenses are saved and the payroll details write succeeds.
        /// </summary>
        public static async Task<bool> SavePayrollExpence(PayrollExpenceVM VM)
        {
            bool saveExp = false;
            // An entry counts as selected only when both IsSelectExpence and IsEnableExp are set.
            if (VM.payrollSlaryStaff.Where(expence => expence.IsSelectExpence && expence.IsEnableExp).Count() == 0)
            {
                MessageBox2.GetService().Alert("Please select Expence Entry", "", MessageType.Notification);
                saveExp = false;
                return saveExp;
            }

            // The account and the payee are both checked before the confirmation prompt.
            if (string.IsNullOrEmpty(VM.ExpSingle.ExpenceEntry.Account))
            {
                MessageBox2.GetService().Alert("Please select Account", "", MessageType.Notification);
                saveExp = false;
                return saveExp;
            }

            if (string.IsNullOrEmpty(VM.ExpSingle.ExpenceEntry.PayeeRef))
            {
                MessageBox2.GetService().Alert("Please select Payee", "", MessageType.Notification);
                saveExp = false;
                return saveExp;
            }

            // Nothing is written unless the user answers Yes.
            var isSaved = await MessageBox2.GetService().ShowMD("Are you sure want to save", "Expence entery posted",
                MessageBoxButton.YesNo, MessageBoxImage.None);
            if (isSaved == MessageBoxResult.Yes)
            {
                VM.CosMored.Mode = "PayRoll";
                // The payroll id is the PayrollRefNo of the first MoredetailsList entry, converted
                // with ConvertToInt.
                VM.CosMored.PayRolId = ZendeRixHelper.ConvertToInt(VM.MoredetailsList.FirstOrDefault().PayrollRefNo);
                // Ref holds the current year and full month name.
                VM.CosMored.Ref = DateTime.Now.ToString("yyyy-MMMM");
                VM.CosMored.user = PelbevanPref._runtime.LoginData.userId;
                // One expense is added per selected staff, for that staff's NetSal. Each expense
                // gets its own copy of CosMored.
                foreach (var expence in VM.payrollSlaryStaff)
                {
                    if (expence.IsSelectExpence && expence.IsEnableExp)
                    {
                        VM.ExpSingle.expenceList.Add(new ExpenceEntryModel
                        {
                            Date = VM.ExpSingle.ExpenceEntry.Date,
                            Amount = expence.NetSal,
                            Account = VM.ExpSingle.ExpenceEntry.Account,
                            AccountRef = VM.ExpSingle.ExpenceEntry.AccountRef,
                            PayeeName = expence.StaffName,
                            Payee = expence.StaffId,
                            cosMore = VM.CosMored.ShallowCopy(),
                            Location = "",
                            PayeeRef = VM.ExpSingle.ExpenceEntry.PayeeRef,
                        });
                    }
                }       
                // The expense list built above is saved with false passed to SaveExpense.
                await VM.ExpSingle.SaveExpense(false);
                // The success message appears before the payroll details write, so it shows even
                // if that write then fails.
                MessageBox2.GetService().ShowS("Expence Entry Saved");
                // The stored record is VM.MoreDetails serialised with the shared JSON settings.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(VM.MoreDetails, ZendeRixHelper.JsonSettings);
                var refNo = PelbeVanDb.MEs(Convert.ToString(VM.RefNo) ?? "");
                // The delete and the insert are sent as one command, so the PayRoll record for
                // this RefNo is replaced.
                if (await PelbeVanDb.MySQLWorkAsync($"DELETE FROM moredetails WHERE RefNo = '{refNo}' AND `mode` = 'PayRoll' AND `Table` = 'PayRoll'; INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(json)}', 'PayRoll', 'PayRoll', '{refNo}');"))
                {
                    // After a successful write the view models are disposed, then the month list
                    // and the payroll details are reloaded.
                    VM.ExpSingle.Dispose();
                    VM.Dispose();
                    await VM.LoadMonthList();
                    await VM.LoadMoredetails(false);
                    saveExp = true;
                    return saveExp;
                }
            }
            else
            {
                saveExp = false;
                return saveExp;
            }
            // Reached when the payroll details write returns false, so the method returns false
            // even though the expenses were already saved.
            return saveExp;
        }
    }
}

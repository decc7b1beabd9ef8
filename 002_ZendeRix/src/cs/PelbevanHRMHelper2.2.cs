/*
 * Fills a StaffAttList with one attendance row per staff member for its DefaultDate.
 * LoadAttendenceEmployee looks for an existing staff_attendance record for that date, first by
 * att_date and then by the Datefrm stored in the moredetails JSON. If none is found,
 * AddEmployeeList builds fresh rows for the staff marked Attend, reading each one's weekday
 * check-in and check-out times from staff_register, and the save button is shown. If a record
 * exists, its stored rows are loaded for editing, their leave options are rebuilt, and punches
 * from attendance_logs are attached to matching rows. Staff marked Attend who still have no row
 * then get fresh rows.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.cs.PelbevanHRMHelper;

namespace ZendeRix.cs
{
    public partial class PelbevanHRMHelper2
    {
        public static async Task LoadAttendenceEmployee(Models.StaffAttList _staffM)
        {
            try
            {
                if (_staffM.staffList.Any(x => x.Attend))
                {
                    string staffFilter = string.Join(", ", _staffM.staffList.Where(x => x.Attend).Select(x => x.id_staff_reg));
                    string staffCondition = $" AND `idstaff_register` IN ({staffFilter}) ";
                }

                // This runs before any row is added, so every AddStaffList and AddStaffAtt call
                // below lands on the list after it.
                _staffM.Dispose();
                // The year-month-day text is compared both with att_date and with the first ten
                // characters of the stored Datefrm.
                string dateFormatted = _staffM.DefaultDate.ToString("yyyy-MM-dd");

                // Check attendance by att_date column (fast)
                _staffM.AttendenceId = await PelbeVanDb.MySQLStringAsync("SELECT `idx` FROM `staff_attendance` WHERE `att_date` = '" + dateFormatted + "' AND `idx` != '' LIMIT 1", "") ?? "";
                
                // Fallback: check moredetails.Datefrm for records that might not have att_date populated
                if (string.IsNullOrEmpty(_staffM.AttendenceId))
                {
                    // JSON_VALID skips rows whose moredetails is not valid JSON, and LEFT takes
                    // only the date part of a stored date-time string. The null-coalescing keeps
                    // AttendenceId non-null for the emptiness check below.
                    _staffM.AttendenceId = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->>'$.idx','') FROM `staff_attendance` WHERE JSON_VALID(moredetails) AND LEFT(COALESCE(moredetails->>'$.Datefrm',''), 10) = '" + dateFormatted + "' AND moredetails->>'$.idx' IS NOT NULL LIMIT 1", "") ?? "";
                }

                // With no record for the date, only staff marked Attend get fresh rows. The early
                // return skips the edit path and the log loading.
                if (string.IsNullOrEmpty(_staffM.AttendenceId))
                {
                    await AddEmployeeList(_staffM, _staffM.staffList.Where(x => x.Attend).ToList());
                    _staffM.ShowSaveButton = true;
                    return;
                }

                // If AttendenceId exist for this date give an new  option in messagebox to show edit of current data
                MessageBox2.GetService().ShowN("Already Attendance taken for this date. Do you want to edit?",
                  "Edit Attendance", MessageBox2.MessageBoxButton.OK);

                // Every row sharing this idx is streamed. Each row holds one staff member's
                // attendance in its moredetails JSON.
                string sql = $"SELECT * FROM `staff_attendance` WHERE `idx` = '{PelbeVanDb.MEs(_staffM.AttendenceId)}'";
                await foreach (var staff_attendance in PelbeVanDb.MySQLStreamAsync(sql, r =>
                {
                    // When moredetails is NULL or TryDeserialize yields null, an empty
                    // StaffAttModel is used, so the steps below never see a null model.
                    var sta = new Models.Sealed.StaffAttendance
                    {
                        Moredetails = ZendeRixHelper.TryDeserialize<Models.StaffAttModel>(
                            r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails")) ?? new Models.StaffAttModel(),
                        Idx = r.IsDBNull(r.GetOrdinal("idx")) ? "" : r.GetString("idx"),
                    };

                    // The column value is copied into the model because AttendenceId is later read
                    // back from staffAtt.idx.
                    sta.Moredetails.idx = sta.Idx;
                    return sta;
                }))
                {
                    var staffAtt = staff_attendance.Moredetails;

                    staffAtt.IsEditable = false;
                    // For staff still found in the global EmployeeList, the row is marked Attend
                    // and its enroll ids are rebuilt from the current register. These are the
                    // device enroll values followed by zkId when it is non-empty, the same as in
                    // AddEmployeeList.
                    if (Models.PelbevanPref._hrmModel.EmployeeList.Any(x => x.id_staff_reg == staffAtt.StaffId))
                    {
                        var _staff = Models.PelbevanPref._hrmModel.EmployeeList.First(x => x.id_staff_reg == staffAtt.StaffId);
                        _staff.Attend = true;
                        staffAtt.zkAllEnrollIds = [.. _staff.HRMmore.zkDeviceEnrolls.Values];
                        if (!string.IsNullOrEmpty(_staff.HRMmore.zkId)) staffAtt.zkAllEnrollIds.Add(_staff.HRMmore.zkId);
                    }
				    
                    // Datefrm and Dateto are rebuilt only when both times are stored. Otherwise
                    // the stored dates are kept as they are.
                    if (staffAtt.TimeCheckIn != null && staffAtt.TimeCheckOut != null)
                    {
                        staffAtt.Datefrm = new DateTime(staffAtt.Datefrm.Year, staffAtt.Datefrm.Month, staffAtt.Datefrm.Day, staffAtt.TimeCheckIn.Value.Hours, staffAtt.TimeCheckIn.Value.Minutes, staffAtt.TimeCheckIn.Value.Seconds);

                        // The stored Dateto date is kept unless it falls before the Datefrm date.
                        DateTime effReportedDatetoDate = (staffAtt.Dateto.Date >= staffAtt.Datefrm.Date)
                            ? staffAtt.Dateto.Date
                            : staffAtt.Datefrm.Date;

                        // Calculate TO date using same day in case of Overnight shift is selected, otherwise wierd hours calculation triggered.
                        if (staffAtt.TimeCheckOut < staffAtt.TimeCheckIn && effReportedDatetoDate == staffAtt.Datefrm.Date)
                            effReportedDatetoDate = staffAtt.Datefrm.Date.AddDays(1);
                        // Example: date D, check-in 22:00, check-out 06:00 and a stored Dateto on
                        // D give D+1 06:00. A stored Dateto already on D+1 keeps that date.
                        staffAtt.Dateto = new DateTime(effReportedDatetoDate.Year, effReportedDatetoDate.Month, effReportedDatetoDate.Day, staffAtt.TimeCheckOut.Value.Hours, staffAtt.TimeCheckOut.Value.Minutes, staffAtt.TimeCheckOut.Value.Seconds);
                    }

                    staffAtt.Editing = true;
                    staffAtt.EmployeeLeaveList.Clear();

                    // The list starts with a new "Loss of Pay" entry, followed by the active leave
                    // types. Those entries are the same objects held in _orgRules.LeavesModel, so
                    // the IsSelect and PY values written below are set on them.
                    List<Models.StaffLeavesModel> filteredModel = new List<Models.StaffLeavesModel>{
                    new Models.StaffLeavesModel { NewLeaveMode = "Loss of Pay" }}
                        .Concat([.. Models.PelbevanPref._orgRules.LeavesModel.Where(x => x.ActiveLeave)]).ToList();
                    staffAtt.EmployeeLeaveList = new ObservableCollection<Models.StaffLeavesModel>(filteredModel);

                    // When no single leaves are stored, the IsSelect flags are not touched here.
                    if (staffAtt.SingleLeaveList.Count > 0)
                    {
                        // Mark IsSelect based on leave availability
                        foreach (var item in staffAtt.EmployeeLeaveList.ToList())
                        {
                            item.IsSelect = false;
                            // An option is selected when any stored single leave has the same mode
                            // name. If several stored leaves match, PY is taken from the last one.
                            staffAtt.SingleLeaveList.ToList().ForEach(single =>
                            {
                                if (single.NewLeaveMode == item.NewLeaveMode)
                                {
                                    item.IsSelect = true;
                                    item.PY = single.PY;
                                }
                            });
                        }
                    }

                    // Both strings use the same filter and order, so they line up by position. For
                    // example, two selected modes give "Loss of Pay, X" and their two BalLeave
                    // values.
                    staffAtt.SelectedLeaveModes = string.Join(", ", staffAtt.EmployeeLeaveList.ToList().Where(x => x.IsSelect).Select(x => x.NewLeaveMode));
                    staffAtt.BalanceLeaves = string.Join(", ", staffAtt.EmployeeLeaveList.Where(x => x.IsSelect).Select(x => x.BalLeave));
                    staffAtt.InputChange();
                    // This is overwritten with each row's idx, which equals the id that was
                    // queried.
                    _staffM.AttendenceId = staffAtt.idx;
                    _staffM.AddStaffList(staffAtt.StaffId);
                    _staffM.AddStaffAtt(staffAtt.ShallowCopy());
                }


                // Populate logs for all staff in bulk.
                if (!string.IsNullOrEmpty(_staffM.AttendenceId))
                {
                    var attId = PelbeVanDb.MEs(_staffM.AttendenceId);
                    // The ORDER BY makes each row receive its punches in time order.
                    string sqlLogs = $"SELECT `staff_id`, `punch_time`, `in_out`, `machine_id` FROM `attendance_logs` WHERE `attendance_id` = '{attId}' ORDER BY `punch_time`";
                    
                    await foreach (var logRow in PelbeVanDb.MySQLStreamAsync(sqlLogs, r => (
                        StaffId: r.GetString("staff_id").Trim(),
                        PunchTime: r.GetDateTime("punch_time"),
                        InOut: r.GetInt32("in_out"),
                        Mid: r.GetInt32("machine_id")
                    )))
                    {
                        // staff_id was trimmed so it compares equal to StaffId. Punches for staff
                        // without a row are dropped.
                        var item = _staffM.staffAttModels?.FirstOrDefault(x => x.StaffId == logRow.StaffId);
                         if (item != null) {
                             item.AddLogs(new Models.AttendanceLogs {
                                 time = logRow.PunchTime,
                                 inOut = logRow.InOut,
                                 mid = logRow.Mid
                             });
                         }
                    }
                }

                // Missing employees added with new list saftey
                if (_staffM.staffList.Where(x => x.Attend).Any(x => !_staffM.staffAttModels.Select(a => a.StaffId).Contains(x.id_staff_reg)))
                    await AddEmployeeList(_staffM, _staffM.staffList.Where(x => x.Attend && !_staffM.staffAttModels.Select(a => a.StaffId).Contains(x.id_staff_reg)).ToList());

                // A loaded existing record hides the save button. The fresh-only path shows it.
                _staffM.ShowSaveButton = false;
            }
            catch (Exception e)
            {
                // Only the message is reported. Rows added before the failure stay on _staffM.
                MessageBox2.GetService().Debug(e.Message);
            }
        }

        /// <summary>
        /// Appends one fresh row for each staff member given, and adds nothing when the list is
        /// null or empty. Staff are processed one at a time, but each person's two time lookups run
        /// together.
        /// </summary>
        public static async Task AddEmployeeList(Models.StaffAttList _staffM, List<Models.HrmModel.StaffDb> attendanceStaff)
        {
            try
            {
                if (attendanceStaff != null && attendanceStaff.Any())
                {
                    int totalRows = attendanceStaff.Count;
                    int processedRows = 0;

                    // EmployeeId falls back to zkId when employeeid is empty, and Datefrm starts
                    // as the list's DefaultDate at midnight.
                    foreach (var item in attendanceStaff)
                    {
                        // Employee Attendance
                        Models.StaffAttModel staffAtt = new Models.StaffAttModel
                        {
                            StaffId  = item.id_staff_reg,
                            StaffName = item.FullName,
                            zkId = item.HRMmore.zkId,
                            zkAllEnrollIds = [.. item.HRMmore.zkDeviceEnrolls.Values],
                            EmployeeId = string.IsNullOrEmpty(item.HRMmore.employeeid) ? item.HRMmore.zkId : item.HRMmore.employeeid,
                            Designation = item.Job ?? "",
                            ShiftId = item.HRMmore.DefaultShiftId,
                            IsCheckingTime =false,
                            Datefrm = _staffM.DefaultDate,
                        };


                        // The enroll list holds the device enroll values first, then zkId when it
                        // is non-empty.
                        if (!string.IsNullOrEmpty(staffAtt.zkId)) staffAtt.zkAllEnrollIds.Add(staffAtt.zkId);
                        // "ddd" gives the invariant culture's abbreviated day name, lower-cased
                        // here. For example, "mon" reads WorkingX.monF and WorkingX.monT.
                        string day = staffAtt.Datefrm.ToString("ddd", CultureInfo.InvariantCulture).ToLower();
                        string staff_id = PelbeVanDb.MEs(staffAtt.StaffId ?? "");
                        // "ddd" gives the invariant culture's abbreviated day name, lower-cased
                        // here, such as "mon" → WorkingX.monF and WorkingX.monT. A missing key
                        // yields 00:00:00.
                        string sql_Dt = $"SELECT COALESCE((`moredetails`->>'$.WorkingX.{day}F'),'00:00:00') FROM `staff_register` WHERE `idstaff_register`='{staff_id}';";
                        string sql_Tt = $"SELECT COALESCE((`moredetails`->>'$.WorkingX.{day}T'),'00:00:00') FROM `staff_register` WHERE `idstaff_register`='{staff_id}';";

                        // Both queries start before either is awaited.
                        var t1Task = PelbeVanDb.MySQLStringAsync(sql_Dt, ""); // PArallel processing, as it was slow
                        var t2Task = PelbeVanDb.MySQLStringAsync(sql_Tt, ""); // PArallel processing, as it was slow
                        await Task.WhenAll(t1Task, t2Task);
                        // A stored value that TimeSpan.Parse cannot read throws a FormatException.
                        // That ends the loop in the catch, and staff already processed stay added.
                        staffAtt.TimeCheckIn = TimeSpan.Parse(await t1Task);
                        staffAtt.TimeCheckOut = TimeSpan.Parse(await t2Task);

                        staffAtt.Datefrm = new DateTime(staffAtt.Datefrm.Year, staffAtt.Datefrm.Month, staffAtt.Datefrm.Day,
                            staffAtt.TimeCheckIn.Value.Hours, staffAtt.TimeCheckIn.Value.Minutes, staffAtt.TimeCheckIn.Value.Seconds);
                        DateTime effReportedDatetoDate = staffAtt.Datefrm.Date;
                        // Calculate TO date using same day in case of Overnight shift is selected, otherwise wierd hours calculation triggered.
                        if (staffAtt.TimeCheckOut < staffAtt.TimeCheckIn) effReportedDatetoDate = effReportedDatetoDate.AddDays(1);
                        // Check-in 22:00 and check-out 06:00 on date D give Dateto D+1 06:00.
                        // 09:00 and 18:00 stay on D. Two 00:00:00 defaults are equal, so Dateto
                        // equals Datefrm.
                        staffAtt.Dateto = new DateTime(effReportedDatetoDate.Year, effReportedDatetoDate.Month, effReportedDatetoDate.Day,
                            staffAtt.TimeCheckOut.Value.Hours, staffAtt.TimeCheckOut.Value.Minutes, staffAtt.TimeCheckOut.Value.Seconds);

                        staffAtt.DefaultLeaveChecking();
                        staffAtt.InputChange1();
                        // IsCheckingTime stays false while the times and leave defaults are set.
                        // It is switched on only after InputChange1 has run.
                        staffAtt.IsCheckingTime = true;
                        // The list receives a ShallowCopy, not staffAtt itself.
                        _staffM.AddStaffAtt(staffAtt.ShallowCopy());

                         processedRows++;
                    }
                }
            }
            catch (Exception e)
            {
                // As in LoadAttendenceEmployee, only the message is reported, and rows added
                // before the failure remain.
                MessageBox2.GetService().Debug(e.Message);
            }
        }
    }
}

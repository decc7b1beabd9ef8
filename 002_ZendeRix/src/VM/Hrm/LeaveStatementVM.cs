/*
 * Builds a leave statement for each employee over the current April-to-March financial year,
 * splitting each month's leave days into earned leave (EL) and loss of pay (LOP). LoadDataAsync
 * reloads the active employee list and fetches the year's attendance for all staff through a
 * report view model. It also reads saved, enabled payroll runs from the `moredetails` table. For
 * each employee it spreads the yearly paid-leave allowance evenly over twelve months against
 * counted leave days. It then overwrites the months that have a saved payroll with that run's
 * figures. The finished rows replace LeaveStatements in one assignment, and IsLoading blocks
 * overlapping loads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using MySqlConnector;
using Newtonsoft.Json;

namespace ZendeRix.VM.Hrm
{
    public class LeaveStatementVM : ObservableObject
    {
        private ObservableCollection<LeaveStatementModel> _leaveStatements = new ObservableCollection<LeaveStatementModel>();
        
        public ObservableCollection<LeaveStatementModel> LeaveStatements 
        { 
            get => _leaveStatements; 
            set => SetProperty(ref _leaveStatements, value); 
        }

        private bool _isLoading;
        public bool IsLoading 
        { 
            get => _isLoading; 
            set => SetProperty(ref _isLoading, value); 
        }

        public LeaveStatementVM()
        {
            // The load is started without being awaited, so construction returns before any rows
            // arrive.
            _ = LoadDataAsync();
        }

        public async Task LoadDataAsync()
        {
            // A second call made while a load is running returns at once instead of queueing.
            if (IsLoading) return;
            IsLoading = true;
            
            try
            {
                var hrmModel = PelbevanPref._hrmModel;
                // Returning here still runs the finally block, so IsLoading is cleared.
                if (hrmModel == null) return;

                await hrmModel.LoadEmployeeList();
                var activeStaffs = hrmModel.ActiveEmployeeList.Where(x => !string.IsNullOrEmpty(x.id_staff_reg)).ToList();

                // Fetch attendance for the current financial year (April to March)
                var searchModel = new AttendenceReportSearch();
                DateTime now = DateTime.Today;
                // Months before April belong to the year that began last April: in February the
                // start year is the previous calendar year, and from April on it is the current
                // one.
                int curYear = now.Month >= 4 ? now.Year : now.Year - 1;
                DateTime startDate = new DateTime(curYear, 4, 1);
                DateTime endDate = new DateTime(curYear + 1, 3, 31);
                searchModel.DateFrom = startDate;
                searchModel.DateTo = endDate;
                searchModel.StaffId = ""; // Fetch all staff attendance records

                var attReport = new StaffAttendenceReportVM();
                attReport.SearchAtt = searchModel;
                await PelbevanHRMHelper2.LoadAttendenceReport(attReport);
                
                var rawAtt = attReport.staffAttModels ?? new ObservableCollection<StaffAttModel>();

                // Wrapped in a StaffAttList so it can be assigned to the shared PelbevanPref list
                // for each employee below.
                var tempAttList = new StaffAttList { DefaultAttendence = new ObservableCollection<StaffAttModel>(rawAtt) };

                // Fetch saved payroll runs from database at Global level
                var savedPayrolls = new List<PayRollMoredetails>();
                string payrollQuery = "SELECT `MoreDetails` FROM `moredetails` WHERE `Table` = 'PayRoll' AND `mode` = 'PayRoll'";
                // Rows with empty text, JSON that fails to parse and runs flagged IsRunDisabled
                // are all skipped without notice.
                await foreach (string mDetailStr in PelbeVanDb.MySQLStreamAsync(payrollQuery, r => r.GetString("MoreDetails")))
                {
                    if (!string.IsNullOrEmpty(mDetailStr))
                    {
                        try
                        {
                            var payMod = JsonConvert.DeserializeObject<PayRollMoredetails>(mDetailStr, ZendeRixHelper.JsonSettings);
                            if (payMod != null && !payMod.IsRunDisabled)
                            {
                                savedPayrolls.Add(payMod);
                            }
                        }
                        catch { }
                    }
                }

                var newList = new ObservableCollection<LeaveStatementModel>();
                int slNo = 1;

                foreach (var staff in activeStaffs)
                {
                    var stmt = new LeaveStatementModel
                    {
                        SlNo = slNo++,
                        StaffName = staff.FirstName ?? "",
                        JoiningDate = staff.JoinDatex,
                        Designation = staff.Job ?? ""
                    };

                    var (monthlyCtcVal, annualCtcVal, isCtcExpDate) = HRMmoreDetails.ResolvePaidLeaveSettings(staff.moredetails);
                    // When the expiry flag is false, no paid leave is allowed. Otherwise a
                    // positive annual value is used; if it is not positive, the monthly value
                    // times twelve is used instead (annual 0 and monthly 1.5 give 18).
                    stmt.TotalPaidLeaveAllowed = isCtcExpDate ? (annualCtcVal > 0 ? annualCtcVal : (monthlyCtcVal * 12.0)) : 0.0;

                    // The shared attendance list and this employee's period are set before
                    // LeaveCalc runs. This method reads nothing back from that call directly.
                    PelbevanPref._staffAttendenceList = tempAttList;
                    staff.StartDate = startDate;
                    staff.EndDate = endDate;
                    staff.LeaveCalc();

                    // Attendance may be keyed by either staff id, so both are matched.
                    var staffAtts = tempAttList.DefaultAttendence.Where(x => x.StaffId == staff.id_staff_reg || x.StaffId == staff.id).ToList();
                    
                    // Distribute EL on a LINEAR monthly basis (1/12th) allocated to the chronological month in which the leave occurred
                    double monthlyEl = stmt.TotalPaidLeaveAllowed / 12.0;
                    var monthlyLeaves = new Dictionary<int, double>();
                    foreach (var att in staffAtts)
                    {
                        int monthNum = att.Datefrm.Month;
                        // Any non-empty status outside the listed ones counts as one leave day in
                        // the month of Datefrm; Half Day therefore adds nothing.
                        if (att.Status != "Present" && att.Status != "Half Day" && att.Status != "Holiday" && att.Status != "Weekend" && att.Status != "Off Day" && att.Status != "WorkFromHome" && !string.IsNullOrEmpty(att.Status))
                        {
                            if (!monthlyLeaves.ContainsKey(monthNum)) monthlyLeaves[monthNum] = 0;
                            monthlyLeaves[monthNum] += 1;
                        }
                    }

                    foreach (var kvp in monthlyLeaves)
                    {
                        int monthNum = kvp.Key;
                        double totalLeavesInMonth = kvp.Value;

                        // Example: 18 days a year gives 1.5 a month. A month with 4 leave days
                        // becomes 1.5 EL and 2.5 LOP, while a month with 1 day is all EL. With no
                        // allowance, every leave day becomes LOP.
                        if (totalLeavesInMonth <= monthlyEl)
                        {
                            AddEl(stmt, monthNum, totalLeavesInMonth);
                        }
                        else
                        {
                            AddEl(stmt, monthNum, monthlyEl);
                            AddLop(stmt, monthNum, totalLeavesInMonth - monthlyEl);
                        }
                    }

                    // Override with data from generated Salary Sheets (Saved Pay Runs) to ensure exact match with generated salary slip
                    foreach (var savedPayroll in savedPayrolls)
                    {
                        // Only runs that start inside this financial year are applied.
                        if (savedPayroll.StartDate < startDate || savedPayroll.StartDate > endDate)
                        {
                            continue;
                        }

                        if (savedPayroll.payrollSlaryStaff != null)
                        {
                            var staffSalary = savedPayroll.payrollSlaryStaff.FirstOrDefault(s => 
                                string.Equals(s.StaffId, staff.id, StringComparison.OrdinalIgnoreCase) || 
                                string.Equals(s.StaffId, staff.id_staff_reg, StringComparison.OrdinalIgnoreCase));
                                
                            if (staffSalary != null)
                            {
                                // Find the month this payroll belongs to
                                int monthNum = savedPayroll.StartDate.Month;
                                
                                // When PaidLeave is not positive, EL falls back to leave days
                                // minus LOP, floored at zero: 3 leave days with 1 LOP gives 2.
                                double savedEl = staffSalary.PaidLeave > 0 ? staffSalary.PaidLeave : Math.Max(0, staffSalary.LeaveDays - staffSalary.LOP);
                                double savedLop = staffSalary.LOP;

                                // The values are set rather than added, so the run's figures
                                // replace the estimate for that month. If two runs start in the
                                // same month, the one read later wins.
                                SetEl(stmt, monthNum, savedEl);
                                SetLop(stmt, monthNum, savedLop);
                            }
                        }
                    }

                    // Totals are computed after both passes so they include any payroll overrides.
                    stmt.UpdateTotals();
                    newList.Add(stmt);
                }

                // A new collection is assigned rather than refilling the old one, so a single
                // property change is raised for the whole list.
                LeaveStatements = newList;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Overwrites the EL field for a calendar month numbered 1 for January through 12 for
        /// December; any other number is ignored.
        /// </summary>
        private void SetEl(LeaveStatementModel stmt, int month, double amount)
        {
            switch (month)
            {
                case 4: stmt.AprEl = amount; break;
                case 5: stmt.MayEl = amount; break;
                case 6: stmt.JunEl = amount; break;
                case 7: stmt.JulEl = amount; break;
                case 8: stmt.AugEl = amount; break;
                case 9: stmt.SepEl = amount; break;
                case 10: stmt.OctEl = amount; break;
                case 11: stmt.NovEl = amount; break;
                case 12: stmt.DecEl = amount; break;
                case 1: stmt.JanEl = amount; break;
                case 2: stmt.FebEl = amount; break;
                case 3: stmt.MarEl = amount; break;
            }
        }

        /// <summary>
        /// Uses the same month mapping as SetEl but overwrites the LOP field.
        /// </summary>
        private void SetLop(LeaveStatementModel stmt, int month, double amount)
        {
            switch (month)
            {
                case 4: stmt.AprLop = amount; break;
                case 5: stmt.MayLop = amount; break;
                case 6: stmt.JunLop = amount; break;
                case 7: stmt.JulLop = amount; break;
                case 8: stmt.AugLop = amount; break;
                case 9: stmt.SepLop = amount; break;
                case 10: stmt.OctLop = amount; break;
                case 11: stmt.NovLop = amount; break;
                case 12: stmt.DecLop = amount; break;
                case 1: stmt.JanLop = amount; break;
                case 2: stmt.FebLop = amount; break;
                case 3: stmt.MarLop = amount; break;
            }
        }

        /// <summary>
        /// Adds to the month's EL field, so repeated calls accumulate; months outside 1 to 12 are
        /// ignored.
        /// </summary>
        private void AddEl(LeaveStatementModel stmt, int month, double amount)
        {
            switch (month)
            {
                case 4: stmt.AprEl += amount; break;
                case 5: stmt.MayEl += amount; break;
                case 6: stmt.JunEl += amount; break;
                case 7: stmt.JulEl += amount; break;
                case 8: stmt.AugEl += amount; break;
                case 9: stmt.SepEl += amount; break;
                case 10: stmt.OctEl += amount; break;
                case 11: stmt.NovEl += amount; break;
                case 12: stmt.DecEl += amount; break;
                case 1: stmt.JanEl += amount; break;
                case 2: stmt.FebEl += amount; break;
                case 3: stmt.MarEl += amount; break;
            }
        }

        /// <summary>
        /// Accumulating counterpart of SetLop, used by the even monthly split.
        /// </summary>
        private void AddLop(LeaveStatementModel stmt, int month, double amount)
        {
            switch (month)
            {
                case 4: stmt.AprLop += amount; break;
                case 5: stmt.MayLop += amount; break;
                case 6: stmt.JunLop += amount; break;
                case 7: stmt.JulLop += amount; break;
                case 8: stmt.AugLop += amount; break;
                case 9: stmt.SepLop += amount; break;
                case 10: stmt.OctLop += amount; break;
                case 11: stmt.NovLop += amount; break;
                case 12: stmt.DecLop += amount; break;
                case 1: stmt.JanLop += amount; break;
                case 2: stmt.FebLop += amount; break;
                case 3: stmt.MarLop += amount; break;
            }
        }
    }
}

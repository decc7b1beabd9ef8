/*
 * Shows one staff member's profile. LoadAsync, started from the constructor, reads the staff
 * record by id, takes the basic salary and the sum of active allowances, copies the uploaded
 * documents, and then calls LoadAttendance. LoadAttendance queries the attendance rows of the
 * chosen period by the record's id and counts the present days; the search command reruns it after
 * the dates change. The disable and enable commands write the status by the register id and reload
 * the shared employee list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Hrm
{
    /// <summary>
    /// The staff profile window (001 HRM/StaffProfile, PelbevanHRMHelper.OpenStaffProfile from the
    /// staff list's view button): the staff member (`staff_register` by id), the basic salary and
    /// active allowances, the uploaded documents, the attendance of a period, and disabling or
    /// enabling the staff member.
    /// </summary>
    public partial class StaffProfileVM : ObservableObject
    {
        /// <summary>
        /// Never null: a null id passed in becomes an empty string.
        /// </summary>
        private readonly string _staffId;

        [ObservableProperty] public partial HrmModel.StaffDb Staff { get; set; } = new();
        [ObservableProperty] public partial double BasicSalary { get; set; }
        [ObservableProperty] public partial double Allowance { get; set; }
        /// <summary>
        /// Defaults to the first day of the current month, with AttendanceTo at today.
        /// </summary>
        [ObservableProperty] public partial DateTime AttendanceFrom { get; set; } = DateTime.Today.AddDays(1 - DateTime.Today.Day);
        [ObservableProperty] public partial DateTime AttendanceTo { get; set; } = DateTime.Today;
        [ObservableProperty] public partial int PresentDays { get; set; }

        public ObservableCollection<UploadDocument> Docs { get; } = new();
        public ObservableCollection<StaffAttModel> Attendance { get; } = new();

        public StaffProfileVM(string staffId)
        {
            _staffId = staffId ?? "";
            _ = LoadAsync();
        }

        public async Task LoadAsync()
        {
            Staff = await PelbevanHRMHelper2.StaffLoad(_staffId);
            BasicSalary = Staff.salary_staff;
            // Only allowances marked active are summed; with no HRMmore or no allowance list the
            // total is 0.
            Allowance = Staff.HRMmore?.StaffAllowance?.Where(x => x.IsActive).Sum(x => x.Amount) ?? 0;
            Docs.Clear();
            // Docs is cleared and refilled on each load rather than appended to.
            foreach (var doc in Staff.HRMmore?.docs ?? new ObservableCollection<UploadDocument>())
                Docs.Add(doc);
            await LoadAttendance();
        }

        public IAsyncCommand AttendanceSearchBtn => new RelayCommandAsync(_ => LoadAttendance(), null);

        /// <summary>The staff member's attendance rows (`staff_attendance`) between the two dates.</summary>
        public async Task LoadAttendance()
        {
            // Nothing is queried until a staff record with an id has been loaded, so a search
            // before LoadAsync has set Staff does nothing.
            if (string.IsNullOrEmpty(Staff.id)) return;
            // The attendance date is att_date, or date_attendance where att_date is null; the
            // range is inclusive and the rows come in date order.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `idx`, `moredetails` FROM `staff_attendance` WHERE `staff_id` = @id " +
                "AND COALESCE(`att_date`, `date_attendance`) BETWEEN @f AND @t ORDER BY COALESCE(`att_date`, `date_attendance`);",
                r =>
                {
                    // When the JSON does not give a model, a blank one is used, still carrying the
                    // row's idx.
                    var att = ZendeRixHelper.TryDeserialize<StaffAttModel>(r.SafeStr("moredetails")) ?? new StaffAttModel();
                    att.idx = r.SafeStr("idx");
                    return att;
                }, "",
                new Dictionary<string, object?> { ["@id"] = Staff.id, ["@f"] = AttendanceFrom.Date, ["@t"] = AttendanceTo.Date });
            Attendance.Clear();
            foreach (var att in rows)
            {
                att.InputChange();
                Attendance.Add(att);
            }
            // A row counts as a present day whenever its Absent value is 0.
            PresentDays = Attendance.Count(x => x.Absent == 0);
        }

        public IAsyncCommand DisableBtn => new RelayCommandAsync(_ => SetStatus("Disabled"), null);
        public IAsyncCommand EnableBtn => new RelayCommandAsync(_ => SetStatus("Active"), null);

        private async Task SetStatus(string status)
        {
            // The status is keyed by the register id (idstaff_register), not the id used for
            // attendance; without a register id nothing is written.
            if (string.IsNullOrEmpty(Staff.id_staff_reg)) return;
            if (await PelbeVanDb.MySQLWorkAsync("UPDATE `staff_register` SET `status` = @s WHERE `idstaff_register` = @id;",
                    new Dictionary<string, object?> { ["@s"] = status, ["@id"] = Staff.id_staff_reg }, status == "Active" ? "Enabled" : "Disabled"))
            {
                // The local status is changed and the shared employee list reloaded only after the
                // update succeeds, so other screens reading that list see the new status.
                Staff.Status = status;
                await PelbevanPref._hrmModel.LoadEmployeeList();
            }
        }
    }
}

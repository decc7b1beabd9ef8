using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// An attendance sheet: the staff chosen for it (staffList), one StaffAttModel per staff
    /// (staffAttModels) and the sheet's id (AttendenceId, the `idx` all its `staff_attendance` rows
    /// share). PelbevanPref._staffAttendenceList holds the records read for reports and payroll
    /// (DefaultAttendence); a report lists each sheet as one of these (idx, StaffId, AttendenceList).
    /// </summary>
    public partial class StaffAttList : ObservableObject, IDisposable
    {
        /// <summary>The date the sheet is for.</summary>
        [ObservableProperty]
        public partial DateTime DefaultDate { get; set; } = DateTime.Today;

        /// <summary>The sheet's id; "" until it is saved or an existing one is loaded.</summary>
        [ObservableProperty]
        public partial string AttendenceId { get; set; } = "";

        /// <summary>Shown while the sheet has unsaved rows.</summary>
        [ObservableProperty]
        public partial bool ShowSaveButton { get; set; }

        /// <summary>The staff offered for the sheet (Attend = ticked).</summary>
        [ObservableProperty]
        public partial ObservableCollection<HrmModel.StaffDb> staffList { get; set; } = new();

        /// <summary>The sheet's rows, one per staff member.</summary>
        [ObservableProperty]
        public partial ObservableCollection<StaffAttModel> staffAttModels { get; set; } = new();

        /// <summary>The attendance records read for a period (reports, leave and payroll).</summary>
        [ObservableProperty]
        public partial ObservableCollection<StaffAttModel> DefaultAttendence { get; set; } = new();

        /// <summary>The single record being entered by hand.</summary>
        [ObservableProperty]
        public partial StaffAttModel StaffSingle { get; set; } = new();

        // A sheet as a report row: its id, the staff filtered on and its records.
        [ObservableProperty]
        public partial string idx { get; set; } = "";

        [ObservableProperty]
        public partial string StaffId { get; set; } = "";

        [ObservableProperty]
        public partial ObservableCollection<StaffAttModel> AttendenceList { get; set; } = new();

        [ObservableProperty]
        [property: JsonIgnore]
        public partial bool IsExpanded { get; set; }

        public void AddStaffAtt(StaffAttModel att)
        {
            if (att == null) return;
            staffAttModels.Add(att);
        }

        public void AddDefaultStaffAtt(StaffAttModel att)
        {
            if (att == null) return;
            DefaultAttendence.Add(att);
        }

        /// <summary>Ticks the staff member with this id (id_staff_reg) on the sheet, adding them from the staff list when missing.</summary>
        public void AddStaffList(string staffId)
        {
            if (string.IsNullOrEmpty(staffId)) return;
            var staff = staffList.FirstOrDefault(x => x.id_staff_reg == staffId);
            if (staff == null)
            {
                staff = PelbevanPref._hrmModel?.EmployeeList?.FirstOrDefault(x => x.id_staff_reg == staffId);
                if (staff == null) return;
                staff = staff.ShallowCopy();
                staffList.Add(staff);
            }
            staff.Attend = true;
        }

        /// <summary>Offers every active staff member with a staff id for the sheet (nobody ticked yet).</summary>
        public async Task LoadStaffList()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            staffList = new ObservableCollection<HrmModel.StaffDb>(
                PelbevanPref._hrmModel.ActiveEmployeeList
                    .Where(x => !string.IsNullOrEmpty(x.id_staff_reg))
                    .Select(x => { var s = x.ShallowCopy(); s.Attend = false; return s; }));
        }

        /// <summary>
        /// Writes the sheet: its rows replace those stored under its id (a new id from the
        /// attendance series when it has none). False when there is nothing to save or the write fails.
        /// </summary>
        public async Task<bool> SaveAttendence()
        {
            var rows = staffAttModels.Where(x => x != null && !string.IsNullOrEmpty(x.StaffId)).ToList();
            if (rows.Count == 0) return false;

            if (string.IsNullOrEmpty(AttendenceId))
                AttendenceId = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.attendance, true) ?? "";
            if (string.IsNullOrEmpty(AttendenceId)) return false;

            var sql = new StringBuilder("DELETE FROM `staff_attendance` WHERE `idx` = @idx; ");
            var p = new Dictionary<string, object> { ["@idx"] = AttendenceId };
            for (int i = 0; i < rows.Count; i++)
            {
                var att = rows[i];
                att.idx = AttendenceId;
                sql.Append($"INSERT INTO `staff_attendance` (`idx`, `att_date`, `staff_id`, `shift_id`, `moredetails`) VALUES (@idx, @d{i}, @s{i}, @sh{i}, @m{i}); ");
                p[$"@d{i}"] = att.Datefrm.Date;
                p[$"@s{i}"] = att.StaffId;
                p[$"@sh{i}"] = att.ShiftId;
                // Datefrm is stored as its day (yyyy-MM-dd), so a report's period ending on that day
                // takes it in; the times are kept in TimeCheckIn/TimeCheckOut.
                var json = Newtonsoft.Json.Linq.JObject.FromObject(att, JsonSerializer.Create(ZendeRixHelper.JsonSettings));
                json["Datefrm"] = att.Datefrm.ToString("yyyy-MM-dd");
                p[$"@m{i}"] = json.ToString(Formatting.None);
            }

            bool ok = await PelbeVanDb.MySQLWorkAsync(sql.ToString(), p, "Attendance saved");
            if (ok) ShowSaveButton = false;
            return ok;
        }

        public StaffAttList ShallowCopy() => (StaffAttList)MemberwiseClone();

        /// <summary>Empties the sheet's rows and id (the date and the staff offered stay).</summary>
        public void Dispose()
        {
            staffAttModels.Clear();
            AttendenceId = "";
            ShowSaveButton = false;
        }
    }
}

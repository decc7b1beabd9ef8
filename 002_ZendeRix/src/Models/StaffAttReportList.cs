using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The attendance report: the search (SearchAtt) and the attendance rows it found
    /// (staffAttModels), filled by PelbevanHRMHelper2.LoadAttendenceReport.
    /// </summary>
    public partial class StaffAttReportList : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial AttendenceReportSearch SearchAtt { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<StaffAttModel> staffAttModels { get; set; } = new();

        public void AddStaffAtt(StaffAttModel att) => staffAttModels.Add(att);

        /// <summary>Deletes the attendance sheet (every `staff_attendance` row with its idx).</summary>
        public async Task DeleteAttendence(StaffAttList sheet)
        {
            if (sheet == null || string.IsNullOrEmpty(sheet.idx)) return;
            await PelbeVanDb.MySQLWorkAsync("DELETE FROM `staff_attendance` WHERE `idx` = @idx;",
                new Dictionary<string, object?> { ["@idx"] = sheet.idx }, "Attendance Deleted");
        }

        public void Dispose() => staffAttModels.Clear();
    }
}

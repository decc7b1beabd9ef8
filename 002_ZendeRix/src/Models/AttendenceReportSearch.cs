using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>The attendance report's search: the period and one employee ("" or "All" = everyone).</summary>
    public partial class AttendenceReportSearch : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        [ObservableProperty] public partial string StaffId { get; set; } = "";
        /// <summary>The employees offered in the employee picker.</summary>
        [ObservableProperty] public partial ObservableCollection<HrmModel.StaffDb> EmployeeList { get; set; } = new();

        /// <summary>Loads the active employees for the picker.</summary>
        public async Task StaffListLoad()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            EmployeeList = new ObservableCollection<HrmModel.StaffDb>(
                PelbevanPref._hrmModel.ActiveEmployeeList.Where(x => !string.IsNullOrEmpty(x.id_staff_reg)));
        }
    }
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;

namespace ZendeRix.VM.Hrm
{
    /// <summary>The staff register report: every employee (active and disabled) as staffMainListMain.</summary>
    public partial class StaffRegisterReportVM : ObservableObject
    {
        [ObservableProperty] public partial ObservableCollection<StaffDb> staffMainList { get; set; } = new();

        /// <summary>The employees shown, ordered by first name.</summary>
        public IEnumerable<StaffDb> staffMainListMain => staffMainList.OrderBy(x => x.FirstName);

        partial void OnstaffMainListChanged(ObservableCollection<StaffDb> value) => OnPropertyChanged(nameof(staffMainListMain));

        /// <summary>Reloads the employee list from the database and shows it.</summary>
        public async void LoadStaffRegister()
        {
            try
            {
                await PelbevanPref._hrmModel.LoadEmployeeList();
                staffMainList = new ObservableCollection<StaffDb>(PelbevanPref._hrmModel.EmployeeList);
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message, "Staff register");
            }
        }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One leave kind (OrgRules.LeavesModel: "Paid Leave", "Sick Leave" ...; "Loss of Pay" is
    /// offered beside them): whether the organisation uses it, how many days a month (PM) and a
    /// year (PY) it allows, and on an attendance record or staff member whether it is taken
    /// (IsSelect), from when (LeaveEf) and how many days are left (BalLeave).
    /// </summary>
    public partial class StaffLeavesModel : ObservableObject
    {
        [ObservableProperty] public partial string NewLeaveMode { get; set; } = "";
        [ObservableProperty] public partial bool ActiveLeave { get; set; }
        [ObservableProperty] public partial double PM { get; set; }
        [ObservableProperty] public partial double PY { get; set; }
        [ObservableProperty] public partial bool IsSelect { get; set; }
        [ObservableProperty] public partial double BalLeave { get; set; }
        [ObservableProperty] public partial DateTime? LeaveEf { get; set; }

        public StaffLeavesModel ShallowCopy() => (StaffLeavesModel)MemberwiseClone();

        public override string ToString() => NewLeaveMode;
    }
}

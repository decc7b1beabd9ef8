using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// One staff member's attendance on one day (the `staff_attendance`.`moredetails` JSON; idx is
    /// the sheet's id all rows of a day share): the status, check-in/out (times and the dates they
    /// fall on, an overnight shift ending the next day), the leave taken, the device punches and the
    /// late/overtime figures worked out from the shift. Absent: 1 absent, 0.5 half day, 0 present.
    /// </summary>
    public partial class StaffAttModel : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial string idx { get; set; } = "";
        [ObservableProperty] public partial string StaffId { get; set; } = "";
        [ObservableProperty] public partial string StaffName { get; set; } = "";
        [ObservableProperty] public partial string EmployeeId { get; set; } = "";
        [ObservableProperty] public partial string Designation { get; set; } = "";
        [ObservableProperty] public partial string zkId { get; set; } = "";
        /// <summary>The member's department, joining date (yyyy-MM-dd), phone, e-mail and gender as on the record's day.</summary>
        [ObservableProperty] public partial string Department2 { get; set; } = "";
        [ObservableProperty] public partial string JoinDate { get; set; } = "";
        [ObservableProperty] public partial string Mobile { get; set; } = "";
        [ObservableProperty] public partial string Email { get; set; } = "";
        [ObservableProperty] public partial string Gender { get; set; } = "";
        /// <summary>Every id the member punches with on the devices (enroll ids and zkId).</summary>
        [JsonIgnore] public List<string> zkAllEnrollIds { get; set; } = new();
        [ObservableProperty] public partial int ShiftId { get; set; }

        [ObservableProperty] public partial DateTime Datefrm { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime Dateto { get; set; } = DateTime.Today;
        [ObservableProperty] public partial TimeSpan? TimeCheckIn { get; set; }
        [ObservableProperty] public partial TimeSpan? TimeCheckOut { get; set; }
        /// <summary>Check-in and check-out as shown ("hh:mm tt"; "" when absent).</summary>
        [ObservableProperty] public partial string Checkin { get; set; } = "";
        [ObservableProperty] public partial string Checkout { get; set; } = "";

        /// <summary>Present, Half Day, WorkFromHome, Absent, Off Day, Public Holiday, Manual Entry ...</summary>
        [ObservableProperty] public partial string Status { get; set; } = "";
        [ObservableProperty] public partial double Absent { get; set; }
        /// <summary>Where the record came from (Manual, Biometric).</summary>
        [ObservableProperty] public partial string Source { get; set; } = "";

        [ObservableProperty] public partial int LateMinutes { get; set; }
        [ObservableProperty] public partial int OvertimeMinutes { get; set; }
        /// <summary>A half day taken in the afternoon (came late) or in the morning (left early).</summary>
        [ObservableProperty] public partial bool Afternoon { get; set; }
        [ObservableProperty] public partial bool BeforeMorning { get; set; }

        /// <summary>The record is being edited (it exists) rather than added.</summary>
        [JsonIgnore] public bool Editing { get; set; }
        [JsonIgnore][ObservableProperty] public partial bool IsEditable { get; set; } = true;
        /// <summary>Once set, a change of check-in/out time moves Datefrm/Dateto with it.</summary>
        [JsonIgnore] public bool IsCheckingTime { get; set; }

        /// <summary>The leave kinds offered on the record ("Loss of Pay" and the active ones), IsSelect = taken.</summary>
        [JsonIgnore][ObservableProperty] public partial ObservableCollection<StaffLeavesModel> EmployeeLeaveList { get; set; } = new();
        /// <summary>The leave taken on the record (stored).</summary>
        [ObservableProperty] public partial ObservableCollection<StaffLeavesModel> SingleLeaveList { get; set; } = new();
        [ObservableProperty] public partial string SelectedLeaveModes { get; set; } = "";
        [ObservableProperty] public partial string BalanceLeaves { get; set; } = "";
        /// <summary>The member's leave entitlements.</summary>
        public List<StaffLeavesModel> staffLeaves { get; set; }

        /// <summary>The device punches of the day, in time order.</summary>
        [ObservableProperty] public partial ObservableCollection<AttendanceLogs> logs { get; set; } = new();
        /// <summary>Ticked in a report list.</summary>
        [JsonIgnore][ObservableProperty] public partial bool IsSelect { get; set; }
        [JsonIgnore][ObservableProperty] public partial bool viewLogs { get; set; }
        [JsonIgnore][ObservableProperty] public partial bool IsExpanded { get; set; }

        /// <summary>Time worked: check-in to check-out (none until both are set).</summary>
        [JsonIgnore]
        public TimeSpan TimeDiff => TimeCheckIn.HasValue && TimeCheckOut.HasValue && Dateto > Datefrm ? Dateto - Datefrm : TimeSpan.Zero;
        public double WorkHours => Math.Round(TimeDiff.TotalHours, 2);
        public double OvertimeHours => Math.Round(OvertimeMinutes / 60.0, 2);

        partial void OnTimeCheckInChanged(TimeSpan? value) { if (IsCheckingTime) ApplyTimes(); }
        partial void OnTimeCheckOutChanged(TimeSpan? value) { if (IsCheckingTime) ApplyTimes(); }
        partial void OnStatusChanged(string value) { if (IsCheckingTime) InputChange1(); }

        /// <summary>
        /// Puts the check-in/out times on the record's day: Datefrm at check-in, Dateto at
        /// check-out, the next day when check-out is before check-in (overnight).
        /// </summary>
        private void ApplyTimes()
        {
            var day = Datefrm.Date;
            if (TimeCheckIn.HasValue) Datefrm = day + TimeCheckIn.Value;
            if (TimeCheckOut.HasValue)
            {
                var toDay = TimeCheckIn.HasValue && TimeCheckOut.Value < TimeCheckIn.Value ? day.AddDays(1) : day;
                Dateto = toDay + TimeCheckOut.Value;
            }
            InputChange1();
        }

        /// <summary>Adds a punch unless one at the same time is there, keeping time order.</summary>
        public void AddLogs(AttendanceLogs log)
        {
            if (log == null || logs.Any(x => x.time == log.time)) return;
            int i = 0;
            while (i < logs.Count && logs[i].time <= log.time) i++;
            logs.Insert(i, log);
        }

        /// <summary>Announces the figures worked out from the times and leave.</summary>
        public void InputChange()
        {
            OnPropertyChanged(nameof(TimeDiff));
            OnPropertyChanged(nameof(WorkHours));
            OnPropertyChanged(nameof(OvertimeHours));
            OnPropertyChanged(nameof(SelectedLeaveModes));
            OnPropertyChanged(nameof(BalanceLeaves));
        }

        /// <summary>
        /// Sets the shown check-in/out and Absent from the status and times: an absent day shows no
        /// times and counts 1, a half day 0.5, any other day 0.
        /// </summary>
        public void InputChange1()
        {
            var s = (Status ?? "").Trim().ToLowerInvariant();
            Absent = s == "absent" ? 1 : s == "half day" ? 0.5 : 0;
            if (s == "absent")
            {
                Checkin = "";
                Checkout = "";
            }
            else
            {
                Checkin = TimeCheckIn.HasValue ? DateTime.Today.Add(TimeCheckIn.Value).ToString("hh:mm tt") : "";
                Checkout = TimeCheckOut.HasValue ? DateTime.Today.Add(TimeCheckOut.Value).ToString("hh:mm tt") : "";
            }
            InputChange();
        }

        /// <summary>
        /// Offers "Loss of Pay" and the organisation's active leave kinds, ticking those the record
        /// already holds (SingleLeaveList).
        /// </summary>
        public void DefaultLeaveChecking()
        {
            var list = new List<StaffLeavesModel> { new StaffLeavesModel { NewLeaveMode = "Loss of Pay" } };
            list.AddRange((PelbevanPref._orgRules?.LeavesModel ?? new ObservableCollection<StaffLeavesModel>())
                .Where(x => x.ActiveLeave).Select(x => x.ShallowCopy()));
            foreach (var item in list)
            {
                var taken = SingleLeaveList.LastOrDefault(x => x.NewLeaveMode == item.NewLeaveMode);
                item.IsSelect = taken != null;
                if (taken != null) item.PY = taken.PY;
            }
            EmployeeLeaveList = new ObservableCollection<StaffLeavesModel>(list);
            RefreshLeaveText();
        }

        /// <summary>After a leave kind is ticked or unticked: the record's leave becomes the ticked kinds.</summary>
        public void CheckLeaveMode(StaffLeavesModel leave)
        {
            SingleLeaveList = new ObservableCollection<StaffLeavesModel>(EmployeeLeaveList.Where(x => x.IsSelect).Select(x => x.ShallowCopy()));
            RefreshLeaveText();
            InputChange();
        }

        private void RefreshLeaveText()
        {
            SelectedLeaveModes = string.Join(", ", EmployeeLeaveList.Where(x => x.IsSelect).Select(x => x.NewLeaveMode));
            BalanceLeaves = string.Join(", ", EmployeeLeaveList.Where(x => x.IsSelect).Select(x => x.BalLeave));
        }

        public StaffAttModel ShallowCopy() => (StaffAttModel)MemberwiseClone();

        /// <summary>Empties the record for the next entry (the day stays).</summary>
        public void Dispose()
        {
            IsCheckingTime = false;
            idx = "";
            StaffId = "";
            StaffName = "";
            EmployeeId = "";
            Designation = "";
            zkId = "";
            Department2 = "";
            JoinDate = "";
            Mobile = "";
            Email = "";
            Gender = "";
            zkAllEnrollIds = new();
            ShiftId = 0;
            TimeCheckIn = null;
            TimeCheckOut = null;
            Checkin = "";
            Checkout = "";
            Status = "";
            Absent = 0;
            Source = "";
            LateMinutes = 0;
            OvertimeMinutes = 0;
            Afternoon = false;
            BeforeMorning = false;
            Editing = false;
            IsEditable = true;
            EmployeeLeaveList = new();
            SingleLeaveList = new();
            SelectedLeaveModes = "";
            BalanceLeaves = "";
            staffLeaves = null;
            logs = new();
            IsSelect = false;
            viewLogs = false;
            IsExpanded = false;
        }
    }
}

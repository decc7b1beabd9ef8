/*
 * Data shapes for biometric device logs, enrolled users, machine records and device time. It also
 * holds a per-staff attendance summary that turns its totals into an earned wage. AttendanceLogs
 * turns the numeric inOut code into a colour and direction text for display. CalculateEarnedWage
 * chooses a formula from the wage type in a WageConfigModel.
 */
using System;

namespace ZendeRix.Models
{
     public class AttendanceLogs
    {
        public int mid { get; set; }
        public DateTime time { get; set; }
        public int inOut { get; set; }
        /// <summary>
        /// An inOut of 0 is an entry shown in green. Any other value, not only 1, reads as OUT in
        /// red.
        /// </summary>
        public string color => inOut == 0 ? "Green" : "Red";
        public string Direction => inOut == 0 ? "IN" : "OUT";
        /// <summary>
        /// Uses a 12-hour clock with an AM/PM designator, so 14:05:09 shows as 02:05:09 PM.
        /// </summary>
        public string TimeDisplay => this.time.ToString("hh:mm:ss tt");
        public AttendanceLogs ShallowCopy()
        {
            return (AttendanceLogs)MemberwiseClone();
        }
    }
    public class UserIDInfo
    {
        public int MachineNumber { get; set; }
        public int EnrollNumber { get; set; }
        public int BackUpNumber { get; set; }
        public int Privelage { get; set; }
        public int Enabled { get; set; }
    }
    public class MachineInfo
    {
        public int MachineNumber { get; set; }
        public int IndRegID { get; set; }
        public string DateTimeRecord { get; set; }
        /// <summary>
        /// Parsed with the current culture on every read. A null or unreadable DateTimeRecord
        /// throws instead of giving a default.
        /// </summary>
        public DateTime DateTime { get { return DateTime.Parse(DateTimeRecord); } }
        public int dwInOutMode { get; set; }
        public string DeviceUniqueId { get; set; } = "";
    }
    public class DeviceTimeInfo
    {
        public string DeviceTime { get; set; }
    }

    public class AttendanceSummary
    {
        // Summary properties

        public string StaffId { get; set; } = "";
        public string StaffName { get; set; } = "";
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int TotalRecords { get; set; }
        public double TotalPresent { get; set; }
        public double TotalAbsent { get; set; }
        public double TotalHalfDays { get; set; }
        public double TotalWorkHours { get; set; }
        public double TotalOvertimeHours { get; set; }
        public int TotalLateMinutes { get; set; }
        /// <summary>
        /// Gives the wage for the summed period. A null config or an unmatched wage type returns
        /// monthlySalary, which is 0 unless passed.
        /// </summary>
        public double CalculateEarnedWage(WageConfigModel cfg, double monthlySalary = 0)
        {
            if (cfg == null) return monthlySalary;
            switch (cfg.WageType)
            {
                case "Hourly":
                    // Overtime is paid at Rate times OvertimeMultiplier. For example, 40 h at 10
                    // plus 5 h at 10 × 1.5 gives 400 + 75 = 475.
                    return (TotalWorkHours * cfg.Rate)
                         + (TotalOvertimeHours * cfg.Rate * cfg.OvertimeMultiplier);

                case "Daily":
                    return TotalPresent * cfg.Rate;

                case "Weekly":
                    // Five present days count as one week. For example, 12 present days at 1000 a
                    // week gives 12 / 5 × 1000 = 2400.
                    return TotalPresent / 5.0 * cfg.Rate;

                case "Bi-Weekly":
                    // Ten present days make one bi-weekly period.
                    return TotalPresent / 10.0 * cfg.Rate;

                case "Contract":
                    return cfg.Rate;                         // fixed amount

                case "Piece Rate":
                    // Piece-rate pay is not derived from attendance, so it yields 0 here.
                    return 0;

                default: // Monthly
                    return monthlySalary;
            }
        }
    }
}

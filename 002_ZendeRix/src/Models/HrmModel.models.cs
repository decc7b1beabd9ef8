using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class HrmModel
    {
        public partial class StaffDb
        {
            /// <summary>The staff member's sequence id as a payroll run stores it (SeqStaffId); "" when not known.</summary>
            [JsonIgnore] public string idx { get; set; } = "";

            /// <summary>Loss-of-pay days of the run (days to pay less days earned) and the days the salary is paid for.</summary>
            [JsonIgnore] public double LOP => Math.Max(0, NumDays - SalaryDays);
            [JsonIgnore] public double PresentDays => SalaryDays;

            /// <summary>Every date of StartDate..EndDate was already paid by an earlier run.</summary>
            [JsonIgnore]
            public bool IsProcessed
            {
                get
                {
                    if (ProcessedDates == null || ProcessedDates.Count == 0 || EndDate.Date < StartDate.Date) return false;
                    for (var d = StartDate.Date; d <= EndDate.Date; d = d.AddDays(1))
                        if (!ProcessedDates.Contains(d)) return false;
                    return true;
                }
            }

            /// <summary>Raised after the attendance records a payroll run reads were reloaded (the payroll screen recalculates).</summary>
            public static Action? PayrollAttendanceRecordsReloaded;
        }
    }
}

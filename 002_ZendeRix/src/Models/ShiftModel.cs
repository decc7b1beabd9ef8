using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// A work shift (`shift_master`): its hours, unpaid break, whether it runs past midnight, the
    /// week days it applies to and whether it is Active.
    /// </summary>
    public partial class ShiftModel : ObservableObject
    {
        [ObservableProperty] public partial int Id { get; set; }
        [ObservableProperty] public partial string Name { get; set; } = "";
        [ObservableProperty] public partial TimeSpan StartTime { get; set; }
        [ObservableProperty] public partial TimeSpan EndTime { get; set; } = new TimeSpan(18, 0, 0);
        [ObservableProperty] public partial int BreakMinutes { get; set; }
        [ObservableProperty] public partial bool IsOvernight { get; set; }
        /// <summary>Comma list of week days, e.g. "Mon,Tue,Wed,Thu,Fri".</summary>
        [ObservableProperty] public partial string WorkDays { get; set; } = "Mon,Tue,Wed,Thu,Fri";
        [ObservableProperty] public partial string Status { get; set; } = "Active";

        /// <summary>The paid minutes of the shift: its span (past midnight when overnight) less the break.</summary>
        public int WorkMinutes
        {
            get
            {
                var span = EndTime - StartTime;
                if (IsOvernight || span < TimeSpan.Zero) span += TimeSpan.FromDays(1);
                return Math.Max(0, (int)span.TotalMinutes - BreakMinutes);
            }
        }

        public override string ToString() => Name;
    }
}

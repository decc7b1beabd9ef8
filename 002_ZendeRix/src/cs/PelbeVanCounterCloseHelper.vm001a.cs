using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.cs
{
    public partial class PelbeVanCounterCloseHelper
    {
        public partial class DailyCloseVM
        {
            /// <summary>The `daily_closing` id of this counter's closing; the shift and day closings list it.</summary>
            public string counterIDs { get; set; } = "";
            /// <summary>The closing card shows its full summary (showMoreDetails) or the short one (UshowMoreDetails).</summary>
            [ObservableProperty] public partial bool showMoreDetails { get; set; }
            [ObservableProperty] public partial bool UshowMoreDetails { get; set; } = true;
        }
    }
}

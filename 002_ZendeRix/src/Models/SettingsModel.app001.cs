using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet
        {
            /// <summary>The shop's 4th and 5th address lines (under address2/address3 on the printed headers).</summary>
            [ObservableProperty] public partial string address4 { get; set; } = "";
            [ObservableProperty] public partial string address5 { get; set; } = "";
            /// <summary>The outlet (branch id) this PC logged in to last; the outlet picker marks it (0 when none).</summary>
            public int LastBranchId { get; set; }
        }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>A bill mode (Bill1, PosBill, Return ...) in a report's mode filter, ticked or not.</summary>
    public partial class BillModeModel : ObservableObject
    {
        [ObservableProperty] public partial string BillMode { get; set; } = "";
        [ObservableProperty] public partial bool IsSelect { get; set; }
        /// <summary>Whether the mode can be ticked (the user may use it).</summary>
        [ObservableProperty] public partial bool IsEnable { get; set; } = true;
    }
}

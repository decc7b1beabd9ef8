using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>A counter/day closing time (the close mark on the records) in a report's closing filter.</summary>
    public partial class ClosingTimeModel : ObservableObject
    {
        [ObservableProperty] public partial string ClosingTime { get; set; } = "";
        [ObservableProperty] public partial bool IsSelect { get; set; }
    }
}

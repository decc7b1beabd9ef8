using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// A staff member's wage basis from `staff_wage_config`: how the wage is worked out (Monthly,
    /// Hourly, Daily, Weekly, Bi-Weekly, Contract or Piece Rate), the rate, overtime rate and
    /// multiplier, and the dates it applies from and to (open-ended when EffectiveTo is null).
    /// </summary>
    public partial class WageConfigModel : ObservableObject
    {
        [ObservableProperty] public partial int Id { get; set; }
        [ObservableProperty] public partial string StaffId { get; set; } = "";
        [ObservableProperty] public partial string WageType { get; set; } = "Monthly";
        [ObservableProperty] public partial double Rate { get; set; }
        [ObservableProperty] public partial double OvertimeRate { get; set; }
        [ObservableProperty] public partial double OvertimeMultiplier { get; set; } = 1;
        [ObservableProperty] public partial DateTime EffectiveFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime? EffectiveTo { get; set; }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// Staff or agent commission rule (OrgRules.StaffCommision / AgentCommision): when active, a
    /// bill of at least MinSale earns one point per PointSlab of its total and PointCash times
    /// its total in cash.
    /// </summary>
    public partial class StaffCommisionModel : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial bool IsActive { get; set; }
        [ObservableProperty] public partial double PointSlab { get; set; } = 1;
        [ObservableProperty] public partial double PointCash { get; set; }
        [ObservableProperty] public partial double MinSale { get; set; }

        public StaffCommisionModel ShallowCopy() => (StaffCommisionModel)MemberwiseClone();

        public void Dispose()
        {
            IsActive = false;
            PointSlab = 1;
            PointCash = 0;
            MinSale = 0;
        }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Dashboard;

/// <summary>
/// View model of the dashboard's last-activities card, kept in
/// <see cref="DashboardStatic.LastActivitiesVMStatic"/>. No screen reads members of it yet.
/// </summary>
public partial class UCLastActivitiesVM : ObservableObject
{
}

/*
 * Branch connection states and the date periods a central dashboard can filter by.
 */
namespace ZendeRix.Models.CentralDashboard;

public enum BranchStatus
{
    Loading,
    Online,
    Offline,
    AuthFailed,
}

public enum DashboardPeriod
{
    Today,
    Yesterday,
    ThisWeek,
    LastWeek,
    ThisMonth,
    LastMonth,
    Last6Months,
    ThisYear,
    AllData
}

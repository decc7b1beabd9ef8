/*
 * Defines dashboard periods, Today through AllData, and branch connection states; the defaults are
 * Today and Loading, the zero-valued members.
 */
using ZendeRix.Models.CentralDashboard;

namespace ZendeRix.Models.CentralDashboard
{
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

    public enum BranchStatus
    {
        Loading,
        Online,
        Offline,
        AuthFailed
    }

}

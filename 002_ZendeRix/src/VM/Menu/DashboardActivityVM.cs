
/*
 * Declares recent activity kinds and date ranges, which default to Orders and Today.
 */
namespace ZendeRix.VM.Menu
{
    public enum RecentActivityKind
    {
        Orders,
        Paylater,
        Invoices
    }

    public enum DateRangeType
    {
        Today,
        ThisWeek,
        ThisMonth,
        ThisYear
    }
}

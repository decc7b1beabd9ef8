namespace ZendeRix.VM.Menu
{
    /// <summary>
    /// Today is 0, the default; unlike DatePreset, there is no Yesterday or custom range.
    /// </summary>
    public enum DateRangeType
    {
        Today,
        ThisWeek,
        ThisMonth,
        ThisYear,
    }

    /// <summary>Which collection the finance card is currently showing.</summary>
    public enum FinanceActivityKind { Cheques, Reminders }

    /// <summary>Which collection the recent-activity card is currently showing.</summary>
    public enum RecentActivityKind { Orders, Paylater, Invoices }
}

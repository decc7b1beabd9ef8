namespace ZendeRix.VM.Sales;

/// <summary>How a reprint occurrence runs.</summary>
public enum ReprintPrintMode
{
    /// <summary>Print every matching invoice found in the run's date range(bulk replay).</summary>
    Bulk,

    /// <summary>
    /// Single invoice picked by the guard at fire time, after it waits for the configured
    /// last-seen channel to report quiet — re-picked per occurrence, never stored per schedule.
    /// </summary>
    Selected
}

namespace ZendeRix.cs
{
    /// <summary>
    /// Fixed values shared by the library's screens.
    /// </summary>
    public static class ZendeRixConstants
    {
        // The quality-check states of a production (the aggregate of its packs' checks, see
        // ProductionGroupedMd.AggregateQualityCheckStatus; no check yet reads as "Not Verified").
        public const string QualityCheckStatusNotVerified = "Not Verified";
        public const string QualityCheckStatusPartiallyVerified = "Partially Approved";
        public const string QualityCheckStatusCompleted = "Approved";
    }
}

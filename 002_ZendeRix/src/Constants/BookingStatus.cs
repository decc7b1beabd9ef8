namespace ZendeRix.Constants
{
    /// <summary>Where a service booking stands (`service_booking`.`Status` holds the name).</summary>
    public enum BookingStatus
    {
        Pending,
        Confirmed,
        CheckedIn,
        Completed,
        Cancelled,
        NoShow
    }

    /// <summary>The booking statuses as stored, in their order.</summary>
    public static class BookingStatuses
    {
        public static IReadOnlyList<string> All { get; } = Enum.GetNames<BookingStatus>();
    }
}

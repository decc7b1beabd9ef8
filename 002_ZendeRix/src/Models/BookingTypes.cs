namespace ZendeRix.Models
{
    /// <summary>The booking type keys, in the order the settings list them.</summary>
    public static class BookingTypes
    {
        public const string Appointment = "Appointment";
        public const string Table = "Table";
        public const string Room = "Room";
        public const string JobCard = "JobCard";
        public const string Equipment = "Equipment";
        public const string Rental = "Rental";
        public const string Custom = "Custom";

        public static readonly IReadOnlyList<string> All = new[] { Appointment, Table, Room, JobCard, Equipment, Rental, Custom };

        /// <summary>Types booked by whole dates from a check-in time to a check-out time (rooms and rentals).</summary>
        public static bool IsStay(string typeKey) => typeKey == Room || typeKey == Rental;
    }
}

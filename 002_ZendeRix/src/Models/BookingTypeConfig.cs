/*
 * Holds one booking type's settings as plain properties with defaults: 30-minute slots in a 09:00
 * to 21:00 working day, booking up to 30 days ahead, check-in at 12:00 and check-out at 11:00.
 */
namespace ZendeRix.Models
{
    /// <summary>The settings of one booking type (BookingSystemSettings.TypeConfigs).</summary>
    public class BookingTypeConfig
    {
        public bool Enabled { get; set; }
        /// <summary>Comma-separated resources, each optionally "Name:minutes".</summary>
        public string ResourcesCsv { get; set; } = "";
        public int SlotDurationMin { get; set; } = 30;
        /// <summary>
        /// The times are kept as text in 24-hour "HH:mm" form.
        /// </summary>
        public string WorkStart { get; set; } = "09:00";
        public string WorkEnd { get; set; } = "21:00";
        public int DailyLimit { get; set; }
        public int PerSlotLimit { get; set; }
        public int AdvanceBookingDays { get; set; } = 30;
        public string CheckInTime { get; set; } = "12:00";
        public string CheckOutTime { get; set; } = "11:00";
    }
}

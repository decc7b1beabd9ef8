using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Services
{
    /// <summary>One day cell of the booking calendar's month grid, with its number of bookings.</summary>
    public partial class BookingCalendarDay : ObservableObject
    {
        public DateTime Date { get; set; }

        /// <summary>False for the leading and trailing days of the neighbouring months.</summary>
        public bool IsCurrentMonth { get; set; }

        /// <summary>Bookings on the day.</summary>
        public int Count { get; set; }

        [ObservableProperty] private bool _isSelected;
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// One booking (`service_booking`): an appointment, a room, a table or a rental, its token,
    /// customer, time and resource, and where it stands (Pending, Confirmed, CheckedIn, Completed,
    /// Cancelled, NoShow). A booking over several resources is stored as one row per resource;
    /// GroupIds holds those rows' ids.
    /// </summary>
    public partial class ServiceBookingModel : ObservableObject
    {
        [ObservableProperty] public partial int Id { get; set; }
        [ObservableProperty] public partial string BookingNo { get; set; } = "";
        [ObservableProperty] public partial int TokenNo { get; set; }
        [ObservableProperty] public partial string TokenPrefix { get; set; } = "";
        [ObservableProperty] public partial string BookingType { get; set; } = "";
        /// <summary>The booking type as the settings name it.</summary>
        [ObservableProperty] public partial string TypeDisplay { get; set; } = "";
        [ObservableProperty] public partial string CustomerName { get; set; } = "";
        [ObservableProperty] public partial string CustomerPhone { get; set; } = "";
        [ObservableProperty] public partial string CustomerId { get; set; } = "";
        [ObservableProperty] public partial string ItemUid { get; set; } = "";
        [ObservableProperty] public partial string ItemName { get; set; } = "";
        [ObservableProperty] public partial List<BookingItemLine> Items { get; set; } = new();
        [ObservableProperty] public partial string FloorId { get; set; } = "";
        /// <summary>Rental period unit and how many of them.</summary>
        [ObservableProperty] public partial string RentPer { get; set; } = "";
        [ObservableProperty] public partial int RentUnits { get; set; }
        [ObservableProperty] public partial double AdvanceAmount { get; set; }
        [ObservableProperty] public partial DateTime BookingDate { get; set; } = DateTime.Today;
        [ObservableProperty] public partial TimeSpan BookingTime { get; set; }
        [ObservableProperty] public partial DateTime EndDate { get; set; } = DateTime.Today;
        [ObservableProperty] public partial int DurationMin { get; set; }
        [ObservableProperty] public partial string Resource { get; set; } = "";
        [ObservableProperty] public partial string Status { get; set; } = "Pending";
        [ObservableProperty] public partial string Notes { get; set; } = "";
        [ObservableProperty] public partial DateTime CreatedAt { get; set; } = DateTime.Now;
        public List<int> GroupIds { get; set; } = new();

        /// <summary>When the booking starts: its date at its time.</summary>
        [JsonIgnore] public DateTime BookingAt => BookingDate.Date + BookingTime;

        /// <summary>The token as shown: prefix and number.</summary>
        [JsonIgnore] public string TokenText => TokenPrefix + TokenNo;

        /// <summary>A booking can be changed until it is completed, cancelled or missed.</summary>
        [JsonIgnore] public bool CanEdit => Status is not ("Completed" or "Cancelled" or "NoShow");

        partial void OnBookingDateChanged(DateTime value) => OnPropertyChanged(nameof(BookingAt));
        partial void OnBookingTimeChanged(TimeSpan value) => OnPropertyChanged(nameof(BookingAt));
        partial void OnStatusChanged(string value) => OnPropertyChanged(nameof(CanEdit));

        public ServiceBookingModel ShallowCopy()
        {
            var copy = (ServiceBookingModel)MemberwiseClone();
            copy.Items = Items.ToList();
            copy.GroupIds = GroupIds.ToList();
            return copy;
        }
    }
}

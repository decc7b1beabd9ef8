using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class BookingUnits
    {
        /// <summary>The unit ticked on the easy-booking screen (001 Pages/Sales/MW_EasyBooking); the
        /// first ticked unit becomes the booking's unit. Not stored.</summary>
        [ObservableProperty]
        [property: JsonIgnore]
        public partial bool isSelected { get; set; }
    }
}

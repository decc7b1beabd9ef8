using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Services
{
    /// <summary>
    /// One item offered by the booking form's item search, with its free stock for the booking
    /// period.
    /// </summary>
    public partial class BookingItemChoice : ObservableObject
    {
        public ItemsSearchLibrary Item { get; set; }

        /// <summary>"Stock: 3" — stock less what is booked in the period for rental items.</summary>
        [ObservableProperty] private string _freeText = "";
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZendeRix.Models
{
    /// <summary>
    /// The bookable units with their time slots per week day (PelbevanPref._bookingMain), stored as
    /// this object's JSON in the `pelbevan_pref` row of mode 'BookingSlots'. tempUnits is the unit
    /// being edited in the slot manager.
    /// </summary>
    public partial class BookingSlotMain : ObservableObject
    {
        [ObservableProperty]
        public partial List<BookingUnits> data { get; set; } = new();

        [ObservableProperty]
        [property: JsonIgnore]
        public partial BookingUnits tempUnits { get; set; } = new();

        public BookingSlotMain ShallowCopy() => (BookingSlotMain)MemberwiseClone();
    }

    /// <summary>A bookable unit (a court, a room ...) and its slots on each week day.</summary>
    public partial class BookingUnits : ObservableObject, IDisposable
    {
        [ObservableProperty]
        public partial int id { get; set; }

        [ObservableProperty]
        public partial string name { get; set; } = "";

        [ObservableProperty]
        public partial List<BookingSlotDay> days { get; set; } = new();

        /// <summary>The day being edited.</summary>
        [ObservableProperty]
        [property: JsonIgnore]
        public partial BookingSlotDay tempDay { get; set; } = new();

        [ObservableProperty]
        [property: JsonIgnore]
        public partial bool isEdit { get; set; }

        public BookingUnits ShallowCopy() => (BookingUnits)MemberwiseClone();

        /// <summary>Empties the unit for the next entry.</summary>
        public void Dispose()
        {
            id = 0;
            name = "";
            days = new();
            tempDay = new();
            isEdit = false;
        }

        /// <summary>The unit ticked on the easy-booking screen (001 Pages/Sales/MW_EasyBooking); the
        /// first ticked unit becomes the booking's unit. Not stored.</summary>
        [ObservableProperty]
        [property: JsonIgnore]
        public partial bool isSelected { get; set; }
    }

    /// <summary>A week day of a unit (day = the day's name) with its slots.</summary>
    public partial class BookingSlotDay : ObservableObject
    {
        [ObservableProperty]
        public partial string day { get; set; } = "";

        [ObservableProperty]
        public partial List<BookingSlotSingle> slot { get; set; } = new();

        /// <summary>The slot being entered.</summary>
        [ObservableProperty]
        [property: JsonIgnore]
        public partial BookingSlotSingle tempSlot { get; set; } = new();

        /// <summary>A copy with its own slot list.</summary>
        public BookingSlotDay ShallowCopy()
        {
            var copy = (BookingSlotDay)MemberwiseClone();
            copy.slot = new List<BookingSlotSingle>(slot);
            copy.tempSlot = new BookingSlotSingle();
            return copy;
        }
    }

    /// <summary>One time slot: from and to (only the time of day counts), its kind and length in days.</summary>
    public partial class BookingSlotSingle : ObservableObject, IDisposable
    {
        [ObservableProperty]
        public partial int id { get; set; }

        [ObservableProperty]
        public partial DateTime from { get; set; } = DateTime.Today;

        [ObservableProperty]
        public partial DateTime to { get; set; } = DateTime.Today.AddHours(1);

        [ObservableProperty]
        public partial string type { get; set; } = "";

        [ObservableProperty]
        public partial int days { get; set; }

        [ObservableProperty]
        [property: JsonIgnore]
        public partial bool isEdit { get; set; }

        /// <summary>Chosen on a booking screen.</summary>
        [ObservableProperty]
        [property: JsonIgnore]
        public partial bool isSelected { get; set; }

        public BookingSlotSingle ShallowCopy() => (BookingSlotSingle)MemberwiseClone();

        /// <summary>Empties the slot for the next entry.</summary>
        public void Dispose()
        {
            id = 0;
            from = DateTime.Today;
            to = DateTime.Today.AddHours(1);
            type = "";
            days = 0;
            isEdit = false;
            isSelected = false;
        }

        /// <summary>The slot's times may be set by hand on the bill (SalesUiModel.allowCustomSlots).</summary>
        [ObservableProperty]
        public partial bool allowCustomSlot { get; set; }
    }
}

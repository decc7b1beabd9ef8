using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class BookingSlotSingle
    {
        /// <summary>The slot's times may be set by hand on the bill (SalesUiModel.allowCustomSlots).</summary>
        [ObservableProperty]
        public partial bool allowCustomSlot { get; set; }
    }
}

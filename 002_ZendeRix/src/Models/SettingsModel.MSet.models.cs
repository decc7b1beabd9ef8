using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet
        {
            /// <summary>The lead screen shows the other-details card (birth date, gender, profession).</summary>
            [ObservableProperty] public partial bool ShowLeadsOtherDet { get; set; } = false;

            /// <summary>The chosen order type stays pinned for the next bill (SalesUiModel.PinOrderType).</summary>
            [ObservableProperty] public partial bool PinOrderType { get; set; } = false;

            /// <summary>Transport commission for clients is worked out without tax.</summary>
            [ObservableProperty] public partial bool notaxforclient { get; set; } = false;

            /// <summary>Stock lists leave out items with no stock.</summary>
            [ObservableProperty] public partial bool HideStock { get; set; } = false;
        }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One pack of a finished production line after the quality check (production moredetails
    /// TinyPacks): its quantity, the stock location it goes to, and whether its barcode is printed.
    /// </summary>
    public partial class PostProductionPackModel : ObservableObject
    {
        [ObservableProperty]
        private double _qty;

        [ObservableProperty]
        private string _locationId = string.Empty;

        [ObservableProperty]
        private string _locationName = string.Empty;

        [ObservableProperty]
        private bool _print;
    }
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet
        {
            /// <summary>
            /// Open sale orders count as stock out in the stock figures (cs/PelbeVanItemHelper stock
            /// query); off, only bills take stock out.
            /// </summary>
            [ObservableProperty] public partial bool saleorderstock { get; set; } = false;
        }
    }
}

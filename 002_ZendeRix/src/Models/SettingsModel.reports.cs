using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet
        {
            /// <summary>The invoice endpoint of the Involet e-invoice exchange (Helper/InvoletHelper).</summary>
            [ObservableProperty] public partial string MyInvoiceUrl { get; set; } = "";
        }

        public partial class UberEatsSettings
        {
            /// <summary>The address of the Uber Eats relay the store's orders and commands go through (Helper/UberEatsCloud).</summary>
            [ObservableProperty] public partial string RelayUrl { get; set; } = "";

            /// <summary>The key this install signs its relay requests with.</summary>
            [ObservableProperty] public partial string RelayKey { get; set; } = "";
        }

        public partial class Amazonsettings
        {
            /// <summary>The Selling Partner API app's Login with Amazon client id and secret (the refresh token is exchanged with them).</summary>
            [ObservableProperty] public partial string LwaClientId { get; set; } = "";
            [ObservableProperty] public partial string LwaClientSecret { get; set; } = "";

            /// <summary>The seller's Selling Partner API region: "NA" (North America), "EU" (Europe, India, Middle East) or "FE" (Far East).</summary>
            [ObservableProperty] public partial string Region { get; set; } = "EU";
        }
    }
}

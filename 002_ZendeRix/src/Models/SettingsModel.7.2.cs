/*
 * Holds one part of the nested MSet settings class: integer remote ids for six floor printers, two
 * KOT grouping switches with an order string, and three groups of provider settings, each made of
 * an enable flag, text credentials and endpoints. One group also carries serial-port parameters.
 * Every property is a partial property marked [ObservableProperty], so the CommunityToolkit.Mvvm
 * source generator writes its body and backing field and raises PropertyChanging and
 * PropertyChanged on edits, letting bound views react. No defaults are set here, so strings start
 * null, ints 0 and bools false.
 */
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Dynamic;
using System.Security;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO.Ports;
using static System.Net.WebRequestMethods;
using System.Transactions;
using CommunityToolkit.Mvvm.Input;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, System.IDisposable
        {
            /// <summary>
            /// The generated setter compares the new value with EqualityComparer&lt;T&gt;.Default,
            /// so assigning 7 when the id is already 7 raises no change notification.
            /// </summary>
            [ObservableProperty]
            public partial int FloorPrinterRemoteId7 { get; set; }

            [ObservableProperty]
            public partial int FloorPrinterRemoteId8 { get; set; }

            [ObservableProperty]
            public partial int FloorPrinterRemoteId9 { get; set; }

            [ObservableProperty]
            public partial int FloorPrinterRemoteId10 { get; set; }

            [ObservableProperty]
            public partial int FloorPrinterRemoteId11 { get; set; }

            [ObservableProperty]
            public partial int FloorPrinterRemoteId12 { get; set; }

            [ObservableProperty]
            public partial bool PrintKOTGroupPrinter { get; set; }

            [ObservableProperty]
            public partial bool PrintKOTGroupCategory { get; set; }

            /// <summary>
            /// Free text with no format checked here, and null until assigned.
            /// </summary>
            [ObservableProperty]
            public partial string KotGroupOrder { get; set; }

            [ObservableProperty]
            public partial string PaytmURL { get; set; }

            [ObservableProperty]
            public partial string PaytmMID { get; set; }

            [ObservableProperty]
            public partial string PaytmPosId { get; set; }

            [ObservableProperty]
            public partial string PaytmKey { get; set; }

            [ObservableProperty]
            public partial string PaytmVersion { get; set; }

            [ObservableProperty]
            public partial string PaytmClientId { get; set; }

            [ObservableProperty]
            public partial bool PaytmPosEnabled { get; set; }

            [ObservableProperty]
            public partial string PaytmPosPaymentMode { get; set; }

            // Pine Labs Settings
            [ObservableProperty]
            public partial bool PineLabsEnabled { get; set; }

            [ObservableProperty]
            public partial string PineLabsIntegrationType { get; set; }

            [ObservableProperty]
            public partial string PineLabsBaseUrl { get; set; }

            [ObservableProperty]
            public partial string PineLabsMerchantId { get; set; }

            [ObservableProperty]
            public partial string PineLabsSecurityToken { get; set; }

            [ObservableProperty]
            public partial string PineLabsClientId { get; set; }

            [ObservableProperty]
            public partial string PineLabsStoreId { get; set; }

            /// <summary>
            /// The port is stored as its name string, not as an open port object.
            /// </summary>
            [ObservableProperty]
            public partial string PineLabsComPort { get; set; }

            /// <summary>
            /// Baud rate and data bits stay 0 until set.
            /// </summary>
            [ObservableProperty]
            public partial int PineLabsBaudRate { get; set; }

            [ObservableProperty]
            public partial int PineLabsDataBits { get; set; }

            /// <summary>
            /// Parity and stop bits are held as text rather than the System.IO.Ports Parity and
            /// StopBits enums, so they must be mapped to those enums before a SerialPort can use
            /// them.
            /// </summary>
            [ObservableProperty]
            public partial string PineLabsParity { get; set; }

            [ObservableProperty]
            public partial string PineLabsStopBits { get; set; }

            // Geidea Settings
            [ObservableProperty]
            public partial bool GeideaEnabled { get; set; }

            [ObservableProperty]
            public partial string GeideaPublicKey { get; set; }

            [ObservableProperty]
            public partial string GeideaApiPassword { get; set; }

            [ObservableProperty]
            public partial string GeideaRegion { get; set; }

            /// <summary>
            /// Region and currency are plain strings with no validation in this class.
            /// </summary>
            [ObservableProperty]
            public partial string GeideaCurrency { get; set; }
        }
    }
}

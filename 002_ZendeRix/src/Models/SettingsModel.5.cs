/*
 * Declares part of the nested settings class MSet as fields that the CommunityToolkit source
 * generator turns into public properties raising PropertyChanged, so bound views see each change.
 * The fields hold printer choices as remote ids or a local name, desktop versus PWA print
 * switches, bank and payment text, and floor print flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable
        {
            /// <summary>
            /// The generator capitalises the first letter, so this becomes property
            /// BillPrinterRemoteId2; set the property, because writing the field directly skips the
            /// change notification.
            /// </summary>
            [ObservableProperty]
            int billPrinterRemoteId2;
            [ObservableProperty]
            int billPrinterRemoteId3;
            [ObservableProperty]
            int billPrinterRemoteId4;
            [ObservableProperty]
            int estimatePrinterRemoteId;
            [ObservableProperty]
            int barcodePrinterRemoteId;
            /// <summary>
            /// By the same rule this becomes KOTPrinterIsRemote.
            /// </summary>
            [ObservableProperty]
            bool kOTPrinterIsRemote;
            [ObservableProperty]
            int kOTPrinterRemoteId;
            /// <summary>
            /// String fields start as empty strings, so their properties are non-null until
            /// something assigns null.
            /// </summary>
            [ObservableProperty]
            string kOTPrinterLocal = "";
            [ObservableProperty]
            bool floorPrinterIsRemote = false;
            [ObservableProperty]
            bool masterKotIsRemote = false;
            /// <summary>
            /// This, masterKotOnDesktop and masterKotOnPwa default to true; the other bools start
            /// false.
            /// </summary>
            [ObservableProperty]
            bool kotPrintOnDesktop = true;
            [ObservableProperty]
            bool kotPrintOnPwa = false;
            [ObservableProperty]
            bool masterKotOnDesktop = true;
            [ObservableProperty]
            bool masterKotOnPwa = true;
            [ObservableProperty]
            int masterPrinterRemoteId = 0;

            [ObservableProperty]
            bool printServerAlertSound;
            [ObservableProperty]
            string printMethod = "";
            [ObservableProperty]
            string accountName = "";
            [ObservableProperty]
            string accountNumber = "";
            [ObservableProperty]
            string bankName = "";
            [ObservableProperty]
            string bankBranch = "";
            [ObservableProperty]
            string bankIFSC = "";
            [ObservableProperty]
            string upiVpa = "";
            /// <summary>
            /// Generated as property TCondition.
            /// </summary>
            [ObservableProperty]
            string tCondition = "";

            [ObservableProperty]
            bool masterFloorPrinter = false;

            [ObservableProperty]
            bool allOrderPrint = false;
            [ObservableProperty]
            bool runningOrderFloorPrint = false;
            [ObservableProperty]
            bool cancelOrderFloorPrint = false;
            [ObservableProperty]
            bool counterBillPrint = false;
            [ObservableProperty]
            bool payLaterFloorPrint = false;

            /// <summary>
            /// These four Pwa flags pair by name with four flags above, each stored and notified
            /// separately.
            /// </summary>
            [ObservableProperty]
            bool allOrderPrintPwa = false;
            [ObservableProperty]
            bool runningOrderFloorPrintPwa = false;
            [ObservableProperty]
            bool cancelOrderFloorPrintPwa = false;
            [ObservableProperty]
            bool counterBillPrintPwa = false;

            [ObservableProperty]
            bool finalInvoiceFloorPrint = false;
        }
    }
}

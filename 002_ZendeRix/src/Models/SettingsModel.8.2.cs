/*
 * Holds a set of application settings as observable properties: the CommunityToolkit generator
 * turns each lowercase field into a public property whose setter raises PropertyChanged and calls
 * an OnXChanged partial hook. The hook bodies here keep the two sync directions mutually exclusive
 * and restart the sync loop on any change to either. They also re-notify the CardPosEnabled
 * property when a card-terminal flag changes, and refresh the QR providers when PineLabsEnabled
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

using ZendeRix.cs;
using MySqlConnector;
using System.Text.Json;
using Telegram.Bot.Requests;
using Telegram.Bot.Types.ReplyMarkups;
using Paytm;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable
        {

            /// <summary>
            /// The property: target places ExcludeFromCodeCoverage on the generated public
            /// property, not on the private backing field.
            /// </summary>
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string geideaCallbackUrl;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string geideaIntegrationType;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string geideaEcrIp;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            int geideaEcrPort;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            bool geideaEcrScanning;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string estformCust;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string orderformCust;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string returnformCust;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            bool printDesignPrev;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            bool editItemNew;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            bool itemsListCardView;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            bool forceAddItem;

            /// <summary>
            /// When Syc turns on, SycDown is switched off by writing its backing field directly,
            /// which bypasses the generated setter, so OnSycDownChanged does not run and no
            /// PropertyChanged is raised for SycDown. The sync loop is restarted whether the value
            /// became true or false.
            /// </summary>
            partial void OnSycChanged(bool value)
            {
                if (value)
                {
                    _SycDown = false;
                }

                // Restart the sync loop
                SyncDB.RestartSyncLoop();
            }
            /// <summary>
            /// Mirror of OnSycChanged: turning SycDown on clears _Syc silently, and the loop
            /// restarts either way, so at most one direction is on after either setter runs.
            /// </summary>
            partial void OnSycDownChanged(bool value)
            {
                if (value)
                {
                    _Syc = false;
                }

                // Restart the sync loop
                SyncDB.RestartSyncLoop();
            }

            #region Attendance
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string checkIn;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string checkOut;
            #endregion

            /// <summary>
            /// Printer settings come in pairs: a string for the printer and an int remote id,
            /// repeated for the table, delivery, take-away and online settings.
            /// </summary>
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string masterPrinterTable;
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            int masterPrinterRemoteIdTable;
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string masterPrinterDelivery;
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            int masterPrinterRemoteIdDelivery;
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string masterPrinterTakeAway;
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            int masterPrinterRemoteIdTakeAway;
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string masterPrinterOnline;
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            int masterPrinterRemoteIdOnline;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            bool firstTableSelection;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string custDisplayId;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            bool custDisplayAlwaysOpen;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            int newCustInterval;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string newCustPrinter;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            bool multiPelbeVan;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string myInvoiceApiKey;

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string myInvoiceVenderId;
            /// <summary>
            /// The explicit false initializer equals the bool default, so invoicing starts disabled
            /// either way.
            /// </summary>
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            bool myInvoiceEnable = false;

            // Export settings per report
            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            List<ReportExportSettings> reportSettings;

            /// <summary>
            /// CardPosEnabled has no backing field in this file, so bindings are told to re-read it
            /// each time PaytmPosEnabled changes.
            /// </summary>
            partial void OnPaytmPosEnabledChanged(bool value)
            {
                OnPropertyChanged(nameof(CardPosEnabled));
            }

            /// <summary>
            /// Re-notifies CardPosEnabled the same way as the Paytm hook, then rebuilds the QR
            /// providers.
            /// </summary>
            partial void OnPineLabsEnabledChanged(bool value)
            {
                OnPropertyChanged(nameof(CardPosEnabled));
                // Any exception from RefreshQrProviders is discarded, so setting PineLabsEnabled
                // still completes after CardPosEnabled has been raised.
                try { RefreshQrProviders(); } catch { }
            }

            [ObservableProperty]
            [property: ExcludeFromCodeCoverage]
            string backupFolder;
         
        }
    }
}

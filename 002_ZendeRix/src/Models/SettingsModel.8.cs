/*
 * Holds part of the nested MSet settings: serial-port and credential values for the Pine Labs and
 * Geidea terminals, form customization strings, printing and item-editing flags, check-in/out
 * strings, and a master printer for each order type. The CommunityToolkit.Mvvm generator turns
 * each [ObservableProperty] field into a public property that raises change notifications only
 * when the assigned value differs, so bound views refresh on their own.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable
        {
            [ObservableProperty] private string _pineLabsClientId;

            [ObservableProperty] private string _pineLabsStoreId;

            [ObservableProperty] private string _pineLabsComPort;

            [ObservableProperty] private int _pineLabsBaudRate;

            [ObservableProperty] private int _pineLabsDataBits;

            /// <summary>
            /// Parity and stop bits are kept as strings, unlike the integer baud rate and data
            /// bits, so code that opens the port must convert them; integers that are never
            /// assigned stay 0.
            /// </summary>
            [ObservableProperty] private string _pineLabsParity;

            [ObservableProperty] private string _pineLabsStopBits;

            // ==================== GEIDEA POS ====================

            [ObservableProperty]
            private bool _geideaEnabled;

            [ObservableProperty] private string _geideaPublicKey;

            [ObservableProperty] private string _geideaApiPassword;

            [ObservableProperty] private string _geideaRegion;

            [ObservableProperty] private string _geideaCurrency;

            [ObservableProperty] private string _geideaCallbackUrl;

            [ObservableProperty] private string _geideaIntegrationType;

            // ECR
            [ObservableProperty] private string _geideaEcrIp;

            /// <summary>
            /// Pairs with the ECR IP above to address the terminal over the network; it is 0 until
            /// assigned.
            /// </summary>
            [ObservableProperty] private int _geideaEcrPort;

            [ObservableProperty]
            private bool _geideaEcrScanning;

            [ObservableProperty] private string _estformCust;


            [ObservableProperty] private string _orderformCust;


            [ObservableProperty] private string _returnformCust;

            [ObservableProperty]
            private bool _printDesignPrev;

            [ObservableProperty]
            private bool _editItemNew;
            [ObservableProperty]
            private bool _itemsListCardView;

            [ObservableProperty]
            private bool _forceAddItem;


            [ObservableProperty] private string _checkIn;

            [ObservableProperty] private string _checkOut;

            [ObservableProperty] private string _masterPrinterTable;

            /// <summary>
            /// Each order type (table, delivery, take-away, online) has a printer name string
            /// followed by an integer remote id.
            /// </summary>
            [ObservableProperty] private int _masterPrinterRemoteIdTable;

            [ObservableProperty] private string _masterPrinterDelivery;

            [ObservableProperty] private int _masterPrinterRemoteIdDelivery;
            [ObservableProperty] private string _masterPrinterTakeAway;

            [ObservableProperty] private int _masterPrinterRemoteIdTakeAway;

            [ObservableProperty] private string _masterPrinterOnline;

            [ObservableProperty] private int _masterPrinterRemoteIdOnline;
        }
    }
}

/*
 * Holds a flat set of setting values as an observable object nested inside SettingsModel. The MVVM
 * Toolkit source generator turns each field marked [ObservableProperty] into a public property
 * that raises PropertyChanging and PropertyChanged around each change, so bindings pick up
 * updates. The fields are public themselves, so writing a field directly skips those
 * notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZendeRix.Models;

public partial class SettingsModel
{
    public partial class MSet : ObservableObject, IDisposable
    {
        [ObservableProperty]
        public string _postAr;
        /// <summary>
        /// The generated property name drops the underscore and upper-cases the first letter, so
        /// _tINAr becomes TINAr and _crNoAr becomes CrNoAr.
        /// </summary>
        [ObservableProperty]
        public string _tINAr;
        [ObservableProperty]
        public string _crNoAr;
        [ObservableProperty]
        public string _whatsAppNumberAr;
        [ObservableProperty]
        public string _mobileAr;
        [ObservableProperty]
        public string _emailAr;
        [ObservableProperty]
        public string _CST;
        [ObservableProperty]
        public bool _Bcd;
        [ObservableProperty]
        public string _BcdPort;
        /// <summary>
        /// No field has an initializer, so int fields start at 0, string fields at null and bool
        /// fields at false until something sets them.
        /// </summary>
        [ObservableProperty]
        public int _BcdLength;
        [ObservableProperty]
        public string _BcdType;
        [ObservableProperty]
        public int _BcdLedBaud;
        [ObservableProperty]
        public bool _Tax;
        [ObservableProperty]
        public bool _Taxi;
        [ObservableProperty]
        public bool _Defrent;
        [ObservableProperty]
        public bool _SpeedBoost;
        [ObservableProperty]
        public bool _MobileOrder;

        // Synchronization Memebers
        [ObservableProperty]
        public bool _Syc;

        [ObservableProperty]
        public bool _SycDown;
        [ObservableProperty]
        public string _syncPass;
        [ObservableProperty]
        public bool _failureAutoManualSync;

        // DISPLAY VIEW SETTINGS
        [ObservableProperty]
        public bool _MultiPrice;
        [ObservableProperty]
        public string _counterPref;

        // AUTO BACK UP
        [ObservableProperty]
        public bool _Backup;

        // ITEM TRANSFER TYPE
        [ObservableProperty]
        public bool _Retiler;
        [ObservableProperty]
        public bool _Booking;
        [ObservableProperty]
        public bool _Ordering;
        [ObservableProperty]
        public string _Language;
        [ObservableProperty]
        public bool _DeliveryNote;
        [ObservableProperty]
        public bool _Estimate;

        // DIRECT PRINT SETTINGS
        [ObservableProperty]
        public bool _prnPrint;

        // COUNTRY SELECTION
        [ObservableProperty]
        public string _Country;
        [ObservableProperty]
        public bool _Customer;

        /// <summary>
        /// This single-line attribute form generates the same kind of property, DCredit, as the
        /// stacked form used elsewhere.
        /// </summary>
        [ObservableProperty] public bool _DCredit;

        // POS, ZERO STOCK AND INVENTORY HOLD
        [ObservableProperty]
        public bool _PosM;

        [ObservableProperty]
        public bool _ZeroStock;

        /// <summary>
        /// Setting a generated property to the value it already holds raises no change
        /// notifications.
        /// </summary>
        [ObservableProperty]
        public bool _AllowZeroStockItemTransfer;
    }
}

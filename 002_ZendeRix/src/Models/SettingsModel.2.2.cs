/*
 * Holds a flat set of application settings as bindable values. The CommunityToolkit.Mvvm source
 * generator turns each field marked ObservableProperty into a public property that raises change
 * notifications, so views and code can observe updates. MSet is nested inside the partial
 * SettingsModel class and is itself partial, which the generator needs in order to add those
 * properties.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable
        {
            /// <summary>
            /// The generator drops the leading underscore, so _Tax becomes the property Tax, and a
            /// lowercase first letter is raised, so _syncPass becomes SyncPass and _prnPrint
            /// becomes PrnPrint. Set values through these properties: assigning the public field
            /// directly raises no PropertyChanged event.
            /// </summary>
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

            // ObservableProperty'lerimiz
            [ObservableProperty]
            public bool _Syc;

            [ObservableProperty]
            public bool _SycDown;

            /// <summary>
            /// String settings such as this one stay null until assigned, so code that reads them
            /// should allow for null.
            /// </summary>
            [ObservableProperty]
            public string _syncPass;

            [ObservableProperty]
            public bool _MultiPrice;

            [ObservableProperty]
            public string _counterPref;

            [ObservableProperty]
            public bool _Backup;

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

            [ObservableProperty]
            public bool _prnPrint;

            [ObservableProperty]
            public string _Country;

            [ObservableProperty]
            public bool _Customer;

            [ObservableProperty]
            public bool _DCredit;

            [ObservableProperty]
            public bool _PosM;

            [ObservableProperty]
            public bool _ZeroStock;

            // YENİ EKLENTİ - Sıfır stoklu ürünlerden transfer yapma izni
            [ObservableProperty]
            public bool _AllowZeroStockItemTransfer;

            // Debugging için
            [ObservableProperty]
            public bool _debug;

            // TwoWay için
            [ObservableProperty]
            public bool _TwoWay;

            // CustCopy ayarı
            [ObservableProperty]
            public bool _CustCopy;

            // Excel Format ayarı
            [ObservableProperty]
            public string _ExcelFormat;


            // Whatsapp için
            [ObservableProperty]
            public bool _Whatsapp;

            [ObservableProperty]
            public bool _WhatsappSale;

            // Whatsapp Sevkiyat Motoru
            [ObservableProperty]
            public int _WhatsappEngine = 0;

            // Email için
            [ObservableProperty]
            public bool _EmailEnable;

            [ObservableProperty]
            public bool _EmailSale;

            // Smtp için
            [ObservableProperty]
            public string _SmtpHost;

            /// <summary>
            /// SmtpPort is 0 until assigned. The generated setter raises notifications only when
            /// the new value differs from the current one, so assigning the same port again fires
            /// no event.
            /// </summary>
            [ObservableProperty]
            public int _SmtpPort;

            [ObservableProperty]
            public string _SmtpUser;

            [ObservableProperty]
            public string _SmtpPassword;

            [ObservableProperty]
            public string _SmtpFromAddress;
        }
    }
}

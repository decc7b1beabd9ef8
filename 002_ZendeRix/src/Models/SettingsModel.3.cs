/*
 * Holds a flat set of settings values as private fields on MSet, which is nested in the partial
 * SettingsModel. The CommunityToolkit source generator turns each [ObservableProperty] field into
 * a public property. That property's setter raises PropertyChanging and PropertyChanged only when
 * the new value differs, so bound views and listeners see every real edit. The fields share no
 * logic and need no call order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Diagnostics.CodeAnalysis;

namespace ZendeRix.Models 
{
    public partial class SettingsModel
    {
       public partial class MSet : ObservableObject, IDisposable
        {
            /// <summary>
            /// The generated property name drops the underscore and upper-cases the first letter,
            /// so _debug becomes Debug and _onlineDb becomes OnlineDb. Other code must set those
            /// properties, not the fields, for notifications to fire.
            /// </summary>
            [ObservableProperty]
            private bool _debug;

            [ObservableProperty]
            private bool _TwoWay;

            [ObservableProperty]
            private bool _CustCopy;

            /// <summary>
            /// [NotNull] only tells nullable analysis that reads return non-null. Nothing in this
            /// class assigns a value, so it is not a runtime guarantee.
            /// </summary>
            [ObservableProperty]
            [NotNull]
            private string _ExcelFormat;

            [ObservableProperty]
            private bool _Whatsapp;

            [ObservableProperty]
            private bool _WhatsappSale;

            [ObservableProperty]
            private int _WhatsappEngine;

            [ObservableProperty]
            private bool _EmailEnable;

            [ObservableProperty]
            private bool _EmailSale;

            [ObservableProperty]
            [NotNull]
            private string _SmtpHost;

            [ObservableProperty]
            private int _SmtpPort;

            [ObservableProperty]
            [NotNull]
            private string _SmtpUser;

            [ObservableProperty]
            [NotNull]
            private string _SmtpPassword;

            [ObservableProperty]
            [NotNull]
            private string _SmtpFromAddress;

            [ObservableProperty]
            [NotNull]
            private string _SmtpFromName;

            [ObservableProperty]
            private bool _SmtpUseTls;

            [ObservableProperty]
            [NotNull]
            private string _EmailGreetings;

            [ObservableProperty]
            private bool _TwoPPrint;

            [ObservableProperty]
            private bool _PrintPreview;

            [ObservableProperty]
            private bool _CounterClosing;

            [ObservableProperty]
            private bool _ReportByClosing;

            [ObservableProperty]
            private bool _SingleCounter;

            [ObservableProperty]
            private bool _PLClosingStock;

            [ObservableProperty]
            private bool _onlineDb;

            [ObservableProperty]
            private bool _ChildPopup;

            [ObservableProperty]
            private bool _printKOTx;

            [ObservableProperty]
            private bool _dailySales;

            [ObservableProperty]
            private bool _bookingDetShow;

            [ObservableProperty]
            [NotNull]
            private string _barH;

            [ObservableProperty]
            [NotNull]
            private string _barW;

            /// <summary>
            /// These bar spacing values are doubles, while _barH and _barW above are strings, so
            /// callers must parse those two before doing arithmetic with them.
            /// </summary>
            [ObservableProperty]
            private double _barOffset;

            [ObservableProperty]
            private double _barGapV;

            [ObservableProperty]
            private double _barGapH;

            [ObservableProperty]
            private bool _barTwoLable;

            [ObservableProperty]
            private bool _barPeel;

            /// <summary>
            /// Generated as PageSize, and its change notifications carry the property name
            /// "PageSize".
            /// </summary>
            [ObservableProperty]
            private int _pageSize;

            [ObservableProperty]
            private bool _barCutter;

        }

    }
}

/*
 * Holds a group of settings values as observable state. Each private field marked
 * ObservableProperty makes the CommunityToolkit.Mvvm source generator emit a public property named
 * from the field, dropping the leading underscore and upper-casing the first letter, so
 * _billPrinter1 becomes BillPrinter1. That property's setter raises change notifications when the
 * value differs. The class must stay partial so the generator can add these properties. Other code
 * should read and write through the generated properties, because assigning a field directly
 * raises no notification.
 */
using System;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {

        public partial class MSet: CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
        {
            /// <summary>
            /// The explicit 0 is the same as the int default, so the generated WhatappPromoLimit
            /// property starts at 0 either way.
            /// </summary>
            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private int _whatappPromoLimit = 0;


            /// <summary>
            /// String fields have no initializer, so their generated properties start as null
            /// rather than empty, and readers need to allow for that.
            /// </summary>
            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _whatappGreetings;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _extTime;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _telegramNo;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _settingsPassword;

            /// <summary>
            /// Bill printers come in four numbered slots, and the same digit links _billPrinterN to
            /// _billPrinterIsRemoteN and _billPrinterRemoteIdN below.
            /// </summary>
            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _billPrinter1;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _masterPrinter;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _taxType;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _barcodePrinter;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _estimatePrinter;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _orderPrinter;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _billPrinter2;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _billPrinter3;


            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _billPrinter4;

            /// <summary>
            /// These flags start as false until a value is assigned.
            /// </summary>
            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _billPrinterIsRemote1;


            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _billPrinterIsRemote2;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _billPrinterIsRemote3;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _billPrinterIsRemote4;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _estimatePrinterIsRemote;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _barcodePrinterIsRemote;

            /// <summary>
            /// Remote ids start at 0 when nothing has been assigned.
            /// </summary>
            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private int _billPrinterRemoteId1;


            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private int _billPrinterRemoteId2;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private int _billPrinterRemoteId3;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private int _billPrinterRemoteId4;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private int _estimatePrinterRemoteId;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private int _barcodePrinterRemoteId;

            /// <summary>
            /// The generated property for this field is KOTPrinterIsRemote, because the generator
            /// upper-cases only the first letter.
            /// </summary>
            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _kOTPrinterIsRemote;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private int _kOTPrinterRemoteId;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private string _kOTPrinterLocal;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _floorPrinterIsRemote;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _masterKotIsRemote;

            /// <summary>
            /// Setting one of these flags to the value it already holds raises no event, because
            /// the generated setter compares the values first.
            /// </summary>
            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _kotPrintOnDesktop;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _kotPrintOnPwa;

            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _masterKotOnDesktop;
        }


    }
}

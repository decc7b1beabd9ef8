/*
 * Declares observable settings on the nested MSet type: the CommunityToolkit.Mvvm source generator
 * turns each private field marked [ObservableProperty] into a public property. The property is
 * named after the field without the underscore and with its first letter capitalized, so
 * _floorDesktop1 becomes FloorDesktop1. It raises PropertyChanging and PropertyChanged only when
 * the new value differs from the stored one. Bindings and other code should go through these
 * generated properties, because writing a field directly raises no notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable
        {
            /// <summary>
            /// Bool fields default to false, so every flag here starts off until something sets it.
            /// </summary>
            [ObservableProperty]
            private bool _finalInvoiceFloorPrintPwa;
            [ObservableProperty]
            private bool _blockPayLaterCounterDesktop;
            [ObservableProperty]
            private bool _blockPayLaterCounterPwa;
            [ObservableProperty]
            private bool _blockFinalInvoiceCounterDesktop;
            [ObservableProperty]
            private bool _blockFinalInvoiceCounterPwa;
            [ObservableProperty]
            private bool _payLaterFloorPrintPwa;
            /// <summary>
            /// Desktop and Pwa flags each run from 1 to 12, while the printer strings below run
            /// only from 1 to 6, so the two numberings do not pair up one to one.
            /// </summary>
            [ObservableProperty]
            private bool _floorDesktop1;
            [ObservableProperty]
            private bool _floorDesktop2;
            [ObservableProperty]
            private bool _floorDesktop3;
            [ObservableProperty]
            private bool _floorDesktop4;
            [ObservableProperty]
            private bool _floorDesktop5;
            [ObservableProperty]
            private bool _floorDesktop6;
            [ObservableProperty]
            private bool _floorDesktop7;
            [ObservableProperty]
            private bool _floorDesktop8;
            [ObservableProperty]
            private bool _floorDesktop9;
            [ObservableProperty]
            private bool _floorDesktop10;
            [ObservableProperty]
            private bool _floorDesktop11;
            [ObservableProperty]
            private bool _floorDesktop12;

            [ObservableProperty]
            private bool _floorPwa1;
            [ObservableProperty]
            private bool _floorPwa2;
            [ObservableProperty]
            private bool _floorPwa3;
            [ObservableProperty]
            private bool _floorPwa4;
            [ObservableProperty]
            private bool _floorPwa5;
            [ObservableProperty]
            private bool _floorPwa6;
            [ObservableProperty]
            private bool _floorPwa7;
            [ObservableProperty]
            private bool _floorPwa8;
            [ObservableProperty]
            private bool _floorPwa9;
            [ObservableProperty]
            private bool _floorPwa10;
            [ObservableProperty]
            private bool _floorPwa11;
            [ObservableProperty]
            private bool _floorPwa12;

            /// <summary>
            /// Printer values start as empty strings rather than null, so reading them before any
            /// assignment never yields null.
            /// </summary>
            [ObservableProperty]
            private string _floorPrinter1 = "";
            [ObservableProperty]
            private string _floorPrinter2 = "";
            [ObservableProperty]
            private string _floorPrinter3 = "";
            [ObservableProperty]
            private string _floorPrinter4 = "";
            [ObservableProperty]
            private string _floorPrinter5 = "";
            [ObservableProperty]
            private string _floorPrinter6 = "";
        }
    }
}

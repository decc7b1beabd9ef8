/*
 * Declares observable fields on the nested MSet class: floor flags for desktop entries 8 to 12 and
 * PWA entries 1 to 12, printer strings 1 to 12 and remote printer ids 1 to 6. The toolkit source
 * generator turns each [ObservableProperty] field into a public property, for example _floorPwa3
 * into FloorPwa3, whose setter raises change notifications for bindings. Both MSet and its
 * enclosing SettingsModel must stay partial for that generated code to merge in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet: ObservableObject, IDisposable
        {
            /// <summary>
            /// The generated setter notifies only when the new value differs from the old one, so
            /// assigning FloorDesktop8 the same value twice raises no second event.
            /// </summary>
            [ObservableProperty]
            public bool _floorDesktop8;
            [ObservableProperty]
            public bool _floorDesktop9;
            [ObservableProperty]
            public bool _floorDesktop10;
            [ObservableProperty]
            public bool _floorDesktop11;
            [ObservableProperty]
            public bool _floorDesktop12;

            /// <summary>
            /// Any PWA flag that is never assigned reads as false.
            /// </summary>
            [ObservableProperty]
            public bool _floorPwa1;
            [ObservableProperty]
            public bool _floorPwa2;
            [ObservableProperty]
            public bool _floorPwa3;
            [ObservableProperty]
            public bool _floorPwa4;
            [ObservableProperty]
            public bool _floorPwa5;
            [ObservableProperty]
            public bool _floorPwa6;
            [ObservableProperty]
            public bool _floorPwa7;
            [ObservableProperty]
            public bool _floorPwa8;
            [ObservableProperty]
            public bool _floorPwa9;
            [ObservableProperty]
            public bool _floorPwa10;
            [ObservableProperty]
            public bool _floorPwa11;
            [ObservableProperty]
            public bool _floorPwa12;

            /// <summary>
            /// Printer strings start as null until assigned, so code reading FloorPrinter1 and its
            /// siblings must allow for null.
            /// </summary>
            [ObservableProperty]
            public string _floorPrinter1;
            [ObservableProperty]
            public string _floorPrinter2;
            [ObservableProperty]
            public string _floorPrinter3;
            [ObservableProperty]
            public string _floorPrinter4;
            [ObservableProperty]
            public string _floorPrinter5;
            [ObservableProperty]
            public string _floorPrinter6;
            [ObservableProperty]
            public string _floorPrinter7;
            [ObservableProperty]
            public string _floorPrinter8;
            [ObservableProperty]
            public string _floorPrinter9;
            [ObservableProperty]
            public string _floorPrinter10;
            [ObservableProperty]
            public string _floorPrinter11;
            [ObservableProperty]
            public string _floorPrinter12;

            /// <summary>
            /// There are six remote ids against twelve printer strings, and any id that is never
            /// set reads as 0.
            /// </summary>
            [ObservableProperty]
            public int _floorPrinterRemoteId1;
            [ObservableProperty]
            public int _floorPrinterRemoteId2;
            [ObservableProperty]
            public int _floorPrinterRemoteId3;
            [ObservableProperty]
            public int _floorPrinterRemoteId4;
            [ObservableProperty]
            public int _floorPrinterRemoteId5;
            [ObservableProperty]
            public int _floorPrinterRemoteId6;
        }
    }
}

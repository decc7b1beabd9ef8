/*
 * Holds printer, kitchen order grouping, Paytm and Pine Labs settings as fields of the nested MSet
 * settings object. Each field carries [ObservableProperty], so the CommunityToolkit source
 * generator creates a matching public property, such as FloorPrinter7, KotGroupOrder or PaytmURL.
 * The setter of that property raises change notifications, which keeps bound views in step with
 * the stored values.
 */
using System;
using System.Resources;
using SkiaSharp;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore;
using System.Runtime.CompilerServices;
using MySql.Data.MySqlClient;
using MySqlConnector;
using ClosedXML.Excel;
using ZendeRix.DataModel;
using ZendeRix.Model;
using System.ComponentModel.DataAnnotations;
using Microsoft.VisualBasic;
using System.Security.Policy;
using Newtonsoft.Json;
using Newtonsoft;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZendeRix.Models

{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable
        {
            /// <summary>
            /// The generated setter raises PropertyChanging and PropertyChanged only when the new
            /// value differs from the current one. Because the field is public, assigning
            /// _floorPrinter7 directly raises no events, so bound views do not refresh.
            /// </summary>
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
            /// Remote ids are ints, so an id that has never been set reads as 0, not null.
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
            [ObservableProperty]
            public int _floorPrinterRemoteId7;
            [ObservableProperty]
            public int _floorPrinterRemoteId8;
            [ObservableProperty]
            public int _floorPrinterRemoteId9;
            [ObservableProperty]
            public int _floorPrinterRemoteId10;
            [ObservableProperty]
            public int _floorPrinterRemoteId11;
            [ObservableProperty]
            public int _floorPrinterRemoteId12;

            /// <summary>
            /// These two flags are independent booleans, and nothing here prevents both from being
            /// true at once.
            /// </summary>
            [ObservableProperty]
            public bool _printKOTGroupPrinter;
            [ObservableProperty]
            public bool _printKOTGroupCategory;
            /// <summary>
            /// The generator drops the underscore and capitalizes the next letter, so this field
            /// becomes the KotGroupOrder property.
            /// </summary>
            [ObservableProperty]
            public string _kotGroupOrder;

            /// <summary>
            /// String settings such as this one stay null until they are assigned.
            /// </summary>
            [ObservableProperty]
            public string _paytmURL;
            [ObservableProperty]
            public string _paytmMID;
            [ObservableProperty]
            public string _paytmPosId;
            [ObservableProperty]
            public string _paytmKey;
            [ObservableProperty]
            public string _paytmVersion;
            [ObservableProperty]
            public string _paytmClientId;
            [ObservableProperty]
            public bool _paytmPosEnabled;
            [ObservableProperty]
            public string _paytmPosPaymentMode;

            /// <summary>
            /// Pine Labs has its own enabled flag, separate from _paytmPosEnabled.
            /// </summary>
            [ObservableProperty]
            public bool _pineLabsEnabled;
            [ObservableProperty]
            public string _pineLabsIntegrationType;
            [ObservableProperty]
            public string _pineLabsBaseUrl;
            [ObservableProperty]
            public string _pineLabsMerchantId;
            [ObservableProperty]
            public string _pineLabsSecurityToken;


        }
    }
}

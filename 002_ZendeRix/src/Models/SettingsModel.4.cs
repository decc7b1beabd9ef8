/*
 * Keeps settings values as private fields that the CommunityToolkit source generator turns into
 * public properties. Each property raises a change notification when its value actually changes,
 * so bound views update. Nullable analysis is disabled, so the string fields can start as null
 * without warnings until they are assigned.
 */
#nullable disable
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.HelpClasses;
using System;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable

        {

            /// <summary>
            /// MSet has to stay partial because the generated properties go into another
            /// declaration of the same class, and ObservableObject provides the notification calls
            /// they make. The property name comes from dropping the underscore and capitalising the
            /// first letter, so _barPartialCutter becomes BarPartialCutter. Renaming a field
            /// therefore renames its public property.
            /// </summary>
            [ObservableProperty]
            private bool _barPartialCutter;




            [ObservableProperty]

            private bool _barTear;



            [ObservableProperty]

            private bool _prnUseCustomTemplate;





            [ObservableProperty]

            private string _prnTemplate;





            [ObservableProperty]

            private string _prnLanguage;




            /// <summary>
            /// This double defaults to 0.0 until it is set, and nothing here limits its range.
            /// </summary>
            [ObservableProperty]
            private double _prnXOffset;



            [ObservableProperty]
            private bool _chequeManDate;



            [ObservableProperty]
            private bool _showBatchNo;



            [ObservableProperty]
            private bool _batchAutoGen;





            [ObservableProperty]

            private string _batchFormat;





            [ObservableProperty]

            private string _batchPref;




            [ObservableProperty]

            private string _batchSuff;





            [ObservableProperty]

            private string _sPriceText;





            [ObservableProperty]

            private string _whatappApi;




            /// <summary>
            /// This int defaults to 0 until it is assigned, and no bounds are checked here.
            /// </summary>
            [ObservableProperty]
            private int _whatappPromoLimit;





            [ObservableProperty]

            private string _whatappGreetings;





            [ObservableProperty]

            private string _extTime;





            [ObservableProperty]

            private string _telegramNo;





            [ObservableProperty]

            private string _settingsPassword;





            [ObservableProperty]

            private string _billPrinter1;





            [ObservableProperty]

            private string _masterPrinter;





            [ObservableProperty]

            private string _taxType;





            [ObservableProperty]

            private string _barcodePrinter;





            [ObservableProperty]

            private string _estimatePrinter;





            [ObservableProperty]

            private string _orderPrinter;





            [ObservableProperty]

            private string _billPrinter2;





            [ObservableProperty]

            private string _billPrinter3;





            [ObservableProperty]

            private string _billPrinter4;




            /// <summary>
            /// These booleans default to false and are separate properties from the printer name
            /// strings. Changing a flag does not change any printer name.
            /// </summary>
            [ObservableProperty]
            private bool _billPrinterIsRemote1;



            [ObservableProperty]
            private bool _billPrinterIsRemote2;



            [ObservableProperty]
            private bool _billPrinterIsRemote3;



            [ObservableProperty]
            private bool _billPrinterIsRemote4;



            [ObservableProperty]
            private bool _estimatePrinterIsRemote;



            [ObservableProperty]
            private bool _barcodePrinterIsRemote;



            /// <summary>
            /// This int defaults to 0 until it is set.
            /// </summary>
            [ObservableProperty]
            private int _billPrinterRemoteId1;

        }
    }
}

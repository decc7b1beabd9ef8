/*
 * Holds one settings object's printing, printer and payment-detail options as observable state:
 * the CommunityToolkit source generator turns each underscored field into a public property (for
 * example _printMethod becomes PrintMethod) that raises change notifications when a different
 * value is assigned, so bound views and listeners see updates without extra code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable
        {
            [ObservableProperty] private bool _masterKotOnPwa = false;
            /// <summary>
            /// Remote printer identifier; zero is the starting value until one is assigned.
            /// </summary>
            [ObservableProperty]
            private int _masterPrinterRemoteId = 0;
            [ObservableProperty]
            private bool _printServerAlertSound = false;

            /// <summary>
            /// String setting rather than an enum, so any text is accepted; "Sync" is only the
            /// initial value.
            /// </summary>
            [ObservableProperty] private string _printMethod = "Sync";
            /// <summary>
            /// Every bank, UPI and terms field starts as "123" and keeps it until set.
            /// </summary>
            [ObservableProperty] private string _accountName = "123";
            [ObservableProperty] private string _accountNumber = "123";
            [ObservableProperty] private string _bankName = "123";
            [ObservableProperty] private string _bankBranch = "123";
            [ObservableProperty] private string _bankIFSC = "123";
            [ObservableProperty] private string _upiVpa = "123";
            [ObservableProperty] private string _tCondition = "123";
            /// <summary>
            /// The toolkit drops the leading underscore here too, so the generated property is
            /// MasterFloorPrinter.
            /// </summary>
            [ObservableProperty] private bool _MasterFloorPrinter = false;

            /// <summary>
            /// Most options below come in pairs, a plain flag and one suffixed Pwa; each member of
            /// a pair is stored and notified independently.
            /// </summary>
            [ObservableProperty] private bool _allOrderPrint = false;
            [ObservableProperty] private bool _runningOrderFloorPrint = false;
            [ObservableProperty] private bool _cancelOrderFloorPrint = false;
            [ObservableProperty] private bool _counterBillPrint = false;
            [ObservableProperty] private bool _payLaterFloorPrint = false;
            [ObservableProperty] private bool _allOrderPrintPwa = false;
            [ObservableProperty] private bool _runningOrderFloorPrintPwa = false;
            [ObservableProperty] private bool _cancelOrderFloorPrintPwa = false;
            [ObservableProperty] private bool _counterBillPrintPwa = false;
            [ObservableProperty] private bool _finalInvoiceFloorPrint = false;
            [ObservableProperty] private bool _finalInvoiceFloorPrintPwa = false;
            [ObservableProperty] private bool _blockPayLaterCounterDesktop = false;
            [ObservableProperty] private bool _blockPayLaterCounterPwa = false;
            [ObservableProperty] private bool _blockFinalInvoiceCounterDesktop = false;
            [ObservableProperty] private bool _blockFinalInvoiceCounterPwa = false;
            [ObservableProperty] private bool _payLaterFloorPrintPwa = false;
            /// <summary>
            /// Seven separate floor desktop flags; all start false and are independent of one
            /// another.
            /// </summary>
            [ObservableProperty] private bool _floorDesktop1 = false;
            [ObservableProperty] private bool _floorDesktop2 = false;
            [ObservableProperty] private bool _floorDesktop3 = false;
            [ObservableProperty] private bool _floorDesktop4 = false;
            [ObservableProperty] private bool _floorDesktop5 = false;
            [ObservableProperty] private bool _floorDesktop6 = false;
            [ObservableProperty] private bool _floorDesktop7 = false;
        }
    }
}

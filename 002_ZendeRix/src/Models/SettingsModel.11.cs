/*
 * Part of the nested settings class MSet: a Dispose method that puts its settings back to fixed
 * defaults, plus observable fields for the business identity (with Arabic counterparts) and for a
 * serial barcode scanner. CommunityToolkit.Mvvm's source generator turns each [ObservableProperty]
 * field into a public property that raises PropertyChanged. When Dispose assigns through those
 * generated properties, views bound to them are notified of each reset value. Some collections are
 * emptied in place rather than replaced, and the ecom member is disposed in turn.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>
        /// Represents application settings and user preferences.
        /// Contains various configuration properties for printers, UI behavior, POS options, and more.
        /// </summary>
        public partial class MSet : ObservableObject, IDisposable
        {

            /// <summary>
            /// Dispose resets state rather than releasing it. Nothing here flags the instance as
            /// disposed or blocks later use. Each line writes a default value, and the nested ecom
            /// object is disposed along the way.
            /// </summary>
            public void Dispose()
            {
                // Zero selects the first tab of whatever control binds this index.
                SelectedTabIndex = 0;

                // Empty strings stand for values not configured yet. Non-empty defaults such as
                // "document" and "xlsx" below are the values the app starts from.
                CounterPref = "";
                PrintMethod = "document";
                BillPrinter1 = "";
                lastcus = "";
                BarcodePrinter = "";
                BillPrinter2 = "";
                BillPrinter3 = "";
                BillPrinter4 = "";
                ShopName = "";
                SubName = "";
                address2 = "";
                ExcelFormat = "xlsx";
                address3 = "";
                CheckIn = "";
                CheckOut = "";
                TIN = "";
                WhatsAppNumber = "";
                Email = "";
                Logo = "";
                TelegramNo = "";
                // Telegram starts enabled even though TelegramNo is emptied just above, so the
                // flag and the number are reset independently.
                Telegram = true;
                TradeName = string.Empty;
                ForceAddItem = false;
                CST = "";
                form = "";
                billform1 = "";
                billform2 = "";
                billform3 = "";
                billform4 = "";
                Estform = "";
                Orderform = "";
                billform1Cust = "";
                billform2Cust = "";
                billform3Cust = "";
                billform4Cust = "";
                EstformCust = "";
                OrderformCust = "";
                ReturnformCust = "";

                estimate = "";
                bsd = "";
                barcode = "";
                // The null-conditional call skips clearing when BarcodeList is null. Otherwise the
                // existing collection is emptied in place, so anything holding or binding to that
                // same instance sees it become empty.
                BarcodeList?.Clear();
                _BarcodeListSelected = null;
                bundle = true;
                Tax = false;
                BookingDetShow = false;
                Taxi = true;
                Defrent = true;
                SpeedBoost = false;
                Syc = false;
                SyncPass = "";
                MultiPrice = true;
                outofstock = false;
                rountoff = false;
                UseSameItemLocation = false;
                ItemLocationId = "";
                currency = "";
                singlescan = true;
                Backup = true;
                Retiler = false;
                WriterName = false;
                PrnPrint = false;
                Booking = false;
                Ordering = false;
                Language = "";
                autoclosing = true;
                DeliveryNote = false;
                Estimate = false;
                OnlineDb = false;
                ChildPopup = false;
                stockonbill = false;
                noTax = false;
                Country = "";
                cess = false;
                cessinc = false;
                shipment = false;
                Customer = false;
                DCredit = false;
                PosM = false;
                Debug = false;
                TwoWay = false;
                CustCopy = false;
                PrintPreview = false;
                CounterClosing = false;
                ReportByClosing = false;
                SingleCounter = false;
                isSale = true;
                userlogs = false;
                printKOT = true;
                MasterKOT = false;
                EditItemNew = false;   // safer as default off; caller decides
                ItemsListCardView = true;  // caller decides layout preference
                // The WhatsApp promotion limit resets to a numeric 150 rather than to zero.
                WhatappPromoLimit = 150;
                WhatappGreetings = "";
                EmailEnable = false;
                EmailSale = false;
                SmtpHost = "";
                // 587 is the standard SMTP message-submission port, used together with the TLS
                // flag set a few lines below.
                SmtpPort = 587;
                SmtpUser = "";
                SmtpPassword = "";
                SmtpFromAddress = "";
                SmtpFromName = "";
                SmtpUseTls = true;     // secure default
                EmailGreetings = "";
                SettingsPassword = "";
                FileServerEnabled = false;
                FileServerShareRoot = "";
                FileServerLocalCache = "";
                // The L suffixes keep the multiplication in long arithmetic, and the result is 5 ×
                // 1024 = 5120 megabytes.
                FileServerCacheLimitMB = 5L * 1024L; // 5GB default

                AccountName = "";
                AccountNumber = "";
                BankName = "";
                BankBranch = "";
                BankIFSC = "";
                TCondition = "";
                // Both list resets use the null-conditional form, so a null PrinterList or
                // WhatsAppsCounterList is left as null instead of throwing.
                PrinterList?.Clear();
                WhatsAppsCounterList?.Clear();
                MasterFloorPrinter = false;
                AllOrderPrint = false;
                RunningOrderFloorPrint = false;
                CancelOrderFloorPrint = false;
                CounterBillPrint = false;
                PayLaterFloorPrint = false;
                AllOrderPrintPwa = true;
                RunningOrderFloorPrintPwa = true;
                CancelOrderFloorPrintPwa = true;
                CounterBillPrintPwa = true;
                FinalInvoiceFloorPrint = true;
                FinalInvoiceFloorPrintPwa = true;
                BlockPayLaterCounterDesktop = false;
                BlockPayLaterCounterPwa = false;
                BlockFinalInvoiceCounterDesktop = false;
                BlockFinalInvoiceCounterPwa = false;
                PayLaterFloorPrintPwa = true;
                // The chained assignment sets FloorDesktop6 to true and passes that value on to
                // FloorDesktop5. Each following line copies the value of the flag above it through
                // its getter, so desktop floors 1 to 6 all end up true.
                FloorDesktop5 = FloorDesktop6 = true;
                FloorDesktop4 = FloorDesktop5;
                FloorDesktop3 = FloorDesktop4;
                FloorDesktop2 = FloorDesktop3;
                FloorDesktop1 = FloorDesktop2;
                // The same chain covers desktop floors 7 to 12: FloorDesktop12 and FloorDesktop11
                // are set to true, then each lower number copies the one above it.
                FloorDesktop11 = FloorDesktop12 = true;
                FloorDesktop10 = FloorDesktop11;
                FloorDesktop9 = FloorDesktop10;
                FloorDesktop8 = FloorDesktop9;
                FloorDesktop7 = FloorDesktop8;
                // This repeats the cascade for the PWA floor flags 1 to 6, which all end up true.
                FloorPwa5 = FloorPwa6 = true;
                FloorPwa4 = FloorPwa5;
                FloorPwa3 = FloorPwa4;
                FloorPwa2 = FloorPwa3;
                FloorPwa1 = FloorPwa2;
                // PWA floors 7 to 12 are cascaded the same way, so all twelve PWA floor flags
                // start enabled.
                FloorPwa11 = FloorPwa12 = true;
                FloorPwa10 = FloorPwa11;
                FloorPwa9 = FloorPwa10;
                FloorPwa8 = FloorPwa9;
                FloorPwa7 = FloorPwa8;
                KotPrintOnDesktop = true;
                KotPrintOnPwa = true;
                MasterKotOnDesktop = true;
                MasterKotOnPwa = true;
                AddTimeP = "";
                Addamd = "";
                // The twelve floor printer names are cleared one by one and line up with the
                // twelve floor flags above.
                FloorPrinter1 = "";
                FloorPrinter2 = "";
                FloorPrinter3 = "";
                FloorPrinter4 = "";
                FloorPrinter5 = "";
                FloorPrinter6 = "";
                FloorPrinter7 = "";
                FloorPrinter8 = "";
                FloorPrinter9 = "";
                FloorPrinter10 = "";
                FloorPrinter11 = "";
                FloorPrinter12 = "";
                PrintKOTGroupPrinter = true;
                PrintKOTGroupCategory = false;  // default off — user opts in
                // The Paytm base URL and the "V1" version are the only Paytm values given a
                // non-empty default. The merchant and POS identifiers and the key start empty.
                PaytmURL = "https://securegw.paytm.in/";
                PaytmMID = "";
                PaytmPosId = "";
                PaytmKey = "";
                PaytmVersion = "V1";
                PaytmPosEnabled = false;
                PaytmPosPaymentMode = "CARD";
                PineLabsEnabled = false;
                PineLabsIntegrationType = "Cloud";
                PineLabsBaseUrl = "https://www.plutuscloudserviceuat.in:8201";
                PineLabsMerchantId = "";
                PineLabsSecurityToken = "";
                PineLabsClientId = "";
                PineLabsStoreId = "";
                // The serial defaults are COM1, 9600 baud, 8 data bits, no parity and one stop
                // bit. "None" and "One" match the member names of the .NET Parity and StopBits
                // enums.
                PineLabsComPort = "COM1";
                PineLabsBaudRate = 9600;
                PineLabsDataBits = 8;
                PineLabsParity = "None";
                PineLabsStopBits = "One";
                SPriceText = "MRP";
                PaytmClientId = "";
                GeideaEnabled = false;
                GeideaPublicKey = "";
                GeideaApiPassword = "";
                // The Geidea region and currency reset as a pair, KSA with SAR, and the ECR link
                // defaults to port 10009 with an empty IP.
                GeideaRegion = "KSA";
                GeideaCurrency = "SAR";
                GeideaCallbackUrl = "https://www.geidea.net";
                GeideaIntegrationType = "Checkout";
                GeideaEcrIp = "";
                GeideaEcrPort = 10009;

                staff_id = "";
                // Unlike the list resets above, this call has no null check. If ecom is null,
                // Dispose throws here and the assignments after it do not run.
                ecom.Dispose();

                PinPaymentGrid = false;
                // The RFID reader keeps a concrete IP and port after a reset rather than being
                // emptied.
                rfid_ip = "192.168.1.50";
                rfid_port = 10006;

                // The four order channels (table, delivery, takeaway and online) each have a bill
                // count and a KOT count, and all eight return to zero.
                tablePrintCount = 0;
                deliveryPrintCount = 0;
                takeawayPrintCount = 0;
                onlinePrintCount = 0;
                tablePrintKotCount = 0;
                deliveryPrintKotCount = 0;
                takeawayPrintKotCount = 0;
                onlinePrintKotCount = 0;
                MasterPrinterTable = "";
                MasterPrinterDelivery = "";
                MasterPrinterTakeAway = "";
                MasterPrinterOnline = "";
                welcomeScreen = false;
                CustDisplayId = "";
                CustDisplayAlwaysOpen = false;
                custDisplayWelcomeHeader = "";
                custDisplayWelcomeMessage = "";
                custDisplayFooterHeader1 = "";
                custDisplayFooterMessage1 = "";
                custDisplayFooterHeader2 = "";
                custDisplayFooterMessage2 = "";
                // All five customer display font sizes reset to the same value, 12.
                custDisplayWelcomeHeaderSize = 12;
                custDisplayWelcomeMessageSize = 12;
                custDisplayFooterHeaderSize = 12;
                custDisplayFooterMessageSize = 12;
                custDisplayBodyFontSize = 12;
                EnableNewCustPrint = false;
                NewCustPrinter = "";
                NewCustInterval = 5;
                // essl and ReportSettings are cleared without a null-conditional, so either one
                // being null would throw at its line.
                essl.Clear();
                BarOffset = 0;
                // The label width and height are kept as strings ("50", "25"), while the offset
                // and gaps are numeric zeros.
                BarW = "50";
                BarH = "25";
                BarGapV = 0;
                BarGapH = 0;
                BarTwoLable = false;
                BarPeel = false;
                BarCutter = false;
                BarPartialCutter = false;
                BarTear = true;
                PrnUseCustomTemplate = false;
                PrnTemplate = "";
                // TSPL is the label command language that PRN printing falls back to when no
                // custom template is in use.
                PrnLanguage = "TSPL";
                PrnXOffset = 0;
                IsDarkTheme = true;
                ItemAutoTranslate = false;
                // "ar" matches the Arabic counterpart fields below that hold the translated
                // business details.
                ItemTranslateLang = "ar";
                Bcd = false;
                BcdPort = "COM3";
                BcdLength = 20;
                AlwaysIsSale = true;
                MyInvoiceApiKey = string.Empty;
                MyInvoiceVenderId = string.Empty;
                MyInvoiceEnable = false;
                MultiPelbeVan = false; // Default to single PelbeVan
                ReportSettings.Clear();
                // The backup folder resets to the relative name "backup" rather than to an empty
                // string.
                BackupFolder = "backup";
                

            }
            #region RepotMaker

            /// <summary>
            /// The generator drops the leading underscore and capitalises the first letter to name
            /// each property. For example, _tIN becomes TIN and _subName becomes SubName, which are
            /// the names the Dispose above assigns to.
            /// </summary>
            [ObservableProperty] private int _SelectedTabIndex;
            [ObservableProperty]  private string _subName;
            [ObservableProperty]  private string _tradeName;
            [ObservableProperty]  private string _tIN;
            [ObservableProperty]  private string _whatsAppNumber;
            /// <summary>
            /// CrNo, Mobile and Post are not assigned by the Dispose above, so they keep their
            /// values across it.
            /// </summary>
            [ObservableProperty]  private string _crNo;
            [ObservableProperty]  private string _mobile;
            [ObservableProperty]  private string _email;
            [ObservableProperty]  private string _post;
            /// <summary>
            /// Each Ar field mirrors a Latin-script field above. None of these Arabic properties is
            /// assigned in Dispose, so they survive a reset unchanged.
            /// </summary>
            [ObservableProperty]  private string _shopNameAr;
            [ObservableProperty]  private string _tradeNameAr;
            [ObservableProperty]  private string _subNameAr;
            [ObservableProperty]  private string _address2Ar;
            [ObservableProperty]  private string _address3Ar;
            [ObservableProperty]  private string _address4Ar;
            [ObservableProperty]  private string _address5Ar;
            [ObservableProperty]  private string _postAr;
            [ObservableProperty]  private string _tINAr;
            [ObservableProperty]  private string _crNoAr;
            [ObservableProperty]  private string _whatsAppNumberAr;
            [ObservableProperty]  private string _mobileAr;
            [ObservableProperty]  private string _emailAr;
            #endregion

            #region Barcode Scanner to get GS1 QR code   
            /// <summary>
            /// CST is generated from this field and is reset to an empty string in Dispose.
            /// </summary>
            [ObservableProperty]  private string _CST;
            /// <summary>
            /// Bcd turns the scanner on or off, BcdPort names its serial port and BcdLength holds a
            /// length value. Dispose resets them to false, "COM3" and 20.
            /// </summary>
            [ObservableProperty] private bool _Bcd;
            [ObservableProperty]private string _BcdPort;
            [ObservableProperty] private int _BcdLength;
            #endregion
        }
    }
}

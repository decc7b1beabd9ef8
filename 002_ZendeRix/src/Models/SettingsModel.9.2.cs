/*
 * Defines MSet, a settings object whose fields hold defaults for shop identity and its Arabic
 * variants, printers, SMTP, payment terminals, per-floor KOT printing, database connections and
 * bill form lists. Fields marked [ObservableProperty] become public notifying properties through
 * the CommunityToolkit generator, so bound views refresh when they change, while plain
 * auto-properties raise no notification. Newtonsoft serializes the public members and skips those
 * marked [JsonIgnore], which hold runtime-only values such as the WhatsApp counter, last customer
 * and staff id. The nested BillJsonInfo and TataSmartFlo types raise change events by hand, and
 * only when a setter receives a different value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Newtonsoft.Json;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using static ZendeRix.Models.SettingsModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable
        {
            /// <summary>
            /// The toolkit generator calls this partial hook after GeideaEnabled has stored a new
            /// value. Raising PropertyChanged for "CardPosEnabled" makes anything bound to that
            /// name read it again, so the two stay in step. The string is not checked by the
            /// compiler, so it must match that property's name exactly.
            /// </summary>
            partial void OnGeideaEnabledChanged(bool value) => OnPropertyChanged("CardPosEnabled");

            /// <summary>
            /// JsonIgnore keeps the counter out of the JSON, so every deserialized MSet starts with
            /// the fresh WhatsAppNosCounter from this initializer rather than a restored one.
            /// </summary>
            [JsonIgnore]
            public WhatsAppNosCounter _WATemp { get; set; } = new WhatsAppNosCounter();

            /// <summary>
            /// Initialized inline so a newly constructed MSet never holds a null workflow object.
            /// </summary>
            private LeadWorkflowSettings _leadWorkflow = new LeadWorkflowSettings();
            /// <summary>
            /// These are plain auto-properties: they are serialized because they are public, but
            /// setting them raises no PropertyChanged, so a bound view does not see a change made
            /// from code. bankid is a string whose default is "0", not a number.
            /// </summary>
            public string barcode { get; set; } = "";
            public string bankid { get; set; } = "0";
            public double roundoffby { get; set; } = 1;
            public string roundoffbenefits { get; set; } = "auto";
            public string currency { get; set; } = "";

            // PWA Alert Settings
            private bool _pwaAlertsEnabled = true;
            private int _pwaAlertSeconds = 5; // 5 seconds default

            private string _ShopName = "PelbeVan v5.0";
            private string _sysid = "";
            /// <summary>
            /// The generator names each property from its field by dropping the underscore and
            /// upper-casing the first letter, so _subName becomes SubName and _tIN becomes TIN. The
            /// setter raises PropertyChanging and PropertyChanged only when the new value differs
            /// from the stored one.
            /// </summary>
            [ObservableProperty] private string _subName = "";
            private string _address2 = "";
            [ObservableProperty] private string _tradeName = string.Empty;
            private string _address3 = "";
            private string _address4 = "";
            private string _address5 = "";
            private string _itemUrl = "";
            [ObservableProperty] private string _tIN = "";
            [ObservableProperty] private string _whatsAppNumber = "";
            [ObservableProperty] private string _crNo = "";
            [ObservableProperty] private string _mobile = "";
            [ObservableProperty] private string _email = "";
            [ObservableProperty] private string _post = "";
            // Phase 14.6: Language-suffixed location fields
            [ObservableProperty] private string _shopNameAr = "";
            /// <summary>
            /// Each Ar field pairs with an unsuffixed field, for example _address2Ar with _address2
            /// and _shopNameAr with _ShopName. They all default to "", so an Arabic value that was
            /// never entered reads as an empty string, not null.
            /// </summary>
            [ObservableProperty] private string _tradeNameAr = "";
            [ObservableProperty] private string _subNameAr = "";
            [ObservableProperty] private string _address2Ar = "";
            [ObservableProperty] private string _address3Ar = "";
            [ObservableProperty] private string _address4Ar = "";
            [ObservableProperty] private string _address5Ar = "";
            [ObservableProperty] private string _postAr = "";
            [ObservableProperty] private string _tINAr = "";
            [ObservableProperty] private string _crNoAr = "";
            [ObservableProperty] private string _whatsAppNumberAr = "";
            [ObservableProperty] private string _mobileAr = "";
            [ObservableProperty] private string _emailAr = "";
            private string _Logo = "";
            [ObservableProperty] private string _CST = "";
            private string _bsd = "";
            //--------------------------------------//

            #region bardcode port and length
            [ObservableProperty] private string _BcdPort = "COM3";
            /// <summary>
            /// The port and length start at "COM3" and 20. Both are generated properties, so
            /// editing them in a bound form raises change notifications.
            /// </summary>
            [ObservableProperty] private int _BcdLength = 20;
            #endregion
            /// <summary>
            /// Both values start as empty strings, and [DefaultValue("")] records that same value
            /// as attribute metadata on the field.
            /// </summary>
            [DefaultValue("")][ObservableProperty] private string _syncPass = "";
            [DefaultValue("")][ObservableProperty] private string _counterPref = "";

            // BackUp On Saving
            private bool _singlescan = true;
            [ObservableProperty] private bool _Backup = true;
            [ObservableProperty] private string _Language = "";
            private bool _autoclosing = true;
            [ObservableProperty] private string _Country = "";
            [ObservableProperty] private bool _ZeroStock = true;
            [ObservableProperty] private string _ExcelFormat = "xls";
            [ObservableProperty] private string _SmtpHost = "";
            /// <summary>
            /// Port 587 with SmtpUseTls on by default is the usual mail-submission setup with TLS.
            /// Changing one of these does not change the other.
            /// </summary>
            [ObservableProperty] private int _SmtpPort = 587;
            [ObservableProperty] private string _SmtpUser = "";
            [ObservableProperty] private string _SmtpPassword = "";
            [ObservableProperty] private string _SmtpFromAddress = "";
            [ObservableProperty] private string _SmtpFromName = "";
            [ObservableProperty] private bool _SmtpUseTls = true;
            [ObservableProperty] private string _EmailGreetings = "";
            private bool _RecCloseWindowCheck = true;
            [ObservableProperty] private bool _PLClosingStock = true;


            /// <summary>
            /// The JSON key is the property name exactly as spelled, so renaming it would stop
            /// previously saved values from loading into it.
            /// </summary>
            public Boolean rountoffCash { get; set; } = true;
            // Report Columns Visibility Settings
            [ObservableProperty] private System.Collections.Generic.List<ReportExportSettings> _reportSettings = new();
            /// <summary>
            /// JsonIgnore means the value is never saved, so it is "" again after every load.
            /// </summary>
            [JsonIgnore] public string lastcus { get; set; } = "";
            /// <summary>
            /// 25 is the default result cap. As an auto-property, it does not notify when changed.
            /// </summary>
            public int searchLimit { get; set; } = 25;
            private bool _isSale = true;


            private string _itemLocationId = "";

            [ObservableProperty] private bool _printKOTx = true;
            private bool _printKOT = true;

            

            /// <summary>
            /// Label height and width are kept as strings ("25" and "50"), so any arithmetic on
            /// them needs a parse first.
            /// </summary>
            [ObservableProperty] private string _barH = "25";
            [ObservableProperty] private string _barW = "50";
            [ObservableProperty] private int _pageSize = 100;
            [ObservableProperty] private bool _barTear = true;
            [ObservableProperty] private string _prnTemplate = "";
            [ObservableProperty] private string _prnLanguage = "TSPL";
            [ObservableProperty] private string _batchFormat = "randomstring";
            [ObservableProperty] private string _batchPref = "";
            [ObservableProperty] private string _batchSuff = "";
            [ObservableProperty] private string _sPriceText = "MRP";
            [ObservableProperty] private string _whatappApi = "http://wa-api.com:5005";
            [ObservableProperty] private int _whatappPromoLimit = 150;
            [ObservableProperty] private string _whatappGreetings = "";
            private string _AddTimeP = "";
            private string _Addamd = "";
            
            // File Transfer Settings
            private string _FileServerShareRoot = "";
            private string _FileServerLocalCache = "";
            /// <summary>
            /// 5120 MB is 5 × 1024, which is the 5 GB named in the comment. The type is long, so
            /// larger limits will not overflow an int.
            /// </summary>
            private long _FileServerCacheLimitMB = 5120; // 5 GB default
            [ObservableProperty] public string _extTime = "";
            private bool _Telegram = true;
            [ObservableProperty] private string _telegramNo = "";
            /// <summary>
            /// The default is 10. This is a plain field with no generated property.
            /// </summary>
            private int _TabOrderSec = 10;
            [ObservableProperty] private string _settingsPassword = "";
            [ObservableProperty] private string _billPrinter1 = "";
            [ObservableProperty] private string _masterPrinter = "";
            [ObservableProperty] private string _taxType = "GST";
            [ObservableProperty] private string _barcodePrinter = "";
            [ObservableProperty] private string _estimatePrinter = "";
            [ObservableProperty] private string _orderPrinter = "";
            [ObservableProperty] private string _billPrinter2 = "";
            [ObservableProperty] private string _billPrinter3 = "";
            [ObservableProperty] private string _billPrinter4 = "";
            [ObservableProperty] private string _kOTPrinterLocal = "";
            [ObservableProperty] private bool _kotPrintOnDesktop = true;
            [ObservableProperty] private bool _kotPrintOnPwa = true;
            [ObservableProperty] private bool _masterKotOnDesktop = true; // New setting for master KOT desktop
            [ObservableProperty] private bool _masterKotOnPwa = true; // New setting for master KOT PWA
            [ObservableProperty] private string _printMethod = "document"; //Document  //Normal  //Printer
            /// <summary>
            /// Not serialized, so the staff id is "" after every load and has to be set again at
            /// runtime.
            /// </summary>
            [JsonIgnore] public string staff_id { get; set; } = "";
            [ObservableProperty] private string _custDisplayId = "";
            private string _custDisplayWelcomeHeader = "";
            private string _custDisplayWelcomeMessage = "";
            private string _custDisplayFooterHeader1 = "";
            private string _custDisplayFooterMessage1 = "";
            private string _custDisplayFooterHeader2 = "";
            private string _custDisplayFooterMessage2 = "";
            /// <summary>
            /// All five customer-display font sizes start at 12. The header and message texts they
            /// size start empty.
            /// </summary>
            private int _custDisplayWelcomeHeaderSize = 12;
            private int _custDisplayWelcomeMessageSize = 12;
            private int _custDisplayFooterHeaderSize = 12;
            private int _custDisplayFooterMessageSize = 12;
            private int _custDisplayBodyFontSize = 12;
            [ObservableProperty] private int _newCustInterval = 5;
            [ObservableProperty] private string _newCustPrinter = "";
            private string _dt3Group = "Vat";

            // Bank and terms details
            [ObservableProperty] private string _accountName = string.Empty;
            [ObservableProperty] private string _accountNumber = string.Empty;
            [ObservableProperty] private string _bankName = string.Empty;
            [ObservableProperty] private string _bankBranch = string.Empty;
            [ObservableProperty] private string _bankIFSC = string.Empty;
            [ObservableProperty] private string _upiVpa = string.Empty;
            [ObservableProperty] private string _tCondition = "";

            [ObservableProperty] private bool _editItemNew = true;
            /// <summary>
            /// The search mode defaults to "Item", and each of the five Sear flags below starts
            /// true, so every field they cover is enabled until turned off. None of them notify on
            /// change.
            /// </summary>
            public string POSSearchType { get; set; } = "Item";
            public bool SearUID { get; set; } = true;
            public bool SearCode { get; set; } = true;
            public bool SearName { get; set; } = true;

            public bool SearDescri { get; set; } = true;
            public bool SearNameAli { get; set; } = true;

            [ObservableProperty] private bool _itemsListCardView = true;
            private string _rfid_ip = "";

            /// <summary>
            /// The RFID port defaults to 10006 while the address stays empty.
            /// </summary>
            private int _rfid_port = 10006;
            [ObservableProperty] private string _checkIn = "";
            [ObservableProperty] private string _checkOut = "";

            //Master Printer adding Because the printer can be divided on Master Print
            [ObservableProperty] private string _masterPrinterTable = "";
            [ObservableProperty] private string _masterPrinterDelivery = "";
            [ObservableProperty] private string _masterPrinterTakeAway = "";
            [ObservableProperty] private string _masterPrinterOnline = "";
            public int voiceAlternate { get; set; } = 1;
            public int voiceVolume { get; set; } = 50;
            /// <summary>
            /// UI and the objects below are created with the MSet, so a freshly constructed
            /// instance never holds null for them. A JSON null would still replace them on load.
            /// </summary>
            public UISettings UI { get; set; } = new UISettings();


            private TataSmartFlo _tataSmartFlo = new();
            private PhonePeDqr _phonePe = new();
            private PaytmQr _paytm = new();

            // QR Settings
            private string _qrProvider = "Normal Dynamic QR";
            /// <summary>
            /// This list is get-only and JsonIgnore, so it is never written or read from JSON. Its
            /// single entry equals the default of _qrProvider, so the default choice is always
            /// present in the list.
            /// </summary>
            [JsonIgnore] public ObservableCollection<string> AvailableQrProviders { get; } = new ObservableCollection<string> { "Normal Dynamic QR" };

            // Paytm POS Direct Integration Settings
            [ObservableProperty] private string _paytmURL = "https://securegw.paytm.in/";
            [ObservableProperty] private string _paytmMID = "";
            [ObservableProperty] private string _paytmPosId = "";
            [ObservableProperty] private string _paytmKey = "";
            [ObservableProperty] private string _paytmVersion = "V1";
            [ObservableProperty] private string _paytmClientId = "";
            [ObservableProperty] private string _paytmPosPaymentMode = "CARD"; // CARD or CASH

            // Pine Labs Setting Properties
            [ObservableProperty] private string _pineLabsIntegrationType = "Cloud"; // Cloud, Standalone
            [ObservableProperty] private string _pineLabsBaseUrl = "https://www.plutuscloudserviceuat.in:8201";
            [ObservableProperty] private string _pineLabsMerchantId = "";
            [ObservableProperty] private string _pineLabsSecurityToken = "";
            [ObservableProperty] private string _pineLabsClientId = "";
            [ObservableProperty] private string _pineLabsStoreId = "";
            // Serial Settings
            [ObservableProperty] private string _pineLabsComPort = "COM1";
            /// <summary>
            /// 9600 baud, 8 data bits, parity "None" and stop bits "One" together give the common
            /// 8N1 serial frame. The last two are stored as text.
            /// </summary>
            [ObservableProperty] private int _pineLabsBaudRate = 9600;
            [ObservableProperty] private int _pineLabsDataBits = 8;
            [ObservableProperty] private string _pineLabsParity = "None";
            [ObservableProperty] private string _pineLabsStopBits = "One";

            // Geidea Setting Properties
            [ObservableProperty] private string _geideaPublicKey = "";
            [ObservableProperty] private string _geideaApiPassword = "";
            [ObservableProperty] private string _geideaRegion = "KSA"; // KSA, UAE
            [ObservableProperty] private string _geideaCurrency = "SAR"; // SAR, AED
            [ObservableProperty] private string _geideaCallbackUrl = "https://www.geidea.net";
            [ObservableProperty] private string _geideaIntegrationType = "Checkout"; // Standalone, Checkout
            [ObservableProperty] private string _geideaEcrIp = "";
            /// <summary>
            /// The ECR port defaults to 10009, but the IP is empty until it is configured.
            /// </summary>
            [ObservableProperty] private int _geideaEcrPort = 10009;

            //it to make unique for every device version5
            public ObservableCollection<BillJsonInfo> BillList1 { get; set; } = new();
            /// <summary>
            /// Newtonsoft's default handling adds deserialized items into the collection created
            /// here. Assigning a new collection raises no notification, because these are plain
            /// auto-properties, so a view bound to the previous instance keeps showing that one.
            /// </summary>
            public ObservableCollection<BillJsonInfo> BillList2 { get; set; } = new();
            public ObservableCollection<BillJsonInfo> BillList3 { get; set; } = new();
            public ObservableCollection<BillJsonInfo> BillList4 { get; set; } = new();
            public ObservableCollection<BillJsonInfo> EstimateList { get; set; } = new();
            public ObservableCollection<BillJsonInfo> OrderFormList { get; set; } = new();
            public ObservableCollection<BillJsonInfo> ReturnFormList { get; set; } = new();
            public ObservableCollection<BillJsonInfo> BarcodeList { get; set; } = new();
            /// <summary>
            /// "Normal" is one of the values BillJsonInfo.PrintTypes offers, so the default matches
            /// an available choice.
            /// </summary>
            private string _barcodePrintType = "Normal";
            private string _billform1 = "";
            private string _billform2 = "";
            private string _billform3 = "";
            private string _billform4 = "";

            private string _Estform = "";
            private string _Orderform = "";
            private string _Returnform = "";

            // -------------- Customer Entry Forms --------------
            private string _billform1Cust = "";
            /// <summary>
            /// The Cust variants sit beside _billform1 through _billform4 with the same empty
            /// defaults. Only the estimate, order and return ones generate notifying properties.
            /// </summary>
            private string _billform2Cust = "";
            private string _billform3Cust = "";
            private string _billform4Cust = "";
            [ObservableProperty] private string _estformCust = "";
            [ObservableProperty] private string _orderformCust = "";
            [ObservableProperty] private string _returnformCust = "";
            private string _form = "";
            private string _estimate = "";
            //---------------------------------------------------------
            public ObservableCollection<EsslModel> essl { get; set; } = new();
            /// <summary>
            /// Dark theme is on by default.
            /// </summary>
            private bool _IsDarkTheme = true;


            /// <summary>
            /// Items are translated to "ar" by default, and AlwaysIsSale starts true.
            /// </summary>
            public string ItemTranslateLang { get; set; } = "ar";
            public bool AlwaysIsSale { get; set; } = true;

            //-------------------- MY INVOICE SETTINGS ----------------------//
            [ObservableProperty] private string _myInvoiceApiKey = string.Empty;
            [ObservableProperty] private string _myInvoiceVenderId = string.Empty;

            #region  Customer Report Common

            /// <summary>
            /// Created inline so customer report settings are never null on a new MSet.
            /// </summary>
            public CusReport _CusReport { get; set; } = new CusReport();


            #endregion

            #region Db Connection Strings

            /// <summary>
            /// MainDb, Cen and Sync are three separate Dbconfig instances, so changing one
            /// connection never alters the others.
            /// </summary>
            public Dbconfig MainDb { get; set; } = new Dbconfig();
            public Dbconfig Cen { get; set; } = new Dbconfig();
            public Dbconfig Sync { get; set; } = new Dbconfig();
            public WooSettings Woo { get; set; } = new WooSettings();

            #endregion

            // Backup Settings
            [ObservableProperty] private string _backupFolder = "backup";

            // ---------------- PWA KOT Print Options ----------------
            // Set to false to disable printing KOT for that type when the corresponding action occurs on the PWA
            [ObservableProperty] private bool _allOrderPrintPwa = true; // All Orders print
            /// <summary>
            /// All the PWA print switches start true, so every listed action prints until one is
            /// turned off.
            /// </summary>
            [ObservableProperty] private bool _runningOrderFloorPrintPwa = true; // Running Order button print
            [ObservableProperty] private bool _cancelOrderFloorPrintPwa = true; // Cancel Order button print
            [ObservableProperty] private bool _counterBillPrintPwa = true; // Save Bill print
            [ObservableProperty] private bool _finalInvoiceFloorPrint = true; // Save Bill print
            [ObservableProperty] private bool _finalInvoiceFloorPrintPwa = true; // Save Bill print
            [ObservableProperty] private bool _payLaterFloorPrintPwa = true; // Pay Later print

            // Per-floor scopes for KOT printing
            [ObservableProperty] private bool _floorDesktop1 = true;
            /// <summary>
            /// Floors are numbered 1 to 12, and each number has one desktop flag, one PWA flag and
            /// one printer field. Every flag starts true, so printing is enabled on every floor and
            /// both front ends by default.
            /// </summary>
            [ObservableProperty] private bool _floorDesktop2 = true;
            [ObservableProperty] private bool _floorDesktop3 = true;
            [ObservableProperty] private bool _floorDesktop4 = true;
            [ObservableProperty] private bool _floorDesktop5 = true;
            [ObservableProperty] private bool _floorDesktop6 = true;
            [ObservableProperty] private bool _floorDesktop7 = true;
            [ObservableProperty] private bool _floorDesktop8 = true;
            [ObservableProperty] private bool _floorDesktop9 = true;
            [ObservableProperty] private bool _floorDesktop10 = true;
            [ObservableProperty] private bool _floorDesktop11 = true;
            [ObservableProperty] private bool _floorDesktop12 = true;
            [ObservableProperty] private bool _floorPwa1 = true;
            [ObservableProperty] private bool _floorPwa2 = true;
            [ObservableProperty] private bool _floorPwa3 = true;
            [ObservableProperty] private bool _floorPwa4 = true;
            [ObservableProperty] private bool _floorPwa5 = true;
            [ObservableProperty] private bool _floorPwa6 = true;
            [ObservableProperty] private bool _floorPwa7 = true;
            [ObservableProperty] private bool _floorPwa8 = true;
            [ObservableProperty] private bool _floorPwa9 = true;
            [ObservableProperty] private bool _floorPwa10 = true;
            [ObservableProperty] private bool _floorPwa11 = true;
            [ObservableProperty] private bool _floorPwa12 = true;

            // Per-floor printers (override master printer when set)
            [ObservableProperty] private string _floorPrinter1 = "";
            /// <summary>
            /// An empty string means no per-floor printer has been chosen for that number.
            /// </summary>
            [ObservableProperty] private string _floorPrinter2 = "";
            [ObservableProperty] private string _floorPrinter3 = "";
            [ObservableProperty] private string _floorPrinter4 = "";
            [ObservableProperty] private string _floorPrinter5 = "";
            [ObservableProperty] private string _floorPrinter6 = "";
            [ObservableProperty] private string _floorPrinter7 = "";
            [ObservableProperty] private string _floorPrinter8 = "";
            [ObservableProperty] private string _floorPrinter9 = "";
            [ObservableProperty] private string _floorPrinter10 = "";
            [ObservableProperty] private string _floorPrinter11 = "";
            [ObservableProperty] private string _floorPrinter12 = "";
            /// <summary>
            /// Group-printer KOT output is on by default, and the group order text starts empty.
            /// </summary>
            [ObservableProperty] private bool _printKOTGroupPrinter = true;
            [ObservableProperty] private string _kotGroupOrder = "";

            /// <summary>
            /// Raises PropertyChanged by hand instead of deriving from ObservableObject. Only
            /// IsDefault and PrintType notify; Name and PrintTypes do not.
            /// </summary>
            public class BillJsonInfo : INotifyPropertyChanged
            {
                private bool _IsDefault;
                public event PropertyChangedEventHandler PropertyChanged;
                /// <summary>
                /// The null-conditional invoke means raising the event with no subscribers does
                /// nothing instead of throwing.
                /// </summary>
                protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

                /// <summary>
                /// The setters pass the literal "IsDefault" rather than relying on
                /// CallerMemberName, so renaming the property without updating the string breaks
                /// its notifications. Assigning the current value returns early and raises nothing.
                /// </summary>
                public bool IsDefault { get => _IsDefault; set { if (_IsDefault == value) return; _IsDefault = value; OnPropertyChanged("IsDefault"); } }
                /// <summary>
                /// JsonIgnore keeps the option list out of the JSON. Each read builds a new
                /// two-element array, so two reads never return the same instance.
                /// </summary>
                [JsonIgnore] public string[] PrintTypes => new string[] { "Normal", "PRN Barcode" };
                public string PrintType { get => _PrintType; set { if (_PrintType == value) return; _PrintType = value; OnPropertyChanged("PrintType"); } }
                /// <summary>
                /// Name is a plain auto-property, so a rename is not announced to bound views.
                /// </summary>
                public string Name { get; set; } = "";
                /// <summary>
                /// Defaults to "Normal", the first entry of PrintTypes.
                /// </summary>
                private string _PrintType = "Normal";
            }

            public partial class TataSmartFlo : INotifyPropertyChanged, IDisposable
            {
                /// <summary>
                /// The enable, apiUrl and key setters each compare the new value with the old and
                /// raise PropertyChanged only when it differs, using literal names that must match
                /// the property names.
                /// </summary>
                private bool _enable;
                public event PropertyChangedEventHandler PropertyChanged;
                protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

                /// <summary>
                /// The lowercase property names are also the JSON keys Newtonsoft writes and reads
                /// for this object.
                /// </summary>
                public bool enable { get => _enable; set { if (_enable == value) return; _enable = value; OnPropertyChanged("enable"); } }
                public string apiUrl { get => _apiUrl; set { if (_apiUrl == value) return; _apiUrl = value; OnPropertyChanged("apiUrl"); } }
                public string key { get => _key; set { if (_key == value) return; _key = value; OnPropertyChanged("key"); } }

                /// <summary>
                /// Dispose clears the settings through the public setters rather than the fields.
                /// Each value that actually changes therefore raises PropertyChanged; for example,
                /// an enabled instance sees enable go from true to false and notifies. A second
                /// call raises nothing, because every value already equals its target.
                /// </summary>
                public void Dispose()
                {
                    enable = false;
                    apiUrl = "";
                    key = "";
                }
            }

        }

    }
}

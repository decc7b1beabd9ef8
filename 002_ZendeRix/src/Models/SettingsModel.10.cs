/*
 * Holds the application's settings as one mutable object, MSet, nested inside SettingsModel, with
 * field initializers supplying the values a new instance starts from. Fields tagged
 * [ObservableProperty] become public properties generated by CommunityToolkit.Mvvm that raise
 * change notifications for bound views. Plain auto-properties, nested config objects and
 * ObservableCollection lists are exposed directly without notification of their own. Members
 * tagged Newtonsoft.Json.JsonIgnore stay out of JSON written or read through Newtonsoft.Json, so
 * they hold only run-time state. The nested BillJsonInfo implements INotifyPropertyChanged by hand
 * so that changes to IsDefault and PrintType on a list row can update a bound view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ZendeRix;
using ZendeRix.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject,IDisposable
        {
            /// <summary>
            /// Kept out of JSON, so a deserialized instance keeps the fresh counter from this
            /// initializer instead of a saved one; the public setter still lets callers replace it.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public WhatsAppNosCounter _WATemp { get; set; } = new WhatsAppNosCounter();
            /// <summary>
            /// Created eagerly, so the field is not null on a new instance.
            /// </summary>
            SettingsModel.LeadWorkflowSettings _leadWorkflow = new SettingsModel.LeadWorkflowSettings();



            /// <summary>
            /// Alert flag and alert interval default to on and 5; nothing here checks the range of
            /// the interval.
            /// </summary>
            bool _pwaAlertsEnabled = true;
            int _pwaAlertSeconds = 5;

            /// <summary>
            /// A plain private field with no generator attribute, so no property is generated from
            /// it in this class.
            /// </summary>
            string _ShopName = "PelbeVan v5.0";
            string _sysid = "";

            /// <summary>
            /// The generator turns _subName into a public SubName property whose setter compares
            /// the new and current values, raises PropertyChanging and PropertyChanged only when
            /// they differ, and calls the partial OnSubNameChanging and OnSubNameChanged hooks.
            /// </summary>
            [ObservableProperty]
            string _subName = "";

            string _address2 = "";

            [ObservableProperty]
            string _tradeName = string.Empty;

            string _address3 = "";

            string _address4 = "";
            string _address5 = "";
            string _itemUrl = "";

            /// <summary>
            /// Generated names drop the underscore and upper-case the first letter, so _tIN becomes
            /// TIN and _crNo becomes CrNo.
            /// </summary>
            [ObservableProperty]
            string _tIN = "";

            [ObservableProperty]
            string _whatsAppNumber = "";
            [ObservableProperty]
            string _crNo = "";
            [ObservableProperty]
            string _mobile = "";
            [ObservableProperty]
            string _email = "";
            [ObservableProperty]
            string _post = "";


            /// <summary>
            /// This Ar-suffixed group has one field for each of the thirteen fields from _ShopName
            /// to _email, but here all of these are observable while _ShopName and _address2 to
            /// _address5 are plain fields.
            /// </summary>
            [ObservableProperty]
            string _shopNameAr = "";

            [ObservableProperty]
            string _tradeNameAr = "";

            [ObservableProperty]
            string _subNameAr = "";

            [ObservableProperty]
            string _address2Ar = "";

            [ObservableProperty]
            string _address3Ar = "";

            [ObservableProperty]
            string _address4Ar = "";
            [ObservableProperty]
            string _address5Ar = "";
            [ObservableProperty]
            string _postAr = "";
            [ObservableProperty]
            string _tINAr = "";
            [ObservableProperty]
            string _crNoAr = "";
            [ObservableProperty]
            string _whatsAppNumberAr = "";
            [ObservableProperty]
            string _mobileAr = "";
            [ObservableProperty]
            string _emailAr = "";


            string _Logo = "";
            /// <summary>
            /// The generator keeps the casing after the underscore, so _CST becomes CST and
            /// _BcdPort becomes BcdPort.
            /// </summary>
            [ObservableProperty]
            string _CST = "";
            string _bsd = "";
            /// <summary>
            /// Device defaults: port COM3, length 20 and baud 2400.
            /// </summary>
            [ObservableProperty]
            string _BcdPort = "COM3";
            [ObservableProperty]
            int _BcdLength = 20;
            [ObservableProperty]
            string _BcdType = "";
            [ObservableProperty]
            int _BcdLedBaud = 2400;
            /// <summary>
            /// Plain auto-properties such as barcode and bankid raise no change notification;
            /// bankid is a string whose default is "0", not a number.
            /// </summary>
            public string barcode { get; set; } = "";
            public string bankid { get; set; } = "0";
            /// <summary>
            /// DefaultValue records the same empty string as the initializer.
            /// </summary>
            [ObservableProperty]
            [System.ComponentModel.DefaultValue("")]
            string _syncPass = "";

            [ObservableProperty]
            bool _failureAutoManualSync = true;
            [ObservableProperty]
            [System.ComponentModel.DefaultValue("")]
            string _counterPref = "";
            /// <summary>
            /// roundoffby is a double starting at 1, set alongside the "auto" mode string in
            /// roundoffbenefits.
            /// </summary>
            public double roundoffby { get; set; } = 1;
            public string roundoffbenefits { get; set; } = "auto";
            public string currency { get; set; } = "";
            bool _singlescan = true;
            [ObservableProperty]
            bool _Backup = true;
            [ObservableProperty]
            string _Language = "";
            bool _autoclosing = true;
            string _DeliveryOrderInvoiceTypes = "All";
            [ObservableProperty]
            string _Country = "";
            [ObservableProperty]
            bool _ZeroStock = true;
            /// <summary>
            /// Stored as the text "xls", not as an enum.
            /// </summary>
            [ObservableProperty]
            string _ExcelFormat = "xls";
            [ObservableProperty]
            string _SmtpHost = "";
            /// <summary>
            /// 587 is the standard mail-submission port, matched here with TLS switched on by
            /// default.
            /// </summary>
            [ObservableProperty]
            int _SmtpPort = 587;
            [ObservableProperty]
            string _SmtpUser = "";
            [ObservableProperty]
            string _SmtpPassword = "";
            [ObservableProperty]
            string _SmtpFromAddress = "";
            [ObservableProperty]
            string _SmtpFromName = "";
            [ObservableProperty]
            bool _SmtpUseTls = true;
            [ObservableProperty]
            string _EmailGreetings = "";
            bool _RecCloseWindowCheck = true;
            [ObservableProperty]
            bool _PLClosingStock = true;
            public bool rountoffCash { get; set; } = true;
            /// <summary>
            /// Plain fields like _isSale and _itemLocationId have no generated property in this
            /// class.
            /// </summary>
            bool _isSale = true;
            string _itemLocationId = "";
            /// <summary>
            /// _printKOTx and _printKOT are separate fields; only _printKOTx gets a generated
            /// PrintKOTx property, so setting one does not change the other.
            /// </summary>
            [ObservableProperty]
            bool _printKOTx = true;


            bool _printKOT = true;

            /// <summary>
            /// Label height and width are stored as numeric text ("25", "50"), while pageSize is a
            /// real int of 100.
            /// </summary>
            [ObservableProperty]
            string _barH = "25";
            [ObservableProperty]
            string _barW = "50";
            [ObservableProperty]
            int _pageSize = 100;
            [ObservableProperty]
            bool _barTear = true;
            [ObservableProperty]
            string _prnTemplate = "";
            [ObservableProperty]
            string _prnLanguage = "TSPL";

            /// <summary>
            /// Batch naming defaults to the "randomstring" format, with empty prefix and suffix.
            /// </summary>
            [ObservableProperty]
            string _batchFormat = "randomstring";
            [ObservableProperty]
            string _batchPref = "";
            [ObservableProperty]
            string _batchSuff = "";
            [ObservableProperty]
            string _sPriceText = "MRP";
            /// <summary>
            /// The default endpoint is a full base address with scheme and port; the promo limit
            /// defaults to 150.
            /// </summary>
            [ObservableProperty]
            string _whatappApi = "http://wa-api.com:5005";
            [ObservableProperty]
            int _whatappPromoLimit = 150;
            [ObservableProperty]
            string _whatappGreetings = "";
            string _AddTimeP = "";
            string _Addamd = "";
            string _FileServerShareRoot = "";
            string _FileServerLocalCache = "";
            /// <summary>
            /// Cache limit in megabytes: 5 * 1024 = 5120, held as a long.
            /// </summary>
            long _FileServerCacheLimitMB = 5 * 1024;
            /// <summary>
            /// Unlike the other backing fields this one is public, so callers see both the field
            /// and the generated ExtTime property.
            /// </summary>
            [ObservableProperty]
            public string _extTime = "";


            bool _Telegram = true;


            [ObservableProperty]
            string _telegramNo = "";
            [ObservableProperty]
            string _settingsPassword = "";
            /// <summary>
            /// Four numbered bill printer slots, each an empty string until set.
            /// </summary>
            [ObservableProperty]
            string _billPrinter1 = "";
            [ObservableProperty]
            string _masterPrinter = "";
            /// <summary>
            /// Tax type is free text, defaulting to "GST".
            /// </summary>
            [ObservableProperty]
            string _taxType = "GST";
            [ObservableProperty]
            string _barcodePrinter = "";
            [ObservableProperty]
            string _estimatePrinter = "";
            [ObservableProperty]
            string _orderPrinter = "";
            [ObservableProperty]
            string _billPrinter2 = "";
            [ObservableProperty]
            string _billPrinter3 = "";
            [ObservableProperty]
            string _billPrinter4 = "";




            /// <summary>
            /// Generated as KOTPrinterLocal, since only the first letter after the underscore is
            /// upper-cased.
            /// </summary>
            [ObservableProperty]
            string _kOTPrinterLocal = "";
            /// <summary>
            /// Separate desktop and PWA switches for KOT and master KOT printing, all on by
            /// default.
            /// </summary>
            [ObservableProperty]
            bool _kotPrintOnDesktop = true;
            [ObservableProperty]
            bool _kotPrintOnPwa = true;
            [ObservableProperty]
            bool _masterKotOnDesktop = true;
            [ObservableProperty]
            bool _masterKotOnPwa = true;

            /// <summary>
            /// Print method is a string, defaulting to "document".
            /// </summary>
            [ObservableProperty]
            string _printMethod = "document";

            string _dt3Group = "Vat";
            /// <summary>
            /// Bank and payment-address fields start as string.Empty and are all observable.
            /// </summary>
            [ObservableProperty]
            string _accountName = string.Empty;
            [ObservableProperty]
            string _accountNumber = string.Empty;
            [ObservableProperty]
            string _bankName = string.Empty;
            [ObservableProperty]
            string _bankBranch = string.Empty;
            [ObservableProperty]
            string _bankIFSC = string.Empty;
            [ObservableProperty]
            string _upiVpa = string.Empty;
            [ObservableProperty]
            string _tCondition = "";

            /// <summary>
            /// Excluded from JSON, so it resets to empty each time settings are loaded.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public string lastcus { get; set; } = "";
            /// <summary>
            /// Search results default to 25 rows; the tab order interval below defaults to 10.
            /// </summary>
            public int searchLimit { get; set; } = 25;
            int _TabOrderSec = 10;
            public CusReport _CusReport { get; set; } = new CusReport();

            /// <summary>
            /// MainDb, Cen and Sync are three separate Dbconfig instances, so changing one does not
            /// affect the others.
            /// </summary>
            public Dbconfig MainDb { get; set; } = new Dbconfig();
            public Dbconfig Cen { get; set; } = new Dbconfig();
            public Dbconfig Sync { get; set; } = new Dbconfig();
            public WooSettings Woo { get; set; } = new WooSettings();



            /// <summary>
            /// Per-document PWA and floor print switches, all on by default.
            /// </summary>
            [ObservableProperty]
            bool _allOrderPrintPwa = true;
            [ObservableProperty]
            bool _runningOrderFloorPrintPwa = true;
            [ObservableProperty]
            bool _cancelOrderFloorPrintPwa = true;
            [ObservableProperty]
            bool _counterBillPrintPwa = true;
            [ObservableProperty]
            bool _finalInvoiceFloorPrint = true;
            [ObservableProperty]
            bool _finalInvoiceFloorPrintPwa = true;
            [ObservableProperty]
            bool _payLaterFloorPrintPwa = true;

            /// <summary>
            /// Twelve numbered floor slots: one desktop flag, one PWA flag and one printer name for
            /// each number from 1 to 12.
            /// </summary>
            [ObservableProperty]
            bool _floorDesktop1 = true;
            [ObservableProperty]
            bool _floorDesktop2 = true;
            [ObservableProperty]
            bool _floorDesktop3 = true;
            [ObservableProperty]
            bool _floorDesktop4 = true;
            [ObservableProperty]
            bool _floorDesktop5 = true;
            [ObservableProperty]
            bool _floorDesktop6 = true;
            [ObservableProperty]
            bool _floorDesktop7 = true;
            [ObservableProperty]
            bool _floorDesktop8 = true;
            [ObservableProperty]
            bool _floorDesktop9 = true;
            [ObservableProperty]
            bool _floorDesktop10 = true;
            [ObservableProperty]
            bool _floorDesktop11 = true;
            [ObservableProperty]
            bool _floorDesktop12 = true;
            /// <summary>
            /// PWA flags for the same twelve floor numbers.
            /// </summary>
            [ObservableProperty]
            bool _floorPwa1 = true;
            [ObservableProperty]
            bool _floorPwa2 = true;
            [ObservableProperty]
            bool _floorPwa3 = true;
            [ObservableProperty]
            bool _floorPwa4 = true;
            [ObservableProperty]
            bool _floorPwa5 = true;
            [ObservableProperty]
            bool _floorPwa6 = true;
            [ObservableProperty]
            bool _floorPwa7 = true;
            [ObservableProperty]
            bool _floorPwa8 = true;
            [ObservableProperty]
            bool _floorPwa9 = true;
            [ObservableProperty]
            bool _floorPwa10 = true;
            [ObservableProperty]
            bool _floorPwa11 = true;
            [ObservableProperty]
            bool _floorPwa12 = true;

            /// <summary>
            /// Printer names for the same twelve floor numbers.
            /// </summary>
            [ObservableProperty]
            string _floorPrinter1 = "";
            [ObservableProperty]
            string _floorPrinter2 = "";
            [ObservableProperty]
            string _floorPrinter3 = "";
            [ObservableProperty]
            string _floorPrinter4 = "";
            [ObservableProperty]
            string _floorPrinter5 = "";
            [ObservableProperty]
            string _floorPrinter6 = "";
            [ObservableProperty]
            string _floorPrinter7 = "";
            [ObservableProperty]
            string _floorPrinter8 = "";
            [ObservableProperty]
            string _floorPrinter9 = "";
            [ObservableProperty]
            string _floorPrinter10 = "";
            [ObservableProperty]
            string _floorPrinter11 = "";
            [ObservableProperty]
            string _floorPrinter12 = "";

            /// <summary>
            /// KOT group printing is on by default; the group order is free text, empty by default.
            /// </summary>
            [ObservableProperty]
            bool _printKOTGroupPrinter = true;
            [ObservableProperty]
            string _kotGroupOrder = "";


            /// <summary>
            /// Gateway connection settings are plain strings: base address, merchant and terminal
            /// ids, key, version and client id.
            /// </summary>
            [ObservableProperty]
            string _paytmURL = "https://securegw-edc.paytmpayments.in/";
            [ObservableProperty]
            string _paytmMID = "";
            [ObservableProperty]
            string _paytmPosId = "";
            [ObservableProperty]
            string _paytmKey = "";
            [ObservableProperty]
            string _paytmVersion = "V1";
            [ObservableProperty]
            string _paytmClientId = "";
            /// <summary>
            /// Payment mode defaults to "CARD".
            /// </summary>
            [ObservableProperty]
            string _paytmPosPaymentMode = "CARD";

            /// <summary>
            /// Integration type defaults to "Cloud"; the serial settings below give the port
            /// framing.
            /// </summary>
            [ObservableProperty]
            string _pineLabsIntegrationType = "Cloud";

            [ObservableProperty]
            string _pineLabsBaseUrl = "https://www.plutuscloudserviceuat.in:8201";

            [ObservableProperty]
            string _pineLabsMerchantId = "";

            [ObservableProperty]
            string _pineLabsSecurityToken = "";

            [ObservableProperty]
            string _pineLabsClientId = "";

            [ObservableProperty]
            string _pineLabsStoreId = "";

            /// <summary>
            /// Serial defaults are COM1 at 9600 baud with 8 data bits.
            /// </summary>
            [ObservableProperty]
            string _pineLabsComPort = "COM1";

            [ObservableProperty]
            int _pineLabsBaudRate = 9600;

            [ObservableProperty]
            int _pineLabsDataBits = 8;

            /// <summary>
            /// Parity and stop bits are kept as strings whose defaults "None" and "One" match
            /// member names of System.IO.Ports.Parity and StopBits.
            /// </summary>
            [ObservableProperty]
            string _pineLabsParity = "None";

            [ObservableProperty]
            string _pineLabsStopBits = "One";

            [ObservableProperty]
            string _geideaPublicKey = "";

            [ObservableProperty]
            string _geideaApiPassword = "";

            /// <summary>
            /// Region and currency defaults are paired as "KSA" and "SAR".
            /// </summary>
            [ObservableProperty]
            string _geideaRegion = "KSA";

            [ObservableProperty]
            string _geideaCurrency = "SAR";

            [ObservableProperty]
            string _geideaCallbackUrl = "https://www.geidea.net";

            /// <summary>
            /// Integration type defaults to "Checkout"; the terminal address and port below start
            /// as empty and 10009.
            /// </summary>
            [ObservableProperty]
            string _geideaIntegrationType = "Checkout";

            [ObservableProperty]
            string _geideaEcrIp = "";

            [ObservableProperty]
            int _geideaEcrPort = 10009;




            /// <summary>
            /// Four numbered bill lists start empty rather than null; with Newtonsoft's default
            /// object-creation handling, loaded items are added into these existing collections.
            /// </summary>
            public ObservableCollection<BillJsonInfo> BillList1 { get; set; } = new ObservableCollection<BillJsonInfo>();
            public ObservableCollection<BillJsonInfo> BillList2 { get; set; } = new ObservableCollection<BillJsonInfo>();
            public ObservableCollection<BillJsonInfo> BillList3 { get; set; } = new ObservableCollection<BillJsonInfo>();
            public ObservableCollection<BillJsonInfo> BillList4 { get; set; } = new ObservableCollection<BillJsonInfo>();

            /// <summary>
            /// Form lists for estimates, orders, returns, credit notes and barcodes, also created
            /// empty.
            /// </summary>
            public ObservableCollection<BillJsonInfo> EstimateList { get; set; } = new ObservableCollection<BillJsonInfo>();
            public ObservableCollection<BillJsonInfo> OrderFormList { get; set; } = new ObservableCollection<BillJsonInfo>();
            public ObservableCollection<BillJsonInfo> ReturnFormList { get; set; } = new ObservableCollection<BillJsonInfo>();
            public ObservableCollection<BillJsonInfo> SchemaCreditNoteFormList { get; set; } = new ObservableCollection<BillJsonInfo>();
            public ObservableCollection<BillJsonInfo> BarcodeList { get; set; } = new ObservableCollection<BillJsonInfo>();




            /// <summary>
            /// One selectable print form per row; only IsDefault and PrintType notify the view when
            /// they change.
            /// </summary>
            public class BillJsonInfo : INotifyPropertyChanged
            {
                bool _IsDefault;
                public event PropertyChangedEventHandler? PropertyChanged;

                /// <summary>
                /// CallerMemberName fills in the calling member's name when no name is passed; the
                /// setters below pass nameof explicitly.
                /// </summary>
                protected void OnPropertyChanged(
                    [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
                /// <summary>
                /// Default flag for the row; it starts false.
                /// </summary>
                public bool IsDefault
                {
                    get => _IsDefault;
                    set
                    {
                        // Returns early on an unchanged value, so a repeated assignment raises no
                        // event.
                        if (_IsDefault == value) return;
                        _IsDefault = value;
                        OnPropertyChanged(nameof(IsDefault));
                    }
                }
                /// <summary>
                /// Builds a new two-item array on every read and is kept out of JSON, so only the
                /// chosen PrintType is saved.
                /// </summary>
                [Newtonsoft.Json.JsonIgnore]
                public string[] PrintTypes => new[] { "Normal", "PRN Barcode" };
                string _PrintType = "Normal";
                /// <summary>
                /// Starts as "Normal"; the setter accepts any string, not only the values in
                /// PrintTypes.
                /// </summary>
                public string PrintType
                {
                    get => _PrintType;
                    set
                    {
                        if (_PrintType == value) return;
                        _PrintType = value;
                        OnPropertyChanged(nameof(PrintType));
                    }
                }
                /// <summary>
                /// Name is a plain auto-property, so renaming a row raises no PropertyChanged.
                /// </summary>
                public string Name { get; set; } = "";
            }

            /// <summary>
            /// Plain form fields, with a standard and a Cust variant for each of the four bill
            /// slots; only the estimate, order and return Cust fields below are observable.
            /// </summary>
            string _barcodePrintType = "Normal";
            string _billform1 = "";
            string _billform2 = "";
            string _billform3 = "";
            string _billform4 = "";
            string _Estform = "";
            string _Orderform = "";
            string _Returnform = "";
            string _SchemaCreditNoteform = "";
            string _billform1Cust = "";
            string _billform2Cust = "";
            string _billform3Cust = "";
            string _billform4Cust = "";
            [ObservableProperty]
            string _estformCust = "";
            [ObservableProperty]
            string _orderformCust = "";
            [ObservableProperty]
            string _returnformCust = "";
            string _form = "";
            string _estimate = "";
            /// <summary>
            /// Excluded from JSON, so it does not survive a save and reload.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public string staff_id { get; set; } = "";

            /// <summary>
            /// Item search starts in "Item" mode with all five field flags on.
            /// </summary>
            [ObservableProperty]
            bool _editItemNew = true;
            public string POSSearchType { get; set; } = "Item";
            public bool SearUID { get; set; } = true;
            public bool SearCode { get; set; } = true;
            public bool SearName { get; set; } = true;
            public bool SearDescri { get; set; } = true;
            public bool SearNameAli { get; set; } = true;
            [ObservableProperty]
            bool _itemsListCardView = true;
            /// <summary>
            /// Address defaults to empty and port to 10006.
            /// </summary>
            string _rfid_ip = "";
            int _rfid_port = 10006;
            [ObservableProperty]
            string _checkIn = "";
            [ObservableProperty]
            string _checkOut = "";


            /// <summary>
            /// One master printer name for each order kind: table, delivery, take-away and online.
            /// </summary>
            [ObservableProperty]
            string _masterPrinterTable = "";
            [ObservableProperty]
            string _masterPrinterDelivery = "";
            [ObservableProperty]
            string _masterPrinterTakeAway = "";
            [ObservableProperty]
            string _masterPrinterOnline = "";

            /// <summary>
            /// Voice settings default to 1 and a volume of 50.
            /// </summary>
            public int voiceAlternate { get; set; } = 1;
            public int voiceVolume { get; set; } = 50;


            public UISettings UI { get; set; } = new UISettings();


            /// <summary>
            /// Provider settings objects are created eagerly, so each starts non-null.
            /// </summary>
            TataSmartFlo _tataSmartFlo = new TataSmartFlo();
            PhonePeDqr _phonePe = new PhonePeDqr();
            PaytmQr _paytm = new PaytmQr();
            /// <summary>
            /// The default matches the single entry in AvailableQrProviders.
            /// </summary>
            string _qrProvider = "Normal Dynamic QR";

            /// <summary>
            /// Getter-only and excluded from JSON, so the list always starts with its one built-in
            /// entry.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public ObservableCollection<string> AvailableQrProviders { get; } = new()
            {
                "Normal Dynamic QR"
            };

            [ObservableProperty]
            string _custDisplayId = "";

            /// <summary>
            /// Display texts start empty, and every display font size below starts at 12.
            /// </summary>
            string _custDisplayWelcomeHeader = "";
            string _custDisplayWelcomeMessage = "";
            string _custDisplayFooterHeader1 = "";
            string _custDisplayFooterMessage1 = "";
            string _custDisplayFooterHeader2 = "";
            string _custDisplayFooterMessage2 = "";
            int _custDisplayWelcomeHeaderSize = 12;
            int _custDisplayWelcomeMessageSize = 12;
            int _custDisplayFooterHeaderSize = 12;
            int _custDisplayFooterMessageSize = 12;
            int _custDisplayBodyFontSize = 12;
            /// <summary>
            /// Interval defaults to 5; the printer name is empty until set.
            /// </summary>
            [ObservableProperty]
            int _newCustInterval = 5;
            [ObservableProperty]
            string _newCustPrinter = "";


            /// <summary>
            /// Starts as an empty collection, not null.
            /// </summary>
            public ObservableCollection<EsslModel> essl { get; set; } = new ObservableCollection<EsslModel>();


            /// <summary>
            /// Dark theme is on by default; item translation defaults to "ar" and list sorting to
            /// "uid".
            /// </summary>
            bool _IsDarkTheme = true;
            public string ItemTranslateLang { get; set; } = "ar";
            public string ItemListSearchSort { get; set; } = "uid";
            /// <summary>
            /// Sale mode is forced on by default.
            /// </summary>
            public bool AlwaysIsSale { get; set; } = true;





            public partial class TataSmartFlo : INotifyPropertyChanged,IDisposable
            {
                /// <summary>
                /// The enclosing nested class raises PropertyChanged through OnPropertyChanged,
                /// which uses the caller's member name when none is passed; _enable is its only
                /// field.
                /// </summary>
                bool _enable;
                public event PropertyChangedEventHandler? PropertyChanged;
                protected void OnPropertyChanged(
                    [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            }
            /// <summary>
            /// Both values start as string.Empty.
            /// </summary>
            [ObservableProperty]
            string _myInvoiceApiKey = string.Empty;
            [ObservableProperty]
            string _myInvoiceVenderId = string.Empty;
            /// <summary>
            /// A plain List, so the generated ReportSettings property notifies only when the list
            /// itself is replaced, not when items are added or removed.
            /// </summary>
            [ObservableProperty]
            List<ReportExportSettings> _reportSettings = new List<ReportExportSettings>();
            /// <summary>
            /// Backup folder defaults to the name "backup".
            /// </summary>
            [ObservableProperty]
            string _backupFolder = "backup";
        }
    }
}

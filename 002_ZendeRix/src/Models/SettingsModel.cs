/*
 * Holds the program's settings as one observable object, MSet, kept in the static _PelbevanSet
 * next to the static database settings and the local database name. Most MSet properties come from
 * the CommunityToolkit [ObservableProperty] attribute, so bound views are told of each real
 * change, and Newtonsoft.Json attributes mark what stays out of the saved JSON. After loading,
 * OnSettingsDeserialized applies the integration access rules and rebuilds the QR provider list.
 * Derived values such as EffectiveQrProvider, CardPosEnabled, KotGroupOrderEffective, the
 * delivery-order types and the barcode template name are worked out on every read from the stored
 * values, and change hooks re-raise notifications for the values that depend on a toggled flag.
 * Dispose puts the listed settings back to their defaults in place. Static helpers re-read two
 * location settings from GeneralSettings.json, list the interface languages found beside the
 * executable, and list the JSON print templates for certificates.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using RestSharp;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Resources;
using SkiaSharp;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore;
using MySql.Data.MySqlClient;
using MySqlConnector;
using ClosedXML.Excel;
using System.ComponentModel.DataAnnotations;
using Microsoft.VisualBasic;
using System.Security.Policy;
using Newtonsoft;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using System.Security;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO.Ports;
using static System.Net.WebRequestMethods;
using System.Transactions;
using ZendeRix.cs;
using Telegram.Bot.Requests;
using Telegram.Bot.Types.ReplyMarkups;
using Paytm;
using CommunityToolkit.Mvvm.Messaging.Messages;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using static ZendeRix.Models.SettingsModel;
using ZendeRix;
using System.CodeDom.Compiler;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Globalization;
using ZendeRix.Constants;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>Database settings read from the settings file.</summary>
        public static MySqlSettingsMain _mySql = new();
        /// <summary>The program settings in use.</summary>
        public static MSet _PelbevanSet = new();
        /// <summary>Name of the local database (the first entry of the settings file).</summary>
        public static string localDBName = "";
        public partial class MSet : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
        {

            #region Settings kept with the program's settings file (defaults as Dispose restores them)
            /// <summary>
            /// Each partial property marked [ObservableProperty] gets a generated body that stores
            /// the value, raises PropertyChanged only when the new value differs, and calls the
            /// matching On&lt;Name&gt;Changed partial hook. The initializer is the value a newly
            /// constructed MSet starts with, and Dispose assigns the same value again for the
            /// properties it lists.
            /// </summary>
            [ObservableProperty] public partial string AddTimeP { get; set; } = "";
            [ObservableProperty] public partial string Addamd { get; set; } = "";
            /// <summary>
            /// Holds "All", an empty string, or a comma list of invoice types.
            /// DeliveryOrderSelectedTypes parses it, trimming and ignoring case, so " all " also
            /// means every type.
            /// </summary>
            [ObservableProperty] public partial string DeliveryOrderInvoiceTypes { get; set; } = "All";
            [ObservableProperty] public partial string Estform { get; set; } = "";
            /// <summary>
            /// This is the file server cache limit in megabytes. Dispose restores the same 5120
            /// that this initializer gives.
            /// </summary>
            [ObservableProperty] public partial long FileServerCacheLimitMB { get; set; } = 5120L;
            [ObservableProperty] public partial bool FileServerEnabled { get; set; } = false;
            [ObservableProperty] public partial string FileServerLocalCache { get; set; } = "";
            [ObservableProperty] public partial string FileServerShareRoot { get; set; } = "";
            [ObservableProperty] public partial string ItemLocationId { get; set; } = "";
            [ObservableProperty] public partial string Logo { get; set; } = "";
            [ObservableProperty] public partial bool MasterKOT { get; set; } = false;
            [ObservableProperty] public partial string Orderform { get; set; } = "";
            [ObservableProperty] public partial bool PinPaymentGrid { get; set; } = false;
            [ObservableProperty] public partial string ShopName { get; set; } = "";
            [ObservableProperty] public partial bool UseSameItemLocation { get; set; } = false;
            [ObservableProperty] public partial bool WriterName { get; set; } = false;
            [ObservableProperty] public partial string address2 { get; set; } = "";
            [ObservableProperty] public partial string address3 { get; set; } = "";
            [ObservableProperty] public partial bool autoclosing { get; set; } = true;
            [ObservableProperty] public partial string billform1 { get; set; } = "";
            [ObservableProperty] public partial string billform1Cust { get; set; } = "";
            [ObservableProperty] public partial string billform2 { get; set; } = "";
            [ObservableProperty] public partial string billform2Cust { get; set; } = "";
            [ObservableProperty] public partial string billform3 { get; set; } = "";
            [ObservableProperty] public partial string billform3Cust { get; set; } = "";
            [ObservableProperty] public partial string billform4 { get; set; } = "";
            [ObservableProperty] public partial string billform4Cust { get; set; } = "";
            [ObservableProperty] public partial string bsd { get; set; } = "";
            [ObservableProperty] public partial bool bundle { get; set; } = true;
            [ObservableProperty] public partial bool cess { get; set; } = false;
            [ObservableProperty] public partial bool cessinc { get; set; } = false;
            [ObservableProperty] public partial int deliveryPrintCount { get; set; } = 0;
            [ObservableProperty] public partial int deliveryPrintKotCount { get; set; } = 0;
            [ObservableProperty] public partial string estimate { get; set; } = "";
            [ObservableProperty] public partial string form { get; set; } = "";
            [ObservableProperty] public partial bool isSale { get; set; } = true;
            [ObservableProperty] public partial bool noTax { get; set; } = false;
            [ObservableProperty] public partial int onlinePrintCount { get; set; } = 0;
            [ObservableProperty] public partial int onlinePrintKotCount { get; set; } = 0;
            [ObservableProperty] public partial bool outofstock { get; set; } = false;
            [ObservableProperty] public partial bool printKOT { get; set; } = true;
            /// <summary>
            /// Dispose restores rfid_ip and rfid_port to these same initial values, so a reset and
            /// a fresh object agree on the reader endpoint.
            /// </summary>
            [ObservableProperty] public partial string rfid_ip { get; set; } = "192.168.1.50";
            [ObservableProperty] public partial int rfid_port { get; set; } = 10006;
            [ObservableProperty] public partial bool rountoff { get; set; } = false;
            [ObservableProperty] public partial bool shipment { get; set; } = false;
            [ObservableProperty] public partial bool singlescan { get; set; } = true;
            [ObservableProperty] public partial bool stockonbill { get; set; } = false;
            [ObservableProperty] public partial int tablePrintCount { get; set; } = 0;
            [ObservableProperty] public partial int tablePrintKotCount { get; set; } = 0;
            [ObservableProperty] public partial int takeawayPrintCount { get; set; } = 0;
            [ObservableProperty] public partial int takeawayPrintKotCount { get; set; } = 0;
            [ObservableProperty] public partial bool userlogs { get; set; } = false;
            [ObservableProperty] public partial bool welcomeScreen { get; set; } = false;
            /// <summary>The online-store settings.</summary>
            [ObservableProperty] public partial EcommerceSettings ecom { get; set; } = new();
            /// <summary>Printers found on this PC; not saved.</summary>
            [Newtonsoft.Json.JsonIgnore] public List<string> PrinterList { get; set; } = new();
            /// <summary>The WhatsApp numbers the day's counter summary is sent to.</summary>
            public List<WhatsAppNosCounter> WhatsAppsCounterList { get; set; } = new();
            /// <summary>The customer display is an LED display.</summary>
            [Newtonsoft.Json.JsonIgnore] public bool BcdIsLed => string.Equals(BcdType, "LED", StringComparison.OrdinalIgnoreCase);
            /// <summary>A card terminal (Paytm, Pine Labs or Geidea) is enabled.</summary>
            [Newtonsoft.Json.JsonIgnore] public bool CardPosEnabled => PaytmPosEnabled || PineLabsEnabled || GeideaEnabled;
            /// <summary>The QR providers the bill can show.</summary>
            public const string QrProviderNormal = "Normal";
            /// <summary>
            /// Integrated stands for whichever of PhonePe, Paytm and PineLabs is enabled.
            /// RefreshQrProviders turns a stored PhonePe, Paytm or PineLabs choice into Integrated
            /// and takes those three names out of AvailableQrProviders.
            /// </summary>
            public const string QrProviderIntegrated = "Integrated";
            public const string QrProviderPhonePe = "PhonePe";
            public const string QrProviderPaytm = "Paytm";
            public const string QrProviderPineLabs = "PineLabs";
            #endregion
            /// <summary>
            /// This is the backing field of EnableNewCustPrint. Dispose clears it through the
            /// property, so bound views see the reset.
            /// </summary>
            private bool _EnableNewCustPrint;
            private bool _essl_clear_logs;

            #region QR code provider (Integrated pairing support)

            /// <summary>
            /// Replacing the whole PhonePe QR settings object raises PropertyChanged and rebuilds
            /// AvailableQrProviders, because whether Integrated is offered depends on
            /// phonePe.enable. Toggling enable on the object already held does not pass through
            /// this setter, so it triggers no refresh here.
            /// </summary>
            public PhonePeDqr phonePe
            {
                get { return _phonePe; }
                set
                {
                    if (_phonePe != value)
                    {
                        _phonePe = value;
                        OnPropertyChanged(nameof(phonePe));
                        RefreshQrProviders();
                    }
                }
            }

            /// <summary>
            /// Same pattern as phonePe: assigning a different PaytmQr object notifies and re-runs
            /// RefreshQrProviders, since paytm.enable counts toward Integrated.
            /// </summary>
            public PaytmQr paytm
            {
                get { return _paytm; }
                set
                {
                    if (_paytm != value)
                    {
                        _paytm = value;
                        OnPropertyChanged(nameof(paytm));
                        RefreshQrProviders();
                    }
                }
            }

            /// <summary>
            /// User's choice of sale QR provider. Empty values are ignored.
            /// </summary>
            public string QrProvider
            {
                get { return _qrProvider; }
                set
                {
                    // A null or empty value is dropped and the current choice stays. For example,
                    // a settings file holding "" keeps whatever QrProvider already had, and
                    // RefreshQrProviders may still replace it afterwards.
                    if (_qrProvider == value || string.IsNullOrEmpty(value)) return;
                    _qrProvider = value;
                    OnPropertyChanged(nameof(QrProvider));
                }
            }

            /// <summary>
            /// Brings AvailableQrProviders and QrProvider into line with the enabled integrations,
            /// and the order of steps matters. Normal is put first, a single-provider choice is
            /// mapped to Integrated before those names are removed, Integrated is added or removed
            /// by the enable flags, and last any choice no longer listed falls back to Normal. For
            /// example, QrProvider "Paytm" with paytm.enable true ends as "Integrated"; with every
            /// integration off it ends as "Normal".
            /// </summary>
            public void RefreshQrProviders()
            {
                // Insert at index 0 keeps Normal as the first entry of the collection, and its
                // presence makes the final fallback always land on a listed value.
                if (!AvailableQrProviders.Contains(QrProviderNormal))
                    AvailableQrProviders.Insert(0, QrProviderNormal);

                // This must run before the removals below. Once PhonePe, Paytm and PineLabs leave
                // the list, the final check would otherwise reset such a choice to Normal instead
                // of keeping it as Integrated.
                if (QrProvider == QrProviderPhonePe || QrProvider == QrProviderPaytm || QrProvider == QrProviderPineLabs)
                    QrProvider = QrProviderIntegrated;

                // Remove returns false and changes nothing when the name is absent, so repeated
                // calls leave the list as it is.
                AvailableQrProviders.Remove(QrProviderPhonePe);
                AvailableQrProviders.Remove(QrProviderPaytm);
                AvailableQrProviders.Remove(QrProviderPineLabs);

                // The null checks are needed because the phonePe and paytm setters accept null.
                // PineLabsEnabled is a plain flag, so Pine Labs needs no such check.
                var integrationEnabled = (_phonePe != null && _phonePe.enable) ||
                    (_paytm != null && _paytm.enable) || PineLabsEnabled;

                // The Contains checks keep Integrated from appearing twice when the method runs
                // again. For example, OnSettingsDeserialized calls it after the setters have
                // already run it during loading.
                if (integrationEnabled && !AvailableQrProviders.Contains(QrProviderIntegrated))
                    AvailableQrProviders.Add(QrProviderIntegrated);
                else if (!integrationEnabled && AvailableQrProviders.Contains(QrProviderIntegrated))
                    AvailableQrProviders.Remove(QrProviderIntegrated);

                // Any QrProvider not in the list, such as Integrated after every integration was
                // turned off, becomes Normal. Normal is always present because of the first step.
                if (!AvailableQrProviders.Contains(QrProvider))
                    QrProvider = QrProviderNormal;
            }

            /// <summary>
            /// Provider that should actually render/hydrate sale QR codes right now.
            /// When Integrated is selected, the first enabled of PhonePe/Paytm/Pine Labs wins.
            /// </summary>
            [JsonIgnore]
            public string EffectiveQrProvider
            {
                get
                {
                    // Integrated resolves in a fixed priority: PhonePe, then Paytm, then PineLabs.
                    // If Integrated is chosen but none is enabled, or QrProvider holds any other
                    // value, the result is Normal.
                    if (QrProvider == QrProviderIntegrated)
                    {
                        if (phonePe != null && phonePe.enable) return QrProviderPhonePe;
                        if (paytm != null && paytm.enable) return QrProviderPaytm;
                        if (PineLabsEnabled) return QrProviderPineLabs;
                    }

                    return QrProviderNormal;
                }
            }

            /// <summary>
            /// Runs right after this object is deserialized: applies the integration
            /// access rules and refreshes the list of available QR providers.
            /// </summary>
            [OnDeserialized]
            internal void OnSettingsDeserialized(StreamingContext context)
            {
                // IntegrationAccess runs first so that the provider refresh sees the integration
                // flags as it leaves them.
                IntegrationAccess.ApplyTo(this);
                RefreshQrProviders();
            }

            #endregion
            // Welcome Header Property
            public string custDisplayWelcomeHeader
            {
                // The customer-display text properties below share one pattern: an equal value
                // returns before assignment, so setting the same text raises no PropertyChanged.
                // Their fields start empty, and Dispose clears them again through these setters.
                get { return _custDisplayWelcomeHeader; }
                set
                {
                    if (_custDisplayWelcomeHeader == value) return;
                    _custDisplayWelcomeHeader = value;
                    OnPropertyChanged(nameof(custDisplayWelcomeHeader));
                }
            }
            // Welcome Message Property
            public string custDisplayWelcomeMessage
            {
                get { return _custDisplayWelcomeMessage; }
                set
                {
                    if (custDisplayWelcomeMessage == value) return;
                    _custDisplayWelcomeMessage = value;
                    OnPropertyChanged(nameof(custDisplayWelcomeMessage));
                }
            }
            // Footer Header 1 Property
            public string custDisplayFooterHeader1
            {
                get { return _custDisplayFooterHeader1; }
                set
                {
                    if (_custDisplayFooterHeader1 == value) return;
                    _custDisplayFooterHeader1 = value;
                    OnPropertyChanged(nameof(custDisplayFooterHeader1));
                }
            }
            // Footer Message 1 Property
            public string custDisplayFooterMessage1
            {
                get { return _custDisplayFooterMessage1; }
                set
                {
                    if (_custDisplayFooterMessage1 == value) return;
                    _custDisplayFooterMessage1 = value;
                    OnPropertyChanged(nameof(custDisplayFooterMessage1));
                }
            }
            // Footer Header 2 Property
            public string custDisplayFooterHeader2
            {
                get { return _custDisplayFooterHeader2; }
                set
                {
                    if (_custDisplayFooterHeader2 == value) return;
                    _custDisplayFooterHeader2 = value;
                    OnPropertyChanged(nameof(custDisplayFooterHeader2));
                }
            }
            // Footer Message 2 Property
            public string custDisplayFooterMessage2
            {
                get { return _custDisplayFooterMessage2; }
                set
                {
                    if (_custDisplayFooterMessage2 == value) return;
                    _custDisplayFooterMessage2 = value;
                    OnPropertyChanged(nameof(custDisplayFooterMessage2));
                }
            }

            // Welcome Header Size Property
            public int custDisplayWelcomeHeaderSize
            {
                // These are the customer-display font sizes. The fields start at 12 and Dispose
                // sets 12 again; the setters store any int as given, with no range check.
                get { return _custDisplayWelcomeHeaderSize; }
                set
                {
                    if (_custDisplayWelcomeHeaderSize == value) return;
                    _custDisplayWelcomeHeaderSize = value;
                    OnPropertyChanged(nameof(custDisplayWelcomeHeaderSize));
                }
            }

            // Welcome Message Size Property
            public int custDisplayWelcomeMessageSize
            {
                get { return _custDisplayWelcomeMessageSize; }
                set
                {
                    if (_custDisplayWelcomeMessageSize == value) return;
                    _custDisplayWelcomeMessageSize = value;
                    OnPropertyChanged(nameof(custDisplayWelcomeMessageSize));
                }
            }

            // Footer Header Size Property
            public int custDisplayFooterHeaderSize
            {
                get { return _custDisplayFooterHeaderSize; }
                set
                {
                    if (_custDisplayFooterHeaderSize == value) return;
                    _custDisplayFooterHeaderSize = value;
                    OnPropertyChanged(nameof(custDisplayFooterHeaderSize));
                }
            }

            // Footer Message Size Property
            public int custDisplayFooterMessageSize
            {
                get { return _custDisplayFooterMessageSize; }
                set
                {
                    if (value == _custDisplayFooterMessageSize) return;
                    _custDisplayFooterMessageSize = value;
                    OnPropertyChanged(nameof(custDisplayFooterMessageSize));
                }
            }

            // Body Font Size Property
            public int custDisplayBodyFontSize
            {
                get { return _custDisplayBodyFontSize; }
                set
                {
                    if (_custDisplayBodyFontSize == value) return;
                    _custDisplayBodyFontSize = value;
                    OnPropertyChanged(nameof(custDisplayBodyFontSize));
                }
            }

            /// <summary>
            /// This hand-written property over _EnableNewCustPrint has the same return-if-equal
            /// notification as the generated ones.
            /// </summary>
            public bool EnableNewCustPrint
            {
                get { return _EnableNewCustPrint; }
                set
                {
                    if (_EnableNewCustPrint == value) return;
                    _EnableNewCustPrint = value;
                    OnPropertyChanged(nameof(EnableNewCustPrint));
                }
            }

            /// <summary>
            /// Computed on every read: it is true when at least one entry in essl has enable set,
            /// and an empty essl gives false. It raises no PropertyChanged of its own, so a bound
            /// view is not told when essl or an entry's flag changes.
            /// </summary>
            public bool essl_enable => essl.Any(x => x.enable);

            /// <summary>
            /// Backed by _essl_clear_logs, which starts false. Dispose does not list it, so a reset
            /// leaves its value as it was.
            /// </summary>
            public bool essl_clear_logs
            {
                get { return _essl_clear_logs; }
                set
                {
                    if (_essl_clear_logs == value) return;
                    _essl_clear_logs = value;
                    OnPropertyChanged(nameof(essl_clear_logs));
                }
            }


            /// <summary>
            /// The field starts true and Dispose sets true again, so both a new and a reset object
            /// use the dark theme.
            /// </summary>
            public bool IsDarkTheme
            {
                get { return _IsDarkTheme; }
                set
                {
                    if (_IsDarkTheme == value) return;
                    _IsDarkTheme = value;
                    OnPropertyChanged(nameof(IsDarkTheme));
                }
            }

            /// <summary>
            /// This is a plain auto-property. It is saved and loaded like the others but raises no
            /// PropertyChanged, so bindings are not refreshed when code changes it.
            /// </summary>
            public bool ItemAutoTranslate { get; set; }
            /// <summary>
            /// MemberwiseClone copies the fields one level deep. The copy gets its own value-type
            /// and string fields, but shares the same lists, collections and nested settings
            /// objects (ecom, phonePe, paytm, essl, BillList1 and the rest) with this instance, so
            /// changing a collection through either one changes both. PropertyChanged handlers
            /// attached at copy time are carried over as well.
            /// </summary>
            public MSet ShallowCopy()
            {
                return (MSet)this.MemberwiseClone();
            }


            /// <summary>
            /// Puts the listed settings back to their defaults in place; the object stays usable
            /// afterwards, and each assignment through a property raises PropertyChanged for bound
            /// views. The values here are the reset defaults and in places differ from the field
            /// initializers: FloorDesktop1 starts false but is set true here, AllOrderPrintPwa
            /// likewise, and PrintMethod starts "" but becomes "document".
            /// </summary>
            public void Dispose()
            {
                SelectedTabIndex = 0;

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
                // BarcodeList is emptied rather than replaced, so views bound to the same
                // collection see the removal. The selected barcode form is cleared through its
                // field, with no notification.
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
                FailureAutoManualSync = true;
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
                DeliveryOrderInvoiceTypes = "All";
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
                EditItemNew = false;

                ItemsListCardView = true;


                WhatappPromoLimit = 150;
                WhatappGreetings = "";
                EmailEnable = false;
                EmailSale = false;
                SmtpHost = "";
                SmtpPort = 587;
                SmtpUser = "";
                SmtpPassword = "";
                SmtpFromAddress = "";
                SmtpFromName = "";
                SmtpUseTls = true;
                EmailGreetings = "";
                SettingsPassword = "";

                FileServerEnabled = false;
                FileServerShareRoot = "";
                FileServerLocalCache = "";
                FileServerCacheLimitMB = 5120L;


                AccountName = "";
                AccountNumber = "";
                BankName = "";
                BankBranch = "";
                BankIFSC = "";
                TCondition = "";
                // The ?. lets the reset carry on if these lists were set to null, for example by a
                // loaded file holding null for them.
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
                // The floor rules are cleared through the field, so the FloorPrintRules setter and
                // its notification are not used, and the same collection instance stays in place.
                _floorPrintRules?.Clear();

                // The chained assignments set each of the twelve desktop and twelve PWA floor
                // flags to true. Each one goes through its generated property, so each raises its
                // own notification.
                FloorDesktop1 = FloorDesktop2 = FloorDesktop3 = FloorDesktop4 =
                    FloorDesktop5 = FloorDesktop6 = true;
                FloorDesktop7 = FloorDesktop8 = FloorDesktop9 = FloorDesktop10 =
                    FloorDesktop11 = FloorDesktop12 = true;
                FloorPwa1 = FloorPwa2 = FloorPwa3 = FloorPwa4 = FloorPwa5 = FloorPwa6 = true;
                FloorPwa7 = FloorPwa8 = FloorPwa9 = FloorPwa10 = FloorPwa11 = FloorPwa12 = true;
                KotPrintOnDesktop = true;
                KotPrintOnPwa = true;
                MasterKotOnDesktop = true;
                MasterKotOnPwa = true;
                AddTimeP = "";
                Addamd = "";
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
                PrintKOTGroupCategory = false;
                PaytmURL = "https://securegw-edc.paytmpayments.in/";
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
                GeideaRegion = "KSA";
                GeideaCurrency = "SAR";
                GeideaCallbackUrl = "https://www.geidea.net";
                GeideaIntegrationType = "Checkout";
                GeideaEcrIp = "";
                GeideaEcrPort = 10009;

                staff_id = "";
                // ecom resets itself through its own Dispose, so the same EcommerceSettings object
                // stays referenced after the reset.
                ecom.Dispose();
                PinPaymentGrid = false;
                rfid_ip = "192.168.1.50";
                rfid_port = 10006;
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
                custDisplayWelcomeHeaderSize = 12;
                custDisplayWelcomeMessageSize = 12;
                custDisplayFooterHeaderSize = 12;
                custDisplayFooterMessageSize = 12;
                custDisplayBodyFontSize = 12;
                EnableNewCustPrint = false;
                NewCustPrinter = "";
                NewCustInterval = 5;
                // Clearing essl in place makes essl_enable read false afterwards.
                essl.Clear();
                BarOffset = 0;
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
                PrnLanguage = "TSPL";
                PrnXOffset = 0;
                IsDarkTheme = true;
                ItemAutoTranslate = false;
                ItemTranslateLang = "ar";
                ItemListSearchSort = "uid";

                Bcd = false;
                BcdPort = "COM3";
                BcdLength = 20;
                BcdType = "";
                BcdLedBaud = 2400;
                AlwaysIsSale = true;
                MyInvoiceApiKey = string.Empty;
                MyInvoiceVenderId = string.Empty;
                MyInvoiceEnable = false;
                MultiPelbeVan = false;
                // ReportSettings is cleared in place; as a plain List it raises no
                // collection-changed event for the removal.
                ReportSettings.Clear();
                BackupFolder = "backup";
            }
        
        /// <summary>
        /// [ObservableProperty] on a field generates a public property named from the field, with
        /// the leading underscore dropped and the first letter upper-cased (_postAr becomes PostAr,
        /// _tINAr becomes TINAr). Code elsewhere, Dispose included, uses those generated names.
        /// </summary>
        [ObservableProperty]
        public string _postAr;

        [ObservableProperty]
        public string _tINAr;

        [ObservableProperty]
        public string _crNoAr;

        [ObservableProperty]
        public string _whatsAppNumberAr;

        [ObservableProperty]
        public string _mobileAr;

        [ObservableProperty]
        public string _emailAr;

        [ObservableProperty]
        public string _CST;

        /// <summary>
        /// The Bcd group configures the customer display port. A change to BcdType also raises
        /// PropertyChanged for BcdIsLed through OnBcdTypeChanged; that check compares with "LED"
        /// ignoring case, so "led" counts too.
        /// </summary>
        [ObservableProperty]
        public bool _Bcd;

        [ObservableProperty]
        public string _BcdPort;

        [ObservableProperty]
        public int _BcdLength;

        [ObservableProperty]
        public string _BcdType;

        [ObservableProperty]
        public int _BcdLedBaud;

        [ObservableProperty]
        public bool _Tax;

        [ObservableProperty]
        public bool _Taxi;

        [ObservableProperty]
        public bool _Defrent;

        [ObservableProperty]
        public bool _SpeedBoost;

        [ObservableProperty]
        public bool _MobileOrder;


        // Synchronization Memebers
        [ObservableProperty]
        public bool _Syc;


        /// <summary>
        /// Syc and SycDown exclude each other. Turning either on clears the other's field in
        /// OnSycChanged or OnSycDownChanged, and any change to either restarts the sync loop.
        /// </summary>
        [ObservableProperty]
        public bool _SycDown;

        [ObservableProperty]
        public string _syncPass;

        /// <summary>
        /// The generated property is FailureAutoManualSync; Dispose sets it true, while a new
        /// object starts false.
        /// </summary>
        [ObservableProperty]
        public bool _failureAutoManualSync;


        // DISPLAY VIEW SETTINGS
        [ObservableProperty]
        public bool _MultiPrice;

        /// <summary>
        /// The generated CounterPref property is what Dispose resets to an empty string.
        /// </summary>
        [ObservableProperty]
        public string _counterPref;


        // AUTO BACK UP
        [ObservableProperty]
        public bool _Backup;


        // ITEM TRANSFER TYPE
        [ObservableProperty]
        public bool _Retiler;

        [ObservableProperty]
        public bool _Booking;

        [ObservableProperty]
        public bool _Ordering;

        [ObservableProperty]
        public string _Language;

        [ObservableProperty]
        public bool _DeliveryNote;

        [ObservableProperty]
        public bool _Estimate;


        // DIRECT PRINT SETTINGS
        [ObservableProperty]
        public bool _prnPrint;


        // COUNTRY SELECTION
        [ObservableProperty]
        public string _Country;

        [ObservableProperty]
        public bool _Customer;


        [ObservableProperty] public bool _DCredit;


        // POS, ZERO STOCK AND INVENTORY HOLD
        [ObservableProperty]
        public bool _PosM;


        /// <summary>
        /// ZeroStock and AllowZeroStockItemTransfer are not listed in Dispose, so a reset leaves
        /// them unchanged.
        /// </summary>
        [ObservableProperty]
        public bool _ZeroStock;


        [ObservableProperty]
        public bool _AllowZeroStockItemTransfer;


            // Debugging için
            [ObservableProperty]
            public bool _debug;


            // TwoWay için
            [ObservableProperty]
            public bool _TwoWay;


            // CustCopy ayarı
            [ObservableProperty]
            public bool _CustCopy;


            // Excel Format ayarı
            [ObservableProperty]
            public string _ExcelFormat;



            // Whatsapp için
            [ObservableProperty]
            public bool _Whatsapp;


            /// <summary>
            /// WhatsappSale is not reset by Dispose, while the related WhatsappEngine integer is
            /// read through GetWhatsAppEngine, which maps unknown numbers to WhatsAppWeb.
            /// </summary>
            [ObservableProperty]
            public bool _WhatsappSale;


            // Whatsapp Sevkiyat Motoru
            [ObservableProperty]
            public int _WhatsappEngine = 0;


            // Email için
            [ObservableProperty]
            public bool _EmailEnable;


            /// <summary>
            /// EmailEnable and EmailSale are both set false by Dispose, together with the SMTP
            /// fields below.
            /// </summary>
            [ObservableProperty]
            public bool _EmailSale;


            // Smtp için
            [ObservableProperty]
            public string _SmtpHost;


            /// <summary>
            /// The SMTP port starts at 0 on a new object, and Dispose sets 587.
            /// </summary>
            [ObservableProperty]
            public int _SmtpPort;


            [ObservableProperty]
            public string _SmtpUser;


            [ObservableProperty]
            public string _SmtpPassword;


            [ObservableProperty]
            public string _SmtpFromAddress;


            /// <summary>
            /// [NotNull] from System.Diagnostics.CodeAnalysis is only a hint to the nullability
            /// analysis. The field still starts null on a new object until Dispose or a loaded file
            /// sets it.
            /// </summary>
            [ObservableProperty]
            [NotNull]
            private string _SmtpFromName;


            /// <summary>
            /// These private fields produce the same public generated properties as the public ones
            /// above; the field's access modifier does not change the property's.
            /// </summary>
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


            /// <summary>
            /// The label height and width are kept as strings (Dispose sets "25" and "50"), while
            /// the gaps and the offset are doubles.
            /// </summary>
            [ObservableProperty]
            [NotNull]
            private string _barH;


            [ObservableProperty]
            [NotNull]
            private string _barW;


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
            /// PageSize is not part of Dispose, so it keeps its value through a reset.
            /// </summary>
            [ObservableProperty]
            private int _pageSize;


            [ObservableProperty]
            private bool _barCutter;

            /// <summary>
            /// Fields without an access modifier are private. The generated property, here
            /// BarPartialCutter, is still public and is what BarPartialCutterString reads.
            /// </summary>
            [ObservableProperty] bool barPartialCutter;

            [ObservableProperty] bool barTear;

            [ObservableProperty] bool prnUseCustomTemplate;

            /// <summary>
            /// PrnUseCustomTemplate, PrnTemplate, PrnLanguage and PrnXOffset go together; Dispose
            /// turns the custom template off, empties it, sets the language to "TSPL" and the
            /// offset to 0.
            /// </summary>
            [ObservableProperty] string prnTemplate;

            [ObservableProperty] string prnLanguage;

            [ObservableProperty] double prnXOffset;

            [ObservableProperty] bool chequeManDate;

            [ObservableProperty] bool showBatchNo;

            [ObservableProperty] bool batchAutoGen;

            /// <summary>
            /// BatchFormat, BatchPref and BatchSuff, like ShowBatchNo and BatchAutoGen, are not
            /// touched by Dispose.
            /// </summary>
            [ObservableProperty] string batchFormat;

            [ObservableProperty] string batchPref;

            [ObservableProperty] string batchSuff;

            [ObservableProperty] string sPriceText;

            [ObservableProperty] string whatappApi;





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






            /// <summary>
            /// The bill printer names are local printer names. Dispose empties BillPrinter1 to
            /// BillPrinter4 and BarcodePrinter, but not EstimatePrinter or OrderPrinter.
            /// </summary>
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
            /// Each bill, estimate and barcode printer has a bool IsRemote flag and an int RemoteId
            /// beside its name. Dispose resets none of these flags or ids.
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




            [ObservableProperty]
            private int _billPrinterRemoteId1;



            /// <summary>
            /// The fully qualified attribute is the same CommunityToolkit ObservableProperty
            /// attribute written in short form elsewhere.
            /// </summary>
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


            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _kotPrintOnDesktop;


            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _kotPrintOnPwa;


            [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
            private bool _masterKotOnDesktop;

            /// <summary>
            /// The initializer makes a new object start with MasterKotOnPwa true, and Dispose also
            /// sets it true.
            /// </summary>
            [ObservableProperty]
            bool masterKotOnPwa = true;

            [ObservableProperty]
            int masterPrinterRemoteId = 0;


            [ObservableProperty]
            bool printServerAlertSound;

            [ObservableProperty]
            string printMethod = "";

            [ObservableProperty]
            string accountName = "";

            [ObservableProperty]
            string accountNumber = "";

            [ObservableProperty]
            string bankName = "";

            [ObservableProperty]
            string bankBranch = "";

            [ObservableProperty]
            string bankIFSC = "";

            [ObservableProperty]
            string upiVpa = "";

            [ObservableProperty]
            string tCondition = "";


            [ObservableProperty]
            bool masterFloorPrinter = false;


            [ObservableProperty]
            bool allOrderPrint = false;

            [ObservableProperty]
            bool runningOrderFloorPrint = false;

            [ObservableProperty]
            bool cancelOrderFloorPrint = false;

            [ObservableProperty]
            bool counterBillPrint = false;

            [ObservableProperty]
            bool payLaterFloorPrint = false;


            /// <summary>
            /// The PWA floor print flags start false here, but Dispose sets them true, so a reset
            /// object and a newly built one differ in these flags.
            /// </summary>
            [ObservableProperty]
            bool allOrderPrintPwa = false;

            [ObservableProperty]
            bool runningOrderFloorPrintPwa = false;

            [ObservableProperty]
            bool cancelOrderFloorPrintPwa = false;

            [ObservableProperty]
            bool counterBillPrintPwa = false;


            [ObservableProperty]
            bool finalInvoiceFloorPrint = false;

            [ObservableProperty] private bool _finalInvoiceFloorPrintPwa = false;

            [ObservableProperty] private bool _blockPayLaterCounterDesktop = false;

            [ObservableProperty] private bool _blockPayLaterCounterPwa = false;

            [ObservableProperty] private bool _blockFinalInvoiceCounterDesktop = false;

            [ObservableProperty] private bool _blockFinalInvoiceCounterPwa = false;

            [ObservableProperty] private bool _payLaterFloorPrintPwa = false;

            /// <summary>
            /// The desktop and PWA floor flags numbered 1 to 12 start false, but Dispose turns
            /// every one on.
            /// </summary>
            [ObservableProperty] private bool _floorDesktop1 = false;

            [ObservableProperty] private bool _floorDesktop2 = false;

            [ObservableProperty] private bool _floorDesktop3 = false;

            [ObservableProperty] private bool _floorDesktop4 = false;

            [ObservableProperty] private bool _floorDesktop5 = false;

            [ObservableProperty] private bool _floorDesktop6 = false;

            [ObservableProperty] private bool _floorDesktop7 = false;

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

            /// <summary>
            /// Being public, the field itself can be written from outside, which skips the
            /// PropertyChanged that the generated FloorPrinter7 property raises.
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
            /// The floor printer remote ids are not reset by Dispose, which only empties the
            /// FloorPrinter names.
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
            /// These two switches decide KotGroupOrderEffective only when KotGroupOrder names no
            /// valid level; Dispose turns Printer grouping on and Category grouping off.
            /// </summary>
            [ObservableProperty]
            public bool _printKOTGroupPrinter;

            [ObservableProperty]
            public bool _printKOTGroupCategory;

            /// <summary>
            /// KotGroupOrder is free text parsed by KotGroupOrderEffective, which splits on commas,
            /// semicolons, bars and '&gt;'.
            /// </summary>
            [ObservableProperty]
            public string _kotGroupOrder;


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

            /// <summary>
            /// A change to PaytmPosEnabled re-raises CardPosEnabled through
            /// OnPaytmPosEnabledChanged.
            /// </summary>
            [ObservableProperty]
            public bool _paytmPosEnabled;

            [ObservableProperty]
            public string _paytmPosPaymentMode;


            /// <summary>
            /// A change to PineLabsEnabled re-raises CardPosEnabled and rebuilds the QR provider
            /// list, since Pine Labs counts toward Integrated in RefreshQrProviders.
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


            /// <summary>
            /// Partial properties without an initializer start as null (strings) or 0 (ints) on a
            /// new object. Dispose gives them their reset values, such as "COM1" for
            /// PineLabsComPort.
            /// </summary>
            [ObservableProperty]
            public partial string PineLabsClientId { get; set; }


            [ObservableProperty]
            public partial string PineLabsStoreId { get; set; }


            [ObservableProperty]
            public partial string PineLabsComPort { get; set; }


            [ObservableProperty]
            public partial int PineLabsBaudRate { get; set; }


            [ObservableProperty]
            public partial int PineLabsDataBits { get; set; }


            [ObservableProperty]
            public partial string PineLabsParity { get; set; }


            [ObservableProperty]
            public partial string PineLabsStopBits { get; set; }


            // Geidea Settings
            [ObservableProperty]
            public partial bool GeideaEnabled { get; set; }


            /// <summary>
            /// The Geidea group is reset by Dispose; GeideaEnabled, through OnGeideaEnabledChanged,
            /// also re-raises CardPosEnabled.
            /// </summary>
            [ObservableProperty]
            public partial string GeideaPublicKey { get; set; }


            [ObservableProperty]
            public partial string GeideaApiPassword { get; set; }


            [ObservableProperty]
            public partial string GeideaRegion { get; set; }


            [ObservableProperty]
            public partial string GeideaCurrency { get; set; }


            [ObservableProperty] private string _geideaCallbackUrl;


            [ObservableProperty] private string _geideaIntegrationType;


            // ECR
            [ObservableProperty] private string _geideaEcrIp;


            [ObservableProperty] private int _geideaEcrPort;


            [ObservableProperty]
            private bool _geideaEcrScanning;


            /// <summary>
            /// The customer-entry form names for estimates, orders and returns are emptied by
            /// Dispose alongside billform1Cust to billform4Cust.
            /// </summary>
            [ObservableProperty] private string _estformCust;



            [ObservableProperty] private string _orderformCust;



            [ObservableProperty] private string _returnformCust;


            [ObservableProperty]
            private bool _printDesignPrev;


            [ObservableProperty]
            private bool _editItemNew;

            [ObservableProperty]
            private bool _itemsListCardView;


            [ObservableProperty]
            private bool _forceAddItem;



            [ObservableProperty] private string _checkIn;


            [ObservableProperty] private string _checkOut;


            /// <summary>
            /// One master printer name and remote id per order type: table, delivery, takeaway and
            /// online. Dispose clears the names but leaves the remote ids.
            /// </summary>
            [ObservableProperty] private string _masterPrinterTable;


            [ObservableProperty] private int _masterPrinterRemoteIdTable;


            [ObservableProperty] private string _masterPrinterDelivery;


            [ObservableProperty] private int _masterPrinterRemoteIdDelivery;

            [ObservableProperty] private string _masterPrinterTakeAway;


            [ObservableProperty] private int _masterPrinterRemoteIdTakeAway;


            [ObservableProperty] private string _masterPrinterOnline;


            [ObservableProperty] private int _masterPrinterRemoteIdOnline;


            /// <summary>
            /// Runs after Syc changes. Because the hook fires on every change, loading a settings
            /// file that turns Syc on also restarts the sync loop.
            /// </summary>
            partial void OnSycChanged(bool value)
            {
                if (value)
                {
                    // This writes the field, not SycDown, so OnSycDownChanged does not run and the
                    // loop restarts once. The SycDown property raises no PropertyChanged for this
                    // change.
                    _SycDown = false;
                }

                // Restart the sync loop
                SyncDB.RestartSyncLoop();
            }

            /// <summary>
            /// This mirrors OnSycChanged: turning SycDown on clears Syc through its field, and
            /// every change restarts the sync loop.
            /// </summary>
            partial void OnSycDownChanged(bool value)
            {
                if (value)
                {
                    // Writing _Syc directly keeps OnSycChanged from running, so the two hooks
                    // cannot call each other back and forth.
                    _Syc = false;
                }

                // Restart the sync loop
                SyncDB.RestartSyncLoop();
            }


            [ObservableProperty]
            bool firstTableSelection;


            [ObservableProperty]
            string custDisplayId;


            [ObservableProperty]
            bool custDisplayAlwaysOpen;


            /// <summary>
            /// NewCustInterval starts at 0 on a new object; Dispose sets 5.
            /// </summary>
            [ObservableProperty]
            int newCustInterval;


            [ObservableProperty]
            string newCustPrinter;


            [ObservableProperty]
            bool multiPelbeVan;


            [ObservableProperty]
            string myInvoiceApiKey;


            [ObservableProperty]
            string myInvoiceVenderId;

            /// <summary>
            /// MyInvoiceEnable starts false, and Dispose also empties the API key and vendor id.
            /// </summary>
            [ObservableProperty]
            bool myInvoiceEnable = false;


            // Export settings per report
            [ObservableProperty]
            List<ReportExportSettings> reportSettings = new();


            /// <summary>
            /// CardPosEnabled is a computed property, so each card flag's hook has to raise its
            /// change by name for bindings to update.
            /// </summary>
            partial void OnPaytmPosEnabledChanged(bool value)
            {
                OnPropertyChanged(nameof(CardPosEnabled));
            }


            partial void OnPineLabsEnabledChanged(bool value)
            {
                OnPropertyChanged(nameof(CardPosEnabled));
                // Exceptions from the refresh are swallowed, so setting PineLabsEnabled never
                // throws from this hook.
                try { RefreshQrProviders(); } catch { }
            }


            /// <summary>
            /// BackupFolder starts null on a new object; Dispose sets "backup".
            /// </summary>
            [ObservableProperty]
            string backupFolder;

            /// <summary>
            /// BcdIsLed is derived from BcdType, so it is re-announced whenever BcdType changes.
            /// </summary>
            partial void OnBcdTypeChanged(string value)
            {
                OnPropertyChanged(nameof(BcdIsLed));
            }


            /// <summary>
            /// Same purpose as the other card hooks: GeideaEnabled feeds CardPosEnabled.
            /// </summary>
            partial void OnGeideaEnabledChanged(bool value) => OnPropertyChanged(nameof(CardPosEnabled));


            /// <summary>
            /// [JsonIgnore] keeps this working WhatsApp entry out of the saved settings.
            /// </summary>
            [JsonIgnore]
            public WhatsAppNosCounter _WATemp { get; set; } = new WhatsAppNosCounter();


            private LeadWorkflowSettings _leadWorkflow = new LeadWorkflowSettings();

            /// <summary>
            /// barcode is the second fallback in ResolveBarcodePrintTemplateFileName, after the
            /// default barcode form.
            /// </summary>
            public string barcode { get; set; } = "";

            /// <summary>
            /// bankid is kept as a string with "0" as its starting value.
            /// </summary>
            public string bankid { get; set; } = "0";

            /// <summary>
            /// Plain auto-properties like these are saved but raise no PropertyChanged, so a bound
            /// view is not updated when code changes them.
            /// </summary>
            public double roundoffby { get; set; } = 1;

            public string roundoffbenefits { get; set; } = "auto";

            public string currency { get; set; } = "";


            // PWA Alert Settings
            private bool _pwaAlertsEnabled = true;

            private int _pwaAlertSeconds = 5; // 5 seconds default


            private string _ShopName = "PelbeVan v5.0";

            private string _sysid = "";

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

            // Language-suffixed location fields
            [ObservableProperty] private string _shopNameAr = "";

            [ObservableProperty] private string _tradeNameAr = "";

            [ObservableProperty] private string _subNameAr = "";

            [ObservableProperty] private string _address2Ar = "";

            [ObservableProperty] private string _address3Ar = "";

            [ObservableProperty] private string _address4Ar = "";

            [ObservableProperty] private string _address5Ar = "";

            private string _Logo = "";

            private string _bsd = "";


            // BackUp On Saving
            private bool _singlescan = true;

            private bool _autoclosing = true;

            private bool _RecCloseWindowCheck = true;



            /// <summary>
            /// The per-payment round-off switches all start true and are not touched by Dispose.
            /// </summary>
            public Boolean rountoffCash { get; set; } = true;

            public Boolean rountoffCredit { get; set; } = true;

            public Boolean rountoffCard { get; set; } = true;

            public Boolean rountoffUPI { get; set; } = true;

            public Boolean rountoffReturn { get; set; } = true;

            /// <summary>A receipt or payment window closes after saving.</summary>
            public bool RecCloseWindowCheck
            {
                // RecCloseWindowCheck is hand-written over _RecCloseWindowCheck, which starts
                // true, and uses the same return-if-equal notification.
                get { return _RecCloseWindowCheck; }
                set
                {
                    if (_RecCloseWindowCheck == value) return;
                    _RecCloseWindowCheck = value;
                    OnPropertyChanged(nameof(RecCloseWindowCheck));
                }
            }

            /// <summary>A receipt or payment sends its WhatsApp message after saving.</summary>
            [ObservableProperty] public partial bool RecWhatsappsendCheck { get; set; }

            /// <summary>
            /// [JsonIgnore] keeps lastcus out of the saved file, so it only lasts for the session;
            /// Dispose clears it.
            /// </summary>
            [JsonIgnore] public string lastcus { get; set; } = "";

            /// <summary>
            /// searchLimit starts at 25 and is neither reset nor notified.
            /// </summary>
            public int searchLimit { get; set; } = 25;

            private bool _isSale = true;



            private string _itemLocationId = "";

            private bool _printKOT = true;

            private string _AddTimeP = "";

            private string _Addamd = "";

            
            // File Transfer Settings
            private string _FileServerShareRoot = "";

            private string _FileServerLocalCache = "";

            private long _FileServerCacheLimitMB = 5120; // 5 GB default

            private bool _Telegram = true;

            private int _TabOrderSec = 10;

            [JsonIgnore] public string staff_id { get; set; } = "";

            private string _custDisplayWelcomeHeader = "";

            private string _custDisplayWelcomeMessage = "";

            private string _custDisplayFooterHeader1 = "";

            private string _custDisplayFooterMessage1 = "";

            private string _custDisplayFooterHeader2 = "";

            private string _custDisplayFooterMessage2 = "";

            private int _custDisplayWelcomeHeaderSize = 12;

            private int _custDisplayWelcomeMessageSize = 12;

            private int _custDisplayFooterHeaderSize = 12;

            private int _custDisplayFooterMessageSize = 12;

            private int _custDisplayBodyFontSize = 12;

            private string _dt3Group = "Vat";

            /// <summary>
            /// POSSearchType and the Sear* switches are plain properties that start with every
            /// search field on.
            /// </summary>
            public string POSSearchType { get; set; } = "Item";

            public bool SearUID { get; set; } = true;

            public bool SearCode { get; set; } = true;

            public bool SearName { get; set; } = true;


            public bool SearDescri { get; set; } = true;

            public bool SearNameAli { get; set; } = true;

            private string _rfid_ip = "";


            private int _rfid_port = 10006;

            /// <summary>
            /// The voice settings are plain properties with no change notification.
            /// </summary>
            public int voiceAlternate { get; set; } = 1;

            public int voiceVolume { get; set; } = 50;

            /// <summary>
            /// UI holds a nested settings object; ShallowCopy shares it between copies.
            /// </summary>
            public UISettings UI { get; set; } = new UISettings();



            /// <summary>
            /// This is the backing field of tataSmartFlo, created up front so the property is not
            /// null on a new object.
            /// </summary>
            private TataSmartFlo _tataSmartFlo = new();

            /// <summary>
            /// phonePe and paytm start with fresh objects, so RefreshQrProviders sees non-null
            /// values unless a setter later assigns null.
            /// </summary>
            private PhonePeDqr _phonePe = new();

            private PaytmQr _paytm = new();


            // QR Settings
            private string _qrProvider = "Normal Dynamic QR";

            /// <summary>
            /// AvailableQrProviders is get-only and never saved. RefreshQrProviders edits this same
            /// collection in place, so bindings keep the instance they were given.
            /// </summary>
            [JsonIgnore] public ObservableCollection<string> AvailableQrProviders { get; } = new ObservableCollection<string> { "Normal Dynamic QR" };


            //it to make unique for every device version5
            public ObservableCollection<BillJsonInfo> BillList1 { get; set; } = new();

            /// <summary>
            /// The bill, estimate, order and return form lists are filled through the Add*List
            /// methods, which skip a name already present.
            /// </summary>
            public ObservableCollection<BillJsonInfo> BillList2 { get; set; } = new();

            public ObservableCollection<BillJsonInfo> BillList3 { get; set; } = new();

            public ObservableCollection<BillJsonInfo> BillList4 { get; set; } = new();

            public ObservableCollection<BillJsonInfo> EstimateList { get; set; } = new();

            public ObservableCollection<BillJsonInfo> OrderFormList { get; set; } = new();

            public ObservableCollection<BillJsonInfo> ReturnFormList { get; set; } = new();

            /// <summary>
            /// BarcodeList is searched by UsePrnForBarcode and ResolveBarcodePrintTemplateFileName,
            /// and emptied by Dispose.
            /// </summary>
            public ObservableCollection<BillJsonInfo> BarcodeList { get; set; } = new();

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

            private string _billform2Cust = "";

            private string _billform3Cust = "";

            private string _billform4Cust = "";

            private string _form = "";

            private string _estimate = "";

            //---------------------------------------------------------
            public ObservableCollection<EsslModel> essl { get; set; } = new();

            private bool _IsDarkTheme = true;



            /// <summary>
            /// ItemTranslateLang starts as "ar", and Dispose sets "ar" again.
            /// </summary>
            public string ItemTranslateLang { get; set; } = "ar";

            public bool AlwaysIsSale { get; set; } = true;


            
            public CusReport _CusReport { get; set; } = new CusReport();



            
            
            /// <summary>
            /// Three separate Dbconfig objects are held and saved as nested settings; Dispose does
            /// not reset them.
            /// </summary>
            public Dbconfig MainDb { get; set; } = new Dbconfig();

            public Dbconfig Cen { get; set; } = new Dbconfig();

            public Dbconfig Sync { get; set; } = new Dbconfig();

            public WooSettings Woo { get; set; } = new WooSettings();

            /// <summary>
            /// Telegram is hand-written over _Telegram, which starts true; Dispose sets true again.
            /// </summary>
            public bool Telegram
            {
                get { return _Telegram; }
                set
                {
                    if (_Telegram == value) return;
                    _Telegram = value;
                    OnPropertyChanged(nameof(Telegram));
                }
            }

            public TataSmartFlo tataSmartFlo
            {
                get { return _tataSmartFlo; }
                set
                {
                    // Only a different object replaces the field and notifies. Dispose does not
                    // call tataSmartFlo.Dispose, so its values survive a reset.
                    if (_tataSmartFlo == value) return;
                    _tataSmartFlo = value;
                    OnPropertyChanged(nameof(tataSmartFlo));
                }
            }

            /// <summary>
            /// True when a barcode template prints through PRN: a .prn file, or a barcode form whose
            /// PrintType is "PRN Barcode".
            /// </summary>
            public bool UsePrnForBarcode(string fileName)
            {
                // A blank or null name gives false before any lookup.
                if (string.IsNullOrWhiteSpace(fileName)) return false;
                // The extension test trims and ignores case, so " LABEL.PRN " counts as a PRN
                // file.
                if (fileName.Trim().EndsWith(".prn", StringComparison.OrdinalIgnoreCase)) return true;
                // The form is matched by name against the trimmed file name, ignoring case. A null
                // BarcodeList or no match leaves form null, and the result is false.
                var form = BarcodeList?.FirstOrDefault(x => string.Equals(x.Name, fileName.Trim(), StringComparison.OrdinalIgnoreCase));
                return form?.PrintType == "PRN Barcode";
            }

            /// <summary>
            /// The barcode template file to print with: the given name (".json" added when it has no
            /// extension); when blank, the default barcode form, then the barcode setting, then the
            /// form at position fallbackForm (1-based) of the barcode form list.
            /// </summary>
            public string ResolveBarcodePrintTemplateFileName(string name, int fallbackForm = 1)
            {
                // Each step runs only while the name is still empty. With name "" and BarcodeList
                // [A, B] where B is the default, the result is "B.json"; with no default and
                // barcode empty, fallbackForm 2 picks A's neighbour at index 1.
                string file = (name ?? "").Trim();
                if (file.Length == 0) file = BarcodeList?.FirstOrDefault(x => x.IsDefault)?.Name ?? "";
                if (file.Length == 0) file = (barcode ?? "").Trim();
                // fallbackForm is 1-based and checked against the list size, so 0 or a number past
                // the end leaves the name empty and "" is returned.
                if (file.Length == 0 && BarcodeList != null && fallbackForm >= 1 && fallbackForm <= BarcodeList.Count)
                    file = BarcodeList[fallbackForm - 1].Name ?? "";
                // Only a name with no extension gets ".json", so "sticker.prn" is returned as it
                // is.
                if (file.Length > 0 && !Path.HasExtension(file)) file += ".json";
                return file;
            }

            /// <summary>The barcode form picked in the barcode form list.</summary>
            private BillJsonInfo _BarcodeListSelected;

            /// <summary>
            /// This is the backing field of FloorPrintRules. Dispose clears it directly, and the
            /// setter never stores null.
            /// </summary>
            private ObservableCollection<FloorPrintRule> _floorPrintRules = new();

            /// <summary>Per-floor print rules; a floor's rule replaces the global floor print flags.</summary>
            public ObservableCollection<FloorPrintRule> FloorPrintRules
            {
                get { return _floorPrintRules; }
                set
                {
                    if (_floorPrintRules == value) return;
                    // A null assignment is replaced by a new empty collection, so FloorPrintRules
                    // and FloorPrintOverride never see null through this setter.
                    _floorPrintRules = value ?? new();
                    OnPropertyChanged(nameof(FloorPrintRules));
                }
            }

            /// <summary>The override rule of a floor, or null when the floor has none.</summary>
            public FloorPrintRule FloorPrintOverride(string flrNo)
            {
                // A blank floor number gives null, meaning no override, without searching.
                if (string.IsNullOrWhiteSpace(flrNo) || _floorPrintRules == null) return null;
                // Floor numbers are compared trimmed and ignoring case, and the first match wins
                // when two rules name the same floor. A rule with a null FloorNo is treated as "".
                return _floorPrintRules.FirstOrDefault(x => string.Equals((x.FloorNo ?? "").Trim(), flrNo.Trim(), StringComparison.OrdinalIgnoreCase));
            }


            /// <summary>
            /// Describes one print template entry in a form list. IsDefault and PrintType notify
            /// their changes, while Name is a plain property.
            /// </summary>
            public class BillJsonInfo : INotifyPropertyChanged
            {
                private bool _IsDefault;
                public event PropertyChangedEventHandler PropertyChanged;
                /// <summary>
                /// CallerMemberName fills in the calling member's name, but the setters below pass
                /// the name explicitly.
                /// </summary>
                protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

                /// <summary>
                /// ResolveBarcodePrintTemplateFileName uses the first entry with IsDefault set.
                /// Nothing here stops several entries from being default at once.
                /// </summary>
                public bool IsDefault { get => _IsDefault; set { if (_IsDefault == value) return; _IsDefault = value; OnPropertyChanged("IsDefault"); } }
                /// <summary>
                /// A new array is built on every read, and [JsonIgnore] keeps it out of the saved
                /// file.
                /// </summary>
                [JsonIgnore] public string[] PrintTypes => new string[] { "Normal", "PRN Barcode" };
                /// <summary>
                /// UsePrnForBarcode compares this to "PRN Barcode" exactly, with case counting.
                /// </summary>
                public string PrintType { get => _PrintType; set { if (_PrintType == value) return; _PrintType = value; OnPropertyChanged("PrintType"); } }
                public string Name { get; set; } = "";
                private string _PrintType = "Normal";
            }


            public partial class TataSmartFlo : INotifyPropertyChanged, IDisposable
            {
                /// <summary>
                /// The fields start as an empty URL and key with enable false, the same values
                /// Dispose sets.
                /// </summary>
                private string _apiUrl = "";
                private string _key = "";
                private bool _enable;
                public event PropertyChangedEventHandler PropertyChanged;
                protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

                /// <summary>
                /// Each setter returns on an equal value, so notifications only follow real
                /// changes.
                /// </summary>
                public bool enable { get => _enable; set { if (_enable == value) return; _enable = value; OnPropertyChanged("enable"); } }
                public string apiUrl { get => _apiUrl; set { if (_apiUrl == value) return; _apiUrl = value; OnPropertyChanged("apiUrl"); } }
                public string key { get => _key; set { if (_key == value) return; _key = value; OnPropertyChanged("key"); } }

                /// <summary>
                /// Dispose only clears the three settings through their setters; the object stays
                /// usable afterwards.
                /// </summary>
                public void Dispose()
                {
                    enable = false;
                    apiUrl = "";
                    key = "";
                }
            }

            string _DeliveryOrderInvoiceTypes = "All";

            /// <summary>
            /// SchemaCreditNoteFormList is not among the lists Dispose clears.
            /// </summary>
            public ObservableCollection<BillJsonInfo> SchemaCreditNoteFormList { get; set; } = new ObservableCollection<BillJsonInfo>();

            string _SchemaCreditNoteform = "";

            /// <summary>
            /// ItemListSearchSort starts as "uid", and Dispose sets "uid" again.
            /// </summary>
            public string ItemListSearchSort { get; set; } = "uid";

            
            /// <summary>
            /// SelectedTabIndex is reset to 0 by Dispose.
            /// </summary>
            [ObservableProperty] private int _SelectedTabIndex;

            /// <summary>
            /// Open sale orders count as stock out in the stock figures (cs/PelbeVanItemHelper stock
            /// query); off, only bills take stock out.
            /// </summary>
            [ObservableProperty] public partial bool saleorderstock { get; set; } = false;

            /// <summary>The lead screen shows the other-details card (birth date, gender, profession).</summary>
            [ObservableProperty] public partial bool ShowLeadsOtherDet { get; set; } = false;

            /// <summary>The chosen order type stays pinned for the next bill (SalesUiModel.PinOrderType).</summary>
            [ObservableProperty] public partial bool PinOrderType { get; set; } = false;

            /// <summary>Transport commission for clients is worked out without tax.</summary>
            [ObservableProperty] public partial bool notaxforclient { get; set; } = false;

            /// <summary>Stock lists leave out items with no stock.</summary>
            [ObservableProperty] public partial bool HideStock { get; set; } = false;

            /// <summary>The shop's 4th and 5th address lines (under address2/address3 on the printed headers).</summary>
            [ObservableProperty] public partial string address4 { get; set; } = "";

            /// <summary>
            /// address4 and address5 are generated partial properties, but Dispose does not reset
            /// them, unlike address2 and address3.
            /// </summary>
            [ObservableProperty] public partial string address5 { get; set; } = "";

            /// <summary>The outlet (branch id) this PC logged in to last; the outlet picker marks it (0 when none).</summary>
            public int LastBranchId { get; set; }

            /// <summary>Seconds between two checks of the tab orders.</summary>
            [ObservableProperty] public partial int TabOrderSec { get; set; } = 10;

            /// <summary>Print template of sales returns ("" = the bill format).</summary>
            [ObservableProperty] public partial string Returnform { get; set; } = "";

            /// <summary>IP address of the ZK biometric attendance device.</summary>
            [ObservableProperty] public partial string hrm_zk_device { get; set; } = "";

            /// <summary>
            /// These ids are filled lazily by the properties below, and ShallowCopy carries any
            /// cached value into the copy.
            /// </summary>
            private string? _systemID;

            private string? _systemIDv2;

            private string? _systemIDv3;

            /// <summary>This install's ids (versions 1, 2 and 3). They belong to the machine, so
            /// they are not written to the settings file: the front end's IPelbeVanHelper1 gives
            /// them on first read, and a value set at run time is kept.</summary>
            [Newtonsoft.Json.JsonIgnore]
            public string SystemID { get => _systemID ??= MachineSystemID(1); set => _systemID = value; }

            /// <summary>
            /// Like SystemID: the value is cached once the service returns one. Setting null makes
            /// the next read ask the service again.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public string SystemIDv2 { get => _systemIDv2 ??= MachineSystemID(2); set => _systemIDv2 = value; }

            /// <summary>
            /// Same lazy pattern for version 3 of the id.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public string SystemIDv3 { get => _systemIDv3 ??= MachineSystemID(3); set => _systemIDv3 = value; }

            /// <summary>Returns null while no front end is registered, so a later read asks again.</summary>
            static string? MachineSystemID(int version)
                => PelbeVanHelper2._currentService?.SystemID(version, OperatingSystemPlatform.Windows);

            /// <summary>TSPL SET PEEL / CUTTER / PARTIAL_CUTTER / TEAR values (ON|OFF) of the barcode printer.</summary>
            [Newtonsoft.Json.JsonIgnore] public string BarPeelString => BarPeel ? "ON" : "OFF";

            /// <summary>
            /// Each string is recomputed from its flag on read; none raises its own PropertyChanged
            /// when the flag changes.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore] public string BarCutterString => BarCutter ? "ON" : "OFF";

            [Newtonsoft.Json.JsonIgnore] public string BarPartialCutterString => BarPartialCutter ? "ON" : "OFF";

            [Newtonsoft.Json.JsonIgnore] public string BarTearString => BarTear ? "ON" : "OFF";

            /// <summary>The engine chosen by the WhatsappEngine setting; an unknown number is WhatsAppWeb.</summary>
            public WhatsAppEngineType GetWhatsAppEngine()
                => Enum.IsDefined(typeof(WhatsAppEngineType), WhatsappEngine) ? (WhatsAppEngineType)WhatsappEngine : WhatsAppEngineType.WhatsAppWeb;

            /// <summary>
            /// The KOT grouping levels in effect, in order. KotGroupOrder lists level names
            /// separated by commas (e.g. "Printer,Category"); unknown names and repeats are
            /// skipped. When it names none, the two grouping switches decide: Printer when
            /// PrintKOTGroupPrinter is on, then Category when PrintKOTGroupCategory is on.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public List<KotRoutingLevel> KotGroupOrderEffective
            {
                get
                {
                    // A new list is built on every read, so callers may change it without
                    // affecting the settings.
                    var levels = new List<KotRoutingLevel>();
                    // Splitting on separators first keeps Enum.TryParse from reading
                    // "Printer,Category" as one combined value. TrimEntries and RemoveEmptyEntries
                    // drop blanks, such as those in "Printer,,".
                    foreach (var part in (KotGroupOrder ?? "").Split(new[] { ',', ';', '|', '>' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        // Enum.TryParse also accepts numbers, so IsDefined rejects a value like
                        // "7" that names no level. The Contains check drops repeats, so "Category
                        // > Printer, category" gives [Category, Printer].
                        if (Enum.TryParse(part, true, out KotRoutingLevel level) && Enum.IsDefined(level) && !levels.Contains(level))
                            levels.Add(level);
                    }
                    // Any valid level in KotGroupOrder overrides the two switches entirely.
                    if (levels.Count > 0) return levels;
                    // The fallback order is always Printer before Category; with both switches
                    // off, the list is empty.
                    if (PrintKOTGroupPrinter) levels.Add(KotRoutingLevel.Printer);
                    if (PrintKOTGroupCategory) levels.Add(KotRoutingLevel.Category);
                    return levels;
                }
            }

            /// <summary>A staff member (salesman) must be chosen before a bill is saved.</summary>
            [ObservableProperty] public partial bool mandatoryStaff { get; set; } = false;

            /// <summary>A customer of a price group is billed at the group's prices (the items' group prices).</summary>
            [ObservableProperty] public partial bool GroupPrice { get; set; } = false;

            /// <summary>The invoice endpoint of the Involet e-invoice exchange (Helper/InvoletHelper).</summary>
            [ObservableProperty] public partial string MyInvoiceUrl { get; set; } = "";

            /// <summary>The shop's own text shown on the miscellaneous panel of the bill (saved with the settings).</summary>
            public string usertxt { get; set; } = "";

            /// <summary>Puts a print template (by file name) on a bill-form list; a name already there is not added twice.</summary>
            private static void AddToFormList(ObservableCollection<BillJsonInfo> list, string name)
            {
                // Names are compared exactly, with case counting, so "Bill.json" and "bill.json"
                // both go in. A null list or an empty name is ignored.
                if (list == null || string.IsNullOrEmpty(name) || list.Any(x => x.Name == name)) return;
                // New entries start with PrintType "Normal" and IsDefault false.
                list.Add(new BillJsonInfo { Name = name });
            }

            /// <summary>
            /// Each wrapper binds AddToFormList to one list, so all of them keep the same
            /// no-duplicate rule.
            /// </summary>
            public void AddBillList1(string name) => AddToFormList(BillList1, name);

            public void AddBillList2(string name) => AddToFormList(BillList2, name);

            public void AddBillList3(string name) => AddToFormList(BillList3, name);

            public void AddBillList4(string name) => AddToFormList(BillList4, name);

            public void AddEstimateList(string name) => AddToFormList(EstimateList, name);

            public void AddOrderList(string name) => AddToFormList(OrderFormList, name);

            public void AddReturnList(string name) => AddToFormList(ReturnFormList, name);

            /// <summary>The account statement opens in its classic (flat) view instead of the grouped one.</summary>
            [ObservableProperty] public partial bool ClassicViewAccStatement { get; set; }

            /// <summary>Alert this user when a staff task is assigned to them or falls due.</summary>
            [ObservableProperty] public partial bool TaskAlertsEnabled { get; set; } = true;

            /// <summary>Alert this user when a support ticket assigned to them (or to nobody) is created or updated.</summary>
            [ObservableProperty] public partial bool TicketAlertsEnabled { get; set; } = true;

            /// <summary>Show a toast for events from the phone (PWA) app, for PwaAlertSeconds (1-120, else 5).</summary>
            [ObservableProperty] public partial bool PwaAlertsEnabled { get; set; } = true;

            /// <summary>
            /// PwaAlertSeconds stores any int it is given; the setter here does not clamp it.
            /// </summary>
            [ObservableProperty] public partial int PwaAlertSeconds { get; set; } = 5;

            /// <summary>
            /// The invoice types (DeliveryOrderTypes: B2C, B2B, SEZ, Export) delivery orders are
            /// made for, from DeliveryOrderInvoiceTypes ("All" or empty = every type, else a comma list).
            /// </summary>
            public IReadOnlyList<string> DeliveryOrderSelectedTypes()
            {
                // A null setting reads as empty, and an empty result means every type.
                var raw = (DeliveryOrderInvoiceTypes ?? "").Trim();
                // An empty array is the signal for every type, which DeliveryOrderAppliesTo treats
                // as always applying.
                if (raw == "" || raw.Equals("All", StringComparison.OrdinalIgnoreCase))
                    return Array.Empty<string>();
                // Each entry takes the spelling found in DeliveryOrderTypes.Specific when one
                // matches, ignoring case; unknown names are kept as typed, and repeats are
                // dropped. With Specific holding "B2B", "b2b, Export ,B2B" gives [B2B, Export].
                return raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => DeliveryOrderTypes.Specific.FirstOrDefault(s => s.Equals(t, StringComparison.OrdinalIgnoreCase)) ?? t)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            /// <summary>A delivery order is made for a bill of this shipment's type: every type when none is selected.</summary>
            public bool DeliveryOrderAppliesTo(Shipment? shipmentx)
            {
                // The types are re-parsed from the setting on every call.
                var types = DeliveryOrderSelectedTypes();
                // With no types selected, the shipment is never classified, so a null shipment
                // reaches Classify only when types are chosen.
                if (types.Count == 0) return true;
                // The classified kind is compared to each selected type, ignoring case.
                var kind = DeliveryOrderTypes.Classify(shipmentx!);
                return types.Any(t => t.Equals(kind, StringComparison.OrdinalIgnoreCase));
            }
}

        /// <summary>
        /// This branch's id as its stock rows carry it (StockAvailableModel.mseq); rows no loader
        /// stamps carry "" and so count as this branch's.
        /// </summary>
        public static string order_id { get; set; } = "";

        /// <summary>
        /// Every bill line takes the one configured location (UseSameItemLocation with a location
        /// chosen in ItemLocationId).
        /// </summary>
        public static bool IsSameItemLocationBillingActive =>
            _PelbevanSet.UseSameItemLocation && !string.IsNullOrWhiteSpace(_PelbevanSet.ItemLocationId);

        /// <summary>
        /// Re-reads UseSameItemLocation and ItemLocationId from the general settings file, so a
        /// change saved on another screen or instance applies to the next bill. Without the file
        /// (or the settings service) the values in memory stay.
        /// </summary>
        public static void RefreshSameItemLocationFromDisk()
        {
            // The whole file is read and parsed on each call, so the latest saved values are used.
            try
            {
                // With no settings service registered, the method returns before touching the
                // file.
                if (PelbeVanSettingsHelper2._currentService == null) return;
                // The file stores properties under their MSet names, which is why nameof is used
                // as the key.
                string path = Path.Combine(PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), "GeneralSettings.json");
                if (!System.IO.File.Exists(path)) return;
                var json = JObject.Parse(System.IO.File.ReadAllText(path));
                // A key is applied only when its JSON type matches: "UseSameItemLocation": "true",
                // a string, is ignored and the current value stays. Assigning through the
                // generated properties raises PropertyChanged for bound views.
                if (json.TryGetValue(nameof(MSet.UseSameItemLocation), out var use) && use.Type == JTokenType.Boolean)
                    _PelbevanSet.UseSameItemLocation = use.Value<bool>();
                // A JSON null has type Null, not String, so it is skipped; the ?? "" covers a null
                // result anyway.
                if (json.TryGetValue(nameof(MSet.ItemLocationId), out var loc) && loc.Type == JTokenType.String)
                    _PelbevanSet.ItemLocationId = loc.Value<string>() ?? "";
            }
            catch (Exception ex)
            {
                // A failure such as malformed JSON or an unreadable file goes to the debug message
                // service, and any value not yet applied stays as it was.
                MessageBox2.GetService().Debug(ex.Message, nameof(RefreshSameItemLocationFromDisk));
            }
        }

        /// <summary>
        /// The languages the program's screens can switch to: English (the built-in texts) and
        /// each culture whose translated texts (a ZendeRix.resources.dll in the culture's folder)
        /// ship with the program. Read once, on first use.
        /// </summary>
        public static List<LanguagesModel> TranslateLanguages => _translateLanguages ??= LoadTranslateLanguages();

        /// <summary>
        /// This is the cache for TranslateLanguages. After the first read the same list instance is
        /// returned, so a caller that changes it changes what later callers see.
        /// </summary>
        static List<LanguagesModel>? _translateLanguages;

        static List<LanguagesModel> LoadTranslateLanguages()
        {
            // English comes first and is always present, even when scanning fails.
            var list = new List<LanguagesModel> { new LanguagesModel { Name = "English", Code = "en" } };
            try
            {
                string baseDir = AppContext.BaseDirectory;
                // Every subfolder of the program folder is a candidate, and its folder name is
                // taken as a culture name.
                foreach (var dir in Directory.GetDirectories(baseDir))
                {
                    string code = Path.GetFileName(dir);
                    // A folder without the program's satellite resource assembly is skipped,
                    // whatever its name.
                    if (!System.IO.File.Exists(Path.Combine(dir, "ZendeRix.resources.dll"))) continue;
                    CultureInfo culture;
                    // GetCultureInfo throws CultureNotFoundException for a name that is not a
                    // known culture, and that folder is skipped.
                    try { culture = CultureInfo.GetCultureInfo(code); }
                    catch (CultureNotFoundException) { continue; }
                    // Duplicates are checked by the culture's canonical name, so an "en" folder
                    // does not add English a second time.
                    if (list.Any(x => string.Equals(x.Code, culture.Name, StringComparison.OrdinalIgnoreCase))) continue;
                    // NativeName shows each language in its own script, and Code keeps the
                    // canonical culture name for switching.
                    list.Add(new LanguagesModel { Name = culture.NativeName, Code = culture.Name });
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // An IO or access error while listing folders ends the scan, and the languages found
            // so far are returned.
            return list;
        }

        /// <summary>The print designs (JSON templates in the print folder) that can be used as a certificate template.</summary>
        public class PrintCertTemp
        {
            /// <summary>
            /// The collection instance is kept and refilled in place, so bindings stay attached.
            /// </summary>
            public ObservableCollection<PrintCertTemplate> CertTemplates { get; set; } = new();

            /// <summary>Refills CertTemplates from the print folder, in file-name order.</summary>
            public void LoadTemplateFiles()
            {
                // Clearing comes first, so a missing folder leaves an empty list rather than stale
                // entries.
                CertTemplates.Clear();
                string folder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
                // A null, empty or missing print folder ends the method with no templates.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                // Only the folder's top level is searched, and files are sorted by name ignoring
                // case, so "b.json" comes before "C.json".
                foreach (var file in Directory.GetFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
                             .OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase))
                {
                    // "hh" with "tt" gives a 12-hour local time, so a file written at 14:05 shows
                    // "02:05 PM" after the date. Under a culture without AM/PM designators, the tt
                    // part may come out empty.
                    CertTemplates.Add(new PrintCertTemplate
                    {
                        path = file,
                        fileName = Path.GetFileName(file),
                        modified = System.IO.File.GetLastWriteTime(file).ToString("yyyy-MM-dd hh:mm tt")
                    });
                }
            }
        }

        /// <summary>One certificate template file: its path, the name shown, and when it was last changed.</summary>
        public class PrintCertTemplate
        {
            /// <summary>
            /// The full path of the template file, kept beside the name shown to the user.
            /// </summary>
            public string path { get; set; } = "";
            public string fileName { get; set; } = "";
            public string modified { get; set; } = "";

            /// <summary>
            /// A list or combo box with no item template shows this text, so each entry appears by
            /// its file name.
            /// </summary>
            public override string ToString() => fileName ?? "";
        }
    }
}

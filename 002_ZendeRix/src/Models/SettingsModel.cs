using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
        {

            #region QR code provider (Integrated pairing support)

            public PhonePeDqr phonePe
            {
                get { return _phonePe; }
                set
                {
                    // A refresh runs only when a different instance is assigned. Changing enable
                    // on the existing object does not rebuild the provider list.
                    if (_phonePe != value)
                    {
                        _phonePe = value;
                        OnPropertyChanged(nameof(phonePe));
                        RefreshQrProviders();
                    }
                }
            }

            public PaytmQr paytm
            {
                get { return _paytm; }
                set
                {
                    // A refresh runs only when a different instance is assigned. Changing enable
                    // on the existing object does not rebuild the provider list.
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
                    // Null and empty are dropped, so callers cannot clear the choice through this
                    // setter. RefreshQrProviders resets it to Normal instead.
                    if (_qrProvider == value || string.IsNullOrEmpty(value)) return;
                    _qrProvider = value;
                    OnPropertyChanged(nameof(QrProvider));
                }
            }

            /// <summary>
            /// Rebuilds AvailableQrProviders and keeps QrProvider pointing at an entry of it.
            /// Example: a stored QrProviderPhonePe with phonePe.enable true becomes
            /// QrProviderIntegrated, and the list ends as Normal, any other entries, then
            /// Integrated. With no integration enabled, the same value ends as QrProviderNormal.
            /// </summary>
            public void RefreshQrProviders()
            {
                // Normal is put first so the fallback on the last step always names a listed
                // entry.
                if (!AvailableQrProviders.Contains(QrProviderNormal))
                    AvailableQrProviders.Insert(0, QrProviderNormal);

                // This must run before the final membership check. Otherwise a stored
                // single-provider choice would fall back to Normal even when an integration is on.
                if (QrProvider == QrProviderPhonePe || QrProvider == QrProviderPaytm || QrProvider == QrProviderPineLabs)
                    QrProvider = QrProviderIntegrated;

                // Single providers are never offered for picking; they are reached only through
                // Integrated and EffectiveQrProvider.
                AvailableQrProviders.Remove(QrProviderPhonePe);
                AvailableQrProviders.Remove(QrProviderPaytm);
                AvailableQrProviders.Remove(QrProviderPineLabs);

                var integrationEnabled = (_phonePe != null && _phonePe.enable) ||
                    (_paytm != null && _paytm.enable) || PineLabsEnabled;

                // Each branch checks membership first, so repeated refreshes never add a second
                // Integrated entry.
                if (integrationEnabled && !AvailableQrProviders.Contains(QrProviderIntegrated))
                    AvailableQrProviders.Add(QrProviderIntegrated);
                else if (!integrationEnabled && AvailableQrProviders.Contains(QrProviderIntegrated))
                    AvailableQrProviders.Remove(QrProviderIntegrated);

                // QrProvider's setter ignores null and empty, so this is the only place an
                // unlisted or empty choice is replaced.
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
                // Priority is PhonePe, then Paytm, then Pine Labs. If Integrated is chosen but
                // none of them is enabled, the result is Normal.
                get
                {
                    if (QrProvider == QrProviderIntegrated)
                    {
                        if (phonePe != null && phonePe.enable) return QrProviderPhonePe;
                        if (paytm != null && paytm.enable) return QrProviderPaytm;
                        if (PineLabsEnabled) return QrProviderPineLabs;
                    }

                    // Any choice other than Integrated renders as Normal.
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
                // This must run before RefreshQrProviders, so the provider list is built from the
                // settings as ApplyTo leaves them.
                IntegrationAccess.ApplyTo(this);
                RefreshQrProviders();
            }

            #endregion
            // Welcome Header Property
            public string custDisplayWelcomeHeader
            {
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
            /// This is computed from essl on each read and raises no change notification of its
            /// own. It is false when essl is empty.
            /// </summary>
            public bool essl_enable => essl.Any(x => x.enable);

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
            /// This is an auto-property, so changes raise no PropertyChanged and bound views are
            /// not notified.
            /// </summary>
            public bool ItemAutoTranslate { get; set; }
            /// <summary>
            /// MemberwiseClone copies references. The copy shares collections, phonePe, paytm and
            /// ecom with the original, and it also keeps the same PropertyChanged subscribers.
            /// </summary>
            public MSet ShallowCopy()
            {
                return (MSet)this.MemberwiseClone();
            }


            /// <summary>
            /// Restores every setting to its sign-out default rather than releasing resources. The
            /// instance stays usable afterwards, and the shown setters raise PropertyChanged, so
            /// bound views pick up the defaults.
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
                // BarcodeList may be null here. The field is cleared directly, so no change
                // notification is raised for the selection.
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
                // Cleared through the field, so no PropertyChanged is raised for the rules.
                _floorPrintRules?.Clear();

                // Chained assignment evaluates right to left, so every listed floor flag ends up
                // true.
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
                // ecom must be non-null here, or Dispose throws before the remaining defaults are
                // applied.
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
                // All customer display text sizes share the default of 12.
                custDisplayWelcomeHeaderSize = 12;
                custDisplayWelcomeMessageSize = 12;
                custDisplayFooterHeaderSize = 12;
                custDisplayFooterMessageSize = 12;
                custDisplayBodyFontSize = 12;
                EnableNewCustPrint = false;
                NewCustPrinter = "";
                NewCustInterval = 5;
                // Unlike BarcodeList, essl and ReportSettings are cleared without a null check, so
                // both must be non-null when Dispose runs.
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
                // Sign-out restores the dark theme, not the light one.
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
                ReportSettings.Clear();
                BackupFolder = "backup";
            }
        }
    }
}

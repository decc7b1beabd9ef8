using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Constants.Enums;
using static ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    public partial class InvetoryModel
    {
        public partial class InvetoryMore : IDisposable, INotifyPropertyChanged
        {
            private bool _stockOnGrn;
            [DefaultValue("")]
            public string cost_center { get; set; } = string.Empty;

            /// <summary>
            /// Keeps home and foreign charge amounts in step for the current currency and rate.
            /// With keepForeign true, the stored foreign amounts win and home amounts follow. With
            /// false, the home amounts win and foreign amounts are rederived. Example at rate 3:
            /// Shipment 100 gives FxShipment 33.333333 (six places).
            /// </summary>
            public void ReapplyFxCharges(bool keepForeign)
            {
                // Without a currency, or with a rate of zero or less, nothing is converted, which
                // also avoids dividing by a zero rate. Foreign charges are cleared only when the
                // currency is empty; a set currency with a bad rate keeps them as they are.
                if (string.IsNullOrEmpty(_fxCurrency) || _fxRate <= 0)
                {
                    if (string.IsNullOrEmpty(_fxCurrency))
                    {
                        FxShipment = 0;
                        FxAdditional = 0;
                        FxDiscount = 0;
                        FxRoundoff = 0;
                    }
                    return;
                }
                // The first pass handles charges whose stored foreign amount is nonzero. The
                // second fills a zero foreign amount from a nonzero home amount. A charge that is
                // zero in both stays zero.
                if (keepForeign)
                {
                    // Recompute home amount from stored foreign values
                    if (_fxShipment != 0)
                    {
                        Shipment = FxToHome(_fxShipment);
                    }
                    if (_fxAdditional != 0)
                    {
                        Additional = FxToHome(_fxAdditional);
                        OnPropertyChanged(nameof(Additional));
                    }
                    if (_fxDiscount != 0)
                    {
                        Discound = FxToHome(_fxDiscount);
                        OnPropertyChanged(nameof(Discound));
                    }
                    if (_fxRoundoff != 0)
                    {
                        Roundoff = FxToHome(_fxRoundoff);
                    }
                    // If FxXxx wasn't stored but Xxx has a value, compute FxXxx from Xxx
                    if (_fxShipment == 0 && Shipment != 0)
                    {
                        // Example: Shipment 250 at rate 4 gives FxShipment 62.5.
                        FxShipment = Math.Round(Shipment / _fxRate, 6);
                    }
                    if (_fxAdditional == 0 && Additional != 0)
                    {
                        FxAdditional = Math.Round(Additional / _fxRate, 6);
                    }
                    if (_fxDiscount == 0 && Discound != 0)
                    {
                        FxDiscount = Math.Round(Discound / _fxRate, 6);
                    }
                    if (_fxRoundoff == 0 && Roundoff != 0)
                    {
                        FxRoundoff = Math.Round(Roundoff / _fxRate, 6);
                    }
                }
                else
                {
                    // Recompute foreign from home-currency values and the rate
                    _fxShipment = Math.Round(Shipment / _fxRate, 6);
                    OnPropertyChanged(nameof(FxShipment));
                    _fxAdditional = Math.Round(Additional / _fxRate, 6);
                    OnPropertyChanged(nameof(FxAdditional));
                    _fxDiscount = Math.Round(Discound / _fxRate, 6);
                    OnPropertyChanged(nameof(FxDiscount));
                    _fxRoundoff = Math.Round(Roundoff / _fxRate, 6);
                    OnPropertyChanged(nameof(FxRoundoff));
                }
            }

            [DefaultValue(0.0)]
            public double Roundoff
            {
                get => _roundoff;
                // Any real change recalculates the total through TryOnTotalChanged.
                set { if (_roundoff == value) return; _roundoff = value; OnPropertyChanged(); TryOnTotalChanged(); }
            }

            [DefaultValue("")]
            public string ccc
            {
                get => _ccc; set
                {
                    if (_ccc == value) return;
                    _ccc = value;
                    OnPropertyChanged(nameof(ccc));
                }
            }

            [DefaultValue(false)]
            public bool Igst
            {
                get => _igst;
                set
                {
                    if (_igst == value) return;
                    _igst = value;
                    OnPropertyChanged(nameof(Igst));
                }
            }

            [DefaultValue("")]
            public string PrevInv
            {
                get => _prevInv;
                set
                {
                    if (_prevInv == value) return;
                    _prevInv = value;
                    OnPropertyChanged(nameof(PrevInv));
                }
            }

            [DefaultValue("")]
            public string PrevMode
            {
                get => _prevmode;
                set
                {
                    if (_prevmode == value) return;
                    _prevmode = value;
                    OnPropertyChanged(nameof(PrevMode));
                }
            }
            [DefaultValue(false)]
            public bool StockOnGrn
            {
                get => _stockOnGrn;
                set
                {
                    if (_stockOnGrn == value) return;
                    _stockOnGrn = value;
                    OnPropertyChanged(nameof(StockOnGrn));
                }
            }
            [DefaultValue("")]
            public string PurchaseRef
            {
                get => _purchaseRef;
                set
                {
                    if (_purchaseRef == value) return;
                    _purchaseRef = value;
                    OnPropertyChanged(nameof(PurchaseRef));
                }
            }
            [DefaultValue(false)]
            public bool WTax
            {
                get => _WTax;
                set
                {
                    if (_WTax == value) return;
                    _WTax = value;
                    OnPropertyChanged(nameof(WTax));
                }
            }

            [DefaultValue("")]
            public string Biller
            {
                get => _Biller;
                set
                {
                    if (_Biller == value) return;
                    _Biller = value;
                    OnPropertyChanged(nameof(Biller));
                }
            }
            [DefaultValue((string)null)]
            public DateTime? ConvertDate
            {
                get => _convertDate;
                set { if (_convertDate == value) return; _convertDate = value; OnPropertyChanged(); }
            }

            [DefaultValue("")]
            public string ConvertTo
            {
                get => _convertTo;
                set
                {
                    if (_convertTo == value) return;
                    _convertTo = value;
                    OnPropertyChanged(nameof(ConvertTo));
                }
            }
            [DefaultValue(false)]
            public bool IsConvertBill
            {
                get => _isConvertBill;
                set
                {
                    if (_isConvertBill == value) return;
                    _isConvertBill = value;
                    OnPropertyChanged(nameof(IsConvertBill));
                }
            }

            [DefaultValue("")]
            public string POGroupId
            {
                get => _poGroupId;
                set
                {
                    if (_poGroupId == value) return;
                    _poGroupId = value;
                    OnPropertyChanged(nameof(POGroupId));
                }
            }

            /// <summary>
            /// Cached in a field so the same delegate instance is both added and later removed. A
            /// fresh lambda on each read would make the -= in the ShipmentX setter remove nothing,
            /// and old shipments would keep driving this total. Only ShipmentCharge changes trigger
            /// a total recompute; other shipment fields do not.
            /// </summary>
            private PropertyChangedEventHandler ShipmentxHandler => _shipmentxHandler ??= (s, e) =>
            {
                if (e.PropertyName == nameof(SalesModel.Shipment.ShipmentCharge))
                {
                    TryOnTotalChanged();
                }
            };

            /// <summary>
            /// Reading never returns null: a missing shipment is created on demand and hooked to
            /// the total. The setter accepts null, and the next read then makes a fresh one.
            /// </summary>
            public Shipment ShipmentX
            {
                get
                {
                    if (_shipmentx == null)
                    {
                        _shipmentx = new Shipment();
                        _shipmentx.PropertyChanged += ShipmentxHandler;
                    }
                    return _shipmentx;
                }
                set
                {
                    // The old shipment is unhooked first so edits to it no longer change this
                    // bill's total.
                    if (ReferenceEquals(_shipmentx, value)) return;
                    if (_shipmentx != null)
                    {
                        _shipmentx.PropertyChanged -= ShipmentxHandler;
                    }
                    _shipmentx = value;
                    if (_shipmentx != null)
                    {
                        _shipmentx.PropertyChanged += ShipmentxHandler;
                    }
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Json.NET calls ShouldSerializeXxx to decide whether to write the property. The
            /// shipment is left out when it serializes to an empty object under the shared
            /// settings. Because the getter creates one, this never sees null.
            /// </summary>
            public bool ShouldSerializeShipmentX()
            {
                return JsonConvert.SerializeObject(ShipmentX, ZendeRixHelper.JsonSettings) != "{}";
            }

            public OrderT Orderx { get => _Orderx ??= new(); set { if (ReferenceEquals(_Orderx, value)) return; _Orderx = value; OnPropertyChanged(); } }
            /// <summary>
            /// Same rule as ShipmentX; Orderx also creates itself on read.
            /// </summary>
            public bool ShouldSerializeOrderx()
            {
                return JsonConvert.SerializeObject(Orderx, ZendeRixHelper.JsonSettings) != "{}";
            }

            public InvPaymentModel PayX
            {
                get => _PayX;
                set
                {
                    if (ReferenceEquals(_PayX, value)) return;
                    _PayX = value;
                    // Any assigned payment model is marked as a purchase, including copies,
                    // matching the field initializer.
                    if (value != null)
                        value.IsPurchase = true;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Not serialized; filled by RefAccounts.
            /// </summary>
            [JsonIgnore]
            public IEnumerable<AllAccounts> allAccounts { get; set; } = null;

            [DefaultValue("")]
            public string InvNo { get => _InvNo; set { if (_InvNo == value) return; _InvNo = value; OnPropertyChanged(); } }

            public async Task RefAccounts()
            {
                await AccountsModel._allAccList.LoadAllAccounts();
                List<string> groups = new()
                {
                    "3"
                };
                // Keeps accounts in group "3" plus the one with id "-2", drops disabled ones, and
                // sorts by name. ToList fixes the result so later reads don't rerun the query over
                // the shared list.
                allAccounts = AccountsModel._allAccList._usersList.Where(x => (groups.Contains(x.GroupID) || x.id == "-2") && x.Status != nameof(MasterAccountsStatus.Disabled)).OrderBy(x => x.Name).ToList();
                OnPropertyChanged(nameof(allAccounts));
            }

            public bool ShouldSerializePayX()
            {
                return JsonConvert.SerializeObject(PayX, ZendeRixHelper.JsonSettings) != "{}";
            }
            /// <summary>
            /// Raises change notifications for the listed members only, so bindings reread them
            /// after values were changed without notice. Members not listed, such as the FxXxx
            /// charges and PayX, are not refreshed by this call.
            /// </summary>
            public void ChengeData()
            {
                OnPropertyChanged(nameof(More));
                OnPropertyChanged(nameof(Shipment));
                OnPropertyChanged(nameof(Additional));
                OnPropertyChanged(nameof(Discound));
                OnPropertyChanged(nameof(pcr));
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(ccc));
                OnPropertyChanged(nameof(Roundoff));
                OnPropertyChanged(nameof(DueDateInv));
                OnPropertyChanged(nameof(ShipmentX));
                OnPropertyChanged(nameof(Orderx));
                OnPropertyChanged(nameof(BankId));
                OnPropertyChanged(nameof(Template));
            }
            /// <summary>
            /// MemberwiseClone shares every reference, so the nested shipment, order and payment
            /// objects are replaced by their own copies. Edits to those in the copy then leave this
            /// instance alone.
            /// </summary>
            public InvetoryMore ShallowCopy()
            {
                var x = (InvetoryMore)MemberwiseClone();
                x.ShipmentX = ShipmentX.ShallowCopy();
                x.Orderx = Orderx.ShallowCopy();
                x.PayX = PayX.ShallowCopy();
                x.Data?.Clear();
                foreach (var c in Data)
                {
                    x.Data?.Add(c.ShallowCopy());
                }
                return x;
            }
            private string _BillNo = string.Empty;
            private string _more = string.Empty;
            private string _invvid = "";
            private DateTime _PDate = DateTime.Now;
            private DateTime _DDate = DateTime.Now;
            private DateTime _SDate = DateTime.Now;
            private string _DueDateInv = "";
            private string _pcr = "";
            private string _temp = string.Empty;
            private bool _xWallet = true;
            private string _BarcodeJson = "";
            private string _bankId = "";
            private string _fxCurrency = "";
            private string _ccc = "";
            private string _prevInv = "";
            private string _prevmode = "";
            private string _purchaseRef = "";
            private string _Biller = "";
            private string _convertTo = "";
            private string _poGroupId = "";
            private InvPaymentModel _PayX = new() { IsPurchase = true };
            private string _InvNo = "";


            /// <summary>
            /// Resets the bill to its initial state rather than releasing it, so the same instance
            /// can be reused for a new bill. Dates return to now and XWallet to true, matching the
            /// field initializers.
            /// </summary>
            public void Dispose()
            {
                FxCurrency = "";
                FxRate = 0;
                FxTotal = 0;
                FxShipment = 0;
                FxAdditional = 0;
                FxDiscount = 0;
                FxRoundoff = 0;
                BillNo = "";
                PDate = DateTime.Now;
                DDate = DateTime.Now;
                SDate = DateTime.Now;
                InvId = "";
                InvNo = "";
                More = "";
                InvTotal = 0;
                Shipment = 0;
                Additional = 0;
                Discound = 0;
                POGroupId = "";
                BarcodeJson = "";
                ccc = "";
                pcr = "";
                DueDateInv = "";
                XRefund = false;
                XWallet = true;
                Template = "";
                Biller = "";
                Total = 0;
                BankId = "";
                TCS = false;
                TCSPer = 0;
                TCSAmt = 0;
                TDS = false;
                TDSPer = 0;
                TDSAmt = 0;
                Roundoff = 0;
                PrevInv = "";
                PrevMode = "";
                StockOnGrn = false;
                PurchaseRef = "";
                Igst = false;
                WTax = false;
                cost_center = "";
                // The ShipmentX getter creates an instance when none exists, so this call always
                // runs.
                ShipmentX?.Dispose();
                IsConvertBill = false;
                Orderx?.Dispose();

                PayX.Dispose();
            }
        }

        public class GoodsReceiptprintModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public string Slno { get; set; } = "";
            public DateTime Date { get; set; } = DateTime.Now;
            public string Itemname { get; set; } = "";
            public string Supplier { get; set; } = "";
            public string uid { get; set; } = "";
            public double ItemBuyingPrice { get; set; }
            public double Qty { get; set; }
            public double Tax { get; set; }
            public double mrp { get; set; }
            public string InvId { get; set; } = ""; 
        }
        public class PurchaseByItemPrintModel
        {
            private int _Slno;
            private string _ID;
            private string _UID;
            private string _Date;
            private string _ItemName;
            private string _Code;
            private double _Bprice;
            private double _SellingPrice;
            private double _Mrp;
            private string _Supplier;
            private double _Qty;

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public int Slno
            {
                get => _Slno;
                set { if (_Slno == value) return; _Slno = value; OnPropertyChanged(nameof(Slno)); }
            }

            public string ID
            {
                get => _ID;
                set { if (_ID == value) return; _ID = value; OnPropertyChanged(nameof(ID)); }
            }

            public string UID
            {
                get => _UID;
                set { if (_UID == value) return; _UID = value; OnPropertyChanged(nameof(UID)); }
            }

            public string Date
            {
                get => _Date;
                set { if (_Date == value) return; _Date = value; }
            }
            public string ItemName
            {
                get => _ItemName;
                set { if (_ItemName == value) return; _ItemName = value; OnPropertyChanged(nameof(ItemName)); }
            }

            public string Code
            {
                get => _Code;
                set { if (_Code == value) return; _Code = value; OnPropertyChanged(nameof(Code)); }
            }

            public double Bprice
            {
                get => _Bprice;
                set { if (_Bprice == value) return; _Bprice = value; OnPropertyChanged(nameof(Bprice)); }
            }

            public double SellingPrice
            {
                get => _SellingPrice;
                set { if (_SellingPrice == value) return; _SellingPrice = value; OnPropertyChanged(nameof(SellingPrice)); }
            }

            public double Mrp
            {
                get => _Mrp;
                set { if (_Mrp == value) return; _Mrp = value; OnPropertyChanged(nameof(Mrp)); }
            }

            public string Supplier
            {
                get => _Supplier;
                set { if (_Supplier == value) return; _Supplier = value; OnPropertyChanged(nameof(Supplier)); }
            }

            public double Qty
            {
                get => _Qty;
                set { if (_Qty == value) return; _Qty = value; OnPropertyChanged(nameof(Qty)); }
            }
            /// <summary>
            /// All fields are values or strings, so the memberwise clone shares nothing mutable.
            /// </summary>
            public PurchaseByItemPrintModel ShallowCopy()
            {
                return (PurchaseByItemPrintModel)this.MemberwiseClone();
            }
        }

        public partial class InventoryListModel : ObservableObject, IDisposable
        {
            private bool _isColumnSettingsOpen;
            private ObservableCollection<InvetoryList> _invetorylists = new();
            private InvetoryList _InventoryDtx;
            private bool _isLoading;
            private PurchaseReportSearch _purchaseSear;
            private bool _isGrnDateVisible = true;
            private bool _isGrnSupplierVisible = true;
            private bool _isGrnQtyVisible = true;
            private bool _isGrnTotalPriceVisible = true;
            private bool _isGrnStatusVisible = true;
            private bool _isOrderIdVisible = true;
            private bool _isSupplierVisible = true;
            private bool _isQtyVisible = true;
            private bool _isTspVisible = true;
            private bool _isTaxVisible = true;
            private bool _isAmountVisible = true;
            public InventoryListModel()
            {
                // The PurchaseSear getter creates the search model, so this call always runs,
                // before the column settings are loaded.
                PurchaseSear?.SupplierListLoad(true);
                LoadLpoColumnVisibility();
                LoadGrnColumnVisibility();
            }

            private void LoadGrnColumnVisibility()
            {
                // Values go straight into backing fields so loading does not run the setters. Each
                // setter saves all flags, so a setter call here would write the stored settings
                // back while the rest still held their defaults.
                var settings = GrnColumnVisibilityService.Load();
                _isGrnDateVisible = settings.IsGrnDateVisible;
                _isGrnSupplierVisible = settings.IsGrnSupplierVisible;
                _isGrnQtyVisible = settings.IsGrnQtyVisible;
                _isGrnTotalPriceVisible = settings.IsGrnTotalPriceVisible;
                _isGrnStatusVisible = settings.IsGrnStatusVisible;
            }

            private void SaveGrnColumnVisibility()
            {
                GrnColumnVisibilityService.Save(new GrnColumnVisibilitySettings
                {
                    IsGrnDateVisible = IsGrnDateVisible,
                    IsGrnSupplierVisible = IsGrnSupplierVisible,
                    IsGrnQtyVisible = IsGrnQtyVisible,
                    IsGrnTotalPriceVisible = IsGrnTotalPriceVisible,
                    IsGrnStatusVisible = IsGrnStatusVisible
                });
            }

            public bool IsGrnDateVisible
            {
                get => _isGrnDateVisible;
                set
                {
                    if (_isGrnDateVisible == value) return;
                    _isGrnDateVisible = value;
                    OnPropertyChanged(nameof(IsGrnDateVisible));
                    // Each change saves all five goods receipt column flags together. The equality
                    // check above keeps an unchanged value from rewriting the settings.
                    SaveGrnColumnVisibility();
                }
            }

            public bool IsGrnSupplierVisible
            {
                get => _isGrnSupplierVisible;
                set
                {
                    if (_isGrnSupplierVisible == value) return;
                    _isGrnSupplierVisible = value;
                    OnPropertyChanged(nameof(IsGrnSupplierVisible));
                    SaveGrnColumnVisibility();
                }
            }

            public bool IsGrnQtyVisible
            {
                get => _isGrnQtyVisible;
                set
                {
                    if (_isGrnQtyVisible == value) return;
                    _isGrnQtyVisible = value;
                    OnPropertyChanged(nameof(IsGrnQtyVisible));
                    SaveGrnColumnVisibility();
                }
            }

            public bool IsGrnTotalPriceVisible
            {
                get => _isGrnTotalPriceVisible;
                set
                {
                    if (_isGrnTotalPriceVisible == value) return;
                    _isGrnTotalPriceVisible = value;
                    OnPropertyChanged(nameof(IsGrnTotalPriceVisible));
                    SaveGrnColumnVisibility();
                }
            }

            public bool IsGrnStatusVisible
            {
                get => _isGrnStatusVisible;
                set
                {
                    if (_isGrnStatusVisible == value) return;
                    _isGrnStatusVisible = value;
                    OnPropertyChanged(nameof(IsGrnStatusVisible));
                    SaveGrnColumnVisibility();
                }
            }

            private void LoadLpoColumnVisibility()
            {
                var settings = LpoColumnVisibilityService.Load();
                _isOrderIdVisible = settings.IsOrderIdVisible;
                _isSupplierVisible = settings.IsSupplierVisible;
                _isQtyVisible = settings.IsQtyVisible;
                _isTspVisible = settings.IsTspVisible;
                _isTaxVisible = settings.IsTaxVisible;
                _isAmountVisible = settings.IsAmountVisible;
            }

            private void SaveLpoColumnVisibility()
            {
                LpoColumnVisibilityService.Save(new LpoColumnVisibilitySettings
                {
                    IsOrderIdVisible = IsOrderIdVisible,
                    IsSupplierVisible = IsSupplierVisible,
                    IsQtyVisible = IsQtyVisible,
                    IsTspVisible = IsTspVisible,
                    IsTaxVisible = IsTaxVisible,
                    IsAmountVisible = IsAmountVisible
                });
            }

            public bool IsColumnSettingsOpen
            {
                get => _isColumnSettingsOpen;
                set
                {
                    if (_isColumnSettingsOpen == value) return;
                    _isColumnSettingsOpen = value;
                    OnPropertyChanged(nameof(IsColumnSettingsOpen));
                }
            }

            public bool IsOrderIdVisible
            {
                get => _isOrderIdVisible;
                set
                {
                    if (_isOrderIdVisible == value) return;
                    _isOrderIdVisible = value;
                    OnPropertyChanged(nameof(IsOrderIdVisible));
                    // Same for purchase order columns: all six flags are saved on each real
                    // change. IsColumnSettingsOpen is never saved.
                    SaveLpoColumnVisibility();
                }
            }

            public bool IsSupplierVisible
            {
                get => _isSupplierVisible;
                set
                {
                    if (_isSupplierVisible == value) return;
                    _isSupplierVisible = value;
                    OnPropertyChanged(nameof(IsSupplierVisible));
                    SaveLpoColumnVisibility();
                }
            }

            public bool IsQtyVisible
            {
                get => _isQtyVisible;
                set
                {
                    if (_isQtyVisible == value) return;
                    _isQtyVisible = value;
                    OnPropertyChanged(nameof(IsQtyVisible));
                    SaveLpoColumnVisibility();
                }
            }

            public bool IsTspVisible
            {
                get => _isTspVisible;
                set
                {
                    if (_isTspVisible == value) return;
                    _isTspVisible = value;
                    OnPropertyChanged(nameof(IsTspVisible));
                    SaveLpoColumnVisibility();
                }
            }

            public bool IsTaxVisible
            {
                get => _isTaxVisible;
                set
                {
                    if (_isTaxVisible == value) return;
                    _isTaxVisible = value;
                    OnPropertyChanged(nameof(IsTaxVisible));
                    SaveLpoColumnVisibility();
                }
            }

            public bool IsAmountVisible
            {
                get => _isAmountVisible;
                set
                {
                    if (_isAmountVisible == value) return;
                    _isAmountVisible = value;
                    OnPropertyChanged(nameof(IsAmountVisible));
                    SaveLpoColumnVisibility();
                }
            }

            public ObservableCollection<InvetoryList> invetorylists { get => _invetorylists ?? (_invetorylists = new()); set { _invetorylists = value; } }
            /// <summary>
            /// InventoryDtx and PurchaseSear create themselves on first read, so their getters
            /// never return null.
            /// </summary>
            public InvetoryList InventoryDtx { get => _InventoryDtx ?? (_InventoryDtx = new()); set { if (_InventoryDtx == value) return; _InventoryDtx = value; OnPropertyChanged(nameof(InventoryDtx)); } }

            public PurchaseReportSearch PurchaseSear { get => _purchaseSear ?? (_purchaseSear = new()); set { if (_purchaseSear == value) return; _purchaseSear = value; OnPropertyChanged(nameof(PurchaseSear)); } }

            public ICommand EditPurchaseOrder_Btn => new RelayCommand<InvetoryList>(EditPurchaseOrder);
            public ICommand ToPurchaseBtn => new RelayCommand<InvetoryList>(ToPurchaseClick);
            public ICommand ViewGrnDetailsCommand => new RelayCommand<InvetoryList>(ViewGrnDetailsclick);
            public ICommand RemoveConvertedGrn_Btn => new RelayCommand<InvetoryList>(RemoveConvertedGrn);
            public ICommand RemoveConvertedLpo_Btn => new RelayCommand<InvetoryList>(RemoveConvertedLpo);
            private async void ViewGrnDetailsclick(InvetoryList list)
            {
                if (list == null) return;
                // Loads the lines for this goods receipt first; with none, a message is shown and
                // the viewer is not opened.
                await PelbeVanInventoryHelper.PurchaseItemSelect(list, false, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);
                if (list.Data == null || list.Data.Count == 0)
                {
                    MessageBox2.GetService().ShowN("No items found for this goods receipt note.");
                    return;
                }
                // Opened for editing as a plain goods receipt, not as a bill conversion.
                list._invetorymore.IsConvertBill = false;
                list.Edit = true;
                list.SavePurBool = true;
                // All is used only to visit every line, so the lambda must keep returning true.
                // All stops at the first false, and later lines would keep their old UpdatedQty.
                // Each line starts with UpdatedQty equal to its received Qty.
                list.Data.All(x => { x.UpdatedQty = x.Qty; x.QtyBool = true; return true; });
                await PelbeVanInventoryHelper2.GetService().ViewGoodsReceiptWindow(list);
            }

            /// <summary>
            /// Command entry point; code that needs to await completion calls
            /// RemoveConvertedGrnAsync.
            /// </summary>
            private async void RemoveConvertedGrn(InvetoryList sender)
            {
                await RemoveConvertedGrnAsync(sender);
            }

            public async Task RemoveConvertedGrnAsync(InvetoryList sender)
            {
                // _isLoading blocks a second run while one is in progress, such as a repeated
                // click. It is set only after the checks below pass and cleared in finally, so a
                // No answer, an early return or an exception all release it.
                if (_isLoading || sender == null) return;
                if (!sender.ConvertedLpo)
                {
                    MessageBox2.GetService().ShowN("This goods receipt is not converted.");
                    return;
                }
                if (string.IsNullOrWhiteSpace(sender.InvNo))
                {
                    MessageBox2.GetService().ShowN("Invalid goods receipt number.");
                    return;
                }

                _isLoading = true;
                try
                {
                    await Task.Delay(50);
                    var result = await MessageBox2.GetService().ShowMD(
                        "Are you sure you want to remove the converted status from this goods receipt?",
                        "Remove Converted",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.None);
                    if (result != MessageBoxResult.Yes) return;

                    // Lines are fetched only if not already loaded. The check is repeated because
                    // the fetch can still leave the list empty.
                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        await PelbeVanInventoryHelper.PurchaseItemSelect(sender, false, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);
                    }
                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        MessageBox2.GetService().ShowN("No items found for this goods receipt.", "Remove Converted");
                        return;
                    }

                    var sql = "";
                    foreach (var item in sender.Data)
                    {
                        // Each line's whole moredetails JSON is rewritten from the in-memory copy
                        // with Status blank and both quantities zero, so any other field in it is
                        // stored as loaded. Lines with no details get a new object and are written
                        // too.
                        item.moredetails ??= new();
                        item.moredetails.Status = "";
                        item.moredetails.UpdatedQty = 0;
                        item.moredetails.ActualQty = 0;
                        var moreJson = JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings);
                        // One UPDATE per line, matched on InvNo and uid, all sent together as one
                        // batch. The JSON and both key values go through PelbeVanDb.MEs before
                        // being placed in quotes.
                        sql += $" UPDATE goodsreceipt SET moredetails = '{PelbeVanDb.MEs(moreJson)}' " +
                               $"WHERE InvNo = '{PelbeVanDb.MEs(sender.InvNo)}' AND uid = '{PelbeVanDb.MEs(item.uid)}'; ";
                    }

                    if (string.IsNullOrWhiteSpace(sql))
                    {
                        MessageBox2.GetService().ShowN("Nothing to update.", "Remove Converted");
                        return;
                    }

                    // On failure nothing is logged and the list is not reloaded.
                    var ok = await PelbeVanDb.MySQLWorkAsync(sql);
                    if (!ok)
                    {
                        MessageBox2.GetService().ShowE("Failed to remove converted status.", "Remove Converted");
                        return;
                    }

                    // Logged only after the update succeeds. The report is then reloaded with this
                    // model so the row shows its new state.
                    await PelbeVanItemHelper.InsertUserLogs(sender.InvNo, sender.TotalPriceWithAll, "Goods Receipt Note", "goodsreceipt", "RemoveConverted", false);
                    MessageBox2.GetService().ShowS("Converted status removed.");
                    await PelbeVanInventoryHelper.GoodsReceiptReport(this);
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowE(ex.Message);
                }
                finally
                {
                    _isLoading = false;
                }
            }

            private async void RemoveConvertedLpo(InvetoryList sender)
            {
                await RemoveConvertedLpoAsync(sender);
            }
        }
    }
}

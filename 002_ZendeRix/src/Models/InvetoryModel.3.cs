using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRixWB.Model;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using static ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    public partial class InvetoryModel
    {
        public partial class InvetoryList : IDisposable, INotifyPropertyChanged
        {
            public List<StockAvailableModel> PreviousStockAvailable { get; set; } = new List<StockAvailableModel>();
            public List<string> _barnd = new List<string>();
            public List<string> _Company = new List<string>();
            public List<string> _IsSale = new List<string>();

            private string _BillNo = "";
            public DateTime Date { get; set; } = DateTime.Now;
            public DateTime DDate { get; set; } = DateTime.Now;
            public DateTime SDate { get; set; } = DateTime.Now;
            private double _Tqty = 1;
            private double _Tpqty = 1;

            private string _invNo = "";
            private bool _purchkNo = true;
            private string _PurchaseReqNo = "";
            public string Table { get; set; } = "Inventory";
            public string SupplierId { get; set; } = "";
            private string _Supplier = "";
            private bool _ShipmentDet = SettingsModel._PelbevanSet.shipment;
            private bool _ButtonEnable = true;
            public string cost_center { get; set; } = "";
            /// <summary>
            /// With RoundOff off, the total is rounded to the currency's decimals, midpoint away
            /// from zero. With it on, a cash, credit, card or UPI bill whose own round-off flag is
            /// off also gets that plain rounding. Any other bill gets plain rounding unless
            /// RountOffReturn is set. Only then is the total floored to a multiple of RoundOffBy.
            /// For example, 1234.56 with RoundOffBy 5 gives Floor(246.912) * 5 = 1230.
            /// </summary>
            public double totalSumRound
            { get => PelbevanPref._orgRules.RoundOff
                        ? (!PelbevanPref._orgRules.RountOffCash && _invetorymore.ccc.ToLower() == "cash"
                        ? Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero)
                        : (!PelbevanPref._orgRules.RountOffCredit && _invetorymore.ccc.ToLower() == "credit"
                        ? Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero)
                        : (!PelbevanPref._orgRules.RountOffCard && _invetorymore.ccc.ToLower() == "card"
                        ? Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal,MidpointRounding.AwayFromZero)
                        : (!PelbevanPref._orgRules.RountOffUPI && _invetorymore.ccc.ToLower() == "upi"
                        ? Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero)
                        : (!PelbevanPref._orgRules.RountOffReturn
                        ? Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero)
                        : Math.Floor(totalSum / PelbevanPref._orgRules.RoundOffBy) * PelbevanPref._orgRules.RoundOffBy)))))
                        : Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal,MidpointRounding.AwayFromZero);
            }
            public double TotalPriceWithAll => Math.Round(Data.Sum(x => x.TotalPricewithTax) + _invetorymore.Additional - _invetorymore.Discound + _invetorymore.ShipmentX.ShipmentCharge+ _invetorymore.Roundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            /// <summary>
            /// Rounded to 3 places, not to the currency's decimals.
            /// </summary>
            public double TotalMRP => Math.Round(Data.Sum(x => x.MRP), 3); 

            /// <summary>
            /// Equal values return early so bindings get no redundant notifications; the setters
            /// below follow the same pattern.
            /// </summary>
            public bool PrintPurchase
            {
                get => _printPurchase;
                set
                {
                    if (_printPurchase == value)
                        return;
                    _printPurchase = value;
                    OnPropertyChanged(nameof(PrintPurchase));
                }
            }
            public string Supplier
            {
                get => _Supplier;
                set
                {
                    if (_Supplier == value)
                        return;

                    _Supplier = value;
                    ChengeData();
                }
            }
            public bool UISaveCard
            {
                get => _UISaveCard;
                set
                {
                    if (_UISaveCard == value)
                        return;
                    _UISaveCard = value;
                    OnPropertyChanged(nameof(UISaveCard));
                }
            }
            public bool ShipmentDet
            {
                get => _ShipmentDet;
                set
                {
                    if (_ShipmentDet == value)
                        return;

                    _ShipmentDet = value;
                    OnPropertyChanged(nameof(ShipmentDet));
                }
            }
            public bool RequiDisable
            {
                get => _RequiDisable;
                set
                {
                    if (_RequiDisable == value)
                        return;
                    _RequiDisable = value;
                    OnPropertyChanged(nameof(RequiDisable));
                }
            }
            public bool StockListIsopen
            {
                get => _StockListIsopen;
                set
                {
                    if (_StockListIsopen == value)
                        return;
                    _StockListIsopen = value;
                    OnPropertyChanged(nameof(StockListIsopen));
                }
            }
            public bool ShowMergeButtons
            {
                get => _showMergeButtons;
                set
                {
                    if (_showMergeButtons == value)
                        return;
                    _showMergeButtons = value;
                    OnPropertyChanged(nameof(ShowMergeButtons));
                }
            }
            public double ttlQty()
            {
                return Data.Sum(x => x.Qty);
            }
            public double ttlCtnQty()
            {
                return Data.Sum(x => x.CtnQty);
            }
            public double ttlSum()
            {
                return Data.Sum(x => x.TotalPrice);
            }

            /// <summary>
            /// Keys must match exactly, including case. An unknown key returns 0. The
            /// TotalPriceWithAll key leaves out Roundoff and does no rounding, so it can differ
            /// from the property of that name.
            /// </summary>
            public double Sumx(string xx)
            {
                if (xx == "TotalPrice")
                {
                    return Data.Sum(x => x.TotalPrice);
                }
                if (xx == "Taxamd")
                {
                    return Data.Sum(x => x.Taxamd);
                }
                if (xx == "TotalPricewithTax")
                {
                    return Data.Sum(x => x.TotalPricewithTax);
                }
                if (xx == "TotalPriceWithAll")
                {
                    return Data.Sum(x => x.TotalPricewithTax) + _invetorymore.Additional - _invetorymore.Discound + _invetorymore.Shipment;
                }
                if (xx == "Profit")
                {
                    return Data.Sum(x => x.Profit);
                }
                if (xx == "Discount")
                {
                    return Data.Sum(x => x.itemDiscount);
                }
                return 0;
            }

            /// <summary>
            /// Puts the item in the editor but leaves it in Data. EditPurchaseOrder takes the row
            /// out instead.
            /// </summary>
            public void EditPurReq(InvetoryItem item)
            {
                _invetoryitem = item.ShallowCopy();

                OnPropertyChanged(nameof(Data));
            }
            public void DeletePurReq(InvetoryItem data)
            {
                Data?.Remove(data);
                OnPropertyChanged(nameof(Data));
            }
            /// <summary>
            /// The row is removed from Data, so AddData puts the edited version back. Supplier and
            /// Description are set again from the source item after ShallowCopy.
            /// </summary>
            public void EditPurchaseOrder(InvetoryItem item)
            {
                _invetoryitem = item.ShallowCopy();
                _invetoryitem.Supplier = item.Supplier;
                _invetoryitem.Description = item.Description;
                Data?.Remove(item);
                OnPropertyChanged(nameof(Data));
            }

            /// <summary>
            /// Deletes and then inserts in one batch keyed by PurchaseReqNo. Saving the same number
            /// again replaces all of its earlier rows.
            /// </summary>
            public async Task SavePurRequistion(bool print)
            {
                string BillerId = await PelbeVanDb.MySQLStringAsync("SELECT staff_id FROM login where id = '" + PelbeVanDb.MEs($"{PelbevanPref._runtime.LoginData.userId}") + "'", "");
                string InvoiceNo = PurchaseReqNo;
                // A null PurchaseReqNo is stored as an empty number.
                string safeInvoiceNo = PelbeVanDb.MEs(InvoiceNo ?? "");
                string sql = " DELETE FROM purchaserequesition WHERE `PurchaseReqNo` = '" + safeInvoiceNo + "'; " +
                " INSERT INTO `purchaserequesition` (`Date`, `PurchaseReqNo`, `uid`, `Itemname`, `Qty`, `moredetails`) Values ";
                List<string> x = new List<string>();
                foreach (var item in Data)
                {
                    // BillerId must be stamped before SerializeObject, or the stored JSON will not
                    // carry it.
                    item.moredetails.BillerId = BillerId;
                    var moredetails = JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings);
                    string sub = $"('{Date.ToString("yyyy-MM-dd")}', '{safeInvoiceNo}', '{PelbeVanDb.MEs(item.Itemuid)}', '{PelbeVanDb.MEs(item.NewItemname)}', '{item.Qty}', '{PelbeVanDb.MEs(moredetails)}')";
                    x.Add(sub);
                }
                sql += string.Join(", ", x) + "; ";
                await PelbeVanDb.MySQLWorkAsync(sql);
                // The logged total includes Roundoff and is not rounded.
                var grandTotal = Data.Sum(x => x.TotalPricewithTax) + _invetorymore.Additional - _invetorymore.Discound + _invetorymore.Shipment + _invetorymore.Roundoff;

                // Insert into User_Logs
                await PelbeVanItemHelper.InsertUserLogs(InvoiceNo, (double)grandTotal, "Purchase Requisition", "purchaserequesition", "Active", Edit);

                // Dispose must come after InsertUserLogs, because it resets Edit, which the log
                // call reads.
                Dispose();
            }

            /// <summary>
            /// A null item is ignored. The row stored is the result of ShallowCopy, taken before
            /// the editor item is disposed for the next entry.
            /// </summary>
            public void AddData(InvetoryItem invlist)
            {
                if (invlist == null)
                    return;


                Data?.Add(invlist.ShallowCopy());
                ChengeData();
                _invetoryitem?.Dispose();
                OnPropertyChanged(nameof(TQty));
                OnPropertyChanged(nameof(totalSumRound));
                OnPropertyChanged(nameof(TSP));
                OnPropertyChanged(nameof(TotalPrice));
                OnPropertyChanged(nameof(TotalTaxAmd));
                OnPropertyChanged(nameof(Data));
                OnPropertyChanged(nameof(TotalMRP));
                OnPropertyChanged(nameof(TotalPriceWithAll));
                OnPropertyChanged(nameof(ConvertedLpo));
                OnPropertyChanged(nameof(PartiallyConvertedLpo));
                OnPropertyChanged(nameof(TotalConvertedQty));
                OnPropertyChanged(nameof(TotalRemainingQty));
            }
            /// <summary>
            /// Frees nothing; it resets the form to a blank entry so the object can be reused.
            /// Clearing Supplier goes through its setter, which raises ChengeData when the supplier
            /// was set.
            /// </summary>
            public void Dispose()
            {
                Date = DateTime.Now;
                DDate = DateTime.Now;
                SDate = DateTime.Now;
                BillNo = "";
                InvNo = "";
                InvId = 0;
                Paymentaccount = 0;
                SupplierId = "";
                SerialNo = 0;
                Supplier = "";
                PurchaseReqNo = "";
                ButtonEnable = true;
                Data?.Clear();
                PreviousStockAvailable.Clear();
                _invetoryitem?.Dispose();
                _invetorymore?.Dispose();
                GoodsId = 0;
                Edit = false;
                Isedit = false;
                UISaveCard = false;
                cost_center = "";
                // Goes back to the settings default, the same value the field starts with.
                ShipmentDet = SettingsModel._PelbevanSet.shipment;
            }

            /// <summary>
            /// MemberwiseClone shares every reference. Data, PreviousStockAvailable and the editor
            /// item are then rebuilt so that adding or removing rows on the copy leaves the
            /// original's lists alone. _invetorymore and the public string lists stay shared.
            /// </summary>
            public InvetoryList ShallowCopy()
            {
                var copy = (InvetoryList)this.MemberwiseClone();

                copy._invetoryitem = this._invetoryitem?.ShallowCopy();
                copy.Data = new ObservableCollection<InvetoryItem>();
                foreach (var item in this.Data)
                {
                    copy.Data.Add(item.ShallowCopy());
                }
                copy.PreviousStockAvailable = new List<StockAvailableModel>();
                foreach (var item in this.PreviousStockAvailable)
                {
                    copy.PreviousStockAvailable.Add(item.ShallowCopy());
                }
                return copy;
            }

            /// <summary>
            /// Raises notifications for the header fields and totals, then forwards to
            /// _invetorymore.
            /// </summary>
            public void ChengeData()
            {
                OnPropertyChanged(nameof(Data));
                OnPropertyChanged(nameof(TQty));
                OnPropertyChanged(nameof(TPQty));
                OnPropertyChanged(nameof(Supplier));
                OnPropertyChanged(nameof(SupplierId));
                OnPropertyChanged(nameof(Paymentaccount));
                OnPropertyChanged(nameof(InvId));
                OnPropertyChanged(nameof(RequisitionReferenceNo));
                OnPropertyChanged(nameof(LpoDisplayNo));
                OnPropertyChanged(nameof(TotalMRP));
                OnPropertyChanged(nameof(TotalPriceWithAll));
                OnPropertyChanged(nameof(BillNo));
                OnPropertyChanged(nameof(DDate));
                OnPropertyChanged(nameof(SDate));
                OnPropertyChanged(nameof(Date));
                _invetorymore?.ChengeData();
            }
        }
    }
    public partial class InvetoryModel
    {
        public partial class InvetoryMore : IDisposable, INotifyPropertyChanged
        {
            #region Events

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            #endregion
            #region Fields

            private ObservableCollection<InvetoryItem> _Data;
            private double _shipment;
            private double _additional;
            private double _discound;
            private double _InvTotal;
            private bool _showRefAcc;
            private bool _xRefund;

            [JsonIgnore]
            private bool _isJsonDeserializing;
            private bool _TCS;
            private double _TCSPer;
            private double _TCSAmt;
            private bool _TDS;
            private double _TDSPer;
            private double _TDSAmt;
            private double _maxRefundAmount;
            private double _total;
            private double _fxRate;
            private double _fxTotal;
            private double _fxShipment;
            private double _fxAdditional;
            private double _fxDiscount;
            private double _fxRoundoff;
            private double _roundoff;
            private bool _igst;
            private bool _stockOnGrn;
            private bool _WTax;
            private DateTime? _convertDate;
            private bool _isConvertBill;
            private Shipment _shipmentx;
            private PropertyChangedEventHandler _shipmentxHandler;
            private SalesModel.OrderT _Orderx;


            #endregion
            #region Properties
            /// <summary>
            /// The getter creates the collection on first read, so it never returns null even after
            /// null is assigned.
            /// </summary>
            public ObservableCollection<InvetoryItem> Data
            {
                get => _Data ?? (_Data = new ObservableCollection<InvetoryItem>());
                set => _Data = value;
            }
            #endregion
            /// <summary>
            /// Newtonsoft.Json convention: Data is left out of the JSON when empty.
            /// </summary>
            public bool ShouldSerializeData() => this.Data?.Count > 0;

            [DefaultValue("")]
            public string BillNo
            {
                get => this._BillNo;
                set
                {
                    if (this._BillNo == value)
                        return;
                    this._BillNo = value;
                    OnPropertyChanged("BillNo");
                }
            }
            [DefaultValue("")]
            public string InvId
            {
                get => this._invvid;
                set
                {
                    if (this._invvid == value)
                        return;
                    this._invvid = value;
                    OnPropertyChanged("InvId");
                }
            }
            public DateTime PDate
            {
                get => this._PDate;
                set
                {
                    if (this._PDate == value)
                        return;
                    this._PDate = value;
                    OnPropertyChanged("PDate");
                }
            }
            public DateTime DDate
            {
                get => this._DDate;
                set
                {
                    if (this._DDate == value)
                        return;
                    this._DDate = value;
                    OnPropertyChanged("DDate");
                }
            }
            public DateTime SDate
            {
                get => this._SDate;
                set
                {
                    if (this._SDate == value)
                        return;
                    this._SDate = value;
                    OnPropertyChanged("SDate");
                }
            }
            [DefaultValue("")]
            public string More
            {
                get => this._more;
                set
                {
                    if (this._more == value)
                        return;
                    this._more = value;
                    OnPropertyChanged("More");
                }
            }
            /// <summary>
            /// There is no backing field; the value lives in ShipmentX.ShipmentCharge.
            /// </summary>
            public double Shipment
            {
                get => ShipmentX.ShipmentCharge;
                set
                {
                    if (ShipmentX.ShipmentCharge == value)
                        return;

                    ShipmentX.ShipmentCharge = value;
                    OnPropertyChanged("Shipment");
                    TryOnTotalChanged();
                }
            }
            /// <summary>
            /// This setter raises no notification of its own. It comes from OnTotalChanged, and
            /// nothing is raised during JSON load.
            /// </summary>
            [DefaultValue(0d)]
            public double Additional
            {
                get => this._additional;
                set
                {
                    if (this._additional == value)
                        return;
                    this._additional = value;
                    TryOnTotalChanged();
                }
            }
            [DefaultValue(0d)]
            public double Discound
            {
                get => this._discound;
                set
                {
                    if (this._discound == value)
                        return;
                    this._discound = value;
                    TryOnTotalChanged();
                }
            }
            [DefaultValue("")]
            public string DueDateInv
            {
                get => this._DueDateInv;
                set
                {
                    if (this._DueDateInv == value)
                        return;
                    this._DueDateInv = value;
                    OnPropertyChanged("DueDateInv");
                }
            }
            [DefaultValue("")]
            public string pcr
            {
                get => this._pcr;
                set
                {
                    if (this._pcr == value)
                        return;
                    this._pcr = value;
                    OnPropertyChanged("pcr");
                }
            }
            [DefaultValue("")]
            public string Template
            {
                get => this._temp;
                set
                {
                    if (this._temp == value)
                        return;
                    this._temp = value;
                    OnPropertyChanged("Template");
                }
            }
            /// <summary>
            /// Not persisted. It must be set after load before RestoreTdsTcsPercentages can do
            /// anything.
            /// </summary>
            [JsonIgnore]
            public double InvTotal
            {
                get => _InvTotal;
                set
                {
                    if (_InvTotal == value)
                        return;
                    _InvTotal = value;

                    TryOnTotalChanged();
                }
            }

            /// <summary>
            /// Example: (Discound 50 - (Shipment 20 + Additional 10)) / InvTotal 400 * 100 = 5.
            /// With InvTotal 0, the double division yields infinity or NaN instead of throwing.
            /// </summary>
            [JsonIgnore]
            public double CostConvertPercent => ((Discound - (Shipment + Additional)) / InvTotal) * 100;
            [JsonIgnore]
            public bool ShowRefAcc
            {
                get => _showRefAcc;
                set
                {
                    if (_showRefAcc == value)
                        return;
                    _showRefAcc = value;
                    OnPropertyChanged(nameof(ShowRefAcc));
                }
            }
            /// <summary>
            /// XWallet and XRefund exclude each other. Setting one true clears the other through
            /// its field, so the other setter's side effects do not run, and raises its
            /// notification by hand. Wallet hides the refund account and refund shows it. Setting
            /// false touches neither.
            /// </summary>
            public bool XWallet
            {
                get => _xWallet;
                set
                {
                    if (_xWallet == value)
                        return;
                    _xWallet = value;
                    if (_xWallet)
                    {
                        if (_xRefund)
                        {
                            _xRefund = false;
                            OnPropertyChanged(nameof(XRefund));
                        }
                        ShowRefAcc = false;
                    }

                    OnPropertyChanged(nameof(XWallet));
                }
            }
            public bool XRefund
            {
                get => _xRefund;
                set
                {
                    if (_xRefund == value)
                        return;
                    _xRefund = value;
                    if (_xRefund)
                    {
                        if (_xWallet)
                        {
                            _xWallet = false;
                            OnPropertyChanged(nameof(XWallet));
                        }
                        ShowRefAcc = true;
                    }
                    OnPropertyChanged(nameof(XRefund));
                }
            }

            [DefaultValue("")]
            public string BarcodeJson { get => _BarcodeJson; set { if (_BarcodeJson == value) return; _BarcodeJson = value; OnPropertyChanged("BarcodeJson"); } }
            [DefaultValue(false)]
            public bool TCS
            {
                get => _TCS;
                set
                {
                    if (_TCS == value)
                        return;
                    _TCS = value;
                    TryOnTotalChanged();
                }
            }
            /// <summary>
            /// Not persisted; after load RestoreTdsTcsPercentages rebuilds it.
            /// </summary>
            [JsonIgnore]
            public double TCSPer
            {
                get => _TCSPer;
                set
                {
                    if (_TCSPer == value)
                        return;
                    _TCSPer = value;
                    OnTCSPercentageChanged();
                }
            }
            /// <summary>
            /// A percentage of 0 clears the amount. A negative percentage leaves the amount as it
            /// was. A positive one computes the amount only while TCS is on; otherwise it is 0.
            /// Example: InvTotal 10000 at 0.1% gives 10. The amount follows InvTotal only when the
            /// percentage changes; a later InvTotal change keeps the old TCSAmt.
            /// </summary>
            private void OnTCSPercentageChanged()
            {
                OnPropertyChanged(nameof(TCSPer));
                if (TCSPer == 0)
                    TCSAmt = 0;
                else if (TCSPer < 0)
                    return;
                else TCSAmt = TCS ? Math.Round(InvTotal * TCSPer / 100, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) : 0;
            }
            [DefaultValue(0d)]
            public double TCSAmt
            {
                get => _TCSAmt;
                set
                {
                    if (_TCSAmt == value)
                        return;
                    _TCSAmt = value;
                    TryOnTotalChanged();
                }
            }
            [DefaultValue(false)]
            public bool TDS
            {
                get => _TDS;
                set
                {
                    if (_TDS == value)
                        return;
                    _TDS = value;
                    TryOnTotalChanged();
                }
            }
            [JsonIgnore]
            public double TDSPer
            {
                get => _TDSPer;
                set
                {
                    if (_TDSPer == value)
                        return;
                    _TDSPer = value;
                    OnTDSPercentageChanged();
                }
            }
            /// <summary>
            /// Same rule as TCS. Example: InvTotal 50000 at 2% gives TDSAmt 1000.
            /// </summary>
            private void OnTDSPercentageChanged()
            {
                OnPropertyChanged(nameof(TDSPer));
                if (TDSPer == 0)
                    TDSAmt = 0;
                else if (TDSPer < 0)
                    return;
                else TDSAmt = TDS ? Math.Round(InvTotal * TDSPer / 100, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) : 0;
            }
            [DefaultValue(0d)]
            public double TDSAmt
            {
                get => _TDSAmt;
                set
                {
                    if (_TDSAmt == value)
                        return;
                    _TDSAmt = value;
                    TryOnTotalChanged();
                }
            }
            [DefaultValue("")]
            public string BankId
            {
                get => _bankId;
                set
                {
                    if (_bankId == value)
                        return;

                    _bankId = value;
                    OnPropertyChanged(nameof(BankId));
                }
            }
            [JsonIgnore]
            [DefaultValue(0d)]
            public double MaxRefundAmount { get => _maxRefundAmount; set { if (_maxRefundAmount == value) return; _maxRefundAmount = value; OnPropertyChanged(nameof(MaxRefundAmount)); } }

            /// <summary>
            /// Only the amounts are saved (the percentages are JsonIgnore), so after load each
            /// percentage is derived back from its amount. Only a zero percentage with a positive
            /// amount and the flag on is filled in. The backing field is written directly so the
            /// amount is not recomputed and re-rounded. Example: TCSAmt 18 on InvTotal 1800 gives
            /// 1%.
            /// </summary>
            public void RestoreTdsTcsPercentages()
            {
                // Returning on InvTotal <= 0 avoids dividing by zero.
                if (InvTotal <= 0) return;
                if (TCS && _TCSPer == 0 && TCSAmt > 0)
                {
                    _TCSPer = Math.Round(TCSAmt / InvTotal * 100, 4);
                    OnPropertyChanged(nameof(TCSPer));
                }
                if (TDS && _TDSPer == 0 && TDSAmt > 0)
                {
                    _TDSPer = Math.Round(TDSAmt / InvTotal * 100, 4);
                    OnPropertyChanged(nameof(TDSPer));
                }
            }
            [JsonIgnore]
            public Action TotalsChangedCallback { get; set; }
            /// <summary>
            /// Recomputes Total from the charges and pushes it into PayX. The first batch of
            /// notifications refreshes the inputs, and the second batch covers the values this call
            /// derives. The callback runs last so it sees the final Total.
            /// </summary>
            public void OnTotalChanged()
            {
                OnPropertyChanged(nameof(XRefund));
                OnPropertyChanged(nameof(XWallet));
                OnPropertyChanged(nameof(TCS));
                OnPropertyChanged(nameof(TCSPer));
                OnPropertyChanged(nameof(TCSAmt));
                OnPropertyChanged(nameof(TDS));
                OnPropertyChanged(nameof(TDSPer));
                OnPropertyChanged(nameof(TDSAmt));
                OnPropertyChanged(nameof(InvTotal));
                OnPropertyChanged(nameof(Discound));
                OnPropertyChanged(nameof(Additional));
                OnPropertyChanged(nameof(Roundoff));
                OnPropertyChanged(nameof(Shipment));

                // Example: InvTotal 1000 + Additional 50 + shipment 30 + Roundoff 0.4 - Discound
                // 20 + TCS 1 - TDS 10 = 1051.4. TCS and TDS amounts count only while their flags
                // are on.
                Total = InvTotal + Additional + ShipmentX.ShipmentCharge + Roundoff - Discound  + (TCS ? TCSAmt : 0) - (TDS ? TDSAmt : 0);
                Total = Math.Round(Total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);

                ccc = PayX.ccc;
                PayX.invTotal = Total;
                // In cash mode the cash paid follows the full Total. In part-payment mode the
                // entered cash is kept. Otherwise cash is 0. This must be set before
                // CalcTotalBalance runs.
                PayX.cash = PayX.XCash ? Total : PayX.XPart ? PayX.cash : 0;
                PayX.CalcTotalBalance();

                OnPropertyChanged(nameof(PayX));
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(InvTotal));
                OnPropertyChanged(nameof(Discound));
                OnPropertyChanged(nameof(Additional));
                OnPropertyChanged(nameof(Shipment));
                OnPropertyChanged(nameof(ccc));
                OnPropertyChanged(nameof(Roundoff));
                OnPropertyChanged(nameof(BankId));

                // ccc is read from PayX both before and after the PayX update.
                ccc = PayX.ccc;
                TotalsChangedCallback?.Invoke();
            }
            [DefaultValue(0d)]
            public double Total
            {
                get => _total;
                set
                {
                    if (_total == value)
                        return;
                    _total = value;
                    OnPropertyChanged(nameof(Total));
                }
            }


            [DefaultValue("")]
            public string FxCurrency
            {
                get => _fxCurrency;
                set
                {
                    if (_fxCurrency == value)
                        return;
                    // Null is stored as "", so FxChargesLive only has to reject the empty code.
                    _fxCurrency = value ?? "";
                    OnPropertyChanged(nameof(FxCurrency));
                }
            }

            [DefaultValue(0d)]
            public double FxRate
            {
                get => _fxRate;
                set
                {
                    if (_fxRate == value)
                        return;
                    _fxRate = value;
                    OnPropertyChanged(nameof(FxRate));
                }
            }

            [DefaultValue(0d)]
            public double FxTotal
            {
                get => _fxTotal;
                set
                {
                    if (_fxTotal == value)
                        return;
                    _fxTotal = value;
                    OnPropertyChanged(nameof(FxTotal));
                }
            }

            /// <summary>
            /// While FX charges are live, the foreign amount is converted and written to Shipment,
            /// which recalculates totals. Example: 25 at rate 82.5 with 2 decimals gives 2062.5.
            /// Changing FxRate does not reconvert amounts that are already entered.
            /// </summary>
            [DefaultValue(0d)]
            public double FxShipment
            {
                get => _fxShipment;
                set
                {
                    if (_fxShipment == value) return;
                    _fxShipment = value;
                    OnPropertyChanged(nameof(FxShipment));
                    // During JSON load this is skipped, so the stored home amounts stay as saved.
                    if (FxChargesLive) Shipment = FxToHome(value);
                }
            }

            [DefaultValue(0d)]
            public double FxAdditional
            {
                get => _fxAdditional;
                set
                {
                    if (_fxAdditional == value) return;
                    _fxAdditional = value;
                    OnPropertyChanged(nameof(FxAdditional));
                    if (FxChargesLive) { Additional = FxToHome(value); OnPropertyChanged(nameof(Additional)); }
                }
            }

            [DefaultValue(0d)]
            public double FxDiscount
            {
                get => _fxDiscount;
                set
                {
                    if (_fxDiscount == value) return;
                    _fxDiscount = value;
                    OnPropertyChanged(nameof(FxDiscount));
                    if (FxChargesLive) { Discound = FxToHome(value); OnPropertyChanged(nameof(Discound)); }
                }
            }

            [DefaultValue(0d)]
            public double FxRoundoff
            {
                get => _fxRoundoff;
                set
                {
                    if (_fxRoundoff == value) return;
                    _fxRoundoff = value;
                    OnPropertyChanged(nameof(FxRoundoff));
                    if (FxChargesLive) Roundoff = FxToHome(value);
                }
            }

            /// <summary>
            /// Conversion needs a currency code and a positive rate, and is never done while
            /// loading from JSON.
            /// </summary>
            private bool FxChargesLive => !_isJsonDeserializing
                                          && !string.IsNullOrEmpty(_fxCurrency) && _fxRate > 0;

            /// <summary>
            /// Decimals come from the currency settings, default to 2 when none are available, and
            /// are clamped at 0. Example: 10.25 * 2 with 0 decimals gives 21.
            /// </summary>
            private double FxToHome(double foreign)
                => Math.Round(foreign * _fxRate,
                              Math.Max(0, PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2),
                              MidpointRounding.AwayFromZero);

            // Silent during JSON load.
            private void TryOnTotalChanged()
            {
                if (_isJsonDeserializing) return;
                OnTotalChanged();
            }

            /// <summary>
            /// Newtonsoft.Json calls this before any property is set, so the setters neither
            /// recompute totals nor convert FX charges from half-loaded values.
            /// </summary>
            [OnDeserializing]
            internal void OnDeserializingMethod(StreamingContext context)
            {
                _isJsonDeserializing = true;
            }


            /// <summary>
            /// PayX takes the stored Total as is. Totals are not recomputed after load.
            /// </summary>
            [OnDeserialized]
            internal void OnDeserializedMethod(StreamingContext context)
            {
                _isJsonDeserializing = false;
                if (PayX != null)
                    PayX.invTotal = Total;
            }
        }

    }
}

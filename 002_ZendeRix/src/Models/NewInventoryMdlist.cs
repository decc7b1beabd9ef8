/*
 * Holds a purchase-return bill for data binding: return lines in Data, an edit buffer in
 * InventoryDtx, header fields, payment amounts and wallet/refund flags. The buying and selling
 * totals have no backing fields and are summed from Data on every read. So AddReturn and
 * inputchenge raise change notices for TotalBPrice, TotalSPrice and totalSumRound after lines or
 * flags change. totalSumRound applies the organisation rounding rules in PelbevanPref to the
 * buying total, chosen by the payment mode in CCC. ShallowCopy gives a copy with its own line
 * objects, and Dispose resets the header, payment and flag fields through their setters so bound
 * views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public partial class InvetoryModel
    {
        public partial class NewInventoryMdlist: INotifyPropertyChanged,IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
             => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            private ObservableCollection<NewInventoryMd>? _Data;
            /// <summary>
            /// Created empty on first read, so the totals and Clear never meet a null list.
            /// Assigning a new collection raises no change notice; call inputchenge afterwards so
            /// views and totals re-read it.
            /// </summary>
            public ObservableCollection<NewInventoryMd> Data
            {
                get { return _Data ??= []; }
                set { _Data = value; }
            }

            
            private NewInventoryMd? _InventoryDtx;
            /// <summary>
            /// Also created on first read. Dispose resets it through its own Dispose rather than
            /// replacing it, so the same instance is kept.
            /// </summary>
            public NewInventoryMd InventoryDtx
            {
                get { return _InventoryDtx ??= new(); }
                set { if (_InventoryDtx == value) return; _InventoryDtx = value; OnPropertyChanged(); }
            }
            

            private bool _towallet;


            private bool _isEditing;


            private double _CashpaidTxt;
            

            private double _tax;
            
            
            private double _cardamt;
            
            
            private double _balancetxt;

            
            
            private bool _XRefund;
            
            private bool _allItem;

            /// <summary>
            /// Backed by _Date, which starts at today's date and is set back to today by Dispose.
            /// </summary>
            public DateTime Date
            {
                get { return _Date; }
                set { if (_Date == value) return; _Date = value;OnPropertyChanged(); }
            }

        
            /// <summary>
            /// Neither Dispose nor ShallowCopy replaces this object, so a copy of the bill shares
            /// it with the original.
            /// </summary>
            public InvetoryMore _invetorymore { get; set; } = new InvetoryMore();


            public string Table { get; set; } = "PurchaseReturn";



            private string _InvId = "";

            public string InvId
            {
                get { return _InvId; }
                set
                {
                    if (_InvId == value)
                        return;
                    else
                        _InvId = value;
                    OnPropertyChanged("InvId");
                }
            }


            private string _Supplier = "";

            public string Supplier
            {
                get { return _Supplier; }
                set
                {
                    if (_Supplier == value)
                        return;
                    else
                        _Supplier = value;
                    OnPropertyChanged("Supplier");
                }
            }


            private string _ShopName = "";

            public string ShopName
            {
                get { return _ShopName; }
                set
                {
                    if (_ShopName == value)
                        return;
                    else
                        _ShopName = value;
                    OnPropertyChanged("ShopName");
                }
            }


            private string _SupplierId = "";

            public string SupplierId
            {
                get { return _SupplierId; }
                set
                {
                    if (_SupplierId == value)
                        return;
                    else
                        _SupplierId = value;
                    OnPropertyChanged("SupplierId");
                }
            }

            /// <summary>
            /// Payment mode that totalSumRound lowercases and matches against cash, credit, card
            /// and upi; it starts as Cash. It is a plain field, so changing it raises no notice,
            /// and totalSumRound is only re-read when inputchenge or AddReturn runs.
            /// </summary>
            public string CCC = "Cash";

            private string _BillStatus = "";

            public string BillStatus
            {
                get { return _BillStatus; }
                set
                {
                    if (_BillStatus == value)
                        return;
                    else
                        _BillStatus = value;
                    OnPropertyChanged("BillStatus");
                }
            }

            private string _AccId = "";

            public string AccId
            {
                get { return _AccId; }
                set
                {
                    if (_AccId == value)
                        return;
                    else
                        _AccId = value;
                    OnPropertyChanged("AccId");
                }
            }

            public string BillMode { get; set; } = "PurchaseReturn";

            public bool towallet
            {
                get { return _towallet; }
                set
                {
                    if (_towallet == value)
                        return;
                    else
                        _towallet = value;
                    OnPropertyChanged("towallet");
                }
            }


            public bool isEditing
            {
                get { return _isEditing; }
                set
                {
                    if (_isEditing == value)
                        return;
                    else
                        _isEditing = value;
                    OnPropertyChanged("isEditing");
                }
            }


            /// <summary>
            /// Each line contributes ZendeRixHelper.TaxCalc(BuyingPrice, Tax, true) times Qty, and
            /// the sum is rounded to the currency's decimal places with halves away from zero. An
            /// empty Data gives 0. Because the value is recomputed on each read, nothing announces
            /// it when a single line's quantity changes.
            /// </summary>
            public double TotalBPrice
            {
                get
                {
                    return Math.Round(Data.Sum(x => ZendeRixHelper.TaxCalc(x.BuyingPrice, x.Tax, true) * x.Qty), PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);

                }
            }

            /// <summary>
            /// Same shape as TotalBPrice but uses ItemSellingPrice with no tax step. At two
            /// decimals, lines of 10.00 x 2 and 5.50 x 1 give 25.5.
            /// </summary>
            public double TotalSPrice
            {
                get
                {
                    return Math.Round(Data.Sum(x => x.ItemSellingPrice * x.Qty), PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);

                }
            }

            /// <summary>
            /// Raises notices for cardamt and balancetxt as well as for itself, so a view showing
            /// the cash/card split and the balance re-reads all three after either amount is typed.
            /// The cardamt setter does the same.
            /// </summary>
            public double CashpaidTxt
            {
                get { return _CashpaidTxt; }
                set
                {
                    if (_CashpaidTxt == value)
                        return;
                    else
                        _CashpaidTxt = value;
                    OnPropertyChanged("cardamt");
                    OnPropertyChanged("CashpaidTxt");
                    OnPropertyChanged("balancetxt");

                }
            }

            public double Tax
            {
                get { return _tax; }
                set
                {
                    if (_tax == value)
                        return;
                    else
                        _tax = value;
                    OnPropertyChanged("Tax");
                }
            }

            public double cardamt
            {
                get { return _cardamt; }
                set
                {
                    if (_cardamt == value)
                        return;
                    else
                        _cardamt = value;
                    OnPropertyChanged("cardamt");
                    OnPropertyChanged("CashpaidTxt");
                    OnPropertyChanged("balancetxt");
                }
            }

            /// <summary>
            /// Stores the value without raising a change notice. A view sees a new balance only
            /// when CashpaidTxt or cardamt announces balancetxt.
            /// </summary>
            public double balancetxt
            {
                get { return _balancetxt; }
                set
                {
                    if (_balancetxt == value)
                        return;
                    else
                        _balancetxt = value;
                }
            }


            private bool _XWallet = true;

            /// <summary>
            /// Toggling either wallet or refund calls inputchenge, so the view re-reads the line
            /// list and all three totals.
            /// </summary>
            public bool XWallet
            {
                get { return _XWallet; }
                set
                {
                    if (_XWallet == value)
                        return;
                    else
                        _XWallet = value;
                    OnPropertyChanged("XWallet");
                    inputchenge();
                }
            }

            public bool XRefund
            {
                get { return _XRefund; }
                set
                {
                    if (_XRefund == value)
                        return;
                    else
                        _XRefund = value;
                    OnPropertyChanged("XRefund");
                    inputchenge();
                }
            }

            private DateTime _Date = System.DateTime.Today;


            public bool allItem
            {
                get { return _allItem; }
                set
                {
                    if (_allItem == value)
                        return;
                    else
                        _allItem = value;
                    OnPropertyChanged("allItem");
                }
            }

            /// <summary>
            /// With RoundOff off, or when the flag for the current payment mode is off, the buying
            /// total is rounded to currency decimals. A mode not matched earlier, or one whose flag
            /// is on, reaches the RountOffReturn test, and if that flag is off it also rounds
            /// normally. Only when every applicable flag is on is the total floored to a multiple
            /// of RoundOffBy: 123.45 with RoundOffBy 5 gives floor(24.69) x 5 = 120.
            /// </summary>
            public double totalSumRound
            {
                get
                {

                    if (!PelbevanPref._orgRules.RoundOff)
                        return Math.Round(TotalBPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                    else if (!PelbevanPref._orgRules.RountOffCash && CCC.ToLower() == "cash")
                        return Math.Round(TotalBPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                    else if (!PelbevanPref._orgRules.RountOffCredit && CCC.ToLower() == "credit")
                        return Math.Round(TotalBPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                    else if (!PelbevanPref._orgRules.RountOffCard && CCC.ToLower() == "card")
                        return Math.Round(TotalBPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                    else if (!PelbevanPref._orgRules.RountOffUPI && CCC.ToLower() == "upi")
                        return Math.Round(TotalBPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                    else if (!PelbevanPref._orgRules.RountOffReturn)
                        return Math.Round(TotalBPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                    else
                        return Math.Floor(TotalBPrice / PelbevanPref._orgRules.RoundOffBy) * PelbevanPref._orgRules.RoundOffBy;

                }
            }

            /// <summary>
            /// MemberwiseClone copies every field, so InventoryDtx, _invetorymore and the
            /// PropertyChanged subscribers are shared with this bill. Only Data is rebuilt, with a
            /// ShallowCopy of each line, so line edits in the copy leave these lines alone. The
            /// closing inputchenge call raises notices on this bill, not on the copy.
            /// </summary>
            public NewInventoryMdlist ShallowCopy()
            {
                NewInventoryMdlist clonedList = (NewInventoryMdlist)this.MemberwiseClone();
                clonedList.Data = new System.Collections.ObjectModel.ObservableCollection<NewInventoryMd>();
                foreach (var inv in this.Data)
                {
                    clonedList.Data.Add(inv.ShallowCopy());
                }
                inputchenge();
                return clonedList;
            }

            /// <summary>
            /// Adds a copy of the line, so the caller can clear or reuse its own object. The three
            /// totals are then announced again because they are computed from Data.
            /// </summary>
            public void AddReturn(NewInventoryMd inv)
            {
                Data.Add(inv.ShallowCopy());
                OnPropertyChanged("TotalBPrice");
                OnPropertyChanged("TotalSPrice");
                OnPropertyChanged("totalSumRound");
            }

            /// <summary>
            /// Announces Data and every computed total. Call it after anything that changes lines
            /// or prices without going through AddReturn.
            /// </summary>
            public void inputchenge()
            {
                OnPropertyChanged("Data");
                OnPropertyChanged("TotalBPrice");
                OnPropertyChanged("TotalSPrice");
                OnPropertyChanged("totalSumRound");
            }


            /// <summary>
            /// Resets through the setters so each change raises its notice. Table, BillMode, CCC
            /// and _invetorymore keep their values. InventoryDtx is disposed in place, and Data is
            /// cleared rather than replaced, so the same collection instance remains.
            /// </summary>
            public void Dispose()
            {
                InvId = "";
                Supplier = "";
                ShopName = "";
                Date = DateTime.Today;
                SupplierId = "";
                BillStatus = "";
                AccId = "";
                towallet = false;
                Tax = 0;
                isEditing = false;
                CashpaidTxt = 0;
                cardamt = 0;
                allItem = false;
                XWallet = true;
                XRefund = false;
                balancetxt = 0;
                InventoryDtx.Dispose();
                Data.Clear();
            }
}
    }
}

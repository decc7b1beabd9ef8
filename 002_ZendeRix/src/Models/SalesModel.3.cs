/*
 * Defines the data models nested in SalesModel: booking slots, booking checks, sales and purchase
 * history rows, credit-invoice reports, item details, VAT totals, reprint queues, customers, order
 * tables and floors, and unpaid-bill summaries. Most bindable properties skip the write when the
 * value is unchanged and otherwise raise PropertyChanged, and some setters also raise the names of
 * computed properties that depend on them. Several computed values read static application
 * settings on each access: PelbevanPref for currency decimals and access rights, and SettingsModel
 * for the theme. Dispose methods reset values to their defaults rather than release resources, so
 * an instance can be reused after a reset. ShallowCopy relies on MemberwiseClone, so
 * reference-typed members such as collections are shared between a copy and its source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace ZendeRix.Models
    {
    public partial class SalesModel
        {
        public partial class BookingDetails : INotifyPropertyChanged, IDisposable
            {
            private string _start = "";
            private string _end = "";

            public bool dis { get { return _dis; } set { if (_dis == value) return; _dis = value; OnPropertyChanged(nameof(dis)); } }
            public int available { get { return _available; } set { if (_available == value) { return; } _available = value; OnPropertyChanged(nameof(available)); } }

            [JsonIgnore]
            public string SlotsTimeToTime
                {
                get
                    {
                    // Both ends are parsed with ParseExact, so this throws FormatException unless
                    // start and end are in "yyyy-MM-dd HH:mm:ss" form. The output uses a 12-hour
                    // clock and the current culture's AM/PM designator, so 14:30:00 is shown as
                    // 02:30 followed by that designator.
                    return StartDateTime.ToString("dd-MM-yyyy hh:mm tt") + " to " + EndDateTime.ToString("dd-MM-yyyy hh:mm tt");
                    }
                }
            /// <summary>
            /// Unlike StartDateTime, this parses start with culture-sensitive DateTime.Parse and
            /// yields null for an empty string instead of throwing.
            /// </summary>
            public DateTime? startTime
                {
                get
                    {
                    // On a string, LINQ Any() is true when there is at least one character. A null
                    // start would throw here rather than return null.
                    if (start.Any())
                        {
                        return DateTime.Parse(start.ToString());
                        }
                    return null;
                    }
                }
            /// <summary>
            /// The result is not cached, so every read parses start again. The layout properties
            /// below each trigger this parse.
            /// </summary>
            [JsonIgnore]
            public DateTime StartDateTime
                {
                get
                    {
                    return DateTime.ParseExact(start, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
            [JsonIgnore]
            public DateTime EndDateTime
                {
                get
                    {
                    return DateTime.ParseExact(end, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                }
            /// <summary>
            /// The date parts count as well as the time, so a slot running past midnight still
            /// gives a positive span, for example 23:00 to 01:00 gives two hours.
            /// </summary>
            [JsonIgnore]
            public TimeSpan TimeDifference
                {
                get
                    {
                    return EndDateTime - StartDateTime;
                    }
                }
            /// <summary>
            /// Maps the time of day onto a horizontal scale of 100 units per hour, and ignores the
            /// date. For example, 14:30 gives 1400 + 30 × 1.6667 = 1450, plus a 2-unit inset, which
            /// is 1452. The 60.0 literal keeps the division in floating point, because 100 / 60 in
            /// integers would be 1.
            /// </summary>
            [JsonIgnore]
            public double marginLeft
                {
                get
                    {
                    return (StartDateTime.Hour * 100) + (StartDateTime.Minute * (100 / 60.0)) + 2;
                    }
                }
            /// <summary>
            /// Uses the same 100-units-per-hour scale as marginLeft. A 90-minute slot gives 150 − 2
            /// = 148, so the slot starts 2 units after its start mark and ends exactly at its end
            /// mark. A span shorter than 1.2 minutes, or an end before the start, gives a negative
            /// width.
            /// </summary>
            [JsonIgnore]
            public double width
                {
                get
                    {
                    return ((EndDateTime - StartDateTime).TotalMinutes * (100 / 60.0)) - 2;
                    }
                }
            private bool _showSlot = true;
            [JsonIgnore]
            public bool ShowSlot { get { return _showSlot; } set { if (_showSlot == value) { return; } _showSlot = value; OnPropertyChanged(nameof(ShowSlot)); } }


            /// <summary>
            /// Every field is copied one to one, so the copy starts with the same slot times and
            /// flags. Any reference-typed field is shared with the source, not duplicated.
            /// </summary>
            public BookingDetails ShallowCopy()
                {
                return (BookingDetails)MemberwiseClone();
                }

            /// <summary>
            /// Goes through the property setters, so bound views get a change notification for each
            /// reset value that actually changed. ShowSlot returns to visible. dis is not touched.
            /// </summary>
            public void Dispose()
                {
                id = 0;
                start = "";
                end = "";
                available = 0;
                ShowSlot = true ;
                }
            }
        /// <summary>
        /// Holds one booking check against a slot number, with rfid, cusin and cusout kept as
        /// strings that default to empty.
        /// </summary>
        public class CheckBookingDet : INotifyPropertyChanged
            {
            private int _slot;

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            public int slot { get { return _slot; } set { if (_slot == value) { return; } _slot = value; OnPropertyChanged(nameof(slot)); } }

            private string _rfid = "";
            public string rfid { get { return _rfid; } set { if (_rfid == value) { return; } _rfid = value; OnPropertyChanged(nameof(rfid)); } }
            private string _cusin = "";
            public string cusin { get { return _cusin; } set { if (_cusin == value) { return; } _cusin = value; OnPropertyChanged(nameof(cusin)); } }
            private string _cusout = "";
            public string cusout { get { return _cusout; } set { if (_cusout == value) { return; } _cusout = value; OnPropertyChanged(nameof(cusout)); } }

            /// <summary>
            /// CheckBookingDet does not implement IDisposable, so a using block will not call this.
            /// It must be called directly to reset the four values. Each reset goes through its
            /// setter and notifies if the value changed.
            /// </summary>
            public void Dispose()
                {
                slot = 0 ;
                rfid = "";
                cusin = "";
                cusout = "";
                }
            }
        /// <summary>
        /// A flat history row whose quantity and selling price are kept as text. Nothing here
        /// raises change notifications, so edits after binding are not pushed to the UI.
        /// </summary>
        public class HistoryItem
            {
            public string Name { get; set; } = "";
            public string Customer { get; set; } = "";
            public DateTime Date { get; set; }
            public string InvoiceNo { get; set; } = "";
            public string Qty { get; set; } = "";
            public string SellingPrice { get; set; } = "";
            }
        public class HistoryItemList
            {
            public ObservableCollection<HistoryItem> historyItems { get; set; } = new ObservableCollection<HistoryItem>();
            }
        /// <summary>
        /// The purchase-side history row. Unlike HistoryItem, its quantity, tax, discount and price
        /// fields are numeric doubles that default to 0.
        /// </summary>
        public class HistoryItem1
            {
            public string Name { get; set; } = "";
            public string Supplier { get; set; } = "";
            public DateTime Date { get; set; }
            public string InvId { get; set; } = "";
            public double Tax { get; set; } = 0;
            public double Qty { get; set; } = 0;
            public double DisAmt { get; set; } = 0;
            public double BuyingPrice { get; set; } = 0;
            public double CostWithTax { get; set; } = 0;
            }
        public class HistoryItemList1
            {
            public ObservableCollection<HistoryItem1> historyItems1 { get; set; } = new ObservableCollection<HistoryItem1>();
            }
        /// <summary>
        /// A single credit-invoice row. Date is a plain string, so no date parsing or validation
        /// happens here.
        /// </summary>
        public class InvCreditModel
            {
            public string Date { get; set; } = "";
            public string InvoiceNo { get; set; } = "";
            public string CusName { get; set; } = "";
            public double GTotal { get; set; } = 0;

            public InvCreditModel ShallowCopy()
                {
                return (InvCreditModel)MemberwiseClone();
                }
            }
        /// <summary>
        /// Gathers credit invoices for one customer over a FromDate–ToDate range. GrandTotal is
        /// derived from ivnList on every read rather than stored.
        /// </summary>
        public class InvCreditModelList : INotifyPropertyChanged
            {
            private CustomerModel _selectCustomer;

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            /// <summary>
            /// Adds a shallow copy, so later edits to the caller's object do not change the list
            /// entry. GrandTotal has no setter, so it must be raised by hand here for bound totals
            /// to refresh. The collection raises its own CollectionChanged event as well.
            /// </summary>
            public void LoadCreditinvoice(InvCreditModel invCredit)
                {
                ivnList.Add(invCredit.ShallowCopy());
                OnPropertyChanged(nameof(GrandTotal));
                OnPropertyChanged(nameof(ivnList));
                }
            public double GrandTotal
                {
                get
                    {
                    // Sums GTotal over all rows and rounds to 4 decimal places using Math.Round's
                    // default midpoint-to-even rule. An empty list gives 0.
                    return Math.Round(ivnList.Sum(x => x.GTotal), 4);
                    }
                }
            [JsonIgnore]
            public bool PrintView { get=>_printView; set { if(_printView == value) { return; } _printView = value; OnPropertyChanged(nameof(PrintView)); } }
            [JsonIgnore]
            public bool ExcelView { get => _ExcelView; set { if (_ExcelView == value) { return; } _ExcelView = value; OnPropertyChanged(nameof(ExcelView)); } }
            /// <summary>
            /// Field initialisers run once per construction, so each instance captures the current
            /// print and export permissions. Permission changes made afterwards only show up in new
            /// instances or through the PrintView and ExcelView setters.
            /// </summary>
            private bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
            private bool _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;

            /// <summary>
            /// The default range ends at DateTime.Today, which is midnight today. The start comes
            /// from GetReportStartDate applied to the current moment.
            /// </summary>
            private DateTime _fromDate = ZendeRix.cs.ZendeRixHelper.GetReportStartDate(DateTime.Now);
            public DateTime FromDate { get { return _fromDate; } set { if (_fromDate == value) { return; } _fromDate = value; OnPropertyChanged(nameof(FromDate)); } }

            private DateTime _ToDate = DateTime.Today;
            public DateTime ToDate { get { return _ToDate; } set { if (_ToDate == value) { return; } _ToDate = value; OnPropertyChanged(nameof(ToDate)); } }

            private string _customer ="";
            /// <summary>
            /// A plain auto-property with no notification of its own. The SelectCustomer setter
            /// raises its name by hand after assigning it.
            /// </summary>
            public string CustomerName { get; set; } = "";
            public string Customer { get { return _customer; } set { if (_customer == value) { return; } _customer = value; OnPropertyChanged(nameof(Customer)); } }


            /// <summary>
            /// The getter lazily creates an empty CustomerModel, so bindings never read null.
            /// Assigning null stores null, but the next read replaces it with a fresh empty
            /// instance. A non-null value copies its Name into both Customer and CustomerName, and
            /// Customer is raised a second time even when the Customer setter already did so.
            /// </summary>
            public CustomerModel SelectCustomer { get { return _selectCustomer ?? (_selectCustomer = new CustomerModel()); } set { if (_selectCustomer == value) { return; } _selectCustomer = value; OnPropertyChanged(nameof(SelectCustomer)); if (value != null) { Customer=value.Name;CustomerName = value.Name;  OnPropertyChanged(nameof(Customer)); OnPropertyChanged(nameof(CustomerName)); } } }

            private string _customerId ="";
            public string CustomerId { get { return _customerId; } set { if (_customerId == value) { return; } _customerId = value; OnPropertyChanged(nameof(CustomerId)); } }
            /// <summary>
            /// Replacing this collection raises nothing, so bindings stay attached to the old
            /// instance. Adding through LoadCreditinvoice is the path that also refreshes
            /// GrandTotal.
            /// </summary>
            public ObservableCollection<InvCreditModel> ivnList { get; set; } = new ObservableCollection<InvCreditModel>();
            }
        public class itemDetails : IDisposable
            {
            public string Des { get; set; } = "";
            public double BPrice { get; set; } = 0;
            public string dur { get; set; } = "";
            public DateTime? wty { get; set; } = null;
            public DateTime? gty { get; set; } = null;
            public string agentId { get; set; } = "";
            public itemDetails ShallowCopy()
                {
                return (itemDetails)MemberwiseClone();
                }
            /// <summary>
            /// Resets only the description, buying price and agent. dur, wty and gty keep their
            /// values.
            /// </summary>
            public void Dispose()
                {
                BPrice = 0;
                Des = "";
                agentId = "";
                }
            }
        /// <summary>
        /// Accumulates sales and purchase totals, each with a separate return counterpart, for a
        /// DateFrom–DateTo period, and derives tax totals from them. Callers fill the sums, and
        /// only the three computed totals do any arithmetic here.
        /// </summary>
        public class salesVatTotal:IDisposable
            {
            public double Sum_taxable_sales { get; set; } = 0;
            public double RetunSum_taxable_sales { get; set; } = 0;
            public double Sum_Gtotal_sales { get; set; } = 0;
            public double RetunSum_Gtotal_sales { get; set; } = 0;
            public double Sum_Gst_sales { get; set; } = 0;
            public double RetunSum_Gst_sales { get; set; } = 0;
            public double Sum_Subtotal_sales { get; set; } = 0;
            public double ReturnSum_Subtotal_sales { get; set; } = 0;

            public double Sum_Discount_sales { get; set; } = 0;
            public double ReturnSum_Discount_sales { get; set; } = 0;

            public double Sum_Gtotal_purchase { get; set; } = 0;
            public double ReturnSum_Gtotal_purchase { get; set; } = 0;
            public double Sum_Gst_purchase { get; set; } = 0;
            public double ReturnSum_Gst_purchase { get; set; } = 0;
            public double Sum_Subtotal_purchase { get; set; } = 0;
            public double ReturnSum_Subtotal_purchase { get; set; } = 0;
            public double Sum_Discount_purchase { get; set; } = 0;
            public double ReturnSum_Discount_purchase { get; set; } = 0;
            public double Taxable_purchase { get; set; } = 0;
            public double ReturnTaxable_purchase { get; set; } = 0;
            public string DateFrom { get; set; } = string.Empty;
            public string DateTo { get; set; } = string.Empty;
            /// <summary>
            /// Return GST is added to sales GST, not subtracted, so return amounts must already
            /// carry their own sign to reduce the total. For example, 150 + (−20) = 130 with 2
            /// currency decimals. Rounding uses the currency's decimal count, read each time, and
            /// Math.Round throws if that count is outside 0–15.
            /// </summary>
            public double TotalSalesTaxAmount
                {
                get
                    {
                    return Math.Round(Sum_Gst_sales + RetunSum_Gst_sales, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    }
                }
            /// <summary>
            /// Built the same way as TotalSalesTaxAmount, from purchase GST plus return purchase
            /// GST, rounded to the currency's decimals.
            /// </summary>
            public double TotalPurchaseTaxAmount
                {
                get
                    {
                    return Math.Round(Sum_Gst_purchase + ReturnSum_Gst_purchase, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    }
                }
            /// <summary>
            /// TotalExpenceVat is the only expense figure that feeds TotalVat. TotalExpence,
            /// TotalImportVat and TotalExpense are stored values that nothing in this class reads.
            /// </summary>
            public double TotalExpenceVat { get; set; } = 0;
            public double TotalExpence { get; set; } = 0;
            public double TotalImportVat { get; set; } = 0;
            public double TotalExpense { get; set; } = 0;
            /// <summary>
            /// Net VAT is sales tax minus purchase tax minus expense VAT, and each part is already
            /// rounded. For example, 130 − 80 − 10 = 40. Import VAT is not part of this figure.
            /// </summary>
            public double TotalVat
                {
                get
                    {
                    return Math.Round(TotalSalesTaxAmount - TotalPurchaseTaxAmount- TotalExpenceVat, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    }
                }
            public salesVatTotal ShallowCopy()
                {
                return (salesVatTotal)MemberwiseClone();
                }
            /// <summary>
            /// Clears only the eight non-return sales and purchase sums. The return sums, the
            /// taxable figures, the expense fields and the dates keep their values until
            /// overwritten.
            /// </summary>
            public void Dispose()
                {
                Sum_Gtotal_sales = 0;
                Sum_Gst_sales = 0;
                Sum_Gtotal_purchase = 0;
                Sum_Gst_purchase = 0;
                Sum_Subtotal_sales = 0;
                Sum_Subtotal_purchase = 0;
                Sum_Discount_sales = 0;
                Sum_Discount_purchase = 0;
                }
            }
        /// <summary>
        /// Wraps the collection of invoices queued for reprinting. Replacing the whole collection
        /// through DataRePrint notifies bindings.
        /// </summary>
        public class ReprintList:IDisposable,INotifyPropertyChanged
            {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            private ObservableCollection<ReprintData> _DataRePrint = new ObservableCollection<ReprintData>();

            public ObservableCollection<ReprintData> DataRePrint
                {
                get { return _DataRePrint; }
                set
                    {
                    if (_DataRePrint == value)
                                return;
                    _DataRePrint = value;
                    OnPropertyChanged(nameof(DataRePrint));
                    }
                }
            /// <summary>
            /// Clear() empties the current collection in place, so any bound view sees it empty.
            /// The backing field is then swapped without a notification, so a binding keeps the
            /// old, now-empty instance.
            /// </summary>
            public void Dispose()
                {
                DataRePrint.Clear();
                _DataRePrint = new ObservableCollection<ReprintData>();
                }
            }
        public class ReprintData:INotifyPropertyChanged
            {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            /// <summary>
            /// These are auto-properties, so edits raise nothing even though the class implements
            /// INotifyPropertyChanged.
            /// </summary>
            public string InvoiceNo { get; set; } = "";
            public string Customer { get; set; } = "";
            public double Total { get; set; } = 0;
            public string print { get; set; } = "";
            public string c { get; set; } = "";
            public string printer { get; set; } = "";
            /// <summary>
            /// The PropertyChanged delegate field is cloned along with the data, so the copy starts
            /// with the same subscribers as the source.
            /// </summary>
            public ReprintData ShallowCopy()
                {
                
                return (ReprintData)MemberwiseClone();
                }
            }
        /// <summary>
        /// The customer currently attached to a sale. Many setters raise the names of computed
        /// display properties (IsCustomerSelected, BgColor, CreditColor) that depend on them.
        /// </summary>
        public class Customer : IDisposable, INotifyPropertyChanged
            {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            private string _cosid = "";
            /// <summary>
            /// IsCustomerSelected and BgColor are both computed from cosid, so they are raised here
            /// so bound visuals update with it.
            /// </summary>
            public string cosid { get { return _cosid; } set { if (_cosid == value) { return; } _cosid = value; OnPropertyChanged(nameof(cosid));OnPropertyChanged(nameof(IsCustomerSelected)); OnPropertyChanged(nameof(BgColor)); } }

            public bool IsCustomerSelected
                {
                get
                    {
                    return !string.IsNullOrEmpty(cosid);
                    }
                }
            private string _CusMob = "";
            public string CusMob { get { return _CusMob; } set { if (_CusMob == value) { return; } _CusMob = value; OnPropertyChanged(nameof(CusMob)); } }
            private string _cosname = "";
            public string cosname { get { return _cosname; } set { if (_cosname == value) { return; } _cosname = value; OnPropertyChanged(nameof(cosname)); } }
            private string _CusAddress = "";
            public string CusAddress { get { return _CusAddress; } set { if (_CusAddress == value) { return; } _CusAddress = value; OnPropertyChanged(nameof(CusAddress)); } }
            private string _CusCity = "";
            public string CusCity { get { return _CusCity; } set { if (_CusCity == value) { return; } _CusCity = value; OnPropertyChanged(nameof(CusCity)); } }
            private string _cusTaxNo = "";

            public string cusTaxNo { get { return _cusTaxNo; } set { if (_cusTaxNo == value) { return; } _cusTaxNo = value; OnPropertyChanged(nameof(cusTaxNo)); } }
            private string _cosname_idd = "";
            public string cosname_idd { get { return _cosname_idd; } set { if (_cosname_idd == value) { return; } _cosname_idd = value; OnPropertyChanged(nameof(cosname_idd)); } }

            private string _UID = "";
            public string UID { get { return _UID; } set { if (_UID == value) { return; } _UID = value; OnPropertyChanged(nameof(UID)); } }
            private string _state ="";
            public string state { get { return _state; } set { if (_state == value) { return; } _state = value; OnPropertyChanged(nameof(state)); } }

            private string _statecode = "";
            public string statecode { get { return _statecode; } set { if (_statecode == value) { return; } _statecode = value; OnPropertyChanged(nameof(statecode)); } }
            private string _GSTIN = "";
            public string GSTIN { get { return _GSTIN; } set { if (_GSTIN == value) { return; } _GSTIN = value; OnPropertyChanged(nameof(GSTIN)); } }
            private string _group = "";
            public string group { get { return _group; } set { if (_group == value) { return; } _group = value; OnPropertyChanged(nameof(group)); } }
            private double _Credit;
            public string place { get; set; } = "";
            /// <summary>
            /// The stored value is rounded to 4 decimals, but the equality check uses the unrounded
            /// input. Setting 1.23456 when 1.2346 is stored therefore stores the same value again
            /// and raises a notification.
            /// </summary>
            public double Credit { get { return _Credit; } set { if (_Credit == value) { return; } _Credit =Math.Round(value,4); OnPropertyChanged(nameof(Credit)); } }
            private double _Bal;
            /// <summary>
            /// Unlike Credit, Balance is stored unrounded. Every change goes through
            /// OnBalanceChanged rather than a single notification.
            /// </summary>
            public double Balance { get { return _Bal; } set { if (_Bal == value) { return; } _Bal = value; OnBalanceChanged(); } }

            /// <summary>
            /// Public, so callers can use it to refresh every balance-dependent binding without
            /// changing Balance. It also re-raises LoyaltyPoints and IsCustomerSelected, which do
            /// not depend on Balance in this class.
            /// </summary>
            public void OnBalanceChanged()
                {
                OnPropertyChanged(nameof(LoyaltyPoints));
                OnPropertyChanged(nameof(Balance));
                OnPropertyChanged(nameof(CreditColor));
                OnPropertyChanged(nameof(IsCustomerSelected));
                }

            private double _LoyaltyPoints = 0;
            public double LoyaltyPoints { get { return _LoyaltyPoints; } set { if (_LoyaltyPoints == value) { return; } _LoyaltyPoints =Math.Round(value,4); OnPropertyChanged(nameof(LoyaltyPoints)); } }

            public string CreditColor {
                get
                    {
                    // A balance of exactly zero counts as Green.
                    return Balance >= 0 ? "Green" : "Red";
                    }
                }

            private string _type = "";

            public string type { get { return _type; } set { if (_type == value) { return; } _type = value; OnPropertyChanged(nameof(type)); } }
            private string _loyalityid = "";
            public string loyalityid {get { return _loyalityid; } set { if (_loyalityid == value) { return; } _loyalityid = value; OnPropertyChanged(nameof(loyalityid)); } }

            private bool _IsRedeem;

            public bool IsRedeem { get { return _IsRedeem; } set { if (_IsRedeem == value) { return; } _IsRedeem = value; OnPropertyChanged(nameof(IsRedeem)); } }
            public bool IsLocation { get; set; } = false;
            /// <summary>
            /// Checks the backing field directly. The theme flag is read on each access, but only a
            /// cosid change raises BgColor, so a theme switch alone does not refresh a bound
            /// colour.
            /// </summary>
            public string BgColor { get { if (_cosid == "") { return SettingsModel._PelbevanSet.IsDarkTheme ? "#FF2E2E2E" : "#FFEFEFEF"; } else { return "Gold"; } } }

            private bool _ShowBookingForList;
            public bool ShowBookingForList { get { return _ShowBookingForList; } set { if (_ShowBookingForList == value) { return; } _ShowBookingForList = value;OnPropertyChanged(nameof(ShowBookingForList)); } }
            public string CentralBranchId { get; set; } = "";
            private string _more = "";

            /// <summary>
            /// The raw text is stored and raised first. Only text that passes IsValidJson replaces
            /// mores through its setter, so invalid text leaves the previous mores in place.
            /// </summary>
            public string More { get { return _more; } set { if(_more == value) { return; }  _more = value; OnPropertyChanged(nameof(More));if (ZendeRix.cs.ZendeRixHelper.IsValidJson(More)) { mores = JsonConvert.DeserializeObject<CusMoreLis>(More); }; } }

            private CusMoreLis _mores = new CusMoreLis();
            public CusMoreLis mores { get { return _mores; } set { if (_mores == value) { return; } _mores = value; OnPropertyChanged(nameof(mores)); } }
            private bool _IsBalLoading;
            public bool IsBalLoading { get { return _IsBalLoading; } set { if (_IsBalLoading == value) { return; } _IsBalLoading = value; OnPropertyChanged(nameof(IsBalLoading)); } }



            /// <summary>
            /// MemberwiseClone would share mores with the source, so the copy gets its own shallow
            /// copy of it. Assigning it through the setter can raise PropertyChanged on the copy,
            /// whose cloned event field still holds the source's subscribers, with the copy as
            /// sender.
            /// </summary>
            public Customer ShallowCopy()
                {
                var copy = (Customer)MemberwiseClone();
                copy.mores = mores.ShallowCopy();
                return copy;
                }
            /// <summary>
            /// Resets run through the setters, so each changed value notifies, and Balance also
            /// refreshes its dependent bindings. mores is disposed in place rather than replaced.
            /// loyalityid, IsRedeem and place keep their values.
            /// </summary>
            public void Dispose()
                {
                cosid = "";
                CusMob = "";
                cosname = "";
                CusAddress = "";
                CusCity = "";
                cusTaxNo = "";
                cosname_idd = "";
                state = "";
                statecode = "";
                group = "";
                GSTIN = "";
                UID = "";
                Credit = 0;
                Balance = 0;
                LoyaltyPoints = 0;
                type = "";
                ShowBookingForList = false;
                More = "";
                mores.Dispose();
                IsBalLoading = false;
                IsLocation = false;
                CentralBranchId = "";
                }
            }
        /// <summary>
        /// Represents one table on a floor plan, with its position, zoom, order state and selection
        /// highlight.
        /// </summary>
        public class OrderTable : IDisposable, INotifyPropertyChanged
            {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            private string _tableID="";

            public string TableID { get { return _tableID; } set { if (_tableID == value) { return; } _tableID = value; OnPropertyChanged(nameof(TableID)); } }
            public bool Active { get; set; } = true;
            private bool _Selected;

            /// <summary>
            /// bgcolor is derived from Selected, so it is raised here to repaint the table.
            /// </summary>
            public bool Selected { get { return _Selected; } set { if (_Selected == value) { return; } _Selected = value; OnPropertyChanged(nameof(Selected)); OnPropertyChanged(nameof(bgcolor)); } }
            public string bgcolor { get { if (Selected) { return "#FF4C2A2A"; } else { return "#FF3D3D3D"; } } }
            private int _posx;
            private double _zoom = 100;

            public double zoom { get { return _zoom; } set { if (_zoom == value) { return; } _zoom = value; OnPropertyChanged(nameof(zoom)); } }

            public int posx { get { return _posx; } set { if (_posx == value) { return; } _posx = value; OnPropertyChanged(nameof(posx)); } }
            private int _posy;

            public int posy { get { return _posy; } set { if (_posy == value) { return; } _posy = value; OnPropertyChanged(nameof(posy)); } }
            private string _subId = "";

            public string subId { get { return _subId; } set { if (_subId == value) { return; } _subId = value; OnPropertyChanged(nameof(subId)); } }
            private string _Refid = "";
            public string Refid { get { return _Refid; } set { if (_Refid == value) { return; } _Refid = value; OnPropertyChanged(nameof(Refid)); } }
            private string _KotNo = "";
            public string KotNo { get { return _KotNo; } set { if (_KotNo == value) { return; } _KotNo = value; OnPropertyChanged(nameof(KotNo)); } }
            private string _Mode = "";
            public string Mode { get { return _Mode; } set { if (_Mode == value) { return; } _Mode = value; OnPropertyChanged(nameof(Mode)); } }
            private string _Status = "";
            public string Status { get { return _Status; } set { if (_Status == value) { return; } _Status = value; OnPropertyChanged(nameof(Status)); } }
            private string _orderType = "";
            public string orderType { get { return _orderType; } set { if (_orderType == value) { return; } _orderType = value; OnPropertyChanged(nameof(orderType)); } }
            private string _TableType = "";

            public string TableType { get { return _TableType; } set { if (_TableType == value) { return; } _TableType = value; OnPropertyChanged(nameof(TableType)); } }
            private string _OrderTime = "";

            public string OrderTime { get { return _OrderTime; } set { if (_OrderTime == value) { return; } _OrderTime = value; OnPropertyChanged(nameof(OrderTime)); } }
            private string _Agent = "";
            public string Agent { get { return _Agent; } set { if (_Agent == value) { return; } _Agent = value; OnPropertyChanged(nameof(Agent)); } }
            /// <summary>
            /// chir defaults to 1, and Dispose restores that value.
            /// </summary>
            public int chir { get; set; } = 1;
            private string _selectedColor = "#FF53A930";

            /// <summary>
            /// The assigned value is overwritten at once: the result is "Red" when Selected is true
            /// and "#FF53A930" otherwise. The notification raised is for Selected, not for
            /// selectedColor.
            /// </summary>
            public string selectedColor { get { return _selectedColor; } set {_selectedColor = value;if (Selected) { _selectedColor = "Red"; } else { _selectedColor = "#FF53A930"; }  OnPropertyChanged(nameof(Selected)); } }

            
            /// <summary>
            /// The copy and the source have separate string and number fields, and the copy starts
            /// with the source's PropertyChanged subscribers.
            /// </summary>
            public OrderTable ShallowCopy()
                {
                return (OrderTable)MemberwiseClone();
                }

            /// <summary>
            /// Most values are reset through their backing fields, so bindings get no notification
            /// for them. orderType and selectedColor go through setters, and the resulting colour
            /// depends on the current Selected state. KotNo, TableType, Selected and zoom are left
            /// unchanged.
            /// </summary>
            public void Dispose()
                {
                _tableID = "";
                _Refid = "";
                Active = true;
                _subId = "";
                _Agent = "";
                _OrderTime = "";
                _Status = "";
                _Mode = "";
                _posy = 0;
                _posx = 0;
                chir = 1;
                orderType = "";
                selectedColor = "#FF53A930";
                }
            }
        /// <summary>
        /// Holds the floors, each an OrderTableList of tables. Replacing Data as a whole notifies
        /// bindings.
        /// </summary>
        public class OrderFloorList:IDisposable,INotifyPropertyChanged
            {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            private ObservableCollection<OrderTableList> _Data = new ObservableCollection<OrderTableList>();

            public ObservableCollection<OrderTableList> Data { get { return _Data; } set { if (_Data == value) { return; } _Data = value; OnPropertyChanged(nameof(Data)); } }
            
            /// <summary>
            /// The current collection is emptied in place, then a new empty one is assigned to the
            /// field without a notification, so bound views keep the cleared original.
            /// </summary>
            public void Dispose()
                {
                Data.Clear();
                _Data = new ObservableCollection<OrderTableList>();
                }
            }
        /// <summary>
        /// Holds one floor's tables together with its name, selected table and zoom level, which
        /// defaults to 100.
        /// </summary>
        public class OrderTableList : IDisposable, INotifyPropertyChanged
            {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            private ObservableCollection<OrderTable> _Data = new ObservableCollection<OrderTable>();

            public ObservableCollection<OrderTable> Data { get { return _Data; } set { if (_Data == value) { return; } _Data = value; OnPropertyChanged(nameof(Data)); } }
            public string selecttbl { get; set; } = "";
            public string floor { get; set; } = "";
            private double _zoom = 100;
            public double zoom { get { return _zoom; } set { if (_zoom == value) { return; } _zoom = value; OnPropertyChanged(nameof(zoom)); } }
            /// <summary>
            /// As with OrderFloorList, the collection is cleared and then swapped silently. zoom is
            /// reset through its field, so a bound zoom control is not told about the change.
            /// </summary>
            public void Dispose()
                {
                Data.Clear();
                _Data = new ObservableCollection<OrderTable>();
                selecttbl = "";
                floor = "";
                _zoom = 100;
                }
            /// <summary>
            /// The copy shares the same Data collection as the source, so adding or removing tables
            /// through either one affects both.
            /// </summary>
            public OrderTableList ShallowCopy()
                {
                return (OrderTableList)MemberwiseClone();
                }
            }
        public partial class UnpaidBills:IDisposable,INotifyPropertyChanged
            {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            /// <summary>
            /// Plain auto-properties for an unpaid-bill summary. Changes to them raise no
            /// notification.
            /// </summary>
            public double Qty { get; set; } = 0;
            public double items { get; set; } = 0;
            public double Total { get; set; } = 0;
            }
        }
    }

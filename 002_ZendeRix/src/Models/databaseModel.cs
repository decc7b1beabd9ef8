/*
 * Defines shared static collections and a set of nested record classes for inventory entries,
 * sales lines, expenses, receipts, stock transfers, log entries and database column metadata.
 * InvetoryModelNewMain, SalesItemsModel, ExpenseMain, ReceiptMain and StockTransfer back each
 * property with a private field. Their setters raise PropertyChanged only when the stored value
 * actually differs, so bound views refresh on real edits. troubleLogs and DBStructure use
 * auto-properties that raise no notifications. Every nested class except StockTransferList
 * implements IDisposable by resetting fields to their initial values rather than releasing
 * resources, so an instance stays usable after Dispose. The static fields are process-wide state
 * seen by every caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models;

/// <summary>
/// Acts only as an outer scope: it has no instance members, so the nested types are reached as
/// databaseModel.X and the static fields through the class name. Because those fields are public
/// and static, every part of the program that uses them shares one copy for the life of the
/// process.
/// </summary>
public class databaseModel
{
    /// <summary>
    /// Shared list of log entries. ObservableCollection raises CollectionChanged on Add, Remove and
    /// Clear, so a bound list refreshes when entries come and go. It does not refresh when a
    /// troubleLogs object already in it is edited, because troubleLogs setters raise nothing.
    /// </summary>
    public static ObservableCollection<troubleLogs> _logs = new ObservableCollection<troubleLogs>();
    /// <summary>
    /// Local and server collections of the same row type. Nothing in this class fills or compares
    /// them, and an empty collection here looks exactly like a schema with no columns, so any
    /// comparison is only meaningful once both have been populated.
    /// </summary>
    public static ObservableCollection<DBStructure> _localCollection = new ObservableCollection<DBStructure>();
    public static ObservableCollection<DBStructure> _serverCollection = new ObservableCollection<DBStructure>();
    /// <summary>
    /// A single shared DBStructure instance. Adding it to a collection more than once adds the same
    /// reference each time, so later edits show through every entry. DBStructure.ShallowCopy gives
    /// a separate object when an independent row is needed.
    /// </summary>
    public static DBStructure _colTemp = new DBStructure();
    /// <summary>
    /// A plain List rather than an ObservableCollection, so adding or removing rows raises no
    /// change notification; a view bound to it updates only when the list is handed to it again.
    /// </summary>
    public static List<DBStructure> _diff = new List<DBStructure>();

    /// <summary>
    /// Wrapper around a collection of StockTransfer rows with no change notification of its own;
    /// replacing data does not tell a bound view that the property changed.
    /// </summary>
    public class StockTransferList
    {
        private ObservableCollection<StockTransfer>? _data;

        public ObservableCollection<StockTransfer> data
        {
            // Lazy creation: the first read builds an empty collection and stores it, so reads
            // never yield null. After data = null, the next data.Count returns 0 instead of
            // throwing, because a fresh empty collection is made. Items added to a collection
            // obtained before that reset are not in the new one.
            get => _data ?? (_data = new ObservableCollection<StockTransfer>());
            set => _data = value;
        }
    }

    /// <summary>
    /// Holds a single log entry with message, title, timestamp and display hints. Its properties
    /// are auto-implemented and never call OnPropertyChanged, so subscribers to PropertyChanged
    /// receive no events when these properties are edited.
    /// </summary>
    public class troubleLogs : IDisposable, INotifyPropertyChanged
    {
        public string message { get; set; } = "";
        public string title { get; set; } = "";
        /// <summary>
        /// Initialised with DateTime.Now when the object is constructed, so it holds local time
        /// (Kind Local) from creation, not from when the entry is added to a collection.
        /// </summary>
        public DateTime dateTime { get; set; } = DateTime.Now;
        /// <summary>
        /// The icon and color defaults are plain strings, not typed values, so whatever reads them
        /// must recognise these exact names; Dispose writes the same two defaults back.
        /// </summary>
        public string icon { get; set; } = "CheckmarkCircle24";
        public string color { get; set; } = "Black";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName lets a setter call OnPropertyChanged() with no argument and have the
        /// compiler supply the calling property's name; an explicit argument, as the other classes
        /// pass, overrides it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// MemberwiseClone copies every field, including the compiler-generated delegate field
        /// behind PropertyChanged, so the copy starts with the same subscribers the original had at
        /// that moment. Strings are shared but immutable, so setting a property on the copy never
        /// changes the original.
        /// </summary>
        public troubleLogs ShallowCopy()
        {
            return (troubleLogs)MemberwiseClone();
        }

        /// <summary>
        /// Resets each property to its initializer value instead of freeing resources, so the
        /// object remains usable afterwards. dateTime takes the current time at the moment Dispose
        /// runs, not the original construction time, and no PropertyChanged is raised.
        /// </summary>
        public void Dispose()
        {
            message = "";
            title = "";
            dateTime = DateTime.Now;
            icon = "CheckmarkCircle24";
            color = "Black";
        }
    }

    /// <summary>
    /// Holds one inventory entry with prices, tax figures, supplier and bill details. Every
    /// property follows one pattern: the getter returns the field, and the setter returns early
    /// when the new value equals the stored one, otherwise stores it and raises PropertyChanged
    /// with the property's name. No property is computed from the others.
    /// </summary>
    public class InvetoryModelNewMain : IDisposable, INotifyPropertyChanged
    {
        private string _uid = "";
        private string _Date = "";
        private string _Itemname = "";
        private double _ItemBuyingPrice;
        private double _ItemSellingPrice;
        private string _Supplier = "";
        private string _SupplierId = "";
        /// <summary>
        /// Quantity starts at 1 rather than 0, and Dispose restores 1, so a fresh or reset entry
        /// reads Qty as 1.
        /// </summary>
        private double _Qty = 1;
        private double _TotalPrice = 0;
        private string _BillNo = "";
        private int _InvId;
        private string _DDate = "";
        private string _SDate = "";
        private double _Cess = 0;
        private double _Additional = 0;
        private double _Discount = 0;
        private double _ItemBuyingPricectn = 0;
        /// <summary>
        /// _ItemSellingPricectn, _Tax, _mrp, _itemDiscount, _free and _Shipment have no
        /// initializer, but as doubles they start at 0, the same as the fields explicitly set to 0.
        /// </summary>
        private double _ItemSellingPricectn;
        private string _intersate = "";
        private double _Tax;
        private string _account = "";
        private string _mfg = "";
        private string _exp = "";
        private double _mrp;
        private double _itemDiscount;
        private string _Ref = "";
        private string _Notes = "";
        private double _free;
        private double _Shipment;


        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Writes the backing fields directly, bypassing the setters, so no PropertyChanged is
        /// raised for any reset value; a bound view keeps showing the old values until it rereads
        /// them. Each of the fields is returned to its declared initial value, including _Qty back
        /// to 1.
        /// </summary>
        public void Dispose()
        {
            _uid = "";
            _Date = "";
            _Itemname = "";
            _ItemBuyingPrice = 0;
            _ItemSellingPrice = 0;
            _Supplier = "";
            _SupplierId = "";
            _Qty = 1;
            _TotalPrice = 0;
            _BillNo = "";
            _InvId = 0;
            _DDate = "";
            _SDate = "";
            _Cess = 0;
            _Additional = 0;
            _Discount = 0;
            _ItemBuyingPricectn = 0;
            _ItemSellingPricectn = 0;
            _intersate = "";
            _Tax = 0;
            _account = "";
            _mfg = "";
            _exp = "";
            _mrp = 0;
            _itemDiscount = 0;
            _Ref = "";
            _Notes = "";
            _free = 0;
            _Shipment = 0;
        }

        public string uid
        {
            get => _uid;
            set
            {
                // String == compares contents ordinally, so assigning an equal string built
                // elsewhere raises nothing. Assigning null while the field holds "" counts as a
                // change and stores null.
                if (_uid == value) { return; }

                _uid = value;
                // The name is passed as a literal, so a property rename that leaves this string
                // unchanged makes bindings listen for a name that is never raised.
                OnPropertyChanged("uid");
            }
        }

        public string Date
        {
            get => _Date;
            set
            {
                if (_Date == value) { return; }

                _Date = value;
                OnPropertyChanged("Date");
            }
        }

        public string Itemname
        {
            get => _Itemname;
            set
            {
                if (_Itemname == value) { return; }

                _Itemname = value;
                OnPropertyChanged("Itemname");
            }
        }

        public double ItemBuyingPrice
        {
            get => _ItemBuyingPrice;
            set
            {
                // Double equality follows IEEE rules: assigning NaN when NaN is stored still
                // raises, because NaN never equals itself, while switching between 0.0 and -0.0
                // raises nothing, because they compare equal.
                if (_ItemBuyingPrice == value) { return; }

                _ItemBuyingPrice = value;
                OnPropertyChanged("ItemBuyingPrice");
            }
        }

        public double ItemSellingPrice
        {
            get => _ItemSellingPrice;
            set
            {
                if (_ItemSellingPrice == value) { return; }

                _ItemSellingPrice = value;
                OnPropertyChanged("ItemSellingPrice");
            }
        }

        public string Supplier
        {
            get => _Supplier;
            set
            {
                if (_Supplier == value) { return; }

                _Supplier = value;
                OnPropertyChanged("Supplier");
            }
        }

        public string SupplierId
        {
            get => _SupplierId;
            set
            {
                if (_SupplierId == value) { return; }

                _SupplierId = value;
                OnPropertyChanged("SupplierId");
            }
        }

        /// <summary>
        /// No range check is made here; 0, negative and fractional quantities such as 2.5 are
        /// stored as given and announced like any other change.
        /// </summary>
        public double Qty
        {
            get => _Qty;
            set
            {
                if (_Qty == value) { return; }

                _Qty = value;
                OnPropertyChanged("Qty");
            }
        }

        /// <summary>
        /// TotalPrice is not derived from Qty or the prices, and changing Qty leaves it as it was.
        /// A total of 30 for 3 units at 10 each must be computed and assigned by the caller.
        /// </summary>
        public double TotalPrice
        {
            get => _TotalPrice;
            set
            {
                if (_TotalPrice == value) { return; }

                _TotalPrice = value;
                OnPropertyChanged("TotalPrice");
            }
        }

        public string BillNo
        {
            get => _BillNo;
            set
            {
                if (_BillNo == value) { return; }

                _BillNo = value;
                OnPropertyChanged("BillNo");
            }
        }

        public int InvId
        {
            get => _InvId;
            set
            {
                if (_InvId == value) { return; }

                _InvId = value;
                OnPropertyChanged("InvId");
            }
        }

        public string DDate
        {
            get => _DDate;
            set
            {
                if (_DDate == value) { return; }

                _DDate = value;
                OnPropertyChanged("DDate");
            }
        }

        public string SDate
        {
            get => _SDate;
            set
            {
                if (_SDate == value) { return; }

                _SDate = value;
                OnPropertyChanged("SDate");
            }
        }

        public double Cess
        {
            get => _Cess;
            set
            {
                if (_Cess == value) { return; }

                _Cess = value;
                OnPropertyChanged("Cess");
            }
        }

        public double Additional
        {
            get => _Additional;
            set
            {
                if (_Additional == value) { return; }

                _Additional = value;
                OnPropertyChanged("Additional");
            }
        }

        public double Discount
        {
            get => _Discount;
            set
            {
                if (_Discount == value) { return; }

                _Discount = value;
                OnPropertyChanged("Discount");
            }
        }

        public double ItemBuyingPricectn
        {
            get => _ItemBuyingPricectn;
            set
            {
                if (_ItemBuyingPricectn == value) { return; }

                _ItemBuyingPricectn = value;
                OnPropertyChanged("ItemBuyingPricectn");
            }
        }

        public double ItemSellingPricectn
        {
            get => _ItemSellingPricectn;
            set
            {
                if (_ItemSellingPricectn == value) { return; }

                _ItemSellingPricectn = value;
                OnPropertyChanged("ItemSellingPricectn");
            }
        }

        public string intersate
        {
            get => _intersate;
            set
            {
                if (_intersate == value) { return; }

                _intersate = value;
                OnPropertyChanged("intersate");
            }
        }

        public double Tax
        {
            get => _Tax;
            set
            {
                if (_Tax == value) { return; }

                _Tax = value;
                OnPropertyChanged("Tax");
            }
        }

        public string account
        {
            get => _account;
            set
            {
                if (_account == value) { return; }

                _account = value;
                OnPropertyChanged("account");
            }
        }

        public string mfg
        {
            get => _mfg;
            set
            {
                if (_mfg == value) { return; }

                _mfg = value;
                OnPropertyChanged("mfg");
            }
        }

        public string exp
        {
            get => _exp;
            set
            {
                if (_exp == value) { return; }

                _exp = value;
                OnPropertyChanged("exp");
            }
        }

        public double mrp
        {
            get => _mrp;
            set
            {
                if (_mrp == value) { return; }

                _mrp = value;
                OnPropertyChanged("mrp");
            }
        }

        public double itemDiscount
        {
            get => _itemDiscount;
            set
            {
                if (_itemDiscount == value) { return; }

                _itemDiscount = value;
                OnPropertyChanged("itemDiscount");
            }
        }

        public string Notes
        {
            get => _Notes;
            set
            {
                if (_Notes == value) { return; }

                _Notes = value;
                OnPropertyChanged("Notes");
            }
        }

        public string Ref
        {
            get => _Ref;
            set
            {
                if (_Ref == value) { return; }

                _Ref = value;
                OnPropertyChanged("Ref");
            }
        }

        public double free
        {
            get => _free;
            set
            {
                if (_free == value) { return; }

                _free = value;
                OnPropertyChanged("free");
            }
        }

        public double Shipment
        {
            get => _Shipment;
            set
            {
                if (_Shipment == value) { return; }

                _Shipment = value;
                OnPropertyChanged("Shipment");
            }
        }
    }

    /// <summary>
    /// Represents one row of column metadata; its property names match those of MySQL's
    /// INFORMATION_SCHEMA.COLUMNS view. Every value, including numeric-looking ones such as SRS_ID,
    /// is held as a string, and, as in troubleLogs, the auto-properties raise no PropertyChanged.
    /// </summary>
    public class DBStructure : IDisposable, INotifyPropertyChanged
    {
        public string TABLE_NAME { get; set; } = "";
        public string COLUMN_NAME { get; set; } = "";
        /// <summary>
        /// Defaults to an empty string, so an unset default and a column whose default really is an
        /// empty string hold the same value here and compare equal as strings.
        /// </summary>
        public string COLUMN_DEFAULT { get; set; } = "";
        public string COLUMN_TYPE { get; set; } = "";
        public string COLUMN_KEY { get; set; } = "";
        public string EXTRA { get; set; } = "";
        public string IS_NULLABLE { get; set; } = "";
        public string DATA_TYPE { get; set; } = "";
        public string CHARACTER_SET_NAME { get; set; } = "";
        public string COLLATION_NAME { get; set; } = "";
        public string PRIVILEGES { get; set; } = "";
        public string COLUMN_COMMENT { get; set; } = "";
        public string GENERATION_EXPRESSION { get; set; } = "";
        public string SRS_ID { get; set; } = "";

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Uses the same CallerMemberName helper as troubleLogs; no setter in this class calls it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Behaves like troubleLogs.ShallowCopy: a new object with the same string references and
        /// the same PropertyChanged subscribers, independent for later property edits.
        /// </summary>
        public DBStructure ShallowCopy()
        {
            return (DBStructure)MemberwiseClone();
        }

        /// <summary>
        /// Sets all fourteen properties back to empty strings, matching a freshly constructed row,
        /// and raises nothing.
        /// </summary>
        public void Dispose()
        {
            TABLE_NAME = "";
            COLUMN_NAME = "";
            COLUMN_DEFAULT = "";
            COLUMN_TYPE = "";
            COLUMN_KEY = "";
            EXTRA = "";
            IS_NULLABLE = "";
            DATA_TYPE = "";
            CHARACTER_SET_NAME = "";
            COLLATION_NAME = "";
            PRIVILEGES = "";
            COLUMN_COMMENT = "";
            GENERATION_EXPRESSION = "";
            SRS_ID = "";
        }
    }

    /// <summary>
    /// Represents one sales line together with invoice, customer, payment and tax fields, using the
    /// compare, store and notify setter pattern. Amounts are doubles stored exactly as assigned;
    /// nothing here computes GTotal, Total or any tax from Qty, Price and Disc.
    /// </summary>
    public class SalesItemsModel : IDisposable, INotifyPropertyChanged
    {
        private int _slno = 0;
        private string _ItemID = "";
        private string _Item = "";
        private double _Qty = 0;
        private double _Price = 0;
        private double _Disc = 0;
        private double _GTotal = 0;
        private string _Date = "";
        private string _InvoiceNo = "";
        private string _CosName = "";
        private string _Cosid = "";
        private double _Wholesale = 0;
        private double _Total = 0;
        private string _invoicetype = "";
        private double _RetunAmt = 0;
        private string _Biller = "";
        private string _BillStatus = "";
        private string _Cashier = "";
        private int _invvid = 0;
        private string _Time = "";
        private double _Vat = 0;
        private double _Bundle = 0;
        private string _Qtyin = "";
        private string _Tx = "";
        private string _AgentId = "";
        /// <summary>
        /// InvoiceNo1 is an int kept separately from the string InvoiceNo; setting one never
        /// updates the other, so code that needs both must assign both.
        /// </summary>
        private int _InvoiceNo1;
        private string _payment = "";
        private double _TaxAmd = 0;
        private double _cashback = 0;
        private string _ccc = "";
        private string _code = "";
        private double _cusProfit = 0;
        private string _card = "";
        private double _cardpayment = 0;
        private string _cusother = "";
        private double _mrp = 0;
        /// <summary>
        /// _CGST, _IGST and _SGST have no initializer but, as doubles, start at 0 like the fields
        /// given = 0.
        /// </summary>
        private double _CGST;
        private string _cusstate = "";
        private double _IGST;
        private double _SGST;
        private string _cusgst = "";
        private string _Alias = "";
        private string _agent = "";
        private string _refinvoice = "";
        private double _advpayment = 0;
        private double _Oldcredit = 0;
        /// <summary>
        /// cess is a string here, whereas the inventory class holds Cess as a double, so moving a
        /// value between the two needs an explicit conversion such as double.Parse or ToString.
        /// </summary>
        private string _cess = "";
        private string _Ref = "";
        /// <summary>
        /// Stays null until salesMore is first read, which creates the details object on demand.
        /// </summary>
        private SalesModel.SalesMoreDetails? _moredetails;


        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The ?. operator reads the handler once, so a subscriber removed between the null check
        /// and the call cannot cause a NullReferenceException.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int slno
        {
            get => _slno;
            set
            {
                if (_slno == value) { return; }

                _slno = value;
                OnPropertyChanged("slno");
            }
        }

        public string ItemID
        {
            get => _ItemID;
            set
            {
                if (_ItemID == value) { return; }

                _ItemID = value;
                OnPropertyChanged("ItemID");
            }
        }

        public string Item
        {
            get => _Item;
            set
            {
                if (_Item == value) { return; }

                _Item = value;
                OnPropertyChanged("Item");
            }
        }

        public double Qty
        {
            get => _Qty;
            set
            {
                if (_Qty == value) { return; }

                _Qty = value;
                OnPropertyChanged("Qty");
            }
        }

        public double Price
        {
            get => _Price;
            set
            {
                if (_Price == value) { return; }

                _Price = value;
                OnPropertyChanged("Price");
            }
        }

        public double Disc
        {
            get => _Disc;
            set
            {
                if (_Disc == value) { return; }

                _Disc = value;
                OnPropertyChanged("Disc");
            }
        }

        public double GTotal
        {
            get => _GTotal;
            set
            {
                if (_GTotal == value) { return; }

                _GTotal = value;
                OnPropertyChanged("GTotal");
            }
        }

        public string Date
        {
            get => _Date;
            set
            {
                if (_Date == value) { return; }

                _Date = value;
                OnPropertyChanged("Date");
            }
        }

        public string InvoiceNo
        {
            get => _InvoiceNo;
            set
            {
                if (_InvoiceNo == value) { return; }

                _InvoiceNo = value;
                OnPropertyChanged("InvoiceNo");
            }
        }

        public string CosName
        {
            get => _CosName;
            set
            {
                if (_CosName == value) { return; }

                _CosName = value;
                OnPropertyChanged("CosName");
            }
        }

        public string Cosid
        {
            get => _Cosid;
            set
            {
                if (_Cosid == value) { return; }

                _Cosid = value;
                OnPropertyChanged("Cosid");
            }
        }

        public double Wholesale
        {
            get => _Wholesale;
            set
            {
                if (_Wholesale == value) { return; }

                _Wholesale = value;
                OnPropertyChanged("Wholesale");
            }
        }

        public double Total
        {
            get => _Total;
            set
            {
                if (_Total == value) { return; }

                _Total = value;
                OnPropertyChanged("Total");
            }
        }

        public string invoicetype
        {
            get => _invoicetype;
            set
            {
                if (_invoicetype == value) { return; }

                _invoicetype = value;
                OnPropertyChanged("invoicetype");
            }
        }

        public double RetunAmt
        {
            get => _RetunAmt;
            set
            {
                if (_RetunAmt == value) { return; }

                _RetunAmt = value;
                OnPropertyChanged("RetunAmt");
            }
        }

        public string Biller
        {
            get => _Biller;
            set
            {
                if (_Biller == value) { return; }

                _Biller = value;
                OnPropertyChanged("Biller");
            }
        }

        public string BillStatus
        {
            get => _BillStatus;
            set
            {
                if (_BillStatus == value) { return; }

                _BillStatus = value;
                OnPropertyChanged("BillStatus");
            }
        }

        public string Cashier
        {
            get => _Cashier;
            set
            {
                if (_Cashier == value) { return; }

                _Cashier = value;
                OnPropertyChanged("Cashier");
            }
        }

        public int invvid
        {
            get => _invvid;
            set
            {
                if (_invvid == value) { return; }

                _invvid = value;
                OnPropertyChanged("invvid");
            }
        }

        public string Time
        {
            get => _Time;
            set
            {
                if (_Time == value) { return; }

                _Time = value;
                OnPropertyChanged("Time");
            }
        }

        public double Vat
        {
            get => _Vat;
            set
            {
                if (_Vat == value) { return; }

                _Vat = value;
                OnPropertyChanged("Vat");
            }
        }

        public double Bundle
        {
            get => _Bundle;
            set
            {
                if (_Bundle == value) { return; }

                _Bundle = value;
                OnPropertyChanged("Bundle");
            }
        }

        public string Qtyin
        {
            get => _Qtyin;
            set
            {
                if (_Qtyin == value) { return; }

                _Qtyin = value;
                OnPropertyChanged("Qtyin");
            }
        }

        public string Tx
        {
            get => _Tx;
            set
            {
                if (_Tx == value) { return; }

                _Tx = value;
                OnPropertyChanged("Tx");
            }
        }

        public string AgentId
        {
            get => _AgentId;
            set
            {
                if (_AgentId == value) { return; }

                _AgentId = value;
                OnPropertyChanged("AgentId");
            }
        }

        public int InvoiceNo1
        {
            get => _InvoiceNo1;
            set
            {
                if (_InvoiceNo1 == value) { return; }

                _InvoiceNo1 = value;
                OnPropertyChanged("InvoiceNo1");
            }
        }

        public string payment
        {
            get => _payment;
            set
            {
                if (_payment == value) { return; }

                _payment = value;
                OnPropertyChanged("payment");
            }
        }

        public double TaxAmd
        {
            get => _TaxAmd;
            set
            {
                if (_TaxAmd == value) { return; }

                _TaxAmd = value;
                OnPropertyChanged("TaxAmd");
            }
        }

        public double cashback
        {
            get => _cashback;
            set
            {
                if (_cashback == value) { return; }

                _cashback = value;
                OnPropertyChanged("cashback");
            }
        }

        public string ccc
        {
            get => _ccc;
            set
            {
                if (_ccc == value) { return; }

                _ccc = value;
                OnPropertyChanged("ccc");
            }
        }

        public string code
        {
            get => _code;
            set
            {
                if (_code == value) { return; }

                _code = value;
                OnPropertyChanged("code");
            }
        }

        public double cusProfit
        {
            get => _cusProfit;
            set
            {
                if (_cusProfit == value) { return; }

                _cusProfit = value;
                OnPropertyChanged("cusProfit");
            }
        }

        public string card
        {
            get => _card;
            set
            {
                if (_card == value) { return; }

                _card = value;
                OnPropertyChanged("card");
            }
        }

        public double cardpayment
        {
            get => _cardpayment;
            set
            {
                if (_cardpayment == value) { return; }

                _cardpayment = value;
                OnPropertyChanged("cardpayment");
            }
        }

        public string cusother
        {
            get => _cusother;
            set
            {
                if (_cusother == value) { return; }

                _cusother = value;
                OnPropertyChanged("cusother");
            }
        }

        public double mrp
        {
            get => _mrp;
            set
            {
                if (_mrp == value) { return; }

                _mrp = value;
                OnPropertyChanged("mrp");
            }
        }

        public double CGST
        {
            get => _CGST;
            set
            {
                if (_CGST == value) { return; }

                _CGST = value;
                OnPropertyChanged("CGST");
            }
        }

        public string cusstate
        {
            get => _cusstate;
            set
            {
                if (_cusstate == value) { return; }

                _cusstate = value;
                OnPropertyChanged("cusstate");
            }
        }

        public double IGST
        {
            get => _IGST;
            set
            {
                if (_IGST == value) { return; }

                _IGST = value;
                OnPropertyChanged("IGST");
            }
        }

        public double SGST
        {
            get => _SGST;
            set
            {
                if (_SGST == value) { return; }

                _SGST = value;
                OnPropertyChanged("SGST");
            }
        }

        public string cusgst
        {
            get => _cusgst;
            set
            {
                if (_cusgst == value) { return; }

                _cusgst = value;
                OnPropertyChanged("cusgst");
            }
        }

        public string Alias
        {
            get => _Alias;
            set
            {
                if (_Alias == value) { return; }

                _Alias = value;
                OnPropertyChanged("Alias");
            }
        }

        public string agent
        {
            get => _agent;
            set
            {
                if (_agent == value) { return; }

                _agent = value;
                OnPropertyChanged("agent");
            }
        }

        public string refinvoice
        {
            get => _refinvoice;
            set
            {
                if (_refinvoice == value) { return; }

                _refinvoice = value;
                OnPropertyChanged("refinvoice");
            }
        }

        public double advpayment
        {
            get => _advpayment;
            set
            {
                if (_advpayment == value) { return; }

                _advpayment = value;
                OnPropertyChanged("advpayment");
            }
        }

        public double Oldcredit
        {
            get => _Oldcredit;
            set
            {
                if (_Oldcredit == value) { return; }

                _Oldcredit = value;
                OnPropertyChanged("Oldcredit");
            }
        }

        public string cess
        {
            get => _cess;
            set
            {
                if (_cess == value) { return; }

                _cess = value;
                OnPropertyChanged("cess");
            }
        }

        public string Ref
        {
            get => _Ref;
            set
            {
                if (_Ref == value) { return; }

                _Ref = value;
                OnPropertyChanged("Ref");
            }
        }

        /// <summary>
        /// Lazy getter: the first read creates a SalesMoreDetails and keeps it, so reads never
        /// return null, and assigning null makes the next read create a new one. Unlike the scalar
        /// properties, this setter raises no PropertyChanged.
        /// </summary>
        public SalesModel.SalesMoreDetails salesMore
        {
            get => _moredetails ?? (_moredetails = new SalesModel.SalesMoreDetails());
            set => _moredetails = value;
        }

        /// <summary>
        /// Resets every scalar backing field without raising PropertyChanged, but leaves
        /// _moredetails as it is, so a details object created before Dispose is still returned by
        /// salesMore afterwards.
        /// </summary>
        public void Dispose()
        {
            _slno = 0;
            _ItemID = "";
            _Item = "";
            _Qty = 0;
            _Price = 0;
            _Disc = 0;
            _GTotal = 0;
            _Date = "";
            _InvoiceNo = "";
            _CosName = "";
            _Cosid = "";
            _Wholesale = 0;
            _Total = 0;
            _invoicetype = "";
            _RetunAmt = 0;
            _Biller = "";
            _BillStatus = "";
            _Cashier = "";
            _invvid = 0;
            _Time = "";
            _Vat = 0;
            _Bundle = 0;
            _Qtyin = "";
            _Tx = "";
            _AgentId = "";
            _InvoiceNo1 = 0;
            _payment = "";
            _TaxAmd = 0;
            _cashback = 0;
            _ccc = "";
            _code = "";
            _cusProfit = 0;
            _card = "";
            _cardpayment = 0;
            _cusother = "";
            _mrp = 0;
            _CGST = 0;
            _cusstate = "";
            _IGST = 0;
            _SGST = 0;
            _cusgst = "";
            _Alias = "";
            _agent = "";
            _refinvoice = "";
            _advpayment = 0;
            _Oldcredit = 0;
            _cess = "";
            _Ref = "";
        }
    }

    /// <summary>
    /// Holds one expense entry with payee, amount, tax and account references, using the compare,
    /// store and notify setter pattern. Amount and tax are independent numbers; nothing here adds
    /// tax into Amount.
    /// </summary>
    public class ExpenseMain : IDisposable, INotifyPropertyChanged
    {
        private string _Date = "";
        private string _RefNo = "";
        private string _PayeeName = "";
        /// <summary>
        /// Here moredetails is a plain string, unlike the lazily created details objects in the
        /// sales and stock transfer classes.
        /// </summary>
        private string _moredetails = "";
        private double _Amount = 0;
        private string _Payee = "";
        private string _PayeeRef = "";
        private string _taxref = "";
        private double _tax = 0;
        private string _locaction = "";
        private string _account = "";
        private string _acoountref = "";
        private int _expid = 0;
        private string _Expence = "";
        private string _md = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Returns each of the fields to its initial value directly, so no PropertyChanged fires;
        /// Amount, tax and expid go back to 0.
        /// </summary>
        public void Dispose()
        {
            _Date = "";
            _RefNo = "";
            _PayeeName = "";
            _moredetails = "";
            _Amount = 0;
            _Payee = "";
            _PayeeRef = "";
            _taxref = "";
            _tax = 0;
            _locaction = "";
            _account = "";
            _acoountref = "";
            _expid = 0;
            _Expence = "";
            _md = "";
        }

        public string Date
        {
            get => _Date;
            set
            {
                if (_Date == value) { return; }

                _Date = value;
                OnPropertyChanged("Date");
            }
        }

        public string RefNo
        {
            get => _RefNo;
            set
            {
                if (_RefNo == value) { return; }

                _RefNo = value;
                OnPropertyChanged("RefNo");
            }
        }

        public string PayeeName
        {
            get => _PayeeName;
            set
            {
                if (_PayeeName == value) { return; }

                _PayeeName = value;
                OnPropertyChanged("PayeeName");
            }
        }

        public string moredetails
        {
            get => _moredetails;
            set
            {
                if (_moredetails == value) { return; }

                _moredetails = value;
                OnPropertyChanged("moredetails");
            }
        }

        public double Amount
        {
            get => _Amount;
            set
            {
                if (_Amount == value) { return; }

                _Amount = value;
                OnPropertyChanged("Amount");
            }
        }

        public string Payee
        {
            get => _Payee;
            set
            {
                if (_Payee == value) { return; }

                _Payee = value;
                OnPropertyChanged("Payee");
            }
        }

        public string PayeeRef
        {
            get => _PayeeRef;
            set
            {
                if (_PayeeRef == value) { return; }

                _PayeeRef = value;
                OnPropertyChanged("PayeeRef");
            }
        }

        public string taxref
        {
            get => _taxref;
            set
            {
                if (_taxref == value) { return; }

                _taxref = value;
                OnPropertyChanged("taxref");
            }
        }

        public double tax
        {
            get => _tax;
            set
            {
                if (_tax == value) { return; }

                _tax = value;
                OnPropertyChanged("tax");
            }
        }

        public string locaction
        {
            get => _locaction;
            set
            {
                if (_locaction == value) { return; }

                _locaction = value;
                OnPropertyChanged("locaction");
            }
        }

        public string account
        {
            get => _account;
            set
            {
                if (_account == value) { return; }

                _account = value;
                OnPropertyChanged("account");
            }
        }

        public string acoountref
        {
            get => _acoountref;
            set
            {
                if (_acoountref == value) { return; }

                _acoountref = value;
                OnPropertyChanged("acoountref");
            }
        }

        public int expid
        {
            get => _expid;
            set
            {
                if (_expid == value) { return; }

                _expid = value;
                OnPropertyChanged("expid");
            }
        }

        public string Expence
        {
            get => _Expence;
            set
            {
                if (_Expence == value) { return; }

                _Expence = value;
                OnPropertyChanged("Expence");
            }
        }

        public string md
        {
            get => _md;
            set
            {
                if (_md == value) { return; }

                _md = value;
                OnPropertyChanged("md");
            }
        }
    }

    /// <summary>
    /// Holds one receipt entry with credit and debit accounts, amount and reference strings, using
    /// the same setter pattern as the other models.
    /// </summary>
    public class ReceiptMain : IDisposable, INotifyPropertyChanged
    {
        private string _date = "";
        private string _Reference = "";
        private string _AccountCr = "";
        private string _AccountDr = "";
        private string _Particular = "";
        private string _Type = "";
        private double _Amount = 0;
        /// <summary>
        /// _ref backs the property Ref and is separate from _Reference behind Reference; the two
        /// can hold different values and raise different names.
        /// </summary>
        private string _ref = "";
        private string _location = "";
        private string _ccc = "";
        private string _chqdate = "";
        private string _PelbevanRef = "";
        private string _moredetails = "";
        /// <summary>
        /// entryno and perfix are independent fields; no property here combines them into a single
        /// value.
        /// </summary>
        private int _entryno = 0;
        private string _perfix = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName]string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Clears all fifteen fields directly without notifications, leaving Amount and entryno at
        /// 0 and every string empty.
        /// </summary>
        public void Dispose()
        {
            _date = "";
            _Reference = "";
            _AccountCr = "";
            _AccountDr = "";
            _Particular = "";
            _Type = "";
            _Amount = 0;
            _ref = "";
            _location = "";
            _ccc = "";
            _chqdate = "";
            _PelbevanRef = "";
            _moredetails = "";
            _entryno = 0;
            _perfix = "";
        }

        public string date
        {
            get => _date;
            set
            {
                if (_date == value) { return; }

                _date = value;
                OnPropertyChanged("date");
            }
        }

        public string Reference
        {
            get => _Reference;
            set
            {
                if (_Reference == value) { return; }

                _Reference = value;
                OnPropertyChanged("Reference");
            }
        }

        public string AccountCr
        {
            get => _AccountCr;
            set
            {
                if (_AccountCr == value) { return; }

                _AccountCr = value;
                OnPropertyChanged("AccountCr");
            }
        }

        public string AccountDr
        {
            get => _AccountDr;
            set
            {
                if (_AccountDr == value) { return; }

                _AccountDr = value;
                OnPropertyChanged("AccountDr");
            }
        }

        public string Particular
        {
            get => _Particular;
            set
            {
                if (_Particular == value) { return; }

                _Particular = value;
                OnPropertyChanged("Particular");
            }
        }

        public string Type
        {
            get => _Type;
            set
            {
                if (_Type == value) { return; }

                _Type = value;
                OnPropertyChanged("Type");
            }
        }

        public double Amount
        {
            get => _Amount;
            set
            {
                if (_Amount == value) { return; }

                _Amount = value;
                OnPropertyChanged("Amount");
            }
        }

        /// <summary>
        /// Notifies with "Ref", the property name, not the field name _ref. Bindings listen for
        /// property names, so this literal must match the property.
        /// </summary>
        public string Ref
        {
            get => _ref;
            set
            {
                if (_ref == value) { return; }

                _ref = value;
                OnPropertyChanged("Ref");
            }
        }

        public string location
        {
            get => _location;
            set
            {
                if (_location == value) { return; }

                _location = value;
                OnPropertyChanged("location");
            }
        }

        public string ccc
        {
            get => _ccc;
            set
            {
                if (_ccc == value) { return; }

                _ccc = value;
                OnPropertyChanged("ccc");
            }
        }

        public string chqdate
        {
            get => _chqdate;
            set
            {
                if (_chqdate == value) { return; }

                _chqdate = value;
                OnPropertyChanged("chqdate");
            }
        }

        public string PelbevanRef
        {
            get => _PelbevanRef;
            set
            {
                if (_PelbevanRef == value) { return; }

                _PelbevanRef = value;
                OnPropertyChanged("PelbevanRef");
            }
        }

        public string moredetails
        {
            get => _moredetails;
            set
            {
                if (_moredetails == value) { return; }

                _moredetails = value;
                OnPropertyChanged("moredetails");
            }
        }

        public int entryno
        {
            get => _entryno;
            set
            {
                if (_entryno == value) { return; }

                _entryno = value;
                OnPropertyChanged("entryno");
            }
        }

        public string perfix
        {
            get => _perfix;
            set
            {
                if (_perfix == value) { return; }

                _perfix = value;
                OnPropertyChanged("perfix");
            }
        }
    }

    /// <summary>
    /// Holds one stock movement row with item, quantity, location, date and price fields, plus a
    /// lazily created details object. priceqty and discount are doubles, while totalprice, BPrice
    /// and TotalBPrice are strings, and none is computed from the others here.
    /// </summary>
    public class StockTransfer : IDisposable, INotifyPropertyChanged
    {
        private int _id;
        private string _uid = "";
        private string _itemname = "";
        private double _quantity = 0;
        private string _location = "";
        /// <summary>
        /// Nullable, so a transfer can exist without a date; Dispose sets it back to null.
        /// </summary>
        private DateTime? _transferdate = null;
        private double _priceqty = 0;
        private string _totalprice = "";
        private string _inout = "";
        private string _reff = "";
        private string _note = "";
        private double _discount;
        private string _locref = "";
        private string _fromd = "";
        private string _status = "";
        private string _transferid = "";
        private string _settlement = "";
        private string _BPrice = "";
        private string _TotalBPrice = "";
        /// <summary>
        /// Nullable backing for MoreDetails; it stays null until MoreDetails is first read.
        /// </summary>
        private ItemsModel.stockTransferMore? _MoreDetails;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int id
        {
            get => _id;
            set
            {
                if (_id == value) { return; }

                _id = value;
                OnPropertyChanged("id");
            }
        }

        public string uid
        {
            get => _uid;
            set
            {
                if (_uid == value) { return; }

                _uid = value;
                OnPropertyChanged("uid");
            }
        }

        public string itemname
        {
            get => _itemname;
            set
            {
                if (_itemname == value) { return; }

                _itemname = value;
                OnPropertyChanged("itemname");
            }
        }

        public double quantity
        {
            get => _quantity;
            set
            {
                if (_quantity == value) { return; }

                _quantity = value;
                OnPropertyChanged("quantity");
            }
        }

        public string location
        {
            get => _location;
            set
            {
                if (_location == value) { return; }

                _location = value;
                OnPropertyChanged("location");
            }
        }

        public DateTime? transferdate
        {
            get => _transferdate;
            set
            {
                // DateTime? uses lifted equality: null equals null, so assigning null twice raises
                // once, while null against any date counts as a change. DateTime equality compares
                // ticks only, so a change of Kind alone raises nothing.
                if (_transferdate == value) { return; }

                _transferdate = value;
                OnPropertyChanged("transferdate");
            }
        }

        public double priceqty
        {
            get => _priceqty;
            set
            {
                if (_priceqty == value) { return; }

                _priceqty = value;
                OnPropertyChanged("priceqty");
            }
        }

        /// <summary>
        /// Stored as text, so the equality check compares strings: "10" and "10.0" differ and raise
        /// a change even though they denote the same amount.
        /// </summary>
        public string totalprice
        {
            get => _totalprice;
            set
            {
                if (_totalprice == value) { return; }

                _totalprice = value;
                OnPropertyChanged("totalprice");
            }
        }

        public string inout
        {
            get => _inout;
            set
            {
                if (_inout == value) { return; }

                _inout = value;
                OnPropertyChanged("inout");
            }
        }

        public string reff
        {
            get => _reff;
            set
            {
                if (_reff == value) { return; }

                _reff = value;
                OnPropertyChanged("reff");
            }
        }

        public string note
        {
            get => _note;
            set
            {
                if (_note == value) { return; }

                _note = value;
                OnPropertyChanged("note");
            }
        }

        public double discount
        {
            get => _discount;
            set
            {
                if (_discount == value) { return; }

                _discount = value;
                OnPropertyChanged("discount");
            }
        }

        public string locref
        {
            get => _locref;
            set
            {
                if (_locref == value) { return; }

                _locref = value;
                OnPropertyChanged("locref");
            }
        }

        public string fromd
        {
            get => _fromd;
            set
            {
                if (_fromd == value) { return; }

                _fromd = value;
                OnPropertyChanged("fromd");
            }
        }

        public string status
        {
            get => _status;
            set
            {
                if (_status == value) { return; }

                _status = value;
                OnPropertyChanged("status");
            }
        }

        public string transferid
        {
            get => _transferid;
            set
            {
                if (_transferid == value) { return; }

                _transferid = value;
                OnPropertyChanged("transferid");
            }
        }

        public string settlement
        {
            get => _settlement;
            set
            {
                if (_settlement == value) { return; }

                _settlement = value;
                OnPropertyChanged("settlement");
            }
        }

        public string BPrice
        {
            get => _BPrice;
            set
            {
                if (_BPrice == value) { return; }

                _BPrice = value;
                OnPropertyChanged("BPrice");
            }
        }

        public string TotalBPrice
        {
            get => _TotalBPrice;
            set
            {
                if (_TotalBPrice == value) { return; }

                _TotalBPrice = value;
                OnPropertyChanged("TotalBPrice");
            }
        }

        public ItemsModel.stockTransferMore MoreDetails
        {
            // Lazy getter like salesMore: the first read creates and keeps a stockTransferMore,
            // and assigning null leads the next read to build a new one. The setter raises no
            // PropertyChanged.
            get => _MoreDetails ?? (_MoreDetails = new ItemsModel.stockTransferMore());
            set => _MoreDetails = value;
        }

        /// <summary>
        /// Clears the fields directly without notifications, but leaves _id unchanged, so the id
        /// survives Dispose while every other scalar field is reset.
        /// </summary>
        public void Dispose()
        {
            _uid = "";
            _itemname = "";
            _quantity = 0;
            _location = "";
            _transferdate = null;
            _priceqty = 0;
            _totalprice = "";
            _inout = "";
            _reff = "";
            _note = "";
            _discount = 0;
            _locref = "";
            _fromd = "";
            _status = "";
            _transferid = "";
            _settlement = "";
            _BPrice = "";
            _TotalBPrice = "";
            // MoreDetails is read through its getter, which creates the details object if none
            // existed, so the next line always has an object to dispose; what that Dispose does
            // belongs to stockTransferMore.
            MoreDetails ??= new ItemsModel.stockTransferMore();
            MoreDetails.Dispose();
        }
    }
}

/*
 * Models a print template designer and the record data that templates are filled from.
 * PrintModelList is the page template: it converts page and label sizes given in millimetres to
 * 96-dpi pixels. It holds PrintModel components that carry position, style, data binding, nested
 * components, a footer and table columns, and ShouldSerialize methods keep default values out of
 * the JSON. The static _PrintList and its PrintDesignUI flags are shared state: while IsDesigning
 * is true, selecting a component or changing its datatype or rowType rewrites those flags to show
 * the matching editor panels. PrintDataTablelList holds one print's records, and its _...Value
 * methods turn a template field name into display text by reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Drawing;
using Newtonsoft.Json;
using BarcodeStandard;
using ZendeRix;
using System.ComponentModel;
using System.Net.NetworkInformation;
using ZendeRix.Models;
using ZendeRix.Constants;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.cs;
using ZendeRix.Helper;

namespace ZendeRix.Models
{
    public partial class PrintDesignModel
    {

        public static int Lastdt1RowIndex = 0;
        public static float LastY1 { get; set; } = 0;
        /// <summary>
        /// PrintModel.ComponentItemChanged and OnRowTypeChanged read IsDesigning and ui through
        /// this static field on every call. Assigning a new PrintModelList here therefore sends the
        /// panel updates of all components, including ones created earlier, to the new instance.
        /// </summary>
        public static PrintModelList _PrintList = new PrintModelList();
        public static TableColumns _TableColumns = new TableColumns();
        public static string _Rawjson { get; set; } = "";
        /// <summary>
        /// A single shared record holder. Its Dispose clears and resets the contents in place
        /// instead of dropping the object, so this same reference stays usable and can be filled
        /// again.
        /// </summary>
        public static PrintDataTablelList _PrintDataTablelList = new PrintDataTablelList();
        /// <summary>
        /// Dividing by 0.0393701 multiplies val by about 25.4; the result is truncated to int and
        /// then integer-divided by dpi, so both steps drop fractions. For example, pix2mm(300)
        /// computes 300 / 0.0393701 = 7619.99, truncates it to 7619, and 7619 / 300 gives 25.
        /// </summary>
        static int pix2mm(int val, int dpi = 300)
        {
            return (int)(val / 0.0393701) / dpi;
        }

        /// <summary>
        /// Converts millimetres to pixels: val / 25.4 gives inches, and multiplying by dpi gives
        /// pixels. The result is rounded with Math.Round's default rounding, which sends an exact
        /// .5 to the even neighbour. For 210 mm at the default 96 dpi: 210 / 25.4 = 8.2677, times
        /// 96 is 793.7, returned as 794. The page and label millimetre setters in PrintModelList
        /// pass no dpi, so their pixel values are at 96 dpi.
        /// </summary>
        static int mm2pix(float val, int dpi = 96)
        { 
            return (int)Math.Round((val / 25.4) * dpi);
        }

        /// <summary>
        /// Wrapper around a component collection, used for a PrintModel's ComponentList and Footer.
        /// PrintModel.ShouldSerializeFooter and ShouldSerializeComponentList treat an instance as
        /// empty when it serializes to "{}".
        /// </summary>
        public class ListPrintModel : IDisposable
        {
            public ObservableCollection<PrintModel> Data { get; set; } = new ObservableCollection<PrintModel>();
         
            /// <summary>
            /// Newtonsoft.Json calls ShouldSerialize&lt;Name&gt; before writing a property, and
            /// returning false drops Data when it is null or empty. Data is the only public
            /// property here, so an empty list then writes as "{}", which is the text the
            /// PrintModel checks compare against.
            /// </summary>
            public bool ShouldSerializeData()
            {
                return Data != null && Data.Count > 0;
            }

            /// <summary>
            /// The copy gets its own new collection, and each child goes through
            /// PrintModel.ShallowCopy, which in turn copies that child's ComponentList and Footer.
            /// The whole nested component tree is thus duplicated with fresh uniqueIds, while the
            /// tableColumns entries stay shared at every level.
            /// </summary>
            public ListPrintModel ShallowCopy()
            {
                // Shallow copy
                var copy = (ListPrintModel)this.MemberwiseClone();
                // Create new list and copy items directly
                copy.Data = new ObservableCollection<PrintModel>();
                foreach (var p in Data)
                {
                    copy.Data.Add(p.ShallowCopy());
                }
                return copy;
            }

            /// <summary>
            /// Empties the collection without disposing the PrintModel items in it, so any other
            /// reference to those items keeps their current state.
            /// </summary>
            public void Dispose()
            {
                // --- Items ---
                Data.Clear();
            }
        }

        /// <summary>
        /// Holds the data that one print is filled from and resolves template field names against
        /// it. Several nested models are exposed through getters that create an instance with ??=
        /// when the field is unset, so reading them does not yield null even after null is
        /// assigned; the others are plain auto-properties. Each _...Value method catches exceptions
        /// and returns "" instead of throwing.
        /// </summary>
        public class PrintDataTablelList: IDisposable, INotifyPropertyChanged
        { 
            /// <summary>
            /// Starts as an empty instance because Dispose calls sales.Dispose() without a null
            /// check.
            /// </summary>
            private PrintDataModel.SalesPrintModel saless = new();

            private DataTable _dt1 = new();
            private DataTable _dt2 = new();
            private DataTable _dt3 = new();
            private DataTable _dt4 = new();

            public PrintDataModel.SalesPrintModel sales
            {
                get => saless;
                set
                {
                    if (saless == value) return;
                    saless = value;
                    OnPropertyChanged(nameof(saless));
                }
            }

            /// <summary>
            /// True when sales.dt1 has at least one row or sales.dt4 carries a non-empty id. The ?.
            /// chain makes a missing link count as absent: with sales null, the first test compares
            /// null &gt; 0 (false) and the second negates IsNullOrEmpty(null), so the result is
            /// false.
            /// </summary>
            public bool isSales { get => sales?.dt1?.Count > 0 || string.IsNullOrEmpty(sales?.dt4?.id) != true; }

            public DataTable dt1
            {
                get => _dt1;
                set
                {
                    // The setter returns early when the same instance is assigned again, so
                    // filling or clearing the current table in place raises no PropertyChanged.
                    // Only swapping in a different DataTable notifies; dt2, dt3 and dt4 behave the
                    // same way.
                    if (_dt1 == value) return;
                    _dt1 = value;
                    OnPropertyChanged();
                }
            }

            public DataTable dt2
            {
                get => _dt2;
                set
                {
                    if (_dt2 == value) return;
                    _dt2 = value;
                    OnPropertyChanged();
                }
            }
            public DataTable dt3
            {
                get => _dt3;
                set
                {
                    if (_dt3 == value) return;
                    _dt3 = value;
                    OnPropertyChanged();
                }
            }

            public DataTable dt4
            {
                get => _dt4;
                set
                {
                    if (_dt4 == value) return;
                    _dt4 = value;
                    OnPropertyChanged();
                }
            }

            private DataTable? _stickerDt;

            public DataTable stickerDt
            {
                // Created on first read when unset, so isBarcode and Dispose use stickerDt without
                // null checks. Assigning null only makes the next read create a fresh empty table.
                get => _stickerDt ??= new DataTable();
                set
                {
                    if (_stickerDt == value) return;
                    _stickerDt = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// True when stickerDt has rows. The getter creates an empty table when none is set, so
            /// a fresh instance reports false.
            /// </summary>
            public bool isBarcode => stickerDt?.Rows.Count > 0 ;
            private BarcodeModel.BarcodeList? _BarcodeLists;

            public BarcodeModel.BarcodeList _BarcodeList //used
            {
                // Same lazy pattern as stickerDt: the first read of an unset list creates an empty
                // BarcodeModel.BarcodeList.
                get => _BarcodeLists ??= new BarcodeModel.BarcodeList();
                set
                {
                    if (_BarcodeLists== value) return;
                    _BarcodeLists = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Plain list with no change notification, so adding or removing tables here updates no
            /// binding; Dispose clears it.
            /// </summary>
            public List<DataTable> dtList { get; set; } = new();

            private Shipment? _Shipments;
            public Shipment _Shipment
            {
                // Created lazily like the other ??= getters; _ShipmentValue reflects over whatever
                // instance this returns.
                get => _Shipments ??= new Shipment();
                set
                {
                    if (_Shipments == value) return;
                     _Shipments = value;
                    OnPropertyChanged();
                }
            }

            ShipingDetails? _Addrs;

            public ShipingDetails _Addr
            {
                get => _Addrs ??= new ShipingDetails();
                set
                {
                    if ( _Addrs == value) return;
                    _Addrs = value;
                    OnPropertyChanged();
                }
            }
           

            /// <summary>
            /// Unlike the lazy getters, this auto-property keeps whatever is assigned, including
            /// null. If it is null, the property read in _OrderTValue throws, and the catch shows
            /// the error and returns "".
            /// </summary>
            public OrderT _OrderT { get; set; } = new OrderT();

            GstinEInvoiceModel.DispatchDetails? _DispatchDetailss;
            public GstinEInvoiceModel.DispatchDetails _DispatchDetails
            {
                get => _DispatchDetailss ??= new GstinEInvoiceModel.DispatchDetails();
                set
                {
                    if (_DispatchDetailss == value) return;
                    _DispatchDetailss = value;
                    OnPropertyChanged();
                }
            }

            public GstinEInvoiceModel.ExportDetails _ExportDetails { get; set; } = new GstinEInvoiceModel.ExportDetails();


            GstinEInvoiceModel.ShippingDetails? _ShippingDtlss;
            public GstinEInvoiceModel.ShippingDetails _ShippingDtls
            {
                get => _ShippingDtlss ??= new GstinEInvoiceModel.ShippingDetails();
                set
                {
                    if (_ShippingDtlss == value) return;
                    _ShippingDtlss = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// _PayT, _JobCard, _Template and moredetailsx are plain auto-properties as well;
            /// Dispose checks each one for null before disposing it.
            /// </summary>
            public InvPaymentModel _PayT { get; set; } = new InvPaymentModel();

            public JobCardMain _JobCard { get; set; } = new JobCardMain();
            public CustRegMain _Template { get; set; } = new CustRegMain();
            public InvetoryModel.InvetoryMore moredetailsx { get; set; } = new InvetoryModel.InvetoryMore();
            public bool runningorder { get; set; } = false;
            public string SigBase64 { get; set; } = "";

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            /// <summary>
            /// Resolves a template field name against _OrderT. Names from IsOrderTableLabelField
            /// prefer TableDisplayName, and RtnAccName becomes "Wallet" when _PayT.toWallet is
            /// true. Otherwise the name is looked up as a public OrderT property with
            /// Type.GetProperty, which matches case-sensitively. Collections are joined, other
            /// values use ToString, and null gives "". Unknown names show a notice through
            /// MessageBox2, exceptions show an error, and both return "".
            /// </summary>
            public string _OrderTValue(string Data)
            {
                try
                {
                    // The four table names are matched ignoring case. A blank TableDisplayName
                    // falls through to the normal property lookup, so the raw value of, say,
                    // TableID is printed instead.
                    if (IsOrderTableLabelField(Data))
                    {
                        var tbl = _OrderT.TableDisplayName;
                        if (!string.IsNullOrWhiteSpace(tbl))
                            return tbl;
                    }

                    // Applies only when _PayT.toWallet is true; a null _PayT counts as false, and
                    // RtnAccName is then read from OrderT like any other field.
                    if (Data == "RtnAccName")
                    {
                        if(_PayT?.toWallet ?? false)
                        {
                           return "Wallet";
                        }
                    }

                        if (typeof(OrderT).GetProperty(Data) != null)
                    {
                        var val = typeof(OrderT).GetProperty(Data).GetValue(_OrderT);
                        // Strings are excluded because they are IEnumerable<char> and would
                        // otherwise be joined character by character. Other collections join the
                        // non-empty texts of their items with ", ", so a list holding "A", null
                        // and "B" gives "A, B".
                        if (val is System.Collections.IEnumerable items && val is not string)
                        {
                            return string.Join(", ", items.Cast<object>().Select(x => x?.ToString() ?? "").Where(x => x.Length > 0));
                        }
                        return val?.ToString() ?? "";
                    }
                    // Reached when no public OrderT property has exactly this name; because the
                    // lookup is case-sensitive, a name that differs only in case also ends here.
                    MessageBox2.GetService().ShowN("Incorrect column " + Data, "", 2);
                    return "";
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowE(e.Message, "", 2);
                    return "";
                }
            }

            /// <summary>
            /// Names that all stand for the table label, matched ignoring case, so "tableid" and
            /// "TableID" both qualify.
            /// </summary>
            static bool IsOrderTableLabelField(string data)
            {
                return data.Equals("TableID", StringComparison.OrdinalIgnoreCase)
                    || data.Equals("BookingTablex", StringComparison.OrdinalIgnoreCase)
                    || data.Equals("BookingTableNo", StringComparison.OrdinalIgnoreCase)
                    || data.Equals("TableDisplayName", StringComparison.OrdinalIgnoreCase);
            }
            /// <summary>
            /// Resolves the field against _PayT as an InvPaymentModel property, not against
            /// _Template. A property whose value is null makes ToString throw, which the catch
            /// reports as an error and turns into ""; _PayTValue uses ?. instead and returns ""
            /// without a message.
            /// </summary>
            public string _TemplateValue(String Data)
            {
                try
                {
                    if (typeof(InvPaymentModel).GetProperty(Data) != null)
                    {
                        return typeof(InvPaymentModel).GetProperty(Data).GetValue(_PayT).ToString();
                    }
                    MessageBox2.GetService().ShowN("Incorrect column " + Data, "", 2);
                    return "";
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowE(e.Message, "", 2);
                    return "";
                }
            }
            /// <summary>
            /// Resolves a payment field against _PayT. The three breakdown names get a formatted
            /// list of payment methods. Other names are read by exact-case reflection, and a null
            /// value gives "" quietly. Unknown names show a notice and exceptions show an error,
            /// and both return "".
            /// </summary>
            public string _PayTValue(String Data)
            {
                try
                {
                    if (IsPayBreakdownField(Data))
                    {
                        // The output of FormatPaymentMethodTotals is used unless it is blank or
                        // exactly "{}". In those cases the first sales row is used instead, for
                        // example a Cash row printing "Cash : 150.50".
                        var breakdown = _PayT?.FormatPaymentMethodTotals() ?? "";
                        if (!string.IsNullOrWhiteSpace(breakdown) && breakdown != "{}")
                            return breakdown;
                        return FormatPaymentFromSalesRows();
                    }

                    if (typeof(InvPaymentModel).GetProperty(Data) != null)
                    {
                        return typeof(InvPaymentModel).GetProperty(Data).GetValue(_PayT)?.ToString() ?? "";
                    }
                    MessageBox2.GetService().ShowN("Incorrect column " + Data, "", 2);
                    return "";
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowE(e.Message, "", 2);
                    return "";
                }
            }

            /// <summary>
            /// The three accepted names for the payment breakdown, compared ignoring case.
            /// </summary>
            static bool IsPayBreakdownField(string data)
            {
                return data.Equals("PaymentMethodTotalsJson", StringComparison.OrdinalIgnoreCase)
                    || data.Equals("PartPaymentBreakdown", StringComparison.OrdinalIgnoreCase)
                    || data.Equals("AllPayments", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Builds "method : amount" from the first sales.dt1 row when _PayT gives no breakdown;
            /// the other rows are not read. It returns "" when there is no row or the row's ccc
            /// method is blank.
            /// </summary>
            string FormatPaymentFromSalesRows()
            {
                var paymentRow = sales?.dt1?.FirstOrDefault();
                if (paymentRow == null)
                    return "";

                string method = paymentRow.ccc ?? "";
                if (string.IsNullOrWhiteSpace(method))
                    return "";

                double amount = 0;
                // The amount field depends on the method. UPI, Card and Wallet read cardpayment,
                // Cash reads payment, and Bank takes payment unless it is 0, in which case it uses
                // cardpayment. Any other method, such as "Cheque", leaves amount at 0 and goes on
                // to the fallback below.
                if (method.Equals("UPI", StringComparison.OrdinalIgnoreCase) ||
                    method.Equals("Card", StringComparison.OrdinalIgnoreCase) ||
                    method.Equals("Wallet", StringComparison.OrdinalIgnoreCase))
                    amount = paymentRow.cardpayment;
                else if (method.Equals("Cash", StringComparison.OrdinalIgnoreCase))
                    amount = paymentRow.payment;
                else if (method.Equals("Bank", StringComparison.OrdinalIgnoreCase))
                    amount = paymentRow.payment != 0 ? paymentRow.payment : paymentRow.cardpayment;

                // Falls back to sales.dt2.GTotalSumR; sales is non-null here because the row was
                // found through it, and a missing dt2 gives 0.
                if (amount == 0)
                    amount = sales.dt2?.GTotalSumR ?? 0;

                // With no amount from any source, the method name is returned without a number,
                // for example just "UPI".
                if (amount == 0)
                    return method;

                // The number of decimal places comes from the runtime currency settings and
                // defaults to 2 when a link in that chain is null or reading it throws.
                int decimals = 2;
                try
                {
                    decimals = PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2;
                }
                catch { decimals = 2; }

                // Builds a fixed-point pattern: 2 decimals give "0.00", 3 give "0.000", and 0 or a
                // negative count gives "0". InvariantCulture keeps a point as the separator on any
                // machine, so 150.5 with 2 decimals prints "Cash : 150.50", and 1234.567 with 0
                // decimals prints "Bank : 1235".
                string format = decimals > 0 ? "0." + new string('0', decimals) : "0";
                return method + " : " + amount.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            }
            /// <summary>
            /// Reads a Shipment property by exact name. DateTime values print as day-month-year
            /// with dashes, null gives "", and other values use ToString. Unknown names show a
            /// notice, and exceptions show an error captioned with the field name.
            /// </summary>
            public string _ShipmentValue(String Data)
            {
                try
                {
                    if (typeof(Shipment).GetProperty(Data) != null)
                    {
                        var val = typeof(Shipment).GetProperty(Data).GetValue(_Shipment);
                        if (val == null)
                            return "";
                        if (val is DateTime d)
                            return d.ToString("dd-MM-yyyy");
                        return val.ToString() ?? "";
                    }
                    MessageBox2.GetService().ShowN("Incorrect column " + Data, "", 2);
                    return "";
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowE(e.Message, "ShipmentValue : " + Data, 2);
                    return "";
                }
            }

            /// <summary>
            /// Reads a ShipingDetails property from _Addr by exact name. There is no null check
            /// before ToString, so a null property value throws and the catch reports it before
            /// returning "". Dates use their default ToString here.
            /// </summary>
            public string _AddrValue(String Data)
            {
                try
                {
                    if (typeof(ShipingDetails).GetProperty(Data) != null)
                    {
                        return typeof(ShipingDetails).GetProperty(Data).GetValue(_Addr).ToString();
                    }
                    MessageBox2.GetService().ShowN("Incorrect column " + Data, "", 2);
                    return "";
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowE(e.Message, "AddrValue : " + Data, 2);
                    return "";
                }
            }

            /// <summary>
            /// Same reflection pattern over _DispatchDetails: exact-name lookup, then ToString on
            /// the value. Unknown names show a notice, and anything that throws, including a null
            /// property value, shows an error and returns "".
            /// </summary>
            public string _DispatchDetailsValue(String Data)
            {
                try
                {
                    if (typeof(GstinEInvoiceModel.DispatchDetails).GetProperty(Data) != null)
                    {
                        return typeof(GstinEInvoiceModel.DispatchDetails).GetProperty(Data).GetValue(_DispatchDetails).ToString();
                    }
                    MessageBox2.GetService().ShowN("Incorrect column " + Data, "", 2);
                    return "";
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowE(e.Message, "DispatchValue : " + Data, 2);
                    return "";
                }
            }

            /// <summary>
            /// Same pattern over _ExportDetails, an auto-property without lazy creation; if it is
            /// null, GetValue throws and the catch returns "".
            /// </summary>
            public string _ExportDetailsValue(String Data)
            {
                try
                {
                    if (typeof(GstinEInvoiceModel.ExportDetails).GetProperty(Data) != null)
                    {
                        return typeof(GstinEInvoiceModel.ExportDetails).GetProperty(Data).GetValue(_ExportDetails).ToString();
                    }
                    MessageBox2.GetService().ShowN("Incorrect column " + Data, "", 2);
                    return "";
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowE(e.Message, "AddrValue : " + Data, 2);
                    return "";
                }
            }

            /// <summary>
            /// Same pattern over _ShippingDtls, whose lazy getter supplies an empty
            /// GstinEInvoiceModel.ShippingDetails when none is set, so the reflection target is
            /// never null.
            /// </summary>
            public string _ShippingDtlsValue(String Data)
            {
                try
                {
                    if (typeof(GstinEInvoiceModel.ShippingDetails).GetProperty(Data) != null)
                    {
                        return typeof(GstinEInvoiceModel.ShippingDetails).GetProperty(Data).GetValue(_ShippingDtls).ToString();
                    }
                    MessageBox2.GetService().ShowN("Incorrect column " + Data, "", 2);
                    return "";
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowE(e.Message, "AddrValue : " + Data, 2);
                    return "";
                }
            }

            /// <summary>JobCard_Main field used in receipts (Device/model, Complaint, Priority, Promised at, Technician).</summary>
            public string _JobCardTMainValue(String Data)
            {
                try
                {
                    // Resolves a fixed JobCardMain field under any of the names that
                    // ResolveJobCardMainKey accepts; a null job card or a blank name returns "" at
                    // once.
                    if (_JobCard == null || string.IsNullOrWhiteSpace(Data))
                        return "";

                    // Maps aliases to property names: " Promised At " is trimmed and lower-cased
                    // to "promised at" and becomes "promisedAt". Unknown names come back trimmed
                    // but otherwise unchanged.
                    string key = ResolveJobCardMainKey(Data);
                    if (string.IsNullOrEmpty(key))
                        return "";

                    // findingsText is returned directly, with null printed as "".
                    if (key.Equals("findingsText", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("findings", StringComparison.OrdinalIgnoreCase))
                        return _JobCard.findingsText ?? "";

                    // IgnoreCase makes this lookup case-insensitive, so both the alias targets and
                    // any unmapped name match whatever their casing. When nothing matches, "" is
                    // returned without a message.
                    var prop = _JobCard.GetType().GetProperty(key, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (prop == null)
                        return "";

                    var val = prop.GetValue(_JobCard);
                    if (val == null)
                        return "";
                    // DateTime values print as two-digit day, abbreviated month name, four-digit
                    // year and 24-hour time; the month abbreviation follows the current culture.
                    if (val is DateTime dt)
                        return dt.ToString("dd-MMM-yyyy HH:mm");
                    return val.ToString() ?? "";
                }
                catch
                {
                    // Failures return "" without a message box, unlike the other _...Value
                    // methods, which report them through MessageBox2.
                    return "";
                }
            }

            /// <summary>
            /// Turns a template label into a JobCardMain property name by matching the trimmed,
            /// lower-cased text. "Job No", "JOBNO" and "job number" all give "jobNo", and the
            /// several spellings of technician give "TechnisionName". Anything else is returned
            /// trimmed with its original casing and left to the case-insensitive reflection in
            /// _JobCardTMainValue; null or blank input gives "".
            /// </summary>
            static string ResolveJobCardMainKey(string data)
            {
                var k = (data ?? "").Trim();
                if (k.Length == 0)
                    return "";

                return k.ToLowerInvariant() switch
                {
                    "asset" or "model" or "device" or "model/device name" => "asset",
                    "complaint" or "requested work" or "complaint / requested work" => "complaint",
                    "priority" => "priority",
                    "promised delivery" or "promisedat" or "promised at" or "delivery date" or "deliverydate" => "promisedAt",
                    "technisionname" or "technician" or "technision" or "technisian" => "TechnisionName",
                    "diagnosis" => "diagnosis",
                    "resolution" => "resolution",
                    "findings" or "new findings" or "findingstext" or "finding" => "findingsText",
                    "jobno" or "job no" or "jobcardno" or "jobcard number" or "job number" => "jobNo",
                    "status" => "status",
                    "date" => "date",
                    "savedtime" or "saved time" or "time" => "time",
                    "dateandtime" or "date and time" => "dateAndTime",
                    _ => k
                };
            }

            /// <summary>
            /// Resolves a job card field for printing. A custom field in JobCardMd.Data whose Head
            /// matches Data ignoring case is formatted by its UiType, and multi-choice types are
            /// joined with _Seperator. Any other name goes to _JobCardTMainValue for the fixed
            /// fields. Errors show a message and return "".
            /// </summary>
            public string _JobCardTValue(String Data, string _Seperator)
            {
                try
                {
                    // ToLower on both sides makes the head match case-insensitive. A null Head or
                    // a null Data throws here and ends in the catch, and when several fields share
                    // a head, the first one wins.
                    if (_JobCard.JobCardMd.Data.Where(x => x.Head.ToLower() == Data.ToLower()).Count() > 0)
                    {
                        var jfield = _JobCard.JobCardMd.Data.Where(x => x.Head.ToLower() == Data.ToLower()).FirstOrDefault();
                        // Lock pattern values are turned into text by LockPatternHelper.Describe
                        // instead of being printed raw.
                        if (jfield.UiType == "Lock Pattern")
                        {
                            return LockPatternHelper.Describe(jfield.val);
                        }
                        else if (jfield.UiType == "Text" || jfield.UiType == "Date" || jfield.UiType == "Time" || (jfield.UiType == "ComboBox" && jfield.datafrom == "Manual") || jfield.UiType == "File Upload")
                        {
                            // Text, Date, Time, manually filled ComboBox and File Upload fields
                            // print their stored val unchanged.
                            return jfield.val;
                        }
                        else if (jfield.UiType == "ComboBox" && jfield.datafrom == "Database")
                        {
                            // Database-backed combos reload their options on every call from the
                            // supplier, customer or staff_register table chosen by dbdatas. Any
                            // other dbdatas keeps the existing Listitems.
                            if (jfield.dbdatas == "Supplier")
                            {
                                // Task.Run starts LoadToList on a thread-pool thread, and
                                // GetResult blocks the caller until the query finishes. The awaits
                                // inside therefore do not need the blocked caller's context in
                                // order to resume.
                                jfield.Listitems = Task.Run(async () => 
                                    await LoadToList("SupplierId", "Supplier", "supplier")).GetAwaiter().GetResult();
                            }
                            else if (jfield.dbdatas == "Customer")
                            {
                                jfield.Listitems = Task.Run(async () =>
                              await LoadToList("id", "Name", "customer")).GetAwaiter().GetResult();
                            }
                            else if (jfield.dbdatas == "Staff")
                            {
                                jfield.Listitems = Task.Run(async () =>
                              await LoadToList("idstaff_register", "fname_staff", "staff_register")).GetAwaiter().GetResult();
                            }
                            // When an option's id equals val, val on the field itself is
                            // overwritten with that option's Name; a val of "17" matching id "17"
                            // named "Option A" becomes "Option A". Two options sharing the id make
                            // SingleOrDefault throw, which the catch reports.
                            if (jfield.Listitems.Where(x => x.id == jfield.val).Count() > 0)
                            {
                                jfield.val = jfield.Listitems.Where(x => x.id == jfield.val).SingleOrDefault().Name;
                            }
                            return jfield.val;
                        }
                        else if (jfield.UiType == "CheckBox" || jfield.UiType == "Radio" || jfield.UiType == "Nested ComboBox")
                        {
                            // Multi-choice fields: Remove with the predicate val == false is
                            // applied to the field's own Listitems, not to a copy. The names still
                            // in the list are then joined with _Seperator, so "Screen" and
                            // "Battery" with ", " give "Screen, Battery".
                            jfield.Listitems.Remove(x => x.val == false);
                            var combinedSelections = new List<string>();
                            foreach (var item in jfield.Listitems)
                            {
                                combinedSelections.Add(item.Name);
                            }
                            return string.Join(_Seperator, combinedSelections);
                        }
                        // A head that matched but has a UiType not handled above prints as "".
                        return "";
                    }
                    else
                    {
                        // No custom field has this head, so the lookup falls back to the built-in
                        // JobCardMain fields and their aliases.
                        return _JobCardTMainValue(Data);
                    }
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowE(e.Message, "", 2);
                    return "";
                }
            }

            /// <summary>
            /// True/false for a checkbox/radio/nested option in JobCard_Main.
            /// Returns null if the head field is not found or not a checkbox/radio-like field.
            /// </summary>
            public bool? _JobCardOptionChecked(string head, string option)
            {
                // Heads are compared trimmed and ignoring case. A missing job card, field list or
                // head gives null, and so does a field whose UiType is not CheckBox, Radio or
                // Nested ComboBox.
                var field = _JobCard?.JobCardMd?.Data?.FirstOrDefault(x => string.Equals(x.Head?.Trim(), head?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (field == null || (field.UiType != "CheckBox" && field.UiType != "Radio" && field.UiType != "Nested ComboBox"))
                    return null;

                // option must not be null: Trim would throw here, and this method has no catch.
                var want = option.Trim();
                // A nested combo holds one chosen value, so the option counts as checked only when
                // val equals it, trimmed and ignoring case.
                if (field.UiType == "Nested ComboBox")
                    return string.Equals(field.val?.Trim(), want, StringComparison.OrdinalIgnoreCase);

                var matchedOption = field.Listitems?.FirstOrDefault(o => string.Equals(o.Name?.Trim(), want, StringComparison.OrdinalIgnoreCase));
                // A matching option whose own val is true wins. Otherwise val is read as a
                // comma-separated list, so a val of "Red, Blue" reports option "blue" as checked
                // and "Green" as not.
                if (matchedOption?.val == true) return true;
                return (field.val ?? "").Split(',').Any(v => string.Equals(v.Trim(), want, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Same resolution as _JobCardTValue, but over _Template.CustReg.RegFieldList and
            /// without the Lock Pattern and Nested ComboBox cases. It has no fallback either: a
            /// head that matches nothing returns "".
            /// </summary>
            public string _TemplateTValue(String Data, string _Seperator)
            {
                try
                {
                    if (_Template.CustReg.RegFieldList.Where(x => x.Head.ToLower() == Data.ToLower()).Count() > 0)
                    {
                        var jfield = _Template.CustReg.RegFieldList.Where(x => x.Head.ToLower() == Data.ToLower()).FirstOrDefault();
                        if (jfield.UiType == "Text" || jfield.UiType == "Date" || jfield.UiType == "Time" || (jfield.UiType == "ComboBox" && jfield.datafrom == "Manual") || jfield.UiType == "File Upload")
                        {
                            return jfield.val;
                        }
                        else if (jfield.UiType == "ComboBox" && jfield.datafrom == "Database")
                        {
                            // Reloads the options on every call from the supplier, customer or
                            // staff_register table, blocking on the query just as _JobCardTValue
                            // does.
                            if (jfield.dbdatas == "Supplier")
                            {
                                jfield.Listitems = Task.Run(async () =>
                                    await LoadToList("SupplierId", "Supplier", "supplier")).GetAwaiter().GetResult();
                            }
                            else if (jfield.dbdatas == "Customer")
                            {
                                jfield.Listitems = Task.Run(async () =>
                              await LoadToList("id", "Name", "customer")).GetAwaiter().GetResult();
                            }
                            else if (jfield.dbdatas == "Staff")
                            {
                                jfield.Listitems = Task.Run(async () =>
                              await LoadToList("idstaff_register", "fname_staff", "staff_register")).GetAwaiter().GetResult();
                            }
                            // Overwrites val on the field with the option Name when its id
                            // matches, so the field keeps the name afterwards.
                            if (jfield.Listitems.Where(x => x.id == jfield.val).Count() > 0)
                            {
                                jfield.val = jfield.Listitems.Where(x => x.id == jfield.val).SingleOrDefault().Name;
                            }
                            return jfield.val;
                        }
                        else if (jfield.UiType == "CheckBox" || jfield.UiType == "Radio")
                        {
                            // Joins with _Seperator the names left in Listitems after the Remove
                            // call. Nested ComboBox is not in this branch and falls through to "".
                            jfield.Listitems.Remove(x => x.val == false);
                            var combinedSelections = new List<string>();
                            foreach (var item in jfield.Listitems)
                            {
                                combinedSelections.Add(item.Name);
                            }
                            return string.Join(_Seperator, combinedSelections);
                        }
                        return "";
                    }
                    else
                    {
                        return "";
                    }
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowE(e.Message, "", 2);
                    return "";
                }
            }

            /// <summary>
            /// Reads id and name pairs for a combo, skipping rows whose status is 'Disabled' and
            /// sorting by col ascending. LoadToList("id", "Name", "customer") sends SELECT
            /// `id`,`Name` FROM `customer` WHERE `status` != 'Disabled' order by `Name` asc, so
            /// every table passed in is expected to have a status column. A null result gives an
            /// empty list.
            /// </summary>
            public async Task<ObservableCollection<OptionsList>> LoadToList(string id, string col, string table)
            {
                // Wraps identifiers in backticks and doubles any backtick inside a name, which is
                // MySQL identifier quoting, so a`b becomes `a``b`; null becomes an empty
                // identifier.
                static string Quote(string name) => (name ?? "").Replace("`", "``");

                var _list = new ObservableCollection<OptionsList>();
                string _Filter = " WHERE `status` != 'Disabled' ";
                var dt = await PelbeVanDb.MySQLSelectAda("SELECT `" + Quote(id) + "`,`"
                    + Quote(col) + "` FROM  `" + Quote(table) + "` " + _Filter
                    + " order by `" + Quote(col) + "` asc ;", true);
                if (dt == null)
                    return _list;
                foreach (DataRow row in dt.Rows)
                {
                    // Cells go through ToString, so a NULL cell (DBNull) becomes "" for either id
                    // or Name.
                    _list.Add(new OptionsList { id = row[id].ToString(), Name = row[col].ToString() });
                }
                return _list;
            }

            /// <summary>
            /// Resets the holder for reuse instead of releasing it: sales and the nested models are
            /// disposed, tables and lists are cleared or replaced, and the two flags are reset.
            /// </summary>
            public void Dispose()
            {
                // Clear DataTables
                sales.Dispose();

                // Clear removes the rows but keeps the columns and the same instance, so bindings
                // to it keep working. A null table is replaced with a new empty one, which raises
                // PropertyChanged.
                if (dt1 == null)
                    dt1 = new DataTable();
                else
                    dt1.Clear();

                if (dt2 == null)
                    dt2 = new DataTable();
                else
                    dt2.Clear();

                if (dt3 == null)
                    dt3 = new DataTable();
                else
                    dt3.Clear();

                if (dt4 == null)
                    dt4 = new DataTable();
                else
                    dt4.Clear();
                if (dtList == null)
                    dtList = new List<DataTable>();
                else
                    dtList.Clear();

                // The stickerDt getter creates a table when none is set, so this call needs no
                // null check.
                stickerDt.Clear(); 
                // The lazy getters create an instance when their field is unset, so these checks
                // always pass for _Shipment, _Addr, _BarcodeList, _DispatchDetails and
                // _ShippingDtls. Dispose may therefore create a fresh object only to dispose it.
                if (_Shipment != null)
                    _Shipment.Dispose();
               
                if (_Addr != null)
                    _Addr.Dispose();
              
                if (_OrderT != null)
                    _OrderT.Dispose();
                if (_BarcodeList != null)
                    _BarcodeList.Dispose();
                if (_PayT != null)
                    _PayT.Dispose();
              
                if (_JobCard != null)
                    _JobCard.Dispose();
                if (_Template != null)
                    _Template.Dispose();
                if (moredetailsx != null)
                    moredetailsx.Dispose();
                if (_DispatchDetails != null)
                    _DispatchDetails.Dispose();
                if (_ExportDetails != null)
                    _ExportDetails.Dispose();
                if (_ShippingDtls != null)
                    _ShippingDtls.Dispose();
                runningorder = false;
                SigBase64 = "";
            }
        }
        /// <summary>
        /// One template component, serialized into the template JSON. Setters raise PropertyChanged
        /// only when the value actually changes, and datatype and rowType also drive the shared
        /// design panels. Most optional properties have a ShouldSerialize method that keeps
        /// defaults out of the JSON.
        /// </summary>
        public class PrintModel : IDisposable, INotifyPropertyChanged
        {
            // Per-thread guard: while true, ComponentItemChanged and OnRowTypeChanged
            // leave the design UI state untouched during programmatic mutations.
            [System.ThreadStatic] public static bool SuppressDesignUiSync;
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            private string _datatype = "";
            private string _data = "";
            private string _data1 = "";
            private string _data2 = "";
            private int _x;
            private int _y;
            /// <summary>
            /// w and h start at 100 and 30, which are also the values Dispose restores.
            /// </summary>
            private int _w = 100;
            private int _h = 30;

            /// <summary>
            /// Nullable so that an unset value differs from 0; Dispose returns all four to null.
            /// </summary>
            private int? _xNextPage;
            private int? _yNextPage;
            private int? _wNextPage;
            private int? _hNextPage;

            public string datatype
            {
                get => _datatype;
                set
                {
                    // Notification and the panel refresh happen only on a real change, so
                    // reassigning the same type leaves the panels as they are.
                    if (_datatype == value) return;
                    _datatype = value;
                    OnDatatypeChanged();
                }
            }

            /// <summary>
            /// Also announces x2 and y2, whose values are computed in their getters, and then
            /// refreshes the panels through ComponentItemChanged.
            /// </summary>
            private void OnDatatypeChanged()
            {
                OnPropertyChanged(nameof(x2));
                OnPropertyChanged(nameof(y2));
                OnPropertyChanged(nameof(datatype));
                ComponentItemChanged();
            }

            // Shows the design panels for the component's datatype and creates a
            // label when none is set.
            public void ComponentItemChanged()
            {
                // Outside design mode, meaning IsDesigning on the shared _PrintList is false,
                // nothing happens, so the ui flags stay untouched.
                if (!PrintDesignModel._PrintList.IsDesigning)
                {
                    return;
                }

                // Programmatic changes set SuppressDesignUiSync; leave the UI state alone then.
                if (SuppressDesignUiSync)
                {
                    return;
                }

                // All type panels are hidden first, so a blank datatype ends with them hidden, and
                // each case below only has to switch on the panels it needs.
                PrintDesignModel._PrintList.ui.HideAllGrids();

                if (string.IsNullOrWhiteSpace(datatype)) return;
                // Trimmed and lower-cased, so " Text " and "TEXT" both select the "text" case.
                var dt = datatype.Trim().ToLowerInvariant();

                string _Label = "";
                bool needLabelCreation = false;
                // An existing label is kept. A missing one becomes a type prefix followed by 10
                // characters from ZendeRixHelper.RandomString, assigned inside the matching case.
                if (string.IsNullOrEmpty(label))
                {
                    _Label = ZendeRixHelper.RandomString(10, false, true);
                    needLabelCreation = true;
                }

                // Baseline for every non-blank type: width, height and the main panel shown, the
                // dynamic-last panel hidden. The line and QR cases switch width and height off
                // again.
                PrintDesignModel._PrintList.ui.GridItemWidth = true;
                PrintDesignModel._PrintList.ui.GridItemHeight = true;
                PrintDesignModel._PrintList.ui.GridMain = true;
                PrintDesignModel._PrintList.ui.GridDynamicLast = false;

                switch (dt)
                {
                    // Plain and fixed text share the same panels and both force dt to "text"; the
                    // label prefix follows the original datatype, giving "Fixed" or "Text".
                    case "text":
                    case "fixed":
                        {
                            PrintDesignModel._PrintList.ui.GridCharacter = true;
                            PrintDesignModel._PrintList.ui.GridText = true;
                            PrintDesignModel._PrintList.ui.GridTextY1 = false;
                            // Writing dt changes a saved property and raises its PropertyChanged,
                            // so choosing text, fixed or customtext replaces any previous dt.
                            this.dt = "text";
                            PrintDesignModel._PrintList.ui.CmbTextSource = false;
                            if (needLabelCreation) label = (dt == "fixed" ? "Fixed" : "Text") + _Label;
                            break;
                        }

                    // customtext also forces dt to "text" and hides the text-source combo, just
                    // like text and fixed.
                    case "customtext":
                        {
                            PrintDesignModel._PrintList.ui.GridCharacter = true;
                            PrintDesignModel._PrintList.ui.GridText = true;
                            PrintDesignModel._PrintList.ui.GridTextY1 = false;
                            this.dt = "text";
                            PrintDesignModel._PrintList.ui.CmbTextSource = false;
                            if (needLabelCreation) label = "CustomText" + _Label;
                            break;
                        }

                    // amountwords, staffname, static and checkbox show the same text panels with
                    // the text-source combo enabled and differ only in the label prefix.
                    case "amountwords":
                        {
                            PrintDesignModel._PrintList.ui.GridCharacter = true;
                            PrintDesignModel._PrintList.ui.GridText = true;
                            PrintDesignModel._PrintList.ui.GridTextY1 = false;
                            PrintDesignModel._PrintList.ui.CmbTextSource = true;
                            if (needLabelCreation) label = "AmountWords" + _Label;
                            break;
                        }

                    case "staffname":
                        {
                            PrintDesignModel._PrintList.ui.GridCharacter = true;
                            PrintDesignModel._PrintList.ui.GridText = true;
                            PrintDesignModel._PrintList.ui.GridTextY1 = false;
                            PrintDesignModel._PrintList.ui.CmbTextSource = true;
                            if (needLabelCreation) label = "Staffname" + _Label;
                            break;
                        }

                    case "static":
                        {
                            PrintDesignModel._PrintList.ui.GridCharacter = true;
                            PrintDesignModel._PrintList.ui.GridText = true;
                            PrintDesignModel._PrintList.ui.GridTextY1 = false;
                            PrintDesignModel._PrintList.ui.CmbTextSource = true;
                            if (needLabelCreation) label = "Static" + _Label;
                            break;
                        }

                    case "checkbox":
                        {
                            PrintDesignModel._PrintList.ui.GridCharacter = true;
                            PrintDesignModel._PrintList.ui.GridText = true;
                            PrintDesignModel._PrintList.ui.GridTextY1 = false;
                            PrintDesignModel._PrintList.ui.CmbTextSource = true;
                            if (needLabelCreation) label = "Checkbox" + _Label;
                            break;
                        }

                    // dynamic is the only type that also shows the Y1 panel and the dynamic-last
                    // panel.
                    case "dynamic":
                        {
                            PrintDesignModel._PrintList.ui.GridCharacter = true;
                            PrintDesignModel._PrintList.ui.GridText = true;
                            PrintDesignModel._PrintList.ui.GridTextY1 = true;
                            PrintDesignModel._PrintList.ui.GridDynamicLast = true;
                            PrintDesignModel._PrintList.ui.CmbTextSource = true;
                            if (needLabelCreation) label = "Dynamic" + _Label;
                            break;
                        }

                    // image shows the image-source panel on top of the baseline.
                    case "image":
                        {
                            PrintDesignModel._PrintList.ui.GridImageSource = true;
                            if (needLabelCreation) label = "Image" + _Label;
                            break;
                        }

                    // staticimg combines the image-source panel with the text panels and the
                    // text-source combo.
                    case "staticimg":
                        {
                            PrintDesignModel._PrintList.ui.GridImageSource = true;
                            PrintDesignModel._PrintList.ui.GridCharacter = true;
                            PrintDesignModel._PrintList.ui.GridText = true;
                            PrintDesignModel._PrintList.ui.GridTextY1 = false;
                            PrintDesignModel._PrintList.ui.CmbTextSource = true;
                            if (needLabelCreation) label = "StaticImage" + _Label;
                            break;
                        }

                    // rectangle and circle share the shape panel; the label prefix follows the
                    // type.
                    case "rectangle":
                    case "circle":
                        {
                            PrintDesignModel._PrintList.ui.GridShape = true;
                            if (needLabelCreation)
                                label = (dt == "circle" ? "Circle" : "Rectangle") + _Label;
                            break;
                        }

                    // Lines hide the width and height panels.
                    case "line":
                        {
                            PrintDesignModel._PrintList.ui.GridLine = true;
                            PrintDesignModel._PrintList.ui.GridItemWidth = false;
                            PrintDesignModel._PrintList.ui.GridItemHeight = false;
                            if (needLabelCreation) label = "Line" + _Label;
                            break;
                        }

                    // table shows both the table and the column panels; list uses its own list
                    // panel.
                    case "table":
                        {
                            PrintDesignModel._PrintList.ui.GridTable = true; 
                            PrintDesignModel._PrintList.ui.GridColumn = true;
                            if (needLabelCreation) label = "Table" + _Label;
                            break;
                        }

                    case "list":
                        {
                            PrintDesignModel._PrintList.ui.GridList = true;
                            if (needLabelCreation) label = "List" + _Label;
                            break;
                        }

                    // barcode and barcodes share the barcode panel and the "Barcode" prefix.
                    case "barcodes":
                    case "barcode":
                        {
                            PrintDesignModel._PrintList.ui.GridBarcode = true;
                            if (needLabelCreation) label = "Barcode" + _Label;
                            break;
                        }

                    // Both QR types and upiqrcode below hide the width and height panels.
                    case "qrcode":
                    case "qrcodedb":
                        {
                            PrintDesignModel._PrintList.ui.GridQRCode = true;
                            if (needLabelCreation) label = "QRCode" + _Label;
                            PrintDesignModel._PrintList.ui.GridItemWidth = false;
                            PrintDesignModel._PrintList.ui.GridItemHeight = false;
                            break;
                        }

                    case "upiqrcode":
                        {
                            PrintDesignModel._PrintList.ui.GridQRUPICode = true;
                            if (needLabelCreation) label = "UPIQRCode" + _Label;
                            PrintDesignModel._PrintList.ui.GridItemWidth = false;
                            PrintDesignModel._PrintList.ui.GridItemHeight = false;
                            break;
                        }
                    // An unrecognized type keeps only the baseline panels and does not get an
                    // automatic label.
                    default:
                        break;
                }

                // Runs for every non-blank datatype after its case.
                PrintDesignModel._PrintList.ui.TxtCompoLabel = false;
            }
            [DefaultValue("")]
            public string data
            {
                get => _data;
                set
                {
                    if (_data == value) return;
                    _data = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue("")]
            public string data1
            {
                get => _data1;
                set
                {
                    if (_data1 == value) return;
                    _data1 = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue("")]
            public string data2
            {
                get => _data2;
                set
                {
                    if (_data2 == value) return;
                    _data2 = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Like the other setters in this class, it returns early on an equal value, so
            /// PropertyChanged fires only for real changes.
            /// </summary>
            [DefaultValue(0)]
            public int x
            {
                get => _x;
                set
                {
                    if (_x == value) return;
                    _x = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(0)]
            public int y
            {
                get => _y;
                set
                {
                    if (_y == value) return;
                    _y = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(0)]
            public int w
            {
                get => _w;
                set
                {
                    if (_w == value) return;
                    _w = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(0)]
            public int h
            {
                get => _h;
                set
                {
                    if (_h == value) return;
                    _h = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// yNextPage, wNextPage and hNextPage below behave the same way; null compares unequal
            /// to any number, so setting a value from null notifies.
            /// </summary>
            [DefaultValue(null)]
            public int? xNextPage
            {
                get => _xNextPage;
                set
                {
                    if (_xNextPage == value) return;
                    _xNextPage = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(null)]
            public int? yNextPage
            {
                get => _yNextPage;
                set
                {
                    if (_yNextPage == value) return;
                    _yNextPage = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(null)]
            public int? wNextPage
            {
                get => _wNextPage;
                set
                {
                    if (_wNextPage == value) return;
                    _wNextPage = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(null)]
            public int? hNextPage
            {
                get => _hNextPage;
                set
                {
                    if (_hNextPage == value) return;
                    _hNextPage = value;
                    OnPropertyChanged();
                }
            }


            /// <summary>
            /// True only when both dt and data are non-empty, while HasDtOrData needs just one of
            /// them; neither is written to JSON.
            /// </summary>
            [JsonIgnore]
            public bool HasDtAndData
            {
                get { return !String.IsNullOrEmpty(this.dt) && !String.IsNullOrEmpty(this.data); }
            }

            [JsonIgnore]
            public bool HasDtOrData
            {
                get { return !String.IsNullOrEmpty(this.dt) || !String.IsNullOrEmpty(this.data); }
            }

            private bool _lastPage = false;

            [DefaultValue(false)]
            public bool lastPage
            {
                get => _lastPage;
                set
                {
                    if (_lastPage == value) return;
                    _lastPage = value;
                    OnPropertyChanged();
                }
            }
            private bool _firstPage = false;

            [DefaultValue(false)]
            public bool firstPage
            {
                get => _firstPage;
                set { 
                    if (_firstPage == value) return;
                    _firstPage = value;
                    OnPropertyChanged();
                }
            }

            private int _x2;

            /// <summary>
            /// Computed end point on x: x + w for a horizontal item and x otherwise. With x 10 and
            /// w 50, x2 is 60 when horizontal and 10 when vertical.
            /// </summary>
            [DefaultValue(0)]
            public int x2
            {
                get
                {
                    return orientation == "horizontal" ? x + w : x;
                }
                set
                {
                    _x2 = orientation == "horizontal" ? x + w : x;
                }
            }

            private int _y2;

            /// <summary>
            /// Computed like x2, but along y: y for a horizontal item and y + w otherwise, so w is
            /// the length of a vertical item. With x 10, y 20 and w 50, a vertical item ends at
            /// (10, 70).
            /// </summary>
            [DefaultValue(0)]
            public int y2
            {
                get
                {
                    return orientation == "horizontal" ? y : y + w;
                }
                set
                {
                    _y2 = orientation == "horizontal" ? y : y + w;
                }
            }

            private int _y1;

            [DefaultValue(0)]
            public int y1
            {
                get => _y1;
                set
                {
                    if (_y1 == value) return;
                    _y1 = value;
                    OnPropertyChanged();
                }
            }

            private string _orientation = "horizontal";

            /// <summary>
            /// Any value other than exactly "horizontal" makes the x2 and y2 getters take the
            /// vertical branch.
            /// </summary>
            [DefaultValue("")]
            public string orientation
            {
                get => _orientation;
                set
                {
                    if (_orientation == value) return;
                    _orientation = value;
                    OnPropertyChanged();
                }
            }
            private int _size = 100;

            [DefaultValue(0)]
            public int size
            {
                get => _size;
                set
                {
                    if (_size == value) return;
                    _size = value;
                    OnPropertyChanged();
                }
            }

            private string _a = "left";
            //Align = "Left"/"Center"/"Right", Alignment = "Top"/"VCenter"/"Bottom"
            [DefaultValue("left")]
            public string a
            {
                get => _a;
                set
                {
                    if (_a == value) return;
                    _a = value;
                    OnPropertyChanged();
                }
            }
            private string _font = "Lato";

            [DefaultValue("Lato")]
            public string font
            {
                get => _font;
                set
                {
                    if (_font == value) return;
                    _font = value;
                    OnPropertyChanged();
                }
            }
            private int _fontsize = 12;

            [DefaultValue(12)]
            public int fontsize
            {
                get => _fontsize;
                set
                {
                    if (_fontsize == value) return;
                    _fontsize = value;
                    OnPropertyChanged();
                }
            }
            private string _fontstyle = "normal";

            [DefaultValue("normal")]
            public string fontstyle
            {
                // Normal/Bold/Italic/Underline/Strikethrough
                get => _fontstyle;
                set
                {
                    if (_fontstyle == value) return;
                    _fontstyle = value;
                    OnPropertyChanged();
                }
            }
            private string _color = "Black";

            [DefaultValue("Black")]
            public string color
            {
                get => _color;
                set
                {
                    if (_color == value) return;
                    _color = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Set to "text" by ComponentItemChanged for text, fixed and customtext; HasDtAndData
            /// and HasDtOrData test it.
            /// </summary>
            private string _dt = "";

            [DefaultValue("")]
            public string dt
            {
                get => _dt;
                set
                {
                    if (_dt == value) return;
                    _dt = value;
                    OnPropertyChanged();
                }
            }

            private string _double1 = "n";
            // Manual Properties

            [DefaultValue("n")]
            public string double1
            {
                // Underline / StrikeThrough / Negative
                get => _double1;
                set
                {
                    if (_double1 == value) return;
                    _double1 = value;
                    OnPropertyChanged();
                }
            }

            private string _douv = "";

            [DefaultValue("")]
            public string douv
            {
                get => _douv;
                set
                {
                    if (_douv == value) return;
                    _douv = value;
                    OnPropertyChanged();
                }
            }
            private string _dou = "";

            [DefaultValue("")]
            public string dou
            {
                // For hide if  field of datatable is zero
                get => _dou;
                set
                {
                    if (_dou == value) return;
                    _dou = value;
                    OnPropertyChanged();
                }
            }
            private string _positive = "";

            [DefaultValue("")]
            public string positive
            {
                get => _positive;
                set
                {
                    if (_positive == value) return;
                    _positive = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// With its ShouldSerialize method below, false is omitted from the JSON and read back
            /// as the field's initial false.
            /// </summary>
            private bool _hideIfZero = false;

            //Item wil be hide if the value of the Dt column not null or not 0
            [DefaultValue(false)]
            public bool hideIfZero
            {
                get => _hideIfZero;
                set
                {
                    if (_hideIfZero == value) return;
                    _hideIfZero = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Newtonsoft.Json calls ShouldSerialize&lt;PropertyName&gt; to decide whether to write
            /// that property. hideIfZero is written only when true, and the string properties below
            /// only when non-empty.
            /// </summary>
            public bool ShouldSerializehideIfZero()
            {
                return hideIfZero;
            }
            private string _hideZeroField = "";

            /// <summary>
            /// Put a single column(mostly with help of column of dyanmic table )  Eg: Dt=TableSales   & hideZeroField = Balance means when balance  column is Zero the dynamic Compoennt will be hide
            /// </summary>
            [DefaultValue("")]
            public string hideZeroField
            {
                get => _hideZeroField;
                set
                {
                    if (_hideZeroField == value) return;
                    _hideZeroField = value;
                    OnPropertyChanged();
                }
            }
            public bool ShouldSerializehideZeroField()
            {
                return !string.IsNullOrEmpty(hideZeroField);
            }

            private string _checkValue = "";

            [DefaultValue("")]
            public string checkValue
            {
                get => _checkValue;
                set
                {
                    if (_checkValue == value) return;
                    _checkValue = value;
                    OnPropertyChanged();
                }
            }
            public bool ShouldSerializecheckValue()
            {
                return !string.IsNullOrEmpty(checkValue);
            }

            private string _checkStyle = "";

            [DefaultValue("")]
            public string checkStyle
            {
                get => _checkStyle;
                set
                {
                    if (_checkStyle == value) return;
                    _checkStyle = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsMarkFixedText));
                    OnPropertyChanged(nameof(IsMarkDbText));
                }
            }
            public bool ShouldSerializecheckStyle()
            {
                return !string.IsNullOrEmpty(checkStyle);
            }

            /// <summary>
            /// True when the mark output is a fixed character (Text stores the character itself).
            /// </summary>
            [JsonIgnore]
            public bool IsMarkFixedText => checkStyle == "text";

            /// <summary>
            /// True when the mark output is data-driven.
            /// </summary>
            [JsonIgnore]
            public bool IsMarkDbText => checkStyle == "dbtext";

            private string _markText = "";

            [DefaultValue("")]
            public string markText
            {
                get => _markText;
                set
                {
                    if (_markText == value) return;
                    _markText = value;
                    OnPropertyChanged();
                }
            }

            public bool ShouldSerializemarkText()
            {
                return !string.IsNullOrEmpty(markText);
            }

            private string _markDt = "";

            [DefaultValue("")]
            public string markDt
            {
                get => _markDt;
                set
                {
                    if (_markDt == value) return;
                    _markDt = value;
                    OnPropertyChanged();
                }
            }
            public bool ShouldSerializemarkDt()
            {
                return !string.IsNullOrEmpty(markDt);
            }

            private string _markData = "";

            [DefaultValue("")]
            public string markData
            {
                get => _markData;
                set
                {
                    if (_markData == value) return;
                    _markData = value;
                    OnPropertyChanged();
                }
            }
            public bool ShouldSerializemarkData()
            {
                return !string.IsNullOrEmpty(markData);
            }

            private string _dateformat = "";
            /// <summary>
            /// Date DAtatype to convert the string to date , Specify this format to show in print - if left blank then it show as it is
            /// </summary>
            [DefaultValue("")]
            public string dateformat
            {
                get => _dateformat;
                set
                {
                    if (_dateformat == value) return;
                    _dateformat = value;
                    OnPropertyChanged();
                }
            }
            public bool ShouldSerializedateformat()
            {
                return !string.IsNullOrEmpty(dateformat);
            }

            private int _lineHeight = 0;
            [DefaultValue(0)]
            public int lineHeight
            {
                get => _lineHeight;
                set
                {
                    if (_lineHeight == value) return;
                    _lineHeight = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Written only when positive, so 0 and negative values are left out and load back as
            /// 0.
            /// </summary>
            public bool ShouldSerializelineHeight()
            {
                return lineHeight > 0;
            }

            private bool _previewOnly = false;
            [DefaultValue(false)]
            public bool previewOnly
            {
                get => _previewOnly;
                set
                {
                    if (_previewOnly == value) return;
                    _previewOnly = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// previewOnly and previewPdf are each written only when true.
            /// </summary>
            public bool ShouldSerializepreviewOnly()
            {
                return previewOnly;
            }

            private bool _previewPdf = false;
            [DefaultValue(false)]
            public bool previewPdf
            {
                get => _previewPdf;
                set
                {
                    if (_previewPdf == value) return;
                    _previewPdf = value;
                    OnPropertyChanged();
                }
            }
            public bool ShouldSerializepreviewPdf()
            {
                return previewPdf;
            }

            private string _addDb = "";
            [DefaultValue("")]
            public string addDb
            {
                get => _addDb;
                set
                {
                    if (_addDb == value) return;
                    _addDb = value;
                    OnPropertyChanged();
                }
            }

            private string _last = "";
            [DefaultValue("")]
            public string last
            {
                get => _last;
                set
                {
                    if (_last == value) return;
                    _last = value;
                    OnPropertyChanged();
                }
            }

            private bool _showData = true;
            //every data show as default , but header have no value inedes
            [DefaultValue(true)]
            public bool showData
            {
                get => _showData;
                set
                {
                    if (_showData == value) return;
                    _showData = value;
                    OnPropertyChanged();
                }
            }
            private int _border = 0;
            [DefaultValue(0)]
            public int border
            {
                get => _border;
                set
                {
                    if (_border == value) return;
                    _border = value;
                    OnPropertyChanged();
                }
            }

            private int _rotate = 0;
            [DefaultValue(0)]
            public int rotate
            {
                get => _rotate;
                set
                {
                    if (_rotate == value) return;
                    _rotate = value;
                    OnPropertyChanged();
                }
            }

            private int _pensize = 1;

            [DefaultValue(1)]
            public int pensize
            {
                get => _pensize;
                set
                {
                    if (_pensize == value) return;
                    _pensize = value;
                    OnPropertyChanged();
                }
            }

            private string _fillColor = "";
            [DefaultValue("")]
            public string fillColor
            {
                get => _fillColor ;
                set {
                    if(_fillColor == value) return;
                    _fillColor = value;
                    OnPropertyChanged();
                }
            }

            private string _dashstyle = "";
            [DefaultValue("")]
            public string dashstyle
            {
                get => _dashstyle;
                set {
                    if (_dashstyle == value) return;
                    _dashstyle = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Plain auto-property without change notification; Dispose restores ", ".
            /// </summary>
            [DefaultValue(", ")]
            public string seperator { get; set; } = ", ";

            private string _label = "";

            [DefaultValue("")]
            public string label
            {
                get => _label;
                set
                {
                    if (_label == value) return;
                    _label = value;
                    OnPropertyChanged();
                }
            }

            private string _rowType = "none";

            /// <summary>
            /// Routed through OnRowTypeChanged, which notifies and, in design mode, updates the
            /// row-count panel.
            /// </summary>
            [DefaultValue("none")]
            public string rowType
            {
                get => _rowType;
                set
                {
                    if (_rowType == value) return;
                    _rowType = value;
                    OnRowTypeChanged();
                }
            }

            /// <summary>
            /// The notification is raised before the design-mode checks, so bindings update even
            /// outside design mode. The panel changes below happen only while designing and not
            /// suppressed.
            /// </summary>
            private void OnRowTypeChanged()
            {
                OnPropertyChanged(nameof(rowType));
                if (!PrintDesignModel._PrintList.IsDesigning)
                {
                    return;
                }
                if (SuppressDesignUiSync)
                {
                    return;
                }

                // "none" hides the row-count panel and resets rowCount to 0, "fixed" shows it, and
                // "infinit" hides it. Any other value, such as "virtual", leaves the panel as it
                // was.
                if (rowType == "none")
                {
                    PrintDesignModel._PrintList.ui.GridTableNoRows = false;
                    rowCount = 0;
                }
                else if (rowType == "fixed")
                {
                    PrintDesignModel._PrintList.ui.GridTableNoRows = true;
                } //if infinit then all visble
                else if (rowType == "infinit")
                {
                    PrintDesignModel._PrintList.ui.GridTableNoRows = false;
                }
            }

            private int _rowCount = 0;

            [DefaultValue(0)]
            public int rowCount
            {
                get => _rowCount;
                set
                {
                    if (_rowCount == value) return;
                    _rowCount = value;
                    OnPropertyChanged();
                }
            }
            private string _filter = "no";

            [DefaultValue("no")]
            public string filter
            {
                get => _filter;
                set
                {
                    if (_filter == value) return;
                    _filter = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(false)]
            public bool sortByPorc { get; set; } = false;

            private ListPrintModel _Footer;

            /// <summary>
            /// Created on first read, so ShouldSerializeFooter, ShallowCopy and Dispose can use it
            /// directly; assigning null only makes the next read create an empty list.
            /// </summary>
            public ListPrintModel Footer
            {
                get => _Footer ??= new ListPrintModel();
                set => _Footer = value;
            }

            /// <summary>
            /// Serializes the footer with ZendeRixHelper.JsonSettings and writes it only when the
            /// result is not "{}", which is what an empty ListPrintModel gives once
            /// ShouldSerializeData drops its Data. Each serialization of this component therefore
            /// serializes its footer tree an extra time.
            /// </summary>
            public bool ShouldSerializeFooter()
            {
                return JsonConvert.SerializeObject(this.Footer, ZendeRixHelper.JsonSettings) != "{}";
            }

            public ListPrintModel ComponentList { get; set; } = new ListPrintModel();

            /// <summary>
            /// Same "{}" test for the child components; the nested components are serialized once
            /// for the test and again when they are written.
            /// </summary>
            public bool ShouldSerializeComponentList()
            {
                return JsonConvert.SerializeObject(this.ComponentList, ZendeRixHelper.JsonSettings) != "{}";
            }
            public ObservableCollection<TableColumns> tableColumns { get; set; } = new ObservableCollection<TableColumns>();

            /// <summary>
            /// Written only when the table has at least one column.
            /// </summary>
            public bool ShouldSerializetableColumns()
            {
                return tableColumns.Count > 0;
            }

            /// <summary>
            /// Kept out of the JSON, so every new instance, including each one loaded from JSON and
            /// each ShallowCopy, gets a fresh 32-character hex id; the "N" format has no hyphens.
            /// </summary>
            [JsonIgnore]
            public string uniqueId { get; set; } = Guid.NewGuid().ToString("N"); // fast and short

            private bool _isEditing;

            /// <summary>
            /// Marks the component selected in the designer;
            /// PrintModelList.OnSelectedPrintModelChanged clears it on the items of its Data and
            /// sets it on the new selection. It is not written to JSON.
            /// </summary>
            [JsonIgnore]
            public bool IsEditing
            {
                get => _isEditing;
                set
                {
                    if (_isEditing == value) return;
                    _isEditing = value;
                    OnPropertyChanged();
                }
            }
            
            public string lang { get; set; } = "en";
            /// <summary>
            /// Resets the component to default values so the instance can be reused, and empties
            /// its ComponentList, Footer and tableColumns. Each assignment raises PropertyChanged
            /// when the value actually changes.
            /// </summary>
            public void Dispose()
            {
                // This goes through the datatype setter, so a non-empty datatype calls
                // ComponentItemChanged here. In design mode without SuppressDesignUiSync, that
                // hides the panels covered by HideAllGrids.
                datatype = "";
                data = "";
                data1 = "";
                data2 = "";
                x = 0;
                y = 0;
                h = 30;
                w = 100;
                xNextPage = null;
                yNextPage = null;
                hNextPage = null;
                wNextPage = null;
                orientation = "horizontal";
                x2 = 0;
                y2 = 0;
                y1 = 0;
                size = 100;
                a = "left"; // a	//Align	//Align = "Left"/"Center"/"Right" Alignment =  "Top"/"VCenter"/"Bottom"
                font = "Arial";
                fontsize = 12;
                fontstyle = "Normal"; //Normal/Bold/Italic/Underline/Strikethrough
                color = "Black";
                dt = "";
                double1 = ""; // Manual Properties  //Underline / StrikeThrough / Negative
                douv = "";
                dou = "";
                hideIfZero = false;
                hideZeroField = "";
                checkValue = "";
                checkStyle = "";
                markText = "";
                markDt = "";
                markData = "";
                dateformat = "";
                lineHeight = 0;
                previewOnly = false;
                previewPdf = false;
                addDb = "";
                last = "";
                border = 0;
                pensize = 1;
                dashstyle = "";
                label = "";
                // Setting rowType to "none" goes through OnRowTypeChanged, which in design mode
                // also hides the row-count panel; the trailing comment lists the values used for
                // rowType.
                rowType = "none"; // none",virtual","fixed", "infinit",
                rowCount = 0;
                rotate = 0;
                showData = true;
                lastPage = false;
                firstPage = false;
                filter = "no"; // drop",add",everything, extract
                sortByPorc = false;
                IsEditing = false;
                // The child lists are emptied without disposing each child, and the footer is
                // handled the same way below.
                ComponentList.Dispose();
                tableColumns.Clear();
                seperator = ", ";
                lang = "en";
                Footer.Dispose();
            }

            // Creates a shallow copy of this PrintModel instance with a new uniqueId, copies of the
            // nested ComponentList and Footer, and a new tableColumns collection holding the same columns.
            public PrintModel ShallowCopy()
            {
                // MemberwiseClone copies every field, including the references to ComponentList,
                // Footer and tableColumns. The lines below replace those, so adding or removing
                // children on the copy does not touch the original's collections.
                var copy = (PrintModel)this.MemberwiseClone();

                // MemberwiseClone copies PropertyChanged subscribers too — clear them so a
                // duplicated component doesn't notify the original's listeners.
                copy.PropertyChanged = null;

                copy.uniqueId = Guid.NewGuid().ToString("N");
                // ListPrintModel.ShallowCopy calls this method for each child, so nested
                // components are copied recursively and each copy gets its own uniqueId.
                copy.ComponentList = ComponentList.ShallowCopy();
                copy.Footer = Footer?.ShallowCopy();
                // Create new table columns and copy items - use same references (no ToList())
                copy.tableColumns = new ObservableCollection<TableColumns>();
                // The column objects themselves stay shared, so editing a column's Header or Width
                // through the copy also changes the original's column.
                foreach (var col in this.tableColumns)
                {
                    copy.tableColumns.Add(col);
                }
                return copy;
            }
        }
        public partial class PrintDesignUI : ObservableObject, IDisposable
        {
            /// <summary>
            /// Unlike most setters in this file, there is no equality check, so every assignment
            /// raises PropertyChanged.
            /// </summary>
            bool _marginBottom;
            public bool marginBottom
            {
                get => _marginBottom;
                set
                {
                    _marginBottom = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// [ObservableProperty] makes the CommunityToolkit.Mvvm source generator emit a public
            /// property, GridMain for _gridMain, that notifies when its value changes. The flags
            /// below work the same way and are set by PrintModel.ComponentItemChanged and
            /// OnRowTypeChanged.
            /// </summary>
            [ObservableProperty]
            private bool _gridMain;

            [ObservableProperty]
            private bool _gridCharacter;

            [ObservableProperty]
            private bool _gridText;

            [ObservableProperty]
            private bool _gridTextY1;

            [ObservableProperty]
            private bool _gridImageSource;

            [ObservableProperty]
            private bool _gridLine;

            [ObservableProperty]
            private bool _gridShape;

            [ObservableProperty]
            private bool _gridTable;

            [ObservableProperty]
            private bool _gridColumn;

            [ObservableProperty]
            private bool _gridBarcode;

            [ObservableProperty]
            private bool _gridQRCode;

            [ObservableProperty]
            private bool _gridQRUPICode;

            /// <summary>
            /// GridItemWidth, GridItemHeight, CmbTextSource and TxtCompoLabel start true, and the
            /// other flags start false.
            /// </summary>
            [ObservableProperty]
            private bool _gridItemWidth = true;

            [ObservableProperty]
            private bool _gridItemHeight = true;

            [ObservableProperty]
            private bool _cmbTextSource = true;

            [ObservableProperty]
            private bool _txtCompoLabel = true;

            [ObservableProperty]
            public bool _gridTableNoRows;

            [ObservableProperty]
            private bool _gridDynamicLast;

            [ObservableProperty]
            private bool _gridList;

            // Resets every print-design visibility flag to its idle state.
            public void HideAllGrids()
            {
                // Covers the type-specific panels plus GridMain. GridItemWidth, GridItemHeight,
                // CmbTextSource, TxtCompoLabel and GridTableNoRows are not touched:
                // ComponentItemChanged sets the first four right after this call for a non-blank
                // datatype, and OnRowTypeChanged sets GridTableNoRows.
                GridMain = false;
                GridList = false;
                GridCharacter = false;
                GridImageSource = false;
                GridLine = false;
                GridShape = false;
                GridText = false;
                GridTextY1 = false;
                GridDynamicLast = false;
                GridTable = false;
                GridColumn = false;
                GridBarcode = false;
                GridQRCode = false;
                GridQRUPICode = false;
            }

            public void Dispose()
            {
            }
        }

        public partial class PrintModelList : ObservableObject, IDisposable
        {
            /// <summary>
            /// The generator emits SelectedPrintModel and calls the partial
            /// OnSelectedPrintModelChanged after each change. It starts as a new empty PrintModel
            /// rather than null.
            /// </summary>
            [ObservableProperty, JsonIgnore]
            private PrintModel _selectedPrintModel = new PrintModel();

            [ObservableProperty]
            private int _zoomScale = 100;

            /// <summary>
            /// Dispose resets this to PrintMode.ShrinkToMargin.
            /// </summary>
            [ObservableProperty]
            private ZendeRix.Constants.PrintMode _printMode;

            [DefaultValue(20)]
            public int tt { get; set; } = 20;   // used name with small letter without a purpose, maybe

            int _Clarity = 3;

            [DefaultValue(3)]
            public int Clarity
            {
                get => _Clarity;
                set { if (_Clarity == value) return; _Clarity = value; OnPropertyChanged(); }
            }

            string _Template = "";

            [DefaultValue("")]
            public string Template
            {
                get => _Template;
                set { if (_Template == value) return; _Template = value; OnPropertyChanged(); }
            }

            string _pageOrientation = "Auto";

            [DefaultValue("Auto")]
            public string PageOrientation
            {
                get => _pageOrientation;
                set { if (_pageOrientation == value) return; _pageOrientation = value; OnPropertyChanged(); }
            }

            bool _GrayScale = false;

            [DefaultValue(false)]
            public bool GrayScale
            {
                get => _GrayScale;
                set { if (_GrayScale == value) return; _GrayScale = value; OnPropertyChanged(); }
            }

            string _PageType = "";

            [DefaultValue("")]
            public string PageType
            {
                get => _PageType;
                set { if (_PageType == value) return; _PageType = value; OnPropertyChanged(); }
            }

            string _PageSize = "";

            [DefaultValue("")]
            public string PageSize
            {
                get => _PageSize;
                set
                {
                    if (_PageSize == value)
                        return;

                    _PageSize = value;
                    OnPageSizeChanged();
                }
            }

            private void OnPageSizeChanged()
            {
                OnPropertyChanged(nameof(PageSize));
            }

            int _Rows = 1;

            [DefaultValue(1)]
            public int Rows
            {
                // Row per page
                get => _Rows;
                set { if (_Rows == value) return; _Rows = value; OnPropertyChanged(); }
            }

            int _fontsize = 12;

            [DefaultValue(1)]
            public int fontsize
            {
                get => _fontsize;
                set { if (_fontsize == value) return; _fontsize = value; OnPropertyChanged(); }
            }

            int _PageWidth;

            [DefaultValue(0)]
            public int PageWidth
            {
                // Setting pixels directly only announces PageWidthMM; the millimetre value is not
                // recalculated, so the two can disagree until PageWidthMM is set again. PageHeight
                // behaves the same way.
                get => _PageWidth;
                set { if (_PageWidth == value) return; _PageWidth = value; OnPropertyChanged(); OnPropertyChanged(nameof(PageWidthMM)); }
            }

            int _PageHeight;

            [DefaultValue(0)]
            public int PageHeight
            {
                get => _PageHeight;
                set { if (_PageHeight == value) return; _PageHeight = value; OnPropertyChanged(); OnPropertyChanged(nameof(PageHeightMM)); }
            }

            int _PageWidthMM;

            /// <summary>
            /// Stores the millimetres and derives PageWidth at 96 dpi, so 210 gives mm2pix(210) =
            /// 794. The PageWidth setter already notifies PageWidth and PageWidthMM; this setter
            /// announces them again along with CanAddNewComponent.
            /// </summary>
            [DefaultValue(0)]
            public int PageWidthMM
            {
                get => _PageWidthMM;
                set
                {
                    if (_PageWidthMM == value) return;
                    _PageWidthMM = value;
                    PageWidth = mm2pix(_PageWidthMM);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PageWidth));
                    OnPropertyChanged(nameof(CanAddNewComponent));
                }
            }
            int _PageHeightMM;

            /// <summary>
            /// Same derivation for the height: 297 mm gives 297 / 25.4 × 96 = 1122.52, which is
            /// rounded to 1123 pixels.
            /// </summary>
            [DefaultValue(0)]
            public int PageHeightMM
            {
                get => _PageHeightMM;
                set
                {
                    if (_PageHeightMM == value) return;
                    _PageHeightMM = value;
                    PageHeight = mm2pix(_PageHeightMM);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PageHeight));
                    OnPropertyChanged(nameof(CanAddNewComponent));
                }
            }

            int _LabelWidth;

            [DefaultValue(0)]
            public int LabelWidth
            {
                get => _LabelWidth;
                set { if (_LabelWidth == value) return; _LabelWidth = value; OnPropertyChanged(); OnPropertyChanged(nameof(LabelWidthMM)); }
            }

            int _LabelHeight;

            [DefaultValue(0)]
            public int LabelHeight
            {
                get => _LabelHeight;
                set { if (_LabelHeight == value) return; _LabelHeight = value; OnPropertyChanged(); OnPropertyChanged(nameof(LabelHeightMM)); }
            }

            float _LabelWidthMM;

            /// <summary>
            /// A float, so fractional sizes survive: 50.8 mm gives 50.8 / 25.4 × 96 = 192 pixels in
            /// LabelWidth. As with the page size, setting LabelWidth directly leaves LabelWidthMM
            /// unchanged.
            /// </summary>
            [DefaultValue(0)]
            public float LabelWidthMM
            {
                get => _LabelWidthMM;
                set
                {
                    if (_LabelWidthMM == value) return;
                    _LabelWidthMM = value;
                    LabelWidth = mm2pix(_LabelWidthMM);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(LabelWidth));
                }
            }
            float _LabelHeightMM;

            [DefaultValue(0)]
            public float LabelHeightMM
            {
                get => _LabelHeightMM;
                set
                {
                    if (_LabelHeightMM == value) return;
                    _LabelHeightMM = value;
                    LabelHeight = mm2pix(_LabelHeightMM);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(LabelHeight));
                }
            }


            int _marginLeft;

            [DefaultValue(0)]
            public int marginLeft
            {
                get => _marginLeft;
                set { if (_marginLeft == value) return; _marginLeft = value; OnPropertyChanged(); }
            }

            int _marginRight;

            [DefaultValue(0)]
            public int marginRight
            {
                get => _marginRight;
                set { if (_marginRight == value) return; _marginRight = value; OnPropertyChanged(); }
            }
            int _marginTop;

            [DefaultValue(0)]
            public int marginTop
            {
                get => _marginTop;
                set { if (_marginTop == value) return; _marginTop = value; OnPropertyChanged(); }
            }
            int _marginBottom;

            [DefaultValue(0)]
            public int marginBottom
            {
                get => _marginBottom;
                set { if (_marginBottom == value) return; _marginBottom = value; OnPropertyChanged(); }
            }

            ObservableCollection<PrintModel> _Data = new ObservableCollection<PrintModel>();

            public ObservableCollection<PrintModel> Data
            {
                get => _Data;
                set 
                {  
                    if (_Data == value) return;  _Data = value;  
                    OnPropertyChanged(); 
                }
            }

            /// <summary>
            /// Skipped when empty; unlike ListPrintModel there is no null guard, so Data must be
            /// non-null whenever the list is serialized.
            /// </summary>
            public bool ShouldSerializeData() { return Data.Count > 0; }

            PrintDesignUI _ui = new PrintDesignUI();
            /// <summary>
            /// JsonIgnore keeps the panel flags out of the saved template, and the setter notifies
            /// on every assignment.
            /// </summary>
            [JsonIgnore]
            public PrintDesignUI ui
            {
                get => _ui;
                set
                {
                    _ui = value;
                    OnPropertyChanged();
                }
            }

            bool _AdditionalLastPage;
            public bool AdditionalLastPage
            {
                get => _AdditionalLastPage;
                set
                {
                    if (_AdditionalLastPage == value) return;
                    _AdditionalLastPage = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// True once either a page width or a page height is set; the PageWidthMM and
            /// PageHeightMM setters announce it.
            /// </summary>
            [JsonIgnore]
            bool CanAddNewComponent { get => PageWidth > 0 || PageHeight > 0; }
            /// <summary>
            /// Gate for every design-panel update in PrintModel. It is a plain property with no
            /// notification and is reset to false by Dispose.
            /// </summary>
            [JsonIgnore]
            public bool IsDesigning { get; set; }

            /// <summary>
            /// Clears IsEditing on the items of Data, flags the new selection and refreshes the
            /// panels for its datatype. Selecting null leaves the flags and panels unchanged, and a
            /// value that is not in Data is still flagged.
            /// </summary>
            partial void OnSelectedPrintModelChanged(PrintModel value)
            {
                if (value == null)
                    return;

                foreach (var item in Data)
                {
                    if (item.IsEditing)
                        item.IsEditing = false;
                }
                value.IsEditing = true;
                // Called even when the new selection has the same datatype as the previous one, so
                // switching between two components of one type still refreshes the panels; it does
                // nothing unless IsDesigning is set.
                value.ComponentItemChanged();
            }

            /// <summary>
            /// Resets the template to an empty state for reuse; clearing Data does not dispose the
            /// components. PageWidthMM = 0 already zeroes PageWidth through mm2pix(0), so the pixel
            /// assignments that follow matter only when the millimetre value was already 0 but the
            /// pixels were not.
            /// </summary>
            public void Dispose()
            {
                this.Data.Clear();
                PrintMode = PrintMode.ShrinkToMargin;
                ZoomScale = 100;
                // Reset other observable properties to their defaults to mirror the private fields.
                Template = "";
                PageType = "";
                PageOrientation = "Auto";
                PageSize = "";
                PageWidthMM = 0;
                PageHeightMM = 0;
                PageWidth = 0;
                PageHeight = 0;
                LabelWidthMM = 0f;
                LabelHeightMM = 0f;
                LabelWidth = 0;
                LabelHeight = 0;
                marginLeft = 0;
                marginRight = 0;
                marginTop = 0;
                marginBottom = 0;
                AdditionalLastPage = false;
                GrayScale = false;
                IsDesigning = false;
            }
        }
        /// <summary>
        /// One column of a table component: header and value texts, fonts, padding, borders, two
        /// optional extra data lines, and CellItems holding images or barcodes inside the cell. The
        /// column listens to CellItems and to every item in it, so an edit deep inside a cell
        /// raises CellItems and CellItemsSummary notifications for bindings on the column.
        /// </summary>
        public class TableColumns : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            string _Header = "";
            [DefaultValue("")]
            public string Header
            {
                get => _Header;
                set
                {
                    if (_Header == value) return;
                    _Header = value;
                    OnPropertyChanged();
                }
            }

            string _Value = "";
            [DefaultValue("")]
            public string Value
            {
                get => _Value;
                set
                {
                    if (_Value == value) return;
                    _Value = value;
                    OnPropertyChanged();
                }
            }

            string _DoubleStyle = "";
            [DefaultValue("")]
            public string DoubleStyle
            {
                get => _DoubleStyle;
                set
                {
                    if (_DoubleStyle == value) return;
                    _DoubleStyle = value;
                    OnPropertyChanged();
                }
            }

            int _ValueFontSize = 0;
            [DefaultValue(0)]
            public int ValueFontSize
            {
                get => _ValueFontSize;
                set
                {
                    if (_ValueFontSize == value) return;
                    _ValueFontSize = value;
                    OnPropertyChanged();
                }
            }

            string _ValueFontStyle = "";
            [DefaultValue("")]
            public string ValueFontStyle
            {
                get => _ValueFontStyle;
                set
                {
                    // Normalized to lower case before the comparison, with null stored as "".
                    // "Bold" and "BOLD" are therefore the same value, and assigning "Bold" over
                    // "bold" raises nothing.
                    value = (value??"").ToLowerInvariant();
                    if (_ValueFontStyle == value) return;
                    _ValueFontStyle = value;
                    OnPropertyChanged();
                }
            }

            string _ValueColor = "";
            [DefaultValue("")]
            public string ValueColor
            {
                get => _ValueColor;
                set
                {
                    if (_ValueColor == value) return;
                    _ValueColor = value;
                    OnPropertyChanged();
                }
            }

            string _Align = "left";
            [DefaultValue("left")]
            public string Align
            {
                get => _Align;
                set
                {
                    if (_Align == value) return;
                    _Align = value;
                    OnPropertyChanged();
                }
            }
            double _Width = 0;
            [DefaultValue(0d)]
            public double Width
            {
                get => _Width;
                set
                {
                    if (_Width == value) return;
                    _Width = value;
                    OnPropertyChanged();
                }
            }
            double _PaddingLeft = 0;
            [DefaultValue(0d)]
            public double PaddingLeft
            {
                get => _PaddingLeft;
                set
                {
                    if (_PaddingLeft == value) return;
                    _PaddingLeft = value;
                    OnPropertyChanged();
                }
            }
            double _PaddingRight = 0;
            [DefaultValue(0d)]
            public double PaddingRight
            {
                get => _PaddingRight;
                set
                {
                    if (_PaddingRight == value) return;
                    _PaddingRight = value;
                    OnPropertyChanged();
                }
            }
            double _PaddingTop = 0;
            [DefaultValue(0d)]
            public double PaddingTop
            {
                get => _PaddingTop;
                set
                {
                    if (_PaddingTop == value) return;
                    _PaddingTop = value;
                    OnPropertyChanged();
                }
            }
            double _PaddingBottom = 0;
            [DefaultValue(0d)]
            public double PaddingBottom
            {
                get => _PaddingBottom;
                set
                {
                    if (_PaddingBottom == value) return;
                    _PaddingBottom = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Borders default to 1 on every side, and Dispose restores 1.
            /// </summary>
            double _BorderLeft = 1;
            [DefaultValue(1d)]
            public double BorderLeft // History to keep it simple
            {
                get => _BorderLeft;
                set
                {
                    if (_BorderLeft == value) return;
                    _BorderLeft = value;
                    OnPropertyChanged();
                }
            }
            double _BorderRight = 1;
            [DefaultValue(1d)]
            public double BorderRight // History to keep it simple
            {
                get => _BorderRight;
                set
                {
                    if (_BorderRight == value) return;
                    _BorderRight = value;
                    OnPropertyChanged();
                }
            }
            double _BorderTop = 1;
            [DefaultValue(1d)]
            public double BorderTop // History to keep it simple
            {
                get => _BorderTop;
                set
                {
                    if (_BorderTop == value) return;
                    _BorderTop = value;
                    OnPropertyChanged();
                }
            }
            double _BorderBottom = 1;
            [DefaultValue(1d)]
            public double BorderBottom // History to keep it simple
            {
                get => _BorderBottom;
                set
                {
                    if (_BorderBottom == value) return;
                    _BorderBottom = value;
                    OnPropertyChanged();
                }
            }
            string _Data1 = "";
            [DefaultValue("")]
            public string Data1
            {
                get => _Data1;
                set {
                    if (_Data1 == value) return;
                    _Data1 = value;
                    OnPropertyChanged();
                
                }
            }
            int _Data1FontSize = 12;
            [DefaultValue(12)]
            public int Data1FontSize
            {
                get => _Data1FontSize;
                set
                {
                    if (_Data1FontSize == value) return;
                    _Data1FontSize = value;
                    OnPropertyChanged();
                }
            }
            string _Data1FontStyle = "normal";
            [DefaultValue("normal")]
            public string Data1FontStyle
            {
                set
                {
                    // Same lower-case normalization as ValueFontStyle; Data2FontStyle does the
                    // same.
                    value = (value??"").ToLowerInvariant();
                    if (_Data1FontStyle == value) return;
                    _Data1FontStyle = value;
                    OnPropertyChanged();
                }
                get => _Data1FontStyle;
            }

            string _Data1Color = "Black";
            [DefaultValue("Black")]
            public string Data1Color
            {
                get => _Data1Color;
                set
                {
                    if (_Data1Color == value) return;
                    _Data1Color = value;
                    OnPropertyChanged();
                }
            }
            string _Data2 = "";
            [DefaultValue("")]
            public string Data2
            {
                get => _Data2;
                set
                {
                    if (_Data2 == value) return;
                    _Data2 = value;
                    OnPropertyChanged();
                }
            }
            int _Data2FontSize = 12;
            [DefaultValue(12)]
            public int Data2FontSize
            {
                get => _Data2FontSize;
                set
                {
                    if (_Data2FontSize == value) return;
                    _Data2FontSize = value;
                    OnPropertyChanged();
                }
            }
            string _Data2FontStyle = "normal";
            [DefaultValue("normal")]
            public string Data2FontStyle
            {
                set
                {
                    value = (value??"").ToLowerInvariant();
                    if (_Data2FontStyle == value) return;
                    _Data2FontStyle = value;
                    OnPropertyChanged();
                }
                get => _Data2FontStyle;
            }

            string _Data2Color = "Black";
            [DefaultValue("Black")]
            public string Data2Color
            {
                get => _Data2Color;
                set
                {
                    if (_Data2Color == value) return;
                    _Data2Color = value;
                    OnPropertyChanged();
                }
            }
            bool _Data1DB = false;
            [DefaultValue(false)]
            public bool Data1DB
            {
                get => _Data1DB;
                set
                {
                    if (_Data1DB == value) return;
                    _Data1DB = value;
                    OnPropertyChanged();
                }
            }

            bool _Data1NewLine = false;
            [DefaultValue(false)]
            public bool Data1NewLine
            {
                get => _Data1NewLine;
                set
                {
                    if (_Data1NewLine == value) return;
                    _Data1NewLine = value;
                    OnPropertyChanged();
                }
            }

            bool _Data2DB = false;
            [DefaultValue(false)]
            public bool Data2DB
            {
                get => _Data2DB;
                set
                {
                    if (_Data2DB == value) return;
                    _Data2DB = value;
                    OnPropertyChanged();
                }
            }
            bool _Data2NewLine = false;
            [DefaultValue(false)]
            public bool Data2NewLine
            {
                get => _Data2NewLine;
                set
                {
                    if (_Data2NewLine == value) return;
                    _Data2NewLine = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Created here and hooked by the constructor, so a new column already forwards changes
            /// from its cells.
            /// </summary>
            ObservableCollection<TableCellComponent> _CellItems = new ObservableCollection<TableCellComponent>();

            bool _FillVertically = true;
            [DefaultValue(true)]
            public bool FillVertically
            {
                get => _FillVertically;
                set
                {
                    if (_FillVertically == value) return;
                    _FillVertically = value;
                    OnPropertyChanged();
                }
            }

            bool _IsEditing;
            [JsonIgnore]
            public bool IsEditing
            {
                get => _IsEditing;
                set
                {
                    if (_IsEditing == value) return;
                    _IsEditing = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Swapping the collection unhooks the old one and hooks the new one, so the old
            /// collection and its items stop notifying this column. Null is replaced by an empty
            /// collection.
            /// </summary>
            public ObservableCollection<TableCellComponent> CellItems
            {
                get => _CellItems;
                set
                {
                    if (_CellItems == value) return;
                    UnhookCellItems(_CellItems);
                    _CellItems = value ?? new ObservableCollection<TableCellComponent>();
                    HookCellItems(_CellItems);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(CellItemsSummary));
                }
            }

            /// <summary>
            /// Cells are written to JSON only when there is at least one.
            /// </summary>
            public bool ShouldSerializeCellItems() => _CellItems.Count > 0;

            /// <summary>
            /// Gives text such as "image (left) + barcode (right)" for an image on the left and a
            /// barcode on the right, and an empty string when there are no cells.
            /// </summary>
            [JsonIgnore]
            public string CellItemsSummary => string.Join(" + ", _CellItems.Select(c => c.Kind + " (" + c.Position + ")"));

            /// <summary>
            /// The collection from the field initializer has to be hooked here, because the
            /// CellItems setter hooks only collections assigned later.
            /// </summary>
            public TableColumns()
            {
                HookCellItems(_CellItems);
            }

            /// <summary>
            /// Subscribes to the collection and to each item already in it; items added later are
            /// hooked by CellItems_CollectionChanged.
            /// </summary>
            private void HookCellItems(ObservableCollection<TableCellComponent> items)
            {
                items.CollectionChanged += CellItems_CollectionChanged;
                foreach (var c in items) c.PropertyChanged += CellItem_PropertyChanged;
            }

            private void UnhookCellItems(ObservableCollection<TableCellComponent> items)
            {
                items.CollectionChanged -= CellItems_CollectionChanged;
                foreach (var c in items) c.PropertyChanged -= CellItem_PropertyChanged;
            }

            /// <summary>
            /// Keeps the item subscriptions in step with the collection: removed items are unhooked
            /// and added items hooked, then both notifications are raised.
            /// </summary>
            private void CellItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            {
                if (e.OldItems != null)
                    foreach (TableCellComponent c in e.OldItems)
                        c.PropertyChanged -= CellItem_PropertyChanged;
                if (e.NewItems != null)
                    foreach (TableCellComponent c in e.NewItems)
                        c.PropertyChanged += CellItem_PropertyChanged;
                OnPropertyChanged(nameof(CellItems));
                OnPropertyChanged(nameof(CellItemsSummary));
            }

            /// <summary>
            /// Any cell edit announces CellItems so that column bindings refresh. The summary is
            /// re-announced only when Kind or Position changes, the two parts it shows.
            /// </summary>
            private void CellItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                OnPropertyChanged(nameof(CellItems));
                if (e.PropertyName == nameof(TableCellComponent.Kind) || e.PropertyName == nameof(TableCellComponent.Position))
                    OnPropertyChanged(nameof(CellItemsSummary));
            }

            /// <summary>
            /// Resets the column's texts, width, alignment, padding, borders, data-line flags and
            /// value font for reuse. CellItems is replaced through the setter, so the old cells are
            /// unhooked.
            /// </summary>
            public void Dispose()
            {
                DoubleStyle = "";
                Header = "";
                Value = "";

                Width = 0;
                Align = "left";
                PaddingLeft = 0;
                PaddingRight = 0;
                PaddingTop = 0;
                PaddingBottom = 0;
                BorderLeft = 1;
                BorderRight = 1;
                BorderTop = 1;
                BorderBottom = 1;
                
                Data1NewLine = false;
                Data2NewLine = false;
                Data2DB = false;
                Data1DB = false;
                
                Data1 = "";
                Data2 = "";

                ValueFontSize = 0;
                ValueFontStyle = "";
                ValueColor = "";

                CellItems = new ObservableCollection<TableCellComponent>();
            }

            /// <summary>
            /// MemberwiseClone leaves the copy sharing _CellItems with the original, and that
            /// collection's handlers belong to the original. The copy is passed to
            /// CloneEventHelper.DetachEvents, its IsEditing is cleared, and it gets its own
            /// collection of copied cells hooked to itself, so cell edits on one column do not
            /// reach the other.
            /// </summary>
            public TableColumns ShallowCopy()
            {
                var copy = (TableColumns)this.MemberwiseClone();
                CloneEventHelper.DetachEvents(copy);
                copy.IsEditing = false;
                // Each cell goes through TableCellComponent.Copy. The field is assigned directly
                // instead of through the setter, so no PropertyChanged is raised on the copy for
                // it.
                copy._CellItems = new ObservableCollection<TableCellComponent>(_CellItems.Select(c => c.Copy()));
                copy.HookCellItems(copy._CellItems);
                return copy;
            }
        }

        /// <summary>
        /// A small image or barcode placed inside a table cell; Kind, Data, Position and
        /// BarcodeType fall back to their defaults when null is assigned.
        /// </summary>
        public class TableCellComponent : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            string _Kind = "image";
            [DefaultValue("image")]
            public string Kind
            {
                get => _Kind;
                set
                {
                    if (_Kind == value) return;
                    // A null Kind is stored as "image", and IsImage and IsBarcode are re-announced
                    // because they are derived from Kind. The equality test runs before the
                    // fallback, so assigning null while Kind is "image" still raises the
                    // notifications.
                    _Kind = value ?? "image";
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsImage));
                    OnPropertyChanged(nameof(IsBarcode));
                }
            }

            string _Data = "";
            [DefaultValue("")]
            public string Data
            {
                get => _Data;
                set
                {
                    if (_Data == value) return;
                    _Data = value ?? "";
                    OnPropertyChanged();
                }
            }

            bool _FromDB = false;
            [DefaultValue(false)]
            public bool FromDB
            {
                get => _FromDB;
                set
                {
                    if (_FromDB == value) return;
                    _FromDB = value;
                    OnPropertyChanged();
                }
            }

            string _Position = "left";
            [DefaultValue("left")]
            public string Position
            {
                get => _Position;
                set
                {
                    if (_Position == value) return;
                    _Position = value ?? "left";
                    OnPropertyChanged();
                }
            }

            double _Width = 20;
            [DefaultValue(20d)]
            public double Width
            {
                get => _Width;
                set
                {
                    if (_Width == value) return;
                    _Width = value;
                    OnPropertyChanged();
                }
            }

            double _Height = 20;
            [DefaultValue(20d)]
            public double Height
            {
                get => _Height;
                set
                {
                    if (_Height == value) return;
                    _Height = value;
                    OnPropertyChanged();
                }
            }

            string _BarcodeType = "Code 128";
            [DefaultValue("Code 128")]
            public string BarcodeType
            {
                get => _BarcodeType;
                set
                {
                    if (_BarcodeType == value) return;
                    _BarcodeType = value ?? "Code 128";
                    OnPropertyChanged();
                }
            }

            bool _ShowText = false;
            [DefaultValue(false)]
            public bool ShowText
            {
                get => _ShowText;
                set
                {
                    if (_ShowText == value) return;
                    _ShowText = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Compared ignoring case, so "Image" and "BARCODE" both count; any other Kind makes
            /// both properties false.
            /// </summary>
            [JsonIgnore]
            public bool IsImage => string.Equals(Kind, "image", StringComparison.OrdinalIgnoreCase);
            [JsonIgnore]
            public bool IsBarcode => string.Equals(Kind, "barcode", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Every data member is a string, bool or double, so MemberwiseClone gives an
            /// independent cell; the copy is passed to CloneEventHelper.DetachEvents before it is
            /// returned.
            /// </summary>
            public TableCellComponent Copy()
            {
                var copy = (TableCellComponent)MemberwiseClone();
                CloneEventHelper.DetachEvents(copy);
                return copy;
            }
        }
    }
}

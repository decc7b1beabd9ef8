/*
 * Holds one row of a sales report as a bindable object, nested inside an outer class that has no
 * state of its own. Each settable property keeps its value in a backing field. It returns early
 * when the new value equals the stored one, and otherwise raises PropertyChanged with the
 * property's name, so bound views refresh only on real changes. ShowDeliveryButton,
 * AgentDeliveryVis and InoviceTotalAmount are computed and have no setter. The Table and
 * InvMoreDetails setters raise extra notifications so views bound to the computed flags re-read
 * them. InoviceTotalAmount adds shipment amounts, read through a lazily created InvMoreDetails, to
 * Total, and ShallowCopy clones a row field by field.
 */
using Paytm;
using PdfSharp.Drawing;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Reflection.PortableExecutable;
using static ZendeRix.cs.ZendeRixHelper;
using static ZendeRix.VM.PelbeVanReportModel;
using Color = System.Drawing.Color;

namespace ZendeRix.VM
{
    /// <summary>
    /// Only a container: it holds the nested row type and a parameterless constructor.
    /// </summary>
    public class PelbeVanReportModel
    {
        /// <summary>
        /// Each instance stands for a single invoice in a sales report and raises change
        /// notifications for data binding.
        /// </summary>
        public class SalesReportSingle : INotifyPropertyChanged
        {
            #region Fields
            private string _invoiceNo = "";
            public string InvoiceNo
            {
                get
                { return _invoiceNo; }
                set
                {
                    // The early return keeps an unchanged assignment from raising an event; string
                    // == compares contents ordinally, so "A" and "a" count as different.
                    if (_invoiceNo == value)
                        return;
                    _invoiceNo = value;
                    // The literal passed here must match the property name exactly, or bindings to
                    // InvoiceNo will not refresh; renaming the property means changing this string
                    // too.
                    OnPropertyChanged("InvoiceNo");
                }
            }
            /// <summary>
            /// Evaluated once when the row is constructed, from the date of construction, so a row
            /// created just before midnight keeps the earlier day's start date.
            /// </summary>
            private DateTime _DateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today);
            public DateTime DateFrom
            {
                get { return _DateFrom; }
                set
                {
                    // DateTime == compares ticks only, so two values that differ only in Kind
                    // count as equal and raise no event.
                    if (_DateFrom == value) return;
                    _DateFrom = value;
                    OnPropertyChanged("DateFrom");
                }
            }
            /// <summary>
            /// Defaults to the construction moment including time of day, not to midnight.
            /// </summary>
            private DateTime _invdate = DateTime.Now;
            public DateTime InvoiceDate
            {
                get { return _invdate; }
                set
                {
                    if (_invdate == value)
                        return;
                    _invdate = value;
                    OnPropertyChanged("InvoiceDate");
                }
            }
            private string _customer = "";
            public string Customer
            {
                get
                {
                    return _customer;
                }
                set
                {
                    if (_customer == value)
                        return;
                    _customer = value;
                    OnPropertyChanged("Customer");
                }
            }
            private string _ccc = "";
            public string CCC
            {
                get
                {
                    return _ccc;
                }
                set
                {
                    if (_ccc == value)
                        return;
                    _ccc = value;
                    OnPropertyChanged("CCC");
                }
            }
            
            private string _mode = "";
            public string Mode
            {
                get
                {
                    return _mode;
                }
                set
                {
                    if (_mode == value)
                        return;
                    _mode = value;
                    OnPropertyChanged("Mode");
                }
            }
            /// <summary>
            /// Starts at 0 until a caller assigns a serial number.
            /// </summary>
            private int _slno;
            public int Slno
            {
                get
                {
                    return _slno;
                }
                set
                {
                    if (_slno == value)
                        return;
                    _slno = value;
                    OnPropertyChanged("Slno");
                }
            }
            private string _table = string.Empty;
            public string Table
            {
                get
                {
                    return _table;
                }
                set
                {
                    if (_table == value)
                        return;
                    _table = value;
                    OnPropertyChanged("Table");
                    // Also notifies ShowDeliveryButton so a view bound to it re-evaluates the
                    // getter whenever the table is changed.
                    OnPropertyChanged("ShowDeliveryButton");
                }
            }
            public bool ShowDeliveryButton
            {
                get
                {
                    // When the delivery-note access flag is off, the button stays hidden whatever
                    // the shipment holds; otherwise the decision is left to DeliveryOrderAppliesTo
                    // for this invoice's shipment.
                    if(PelbevanPref._accessLimit.sales.deliveryNote)
                        return SettingsModel._PelbevanSet.DeliveryOrderAppliesTo(this.InvMoreDetails?.Shipmentx);
                    else
                        return false;
                }
            }
            /// <summary>
            /// Mirrors ShowDeliveryButton; among the setters shown, only the InvMoreDetails setter
            /// raises a notification for this name.
            /// </summary>
            public bool AgentDeliveryVis
            {
                get
                {
                    return this.ShowDeliveryButton;
                }
            }
            private string _agentName = "";
            public string AgentName
            {
                get { return _agentName; }
                set
                {
                    if (_agentName == value)
                        return;
                    _agentName = value;
                    OnPropertyChanged("AgentName");
                }
            }
            private string _paymentMethod = "";
            public string PaymentMethod
            {
                get { return _paymentMethod; }
                set
                {
                    if (_paymentMethod == value)
                        return;
                    _paymentMethod = value;
                    OnPropertyChanged("PaymentMethod");
                }
            }

            private string _cusids = "";
            public string Cusids
            {
                get
                {
                    return _cusids;
                }
                set
                {
                    if (_cusids == value)
                        return;
                    _cusids = value;
                    OnPropertyChanged("Cusids");
                }
            }
            private string _billstatus = "";
            public string BillStatus
            {
                get
                {
                    return _billstatus;
                }
                set
                {
                    if (_billstatus == value)
                        return;
                    _billstatus = value;
                    OnPropertyChanged("BillStatus");
                }
            }
            private string _biller = "";
            public string Biller
            {
                get
                {
                    return _biller;
                }
                set
                {
                    if (_biller == value)
                        return;
                    _biller = value;
                    OnPropertyChanged("Biller");
                }
            }
            private string _billername = "";
            /// <summary>
            /// DefaultValue is only metadata for designers and serializers; the empty-string
            /// initializer above is what actually sets the starting value.
            /// </summary>
            [DefaultValue("")]
            public string BillerName
            {
                get
                {
                    return _billername;
                }
                set
                {
                    if (_billername == value)
                        return;
                    _billername = value;
                    OnPropertyChanged("BillerName");
                }
            }
            private string _invoicetype = "";
            public string InvoiceType
            {
                get
                {
                    return _invoicetype;
                }
                set
                {
                    if (_invoicetype == value)
                        return;
                    _invoicetype = value;
                    OnPropertyChanged("InvoiceType");
                }
            }

            private string _referrence = "";
            public string Referrence
            {
                get
                {
                    return _referrence;
                }
                set
                {
                    if (_referrence == value)
                        return;
                    _referrence = value;
                    OnPropertyChanged("Referrence");
                }
            }
            private string _referrer = "";
            public string Referrer
            {
                get
                {
                    return _referrer;
                }
                set
                {
                    if (_referrer == value)
                        return;
                    _referrer = value;
                    OnPropertyChanged("Referrer");
                }
            }
            private InvMoreDetails _invmoredetails = null;
            public InvMoreDetails InvMoreDetails
            {
                get
                {
                    // Created on first read, so this getter never returns null. Creating it raises
                    // no change event, and any read, including those from ShowDeliveryButton and
                    // InoviceTotalAmount, can trigger it.
                    if (_invmoredetails == null)
                        _invmoredetails = new InvMoreDetails();
                    return _invmoredetails;
                }
                set
                {
                    if (_invmoredetails == value)
                        return;
                    _invmoredetails = value;
                    // Both computed visibility properties depend on the details' shipment, so all
                    // three names are raised to keep bound views consistent after a new details
                    // object is assigned.
                    OnPropertyChanged("InvMoreDetails");
                    OnPropertyChanged("ShowDeliveryButton");
                    OnPropertyChanged("AgentDeliveryVis");
                }
            }
            private double _subTotal = 0;
            public double SubTotal
            {
                get
                {
                    return _subTotal;
                }
                set
                {
                    // Doubles are compared exactly, so even a tiny floating-point difference
                    // raises a notification.
                    if (_subTotal == value)
                        return;
                    _subTotal = value;
                    OnPropertyChanged("SubTotal");
                }
            }
            /// <summary>
            /// No setter in this class raises a change for this name, so a bound view sees a new
            /// total only when it re-reads the property.
            /// </summary>
            public double InoviceTotalAmount
            {
                get
                {
                   // Example: Total 100, ShipmentCharge 15.5, roundoff -0.25 and cardFeeAmt 2.1234
                   // sum to 117.3734, which the next line rounds to 117.373.
                   double amt = Total + InvMoreDetails.Shipmentx.ShipmentCharge +
                       InvMoreDetails.Shipmentx.roundoff + InvMoreDetails.Shipmentx.cardFeeAmt;
                    // Math.Round with a digit count and no mode rounds midpoints to even at the
                    // third decimal.
                    return Math.Round(amt, 3);
                }
            }
            private double _discount = 0;
            public double Discount
            {
                get
                {
                    return _discount;
                }
                set
                {
                    if (_discount == value)
                        return;
                    _discount = value;
                    OnPropertyChanged("Discount");
                }
            }
            /// <summary>
            /// Independent of the NormalDiscount flag and of Discount; nothing in this class keeps
            /// the three in step.
            /// </summary>
            private bool _hasOfferDiscount = false;
            public bool HasOfferDiscount
            {
                get
                {
                    return _hasOfferDiscount;
                }
                set
                {
                    if (_hasOfferDiscount == value)
                        return;
                    _hasOfferDiscount = value;
                    OnPropertyChanged("HasOfferDiscount");
                }
            }
            private bool _hasNormalDiscount = false;
            public bool HasNormalDiscount
            {
                get
                {
                    return _hasNormalDiscount;
                }
                set
                {
                    if (_hasNormalDiscount == value)
                        return;
                    _hasNormalDiscount = value;
                    OnPropertyChanged("HasNormalDiscount");
                }
            }
            private double _taxamount = 0;
            /// <summary>
            /// Reports under the name "Taxamd" rather than the backing field's name, because
            /// bindings match on the property name.
            /// </summary>
            public double Taxamd
            {
                get
                {
                    return _taxamount;
                }
                set
                {
                    if (_taxamount == value)
                        return;
                    _taxamount = value;
                    OnPropertyChanged("Taxamd");
                }
            }
            private double _advanceamount = 0;
            public double AdvanceAmount
            {
                get
                {
                    return _advanceamount;
                }
                set
                {
                    if (_advanceamount == value)
                        return;
                    _advanceamount = value;
                    OnPropertyChanged("AdvanceAmount");
                }
            }
            private double _tendercash = 0;
            public double TenderCash
            {
                get
                {
                    return _tendercash;
                }
                set
                {
                    if (_tendercash == value)
                        return;
                    _tendercash = value;
                    OnPropertyChanged("TenderCash");
                }
            }
            private double _gtotal = 0;
            public double Total
            {
                get
                {
                    return _gtotal;
                }
                set
                {
                    if (_gtotal == value)
                        return;
                    _gtotal = value;
                    OnPropertyChanged("Total");
                }
            }
            private double _acccashamount = 0;
            public double AccCashAmount
            {
                get
                {
                    return _acccashamount;
                }
                set
                {
                    if (_acccashamount == value)
                        return;
                    _acccashamount = value;
                    OnPropertyChanged("AccCashAmount");
                }
            }
            /// <summary>
            /// Raises a notification without changing the value, so callers can force bound views
            /// to re-read AccCashAmount even when an assignment would have been skipped as equal.
            /// </summary>
            public void AccCashAmountChanged()
            {
                OnPropertyChanged("AccCashAmount");
            }
            #endregion Fields

            #region interfaces
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling member's name only when no argument is passed;
            /// every call in this class passes an explicit string.
            /// </summary>
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                // The null-conditional call makes this a no-op while nothing is subscribed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion interfaces

            public SalesReportSingle ShallowCopy()
            {
                // MemberwiseClone copies field values only. The copy shares the same
                // InvMoreDetails object, so changes made through one row's details show in the
                // other. It also copies the PropertyChanged delegate, so the original's
                // subscribers receive the copy's notifications too.
                return (SalesReportSingle)this.MemberwiseClone();
            }
        }

        /// <summary>
        /// Has nothing to initialise, because the outer class has no fields.
        /// </summary>
        public PelbeVanReportModel() { }
    }

}

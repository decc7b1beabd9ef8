using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Newtonsoft.Json;
using SincAhelper1.Class;
using static ZendeRix.EinvoiceAuth;
using static ZendeRix.GstinEInvoiceModel;
using static ZendeRix.ZatcaModel;


namespace ZendeRix.Models
{
    public partial class SalesModel
    {
        public partial class OrderT : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Restaurant order and booking details of a sales document: tables, staff, advance,
            /// points, totals and links to an earlier or split invoice. Each setter raises
            /// PropertyChanged only when the value actually differs.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// Every caller in this class passes the name explicitly. CallerMemberName fills it in
            /// only when the argument is omitted.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private double _AdvanceAmount = 0;
            private double _Points = 0;
            private double _billerPoints = 0;
            private double _agentPoints = 0;
            private double _Total = 0;
            private double _PaidAmt = 0;
            private double _Balance = 0;
            private bool _Selected = false;
            private bool _printKot = false;
            private bool _AC = false;

            [DefaultValue("")]
            public string orderType
            {
                get
                {
                    return this._orderType;
                }
                set
                {
                    if (_orderType == value) return;
                    this._orderType = value;
                    OnPropertyChanged("orderType");
                }
            }
            /// <summary>
            /// Picks the order type for a new order. The preferred type is kept only if the POS
            /// rules enable it; when no runtime preference exists, the preference is "Table Order".
            /// Otherwise the first enabled type is taken in the fixed order Table Order, Home
            /// Delivery, Take Away, Online Order. If none is enabled, the result is empty text. For
            /// example, preferring "Take Away" with take-away off, table orders off and delivery on
            /// gives "Home Delivery".
            /// </summary>
            private static string FindActiveOrderType()
            {
                string prefType = PelbevanPref._runtime is null ? "Table Order" : PelbevanPref._runtime.OrderType;

                if (PelbevanPref._orgRules.POS.TableOrder && prefType == "Table Order")
                    return prefType;
                else if (PelbevanPref._orgRules.POS.DeliveryOrder && prefType == "Home Delivery")
                    return prefType;
                else if (PelbevanPref._orgRules.POS.TakeAwayOrder && prefType == "Take Away")
                    return prefType;
                else if (PelbevanPref._orgRules.POS.OnlineOrder && prefType == "Online Order")
                    return prefType;
                else if (PelbevanPref._orgRules.POS.TableOrder)
                    return "Table Order";
                else if (PelbevanPref._orgRules.POS.DeliveryOrder)
                    return "Home Delivery";
                else if (PelbevanPref._orgRules.POS.TakeAwayOrder)
                    return "Take Away";
                else if (PelbevanPref._orgRules.POS.OnlineOrder)
                    return "Online Order";
                else
                    return "";
            }

            /// <summary>
            /// The converter writes this value as a date string.
            /// </summary>
            [DefaultValue("")]
            [JsonConverter(typeof(DateTimeToDateStringConverter))]
            public DateTime? OrderDate
            {
                get
                {
                    return this._OrderDate;
                }
                set
                {
                    if (_OrderDate == value) return;
                    this._OrderDate = value;
                    OnPropertyChanged("OrderDate");
                }
            }
            [DefaultValue("")]
            public string OrderDetails
            {
                get
                {
                    return this._OrderDetails;
                }
                set
                {
                    if (_OrderDetails == value) return;
                    this._OrderDetails = value;
                    OnPropertyChanged("OrderDetails");
                }
            }
            [DefaultValue("")]
            public string ordernote
            {
                get
                {
                    return this._ordernote;
                }
                set
                {
                    if (_ordernote == value) return;
                    this._ordernote = value;
                    OnPropertyChanged("ordernote");
                }
            }
            [DefaultValue("")]
            public string status
            {
                get
                {
                    return this._status;
                }
                set
                {
                    if (_status == value) return;
                    this._status = value;
                    OnPropertyChanged("status");
                }
            }
            [DefaultValue("")]
            public string orderPhoneNo
            {
                get
                {
                    return this._orderPhoneNo;
                }
                set
                {
                    if (_orderPhoneNo == value) return;
                    this._orderPhoneNo = value;
                    OnPropertyChanged("orderPhoneNo");
                }
            }
            /// <summary>
            /// OnBookingTableChanged also rewrites this from BookingTables. A value set here
            /// directly is replaced the next time the table list changes.
            /// </summary>
            [DefaultValue("")]
            public string TableID
            {
                get
                {
                    return this._TableID;
                }
                set
                {
                    if (_TableID == value) return;
                    this._TableID = value;
                    OnPropertyChanged("TableID");
                }
            }

            [DefaultValue("")]
            public string OrderStatus
            {
                get
                {
                    return this._OrderStatus;
                }
                set
                {
                    if (_OrderStatus == value) return;
                    this._OrderStatus = value;
                    OnPropertyChanged("OrderStatus");
                }
            }
            [DefaultValue("")]
            public string Orderagent
            {
                get
                {
                    return this._Orderagent;
                }
                set
                {
                    if (_Orderagent == value) return;
                    this._Orderagent = value;
                    OnPropertyChanged("Orderagent");
                }
            }
            [DefaultValue("")]
            public string OrderTime
            {
                get
                {
                    return this._OrderTime;
                }
                set
                {
                    if (_OrderTime == value) return;
                    this._OrderTime = value;
                    OnPropertyChanged("OrderTime");
                }
            }
            [DefaultValue("")]
            public string KotNo
            {
                get
                {
                    return this._KotNo;
                }
                set
                {
                    if (_KotNo == value) return;
                    this._KotNo = value;
                    OnPropertyChanged("KotNo");
                }
            }
            [DefaultValue("")]
            public string Refid
            {
                get
                {
                    return this._Refid;
                }
                set
                {
                    if (_Refid == value) return;
                    this._Refid = value;
                    OnPropertyChanged("Refid");
                }
            }
            [DefaultValue("")]
            public string BookingDelivery
            {
                get
                {
                    return this._BookingDelivery;
                }
                set
                {
                    if (_BookingDelivery == value) return;
                    this._BookingDelivery = value;
                    OnPropertyChanged("BookingDelivery");
                }
            }
            [DefaultValue("")]
            public string RefererId
            {
                get
                {
                    return this._RefererId;
                }
                set
                {
                    if (_RefererId == value) return;
                    this._RefererId = value;
                    OnPropertyChanged("RefererId");
                }
            }
            [DefaultValue("")]
            public string BookingDatetxt
            {
                get
                {
                    return this._BookingDatetxt;
                }
                set
                {
                    if (_BookingDatetxt == value) return;
                    this._BookingDatetxt = value;
                    OnPropertyChanged("BookingDatetxt");
                }
            }
            [DefaultValue("")]
            public string RemDate
            {
                get
                {
                    return this._RemDate;
                }
                set
                {
                    if (_RemDate == value) return;
                    this._RemDate = value;
                    OnPropertyChanged("RemDate");
                }
            }
            [DefaultValue("")]
            public string BookingDetailstxt
            {
                get
                {
                    return this._BookingDetailstxt;
                }
                set
                {
                    if (_BookingDetailstxt == value) return;
                    this._BookingDetailstxt = value;
                    OnPropertyChanged("BookingDetailstxt");
                }
            }
            [DefaultValue("")]
            public string BookingTableNo
            {
                get
                {
                    return this._BookingTableNo;
                }
                set
                {
                    if (_BookingTableNo == value) return;
                    this._BookingTableNo = value;
                    OnPropertyChanged("BookingTableNo");
                }
            }
            /// <summary>
            /// Only replacing the whole list raises the change and rebuilds TableID. After Add or
            /// Remove on the current list, call OnBookingTableChanged, or call ClearBookingTables
            /// to empty it.
            /// </summary>
            public List<string> BookingTables
            {
                get
                {
                    return this._BookingTables;
                }
                set
                {
                    if (this._BookingTables == value) return;
                    this._BookingTables = value;
                    OnBookingTableChanged();
                }
            }

            /// <summary>
            /// Empties the list in place, keeping the same instance, then sets TableID to empty
            /// text.
            /// </summary>
            public void ClearBookingTables()
            {
                BookingTables.Clear();
                OnBookingTableChanged();
            }
            /// <summary>
            /// An empty table list is left out of the saved JSON.
            /// </summary>
            public bool ShouldSerializeBookingTables()
            {
                return BookingTables.Count > 0;
            }
            /// <summary>
            /// Rebuilds TableID from the selected tables, sorted as text and joined with ", ".
            /// Tables "T3", "T10", "T1" give "T1, T10, T3", because string order puts "T10" before
            /// "T3".
            /// </summary>
            public void OnBookingTableChanged()
            {
                OnPropertyChanged("BookingTables");
                if (_BookingTables.Count > 0)
                {
                    TableID = string.Join(", ", _BookingTables.OrderBy(x => x));
                }
                else
                {
                    TableID = "";
                }
                // Raised again even when TableID did not change, because its setter stays silent
                // in that case.
                OnPropertyChanged("TableID");
            }

            /// <summary>
            /// Joined with "," and no space, in list order and unsorted, so it can differ from
            /// TableID: the tables above give "T3,T10,T1". It has only a getter, so it is written
            /// to JSON but never read back.
            /// </summary>
            [DefaultValue("")]
            public string BookingTablex
            {
                get
                {
                    return string.Join(",", BookingTables);
                }
            }
            [DefaultValue("")]
            public string BookingAgent
            {
                get
                {
                    return this._BookingAgent;
                }
                set
                {
                    if (_BookingAgent == value) return;
                    this._BookingAgent = value;
                    OnBookingAgentChanged();
                }
            }
            /// <summary>
            /// async void: Orderagent may be filled in after the BookingAgent setter has returned,
            /// and callers cannot wait for it.
            /// </summary>
            public async void OnBookingAgentChanged()
            {
                // Raised first, so the new id shows before any employee loading is awaited.
                OnPropertyChanged("BookingAgent");
                // The employee list is loaded here only when it has never been loaded.
                if (PelbevanPref._hrmModel.LastUpdatedTime == null)
                {
                    await PelbevanPref._hrmModel.LoadEmployeeList();
                }
                // With no active employees, or with an empty agent id, Orderagent is left
                // unchanged.
                if (!PelbevanPref._hrmModel.ActiveEmployeeList.Any())
                {
                    return;
                }
                if (_BookingAgent == "")
                {
                    return;
                }
                // Matching uses the full employee list, so an inactive employee still resolves by
                // id_staff_reg. If nothing matches, Orderagent is left unchanged.
                if (PelbevanPref._hrmModel.EmployeeList.Where(x => x.id_staff_reg == _BookingAgent).Count() > 0)
                {
                    Orderagent = PelbevanPref._hrmModel.EmployeeList.Where(x => x.id_staff_reg == _BookingAgent).First().FullName;
                }
            }
            [DefaultValue("")]
            public string Captain
            {
                get
                {
                    return this._CaptainName;
                }
                set
                {
                    if (_CaptainName == value) return;
                    this._CaptainName = value;
                    OnPropertyChanged("Captain");
                }
            }
            [DefaultValue("")]
            public string Waiter
            {
                get
                {
                    return this._BookingWaiter;
                }
                set
                {
                    if (_BookingWaiter == value) return;
                    this._BookingWaiter = value;
                    OnPropertyChanged("Waiter");
                }
            }
            [DefaultValue("")]
            public string DelvryBoy
            {
                get
                {
                    return this._BookingDeliveryBoy;
                }
                set
                {
                    if (_BookingDeliveryBoy == value) return;
                    this._BookingDeliveryBoy = value;
                    OnPropertyChanged("DelvryBoy");
                }
            }
            [DefaultValue("")]
            public string Agent
            {
                get
                {
                    return this._Agentboy;
                }
                set
                {
                    if (_Agentboy == value) return;
                    this._Agentboy = value;
                    OnPropertyChanged("Agent");
                }
            }
            [DefaultValue("")]
            public string BookingStatus
            {
                get
                {
                    return this._BookingStatus;
                }
                set
                {
                    if (_BookingStatus == value) return;
                    this._BookingStatus = value;
                    OnPropertyChanged("BookingStatus");
                }
            }
            [DefaultValue("")]
            public string BookingNote
            {
                get
                {
                    return this._BookingNote;
                }
                set
                {
                    if (_BookingNote == value) return;
                    this._BookingNote = value;
                    OnPropertyChanged("BookingNote");
                }
            }
            [DefaultValue("")]
            public string BookingPhone
            {
                get
                {
                    return this._BookingPhone;
                }
                set
                {
                    if (_BookingPhone == value) return;
                    this._BookingPhone = value;
                    OnPropertyChanged("BookingPhone");
                }
            }
            [DefaultValue("")]
            public string cost_center
            {
                get
                {
                    return this._cost_center;
                }
                set
                {
                    if (_cost_center == value) return;
                    this._cost_center = value;
                    OnPropertyChanged("cost_center");
                }
            }
            /// <summary>
            /// Amounts use exact comparison, so any difference, however small, raises a change
            /// event.
            /// </summary>
            [DefaultValue(0d)]
            public double AdvanceAmount
            {
                get
                {
                    return this._AdvanceAmount;
                }
                set
                {
                    if (_AdvanceAmount == value) return;
                    this._AdvanceAmount = value;
                    OnPropertyChanged("AdvanceAmount");
                }
            }
            [DefaultValue("")]
            public string AdvAcc
            {
                get
                {
                    return this._AdvAcc;
                }
                set
                {
                    if (_AdvAcc == value) return;
                    this._AdvAcc = value;
                    OnPropertyChanged("AdvAcc");
                }
            }
            [DefaultValue("")]
            public string AdvCCC
            {
                get
                {
                    return this._AdvCCC;
                }
                set
                {
                    if (_AdvCCC == value) return;
                    this._AdvCCC = value;
                    OnPropertyChanged("AdvCCC");
                }
            }
            [DefaultValue(0d)]
            public double Points
            {
                get
                {
                    return this._Points;
                }
                set
                {
                    if (_Points == value) return;
                    this._Points = value;
                    OnPropertyChanged("Points");
                }
            }
            [DefaultValue(0d)]
            public double BillerPoints
            {
                get
                {
                    return this._billerPoints;
                }
                set
                {
                    if (_billerPoints == value) return;
                    this._billerPoints = value;
                    OnPropertyChanged("BillerPoints");
                }
            }

            [DefaultValue(0d)]
            public double AgentPoints
            {
                get
                {
                    return this._agentPoints;
                }
                set
                {
                    if (_agentPoints == value) return;
                    this._agentPoints = value;
                    OnPropertyChanged("AgentPoints");
                }
            }

            /// <summary>
            /// Total, PaidAmt and Balance are stored separately. Setting one never recalculates
            /// another.
            /// </summary>
            [DefaultValue(0d)]
            public double Total
            {
                get
                {
                    return this._Total;
                }
                set
                {
                    if (_Total == value) return;
                    this._Total = value;
                    OnPropertyChanged("Total");
                }
            }
            [DefaultValue(0d)]
            public double PaidAmt
            {
                get
                {
                    return this._PaidAmt;
                }
                set
                {
                    if (_PaidAmt == value) return;
                    this._PaidAmt = value;
                    OnPropertyChanged("PaidAmt");
                }
            }
            [DefaultValue(0d)]
            public double Balance
            {
                get
                {
                    return this._Balance;
                }
                set
                {
                    if (_Balance == value) return;
                    this._Balance = value;
                    OnPropertyChanged("Balance");
                }
            }
            [DefaultValue("")]
            public string PrevInvno
            {
                get
                {
                    return this._PrevInvno;
                }
                set
                {
                    if (_PrevInvno == value) return;
                    this._PrevInvno = value;
                    OnPropertyChanged("PrevInvno");
                }
            }
            /// <summary>
            /// Not written to the saved JSON.
            /// </summary>
            [JsonIgnore]
            public string PrevTable
            {
                get
                {
                    return this._PrevTable;
                }
                set
                {
                    if (_PrevTable == value) return;
                    this._PrevTable = value;
                    OnPropertyChanged("PrevTable");
                }
            }
            /// <summary>
            /// Unlike SplitMode, this is serialized without the custom bill mode converter.
            /// </summary>
            public ZendeRix.Constants.BillMode PrevMode
            {
                get
                {
                    return this._PrevMode;
                }
                set
                {
                    if (_PrevMode == value || string.IsNullOrEmpty(value.ToString())) return;
                    this._PrevMode = value;
                    OnPropertyChanged("PrevMode");
                }
            }
            [DefaultValue("")]
            public string SplitInvno
            {
                get
                {
                    return this._SplitInvno;
                }
                set
                {
                    if (_SplitInvno == value) return;
                    this._SplitInvno = value;
                    OnPropertyChanged("SplitInvno");
                }
            }
            /// <summary>
            /// The custom converter decides how the split bill mode is written and read.
            /// </summary>
            [JsonConverter(typeof(SalesModel.CustomBillmodeConverter))]
            public ZendeRix.Constants.BillMode SplitMode
            {
                get
                {
                    return this._SplitMode;
                }
                set
                {
                    if (_SplitMode == value) return;
                    this._SplitMode = value;
                    OnPropertyChanged("SplitMode");
                }
            }
            [DefaultValue("")]
            public string PrevDate
            {
                get
                {
                    return this._PrevDate;
                }
                set
                {
                    if (_PrevDate == value) return;
                    this._PrevDate = value;
                    OnPropertyChanged("PrevDate");
                }
            }

            [DefaultValue("")]
            public string RtnAcc
            {
                get
                {
                    return this._RtnAcc;
                }
                set
                {
                    if (_RtnAcc == value) return;
                    this._RtnAcc = value;
                    OnPropertyChanged("RtnAcc");
                }
            }
        }
    }
}

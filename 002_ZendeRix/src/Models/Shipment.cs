/*
 * Holds the data models behind a sales document and the views around it. Shipment carries
 * delivery, transport, GST flags, e-invoice (Irn) and Zatca data. OrderT carries the restaurant
 * order, its booked tables, save history, cancellations and attached files. BookingDetails
 * describes bookable time slots and queries the database for the ones already taken, while smaller
 * classes hold report rows, reprint lists, the bill's customer and the floor and table layout.
 * Many setters return early on an unchanged value and otherwise raise PropertyChanged so bound
 * views refresh; ShouldSerialize methods and JsonIgnore decide what Newtonsoft.Json writes. The
 * Dispose methods reset an instance for the next document rather than release resources, and the
 * ShallowCopy methods clone an instance, some also copying nested objects or lists so the copy can
 * be edited apart.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZendeRix.cs;
using static ZendeRix.Models.GstinEInvoiceModel;
using ZendeRix.Models.ZatcaModel;
using System.IO;

namespace ZendeRix.Models
{
    namespace SalesModel
    {
        public partial class Shipment : IDisposable, INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Without an argument the compiler fills in the calling member's name. The setters
            /// below mostly pass the name as a string literal, which must match the property name
            /// exactly, or a bound view keeps showing the old value.
            /// </summary>
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            /// <summary>
            /// Backing fields of the notifying properties. The string fields start as empty text,
            /// so the equality checks in the setters compare text from the first assignment on.
            /// </summary>
            private double _AgentCom;
            private int _Distance;
            private double _roundoff;
            private bool _shownAddon;
            private bool _shownVehicleNumber;
            private string _ShipmentVia = "";
            private string _ShipmentTo = "";
            private string _ContactNo = "";
            private string _LpoNo = "";

            /// <summary>Where the goods go, who receives them, by what route, and the receiver's phone.</summary>
            public string ShipmentVia { get => _ShipmentVia; set { if (_ShipmentVia == value) return; _ShipmentVia = value; OnPropertyChanged(); } }
            public string ShipmentTo { get => _ShipmentTo; set { if (_ShipmentTo == value) return; _ShipmentTo = value; OnPropertyChanged(); } }
            public string ContactNo { get => _ContactNo; set { if (_ContactNo == value) return; _ContactNo = value; OnPropertyChanged(); } }
            public string LpoNo { get => _LpoNo; set { if (_LpoNo == value) return; _LpoNo = value; OnPropertyChanged(); } }
            /// <summary>
            /// Auto-properties like this one raise no PropertyChanged, so a view bound to them
            /// shows a new value only after the whole object is announced again.
            /// </summary>
            [DefaultValue("")] public string ShipmentDetails { get; set; } = "";
            /// <summary>The receiver's tax registration number.</summary>
            [DefaultValue("")] public string TrnNo { get; set; } = "";

            /// <summary>Shipping charge and other additional charges added to the bill.</summary>
            [DefaultValue(0d)] public double ShipmentCharge { get; set; }
            [DefaultValue(0d)] public double Addistional { get; set; }
            /// <summary>The card fee charged on the bill, and the card it was paid with.</summary>
            [DefaultValue(0d)] public double cardFeeAmt { get; set; }
            [DefaultValue("")] public string cardType { get; set; } = "";

            /// <summary>GST supply: inter-state (IGST), reverse charge, IGST on an intra-state supply, SEZ.</summary>
            [DefaultValue(false)] public bool Interstate { get; set; }
            [DefaultValue(false)] public bool RCM { get; set; }
            [DefaultValue(false)] public bool IgstOnIntra { get; set; }
            [DefaultValue(false)] public bool SEZ { get; set; }
            /// <summary>An export invoice, and whether it is a deemed export.</summary>
            [DefaultValue(false)] public bool ExportInv { get; set; }
            [DefaultValue(false)] public bool DeemedExp { get; set; }
            /// <summary>An e-way bill has been made for this document.</summary>
            [DefaultValue(false)] public bool HasEwb { get; set; }
            /// <summary>The card fee rate charged on card payments.</summary>
            [DefaultValue(0d)] public double cardFeeP { get; set; }
            /// <summary>The delivery date and time, and the delivery point.</summary>
            public DateTime datep { get; set; } = DateTime.Today;
            [DefaultValue("")] public string Time { get; set; } = "";
            [DefaultValue("")] public string deliverypoint { get; set; } = "";
            /// <summary>A note printed on the invoice.</summary>
            [DefaultValue("")] public string InvoiceMemo { get; set; } = "";
            /// <summary>The sales agent of the document.</summary>
            [DefaultValue("")] public string AgentId { get; set; } = "";
            [DefaultValue("")]
            public string CentralSyncId { get; set; } = "";

            /// <summary>
            /// Like most setters in this class it returns early on an equal value, so assigning the
            /// same amount twice raises only one notification. The test is an exact double
            /// equality: 0.1 + 0.2 assigned where 0.3 is held counts as a change.
            /// </summary>
            [DefaultValue(0d)]
            public double AgentCom
            {
                get
                {
                    return this._AgentCom;
                }
                set
                {
                    if (_AgentCom == value) return;

                    _AgentCom = value;
                    OnPropertyChanged("AgentCom");
                }
            }
            private string _cardType = "";
            private System.DateTime? _datep = DateTime.Today;
            [JsonIgnore]
            private string _DeliveryTime = "";
            [JsonIgnore]
            private string _deliverypoint = "";
            private string _Time = "";
            private string _placep = "";
            private string _TrnNo = "";
            private string _ShipmentDetails = "";
            private string _InvoiceMemo = "";
            private string _agentId = "";
            [DefaultValue("")]
            public string placep
            {
                get
                {
                    return _placep;
                }
                set
                {
                    if (_placep == value) return;
                    _placep = value;
                    OnPropertyChanged("placep");
                }
            }
            private string _vehicleno = "";
            private string _tranceport = "";
            [DefaultValue(0d)]
            public double roundoff
            {
                get
                {
                    return _roundoff;
                }
                set
                {
                    if (_roundoff == value) return;
                    _roundoff = value;
                    OnPropertyChanged("roundoff");
                }
            }

            /// <summary>
            /// Unlike the other setters this one has no equality check. Every assignment, even of
            /// the same text, raises vehicleno and reruns SearchVehicleNumber, which rebuilds the
            /// suggestions and sets ShownVehicleNumber.
            /// </summary>
            [DefaultValue("")]
            public string vehicleno
            {
                get
                {
                    return _vehicleno;
                }
                set
                {
                    _vehicleno = value;
                    OnPropertyChanged("vehicleno");
                    SearchVehicleNumber();
                }
            }
            /// <summary>
            /// The suggestions for the vehicle number box, rebuilt by SearchVehicleNumber.
            /// JsonIgnore keeps them out of the saved document.
            /// </summary>
            [JsonIgnore]
            public IEnumerable<string>? VehicleNumberList { get; set; }
            /// <summary>
            /// Whether the suggestion list is open. It is true only while the last non-empty search
            /// matched at least one number, and Dispose sets it back to false.
            /// </summary>
            [JsonIgnore]
            public bool ShownVehicleNumber
            {
                get
                {
                    return _shownVehicleNumber;
                }
                set
                {
                    if (_shownVehicleNumber == value) return;
                    _shownVehicleNumber = value;
                    OnPropertyChanged("ShownVehicleNumber");
                }
            }
            /// <summary>
            /// Filters VehicleList into VehicleNumberList by prefix against the typed vehicleno and
            /// opens the suggestions only when something matched. The vehicleno setter calls it on
            /// each assignment, so it runs once per keystroke when the box is bound to vehicleno.
            /// </summary>
            public void SearchVehicleNumber()
            {
                // Empty text closes the suggestions without rebuilding VehicleNumberList, so that
                // list still holds the matches of the last non-empty search.
                if (string.IsNullOrEmpty(vehicleno))
                {
                    ShownVehicleNumber = false;
                    return;
                }
                // A number matches when its lower-cased form starts with the typed text or the
                // number itself does. With "KL07AB1234" listed, "kl07" and "KL07" both match,
                // while "Kl07" passes neither test. StartsWith(string) here uses the current
                // culture's comparison.
                VehicleNumberList = VehicleList.Where(vehiclenumb => vehiclenumb.ToLower().StartsWith(vehicleno) || vehiclenumb.StartsWith(vehicleno)).ToList();
                // ToList never yields null, so the result depends only on the count: one or more
                // matches open the list, none close it.
                ShownVehicleNumber = (VehicleNumberList == null || VehicleNumberList.Count() == 0) ? false : true;
                // The ShownVehicleNumber setter raises only on a change, so this raise also fires
                // when the value stayed the same. VehicleNumberList is an auto-property and is
                // announced only by the raise that follows.
                OnPropertyChanged("ShownVehicleNumber");
                OnPropertyChanged("VehicleNumberList");
            }

            [DefaultValue("")]
            public string tranceport
            {
                get
                {
                    return _tranceport;
                }
                set
                {
                    if (_tranceport == value) return;
                    _tranceport = value;
                    OnPropertyChanged("tranceport");
                }
            }

            [DefaultValue(false)]
            public bool AddToCentralSync { get; set; }

            private ShipingDetails _Addr = new ShipingDetails();
            /// <summary>
            /// The delivery address of the document. It is written to JSON only when it does not
            /// serialize to an empty object (ShouldSerializeAddr).
            /// </summary>
            public ShipingDetails Addr
            {
                get
                {
                    return this._Addr;
                }
                set
                {
                    // This is a reference comparison. Assigning the same object does nothing,
                    // while an equal but separate object replaces it and notifies.
                    if (this._Addr == value) return;
                    // Null is swapped for a fresh ShipingDetails, so after any set the Addr_*
                    // read-throughs below can dereference Addr.
                    this._Addr = value is null ? new ShipingDetails() : value;
                    OnPropertyChanged("Addr");

                    // Runs after the Addr notification, so ShownAddons follows each Addr
                    // assignment. Because of the null swap above, it always ends true here.
                    ShownAddonSingle();
                }
            }

            /// <summary>
            /// Flat read-only views of Addr's fields. JsonIgnore keeps them out of the saved JSON,
            /// where Addr already carries the same values. They raise no change of their own, so a
            /// view sees new values only when Addr or the whole object is announced.
            /// </summary>
            [JsonIgnore]
            public string Addr_lat { get { return Addr.lat; } }

            [JsonIgnore]
            public string Addr_lng { get { return Addr.lng; } }

            [JsonIgnore]
            public string Addr_loc { get { return Addr.loc; } }

            [JsonIgnore]
            public string Addr_mob { get { return Addr.mob; } }

            [JsonIgnore]
            public string Addr_zip { get { return Addr.zip; } }

            [JsonIgnore]
            public string Addr_city { get { return Addr.city; } }

            [JsonIgnore]
            public string Addr_name { get { return Addr.name; } }
            [JsonIgnore]
            public string Addr_state { get { return Addr.state; } }
            [JsonIgnore]
            public string Addr_street { get { return Addr.street; } }

            private string _TrackingNo = "";

            [DefaultValue("")]
            public string TrackingNo
            {
                get
                {
                    return _TrackingNo;
                }
                set
                {
                    if (_TrackingNo == value) return;
                    _TrackingNo = value;
                    OnPropertyChanged("TrackingNo");
                }
            }
            /// <summary>
            /// Starts as an empty IRNData, so the read-throughs below can dereference it from the
            /// start. Dispose clears it in place instead of replacing it, and it is written to JSON
            /// only when not empty.
            /// </summary>
            public IRNData Irn { get; set; } = new IRNData();
            [JsonIgnore]
            public string IrnX { get { return Irn.Irn; } }

            [JsonIgnore]
            public string AckNo
            {
                get
                {
                    return Irn.AckNo.ToString();
                }
            }
            [JsonIgnore]
            public string AckDt
            {
                get
                {
                    // Without an acknowledgement date this gives empty text. Otherwise the date is
                    // followed by a 24-hour time, for example 14:05:09, in the yyyy-MM-dd HH:mm:ss
                    // form.
                    if (Irn.AckDt.HasValue)
                        return Irn.AckDt.Value.ToString("yyyy-MM-dd HH:mm:ss");
                    return "";
                }
            }

            [JsonIgnore]
            public string Status { get { return Irn.Status; } }
            [JsonIgnore]
            public string SignedQRCode { get { return Irn.SignedQRCode; } }
            [JsonIgnore]
            public string SignedInvoice { get { return Irn.SignedInvoice; } }

            /// <summary>
            /// Starts as an empty ZatcaInvInfo and is cleared in place by Dispose. Edits inside it
            /// reach views only through RefreshZatcaUI, because this is an auto-property.
            /// </summary>
            public ZatcaInvInfo Zatca { get; set; } = new ZatcaInvInfo();

            /// <summary>
            /// Starts as an empty ExportDetails and is cleared in place by Dispose. Unlike the Addr
            /// setter, the exportDetails setter keeps a null it is given.
            /// </summary>
            private ExportDetails _exportDetails = new ExportDetails();
            public ExportDetails exportDetails
            {
                get
                {
                    return _exportDetails;
                }
                set
                {
                    if (_exportDetails == value) return;

                    _exportDetails = value;
                    OnPropertyChanged("exportDetails");
                }
            }

            /// <summary>
            /// Sets ShownAddons from whether an address object exists. The final raise repeats the
            /// setter's own notification, so listeners hear ShownAddons even when its value did not
            /// change.
            /// </summary>
            public void ShownAddonSingle()
            {
                if (_Addr != null)
                {
                    ShownAddons = true;
                }
                else
                {
                    ShownAddons = false;
                }

                OnPropertyChanged("ShownAddons");
            }
            /// <summary>
            /// Newtonsoft calls a public ShouldSerialize{PropertyName} method before writing that
            /// property. Addr is left out while it serializes to {} under
            /// ZendeRixHelper.JsonSettings. The check serializes the object once here and then
            /// again for the real output.
            /// </summary>
            public bool ShouldSerializeAddr()
            {
                return JsonConvert.SerializeObject(this.Addr, ZendeRixHelper.JsonSettings) != "{}";
            }
            /// <summary>
            /// exportDetails follows the same rule: it is left out of the JSON while it serializes
            /// to {} with the same settings.
            /// </summary>
            public bool ShouldSerializeexportDetails()
            {
                return JsonConvert.SerializeObject(this.exportDetails, ZendeRixHelper.JsonSettings) != "{}";
            }
            /// <summary>
            /// Irn is left out while it serializes to {}, so a document never sent for an e-invoice
            /// carries no Irn block.
            /// </summary>
            public bool ShouldSerializeIrn()
            {
                return JsonConvert.SerializeObject(this.Irn, ZendeRixHelper.JsonSettings) != "{}";
            }
            /// <summary>
            /// Zatca is left out of the JSON under the same empty-object test.
            /// </summary>
            public bool ShouldSerializeZatca()
            {
                return JsonConvert.SerializeObject(this.Zatca, ZendeRixHelper.JsonSettings) != "{}";
            }

            /// <summary>
            /// Announces Zatca without replacing it. Zatca is an auto-property, so edits made
            /// inside its object reach bound views only through this call.
            /// </summary>
            public void RefreshZatcaUI()
            {
                OnPropertyChanged("Zatca");
            }

            /// <summary>
            /// Not saved. ShownAddonSingle sets it and Dispose clears it.
            /// </summary>
            [JsonIgnore]
            public bool ShownAddons
            {
                get
                {
                    return _shownAddon;
                }
                set
                {
                    if (_shownAddon == value) return;
                    _shownAddon = value;
                    OnPropertyChanged("ShownAddons");
                }
            }
            /// <summary>
            /// The vehicle numbers found in saved documents. LoadVehicleNumber fills it and
            /// SearchVehicleNumber searches it. It is not saved with the document.
            /// </summary>
            private List<string> _vehList = new List<string>();
            [JsonIgnore]
            public List<string> VehicleList
            {
                get
                {
                    return _vehList;
                }
                set
                {
                    if (_vehList == value) return;
                    _vehList = value;
                    OnPropertyChanged("VehicleList");
                }
            }


            /// <summary>
            /// Refills VehicleList in place from the distinct, non-empty Shipmentx.vehicleno values
            /// stored in moredetails. As an async void method it cannot be awaited by its caller.
            /// The list stays empty from the Clear until the query returns, and a search run in
            /// between finds nothing. Exceptions from the query do not reach the caller.
            /// </summary>
            public async void LoadVehicleNumber()
            {
                // Clearing keeps the same list object. The VehicleList setter would return early
                // for the same reference, so the explicit raise at the end is what tells bindings
                // the list changed.
                VehicleList.Clear();
                // ->> extracts the JSON value as unquoted text. COALESCE turns a missing key into
                // empty text, so the WHERE drops documents without a vehicle number, and DISTINCT
                // leaves one row per number.
                foreach (System.Data.DataRow d1 in (await PelbeVanDb.MySQLSelectAdaAsync($@"SELECT DISTINCT COALESCE(MoreDetails->>'$.Shipmentx.vehicleno', '') AS 'Vehicle' FROM moredetails WHERE COALESCE(MoreDetails->>'$.Shipmentx.vehicleno', '') != '';", true)).Rows)
                {
                    // Each row's Vehicle column is added as text. Because of DISTINCT in the
                    // query, the list holds no repeats.
                    VehicleList.Add(d1["Vehicle"].ToString());
                }
                // One raise after all rows are added, so bindings refresh once rather than per
                // row.
                OnPropertyChanged("VehicleList");
            }

            private string _TransId = "";
            private string _TransName = "";
            private string _VehType = "";

            private string _vehTypeMode = "";
            private string _TransMode = "";

            [DefaultValue("")]
            public string TransId
            {
                get
                {
                    return _TransId;
                }
                set
                {
                    if (_TransId == value) return;
                    _TransId = value;
                    OnPropertyChanged("TransId");
                }
            }
            [DefaultValue("")]
            public string TransName
            {
                get
                {
                    return _TransName;
                }
                set
                {
                    if (_TransName == value) return;
                    _TransName = value;
                    OnPropertyChanged("TransName");
                }
            }
            [DefaultValue(0)]
            public int Distance
            {
                get
                {
                    return _Distance;
                }
                set
                {
                    if (_Distance == value) return;
                    _Distance = value;
                    OnPropertyChanged("Distance");
                }
            }

            [DefaultValue("")]
            public string VehType
            {
                get
                {
                    return _VehType;
                }
                set
                {
                    if (_VehType == value) return;
                    _VehType = value;
                    OnPropertyChanged("VehType");
                }
            }
            [DefaultValue("")]
            public string VehTypeMode
            {
                get
                {
                    return _vehTypeMode;
                }
                set
                {
                    if (_vehTypeMode == value) return;
                    _vehTypeMode = value;
                    OnPropertyChanged("VehTypeMode");
                }
            }

            [DefaultValue("")]
            public string TransMode
            {
                get
                {
                    return _TransMode;
                }
                set
                {
                    if (_TransMode == value) return;
                    _TransMode = value;
                    OnPropertyChanged("TransMode");
                }
            }


            private string _Transport = "";

            [DefaultValue("")]
            public string Transportation
            {
                get
                {
                    return _Transport;
                }
                set
                {
                    if (_Transport == value) return;
                    _Transport = value;
                    OnPropertyChanged("Transportation");
                }
            }

            /// <summary>
            /// Starts as "B2C", which is also the value Dispose restores.
            /// </summary>
            private string _SupTyp = "B2C";

            [DefaultValue("")]
            public string SupTyp
            {
                get
                {
                    return _SupTyp;
                }
                set
                {
                    if (_SupTyp == value) return;
                    _SupTyp = value;
                    // Choosing B2C clears RCM, while any other supply type leaves RCM as it was.
                    // RCM is an auto-property that raises nothing, so a bound view shows the
                    // cleared flag only when the object is announced again.
                    if (_SupTyp == "B2C")
                    {
                        RCM = false;
                    }
                    OnPropertyChanged("SupTyp");
                }
            }


            /// <summary>
            /// Starts as an empty DispatchDetails, and the setter swaps a null for a new one.
            /// </summary>
            private DispatchDetails _DispatchDtls = new DispatchDetails();
            public DispatchDetails DispatchDtls
            {
                get
                {
                    return this._DispatchDtls;
                }
                set
                {
                    // This is a reference comparison, so only a different object replaces the
                    // current one and notifies.
                    if (this._DispatchDtls == value) return;
                    this._DispatchDtls = value is null ? new DispatchDetails() : value;
                    OnPropertyChanged("DispatchDtls");
                }
            }
            /// <summary>
            /// DispatchDtls is omitted from the JSON while it serializes to {}.
            /// </summary>
            public bool ShouldSerializeDispatchDtls()
            {
                return JsonConvert.SerializeObject(this.DispatchDtls, ZendeRixHelper.JsonSettings) != "{}";
            }


            /// <summary>
            /// Starts as an empty ShippingDetails. Unlike DispatchDtls, this setter stores a null
            /// as given, and ShallowCopy and Dispose test it for null before use.
            /// </summary>
            private ShippingDetails _ShippingDtls = new ShippingDetails();
            public ShippingDetails ShippingDtls
            {
                get
                {
                    return this._ShippingDtls;
                }
                set
                {
                    if (this._ShippingDtls == value) return;
                    this._ShippingDtls = value;
                    OnPropertyChanged("ShippingDtls");
                }
            }
            public bool ShouldSerializeShippingDtls()
            {
                return JsonConvert.SerializeObject(this.ShippingDtls, ZendeRixHelper.JsonSettings) != "{}";
            }


            /// <summary>
            /// Returns a clone whose dispatch, shipping and address parts are separate shallow
            /// copies. Everything else is copied field by field.
            /// </summary>
            public Shipment ShallowCopy()
            {
                // MemberwiseClone copies every field, including the PropertyChanged delegate. The
                // clone therefore starts with the original's subscribers, and the setter calls
                // below raise their notifications to them, with the clone as sender.
                Shipment oldCopy = (Shipment)this.MemberwiseClone();
                // The three address parts get their own shallow copies, so editing them on the
                // clone leaves the original's untouched. Irn, Zatca, exportDetails and VehicleList
                // stay the same objects as the original's.
                if (this.DispatchDtls != null)
                    oldCopy.DispatchDtls = this.DispatchDtls.ShallowCopy();
                if (this.ShippingDtls != null)
                    oldCopy.ShippingDtls = this.ShippingDtls.ShallowCopy();
                if (this.Addr != null)
                    oldCopy.Addr = this.Addr.ShallowCopy();
                return oldCopy;
            }

            /// <summary>
            /// Resets the shipment for the next document while keeping the same instance and the
            /// same nested objects, so existing bindings stay attached. Notifying setters are used,
            /// so each changed value raises its own notification; auto-properties change silently.
            /// </summary>
            public void Dispose()
            {
                CentralSyncId = "";
                AddToCentralSync = false;
                Interstate = false;
                IgstOnIntra = false;
                RCM = false;
                ExportInv = false;
                TransMode = "";
                SEZ = false;
                DeemedExp = false;
                ShipmentVia = "";
                LpoNo = "";
                AgentCom = 0;
                cardType = "";
                cardFeeP = 0;
                cardFeeAmt = 0;
                Transportation = "";
                datep = DateTime.Today;
                Time = "";
                VehTypeMode = "";
                TrnNo = "";
                ShownAddons = false;
                deliverypoint = "";
                ShipmentDetails = "";
                InvoiceMemo = "";
                ShipmentCharge = 0;
                roundoff = 0;
                ShownVehicleNumber = false;
                placep = "";
                // Goes through the vehicleno setter, which also runs SearchVehicleNumber and so
                // closes the suggestions.
                vehicleno = "";
                tranceport = "";
                // The address object is cleared in place, not replaced, so views bound to Addr
                // keep the same object.
                if (Addr != null)
                    Addr.Dispose();
                AgentId = "";
                TrackingNo = "";
                // exportDetails, Irn and Zatca are likewise cleared in place by their own Dispose.
                exportDetails.Dispose();
                Irn.Dispose();
                Zatca.Dispose();
                // Restores the starting supply type. Through the setter this also clears RCM
                // again.
                SupTyp = "B2C";
                if (DispatchDtls != null)
                    DispatchDtls.Dispose();
                if (ShippingDtls != null)
                    ShippingDtls.Dispose();
                TransId = "";
                TransName = "";
                Distance = 0;
                VehType = "";
                TransMode = "";
            }
        }
    
        public partial class OrderT : IDisposable, INotifyPropertyChanged
        {
            /// <summary>The bill format the document prints with.</summary>
            [DefaultValue("")] public string BillJson { get; set; } = "";
            /// <summary>The document this one was converted from: its table, number and mode.</summary>
            [DefaultValue("")] public string ConvertFromTable { get; set; } = "";
            [DefaultValue("")] public string ConvertFromRefNo { get; set; } = "";
            [DefaultValue("")] public string ConvertFromMode { get; set; } = "";
            /// <summary>Delivery notes made from this order, comma-separated, and its billing state ("Delivered").</summary>
            [DefaultValue("")] public string ConvertDeliveryDos { get; set; } = "";
            [DefaultValue("")] public string ConvertDeliveryBilling { get; set; } = "";
            /// <summary>The channel the order came through (Swiggy, Ecwid ...) and its id there.</summary>
            [DefaultValue("")] public string Via { get; set; } = "";
            [DefaultValue("")] public string ViaRef { get; set; } = "";
            /// <summary>The job card number, the floor id and the printer name of the order.</summary>
            [DefaultValue("")] public string JC { get; set; } = "";
            [DefaultValue("")] public string Flr { get; set; } = "";
            [DefaultValue("")] public string Prntr { get; set; } = "";
            /// <summary>The remote printer the order went to; 0 for none.</summary>
            [DefaultValue(0)] public int PrintID { get; set; }
            [DefaultValue("")] public string TimeZone { get; set; } = "";
            /// <summary>Group coupons issued with the bill, as text.</summary>
            [DefaultValue("")] public string GroupCoupons { get; set; } = "";
            /// <summary>Purchase invoices returned against this document.</summary>
            public List<string> ReturnPurchases { get; set; }
            /// <summary>Who saved the document, in which mode and when, oldest first.</summary>
            public List<SalesHistory> History { get; set; } = new();
            /// <summary>Items cancelled from the order.</summary>
            public List<CancelOrderItem> CancelItems { get; set; } = new();
            [DefaultValue(0d)] public double WalletCredit { get; set; }
            [DefaultValue(0d)] public double TotalDiscount { get; set; }
            [DefaultValue(0d)] public double PackingCharge { get; set; }
            /// <summary>The order is billed at the AC (air-conditioned section) prices; each line then carries its item's AC surcharge.</summary>
            [DefaultValue(false)] public bool AC { get; set; }

            /// <summary>
            /// A private field, so Newtonsoft's default handling does not save it. ShallowCopy
            /// carries its value over, and Dispose sets it back to 0.
            /// </summary>
            private int _splitCount;
            /// <summary>Counts the orders split off this one and returns the new count (1, 2 ...).</summary>
            public int AddSplitList() => ++_splitCount;

            /// <summary>
            /// Null means the getter computes the names. Any assigned text, including empty text,
            /// is returned as is until null is assigned again.
            /// </summary>
            private string _tableDisplayName;
            /// <summary>The order's tables by the names the floor plan gives them ("Window 1, T2").</summary>
            [JsonIgnore]
            public string TableDisplayName
            {
                // While nothing is assigned, the names are computed on every read. They follow
                // TableID and Flr, but no change is raised for TableDisplayName when those change.
                get => _tableDisplayName ?? GetTableDisplayNames(TableID, Flr);
                set => _tableDisplayName = value;
            }

            /// <summary>
            /// The shown names of comma-separated table ids: each id's custom name on the floor
            /// floorId (on any floor when floorId is empty), or the id itself where it has none.
            /// </summary>
            public static string GetTableDisplayNames(string tableIdsCsv, string? floorId)
            {
                // A blank id list gives empty text without reading the floor plan.
                if (string.IsNullOrWhiteSpace(tableIdsCsv)) return "";
                // A missing floor list becomes an empty one. With no floors, every id is shown as
                // itself.
                var floors = PelbevanPref._FloorList?.Data?.ToList() ?? new List<SingleFloor>();
                // The floor id is trimmed and compared with each floor's Id as text, so "3 " finds
                // the floor whose Id is 3. Without a match, floor stays null.
                var floor = string.IsNullOrWhiteSpace(floorId) ? null : floors.FirstOrDefault(f => f.Id.ToString() == floorId.Trim());
                // Ids are split on commas, trimmed, and empty pieces dropped: "T1, ,T2 " gives T1
                // and T2.
                var names = tableIdsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(id =>
                {
                    // When the floor is known, its GetTableName decides each id's shown name.
                    if (floor != null) return floor.GetTableName(id);
                    // A floor id was given but no floor has it. The ids are then shown unchanged
                    // rather than looked up on other floors.
                    if (!string.IsNullOrWhiteSpace(floorId)) return id;
                    // When no floor is given, the first floor whose GetTableName returns something
                    // other than the id supplies the name. If no floor does, FirstOrDefault yields
                    // null and the id itself is used.
                    var named = floors.Select(f => f.GetTableName(id)).FirstOrDefault(n => n != id);
                    return named ?? id;
                });
                // Example: ids T1 and T2 on a floor that names T1 "Window 1" and has no other name
                // for T2 give "Window 1, T2".
                return string.Join(", ", names);
            }

            /// <summary>Fixes the table names the print shows for this order from the floor plan.</summary>
            public static void ApplyCustomTableNamesForPrint(OrderT order)
            {
                // A null order is ignored.
                if (order == null) return;
                // Assigning the computed text fixes TableDisplayName. Later changes to TableID or
                // Flr no longer show until null is assigned.
                order.TableDisplayName = GetTableDisplayNames(order.TableID, order.Flr);
            }

            /// <summary>A copy with its own lists, so changes to the copy's history or cancellations stay with it.</summary>
            public OrderT ShallowCopy()
            {
                // Copies every field. Strings and numbers are then independent in the copy, while
                // reference members stay shared unless replaced below.
                var copy = (OrderT)MemberwiseClone();
                // Drops the subscribers copied from the original, so changes on the copy notify
                // only handlers attached to the copy.
                copy.PropertyChanged = null;
                // Booking tables, history and cancellations become new lists holding the same
                // items, and a null list becomes an empty one.
                copy._BookingTables = _BookingTables?.ToList() ?? new List<string>();
                copy.History = History?.ToList() ?? new List<SalesHistory>();
                copy.CancelItems = CancelItems?.ToList() ?? new List<CancelOrderItem>();
                // ReturnPurchases stays null when the original's is null. Files and TotalCancel
                // remain the same objects as the original's.
                copy.ReturnPurchases = ReturnPurchases?.ToList();
                return copy;
            }

            /// <summary>Clears the order for the next document; the instance stays usable.</summary>
            public void Dispose()
            {
                // Writes the backing fields directly, so no per-property notifications fire during
                // the reset. The single raise at the end covers them.
                _orderType = ""; _OrderDate = null; _OrderDetails = ""; _ordernote = ""; _status = "";
                _orderPhoneNo = ""; _TableID = ""; _OrderStatus = ""; _Orderagent = ""; _OrderTime = ""; _KotNo = "";
                _Refid = ""; _BookingDelivery = ""; _RefererId = ""; _BookingDatetxt = ""; _RemDate = "";
                // A new list is assigned instead of calling Clear, so a list obtained earlier from
                // BookingTables keeps its entries. TableID is reset as a field and is not derived
                // from the new list here.
                _BookingDetailstxt = ""; _BookingTableNo = ""; _BookingTables = new List<string>();
                _BookingAgent = ""; _CaptainName = ""; _BookingWaiter = ""; _BookingDeliveryBoy = ""; _Agentboy = "";
                _BookingStatus = ""; _BookingNote = ""; _BookingPhone = ""; _cost_center = ""; _AdvAcc = ""; _AdvCCC = "";
                // default gives the enum's zero value for both bill modes.
                _PrevInvno = ""; _PrevTable = ""; _PrevMode = default; _SplitInvno = ""; _SplitMode = default; _PrevDate = ""; _RtnAcc = "";
                BillJson = ""; ConvertFromTable = ""; ConvertFromRefNo = ""; ConvertFromMode = ""; ConvertDeliveryDos = ""; ConvertDeliveryBilling = "";
                Via = ""; ViaRef = ""; JC = ""; Flr = ""; Prntr = ""; PrintID = 0; TimeZone = ""; GroupCoupons = "";
                // ReturnPurchases goes back to null, while history and cancellations start again
                // as empty lists.
                ReturnPurchases = null; History = new List<SalesHistory>(); CancelItems = new List<CancelOrderItem>();
                WalletCredit = 0; TotalDiscount = 0; PackingCharge = 0; AC = false; _splitCount = 0;
                // An empty property name tells INotifyPropertyChanged listeners that every
                // property may have changed, so bound views read all values again.
                OnPropertyChanged(string.Empty);
            }

            // Backing fields of the order properties below.
            private string _AdvAcc = "";
            private string _AdvCCC = "";
            private string _Agentboy = "";
            private string _BookingAgent = "";
            private string _BookingDatetxt = "";
            private string _BookingDelivery = "";
            private string _BookingDeliveryBoy = "";
            private string _BookingDetailstxt = "";
            private string _BookingNote = "";
            private string _BookingPhone = "";
            private string _BookingStatus = "";
            private string _BookingTableNo = "";
            private List<string> _BookingTables = new();
            private string _BookingWaiter = "";
            private string _CaptainName = "";
            private string _KotNo = "";
            private DateTime? _OrderDate;
            private string _OrderDetails = "";
            private string _OrderStatus = "";
            private string _OrderTime = "";
            private string _Orderagent = "";
            private string _PrevDate = "";
            private string _PrevInvno = "";
            private ZendeRix.Constants.BillMode _PrevMode;
            private string _PrevTable = "";
            private string _RefererId = "";
            private string _Refid = "";
            private string _RemDate = "";
            private string _RtnAcc = "";
            private string _SplitInvno = "";
            private ZendeRix.Constants.BillMode _SplitMode;
            private string _TableID = "";
            private string _cost_center = "";
            private string _orderPhoneNo = "";
            private string _orderType = "";
            private string _ordernote = "";
            private string _status = "";

            public event PropertyChangedEventHandler? PropertyChanged;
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
            /// Picks the order type a new order starts with. That is the runtime preference if the
            /// organisation's POS rules enable that type. Otherwise it is the first enabled type in
            /// the order Table Order, Home Delivery, Take Away, Online Order, and empty text when
            /// none is enabled.
            /// </summary>
            private static string FindActiveOrderType()
            {
                // Without runtime settings the preference falls back to Table Order.
                string prefType = PelbevanPref._runtime is null ? "Table Order" : PelbevanPref._runtime.OrderType;

                // Example: the preference is Take Away, but take-away and table orders are
                // disabled and delivery is enabled. The four preference checks and the Table Order
                // check fail, and the method returns Home Delivery.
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
            /// Read and written through DateTimeToDateStringConverter. Null means no order date,
            /// and Dispose restores null.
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
            /// OnBookingTableChanged also writes it from BookingTables. A direct assignment is
            /// overwritten the next time the booking tables change.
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
            /// The tables booked for the order. Assigning a new list derives TableID from it
            /// through OnBookingTableChanged.
            /// </summary>
            public List<string> BookingTables
            {
                get
                {
                    return this._BookingTables;
                }
                set
                {
                    // This is a reference comparison. Assigning back the same list after editing
                    // it returns here without updating TableID, so in-place edits need a call to
                    // OnBookingTableChanged or ClearBookingTables afterwards.
                    if (this._BookingTables == value) return;
                    this._BookingTables = value;
                    OnBookingTableChanged();
                }
            }

            /// <summary>
            /// Empties the list in place and then derives TableID, which becomes empty text.
            /// </summary>
            public void ClearBookingTables()
            {
                BookingTables.Clear();
                OnBookingTableChanged();
            }
            /// <summary>
            /// Newtonsoft asks this before writing BookingTables, so an empty list is left out of
            /// the JSON.
            /// </summary>
            public bool ShouldSerializeBookingTables()
            {
                return BookingTables.Count > 0;
            }
            /// <summary>
            /// Announces BookingTables and rebuilds TableID from it, sorted and joined with ", ".
            /// An empty list gives an empty TableID. After an in-place edit of the list, calling
            /// this brings TableID in line.
            /// </summary>
            public void OnBookingTableChanged()
            {
                OnPropertyChanged("BookingTables");
                if (_BookingTables.Count > 0)
                {
                    // Sorts with the default string comparer, not by number: ["T3", "T10", "T1"]
                    // gives "T1, T10, T3".
                    TableID = string.Join(", ", _BookingTables.OrderBy(x => x));
                }
                else
                {
                    TableID = "";
                }
                // The TableID setter already notifies on a change. This repeat makes listeners
                // hear TableID even when the joined text stayed the same.
                OnPropertyChanged("TableID");
            }

            /// <summary>
            /// The tables in list order, joined by "," without spaces, unlike the sorted ", " form
            /// in TableID. Being read-only, it is written to JSON but cannot be read back from it.
            /// </summary>
            [DefaultValue("")]
            public string BookingTablex
            {
                get
                {
                    return string.Join(",", BookingTables);
                }
            }
            /// <summary>
            /// The staff id of the booking agent. Each change also looks up that staff member's
            /// name into Orderagent through OnBookingAgentChanged.
            /// </summary>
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
            /// Runs from the BookingAgent setter without being awaited, so Orderagent can be set
            /// after the setter has returned, once the employee list has loaded. Exceptions raised
            /// after the await do not reach the setter's caller.
            /// </summary>
            public async void OnBookingAgentChanged()
            {
                OnPropertyChanged("BookingAgent");
                // A null LastUpdatedTime is taken as the list never having been loaded and
                // triggers one load before the lookup.
                if (PelbevanPref._hrmModel.LastUpdatedTime == null)
                {
                    await PelbevanPref._hrmModel.LoadEmployeeList();
                }
                // With no active employees, or with no agent id (the next check), Orderagent keeps
                // what it held, including the name of an earlier agent.
                if (!PelbevanPref._hrmModel.ActiveEmployeeList.Any())
                {
                    return;
                }
                if (_BookingAgent == "")
                {
                    return;
                }
                // Searches the whole EmployeeList, not only the active employees, and takes the
                // first record whose id_staff_reg equals the agent id. Without a match, Orderagent
                // is left unchanged.
                if (PelbevanPref._hrmModel.EmployeeList.Where(x => x.id_staff_reg == _BookingAgent).Count() > 0)
                {
                    Orderagent = PelbevanPref._hrmModel.EmployeeList.Where(x => x.id_staff_reg == _BookingAgent).First().FullName;
                }
            }
            /// <summary>
            /// Captain, Waiter, DelvryBoy and Agent are saved under these property names, but they
            /// are stored in the _CaptainName, _BookingWaiter, _BookingDeliveryBoy and _Agentboy
            /// fields, which Dispose resets.
            /// </summary>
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
            /// JsonIgnore keeps the previous table out of the saved JSON, unlike PrevInvno and
            /// PrevDate.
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
            /// Assigning the current mode does nothing. No converter attribute is set here, unlike
            /// on SplitMode.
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
            /// Read and written through CustomBillmodeConverter.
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

            /// <summary>The files attached to the document (kept in its moredetails).</summary>
            public ObservableCollection<AttachmentFiles> Files { get; set; } = new();

            /// <summary>Where the attachments are kept: one folder per document number, and a pending folder before saving.</summary>
            private static string AttachmentRoot => Path.Combine(AppContext.BaseDirectory, "attachments", "purchase");

            /// <summary>
            /// Files attached before the document has a number wait here. MoveFiles takes them out
            /// once a number is known.
            /// </summary>
            private static string PendingFolder => Path.Combine(AttachmentRoot, "_pending");

            /// <summary>Copies <paramref name="filePath"/> to the pending folder and lists it; a missing file is ignored.</summary>
            public void AddFiles(string filePath, string userId)
            {
                // Blank paths and files that no longer exist are ignored, and nothing is added to
                // Files.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
                // CreateDirectory does nothing when the folder already exists, so it can run on
                // every add.
                Directory.CreateDirectory(PendingFolder);
                string name = Path.GetFileName(filePath);
                // A 32-hex-digit GUID prefix ("N" format) keeps files with the same name apart in
                // the shared pending folder: report.pdf becomes <guid>_report.pdf.
                string target = Path.Combine(PendingFolder, Guid.NewGuid().ToString("N") + "_" + name);
                // The file is copied, not moved, so the user's file stays where it was.
                // Overwriting is allowed, although the GUID prefix makes a name clash unlikely.
                File.Copy(filePath, target, true);
                // FileName keeps the original name for display and FilePath points at the pending
                // copy. A null user id is stored as empty text.
                Files.Add(new AttachmentFiles { FileName = name, FilePath = target, UserId = userId ?? "", IsPending = true });
                // The ObservableCollection already announces the add. This raise also notifies
                // bindings on the Files property itself.
                OnPropertyChanged(nameof(Files));
            }

            /// <summary>Moves the pending attachments into the folder of document <paramref name="docNo"/>.</summary>
            public void MoveFiles(string docNo)
            {
                // Without a document number the pending files stay where they are.
                if (string.IsNullOrWhiteSpace(docNo)) return;
                // Characters not allowed in file names are removed, not replaced. Splitting on
                // them and joining the pieces turns "INV/7" into "INV7", so "INV/7" and "INV7"
                // share one folder.
                string folder = Path.Combine(AttachmentRoot, string.Concat(docNo.Split(Path.GetInvalidFileNameChars())));
                // ToList takes a snapshot of the pending entries before any is changed. Entries
                // already moved are not pending and are skipped.
                foreach (var f in Files.Where(x => x.IsPending).ToList())
                {
                    // A pending entry whose copy has vanished stays pending and keeps its old
                    // path.
                    if (!File.Exists(f.FilePath)) continue;
                    // The folder is created only when there is at least one file to move into it.
                    Directory.CreateDirectory(folder);
                    // The GUID-prefixed name is kept, so same-named files from different adds do
                    // not overwrite each other in the document folder.
                    string target = Path.Combine(folder, Path.GetFileName(f.FilePath));
                    // Path and pending flag change only after the move succeeds. A failing move
                    // throws to the caller and leaves the entry pending, and entries already moved
                    // keep their new state.
                    File.Move(f.FilePath, target, true);
                    f.FilePath = target;
                    f.IsPending = false;
                }
                OnPropertyChanged(nameof(Files));
            }

            /// <summary>Takes the file off the document; a pending copy is deleted (a saved one stays until the document is saved again).</summary>
            public void RemoveFiles(AttachmentFiles file)
            {
                // A null entry is ignored.
                if (file == null) return;
                Files.Remove(file);
                // Only pending copies are deleted here. A file already moved to the document
                // folder stays on disk.
                if (file.IsPending && File.Exists(file.FilePath))
                {
                    // An IOException, such as a file still open elsewhere, is swallowed, so the
                    // entry is gone from the list anyway. Other exceptions, such as missing
                    // permission, propagate after the entry was removed.
                    try { File.Delete(file.FilePath); } catch (IOException) { }
                }
                OnPropertyChanged(nameof(Files));
            }

            /// <summary>
            /// The cancellation of the whole order (remark, user, time), kept in the order's
            /// moredetails; the cancelled-items report copies it onto each item of a disabled bill.
            /// Null (and left out of the JSON) while the order was not cancelled as a whole.
            /// </summary>
            [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
            public CancelOrderItem TotalCancel { get; set; }
        }

        public partial class BookingDetails : INotifyPropertyChanged, IDisposable
            {
            /// <summary>The slot: its id and its start and end as "yyyy-MM-dd HH:mm:ss" text.</summary>
            public int id { get; set; }
            /// <summary>
            /// Start and end are held as text. The DateTime views below parse them on every read.
            /// </summary>
            public string start { get; set; } = "";
            public string end { get; set; } = "";

                public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
                protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
                    => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                private int _available;
                private bool _dis;
            private string _start = "";
            private string _end = "";

            /// <summary>
            /// True marks a slot that is already booked. SetAvailableSlot sets it together with
            /// available 0.
            /// </summary>
            public bool dis { get { return _dis; } set { if (_dis == value) return; _dis = value; OnPropertyChanged(nameof(dis)); } }
            /// <summary>
            /// SetAvailableSlot sets 1 for a free slot and 0 for a booked one.
            /// </summary>
            public int available { get { return _available; } set { if (_available == value) { return; } _available = value; OnPropertyChanged(nameof(available)); } }

            /// <summary>
            /// 12-hour clock with an AM/PM designator ("hh" and "tt"), so 14:30 shows as 02:30 PM.
            /// The designator text follows the current culture.
            /// </summary>
            [JsonIgnore]
            public string SlotsTimeToTime
                {
                get
                    {
                    return StartDateTime.ToString("dd-MM-yyyy hh:mm tt") + " to " + EndDateTime.ToString("dd-MM-yyyy hh:mm tt");
                    }
                }
            /// <summary>
            /// DateTime.Parse uses the current culture and accepts many formats, and empty text
            /// gives null. As a public getter without JsonIgnore, it is also written into the JSON.
            /// </summary>
            public DateTime? startTime
                {
                get
                    {
                    if (start.Any())
                        {
                        return DateTime.Parse(start.ToString());
                        }
                    return null;
                    }
                }
            /// <summary>
            /// Parses start exactly as "yyyy-MM-dd HH:mm:ss" with the invariant culture on every
            /// read. An empty or differently formatted start throws FormatException, and so do
            /// SlotsTimeToTime, marginLeft and width, which read it.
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
            /// Because SetAvailableSlot moves an overnight end to the next day, 22:00 to 02:00
            /// gives four hours rather than a negative span.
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
            /// The horizontal offset on a day timeline scaled at 100 units per hour, plus a 2-unit
            /// inset. A start at 09:30 gives 9 × 100 + 30 × 1.667 + 2 = 952.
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
            /// The length in the same 100-per-hour scale, less 2 units. A 90-minute slot gives 90 ×
            /// 1.667 − 2 = 148, so neighbouring slots keep a gap.
            /// </summary>
            [JsonIgnore]
            public double width
                {
                get
                    {
                    return ((EndDateTime - StartDateTime).TotalMinutes * (100 / 60.0)) - 2;
                    }
                }
            /// <summary>
            /// Slots start visible, and Dispose makes them visible again.
            /// </summary>
            private bool _showSlot = true;
            [JsonIgnore]
            public bool ShowSlot { get { return _showSlot; } set { if (_showSlot == value) { return; } _showSlot = value; OnPropertyChanged(nameof(ShowSlot)); } }


            // As a line's booking (moredetails.bookingX) it also holds the booked slots, the
            // check-ins and check-outs, the members it is for and the booking unit.
            public List<BookingDetails> slot { get; set; } = new();
            public List<CheckInCheckOut> chk { get; set; } = new();
            public BookingMembers members { get; set; } = new();
            /// <summary>The slots picked on the bill.</summary>
            public ObservableCollection<SlotDateTimeVisible> SlotStartDate { get; set; } = new();
            /// <summary>The booking unit's id (PelbevanPref._bookingMain.data).</summary>
            public int unit { get; set; }
            private bool _isSlotVisible;
            [JsonIgnore]
            public bool IsSlotVisible { get { return _isSlotVisible; } set { if (_isSlotVisible == value) { return; } _isSlotVisible = value; OnPropertyChanged(nameof(IsSlotVisible)); } }
            private bool _showBookingList;
            [JsonIgnore]
            public bool ShowBookingList { get { return _showBookingList; } set { if (_showBookingList == value) { return; } _showBookingList = value; OnPropertyChanged(nameof(ShowBookingList)); } }
            /// <summary>The days picked in the booking calendar and those of them with a free slot.</summary>
            [JsonIgnore] public List<DateTime> SelectedDates { get; set; } = new();
            [JsonIgnore] public List<DateTime> availableDays { get; set; } = new();

            /// <summary>
            /// Fills <see cref="slot"/> with the booking unit's slots on each picked day (the
            /// unit's slots of that week day, "sun" .. "sat"), each marked dis when a bill or order
            /// already books it, and <see cref="availableDays"/> with the picked days that have slots.
            /// </summary>
            public async Task SetAvailableSlot()
            {
                // availableDays is cleared first and refilled below. SelectedDates is left as the
                // caller set it.
                availableDays.Clear();
                // Slots are collected into a new list that is assigned at the end, so the old slot
                // list stays in place while the queries run.
                var found = new List<BookingDetails>();
                // The unit is looked up by id among the loaded booking units. Without loaded units
                // or a matching id, the loop is skipped and slot ends up empty.
                var unitDef = ZendeRix.Models.Sealed.PelbevanPref._bookingMain?.data?.FirstOrDefault(u => u.id == unit);
                if (unitDef != null)
                {
                    // The time of day is dropped and repeats removed, so two picks on the same day
                    // are handled once, in date order.
                    foreach (var date in SelectedDates.Select(d => d.Date).Distinct().OrderBy(d => d))
                    {
                        // The first three letters of the DayOfWeek name, which are English in
                        // every culture: Sunday gives "Sun". That tag is compared
                        // case-insensitively with the unit's day tags such as "sun".
                        string tag = date.DayOfWeek.ToString().Substring(0, 3);
                        var day = unitDef.days.FirstOrDefault(d => string.Equals(d.day, tag, StringComparison.OrdinalIgnoreCase));
                        // Days with no entry or no slots for the unit are left out of both
                        // availableDays and slot.
                        if (day == null || day.slot.Count == 0) continue;
                        availableDays.Add(date);
                        foreach (var s in day.slot)
                        {
                            // The slot's clock times are placed on the picked day, so a 09:30 to
                            // 11:00 slot becomes that day's 09:30 to 11:00. The date parts of
                            // s.from and s.to are not used.
                            DateTime from = date + s.from.TimeOfDay, to = date + s.to.TimeOfDay;
                            // An end at or before the start is taken as the next day: 22:00 to
                            // 02:00 ends on the following day, and equal times give a 24-hour
                            // slot.
                            if (to <= from) to = to.AddDays(1);
                            // The query below compares this text with the starts saved in bookings
                            // as strings, so both must use exactly this format.
                            string startText = from.ToString("yyyy-MM-dd HH:mm:ss");
                            // One query per slot, each awaited in turn. It counts orders, and
                            // sales_items rows whose BillStatus is not 'Disable', whose valid
                            // moredetails JSON has bookingX.unit equal to this unit and a
                            // bookingX.slot[*].start equal to this start. Unit and start go in as
                            // parameters, and any count above zero marks the slot booked.
                            bool booked = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                                "SELECT COUNT(*) FROM (SELECT `moredetails` FROM `orders` UNION ALL SELECT `moredetails` FROM `sales_items` WHERE `BillStatus` != 'Disable') b " +
                                "WHERE JSON_VALID(b.`moredetails`) AND b.`moredetails`->>'$.bookingX.unit' = @unit " +
                                "AND JSON_SEARCH(b.`moredetails`, 'one', @start, NULL, '$.bookingX.slot[*].start') IS NOT NULL;",
                                new Dictionary<string, object?> { ["@unit"] = unit.ToString(), ["@start"] = startText }, "")) > 0;
                            // Booked slots get available 0 and dis true, free slots available 1
                            // and dis false. The end is written in the same format as the start.
                            found.Add(new BookingDetails { id = s.id, start = startText, end = to.ToString("yyyy-MM-dd HH:mm:ss"), available = booked ? 0 : 1, dis = booked });
                        }
                    }
                }
                // A new list reference, announced explicitly together with availableDays, since
                // neither is a notifying property.
                slot = found;
                OnPropertyChanged(nameof(slot));
                OnPropertyChanged(nameof(availableDays));
            }

            /// <summary>
            /// Field-by-field clone only. slot, chk, members, SlotStartDate and the date lists stay
            /// shared with the original, as do its PropertyChanged subscribers.
            /// </summary>
            public BookingDetails ShallowCopy()
                {
                return (BookingDetails)MemberwiseClone();
                }

            /// <summary>
            /// Resets only the slot's own id, times, availability and ShowSlot. The booking lists,
            /// unit, dis and the other visibility flags keep their values.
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
        /// A slot number with rfid, cusin and cusout texts. Each setter raises its change only when
        /// the value differs.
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
            /// Resets all four fields through their setters, so each change is announced.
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
        /// A row of an item's sales history, with quantity and selling price kept as display text
        /// rather than numbers.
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

        /// <summary>
        /// Holds the rows for binding. The ObservableCollection announces adds and removals itself.
        /// </summary>
        public class HistoryItemList
            {
            public ObservableCollection<HistoryItem> historyItems { get; set; } = new ObservableCollection<HistoryItem>();
            }

        /// <summary>
        /// A row of an item's purchase history, with tax, quantity, discount, buying price and cost
        /// with tax as numbers.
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

        /// <summary>One save of a document: the mode it was saved in, when, by whom, from which install.</summary>
        public class SalesHistory
            {
            public string mode { get; set; } = "";
            public string time { get; set; } = "";
            public string user { get; set; } = "";
            public int pelbevanId { get; set; }
            }

        /// <summary>An item taken off an order: what it was, how many, why, by whom and when.</summary>
        public class CancelOrderItem
            {
            public string uid { get; set; } = "";
            public string name { get; set; } = "";
            public double price { get; set; } = 0;
            public double qty { get; set; } = 0;
            /// <summary>Tax rate of the item.</summary>
            public double tx { get; set; } = 0;
            /// <summary>How many were cancelled, and how many are left on the order.</summary>
            public double cancelledQty { get; set; } = 0;
            public double currentQty { get; set; } = 0;
            /// <summary>The whole order was cancelled, not only this item.</summary>
            public bool FullCancel { get; set; } = false;
            public string remark { get; set; } = "";
            public string user { get; set; } = "";
            public string time { get; set; } = "";
            /// <summary>The quantities and the user as the cancelled-items report shows them.</summary>
            [JsonIgnore] public double DisplaySalesCount => qty;
            /// <summary>
            /// For a whole-order cancellation that recorded no cancelled quantity, the full qty
            /// counts as cancelled. With qty 3, FullCancel set and cancelledQty 0, the report shows
            /// 3 cancelled and 0 left. A partial cancel of 1 out of 3 with currentQty 2 shows 1 and
            /// 2.
            /// </summary>
            [JsonIgnore] public double DisplayCancelledQty => FullCancel && cancelledQty == 0 ? qty : cancelledQty;
            [JsonIgnore] public double DisplayCurrentQty => FullCancel ? 0 : currentQty;
            /// <summary>
            /// Any remark is appended in brackets: user "cashier" with remark "wrong item" shows
            /// "cashier (wrong item)", and without a remark just "cashier".
            /// </summary>
            [JsonIgnore] public string DisplayUser => string.IsNullOrEmpty(remark) ? user : user + " (" + remark + ")";
            }

        /// <summary>A stock transfer in an item's history: which way it went and at what price.</summary>
        public class HistoryItem2
            {
            public DateTime Date { get; set; }
            public string TransferId { get; set; } = "";
            /// <summary>"in" or "out".</summary>
            public string Type { get; set; } = "";
            public string Location { get; set; } = "";
            public string FromLocation { get; set; } = "";
            public double Qty { get; set; } = 0;
            public double TransferPrice { get; set; } = 0;
            public double Tax { get; set; } = 0;

            /// <summary>
            /// All fields are strings, numbers and a DateTime, so the copy does not share anything
            /// that can be changed in place.
            /// </summary>
            public HistoryItem2 ShallowCopy()
                {
                return (HistoryItem2)MemberwiseClone();
                }
            }

        public class HistoryItemList1
            {
            public ObservableCollection<HistoryItem1> historyItems1 { get; set; } = new ObservableCollection<HistoryItem1>();
            }

        /// <summary>
        /// One credit invoice row: date as text, invoice number, customer name and grand total.
        /// </summary>
        public class InvCreditModel
            {
            public string Date { get; set; } = "";
            public string InvoiceNo { get; set; } = "";
            public string CusName { get; set; } = "";
            public double GTotal { get; set; } = 0;

            /// <summary>
            /// Only strings and a number, so the clone is independent of the original.
            /// </summary>
            public InvCreditModel ShallowCopy()
                {
                return (InvCreditModel)MemberwiseClone();
                }
            }

        /// <summary>
        /// State of a credit invoice report: the date range, the selected customer, the invoice
        /// rows with their grand total, and whether printing and export are allowed.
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
            /// Adds a copy, so later changes to the passed row do not alter the list. GrandTotal is
            /// announced because it is computed from the rows.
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
                    // Summed on each read and rounded to 4 decimals: rows of 10.123456 and 5 give
                    // 15.1235. Rows added straight to ivnList rather than through
                    // LoadCreditinvoice do not announce GrandTotal.
                    return Math.Round(ivnList.Sum(x => x.GTotal), 4);
                    }
                }
            [JsonIgnore]
            public bool PrintView { get=>_printView; set { if(_printView == value) { return; } _printView = value; OnPropertyChanged(nameof(PrintView)); } }
            [JsonIgnore]
            public bool ExcelView { get => _ExcelView; set { if (_ExcelView == value) { return; } _ExcelView = value; OnPropertyChanged(nameof(ExcelView)); } }
            /// <summary>
            /// Read from the access limits once, when the list object is created. A later
            /// permission change shows only if PrintView or ExcelView is set.
            /// </summary>
            private bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
            private bool _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;

            /// <summary>
            /// FromDate starts at the report start date that ZendeRixHelper derives from the
            /// current time, and ToDate starts at today.
            /// </summary>
            private DateTime _fromDate = ZendeRix.cs.ZendeRixHelper.GetReportStartDate(DateTime.Now);
            public DateTime FromDate { get { return _fromDate; } set { if (_fromDate == value) { return; } _fromDate = value; OnPropertyChanged(nameof(FromDate)); } }

            private DateTime _ToDate = DateTime.Today;
            public DateTime ToDate { get { return _ToDate; } set { if (_ToDate == value) { return; } _ToDate = value; OnPropertyChanged(nameof(ToDate)); } }

            private string _customer ="";
            public string CustomerName { get; set; } = "";
            public string Customer { get { return _customer; } set { if (_customer == value) { return; } _customer = value; OnPropertyChanged(nameof(Customer)); } }


            /// <summary>
            /// The getter creates an empty CustomerModel on first read, so it never returns null.
            /// Setting a non-null customer copies its Name into Customer and CustomerName, while
            /// setting null keeps the previous names.
            /// </summary>
            public CustomerModel SelectCustomer { get { return _selectCustomer ?? (_selectCustomer = new CustomerModel()); } set { if (_selectCustomer == value) { return; } _selectCustomer = value; OnPropertyChanged(nameof(SelectCustomer)); if (value != null) { Customer=value.Name;CustomerName = value.Name;  OnPropertyChanged(nameof(Customer)); OnPropertyChanged(nameof(CustomerName)); } } }

            private string _customerId ="";
            public string CustomerId { get { return _customerId; } set { if (_customerId == value) { return; } _customerId = value; OnPropertyChanged(nameof(CustomerId)); } }
            public ObservableCollection<InvCreditModel> ivnList { get; set; } = new ObservableCollection<InvCreditModel>();
            }

        /// <summary>
        /// Extra details of a line: a description, a price, a duration text, two optional dates wty
        /// and gty, and an agent id.
        /// </summary>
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
            /// Clears the price, description and agent id. dur, wty and gty keep their values.
            /// </summary>
            public void Dispose()
                {
                BPrice = 0;
                Des = "";
                agentId = "";
                }
            }

        /// <summary>
        /// Totals of a VAT report: sales and purchase sums with their return counterparts, expense
        /// and import VAT, and the report's date range as text.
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
            /// Sales tax plus return sales tax, rounded to the currency's decimal places. It reads
            /// PelbevanPref._runtime on every access, as do the other computed totals here.
            /// </summary>
            public double TotalSalesTaxAmount
                {
                get
                    {
                    return Math.Round(Sum_Gst_sales + RetunSum_Gst_sales, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    }
                }
            public double TotalPurchaseTaxAmount
                {
                get
                    {
                    return Math.Round(Sum_Gst_purchase + ReturnSum_Gst_purchase, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    }
                }
            public double TotalExpenceVat { get; set; } = 0;
            public double TotalExpence { get; set; } = 0;
            public double TotalImportVat { get; set; } = 0;
            public double TotalExpense { get; set; } = 0;
            /// <summary>
            /// Net VAT is sales tax minus purchase tax minus expense VAT. The first two are already
            /// rounded, and the result is rounded again: with 2 decimals, 140.26 − 90.10 − 5.00
            /// gives 45.16.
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
            /// Zeros the eight non-return sums. The return sums, taxable purchase amounts, expense
            /// and import figures and the dates keep their values.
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
        /// The bills listed for reprinting, held as one observable collection.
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
            /// Clears the current collection in place, then swaps in a new empty one without a
            /// notification. Views bound to DataRePrint keep the old collection, which is now
            /// empty.
            /// </summary>
            public void Dispose()
                {
                DataRePrint.Clear();
                _DataRePrint = new ObservableCollection<ReprintData>();
                }
            }

        /// <summary>
        /// A bill listed for reprinting: its invoice number, the table it is kept in, the customer,
        /// the total, and the print and printer texts.
        /// </summary>
        public class ReprintData:INotifyPropertyChanged
            {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            public string InvoiceNo { get; set; } = "";
            /// <summary>The table the bill is kept in (sales_items, orders, estimate ...).</summary>
            public string Table { get; set; } = "";
            public string Customer { get; set; } = "";
            public double Total { get; set; } = 0;
            public string print { get; set; } = "";
            public string c { get; set; } = "";
            public string printer { get; set; } = "";
            public ReprintData ShallowCopy()
                {
                
                return (ReprintData)MemberwiseClone();
                }
            }

        public partial class Customer : IDisposable, INotifyPropertyChanged
            {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            private string _cosid = "";
            /// <summary>
            /// Setting the customer id also announces IsCustomerSelected and BgColor, which are
            /// both computed from it.
            /// </summary>
            public string cosid { get { return _cosid; } set { if (_cosid == value) { return; } _cosid = value; OnPropertyChanged(nameof(cosid));OnPropertyChanged(nameof(IsCustomerSelected)); OnPropertyChanged(nameof(BgColor)); } }

            /// <summary>
            /// True once a customer id is set. Empty or null means there is no customer on the
            /// bill.
            /// </summary>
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
            /// Rounded to 4 decimals after the equality check. Assigning 1.23456 stores 1.2346, and
            /// assigning 1.23456 again compares unequal and notifies again.
            /// </summary>
            public double Credit { get { return _Credit; } set { if (_Credit == value) { return; } _Credit =Math.Round(value,4); OnPropertyChanged(nameof(Credit)); } }
            private double _Bal;
            /// <summary>
            /// Stored unrounded. A change runs OnBalanceChanged.
            /// </summary>
            public double Balance { get { return _Bal; } set { if (_Bal == value) { return; } _Bal = value; OnBalanceChanged(); } }

            /// <summary>
            /// Announces the balance together with CreditColor, which reads it, and also
            /// LoyaltyPoints and IsCustomerSelected.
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

            /// <summary>
            /// A balance of zero or more shows green, a negative one red.
            /// </summary>
            public string CreditColor {
                get
                    {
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
            /// <summary>What the customer still owes on earlier bills (set when the bill's customer is loaded).</summary>
            public double DueAmount { get; set; }
            /// <summary>The customer holds a loyalty card (has a loyalty id).</summary>
            [JsonIgnore] public bool HasLoyaltyCard => !string.IsNullOrWhiteSpace(loyalityid);
            /// <summary>
            /// Without a customer, the background follows the dark or light theme setting; with any
            /// customer, it is Gold. It is announced only from the cosid setter, so a theme change
            /// shows after the next cosid change or a full refresh.
            /// </summary>
            public string BgColor { get { if (_cosid == "") { return SettingsModel._PelbevanSet.IsDarkTheme ? "#FF2E2E2E" : "#FFEFEFEF"; } else { return "Gold"; } } }

            private bool _ShowBookingForList;
            public bool ShowBookingForList { get { return _ShowBookingForList; } set { if (_ShowBookingForList == value) { return; } _ShowBookingForList = value;OnPropertyChanged(nameof(ShowBookingForList)); } }
            public string CentralBranchId { get; set; } = "";
            private string _more = "";

            /// <summary>
            /// A change of the More text also parses it into mores when it is valid JSON. Text that
            /// fails the check leaves mores as it was.
            /// </summary>
            public string More { get { return _more; } set { if(_more == value) { return; }  _more = value; OnPropertyChanged(nameof(More));if (ZendeRix.cs.ZendeRixHelper.IsValidJson(More)) { mores = JsonConvert.DeserializeObject<CusMoreLis>(More); }; } }

            private CusMoreLis _mores = new CusMoreLis();
            public CusMoreLis mores { get { return _mores; } set { if (_mores == value) { return; } _mores = value; OnPropertyChanged(nameof(mores)); } }
            private bool _IsBalLoading;
            public bool IsBalLoading { get { return _IsBalLoading; } set { if (_IsBalLoading == value) { return; } _IsBalLoading = value; OnPropertyChanged(nameof(IsBalLoading)); } }



            /// <summary>The customer can be searched: the texts the search compares are all there.</summary>
            public bool IsValid()
                => cosname != null && cosid != null && UID != null && CusMob != null && loyalityid != null && CusAddress != null
                   && mores?.cusmores?.VehDet != null;

            /// <summary>
            /// mores gets its own copy, so edits to the clone's extra details stay with the clone.
            /// The clone also starts with the original's PropertyChanged subscribers, so the mores
            /// assignment notifies them.
            /// </summary>
            public Customer ShallowCopy()
                {
                var copy = (Customer)MemberwiseClone();
                copy.mores = mores.ShallowCopy();
                return copy;
                }
            /// <summary>
            /// Clears the customer through the setters, so each change is announced.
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
                // mores is cleared in place by its own Dispose after More is emptied.
                mores.Dispose();
                IsBalLoading = false;
                IsLocation = false;
                CentralBranchId = "";
                }

            /// <summary>
            /// Another customer was picked into the bill (the customer search dialog closed): the views
            /// read every field of the customer again.
            /// </summary>
            public void NotifyCustomerSelectionChanged() => OnPropertyChanged(string.Empty);
            }

        /// <summary>
        /// A table on the floor plan: its id, position and zoom, whether it is selected, and the
        /// order currently on it (reference, KotNo, mode, status, type, time, agent).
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
            /// Selection also announces bgcolor, which switches between two fixed colours.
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
            public int chir { get; set; } = 1;
            private string _selectedColor = "#FF53A930";

            /// <summary>
            /// The assigned value is replaced at once: "Red" while Selected and the default green
            /// otherwise. The notification raised is for Selected, not for selectedColor.
            /// </summary>
            public string selectedColor { get { return _selectedColor; } set {_selectedColor = value;if (Selected) { _selectedColor = "Red"; } else { _selectedColor = "#FF53A930"; }  OnPropertyChanged(nameof(Selected)); } }

            
            /// <summary>
            /// Field-by-field clone. The copy starts with the original's PropertyChanged
            /// subscribers.
            /// </summary>
            public OrderTable ShallowCopy()
                {
                return (OrderTable)MemberwiseClone();
                }

            /// <summary>
            /// Most fields are reset through their backing fields, so no notifications fire for
            /// them. orderType and selectedColor go through their setters and do notify.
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
        /// The floors of the floor plan, each an OrderTableList holding that floor's tables.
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
            /// Clears the current collection, then replaces it with a new empty one without
            /// announcing Data.
            /// </summary>
            public void Dispose()
                {
                Data.Clear();
                _Data = new ObservableCollection<OrderTableList>();
                }
            }

        /// <summary>
        /// One floor: its tables, the floor name, the selected table text and a zoom that is 100 by
        /// default.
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
            /// Resets through backing fields, so the Data and zoom changes are not announced. The
            /// old table collection is cleared first, so views still bound to it show it empty.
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
            /// Field-by-field clone. The copy shares the Data collection and its tables with the
            /// original.
            /// </summary>
            public OrderTableList ShallowCopy()
                {
                return (OrderTableList)MemberwiseClone();
                }
            }
}
}

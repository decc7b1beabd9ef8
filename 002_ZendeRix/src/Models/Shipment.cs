using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZendeRix.cs;
using static ZendeRix.EinvoiceAuth;
using static ZendeRix.GstinEInvoiceModel;
using static ZendeRix.ZatcaModel;

namespace ZendeRix.Models
{
    public partial class SalesModel
    {
        public partial class Shipment : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Shipping, transport, e-invoice and export details of one sales document. Setters
            /// raise change events only when the value differs. Dispose resets every value to its
            /// starting state instead of releasing resources.
            /// </summary>
            private string _ShipmentVia = "";
            private string _ShipmentTo = "";
            private string _ContactNo = "";
            private string _LpoNo = "";
            [DefaultValue("")]
            public string CentralSyncId { get; set; } = "";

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
            /// <summary>
            /// Starts at today's date. Dispose sets it back to today rather than to null.
            /// </summary>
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

            [DefaultValue("")]
            public string vehicleno
            {
                get
                {
                    return _vehicleno;
                }
                // Unlike the other setters, there is no equality check here. Every assignment,
                // even of the same text, raises the event and runs the suggestion search again.
                set
                {
                    _vehicleno = value;
                    OnPropertyChanged("vehicleno");
                    SearchVehicleNumber();
                }
            }
            /// <summary>
            /// Filled only by SearchVehicleNumber, which raises the change event by hand because
            /// this auto-property raises none.
            /// </summary>
            [JsonIgnore]
            public IEnumerable<string>? VehicleNumberList { get; set; }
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
            /// Suggests saved vehicle numbers that begin with the typed text. VehicleList must
            /// already be loaded. Null or empty input hides the list and leaves the previous
            /// suggestions in place.
            /// </summary>
            public void SearchVehicleNumber()
            {
                if (string.IsNullOrEmpty(vehicleno))
                {
                    ShownVehicleNumber = false;
                    return;
                }
                // A candidate matches if its lower-cased form or its stored form starts with the
                // input. With "KL07AB12" stored, "kl07" and "KL07" both match, but mixed case such
                // as "Kl07" matches neither.
                VehicleNumberList = VehicleList.Where(vehiclenumb => vehiclenumb.ToLower().StartsWith(vehicleno) || vehiclenumb.StartsWith(vehicleno)).ToList();
                // ToList never returns null, so the list is hidden exactly when no candidate
                // matches.
                ShownVehicleNumber = (VehicleNumberList == null || VehicleNumberList.Count() == 0) ? false : true;
                // Raised again even when the flag did not change, because the setter stays silent
                // in that case.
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
            public ShipingDetails Addr
            {
                get
                {
                    return this._Addr;
                }
                // A null assignment is replaced by an empty ShipingDetails, so Addr and the Addr_
                // pass-throughs below never see null.
                set
                {
                    if (this._Addr == value) return;
                    this._Addr = value is null ? new ShipingDetails() : value;
                    OnPropertyChanged("Addr");

                    // _Addr is non-null at this point, so this always turns ShownAddons on.
                    ShownAddonSingle();
                }
            }

            /// <summary>
            /// Read-only views onto Addr. They are kept out of the JSON because Addr itself is
            /// saved, and they raise no change events of their own.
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
            public IRNData Irn { get; set; } = new IRNData();
            [JsonIgnore]
            public string IrnX { get { return Irn.Irn; } }

            [JsonIgnore]
            public string AckNo
            {
                get
                {
                    // The acknowledgement number is turned into text with its default ToString.
                    return Irn.AckNo.ToString();
                }
            }
            [JsonIgnore]
            public string AckDt
            {
                get
                {
                    // Fixed 24-hour pattern, year first, with no time zone. Returns empty text
                    // when there is no acknowledgement date.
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

            public ZatcaInvInfo Zatca { get; set; } = new ZatcaInvInfo();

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
            /// ShownAddons is true whenever an address object is present.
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

                // Raised even when ShownAddons did not change, because its setter stays silent in
                // that case.
                OnPropertyChanged("ShownAddons");
            }
            /// <summary>
            /// Json.NET calls ShouldSerialize&lt;Name&gt; methods by convention. Each of these
            /// leaves its sub-object out of the saved JSON when, under the shared settings, it
            /// would be written as an empty object "{}". Each check serializes the sub-object one
            /// extra time.
            /// </summary>
            public bool ShouldSerializeAddr()
            {
                return JsonConvert.SerializeObject(this.Addr, ZendeRixHelper.JsonSettings) != "{}";
            }
            public bool ShouldSerializeexportDetails()
            {
                return JsonConvert.SerializeObject(this.exportDetails, ZendeRixHelper.JsonSettings) != "{}";
            }
            public bool ShouldSerializeIrn()
            {
                return JsonConvert.SerializeObject(this.Irn, ZendeRixHelper.JsonSettings) != "{}";
            }
            public bool ShouldSerializeZatca()
            {
                return JsonConvert.SerializeObject(this.Zatca, ZendeRixHelper.JsonSettings) != "{}";
            }

            /// <summary>
            /// Zatca is an auto-property with no change event. Call this after replacing it or
            /// changing its contents so bound screens read it again.
            /// </summary>
            public void RefreshZatcaUI()
            {
                OnPropertyChanged("Zatca");
            }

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
            /// async void: callers cannot await it, so VehicleList fills in after the call returns,
            /// and an exception from the query is not passed back to the caller. The list is
            /// cleared first, so a failed query leaves it empty.
            /// </summary>
            public async void LoadVehicleNumber()
            {
                VehicleList.Clear();
                // Reads each distinct, non-empty vehicle number saved under Shipmentx.vehicleno in
                // the moredetails JSON. COALESCE turns a missing path into '', which the filter
                // then drops.
                foreach (System.Data.DataRow d1 in (await PelbeVanDb.MySQLSelectAdaAsync($@"SELECT DISTINCT COALESCE(MoreDetails->>'$.Shipmentx.vehicleno', '') AS 'Vehicle' FROM moredetails WHERE COALESCE(MoreDetails->>'$.Shipmentx.vehicleno', '') != '';", true)).Rows)
                {
                    VehicleList.Add(d1["Vehicle"].ToString());
                }
                // Items go into the same list instance, so the VehicleList setter never fires.
                // This raise is what tells bound screens.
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
            /// Starts as "B2C", and Dispose sets it back to "B2C".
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
                    // Switching to "B2C" always clears RCM. Other supply types leave RCM as it is.
                    if (_SupTyp == "B2C")
                    {
                        RCM = false;
                    }
                    OnPropertyChanged("SupTyp");
                }
            }


            private DispatchDetails _DispatchDtls = new DispatchDetails();
            public DispatchDetails DispatchDtls
            {
                get
                {
                    return this._DispatchDtls;
                }
                set
                {
                    if (this._DispatchDtls == value) return;
                    // Null is replaced by an empty DispatchDetails.
                    this._DispatchDtls = value is null ? new DispatchDetails() : value;
                    OnPropertyChanged("DispatchDtls");
                }
            }
            public bool ShouldSerializeDispatchDtls()
            {
                return JsonConvert.SerializeObject(this.DispatchDtls, ZendeRixHelper.JsonSettings) != "{}";
            }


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
                    // Unlike Addr and DispatchDtls, null is stored here as given.
                    this._ShippingDtls = value;
                    OnPropertyChanged("ShippingDtls");
                }
            }
            public bool ShouldSerializeShippingDtls()
            {
                return JsonConvert.SerializeObject(this.ShippingDtls, ZendeRixHelper.JsonSettings) != "{}";
            }


            /// <summary>
            /// MemberwiseClone copies references only. The three details objects get their own
            /// copies, so editing the copy's addresses leaves the original alone. Irn, Zatca,
            /// exportDetails and VehicleList stay shared by both. Assigning through the setters
            /// raises the copy's change events and, for Addr, turns its ShownAddons on.
            /// </summary>
            public Shipment ShallowCopy()
            {
                Shipment oldCopy = (Shipment)this.MemberwiseClone();
                if (this.DispatchDtls != null)
                    oldCopy.DispatchDtls = this.DispatchDtls.ShallowCopy();
                if (this.ShippingDtls != null)
                    oldCopy.ShippingDtls = this.ShippingDtls.ShallowCopy();
                if (this.Addr != null)
                    oldCopy.Addr = this.Addr.ShallowCopy();
                return oldCopy;
            }

            /// <summary>
            /// Resets through the setters, so bound screens see each change. Nested objects are
            /// reset in place by their own Dispose and keep their identity. Clearing vehicleno runs
            /// the search again, which hides the suggestion list.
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
                vehicleno = "";
                tranceport = "";
                if (Addr != null)
                    Addr.Dispose();
                AgentId = "";
                TrackingNo = "";
                exportDetails.Dispose();
                Irn.Dispose();
                Zatca.Dispose();
                SupTyp = "B2C";
                if (DispatchDtls != null)
                    DispatchDtls.Dispose();
                ShippingDtls.Dispose();
                TransId = "";
                TransName = "";
                Distance = 0;
                VehType = "";
                TransMode = "";
            }
        }
    }
}

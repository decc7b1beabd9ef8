using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    /// <summary>An RFID card (its id) given to a customer or to a customer's family member.</summary>
    public class RFIDModel
    {
        public string id { get; set; } = "";
        public RFIDModel ShallowCopy() => (RFIDModel)MemberwiseClone();
    }

    /// <summary>A family member named in an RFID request: the member's id and whether the member is active.</summary>
    public class RFIDRequestMember
    {
        public string id { get; set; } = "";
        public bool? active { get; set; }
        /// <summary>"Active" or "Disable" as the request list shows it; not stored.</summary>
        [JsonIgnore] public string Status { get; set; } = "";
    }

    /// <summary>The statuses an RFID request can be put in.</summary>
    public class RfidStatusList
    {
        public ObservableCollection<string> rfidSats { get; set; } = new();

        /// <summary>Fills the list with the standard statuses when none are kept.</summary>
        public void StatusDefault()
        {
            rfidSats.Clear();
            foreach (var s in new[] { "Requested", "Approved", "Issued", "Rejected" })
                rfidSats.Add(s);
        }
    }

    /// <summary>
    /// An RFID card request (a `moredetails` row of mode 'Rfid_request', this object being its
    /// JSON): the customer, the members asked for, the status and its history.
    /// </summary>
    public class RFIDModelList
    {
        /// <summary>The `moredetails` row id; not part of the JSON.</summary>
        [JsonIgnore] public string id { get; set; } = "";
        /// <summary>The customer (the row's RefNo); not part of the JSON.</summary>
        [JsonIgnore] public string cusid { get; set; } = "";
        [JsonIgnore] public string CusName { get; set; } = "";
        public string status { get; set; } = "";
        public List<RFIDRequestMember> member { get; set; } = new();
        public List<RFIDHistory> History { get; set; } = new();
        public RfidStatusList statusList { get; set; } = new();

        public RFIDModelList ShallowCopy()
        {
            var copy = (RFIDModelList)MemberwiseClone();
            copy.member = member?.ToList() ?? new();
            copy.History = History?.ToList() ?? new();
            return copy;
        }

        public void Dispose()
        {
            id = ""; cusid = ""; CusName = ""; status = "";
            member = new(); History = new(); statusList = new();
        }
    }

    /// <summary>The RFID request window (001 Sales/Booking/rfidReq): the status picked, the request being read and the requests listed.</summary>
    public class RfidQReqList
    {
        public string RequestStatus { get; set; } = "";
        public RFIDModelList RFIDList { get; set; } = new();
        public ObservableCollection<RFIDModelList> reqList { get; set; } = new();
        public ObservableCollection<string> StatusList { get; } = new();

        /// <summary>The statuses to pick from: those of the current request, else the standard ones.</summary>
        public void LoadStatus()
        {
            if (RFIDList.statusList.rfidSats.Count == 0) RFIDList.statusList.StatusDefault();
            StatusList.Clear();
            foreach (var s in RFIDList.statusList.rfidSats) StatusList.Add(s);
        }
    }

    /// <summary>A 'Rfid_request' row as read: its JSON, id, customer id and customer name.</summary>
    public class RfidRequestRow
    {
        public string MoreDetails { get; set; } = "";
        public string Id { get; set; } = "";
        public string RefNo { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>A status change of an RFID request as read from its History.</summary>
    public class RfidHistoryRow
    {
        public string Time { get; set; } = "";
        public string User { get; set; } = "";
        public string Status { get; set; } = "";
    }

    public partial class CusMores
    {
        /// <summary>The card id being typed for the customer; not stored.</summary>
        [JsonIgnore] public RFIDModel rfid { get; set; } = new();
        /// <summary>The customer's RFID cards.</summary>
        public List<RFIDModel> RFID { get; set; } = new();
        /// <summary>The latest card id given to the customer.</summary>
        public string Rfids { get; set; } = "";
        /// <summary>The customer's family members.</summary>
        public List<MembersCustomer> members { get; set; } = new();
    }

    public partial class CusMoreLis
    {
        /// <summary>The RFID status-change form is showing; not stored.</summary>
        [JsonIgnore] public bool StatusChangeShown { get; set; }
    }
}

namespace ZendeRix.Models.SalesModel
{
    public partial class MembersCustomer
    {
        /// <summary>Ticked in the RFID status change when the request names this member; not stored.</summary>
        [JsonIgnore] public bool RfidRequested { get; set; }
        /// <summary>The member's current card id.</summary>
        public string RFID { get; set; } = "";
        /// <summary>The card id being typed for the member; not stored.</summary>
        [JsonIgnore] public RFIDModel Rfi { get; set; } = new();
        /// <summary>The member's RFID cards.</summary>
        public List<RFIDModel> rfid { get; set; } = new();
    }
}

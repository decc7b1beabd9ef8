using Newtonsoft.Json;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// A customer complaint as kept in `complaints`.moredetails: when, which customer, the
    /// complaint text, the shop, the staff member it is assigned to and its status code. idx is
    /// filled from the row id.
    /// </summary>
    public class vmCustomerComplaints : IDisposable
    {
        public string idx { get; set; } = "";
        public DateTime Date { get; set; } = DateTime.Now;
        public string cusid { get; set; } = "";
        public string Customer_names { get; set; } = "";
        public string complaints { get; set; } = "";
        public string ShopId { get; set; } = "";
        public string staffid { get; set; } = "";
        public string staffname { get; set; } = "";
        /// <summary>The status code (a ComplaintStatusM.Idx).</summary>
        public string status { get; set; } = "";
        /// <summary>Comma-separated ids and display names of every staff member assigned.</summary>
        public string AssignedStaffIds { get; set; } = "";
        public string AssignedStaffDisplayName { get; set; } = "";
        public string Category { get; set; } = "";
        public string Priority { get; set; } = "";
        /// <summary>Who raised it when it is not a listed customer.</summary>
        public string RequesterName { get; set; } = "";
        public string RequesterType { get; set; } = "";
        public string RequesterPhone { get; set; } = "";
        public string RequesterEmail { get; set; } = "";
        /// <summary>"TicketDesk" for a help-desk ticket shown as a complaint; blank for a complaint.</summary>
        public string RecordType { get; set; } = "";
        /// <summary>When the status last changed, when known from elsewhere (a ticket's history).</summary>
        public DateTime? OverrideStatusChangedAt { get; set; }
        /// <summary>The complaint is open in the editor.</summary>
        [JsonIgnore] public bool editing { get; set; }

        /// <summary>The status as named in the complaint status list; the code itself when it is not listed.</summary>
        [JsonIgnore]
        public string DisplayStatusName =>
            PelbevanPref._leadStatusList?.ComplaintStatus?.FirstOrDefault(x => x.Idx == status)?.status ?? status ?? "";

        /// <summary>The complaint is assigned to this staff member (id or name, ignoring case).</summary>
        public bool IsAssignedToStaff(string staff)
            => !string.IsNullOrEmpty(staff)
               && (string.Equals(staffid, staff, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(staffname, staff, StringComparison.OrdinalIgnoreCase)
                   || (AssignedStaffIds ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                        .Any(x => string.Equals(x, staff, StringComparison.OrdinalIgnoreCase)));

        /// <summary>The text occurs, ignoring case, in the complaint, the customer's name or the staff member's name.</summary>
        public bool MatchesSearchText(string text)
            => string.IsNullOrEmpty(text)
               || (complaints ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
               || (Customer_names ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
               || (staffname ?? "").Contains(text, StringComparison.OrdinalIgnoreCase);

        public vmCustomerComplaints ShallowCopy() => (vmCustomerComplaints)MemberwiseClone();

        public void Dispose()
        {
            idx = ""; Date = DateTime.Now; cusid = ""; Customer_names = ""; complaints = ""; ShopId = "";
            staffid = ""; staffname = ""; status = ""; AssignedStaffIds = ""; AssignedStaffDisplayName = "";
            Category = ""; Priority = ""; RequesterName = ""; RequesterType = ""; RequesterPhone = ""; RequesterEmail = "";
            RecordType = ""; OverrideStatusChangedAt = null; editing = false;
        }
    }
}

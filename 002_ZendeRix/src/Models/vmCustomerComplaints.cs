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

        /// <summary>The status as named in the complaint status list; the code itself when it is not listed.</summary>
        [JsonIgnore]
        public string DisplayStatusName =>
            PelbevanPref._leadStatusList?.ComplaintStatus?.FirstOrDefault(x => x.Idx == status)?.status ?? status ?? "";

        /// <summary>The complaint is assigned to this staff member (id or name, ignoring case).</summary>
        public bool IsAssignedToStaff(string staff)
            => !string.IsNullOrEmpty(staff)
               && (string.Equals(staffid, staff, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(staffname, staff, StringComparison.OrdinalIgnoreCase));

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
            staffid = ""; staffname = ""; status = "";
        }
    }
}

using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// A sales lead, stored as the `moredetails` JSON of a `leads` row: who, how to reach them,
    /// where they came from, who follows them up, and the history of their status and remarks.
    /// </summary>
    public class LeadsModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// While set, changing Mobile raises no change notification (used while a lead is
        /// serialised away from the screens).
        /// </summary>
        public static bool SuppressMobileSideEffects;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private string _mobile = "";

        /// <summary>The lead's number (idx) and the row id it is stored under (idd).</summary>
        public string idx { get; set; } = "";
        public string idd { get; set; } = "";
        public DateTime Date { get; set; } = DateTime.Now;
        public string FullName { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string Mobile
        {
            get => _mobile;
            set
            {
                if (_mobile == value) return;
                _mobile = value ?? "";
                if (!SuppressMobileSideEffects) OnPropertyChanged();
            }
        }
        public string Email { get; set; } = "";
        public string Address { get; set; } = "";
        public string Location { get; set; } = "";
        public string State { get; set; } = "";
        public string StateCode { get; set; } = "";
        public string Country { get; set; } = "";
        public string Description { get; set; } = "";
        public string Note { get; set; } = "";
        public string Source { get; set; } = "";
        public List<string> BusinessCategory { get; set; } = new();
        /// <summary>The category being picked before it is added to BusinessCategory.</summary>
        [JsonIgnore] public string BisCat { get; set; } = "";

        /// <summary>The staff member who brought the lead, who follows it up, and who entered it.</summary>
        public string SalesAgent { get; set; } = "";
        public string LeadingStaff { get; set; } = "";
        public string AssignedTo { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        /// <summary>Display names of the sales agent, leading staff and assignee.</summary>
        public string Sales1 { get; set; } = "";
        public string Staff { get; set; } = "";
        public string Assigned { get; set; } = "";
        /// <summary>The lead has become a customer.</summary>
        public bool Cust { get; set; }
        /// <summary>Installing date and next reminder date.</summary>
        public DateTime? InsDate { get; set; }
        public DateTime? RemDate { get; set; }

        public string Status { get; set; } = "";
        /// <summary>The name of the lead's status.</summary>
        public string StatusName { get; set; } = "";
        public string StatusDate { get; set; } = "";
        public List<LeadsStatusUpdates> StatusList { get; set; } = new();
        public string RemarkDate { get; set; } = "";
        public List<RemarkUpdates> RemarkList { get; set; } = new();

        /// <summary>The Facebook lead-ad form and lead it came from.</summary>
        public string MetaLeadId { get; set; } = "";
        public string MetaFormId { get; set; } = "";
        public DateTime? MetaCreatedTime { get; set; }

        /// <summary>Screen state: the lead is being edited, its details popup is open.</summary>
        [JsonIgnore] public bool editing { get; set; }
        [JsonIgnore] public bool leadsviewPopup { get; set; }
        /// <summary>Row number in a report.</summary>
        [JsonIgnore] public int slno { get; set; }

        public override string ToString() => FullName ?? "";

        public LeadsModel ShallowCopy()
        {
            var copy = (LeadsModel)MemberwiseClone();
            copy.PropertyChanged = null;
            copy.BusinessCategory = BusinessCategory?.ToList() ?? new List<string>();
            copy.StatusList = StatusList?.ToList() ?? new List<LeadsStatusUpdates>();
            copy.RemarkList = RemarkList?.ToList() ?? new List<RemarkUpdates>();
            return copy;
        }

        public void Dispose()
        {
            idx = ""; idd = ""; Date = DateTime.Now; FullName = ""; CompanyName = ""; _mobile = ""; Email = ""; Address = "";
            Location = ""; State = ""; StateCode = ""; Country = ""; Description = ""; Note = ""; Source = "";
            BusinessCategory = new List<string>(); BisCat = "";
            SalesAgent = ""; LeadingStaff = ""; AssignedTo = ""; CreatedBy = "";
            Sales1 = ""; Staff = ""; Assigned = ""; Cust = false; InsDate = null; RemDate = null; StatusName = ""; slno = 0;
            Status = ""; StatusDate = ""; StatusList = new List<LeadsStatusUpdates>(); RemarkDate = ""; RemarkList = new List<RemarkUpdates>();
            MetaLeadId = ""; MetaFormId = ""; MetaCreatedTime = null; editing = false; leadsviewPopup = false;
            OnPropertyChanged(string.Empty);
        }
    }

    /// <summary>A status a lead was moved to, when, and by which agent.</summary>
    public class LeadsStatusUpdates
    {
        public string id { get; set; } = "";
        public string date { get; set; } = "";
        public string time { get; set; } = "";
        public string Status { get; set; } = "";
        public string Sales_AgentID { get; set; } = "";
    }
}

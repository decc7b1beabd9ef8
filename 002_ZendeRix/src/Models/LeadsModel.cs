using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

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
                if (!SuppressMobileSideEffects)
                {
                    OnPropertyChanged();
                    if (!_joiningMobile) ForceMobileSplit();
                }
            }
        }

        private string _mobileCountryCode = "";
        private string _mobileNumber = "";
        private bool _joiningMobile;

        /// <summary>The dialling code part of <see cref="Mobile"/> ("+91"); editing it rebuilds Mobile.</summary>
        [JsonIgnore]
        public string MobileCountryCode
        {
            get => _mobileCountryCode;
            set { if (_mobileCountryCode == value) return; _mobileCountryCode = value ?? ""; OnPropertyChanged(); JoinMobile(); }
        }

        /// <summary>The number part of <see cref="Mobile"/> without the dialling code; editing it rebuilds Mobile.</summary>
        [JsonIgnore]
        public string MobileNumber
        {
            get => _mobileNumber;
            set
            {
                var cleaned = (value ?? "").Replace(" ", "");
                if (_mobileNumber == cleaned) return;
                _mobileNumber = cleaned; OnPropertyChanged(); JoinMobile();
            }
        }

        [JsonIgnore]
        public List<CountryCodeInfo> MobileCountryCodeList => CountryCodes.CountryCodeList;

        /// <summary>
        /// Splits <see cref="Mobile"/> into <see cref="MobileCountryCode"/> and <see cref="MobileNumber"/>:
        /// a leading "+code" of the code list (longest first; else up to 4 digits), or, for more
        /// than 10 digits without "+", a listed code followed by 7 to 15 digits.
        /// </summary>
        public void ForceMobileSplit()
        {
            string cleaned = (_mobile ?? "").Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");
            string code = "", number = cleaned;
            var codes = CountryCodes.CountryCodeList.Select(c => c.Code.Replace("+", "")).OrderByDescending(c => c.Length).ToList();
            if (cleaned.StartsWith("+"))
            {
                var hit = codes.FirstOrDefault(c => cleaned.StartsWith("+" + c));
                if (hit != null) { code = "+" + hit; number = cleaned.Substring(code.Length); }
                else
                {
                    int i = 1;
                    while (i < cleaned.Length && i <= 4 && char.IsDigit(cleaned[i])) i++;
                    if (i > 1) { code = "+" + cleaned.Substring(1, i - 1); number = cleaned.Substring(i); }
                }
            }
            else if (cleaned.Length > 10)
            {
                var hit = codes.FirstOrDefault(c => cleaned.StartsWith(c) && cleaned.Length - c.Length is >= 7 and <= 15);
                if (hit != null) { code = "+" + hit; number = cleaned.Substring(hit.Length); }
            }
            _mobileCountryCode = code;
            _mobileNumber = number;
            OnPropertyChanged(nameof(MobileCountryCode));
            OnPropertyChanged(nameof(MobileNumber));
        }

        private void JoinMobile()
        {
            _joiningMobile = true;
            try { Mobile = _mobileCountryCode + _mobileNumber; }
            finally { _joiningMobile = false; }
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

        /// <summary>The product the lead asks about.</summary>
        public string Product { get; set; } = "";
        /// <summary>The lead is also registered as a referral agent.</summary>
        public bool Agent { get; set; }
        /// <summary>The status name as typed or imported; saving turns it into <see cref="Status"/>.</summary>
        public string Stat { get; set; } = "";

        /// <summary>Other details (shown when <see cref="OtherDetailsCardShow"/>): birth date, age, gender, profession.</summary>
        public DateTime DOB { get; set; } = DateTime.Today;
        public string Age { get; set; } = "";
        public string Gender { get; set; } = "";
        public string Profession { get; set; } = "";
        [JsonIgnore] public List<string> ProfessionList { get; set; } = new();
        [JsonIgnore] public bool OtherDetailsCardShow { get; set; } = SettingsModel._PelbevanSet.ShowLeadsOtherDet;

        private bool _progress;
        /// <summary>A load for the lead screen is running.</summary>
        [JsonIgnore] public bool Progress { get => _progress; set { if (_progress == value) return; _progress = value; OnPropertyChanged(); } }

        /// <summary>Leads found for the typed mobile number.</summary>
        [JsonIgnore] public List<LeadsSearchModel> listLead { get; set; } = new();

        /// <summary>The countries to pick from (a blank first entry for none) and the states of <see cref="Country"/>.</summary>
        [JsonIgnore] public IList<CountrySingle> CountryList { get; set; } = new List<CountrySingle>();
        [JsonIgnore] public IEnumerable<StateCodes> StateList { get; set; } = Enumerable.Empty<StateCodes>();
        /// <summary>The active staff to pick the sales agent, leading staff and assignee from.</summary>
        [JsonIgnore] public List<HrmModel.StaffDb> StaffList { get; set; } = new();

        public void ListCountry()
        {
            CountryList = new List<CountrySingle> { new CountrySingle { country = "" } }.Concat(PelbevanPref._govRules.countryCode.countryList).ToList();
            OnPropertyChanged(nameof(CountryList));
        }

        public void LoadStateList()
        {
            StateList = PelbevanPref._govRules.countryCode.countryList.FirstOrDefault(x => x.country == Country)?.list
                ?? Enumerable.Empty<StateCodes>();
            OnPropertyChanged(nameof(StateList));
        }

        public async Task LoadStaffList()
        {
            if (PelbevanPref._hrmModel.ActiveEmployeeList.Count == 0)
                await PelbevanPref._hrmModel.LoadEmployeeList();
            StaffList = PelbevanPref._hrmModel.ActiveEmployeeList.ToList();
            OnPropertyChanged(nameof(StaffList));
        }

        /// <summary>The staff id of the signed-in user, whose own leads a restricted login sees ("" when none).</summary>
        public string LoginLeadAgent() => PelbeVanHelper1.LoginStaffId();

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
            copy.ProfessionList = ProfessionList?.ToList() ?? new List<string>();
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
            _mobileCountryCode = ""; _mobileNumber = ""; Product = ""; Agent = false; Stat = "";
            DOB = DateTime.Today; Age = ""; Gender = ""; Profession = ""; listLead = new List<LeadsSearchModel>();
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

using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The leads report's filters (LeadsReportModel.ReportSearch) and the choices offered for them:
    /// staff names, lead statuses and company names.
    /// </summary>
    public partial class LeadsReportSearch : ObservableObject
    {
        /// <summary>"Installing Date" or "Reminder Date": which date the range applies to.</summary>
        [ObservableProperty] public partial string DateFormat { get; set; } = "";
        [ObservableProperty] public partial DateTime DateFrm { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        [ObservableProperty] public partial string ShopName { get; set; } = "";
        [ObservableProperty] public partial string LeadingStaff { get; set; } = "";
        [ObservableProperty] public partial string SalesAgent { get; set; } = "";
        [ObservableProperty] public partial string AssignedTo { get; set; } = "";
        [ObservableProperty] public partial string Status { get; set; } = "";
        /// <summary>"All" switches the business category filter off.</summary>
        [ObservableProperty] public partial string BusinessCategory { get; set; } = "All";
        /// <summary>Only leads that became customers.</summary>
        [ObservableProperty] public partial bool Customer { get; set; }
        [ObservableProperty] public partial string Mobile { get; set; } = "";
        [ObservableProperty] public partial string SearchData { get; set; } = "";

        [ObservableProperty] public partial List<string> StaffList { get; set; } = new();
        [ObservableProperty] public partial List<string> StatusList { get; set; } = new();
        [ObservableProperty] public partial List<string> ShopList { get; set; } = new();

        public LeadsReportSearch ShallowCopy() => (LeadsReportSearch)MemberwiseClone();

        /// <summary>The staff id of each name in <see cref="StaffList"/>: the leads hold the ids.</summary>
        public Dictionary<string, string> StaffIds { get; private set; } = new();

        /// <summary>The id of the staff picked by name; a name that is no staff's stays as it is.</summary>
        public string StaffId(string name) => StaffIds.TryGetValue(name, out var id) ? id : name;

        /// <summary>The name of the staff a lead holds by id; an id that is no listed staff's stays as it is.</summary>
        public string StaffName(string id) => StaffIds.FirstOrDefault(p => p.Value == id).Key ?? id ?? "";

        /// <summary>Names of the staff who are not disabled.</summary>
        public async Task LoadStaffList()
        {
            StaffIds = (await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `fname_staff`, `idstaff_register` FROM `staff_register` WHERE `status` != 'Disabled' ORDER BY `fname_staff`;",
                r => (r.IsDBNull(0) ? "" : r.GetString(0), r.GetString(1))))
                .Where(x => !string.IsNullOrWhiteSpace(x.Item1)).GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
            StaffList = StaffIds.Keys.ToList();
        }

        /// <summary>The status names the stored leads carry.</summary>
        public async Task StatusLoad()
        {
            StatusList = (await PelbeVanDb.MySQLSelectTAsync(
                "SELECT DISTINCT COALESCE(`moredetails`->>'$.StatusName','') FROM `leads` WHERE JSON_VALID(`moredetails`);",
                r => r.IsDBNull(0) ? "" : r.GetString(0)))
                .Where(x => !string.IsNullOrWhiteSpace(x)).OrderBy(x => x).ToList();
        }

        /// <summary>Starts loading the company names of the stored leads.</summary>
        public void LoadShopDetails() => _ = LoadShopListAsync();

        private async Task LoadShopListAsync()
        {
            try
            {
                ShopList = (await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT DISTINCT COALESCE(`moredetails`->>'$.CompanyName','') FROM `leads` WHERE JSON_VALID(`moredetails`);",
                    r => r.IsDBNull(0) ? "" : r.GetString(0)))
                    .Where(x => !string.IsNullOrWhiteSpace(x)).OrderBy(x => x).ToList();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "");
            }
        }
    }
}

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

        /// <summary>Names of the staff who are not disabled.</summary>
        public async Task LoadStaffList()
        {
            StaffList = (await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `fname_staff` FROM `staff_register` WHERE `status` != 'Disabled' ORDER BY `fname_staff`;",
                r => r.IsDBNull(0) ? "" : r.GetString(0)))
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        }

        /// <summary>The statuses the stored leads carry.</summary>
        public async Task StatusLoad()
        {
            StatusList = (await PelbeVanDb.MySQLSelectTAsync(
                "SELECT DISTINCT COALESCE(`moredetails`->>'$.Status','') FROM `leads` WHERE JSON_VALID(`moredetails`);",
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

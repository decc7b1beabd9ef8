using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The search of the job card reports (job card, next service, technician): period and which
    /// date it applies to (DateMethod "Date" or "Reminder"), job type (JobTitle) and status ("All"
    /// for every one), customer, free text, technician/agent, and the lists the pickers show.
    /// </summary>
    public partial class JobCardSearchModel : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        [ObservableProperty] public partial string DateMethod { get; set; } = "Date";
        [ObservableProperty] public partial string JobTitle { get; set; } = "All";
        [ObservableProperty] public partial string JobStatus { get; set; } = "All";
        [ObservableProperty] public partial ObservableCollection<string> JobTitleList { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<string> JobStatusList { get; set; } = new();
        [ObservableProperty] public partial CustomerModel? SelectCustomer { get; set; }
        [ObservableProperty] public partial string CustomerId { get; set; } = "";
        [ObservableProperty] public partial string CustomerName { get; set; } = "";
        /// <summary>Free text matched against job no, invoice no, customer and the card's fields.</summary>
        [ObservableProperty] public partial string JobCardSearch { get; set; } = "";
        [ObservableProperty] public partial bool ShowProgressBar { get; set; }
        [ObservableProperty] public partial bool flyoutOpen { get; set; }
        /// <summary>The report's heading (e.g. "Technician Report").</summary>
        [ObservableProperty] public partial string UserHeader { get; set; } = "";
        /// <summary>The technician (staff) the report is limited to; "All" or empty for everyone.</summary>
        [ObservableProperty] public partial string Agent { get; set; } = "All";
        [ObservableProperty] public partial List<HrmModel.StaffDb> AgentList { get; set; } = new();
        [ObservableProperty] public partial List<HrmModel.StaffDb> StaffList { get; set; } = new();

        partial void OnSelectCustomerChanged(CustomerModel? value)
        {
            if (value == null) return;
            CustomerId = value.id ?? "";
            CustomerName = value.Name ?? "";
        }

        /// <summary>Fills the job type picker with "All" and the job card types (pelbevan_pref mode 'jobcard').</summary>
        public async Task LoadJobTitles()
        {
            var titles = new ObservableCollection<string> { "All" };
            await foreach (var t in PelbeVanDb.MySQLStreamAsync(
                "SELECT COALESCE(`moredetails`->>'$.jobcardtype','') AS 'jobcardtype' FROM `pelbevan_pref` WHERE `mode` = @mode AND JSON_VALID(`moredetails`) ORDER BY `id`;",
                r => r.IsDBNull(0) ? "" : r.GetString(0),
                parameters: new Dictionary<string, object?> { ["@mode"] = "jobcard" }))
            {
                if (!string.IsNullOrWhiteSpace(t) && !titles.Contains(t.Trim())) titles.Add(t.Trim());
            }
            JobTitleList = titles;
            if (string.IsNullOrEmpty(JobTitle) || !JobTitleList.Contains(JobTitle)) JobTitle = "All";
        }

        /// <summary>
        /// Fills the status picker with "All" and the job statuses in their order (pelbevan_pref mode
        /// 'jobcardstatus': {"Data":[{"Status","Ord","isActive"}]}), or the default workflow when none is set.
        /// </summary>
        public async Task LoadJobStatus()
        {
            var raw = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='jobcardstatus' ORDER BY `id` DESC LIMIT 1;");
            var parsed = new List<(string Name, int Ord)>();
            if (ZendeRixHelper.IsValidJson(raw))
            {
                try
                {
                    if (JObject.Parse(raw)["Data"] is JArray data)
                        foreach (var o in data.OfType<JObject>())
                        {
                            var n = (string?)o["Status"] ?? "";
                            if (!string.IsNullOrWhiteSpace(n)) parsed.Add((n, (int?)o["Ord"] ?? parsed.Count));
                        }
                }
                catch (Exception) { }
            }
            if (parsed.Count == 0)
                parsed = new List<(string, int)> { ("Received", 0), ("In Progress", 1), ("On Hold", 2), ("Ready", 3), ("Delivered", 4), ("Cancelled", 5) };

            var list = new ObservableCollection<string> { "All" };
            foreach (var p in parsed.OrderBy(p => p.Ord))
                if (!list.Contains(p.Name)) list.Add(p.Name);
            JobStatusList = list;
            if (string.IsNullOrEmpty(JobStatus) || !JobStatusList.Contains(JobStatus)) JobStatus = "All";
        }

        /// <summary>Sets the job type and status back to "All".</summary>
        public void ApplyDefaultJobFilters()
        {
            JobTitle = "All";
            JobStatus = "All";
        }

        /// <summary>Fills the staff picker with the active employees.</summary>
        public async Task JobStaffLoad()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            StaffList = PelbevanPref._hrmModel.ActiveEmployeeList.ToList();
        }

        /// <summary>Fills the technician/agent picker with the active employees.</summary>
        public async Task LoadAgentList()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            AgentList = PelbevanPref._hrmModel.ActiveEmployeeList.ToList();
        }
    }
}

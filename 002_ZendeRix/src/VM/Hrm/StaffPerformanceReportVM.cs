/*
 * Builds a per-staff count of leads, tasks and support tickets for a date range, with one row per
 * active employee. On construction the shared employee list is loaded, the staff picker is filled
 * from it, and a first report runs; the Search command reruns LoadReport. LoadReport runs three
 * grouped count queries through CountBy, each keyed by the staff id text stored in the record's
 * JSON. It then matches every active employee against those counts by both of their ids, filters
 * by the picked staff, totals the rows and lists them by combined count, highest first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Hrm
{
    /// <summary>One staff member's work in the period: leads assigned, tasks and support tickets.</summary>
    public partial class StaffPerformanceRow : ObservableObject
    {
        [ObservableProperty] public partial string StaffId { get; set; } = "";
        [ObservableProperty] public partial string StaffName { get; set; } = "";
        [ObservableProperty] public partial int LeadsCount { get; set; }
        [ObservableProperty] public partial int TasksCount { get; set; }
        [ObservableProperty] public partial int TicketsCount { get; set; }
        public int Total => LeadsCount + TasksCount + TicketsCount;
    }

    /// <summary>
    /// The staff performance report (001 Pages/Hrm/vmStaffPerformanceReport, MenuUri.StaffPerformanceReport):
    /// for the period and the staff picked ("All" = every staff member), the leads assigned to each
    /// (`leads` AssignedTo, else LeadingStaff), the tasks given (`staff_workflow` task_staff) and
    /// the support-desk tickets assigned (`complaints` AssignedStaffId), one row per staff member,
    /// with the totals for "All".
    /// </summary>
    public partial class StaffPerformanceReportVM : ObservableObject
    {
        public const string AllStaff = "All";

        /// <summary>
        /// First day of the current month: on the 17th, AddDays(1 - 17) goes back 16 days to the
        /// 1st.
        /// </summary>
        [ObservableProperty] public partial DateTime FromDate { get; set; } = DateTime.Today.AddDays(1 - DateTime.Today.Day);
        [ObservableProperty] public partial DateTime ToDate { get; set; } = DateTime.Today;
        /// <summary>The staff member's id, or "All".</summary>
        [ObservableProperty] public partial string StaffId { get; set; } = AllStaff;
        [ObservableProperty] public partial int TotalLeads { get; set; }
        [ObservableProperty] public partial int TotalTasks { get; set; }
        [ObservableProperty] public partial int TotalTickets { get; set; }
        [ObservableProperty] public partial bool IsLoading { get; set; }

        /// <summary>The staff offered: "All" first, then the active staff (id, name).</summary>
        public ObservableCollection<KeyValuePair<string, string>> StaffList { get; } = new();
        public ObservableCollection<StaffPerformanceRow> PerformanceData { get; } = new();

        public StaffPerformanceReportVM()
        {
            _ = InitAsync();
        }

        private async Task InitAsync()
        {
            // The employee list must be loaded first, because both the picker and LoadReport read
            // ActiveEmployeeList.
            await PelbevanPref._hrmModel.LoadEmployeeList();
            StaffList.Clear();
            StaffList.Add(new(AllStaff, AllStaff));
            // Each key is the register id when there is one, else the plain id, which is the same
            // value the report rows use as StaffId.
            foreach (var s in PelbevanPref._hrmModel.ActiveEmployeeList)
                StaffList.Add(new(string.IsNullOrEmpty(s.id_staff_reg) ? s.id : s.id_staff_reg, s.FullName));
            await LoadReport();
        }

        public IAsyncCommand SearchBtn => new RelayCommandAsync(_ => LoadReport(), null);

        public async Task LoadReport()
        {
            // A Search pressed while a load is running returns at once; the finally block resets
            // the flag even when a query fails.
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                // Dates only, and BETWEEN is inclusive, so both the first and the last day count.
                var p = new Dictionary<string, object?>
                {
                    ["@f"] = FromDate.Date,
                    ["@t"] = ToDate.Date,
                };
                // NULLIF turns an empty AssignedTo into null so COALESCE falls back to
                // LeadingStaff. Leads with neither are grouped under an empty id. The date is
                // dd-mm-yyyy text in the JSON, parsed for the range test, and rows with invalid
                // JSON are left out.
                var leads = await CountBy(
                    "SELECT COALESCE(NULLIF(`moredetails`->>'$.AssignedTo',''), `moredetails`->>'$.LeadingStaff', '') AS `sid`, COUNT(*) AS `n` FROM `leads` " +
                    "WHERE JSON_VALID(`moredetails`) AND STR_TO_DATE(`moredetails`->>'$.Date', '%d-%m-%Y') BETWEEN @f AND @t GROUP BY `sid`;", p);
                var tasks = await CountBy(
                    "SELECT COALESCE(`moredetails`->>'$.task_staff', '') AS `sid`, COUNT(*) AS `n` FROM `staff_workflow` " +
                    "WHERE JSON_VALID(`moredetails`) AND STR_TO_DATE(`moredetails`->>'$.Date', '%d-%m-%Y') BETWEEN @f AND @t GROUP BY `sid`;", p);
                // Only support-desk tickets (RecordType TicketDesk) that are not disabled count,
                // and they are dated by the row's own dated column rather than a JSON date.
                var tickets = await CountBy(
                    "SELECT COALESCE(`moredetails`->>'$.AssignedStaffId', '') AS `sid`, COUNT(*) AS `n` FROM `complaints` " +
                    "WHERE JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.RecordType','') = 'TicketDesk' AND COALESCE(`status`,'') <> 'disable' " +
                    "AND DATE(`dated`) BETWEEN @f AND @t GROUP BY `sid`;", p);

                var rows = new List<StaffPerformanceRow>();
                // A row is built for every active employee, so counts under an id that no active
                // employee has never reach a row or the totals.
                foreach (var s in PelbevanPref._hrmModel.ActiveEmployeeList)
                {
                    // A record names a staff member by either of the register's ids.
                    int Of(Dictionary<string, int> counts) =>
                        (counts.TryGetValue(s.id ?? "", out var a) ? a : 0)
                        + (s.id_staff_reg != s.id && counts.TryGetValue(s.id_staff_reg ?? "", out var b) ? b : 0);
                    // Of adds the counts under both ids and skips the second lookup when the ids
                    // are equal, so nothing is counted twice: 3 leads under id and 2 under the
                    // register id give 5.
                    var row = new StaffPerformanceRow
                    {
                        StaffId = string.IsNullOrEmpty(s.id_staff_reg) ? s.id : s.id_staff_reg,
                        StaffName = s.FullName,
                        LeadsCount = Of(leads),
                        TasksCount = Of(tasks),
                        TicketsCount = Of(tickets),
                    };
                    // The picked StaffId may be either id, so both are compared; "All" keeps every
                    // row.
                    if (StaffId == AllStaff || StaffId == s.id || StaffId == s.id_staff_reg)
                        rows.Add(row);
                }

                // Totals come from the kept rows only, so with one staff member picked they equal
                // that member's row.
                TotalLeads = rows.Sum(x => x.LeadsCount);
                TotalTasks = rows.Sum(x => x.TasksCount);
                TotalTickets = rows.Sum(x => x.TicketsCount);
                PerformanceData.Clear();
                // Highest combined leads, tasks and tickets first.
                foreach (var row in rows.OrderByDescending(x => x.Total))
                    PerformanceData.Add(row);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Turns the query's (sid, n) rows into a map, adding the counts of a sid that appears more
        /// than once: ("S1", 3) and ("S1", 2) give S1 = 5.
        /// </summary>
        private static async Task<Dictionary<string, int>> CountBy(string sql, Dictionary<string, object?> p)
        {
            var rows = await PelbeVanDb.MySQLSelectTAsync(sql, r => (sid: r.SafeStr("sid"), n: r.SafeInt("n")), "", p);
            var result = new Dictionary<string, int>();
            foreach (var (sid, n) in rows)
                result[sid] = (result.TryGetValue(sid, out var c) ? c : 0) + n;
            return result;
        }
    }
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The staff workflow report: the tasks (`staff_workflow` rows) whose work day falls in
    /// Datef..Datet.
    /// </summary>
    public partial class StaffReportMain : ObservableObject
    {
        [ObservableProperty] public partial DateTime Datef { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime Datet { get; set; } = DateTime.Today;
        public ObservableCollection<Staff_workflow> workflows { get; set; } = new();

        /// <summary>Starts the report on the current month.</summary>
        public void Initialize()
        {
            Datef = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            Datet = DateTime.Today;
        }

        /// <summary>Reads the tasks of the period; each row's id becomes the task's idx.</summary>
        public async Task LoadWorkflowReport()
        {
            var list = new List<Staff_workflow>();
            var p = new Dictionary<string, object?> { ["@f"] = Datef.ToString("yyyy-MM-dd"), ["@t"] = Datet.ToString("yyyy-MM-dd") };
            const string sql = "SELECT `id`, `moredetails` FROM `staff_workflow` " +
                               "WHERE JSON_VALID(`moredetails`) AND DATE(`moredetails`->>'$.date_work') BETWEEN @f AND @t ORDER BY `id` DESC;";
            await foreach (var w in PelbeVanDb.MySQLStreamAsync(sql, r =>
            {
                var row = ZendeRixHelper.TryDeserialize<Staff_workflow>(r.IsDBNull(1) ? null : r.GetString(1)) ?? new Staff_workflow();
                row.idx = r.GetValue(0)?.ToString() ?? "";
                return row;
            }, "", p))
                list.Add(w);
            workflows.Clear();
            foreach (var w in list) workflows.Add(w);
            OnPropertyChanged(nameof(workflows));
        }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The statuses a staff task (`staff_workflow`) can be in (PelbevanPref._workflowStatus and
    /// WorkFlowAddVM._workflowStatus): one `pelbevan_pref` row of mode 'WorkflowStatus' each, the
    /// status as JSON ({"wrk_status": ...}); a task stores the row's id (idx).
    /// </summary>
    public partial class WorkflowStatusList : ObservableObject
    {
        [ObservableProperty]
        public partial ObservableCollection<StaffWorkflowStatus> staff { get; set; } = new();

        /// <summary>Reads the statuses.</summary>
        public async Task LoadWFlowStatus()
        {
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `moredetails` FROM `pelbevan_pref` WHERE `mode` = @m ORDER BY `id`;",
                r => (id: r.SafeStr("id"), json: r.SafeStr("moredetails")),
                "", new Dictionary<string, object> { ["@m"] = "WorkflowStatus" });
            var list = new ObservableCollection<StaffWorkflowStatus>();
            foreach (var (id, json) in rows)
            {
                StaffWorkflowStatus s = ZendeRixHelper.IsValidJson(json)
                    ? JsonConvert.DeserializeObject<StaffWorkflowStatus>(json) ?? new StaffWorkflowStatus()
                    : new StaffWorkflowStatus();
                s.idx = id;
                list.Add(s);
            }
            staff = list;
        }
    }

    /// <summary>A task status: the `pelbevan_pref` row id and the status text.</summary>
    public partial class StaffWorkflowStatus : ObservableObject
    {
        [ObservableProperty]
        [property: JsonIgnore]
        public partial string idx { get; set; } = "";

        [ObservableProperty]
        public partial string wrk_status { get; set; } = "";

        public override string ToString() => wrk_status;
    }
}

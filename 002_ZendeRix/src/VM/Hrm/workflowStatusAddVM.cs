/*
 * Maintains the task statuses that are kept as pelbevan_pref rows of mode WorkflowStatus. The
 * dialog loads its own WorkflowStatusList on construction. Saving inserts a row and deleting
 * removes one. After either succeeds, both this list and the shared PelbevanPref._workflowStatus
 * are reloaded so the task screens see the change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Hrm
{
    /// <summary>
    /// The task-status dialog (001 HRM/workflowStatusAdd, opened by the task entry's status +
    /// button through IPelbeVanMainHelper.workflowStatusAdd): the statuses of WorkflowStatusList
    /// (`pelbevan_pref` rows of mode 'WorkflowStatus', {"wrk_status": ...}), adding and deleting one.
    /// </summary>
    public partial class workflowStatusAddVM : ObservableObject
    {
        [ObservableProperty] public partial string TxtStatus { get; set; } = "";
        public WorkflowStatusList StatusList { get; } = new();

        /// <summary>
        /// Set by the window that shows the dialog; CloseBtn does nothing while it is null.
        /// </summary>
        public Action? CloseAction { get; set; }

        public workflowStatusAddVM()
        {
            _ = StatusList.LoadWFlowStatus();
        }

        public IAsyncCommand SaveStatusBtn => new RelayCommandAsync(SaveStatusFn, null);

        private async Task SaveStatusFn(object obj)
        {
            // Trimmed first, so blank or space-only input is rejected.
            string name = (TxtStatus ?? "").Trim();
            if (name.Length == 0)
            {
                MessageBox2.GetService().ShowN("Status should not be empty!", "Task Status");
                return;
            }
            // Duplicates are checked against the list already loaded, ignoring case, so an
            // existing "Open" blocks "open".
            if (StatusList.staff.Any(x => string.Equals(x.wrk_status, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox2.GetService().ShowN("Status already exists!", "Task Status");
                return;
            }
            // Stored as JSON with the single field wrk_status.
            var json = JsonConvert.SerializeObject(new StaffWorkflowStatus { wrk_status = name });
            if (await PelbeVanDb.MySQLWorkAsync("INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES (@m, @j);",
                    new Dictionary<string, object?> { ["@m"] = "WorkflowStatus", ["@j"] = json }, "Saved"))
            {
                TxtStatus = "";
                await StatusList.LoadWFlowStatus();
                await PelbevanPref._workflowStatus.LoadWFlowStatus();
            }
        }

        public IAsyncCommand DeleteStatusBtn => new RelayCommandAsync(DeleteStatusFn, null);

        private async Task DeleteStatusFn(object obj)
        {
            // Only a StaffWorkflowStatus that has an idx can be deleted; any other parameter is
            // ignored.
            if (obj is not StaffWorkflowStatus status || string.IsNullOrEmpty(status.idx)) return;
            // Tasks hold their status by this idx in task_status, so one parameter serves both the
            // usage count and the delete.
            var p = new Dictionary<string, object?> { ["@id"] = status.idx };
            // A status still set on a task stays.
            if (ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM `staff_workflow` WHERE JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.task_status')) = @id;", p)) > 0)
            {
                MessageBox2.GetService().ShowN("This status is set on tasks and cannot be deleted.", "Task Status");
                return;
            }
            // The mode condition limits the delete to status rows, even if the id would match
            // another pref row.
            if (await PelbeVanDb.MySQLWorkAsync("DELETE FROM `pelbevan_pref` WHERE `id` = @id AND `mode` = 'WorkflowStatus';", p, "Deleted"))
            {
                await StatusList.LoadWFlowStatus();
                await PelbevanPref._workflowStatus.LoadWFlowStatus();
            }
        }

        public IAsyncCommand CloseBtn => new RelayCommandAsync(_ => { CloseAction?.Invoke(); return Task.CompletedTask; }, null);
    }
}

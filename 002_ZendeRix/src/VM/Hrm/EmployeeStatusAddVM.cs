/*
 * Manages the employee statuses kept in the staff_employee_status table. The constructor starts a
 * load without awaiting it, Save inserts a new trimmed name after a duplicate check, and Delete
 * removes a row by id. Each successful write reloads the list, so Statuses follows the table in
 * name order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm
{
    /// <summary>
    /// The employee-status dialog (001 HRM/EmployeeStatusAdd, PelbevanHRMHelper.OpenEmployeeStatusAdd):
    /// the statuses of `staff_employee_status`, adding a new one and deleting one.
    /// </summary>
    public partial class EmployeeStatusAddVM : ObservableObject
    {
        [ObservableProperty] public partial string TxtStatus { get; set; } = "";
        public ObservableCollection<StatusRow> Statuses { get; } = new();

        public Action? closeaction { get; set; }

        public EmployeeStatusAddVM()
        {
            _ = LoadStatuses();
        }

        public class StatusRow
        {
            public int Id { get; set; }
            public string StatusName { get; set; } = "";
            /// <summary>
            /// Returning the name means a control that shows a StatusRow without a template
            /// displays its status name.
            /// </summary>
            public override string ToString() => StatusName;
        }

        public async Task LoadStatuses()
        {
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `status_name` FROM `staff_employee_status` ORDER BY `status_name`;",
                r => new StatusRow { Id = r.SafeInt("id"), StatusName = r.SafeStr("status_name") });
            // The list is cleared only after the query returns, so the old rows stay visible while
            // the read runs.
            Statuses.Clear();
            foreach (var row in rows) Statuses.Add(row);
        }

        public IAsyncCommand SaveStatusBtn => new RelayCommandAsync(SaveStatusFn, null);

        private async Task SaveStatusFn(object obj)
        {
            string name = (TxtStatus ?? "").Trim();
            if (name.Length == 0)
            {
                MessageBox2.GetService().ShowN("Employee status should not be empty!", "Employee Status");
                return;
            }
            var p = new Dictionary<string, object?> { ["@name"] = name };
            // This duplicate check uses the same parameter set as the insert. A match on the
            // trimmed name stops the save, so entering " Active " is refused when "Active" is
            // already stored.
            if (ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM `staff_employee_status` WHERE `status_name` = @name;", p)) > 0)
            {
                MessageBox2.GetService().ShowN("Employee status already exists!", "Employee Status");
                return;
            }
            if (await PelbeVanDb.MySQLWorkAsync("INSERT INTO `staff_employee_status` (`status_name`) VALUES (@name);", p, "Saved"))
            {
                // The box is emptied and the list reloaded only when the insert reports success.
                TxtStatus = "";
                await LoadStatuses();
            }
        }

        public IAsyncCommand DeleteStatusBtn => new RelayCommandAsync(DeleteStatusFn, null);

        private async Task DeleteStatusFn(object obj)
        {
            // The command parameter must be the row itself; anything else, including null, does
            // nothing.
            if (obj is not StatusRow row) return;
            if (await PelbeVanDb.MySQLWorkAsync("DELETE FROM `staff_employee_status` WHERE `id` = @id;",
                    new Dictionary<string, object?> { ["@id"] = row.Id }, "Deleted"))
                await LoadStatuses();
        }

        public IAsyncCommand CloseBtn => new RelayCommandAsync(_ => { closeaction?.Invoke(); return Task.CompletedTask; }, null);
    }
}

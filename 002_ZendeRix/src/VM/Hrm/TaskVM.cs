/*
 * Loads what the task screen needs: active employees, all customers, the 'Test Task' names as
 * TaskCombo entries, and every staff_workflow row as a vmTaskReport in TaskResult, with staff,
 * customer and task names joined in. The constructor starts two load chains without awaiting them.
 * Grid_LoadedStaff loads employees, then customers, then tasks in that order. OnPropertyChanged
 * comes from the TempTasklist base.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using Newtonsoft.Json;
using System.Data;
using System.Windows;
using static ZendeRix.Models.HrmModel;
using System.Collections.ObjectModel;
using static ZendeRix.Models.TaskAddModel;

namespace ZendeRix.VM.Hrm
{
    public class TaskVM: TempTasklist
    {
        public IList<StaffDb> EmployeeList { get; set; }
        public IList<TaskCombo> TaskList { get; set; } = new List<TaskCombo>();
        private ObservableCollection<vmTaskReport>? taskResult;
        public ObservableCollection<vmTaskReport>? TaskResult
        {
            get
            {
                // Created on first read, so AddTasklist can always add to it; the setter raises no
                // notification.
                return taskResult ??= new ObservableCollection<vmTaskReport>();
            }
            set
            {
                if (taskResult != value)
                {
                    taskResult = value;
                }
            }
        }
        private void AddTasklist(TaskCombo Tc)
        {
            TaskList.Add(Tc.ShallowCopy());
            OnPropertyChanged(nameof(TaskList));

        }


        public TaskVM()
        {

            // Neither task is awaited, so the lists fill in after the constructor returns.
            Grid_LoadedStaff();
            ViewdataTable();
        }
        private void AddTasklist(vmTaskReport jn)
        {
            TaskResult.Add(jn.ShallowCopy());
        }

private async Task Grid_LoadedStaff()
{
    await LoadEmployeeList();
    await LoadAllCustomer();
    // The call is not awaited, so Grid_LoadedStaff can finish before the task list is filled.
    loadtask();

}
private async Task LoadAllCustomer()
{
    await PelbeVanInvoiceHelper.LoadAllCustomer();
}
private async Task loadtask()
{
    TaskList.Clear();
    // COALESCE turns a missing Task field into '', so GetString does not meet a DBNull.
    string strCmd = @"SELECT id,COALESCE(moredetails->>'$.Task','') as 'Task' FROM `pelbevan_pref` where mode = 'Test Task' ;";
    // A single TaskCombo is reused as a template, and each row overwrites its task and id fields.
    TaskCombo vmTask = new TaskCombo();
    vmTask.task = "ALL";
    vmTask.id = "All";

    await foreach (var row in PelbeVanDb.MySQLStreamAsync(strCmd, reader =>
    {
        // PelbevanPref serves here only as a carrier: Mode holds the task name, not the pref mode.
        return new ZendeRix.Models.Sealed.PelbevanPref
        {
            Id = reader.GetInt32("id"),
            Mode = reader.GetString("Task")
        };
    }))
    {
        vmTask.task = row.Mode;
        vmTask.id = row.Id.ToString();
        // Copying the reused template means each list entry is its own object, not one shared
        // instance.
        AddTasklist(vmTask.ShallowCopy());
    }

   
}

private async Task LoadEmployeeList()
{
    await ZendeRix.Models.Sealed.PelbevanPref._hrmModel.LoadEmployeeList();
    EmployeeList = ZendeRix.Models.Sealed.PelbevanPref._hrmModel.ActiveEmployeeList.ToList();
    OnPropertyChanged(nameof(EmployeeList));
}
private async Task ViewdataTable()
{


    // Left joins keep workflow rows that have no matching staff, customer or task; those names
    // come back NULL and are mapped to "".
    string strCmd = @"SELECT w.*,staff_register.fname_staff as 'staff' ,customer.Name as 'task_Customer',task FROM `staff_workflow` w left join `staff_register` on  w.moredetails->> '$.task_staff' = staff_register.idstaff_register left join customer on  w.moredetails->> '$.task_Customer' = customer.id left join (select id,moredetails->> '$.Task' as 'task' From pelbevan_pref where mode = 'Test Task')x on w.moredetails->>'$.tasks' = x.id ;";
    await foreach (var row in PelbeVanDb.MySQLStreamAsync(strCmd, reader =>
    {
        return new StaffWorkflowModel
        {
            id = reader.GetInt32("id").ToString(),
            staff = reader.IsDBNull("staff") ? "" : reader.GetString("staff"),
            task_Customer = reader.IsDBNull("task_Customer") ? "" : reader.GetString("task_Customer"),
            task = reader.IsDBNull("task") ? "" : reader.GetString("task"),
            moredetails = ZendeRixHelper.TryDeserialize<vmTaskReport>(reader.IsDBNull("moredetails") ? null : reader.GetString("moredetails"))
            ?? new vmTaskReport()


        };
    }))
    {

        var md = row.moredetails;
        md.idx = row.id.ToString();

        // task_staff held the staff id from the JSON, which the join matched against
        // idstaff_register; it is replaced by the display name.
        md.task_staff = row.staff;
        md.cusname = row.task_Customer;
        md.task = row.task;
        AddTasklist(md.ShallowCopy());

    }


}
}

}

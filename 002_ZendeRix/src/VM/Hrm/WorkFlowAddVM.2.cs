/*
 * Backs the form for adding or editing one staff workflow task, and the view model itself is what
 * gets stored: it extends Staff_workflow and is serialized to JSON into the moredetails column.
 * initialize loads the reference lists, defaults the assignee and times for a new task, then ticks
 * staff checkboxes from AssignedToNames. Assignee choice lives in isSelect flags on the shared
 * HrmStatic staff login list, and SyncAssignedNames rebuilds AssignedToNames from them. Saving
 * checks the task, reserves an id if needed, appends a history entry, re-serializes, then inserts
 * or updates the row and closes the form. Completing an already saved task goes through
 * StaffWorkflowHelper.CompleteAsync.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Models.ThreadDateModel;

namespace ZendeRix.VM.Hrm;

public class WorkFlowAddVM: Staff_workflow
{
    /// <summary>
    /// Static, so every form instance shares one status list; the getter creates it on first use.
    /// </summary>
    private static WorkflowStatusList? __workflowStatus = null;
    public static WorkflowStatusList _workflowStatus

    {
        get
        {
            if (__workflowStatus == null)
                __workflowStatus = new WorkflowStatusList();

            return __workflowStatus;

        }
        set { __workflowStatus = value; }
    }


    [JsonIgnore]
    public ICommand StatusAdd
    {
        // Each read of a command property builds a new RelayCommand with a null second argument.
        get { return new RelayCommand(StatusAddFn, null); }
    }

    [JsonIgnore]
    public IAsyncCommand SaveWorkFlowBtn
    {
        get { return new RelayCommandAsync(SaveWorkFlowFn); }
    }


    [JsonIgnore]
    public IAsyncCommand CompleteTaskBtn
    {
        get { return new RelayCommandAsync(CompleteTaskFn); }
    }    

    [JsonIgnore]
    public ICommand MouseleftBtn
    {
        get { return new RelayCommand(MouseleftBtnFn, null); }
    }

    /// <summary>
    /// Status choices for the form, refilled by LoadStats with a blank entry first.
    /// </summary>
    public ObservableCollection<StaffWorkflowStatus> staff { get; set; } = new ObservableCollection<StaffWorkflowStatus>();

    private bool _isAssigneePopupOpen;

    // Toggles an assignee and refreshes the assigned names
    [JsonIgnore]
    public ICommand ToggleAssigneeCmd
    {
        get { return new RelayCommand(ToggleAssigneeFn, null); }
    }

    // Opens/Closes popup
    [JsonIgnore]
    public ICommand ToggleAssigneePopupCmd
    {
        get
        {
            return new RelayCommand(_ =>
            {
                // Opening the popup clears the search key, which through its setter makes every
                // staff entry visible again.
                IsAssigneePopupOpen = !IsAssigneePopupOpen;
                if (IsAssigneePopupOpen)
                    SearchAssignedStaffKey = "";
            }, null);
        }
    }

    [JsonIgnore]
    public string SearchAssignedStaffKey
    {
        get { return _searchAssignedStaffKey; }
        set
        {
            // Returning early on an unchanged key skips the notification and the pass over the
            // staff list.
            if (_searchAssignedStaffKey == value) return;
            _searchAssignedStaffKey = value;
            OnPropertyChanged("SearchAssignedStaffKey");

            if (string.IsNullOrWhiteSpace(_searchAssignedStaffKey))
            {
                // An empty or whitespace key shows every user.
                foreach (StaffLoginModel user in HrmStatic._staffLoginList.staffLogins)
                    user.IsVisible = true;
            }
            else
            {
                // The match is a lower-cased substring test, so the key "an" shows "ANNA" and
                // "Dan"; a user with a null Name is hidden.
                var k = _searchAssignedStaffKey.ToLower();
                foreach (StaffLoginModel user in HrmStatic._staffLoginList.staffLogins)
                    user.IsVisible = user.Name?.ToLower().Contains(k) == true;
            }
        }
    }

    [JsonIgnore]
    public bool CanComplete => isEditing && !IsCompleted;

    [JsonIgnore]
    public bool IsAssigneePopupOpen
    {
        get { return _isAssigneePopupOpen; }
        set
        {
            if (_isAssigneePopupOpen == value) return;
            _isAssigneePopupOpen = value;
            OnPropertyChanged("IsAssigneePopupOpen");
        }
    }

    private void ToggleAssigneeFn(object obj)
    {
        // Anything other than a StaffLoginModel parameter is ignored.
        if (obj is not StaffLoginModel user) return;
        user.isSelect = !user.isSelect;
        SyncAssignedNames();
    }

    public void SyncAssignedNames()
    {
        // The names follow the order of the shared staff list, not the order the boxes were
        // clicked.
        var selected = HrmStatic._staffLoginList.staffLogins
                            .Where(x => x.isSelect)
                            .Select(x => x.Name)
                            .ToList();
        AssignedToNames = selected;
    }

    private string _searchAssignedStaffKey = "";

    private void RestoreAssigneeCheckboxes()
    {
        // An empty or null list falls back to staff_name, when that is set.
        if (AssignedToNames == null || AssignedToNames.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(staff_name))
                AssignedToNames = new List<string> { staff_name };
        }

        var selected = AssignedToNames ?? new List<string>();
        // Every user is set, not only the matches, which clears ticks left on the shared list by
        // an earlier form; the comparison ignores case, so "dan" ticks "Dan".
        foreach (StaffLoginModel user in HrmStatic._staffLoginList.staffLogins)
            user.isSelect = selected.Contains(user.Name, System.StringComparer.OrdinalIgnoreCase);

        OnPropertyChanged("AssignedToDisplay");
        OnPropertyChanged("AssignedToNames");
    }

    [JsonIgnore]
    public Action? CloseFn { get; set; }

    /// <summary>
    /// The staff login list is loaded before RestoreAssigneeCheckboxes runs, since that method
    /// reads it.
    /// </summary>
    public async Task initialize()
    {
        await AccountsModel._allAccList.LoadAllAccounts();
        await PelbevanPref._ShopDetailsList.LoadShopDetails();

        if (!string.IsNullOrEmpty(shopName))
        {
            SearchShopName = shopName;
        }

        await LoadStats();
        LoadCustomerList();
        await PelbevanPref._hrmModel.LoadEmployeeList();
        await HrmStatic._staffLoginList.LoadStaffLoginDetails();

        // Default assignee to logged-in user when creating a new task
        if (!isEditing && (AssignedToNames == null || AssignedToNames.Count == 0))
        {
            var loginName = PelbevanPref._runtime?.loginUserName;
            if (!string.IsNullOrEmpty(loginName))
                AssignedToNames = new List<string> { loginName };
        }

        RestoreAssigneeCheckboxes();

        // Set default times for new task
        if (!isEditing)
        {
            DateWorkTime = DateTime.Now;
            // The deadline date is kept as a "yyyy-MM-dd" string, while the times are DateTime
            // values.
            deadline_work = DateTime.Today.ToString("yyyy-MM-dd");
            DeadlineTime = DateTime.Now;
            Reminder = DateTime.Now;
        }
    }

    private void MouseleftBtnFn(object obj)
    {
        try
        {
            // Does nothing while no shop is picked in the filter.
            if (FilterShop == null) return;
            ShopId = FilterShop.idx;
            SearchShopName = FilterShop.ShopName;
            ShowShopPopup = false;
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().ShowE(ex.Message);
        }
    }

    private void StatusAddFn(object obj)
    {
        // The callback reloads the status list once the add dialog reports back; the returned task
        // is discarded, not awaited.
        PelbeVanMainHelper2.GetService().workflowStatusAdd(() =>
        {
            _ = LoadStats();
        });
    }

    private async Task LoadStats()
    {
        await _workflowStatus.LoadWFlowStatus();
        // The list is cleared before refilling, so repeated loads don't duplicate entries.
        staff.Clear();

        staff.Add(new StaffWorkflowStatus
        {
            idx = "",
            wrk_status = "",
        });

        foreach (var item in _workflowStatus.staff)
        {
            staff.Add(item);
        }

        OnPropertyChanged("staff");
    }

    private async Task SaveWorkFlowFn(object obj)
    {
        await saveworkflow();
    }

    private async Task CompleteTaskFn(object obj)
    {
        try
        {
            // Completion needs a saved record: the form must be in edit mode and hold an id.
            if (!isEditing || string.IsNullOrEmpty(idx))
            {
                await MessageBox2.GetService().ShowMD("Save the task before marking it complete.", "", MessageBoxButton.OK);
                return;
            }

            if (IsCompleted)
            {
                await MessageBox2.GetService().ShowMD("Task is already marked Completed.", "", MessageBoxButton.OK);
                return;
            }

            var confirm = await MessageBox2.GetService().ShowMD("Mark this task as Completed?\n\n" + task, "Complete Task", MessageBoxButton.YesNo);
            if (confirm != MessageBoxResult.Yes) return;

            // Falls back to empty strings when there is no runtime or login data.
            var userId = PelbevanPref._runtime?.LoginData?.userId ?? "";
            var userName = PelbevanPref._runtime?.loginUserName ?? "";

            bool ok = await StaffWorkflowHelper.CompleteAsync(idx, userId, userName);
            if (ok)
            {
                // Local state changes only after the helper reports success, and the form then
                // closes.
                TaskState = "Completed";
                ProgressPercent = 100;
                OnPropertyChanged("CanComplete");
                MessageBox2.GetService().ShowS("Task marked Completed.");
                CloseFn?.Invoke();
            }
            else
            {
                await MessageBox2.GetService().ShowMD("Could not mark task Completed.", "", MessageBoxButton.OK);
            }
        }
        catch (Exception ex)
        {
            await MessageBox2.GetService().ShowMD(ex.Message, "", MessageBoxButton.OK);
        }
    }

    private async Task saveworkflow()
    {
        try
        {
            // basic guard
            if (string.IsNullOrWhiteSpace(task))
            {
                await MessageBox2.GetService().ShowMD("Please enter a task.", "", MessageBoxButton.OK);
                return;
            }

            // If selected customer is empty/blank, treat as none
            if (SelectCustomer == null || string.IsNullOrEmpty(SelectCustomer.id))
                SelectCustomer = null;

            // If shop name is empty, clear ShopId
            if (string.IsNullOrEmpty(SearchShopName))
                ShopId = "";

            // Reserve new id if needed
            if (idx == "")
                idx = await PelbeVanDb.MySQLStringAsync("Select coalesce(Max(id)+1,1) from staff_workflow", "", false);

            // Serialize (instance) after assignment & properties set
            var json = JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);

            // Captured here so the later insert-or-update choice and the success message both use
            // the mode from before this save.
            bool wasEditing = isEditing;
            var userId = PelbevanPref._runtime?.LoginData?.userId ?? "";
            var userName = PelbevanPref._runtime?.loginUserName ?? "";

            if (!wasEditing)
            {
                // Tag audit fields before saving
                if (string.IsNullOrEmpty(CreatedByUserId))
                    CreatedByUserId = userId;
                // Creator fields are filled only if still empty.
                if (string.IsNullOrEmpty(CreatedByName))
                    CreatedByName = userName;
                // With assignees Dan and Ann this logs "Assigned" with "to Dan, Ann"; with none it
                // logs "Created" with no detail.
                bool hasAssignees = AssignedToNames != null && AssignedToNames.Count > 0;
                LogHistory(hasAssignees ? "Assigned" : "Created", userId, userName, hasAssignees ? "to " + string.Join(", ", AssignedToNames!) : "");
            }
            else
            {
                // Tag audit fields before update
                LogHistory("Updated", userId, userName, "");
            }

            // Serialized again after LogHistory, so the stored JSON holds the new history entry.
            json = JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);

            bool b;
            // A new task inserts its id and JSON; an edited one updates the JSON by id; both
            // values go through MEs.
            if (!isEditing)
                b = await PelbeVanDb.MySQLWorkAsync("INSERT INTO staff_workflow(`id`,`moredetails`) Values('" + PelbeVanDb.MEs(idx) + "','" + PelbeVanDb.MEs(json) + "')");
            else
                b = await PelbeVanDb.MySQLWorkAsync($"UPDATE staff_workflow SET moredetails='{PelbeVanDb.MEs(json)}' WHERE `id` = '{PelbeVanDb.MEs(idx)}' ");

            // On failure the form stays open with its data.
            if (!b)
            {
                await MessageBox2.GetService().ShowMD("Could not save the workflow.", "", MessageBoxButton.OK);
                return;
            }

            // The form closes before the success message, which only a new task gets.
            CloseFn?.Invoke();
            if (!wasEditing)
                MessageBox2.GetService().ShowS("Staff workflow added succesfully ");

            // The daily task flag gets the id and whether this save was an edit.
            TaskNotifyHelper.WriteDailyTaskFlag(idx, wasEditing);
        }
        catch (Exception ex)
        {
            await MessageBox2.GetService().ShowMD(ex.Message, "", MessageBoxButton.OK);
        }
    }
}

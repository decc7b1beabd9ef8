/*
 * Backs the form for adding or editing one staff workflow task. It extends Staff_workflow, so the
 * whole object is serialized as the stored JSON. initialize loads the lookup data, picks the
 * assignees and, for a new task only, sets default dates. Assignee choice lives on the shared
 * HrmStatic staff login list: ToggleAssigneeFn and SyncAssignedNames copy ticked rows into
 * AssignedToNames, and RestoreAssigneeCheckboxes copies the names back onto the rows. saveworkflow
 * reserves an id if there is none, logs a history entry and then inserts or updates the row, while
 * CompleteTaskFn finishes a task that has already been saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm
{
    public class WorkFlowAddVM : Staff_workflow
    {
        /// <summary>
        /// One status list is shared by every instance. The getter builds it on first read and
        /// rebuilds it if it was set to null, so callers never get null from it.
        /// </summary>
        private static WorkflowStatusList __workflowStatus;
        public static WorkflowStatusList _workflowStatus
        {
            get { return __workflowStatus ?? (__workflowStatus = new WorkflowStatusList()); }
            set { __workflowStatus = value; }
        }

        /// <summary>
        /// The commands are built anew on each read and are kept out of the JSON that saveworkflow
        /// stores in moredetails.
        /// </summary>
        [JsonIgnore]
        public ICommand StatusAdd
        {
            get { return new RelayCommand(StatusAddFn); }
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
            get { return new RelayCommand(MouseleftBtnFn); }
        }

        [JsonIgnore]
        public ICommand ToggleAssigneeCmd
        {
            get { return new RelayCommand(ToggleAssigneeFn); }
        }

        [JsonIgnore]
        public ICommand ToggleAssigneePopupCmd
        {
            get
            {
                // Opening the popup clears the search key, and that setter then makes every staff
                // row visible again.
                return new RelayCommand(_ =>
                {
                    IsAssigneePopupOpen = !IsAssigneePopupOpen;
                    if (IsAssigneePopupOpen)
                        SearchAssignedStaffKey = "";
                });
            }
        }

        private string _searchAssignedStaffKey = "";

        [JsonIgnore]
        public string SearchAssignedStaffKey
        {
            get { return _searchAssignedStaffKey; }
            set
            {
                // Returning on an unchanged value skips the change event and another pass over the
                // whole staff list.
                if (_searchAssignedStaffKey == value)
                    return;
                _searchAssignedStaffKey = value;
                OnPropertyChanged("SearchAssignedStaffKey");

                // An empty or whitespace key shows every staff row.
                if (string.IsNullOrWhiteSpace(_searchAssignedStaffKey))
                {
                    foreach (StaffLoginModel staff in HrmStatic._staffLoginList.staffLogins)
                        staff.IsVisible = true;
                }
                else
                {
                    // Both sides are lowered, so the key "ann" matches "Joanna" and "ANN". A row
                    // with a null Name is hidden.
                    string search = _searchAssignedStaffKey.ToLower();
                    foreach (StaffLoginModel staff in HrmStatic._staffLoginList.staffLogins)
                        staff.IsVisible = staff.Name?.ToLower().Contains(search) ?? false;
                }
            }
        }

        [JsonIgnore]
        public bool CanComplete
        {
            // This is computed, so nothing raises its change event by itself. CompleteTaskFn
            // raises it after a task is completed.
            get { return isEditing && !IsCompleted; }
        }

        private bool _isAssigneePopupOpen;

        [JsonIgnore]
        public bool IsAssigneePopupOpen
        {
            get { return _isAssigneePopupOpen; }
            set
            {
                if (_isAssigneePopupOpen == value)
                    return;

                _isAssigneePopupOpen = value;

                OnPropertyChanged("IsAssigneePopupOpen");
            }
        }

        private void ToggleAssigneeFn(object obj)
        {
            StaffLoginModel staff = obj as StaffLoginModel;
            if (staff == null)
                return;

            // Flipping isSelect on the shared row and then rebuilding the names keeps the
            // checkboxes and AssignedToNames in step.
            staff.isSelect = !staff.isSelect;
            SyncAssignedNames();
        }

        public void SyncAssignedNames()
        {
            // The names follow the order of the staff login list, not the order they were ticked.
            // A new list replaces AssignedToNames on every call.
            List<string> names = HrmStatic._staffLoginList.staffLogins
                .Where(x => x.isSelect)
                .Select(x => x.Name)
                .ToList();
            AssignedToNames = names;
        }

        private void RestoreAssigneeCheckboxes()
        {
            // A record with no assignee names but with a staff_name gets that name as its only
            // assignee, so its checkbox shows as ticked.
            if (AssignedToNames == null || AssignedToNames.Count == 0)
            {
                if (!string.IsNullOrWhiteSpace(staff_name))
                    AssignedToNames = new List<string> { staff_name };
            }

            List<string> names = AssignedToNames ?? new List<string>();
            // Every row's isSelect is overwritten, which clears ticks left on the shared list from
            // earlier use. Names match without regard to case.
            foreach (StaffLoginModel staff in HrmStatic._staffLoginList.staffLogins)
                staff.isSelect = names.Contains(staff.Name, StringComparer.OrdinalIgnoreCase);

            OnPropertyChanged("AssignedToDisplay");
            OnPropertyChanged("AssignedToNames");
        }

        /// <summary>
        /// Holds the options for the status picker. LoadStats refills it in place.
        /// </summary>
        ObservableCollection<StaffWorkflowStatus> _staff = new ObservableCollection<StaffWorkflowStatus>();
        public ObservableCollection<StaffWorkflowStatus> staff
        {
            get { return _staff; }
            set
            {
                _staff = value;


            }
        }

        [JsonIgnore]
        public Action CloseFn { get; set; }

        /// <summary>
        /// The order matters. isEditing must already be set by the caller, and the staff logins
        /// must be loaded before RestoreAssigneeCheckboxes reads them. For a new task with no
        /// assignees, the logged-in user becomes the default assignee.
        /// </summary>
        public async Task initialize()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            await PelbevanPref._ShopDetailsList.LoadShopDetails();
            if (!string.IsNullOrEmpty(shopName))
                SearchShopName = shopName;
            await LoadStats();
            LoadCustomerList();
            await PelbevanPref._hrmModel.LoadEmployeeList();
            await HrmStatic._staffLoginList.LoadStaffLoginDetails();

            if (!isEditing && (AssignedToNames == null || AssignedToNames.Count == 0))
            {
                string loginName = PelbevanPref._runtime?.loginUserName;
                if (!string.IsNullOrEmpty(loginName))
                    AssignedToNames = new List<string> { loginName };
            }

            RestoreAssigneeCheckboxes();

            if (!isEditing)
            {
                // Only a new task gets these defaults, such as today's date as "yyyy-MM-dd" for
                // deadline_work. An edited task keeps its loaded values.
                DateWorkTime = DateTime.Now;
                deadline_work = DateTime.Today.ToString("yyyy-MM-dd");
                DeadlineTime = DateTime.Now;
                Reminder = DateTime.Now;
            }

        }

        /// <summary>
        /// Copies the chosen FilterShop into ShopId and SearchShopName and closes the popup. A null
        /// choice changes nothing.
        /// </summary>
        void MouseleftBtnFn(object obj)
        {
            try
            {
                if (FilterShop == null)
                    return;
                ShopId = FilterShop.idx;
                SearchShopName = FilterShop.ShopName;
                ShowShopPopup = false;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        void StatusAddFn(object obj)
        {
            // LoadStats is passed as the callback so the picker reloads after a status is added.
            // The Task it returns is not awaited.
            PelbeVanMainHelper2.GetService().workflowStatusAdd(() => LoadStats());
        }

        async Task LoadStats()
        {
            await _workflowStatus.LoadWFlowStatus();
            // The collection is cleared rather than replaced so that bindings keep the same
            // instance. The blank first entry, with empty idx and wrk_status, lets the picker show
            // no status.
            staff.Clear();
            staff.Add(new StaffWorkflowStatus { idx = "", wrk_status = "" });
            foreach (StaffWorkflowStatus row in _workflowStatus.staff)
                staff.Add(row);

            OnPropertyChanged("staff");
        }

        async Task SaveWorkFlowFn(object obj)
        {
            await saveworkflow();
        }

        /// <summary>
        /// Marks a saved task as Completed after a yes/no prompt. An unsaved task (not editing, or
        /// an empty idx) and an already completed one are turned away with a message.
        /// </summary>
        async Task CompleteTaskFn(object obj)
        {
            try
            {
                if (!isEditing || string.IsNullOrEmpty(idx))
                {
                    await MessageBox2.GetService().ShowMD("Save the task before marking it complete.");
                    return;
                }
                if (IsCompleted)
                {
                    await MessageBox2.GetService().ShowMD("Task is already marked Completed.");
                    return;
                }
                var confirm = await MessageBox2.GetService().ShowMD("Mark this task as Completed?\n\n" + task,
                    "Complete Task", Constants.MessageBoxButton.YesNo);
                if (confirm != Constants.MessageBoxResult.Yes)
                    return;

                string loginId = PelbevanPref._runtime?.LoginData?.userId ?? "";
                string loginName = PelbevanPref._runtime?.loginUserName ?? "";
                var result = await StaffWorkflowHelper.CompleteAsync(idx, loginId, loginName);
                // There are three outcomes. TaskCompleted sets the state to 100% and closes the
                // form. Changed only shows the message and leaves the form open. Otherwise the
                // message is shown in a dialog.
                if (result.TaskCompleted)
                {
                    TaskState = "Completed";
                    ProgressPercent = 100;
                    OnPropertyChanged("CanComplete");
                    MessageBox2.GetService().ShowS(result.Message);
                    CloseFn?.Invoke();
                }
                else if (result.Changed)
                {
                    MessageBox2.GetService().ShowS(result.Message);
                }
                else
                {
                    await MessageBox2.GetService().ShowMD(result.Message);
                }
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message);
            }
        }

        async Task saveworkflow()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(task))
                {
                    await MessageBox2.GetService().ShowMD("Please enter a task.");
                    return;
                }
                // A customer with no id is stored as null. An empty shop name clears ShopId, so an
                // earlier shop choice is not saved with it.
                if (SelectCustomer == null || string.IsNullOrEmpty(SelectCustomer.id))
                    SelectCustomer = null;
                if (string.IsNullOrEmpty(SearchShopName))
                    ShopId = "";

                // The id is reserved before serializing, so the JSON carries the same id as the
                // row.
                if (idx == "")
                {
                    idx = await PelbeVanBaseLanes.NextIdAsync("staff_workflow", "id");
                }

                string json = JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);

                bool wasEditing = isEditing;
                string loginId = PelbevanPref._runtime?.LoginData?.userId ?? "";
                string loginName = PelbevanPref._runtime?.loginUserName ?? "";

                // On a new task the creator fields are filled only if empty. The history action is
                // "Assigned" with a detail such as "to Ann, Bo", or "Created" with an empty detail
                // when no one is assigned. An edit logs "Updated".
                if (!wasEditing)
                {
                    if (string.IsNullOrEmpty(CreatedByUserId))
                        CreatedByUserId = loginId;
                    if (string.IsNullOrEmpty(CreatedByName))
                        CreatedByName = loginName;
                    bool hasAssignees = AssignedToNames != null && AssignedToNames.Count > 0;
                    LogHistory(hasAssignees ? "Assigned" : "Created", loginId, loginName,
                        hasAssignees ? "to " + string.Join(", ", AssignedToNames) : "");
                }
                else
                {
                    LogHistory("Updated", loginId, loginName, "");
                }

                // Serializing again here makes the stored JSON include the creator fields and
                // history changed above.
                json = JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);

                bool success;
                // An insert writes the reserved id with moredetails, so the row id is the one
                // stored in the JSON. An update matches the row by id.
                if (!isEditing)
                {
                    success = await PelbeVanDb.MySQLWorkAsync(
                        "INSERT INTO staff_workflow(`id`,`moredetails`) Values('" + PelbeVanDb.MEs(idx) + "','" + PelbeVanDb.MEs(json) + "')");
                }
                else
                {
                    success = await PelbeVanDb.MySQLWorkAsync(
                        $"UPDATE staff_workflow SET moredetails='{PelbeVanDb.MEs(json)}' WHERE `id` = '{PelbeVanDb.MEs(idx)}' ");
                }

                // On failure the form stays open, so nothing is lost.
                if (!success)
                {
                    await MessageBox2.GetService().ShowMD("Could not save the workflow.");
                    return;
                }

                // The form closes before the success message, which only a new task gets. The
                // daily task flag is written last, with the id and whether this was an edit.
                CloseFn?.Invoke();

                if (!wasEditing)
                    MessageBox2.GetService().ShowS("Staff workflow added succesfully ");

                TaskNotifyHelper.WriteDailyTaskFlag(idx, wasEditing);
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message);
            }
        }
    }
}

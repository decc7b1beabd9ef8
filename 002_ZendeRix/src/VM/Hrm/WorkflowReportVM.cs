/*
 * Lists staff workflow tasks and lets the user choose which columns show. The constructor restores
 * the saved column choices before anything else and builds each command once. The eight visibility
 * flags each save all flags whenever one changes. Adding opens a blank WorkFlowAddVM. Clicking a
 * row opens an editable copy of it. Add, edit and delete all call LoadWorkflowReport afterwards to
 * refresh the list.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm
{
    public class WorkflowReportVM : StaffReportMain
    {
        private bool _isColumnSettingsOpen;
        private readonly ICommand _searchBtn;
        private readonly ICommand _mouseBtn;
        private readonly IAsyncCommand _addBtn;
        private readonly ICommand _deleteBtn;
        /// <summary>
        /// These defaults of true are overwritten by LoadColumnVisibility in the constructor.
        /// </summary>
        private bool _isIdVisible = true;
        private bool _isDateStatusVisible = true;
        private bool _isCustomerVisible = true;
        private bool _isShopVisible = true;
        private bool _isStaffVisible = true;
        private bool _isDeadlineVisible = true;
        private bool _isReferenceVisible = true;
        private bool _isModeVisible = true;

        public WorkflowReportVM()
        {
            // LoadColumnVisibility runs first and writes the backing fields directly, so building
            // the object fires no change events and does not save the settings back.
            LoadColumnVisibility();
            Initialize();
            _searchBtn = new RelayCommand(_ => LoadWorkflowReport());
            _mouseBtn = new RelayCommand<Staff_workflow>(MouseClick, null);
            _addBtn = new RelayCommandAsync(AddClick, null);
            _deleteBtn = new RelayCommand<Staff_workflow>(DeleteClick, null);
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsColumnSettingsOpen
        {
            get { return _isColumnSettingsOpen; }
            set { _isColumnSettingsOpen = value; OnPropertyChanged("IsColumnSettingsOpen"); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsIdVisible
        {
            get { return _isIdVisible; }
            // Every visibility setter saves all eight flags together, even when the value did not
            // change, so the stored settings always match the current columns.
            set { _isIdVisible = value; OnPropertyChanged("IsIdVisible"); SaveColumnVisibility(); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsDateStatusVisible
        {
            get { return _isDateStatusVisible; }
            set { _isDateStatusVisible = value; OnPropertyChanged("IsDateStatusVisible"); SaveColumnVisibility(); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsCustomerVisible
        {
            get { return _isCustomerVisible; }
            set { _isCustomerVisible = value; OnPropertyChanged("IsCustomerVisible"); SaveColumnVisibility(); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsShopVisible
        {
            get { return _isShopVisible; }
            set { _isShopVisible = value; OnPropertyChanged("IsShopVisible"); SaveColumnVisibility(); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsStaffVisible
        {
            get { return _isStaffVisible; }
            set { _isStaffVisible = value; OnPropertyChanged("IsStaffVisible"); SaveColumnVisibility(); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsDeadlineVisible
        {
            get { return _isDeadlineVisible; }
            set { _isDeadlineVisible = value; OnPropertyChanged("IsDeadlineVisible"); SaveColumnVisibility(); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsReferenceVisible
        {
            get { return _isReferenceVisible; }
            set { _isReferenceVisible = value; OnPropertyChanged("IsReferenceVisible"); SaveColumnVisibility(); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsModeVisible
        {
            get { return _isModeVisible; }
            set { _isModeVisible = value; OnPropertyChanged("IsModeVisible"); SaveColumnVisibility(); }
        }

        /// <summary>
        /// Only fields are assigned here, because the property setters would call
        /// SaveColumnVisibility once for each flag as it loads.
        /// </summary>
        private void LoadColumnVisibility()
        {
            WorkflowColumnVisibilitySettings settings = WorkflowColumnVisibilityService.Load();
            _isIdVisible = settings.IsIdVisible;
            _isDateStatusVisible = settings.IsDateStatusVisible;
            _isCustomerVisible = settings.IsCustomerVisible;
            _isShopVisible = settings.IsShopVisible;
            _isStaffVisible = settings.IsStaffVisible;
            _isDeadlineVisible = settings.IsDeadlineVisible;
            _isReferenceVisible = settings.IsReferenceVisible;
            _isModeVisible = settings.IsModeVisible;
        }

        private void SaveColumnVisibility()
        {
            // Saves a snapshot of all eight current flags, read through the properties.
            WorkflowColumnVisibilityService.Save(new WorkflowColumnVisibilitySettings
            {
                IsIdVisible = IsIdVisible,
                IsDateStatusVisible = IsDateStatusVisible,
                IsCustomerVisible = IsCustomerVisible,
                IsShopVisible = IsShopVisible,
                IsStaffVisible = IsStaffVisible,
                IsDeadlineVisible = IsDeadlineVisible,
                IsReferenceVisible = IsReferenceVisible,
                IsModeVisible = IsModeVisible
            });
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand SearchBtn
        {
            get { return _searchBtn; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand MouseBtn
        {
            get { return _mouseBtn; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public IAsyncCommand AddBtn
        {
            get { return _addBtn; }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand DeleteBtn
        {
            get { return _deleteBtn; }
        }

        async void DeleteClick(Staff_workflow obj)
        {
            // The report is reloaded only after the delete has been awaited, so the list reflects
            // the removal.
            await PelbevanHRMHelper2.DeleteWorkflow(obj);
            await LoadWorkflowReport();
        }

        async Task AddClick(object obj)
        {
            // A new VM has no isEditing set, so initialize applies the new-task defaults and
            // saveworkflow inserts a row. The report reloads once OpenWorkFlowAdd returns.
            WorkFlowAddVM workFlowAdd = new WorkFlowAddVM();
            PelbevanHRMHelper2.GetService().OpenWorkFlowAdd(workFlowAdd);
            await LoadWorkflowReport();
        }

        async void MouseClick(Staff_workflow obj)
        {
            try
            {
                if (obj != null)
                {
                    // The JSON round-trip copies the row's serialized properties into a separate
                    // WorkFlowAddVM, so edits change the copy rather than the row shown in the
                    // report.
                    WorkFlowAddVM workFlowAdd = JsonConvert.DeserializeObject<WorkFlowAddVM>(
                        JsonConvert.SerializeObject(obj));
                    if (workFlowAdd != null)
                    {
                        // isEditing is set after the copy so that initialize keeps the loaded
                        // dates and assignees and saveworkflow updates the existing row instead of
                        // inserting one.
                        workFlowAdd.isEditing = true;
                        PelbevanHRMHelper2.GetService().OpenWorkFlowAdd(workFlowAdd);
                        await LoadWorkflowReport();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }
    }
}

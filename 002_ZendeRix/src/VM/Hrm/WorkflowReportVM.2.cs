/*
 * Lists staff workflow tasks and lets the user add, open, delete and choose which report columns
 * to show. The constructor loads the saved column choices, calls Initialize and builds the four
 * commands once into readonly fields. Opening a row copies it through JSON into a fresh
 * WorkFlowAddVM marked as editing; adding starts from an empty one. Add, open and delete each
 * reload the report afterwards. Each column flag is saved as soon as it changes, through
 * WorkflowColumnVisibilityService.
 */
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Models.ThreadDateModel;

namespace ZendeRix.VM.Hrm;

public class WorkflowReportVM : StaffReportMain
{

    public WorkflowReportVM()
    {
        // Writes the backing fields directly, so loading saved settings does not trigger a save
        // from the setters; this replaces the true defaults set by the field initializers.
        LoadColumnVisibility();
        Initialize();


        // The report task returned here is not awaited.
        _searchBtn = new RelayCommand((_) =>
        {

            LoadWorkflowReport();

        }, null);

        _mouseBtn = new RelayCommand<Staff_workflow>(MouseClick);

        _addBtn = new RelayCommandAsync(AddClick);

        _deleteBtn = new RelayCommand<Staff_workflow>(DeleteClick);

    }

    /// <summary>
    /// async void, so exceptions from the delete or reload are not caught here.
    /// </summary>
    private async void DeleteClick(Staff_workflow obj)
    {
        await PelbevanHRMHelper2.DeleteWorkflow(obj);
        await LoadWorkflowReport();
    }


    private async Task AddClick(object obj)
    {
        WorkFlowAddVM vm = new WorkFlowAddVM();

        // The report is reloaded once OpenWorkFlowAdd returns.
        PelbevanHRMHelper2.GetService().OpenWorkFlowAdd(vm);

        await LoadWorkflowReport();
    }

    private async void MouseClick(Staff_workflow obj)
    {
        try
        {
            if (obj != null)
            {
                // The serialize and deserialize round trip builds a separate WorkFlowAddVM holding
                // the row's data, so form edits don't change the row object the list holds.
                var vm = Newtonsoft.Json.JsonConvert.DeserializeObject<WorkFlowAddVM>(Newtonsoft.Json.JsonConvert.SerializeObject(obj));

                if (vm != null)
                {
                    // Edit mode makes a save run an UPDATE by id and lets the task be completed.
                    vm.isEditing = true;
                    PelbevanHRMHelper2.GetService().OpenWorkFlowAdd(vm);

                    await LoadWorkflowReport();
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().ShowE(ex.Message, "", 2);
        }
    }

    //////////////// COLUMN VISIBILITY ////////////////
    [JsonIgnore]
    public bool IsColumnSettingsOpen
    {
        // This flag only drives the settings popup and is not saved.
        get => _isColumnSettingsOpen;
        set
        {
            _isColumnSettingsOpen = value;
            OnPropertyChanged(nameof(IsColumnSettingsOpen));
        }
    }

    [JsonIgnore]
    public bool IsIdVisible
    {
        // Each column setter notifies and then saves all eight flags at once, not only the one
        // that changed.
        get => _isIdVisible;
        set
        {
            _isIdVisible = value;
            OnPropertyChanged(nameof(IsIdVisible));
            SaveColumnVisibility();
        }
    }
    [JsonIgnore]
    public bool IsDateStatusVisible
    {
        get => _isDateStatusVisible;
        set
        {
            _isDateStatusVisible = value;
            OnPropertyChanged(nameof(IsDateStatusVisible));
            SaveColumnVisibility();
        }
    }
    [JsonIgnore]
    public bool IsCustomerVisible
    {
        get => _isCustomerVisible;
        set
        {
            _isCustomerVisible = value;
            OnPropertyChanged(nameof(IsCustomerVisible));
            SaveColumnVisibility();
        }
    }
    [JsonIgnore]
    public bool IsShopVisible
    {
        get => _isShopVisible;
        set
        {
            _isShopVisible = value;
            OnPropertyChanged(nameof(IsShopVisible));
            SaveColumnVisibility();
        }
    }
    [JsonIgnore]
    public bool IsStaffVisible
    {
        get => _isStaffVisible;
        set
        {
            _isStaffVisible = value;
            OnPropertyChanged(nameof(IsStaffVisible));
            SaveColumnVisibility();
        }
    }
    [JsonIgnore]
    public bool IsDeadlineVisible
    {
        get => _isDeadlineVisible;
        set
        {
            _isDeadlineVisible = value;
            OnPropertyChanged(nameof(IsDeadlineVisible));
            SaveColumnVisibility();
        }
    }
    [JsonIgnore]
    public bool IsReferenceVisible
    {
        get => _isReferenceVisible;
        set
        {
            _isReferenceVisible = value;
            OnPropertyChanged(nameof(IsReferenceVisible));
            SaveColumnVisibility();
        }
    }
    [JsonIgnore]
    public bool IsModeVisible
    {
        get => _isModeVisible;
        set
        {
            _isModeVisible = value;
            OnPropertyChanged(nameof(IsModeVisible));
            SaveColumnVisibility();
        }
    }

    private void LoadColumnVisibility()
    {
        // Supplies the saved state of all eight column flags.
        var settings = WorkflowColumnVisibilityService.Load();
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
        // Reads through the public getters, so the snapshot holds the current value of every flag.
        var settings = new WorkflowColumnVisibilitySettings
        {
            IsIdVisible = IsIdVisible,
            IsDateStatusVisible = IsDateStatusVisible,
            IsCustomerVisible = IsCustomerVisible,
            IsShopVisible = IsShopVisible,
            IsStaffVisible = IsStaffVisible,
            IsDeadlineVisible = IsDeadlineVisible,
            IsReferenceVisible = IsReferenceVisible,
            IsModeVisible = IsModeVisible
        };
        WorkflowColumnVisibilityService.Save(settings);
    }

    [JsonIgnore]
    public ICommand SearchBtn
    {
        get
        {
            return _searchBtn;
        }
    }

    [JsonIgnore]
    public ICommand MouseBtn
    {
        get
        {
            return _mouseBtn;
        }
    }

    [JsonIgnore]
    public IAsyncCommand AddBtn
    {
        get
        {
            return _addBtn;
        }
    }

    [JsonIgnore]
    public ICommand DeleteBtn
    {
        get
        {
            return _deleteBtn;
        }
    }

    /// <summary>
    /// Built once in the constructor, so bindings always get the same command instances.
    /// </summary>
    readonly ICommand _searchBtn;
    readonly ICommand _mouseBtn;
    readonly IAsyncCommand _addBtn;
    readonly ICommand _deleteBtn;
    private bool _isColumnSettingsOpen;
    /// <summary>
    /// These true defaults are overwritten by LoadColumnVisibility in the constructor.
    /// </summary>
    private bool _isIdVisible = true;
    private bool _isDateStatusVisible = true;
    private bool _isCustomerVisible = true;
    private bool _isShopVisible = true;
    private bool _isStaffVisible = true;
    private bool _isDeadlineVisible = true;
    private bool _isReferenceVisible = true;
    private bool _isModeVisible = true;
}

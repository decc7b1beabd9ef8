/*
 * Backs a staff registration page: one staff record (_tempStaff) is filled in for a new
 * registration or loaded for editing, while the page also shows a searchable staff list split into
 * active and disabled groups. Both constructors start InitializePageAsync and return before it
 * finishes; it fills the job title, department, status, document type and shift lists from MySQL
 * in a fixed order and then applies the default department and job title. Saving validates the
 * form, may offer to store the entered working hours as a new shift, saves and logs the record,
 * reloads the staff list and resets the form to those defaults. The department, job title and
 * shift pickers read and write through _tempStaff, so anything that replaces or reloads that
 * record must raise their change notifications again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Models.HrmModel;

namespace ZendeRix.VM.Hrm
{
    public class staff_RegistrationVM : HrmModel
    {
        /// <summary>
        /// Starts empty, so RefreshFilteredEmployeeList shows every staff member until text is
        /// typed; null or whitespace is treated the same way.
        /// </summary>
        private string _staffSearchKey = "";
        /// <summary>
        /// False by default, so disabled staff stay out of the filtered lists until the user turns
        /// this on.
        /// </summary>
        private bool _showDisabledStaff;
        /// <summary>
        /// Used by ApplyDefaultDepartment, and LoadDepartmentCombobox appends it to the department
        /// list when no row supplies it.
        /// </summary>
        private const string DefaultDepartment = "Professional";
        /// <summary>
        /// Used by ApplyDefaultJobTitle, and LoadJobCombobox appends it to the job title list when
        /// the database has no such title.
        /// </summary>
        private const string DefaultJobTitle = "Administrator";
        /// <summary>
        /// Set only after a fetch succeeds, so a call made while the feature is off or after a
        /// failed fetch lets a later call try again.
        /// </summary>
        private bool _galnorioCouriersLoaded;

        /// <summary>Active courier list. Empty when disabled or unavailable.</summary>
        public ObservableCollection<GalnorioCourier> GalnorioCouriers { get; } = new();

        /// <summary>
        /// Each real change of the search text rebuilds all three filtered lists at once; assigning
        /// the same value returns early and does no filtering.
        /// </summary>
        public string StaffSearchKey
        {
            get => _staffSearchKey;
            set
            {
                if (_staffSearchKey == value) return;
                _staffSearchKey = value;
                OnPropertyChanged(nameof(StaffSearchKey));
                RefreshFilteredEmployeeList();
            }
        }

        /// <summary>
        /// Holds the active entries followed by the disabled ones, rebuilt together with the two
        /// split lists.
        /// </summary>
        public ObservableCollection<StaffDb> FilteredEmployeeList { get; } = new();
        public ObservableCollection<StaffDb> FilteredActiveEmployeeList { get; } = new();
        public ObservableCollection<StaffDb> FilteredDisabledEmployeeList { get; } = new();

        /// <summary>
        /// Toggling this rebuilds the lists; while false, the disabled list is left empty.
        /// </summary>
        public bool ShowDisabledStaff
        {
            get => _showDisabledStaff;
            set
            {
                if (_showDisabledStaff == value) return;
                _showDisabledStaff = value;
                OnPropertyChanged(nameof(ShowDisabledStaff));
                RefreshFilteredEmployeeList();
            }
        }

        /// <summary>
        /// Computed values with no change notification of their own; RefreshFilteredEmployeeList
        /// raises it for both after every rebuild.
        /// </summary>
        public bool HasActiveEmployees => FilteredActiveEmployeeList.Count > 0;
        /// <summary>
        /// Also false while ShowDisabledStaff is off, so a disabled-staff section stays hidden even
        /// before the list is rebuilt.
        /// </summary>
        public bool HasDisabledEmployees => ShowDisabledStaff && FilteredDisabledEmployeeList.Count > 0;

        /// <summary>Lets the combobox show a name that is not yet in the department list.</summary>
        public string SelectedDepartment
        {
            // Reads through to the staff record; gives "" when there is no record or no HRMmore
            // object.
            get => _tempStaff?.HRMmore?.Department ?? "";
            set
            {
                // Null becomes "", so clearing the combobox stores an empty string rather than
                // null.
                var next = value ?? "";
                // Without an HRMmore object the value is dropped; comparing first avoids raising a
                // notification when nothing changed.
                if (_tempStaff?.HRMmore == null || _tempStaff.HRMmore.Department == next) return;
                _tempStaff.HRMmore.Department = next;
                OnPropertyChanged(nameof(SelectedDepartment));
            }
        }

        /// <summary>Lets the combobox show a name that is not yet in the job title list.</summary>
        public string SelectedJobTitle
        {
            // Reads the Job field of the record, giving "" when there is no record.
            get => _tempStaff?.Job ?? "";
            set
            {
                // Null becomes "", so a cleared combobox stores an empty Job string.
                var next = value ?? "";
                if (_tempStaff == null || _tempStaff.Job == next) return;
                _tempStaff.Job = next;
                OnPropertyChanged(nameof(SelectedJobTitle));
            }
        }

        /// <summary>
        /// New registration: a blank record with the default allowance and deduction rows, and page
        /// loading with defaults applied. Neither task is awaited, so the courier fetch runs
        /// alongside the combobox loads.
        /// </summary>
        public staff_RegistrationVM()
        {
            _tempStaff = new StaffDb();
            _tempStaff.HRMmore.DefaultLoadAllowance();
            _tempStaff.HRMmore.DefaultLoadDeduction();
            InitializePageAsync(true);
            LoadGalnorioCouriersAsync();
        }
        /// <summary>
        /// With a non-empty id the defaults are skipped and the record is loaded for editing; an
        /// empty or null id behaves like the parameterless constructor.
        /// </summary>
        public staff_RegistrationVM(string id)
        {
            _tempStaff = new StaffDb();
            _tempStaff.HRMmore.DefaultLoadAllowance();
            _tempStaff.HRMmore.DefaultLoadDeduction();
            // The record load in EditStaff starts before the combobox loads finish, so both run at
            // the same time.
            InitializePageAsync(string.IsNullOrEmpty(id));
            if (!string.IsNullOrEmpty(id))
            {
                EditStaff(id);
            }

            LoadGalnorioCouriersAsync();
        }

        /// <summary>True when the website feature is switched on. Read from the
        /// global settings object, so the courier API is never called when the
        /// feature is off.</summary>
        public bool GalnorioEnabled
        {
            get
            {
                // Any missing link in the settings chain gives null, which is not true, so the
                // result is false; an exception while reading also gives false.
                try { return SettingsModel._PelbevanSet?.ecom?.galnorio?.Enable == true; }
                catch { return false; }
            }
        }

        /// <summary>Fetches the live courier list once. Safe to call repeatedly --
        /// guarded and wrapped so a failed fetch is simply ignored.</summary>
        public async Task LoadGalnorioCouriersAsync()
        {
            try
            {
                // Returns without any network call when the feature is off or the list was already
                // filled once.
                if (!GalnorioEnabled || _galnorioCouriersLoaded) return;

                var listResult = await Helper.GalnorioHelper.ListCouriersAsync();
                // A failed or empty result leaves the flag unset, so the next call fetches again.
                if (!listResult.Ok || listResult.Data == null) return;
                _galnorioCouriersLoaded = true;

                GalnorioCouriers.Clear();
                // The first entry has an empty Id and stands for no linked courier, so the picker
                // always has a choice for that. For example, 5 couriers with 3 active give 4
                // entries.
                GalnorioCouriers.Add(new GalnorioCourier
                {
                    Id = "",
                    Name = "— Not linked —",
                    IsActive = true,
                    Status = "ACCEPTED"
                });
                // Inactive couriers are left out of the list.
                foreach (var c in listResult.Data.Couriers.Where(c => c.IsActive))
                    GalnorioCouriers.Add(c);
            }
            catch
            {
                // Network / API failure -- leave the list as it is.
            }
        }



        /// <summary>
        /// Each loader is awaited in turn. Defaults come last because they look up names in
        /// StaffDepartmentList and StaffJobtitlelist, which must already be filled; LoadShiftsData
        /// also writes the chosen shift's hours into the record.
        /// </summary>
        private async Task InitializePageAsync(bool applyDefaults)
        {
            await LoadJobCombobox();
            await LoadDepartmentCombobox();
            await LoadEmployeeStatusCombobox();
            await loadEmployees();
            await DocumentTypeLoad();
            await LoadShiftsData();
            if (applyDefaults)
                ApplyRegistrationDefaults();
        }

        /// <summary>A new registration defaults to the "Professional" department
        /// and "Administrator" job title. Editing an existing staff keeps their own pair.</summary>
        private void ApplyRegistrationDefaults()
        {
            // Both steps do nothing while the record is marked as being edited.
            ApplyDefaultDepartment();
            ApplyDefaultJobTitle();
        }

        private void ApplyDefaultDepartment()
        {
            // An edited staff member keeps their stored department.
            if (_tempStaff.isEdit) return;
            // Case-insensitive match, so a stored entry such as "professional" is selected with
            // its own spelling; with no match the constant itself is used.
            var match = StaffDepartmentList.FirstOrDefault(d =>
                string.Equals(d, DefaultDepartment, StringComparison.OrdinalIgnoreCase));
            SelectedDepartment = match ?? DefaultDepartment;
        }

        private void ApplyDefaultJobTitle()
        {
            // An edited staff member keeps their stored job title.
            if (_tempStaff.isEdit) return;
            // Same case-insensitive lookup as the department; the constant is the fallback.
            var match = StaffJobtitlelist.FirstOrDefault(j =>
                string.Equals(j, DefaultJobTitle, StringComparison.OrdinalIgnoreCase));
            SelectedJobTitle = match ?? DefaultJobTitle;
        }
        public IEnumerable<ProTax> ProTax
        {
            // Exposes the proTax list held in PelbevanPref._govRules.
            get { return PelbevanPref._govRules.proTax; }
        }
        private ObservableCollection<StaffDoucument> _DocumentTypelist;
        public ObservableCollection<StaffDoucument> DocumentTypelist
        {
            // Created on first read, so bindings and DocumentTypeLoad never see null.
            get => _DocumentTypelist ??
                (_DocumentTypelist = new ObservableCollection<StaffDoucument>());
            set
            {
                // The setter raises no change notification; DocumentTypeLoad clears and refills
                // the same instance instead.
                if (_DocumentTypelist != value)
                {
                    _DocumentTypelist = value;
                }
            }
        }

        public bool SyncBool
        {
            get
            {
                // True only when essl_enable is exactly true.
                return SettingsModel._PelbevanSet.essl_enable == true ? true : false;
            }
        }

        private ObservableCollection<string> staffjobtitle;
        public ObservableCollection<string> StaffJobtitlelist
        {
            // Created on first read; LoadJobCombobox clears and refills this same instance.
            get => staffjobtitle ??
                (staffjobtitle = new ObservableCollection<string>());
            set
            {
                staffjobtitle = value;
            }
        }
        private ObservableCollection<string> _staffDepartmentList;
        public ObservableCollection<string> StaffDepartmentList
        {
            // Created on first read; the setter raises no notification, and LoadDepartmentCombobox
            // refills the existing instance instead.
            get => _staffDepartmentList ?? (_staffDepartmentList = new ObservableCollection<string>());
            set => _staffDepartmentList = value;
        }

        private ObservableCollection<string> _staffEmployeeStatusList;
        public ObservableCollection<string> StaffEmployeeStatusList
        {
            // Created on first read and filled with fixed values by LoadEmployeeStatusCombobox.
            get => _staffEmployeeStatusList ?? (_staffEmployeeStatusList = new ObservableCollection<string>());
            set => _staffEmployeeStatusList = value;
        }

        /// <summary>
        /// Each read of a command property builds a new command object; JsonIgnore keeps these
        /// commands out of JSON serialization of the model.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public IAsyncCommand SaveBtn
        {
            get
            {
                return new RelayCommandAsync(SaveStaffClick);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand jobtitlePlus
        {
            get
            {
                return new RelayCommand(jobtitlePlusClick);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand departmentPlus
        {
            get
            {
                return new RelayCommand(departmentPlusClick);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand departmentEdit
        {
            get
            {
                return new RelayCommand(departmentEditClick);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand departmentDelete
        {
            get
            {
                // The delete task is started and its result discarded, so the command returns
                // while the confirmation dialog is still open.
                return new RelayCommand(a => { _ = departmentDeleteClickAsync(); });
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand jobtitleEdit
        {
            get
            {
                return new RelayCommand(jobtitleEditClick);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand jobtitleDelete
        {
            get
            {
                // As with department deletion, the task runs on after the command returns.
                return new RelayCommand(a => { _ = jobtitleDeleteClickAsync(); });
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand employeeStatusPlus
        {
            get
            {
                return new RelayCommand(employeeStatusPlusClick);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand CancelBtn
        {
            get
            {
                return new RelayCommand(OnCancelBtnClicked);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand GovRulesBtn
        {
            // Opens the government rules window through the HRM helper service.
            get { return new RelayCommand(x => { PelbevanHRMHelper2.GetService().OpenGovRules(); }); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand DeleteUploadBtn
        {
            get
            {
                return new RelayCommand<UploadDocument>(DeleteUploadClick);
            }
        }
        [System.Text.Json.Serialization.JsonIgnore]
        public IAsyncCommand SyncBtn
        {
            get
            {
                return new RelayCommandAsync(OnShowSync);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand ViewBtn
        {
            get
            {
                return new RelayCommand<StaffDb>(ViewClick);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand EditBtn
        {
            get
            {
                return new RelayCommand<StaffDb>(EditClick);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand DisableBtn
        {
            get
            {
                return new RelayCommand<StaffDb>(DisableClick);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand EnableBtn
        {
            get
            {
                return new RelayCommand<StaffDb>(EnableClick);
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand DocumentTypeBtn
        {
            get
            {
                return new RelayCommand(DocumentTypeClick);
            }
        }

        /// <summary>
        /// Appends an empty document row to the record for the user to fill in.
        /// </summary>
        public ICommand AddNewDocumentsCommand => new RelayCommand(e =>
        {
            _tempStaff.HRMmore.docs.Add(new UploadDocument());
        });

        /// <summary>
        /// Appends a blank allowance row; the constructors preload the default rows with
        /// DefaultLoadAllowance.
        /// </summary>
        public ICommand AddAllowanceBtn => new RelayCommand(e =>
        {
            _tempStaff.HRMmore.StaffAllowance.Add(new StaffSalaryAllowence());
        });
        /// <summary>
        /// Removes the row the button was bound to.
        /// </summary>
        public ICommand DeleteAllowanceBtn => new RelayCommand<StaffSalaryAllowence>(e =>
        {
            _tempStaff.HRMmore.StaffAllowance.Remove(e);
        });

        /// <summary>
        /// Appends a blank deduction row next to the defaults from DefaultLoadDeduction.
        /// </summary>
        public ICommand AddDeductionBtn => new RelayCommand(e =>
        {
            _tempStaff.HRMmore.StaffDeduction.Add(new StaffSalaryDeduction());
        });
        /// <summary>
        /// Removes the deduction row the button was bound to.
        /// </summary>
        public ICommand DeleteDeductionBtn => new RelayCommand<StaffSalaryDeduction>(e =>
        {
            _tempStaff.HRMmore.StaffDeduction.Remove(e);
        });

        private ObservableCollection<ShiftModel> _shifts;
        [System.Text.Json.Serialization.JsonIgnore]
        public ObservableCollection<ShiftModel> Shifts
        {
            // Created on first read; LoadShiftsData and AutoDetectAndAssignShift replace the whole
            // collection through the setter, which notifies the picker.
            get => _shifts ?? (_shifts = new ObservableCollection<ShiftModel>());
            set { _shifts = value; OnPropertyChanged(nameof(Shifts)); }
        }

        private ShiftModel _selectedShift;
        [System.Text.Json.Serialization.JsonIgnore]
        public ShiftModel SelectedShift
        {
            get => _selectedShift;
            // Setting a shift does not change the record's hours by itself; ApplyShift copies
            // them.
            set { _selectedShift = value; OnPropertyChanged(nameof(SelectedShift)); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand ApplyShiftCmd => new RelayCommand((a) => { ApplyShift(); });
        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand ManageShiftsCmd => new RelayCommand((ICommand) =>
        {
            // Pass the refresh as a callback so the picker updates when the
            // management window closes.
            PelbevanHRMHelper2.GetService().OpenShiftManagement(() => { _ = LoadShiftsData(); });
        });

        /// <summary>Empties the registration form (the staff member being entered).</summary>
        public void Dispose() => _tempStaff.Dispose();

        /// <summary>Marks the staff member Disabled.</summary>
        private async Task DisableData(string ID)
            => await PelbeVanDb.MySQLWorkAsync("UPDATE `staff_register` SET `status`='Disabled' WHERE `idstaff_register`=@id;",
                new Dictionary<string, object?> { ["@id"] = ID ?? "" }, "Disabled");

        /// <summary>Marks the staff member Active again.</summary>
        private async Task EnableData(string ID)
            => await PelbeVanDb.MySQLWorkAsync("UPDATE `staff_register` SET `status`='Active' WHERE `idstaff_register`=@id;",
                new Dictionary<string, object?> { ["@id"] = ID ?? "" }, "Enabled");

        /// <summary>
        /// Clears the record, then applies the default department and job title and the current
        /// shift's hours, so the blank form starts like a new registration.
        /// </summary>
        private void OnCancelBtnClicked(object obj)
        {
            Dispose();
            ApplyRegistrationDefaults();
            ApplyShift();
        }

        /// <summary>
        /// Without a selection the first shift is used; with no shifts at all the record's working
        /// hours are left untouched.
        /// </summary>
        private void ApplyShift()
        {
            if (SelectedShift == null)
            {
                if (Shifts.Count > 0) SelectedShift = Shifts[0];
                else return;
            }
            // WorkDays is a comma list matched in lower case after trimming; "Mon, Wed" gives
            // {"mon","wed"}. Only three-letter day names match the checks below.
            var days = SelectedShift.WorkDays.Split(',').Select(d => d.Trim().ToLower()).ToHashSet();
            var start = SelectedShift.StartTime;
            var end = SelectedShift.EndTime;
            // Each day gets its flag plus start and end; a day not in the shift gets TimeSpan.Zero
            // for both. For a 09:00–17:00 shift on "Mon,Fri", Monday is 09:00 to 17:00 and Tuesday
            // is off with zero times.
            _tempStaff.HRMmore.WorkingX.mon = days.Contains("mon"); _tempStaff.HRMmore.WorkingX.monF = _tempStaff.HRMmore.WorkingX.mon ? start : TimeSpan.Zero; _tempStaff.HRMmore.WorkingX.monT = _tempStaff.HRMmore.WorkingX.mon ? end : TimeSpan.Zero;
            _tempStaff.HRMmore.WorkingX.tue = days.Contains("tue"); _tempStaff.HRMmore.WorkingX.tueF = _tempStaff.HRMmore.WorkingX.tue ? start : TimeSpan.Zero; _tempStaff.HRMmore.WorkingX.tueT = _tempStaff.HRMmore.WorkingX.tue ? end : TimeSpan.Zero;
            _tempStaff.HRMmore.WorkingX.wed = days.Contains("wed"); _tempStaff.HRMmore.WorkingX.wedF = _tempStaff.HRMmore.WorkingX.wed ? start : TimeSpan.Zero; _tempStaff.HRMmore.WorkingX.wedT = _tempStaff.HRMmore.WorkingX.wed ? end : TimeSpan.Zero;
            _tempStaff.HRMmore.WorkingX.thu = days.Contains("thu"); _tempStaff.HRMmore.WorkingX.thuF = _tempStaff.HRMmore.WorkingX.thu ? start : TimeSpan.Zero; _tempStaff.HRMmore.WorkingX.thuT = _tempStaff.HRMmore.WorkingX.thu ? end : TimeSpan.Zero;
            _tempStaff.HRMmore.WorkingX.fri = days.Contains("fri"); _tempStaff.HRMmore.WorkingX.friF = _tempStaff.HRMmore.WorkingX.fri ? start : TimeSpan.Zero; _tempStaff.HRMmore.WorkingX.friT = _tempStaff.HRMmore.WorkingX.fri ? end : TimeSpan.Zero;
            _tempStaff.HRMmore.WorkingX.sat = days.Contains("sat"); _tempStaff.HRMmore.WorkingX.satF = _tempStaff.HRMmore.WorkingX.sat ? start : TimeSpan.Zero; _tempStaff.HRMmore.WorkingX.satT = _tempStaff.HRMmore.WorkingX.sat ? end : TimeSpan.Zero;
            _tempStaff.HRMmore.WorkingX.sun = days.Contains("sun"); _tempStaff.HRMmore.WorkingX.sunF = _tempStaff.HRMmore.WorkingX.sun ? start : TimeSpan.Zero; _tempStaff.HRMmore.WorkingX.sunT = _tempStaff.HRMmore.WorkingX.sun ? end : TimeSpan.Zero;
            // Stored so a later load can reselect this shift by id.
            _tempStaff.HRMmore.DefaultShiftId = SelectedShift.Id;
        }

        /// <summary>
        /// Runs before saving; does nothing when working hours are switched off for the record.
        /// </summary>
        private async Task AutoDetectAndAssignShift()
        {
            var wh = _tempStaff.HRMmore.WorkingX;
            if (!wh.Enable) return;

            // Day names are written with a capital letter; they become the work_days string of a
            // new shift, which ApplyShift lower-cases when reading back.
            var workingDays = new List<(string day, TimeSpan? start, TimeSpan? end)>();
            if (wh.mon) workingDays.Add(("Mon", wh.monF, wh.monT));
            if (wh.tue) workingDays.Add(("Tue", wh.tueF, wh.tueT));
            if (wh.wed) workingDays.Add(("Wed", wh.wedF, wh.wedT));
            if (wh.thu) workingDays.Add(("Thu", wh.thuF, wh.thuT));
            if (wh.fri) workingDays.Add(("Fri", wh.friF, wh.friT));
            if (wh.sat) workingDays.Add(("Sat", wh.satF, wh.satT));
            if (wh.sun) workingDays.Add(("Sun", wh.sunF, wh.sunT));

            if (workingDays.Count == 0) return;

            // Days with a zero start time are left out of the time vote but still count in the
            // days string.
            var validDays = workingDays.Where(d => d.start.HasValue && d.end.HasValue && d.start.Value != TimeSpan.Zero).ToList();
            if (validDays.Count == 0) return;

            // Start and end are voted on separately; ties go to the value seen first, since
            // GroupBy keeps first-appearance order and OrderByDescending is stable. Mon–Thu
            // 09:00–17:00 plus Fri 09:00–13:00 gives 09:00 and 17:00.
            var mostCommonStart = validDays.GroupBy(d => d.start!.Value).OrderByDescending(g => g.Count()).First().Key;
            var mostCommonEnd = validDays.GroupBy(d => d.end!.Value).OrderByDescending(g => g.Count()).First().Key;
            var days = string.Join(",", workingDays.Select(d => d.day));
            // An end earlier than the start, such as 22:00–06:00, is stored as an overnight shift.
            var isOvernight = mostCommonEnd < mostCommonStart;

            // An active shift with the same start and end is reused without asking, whatever its
            // work days are.
            var existing = Shifts.FirstOrDefault(s => s.StartTime == mostCommonStart && s.EndTime == mostCommonEnd && s.Status == "Active");
            if (existing != null)
            {
                // The selection is only changed when it is empty or points at a different shift.
                if (SelectedShift == null || _tempStaff.HRMmore.DefaultShiftId != existing.Id)
                {
                    SelectedShift = existing;
                    _tempStaff.HRMmore.DefaultShiftId = existing.Id;
                }
                return;
            }

            // Don't spam if the manually chosen shift already has the same times
            if (SelectedShift != null && SelectedShift.StartTime == mostCommonStart && SelectedShift.EndTime == mostCommonEnd)
                return;

            // Shown in the prompt as, for example, "09:00-17:00".
            var timeRange = $"{mostCommonStart:hh\\:mm}-{mostCommonEnd:hh\\:mm}";
            // An empty list with both flags set asks for free text; a blank answer or cancel skips
            // creating the shift and the record is saved as it is.
            var shiftName = await ZendeRix.cs.MessageBox2.GetService().ShowOptions(new List<string>(), true, true,
                $"Working hours ({timeRange}, {days}) don't match any existing shift.\nEnter a name to save as a new shift, or cancel to skip.",
                "Save as New Shift?");
            if (string.IsNullOrWhiteSpace(shiftName)) return;

            // Makes the name unique among loaded shifts: if "Day" exists the next tried is "Day
            // (2)", then "Day (3)", since the counter is incremented before use.
            int suffix = 1;
            var baseName = shiftName;
            while (Shifts.Any(s => s.Name == shiftName))
                shiftName = $"{baseName} ({++suffix})";

            // Written as hh:mm:ss, with break minutes set to 0 and the status Active.
            var st = mostCommonStart.ToString(@"hh\:mm\:ss");
            var et = mostCommonEnd.ToString(@"hh\:mm\:ss");
            await PelbeVanDb.MySQLWorkAsync(
                $"INSERT INTO `shift_master` (`name`,`start_time`,`end_time`,`break_minutes`,`is_overnight`,`work_days`,`status`) " +
                $"VALUES ('{PelbeVanDb.MEs(shiftName)}','{st}','{et}','0','{(isOvernight ? 1 : 0)}','{PelbeVanDb.MEs(days)}','Active');");

            // The new row's id is read back and converted to an integer for the lookup below.
            var rawId = await PelbeVanDb.MySQLStringAsync("SELECT LAST_INSERT_ID()", "");
            var newId = ZendeRix.cs.ZendeRixHelper.ConvertToInt(rawId);

            // Reloads all shifts; if the new id is not found, the selection and DefaultShiftId
            // stay as they were.
            Shifts = await ZendeRix.cs.PelbevanHRMHelper2.LoadShifts(false);
            var newShift = Shifts.FirstOrDefault(s => s.Id == newId);
            if (newShift != null)
            {
                SelectedShift = newShift;
                _tempStaff.HRMmore.DefaultShiftId = newShift.Id;
            }

            // Reports success whether or not the new shift was found again after the reload.
            ZendeRix.cs.MessageBox2.GetService().ShowS($"New shift '{shiftName}' created");
        }

        /// <summary>
        /// Syncs biometric users, opens the sync window, then reloads the staff list so synced
        /// staff appear.
        /// </summary>
        private async Task OnShowSync(object obj)
        {
            await BiometricHelper.SyncUsersData();
            PelbeVanMainHelper2.GetService().ShowSyncESSLUsers();

            await ReloadEmployeeList();
        }

        /// <summary>
        /// Every path that changes staff data goes through this, so the split lists always match
        /// the newly loaded EmployeeList.
        /// </summary>
        private async Task ReloadEmployeeList()
        {
            await LoadEmployeeList();
            RefreshFilteredEmployeeList();
        }

        /// <summary>
        /// Rebuilds the lists from EmployeeList: a search filter when text is set, then active and
        /// disabled groups each sorted by FullName ignoring case.
        /// </summary>
        public void RefreshFilteredEmployeeList()
        {
            var filtered = string.IsNullOrWhiteSpace(StaffSearchKey)
                ? EmployeeList.ToList()
                : EmployeeList.Where(StaffMatchesSearch).ToList();

            var active = filtered
                .Where(x => !x.IsDisable)
                .OrderBy(x => x.FullName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With ShowDisabledStaff off the disabled group is an empty list, so
            // FilteredEmployeeList then holds only active staff.
            var disabled = ShowDisabledStaff
                ? filtered
                    .Where(x => x.IsDisable)
                    .OrderBy(x => x.FullName, StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : new List<StaffDb>();

            // The existing collections are cleared and refilled rather than replaced, so bound
            // views keep the same instance.
            FilteredActiveEmployeeList.Clear();
            foreach (var staff in active)
                FilteredActiveEmployeeList.Add(staff);

            FilteredDisabledEmployeeList.Clear();
            foreach (var staff in disabled)
                FilteredDisabledEmployeeList.Add(staff);

            // Keep combined list for code that still iterates FilteredEmployeeList
            FilteredEmployeeList.Clear();
            foreach (var staff in active)
                FilteredEmployeeList.Add(staff);
            foreach (var staff in disabled)
                FilteredEmployeeList.Add(staff);

            // Raised for the collections and for both computed flags, which have no notification
            // of their own.
            OnPropertyChanged(nameof(FilteredEmployeeList));
            OnPropertyChanged(nameof(FilteredActiveEmployeeList));
            OnPropertyChanged(nameof(FilteredDisabledEmployeeList));
            OnPropertyChanged(nameof(HasActiveEmployees));
            OnPropertyChanged(nameof(HasDisabledEmployees));
        }

        /// <summary>
        /// Tries a case-insensitive substring match on names and phone fields, then a digits-only
        /// match. For "98-765", the text match fails on "98765 43210" but digit key "98765" is
        /// found in "9876543210".
        /// </summary>
        private bool StaffMatchesSearch(StaffDb staff)
        {
            if (staff == null) return false;
            // Trimmed, so "  ann " matches "Ann"; only called when the key is not blank.
            var key = StaffSearchKey.Trim();
            var digitKey = new string(key.Where(char.IsDigit).ToArray());

            if (ContainsIgnoreCase(staff.FullName, key)) return true;
            if (ContainsIgnoreCase(staff.FirstName, key)) return true;
            if (ContainsIgnoreCase(staff.LastName, key)) return true;
            if (ContainsIgnoreCase(staff.Mobile, key)) return true;
            if (ContainsIgnoreCase(staff.MobileNumber, key)) return true;
            if (ContainsIgnoreCase(staff.HRMmore?.Phone, key)) return true;
            if (ContainsIgnoreCase(staff.HRMmore?.PhoneNumber, key)) return true;

            // Stops a key with no digits, such as "ann", from matching every staff member, since
            // every string contains the empty string.
            if (string.IsNullOrEmpty(digitKey)) return false;

            return DigitsOnly(staff.Mobile).Contains(digitKey, StringComparison.Ordinal)
                || DigitsOnly(staff.MobileNumber).Contains(digitKey, StringComparison.Ordinal)
                || DigitsOnly(staff.HRMmore?.Phone).Contains(digitKey, StringComparison.Ordinal)
                || DigitsOnly(staff.HRMmore?.PhoneNumber).Contains(digitKey, StringComparison.Ordinal);
        }

        private static bool ContainsIgnoreCase(string? value, string key)
        {
            // Null or empty fields never match.
            return !string.IsNullOrEmpty(value)
                && value.Contains(key, StringComparison.OrdinalIgnoreCase);
        }

        private static string DigitsOnly(string? value)
        {
            // Null becomes "", which contains only the empty key, ruled out earlier.
            return value == null ? "" : new string(value.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Reloads shifts, reselects the record's stored shift or the first one, then overwrites
        /// the record's working hours with that shift's days and times.
        /// </summary>
        public async Task LoadShiftsData()
        {
            Shifts = await ZendeRix.cs.PelbevanHRMHelper2.LoadShifts(false);
            if (_tempStaff.HRMmore.DefaultShiftId > 0)
            {
                // An id that no longer exists gives null here and falls through to the first
                // shift.
                SelectedShift = Shifts.FirstOrDefault(s => s.Id == _tempStaff.HRMmore.DefaultShiftId);
            }
            if (SelectedShift == null && Shifts.Count > 0) SelectedShift = Shifts[0];
            ApplyShift();
        }

        /// <summary>
        /// Opens the document type window, then reloads the types; the reload task is not awaited.
        /// </summary>
        private void DocumentTypeClick(object obj)
        {
            PelbevanCRMHelper2.GetService().OpenStaff_DocumentType();

            DocumentTypeLoad();
            OnPropertyChanged(nameof(DocumentTypelist));
        }

        /// <summary>
        /// Needs the disable/enable privilege and a Yes answer; then sets the status, writes a user
        /// log, reloads the list and reports success.
        /// </summary>
        private async void DisableClick(StaffDb obj)
        {
            if (obj == null) return;

            if (!ZendeRixHelper.HasDisableEnablePrivilege())
            {
                MessageBox2.GetService().Alert("You do not have privilege to disable/enable staff.", "",
                    Constants.MessageType.Notification);
                return;
            }

            var result = await MessageBox2.GetService().ShowMD("Are you sure want disable this?", "Confirm Disable",
                Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None);

            if (result == Constants.MessageBoxResult.Yes)
            {
                try
                {
                    // Prefers id_staff_reg and falls back to id; when both are empty nothing
                    // happens.
                    var ID = String.IsNullOrEmpty(obj.id_staff_reg) ? obj.id : obj.id_staff_reg;
                    var FirstName = obj.FirstName;
                    if (!String.IsNullOrEmpty(ID))
                    {
                        // Refused only when the id is "1" and the first name is exactly "Admin".
                        if (ID == "1" && FirstName == "Admin")
                        {
                            MessageBox2.GetService().ShowE($"Oops! You can't disable the Admin account.");
                            return;
                        }

                        await DisableData(ID);
                        await PelbeVanItemHelper.InsertUserLogs(ID, obj.OpeningAmt, "Staff Register", "staff_register",
                            "Disable", false, "", "", "", "");

                        await ReloadEmployeeList();
                        MessageBox2.GetService().ShowS($"Staff " + obj.FullName + " disabled successfully");
                    }
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowMD($"{e.Message}", "", Constants.MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Same steps as DisableClick, with no check for the Admin account.
        /// </summary>
        private async void EnableClick(StaffDb obj)
        {
            if (obj == null) return;

            if (!ZendeRixHelper.HasDisableEnablePrivilege())
            {
                MessageBox2.GetService().Alert("You do not have privilege to disable/enable staff.", "",
                    Constants.MessageType.Notification);
                return;
            }

            var result = await MessageBox2.GetService().ShowMD("Are you sure want to enable this?", "Confirm Enable",
                Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None);

            if (result == Constants.MessageBoxResult.Yes)
            {
                try
                {
                    // Same id choice as disabling: id_staff_reg first, then id.
                    var ID = String.IsNullOrEmpty(obj.id_staff_reg) ? obj.id : obj.id_staff_reg;
                    if (!String.IsNullOrEmpty(ID))
                    {
                        await EnableData(ID);
                        await PelbeVanItemHelper.InsertUserLogs(ID, obj.OpeningAmt, "Staff Register", "staff_register",
                            "Enable", false, "", "", "", "");

                        await ReloadEmployeeList();
                        MessageBox2.GetService().ShowS($"Staff " + obj.FullName + " enabled successfully");
                    }
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().ShowMD($"{e.Message}", "", Constants.MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Loads the chosen staff member into the form; a null id is skipped and any error is shown
        /// in a dialog.
        /// </summary>
        private async void EditClick(StaffDb obj)
        {
            try
            {
                var id = obj.id;
                if (id != null)
                    await LoadStaffForEdit(id);
            }
            catch (Exception e)
            {
                MessageBox2.GetService().ShowE($"{e.Message}", "Employee details edit");
            }
        }

        /// <summary>
        /// Opens the profile window for a non-empty id.
        /// </summary>
        private void ViewClick(StaffDb obj)
        {
            try
            {
                var id = obj.id;
                if (!string.IsNullOrEmpty(id))
                {
                    PelbevanHRMHelper2.GetService().OpenStaffProfile(id);
                }
            }
            catch (Exception e)
            {
                MessageBox2.GetService().ShowE($"{e.Message}", "Employee details View");
            }
        }
        /// <summary>
        /// Removes that document row from the record.
        /// </summary>
        private void DeleteUploadClick(UploadDocument obj)
        {
            _tempStaff.HRMmore.docs.Remove(obj);
        }
        /// <summary>
        /// Null opens the window for a new job title; the list reload that follows is not awaited.
        /// </summary>
        private void jobtitlePlusClick(object obj)
        {
            PelbevanHRMHelper2.GetService().OpenSalarydetails(null);
            LoadJobCombobox();
        }

        /// <summary>
        /// The window returns the saved name, which is selected once the list has been reloaded.
        /// </summary>
        private void departmentPlusClick(object obj)
        {
            string savedName = PelbevanHRMHelper2.GetService().OpenDepartmentDetails(null);
            _ = ReloadDepartmentsAfterDialogAsync(savedName);
        }

        /// <summary>
        /// Requires a selected department and passes its trimmed name to the edit window.
        /// </summary>
        private void departmentEditClick(object obj)
        {
            if (string.IsNullOrWhiteSpace(SelectedDepartment))
            {
                MessageBox2.GetService().ShowN("Select a department to edit.", "Edit Department", 2);
                return;
            }

            var name = SelectedDepartment.Trim();
            string savedName = PelbevanHRMHelper2.GetService().OpenDepartmentDetails(name);
            // When the window returns null, the old name is selected again.
            _ = ReloadDepartmentsAfterDialogAsync(savedName ?? name);
        }

        /// <summary>
        /// Selection is set after the reload because LoadDepartmentCombobox clears and rebuilds the
        /// list the combobox is bound to.
        /// </summary>
        private async Task ReloadDepartmentsAfterDialogAsync(string selectedName)
        {
            await LoadDepartmentCombobox();
            if (!string.IsNullOrWhiteSpace(selectedName))
                SelectedDepartment = selectedName;
        }

        /// <summary>
        /// A department is a staff_jobtitle row with dept set and no job title. After confirmation,
        /// the lowest such row id is deleted, unless a staff record's Department field in
        /// moredetails has this name.
        /// </summary>
        private async Task departmentDeleteClickAsync()
        {
            var name = SelectedDepartment?.Trim() ?? "";
            if (string.IsNullOrEmpty(name))
            {
                MessageBox2.GetService().ShowN("Select a department to delete.", "Delete Department", 2);
                return;
            }

            var confirm = await MessageBox2.GetService().ShowMD(
                $"Delete department \"{name}\"?", "Confirm Delete",
                Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None);
            if (confirm != Constants.MessageBoxResult.Yes) return;

            // Makes sure the dept column exists before querying it.
            await EnsureStaffJobtitleDeptColumnAsync();

            // Resolve the department's own row inside the database.
            var rawRow = await PelbeVanDb.MySQLStringAsync(
                $"SELECT MIN(`id`) FROM `staff_jobtitle` WHERE `dept` = '{PelbeVanDb.MEs(name)}' AND (`jobtitle` IS NULL OR `jobtitle` = '');", "");
            // A result that does not parse as an integer, as when no row matches, is reported as
            // not found.
            if (!int.TryParse(rawRow, out var id))
            {
                MessageBox2.GetService().ShowN("Department not found.", "Delete Department", 2);
                return;
            }

            var usedCount = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                $"SELECT COUNT(*) FROM `staff_register` WHERE JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Department')) = '{PelbeVanDb.MEs(name)}';", ""));
            // Any staff record using the name blocks the delete.
            if (usedCount > 0)
            {
                MessageBox2.GetService().ShowN("This department is assigned to staff and cannot be deleted.", "Delete Department", 2);
                return;
            }

            await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `staff_jobtitle` WHERE `id` = '{id}';", "Deleted");

            // The selection is cleared before the reload; for a new registration the default
            // department is applied again, while an edited record keeps an empty department.
            SelectedDepartment = "";
            await LoadDepartmentCombobox();
            ApplyDefaultDepartment();
        }

        /// <summary>
        /// Requires a selected title, opens the salary details window with the trimmed name, then
        /// reloads titles without awaiting.
        /// </summary>
        private void jobtitleEditClick(object obj)
        {
            if (string.IsNullOrWhiteSpace(SelectedJobTitle))
            {
                MessageBox2.GetService().ShowN("Select a job title to edit.", "Edit Job Title", 2);
                return;
            }

            var name = SelectedJobTitle.Trim();
            PelbevanHRMHelper2.GetService().OpenSalarydetails(name);
            LoadJobCombobox();
        }

        /// <summary>
        /// Deletes every staff_jobtitle row with this title after confirmation, unless a staff
        /// record's job column uses it.
        /// </summary>
        private async Task jobtitleDeleteClickAsync()
        {
            var name = SelectedJobTitle?.Trim() ?? "";
            if (string.IsNullOrEmpty(name))
            {
                MessageBox2.GetService().ShowN("Select a job title to delete.", "Delete Job Title", 2);
                return;
            }

            var confirm = await MessageBox2.GetService().ShowMD(
                $"Delete job title \"{name}\"?", "Confirm Delete",
                Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None);
            if (confirm != Constants.MessageBoxResult.Yes) return;

            var usedCount = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                $"SELECT COUNT(*) FROM `staff_register` WHERE `job` = '{PelbeVanDb.MEs(name)}';", ""));
            if (usedCount > 0)
            {
                MessageBox2.GetService().ShowN("This job title is assigned to staff and cannot be deleted.", "Delete Job Title", 2);
                return;
            }

            await PelbeVanDb.MySQLWorkAsync(
                $"DELETE FROM `staff_jobtitle` WHERE `jobtitle` = '{PelbeVanDb.MEs(name)}';", "Deleted");

            // Like department deletion: clear, reload, then the default title again for a new
            // registration only.
            SelectedJobTitle = "";
            await LoadJobCombobox();
            ApplyDefaultJobTitle();
        }

        /// <summary>
        /// Reads INFORMATION_SCHEMA for the dept column and adds it as nullable VARCHAR(100) when
        /// the count comes back "0".
        /// </summary>
        private static async Task EnsureStaffJobtitleDeptColumnAsync()
        {
            var hasDeptColumn = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'staff_jobtitle' AND COLUMN_NAME = 'dept';",
                "");
            if (hasDeptColumn == "0")
                await PelbeVanDb.MySQLWorkAsync(
                    "ALTER TABLE `staff_jobtitle` ADD COLUMN `dept` VARCHAR(100) NULL;", "");
        }
        /// <summary>
        /// Only shows the fixed status list; it adds nothing.
        /// </summary>
        private void employeeStatusPlusClick(object obj)
        {
            MessageBox2.GetService().ShowN("Employee statuses are: Permanent, Trainee, Internship", "Employee Status", 2);
        }

        /// <summary>
        /// Adds a shallow copy, so the list does not share the object passed in.
        /// </summary>
        void AddDoctype(StaffDoucument At)
        {
            DocumentTypelist.Add(At.ShallowCopy());
            OnPropertyChanged(nameof(DocumentTypelist));
        }
        /// <summary>
        /// Rebuilds the document type list with a blank first entry for no choice.
        /// </summary>
        private async Task DocumentTypeLoad()
        {
            DocumentTypelist.Clear();
            DocumentTypelist.Add(new StaffDoucument { idx = "", DocumentType = "" });

            // The JSON value comes back with surrounding quotes; the substring from position 2
            // with length minus 2 drops the first and last character, so "Passport" in quotes
            // becomes Passport.
            var reg = "SELECT  id,substring(moredetails->'$.DocumentType',2, length(moredetails->'$.DocumentType')-2) as 'DocumentType' FROM `pelbevan_pref` where mode = 'StaffDocumentType';";
            await foreach (var model in PelbeVanDb.MySQLStreamAsync(reg, x => new ZendeRix.Models.Sealed.PelbevanPref
            {
                Id = x.GetInt32("id"),
                Mode = x.GetString("DocumentType")
            }))
            {
                StaffDoucument documents = new();
                documents.idx = model.Id.ToString() ?? string.Empty;
                documents.DocumentType = model.Mode;

                // A copy is passed and AddDoctype copies it again.
                AddDoctype(documents.ShallowCopy());
            }
        }


        /// <summary>
        /// Validation checks are exact: FirstName and Gender must not equal "", and Job must not be
        /// null.
        /// </summary>
        private async Task SaveStaffClick(object obj)
        {
            await LastUpdated();
            if (_tempStaff.FirstName == "")
            {
                MessageBox2.GetService().ShowN("Staff name should not be empty!", "Staff registration", 2);
                return;
            }
            if (_tempStaff.Gender == "")
            {
                MessageBox2.GetService().ShowN("Select any gender!", "Staff registration", 2);
                return;
            }
            if (_tempStaff.Job == null)
            {
                MessageBox2.GetService().ShowN("Select a designation!", "Staff registration", 2);
                return;
            }

            // Runs before Save so a matched or newly created shift id is stored with the record.
            await AutoDetectAndAssignShift();

            // A failed save leaves the form filled so the user can correct it.
            var save = await _tempStaff.Save();
            if (save)
            {
                await PelbeVanItemHelper.InsertUserLogs(_tempStaff.id_staff_reg, _tempStaff.OpeningAmt,
                    "Staff Register", "staff_register", "Staff Register", false, "", "", "", "");

                // Reset to false before the timestamp and staff list are reloaded.
                isStaffLoading = false;
                await LastUpdated();
                await ReloadEmployeeList();
                // After a successful save the form resets the same way as Cancel.
                _tempStaff.Dispose();
                ApplyRegistrationDefaults();
                ApplyShift();
            }
        }

        /// <summary>
        /// Starts loading and returns at once; errors from the load are not seen here.
        /// </summary>
        public void EditStaff(string ID)
        {
            _ = LoadStaffForEdit(ID);
        }

        /// <summary>
        /// Loads the record by id, then raises notifications for the department and job title
        /// wrappers, which read through the record, and reselects its stored shift when one is set.
        /// </summary>
        private async Task LoadStaffForEdit(string id)
        {
            await GetStaffById(id);
            OnPropertyChanged(nameof(SelectedDepartment));
            OnPropertyChanged(nameof(SelectedJobTitle));
            if (_tempStaff?.HRMmore?.DefaultShiftId > 0 && Shifts != null)
                SelectedShift = Shifts.FirstOrDefault(s => s.Id == _tempStaff.HRMmore.DefaultShiftId);
        }


        /// <summary>
        /// Used by InitializePageAsync to load and filter the staff list.
        /// </summary>
        private async Task loadEmployees()
        {
            await ReloadEmployeeList();
        }
        private void addJobtitle(string title)
        {
            StaffJobtitlelist.Add(title);
            OnPropertyChanged(nameof(StaffJobtitlelist));
        }
        /// <summary>
        /// A blank first entry, then distinct titles sorted by the query, leaving out "General";
        /// duplicates are skipped.
        /// </summary>
        private async Task LoadJobCombobox()
        {

            StaffJobtitlelist.Clear();
            StaffJobtitlelist.Add("");

            var reg = "SELECT DISTINCT `jobtitle` FROM `staff_jobtitle` WHERE `jobtitle` IS NOT NULL AND `jobtitle` != '' AND `jobtitle` != 'General' ORDER BY `jobtitle`;";
            await foreach (var values in PelbeVanDb.MySQLStreamAsync<ZendeRix.Models.Sealed.StaffJobtitle>(reg, r => new ZendeRix.Models.Sealed.StaffJobtitle { Jobtitle = r.GetString("jobtitle") }))
            {
                if (!StaffJobtitlelist.Contains(values.Jobtitle))
                    addJobtitle(values.Jobtitle);
            }

            // The default title is appended at the end when missing, not sorted in: rows
            // "Clerk","Manager" give "", Clerk, Manager, Administrator.
            if (!StaffJobtitlelist.Any(j => string.Equals(j, DefaultJobTitle, StringComparison.OrdinalIgnoreCase)))
                addJobtitle(DefaultJobTitle);

            OnPropertyChanged(nameof(StaffJobtitlelist));
        }

        /// <summary>
        /// Re-reads the job title combobox after a job title was added/edited elsewhere
        /// and optionally selects the given title.
        /// </summary>
        public async Task RefreshJobTitlesAsync(string? selectedJobTitle = null)
        {
            // Reloads the list first, then selects the trimmed title when one is given.
            await LoadJobCombobox();
            if (!string.IsNullOrWhiteSpace(selectedJobTitle))
                SelectedJobTitle = selectedJobTitle.Trim();
        }
        /// <summary>
        /// Builds the department list: a blank entry, department rows, "General" when any row uses
        /// that job title, and the default department, all sorted except the blank.
        /// </summary>
        private async Task LoadDepartmentCombobox()
        {
            StaffDepartmentList.Clear();
            try
            {
                StaffDepartmentList.Add("");

                var hasDeptColumn = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'staff_jobtitle' AND COLUMN_NAME = 'dept';",
                    "");
                // Same column check as EnsureStaffJobtitleDeptColumnAsync, so the query below can
                // name dept.
                if (hasDeptColumn == "0")
                    await PelbeVanDb.MySQLWorkAsync(
                        "ALTER TABLE `staff_jobtitle` ADD COLUMN `dept` VARCHAR(100) NULL;", "");

                var reg = "SELECT DISTINCT `dept` FROM `staff_jobtitle` WHERE `dept` IS NOT NULL AND `dept` != '' AND (`jobtitle` IS NULL OR `jobtitle` = '') ORDER BY `dept`;";
                await foreach (var values in PelbeVanDb.MySQLStreamAsync<ZendeRix.Models.Sealed.StaffJobtitle>(reg, r => new ZendeRix.Models.Sealed.StaffJobtitle { Dept = r.GetString("dept") }))
                {
                    if (!StaffDepartmentList.Contains(values.Dept))
                        StaffDepartmentList.Add(values.Dept);
                }

                var generalInUse = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM `staff_jobtitle` WHERE `jobtitle` = 'General';", "");
                // The query returns a count string, so any value other than "0" adds "General".
                if (generalInUse != "0" && !StaffDepartmentList.Contains("General"))
                    StaffDepartmentList.Add("General");

                if (!StaffDepartmentList.Contains(DefaultDepartment))
                    StaffDepartmentList.Add(DefaultDepartment);

                // Skip(1) keeps the blank entry at the top. Rows "Sales","Accounts" plus General
                // give "", Accounts, General, Professional, Sales.
                var sorted = StaffDepartmentList.Skip(1).OrderBy(d => d).ToList();
                StaffDepartmentList.Clear();
                StaffDepartmentList.Add("");
                foreach (var d in sorted)
                    StaffDepartmentList.Add(d);

                // Any failure above ends here with the list holding whatever was added so far,
                // possibly nothing.
                OnPropertyChanged(nameof(StaffDepartmentList));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reloads the departments, then selects the trimmed name when one is given.
        /// </summary>
        public async Task RefreshDepartmentsAsync(string? selectedDepartment = null)
        {
            await LoadDepartmentCombobox();
            if (!string.IsNullOrWhiteSpace(selectedDepartment))
                SelectedDepartment = selectedDepartment.Trim();
        }
        /// <summary>
        /// A fixed list: a blank entry and three statuses, matching the message in
        /// employeeStatusPlusClick.
        /// </summary>
        private async Task LoadEmployeeStatusCombobox()
        {
            StaffEmployeeStatusList.Clear();
            try
            {
                StaffEmployeeStatusList.Add("");
                StaffEmployeeStatusList.Add("Permanent");
                StaffEmployeeStatusList.Add("Trainee");
                StaffEmployeeStatusList.Add("Internship");

                OnPropertyChanged(nameof(StaffEmployeeStatusList));
            }
            catch { }
        }
    }
}

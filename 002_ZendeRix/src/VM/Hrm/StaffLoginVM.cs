/*
 * Backs a staff-login screen. It lists logins with a text filter, fills an add/edit form from a
 * chosen employee or an existing login, and writes the login row and its per-outlet rights to
 * MySQL. LoadUserPowerList reloads privileges and the shared login list, then calls
 * LoadBranchesAsync, which rebuilds the outlet rows and each login's outlet summary on the UI
 * thread. VisibleBranchChoices and VisibleLogins are filtered views, rebuilt from BranchChoices
 * and StaffLoginsList whenever a filter or the data changes. Editbool decides whether AddClick
 * updates or inserts, and ResetForm puts the form back into add mode.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm
{
    public partial class StaffLoginVM : ObservableObject
    {
        /// <summary>
        /// Set in LoadBranchesAsync and true only when more than one outlet exists. It gates the
        /// outlet validation and the saving of outlet rights in AddClick.
        /// </summary>
        [ObservableProperty]
        private bool _hasBranches;

        /// <summary>
        /// When true, the login is not limited to the ticked outlets. It is passed to
        /// SetLoginOutletRightsAsync and skips the "at least one outlet" check.
        /// </summary>
        [ObservableProperty]
        private bool _allBranches;

        /// <summary>
        /// Holds one row per outlet from the last LoadBranchesAsync. Each row's PropertyChanged is
        /// wired to OnChoiceChanged so the selection count stays current.
        /// </summary>
        public ObservableCollection<BranchChoice> BranchChoices { get; } = [];

        /// <summary>
        /// Holds the same row objects as BranchChoices, so ticking a row here also changes it in
        /// BranchChoices.
        /// </summary>
        public ObservableCollection<BranchChoice> VisibleBranchChoices { get; } = [];

        [ObservableProperty]
        private string _branchFilter = "";

        [ObservableProperty]
        private string _loginSearch = "";

        public ObservableCollection<StaffLoginModel> VisibleLogins { get; } = [];
        /// <summary>
        /// Neither load is awaited, so the constructor returns before any data arrives. The bound
        /// collections fill in once the loads complete.
        /// </summary>
        public StaffLoginVM()
        {
            LoadUserPowerList();
            StaffListLoad();
        }

        /// <summary>
        /// Counts across all outlets, not just the visible ones, so 2 ticked out of 5 reads "2 of 5
        /// outlets selected". Because the value is computed, its change notice is raised by hand
        /// from RefreshVisibleBranches and OnChoiceChanged.
        /// </summary>
        public string BranchSelectionText =>
            $"{BranchChoices.Count(c => c.IsSelected)} of {BranchChoices.Count} outlets selected";

        partial void OnBranchFilterChanged(string value) => RefreshVisibleBranches();

        private void RefreshVisibleBranches()
        {
            // A null filter is treated as empty, and an empty filter shows every outlet. Otherwise
            // an outlet matches on name or code, ignoring case, so "nor" matches the name "North".
            var filter = (BranchFilter ?? "").Trim();
            VisibleBranchChoices.Clear();
            foreach (var c in BranchChoices)
                if (filter.Length == 0
                    || c.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || c.Code.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    VisibleBranchChoices.Add(c);
            // Raised here as well because this method also runs right after BranchChoices is
            // rebuilt with new rows.
            OnPropertyChanged(nameof(BranchSelectionText));
        }

        [JsonIgnore]
        public ICommand SelectShownBranchesBtn => new RelayCommand<object>(_ =>
        {
            // Only the filtered rows are ticked; outlets hidden by the filter keep their state.
            foreach (var c in VisibleBranchChoices)
                c.IsSelected = true;
        });

        [JsonIgnore]
        public ICommand ClearBranchesBtn => new RelayCommand<object>(_ =>
        {
            // Unlike the shown-only commands, this clears every outlet, including those hidden by
            // the filter.
            foreach (var c in BranchChoices)
                c.IsSelected = false;
        });

        [JsonIgnore]
        public ICommand FullRightsShownBtn => new RelayCommand<object>(_ =>
        {
            // Applies only to rows that are both visible and ticked. Assigning through Rights sets
            // each Can* flag from the matching bit of Full.
            foreach (var c in VisibleBranchChoices.Where(c => c.IsSelected))
                c.Rights = OutletRight.Full;
        });

        [JsonIgnore]
        public ICommand ViewOnlyShownBtn => new RelayCommand<object>(_ =>
        {
            // Same scope as the command above. Rights read back still includes Operate whatever
            // View holds, because the getter always adds it.
            foreach (var c in VisibleBranchChoices.Where(c => c.IsSelected))
                c.Rights = OutletRight.View;
        });

        private void OnChoiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change in selection affects the count text; edits to rights are ignored here.
            if (e.PropertyName == nameof(BranchChoice.IsSelected))
                OnPropertyChanged(nameof(BranchSelectionText));
        }

        private static string OutletsText(List<string> names)
        {
            // Keeps the summaries short: five names give "A, B, C +2 more". Three or fewer names
            // are joined in full, and an empty list gives "".
            if (names.Count > 3)
                return string.Join(", ", names.Take(3)) + $" +{names.Count - 3} more";
            return string.Join(", ", names);
        }

        private async Task LoadBranchesAsync()
        {
            try
            {
                // The outlet names are keyed by Id. An outlet linked to a login but missing from
                // this list is labelled "#id (disabled)" further down.
                var branches = await PelbeVanBranches.ListAsync();
                var names = branches.ToDictionary(b => b.Id, b => b.Name);
                var byLogin = new Dictionary<string, List<string>>();
                // The link table is read only when the tables exist. Otherwise byLogin stays empty
                // and every login shows "All outlets".
                if (await PelbeVanBranches.HasTablesAsync())
                {
                    // Checks information_schema for a `rights` column on login_outlet. When it is
                    // absent, the query selects the literal 'sell' in its place, so every row
                    // still has three fields.
                    var hasRights = await PelbeVanDb.MySQLStringAsync(
                        "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                        "AND TABLE_NAME = 'login_outlet' AND COLUMN_NAME = 'rights';") == "1";
                    // Each row becomes a string triple of login id, outlet id and rights text,
                    // with NULL rights read as "". Ordering by login and then outlet keeps each
                    // login's list in outlet-id order.
                    await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                                       "SELECT `login_id`, `outlet_id`, "
                                       + (hasRights ? "`rights`" : "'sell'")
                                       + " FROM `login_outlet` ORDER BY `login_id`, `outlet_id`;",
                                       r => new[] { r.GetInt32(0).ToString(), r.GetInt32(1).ToString(),
                                           r.IsDBNull(2) ? "" : r.GetString(2) }))
                    {
                        // Groups the outlet labels by login id string, creating the list the first
                        // time a login appears.
                        if (!byLogin.TryGetValue(r[0], out var list))
                            byLogin[r[0]] = list = [];
                        var show = names.TryGetValue(int.Parse(r[1]), out var nm)
                            ? nm : "#" + r[1] + " (disabled)";
                        var rig = OutletRights.Parse(r[2]);
                        // An outlet whose parsed rights lack the Operate bit gets " (view)"
                        // appended, for example "North (view)".
                        list.Add((rig & OutletRight.Operate) == 0 ? show + " (view)" : show);
                    }
                }
                // All changes to bound collections and properties are made inside this UI-thread
                // callback, after the database reads above have finished.
                UiThreadBridge.InvokeOnUiThread(() =>
                {
                    foreach (var c in BranchChoices)  // unsubscribe old rows before recreating
                        c.PropertyChanged -= OnChoiceChanged;
                    BranchChoices.Clear();
                    foreach (var b in branches)
                    {
                        // New rows start unticked with every Can* flag true, which is the field
                        // defaults of BranchChoice.
                        var choice = new BranchChoice { Id = b.Id, Name = b.Name, Code = b.Code };
                        choice.PropertyChanged += OnChoiceChanged;
                        BranchChoices.Add(choice);
                    }
                    // A single outlet counts as having no branches, so the outlet checks and the
                    // saving of rights are skipped.
                    HasBranches = BranchChoices.Count > 1;
                    // Outside edit mode, the fresh rows are reset to the default of the main
                    // outlet only. During an edit they are left as created.
                    if (!Editbool) ResetBranchChoices();
                    RefreshVisibleBranches();
                    // Logins with no link rows read "All outlets". The lookup uses the string id,
                    // which matches the keys built from the query.
                    foreach (var m in StaffLoginsList)
                        m.BranchesText = byLogin.TryGetValue(m.Id, out var l) ? OutletsText(l) : "All outlets";
                    RefreshVisibleLogins();
                });
            }
            catch (Exception ex)
            {
                // Failures go only to the debug channel, and the lists keep whatever they held
                // before.
                MessageBox2.GetService().Debug(ex.Message, "StaffLoginVM.LoadBranches");
            }
        }

        /// <summary>
        /// A login id that does not parse as an integer is treated as having all outlets and no
        /// per-outlet rights.
        /// </summary>
        private async Task LoadLoginBranchesAsync(string loginId)
        {
            Dictionary<int, OutletRight> rights;
            bool all;
            if (int.TryParse(loginId, out var lid))
            {
                (all, rights) = await PelbeVanBranches.GetLoginOutletRightsAsync(lid);
            }
            else
            {
                all = true;
                rights = new Dictionary<int, OutletRight>();
            }

            AllBranches = all;
            BranchFilter = "";
            foreach (var c in BranchChoices)
            {
                // When all outlets apply, every box is cleared. Otherwise a box is ticked when the
                // login has a rights entry for that outlet.
                c.IsSelected = !all && rights.ContainsKey(c.Id);
                // Outlets without an entry default to Full, so ticking one later starts with every
                // flag on.
                c.Rights = rights.TryGetValue(c.Id, out var r) ? r : OutletRight.Full;
            }
        }

        /// <summary>
        /// Returns the form to add mode: outlet rows at their default, the add button shown and
        /// every input cleared.
        /// </summary>
        private void ResetForm()
        {
            ResetBranchChoices();
            Editbool = false;
            UpdateVis = false;
            AddVis = true;
            // Staffmodel is disposed but not replaced. The notice at the end makes bindings read
            // it again.
            Staffmodel.Dispose();
            // Setting Staff to "" also triggers OnChanged, which returns early on an empty id.
            Staff = "";
            Userid = "";
            Usernames = "";
            Passwd = "";
            Pin = "";
            Power = "";

            OnPropertyChanged(nameof(Staffmodel));
        }

        [JsonIgnore]
        public ICommand NewLoginBtn => new RelayCommand<object>(_ => ResetForm());

        /// <summary>
        /// Unfiltered, this reads "1 login" or "3 logins". Filtered, it reads "2 of 5 logins".
        /// </summary>
        public string LoginCountText =>
            VisibleLogins.Count == StaffLoginsList.Count
                ? $"{StaffLoginsList.Count} login{(StaffLoginsList.Count == 1 ? "" : "s")}"
                : $"{VisibleLogins.Count} of {StaffLoginsList.Count} logins";

        partial void OnLoginSearchChanged(string value) => RefreshVisibleLogins();

        private void RefreshVisibleLogins()
        {
            var filter = (LoginSearch ?? "").Trim();
            VisibleLogins.Clear();
            foreach (var m in StaffLoginsList)
            {
                // A login is kept when any of the four fields contains the filter, ignoring case.
                // Null fields count as empty.
                if (filter.Length > 0
                    && !(m.StaffName ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)
                    && !(m.Username ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)
                    && !(m.StaffPower ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)
                    && !(m.BranchesText ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase))
                    continue;
                VisibleLogins.Add(m);
            }
            OnPropertyChanged(nameof(LoginCountText));
        }

        private void ResetBranchChoices()
        {
            AllBranches = false;
            BranchFilter = "";
            foreach (var c in BranchChoices)
            {
                // Default state: only the main outlet is ticked, and every outlet has Full rights.
                c.IsSelected = c.Id == PelbeVanBranches.MainBranchId;
                c.Rights = OutletRight.Full;
            }
        }

        private ObservableCollection<UserPowerModel> _powerList;
        public ObservableCollection<UserPowerModel> PowerList
        {
            // Created on first read, so callers never see null.
            get { return _powerList ??= new ObservableCollection<UserPowerModel>(); }
            set { _powerList = value; }
        }

        private ObservableCollection<StaffLoginModel> _staffLogins;
        public ObservableCollection<StaffLoginModel> StaffLoginsList
        {
            // The setter raises no change notice, so callers such as LoadUserPowerList raise
            // OnPropertyChanged(nameof(StaffLoginsList)) themselves.
            get { return _staffLogins ??= new ObservableCollection<StaffLoginModel>(); }
            set
            {
                if (_staffLogins != value)
                {
                    _staffLogins = value;
                     
                }
            }
        }

        [ObservableProperty]
        private bool _updateVis;

        private StaffLoginModel _Staffmodel;
        public StaffLoginModel Staffmodel
        {
            // Created on first read, so OnChanged can write into it before any login is loaded.
            get { return _Staffmodel ??= new StaffLoginModel(); }
            set
            {
                if (_Staffmodel != value)
                {
                    _Staffmodel = value;
                    OnPropertyChanged(nameof(Staffmodel)); // Notify UI of change
                }
            }
        }
        private string _staff = string.Empty;
        public string Staff
        {
            get
            {
            
                return _staff;
            }
            set
            {
                if (_staff != value)
                {
                    _staff = value;
                    OnPropertyChanged(nameof(Staff));
                    // A new staff id copies that employee's details into Staffmodel through
                    // OnChanged.
                    OnChanged(value);
                }

            }
        }


        public IList<ZendeRix.Models.HrmModel.StaffDb> EmployeeList { get; set; }

        [ObservableProperty]
        public string _power = string.Empty;

        [ObservableProperty]
        private bool _addVis = true;

        [ObservableProperty]
        private string _usernames = string.Empty;

        [ObservableProperty]
        private string _passwd = string.Empty;

        [ObservableProperty]
        private string _pin = string.Empty;

        [ObservableProperty]
        private string _userid = string.Empty;

        /// <summary>
        /// True while an existing login is loaded. It makes AddClick update instead of insert and
        /// skips the duplicate-username check.
        /// </summary>
        [ObservableProperty]
        private bool _editbool = false;        

        /// <summary>
        /// Each read of a command property builds a new command object.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand AddBtn => new RelayCommandAsync(AddClick);

        [JsonIgnore]
        public ICommand EditBtn => new RelayCommand<StaffLoginModel>(EditClick);

        [JsonIgnore]
        public ICommand DeleteBtn => new RelayCommand<StaffLoginModel>(Deleteclick);

        /// <summary>
        /// Asks for confirmation, refuses to delete the row whose name, id and Au are "Admin", "1"
        /// and "admin", and otherwise deletes by id and reloads the lists.
        /// </summary>
        private async void Deleteclick(StaffLoginModel obj)
        {
            var result = await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None, false);
            if (result == Constants.MessageBoxResult.Yes)
            {
                try
                {
                    var ids = obj.Id;
                    var name = obj.StaffName;
                    var aus = obj.Au;
                    if (name == "Admin" && ids == "1" && aus == "admin")
                    {
                        MessageBox2.GetService().Debug("cannot delete Admin", "");
                        return;
                    }
                    await PelbeVanDb.MySQLWorkAsync("Delete From `login`  where `id`='" + PelbeVanDb.MEs(ids) + "';", "Deleted");
                    int r = await HrmStatic._staffLoginList.LastUpdated();
                    // Reloads privileges, the login list and the outlet summaries so the grid
                    // drops the deleted row.
                    await LoadUserPowerList();
                    OnPropertyChanged(nameof(StaffLoginsList));
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowMD(ex.Message);
                }
            }
            else  {

                // Runs when the confirmation is answered No.
                MessageBox2.GetService().ShowI(" No Row Selected");  
            }
        }

        /// <summary>
        /// LoadUserPowerList runs first so PowerList contains this login's privilege. Staffmodel
        /// becomes a shallow copy before Staff is set, so OnChanged writes employee details into
        /// the copy and not into the grid row.
        /// </summary>
        private async void EditClick(StaffLoginModel obj)
        {
            await LoadUserPowerList();
            UpdateVis = true;
            AddVis = false;
            Staffmodel = obj.ShallowCopy();
            Staff = obj?.StaffId;
            Userid = obj.Id;
            Usernames = obj.Username;
            // The password is decrypted for editing, and AddClick encrypts it again with the same
            // key when saving.
            Passwd = ZendeRixHelper.Decrypt(obj.Password, "YOUR_16_CHAR_KEY");
            Power = obj.StaffPower;
            Pin = obj.PwaPin;
            // Editbool is still false from add mode during the reload above, so the rows were
            // reset first; this call then applies the login's own outlets.
            await LoadLoginBranchesAsync(obj.Id);
            Editbool = true;
        }

        private async void OnChanged(string staffid)
        {
            if (staffid != null && !string.IsNullOrEmpty(staffid))
            {
               
                // Matches on the employee registration id. EmployeeList is null until
                // StaffListLoad finishes, and then no details are copied.
                var emp = EmployeeList?.FirstOrDefault(x => x.id_staff_reg == staffid);

                if (emp != null)
                {
                    Staffmodel.StaffName = emp.FirstName ?? string.Empty;
                    Staffmodel.StaffId = emp.id_staff_reg ?? string.Empty;
                    Staffmodel.PhoneNo = emp.Mobile ?? string.Empty;
                    Staffmodel.Address = emp.Address ?? string.Empty;
                    OnPropertyChanged(nameof(Staffmodel));
                }
            }

        }
       

       

        #region Add Click

        /// <summary>
        /// Checks run in order, and the first failure shows a message and returns without saving.
        /// </summary>
        public async Task AddClick(object obj)
        {
            try
            {
               
                if (string.IsNullOrEmpty(Staff))
                {
                    await MessageBox2.GetService().ShowMD("Please Select Staff Name", "");
                    return;
                }
                if (string.IsNullOrEmpty(Power))
                {
                    await MessageBox2.GetService().ShowMD("Please Select Staff Privilege", "");
                    return;
                }
                if (string.IsNullOrEmpty(Usernames))
                {
                    await MessageBox2.GetService().ShowMD("Please add Username", "");
                    return;
                }
                if (string.IsNullOrEmpty(Passwd))
                {
                    await MessageBox2.GetService().ShowMD("Please add Password", "");
                    return;
                }
                // Usernames are compared against the loaded logins only when adding; an edit can
                // keep its own username.
                if (StaffLoginsList.Where(x => x.Username == Usernames).Count() != 0 && Editbool == false)
                {
                    await MessageBox2.GetService().ShowMD("This username already Used", "");
                    return;
                }
                // The PIN is optional. When given, it must be 4 to 6 digits, so "123" and "12a4"
                // are both rejected.
                if (!string.IsNullOrEmpty(Pin)
                    && (Pin.Length < 4 || Pin.Length > 6 || !Pin.All(char.IsDigit)))
                {
                    await MessageBox2.GetService().ShowMD("PIN must be 4 to 6 digits", "");
                    return;
                }
                // The login's own row is excluded through Userid, so re-saving an unchanged PIN
                // passes.
                if (!string.IsNullOrEmpty(Pin) && StaffLoginsList.Any(x => x.PwaPin == Pin && x.Id != Userid))
                {
                    await MessageBox2.GetService().ShowMD("This PIN is already used by another staff login", "");
                    return;
                }

                // With more than one outlet and All outlets off, at least one outlet must be
                // ticked.
                if (HasBranches && !AllBranches && !BranchChoices.Any(c => c.IsSelected))
                {
                    await MessageBox2.GetService().ShowMD("Select at least one outlet, or tick All outlets", "");
                    return;
                }
                // Editing your OWN login: leaving your only operating outlet
                // would lock you out mid-session.
                var selfOutlet = false;
                // Applies only when editing the signed-in user's own login. Because Rights always
                // includes Operate, the check in practice needs the session's branch to stay
                // ticked.
                if (HasBranches && !AllBranches && Editbool && Userid == PelbeVanNonRefHelper._loginData.userId)
                {
                    selfOutlet = BranchChoices.Any(c => c.IsSelected
                        && c.Id == PelbeVanNonRefHelper._loginData.branchId
                        && (c.Rights & OutletRight.Operate) != 0);
                    if (!selfOutlet)
                    {
                        await MessageBox2.GetService().ShowMD(
                            "You are signed in to an outlet this would remove from your own login. " +
                            "Switch outlet first.", "");
                        return;
                    }
                }
                var encPassword = ZendeRixHelper.Encrypt(Passwd, "YOUR_16_CHAR_KEY");
                // Blank PIN = remove it.
                var pinExpr = string.IsNullOrEmpty(Pin)
                    ? "JSON_REMOVE(IF(JSON_TYPE(COALESCE(`moredetails`, JSON_OBJECT()))='OBJECT', COALESCE(`moredetails`, JSON_OBJECT()), JSON_OBJECT()), '$.pwaPin')"
                    : "JSON_SET(IF(JSON_TYPE(COALESCE(`moredetails`, JSON_OBJECT()))='OBJECT', COALESCE(`moredetails`, JSON_OBJECT()), JSON_OBJECT()), '$.pwaPin', '" + PelbeVanDb.MEs(Pin) + "')";

                if (Editbool)
                {
                    // Rewrites every field, including the re-encrypted password, for the row with
                    // id Userid. The staff name goes into both staff_name and Name.
                    await PelbeVanDb.MySQLWorkAsync(
                        $"UPDATE `login` SET `staff_name`='{PelbeVanDb.MEs(Staffmodel.StaffName)}', `staff_power`='{PelbeVanDb.MEs(Power)}', " +
                        $"`Name`='{PelbeVanDb.MEs(Staffmodel.StaffName)}', `username`='{PelbeVanDb.MEs(Usernames)}', `pwd`='{PelbeVanDb.MEs(encPassword)}', " +
                        $"`Au`='{PelbeVanDb.MEs(Power)}', `Address`='{PelbeVanDb.MEs(Staffmodel.Address)}', `phoneNo`='{PelbeVanDb.MEs(Staffmodel.PhoneNo)}', " +
                        $"`staff_id`='{PelbeVanDb.MEs(Staff)}',  `moredetails`={pinExpr}, `log_v` ='v2' WHERE `id`='{PelbeVanDb.MEs(Userid)}';","","");
                    MessageBox2.GetService().ShowS("Staff Login Updated");
                }
                else
                {
                    // A new row's moredetails starts as {} or as {"pwaPin":"1234"} for PIN 1234.
                    var morePinJson = string.IsNullOrEmpty(Pin)
                        ? "{}"
                        : "{\"pwaPin\":\"" + PelbeVanDb.MEs(Pin) + "\"}";
                    // LAST_INSERT_ID returns the new row id into Userid, so the outlet rights
                    // below can be saved for it.
                    Userid = await PelbeVanDb.MySQLStringAsync($"INSERT INTO `login` (`staff_name`,`staff_power`,`staff_id`,`Name`,`username`,`pwd`,`Au`,`Address`,`phoneNo`,`log_v`,`moredetails`)  VALUES (" +
                    $"'{PelbeVanDb.MEs(Staffmodel.StaffName)}', '{PelbeVanDb.MEs(Power)}','{PelbeVanDb.MEs(Staffmodel.StaffId)}','{PelbeVanDb.MEs(Staffmodel.StaffName)}', " +
                    $"'{PelbeVanDb.MEs(Usernames)}','{PelbeVanDb.MEs(encPassword)}','{PelbeVanDb.MEs(Power)}','{PelbeVanDb.MEs(Staffmodel.Address)}', " +
                    $"'{PelbeVanDb.MEs(Staffmodel.PhoneNo)}','v2','{morePinJson}'); SELECT LAST_INSERT_ID();", "", true);
                    MessageBox2.GetService().ShowS("Staff Login Added");
                }

                // Rights are saved only when more than one outlet exists and the id is a positive
                // integer. They are sent as the AllBranches flag plus the (Id, Rights) pair of
                // each ticked row.
                if (HasBranches && int.TryParse(Userid, out var loginId) && loginId > 0)
                    await PelbeVanBranches.SetLoginOutletRightsAsync(loginId, AllBranches,
                        BranchChoices.Where(c => c.IsSelected)
                            .Select(c => (c.Id, c.Rights)));
                // ResetForm runs after the rights are saved because it clears Userid and resets
                // the outlet rows.
                ResetForm();
                int r = await HrmStatic._staffLoginList.LastUpdated();
                await LoadUserPowerList();
                OnPropertyChanged(nameof(StaffLoginsList));
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Get employee list
        /// </summary>
        /// <returns></returns>
        public async Task StaffListLoad()
        {
            // Copies the active employees into a new list, so later changes to the shared list do
            // not alter EmployeeList.
            await PelbevanPref._hrmModel.LoadEmployeeList();
            EmployeeList = new List<HrmModel.StaffDb>(PelbevanPref._hrmModel.ActiveEmployeeList);
            OnPropertyChanged(nameof(EmployeeList));
        }

        /// <summary>
        /// Get Login list for staff login grid view
        /// </summary>
        /// <returns></returns>
        public async Task LoadUserPowerList()
        {
            // Each shared source is skipped when it is null.
            if (PelbevanPref._userPowersMainList != null)
            {
                await PelbevanPref._userPowersMainList.LoadUserPower();
                PowerList = new ObservableCollection<UserPowerModel>(PelbevanPref._userPowersMainList.UserPowersList);
                 OnPropertyChanged(nameof(PowerList));
            }
            if (HrmStatic._staffLoginList != null)
            {
                await HrmStatic._staffLoginList.LoadStaffLoginDetails();

                var newValue = HrmStatic._staffLoginList.staffLogins;

                // Compares references. The change notice below is raised even for the same
                // instance, because its contents may have been reloaded.
                if (StaffLoginsList != newValue)
                {
                    StaffLoginsList = newValue;
                }
                OnPropertyChanged(nameof(StaffLoginsList));
            }
            // Outlets load last so the per-login summaries are applied to the login list just
            // loaded.
            await LoadBranchesAsync();

        }

        public partial class BranchChoice : ObservableObject
        {
            public int Id { get; init; }
            public string Name { get; init; } = "";
            public string Code { get; init; } = "";

            [ObservableProperty]
            private bool _isSelected;

            /// <summary>
            /// Each Can* flag also raises a change for RightsText, so the summary follows every
            /// toggle.
            /// </summary>
            [ObservableProperty]
            [NotifyPropertyChangedFor(nameof(RightsText))]
            private bool _canSell = true;

            [ObservableProperty]
            [NotifyPropertyChangedFor(nameof(RightsText))]
            private bool _canPurchase = true;

            [ObservableProperty]
            [NotifyPropertyChangedFor(nameof(RightsText))]
            private bool _canTransfer = true;

            [ObservableProperty]
            [NotifyPropertyChangedFor(nameof(RightsText))]
            private bool _canStock = true;

            [ObservableProperty]
            [NotifyPropertyChangedFor(nameof(RightsText))]
            private bool _canFinance = true;

            /// <summary>
            /// The getter always includes Operate plus the bits of the five Can* flags, and the
            /// setter reads only those five bits. For example, setting Sell|Stock turns on only
            /// CanSell and CanStock, and reads back as Operate|Sell|Stock.
            /// </summary>
            public OutletRight Rights
            {
                get => OutletRight.Operate
                    | (CanSell ? OutletRight.Sell : 0)
                    | (CanPurchase ? OutletRight.Purchase : 0)
                    | (CanTransfer ? OutletRight.Transfer : 0)
                    | (CanStock ? OutletRight.Stock : 0)
                    | (CanFinance ? OutletRight.Finance : 0);
                set
                {
                    CanSell = (value & OutletRight.Sell) != 0;
                    CanPurchase = (value & OutletRight.Purchase) != 0;
                    CanTransfer = (value & OutletRight.Transfer) != 0;
                    CanStock = (value & OutletRight.Stock) != 0;
                    CanFinance = (value & OutletRight.Finance) != 0;
                }
            }

            public string RightsText => OutletRights.Describe(Rights);
        }

    }
}

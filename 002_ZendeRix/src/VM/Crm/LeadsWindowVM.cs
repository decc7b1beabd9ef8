/*
 * A view model for a window that adds or edits a lead. It fills shared static stores and the
 * current lead with lookup lists, then exposes commands for the window to bind to. Construction
 * starts InitializeLead, which loads each list in turn and then raises change notifications so
 * bound controls reread them. Picking an existing mobile number can be limited to leads the
 * current login owns; after the user agrees, the lead is reloaded from the JSON moredetails column
 * of the leads table. Saving checks the input, records a new product name, hands copies to the CRM
 * helper, and then closes the window or clears the form.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using WooCommerceNET.WooCommerce.v3;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// Each property setter returns early when the value is unchanged, so OnPropertyChanged fires
    /// only on a real change.
    /// </summary>
    public class LeadsWindowVM : ObservableObject
    {
        /// <summary>
        /// The lead being edited. The leadsMain getter creates it on first read, so bindings never
        /// receive null.
        /// </summary>
        private LeadsModel _leadsMain;
        /// <summary>
        /// When this is unset, the Leads getter returns a new LeadsModel on each read and does not
        /// store it.
        /// </summary>
        private LeadsModel _leads;
        private int _genderIndex;
        /// <summary>
        /// SelectMobile sets this to true while it handles a chosen number and clears it at the
        /// end. It is a plain field, so changes raise no notification.
        /// </summary>
        public bool _IsSelected;
        /// <summary>
        /// Backing store for ProductList. LoadProductList fills it from the leads table and the
        /// ProductInterest preference row.
        /// </summary>
        private List<string> _productList = new List<string>();

        public LeadsModel leadsMain { get => _leadsMain ?? (_leadsMain = new LeadsModel()); set 
            {
                if (_leadsMain == value)
                    return;
                _leadsMain = value;
                OnPropertyChanged(nameof(leadsMain));
            }
        }

        public LeadsModel Leads { get => _leads == null ? new LeadsModel() : _leads; set 
            {
                if (_leads == value)
                    return;
                _leads = value;
                OnPropertyChanged(nameof(Leads));
            } }

        /// <summary>
        /// Reads straight from the shared PelbevanPref._leadStatusList store. Bindings see the
        /// reloaded data only after a "Sourcelist" notification, which Loadsource raises.
        /// </summary>
        public ObservableCollection<LeadSource> Sourcelist
        {
            get { return PelbevanPref._leadStatusList._leadsource; }
        }

        /// <summary>
        /// Passes through to leadsMain.BusinessCategory. Because leadsMain can be replaced,
        /// InitializeLead raises this name again once loading finishes.
        /// </summary>
        public List<string> BussinessCatList
        {
            get { return leadsMain.BusinessCategory; }
        }

        /// <summary>
        /// The setter notifies only when the reference changes. Calling Add on the current list
        /// raises nothing, so LoadProductList and SaveProductToList raise "ProductList" themselves.
        /// </summary>
        public List<string> ProductList
        {
            get { return _productList; }
            set
            {
                if (_productList == value)
                    return;
                _productList = value;
                OnPropertyChanged(nameof(ProductList));
            }
        }

        public ObservableCollection<LeadResult> Resultlist
        {
            get { return PelbevanPref._leadStatusList._leadResult; }
        }
        public ObservableCollection<AddStatus> CurrentStatusList
        {
            get { return PelbevanPref._leadStatusList.Data; }
        }

        public int GenderIndex
        {
            get { return _genderIndex; }
            set
            {
                if (_genderIndex == value)
                    return;
                _genderIndex = value;
                OnPropertyChanged(nameof(GenderIndex));
            }
        }
        /// <summary>
        /// When true (the default), a successful save closes the window. When false, the window
        /// stays open and the form is cleared for the next entry.
        /// </summary>
        private bool _closewindow = true;
        /// <summary>
        /// Extra customer details saved together with the lead. AddClick replaces them with a new
        /// instance when the window stays open after a save.
        /// </summary>
        private CusMoreLis _more;
        public CusMoreLis more
        {
            get { return _more ?? (_more = new CusMoreLis()); }
            set
            {
                if (_more == value)
                    return;
                _more = value;
                OnPropertyChanged(nameof(more));
            }
        }

        /// <summary>
        /// Set by the window that hosts this view model. It is called on cancel, after a delete,
        /// and after a save when closewindow is true. Nothing happens if it is unset.
        /// </summary>
        [JsonIgnore]
        public Action CloseFn { get; set; }

        [JsonIgnore]
        public bool closewindow
        {
            get { return _closewindow; }
            set
            {
                if (_closewindow == value)
                    return;
                _closewindow = value;
                OnPropertyChanged(nameof(closewindow));
            }
        }

        /// <summary>
        /// InitializeLead is not awaited, so the constructor returns before loading ends. Bound
        /// lists fill in as their notifications arrive.
        /// </summary>
        public LeadsWindowVM()
        {
            InitializeLead(null);
        }

        /// <summary>
        /// The lead passed in is not edited directly. InitializeLead edits the object returned by
        /// its ShallowCopy instead.
        /// </summary>
        public LeadsWindowVM(LeadsModel _leadsx)
        {
            InitializeLead(_leadsx);
        }

        public async Task InitializeLead(LeadsModel _leadsx)
        {
            if (_leadsx != null)
            {
                // ForceMobileSplit is applied to the copy, so the argument object is not the one
                // the window edits.
                leadsMain = _leadsx.ShallowCopy();
                leadsMain.ForceMobileSplit();
            }
                // Each load step is awaited before the next starts: statuses, staff, results,
                // sources, the global lead list, customers, countries, then categories and
                // products.
                leadsMain.Progress = false;
                await LoadStatusList();
                await leadsMain.LoadStaffList();
                await loadResult();
                await Loadsource();
                await PelbevanCRMHelper2.LoadLeadList();
                await CrmStatic._customerList.LoadCustomer();
                leadsMain.ListCountry();
            await LoadProfessionCategory();
            await LoadBusinessCategory();
            await LoadProductList();
            // For an existing lead that has a gender, a "Gender" notification makes the binding
            // read the stored value. New leads, or leads with no gender, get index 0.
            if (!string.IsNullOrEmpty(leadsMain.Gender) && leadsMain.editing)
            {
                OnPropertyChanged("Gender");
            }
            else
            {
                GenderIndex = 0;
            }
            leadsMain.Progress = false;

            // Raised after every load step, so lists that were filled or replaced during loading
            // show up in the window.
            OnPropertyChanged("leadsMain");
            OnPropertyChanged("Sourcelist");
            OnPropertyChanged("BussinessCatList");
            OnPropertyChanged("Resultlist");
            OnPropertyChanged("CurrentStatusList");
        }

        /// <summary>
        /// This property and the command properties below create a new command object on every
        /// read.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand LeadSaveCommand
        {
            get { return new RelayCommandAsync(AddClick); }
        }

        [JsonIgnore]
        public System.Windows.Input.ICommand LeadsCancelCommand
        {
            get { return new RelayCommand(CancelClick); }
        }

        [JsonIgnore]
        public System.Windows.Input.ICommand DeleteBtn => new RelayCommand(DeleteClick);

        [JsonIgnore]
        public IAsyncCommand AddStatusBtn
        {
            get { return new RelayCommandAsync(AddStatusClick); }
        }

        [JsonIgnore]
        public ICommand AddResultBtn
        {
            get { return new RelayCommand(AddResultClick); }
        }

        [JsonIgnore]
        public ICommand SourceBtn
        {
            get { return new RelayCommand(SourceClick); }
        }

        [JsonIgnore]
        public IAsyncCommand CountryAddBtn
        {
            get { return new RelayCommandAsync(CountryAddClick); }
        }

        [JsonIgnore]
        public ICommand OtherDetailsBtn => new RelayCommand(OtherDetailsClick);

        [JsonIgnore]
        public IAsyncCommand SmartfloBtn
        {
            get { return new RelayCommandAsync(SmartfloClick); }
        }

        /// <summary>
        /// True only when the CRM access limit sets CustomerShowOnly. A null anywhere in the chain
        /// gives false, which means no restriction.
        /// </summary>
        [JsonIgnore]
        public bool IsCustomerShowOnly => PelbevanPref._accessLimit?.CRM?.CustomerShowOnly ?? false;

        /// <summary>
        /// Parameters that are not a LeadsSearchModel are ignored. A restricted user picking a lead
        /// they do not own gets no response. SelectMobile repeats the ownership check.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SelectedLeadsItemCommand
        {
            get
            {
                return new RelayCommandAsync(async (obj) =>
                {
                    if (obj is LeadsSearchModel leadsSearch)
                    {
                        if (IsCustomerShowOnly && !IsLeadOwnedByCurrentLogin(leadsSearch))
                        {
                            return;
                        }
                        await SelectMobile(leadsSearch.Mobile);
                    }
                });
            }
        }

        /// <summary>
        /// Collects every identifier of the current user into one set: staff id, user id, user
        /// name, and the ids and names from the matching login and employee records. It then
        /// returns true if any of seven lead fields, after trimming, is in that set. For example,
        /// staff id "S12" and a lead whose SalesAgentId is " s12" match after trimming and ignoring
        /// case. A null lead, or a lead with no matching field, gives false.
        /// </summary>
        public static bool IsLeadOwnedByCurrentLogin(LeadsSearchModel lead)
        {
            if (lead == null)
            {
                return false;
            }

            // Comparison ignores case. Empty values are never added, so the set holds only real
            // identifiers.
            var currentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string staffId = PelbeVanHelper1.LoginStaffId();
            if (!string.IsNullOrEmpty(staffId))
            {
                currentIds.Add(staffId);
            }

            string userId = PelbevanPref._runtime?.LoginData?.userId ?? "";
            if (!string.IsNullOrEmpty(userId))
            {
                currentIds.Add(userId);
            }

            string userName = PelbevanPref._runtime?.loginUserName ?? "";
            if (!string.IsNullOrEmpty(userName))
            {
                currentIds.Add(userName);
            }

            // Finds the login record by user id, or by user name ignoring case. Its ids and names
            // widen the set so that a lead storing any of them still matches.
            StaffLoginModel currentLogin = HrmStatic._staffLoginList?.staffLogins?.FirstOrDefault(
                x => (!string.IsNullOrEmpty(userId) && x.Id == userId) ||
                     (!string.IsNullOrEmpty(userName) && string.Equals(x.Username, userName, StringComparison.OrdinalIgnoreCase)));
            if (currentLogin != null)
            {
                if (!string.IsNullOrEmpty(currentLogin.Id)) currentIds.Add(currentLogin.Id);
                if (!string.IsNullOrEmpty(currentLogin.StaffId)) currentIds.Add(currentLogin.StaffId);
                if (!string.IsNullOrEmpty(currentLogin.StaffName)) currentIds.Add(currentLogin.StaffName);
                if (!string.IsNullOrEmpty(currentLogin.Username)) currentIds.Add(currentLogin.Username);
                if (!string.IsNullOrEmpty(currentLogin.Name)) currentIds.Add(currentLogin.Name);
            }

            // Finds the employee record by staff id, or by the login's StaffId matched against
            // id_staff_reg. This is why the login lookup must run first.
            HrmModel.StaffDb matchedStaff = PelbevanPref._hrmModel?.EmployeeList?.FirstOrDefault(
                x => (!string.IsNullOrEmpty(staffId) && x.id == staffId) ||
                     (currentLogin != null && !string.IsNullOrEmpty(currentLogin.StaffId) && x.id_staff_reg == currentLogin.StaffId));
            if (matchedStaff != null)
            {
                if (!string.IsNullOrEmpty(matchedStaff.id)) currentIds.Add(matchedStaff.id);
                if (!string.IsNullOrEmpty(matchedStaff.id_staff_reg)) currentIds.Add(matchedStaff.id_staff_reg);
                if (!string.IsNullOrEmpty(matchedStaff.FullName)) currentIds.Add(matchedStaff.FullName);
                if (!string.IsNullOrEmpty(matchedStaff.FirstName)) currentIds.Add(matchedStaff.FirstName);
            }

            // The set holds both ids and display names, so a lead field that stores either form
            // can match. The first match returns true.
            if (!string.IsNullOrEmpty(lead.SalesAgentId) && currentIds.Contains(lead.SalesAgentId.Trim())) return true;
            if (!string.IsNullOrEmpty(lead.SalesAgent) && currentIds.Contains(lead.SalesAgent.Trim())) return true;
            if (!string.IsNullOrEmpty(lead.LeadingStaffId) && currentIds.Contains(lead.LeadingStaffId.Trim())) return true;
            if (!string.IsNullOrEmpty(lead.LeadingStaff) && currentIds.Contains(lead.LeadingStaff.Trim())) return true;
            if (!string.IsNullOrEmpty(lead.AssignedToId) && currentIds.Contains(lead.AssignedToId.Trim())) return true;
            if (!string.IsNullOrEmpty(lead.AssignedTo) && currentIds.Contains(lead.AssignedTo.Trim())) return true;
            if (!string.IsNullOrEmpty(lead.CreatedBy) && currentIds.Contains(lead.CreatedBy.Trim())) return true;

            return false;
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the value can sit inside a quoted SQL literal.
        /// For example, a'b\c becomes a''b\\c. Null stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Fallback ownership check for a mobile number that is in neither in-memory lead list. It
        /// reads one stored lead and maps its single SalesAgent, LeadingStaff and AssignedTo values
        /// into both the id and name fields of a LeadsSearchModel. An empty number, invalid JSON or
        /// any exception gives false.
        /// </summary>
        public static async Task<bool> IsMobileOwnedByCurrentLoginAsync(string mobno)
        {
            if (string.IsNullOrEmpty(mobno))
            {
                return false;
            }

            try
            {
                // LIMIT 1 keeps the result to one JSON document, which is deserialized as a single
                // LeadsModel.
                string strValue = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM leads WHERE `moredetails`->>'$.Mobile' = '" + EscapeSql(mobno) + "' LIMIT 1;", "");
                if (ZendeRixHelper.IsValidJson(strValue))
                {
                    LeadsModel lead = JsonConvert.DeserializeObject<LeadsModel>(strValue);
                    if (lead != null)
                    {
                        return IsLeadOwnedByCurrentLogin(new LeadsSearchModel
                        {
                            SalesAgentId = lead.SalesAgent,
                            SalesAgent = lead.SalesAgent,
                            LeadingStaffId = lead.LeadingStaff,
                            LeadingStaff = lead.LeadingStaff,
                            AssignedToId = lead.AssignedTo,
                            AssignedTo = lead.AssignedTo,
                            CreatedBy = lead.CreatedBy,
                            Mobile = mobno
                        });
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        public async Task SelectMobile(string mobno)
        {
            // For a restricted user, the lead is looked up first in this lead's listLead, then in
            // the global lead list. The database is queried only when neither list has the number.
            if (IsCustomerShowOnly)
            {
                LeadsSearchModel leadSearchModel = this.leadsMain?.listLead?.FirstOrDefault(x => x.Mobile == mobno) ??
                    CrmStatic._leadList?.leadList?.FirstOrDefault(x => x.Mobile == mobno);

                bool isOwner = false;
                if (leadSearchModel != null)
                {
                    isOwner = IsLeadOwnedByCurrentLogin(leadSearchModel);
                }
                else
                {
                    isOwner = await IsMobileOwnedByCurrentLoginAsync(mobno);
                }

                if (!isOwner)
                {
                    return;
                }
            }

            _IsSelected = true;
            string xWhr = "";
            // For a non-empty number, the user is asked whether to load the already registered
            // lead. Answering No disposes the current leadsMain.
            if (mobno != "")
            {
                leadsMain.Mobile = mobno;
                MessageBoxResult result = await MessageBox2.GetService().ShowMD("Do you want to Update this lead", "This are already registered\n", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    _IsSelected = true;
                    // With LeadsViewPower, the query only returns leads where the login's agent is
                    // LeadingStaff, AssignedTo or SalesAgent. An empty agent id adds no filter.
                    if (PelbevanPref._accessLimit.CRM.LeadsViewPower)
                    {
                        string staffId = EscapeSql(leadsMain.LoginLeadAgent());
                        if (!string.IsNullOrEmpty(staffId))
                        {
                            xWhr = $" AND ( COALESCE(moredetails->>'$.LeadingStaff', '') = '{staffId}' OR COALESCE(moredetails->>'$.AssignedTo', '') = '{staffId}' OR\r\n                            COALESCE(moredetails->>'$.SalesAgent', '') = '{staffId}') ";
                        }
                        else
                        {
                            xWhr = "";
                        }
                    }
                    // When the filter excludes the lead, the result is not valid JSON, and the
                    // user gets the no-access alert.
                    string strValue = await PelbeVanDb.MySQLStringAsync("select moredetails FROM leads where `moredetails`->>'$.Mobile' = '" + EscapeSql(mobno) + "' " + xWhr + ";");
                    // The current lead is disposed and its country list reloaded before the stored
                    // lead is deserialized and put in its place.
                    leadsMain.Dispose();
                    leadsMain.ListCountry();
                    if (ZendeRixHelper.IsValidJson(strValue))
                    {
                        // Assigning through the leadsMain setter raises its notification, so the
                        // window rebinds to the loaded lead.
                        leadsMain = JsonConvert.DeserializeObject<LeadsModel>(strValue).ShallowCopy();
                        // Marks the lead as an existing record. InitializeLead checks this flag
                        // for gender handling.
                        leadsMain.editing = true;
                        await leadsMain.LoadStaffList();
                    }
                    else
                    {
                        MessageBox2.GetService().Alert("You have no access edit this lead. Please contact administrator", "", MessageType.Notification);
                        leadsMain.Dispose();
                        _IsSelected = false;
                    }
                }
                else
                {
                    leadsMain.Dispose();
                }
                // Runs after either answer: the popup is closed and the selection flag is cleared.
                leadsMain.leadsviewPopup = false;
                _IsSelected = false;
            }

        }

        /// <summary>
        /// Starts a click-to-call on the current mobile number. The boolean result picks a
        /// confirmation or an error message.
        /// </summary>
        private async Task SmartfloClick(object obj)
        {
            bool resx = await TataTeleSmartfloHelper.ClickToCallAsync(leadsMain.Mobile);
            if (resx)
            {
                await MessageBox2.GetService().ShowMD("Call Initiated", "", MessageBoxButton.OK);
            }
            else
            {
                MessageBox2.GetService().ShowE("Call Failed", "", 2);
            }

        }

        /// <summary>
        /// Copies the lead's card visibility flag into the general settings and saves them, so the
        /// choice is kept between sessions.
        /// </summary>
        private async void OtherDetailsClick(object obj)
        {
            SettingsModel._PelbevanSet.ShowLeadsOtherDet = leadsMain.OtherDetailsCardShow;
            await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        }

        /// <summary>
        /// Opens the country dialog, then reloads the country and state lists so new entries
        /// appear.
        /// </summary>
        private async Task CountryAddClick(object obj)
        {
            PelbevanCRMHelper2.GetService().OpenCountryAdd();
            leadsMain.ListCountry();
            leadsMain.LoadStateList();
        }

        /// <summary>
        /// Loadsource is not awaited here. Its "Sourcelist" notification fires when the reload
        /// finishes.
        /// </summary>
        private void SourceClick(object obj)
        {
            PelbevanCRMHelper2.GetService().OpenAddLeadSource(Leads);
            Loadsource();
        }

        private void AddResultClick(object obj)
        {
            PelbevanCRMHelper2.GetService().OpenleadsReultAdd();
            loadResult();
        }

        /// <summary>
        /// Passes a fresh LeadsModel to the status dialog, then reloads the shared status list.
        /// </summary>
        private async Task AddStatusClick(object obj)
        {
            LeadsModel leadsStatus = new LeadsModel();
           PelbevanCRMHelper2.GetService().OpenLeadStatusAdd(leadsStatus);
           await LoadStatusList();
        }     

        /// <summary>
        /// Deletes the lead by idx. The window closes only through the callback the helper invokes.
        /// </summary>
        private void DeleteClick(object obj)
        {
            PelbevanCRMHelper2.DeleteLead(leadsMain.idx, () =>
            {
                CloseFn?.Invoke();
            });
        }

        private void CancelClick(object obj)
        {
            CloseFn?.Invoke();
        }

        /// <summary>
        /// Checks run in order, and the first failure shows an alert and stops. Mobile must be
        /// non-empty. MobileNumber, when present, must match ^\d+$, so "98-76" fails. Status must
        /// be selected.
        /// </summary>
        private async Task AddClick(object obj)
        {
            if (string.IsNullOrEmpty(leadsMain.Mobile))
            {
                MessageBox2.GetService().Alert("Mobile Number is required", "", MessageType.Notification);
            }
            else if (!string.IsNullOrEmpty(leadsMain.MobileNumber) && 
                     !System.Text.RegularExpressions.Regex.IsMatch(leadsMain.MobileNumber, @"^\d+$"))
            {
                MessageBox2.GetService().Alert("Mobile Number must contain digits only. Please remove any alphabets or special characters.", "", MessageType.Notification);
            }
            else if (string.IsNullOrEmpty(leadsMain.Status))
            {
                MessageBox2.GetService().Alert("Please select Status", "", MessageType.Notification);
            }
            else
            {
                // Save product to ProductList if not empty
                if (!string.IsNullOrWhiteSpace(leadsMain.Product))
                {
                    // The product is recorded before the lead is saved, so it joins the list even
                    // if the lead save then fails.
                    await SaveProductToList(leadsMain.Product);
                }

                // Copies of the lead and the extra details are passed to the helper. Only a true
                // result leads to closing the window or clearing the form.
                if (await PelbevanCRMHelper2.SaveLeads(leadsMain.ShallowCopy(), more.ShallowCopy()))
                {
                    Leads.Dispose();
                    if (closewindow)
                    {
                        CloseFn?.Invoke();
                    }
                    else
                    {
                        // Clears the form for the next entry: the lead is disposed, the extra
                        // details are replaced, and both are announced to the bindings.
                        leadsMain.Dispose();
                        more = new CusMoreLis();
                        OnPropertyChanged("leadsMain");
                        OnPropertyChanged("more");
                    }
                }
            }
        }

        /// <summary>
        /// Reloads lead results into the shared store and also notifies "Result" so a bound
        /// selection is reread.
        /// </summary>
        private async Task loadResult()
        {            
            await PelbevanPref._leadStatusList.LoadLeadResult();
             OnPropertyChanged("Resultlist");
             OnPropertyChanged("Result");
        }

        private async Task Loadsource()
        {
            await PelbevanPref._leadStatusList.LeadSource();
            OnPropertyChanged("Sourcelist");
        }

        /// <summary>
        /// Reads the profession list from the pelbevan_pref row whose mode is 'ProfessionCatogery'.
        /// Invalid JSON leaves the current list unchanged.
        /// </summary>
        private async Task LoadProfessionCategory()
        {
            string strValue = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` from `pelbevan_pref` where `mode` = 'ProfessionCatogery'");
            if (ZendeRixHelper.IsValidJson(strValue))
            {
                leadsMain.ProfessionList = JsonConvert.DeserializeObject<List<string>>(strValue);
            }

            OnPropertyChanged("ProfessionList");
        }

        private async Task LoadBusinessCategory()
        {
            // Same pattern for business categories. The result feeds BussinessCatList through
            // leadsMain.
            string strValue = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` from `pelbevan_pref` where `mode` = 'BusinessCategory'");
            if (ZendeRixHelper.IsValidJson(strValue))
            {
                leadsMain.BusinessCategory = JsonConvert.DeserializeObject<List<string>>(strValue);
            }

            OnPropertyChanged("BusinessCategory");
        }

        /// <summary>
        /// Merges the distinct Product values stored in leads with the ProductInterest preference
        /// list. Duplicates that differ only in case are dropped, keeping the first spelling, and
        /// the result is sorted. For example, leads holding "Tea" plus a preference list of "tea"
        /// and "Coffee" give Coffee, Tea. Any exception leaves an empty list.
        /// </summary>
        private async Task LoadProductList()
        {
            try
            {
                // First, try to load from leads table (distinct products from Product field in moredetails)
                string sql = @"
                    SELECT DISTINCT 
                        JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Product')) as product 
                    FROM leads 
                    WHERE JSON_EXTRACT(moredetails, '$.Product') IS NOT NULL 
                        AND JSON_EXTRACT(moredetails, '$.Product') != '' 
                        AND JSON_EXTRACT(moredetails, '$.Product') != 'null'
                    ORDER BY product";

                // The query already leaves out rows whose Product is missing, empty or 'null'.
                var dataTable = await PelbeVanDb.MySQLSelectAdaAsync(sql, true);

               
                // A new list, so the setter sees a new reference and notifies.
                ProductList = new List<string>();

                // Add products from leads table
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    foreach (System.Data.DataRow row in dataTable.Rows)
                    {
                        // A DBNull cell gives an empty string here, so the blank check skips it.
                        var product = row["product"]?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(product) && 
                            !ProductList.Contains(product, StringComparer.OrdinalIgnoreCase))
                        {
                            ProductList.Add(product);
                        }
                    }
                }

                // Also load from pelbevan_pref table (ProductInterest)
                string strValue = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` from `pelbevan_pref` where `mode` = 'ProductInterest'");
                if (ZendeRixHelper.IsValidJson(strValue))
                {
                    var prefProducts = JsonConvert.DeserializeObject<List<string>>(strValue);
                    if (prefProducts != null)
                    {
                        foreach (var prod in prefProducts)
                        {
                            if (!string.IsNullOrWhiteSpace(prod) && 
                                !ProductList.Contains(prod, StringComparer.OrdinalIgnoreCase))
                            {
                                ProductList.Add(prod);
                            }
                        }
                    }
                }

                // Sort the final list alphabetically
                ProductList = ProductList.OrderBy(p => p).ToList();
            }
            catch (Exception ex)
            {
                // If query fails, initialize empty list
                ProductList = new List<string>();
            }

            // Raised even after a failure, so the window shows the empty list.
            OnPropertyChanged("ProductList");
        }

        /// <summary>
        /// Trims the name and ignores blanks and names already present in any case. Otherwise it
        /// adds the name, re-sorts, and writes the whole list as JSON to the ProductInterest row,
        /// updating that row when the insert hits a duplicate key. For example, a list of Coffee
        /// and the input " tea " gives Coffee, tea. A database failure is ignored, so the name
        /// stays in memory only.
        /// </summary>
        public async Task SaveProductToList(string product)
        {
            if (string.IsNullOrWhiteSpace(product))
                return;

            product = product.Trim();

            // Check if product already exists (case-insensitive)
            if (ProductList.Contains(product, StringComparer.OrdinalIgnoreCase))
                return;

            // Add to in-memory list
            ProductList.Add(product);
            // The name is added to the current list before sorting into a new one, so the earlier
            // Contains check sees every name in the list.
            ProductList = ProductList.OrderBy(p => p).ToList();

            // Save to database
            try
            {
                // The JSON is escaped because its quotes and backslashes end up inside
                // single-quoted SQL literals.
                string productJson = EscapeSql(JsonConvert.SerializeObject(ProductList));
                await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES ('ProductInterest', '{productJson}') ON DUPLICATE KEY UPDATE `moredetails` = '{productJson}'");
            }
            catch (Exception ex)
            {
            }

            // Announces the updated list to the bindings after the save is attempted.
            OnPropertyChanged("ProductList");
        }

        /// <summary>
        /// Reloads the shared status list and notifies "CurrentStatusList" so the status picker
        /// refreshes.
        /// </summary>
        private async Task LoadStatusList()
        {
            await PelbevanPref._leadStatusList.LoadLeadStatus1();
            OnPropertyChanged("CurrentStatusList");
        }
    }
}

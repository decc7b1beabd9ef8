/*
 * Backs the lead entry and edit window. It holds the lead being edited in leadsMain, fills the
 * dropdown sources (statuses, staff, results, sources, countries, profession and business
 * categories, products) from shared caches and preference rows, and exposes the commands the view
 * binds. Both constructors start InitializeLead without awaiting it, so lists arrive after
 * construction and change notifications make the view re-read them. Picking an existing lead by
 * mobile number goes through SelectMobile, which asks for confirmation, reloads that lead's JSON
 * from the leads table and swaps it into leadsMain. Saving checks the mobile and status, records
 * any new product name in the shared ProductInterest list, then hands copies of leadsMain and more
 * to the CRM helper; closewindow decides whether the window then closes or the form resets for
 * another entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Data;
using System.Collections.ObjectModel;

using System.Windows.Input;



namespace ZendeRix.VM.Crm
{
    public class LeadsWindowVM : ObservableObject
    {
        /// <summary>
        /// Product names offered for the product field, merged from products already used in leads
        /// and the configured list, deduplicated case-insensitively and kept sorted.
        /// </summary>
        private List<string> _productList = new List<string>();
        private LeadsModel _leadsMain;
        private LeadsModel _leads;
        private int _genderIndex;
        private CusMoreLis _more;
        /// <summary>
        /// Set by SelectMobile while it handles a picked lead; as a public field rather than a
        /// property it raises no change notification.
        /// </summary>
        public bool _IsSelected;
        /// <summary>
        /// Starts true, so a successful save closes the window; when false, AddClick clears the
        /// form instead so another lead can be entered.
        /// </summary>
        private bool _closewindow = true;

        // Public parameterless constructor
        public LeadsWindowVM()
        {
            // The load task is discarded, so the constructor returns before any list is filled;
            // the notifications raised at the end of InitializeLead update the bound view.
            _ = InitializeLead(null);
        }

        // Public constructor taking LeadsModel as a parameter
        public LeadsWindowVM(LeadsModel _leadsx)
        {
            _ = InitializeLead(_leadsx);
        }
        /// <summary>
        /// When a lead is passed, leadsMain is set to its ShallowCopy rather than the caller's
        /// instance; with null, the leadsMain getter supplies a fresh empty LeadsModel.
        /// </summary>
        public async Task InitializeLead(LeadsModel _leadsx)
        {
            if (_leadsx != null)
            {
                leadsMain = _leadsx.ShallowCopy();
                leadsMain.ForceMobileSplit();

            }

            leadsMain.Progress = false;
            // Each loader is awaited in turn, so the lists fill one after another in this order; a
            // slow database call delays every list after it.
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
            // An edited lead that already has a gender only triggers a notification so the view
            // shows the stored value; every other case resets GenderIndex to the first item.
            if (!string.IsNullOrEmpty(leadsMain.Gender) && leadsMain.editing)
            {
                OnPropertyChanged("Gender");

            }
            else
            {
                GenderIndex = 0;
            }
            leadsMain.Progress = false;
            // These notifications repeat some raised by the individual loaders so every bound list
            // is re-read once loading is complete.
            OnPropertyChanged("leadsMain");
            OnPropertyChanged("Sourcelist");
            OnPropertyChanged("BussinessCatList");
            OnPropertyChanged("Resultlist");
            OnPropertyChanged("CurrentStatusList");
        }
        public LeadsModel leadsMain
        {
            // Created lazily on first read, so the getter never returns null and callers can use
            // leadsMain before any lead is assigned.
            get { return _leadsMain ??= new LeadsModel(); }
            set
            {
                if (_leadsMain == value) return;
                _leadsMain = value;
                OnPropertyChanged(nameof(leadsMain));
            }
        }
        public LeadsModel Leads
        {
            // While _leads is null the getter returns a new LeadsModel on every read without
            // storing it, so each read gives a separate object until a value is assigned.
            get => _leads ?? new LeadsModel();
            set
            {
                if (_leads == value) return;
                _leads = value;
                OnPropertyChanged(nameof(Leads));
            }
        }
        /// <summary>
        /// Reads through to the shared lead status cache with no backing field, so loaders must
        /// raise OnPropertyChanged after refreshing that cache for the view to update.
        /// </summary>
        public ObservableCollection<LeadSource> Sourcelist
        {
            get { return PelbevanPref._leadStatusList._leadsource; }

        }
        /// <summary>
        /// Follows whichever LeadsModel is current in leadsMain; LoadBusinessCategory fills it.
        /// </summary>
        public List<string> BussinessCatList
        {
            get { return leadsMain.BusinessCategory; }

        }

        /// <summary>
        /// Only replacing the list raises a notification; adding items in place does not, which is
        /// why the product methods also notify explicitly.
        /// </summary>
        public List<string> ProductList
        {
            get { return _productList; }
            set
            {
                if (_productList == value) return;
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
                if (_genderIndex == value) return; // Avoid unnecessary updates
                _genderIndex = value;
                OnPropertyChanged(nameof(GenderIndex));
            }
        }
        public CusMoreLis more
        {
            // Lazily created like leadsMain; AddClick replaces it with a new instance when the
            // form is reset.
            get { return _more ??= new CusMoreLis(); }
            set {
                if (_more == value) return;
                _more = value;
                OnPropertyChanged(nameof(more));
            }
        }
        /// <summary>
        /// Supplied by the view; every close path invokes it with ?. so a missing handler is
        /// skipped.
        /// </summary>
        [JsonIgnore]
        public Action CloseFn { get; set; }

        [JsonIgnore]
        public bool closewindow
        {
            get { return _closewindow; }
            set {
                if (_closewindow == value) return;
                _closewindow = value;
                OnPropertyChanged(nameof(closewindow));
            }
        }
        /// <summary>
        /// Each command getter builds a new command object on every read.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand LeadSaveCommand => new RelayCommandAsync(AddClick);

        [JsonIgnore]
        public ICommand LeadsCancelCommand => new RelayCommand(CancelClick);

        [JsonIgnore]
        public ICommand DeleteBtn => new RelayCommand(DeleteClick);

        [JsonIgnore]
        public IAsyncCommand AddStatusBtn => new RelayCommandAsync(AddStatusClick);

        [JsonIgnore]
        public ICommand AddResultBtn => new RelayCommand(AddResultClick);

        [JsonIgnore]
        public ICommand SourceBtn => new RelayCommand(SourceClick);

        [JsonIgnore]
        public IAsyncCommand CountryAddBtn => new RelayCommandAsync(CountryAddClick);

        [JsonIgnore]
        public ICommand OtherDetailsBtn => new RelayCommand(OtherDetailsClick);
        [JsonIgnore]
        public IAsyncCommand SmartfloBtn => new RelayCommandAsync(SmartfloClick);
        /// <summary>
        /// Acts only when the parameter is a LeadsSearchModel; any other parameter is ignored.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SelectedLeadsItemCommand => new RelayCommandAsync(async obj =>
       {

           if (obj is LeadsSearchModel _lm)
           {
               await SelectMobile(_lm.Mobile);
           }
       });
        /// <summary>
        /// Loads an existing lead by mobile number once the user confirms. The empty string returns
        /// at once, while null continues and is searched as an empty string. After Yes, a valid
        /// JSON result replaces leadsMain with that lead in editing mode; an invalid or empty
        /// result is reported as missing access and leaves an emptied form.
        /// </summary>
        public async Task SelectMobile(string mobno)
        {

            _IsSelected = true;
            string _where = "";
            if (mobno == "") return;
            // The number is written into the form before the question, so No still disposes the
            // form afterwards.
            leadsMain.Mobile = mobno;
            if (await MessageBox2.GetService().ShowMD("Do you want to Update this lead", "This are already registered\n", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _IsSelected = true;

                // With the view-power limit on and a logged-in agent, only leads whose
                // LeadingStaff, AssignedTo or SalesAgent equals that agent match; COALESCE makes a
                // missing key compare as an empty string.
                if (PelbevanPref._accessLimit.CRM.LeadsViewPower)
                {
                    var LeadAgent = leadsMain.LoginLeadAgent();
                    if (!string.IsNullOrEmpty(LeadAgent))
                    {
                        var safeAgent = MySqlConnector.MySqlHelper.EscapeString(LeadAgent);
                        _where = $@" AND ( COALESCE(moredetails->>'$.LeadingStaff', '') = '{safeAgent}' OR COALESCE(moredetails->>'$.AssignedTo', '') = '{safeAgent}' OR
                            COALESCE(moredetails->>'$.SalesAgent', '') = '{safeAgent}') ";
                    }
                    else
                        _where = "";
                }
                var res = await PelbeVanDb.MySQLStringAsync("select moredetails FROM leads where `moredetails`->>'$.Mobile' = '" + MySqlConnector.MySqlHelper.EscapeString(mobno ?? "") + "' " + _where + ";");

                // The form is disposed and its country list reloaded before the result is checked,
                // so it is reset whether or not a lead is found.
                leadsMain.Dispose();
                leadsMain.ListCountry();
                if (ZendeRixHelper.IsValidJson(res))
                {
                    // editing marks the loaded lead as existing, which InitializeLead's gender
                    // check also reads.
                    leadsMain = Newtonsoft.Json.JsonConvert.DeserializeObject<LeadsModel>(res).ShallowCopy();
                    leadsMain.editing = true;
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
            // Runs on both answers, closing the search popup.
            leadsMain.leadsviewPopup = false;
            _IsSelected = false;
        }
        private async Task SmartfloClick(object? obj)
        {
            // Dials leadsMain.Mobile; the boolean result only picks which message is shown.
            bool _cresult = await TataTeleSmartfloHelper.ClickToCallAsync(leadsMain.Mobile);
            if (_cresult)
            {
                var result = await MessageBox2.GetService().ShowMD("Call Initiated", "", MessageBoxButton.OK, MessageBoxImage.None, false);
            }
            else
            {
                MessageBox2.GetService().ShowE("Call Failed", "", 2);
            }

        }
        private async void OtherDetailsClick(object? obj)
        {
            // Stores the card visibility in the general settings object and persists it; the
            // method is async void because RelayCommand takes a synchronous handler.
            SettingsModel._PelbevanSet.ShowLeadsOtherDet = leadsMain.OtherDetailsCardShow;
            await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        }

        private async Task CountryAddClick(object? obj)
        {
            // The country and state lists are reloaded as soon as the call returns, so a newly
            // added country can appear in the form.
            PelbevanCRMHelper2.GetService().OpenCountryAdd();
            leadsMain.ListCountry();
            leadsMain.LoadStateList();
        }
        private void SourceClick(object? obj)
        {
            PelbevanCRMHelper2.GetService().OpenAddLeadSource(Leads);
            // The refresh starts without being awaited in this synchronous handler; Sourcelist is
            // notified when it completes.
            Loadsource();
        }
        private void AddResultClick(object? obj)
        {
            PelbevanCRMHelper2.GetService().OpenleadsReultAdd();
            loadResult();
        }
        private async Task AddStatusClick(object? obj)
        {
            // The status dialog receives a new blank LeadsModel, not the lead being edited.
            LeadsModel l = new LeadsModel();
            PelbevanCRMHelper2.GetService().OpenLeadStatusAdd(l);
            await LoadStatusList();
        }
        private void DeleteClick(object? obj)
        {
            // Deletes by the lead's idx; the callback closes the window.
            PelbevanCRMHelper2.DeleteLead(leadsMain.idx, () => { CloseFn?.Invoke(); });

        }
        private void CancelClick(object? obj)
        {
            CloseFn?.Invoke();
        }
        /// <summary>
        /// Validation runs in order (mobile present, digits only, status chosen) and stops at the
        /// first failure with an alert.
        /// </summary>
        private async Task AddClick(object? obj)
        {
            if (string.IsNullOrEmpty(leadsMain.Mobile))
            {
                MessageBox2.GetService().Alert("Mobile Number is required", "", MessageType.Notification);
                return;
            }
            
            // Validate that mobile number contains only digits
            if (!string.IsNullOrEmpty(leadsMain.MobileNumber) && !System.Text.RegularExpressions.Regex.IsMatch(leadsMain.MobileNumber, @"^\d+$"))
            {
                 MessageBox2.GetService().Alert("Mobile Number must contain digits only. Please remove any alphabets or special characters.", "", MessageType.Notification);
                 return;
            }
            
            if (string.IsNullOrEmpty(leadsMain.Status)) { MessageBox2.GetService().Alert("Please select Status", "", MessageType.Notification); return; }
            
            // Save product to list if provided (before saving lead)
            if (!string.IsNullOrWhiteSpace(leadsMain.Product))
            {
                await SaveProductToList(leadsMain.Product);
            }
            
            // Copies are passed so the helper works on objects separate from the bound form; on
            // false nothing is reset and the window stays open.
            if (await PelbevanCRMHelper2.SaveLeads(leadsMain.ShallowCopy(), more.ShallowCopy()))
            {
                Leads.Dispose();
                if (closewindow)
                {
                    CloseFn?.Invoke();
                }
                else
                {
                    // Resetting for the next entry disposes the form, replaces more and notifies
                    // both so the view clears.
                    leadsMain.Dispose();
                    more = new CusMoreLis();
                    OnPropertyChanged("leadsMain");
                    OnPropertyChanged("more");
                }
            }
        }

        private async Task loadResult()
        {
            // Also notifies "Result" so a control bound to the current result re-reads its value.
            await PelbevanPref._leadStatusList.LoadLeadResult();
            OnPropertyChanged("Resultlist");
            OnPropertyChanged("Result");
        }
        private async Task Loadsource()
        {
            await PelbevanPref._leadStatusList.LeadSource();
            OnPropertyChanged("Sourcelist");

        }
        private async Task LoadProfessionCategory()
        {
            // Reads the preference row under mode 'ProfessionCatogery' exactly as spelled; a
            // non-JSON result leaves ProfessionList unchanged.
            var res = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` from `pelbevan_pref` where `mode` = 'ProfessionCatogery'");
            if (ZendeRixHelper.IsValidJson(res))
                leadsMain.ProfessionList = JsonConvert.DeserializeObject<List<string>>(res);
            OnPropertyChanged("ProfessionList");
        }
        private async Task LoadBusinessCategory()
        {
            var res = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` from `pelbevan_pref` where `mode` = 'BusinessCategory'");
            if (ZendeRixHelper.IsValidJson(res))
                leadsMain.BusinessCategory = JsonConvert.DeserializeObject<List<string>>(res);
            OnPropertyChanged("BusinessCategory");
        }
        
        /// <summary>
        /// Builds the product list from distinct non-empty products in existing leads, then adds
        /// configured ProductInterest entries. Matches ignore case and keep the first spelling
        /// seen. For example, leads with "Solar" plus config ["solar","Inverter"] give
        /// ["Inverter","Solar"]. Any exception leaves an empty list.
        /// </summary>
        private async Task LoadProductList()
        {
            try
            {
                // Load products already used in leads
                var query = @"
                    SELECT DISTINCT 
                        JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Product')) as product 
                    FROM leads 
                    WHERE JSON_EXTRACT(moredetails, '$.Product') IS NOT NULL 
                        AND JSON_EXTRACT(moredetails, '$.Product') != '' 
                        AND JSON_EXTRACT(moredetails, '$.Product') != 'null'
                    ORDER BY product";
                
                var result = await PelbeVanDb.MySQLSelectAdaAsync(query, true);
                ProductList = new List<string>();
                
                if (result != null && result.Rows.Count > 0)
                {
                    foreach (DataRow row in result.Rows)
                    {
                        // Values are trimmed before the duplicate check, so " Solar" and "Solar"
                        // count as one.
                        string product = row["product"]?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(product) && !ProductList.Contains(product, StringComparer.OrdinalIgnoreCase))
                        {
                            ProductList.Add(product);
                        }
                    }
                }
                
                // Load configured product list and add missing ones
                var configRes = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` from `pelbevan_pref` where `mode` = 'ProductInterest'");
                if (ZendeRixHelper.IsValidJson(configRes))
                {
                    var configuredProducts = JsonConvert.DeserializeObject<List<string>>(configRes);
                    if (configuredProducts != null)
                    {
                        foreach (var product in configuredProducts)
                        {
                            if (!string.IsNullOrWhiteSpace(product) && !ProductList.Contains(product, StringComparer.OrdinalIgnoreCase))
                            {
                                ProductList.Add(product);
                            }
                        }
                    }
                }
                
                // Sort alphabetically
                ProductList = ProductList.OrderBy(p => p).ToList();
            }
            catch (Exception ex)
            {
                ProductList = new List<string>();
            }
            OnPropertyChanged("ProductList");
        }

        /// <summary>
        /// Adds a trimmed product to the in-memory list if no case-insensitive match exists, then
        /// writes the whole sorted list as JSON to the ProductInterest row. ON DUPLICATE KEY UPDATE
        /// replaces the stored list when the insert hits an existing key. A database error is
        /// swallowed, so the product stays in the list for this window even if it is not stored.
        /// </summary>
        public async Task SaveProductToList(string product)
        {
            if (string.IsNullOrWhiteSpace(product)) return;
            
            product = product.Trim();
            
            // Add to list if not exists (case-insensitive)
            if (ProductList.Contains(product, StringComparer.OrdinalIgnoreCase)) 
                return;
            
            ProductList.Add(product);
            // Reassigning the sorted list goes through the setter and raises a notification; the
            // later explicit notification repeats it.
            ProductList = ProductList.OrderBy(p => p).ToList(); // Sort alphabetically
            
            try
            {
                // Single quotes are doubled so the JSON fits inside the quoted SQL literal.
                var jsonStr = JsonConvert.SerializeObject(ProductList).Replace("'", "''");
                
                // Insert or update ProductInterest in pelbevan_pref
                await PelbeVanDb.MySQLWorkAsync($@"INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES ('ProductInterest', '{jsonStr}') 
                    ON DUPLICATE KEY UPDATE `moredetails` = '{jsonStr}'");
            }
            catch (Exception ex)
            {
                // Silently ignore database errors
            }
            
            OnPropertyChanged("ProductList");
        }

        private async Task LoadStatusList()
        {
            // The status cache behind CurrentStatusList is refreshed, then the view is told to
            // re-read it.
            await PelbevanPref._leadStatusList.LoadLeadStatus1();
            OnPropertyChanged("CurrentStatusList");
        }
    }
}

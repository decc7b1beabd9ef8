/*
 * Drives a leads report screen: LeadingSearch loads leads from the leads table, deserializing each
 * row's moredetails JSON into LeadsModel objects and collecting copies in LeadsListView, while
 * reporting progress through ProgressBar, ProgressPerc and ProgressStep. LeadsReportView then
 * applies the filters from ReportSearch to that list on every read, and InputChange raises the
 * notifications that make bound views read it again. Searchlead feeds a separate quick lookup over
 * CrmStatic._leadList that fills leadsList and shows LeadsProfilePopup. The Excel and print
 * commands pass the whole model to PelbeVanReportsHelper2 for output.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ZendeRix.Models
{
    public class LeadsReportModel : INotifyPropertyChanged, IDisposable
    {
        #region Properties
        private ObservableCollection<LeadsModel> _LeadsListView;
        private ObservableCollection<LeadsStatusUpdates> _statusList;
        private LeadsReportSearch _reportSearch;
        private LeadsModel _leadsx;
        private bool _LeadsProfilePopup;
        private bool _classicView;
        /// <summary>
        /// Print and export start enabled or disabled from the access limits read when the model is
        /// constructed; later changes to those limits are not picked up unless the properties are
        /// set again.
        /// </summary>
        private bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
        private bool _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
        private bool _ProgressBar;
        private double _progressPerc;
        private double _progressStep;
        private ICommand _LeadsReportCommand;
        private ICommand _leadsReportExcel;
        private ICommand _leadsReportPrint;

        //Events
        public event PropertyChangedEventHandler PropertyChanged;
        // Notifications

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The collections, search and popup state are marked JsonIgnore, so serializing this model
        /// leaves them out.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<LeadsModel> LeadsListView
        {
            // Like the other lazily created members, it returns a new empty collection instead of
            // null; the setter raises no change notification.
            get
            {
                if (_LeadsListView == null)
                {
                    _LeadsListView = new ObservableCollection<LeadsModel>();
                }
                return _LeadsListView;
            }
            set { _LeadsListView = value; }
        }
        [JsonIgnore]
        public ObservableCollection<LeadsStatusUpdates> statusList
        {
            get
            {
                if (_statusList == null)
                {
                    _statusList = new ObservableCollection<LeadsStatusUpdates>();
                }
                return _statusList;
            }
            set { _statusList = value; }
        }
        [JsonIgnore]
        public LeadsReportSearch ReportSearch
        {
            get
            {
                if (_reportSearch == null)
                {
                    _reportSearch = new LeadsReportSearch();
                }
                return _reportSearch;
            }
            set { _reportSearch = value; }
        }

        private string _Searchlead = "";
        [JsonIgnore]
        public string Searchlead
        {
            get => _Searchlead;
            set
            {
                if (_Searchlead == value) return;

                _Searchlead = value;
                OnPropertyChanged("Searchlead");
                // Each changed value re-runs the quick lookup at once, so every keystroke filters
                // the lead list again.
                SearchLeads();
            }
        }
        
        [JsonIgnore]
        public LeadsModel Leadsx
        {
            get
            {
                if (_leadsx == null)
                {
                    _leadsx = new LeadsModel();
                }
                return _leadsx;
            }
            set
            {
                _leadsx = value;
            }
        }
        /// <summary>
        /// Closes the lookup popup and then raises the InputChange notifications so bound views
        /// re-read the report and Leadsx.
        /// </summary>
        public void LeadsChecking()
        {
            LeadsProfilePopup = false;
            InputChange();
        }

        public IEnumerable<LeadsSearchModel> leadsList { get; set; }
        
        [JsonIgnore]
        public bool LeadsProfilePopup
        {
            get => _LeadsProfilePopup;
            set
            {
                if (_LeadsProfilePopup == value) return;
                _LeadsProfilePopup = value;
                OnPropertyChanged("LeadsProfilePopup");
            }
        }
        [JsonIgnore]
        public bool ClassicView
        {
            get => _classicView;
            set
            {
                if (_classicView == value) return;
                _classicView = value;
                OnPropertyChanged("ClassicView");
            }
        }
        [JsonIgnore]
        public bool PrintView
        {
            get => _printView;
            set
            {
                if (_printView == value) return;
                _printView = value;
                OnPropertyChanged("PrintView");
            }
        }
        [JsonIgnore]
        public bool ExcelView 
        {
            get => _ExcelView;
            set
            {
                if (_ExcelView == value) return;
                _ExcelView = value;
                OnPropertyChanged("ExcelView");
            }
        }
        [JsonIgnore]
        public bool ProgressBar
        {
            get => _ProgressBar;
            set
            {
                if (_ProgressBar == value) return;
                _ProgressBar = value;
                OnPropertyChanged("ProgressBar");
            }
        }
        [JsonIgnore]
        public double ProgressPerc
        {
            get => _progressPerc;
            set
            {
                if (_progressPerc == value) return;
                _progressPerc = value;
                OnPropertyChanged("ProgressPerc");
            }
        }
        [JsonIgnore]
        public double ProgressStep
        {
            get => _progressStep;
            set
            {
                if (_progressStep == value) return;
                _progressStep = value;
                OnPropertyChanged("ProgressStep");
            }
        }
        #endregion
        #region Functions
        public void AddLeadsList(LeadsModel _leads)
        {
            // The list keeps a shallow copy, so later changes to the fields of the caller's object
            // do not show in the report row.
            LeadsListView?.Add(_leads.ShallowCopy());
            OnPropertyChanged("LeadsListView");
        }

        /// <summary>
        /// Doubles backslashes and single quotes for embedding in a quoted MySQL literal; null
        /// becomes empty, and O'Neil becomes O''Neil.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }
        #endregion
        #region Commands
        public ICommand LeadsReportCommand
        {
            get
            {
                // The command is created once on first read and reused afterwards; its handler
                // awaits LeadingSearch.
                return _LeadsReportCommand ?? (_LeadsReportCommand = new RelayCommand(async (param) =>
                {
                    await LeadingSearch();
                }));
            }
        }

        public async Task LeadingSearch()
        {
            // ProgressBar doubles as a busy flag: while a search runs, further calls return at
            // once without doing anything.
            if (!ProgressBar)
            {
                ProgressBar = true;
                // Clears the previously loaded leads and disposes Leadsx, so the results replace,
                // rather than add to, the last search.
                Dispose();
                string staffx = "";
                string DateText = "";
                // Chooses which moredetails JSON date the range applies to: Lead Date uses Date,
                // Installing Date uses InsDate and any other choice uses RemDate. The opening
                // parenthesis is closed after the upper bound in the query.
                if (ReportSearch.DateFormat == "Lead Date")
                {
                    DateText = "(COALESCE(moredetails->> '$.Date', '') ";
                }
                else if (ReportSearch.DateFormat == "Installing Date")
                {
                    DateText = "(COALESCE(moredetails->> '$.InsDate', '') ";
                }
                else
                {
                    DateText = "(COALESCE(moredetails->> '$.RemDate', '') ";
                }

                try
                {
                    ProgressBar = true;
                    // With a mobile number given, that lead's moredetails is fetched into Leadsx,
                    // which stays as it was when the result is not valid JSON; the main range
                    // query still runs afterwards.
                    if (!string.IsNullOrEmpty(ReportSearch.Mobile))
                    {
                        var mobSerch = PelbeVanDb.MySQLString($"SELECT moredetails FROM leads WHERE COALESCE(moredetails->>'$.Mobile', '') = '" + EscapeSql(ReportSearch.Mobile) + "' ");
                        if (ZendeRixHelper.IsValidJson(mobSerch))
                        {
                            Leadsx = (JsonConvert.DeserializeObject<LeadsModel>(mobSerch) ?? new LeadsModel()).ShallowCopy();
                        }
                        InputChange();
                    }
                    // When this flag is set, the range query is narrowed to leads whose leading
                    // staff, assignee or sales agent equals the logged-in staff id.
                    if (PelbevanPref._accessLimit.CRM.LeadsViewPower)
                    {
                        string staffName = EscapeSql(PelbeVanHelper1.LoginStaffId());
                        staffx = $" AND (COALESCE(moredetails->>'$.LeadingStaff', '') = '{staffName}' \r\nOR COALESCE(moredetails->>'$.AssignedTo', '') = '{staffName}'\r\nOR COALESCE(moredetails->>'$.SalesAgent', '') = '{staffName}')";
                    }
                    // Dates are compared as text, inclusive at both ends: the upper bound takes the
                    // whole DateTo day, so a stored value with a time part on that day is in.
                    var dt = await PelbeVanDb.MySQLSelectAdaAsync($"\r\n                 SELECT * FROM leads WHERE {DateText} BETWEEN '{ReportSearch.DateFrm.ToString("yyyy-MM-dd")}'\r\nAND '{ReportSearch.DateTo.ToString("yyyy-MM-dd")}T23:59:59') {staffx}");
                    
                    // A null or empty result adds nothing; ProgressBar is still cleared below.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        int prCnt = dt.Rows.Count;
                        // Each row adds an equal share of 100 to ProgressPerc, so 4 rows give a
                        // step of 25.
                        ProgressStep = 100.0 / prCnt;
                        int sl = 1;
                        foreach (System.Data.DataRow dr in dt.Rows)
                        {
                            // A row whose moredetails deserializes to null still yields an empty
                            // LeadsModel, so it keeps its serial number.
                            var leadsx = (JsonConvert.DeserializeObject<LeadsModel>(dr["moredetails"].ToString() ?? "{}")) ?? new LeadsModel();
                            // Serial numbers follow the order the rows came back from the query,
                            // starting at 1.
                            leadsx.slno = sl++;
                            // The grid and the print show the names of the staff ids the lead holds.
                            (leadsx.Staff, leadsx.Assigned, leadsx.Sales1) = (ReportSearch.StaffName(leadsx.LeadingStaff), ReportSearch.StaffName(leadsx.AssignedTo), ReportSearch.StaffName(leadsx.SalesAgent));
                            ProgressPerc += ProgressStep;
                            AddLeadsList(leadsx.ShallowCopy());
                        }
                    }
                    // On success the busy flag clears and InputChange makes views re-read
                    // LeadsReportView; on an exception only the flag clears and the message is
                    // passed to MessageBox2.GetService().Debug.
                    ProgressBar = false;
                    InputChange();
                }
                catch (Exception ex)
                {
                    ProgressBar = false;
                    MessageBox2.GetService().Debug(ex.Message, "");
                }
            }
        }

        public ICommand LeadsReportExcel
        {
            get
            {
                // The Excel and print commands are cached like LeadsReportCommand and differ only
                // in the output type they pass along with this model.
                return _leadsReportExcel ?? (_leadsReportExcel = new RelayCommand(ReportExcel));
            }
        }

        public void ReportExcel(object obj)
        {
            PelbeVanReportsHelper2.GetService().LeadsReport(this, Constants.ReportOutputExtension.excel);
        }
        public ICommand LeadsReportPrint
        {
            get
            {
                return _leadsReportPrint ?? (_leadsReportPrint = new RelayCommand(ReportPrint));
            }
        }

        public void ReportPrint(object obj)
        {
            PelbeVanReportsHelper2.GetService().LeadsReport(this, Constants.ReportOutputExtension.print);
        }

        #endregion
        #region TemProperties
        /// <summary>
        /// Rebuilt from LeadsListView on every read and evaluated lazily; each filter that has a
        /// value narrows the previous result, so all set filters must hold at once.
        /// </summary>
        public IEnumerable<LeadsModel> LeadsReportView
        {
            get
            {
                // Only installing and reminder dates are filtered here, case-insensitively; for
                // Lead Date no date filter applies, leaving the range to the query in
                // LeadingSearch.
                var LeadsListX = LeadsListView.AsEnumerable();
                // Filter Based On Dates
                if (ReportSearch.DateFormat.ToLower() == "installing date")
                {
                    // Leads with no date are dropped, and both bounds are inclusive (the whole
                    // To day, as in the search).
                    LeadsListX = LeadsListX.Where(x => x.InsDate >= ReportSearch.DateFrm
                        && x.InsDate != null && x.InsDate < ReportSearch.DateTo.Date.AddDays(1));
                }
                else if (ReportSearch.DateFormat.ToLower() == "reminder date")
                {
                    LeadsListX = LeadsListX.Where(x => x.RemDate >= ReportSearch.DateFrm
                    && x.RemDate != null && x.RemDate < ReportSearch.DateTo.Date.AddDays(1));
                }

                // Filter Based on Others

                if (!string.IsNullOrEmpty(ReportSearch.ShopName))
                {
                    string shopSearch = ReportSearch.ShopName.ToLower();
                    // Shop name matches as a lowercase substring of the company name.
                    LeadsListX = LeadsListX.Where(x => x.CompanyName.ToLower().Contains(shopSearch));
                }
                if (!string.IsNullOrEmpty(ReportSearch.LeadingStaff))
                {
                    // Staff, agent, assignee and status must match the whole value, ignoring case;
                    // the staff picked by name are matched by their ids, which the leads hold.
                    // Once a filter is set, a lead with that field null never matches.
                    LeadsListX = LeadsListX.Where(x => x.LeadingStaff?.ToLower() == ReportSearch.StaffId(ReportSearch.LeadingStaff).ToLower());
                }
                if (!string.IsNullOrEmpty(ReportSearch.SalesAgent))
                {
                    LeadsListX = LeadsListX.Where(x => x.SalesAgent?.ToLower() == ReportSearch.StaffId(ReportSearch.SalesAgent).ToLower());

                }
                if (!string.IsNullOrEmpty(ReportSearch.AssignedTo))
                {
                    LeadsListX = LeadsListX.Where(x => x.AssignedTo?.ToLower() == ReportSearch.StaffId(ReportSearch.AssignedTo).ToLower());
                }
                if (!string.IsNullOrEmpty(ReportSearch.Status))
                {
                    LeadsListX = LeadsListX.Where(x => x.StatusName?.ToLower() == ReportSearch.Status.ToLower());

                }
                // The category "All" means no category filter; any other value must equal BisCat
                // ignoring case.
                if (!string.IsNullOrEmpty(ReportSearch.BusinessCategory) && ReportSearch.BusinessCategory != "All")
                {
                    LeadsListX = LeadsListX.Where(x => x.BisCat.ToLower() == ReportSearch.BusinessCategory.ToLower());

                }
                // Customer narrows to leads flagged Cust; when false, customers and non-customers
                // both stay.
                if (ReportSearch.Customer)
                {
                    LeadsListX = LeadsListX.Where(x => x.Cust);
                }
                if (!string.IsNullOrEmpty(ReportSearch.Mobile))
                {
                    // Mobile must match exactly, with case and spacing as stored.
                    LeadsListX = LeadsListX.Where(x => x.Mobile == ReportSearch.Mobile);
                }
                if (!string.IsNullOrEmpty(ReportSearch.SearchData))
                {
                    var SearchData = ReportSearch.SearchData.ToLower();
                    // Any one of these fields containing the lowercase text keeps the lead; Mobile
                    // is compared without lowering.
                    LeadsListX = LeadsListX.Where(x => x.FullName.ToLower().Contains(SearchData) ||
                    x.Mobile.Contains(SearchData) ||
                    x.Assigned.ToLower().Contains(SearchData) ||
                    x.Country.ToLower().Contains(SearchData) ||
                    x.Sales1.ToLower().Contains(SearchData) ||
                    x.BisCat.ToLower().Contains(SearchData) ||
                    x.CompanyName.ToLower().Contains(SearchData) ||
                    x.Staff.ToLower().Contains(SearchData) ||
                    x.Address.ToLower().Contains(SearchData) ||
                    x.StatusName.ToLower().Contains(SearchData)
                    );
                }

                // Sorted by lead Date ascending, each item handed out as a fresh shallow copy, so
                // editing a yielded row does not change LeadsListView.
                LeadsListX = LeadsListX.OrderBy(order => order.Date).Select(x => x.ShallowCopy());


                return LeadsListX;

            }
        }
        #endregion

        public void AddStatus(LeadsStatusUpdates status)
        {
            // The collection is created on demand, so adding never meets a null list; the
            // notification lets views bound to statusList refresh.
            statusList ??= new ObservableCollection<LeadsStatusUpdates>();
            statusList.Add(status);
            OnPropertyChanged("statusList");
        }

        public void SearchLeads()
                                               {
            // An empty search returns early and leaves the previous leadsList and popup state as
            // they were.
            if (string.IsNullOrEmpty(Searchlead)) return;
            // Name prefix matches come first, sorted by FullName, followed by leads whose name,
            // company, mobile or address contains the text in any case; a lead found by both is
            // kept once, at its prefix position.
            var startsWithSearch = CrmStatic._leadList.leadList
                .Where(x => x.FullName.ToLower().StartsWith(Searchlead.ToLower()))
                .OrderBy(y => y.FullName).ToList();
            var containsSearch = CrmStatic._leadList.leadList.Where(s =>
               s.FullName.ToLower().Contains(Searchlead, StringComparison.OrdinalIgnoreCase) ||
               s.CompanyName.ToLower().Contains(Searchlead, StringComparison.OrdinalIgnoreCase) ||
               s.Mobile.ToLower().Contains(Searchlead, StringComparison.OrdinalIgnoreCase) ||
               s.Address.ToLower().Contains(Searchlead, StringComparison.OrdinalIgnoreCase)).ToList();
                    leadsList = startsWithSearch.Concat(containsSearch)
                    .Distinct().ToList();
            // The popup is shown only when at least one lead matched.
            if (leadsList == null || leadsList?.Count() <= 0)
            {
                LeadsProfilePopup = false;
            }
            else
            {
                LeadsProfilePopup = true;
            }       
            OnPropertyChanged("leadsList");
            OnPropertyChanged("LeadsProfilePopup");

            
        }

        /// <summary>
        /// Raises change notifications without changing values, so bindings re-read the progress
        /// values, the filtered report, the status list and Leadsx.
        /// </summary>
        public void InputChange()
        {
            OnPropertyChanged("ProgressPerc");
            OnPropertyChanged("ProgressStep");
            OnPropertyChanged("LeadsReportView");
            OnPropertyChanged("statusList");
            OnPropertyChanged("Leadsx");
            
        }

        public LeadsReportModel ShallowCopy()
        {
            // MemberwiseClone shares LeadsListView, statusList, leadsList, the cached commands and
            // the PropertyChanged subscribers with the original; only ReportSearch and Leadsx are
            // given their own shallow copies.
            var shallowCopy = (LeadsReportModel)this.MemberwiseClone();
            shallowCopy.ReportSearch = ReportSearch?.ShallowCopy();
            shallowCopy.Leadsx = Leadsx?.ShallowCopy();

            return shallowCopy;
        }
        /// <summary>
        /// Clears the loaded leads and disposes Leadsx but leaves statusList, the search settings
        /// and the commands, so the model remains usable; LeadingSearch calls it before each load.
        /// </summary>
        public void Dispose()
        {
            LeadsListView?.Clear();
            Leadsx?.Dispose();
        }
    }
}

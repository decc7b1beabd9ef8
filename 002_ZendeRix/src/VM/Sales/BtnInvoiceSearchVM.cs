/*
 * View model behind an invoice and job card search panel: the user can search by invoice number,
 * search by a date range, or search job cards, and only one of these modes is active at a time.
 * Typing in either search box starts a database prefix lookup that streams matches into a popup
 * list, and a version counter drops rows from lookups that newer typing has replaced. Confirming a
 * number counts matching rows to decide between opening a preview and showing a disabled or not
 * found alert. A date range search stores the range in static fields, raises a static event and
 * opens the sales report tab, and code elsewhere can pick up the stored range once through
 * TryConsumePendingDateFilter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace ZendeRix.VM.Sales
{
    public partial class BtnInvoiceSearchVM : ObservableObject
    {
        /// <summary>
        /// Static, so one pending range is shared by every instance; both values are either set
        /// together or null together.
        /// </summary>
        private static DateTime? _pendingFromDate;
        private static DateTime? _pendingToDate;

        /// <summary>
        /// Static event, so handlers get ranges from any instance and stay subscribed beyond the
        /// life of the instance that raised it.
        /// </summary>
        public static event Action<DateTime, DateTime>? InvoiceDateFilterRequested;

        /// <summary>
        /// Keeps only the calendar day, so a time of 14:30 is stored as 00:00 of that day.
        /// </summary>
        public static void SetPendingDateFilter(DateTime fromDate, DateTime toDate)
        {
            _pendingFromDate = fromDate.Date;
            _pendingToDate = toDate.Date;
        }

        public static void ClearPendingDateFilter()
        {
            _pendingFromDate = null;
            _pendingToDate = null;
        }

        /// <summary>
        /// One-shot handoff: returns the stored range and clears it, so a second call returns false
        /// until SetPendingDateFilter runs again. With no stored range, both outputs are today's
        /// date and the result is false.
        /// </summary>
        public static bool TryConsumePendingDateFilter(out DateTime fromDate, out DateTime toDate)
        {
            if (_pendingFromDate.HasValue && _pendingToDate.HasValue)
            {
                fromDate = _pendingFromDate.Value;
                toDate = _pendingToDate.Value;
                _pendingFromDate = null;
                _pendingToDate = null;
                return true;
            }

            fromDate = DateTime.Today;
            toDate = DateTime.Today;
            return false;
        }
        /// <summary>
        /// Backing fields for the three search modes; the setters below keep at most one of them
        /// true.
        /// </summary>
        private bool _isInvNoSearch;
        private bool _isInvDateSearch;
        private bool _PopupJobItemSearch;
        private string _jobcardSearch = string.Empty;
        private bool _isJobSearch;
        private ObservableCollection<PreviousInvoiceSearch>? _jobcardList;
        private PreviousInvoiceSearch? _JobcardListSelected;
        /// <summary>
        /// Incremented at the start of each job card lookup; a lookup still streaming compares its
        /// own number with this one to find out whether newer typing has replaced it.
        /// </summary>
        private int _jobcardLookupVersion;
        /// <summary>
        /// Same role as _jobcardLookupVersion, for invoice lookups.
        /// </summary>
        private int _invoiceLookupVersion;

        /// <summary>
        /// The toolkit generates the public properties PopupInvItemSearch, JobCustname and
        /// Jobinvdate from these fields, and they raise change notifications.
        /// </summary>
        [ObservableProperty]
        private bool _popupInvItemSearch;
        private ObservableCollection<PreviousInvoiceSearch>? _previousInvoiceSearchList;
        [ObservableProperty]
        string _jobCustname = string.Empty;
        [ObservableProperty]
        string _jobinvdate = string.Empty;

        private PreviousInvoiceSearch? _selectedPreviousInvoiceSearch;
        /// <summary>
        /// Plain auto-properties with no change notification; InvoiceSearchCommand checks them for
        /// null and for order.
        /// </summary>
        public DateTime? FromDate { get; set; } = DateTime.Today;
        public DateTime? ToDate { get; set; } = DateTime.Today;
        /// <summary>
        /// Turns on the first mode the access limits allow, checked in the order invoice number,
        /// invoice date, job card; if none is allowed, all three stay false.
        /// </summary>
        public BtnInvoiceSearchVM()
        {
            if (PelbevanPref._accessLimit.dash.invNoSearch)
            {
                isInvNoSearch = true;
            }
            else if (PelbevanPref._accessLimit.dash.invDateSearch)
            {
                isInvDateSearch = true;
            }
            else if (PelbevanPref._accessLimit.sales.SearJobcard)
            {
                isJobSearch = true;
            }
        }
        public bool isInvNoSearch
        {
            get => _isInvNoSearch;
            set
            {
                // The early return stops the mutual reset from recursing: when isInvDateSearch is
                // set to false below, its own setter only turns a flag off and does not reach back
                // into this one.
                if (_isInvNoSearch == value)
                {
                    return;
                }
                // Setting a mode to false does not switch another mode on, so all three can end up
                // false.
                _isInvNoSearch = value;
                if (_isInvNoSearch)
                {
                    isInvDateSearch = false;
                    isJobSearch = false;
                }
                OnPropertyChanged(nameof(isInvNoSearch));
            }
        }
        public bool isInvDateSearch
        {
            get => _isInvDateSearch;
            set
            {
                if (_isInvDateSearch == value)
                {
                    return;
                }
                _isInvDateSearch = value;
                if (_isInvDateSearch)
                {
                    isInvNoSearch = false;
                    isJobSearch = false;
                }
                OnPropertyChanged(nameof(isInvDateSearch));
            }
        }
        public bool PopupJobItemSearch
        {
            get => _PopupJobItemSearch;
            set
            {
                if (_PopupJobItemSearch == value)
                {
                    return;
                }
                _PopupJobItemSearch = value;
                OnPropertyChanged(nameof(PopupJobItemSearch));
            }
        }
        public bool isJobSearch
        {
            get => _isJobSearch;
            set
            {
                if (_isJobSearch == value)
                {
                    return;
                }
                _isJobSearch = value;
                if (_isJobSearch)
                {
                    isInvNoSearch = false;
                    isInvDateSearch = false;
                }
                OnPropertyChanged(nameof(isJobSearch));
            }
        }
        public string jobcardSearch
        {
            get => _jobcardSearch;
            set
            {
                if (_jobcardSearch == value)
                {
                    return;
                }
                _jobcardSearch = value;
                OnPropertyChanged(nameof(jobcardSearch));
                // Starts a new lookup on every change without waiting for it; the part up to its
                // first await (clearing the list, opening the popup) runs before this setter
                // returns.
                JobcardChangeFun(value);
            }
        }
        public ObservableCollection<PreviousInvoiceSearch> JobcardList
        {
            get => _jobcardList ??= new ObservableCollection<PreviousInvoiceSearch>();
            set
            {
                if (_jobcardList == value)
                {
                    return;
                }
                _jobcardList = value;
            }
        }
        public PreviousInvoiceSearch JobcardListSelected
        {
            get => _JobcardListSelected ??= new PreviousInvoiceSearch();
            set
            {
                if (_JobcardListSelected == value)
                {
                    return;
                }
                _JobcardListSelected = value;
                OnPropertyChanged(nameof(JobcardListSelected));
            }
        }
        /// <summary>
        /// Adds a copy, so later edits to the passed object do not show up in the list.
        /// </summary>
        private void AddToJobcardList(PreviousInvoiceSearch dat)
        {
            JobcardList.Add(dat.ShallowCopy());
            OnPropertyChanged(nameof(JobcardList));
        }
        [JsonIgnore]
        public ICommand InvoiceSearchEnterCommand
        {
            // Each read of this property builds a new command. Empty text does nothing. A reply
            // that does not parse as a number counts as no rows, so the flow moves on to the next
            // check and may end at the not found alert.
            get { return new RelayCommand(async e =>
            {
                if (!string.IsNullOrEmpty(InvoiceSearchText))
                {
                    // The typed text goes through PelbeVanDb.MEs before it is put into the
                    // queries, and the preview opens with that same value.
                    string safeInv = PelbeVanDb.MEs(InvoiceSearchText);
                    if (int.TryParse(await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `sales_items` WHERE `InvoiceNo` = '{safeInv}' AND `BillStatus` != 'Disable'"), out int res1) && res1 > 0)
                        PelbeVanHelper2.GetService().OpenInvPreview(safeInv, "", "sales_items", true, true, true, false, false, false, null);
                    else if (int.TryParse(await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `sales_items` WHERE `InvoiceNo` = '{safeInv}' AND `BillStatus` = 'Disable'"), out int res2) && res2 > 0)
                        MessageBox2.GetService().Alert($"Invoice #{InvoiceSearchText} is disabled.", "Disabled Invoice");
                    else
                        MessageBox2.GetService().Alert($"Invoice #{InvoiceSearchText} not found.", "Not Found");
                }
            });
            }
        }
        [JsonIgnore] public System.Action? InvoiceListFocus { get; set; }
        [JsonIgnore] public System.Action? jobcardSearchFocus { get; set; }

        [JsonIgnore]
        public ICommand InvoiceSearchKeyUpCommand
        {
            get { return new RelayCommand(e => { InvoiceListFocus?.Invoke(); }); }
        }
        [JsonIgnore]
        public ICommand InvoiceSearchListCommand
        {
            // Runs the same count checks and outcomes as InvoiceSearchEnterCommand, for the list
            // trigger.
            get { return new RelayCommand(async e =>
            {
                if (!string.IsNullOrEmpty(InvoiceSearchText))
                {
                    string safeInv = PelbeVanDb.MEs(InvoiceSearchText);
                    if (int.TryParse(await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `sales_items` WHERE `InvoiceNo` = '{safeInv}' AND `BillStatus` != 'Disable'"), out int res1) && res1 > 0)
                        PelbeVanHelper2.GetService().OpenInvPreview(safeInv, "", "sales_items", true, true, true, false, false, false, null);
                    else if (int.TryParse(await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `sales_items` WHERE `InvoiceNo` = '{safeInv}' AND `BillStatus` = 'Disable'"), out int res2) && res2 > 0)
                        MessageBox2.GetService().Alert($"Invoice #{InvoiceSearchText} is disabled.", "Disabled Invoice");
                    else
                        MessageBox2.GetService().Alert($"Invoice #{InvoiceSearchText} not found.", "Not Found");
                }
            });
            }
        }

        [JsonIgnore]
        public ICommand InvoiceSearchConfirmCommand
        {
            get { return new RelayCommand(e => { isInvNoSearch = true; }); }
        }

        [JsonIgnore]
        public ICommand InvoiceSearchDateCommand
        {
            get { return new RelayCommand(e => { isInvDateSearch = true; }); }
        }

        [JsonIgnore]
        public ICommand JobSearchCommand
        {
            get { return new RelayCommand(e => { isJobSearch = true; }); }
        }
        [JsonIgnore]
        public ICommand InvoiceNoSearchCommand
        {
            get { return new RelayCommand(e => { isInvNoSearch = true; }); }
        }
        [JsonIgnore]
        public ICommand InvoiceSearchCommand
        {
            // Checks run in order and stop at the first failure: missing From Date, missing To
            // Date, then From after To. The order check compares dates only, so two times on the
            // same day pass.
            get { return new RelayCommand(e =>
            {
                if (!FromDate.HasValue)
                {
                    MessageBox2.GetService().Alert("Invalid 'From Date' Selection");
                    return;
                }
                if (!ToDate.HasValue)
                {
                    MessageBox2.GetService().Alert("Invalid 'To Date' Selection");
                    return;
                }
                if (FromDate.Value.Date > ToDate.Value.Date)
                {
                    MessageBox2.GetService().Alert("'From Date' cannot be greater than 'To Date'");
                    return;
                }

                // The range is stored before the event is raised and the tab opens, so it is
                // already in place when that code runs.
                SetPendingDateFilter(FromDate.Value, ToDate.Value);
                InvoiceDateFilterRequested?.Invoke(FromDate.Value.Date, ToDate.Value.Date);
                PelbeVanMainHelper2.GetService().OpenSalesReportTab();
            });
            }
        }
        [JsonIgnore]
        public ICommand jobcardSearchBtn
        {
            // Does the same as JobcardSearchEnterCommand, through jobcardSearchClick.
            get { return new RelayCommand(jobcardSearchClick); }
        }
        [JsonIgnore]
        public ICommand JobcardSearchEnterCommand
        {
            get { return new RelayCommand(async _ => await ExecuteJobcardSearch()); }
        }

        [JsonIgnore]
        public ICommand JobcardSearchKeyUpCommand
        {
            get { return new RelayCommand(_ => jobcardSearchFocus?.Invoke()); }
        }
        [JsonIgnore]
        public ICommand ListKeyUpBtn
        {
            get { return new RelayCommand(_ => seleachlist()); }
        }
        /// <summary>
        /// Copies the chosen job card into the fields. Setting jobcardSearch starts a new lookup
        /// that reopens the popup before its first await, so PopupJobItemSearch is set to false
        /// last to close it again. The getter never returns null, so with no selection this copies
        /// an empty entry; a null InvoiceDate gives an empty date string.
        /// </summary>
        public void seleachlist()
        {
            try
            {
                if (JobcardListSelected != null)
                {
                    jobcardSearch = JobcardListSelected.InvoiceNo;
                    // Uses the default ToString of the nullable date, so the text follows the
                    // current culture.
                    Jobinvdate = JobcardListSelected.InvoiceDate.ToString();
                    JobCustname = JobcardListSelected.CustomerName;
                    PopupJobItemSearch = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Search list", 2);
            }
        }

        /// <summary>
        /// Same three-way outcome as the invoice checks, but against the orders table and with job
        /// card wording. Empty text does nothing.
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteJobcardSearch()
        {
            if (!string.IsNullOrEmpty(jobcardSearch))
            {
                string safeJob = PelbeVanDb.MEs(jobcardSearch);
                if (int.TryParse(await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `orders` WHERE `InvoiceNo` = '{safeJob}' AND `BillStatus` != 'Disable'"), out int res1) && res1 > 0)
                    PelbeVanHelper2.GetService().OpenInvPreview(safeJob, "", "orders", true, true, true, false, false, false, null);
                else if (int.TryParse(await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(*) FROM `orders` WHERE `InvoiceNo` = '{safeJob}' AND `BillStatus` = 'Disable'"), out int res2) && res2 > 0)
                    MessageBox2.GetService().Alert($"Jobcard #{jobcardSearch} is disabled.", "Disabled Jobcard");
                else
                    MessageBox2.GetService().Alert($"Jobcard #{jobcardSearch} not found.", "Not Found");
            }
        }

        private async void jobcardSearchClick(object obj)
        {
            await ExecuteJobcardSearch();
        }

        public ObservableCollection<PreviousInvoiceSearch> PreviousInvoiceSearchList
        {
            get => _previousInvoiceSearchList ??= new ObservableCollection<PreviousInvoiceSearch>();
            set => _previousInvoiceSearchList = value;
        }

        /// <summary>
        /// Raises a change for the whole property after each added row, as well as the collection's
        /// own notification.
        /// </summary>
        public void AddPreviousInvoiceSearch(PreviousInvoiceSearch? invoice)
        {
            (PreviousInvoiceSearchList)?.Add(invoice);
            OnPropertyChanged(nameof(PreviousInvoiceSearchList));
        }

        /// <summary>
        /// The getter creates an empty item when none is set, so bindings never see null.
        /// </summary>
        public PreviousInvoiceSearch SelectedPreviousInvoiceSearch
        {
            get => _selectedPreviousInvoiceSearch ??= new PreviousInvoiceSearch();
            set
            {
                if (_selectedPreviousInvoiceSearch != value)
                {
                    _selectedPreviousInvoiceSearch = value;
                    OnPropertyChanged(nameof(SelectedPreviousInvoiceSearch));
                    if (value != null)
                    {
                        // Putting the number into the search text starts a new invoice lookup,
                        // which opens the popup before its first await; PopupInvItemSearch is set
                        // to false next so the popup ends up closed.
                        InvoiceSearchText = value.InvoiceNo;
                        PopupInvItemSearch = false;
                    }
                }
            }
        }

        private string _invoiceSearchText = "";
        public string InvoiceSearchText
        {
            get => _invoiceSearchText;
            set
            {
                if (_invoiceSearchText != value)
                {
                    _invoiceSearchText = value;
                    OnPropertyChanged(nameof(InvoiceSearchText));
                    // Not awaited: the lookup streams rows into the list after this setter has
                    // returned.
                    LoadPreviousInvoice(value);
                }
            }
        }

        public async System.Threading.Tasks.Task JobcardChangeFun(string val)
        {
            // Example: typing A then AB starts lookups 1 and 2. Lookup 2 clears the list, and when
            // lookup 1 next gets a row it sees 1 != 2 and stops without adding it.
            int version = ++_jobcardLookupVersion;
            JobcardList.Clear();
            if (!string.IsNullOrEmpty(val))
            {
                PopupJobItemSearch = true;
                string safeVal = PelbeVanDb.MEs(val);
                // Prefix match on job card number or customer name, leaving out disabled rows and
                // limited by PelbeVanBranchScope. Grouping by InvoiceNo gives one row per job
                // card.
                string query = $"select CosName,InvoiceNo,Date from `orders` where (`InvoiceNo` like '{safeVal}%' or `CosName` like '{safeVal}%') and `BillStatus` != 'Disable'{PelbeVanBranchScope.And("`outlet_id`")} group by `InvoiceNo`;";
                // Rows are mapped one at a time as the stream yields them, so the list fills while
                // the query is still running.
                await foreach (var order in PelbeVanDb.MySQLStreamAsync(query, reader => new Orders
                {
                    CosName = reader.GetString("CosName"),
                    InvoiceNo = reader.GetString("InvoiceNo"),
                    Date = reader.GetDateTime("Date")
                }))
                {
                    var dt = new PreviousInvoiceSearch
                    {
                        InvoiceNo = order.InvoiceNo,
                        CustomerName = order.CosName,
                        InvoiceDate = order.Date
                    };
                    // The check runs only when a row arrives, so a replaced lookup that gets no
                    // rows just ends without touching the list.
                    if (version != _jobcardLookupVersion)
                    {
                        return;
                    }
                    AddToJobcardList(dt.ShallowCopy());
                }
            }
            else
            {
                // Empty text closes the popup; the list was already cleared above.
                PopupJobItemSearch = false;
            }
        }

        public async System.Threading.Tasks.Task LoadPreviousInvoice(string InvoiceSearch)
        {
            int version = ++_invoiceLookupVersion;
            // Cleared before the first await, so results from earlier typing leave the list at
            // once.
            PreviousInvoiceSearchList?.Clear();
            // Text of only spaces leaves the popup closed but still runs the query below, because
            // that check uses IsNullOrEmpty.
            PopupInvItemSearch = !string.IsNullOrWhiteSpace(InvoiceSearch);

            string whereClause = "";
            if (!string.IsNullOrEmpty(InvoiceSearch))
            {
                // The search is lowercased and compared with LOWER() of the columns, so matching
                // ignores case: AB finds ab12.
                string safeSearch = PelbeVanDb.MEs(InvoiceSearch.ToLower());
                whereClause = $" WHERE (LOWER(`InvoiceNo`) LIKE '{safeSearch}%' OR LOWER(`CosName`) LIKE '{safeSearch}%') AND `BillStatus` != 'Disable'{PelbeVanBranchScope.And("`outlet_id`")}";
                
                // Order by relevance: exact InvoiceNo match first, then InvoiceNo prefix, then CosName prefix.
                string query = $"SELECT CosName, InvoiceNo, MAX(date) AS date, invoicetype FROM `sales_items`\r\n" +
                               $"{whereClause}\r\n" +
                               $"GROUP BY `InvoiceNo`, `invoicetype`\r\n" +
                               $"ORDER BY\r\n" +
                               $"CASE\r\n" +
                               $"    WHEN LOWER(`InvoiceNo`) = '{safeSearch}' THEN 0\r\n" +
                               $"    WHEN LOWER(`InvoiceNo`) LIKE '{safeSearch}%' THEN 1\r\n" +
                               $"    WHEN LOWER(`CosName`) LIKE '{safeSearch}%' THEN 2\r\n" +
                               $"    ELSE 3\r\n" +
                               $"END,\r\n" +
                               $"`date` DESC\r\n" +
                               $"LIMIT 50 ";

                await foreach (var stockItem in PelbeVanDb.MySQLStreamAsync(query, reader => new SalesItems
                {
                    CosName = reader.GetString("CosName"),
                    InvoiceNo = reader.GetString("InvoiceNo"),
                    Date = reader.GetDateTime("date")
                }))
                {
                    var dt = new PreviousInvoiceSearch
                    {
                        InvoiceNo = stockItem.InvoiceNo,
                        CustomerName = stockItem.CosName,
                        InvoiceDate = stockItem.Date
                    };
                    // Same check on replaced lookups as in JobcardChangeFun, using the invoice
                    // counter.
                    if (version != _invoiceLookupVersion)
                    {
                        return;
                    }
                    AddPreviousInvoiceSearch(dt.ShallowCopy());
                }
            }
            else
            {
                PopupInvItemSearch = false ;
            }
        }
        /// <summary>
        /// True when either invoice mode is allowed; the job card permission is not part of it.
        /// </summary>
        public bool isVisible => PelbevanPref._accessLimit.dash.invNoSearch || PelbevanPref._accessLimit.dash.invDateSearch;
        /// <summary>
        /// Read from the access limits each time it is read; no change notification is raised for
        /// it.
        /// </summary>
        public bool isDateEnabled => PelbevanPref._accessLimit.sales.InvDateW;
        /// <summary>
        /// Row shown in both popup lists; BillMode is not filled by either lookup in this class.
        /// </summary>
        public class PreviousInvoiceSearch
        {
            public string InvoiceNo { get; set; } = "";
            public string CustomerName { get; set; } = "";
            public DateTime? InvoiceDate { get; set; }
            public string BillMode { get; set; } = "";
            /// <summary>
            /// MemberwiseClone copies every field. All fields are strings or a nullable date, so
            /// nothing mutable is shared between the copy and the original.
            /// </summary>
            public PreviousInvoiceSearch ShallowCopy()
            {
                return (PreviousInvoiceSearch)MemberwiseClone();
            }
        }
    }
}

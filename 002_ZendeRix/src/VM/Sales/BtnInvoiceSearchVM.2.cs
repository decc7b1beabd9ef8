/*
 * View model for a sales search panel with three search modes: invoice number, invoice date range
 * and jobcard. Typing into InvoiceSearchText or jobcardSearch starts an asynchronous MySQL prefix
 * query, and its rows are streamed into an observable list shown in a popup. A version counter for
 * each list stops an older query from adding rows once a newer one has started. Picking a row
 * copies it back into the search text and closes the popup. The date search checks FromDate and
 * ToDate, queues them in static fields, raises a static event and opens the sales report tab,
 * which can take the queued range once.
 */
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Constants;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;
using RelayCommand = ZendeRix.Models.RelayCommand;
namespace ZendeRix.VM.Sales
{
    public partial class BtnInvoiceSearchVM : ObservableObject
    {
        /// <summary>
        /// One row of a search popup; the queries here fill InvoiceNo, CustomerName and
        /// InvoiceDate.
        /// </summary>
        public class PreviousInvoiceSearch
        {
            public string InvoiceNo { get; set; } = "";
            public string CustomerName { get; set; } = "";
            public DateTime? InvoiceDate { get; set; }
            public string BillMode { get; set; } = "";
            /// <summary>
            /// The copy shares nothing mutable with its source, because the strings are immutable
            /// and DateTime? is a value type.
            /// </summary>
            public PreviousInvoiceSearch ShallowCopy()
            {
                return (PreviousInvoiceSearch)MemberwiseClone();
            }
        }
        /// <summary>
        /// Date range queued for the sales report until it is consumed.
        /// </summary>
        public static DateTime? _pendingFromDate = null;
        /// <summary>
        /// Both fields are static, so one queued range is shared by every instance until it is
        /// consumed or cleared.
        /// </summary>
        public static DateTime? _pendingToDate = null;
        /// <summary>
        /// Queues a date range for the sales report.
        /// </summary>
        public static void SetPendingDateFilter(DateTime fromDate, DateTime toDate)
        {
            // Time of day is dropped, so 14:30 on a given day is stored as that day at 00:00 and
            // the report gets whole days.
            _pendingFromDate = fromDate.Date;
            _pendingToDate   = toDate.Date;
        }

        /// <summary>
        /// Drops a queued range without using it; a later TryConsumePendingDateFilter returns
        /// false.
        /// </summary>
        public static void ClearPendingDateFilter()
        {
            _pendingFromDate = null;
            _pendingToDate   = null;
        }

        /// <summary>
        /// Returns true if a date range was queued; false if no filter is pending.
        /// The outputs are always set so callers can use them safely.
        /// </summary>
        public static bool TryConsumePendingDateFilter(out DateTime fromDate, out DateTime toDate)
        {
            // Both ends must be present; SetPendingDateFilter always writes them together.
            if (_pendingFromDate.HasValue && _pendingToDate.HasValue)
            {
                fromDate         = _pendingFromDate.Value;
                toDate           = _pendingToDate.Value;
                // Clearing after reading makes the range single-use, so a second call returns
                // false with today's date.
                _pendingFromDate = null;
                _pendingToDate   = null;
                return true;
            }
            // The fallback is a one-day range with both outputs set to today at 00:00.
            fromDate = DateTime.Today;
            toDate   = DateTime.Today;
            return false;
        }

        /// <summary>
        /// Fired by InvoiceSearchCommand after both date fields are validated.
        /// </summary>
        public static event Action<DateTime, DateTime> InvoiceDateFilterRequested;

        /// <summary>
        /// Picks the starting mode from access flags in priority order: number, then date, then
        /// jobcard. If no flag is set, all three modes stay false.
        /// </summary>
        public BtnInvoiceSearchVM()
        {
            if (PelbevanPref._accessLimit.dash.invNoSearch)
            {
                isInvNoSearch = true;
                return;
            }
            if (PelbevanPref._accessLimit.dash.invDateSearch)
            {
                isInvDateSearch = true;
                return;
            }
            if (PelbevanPref._accessLimit.sales.SearJobcard)
            {
                isJobSearch = true;
            }
        }

        private bool _isInvNoSearch;
        public bool isInvNoSearch
        {
            get => _isInvNoSearch;
            set
            {
                // Skipping unchanged values means clearing a mode that is already off raises no
                // extra notification; setting false never clears the other modes, so the mutual
                // clearing ends after one step.
                if (_isInvNoSearch == value) return;
                _isInvNoSearch = value;

                // Only turning a mode on clears the other two, so turning one off can leave all
                // three false.
                if (_isInvNoSearch)
                {
                    isInvDateSearch = false;
                    isJobSearch = false;
                }

                OnPropertyChanged(nameof(isInvNoSearch));
            }
        }

        private bool _isInvDateSearch;
        public bool isInvDateSearch
        {
            get => _isInvDateSearch;
            set
            {
                if (_isInvDateSearch == value) return;
                _isInvDateSearch = value;

                if (_isInvDateSearch)
                {
                    isInvNoSearch = false;
                    isJobSearch = false;
                }
                
                OnPropertyChanged(nameof(isInvDateSearch));
            }
        }

        private bool _PopupJobItemSearch;

        /// <summary>
        /// Opened by JobcardChangeFun for non-empty text; closed for empty text or when seleachlist
        /// applies a row.
        /// </summary>
        public bool PopupJobItemSearch
        {
            get => _PopupJobItemSearch;
            set
            {
                if (_PopupJobItemSearch == value) return;
                _PopupJobItemSearch = value;
                OnPropertyChanged(nameof(PopupJobItemSearch));
            }
        }
        private bool _isJobSearch;
        public bool isJobSearch
        {
            get => _isJobSearch;
            set
            {
                if (_isJobSearch == value)
                    return;

                _isJobSearch = value;

                if (_isJobSearch)
                {
                    isInvNoSearch = false;
                    isInvDateSearch = false;
                }

                OnPropertyChanged(nameof(isJobSearch));
            }
        }


        private string _jobcardSearch = string.Empty;
        /// <summary>
        /// Every change starts JobcardChangeFun without awaiting it; the version counter keeps an
        /// older lookup from mixing its rows into the list of a newer one.
        /// </summary>
        public string jobcardSearch
        {
            get => _jobcardSearch;
            set
            {
                if (_jobcardSearch != value)
                {
                    _jobcardSearch = value;
                    OnPropertyChanged(nameof(jobcardSearch));
                    _ = JobcardChangeFun(value);
                }
            }
        }
        /// <summary>
        /// The CommunityToolkit generator turns these fields into the PopupInvItemSearch,
        /// JobCustname and Jobinvdate properties, which raise change notifications.
        /// </summary>
        [ObservableProperty]
        private bool _popupInvItemSearch;
        [ObservableProperty]
        private string _jobCustname = string.Empty;
        [ObservableProperty]
        private string _jobinvdate = string.Empty;
        /// <summary>
        /// Plain auto-properties with no change notification, both starting at today;
        /// InvoiceSearchCommand reads them at the moment it runs.
        /// </summary>
        public DateTime? FromDate { get; set; } = DateTime.Today;
        public DateTime? ToDate { get; set; } = DateTime.Today;

        private ObservableCollection<PreviousInvoiceSearch> _jobcardList;
        /// <summary>
        /// Each lookup increments its counter and keeps the new value. Typing "A" then "AB" gives
        /// versions 1 and 2, so rows still arriving for "A" see 1 ≠ 2 and stop.
        /// </summary>
        private int _jobcardLookupVersion;
        private int _invoiceLookupVersion;
        public ObservableCollection<PreviousInvoiceSearch> JobcardList
        {
            // Created on first read; the setter raises no notification.
            get => _jobcardList ??= new ObservableCollection<PreviousInvoiceSearch>();
            set
            {
                if (_jobcardList == value) return;
                _jobcardList = value;
            }
        }

        private PreviousInvoiceSearch _JobcardListSelected;
        public PreviousInvoiceSearch JobcardListSelected
        {
            // The getter never returns null, even after null is assigned, because it creates an
            // empty row instead. With nothing selected, seleachlist therefore copies empty values.
            get => _JobcardListSelected ??= new PreviousInvoiceSearch();
            set
            {
                if (_JobcardListSelected == value) return;
                _JobcardListSelected = value;
                OnPropertyChanged(nameof(JobcardListSelected));
            }
        }

        /// <summary>
        /// Adds a further copy of the given row and notifies the view that JobcardList changed.
        /// </summary>
        private void AddToJobcardList(PreviousInvoiceSearch dat)
        {
            JobcardList.Add(dat.ShallowCopy());
            OnPropertyChanged(nameof(JobcardList));
        }

        /// <summary>
        /// Each read of a command property builds a new RelayCommand. Enter opens a preview of the
        /// typed number from sales_items and does nothing when the text is empty.
        /// </summary>
        [JsonIgnore]
        public ICommand InvoiceSearchEnterCommand => new RelayCommand(e =>
        {
            if (!string.IsNullOrEmpty(InvoiceSearchText))
                PelbeVanHelper2.GetService().OpenInvPreview(PelbeVanDb.MEs(InvoiceSearchText), "", "sales_items");
        });


        /// <summary>
        /// Focus callbacks are assigned by the view; the key-up commands call them only if they are
        /// set.
        /// </summary>
        [JsonIgnore]
        public Action InvoiceListFocus { get; set; }
        
        [JsonIgnore]
        public Action jobcardSearchFocus { get; set; }

        [JsonIgnore]
        public ICommand InvoiceSearchKeyUpCommand => new RelayCommand(e =>
        {
            InvoiceListFocus?.Invoke();
        });

        [JsonIgnore]
        public ICommand InvoiceSearchListCommand => new RelayCommand(e =>
        {
            if (!string.IsNullOrEmpty(InvoiceSearchText))
                PelbeVanHelper2.GetService().OpenInvPreview(PelbeVanDb.MEs(InvoiceSearchText), "", "sales_items");
        });

        /// <summary>
        /// These mode commands only set one flag to true and let its setter clear the other two;
        /// InvoiceSearchConfirmCommand and InvoiceNoSearchCommand both select number mode.
        /// </summary>
        [JsonIgnore]
        public ICommand InvoiceSearchConfirmCommand => new RelayCommand(e =>
        {
            isInvNoSearch = true;
        });
        [JsonIgnore]
        public ICommand InvoiceSearchDateCommand => new RelayCommand(e =>
        {
            isInvDateSearch = true;
        });
        [JsonIgnore]
        public ICommand JobSearchCommand => new RelayCommand(e =>
        {
            isJobSearch = true;
        });
        [JsonIgnore]
        public ICommand InvoiceNoSearchCommand => new RelayCommand(e =>
        {
            isInvNoSearch = true;
        });

        /// <summary>
        /// Checks run in order (missing from date, missing to date, from date after to date), and
        /// the first failure shows an alert and stops. From the 10th to the 5th reaches the third
        /// alert and queues nothing. Two times on the same day pass, because only dates are
        /// compared.
        /// </summary>
        [JsonIgnore]
        public ICommand InvoiceSearchCommand => new RelayCommand(e =>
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
            // Store both values before navigating so the report loads
            // with the correct range even if the page is already open.
            SetPendingDateFilter(FromDate.Value.Date, ToDate.Value.Date);
            // The event fires after the range is queued, so handlers get the same dates that the
            // report tab can later consume.
            InvoiceDateFilterRequested?.Invoke(FromDate.Value.Date, ToDate.Value.Date);
            PelbeVanMainHelper2.GetService().OpenSalesReportTab();
        });

        /// <summary>
        /// The button opens an orders preview only for non-empty text, while
        /// JobcardSearchEnterCommand below opens it with whatever text is present.
        /// </summary>
        [JsonIgnore]
        public ICommand jobcardSearchBtn => new RelayCommand(jobcardSearchClick);

        [JsonIgnore]
        public ICommand JobcardSearchEnterCommand => new RelayCommand(_ => {PelbeVanHelper2.GetService().OpenInvPreview(PelbeVanDb.MEs(jobcardSearch), "", "orders");});
        
        [JsonIgnore]
        public ICommand JobcardSearchKeyUpCommand => new RelayCommand(_ =>
        {
            jobcardSearchFocus?.Invoke();
        });
        
        [JsonIgnore]
        public ICommand ListKeyUpBtn => new RelayCommand(_ =>
        {
            seleachlist();
        });
        /// <summary>
        /// Copies the selected jobcard row into the search text, date text and customer name, then
        /// closes the popup. A null InvoiceDate gives an empty Jobinvdate, because a nullable
        /// without a value formats as "".
        /// </summary>
        public void seleachlist()
        {
            try
            {
                if (JobcardListSelected != null)
                {
                    // Setting jobcardSearch starts a new lookup that reopens the popup before its
                    // first await, so the popup must be closed after this line.
                    jobcardSearch = JobcardListSelected.InvoiceNo;
                    Jobinvdate = JobcardListSelected.InvoiceDate.ToString();
                    JobCustname = JobcardListSelected.CustomerName;
                    PopupJobItemSearch = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown in a message box titled "Search list" instead of being
                // thrown.
                MessageBox2.GetService().ShowE(ex.Message, "Search list");
            }
        }
        void jobcardSearchClick(object obj)
        {
            if (!string.IsNullOrEmpty(jobcardSearch))
                PelbeVanHelper2.GetService().OpenInvPreview(PelbeVanDb.MEs(jobcardSearch), "", "orders");
        }

       

        private ObservableCollection<PreviousInvoiceSearch> _previousInvoiceSearchList;
        public ObservableCollection<PreviousInvoiceSearch> PreviousInvoiceSearchList { get => _previousInvoiceSearchList ??= new ObservableCollection<PreviousInvoiceSearch>(); set => _previousInvoiceSearchList = value; }
        public void AddPreviousInvoiceSearch(PreviousInvoiceSearch invoice) 
        { 
            PreviousInvoiceSearchList?.Add(invoice);
            OnPropertyChanged(nameof(PreviousInvoiceSearchList));
        }



        private PreviousInvoiceSearch _selectedPreviousInvoiceSearch;
        /// <summary>
        /// Selecting a non-null row writes its number into InvoiceSearchText, which starts
        /// LoadPreviousInvoice and opens the popup, so the popup is closed afterwards. Assigning
        /// null only raises the notification.
        /// </summary>
        public PreviousInvoiceSearch SelectedPreviousInvoiceSearch
        {
            get => _selectedPreviousInvoiceSearch ??= new PreviousInvoiceSearch();
            set
            {
                if (_selectedPreviousInvoiceSearch == value) return;
                _selectedPreviousInvoiceSearch = value;
                OnPropertyChanged(nameof(SelectedPreviousInvoiceSearch));
                if(value != null)
                {
                    InvoiceSearchText = value.InvoiceNo;
                    PopupInvItemSearch = false;
                }
            }
        }

        private string _invoiceSearchText = "";
        /// <summary>
        /// Each change starts LoadPreviousInvoice without awaiting it; the version check inside
        /// drops rows from older searches.
        /// </summary>
        public string InvoiceSearchText
        {
            get => _invoiceSearchText;
            set
            {
                if (_invoiceSearchText == value) return;
                _invoiceSearchText = value;
                OnPropertyChanged(nameof(InvoiceSearchText));
                _ = LoadPreviousInvoice(value);
            }
        }
        /// <summary>
        /// Finds orders whose number or customer name starts with the text, with one row per
        /// InvoiceNo. The list is cleared and the popup opened before the first await. Empty text
        /// only closes the popup, but it still raises the version, so any running lookup stops
        /// adding rows.
        /// </summary>
        public async Task JobcardChangeFun(string val)
        {
            int version = ++_jobcardLookupVersion;
            if (!string.IsNullOrEmpty(val))
            {
                JobcardList?.Clear();
                PopupJobItemSearch = true;
                string getqury = $"select CosName,InvoiceNo,Date from `orders` " +
                    $"where `InvoiceNo` like '{PelbeVanDb.MEs(val)}%' or `CosName`  like '{PelbeVanDb.MEs(val)}%' group by `InvoiceNo`;";
                await foreach (Orders dat in PelbeVanDb.MySQLStreamAsync(getqury, r => new Orders
                {
                    CosName = r.GetString("CosName"),
                    InvoiceNo = r.GetString("InvoiceNo"),
                    Date = r.GetDateTime("Date"),
                }))
                {
                    PreviousInvoiceSearch psearch = new PreviousInvoiceSearch() { InvoiceNo = dat.InvoiceNo, CustomerName = dat.CosName,InvoiceDate = dat.Date };
                    // The version is checked after each row is read, so a superseded lookup
                    // returns before adding the row in hand.
                    if (version != _jobcardLookupVersion) return;
                    AddToJobcardList(psearch.ShallowCopy());

                }

            }
            else
            {
                PopupJobItemSearch = false;
            }
        }

        /// <summary>
        /// Unlike the jobcard lookup, the list is cleared even for empty input, and the version is
        /// raised so older searches stop adding rows.
        /// </summary>
        public async Task LoadPreviousInvoice(string InvoiceSearch)
        {
            int version = ++_invoiceLookupVersion;
            PreviousInvoiceSearchList?.Clear();

            // Always open popup when user is typing
            PopupInvItemSearch = !string.IsNullOrWhiteSpace(InvoiceSearch);

            string filter = "";
            if (!string.IsNullOrEmpty(InvoiceSearch))
            {
                // Lower-casing the text and comparing it with LOWER() columns makes the prefix
                // match ignore case.
                string search = PelbeVanDb.MEs(InvoiceSearch.ToLower());
                filter = $" WHERE LOWER(`InvoiceNo`) LIKE '{search}%' OR LOWER(`CosName`) LIKE '{search}%'";

                // One row per number and invoice type, dated by its latest date, ranked as exact
                // number 0, number prefix 1, name prefix 2, then newest first, up to 50 rows. For
                // "inv1", INV1 ranks before INV10, which ranks before a customer named "Inv1
                // Traders" with another number.
                string getqury = $@"SELECT CosName, InvoiceNo, MAX(date) AS date, invoicetype FROM `sales_items`
{filter}
GROUP BY `InvoiceNo`, `invoicetype`
ORDER BY
CASE
    WHEN LOWER(`InvoiceNo`) = '{search}' THEN 0
    WHEN LOWER(`InvoiceNo`) LIKE '{search}%' THEN 1
    WHEN LOWER(`CosName`) LIKE '{search}%' THEN 2
    ELSE 3
END,
`date` DESC
LIMIT 50 ";
                await foreach (SalesItems dat in PelbeVanDb.MySQLStreamAsync(getqury, r => new SalesItems
                {
                    CosName = r.GetString("CosName"),
                    InvoiceNo = r.GetString("InvoiceNo"),
                    Date = r.GetDateTime("date"),
                }))
                {
                    PreviousInvoiceSearch psearch = new PreviousInvoiceSearch() { InvoiceNo = dat.InvoiceNo, CustomerName = dat.CosName,InvoiceDate = dat.Date };
                    if (version != _invoiceLookupVersion) return;
                    AddPreviousInvoiceSearch(psearch.ShallowCopy());

                }
            }
            else
            {
                PopupInvItemSearch = false;
            }
        }



        /// <summary>
        /// Computed on every read with no change notification. The panel is visible when either
        /// dashboard invoice search right is granted; the jobcard right is not considered.
        /// </summary>
        public bool isVisible => PelbevanPref._accessLimit.dash.invNoSearch || PelbevanPref._accessLimit.dash.invDateSearch;
        public bool isDateEnabled => PelbevanPref._accessLimit.sales.InvDateW;
    }
}

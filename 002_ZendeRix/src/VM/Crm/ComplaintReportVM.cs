/*
 * Loads complaint and help-desk ticket rows from the MySQL `complaints` table for a date range,
 * turns each row's `moredetails` JSON into a `vmCustomerComplaints`, and collects them in `Data`.
 * `ComplaintMainList` then filters `Data` in memory by staff, customer, status and search text,
 * and sorts it by numeric id. The filter setters raise change notifications for that list, so the
 * view refreshes without a new query; only a date change needs a new search or reload. In reminder
 * mode (`FilterByRem`) the query matches the reminder date instead of the complaint date, and
 * ticket rows are left out. Column visibility flags are stored through
 * `ComplaintColumnVisibilityService` and restored at the end of construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;

namespace ZendeRix.VM.Crm
{

    public partial class ComplaintReportVM:ObservableObject
    {
        /// <summary>
        /// Backing field for `IsColumnSettingsOpen`; flipped by `ToggleColumnSettingsCmd` and,
        /// unlike the column flags, never saved.
        /// </summary>
        private bool _isColumnSettingsOpen;
        /// <summary>
        /// The toolkit generates a `FilterByRem` property from this field (the class is partial).
        /// `ComplaintListView` reads it to choose the date column and the query.
        /// </summary>
        [ObservableProperty]
        private bool _filterByRem;
        /// <summary>
        /// Backing field for `SelectedComplaint`; the getter creates it on first read.
        /// </summary>
        private vmCustomerComplaints _selectedComplaint;
        private CustomerModel _selectCustomer;

        /// <summary>
        /// Chains to the main constructor with `false`, which gives normal report mode with no
        /// query at start-up.
        /// </summary>
        public ComplaintReportVM() : this(false)
        {
        }

        /// <summary>
        /// These defaults hold only until `LoadColumnVisibility` replaces them with the stored
        /// settings.
        /// </summary>
        private bool _isIdVisible = true;
        private bool _isDateVisible = true;
        private bool _isCustomerVisible = true;
        private bool _isShopVisible = true;
        private bool _isStaffVisible = true;
        private bool _isDetailsVisible = true;
        private bool _isStatusVisible = true;
        private bool _isRemDateVisible = true;

        /// <summary>
        /// Holds every row from the last query, unfiltered; bind to `ComplaintMainList` for the
        /// filtered, sorted view.
        /// </summary>
        public ObservableCollection<vmCustomerComplaints> Data { get; set; } = new();

        /// <summary>
        /// Default range runs from the helper's report start date up to now; reminder mode narrows
        /// it to today in the constructor.
        /// </summary>
        private DateTime _datefrom = ZendeRixHelper.GetReportStartDate(DateTime.Now);
        private DateTime _dateto = DateTime.Now;
        /// <summary>
        /// For each filter string, empty or "all" (in any case) means the filter is not applied in
        /// `ComplaintMainList`.
        /// </summary>
        private string _customer = "";
        private string _customerSearchKey = "";
        private string _status = "";
        private string _staffName = "";
        private string _search = "";

        public ComplaintReportVM(bool filterByRem)
        {
            FilterByRem = filterByRem;
            // Sets both ends to today; only the day part is sent to SQL, so the range covers all
            // of today.
            if (FilterByRem)
            {
                Datefrom = DateTime.Today;
                Dateto = DateTime.Today;
            }
            // These loader tasks are not awaited here, so the constructor returns first and each
            // list raises its own change notification when it is filled.
            LoadCustomer();
            LoadComplaintStatus();
            LoadEmployeeList();
            // Only reminder mode queries at construction; normal mode waits for the search or
            // reload command.
            if (FilterByRem) {
                ComplaintListView();
            }
            LoadColumnVisibility();
        }

        /// <summary>
        /// `SetProperty` returns true only when the value really changes, so the full set is saved
        /// once per real toggle and not for repeated identical sets.
        /// </summary>
        public bool IsIdVisible { get => _isIdVisible; set { if (SetProperty(ref _isIdVisible, value)) SaveColumnVisibility(); } }
        public bool IsDateVisible { get => _isDateVisible; set { if (SetProperty(ref _isDateVisible, value)) SaveColumnVisibility(); } }
        public bool IsCustomerVisible { get => _isCustomerVisible; set { if (SetProperty(ref _isCustomerVisible, value)) SaveColumnVisibility(); } }
        public bool IsShopVisible { get => _isShopVisible; set { if (SetProperty(ref _isShopVisible, value)) SaveColumnVisibility(); } }
        public bool IsStaffVisible { get => _isStaffVisible; set { if (SetProperty(ref _isStaffVisible, value)) SaveColumnVisibility(); } }
        public bool IsDetailsVisible { get => _isDetailsVisible; set { if (SetProperty(ref _isDetailsVisible, value)) SaveColumnVisibility(); } }
        public bool IsStatusVisible { get => _isStatusVisible; set { if (SetProperty(ref _isStatusVisible, value)) SaveColumnVisibility(); } }
        public bool IsRemDateVisible { get => _isRemDateVisible; set { if (SetProperty(ref _isRemDateVisible, value)) SaveColumnVisibility(); } }
        public bool IsColumnSettingsOpen { get => _isColumnSettingsOpen; set => SetProperty(ref _isColumnSettingsOpen, value); }

        [JsonIgnore]
        public ICommand ToggleColumnSettingsCmd => new RelayCommand(_ => IsColumnSettingsOpen = !IsColumnSettingsOpen);

        /// <summary>
        /// Writes the backing fields directly, bypassing the setters, so that loading does not
        /// trigger `SaveColumnVisibility`. It then raises one notification per flag so bound
        /// columns update.
        /// </summary>
        private void LoadColumnVisibility()
        {
            var settings = ComplaintColumnVisibilityService.Load();
            _isIdVisible = settings.IsIdVisible;
            _isDateVisible = settings.IsDateVisible;
            _isCustomerVisible = settings.IsCustomerVisible;
            _isShopVisible = settings.IsShopVisible;
            _isStaffVisible = settings.IsStaffVisible;
            _isDetailsVisible = settings.IsDetailsVisible;
            _isStatusVisible = settings.IsStatusVisible;
            _isRemDateVisible = settings.IsRemDateVisible;
            OnPropertyChanged(nameof(IsIdVisible));
            OnPropertyChanged(nameof(IsDateVisible));
            OnPropertyChanged(nameof(IsCustomerVisible));
            OnPropertyChanged(nameof(IsShopVisible));
            OnPropertyChanged(nameof(IsStaffVisible));
            OnPropertyChanged(nameof(IsDetailsVisible));
            OnPropertyChanged(nameof(IsStatusVisible));
            OnPropertyChanged(nameof(IsRemDateVisible));
        }

        /// <summary>
        /// Saves a snapshot of all eight flags together, so each save stores the whole current
        /// layout.
        /// </summary>
        private void SaveColumnVisibility()
        {
            ComplaintColumnVisibilityService.Save(new ComplaintColumnVisibilitySettings { IsIdVisible = _isIdVisible, IsDateVisible = _isDateVisible, IsCustomerVisible = _isCustomerVisible, IsShopVisible = _isShopVisible, IsStaffVisible = _isStaffVisible, IsDetailsVisible = _isDetailsVisible, IsStatusVisible = _isStatusVisible, IsRemDateVisible = _isRemDateVisible });
        }

        public IAsyncCommand ViewStatusHistory => new RelayCommandAsync(ViewStatusHistoryAsync);

        /// <summary>
        /// A row passed from the grid takes priority over the current selection.
        /// </summary>
        public async Task ViewStatusHistoryAsync(object param)
        {
            if (param is vmCustomerComplaints row)
            {
                SelectedComplaint = row;
            }

            // The getter never returns null, so the `idx` check is what rejects a selection that
            // has no record id.
            if (SelectedComplaint != null && SelectedComplaint.idx != "")
            {
                // After the history window call returns, the selected item is disposed and the
                // whole list is re-queried so status changes appear.
                PelbeVanHelper2.GetService().OpenComplaintStatusHistory(SelectedComplaint);
                SelectedComplaint.Dispose();
                await ComplaintListView();
            }
            else
            {
                MessageBox2.GetService().ShowI("No Record selected");
            }
        }

        [JsonIgnore]
        public IAsyncCommand DataDoubleClick => new RelayCommandAsync(DataGridFn);
        /// <summary>
        /// Opens the editor for the double-clicked or selected row, using the same selection rules
        /// as `ViewStatusHistoryAsync`.
        /// </summary>
        public async Task DataGridFn(object param)
        {
            try
            {
                if (param is vmCustomerComplaints selected)
                {
                    SelectedComplaint = selected;
                }

                if (SelectedComplaint != null && SelectedComplaint.idx != "")
                {
                    var baseItem = SelectedComplaint;

                    if (baseItem != null)
                    {
                        // The flag is set on the row before `ShallowCopy` is taken, and the editor
                        // receives the copy, not the grid row.
                        baseItem.editing = true;
                        var Param = new vmCustomerComplaintsMain();
                        Param.ComplaintsModel = baseItem.ShallowCopy();
                        PelbeVanMainHelper2.GetService().AddNewComplaint(Param);
                        SelectedComplaint.Dispose();
                        await ComplaintListView();
                    }
                    else
                    {
                        MessageBox2.GetService().ShowI("No Record selected");
                    }
                }
                else
                    MessageBox2.GetService().ShowE("please selected item");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Error");
            }
        }
        /// <summary>
        /// The getter creates an empty `vmCustomerComplaints` when none is set, so callers never
        /// get null. The setter compares references and raises a change only for a different
        /// object.
        /// </summary>
        public vmCustomerComplaints SelectedComplaint
        {
            get
            {
                return _selectedComplaint ?? (_selectedComplaint = new vmCustomerComplaints());
            }
            set
            {
                if (_selectedComplaint == value)
                    return;

                _selectedComplaint = value;
                OnPropertyChanged(nameof(SelectedComplaint));
            }
        }
        /// <summary>
        /// Search and Reload both re-run the database query with the current dates; the other
        /// filters act only on `ComplaintMainList`.
        /// </summary>
        public IAsyncCommand ComplaintsReportSearch => new RelayCommandAsync(async (param) =>
        {
            await ComplaintListView();
        });
        [JsonIgnore]
        public IAsyncCommand ReloadBtn => new RelayCommandAsync(async (param) => { await ComplaintListView(); return; });
        /// <summary>
        /// Rebuilt on every read from `Data`; `AsQueryable` here runs over the in-memory
        /// collection. Each filter is added only when set and not "all". The result is a fresh list
        /// sorted by `ConvertToInt(idx)`, so "9" comes before "10", unlike string order.
        /// </summary>
        public IEnumerable<vmCustomerComplaints> ComplaintMainList
        {
            get
            {
                var q = Data.AsQueryable();

                if (!string.IsNullOrEmpty(StaffName) && StaffName.ToLower() != "all")
                {
                    q = q.Where(x => x.IsAssignedToStaff(StaffName));
                }

                if (!string.IsNullOrEmpty(Customer) && Customer.ToLower() != "all")
                {
                    // `Customer` holds a customer id, which `SelectCustomer` copies from the
                    // chosen customer.
                    q = q.Where(x => x.cusid == Customer);
                }

                if (!string.IsNullOrEmpty(Status) && Status.ToLower() != "all")
                {
                    // Matches either the raw status exactly or the display name ignoring case, so
                    // "Open" matches status "Open" and also a display name "open".
                    q = q.Where(x => x.status == Status || string.Equals(x.DisplayStatusName, Status, StringComparison.OrdinalIgnoreCase));
                }

                if (!string.IsNullOrEmpty(Search))
                {
                    q = q.Where(x => x.MatchesSearchText(Search));
                }

                return q.OrderBy(order => ZendeRixHelper.ConvertToInt(order.idx)).ToList();
            }
        }

        /// <summary>
        /// Raises notifications for both `Data` and the filtered list on every add, so during a
        /// load the view refreshes row by row.
        /// </summary>
        public void AddComplaints(vmCustomerComplaints complaints)
        {
            Data.Add(complaints);
            OnPropertyChanged(nameof(Data));
            OnPropertyChanged(nameof(ComplaintMainList));
        }

        public async Task ComplaintListView()
        {
            try
            {
                // The employee list is refreshed first because `ResolveAssignedStaffNames` reads
                // it while rows are mapped.
                await PelbevanPref._hrmModel.LoadEmployeeList();
                // Normal mode compares the first ten characters of the JSON `Date` as text against
                // the yyyy-MM-dd bounds.
                var dateField = "LEFT(coalesce(`moredetails`->>'$.Date'), 10)";
                if (FilterByRem)
                {
                    // `RemDate` is stored as dd-mm-yyyy; it is parsed and reformatted to
                    // yyyy-MM-dd so the text comparison with the bounds orders by date.
                    dateField = "DATE_FORMAT(STR_TO_DATE(moredetails->>'$.RemDate','%d-%m-%Y'),'%Y-%m-%d')";
                }
                // Only the day is kept (the JSON date's too, which carries a time) and BETWEEN is
                // inclusive, so both end days are included.
                // Ticket rows strip the time from `dated` with DATE() to match.
                string datefrom = _datefrom.ToString("yyyy-MM-dd");
                string dateto = _dateto.ToString("yyyy-MM-dd");
                // Rows with this status are excluded by both queries.
                var cancelledStatus = "disable";
                var ticketRecordType = "TicketDesk";
                // Reminder mode returns only non-ticket rows by reminder date. Normal mode returns
                // tickets by the `dated` column and other rows by the JSON date. Both end with the
                // branch clause from `PelbeVanBranchScope.ReportAnd` on `outlet_id`.
                string sql = FilterByRem
                    ? $"SELECT id, cust_id, cust_name, status, dated, moredetails FROM complaints WHERE COALESCE(`moredetails`->>'$.RecordType','') != '{ticketRecordType}' AND COALESCE(status,'') <> '{cancelledStatus}' AND {dateField} BETWEEN '{datefrom}' AND '{dateto}'"
                      + PelbeVanBranchScope.ReportAnd("`outlet_id`")
                    : $@"SELECT id, cust_id, cust_name, status, dated, moredetails FROM complaints
WHERE COALESCE(status,'') <> '{cancelledStatus}'
AND (
    (COALESCE(moredetails->>'$.RecordType','') = '{ticketRecordType}' AND DATE(`dated`) BETWEEN '{datefrom}' AND '{dateto}')
    OR (COALESCE(moredetails->>'$.RecordType','') != '{ticketRecordType}' AND {dateField} BETWEEN '{datefrom}' AND '{dateto}')
){PelbeVanBranchScope.ReportAnd("`outlet_id`")}";
                // Cleared before streaming, so rows appear as they arrive and an error leaves only
                // the rows read so far.
                Data.Clear();
                // Each column is read null-safe: a null id becomes 0, and the other nulls stay
                // null for the mapper to fill from the JSON.
                await foreach (var (id, custId, custName, rowStatus, dated, moredetails) in PelbeVanDb.MySQLStreamAsync(
                    sql,
                    r => (
                        id: r.IsDBNull(r.GetOrdinal("id")) ? 0 : r.GetInt32(r.GetOrdinal("id")),
                        custId: r.IsDBNull(r.GetOrdinal("cust_id")) ? null : r.GetString(r.GetOrdinal("cust_id")),
                        custName: r.IsDBNull(r.GetOrdinal("cust_name")) ? null : r.GetString(r.GetOrdinal("cust_name")),
                        status: r.IsDBNull(r.GetOrdinal("status")) ? null : r.GetString(r.GetOrdinal("status")),
                        dated: r.IsDBNull(r.GetOrdinal("dated")) ? (DateTime?)null : r.GetDateTime(r.GetOrdinal("dated")),
                        moredetails: r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString(r.GetOrdinal("moredetails"))
                    )))
                {
                    // Rows with empty or invalid `moredetails` JSON are skipped without any
                    // message.
                    if (!string.IsNullOrEmpty(moredetails) && moredetails.IsValidJson())
                    {
                        var row = TryMapComplaintRow(id, custId, custName, rowStatus, dated, moredetails);
                        if (row != null)
                        {
                            AddComplaints(row.ShallowCopy());
                        }
                    }
                }
                // Raised once more after the loop so the view also refreshes when no rows came
                // back and `AddComplaints` never ran.
                OnPropertyChanged(nameof(ComplaintMainList));
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        /// <summary>
        /// Maps one row in one of two shapes. A ticket, found by a raw text check for its
        /// `RecordType` (with or without a space after the colon), is built field by field from
        /// `SupportTicketModel`. Any other row is deserialized straight into
        /// `vmCustomerComplaints`. A null return means the row is dropped.
        /// </summary>
        private static vmCustomerComplaints? TryMapComplaintRow(
            int id,
            string? custId,
            string? custName,
            string? rowStatus,
            DateTime? dated,
            string moredetails)
        {
            if (moredetails.Contains("\"RecordType\":\"TicketDesk\"", StringComparison.Ordinal)
                || moredetails.Contains("\"RecordType\": \"TicketDesk\"", StringComparison.Ordinal))
            {
                var ticket = Newtonsoft.Json.JsonConvert.DeserializeObject<SupportTicketModel>(
                    moredetails,
                    ZendeRixHelper.JsonSettings);
                // The text check could match inside another field, so the deserialized
                // `RecordType` is checked again before use.
                if (ticket == null || ticket.RecordType != "TicketDesk")
                {
                    return null;
                }

                var assignedIds = ticket.AssignedStaffId ?? "";
                var assignedNamesResolved = ResolveAssignedStaffNames(
                    assignedIds,
                    ticket.AssignedStaffName);
                // The first id of the comma list becomes `staffid`, e.g. "12, 7" gives "12"; the
                // full list stays in `AssignedStaffIds`.
                var aStaff = assignedIds
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .FirstOrDefault() ?? "";
                // The table's status column wins unless it is empty or "disable"; in that case the
                // ticket's own JSON status is used.
                var effectiveStatus = string.IsNullOrEmpty(rowStatus) || rowStatus == "disable"
                    ? ticket.Status
                    : rowStatus;

                return new vmCustomerComplaints
                {
                    idx = id.ToString(),
                    Date = (dated ?? ticket.TicketDate).Date,
                    status = effectiveStatus,
                    complaints = string.IsNullOrWhiteSpace(ticket.Subject)
                        ? ticket.Description
                        : ticket.Subject + ": " + ticket.Description,
                    cusid = custId ?? ticket.CustId ?? "",
                    RequesterName = custName ?? ticket.CustName ?? "",
                    staffid = aStaff,
                    AssignedStaffIds = assignedIds,
                    AssignedStaffDisplayName = assignedNamesResolved,
                    Category = ticket.Category ?? "",
                    Priority = ticket.Priority ?? "",
                    RequesterType = ticket.RequesterType ?? "",
                    RequesterPhone = ticket.RequesterPhone ?? "",
                    RequesterEmail = ticket.RequesterEmail ?? "",
                    RecordType = "TicketDesk",
                    OverrideStatusChangedAt = ResolveTicketStatusChangedAt(ticket, effectiveStatus)
                };
            }

            // When deserialization returns null, an empty row is used, so the record still appears
            // with only its id (and date).
            var row = ZendeRixHelper.TryDeserialize<vmCustomerComplaints>(moredetails)
                       ?? new vmCustomerComplaints();
            row.idx = id.ToString();
            // A default `Date` means the JSON had none, so `dated` fills it; if `dated` is also
            // null the date stays at the default.
            if (row.Date == default)
                row.Date = (dated ?? row.Date).Date;
            return row;
        }

        /// <summary>
        /// Returns the ticket's `EndTime` when it parses. Otherwise it returns the latest history
        /// entry whose status equals `effectiveStatus` (ordinal, case-sensitive), else the latest
        /// entry of any status. It returns null with no history or when no timestamp parses.
        /// Example: Open at t1, InProgress at t2, Open at t3 gives t3 for "Open", and also t3 for
        /// "Resolved" as the latest overall.
        /// </summary>
        private static DateTime? ResolveTicketStatusChangedAt(SupportTicketModel ticket, string effectiveStatus)
        {
            var statusChanged = SupportTicketHelper.ParseTicketTimestampToLocal(ticket.EndTime);
            if (statusChanged.HasValue)
            {
                return statusChanged;
            }

            if (ticket.StatusHistory == null || ticket.StatusHistory.Count == 0)
            {
                return null;
            }

            DateTime? latestMatchingStatus = null;
            DateTime? latestOverall = null;
            foreach (var entry in ticket.StatusHistory)
            {
                var at = SupportTicketHelper.ParseTicketTimestampToLocal(entry.AtUtc);
                if (!at.HasValue)
                {
                    continue;
                }

                if (!latestOverall.HasValue || at.Value > latestOverall.Value)
                {
                    latestOverall = at;
                }

                if (string.Equals(entry.Status, effectiveStatus, StringComparison.Ordinal)
                    && (!latestMatchingStatus.HasValue || at.Value > latestMatchingStatus.Value))
                {
                    latestMatchingStatus = at;
                }
            }

            return latestMatchingStatus ?? latestOverall;
        }

        /// <summary>
        /// A stored name wins. Otherwise each id is looked up by `id_staff_reg` in the full
        /// employee list, not only the active one; unknown ids and blank names are dropped and the
        /// rest joined with ", ". Example: "3,9" with only 3 known gives just that employee's name.
        /// </summary>
        private static string ResolveAssignedStaffNames(string assignedStaffIds, string existingName)
        {
            if (!string.IsNullOrWhiteSpace(existingName))
            {
                return existingName;
            }

            if (string.IsNullOrWhiteSpace(assignedStaffIds))
            {
                return "";
            }

            var names = assignedStaffIds
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(id => PelbevanPref._hrmModel.EmployeeList
                    .FirstOrDefault(s => s.id_staff_reg == id))
                .Where(s => s != null)
                .Select(s => s!.FullName)
                .Where(n => !string.IsNullOrWhiteSpace(n));

            return string.Join(", ", names);
        }

        #region Getter/Setter
        /// <summary>
        /// The date setters do not refresh `ComplaintMainList`; a new range takes effect only on
        /// the next query.
        /// </summary>
        public DateTime Datefrom
        {
            get { return _datefrom; }
            set
            {
                if (_datefrom == value)
                    return;

                _datefrom = value;
                OnPropertyChanged(nameof(Datefrom));
            }
        }
        public DateTime Dateto
        {
            get
            {
                return _dateto;
            }
            set
            {
                if (_dateto == value)
                    return;

                _dateto = value;
                OnPropertyChanged(nameof(Dateto));
            }
        }
        public string Customer
        {
            get { return _customer; }
            set
            {
                if (_customer == value)
                    return;

                _customer = value;
                OnPropertyChanged(nameof(Customer));
                OnPropertyChanged(nameof(ComplaintMainList));
            }
        }

        /// <summary>
        /// Copies the chosen customer's id into `Customer`, which re-filters the list; null clears
        /// it to "".
        /// </summary>
        public CustomerModel SelectCustomer
        {
            get { return _selectCustomer; }
            set
            {
                if (_selectCustomer == value)
                    return;

                _selectCustomer = value;
                OnPropertyChanged(nameof(SelectCustomer));
                Customer = value?.id ?? "";
            }
        }
        /// <summary>
        /// Clearing the search text also clears the selected customer and the customer filter;
        /// typing text alone leaves the filter unchanged.
        /// </summary>
        public string CustomerSearchKey
        {
            get { return _customerSearchKey; }
            set
            {
                if (_customerSearchKey == value)
                    return;

                _customerSearchKey = value;
                OnPropertyChanged(nameof(CustomerSearchKey));
                if (string.IsNullOrEmpty(value))
                {
                    SelectCustomer = null;
                    Customer = "";
                }
            }
        }
        [JsonIgnore]
        public ICommand SearchKeyDownCommand => new RelayCommand(_ =>
        {
            SelectCustomer = null;
            Customer = "";
        });
        public string Status
        {
            get { return _status; }
            set
            {
                if (_status == value)
                    return;

                _status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(ComplaintMainList));
            }
        }

        public string StaffName
        {
            get { return _staffName; }
            set
            {
                if (_staffName == value)
                    return;

                _staffName = value;
                OnPropertyChanged(nameof(StaffName));
                OnPropertyChanged(nameof(ComplaintMainList));
            }
        }
        public string Search
        {
            get { return _search; }
            set
            {
                if (_search == value)
                    return;

                _search = value;
                OnPropertyChanged(nameof(Search));
                OnPropertyChanged(nameof(ComplaintMainList));
            }
        }
        /// <summary>
        /// Both lists are built by the loaders below with an "All" entry first.
        /// </summary>
        public IList<ComplaintStatusM> complaintStatusList { get; set; }
        public IList<HrmModel.StaffDb> StaffList { get; set; }
        #endregion

        public async Task LoadCustomer()
        {
            await CrmStatic._customerList.LoadCustomer();
        }
        /// <summary>
        /// Builds the status choices as "All" (empty `Idx`), then the stored statuses, then five
        /// fixed ones. `GroupBy` on `Idx` keeps the first entry per id, so a stored status
        /// overrides a fixed one with the same id, and a stored status with an empty `Idx` is
        /// dropped in favour of "All".
        /// </summary>
        public async Task LoadComplaintStatus()
        {
            await PelbevanPref._leadStatusList.LoadComplaintStatus();
            var extraStatus = new[] { "Open", "Pending", "InProgress", "Resolved", "Closed" };
            complaintStatusList = new List<ComplaintStatusM>{ new ComplaintStatusM() { status = "All", Idx=""} 
                                  }.Concat(PelbevanPref._leadStatusList.ComplaintStatus).Concat(extraStatus.Select(s => new ComplaintStatusM { status = s, Idx = s })).GroupBy(x => x.Idx).Select(g => g.First()).ToList();
            OnPropertyChanged(nameof(complaintStatusList));
        }
        /// <summary>
        /// Offers only active employees after "All", while name resolution during mapping searches
        /// the full employee list.
        /// </summary>
        public async Task LoadEmployeeList()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            StaffList = new List<HrmModel.StaffDb>{new HrmModel.StaffDb() { FirstName = "All", id_staff_reg = "" } }
            .Concat(PelbevanPref._hrmModel.ActiveEmployeeList).ToList();
            OnPropertyChanged(nameof(StaffList));
        }
        /// <summary>
        /// One more than the largest numeric `idx` in `Data`, or 1 when empty; e.g. ids "4" and
        /// "12" give 13. Each read also raises a change notification for `Data`.
        /// </summary>
        public int NextId
        {
            get
            {
                OnPropertyChanged(nameof(Data));
                if (Data.Count > 0)
                {
                    return  Data.Max(x => ZendeRixHelper.ConvertToInt(x.idx)) + 1;
                }
                else
                {
                    return 1;
                }
            }
        }



    }


}

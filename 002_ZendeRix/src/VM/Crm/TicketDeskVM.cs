/*
 * Runs a helpdesk screen that lists support tickets and edits one ticket at a time in a separate
 * draft copy. On startup it loads the customer, supplier and staff lists, then loads tickets for
 * the date range, hides other staff's tickets from non-admins, and applies the status, priority,
 * assignee and text filters into Tickets. Picking a row copies it into Draft. A set of search
 * controls (customer, supplier, or staff/agent search) follows Draft.RequesterType, and the
 * _syncingSearchControls flag stops those controls and the staff checkboxes from writing back into
 * the draft while they are being filled from it. Saving adds status-change and closing-record
 * comments, writes through SupportTicketHelper and then updates the matching list row in place. An
 * optional polling loop reloads the list when a database change signature moves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using System;
using ZendeRix.cs;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// CRM helpdesk desk: lists tickets from <c>complaints</c> and edits one draft at a time.
    /// </summary>
    public class TicketDeskVM : ObservableObject
    {
        /// <summary>Set before opening Ticket Desk to show a specific ticket (e.g. from customer chat).</summary>
        public static string? PendingFocusTicketId { get; set; }

        /// <summary>
        /// Filter choices for the list; "All" is the sentinel that RebuildFiltered skips, so any
        /// other value must equal a ticket's Status exactly.
        /// </summary>
        public ObservableCollection<string> StatusFilterOptions { get; } = new(new[]
        {
            "All", "Open", "Pending", "InProgress", "Resolved", "Closed"
        });

        /// <summary>
        /// Same pattern as the status filter: "All" disables the priority filter, and any other
        /// value is compared exactly to Priority.
        /// </summary>
        public ObservableCollection<string> PriorityFilterOptions { get; } = new(new[]
        {
            "All", "Low", "Normal", "High", "Urgent"
        });

        /// <summary>
        /// Status values offered in the editor. Choosing "Closed" on a saved ticket whose status
        /// was different triggers the closing-record prompt in SaveTicketAsync; that check ignores
        /// letter case.
        /// </summary>
        public ObservableCollection<string> TicketStatusOptions { get; } = new(new[]
        {
            "Open", "Pending", "InProgress", "Resolved", "Closed"
        });

        public ObservableCollection<string> TicketPriorityOptions { get; } = new(new[]
        {
            "Low", "Normal", "High", "Urgent"
        });

        /// <summary>
        /// Category choices for the editor; NewTicket starts every draft on "General".
        /// </summary>
        public ObservableCollection<string> TicketCategoryOptions { get; } = new(new[]
        {
            "General", "Billing", "Technical", "Sales", "Other"
        });

        /// <summary>
        /// RequesterType drives which search panel is shown and which list supplies CustId.
        /// "Customer", "Supplier", "Staff" and "Agent" each have a lookup; "Other" is the only type
        /// that saves without a picked requester.
        /// </summary>
        public ObservableCollection<string> RequesterTypeOptions { get; } = new(new[]
        {
            "Customer", "Supplier", "Staff", "Agent", "Other"
        });

        /// <summary>
        /// Results of RunHrmSearch for a Staff or Agent requester, capped at 100 entries and
        /// rebuilt on every search-key change.
        /// </summary>
        public ObservableCollection<HrmModel.StaffDb> HrmSearchList { get; } = new();
        /// <summary>
        /// One checkbox proxy per active employee, built in LoadStaffAsync; ticking one rewrites
        /// Draft.AssignedStaffId from every ticked proxy.
        /// </summary>
        public ObservableCollection<StaffSelectionProxy> AssignableStaffList { get; } = new();

        private string _searchAssignedStaffKey = "";
        /// <summary>
        /// Re-entrancy guard. While true, the requester setters, OnDraftPropertyChanged and the
        /// proxy IsSelected handler do not push changes back into the draft. Every place that sets
        /// it clears it again, most of them in a finally block.
        /// </summary>
        private bool _syncingSearchControls;
        private bool _isStaffDropdownOpen = false;
        private bool _hrmSearchShow;
        private string _hrmSearchKey = "";
        private HrmModel.StaffDb? _hrmPickedStaff;
        private CustomerModel? _ticketCustomer;
        private SupplierModel.Supplier_model? _ticketSupplier;
        private TicketRequesterCard? _customerCard;
        /// <summary>
        /// Every ticket the current user may see after the last RefreshAsync; Tickets is the
        /// filtered and sorted view rebuilt from it.
        /// </summary>
        private readonly ObservableCollection<SupportTicketModel> _all = new();
        public ObservableCollection<SupportTicketModel> Tickets { get; } = new();
        /// <summary>
        /// Working copy being edited. It is never the list row itself, because selection always
        /// goes through ShallowCopy, so edits reach the list only through ApplyDraftEditsToListRow
        /// or a reload.
        /// </summary>
        private SupportTicketModel _draft = new();
        /// <summary>
        /// The default range covers the last seven days up to today; changing either date does not
        /// reload, only RefreshAsync reads them.
        /// </summary>
        private DateTime _dateFrom = DateTime.Today.AddDays(-7);
        private DateTime _dateTo = DateTime.Today;
        private string _filterStatus = "All";
        private string _filterPriority = "All";
        private string _search = "";
        private string _filterAssignedToId = "";
        private SupportTicketModel? _selected;
        private IList<HrmModel.StaffDb>? _staffList;
        private string _replyBody = "";
        private bool _replyInternal;
        /// <summary>
        /// Non-null only while the polling loop runs; StartAutoRefresh uses it to refuse a second
        /// loop.
        /// </summary>
        private CancellationTokenSource? _autoRefreshCts;
        /// <summary>
        /// Last value read from ReadChangeSignatureAsync; the poller reloads only when a fresh read
        /// is non-empty and differs from it.
        /// </summary>
        private string _changeSignature = "";

        /// <summary>Source prefix of tickets raised from mobile chat.</summary>
        private const string MobileBridgeSourcePrefix = "PelbeVan chat";

        /// <summary>
        /// Delay between polls of the change signature, in milliseconds.
        /// </summary>
        private const int AutoRefreshIntervalMs = 5000;

        public TicketDeskVM()
        {
            // Subscribe before anything else so the initial draft also gets staff-name and
            // requester-type handling; the Draft setter moves this subscription whenever the draft
            // is replaced.
            _draft.PropertyChanged += OnDraftPropertyChanged;
            // Loading starts without awaiting, so the constructor returns at once and the lists
            // fill in as each await finishes.
            _ = InitAsync();
        }

        private async Task InitAsync()
        {
            // Customers and suppliers must load first, because SyncSearchControlsFromDraft looks
            // up Draft.CustId in those static lists.
            await LoadTicketDeskListsAsync();
            // Staff comes next, because NewTicket ticks the current user's checkbox and the
            // assignee names are resolved through StaffList.
            await LoadStaffAsync();

            // Only an untouched new draft gets the NewTicket defaults, so a draft that already has
            // an assignee is left as it is.
            if (Draft.IsNew && string.IsNullOrEmpty(Draft.AssignedStaffId))
            {
                NewTicket();
            }

            SyncSearchControlsFromDraft();
            // Tickets load last, once staff names exist to fill AssignedStaffName on each row.
            await RefreshAsync();
        }

        /// <summary>
        /// Both permission flags read the shared access-limit settings; a missing settings object
        /// or CRM section gives false.
        /// </summary>
        public bool CanDeleteTicketActivity => PelbevanPref._accessLimit?.CRM?.TicketActivityDelete == true;
        public bool CanDisableTicket => PelbevanPref._accessLimit?.CRM?.TicketDisable == true;

        /// <summary>
        /// Only shows on saved tickets AND when the current user has the disable flag.
        /// </summary>
        public bool ShowTicketDisableButton
            => CanDisableTicket && !(Draft?.IsNew ?? true);

        public bool IsStaffDropdownOpen
        {
            get => _isStaffDropdownOpen;
            set
            {
                // The equality check stops repeated change notifications when the view writes back
                // the same value.
                if (_isStaffDropdownOpen == value) return;
                _isStaffDropdownOpen = value;
                OnPropertyChanged(nameof(IsStaffDropdownOpen));
            }
        }

        public string SearchAssignedStaffKey
        {
            get => _searchAssignedStaffKey;
            set
            {
                if (_searchAssignedStaffKey != value)
                {
                    _searchAssignedStaffKey = value;
                    OnPropertyChanged(nameof(SearchAssignedStaffKey));
                    // Trimmed and lower-cased once. For example, " Ann" becomes "ann" and shows
                    // every proxy whose FullName contains "ann" in any case; an empty key shows
                    // all proxies.
                    var search = value.Trim().ToLowerInvariant();
                    foreach (var s in AssignableStaffList)
                    {
                        s.IsVisible = string.IsNullOrEmpty(search) || (s.Staff.FullName ?? "").ToLowerInvariant().Contains(search);
                    }
                }
            }
        }
        /// <summary>
        /// Each read of this property builds a new command object that flips the dropdown flag.
        /// </summary>
        public ICommand ToggleStaffDropdownCommand => new RelayCommand(_ => IsStaffDropdownOpen = !IsStaffDropdownOpen);

        public bool HrmSearchShow
        {
            get => _hrmSearchShow;
            set
            {
                if (_hrmSearchShow == value) return;
                _hrmSearchShow = value;
                OnPropertyChanged(nameof(HrmSearchShow));
            }
        }

        public string HrmSearchKey
        {
            get => _hrmSearchKey;
            set
            {
                if (_hrmSearchKey == value) return;
                _hrmSearchKey = value;
                OnPropertyChanged(nameof(HrmSearchKey));
                // A new key invalidates any earlier pick, so the picked staff is cleared before
                // the result list is rebuilt.
                HrmPickedStaff = null;
                RunHrmSearch();
            }
        }

        public HrmModel.StaffDb? HrmPickedStaff
        {
            get => _hrmPickedStaff;
            set
            {
                if (_hrmPickedStaff == value) return;
                _hrmPickedStaff = value;
                OnPropertyChanged(nameof(HrmPickedStaff));

                // During a sync the picked staff only mirrors the draft, and for other requester
                // types the pick is ignored, so the draft is not overwritten.
                if (value == null || _syncingSearchControls) return;
                if (Draft.RequesterType != "Staff" && Draft.RequesterType != "Agent") return;

                // A staff or agent requester reuses the CustId and CustName fields of the draft,
                // with the staff registration id as CustId.
                Draft.CustId = value.id_staff_reg ?? "";
                Draft.CustName = value.FullName ?? "";
                Draft.RequesterPhone = value.Mobile ?? "";
                Draft.RequesterEmail = value.Email ?? "";
                // The backing field is written directly so the HrmSearchKey setter does not run:
                // going through it would clear this pick and start a new search.
                _hrmSearchKey = value.FullName ?? "";
                OnPropertyChanged(nameof(HrmSearchKey));
                HrmSearchShow = false;
            }
        }

        public CustomerModel? TicketCustomer
        {
            get => _ticketCustomer;
            set
            {
                if (_ticketCustomer == value) return;
                _ticketCustomer = value;
                OnPropertyChanged(nameof(TicketCustomer));
                // The requester card is rebuilt before the sync guard, so it follows the picked
                // customer even while controls are being filled from the draft.
                UpdateRequesterCard();

                if (_syncingSearchControls) return;
                // Customer fields are written only when the draft is a Customer ticket; clearing
                // the picker also blanks the id, name, phone and email on the draft.
                if (Draft.RequesterType != "Customer") return;

                if (value != null)
                {
                    Draft.CustId = value.id ?? "";
                    Draft.CustName = value.Name ?? "";
                    Draft.RequesterPhone = value.MobNo ?? "";
                    // The email is read through nested optional detail objects, and any missing
                    // level gives an empty string.
                    Draft.RequesterEmail = value.moredetails?.cusmores?.email ?? "";
                }
                else
                {
                    Draft.CustId = "";
                    Draft.CustName = "";
                    Draft.RequesterPhone = "";
                    Draft.RequesterEmail = "";
                }
            }
        }

        public SupplierModel.Supplier_model? TicketSupplier
        {
            get => _ticketSupplier;
            set
            {
                // Works like TicketCustomer but fills the draft from supplier fields, and it has
                // no requester card to update.
                if (_ticketSupplier == value) return;
                _ticketSupplier = value;
                OnPropertyChanged(nameof(TicketSupplier));

                if (_syncingSearchControls) return;
                if (Draft.RequesterType != "Supplier") return;

                if (value != null)
                {
                    Draft.CustId = value.SupplierId ?? "";
                    Draft.CustName = value.Supplier ?? "";
                    Draft.RequesterPhone = value.SupplierMob ?? "";
                    Draft.RequesterEmail = value.SupplierEmail ?? "";
                }
                else
                {
                    Draft.CustId = "";
                    Draft.CustName = "";
                    Draft.RequesterPhone = "";
                    Draft.RequesterEmail = "";
                }
            }
        }

        /// <summary>
        /// These visibility flags have no setters; RaiseRequesterUi raises them whenever Draft or
        /// its RequesterType changes.
        /// </summary>
        public bool ShowCustomerSearch => Draft.RequesterType == "Customer";
        public bool ShowSupplierSearch => Draft.RequesterType == "Supplier";
        public bool ShowStaffAgentSearch => Draft.RequesterType == "Staff" || Draft.RequesterType == "Agent";
        public bool ShowRequesterOther => Draft.RequesterType == "Other";

        public TicketRequesterCard? CustomerCard
        {
            get => _customerCard;
            private set
            {
                // ShowCustomerCard depends on this value, so it is raised along with it.
                _customerCard = value;
                OnPropertyChanged(nameof(CustomerCard));
                OnPropertyChanged(nameof(ShowCustomerCard));
            }
        }

        /// <summary>
        /// The card is shown only for Customer tickets, and only when UpdateRequesterCard found
        /// something to show.
        /// </summary>
        public bool ShowCustomerCard =>
            Draft.RequesterType == "Customer" && CustomerCard != null;
        public SupportTicketModel Draft
        {
            get => _draft;
            set
            {
                // Swaps the PropertyChanged subscription from the old draft to the new one so that
                // changes to a discarded draft have no effect here; a null value is replaced by an
                // empty ticket.
                if (_draft == value) return;
                _draft.PropertyChanged -= OnDraftPropertyChanged;
                _draft = value ?? new SupportTicketModel();
                _draft.PropertyChanged += OnDraftPropertyChanged;
                OnPropertyChanged(nameof(Draft));
                // Recompute downstream visibilities that read Draft.IsNew
                OnPropertyChanged(nameof(ShowTicketDisableButton));
                // The requester pickers and the staff search are refilled from the new draft under
                // the sync guard, then the panel visibilities are raised.
                SyncSearchControlsFromDraft();
                RaiseRequesterUi();
            }
        }

        public SupportTicketModel? SelectedTicket
        {
            get => _selected;
            set
            {
                // Selecting the same row again returns here without copying the draft again;
                // ApplySelection and the poller work around this when they need a fresh copy.
                if (_selected == value) return;
                _selected = value;
                OnPropertyChanged(nameof(SelectedTicket));
                if (value != null)
                {
                    // The grid row is copied, so edits in the editor change only the draft until
                    // it is saved.
                    Draft = value.ShallowCopy();
                    // Derived timing fields are recomputed on the copy so they match the current
                    // clock before it is shown.
                    Draft.RecomputeAutoTimes();
                }
                else
                    Draft = new SupportTicketModel();
            }
        }

        public DateTime DateFrom
        {
            get => _dateFrom;
            set { if (_dateFrom == value) return; _dateFrom = value; OnPropertyChanged(nameof(DateFrom)); }
        }

        public DateTime DateTo
        {
            get => _dateTo;
            set { if (_dateTo == value) return; _dateTo = value; OnPropertyChanged(nameof(DateTo)); }
        }

        public string FilterStatus
        {
            get => _filterStatus;
            // Each filter setter rebuilds the visible list from _all at once, with no call to the
            // database.
            set { if (_filterStatus == value) return; _filterStatus = value; OnPropertyChanged(nameof(FilterStatus)); RebuildFiltered(); }
        }

        public string FilterPriority
        {
            get => _filterPriority;
            set { if (_filterPriority == value) return; _filterPriority = value; OnPropertyChanged(nameof(FilterPriority)); RebuildFiltered(); }
        }

        public string Search
        {
            get => _search;
            set { if (_search == value) return; _search = value; OnPropertyChanged(nameof(Search)); RebuildFiltered(); }
        }

        /// <summary>Filter by staff id. Empty = All.</summary>
        public string FilterAssignedToId
        {
            get => _filterAssignedToId;
            set { if (_filterAssignedToId == value) return; _filterAssignedToId = value; OnPropertyChanged(nameof(FilterAssignedToId)); RebuildFiltered(); }
        }

        public IList<HrmModel.StaffDb> StaffList
        {
            get
            {
                // Before LoadStaffAsync runs, callers get an empty list rather than null.
                if (_staffList == null)
                    _staffList = new List<HrmModel.StaffDb>();
                return _staffList;
            }
            // There is no equality check here; each assignment raises a change even when the same
            // list is assigned again.
            set { _staffList = value; OnPropertyChanged(nameof(StaffList)); }
        }

        public string ReplyBody
        {
            get => _replyBody;
            set { if (_replyBody == value) return; _replyBody = value; OnPropertyChanged(nameof(ReplyBody)); }
        }

        public bool ReplyInternal
        {
            get => _replyInternal;
            set { if (_replyInternal == value) return; _replyInternal = value; OnPropertyChanged(nameof(ReplyInternal)); }
        }

        private void OnDraftPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Draft changes made while controls are being synced, such as blanking CustId, must
            // not trigger another reset.
            if (_syncingSearchControls) return;
            if (e.PropertyName == nameof(SupportTicketModel.Idx) || e.PropertyName == nameof(SupportTicketModel.IsNew))
                OnPropertyChanged(nameof(ShowTicketDisableButton));
            if (e.PropertyName == nameof(SupportTicketModel.AssignedStaffId))
            {
                // Rebuilds the display names from the comma list. For example, "S1,,S2" splits to
                // S1 and S2 because empty entries are dropped, and ids missing from StaffList are
                // skipped, so only known names are joined with ", ".
                var names = (Draft.AssignedStaffId ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => StaffList.FirstOrDefault(s => s.id_staff_reg == id)?.FullName)
                    .Where(n => !string.IsNullOrEmpty(n));
                // Setting AssignedStaffName raises another change, but that name is not
                // AssignedStaffId, so this branch does not run again.
                Draft.AssignedStaffName = string.Join(", ", names);
            }
            else if (e.PropertyName == nameof(SupportTicketModel.RequesterType))
            {
                // A new requester type makes the old requester invalid, so the id, name and every
                // picker are reset. The guard keeps the picker setters from writing blanks back
                // into the draft or running a staff search.
                _syncingSearchControls = true;
                try
                {
                    // Only the id and name are cleared here; the phone and email stay on the
                    // draft.
                    Draft.CustId = "";
                    Draft.CustName = "";
                    // Backing fields are set directly and then raised, which skips the setters'
                    // own writes to the draft.
                    _ticketCustomer = null;
                    _ticketSupplier = null;
                    OnPropertyChanged(nameof(TicketCustomer));
                    OnPropertyChanged(nameof(TicketSupplier));
                    HrmSearchList.Clear();
                    HrmSearchKey = "";
                    HrmPickedStaff = null;
                    HrmSearchShow = false;
                }
                finally
                {
                    _syncingSearchControls = false;
                }
                // Runs after the guard is released, so the panels switch to the new type and the
                // customer card is rebuilt or hidden.
                RaiseRequesterUi();
                UpdateRequesterCard();
            }
            }

        private void RaiseRequesterUi()
        {
            OnPropertyChanged(nameof(ShowCustomerSearch));
            OnPropertyChanged(nameof(ShowSupplierSearch));
            OnPropertyChanged(nameof(ShowStaffAgentSearch));
            OnPropertyChanged(nameof(ShowRequesterOther));
            OnPropertyChanged(nameof(ShowCustomerCard));
        }

        private void SyncSearchControlsFromDraft()
        {
            // Fills every picker from the draft without writing back into it; each case empties
            // the pickers that do not apply to the current type.
            _syncingSearchControls = true;
            try
            {
                switch (Draft.RequesterType)
                {
                    case "Customer":
                        // Needs the customer list loaded; if CustId is not found the picker stays
                        // empty but the draft keeps its id.
                        _ticketCustomer = FindCustomer(Draft.CustId);
                        OnPropertyChanged(nameof(TicketCustomer));
                        _ticketSupplier = null;
                        OnPropertyChanged(nameof(TicketSupplier));
                        HrmSearchKey = "";
                        HrmPickedStaff = null;
                        HrmSearchList.Clear();
                        HrmSearchShow = false;
                        break;
                    case "Supplier":
                        _ticketSupplier = FindSupplier(Draft.CustId);
                        OnPropertyChanged(nameof(TicketSupplier));
                        _ticketCustomer = null;
                        OnPropertyChanged(nameof(TicketCustomer));
                        HrmSearchKey = "";
                        HrmPickedStaff = null;
                        HrmSearchList.Clear();
                        HrmSearchShow = false;
                        break;
                    case "Staff":
                    case "Agent":
                        _ticketCustomer = null;
                        OnPropertyChanged(nameof(TicketCustomer));
                        _ticketSupplier = null;
                        OnPropertyChanged(nameof(TicketSupplier));
                        // For Staff and Agent requesters the search box shows the saved name, and
                        // the HrmSearchKey setter clears the pick and runs a search.
                        HrmSearchKey = Draft.CustName ?? "";
                        // This runs after the search key because setting the key nulls
                        // HrmPickedStaff; the guard stops the pick from copying its fields back
                        // into the draft.
                        HrmPickedStaff = FindStaff(Draft.CustId);
                        OnPropertyChanged(nameof(HrmPickedStaff));
                        // Hides the results that setting the search key just produced, so
                        // reopening a ticket does not pop the dropdown open.
                        HrmSearchList.Clear();
                        HrmSearchShow = false;
                        break;
                    default:
                        _ticketCustomer = null;
                        OnPropertyChanged(nameof(TicketCustomer));
                        _ticketSupplier = null;
                        OnPropertyChanged(nameof(TicketSupplier));
                        HrmSearchKey = "";
                        HrmPickedStaff = null;
                        HrmSearchList.Clear();
                        HrmSearchShow = false;
                        break;
                }
            }
            finally
            {
                _syncingSearchControls = false;
            }
            // Runs outside the guard so the requester card always matches the freshly synced
            // customer.
            UpdateRequesterCard();
        }

        private static CustomerModel? FindCustomer(string id)
        {
            // An empty id returns null without scanning the static customer list.
            if (string.IsNullOrEmpty(id)) return null;
            return CrmStatic._customerList.customer.FirstOrDefault(c => c.id == id);
        }

        /// <summary>Last 10 digits of a phone number, used for matching.</summary>
        private static string NormalizePhone(string? phone)
        {
            // Keeps digits only, then the last ten. For example, "+91 98765-43210" gives the
            // digits "919876543210", and its last ten, "9876543210", become the match key. Numbers
            // of ten digits or fewer are returned whole.
            if (string.IsNullOrWhiteSpace(phone)) return "";
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            return digits.Length <= 10 ? digits : digits[^10..];
        }

        private static CustomerModel? FindCustomerByMobile(string? mobile)
        {
            var key = NormalizePhone(mobile);
            // A number with no digits never matches, so an empty key can't match customers whose
            // stored number is also blank.
            if (string.IsNullOrEmpty(key)) return null;
            return CrmStatic._customerList.customer.FirstOrDefault(c =>
                NormalizePhone(c.MobNo) == key);
        }

        /// <summary>
        /// Mobile chat tickets carry the PelbevanMob record id in CustId. Never show CustId
        /// lookups as customers unless the phone matches this ERP's customer list.
        /// </summary>
        private static void ReconcileCustomerLink(SupportTicketModel t)
        {
            // A phone match wins for any Customer ticket, chat or not, and replaces CustId and
            // CustName with the matched customer's values, keeping the old values wherever the
            // customer's field is null.
            var fromPhone = FindCustomerByMobile(t.RequesterPhone);
            if (fromPhone != null)
            {
                t.CustId = fromPhone.id ?? t.CustId;
                t.CustName = fromPhone.Name ?? t.CustName;
                return;
            }

            // Non-chat tickets with no phone match keep their CustId unchanged.
            if (!(t.Source ?? "").StartsWith(MobileBridgeSourcePrefix, StringComparison.OrdinalIgnoreCase))
                return;

            // On chat tickets CustId holds the PelbevanMob record id. It is moved into
            // PelbevanMobId and Remarks only where those are empty, then cleared so FindCustomer
            // never matches it as a customer id. The change stays in memory unless the ticket is
            // saved.
            if (string.IsNullOrWhiteSpace(t.PelbevanMobId) && !string.IsNullOrEmpty(t.CustId))
                t.PelbevanMobId = t.CustId;
            if (string.IsNullOrEmpty(t.Remarks) && !string.IsNullOrEmpty(t.CustId))
                t.Remarks = $"PelbevanMob ID: {t.CustId}";

            t.CustId = "";
        }

        /// <summary>Customer details panel: saved PelbeVan customer, or mobile-chat fields on the ticket.</summary>
        private void UpdateRequesterCard()
        {
            // Every requester type except Customer hides the card.
            if (Draft.RequesterType != "Customer")
            {
                CustomerCard = null;
                return;
            }

            // A matched customer record takes priority, and its address parts are joined with
            // empty parts skipped.
            if (TicketCustomer != null)
            {
                CustomerCard = new TicketRequesterCard
                {
                    Name = TicketCustomer.Name ?? "",
                    Mobile = TicketCustomer.MobNo ?? "",
                    Address = ComposeAddress(TicketCustomer.address, TicketCustomer.place, TicketCustomer.state),
                    SourceLabel = "PelbeVan Customer"
                };
                return;
            }

            var name = Draft.CustName ?? "";
            var phone = Draft.RequesterPhone ?? "";
            var addr = Draft.RequesterAddress ?? "";

            // Without a matched record the card falls back to the draft's own name, phone and
            // address, and is hidden if all three are blank.
            if (string.IsNullOrWhiteSpace(name) &&
                string.IsNullOrWhiteSpace(phone) &&
                string.IsNullOrWhiteSpace(addr))
            {
                CustomerCard = null;
                return;
            }

            CustomerCard = new TicketRequesterCard
            {
                Name = name,
                Mobile = phone,
                Address = addr,
                SourceLabel = string.IsNullOrWhiteSpace(Draft.PelbevanMobId) ? "" : "PelbeVan Mobile"
            };
        }

        /// <summary>
        /// Joins the non-blank parts after trimming. For example, ("A ", null, " B") gives "A, B",
        /// and parts that are all blank give an empty string.
        /// </summary>
        private static string ComposeAddress(params string?[] parts) =>
            string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

        private static SupplierModel.Supplier_model? FindSupplier(string id)
        {
            // Looks up the supplier in the shared static supplier list; an empty id returns null.
            if (string.IsNullOrEmpty(id)) return null;
            return SupplierModel._SupplierList.Supplier.FirstOrDefault(s => s.SupplierId == id);
        }

        private HrmModel.StaffDb? FindStaff(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Active employees are searched first, then agents, so an id found in both lists
            // resolves to the employee record.
            return PelbevanPref._hrmModel.ActiveEmployeeList.FirstOrDefault(x => x.id_staff_reg == id)
                ?? PelbevanPref._hrmModel.staffAgents.FirstOrDefault(x => x.id_staff_reg == id);
        }

        private void RunHrmSearch()
        {
            // Old results are cleared first, so every early return below leaves an empty, hidden
            // dropdown.
            HrmSearchList.Clear();
            var key = (HrmSearchKey ?? "").Trim().ToLowerInvariant();
            if (Draft.RequesterType != "Staff" && Draft.RequesterType != "Agent")
            {
                HrmSearchShow = false;
                return;
            }
            if (string.IsNullOrEmpty(key))
            {
                HrmSearchShow = false;
                return;
            }

            // Agent requesters search only the agent list; Staff requesters search only active
            // employees.
            var pool = Draft.RequesterType == "Agent"
                ? PelbevanPref._hrmModel.staffAgents
                : PelbevanPref._hrmModel.ActiveEmployeeList;
            // Matches the lower-cased key against name or registration id, sorts by FullName and
            // keeps at most 100 matches.
            foreach (var e in pool.Where(e =>
                (e.FullName ?? "").ToLowerInvariant().Contains(key) ||
                (e.id_staff_reg ?? "").ToLowerInvariant().Contains(key))
                .OrderBy(e => e.FullName)
                .Take(100))
            {
                HrmSearchList.Add(e);
            }
            // The dropdown opens only when there is at least one match.
            HrmSearchShow = HrmSearchList.Count > 0;
        }

        private async Task LoadTicketDeskListsAsync()
        {
            await CrmStatic._customerList.LoadCustomer();
            await SupplierModel._SupplierList.LoadSupplier();
            // SupplierPickList reads the static list directly, so it is raised once that list has
            // loaded.
            OnPropertyChanged(nameof(SupplierPickList));
        }

        public IList<SupplierModel.Supplier_model> SupplierPickList =>
            SupplierModel._SupplierList.Supplier;

        /// <summary>
        /// Each read builds a new command; the async ones run RefreshAsync, SaveTicketAsync,
        /// AddReplyAsync and the two disable methods.
        /// </summary>
        public IAsyncCommand RefreshCommand => new RelayCommandAsync(_ => RefreshAsync());
        public ICommand NewTicketCommand => new RelayCommand(_ => NewTicket());
        public ICommand CancelEditCommand => new RelayCommand(_ => CancelEdit());
        public IAsyncCommand SaveTicketCommand => new RelayCommandAsync(_ => SaveTicketAsync());
        public IAsyncCommand AddReplyCommand => new RelayCommandAsync(_ => AddReplyAsync());
        public IAsyncCommand DisableCommentCommand => new RelayCommandAsync(c => DisableCommentAsync(c as TicketComment));
        public IAsyncCommand DisableTicketCommand => new RelayCommandAsync(_ => DisableTicketAsync());

        private void RebuildFiltered()
        {
            // The view is rebuilt from scratch on every filter change, so a row's position in
            // Tickets is not stable.
            Tickets.Clear();
            IEnumerable<SupportTicketModel> filtered = _all.AsEnumerable();
            if (!string.IsNullOrEmpty(FilterStatus) && FilterStatus != "All")
                filtered = filtered.Where(t => t.Status == FilterStatus);
            if (!string.IsNullOrEmpty(FilterPriority) && FilterPriority != "All")
                filtered = filtered.Where(t => t.Priority == FilterPriority);
            // Assignee filtering matches a whole id inside the comma list, so "S1" matches "S1,S2"
            // but not "S12".
            if (!string.IsNullOrEmpty(FilterAssignedToId))
                filtered = filtered.Where(t =>
                    (t.AssignedStaffId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(FilterAssignedToId));
            if (!string.IsNullOrEmpty(Search))
            {
                var s = Search.ToLowerInvariant();
                filtered = filtered.Where(t =>
                    (t.Subject ?? "").ToLowerInvariant().Contains(s) ||
                    (t.Description ?? "").ToLowerInvariant().Contains(s) ||
                    (t.CustName ?? "").ToLowerInvariant().Contains(s) ||
                    (t.RequesterPhone ?? "").Contains(Search) ||
                    (t.DisplayNumber ?? "").ToLowerInvariant().Contains(s));
            }
            // Newest ticket date first; ties are broken by ModifiedUtc, and the round-trip "o"
            // strings written in this class sort in time order.
            foreach (var t in filtered.OrderByDescending(x => x.TicketDate).ThenByDescending(x => x.ModifiedUtc))
                Tickets.Add(t);
        }

        private async Task LoadStaffAsync()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            // The first entry has an empty id, the value RebuildFiltered treats as no assignee
            // filter. Split drops empty entries, so the name lookups never match it.
            StaffList = new List<HrmModel.StaffDb>
            {
                new HrmModel.StaffDb { FirstName = "All", id_staff_reg = "" }   // ← the "All" option
            }
            .Concat(PelbevanPref._hrmModel.ActiveEmployeeList)
            .ToList();
            AssignableStaffList.Clear();
            foreach (var s in PelbevanPref._hrmModel.ActiveEmployeeList)
            {
                var proxy = new StaffSelectionProxy(s);
                // Each proxy writes the full set of ticked ids back to the draft in list order,
                // not click order, and that change then refreshes AssignedStaffName through
                // OnDraftPropertyChanged.
                proxy.PropertyChanged += (sender, e) =>
                {
                    // While the proxies are being ticked from a draft, the guard stops each tick
                    // from overwriting AssignedStaffId halfway through.
                    if (e.PropertyName == nameof(StaffSelectionProxy.IsSelected) && !_syncingSearchControls)
                    {
                        var selected = AssignableStaffList.Where(x => x.IsSelected).Select(x => x.Staff).ToList();
                        Draft.AssignedStaffId = string.Join(",", selected.Select(x => x.id_staff_reg));
                    }
                };
                AssignableStaffList.Add(proxy);
            }
        }

        /// <summary>Reload ticket list from the database.</summary>
        public async Task RefreshAsync()
        {
            // The list is emptied before the load, so it stays empty until the database call
            // returns.
            _all.Clear();
            var list = await SupportTicketHelper.LoadTicketsAsync(DateFrom, DateTo);
            // Admin sees all tickets; normal staff see only assigned ones
            var isAdmin = PelbevanPref._runtime.LoginData?.userpower?.ToLower() == "admin";
            // The login user id is mapped to a staff id through the staff login list; no mapping
            // gives an empty string, which no split assignee entry can equal.
            var myStaffId = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == PelbevanPref._runtime.LoginData?.userId)?.StaffId ?? "";
            var loginStaffId = PelbevanPref._runtime.LoginData?.userId;
            foreach (var t in list)
            {
                // Filter: show ticket only if user is admin, assigned to this staff, or created by this staff
                if (!isAdmin)
                {
                    var assignedToMe = (t.AssignedStaffId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(myStaffId);
                    // A ticket counts as created by this user when its creator name equals the
                    // login name, or when its creator name is exactly empty and it has a creation
                    // time.
                    var createdByMe = (t.CreatedByName ?? "") == (PelbevanPref._runtime.loginUserName ?? "") || 
                                      (t.CreatedUtc != null && t.CreatedByName == "");
                    if (!assignedToMe && !createdByMe)
                        continue;
                }
                if (!string.IsNullOrEmpty(t.AssignedStaffId))
                {
                    var names = t.AssignedStaffId
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(id => StaffList.FirstOrDefault(s => s.id_staff_reg == id)?.FullName)
                        .Where(n => !string.IsNullOrEmpty(n));
                    t.AssignedStaffName = string.Join(", ", names);
                }
                // Customer tickets are reconciled against the local customer list on each load,
                // changing CustId only in memory.
                if (t.RequesterType == "Customer")
                    ReconcileCustomerLink(t);
                // Rows with no creator name are filled with the current login name in memory,
                // after the visibility check has used the blank value.
                if (string.IsNullOrEmpty(t.CreatedByName))
                    t.CreatedByName = PelbevanPref._runtime.loginUserName ?? "";
                _all.Add(t);
            }

            RebuildFiltered();
            // The signature is stored after every reload, so the poller does not reload again for
            // changes already shown.
            await SyncChangeSignatureAsync();
        }

        public void StartAutoRefresh()
        {
            // Calling this again while a loop is running does nothing.
            if (_autoRefreshCts != null) return;
            _autoRefreshCts = new CancellationTokenSource();
            _ = AutoRefreshLoopAsync(_autoRefreshCts.Token);
        }

        public void StopAutoRefresh()
        {
            // Cancellation ends the pending Task.Delay, and the loop exits at its next check;
            // clearing the field allows a later restart.
            try { _autoRefreshCts?.Cancel(); } catch { }
            _autoRefreshCts?.Dispose();
            _autoRefreshCts = null;
        }

        private async Task AutoRefreshLoopAsync(CancellationToken token)
        {
            // The baseline is taken first, so the first poll does not reload a list that was just
            // loaded.
            await SyncChangeSignatureAsync();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(AutoRefreshIntervalMs, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                if (token.IsCancellationRequested) break;

                var next = await ReadChangeSignatureAsync();
                // A failed read returns empty, which is treated as no change, so database errors
                // never reload or stop the loop.
                if (string.IsNullOrEmpty(next) || next == _changeSignature) continue;

                try
                {
                    // A new draft or typed reply text counts as busy editing, and then the list
                    // reloads without reselecting. When not busy, reselecting copies the reloaded
                    // row into Draft, replacing any unsaved field edits on an existing ticket.
                    var busyEditing = Draft.IsNew || !string.IsNullOrWhiteSpace(ReplyBody);
                    var keepIdx = Draft?.Idx ?? "";
                    await RefreshAsync();
                    if (!busyEditing && !string.IsNullOrEmpty(keepIdx))
                    {
                        var sel = _all.FirstOrDefault(x => x.Idx == keepIdx);
                        if (sel != null)
                        {
                            // Clearing the backing field makes the setter treat the row as a new
                            // selection, so it always copies it into the draft again.
                            if (ReferenceEquals(_selected, sel))
                                _selected = null;
                            SelectedTicket = sel;
                        }
                    }
                }
                catch { /* keep polling */ }
            }
        }
        private static async Task<string> ReadChangeSignatureAsync()
        {
            try
            {
                // Returns "count|latest ModifiedUtc|latest dated" over valid-JSON rows marked as
                // TicketDesk. A new ticket raises the count, and an edit moves the latest modified
                // time.
                var sql =
                    "SELECT CONCAT(COUNT(*), '|', COALESCE(MAX(`moredetails`->>'$.ModifiedUtc'), '')," +
                    " '|', COALESCE(MAX(`dated`), ''))" +
                    " FROM `complaints` WHERE JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.RecordType','') = 'TicketDesk'";
                return await PelbeVanDb.MySQLStringAsync(sql) ?? "";
            }
            catch
            {
                // Every failure collapses to an empty string, which the callers read as no
                // signature.
                return "";
            }
        }

        /// <summary>
        /// Records the current signature so the first poll after open does not
        /// reload the list (avoids selection jumping right after load).
        /// </summary>
        private async Task SyncChangeSignatureAsync()
        {
            var sig = await ReadChangeSignatureAsync();
            // An empty read leaves the stored signature as it is rather than blanking it.
            if (!string.IsNullOrEmpty(sig))
                _changeSignature = sig;
        }

        private void NewTicket()
        {
            // Clearing the selection first also replaces the draft; the default draft below then
            // replaces that one.
            SelectedTicket = null;
            Draft = new SupportTicketModel
            {
                Status = "Open",
                Priority = "Normal",
                Category = "General",
                RequesterType = "Customer",
                TicketDate = DateTime.Today
            };
            Draft.RecomputeAutoTimes();
            // New tickets are assigned to the current user when a staff id can be found for the
            // login.
            var myStaffId = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == PelbevanPref._runtime.LoginData?.userId)?.StaffId ?? "";
            if (!string.IsNullOrEmpty(myStaffId))
                Draft.AssignedStaffId = myStaffId;

            // The proxies are ticked under the guard so their handlers do not overwrite the
            // AssignedStaffId just set.
            _syncingSearchControls = true;
            var selectedIds = (Draft.AssignedStaffId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            foreach (var proxy in AssignableStaffList)
                proxy.IsSelected = selectedIds.Contains(proxy.Staff.id_staff_reg);
            _syncingSearchControls = false;

            ReplyBody = "";
        }

        private void CancelEdit()
        {
            ReplyBody = "";
            if (SelectedTicket != null)
            {
                // Discards the edits by copying the selected row again, then reticks the staff
                // checkboxes under the guard to match it.
                Draft = SelectedTicket.ShallowCopy();
                _syncingSearchControls = true;
                var selectedIds = (Draft.AssignedStaffId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                foreach (var proxy in AssignableStaffList)
                    proxy.IsSelected = selectedIds.Contains(proxy.Staff.id_staff_reg);
                _syncingSearchControls = false;
            }
            else
                NewTicket();
        }

        /// <summary>
        /// On transition to <b>Closed</b>, opens the modal asking where the issue lay,
        /// what it was, and how it was fixed, via the registered <see cref="ITicketCloseDetailsService"/>.
        /// </summary>
        /// <returns>
        /// <b>True</b> when details were recorded and a close note was added, or when no
        /// prompt service is registered; <b>false</b> when the user cancels.
        /// </returns>
        private async Task<bool> AskClosingRecordAsync()
        {
            // A null service means no prompt is shown and the close goes ahead.
            var service = TicketCloseDetails.GetService();
            if (service == null) return true;  // shell didn't register — silently skip

            var current = new TicketClosingRecord
            {
                Complaint  = Draft.Complaint,
                Diagnosis  = Draft.Diagnosis,
                Resolution = Draft.Resolution,
                Remarks    = Draft.Remarks
            };
            // The service call is synchronous and its result is wrapped in a completed task; a
            // null result means the user cancelled.
            var result = await Task.FromResult(service.Ask(Draft.DisplayNumber, Draft.Subject ?? "", current));
            if (result == null) return false;   // user cancelled — abort the close

            Draft.Complaint  = result.Complaint ?? "";
            Draft.Diagnosis  = result.Diagnosis ?? "";
            Draft.Resolution = result.Resolution ?? "";
            Draft.Remarks    = result.Remarks ?? "";

            // The note starts with "**Closing record**" and adds one Sec block for each non-empty
            // field. For example, only Diagnosis " worn seal " adds "\n\n**Diagnosis:** worn
            // seal". It is a public comment.
            Draft.Comments.Add(new TicketComment
            {
                Body       = "**Closing record**"
                           + Sec("Complaint",  Draft.Complaint)
                           + Sec("Diagnosis",  Draft.Diagnosis)
                           + Sec("Resolution", Draft.Resolution)
                           + Sec("Remarks",    Draft.Remarks),
                AuthorName = PelbevanPref._runtime?.loginUserName ?? "",
                StaffId    = HrmStatic._staffLoginList.staffLogins
                                .FirstOrDefault(x => x.Id == PelbevanPref._runtime.LoginData?.userId)?.StaffId ?? "",
                AtUtc      = DateTime.UtcNow.ToString("o"),
                IsInternal = false
            });
            return true;
        }

        private async Task SaveTicketAsync()
        {
            // Beep failures, such as on platforms without Console.Beep support, are ignored so
            // saving continues.
            try { Console.Beep(800, 200); } catch { }
            // Checks run in order (subject and description, then requester, then assignee), and
            // the first failure stops the save with an alert.
            if (string.IsNullOrWhiteSpace(Draft.Subject) || string.IsNullOrWhiteSpace(Draft.Description))
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("Subject and description are required.",
                    "", Constants.MessageType.Notification);
                return;
            }

            // Chat tickets may have had CustId cleared by ReconcileCustomerLink, so a
            // PelbevanMobId or the chat source prefix lets them save without a picked requester.
            var mobileBridge = !string.IsNullOrWhiteSpace(Draft.PelbevanMobId) ||
                (Draft.Source ?? "").StartsWith(MobileBridgeSourcePrefix, StringComparison.OrdinalIgnoreCase);
            // Every type except Other needs a CustId, unless the ticket is marked as a chat
            // ticket.
            if (Draft.RequesterType != "Other" && !mobileBridge && string.IsNullOrWhiteSpace(Draft.CustId))
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("Select a requester.",
                    "", Constants.MessageType.Notification);
                return;
            }

            if (string.IsNullOrWhiteSpace(Draft.AssignedStaffId))
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("Assign staff to this ticket.",
                    "", Constants.MessageType.Notification);
                return;
            }

            var nowUtc = DateTime.UtcNow.ToString("o");
            // Times are filled only when blank, so resaving never moves an existing start or end
            // time.
            if (string.IsNullOrWhiteSpace(Draft.StartTime))
                Draft.StartTime = nowUtc;   // created — at save time
            if (string.IsNullOrWhiteSpace(Draft.EndTime))
                Draft.EndTime = nowUtc;     // default end-time = now, until resolved

            var wasNew = string.IsNullOrEmpty(Draft.Idx);
            // The original status comes from the selected list row, which editing has not changed.
            var originalStatus = _selected?.Status ?? "";
            // New tickets never count as a status change, and neither does a change of letter case
            // only. For example, "open" to "Open" is not a change, but "Open" to "Closed" is, and
            // it brings up the closing prompt.
            var statusChanged = !wasNew &&
                !string.IsNullOrWhiteSpace(originalStatus) &&
                !string.Equals(originalStatus, Draft.Status, StringComparison.OrdinalIgnoreCase);
            var mustAskClosing = statusChanged &&
                string.Equals(Draft.Status, "Closed", StringComparison.OrdinalIgnoreCase);
            // Modal-cancel abort: stay in edit mode rather than silently closing.
            if (mustAskClosing)
            {
                var ok = await AskClosingRecordAsync();
                // Cancelling returns before any comment or history entry is added, so the draft
                // stays as it was for more editing.
                if (!ok) return;
            }
            if (statusChanged)
            {
                var doneBy = PelbevanPref._runtime?.loginUserName ?? "";
                var myStaffId = HrmStatic._staffLoginList.staffLogins
                    .FirstOrDefault(x => x.Id == PelbevanPref._runtime.LoginData?.userId)?.StaffId ?? "";
                var atUtc = DateTime.UtcNow.ToString("o");
                Draft.Comments.Add(new TicketComment
                {
                    Body = string.IsNullOrEmpty(doneBy)
                        ? "🔄 Status changed to **" + Draft.Status + "**"
                        : "🔄 Status changed to **" + Draft.Status + "** by " + doneBy,
                    AuthorName = doneBy,
                    StaffId = myStaffId,
                    AtUtc = atUtc,
                    IsInternal = false
                });
                // Each status change adds one comment and one history entry with the same
                // timestamp, then recomputes the derived times.
                Draft.StatusHistory.Add(new TicketStatusLog
                {
                    Status = Draft.Status,
                    AtUtc = atUtc,
                    Note = string.IsNullOrEmpty(doneBy) ? "Status changed" : "Changed by " + doneBy
                });
                Draft.ModifiedUtc = atUtc;
                Draft.RecomputeAutoTimes();
            }

            // Captured before saving: the feedback request goes out only after the
            // ticket, with its closing record and status history, has been saved.
            var closedNow = statusChanged && string.Equals(Draft.Status, "Closed", StringComparison.OrdinalIgnoreCase);
            var closeSessionId = closedNow ? TicketReplyHelper.SessionIdFromSource(Draft.Source) : "";
            var closeTicketIdx = closedNow ? (Draft.Idx ?? "") : "";

            if (await SupportTicketHelper.SaveTicketAsync(Draft))
            {
                ZendeRix.cs.MessageBox2.GetService().ShowI(
                    "Ticket saved.", "", 2);

                // Feedback is requested after a successful save of a ticket that was just closed,
                // with the chat session id when the Source holds one, and otherwise with an empty
                // session id as long as the ticket has an Idx.
                if (closedNow && !string.IsNullOrEmpty(closeSessionId))
                    TicketReplyHelper.RequestCustomerFeedbackAsync(closeSessionId, closeTicketIdx);
                if (closedNow && string.IsNullOrEmpty(closeSessionId) && !string.IsNullOrEmpty(closeTicketIdx))
                    TicketReplyHelper.RequestCustomerFeedbackAsync(closeSessionId, closeTicketIdx);

                // A new ticket gets its Idx from the save, so the list reloads to pick it up and a
                // fresh draft is started. An existing ticket updates its row in place.
                if (wasNew)
                {
                    await RefreshAsync();
                    NewTicket();
                }
                else
                {
                    ApplyDraftEditsToListRow();
                    // The signature is refreshed so the poller does not treat this user's own save
                    // as an outside change.
                    await SyncChangeSignatureAsync();
                }
            }
        }

        /// <summary>
        /// Update grid state / selection in place so editing does not refresh the whole list
        /// (which would reset layout and steal focus from the editor).
        /// </summary>
        private void ApplyDraftEditsToListRow()
        {
            var row = _all.FirstOrDefault(x => x.Idx == Draft.Idx);
            // Nothing to do if the row is gone from the list or is the draft object itself.
            if (row == null || ReferenceEquals(row, Draft)) return;

            row.Subject         = Draft.Subject;
            row.Description     = Draft.Description;
            row.Status          = Draft.Status;
            row.Priority        = Draft.Priority;
            row.Category        = Draft.Category;
            row.CustId          = Draft.CustId;
            row.CustName        = Draft.CustName;
            row.RequesterType   = Draft.RequesterType;
            row.RequesterPhone  = Draft.RequesterPhone;
            row.RequesterEmail  = Draft.RequesterEmail;
            row.RequesterAddress = Draft.RequesterAddress;
            row.PelbevanMobId      = Draft.PelbevanMobId;
            row.AssignedStaffId = Draft.AssignedStaffId;
            row.AssignedStaffName = Draft.AssignedStaffName;
            row.CreatedByName   = Draft.CreatedByName;
            row.Feedback           = Draft.Feedback;
            row.Remarks            = Draft.Remarks;
            row.ShopName           = Draft.ShopName;
            row.StartTime       = Draft.StartTime;
            row.EndTime         = Draft.EndTime;
            row.IsTimeAuto      = Draft.IsTimeAuto;
            row.TicketDate      = Draft.TicketDate;
            row.ModifiedUtc     = Draft.ModifiedUtc;

            // The row gets new comment and status-log objects, so later edits to the draft's
            // entries do not show in the grid before the next save.
            row.Comments = new ObservableCollection<TicketComment>(
                Draft.Comments.Select(x => new TicketComment
                {
                    Body = x.Body,
                    AuthorName = x.AuthorName,
                    StaffId = x.StaffId,
                    AtUtc = x.AtUtc,
                    IsInternal = x.IsInternal,
                    IsDisabled = x.IsDisabled
                }));
            row.StatusHistory = new ObservableCollection<TicketStatusLog>(
                Draft.StatusHistory.Select(x => new TicketStatusLog
                {
                    Status = x.Status,
                    AtUtc = x.AtUtc,
                    Note = x.Note
                }));
        }

        private async Task AddReplyAsync()
        {
            // Replies need a saved ticket, because the save and the customer message both use its
            // Idx.
            if (string.IsNullOrEmpty(Draft.Idx))
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("Save the ticket first.",
                    "", Constants.MessageType.Notification);
                return;
            }
            if (string.IsNullOrWhiteSpace(ReplyBody))
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("Enter a reply.",
                    "", Constants.MessageType.Notification);
                return;
            }

            // The reply is trimmed and the checkbox state captured now, because ReplyBody is
            // cleared before the save.
            var replyText = ReplyBody.Trim();
            var internalNote = ReplyInternal;
            var chatSessionId = TicketReplyHelper.SessionIdFromSource(Draft.Source);
            var ticketIdx = Draft.Idx ?? "";
            var author = PelbevanPref._runtime?.loginUserName;
            if (string.IsNullOrWhiteSpace(author))
                author = "User " + (PelbevanPref._runtime.LoginData?.userId ?? "?");
            var myStaffId = HrmStatic._staffLoginList.staffLogins
                .FirstOrDefault(x => x.Id == PelbevanPref._runtime.LoginData?.userId)?.StaffId ?? "";

            // The comment and ModifiedUtc are added and the reply box cleared before saving; if
            // the save fails, the comment stays on the draft and the box stays empty.
            Draft.Comments.Add(new TicketComment
            {
                Body = replyText,
                AuthorName = author,
                StaffId = myStaffId,
                AtUtc = DateTime.UtcNow.ToString("o"),
                IsInternal = internalNote
            });
            Draft.ModifiedUtc = DateTime.UtcNow.ToString("o");
            ReplyBody = "";

            if (await SupportTicketHelper.SaveTicketAsync(Draft))
            {
                ZendeRix.cs.MessageBox2.GetService().ShowI(
                    "Reply added.", "", 2);
                // Idx was checked non-empty above, so ticketIdx is never empty here and every
                // non-internal reply goes on to SendReplyToCustomerAsync; internal notes are never
                // sent.
                if (!internalNote
                    && (!string.IsNullOrEmpty(chatSessionId) || !string.IsNullOrEmpty(ticketIdx)))
                {
                    var agentName = PelbevanPref._runtime?.loginUserName ?? "Support";
                    TicketReplyHelper.SendReplyToCustomerAsync(chatSessionId, replyText, agentName, ticketIdx);
                }
                // Only the comments and modified time of the list row are updated, which avoids a
                // full reload.
                var row = _all.FirstOrDefault(x => x.Idx == Draft.Idx);
                if (row != null)
                {
                    row.Comments = new ObservableCollection<TicketComment>(
                        Draft.Comments.Select(x => new TicketComment
                        {
                            Body = x.Body,
                            AuthorName = x.AuthorName,
                            StaffId = x.StaffId,
                            AtUtc = x.AtUtc,
                            IsInternal = x.IsInternal,
                            IsDisabled = x.IsDisabled
                        }));
                    row.ModifiedUtc = Draft.ModifiedUtc;
                }
                await SyncChangeSignatureAsync();
            }
        }

        /// <summary>Markdown block for a titled section; empty when there's nothing to show.</summary>
        internal static string Sec(string title, string value)
            => string.IsNullOrWhiteSpace(value)
                ? ""
                : $"\n\n**{title}:** {value.Trim()}";

        /// <summary>Soft-hide a reply from the ticket thread (history is preserved).</summary>
        private async Task DisableCommentAsync(TicketComment? comment)
        {
            // Only users with the TicketActivityDelete flag can hide replies.
            if (!CanDeleteTicketActivity)
            {
                // The permission check runs before the null check, so users without the flag get
                // the alert even when no comment was passed.
                ZendeRix.cs.MessageBox2.GetService().Alert(
                    "You don't have permission to delete ticket activity.",
                    "", Constants.MessageType.Notification);
                return;
            }
            if (comment == null) return;
            var result = await ZendeRix.cs.MessageBox2.GetService().ShowMD(
                "Disable this replay?", "Confirm", Constants.MessageBoxButton.YesNo);
            if (result != Constants.MessageBoxResult.Yes) return;

            // The flag is set on the passed comment before the save; if the save fails, the flag
            // stays set in memory.
            comment.IsDisabled = true;
            if (await SupportTicketHelper.SaveTicketAsync(Draft))
            {
                ZendeRix.cs.MessageBox2.GetService().ShowI("Reply disabled.", "", 2);
                // A full reload follows, then the ticket is reselected by Idx so the editor shows
                // the saved copy.
                await RefreshAsync();
                var updated = _all.FirstOrDefault(x => x.Idx == Draft.Idx);
                if (updated != null) SelectedTicket = updated;
            }
        }
        /// <summary>Soft-disable the ticket; requires the TicketDisable flag.</summary>
        private async Task DisableTicketAsync()
        {
            if (!CanDisableTicket)
            {
                ZendeRix.cs.MessageBox2.GetService().Alert(
                    "You don't have permission to disable tickets.",
                    "", Constants.MessageType.Notification);
                return;
            }
            // The null-conditional read treats a null draft the same as an unsaved one.
            if (string.IsNullOrEmpty(Draft?.Idx))
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("Nothing to disable.",
                    "", Constants.MessageType.Notification);
                return;
            }

            var result = await ZendeRix.cs.MessageBox2.GetService().ShowMD(
                "Disable this ticket? It will stay in the database with status disabled.",
                "Confirm", Constants.MessageBoxButton.YesNo);
            if (result != Constants.MessageBoxResult.Yes) return;

            // Only the ticket's Idx is sent; on success the editor resets to a new ticket before
            // the list reloads without it.
            if (await SupportTicketHelper.DisableTicketAsync(Draft.Idx))
            {
                ZendeRix.cs.MessageBox2.GetService().ShowI(
                    "Ticket disabled.", "", 2);
                NewTicket();
                await RefreshAsync();
            }
        }

        /// <summary>Called from tab when a row is clicked in the grid.</summary>
        public void ApplySelection(SupportTicketModel? t)
        {
            // When t is already selected the setter returns early, so the lines below still recopy
            // the row into Draft, which also discards unsaved edits when the same row is clicked
            // again.
            SelectedTicket = t;
            if (t != null)
            {
                Draft = t.ShallowCopy();
                Draft.RecomputeAutoTimes();
                // The staff checkboxes are ticked from the copied assignee list under the guard,
                // so the ticks do not rewrite AssignedStaffId.
                _syncingSearchControls = true;
                var selectedIds = (Draft.AssignedStaffId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                foreach (var proxy in AssignableStaffList)
                    proxy.IsSelected = selectedIds.Contains(proxy.Staff.id_staff_reg);
                _syncingSearchControls = false;
            }
        }
    }
}

/*
 * Backs a service-booking screen: a filtered booking list with status actions, plus a "new
 * booking" form with customer search, time slots and a resource legend. Filter setters and saves
 * funnel into LoadAsync, which coalesces overlapping reloads. Choosing a booking type rebuilds the
 * time slots and the resource list, which in turn refresh the legend. Date edits on Draft, and
 * changes to the picked slot, also refresh the legend. InitAsync must load Settings first, because
 * the types, slots and resources all read it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.VM.Settings;

namespace ZendeRix.VM.Services
{
    public partial class ServiceBookingVM : ObservableObject
    {
        #region Observable Properties

        [ObservableProperty]
        private bool isLoading;

        /// <summary>
        /// A type change also changes the room/table mode flags and the resource label, so those
        /// bindings are re-read here.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsRoomMode))]
        [NotifyPropertyChangedFor(nameof(IsTableMode))]
        [NotifyPropertyChangedFor(nameof(ShowResourceCombo))]
        [NotifyPropertyChangedFor(nameof(FormResourceLabel))]
        private BookingTypeOption selectedFormType;

        [ObservableProperty]
        private bool showNewPanel;

        [ObservableProperty]
        private bool isGridView;

        [ObservableProperty]
        private int totalCount;

        [ObservableProperty]
        private int todayCount;

        [ObservableProperty]
        private string availabilityText = "";

        [ObservableProperty]
        private bool customerSearchShow;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCustomer))]
        private Customer selectedCustomer;

        /// <summary>
        /// Filled from Settings.EnabledTypes in InitAsync, so ShowTypePicker is re-raised there by
        /// hand.
        /// </summary>
        public ObservableCollection<BookingTypeOption> FormTypes { get; } = new();
        public ObservableCollection<BookingResourceOption> FormResources { get; } = new();
        /// <summary>True when the staff enabled more than one booking type — the type picker row shows only then.</summary>
        public bool ShowTypePicker => FormTypes.Count > 1;
        /// <summary>
        /// Table ids picked on the floor map. Only when at least one is picked are they sent to the
        /// save as the resource list in table mode.
        /// </summary>
        public ObservableCollection<string> SelectedTables { get; } = new();

        [ObservableProperty]
        private string selectedTablesText = "";

        /// <summary>
        /// Passed to the save only in table mode; other modes send an empty floor id.
        /// </summary>
        [ObservableProperty]
        private string pickedFloorId = "";

        public ObservableCollection<string> SelectedRooms { get; } = new();

        [ObservableProperty]
        private string selectedRoomsText = "";

        [ObservableProperty]
        private string lastSavedToken = "";

        [ObservableProperty]
        private string lastSavedBookingNo = "";

        /// <summary>
        /// Starts from BookingSystemHelper.Settings and is replaced once InitAsync has loaded the
        /// settings.
        /// </summary>
        [ObservableProperty]
        private BookingSystemSettings settings = BookingSystemHelper.Settings;

        /// <summary>
        /// Replaced on every reset or save, not edited in place. OnDraftChanged moves the
        /// date-change handler to each new instance.
        /// </summary>
        [ObservableProperty]
        private ServiceBookingModel draft = new();

        [ObservableProperty]
        private string selectedTimeSlot = "";

        #endregion

        #region Collections

        public ObservableCollection<ServiceBookingModel> Bookings { get; } = new();
        public ObservableCollection<string> TimeSlots { get; } = new();
        /// <summary>
        /// "All" is placed before the statuses and is passed to the loader unchanged as the status
        /// filter.
        /// </summary>
        public List<string> StatusFilterOptions { get; } = new List<string> { "All" }
            .Concat(BookingStatuses.All).ToList();

        #endregion

        #region Filter Properties

        private DateTime? _fromDate = DateTime.Today;
        /// <summary>
        /// Each of the four filter setters reloads only on a real change. Rapid edits queue at most
        /// one extra load, because LoadAsync coalesces them.
        /// </summary>
        public DateTime? FromDate
        {
            get => _fromDate;
            set
            {
                if (_fromDate == value) return;
                _fromDate = value;
                OnPropertyChanged();
                _ = LoadAsync();
            }
        }

        private DateTime? _toDate = DateTime.Today.AddDays(7);
        public DateTime? ToDate
        {
            get => _toDate;
            set
            {
                if (_toDate == value) return;
                _toDate = value;
                OnPropertyChanged();
                _ = LoadAsync();
            }
        }

        private string _searchKey = "";
        public string SearchKey
        {
            get => _searchKey;
            set
            {
                if (_searchKey == value) return;
                _searchKey = value;
                OnPropertyChanged();
                _ = LoadAsync();
            }
        }

        private string _statusFilter = "All";
        public string StatusFilter
        {
            get => _statusFilter;
            set
            {
                if (_statusFilter == value) return;
                _statusFilter = value;
                OnPropertyChanged();
                _ = LoadAsync();
            }
        }

        #endregion

        #region Customer Search (form panel)

        [ObservableProperty]
        private IList<Customer> customerFilterList = new List<Customer>();

        private bool _allowCustomerSearch = true;
        private string _customerSearch = "";

        /// <summary>
        /// Setting the text runs the search unless _allowCustomerSearch is false. ApplyCustomer and
        /// ClearCustomer set it that way so their own assignment does not undo the pick.
        /// </summary>
        public string CustomerSearch
        {
            get => _customerSearch;
            set
            {
                if (_customerSearch == value) return;
                _customerSearch = value;
                OnPropertyChanged();
                OnCustomerSearch();
            }
        }

        /// <summary>
        /// A selected customer with an empty cosid counts as no customer.
        /// </summary>
        public bool HasCustomer => SelectedCustomer != null && !string.IsNullOrEmpty(SelectedCustomer.cosid);

        /// <summary>
        /// Typing treats the text as a free-form name: it goes into Draft.CustomerName, and any
        /// earlier pick is dropped. Matches are ranked in two groups. First come names starting
        /// with the input. Then come other names containing it, or a mobile or address containing
        /// it, or a cosid exactly equal to it. At most 30 are shown. Example: input "an" lists
        /// "Anna" before "Joan". Whitespace-only input hides the list.
        /// </summary>
        private void OnCustomerSearch()
        {
            if (!_allowCustomerSearch) return;
            if (Draft != null) Draft.CustomerName = CustomerSearch ?? "";
            if (SelectedCustomer != null) SelectedCustomer = null;

            string input = (CustomerSearch ?? "").Trim().ToLower();
            if (input.Length == 0)
            {
                CustomerFilterList = new List<Customer>();
                CustomerSearchShow = false;
                return;
            }

            var list = AccountsModel._allAccList._ActiveCustomerList;
            var source1 = list.Where(x => (x.cosname ?? "").ToLower().StartsWith(input));
            // The StartsWith(...) == false test keeps prefix matches out of this group, so no
            // customer appears twice.
            var source2 = list.Where(x =>
                (x.cosname ?? "").ToLower().StartsWith(input) == false &&
                ((x.cosname ?? "").ToLower().Contains(input) ||
                 (x.CusMob ?? "").ToLower().Contains(input) ||
                 (x.cosid ?? "").ToLower() == input ||
                 (x.CusAddress ?? "").ToLower().Contains(input)));

            CustomerFilterList = source1.Concat(source2).Take(30).ToList();
            CustomerSearchShow = true;
        }

        /// <summary>
        /// The text is set before SelectedCustomer so that the flag is still false while the setter
        /// runs. Otherwise the search would clear the selection. A null customer is ignored.
        /// </summary>
        public void ApplyCustomer(Customer c)
        {
            if (c == null) return;
            _allowCustomerSearch = false;
            CustomerSearch = c.cosname ?? "";
            _allowCustomerSearch = true;

            SelectedCustomer = c;
            if (Draft != null)
            {
                Draft.CustomerName = c.cosname ?? "";
                Draft.CustomerPhone = c.CusMob ?? "";
                Draft.CustomerId = c.cosid ?? "";
            }
            CustomerSearchShow = false;
        }

        /// <summary>
        /// Unlike typing an empty string, this also blanks the phone and id on Draft.
        /// </summary>
        private void ClearCustomer()
        {
            SelectedCustomer = null;
            _allowCustomerSearch = false;
            CustomerSearch = "";
            _allowCustomerSearch = true;
            if (Draft != null)
            {
                Draft.CustomerName = "";
                Draft.CustomerPhone = "";
                Draft.CustomerId = "";
            }
            CustomerFilterList = new List<Customer>();
            CustomerSearchShow = false;
        }

        /// <summary>
        /// Reads SettingsModel._PelbevanSet.lastcus after OpenCustomerAdd returns. If it is empty,
        /// nothing more happens. If not, it is cleared so it is not reused, and the accounts are
        /// reloaded before the matching customer is looked up.
        /// </summary>
        private async Task AddNewCustomerAsync()
        {
            CustomerSearchShow = false;
            PelbeVanHelper2.GetService().OpenCustomerAdd("", CustomerSearch?.Trim() ?? "");
            var newId = SettingsModel._PelbevanSet.lastcus;
            if (string.IsNullOrEmpty(newId)) return;
            SettingsModel._PelbevanSet.lastcus = "";
            await AccountsModel._allAccList.LoadAllAccounts();
            var c = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(x => x.cosid == newId);
            if (c != null) ApplyCustomer(c);
        }

        [JsonIgnore]
        public ICommand SelectCustomerBtn => new RelayCommand<Customer>(c => ApplyCustomer(c));

        [JsonIgnore]
        public ICommand CustomerClearBtn => new RelayCommand<object>(_ => ClearCustomer());

        [JsonIgnore]
        public IAsyncCommand CusAddNewBtn => new RelayCommandAsync(async _ => await AddNewCustomerAsync());

        #endregion

        #region Commands

        [JsonIgnore]
        public IAsyncCommand RefreshBtn => new RelayCommandAsync(async _ => await LoadAsync());

        [JsonIgnore]
        public ICommand NewBookingBtn => new RelayCommand<object>(_ => ToggleNewPanel());

        [JsonIgnore]
        public ICommand ListViewBtn => new RelayCommand<object>(_ => IsGridView = false);

        [JsonIgnore]
        public ICommand GridViewBtn => new RelayCommand<object>(_ => IsGridView = true);

        [JsonIgnore]
        public IAsyncCommand SaveBookingBtn => new RelayCommandAsync(async _ => await SaveBookingAsync());

        /// <summary>
        /// The five status commands discard the task. Errors are shown inside SetStatusAsync.
        /// </summary>
        [JsonIgnore]
        public ICommand ConfirmBtn => new RelayCommand<ServiceBookingModel>(b => _ = SetStatusAsync(b, "Confirmed"));

        [JsonIgnore]
        public ICommand CheckInBtn => new RelayCommand<ServiceBookingModel>(b => _ = SetStatusAsync(b, "CheckedIn"));

        [JsonIgnore]
        public ICommand CompleteBtn => new RelayCommand<ServiceBookingModel>(b => _ = SetStatusAsync(b, "Completed"));

        [JsonIgnore]
        public ICommand CancelBookingBtn => new RelayCommand<ServiceBookingModel>(b => _ = SetStatusAsync(b, "Cancelled"));

        [JsonIgnore]
        public ICommand NoShowBtn => new RelayCommand<ServiceBookingModel>(b => _ = SetStatusAsync(b, "NoShow"));

        #endregion

        #region Initialization

        /// <summary>
        /// Initialization is fire-and-forget. Until it finishes, the form holds the field defaults
        /// and an empty type list.
        /// </summary>
        public ServiceBookingVM()
        {
            _ = InitAsync();
        }

        /// <summary>
        /// Order matters. Settings must load before the types, slots and draft are built from them.
        /// Setting SelectedFormType already triggers OnSelectedFormTypeChanged, which builds slots
        /// and loads resources. ResetDraft then replaces Draft and picks the first slot, and the
        /// list loads last.
        /// </summary>
        private async Task InitAsync()
        {
            Settings = await BookingSystemHelper.LoadSettingsAsync(true);
            // This matches the saved value, so OnIsGridViewChanged does not write the settings
            // back.
            IsGridView = Settings.PreferGridView;

            // The accounts are loaded only when the CrmStatic customer list is empty.
            if (CrmStatic._customerList.AllCustomers.Count == 0)
                await AccountsModel._allAccList.LoadAllAccounts();

            FormTypes.Clear();
            foreach (var key in Settings.EnabledTypes)
                FormTypes.Add(new BookingTypeOption { Key = key, Display = Settings.DisplayNameFor(key) });
            OnPropertyChanged(nameof(ShowTypePicker));
            SelectedFormType = FormTypes.FirstOrDefault();

            BuildTimeSlots();
            ResetDraft();
            await LoadAsync();
        }

        /// <summary>
        /// Re-runs the whole initialization, so the types, slots and draft are rebuilt and any form
        /// in progress is reset.
        /// </summary>
        public Task ReloadSettingsAsync() => InitAsync();

        /// <summary>Loads the current type's resources (the active rooms, or the admin's resource list).</summary>
        private async Task LoadFormResourcesAsync(string key)
        {
            FormResources.Clear();
            if (key == "Room")
            {
                // The admin's resource list is a fallback only when no active rooms exist.
                var rooms = await RoomHelper.LoadActiveRoomsAsync();
                if (rooms.Count > 0)
                {
                    foreach (var r in rooms)
                        FormResources.Add(new BookingResourceOption { Name = r.RoomNo, Detail = r.Detail });
                    await RefreshAvailabilityAsync();
                    return;
                }
            }
            // Non-room types always use the settings list, and a null Settings gives no resources.
            // Both paths end with a legend refresh.
            foreach (var r in Settings?.ResourcesFor(key) ?? new List<string>())
                FormResources.Add(new BookingResourceOption { Name = r });
            await RefreshAvailabilityAsync();
        }

        /// <summary>
        /// Only the date fields matter here. Slot changes refresh through OnSelectedTimeSlotChanged
        /// instead.
        /// </summary>
        private void DraftOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "BookingDate" || e.PropertyName == "EndDate")
                _ = RefreshAvailabilityAsync();
        }

        /// <summary>
        /// Uses the selected type's working hours and slot length, with defaults of 09:00–21:00 and
        /// 30 minutes. Example: 09:00 to 21:00 in 30-minute steps gives 24 slots, the last at
        /// 20:30. If the end is not after the start, the loop adds nothing, so the start alone
        /// becomes the one slot.
        /// </summary>
        private void BuildTimeSlots()
        {
            TimeSlots.Clear();
            var cfg = Settings?.ConfigFor(SelectedFormType?.Key ?? "") ?? new BookingTypeConfig();
            if (!TimeSpan.TryParse(cfg.WorkStart, out var start)) start = new TimeSpan(9, 0, 0);
            if (!TimeSpan.TryParse(cfg.WorkEnd, out var end)) end = new TimeSpan(21, 0, 0);
            int step = cfg.SlotDurationMin > 0 ? cfg.SlotDurationMin : 30;

            var t = start;
            while (t < end)
            {
                TimeSlots.Add(FormatSlot(t));
                t = t.Add(TimeSpan.FromMinutes(step));
            }
            if (TimeSlots.Count == 0) TimeSlots.Add(FormatSlot(start));
        }

        /// <summary>
        /// Slots are 12-hour text with AM/PM, or 24-hour text when the culture has no AM/PM
        /// designators. ParseSlot must be able to read this format back.
        /// </summary>
        private static string FormatSlot(TimeSpan t) => (DateTime.Today + t).ToString(
            string.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AMDesignator)
            || string.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.PMDesignator)
                ? "HH:mm" : "hh:mm tt");

        /// <summary>
        /// Tries the current culture, then the invariant one. An empty or unreadable slot becomes
        /// 09:00, so a save or window calculation never fails on the slot text.
        /// </summary>
        private static TimeSpan ParseSlot(string slot)
        {
            if (DateTime.TryParse(slot, System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.None, out var dt))
                return dt.TimeOfDay;
            if (DateTime.TryParse(slot, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out dt))
                return dt.TimeOfDay;
            return new TimeSpan(9, 0, 0);
        }

        #endregion

        #region Property Change Hooks

        /// <summary>
        /// A null type is treated as key "". The current slot is kept when the new type's list
        /// still contains it. Otherwise the first slot is used, or "" when there are none.
        /// </summary>
        partial void OnSelectedFormTypeChanged(BookingTypeOption value)
        {
            if (Draft != null) Draft.BookingType = value?.Key ?? "";
            BuildTimeSlots();
            if (!TimeSlots.Contains(SelectedTimeSlot))
                SelectedTimeSlot = TimeSlots.FirstOrDefault() ?? "";
            _ = LoadFormResourcesAsync(value?.Key ?? "");
        }

        /// <summary>
        /// Writes the preference back only when it differs from Settings, so loading the saved
        /// value does not trigger a save.
        /// </summary>
        partial void OnIsGridViewChanged(bool value)
        {
            if (Settings == null || Settings.PreferGridView == value) return;
            Settings.PreferGridView = value;
            _ = BookingSystemHelper.SaveSettingsAsync(Settings);
        }

        /// <summary>
        /// Detaching from the old draft stops replaced drafts from refreshing the legend.
        /// </summary>
        partial void OnDraftChanged(ServiceBookingModel oldValue, ServiceBookingModel newValue)
        {
            if (oldValue != null) oldValue.PropertyChanged -= DraftOnPropertyChanged;
            if (newValue != null) newValue.PropertyChanged += DraftOnPropertyChanged;
        }

        partial void OnSelectedTimeSlotChanged(string value)
        {
            _ = RefreshAvailabilityAsync();
        }

        #endregion

        #region Actions

        /// <summary>
        /// Opening the panel clears the last saved token and number, so an earlier result is not
        /// shown on a fresh form.
        /// </summary>
        private void ToggleNewPanel()
        {
            ShowNewPanel = !ShowNewPanel;
            if (ShowNewPanel)
            {
                LastSavedToken = "";
                LastSavedBookingNo = "";
            }
        }

        /// <summary>
        /// DurationMin starts at 0, and the booking type follows the selected form type. The picked
        /// tables, rooms, floor and customer are all cleared.
        /// </summary>
        private void ResetDraft()
        {
            Draft = new ServiceBookingModel
            {
                BookingDate = DateTime.Today,
                DurationMin = 0,
                BookingType = SelectedFormType?.Key ?? ""
            };
            SelectedTimeSlot = TimeSlots.FirstOrDefault() ?? "";
            SelectedTables.Clear();
            SelectedTablesText = "";
            PickedFloorId = "";
            SelectedRooms.Clear();
            SelectedRoomsText = "";
            ClearCustomer();
        }

        /// <summary>Takes the tables picked on the floor map, or an empty list to clear them.</summary>
        public void SetPickedTables(IEnumerable<string> tableIds, string floorId)
        {
            SelectedTables.Clear();
            foreach (var id in tableIds ?? Enumerable.Empty<string>()) SelectedTables.Add(id);
            PickedFloorId = floorId ?? "";
            SelectedTablesText = string.Join(", ", SelectedTables);
            if (Draft != null && SelectedTables.Count > 0) Draft.Resource = SelectedTablesText;
        }

        /// <summary>Start/end of the table booking being made: the picked slot plus one slot length.</summary>
        public (DateTime Start, DateTime End) GetTableWindow()
        {
            var cfg = Settings?.ConfigFor("Table") ?? new BookingTypeConfig();
            var start = (Draft?.BookingDate.Date ?? DateTime.Today) + ParseSlot(SelectedTimeSlot);
            int step = cfg.SlotDurationMin > 0 ? cfg.SlotDurationMin : 30;
            return (start, start.AddMinutes(step));
        }

        /// <summary>
        /// Like SetPickedTables, but with no floor. An empty list leaves Draft.Resource unchanged.
        /// </summary>
        public void SetPickedRooms(IEnumerable<string> roomNos)
        {
            SelectedRooms.Clear();
            foreach (var r in roomNos ?? Enumerable.Empty<string>()) SelectedRooms.Add(r);
            SelectedRoomsText = string.Join(", ", SelectedRooms);
            if (Draft != null && SelectedRooms.Count > 0) Draft.Resource = SelectedRoomsText;
        }

        /// <summary>
        /// The check-out day is at least one day after check-in. Example with the default times:
        /// BookingDate D and EndDate D gives D 12:00 to D+1 11:00. EndDate D+3 gives D 12:00 to D+3
        /// 11:00.
        /// </summary>
        public (DateTime Start, DateTime End) GetRoomWindow()
        {
            var cfg = Settings?.ConfigFor("Room") ?? new BookingTypeConfig();
            var inDate = Draft?.BookingDate.Date ?? DateTime.Today;
            var outDate = (Draft?.EndDate.Date > inDate) ? Draft.EndDate.Date : inDate.AddDays(1);
            return (inDate + BookingSystemHelper.ParseHm(cfg.CheckInTime, new TimeSpan(12, 0, 0)),
                    outDate + BookingSystemHelper.ParseHm(cfg.CheckOutTime, new TimeSpan(11, 0, 0)));
        }

        public bool ShowResourceCombo => !IsTableMode && !IsRoomMode;
        public string FormResourceLabel => Settings?.ResourceLabelFor(SelectedFormType?.Key ?? "") ?? "";

        /// <summary>
        /// Room bookings keep their own time, because only non-room types take the time from the
        /// slot. A null resource list is sent when nothing is picked, and for every other type.
        /// </summary>
        private async Task SaveBookingAsync()
        {
            try
            {
                if (!IsRoomMode) Draft.BookingTime = ParseSlot(SelectedTimeSlot);

                System.Collections.Generic.List<string> resources = null;
                if (IsTableMode && SelectedTables.Count > 0)
                    resources = SelectedTables.ToList();
                else if (IsRoomMode && SelectedRooms.Count > 0)
                    resources = SelectedRooms.ToList();

                var (ok, msg) = await BookingSystemHelper.SaveBookingAsync(
                    Draft, resources, IsTableMode ? PickedFloorId : "");
                // On failure the helper's message is shown and the draft stays as entered, so the
                // user can correct it.
                if (!ok)
                {
                    MessageBox2.GetService().Show(msg, "");
                    return;
                }

                // The token and number are read before ResetDraft replaces Draft. Reversing these
                // steps would show the empty new draft's values.
                LastSavedToken = Settings.FormatToken(Draft.TokenNo);
                LastSavedBookingNo = Draft.BookingNo;
                ResetDraft();
                await LoadAsync();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Does nothing for a null booking or one already in that status. The local Status changes
        /// only when the helper reports success, so the row never shows a change that was not
        /// stored.
        /// </summary>
        private async Task SetStatusAsync(ServiceBookingModel b, string status)
        {
            if (b == null || b.Status == status) return;
            try
            {
                // Updates the whole multi-room group together; falls back to its own id for single bookings.
                var ids = (b.GroupIds != null && b.GroupIds.Count > 0) ? b.GroupIds : new List<int> { b.Id };
                if (await BookingSystemHelper.SetStatusAsync(ids, status)) b.Status = status;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        private bool _reloadPending;

        /// <summary>
        /// Any number of calls during a running load collapse into one follow-up load, which uses
        /// the filter values current at that time.
        /// </summary>
        public async Task LoadAsync()
        {
            // A call made while a load is running is queued and runs once that load ends.
            if (IsLoading) { _reloadPending = true; return; }
            IsLoading = true;
            try
            {
                var rows = await BookingSystemHelper.LoadBookingsAsync(FromDate, ToDate, SearchKey, StatusFilter);
                Bookings.Clear();
                foreach (var r in rows) Bookings.Add(r);

                TotalCount = rows.Count;
                // The today count leaves out cancelled and no-show bookings, while TotalCount
                // includes them.
                TodayCount = rows.Count(x => x.BookingDate.Date == DateTime.Today
                                             && x.Status != "Cancelled"
                                             && x.Status != "NoShow");
                _ = RefreshAvailabilityAsync();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("ServiceBookingVM.LoadAsync: " + ex.Message, "");
            }
            finally
            {
                IsLoading = false;
                if (_reloadPending) { _reloadPending = false; _ = LoadAsync(); }
            }
        }

        /// <summary>Resource legend — available / unavailable for the slot or dates picked
        /// in the 'New booking' form (room: the date range; others: each resource's duration).</summary>
        private async Task RefreshAvailabilityAsync()
        {
            try
            {
                var key = SelectedFormType?.Key ?? "";
                if (Draft == null || FormResources.Count == 0 || BookingSystemSettings.IsOpenEnded(key))
                {
                    AvailabilityText = "";
                    foreach (var r in FormResources) r.IsAvailable = true;
                    return;
                }
                var cfg = Settings.ConfigFor(key);
                bool isRoom = key == "Room";
                DateTime start, endMax;
                if (isRoom)
                {
                    start = Draft.BookingDate.Date + BookingSystemHelper.ParseHm(cfg.CheckInTime, new TimeSpan(12, 0, 0));
                    var last = Draft.EndDate.Date > Draft.BookingDate.Date ? Draft.EndDate.Date : Draft.BookingDate.Date.AddDays(1);
                    endMax = last + BookingSystemHelper.ParseHm(cfg.CheckOutTime, new TimeSpan(11, 0, 0));
                }
                else
                {
                    // A single busy query covers the longest resource duration, with 30 as the
                    // default when none is given. Each resource is then checked against its own
                    // duration, which is at least one minute.
                    start = Draft.BookingDate.Date + ParseSlot(SelectedTimeSlot);
                    var maxDur = FormResources.Select(r => Settings.DurationFor(key, r.Name)).DefaultIfEmpty(30).Max();
                    endMax = start.AddMinutes(Math.Max(maxDur, 1));
                }
                var busy = await BookingSystemHelper.GetResourceBusyAsync(start, endMax);
                foreach (var r in FormResources)
                {
                    var rEnd = isRoom ? endMax : start.AddMinutes(Math.Max(Settings.DurationFor(key, r.Name), 1));
                    // Names match without regard to case. A busy span overlaps when it starts
                    // before the resource's end and ends after the start. Example: a booking from
                    // 10:00 to 11:00 does not block a slot starting at 11:00.
                    r.IsAvailable = !busy.Any(b => string.Equals(b.Item1, r.Name, StringComparison.OrdinalIgnoreCase)
                                                   && b.Item2 < rEnd && b.Item3 > start);
                }
                int avail = FormResources.Count(x => x.IsAvailable);
                // Example: three free out of five gives "3/5" followed by the localized word.
                AvailabilityText = $"{avail}/{FormResources.Count} {Properties.language.lang.Available}";
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("ServiceBookingVM.RefreshAvailability: " + ex.Message, "");
            }
        }

        #endregion

        #region Computed Properties

        /// <summary>
        /// Both modes compare the type key exactly, case included. Any other key uses the resource
        /// combo.
        /// </summary>
        public bool IsRoomMode => SelectedFormType?.Key == "Room";
        public bool IsTableMode => SelectedFormType?.Key == "Table";

        #endregion
    }
}

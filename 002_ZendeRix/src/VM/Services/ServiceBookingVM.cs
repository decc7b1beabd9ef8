/*
 * Backs a booking page that lists bookings and edits one draft booking at a time, for whichever
 * business types the booking settings enable. The constructor starts InitAsync, which loads the
 * settings, fills the type list and selects a type, builds time slots and resources, resets the
 * draft and loads the list. The form edits Draft. OnDraftChanged subscribes to the current draft
 * so that date edits recompute resource availability and rental stock; changes to the slot or the
 * type do so as well. The customer and item pickers write into Draft, and guard flags let code set
 * their search text without starting a search. Saving, editing, status changes and invoice
 * conversion go through BookingSystemHelper and the invoice helpers, then reset the draft and
 * reload the list.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Properties.language;
using ZendeRix.VM.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Services
{
    /// <summary>Backs the Services → Booking page. One panel serves every business type; the type
    /// picker filters which types are offered and the resource label.</summary>
    public partial class ServiceBookingVM : ObservableObject
    {
        /// <summary>
        /// Also the re-entry guard for LoadAsync: while true, further calls only mark a pending
        /// reload.
        /// </summary>
        [ObservableProperty] bool isLoading;
        /// <summary>
        /// Starts from the helper's current settings; InitAsync replaces it with the copy it loads.
        /// </summary>
        [ObservableProperty] BookingSystemSettings settings = BookingSystemHelper.Settings;

        /// <summary>
        /// Filled from Settings.EnabledTypes in InitAsync; ShowTypePicker depends on its count.
        /// </summary>
        public ObservableCollection<BookingTypeOption> FormTypes { get; } = new ObservableCollection<BookingTypeOption>();
        /// <summary>
        /// Rebuilt on every type change by LoadFormResourcesAsync; RefreshAvailabilityAsync sets
        /// each option's IsAvailable.
        /// </summary>
        public ObservableCollection<BookingResourceOption> FormResources { get; } = new ObservableCollection<BookingResourceOption>();
        /// <summary>
        /// Changing the type raises the mode flags listed here and runs OnSelectedFormTypeChanged,
        /// which rebuilds the slots and resources.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsRoomMode))]
        [NotifyPropertyChangedFor(nameof(IsTableMode))]
        [NotifyPropertyChangedFor(nameof(IsRentalMode))]
        [NotifyPropertyChangedFor(nameof(IsStayMode))]
        [NotifyPropertyChangedFor(nameof(ShowResourceCombo))]
        [NotifyPropertyChangedFor(nameof(FormResourceLabel))]
        BookingTypeOption selectedFormType;   // null = no types configured

        // KOT-style booking item search (shared ItemsSearchLibrary list).
        [ObservableProperty] bool itemSearchShow;
        /// <summary>
        /// Typing runs OnItemSearchTextChanged; code that resets the text goes through SetItemText
        /// so that no search runs.
        /// </summary>
        [ObservableProperty] string itemSearchText = "";
        /// <summary>
        /// Holds at most 30 matches for the current search text.
        /// </summary>
        public ObservableCollection<BookingItemChoice> ItemSearchResults { get; } = new ObservableCollection<BookingItemChoice>();
        /// <summary>
        /// Kept unique by Uid; SyncDraftItems copies it into Draft.Items.
        /// </summary>
        public ObservableCollection<BookingItemLine> SelectedItems { get; } = new ObservableCollection<BookingItemLine>();
        /// <summary>
        /// Shown as "free/total" plus the localized word, or empty when availability does not
        /// apply.
        /// </summary>
        [ObservableProperty] string availabilityText = "";

        /// <summary>
        /// Room bookings prefer the active rooms from RoomHelper and fall back to the resource
        /// names in the settings when there are none; other types use the settings list directly.
        /// Both paths end with an availability refresh.
        /// </summary>
        async System.Threading.Tasks.Task LoadFormResourcesAsync(string key)
        {
            // Cleared first so that resources of the previous type never mix with the new ones.
            FormResources.Clear();
            if (key == "Room")
            {
                var rooms = await RoomHelper.LoadActiveRoomsAsync();
                if (rooms.Count > 0)
                {
                    foreach (var r in rooms)
                        FormResources.Add(new BookingResourceOption { Name = r.RoomNo, Detail = r.Detail });
                    await RefreshAvailabilityAsync();
                    return;
                }
            }
            // A null Settings or a key without a list leaves FormResources empty; the availability
            // refresh then clears the text.
            foreach (var r in Settings?.ResourcesFor(key) ?? new List<string>())
                FormResources.Add(new BookingResourceOption { Name = r });
            await RefreshAvailabilityAsync();
        }

        // Re-check availability and rental stock when the booking date or end date change.
        void DraftOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the two date fields matter here; other draft edits do not touch availability or
            // stock.
            if (e.PropertyName == nameof(ServiceBookingModel.BookingDate) || e.PropertyName == nameof(ServiceBookingModel.EndDate))
            {
                // Both run without being awaited; each catches and logs its own exceptions.
                RefreshAvailabilityAsync();
                RefreshItemStockAsync();
            }
        }

        /// <summary>
        /// Builds one time window for the current type and asks for every busy row in it, leaving
        /// out the booking being edited. It then marks each resource available when none of that
        /// resource's rows overlap the resource's own window.
        /// </summary>
        async System.Threading.Tasks.Task RefreshAvailabilityAsync()
        {
            try
            {
                var key = SelectedFormType?.Key ?? "";
                // With no draft, no resources or an open-ended type, every resource counts as free
                // and no count is shown.
                if (Draft == null || FormResources.Count == 0 || BookingSystemSettings.IsOpenEnded(key))
                {
                    AvailabilityText = "";
                    foreach (var r in FormResources) r.IsAvailable = true;
                    return;
                }
                var cfg = Settings.ConfigFor(key);
                bool isRoom = key == nameof(BookingTypes.Room);
                DateTime start, endMax;
                if (isRoom)
                {   // stay window: check-in (default 12) → check-out (default 11); a night stay when dates match
                    // Example: BookingDate on the 10th with an unparsable CheckInTime gives a
                    // start of the 10th at 12:00.
                    start = Draft.BookingDate.Date + BookingSystemHelper.ParseHm(cfg.CheckInTime, new TimeSpan(12, 0, 0));
                    // Example: an EndDate on or before the 10th is moved to the 11th; with the
                    // default check-out the window ends on the 11th at 11:00.
                    var end = Draft.EndDate.Date <= Draft.BookingDate.Date ? Draft.BookingDate.Date.AddDays(1) : Draft.EndDate.Date;
                    endMax = end + BookingSystemHelper.ParseHm(cfg.CheckOutTime, new TimeSpan(11, 0, 0));
                }
                else
                {   // per-resource duration measured from the slot; conservative max end across resources for the one query
                    start = Draft.BookingDate.Date + ParseSlot(SelectedTimeSlot);
                    // Example: durations of 30, 60 and 0 minutes give maxDur 60, so slot 10:00
                    // queries 10:00–11:00. The 30 only applies to an empty list, which the count
                    // check above rules out.
                    int maxDur = FormResources.Select(r => Settings.DurationFor(key, r.Name)).DefaultIfEmpty(30).Max();
                    // Math.Max keeps the window at least one minute long when the duration is zero
                    // or negative.
                    endMax = start.AddMinutes(Math.Max(maxDur, 1));
                }
                // Passing the edited booking's number stops that booking from marking its own
                // resources as busy.
                var busy = await BookingSystemHelper.GetResourceBusyAsync(start, endMax, EditingBooking?.BookingNo ?? "");
                foreach (var r in FormResources)
                {   // overlap uses each (resource,booking) row's own start..end so edited mixed bookings don't collapse to one window
                    // Rooms share the whole stay window; other resources use their own duration
                    // from the same start.
                    DateTime rEnd = isRoom ? endMax : start.AddMinutes(Math.Max(Settings.DurationFor(key, r.Name), 1));
                    // Half-open overlap with names compared case-insensitively. Example: start
                    // 10:00 and a 30-minute duration give rEnd 10:30, so a busy row from 10:30 to
                    // 11:00 does not clash, but one from 10:15 to 10:45 does.
                    r.IsAvailable = !busy.Any(b => string.Equals(b.Resource, r.Name, StringComparison.OrdinalIgnoreCase)
                                                   && b.From < rEnd && b.To > start);
                }
                // Example: 3 of 5 resources free gives "3/5" followed by lang.Available.
                int free = FormResources.Count(x => x.IsAvailable);
                AvailabilityText = $"{free}/{FormResources.Count} {lang.Available}";
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("ServiceBookingVM.RefreshAvailability: " + ex.Message, ""); }
        }

        /// <summary>
        /// The picker is hidden when zero or one type is enabled.
        /// </summary>
        public bool ShowTypePicker => FormTypes.Count > 1;
        public bool IsRoomMode => SelectedFormType?.Key == nameof(BookingTypes.Room);
        public bool IsTableMode => SelectedFormType?.Key == nameof(BookingTypes.Table);

        // ── Table multi-select ──
        public ObservableCollection<string> SelectedTables { get; } = new ObservableCollection<string>();
        [ObservableProperty] string selectedTablesText = "";
        [ObservableProperty] string pickedFloorId = "";
        /// <summary>
        /// Replaces the whole table selection; a null list clears it. Draft.Resource is overwritten
        /// only when at least one table is picked, so an empty pick leaves the previous value in
        /// place.
        /// </summary>
        public void SetPickedTables(IEnumerable<string> tableIds, string floorId)
        {   // plain names (e.g. "5,6")
            SelectedTables.Clear();
            foreach (var t in tableIds ?? Enumerable.Empty<string>()) SelectedTables.Add(t);
            PickedFloorId = floorId ?? "";
            SelectedTablesText = string.Join(", ", SelectedTables);
            if (Draft != null && SelectedTables.Count > 0) Draft.Resource = SelectedTablesText;

        }
        /// <summary>
        /// Example: BookingDate on the 10th, slot "07:30 PM" and SlotDurationMin 0 give 19:30–20:00
        /// on the 10th. Without a draft, today is used.
        /// </summary>
        public (DateTime Start, DateTime End) GetTableWindow()
        {   // booking date + slot offset, + config slot duration
            var cfg = Settings?.ConfigFor(nameof(BookingTypes.Table)) ?? new BookingTypeConfig();
            var start = (Draft?.BookingDate ?? DateTime.Today).Date + ParseSlot(SelectedTimeSlot);
            int dur = cfg.SlotDurationMin > 0 ? cfg.SlotDurationMin : 30;
            return (start, start.AddMinutes(dur));
        }

        // ── Room multi-select ──
        public ObservableCollection<string> SelectedRooms { get; } = new ObservableCollection<string>();
        [ObservableProperty] string selectedRoomsText = "";
        /// <summary>
        /// Same rules as SetPickedTables: a null list clears the selection, and Draft.Resource
        /// changes only for a non-empty pick.
        /// </summary>
        public void SetPickedRooms(IEnumerable<string> roomNos)
        {   // plain room numbers (e.g. "101,102")
            SelectedRooms.Clear();
            foreach (var r in roomNos ?? Enumerable.Empty<string>()) SelectedRooms.Add(r);
            SelectedRoomsText = string.Join(", ", SelectedRooms);
            if (Draft != null && SelectedRooms.Count > 0) Draft.Resource = SelectedRoomsText;
        }
        /// <summary>
        /// Repeats the room branch of RefreshAvailabilityAsync, but tolerates a null draft by using
        /// today and the next day.
        /// </summary>
        public (DateTime Start, DateTime End) GetRoomWindow()
        {   // same stay window the availability highlight uses
            var cfg = Settings?.ConfigFor(nameof(BookingTypes.Room)) ?? new BookingTypeConfig();
            var start = (Draft?.BookingDate ?? DateTime.Today).Date;
            var end = (Draft == null || Draft.EndDate.Date <= start) ? start.AddDays(1) : Draft.EndDate.Date;
            return (start + BookingSystemHelper.ParseHm(cfg.CheckInTime, new TimeSpan(12, 0, 0)),
                    end + BookingSystemHelper.ParseHm(cfg.CheckOutTime, new TimeSpan(11, 0, 0)));
        }

        /// <summary>
        /// Table, room and rental types pick their resources or items with their own controls, so
        /// the plain combo is hidden for them.
        /// </summary>
        public bool ShowResourceCombo => !IsTableMode && !IsRoomMode && !IsRentalMode;
        public string FormResourceLabel => Settings?.ResourceLabelFor(SelectedFormType?.Key ?? "") ?? "";
        /// <summary>
        /// Depends on the offered types, not the selected one; InitAsync raises it by hand after
        /// filling FormTypes.
        /// </summary>
        public bool ShowItemDetails => FormTypes.Any(t => t.Key == nameof(BookingTypes.Rental));
        public bool IsRentalMode => SelectedFormType?.Key == nameof(BookingTypes.Rental);
        /// <summary>
        /// Room and rental bookings run over a date range: SaveBookingAsync leaves BookingTime
        /// alone and EditBooking skips slot restore for them.
        /// </summary>
        public bool IsStayMode => IsRoomMode || IsRentalMode;

        // Rental item stock is per booking period — refresh whenever the item list or the date window changes.
        async System.Threading.Tasks.Task RefreshItemStockAsync()
        {
            // Runs only in rental mode and needs a draft for the date window.
            if (!IsRentalMode || Draft == null) return;
            try
            {
                // Works on a snapshot so a new search that clears ItemSearchResults during the
                // awaits does not disturb the loop.
                var rows = ItemSearchResults.ToList();
                if (rows.Count == 0) return;
                var (start, end) = GetRentalWindow();
                // Booked counts are requested only for rental items; other items show plain stock.
                var booked = await BookingSystemHelper.RentalBookedCountsAsync(
                    rows.Where(r => r.Item.porc == ItemsType.Rental).Select(r => r.Item.UID), start, end,
                    EditingBooking?.BookingNo ?? "");
                var stock = await BookingSystemHelper.GetStockForBookingAsync(rows.Select(r => r.Item.UID));
                foreach (var row in rows)
                {
                    // A UID missing from the result counts as 0. Example: stock 5 with 2 booked
                    // shows "Stock: 3"; with 7 booked the value is clamped to 0; up to three
                    // decimals are printed.
                    double s = stock.GetValueOrDefault(row.Item.UID);
                    if (row.Item.porc == ItemsType.Rental) s -= booked.GetValueOrDefault(row.Item.UID);
                    row.FreeText = $"{lang.Stock}: {Math.Max(0, s):0.###}";
                }
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("ServiceBookingVM.RefreshItemStock: " + ex.Message, ""); }
        }

        (DateTime Start, DateTime End) GetRentalWindow()
        {
            // Reads Draft without a null check; the only caller returns early when Draft is null.
            // EndDate is used as it stands, with no move to the next day.
            var cfg = Settings?.ConfigFor(nameof(BookingTypes.Rental)) ?? new BookingTypeConfig();
            return (Draft.BookingDate.Date + BookingSystemHelper.ParseHm(cfg.CheckInTime, new TimeSpan(12, 0, 0)),
                    Draft.EndDate.Date + BookingSystemHelper.ParseHm(cfg.CheckOutTime, new TimeSpan(11, 0, 0)));
        }

        /// <summary>Called when a booking line is picked. Sale items become a plain line right away;
        /// rental items get the caller to ask for the pricing mode first (returns true so it can do so).</summary>
        public bool BeginItemPick(ItemsSearchLibrary item)
        {
            // Closes the dropdown and clears the text through SetItemText so no new search runs.
            ItemSearchShow = false;
            SetItemText("");
            // A null UID is compared as an empty string, the same way AddItem stores it.
            if (SelectedItems.Any(i => i.Uid == (item.UID ?? "")))
            {
                MessageBox2.GetService().ShowI("This item is already added", "", 2);
                return false;                       // duplicate - nothing to do
            }
            // Uses the nested Item's type when present, otherwise the search row's own. Rental
            // items return true so that the caller can ask for the pricing mode and then call
            // ApplyRental.
            if ((item.Item?.porc ?? item.porc) == ItemsType.Rental) return true;   // ask Per Day / Units
            AddItem(item, false);
            return false;
        }
        /// <summary>
        /// A result marked as sale adds a plain line. Otherwise a rental line is added and the
        /// pricing mode and window are copied into Draft; setting the dates fires
        /// DraftOnPropertyChanged, which refreshes availability and stock.
        /// </summary>
        public void ApplyRental(ItemsSearchLibrary item, BookingRentalResult result)
        {
            SetItemText("");
            if (result.IsSale) { AddItem(item, false); return; }   // rental tile converted to plain sale
            AddItem(item, true);
            if (Draft == null) return;
            Draft.RentPer = result.Per;
            Draft.RentUnits = result.Units;
            Draft.BookingDate = result.Start;   // the booking's actual rental window
            Draft.EndDate = result.End;
        }

        /// <summary>
        /// Repeats the duplicate check because ApplyRental reaches this without passing through
        /// BeginItemPick.
        /// </summary>
        void AddItem(ItemsSearchLibrary item, bool isRental)
        {
            string uid = item.UID ?? "";
            if (SelectedItems.Any(i => i.Uid == uid)) return;
            SelectedItems.Add(new BookingItemLine(uid, item.Name ?? "", isRental));
            SyncDraftItems();
        }
        public void RemoveItem(BookingItemLine line)
        {
            // A null line or one not in the list changes nothing.
            if (line == null || !SelectedItems.Remove(line)) return;
            SyncDraftItems();
            // Rental pricing stays on the draft only while at least one rental line remains.
            if (Draft != null && !SelectedItems.Any(i => i.IsRental)) { Draft.RentPer = ""; Draft.RentUnits = 0; }
        }
        /// <summary>
        /// Clears the search, its results and every selected line, then resets the draft's rental
        /// pricing.
        /// </summary>
        public void ClearItem()
        {
            SetItemText("");
            ItemSearchShow = false;
            ItemSearchResults.Clear();
            SelectedItems.Clear();
            SyncDraftItems();
            if (Draft == null) return;
            Draft.RentPer = "";
            Draft.RentUnits = 0;
        }
        /// <summary>
        /// Draft.Items gets a new List built from the lines, and the single-item fields take the
        /// first line, or empty strings when there is none.
        /// </summary>
        void SyncDraftItems()
        {
            if (Draft == null) return;
            Draft.Items = SelectedItems.ToList();
            Draft.ItemUid = SelectedItems.FirstOrDefault()?.Uid ?? "";
            Draft.ItemName = SelectedItems.FirstOrDefault()?.Name ?? "";
        }
        /// <summary>
        /// A UID not found in the shared search list counts as not rental.
        /// </summary>
        static bool IsRentalUid(string uid) => ItemsModel._itemList.ItemSearchList.Any(x => x.UID == uid && x.porc == ItemsType.Rental);
        /// <summary>
        /// The flag is raised only around the assignment, so OnItemSearchTextChanged skips exactly
        /// this change.
        /// </summary>
        void SetItemText(string text) { _suppressItemSearch = true; ItemSearchText = text ?? ""; _suppressItemSearch = false; }

        /// <summary>
        /// A new command object is built on every read of the property, as with the other command
        /// properties here.
        /// </summary>
        [property: System.Text.Json.Serialization.JsonIgnore]
        public ICommand RemoveItemBtn => new RelayCommand<BookingItemLine>(RemoveItem);

        /// <summary>
        /// Ignores null rows and rows with CanEdit false. ResetDraft must run first because it
        /// replaces Draft and clears customer and items; the type is set before the fields are
        /// copied because its change handler rebuilds the slots and resources and writes
        /// Draft.BookingType.
        /// </summary>
        public void EditBooking(ServiceBookingModel row)
        {
            if (row == null || !row.CanEdit) return;
            ResetDraft();
            EditingBooking = row;
            LastSavedToken = "";
            LastSavedBookingNo = "";
            ShowNewPanel = true;
            var ft = FormTypes.FirstOrDefault(t => t.Key == row.BookingType);
            // If the row's type is no longer enabled, the current type stays selected.
            if (ft != null) SelectedFormType = ft;
            Draft.BookingNo = row.BookingNo;
            Draft.TokenNo = row.TokenNo;
            Draft.TokenPrefix = row.TokenPrefix;
            Draft.Status = row.Status;
            Draft.Notes = row.Notes;
            Draft.Resource = row.Resource;
            // These date assignments fire the draft handler, which refreshes availability and
            // stock for the restored window.
            Draft.BookingDate = row.BookingDate;
            Draft.EndDate = row.EndDate;
            if (!IsStayMode)
            {   // keep a slot that drifted off the current grid (settings changed later) selectable instead of blanking the panel
                var slot = FormatSlot(row.BookingTime);
                if (!TimeSlots.Contains(slot)) TimeSlots.Add(slot);
                SelectedTimeSlot = slot;
            }
            // The pickers are rebuilt from the comma-separated Resource, which writes it back
            // joined with ", ".
            if (IsTableMode) SetPickedTables(SplitResources(row.Resource), row.FloorId);
            else if (IsRoomMode) SetPickedRooms(SplitResources(row.Resource));
            LoadCustomerForEdit(row);
            // The rental flag is taken from the current catalog, not from the saved line.
            foreach (var i in row.Items)
                SelectedItems.Add(new BookingItemLine(i.Uid, i.Name, IsRentalUid(i.Uid)));
            // Lines are added directly rather than through AddItem, so one sync copies them all
            // into the draft.
            SyncDraftItems();
            // Rental pricing is restored after the items because ResetDraft cleared it.
            Draft.RentPer = row.RentPer;
            Draft.RentUnits = row.RentUnits;
            Draft.AdvanceAmount = row.AdvanceAmount;
        }

        // Restore the customer text/tile on edit - a booked phone/walk-in name isn't in the account list, so don't let OnCustomerSearch wipe the Draft.
        void LoadCustomerForEdit(ServiceBookingModel row)
        {
            // An account is used only when the row has a CustomerId that is still in the active
            // customer list.
            var known = string.IsNullOrEmpty(row.CustomerId) ? null
                : AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(x => x.cosid == row.CustomerId);
            if (known != null) ApplyCustomer(known);
            else { _allowCustomerSearch = false; CustomerSearch = row.CustomerName; _allowCustomerSearch = true; }
            // Name and phone from the booking win over what ApplyCustomer copied from the account;
            // the id is kept only for a known account.
            Draft.CustomerName = row.CustomerName;
            Draft.CustomerPhone = row.CustomerPhone;
            Draft.CustomerId = known != null ? row.CustomerId : "";
        }

        /// <summary>
        /// Example: " 5, 6,," becomes ["5", "6"]; null gives an empty list.
        /// </summary>
        static List<string> SplitResources(string resources)
            => (resources ?? "").Split(',').Select(r => r.Trim()).Where(r => r.Length > 0).ToList();

        // ── Customer (tags)
        [ObservableProperty] IList<Customer> customerFilterList = new List<Customer>();
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCustomer))]
        Customer selectedCustomer;
        [ObservableProperty] bool customerSearchShow;
        string _customerSearch = "";
        bool _allowCustomerSearch = true;
        public string CustomerSearch
        {
            get { return _customerSearch; }
            // Every change to the text runs OnCustomerSearch synchronously.
            set { if (_customerSearch != value) { _customerSearch = value; OnPropertyChanged(); OnCustomerSearch(); } }
        }
        /// <summary>
        /// A selected customer with an empty cosid does not count.
        /// </summary>
        public bool HasCustomer => SelectedCustomer != null && !string.IsNullOrEmpty(SelectedCustomer.cosid);
        /// <summary>
        /// Typed text becomes the draft's customer name and drops any selected account. Names that
        /// start with the key come first, then names, phones or addresses containing it, or an
        /// exact id; at most 30 in all. Example: key "an" lists "Anil" before "Jonathan".
        /// </summary>
        void OnCustomerSearch()
        {
            if (!_allowCustomerSearch) return;
            if (Draft != null) Draft.CustomerName = CustomerSearch ?? "";
            if (SelectedCustomer != null) SelectedCustomer = null;
            var k = (CustomerSearch ?? "").Trim().ToLower();
            if (k.Length == 0) { CustomerFilterList = new List<Customer>(); CustomerSearchShow = false; return; }
            var all = AccountsModel._allAccList._ActiveCustomerList;
            var starts = all.Where(x => (x.cosname ?? "").ToLower().StartsWith(k));
            // Leaves out the names that start with the key so that no customer appears twice.
            var contains = all.Where(x => !(x.cosname ?? "").ToLower().StartsWith(k)
                && ((x.cosname ?? "").ToLower().Contains(k) || (x.CusMob ?? "").ToLower().Contains(k)
                || (x.cosid ?? "").ToLower() == k || (x.CusAddress ?? "").ToLower().Contains(k)));
            CustomerFilterList = starts.Concat(contains).Take(30).ToList();
            CustomerSearchShow = true;
        }
        /// <summary>
        /// Ignores null. The flag stops the CustomerSearch setter from searching and from clearing
        /// the selection that is set just after it.
        /// </summary>
        public void ApplyCustomer(Customer c)
        {
            if (c == null) return;
            _allowCustomerSearch = false;
            CustomerSearch = c.cosname ?? "";
            _allowCustomerSearch = true;
            SelectedCustomer = c;
            if (Draft != null) { Draft.CustomerName = c.cosname ?? ""; Draft.CustomerPhone = c.CusMob ?? ""; Draft.CustomerId = c.cosid ?? ""; }
            CustomerSearchShow = false;
        }
        /// <summary>
        /// Clears the selection, the text without a search, the draft's customer fields and the
        /// dropdown.
        /// </summary>
        void ClearCustomer()
        {
            SelectedCustomer = null;
            _allowCustomerSearch = false;
            CustomerSearch = "";
            _allowCustomerSearch = true;
            if (Draft != null) { Draft.CustomerName = ""; Draft.CustomerPhone = ""; Draft.CustomerId = ""; }
            CustomerFilterList = new List<Customer>();
            CustomerSearchShow = false;
        }
        /// <summary>
        /// After OpenCustomerAdd returns, the new customer's id is read from lastcus; an empty
        /// value means nothing is applied. The accounts are reloaded so that the new id can be
        /// found in the active list.
        /// </summary>
        async System.Threading.Tasks.Task AddNewCustomerAsync()
        {
            CustomerSearchShow = false;
            PelbeVanHelper2.GetService().OpenCustomerAdd("", CustomerSearch?.Trim() ?? "", false);
            // read the new cosid back from lastcus, reload the cache, and select it.
            var newId = SettingsModel._PelbevanSet.lastcus;
            if (string.IsNullOrEmpty(newId)) return;
            // Cleared so that a later add cannot pick up the same id again.
            SettingsModel._PelbevanSet.lastcus = "";
            await AccountsModel._allAccList.LoadAllAccounts();
            var c = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(x => x.cosid == newId);
            if (c != null) ApplyCustomer(c);
        }
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand SelectCustomerBtn => new RelayCommand<Customer>(ApplyCustomer);
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand CustomerClearBtn => new RelayCommand<object>(_ => ClearCustomer());
        [property: System.Text.Json.Serialization.JsonIgnore] public IAsyncCommand CusAddNewBtn => new RelayCommandAsync(async _ => await AddNewCustomerAsync());

        // ── Dynamic Property

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FormTitle))]
        ServiceBookingModel editingBooking;
        /// <summary>
        /// Shows "new" while no booking is being edited, otherwise the edit label with the booking
        /// number.
        /// </summary>
        public string FormTitle => EditingBooking == null ? lang.NewBooking : $"{lang.Edit} · {EditingBooking.BookingNo}";

        [ObservableProperty] bool showNewPanel;
        [ObservableProperty] bool isGridView;                       // grid ⇄ list of the booking datagrid; flipped by the toolbar toggle
        /// <summary>
        /// Set only after a new booking is saved; cleared when the panel opens or an edit starts.
        /// </summary>
        [ObservableProperty] string lastSavedToken = "";
        [ObservableProperty] string lastSavedBookingNo = "";
        /// <summary>
        /// Replacing Draft runs OnDraftChanged, which moves the PropertyChanged subscription to the
        /// new object.
        /// </summary>
        [ObservableProperty] ServiceBookingModel draft = new ServiceBookingModel();
        /// <summary>
        /// Holds text in the FormatSlot format; ParseSlot turns it back into a time.
        /// </summary>
        [ObservableProperty] string selectedTimeSlot = "";
        [ObservableProperty] int totalCount;
        /// <summary>
        /// Counts bookings dated today, leaving out cancelled and no-show ones.
        /// </summary>
        [ObservableProperty] int todayCount;

        public ObservableCollection<ServiceBookingModel> Bookings { get; } = new ObservableCollection<ServiceBookingModel>();
        public ObservableCollection<string> TimeSlots { get; } = new ObservableCollection<string>();
        /// <summary>
        /// "All" comes first, followed by every status from BookingStatuses.All; the chosen string
        /// goes to LoadBookingsAsync.
        /// </summary>
        public List<string> StatusFilterOptions { get; } = new List<string> { "All" }.Concat(BookingStatuses.All).ToList();

        /// <summary>
        /// The list starts on the range from today to seven days ahead.
        /// </summary>
        DateTime? _fromDate = DateTime.Today, _toDate = DateTime.Today.AddDays(7);
        string _searchKey = "", _statusFilter = "All";
        /// <summary>
        /// Each filter setter reloads without awaiting; LoadAsync merges calls that overlap.
        /// </summary>
        public DateTime? FromDate { get => _fromDate; set { if (_fromDate == value) return; _fromDate = value; OnPropertyChanged(); _ = LoadAsync(); } }
        public DateTime? ToDate { get => _toDate; set { if (_toDate == value) return; _toDate = value; OnPropertyChanged(); _ = LoadAsync(); } }
        public string SearchKey { get => _searchKey; set { if (_searchKey == value) return; _searchKey = value; OnPropertyChanged(); _ = LoadAsync(); } }
        public string StatusFilter { get => _statusFilter; set { if (_statusFilter == value) return; _statusFilter = value; OnPropertyChanged(); _ = LoadAsync(); } }

        /// <summary>
        /// InitAsync is not awaited, so the properties keep their defaults until it finishes.
        /// </summary>
        public ServiceBookingVM()
        {
            _ = InitAsync();
        }

        /// <summary>
        /// Order matters: settings before the types, the type before BuildTimeSlots, and slots and
        /// type before ResetDraft, which takes the first slot and the type key. The list loads
        /// last.
        /// </summary>
        async Task InitAsync()
        {
            Settings = await BookingSystemHelper.LoadSettingsAsync(true);
            IsGridView = Settings.PreferGridView;   // start in the page's remembered view; the toolbar toggle flips IsGridView directly
            // When that list is empty, the shared accounts are loaded once so the customer search
            // has data.
            if (CrmStatic._customerList.AllCustomers.Count == 0)     // page can open before any global account load - pull the list once so the customer search isn't empty
                await AccountsModel._allAccList.LoadAllAccounts();
            FormTypes.Clear();
            foreach (var k in Settings.EnabledTypes)
                FormTypes.Add(new BookingTypeOption { Key = k, Display = Settings.DisplayNameFor(k) });
            OnPropertyChanged(nameof(ShowTypePicker));
            OnPropertyChanged(nameof(ShowItemDetails));
            // Rental is preferred when offered, otherwise the first type; null when no type is
            // enabled.
            SelectedFormType = FormTypes.FirstOrDefault(t => t.Key == nameof(BookingTypes.Rental)) ?? FormTypes.FirstOrDefault();
            BuildTimeSlots();
            ResetDraft();
            await LoadAsync();
        }

        /// <summary>
        /// Reruns the whole start-up, so the types are rebuilt and the draft is reset.
        /// </summary>
        public System.Threading.Tasks.Task ReloadSettingsAsync() => InitAsync();

        /// <summary>
        /// Example: WorkStart "09:00", WorkEnd "11:00" and a 45-minute step give 09:00, 09:45 and
        /// 10:30, the last running past WorkEnd. When end is not after start the loop adds nothing,
        /// and the start alone is added.
        /// </summary>
        void BuildTimeSlots()
        {
            TimeSlots.Clear();
            var cfg = Settings?.ConfigFor(SelectedFormType?.Key ?? "") ?? new BookingTypeConfig();
            if (!TimeSpan.TryParse(cfg.WorkStart, out var start)) start = new TimeSpan(9, 0, 0);
            if (!TimeSpan.TryParse(cfg.WorkEnd, out var end)) end = new TimeSpan(21, 0, 0);
            int step = cfg.SlotDurationMin > 0 ? cfg.SlotDurationMin : 30;
            for (var t = start; t < end; t = t.Add(TimeSpan.FromMinutes(step))) TimeSlots.Add(FormatSlot(t));
            if (TimeSlots.Count == 0) TimeSlots.Add(FormatSlot(start));
        }

        // Display must match ParseSlot (CurrentCulture hh:mm tt, or HH:mm when the culture has no AM/PM designators).
        static string FormatSlot(TimeSpan t) => (DateTime.Today + t).ToString(
            string.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AMDesignator)
            || string.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.PMDesignator)
                ? "HH:mm" : "hh:mm tt");

        /// <summary>
        /// Tries the current culture, then the invariant one, and keeps only the time of day; empty
        /// or unreadable text gives 09:00.
        /// </summary>
        static TimeSpan ParseSlot(string slot)
        {
            if (DateTime.TryParse(slot, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var dt)) return dt.TimeOfDay;
            if (DateTime.TryParse(slot, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) return dt.TimeOfDay;
            return new TimeSpan(9, 0, 0);
        }

        void ToggleNewPanel()
        {
            // Opening clears the last-saved info and selects the rental type when it is offered.
            if (!ShowNewPanel)
            {
                LastSavedToken = "";
                LastSavedBookingNo = "";
                ShowNewPanel = true;
                // Default the panel to the rental type when it is offered.
                var room = FormTypes.FirstOrDefault(t => t.Key == nameof(BookingTypes.Rental));
                if (room != null) SelectedFormType = room;
                return;
            }
            // Closing during an edit discards the draft and leaves edit mode; closing a new
            // booking keeps its draft.
            if (EditingBooking != null) { ResetDraft(); EditingBooking = null; }
            ShowNewPanel = false;
        }

        /// <summary>
        /// Writes the slot time and item lines into the draft, passes the picked tables or rooms,
        /// then either updates the edited booking or saves a new one. Success resets the draft and
        /// reloads the list.
        /// </summary>
        async Task SaveBookingAsync()
        {
            try
            {
                if (!IsStayMode) Draft.BookingTime = ParseSlot(SelectedTimeSlot);   // stays have no time slot (reception sets times)
                SyncDraftItems();
                // Stays null when no table or room is picked or when the type uses neither.
                List<string> selected = null;
                if (IsTableMode && SelectedTables.Count > 0) selected = SelectedTables.ToList();
                else if (IsRoomMode && SelectedRooms.Count > 0) selected = SelectedRooms.ToList();
                string floor = IsTableMode ? PickedFloorId : "";
                var edited = EditingBooking;
                // Updates pass the edited row's GroupIds, the same set SetStatusAsync uses for one
                // booking.
                var (ok, err) = edited != null
                    ? await BookingSystemHelper.UpdateBookingAsync(Draft, edited.GroupIds, selected, floor, 0)
                    : await BookingSystemHelper.SaveBookingAsync(Draft, selected, floor, 0);
                // On failure the draft and panel stay as they are so the user can correct them.
                if (!ok) { MessageBox2.GetService().Show(err, ""); return; }
                if (edited == null)
                {
                    // Read before ResetDraft replaces Draft below.
                    LastSavedToken = Settings.FormatToken(Draft.TokenNo);
                    LastSavedBookingNo = Draft.BookingNo;
                }
                else
                {
                    EditingBooking = null;
                    ShowNewPanel = false;
                }
                ResetDraft();
                await LoadAsync();
            }
            catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "", 2); }
        }

        [property: System.Text.Json.Serialization.JsonIgnore]
        public IAsyncCommand SaveBookingBtn => new RelayCommandAsync(async _ => await SaveBookingAsync());

        /// <summary>
        /// Checks status first, then asks for confirmation, then checks invoice permission, and
        /// only after that opens the sales window and loads the booking into it.
        /// </summary>
        async Task ConvertToSaleAsync(ServiceBookingModel b)
        {
            if (b == null || string.IsNullOrEmpty(b.BookingNo)) return;
            try
            {
                // Completed, cancelled and no-show bookings are not converted.
                if (b.Status == nameof(BookingStatus.Completed)) { MessageBox2.GetService().ShowI(lang.ConvertBookingAlreadyDone, "", 2); return; }
                if (b.Status == nameof(BookingStatus.Cancelled) || b.Status == nameof(BookingStatus.NoShow)) { MessageBox2.GetService().ShowI(lang.ConvertBookingCancelled, "", 2); return; }
                if (await MessageBox2.GetService().ShowMD(lang.ConvertBookingConfirm, lang.ConvertToSale, MessageBoxButton.YesNo, MessageBoxImage.None, false, "", "", "") != MessageBoxResult.Yes) return;
                // Needs the invoice menu shown and a NewInvoice entry in it.
                if (!PelbevanPref._runtime.Menu.ShowInvoice || !PelbevanPref._runtime.Menu.Data.Any(x => x.Uri == MenuUri.NewInvoice))
                { MessageBox2.GetService().ShowI("You have no permission to access invoice", "", 2); return; }
                var invoice = new InvoiceMainDatas(SalesWindowType.Trading) { LinkedBookingNo = b.BookingNo };
                PelbeVanInvoiceHelper.ShowSalesWindow(invoice);
                await Task.Yield();                         // let the window construct first
                await LoadBookingIntoInvoiceAsync(invoice, b);
            }
            catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "", 2); }
        }

        /// <summary>
        /// Each line is loaded into the invoice's pending line, set to quantity one, given the
        /// booking dates and pricing when rental, then added to the list. Missing items show one
        /// message each and are skipped.
        /// </summary>
        static async Task LoadBookingIntoInvoiceAsync(InvoiceMainDatas invoice, ServiceBookingModel b)
        {   // each line lands only after it loaded; a deleted catalog item must not be added half-empty — report instead
            var customer = string.IsNullOrEmpty(b.CustomerId) ? null
                : AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(x => x.cosid == b.CustomerId);
            // An account customer is selected; otherwise the booked name is typed into the
            // invoice's customer search.
            if (customer != null) invoice.CustomerSelected = customer;
            else invoice.CustomerSearch = b.CustomerName ?? "";   // walk-in / phone name entered on the booking
            invoice.RentalAutoApply = true;   // rental dates are applied below from the booking window
            try
            {
                foreach (var line in b.Items)
                {
                    // Matched by uidx in the full item list.
                    var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == line.Uid);
                    if (item == null)
                    {
                        MessageBox2.GetService().ShowI(lang.BookedItemNotFound, "", 2);
                        continue;
                    }
                    await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(invoice, false, item.ShallowCopy(true));
                    invoice._InvoiceData.qty = 1;   // one of each booked item
                    if (invoice._InvoiceData.Porc == ItemsType.Rental)
                    {
                        invoice._InvoiceData.moreDetails.rent_start = b.BookingDate.Date;
                        invoice._InvoiceData.moreDetails.rent_end = b.EndDate.Date;
                        if (!string.IsNullOrEmpty(b.RentPer))   // saved pricing mode wins
                        {
                            invoice._InvoiceData.moreDetails.RentPer = b.RentPer;
                            invoice._InvoiceData.moreDetails.RentUnits = b.RentUnits;
                        }
                    }
                    // Adds the pending line, so the quantity and rental fields must be set before
                    // this call.
                    await PelbeVanInvoiceHelper.InvoiceDataToList(invoice);
                }
            }
            finally { invoice.RentalAutoApply = false; }
            // The deposit is applied only when there is an advance and an account customer.
            if (b.AdvanceAmount > 0 && customer != null) ApplyBookingAdvance(invoice, b);
        }

        // Full deposit applied, clamped so the advance never makes the balance negative (total can be reduced afterwards).
        // Only for account customers — the deposit is part of this invoice's payment.
        static void ApplyBookingAdvance(InvoiceMainDatas invoice, ServiceBookingModel b)
        {
            try
            {
                invoice.inputchenge();   // refresh totalSumRound
	                // Example: totalSumRound 800 and no current advance give maxAdv 800.
	                double maxAdv      = invoice.totalSumRound + invoice.Orderx.AdvanceAmount;   // deposit that brings the balance to 0.00
                // Example: a deposit of 1000 gives 800 and one of 300 gives 300; a negative maxAdv
                // gives 0 and nothing is applied.
                double applied = Math.Round(Math.Min(b.AdvanceAmount, Math.Max(0, maxAdv)), 2);
                if (applied <= 0) return;
                invoice.Orderx.AdvanceAmount = applied;
	                invoice.invPay.TAdv     = applied;   // set the Adv cell as well
	                invoice.inputchenge();       // recompute the paid total
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("ServiceBookingVM.ApplyBookingAdvance: " + ex.Message, ""); }
        }

        [property: System.Text.Json.Serialization.JsonIgnore] public IAsyncCommand RefreshBtn => new RelayCommandAsync(async _ => await LoadAsync());
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand NewBookingBtn => new RelayCommand<object>(_ => ToggleNewPanel());
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand ListViewBtn => new RelayCommand<object>(_ => IsGridView = false);
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand GridViewBtn => new RelayCommand<object>(_ => IsGridView = true);
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand EditBookingBtn => new RelayCommand<ServiceBookingModel>(EditBooking);
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand ConvertToSaleBtn => new RelayCommand<ServiceBookingModel>(b => _ = ConvertToSaleAsync(b));
        /// <summary>
        /// The status commands start SetStatusAsync without awaiting it.
        /// </summary>
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand ConfirmBtn => new RelayCommand<ServiceBookingModel>(b => _ = SetStatusAsync(b, nameof(BookingStatus.Confirmed)));
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand CheckInBtn => new RelayCommand<ServiceBookingModel>(b => _ = SetStatusAsync(b, nameof(BookingStatus.CheckedIn)));
        [property: System.Text.Json.Serialization.JsonIgnore]
        public ICommand CompleteBtn
        {
            get => new RelayCommand<ServiceBookingModel>(b => _ = SetStatusAsync(b, nameof(BookingStatus.Completed)));
        }
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand CancelBookingBtn => new RelayCommand<ServiceBookingModel>(b => _ = SetStatusAsync(b, nameof(BookingStatus.Cancelled)));
        [property: System.Text.Json.Serialization.JsonIgnore] public ICommand NoShowBtn => new RelayCommand<ServiceBookingModel>(b => _ = SetStatusAsync(b, nameof(BookingStatus.NoShow)));

        /// <summary>
        /// Assigns the new Draft first so that ClearCustomer and ClearItem clear its fields. The
        /// slot goes back to the first one, and the table and room picks are emptied.
        /// </summary>
        void ResetDraft()
        {
            Draft = new ServiceBookingModel { BookingDate = DateTime.Today, DurationMin = 0, BookingType = SelectedFormType?.Key ?? "" };
            SelectedTimeSlot = TimeSlots.FirstOrDefault() ?? "";
            SelectedTables.Clear(); SelectedTablesText = ""; PickedFloorId = "";
            SelectedRooms.Clear(); SelectedRoomsText = "";
            ClearCustomer();
            ClearItem();
        }

        /// <summary>
        /// Does nothing for a null booking or an unchanged status.
        /// </summary>
        async Task SetStatusAsync(ServiceBookingModel b, string status)
        {
            if (b == null || b.Status == status) return;
            try
            {   // a multi-room/table booking is one record per resource; update them all together
                // Uses the group's ids when present, otherwise the row's own id.
                var ids = b.GroupIds != null && b.GroupIds.Count > 0 ? b.GroupIds : new List<int> { b.Id };
                // The row shows the new status only when the helper reports success; the counts
                // are not recomputed here.
                if (await BookingSystemHelper.SetStatusAsync(ids, status)) b.Status = status;
            }
            catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "", 2); }
        }

        /// <summary>
        /// Set by calls that arrive during a load; LoadAsync clears it and runs one more load.
        /// </summary>
        bool _reloadPending;

        /// <summary>
        /// Example: three filter changes during a load lead to exactly one extra load once it ends.
        /// </summary>
        public async Task LoadAsync()
        {
            // A call that arrives while a load runs is queued and runs once that load ends.
            if (IsLoading) { _reloadPending = true; return; }
            IsLoading = true;
            try
            {
                var list = await BookingSystemHelper.LoadBookingsAsync(FromDate, ToDate, SearchKey, StatusFilter);
                // Rebuilt in the list's order, with no merging.
                Bookings.Clear();
                foreach (var b in list) Bookings.Add(b);
                TotalCount = list.Count;
                TodayCount = list.Count(x => x.BookingDate.Date == DateTime.Today && x.Status != nameof(BookingStatus.Cancelled) && x.Status != nameof(BookingStatus.NoShow));
                // Availability is rechecked because the bookings that make resources busy may have
                // changed.
                _ = RefreshAvailabilityAsync();
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("ServiceBookingVM.LoadAsync: " + ex.Message, ""); }
            finally
            {
                IsLoading = false;
                // The flag is cleared before the new load starts, so calls arriving during that
                // load can queue another.
                if (_reloadPending) { _reloadPending = false; _ = LoadAsync(); }
            }
        }

        /// <summary>
        /// Keeps the draft's type in step, rebuilds the slots for the new type's hours, keeps the
        /// selected slot when it is still on the grid and otherwise takes the first, then loads the
        /// resources without awaiting.
        /// </summary>
        partial void OnSelectedFormTypeChanged(BookingTypeOption value)
        {
            if (Draft != null) Draft.BookingType = value?.Key ?? "";
            BuildTimeSlots();
            if (!TimeSlots.Contains(SelectedTimeSlot)) SelectedTimeSlot = TimeSlots.FirstOrDefault() ?? "";
            _ = LoadFormResourcesAsync(value?.Key ?? "");
        }

        bool _suppressItemSearch;

        partial void OnItemSearchTextChanged(string value)
        {
            if (_suppressItemSearch) return;   // programmatic reset (e.g. after picking), not a search
            ItemSearchResults.Clear();
            // Example: "ab c" becomes "ABC" and is matched as a substring of ItemSearchCaps.
            var key = (value ?? "").Replace(" ", "").ToUpperInvariant();
            if (key.Length == 0) { ItemSearchShow = false; return; }
            // Batch rows are left out, rental mode shows only rental items, and at most 30 results
            // are taken.
            foreach (var item in ItemsModel._itemList.ItemSearchList
                .Where(x => !x.IsBatch && x.ItemSearchCaps.Contains(key))
                .Where(x => !IsRentalMode || (x.Item?.porc ?? x.porc) == ItemsType.Rental)   // stays are always rentals
                .Take(30))
                ItemSearchResults.Add(new BookingItemChoice { Item = item });
            ItemSearchShow = true;
            _ = RefreshItemStockAsync();   // free = stock − booked in the selected period
        }

        /// <summary>
        /// Saves only when the choice differs from the stored one; the save is not awaited.
        /// </summary>
        partial void OnIsGridViewChanged(bool value)
        {   // remember grid/list choice in the booking settings
            if (Settings == null || Settings.PreferGridView == value) return;
            Settings.PreferGridView = value;
            BookingSystemHelper.SaveSettingsAsync(Settings);
        }

        /// <summary>
        /// Moves the handler from the old draft to the new one so that date edits are heard only
        /// from the current draft.
        /// </summary>
        partial void OnDraftChanged(ServiceBookingModel oldValue, ServiceBookingModel newValue)
        {
            if (oldValue != null) oldValue.PropertyChanged -= DraftOnPropertyChanged;
            if (newValue != null) newValue.PropertyChanged += DraftOnPropertyChanged;
        }

        /// <summary>
        /// A new slot changes the start time, so availability is checked again.
        /// </summary>
        partial void OnSelectedTimeSlotChanged(string value) => _ = RefreshAvailabilityAsync();
    
}
}

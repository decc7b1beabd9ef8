using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Properties.language;


namespace ZendeRix.VM.Settings
{
    /// <summary>
    /// Editable row for the booking settings grid. Carries the pieces of
    /// <see cref="BookingTypeConfig"/> the UI edits (resources as a raw string
    /// the user types).
    /// </summary>
    public partial class BookingTypeRow : ObservableObject
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        public string ResourcePlaceholder { get; init; } = "";

        [ObservableProperty] private bool isEnabled;
        [ObservableProperty] private string resources = "";
        [ObservableProperty] private string customName = "";
        [ObservableProperty] private int slotDurationMin = 30;
        [ObservableProperty] private string workStart = "09:00";
        [ObservableProperty] private string workEnd = "21:00";
        [ObservableProperty] private int dailyLimit;
        [ObservableProperty] private int perSlotLimit;
        [ObservableProperty] private int advanceBookingDays = 30;
        [ObservableProperty] private string checkInTime = "12:00";
        [ObservableProperty] private string checkOutTime = "11:00";

        public bool IsCustom
        {
            // Ordinal, case-sensitive match against the Key set in BookingSettingsVM's
            // constructor.
            get { return Key == "Custom"; }
        }

        /// <summary>
        /// True for the room type, whose check-in/check-out window replaces
        /// the work-hours slot layout.
        /// </summary>
        public bool IsRoom
        {
            get { return Key == "Room"; }
        }

        /// <summary>
        /// True for the waitlist type, which is sequence-only — there is no
        /// range or slot to configure.
        /// </summary>
        public bool IsOpenEnded
        {
            get { return BookingSystemSettings.IsOpenEnded(Key); }
        }

        /// <summary>
        /// Per-resource durations (the name:minutes resource syntax) only make
        /// sense for fixed-duration range types — not the room and not the
        /// open-ended waitlist.
        /// </summary>
        public bool SupportsResourceDurations
        {
            get { return !(IsRoom || IsOpenEnded); }
        }

        /// <summary>
        /// Slot/work-hours fields are hidden for rooms.
        /// </summary>
        public bool ShowSlotFields
        {
            get { return !IsRoom; }
        }

        public void LoadFrom(BookingTypeConfig cfg)
        {
            IsEnabled = cfg.Enabled;
            Resources = cfg.ResourcesCsv;
            SlotDurationMin = cfg.SlotDurationMin;
            WorkStart = cfg.WorkStart;
            WorkEnd = cfg.WorkEnd;
            DailyLimit = cfg.DailyLimit;
            PerSlotLimit = cfg.PerSlotLimit;
            AdvanceBookingDays = cfg.AdvanceBookingDays;
            CheckInTime = cfg.CheckInTime;
            CheckOutTime = cfg.CheckOutTime;
            // CustomName lives on the header (CustomTypeName), set by the VM.
        }

        public BookingTypeConfig ToConfig()
        {
            // Normalises user input on save. A slot length of 0 or less becomes 30, and negative
            // limits or day counts become 0, e.g. DailyLimit -5 is saved as 0. Time strings pass
            // through unchanged.
            return new BookingTypeConfig
            {
                Enabled = IsEnabled,
                ResourcesCsv = Resources ?? "",
                SlotDurationMin = SlotDurationMin > 0 ? SlotDurationMin : 30,
                WorkStart = WorkStart,
                WorkEnd = WorkEnd,
                DailyLimit = Math.Max(0, DailyLimit),
                PerSlotLimit = Math.Max(0, PerSlotLimit),
                AdvanceBookingDays = Math.Max(0, AdvanceBookingDays),
                CheckInTime = CheckInTime,
                CheckOutTime = CheckOutTime,
            };
        }

        /// <summary>
        /// Returns an error message when this row is enabled but its working
        /// hours / access window isn't a valid time range; null otherwise.
        /// Rooms validate the check-in/check-out window, every other type the
        /// slot work window.
        /// </summary>
        public string? Validate()
        {
            // Disabled rows are never checked, so a disabled row can be saved with time text that
            // doesn't parse.
            if (!IsEnabled)
                return null;
            // Each field only has to parse as a TimeSpan, such as "09:00". The start and end are
            // not compared with each other.
            if (IsRoom
                ? (!TimeSpan.TryParse(CheckInTime, out _) || !TimeSpan.TryParse(CheckOutTime, out _))
                : (!TimeSpan.TryParse(WorkStart, out _) || !TimeSpan.TryParse(WorkEnd, out _)))
                return Label + ": " + lang.InvalidWorkingHours;
            return null;
        }
    }

    /// <summary>
    /// View model backing BookingSettingsPage — header settings (enable,
    /// token prefix/reset, custom type name) plus one editable row per
    /// booking type. Loads/saves the shared booking_system_settings row.
    /// </summary>
    public partial class BookingSettingsVM : ObservableObject
    {
        [ObservableProperty] private bool enabled = true;
        [ObservableProperty] private string tokenPrefix = "";
        [ObservableProperty] private bool resetTokenDaily = true;

        public ObservableCollection<BookingTypeRow> TypeRows { get; }

        public BookingSettingsVM()
        {
            TypeRows = new ObservableCollection<BookingTypeRow>
            {
                new BookingTypeRow
                {
                    Key = "JobCard", Label = lang.JobcardBooking,
                    ResourcePlaceholder = "Bay 1, Bay 2, ...",
                },
                new BookingTypeRow
                {
                    Key = "Table", Label = lang.TableBooking,
                    ResourcePlaceholder = "Table 1, Table 2:60, ...",
                },
                new BookingTypeRow
                {
                    Key = "Room", Label = lang.RoomBooking,
                    ResourcePlaceholder = "101, 102, 201, ...",
                },
                new BookingTypeRow
                {
                    Key = "Appointment", Label = lang.Appointment,
                    ResourcePlaceholder = "Dr. A:5, Dr. B:10, ...",
                },
                new BookingTypeRow
                {
                    Key = "Equipment", Label = lang.EquipmentBooking,
                    ResourcePlaceholder = "Unit 1:60, Unit 2, ...",
                },
                new BookingTypeRow
                {
                    Key = "Custom", Label = lang.CustomBookingType,
                    ResourcePlaceholder = "...",
                },
            };
            // Fire-and-forget load. LoadAsync catches its own exceptions, so the discarded task
            // cannot fault unobserved. Until it finishes, the rows show their field defaults.
            _ = LoadAsync();
        }

        /// <summary>
        /// JsonIgnore keeps the command properties out of JSON serialization of this view model.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => await SaveAsync());

        [JsonIgnore]
        public IAsyncCommand ReloadBtn => new RelayCommandAsync(async _ => await LoadAsync());

        public async Task LoadAsync()
        {
            try
            {
                // force: true asks the helper for fresh settings rather than reusing a cached
                // copy, so Reload shows what is actually stored.
                var s = await BookingSystemHelper.LoadSettingsAsync(force: true);
                Enabled = s.Enabled;
                TokenPrefix = s.TokenPrefix;
                ResetTokenDaily = s.ResetTokenDaily;
                foreach (var row in TypeRows)
                {
                    row.LoadFrom(s.ConfigFor(row.Key));
                    // Only the custom row carries a name. It comes from the header's
                    // CustomTypeName, not from the type config.
                    if (row.IsCustom)
                        row.CustomName = s.CustomTypeName;
                }
            }
            catch (Exception ex)
            {
                // A failed load is only logged. Every field keeps its default or its previous
                // value, and a later save would write those back.
                MessageBox2.GetService().Debug("BookingSettingsVM.LoadAsync: " + ex.Message);
            }
        }

        public async Task<bool> SaveAsync()
        {
            try
            {
                // Stops at the first enabled row whose times don't parse and shows only that
                // message. Nothing is saved unless every row passes.
                foreach (var row in TypeRows)
                {
                    string? err = row.Validate();
                    if (err != null)
                    {
                        MessageBox2.GetService().Show(err);
                        return false;
                    }
                }

                var settings = new BookingSystemSettings
                {
                    // The list-vs-grid preference is managed by booking_listview,
                    // not this page — don't let a save reset it.
                    PreferGridView = BookingSystemHelper.Settings.PreferGridView,
                    Enabled = Enabled,
                    TokenPrefix = TokenPrefix ?? "",
                    ResetTokenDaily = ResetTokenDaily,
                    CustomTypeName = TypeRows.First(r => r.IsCustom).CustomName ?? "",
                    TypeConfigs = TypeRows.ToDictionary(r => r.Key, r => r.ToConfig()),
                };
                // When the helper reports failure, the success message is skipped and false is
                // returned.
                if (!await BookingSystemHelper.SaveSettingsAsync(settings))
                    return false;
                MessageBox2.GetService().Show(lang.BookingSettingsSaved);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while saving is shown to the user and counts as a failed save.
                MessageBox2.GetService().ShowE(ex.Message);
                return false;
            }
        }
    }
}

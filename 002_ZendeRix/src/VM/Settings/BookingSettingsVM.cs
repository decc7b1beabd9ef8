/*
 * Edits the booking settings: BookingSettingsVM holds a fixed list of BookingTypeRow entries, one
 * per type key, and fills them from BookingSystemHelper when it is constructed and on reload. Each
 * row copies its BookingTypeConfig in with LoadFrom and back out with ToConfig, and exposes flags
 * derived from its Key for the XAML template to bind. Saving checks every row first and stops at
 * the first error. Only then does it build a new BookingSystemSettings keyed by row Key and hand
 * it to the helper.
 */
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Properties.language;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using lang = ZendeRix.Properties.language.lang;

namespace ZendeRix.VM.Settings;

// One row per booking type in the tab's list. Most properties are plain
// pass-throughs to the inner config; the few coming from the system
// definition (IsCustom/IsStay/IsOpenEnded) and the resource-list flag
// (UsesResourceList) are surfaced as computed properties so the XAML DataTemplate
// can bind them directly without another VM/converter layer.
public partial class BookingTypeRow : ObservableObject
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    // Example text for this type's resources box.
    public string ResourcePlaceholder { get; init; } = "";

    /// <summary>
    /// ShowRules reads IsEnabled, so this attribute raises its change notice with IsEnabled's. The
    /// flags computed from Key never need a notice, because Key is init-only.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRules))]
    private bool isEnabled;
    [ObservableProperty] private string resources = "";
    // Overrides the "Custom" type's display label (its built-in Label) for this
    // install, e.g. "Sauna". (BookingSystemSettings.CustomTypeName).
    [ObservableProperty] private string customName = "";
    [ObservableProperty] private int slotDurationMin = 30;
    [ObservableProperty] private string workStart = "09:00";
    [ObservableProperty] private string workEnd = "21:00";
    [ObservableProperty] private int dailyLimit;
    [ObservableProperty] private int perSlotLimit;
    [ObservableProperty] private int advanceBookingDays = 30;
    [ObservableProperty] private string checkInTime = "12:00";
    [ObservableProperty] private string checkOutTime = "11:00";

    public bool IsCustom => Key == "Custom";
    public bool IsStay => BookingTypes.IsStay(Key);
    public bool IsOpenEnded => BookingSystemSettings.IsOpenEnded(Key);
    /// <summary>
    /// Table rows are left out because their resources come from the floor plan (see
    /// ResourceSourceHint). Rental is left out because it is toggle-only.
    /// </summary>
    public bool UsesResourceList => Key != "Table" && !IsToggleOnly;
    public bool IsToggleOnly => Key == "Rental";
    public bool ShowRules => IsEnabled && !IsToggleOnly;
    public bool ShowStayFields => IsStay && !IsToggleOnly;
    public string ResourceSourceHint => Key == "Table"
        ? lang.TablesComeFromFloorPlan
        : "";
    public bool SupportsResourceDurations => UsesResourceList && !IsStay && !IsOpenEnded;
    public bool ShowSlotFields => !IsStay;

    /// <summary>
    /// CustomName is not part of BookingTypeConfig, so LoadAsync sets it separately for the Custom
    /// row.
    /// </summary>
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
    }

    /// <summary>
    /// Normalizes as it copies: null Resources becomes an empty string, and a slot duration of 0 or
    /// less becomes 30. Negative limits and advance days clamp to 0, so DailyLimit -5 is saved as
    /// 0. Time strings are copied as typed, which is why Validate runs before this.
    /// </summary>
    public BookingTypeConfig ToConfig() => new()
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

    // Called before save; returns an error string, or null when the row's
    // combination is valid.
    public string? Validate()
    {
        // A disabled row always passes, so leftover bad times in an unused type never block a
        // save.
        if (!IsEnabled) return null;
        // Stay types check only their check-in and check-out times, and the work-hours fields are
        // ignored. Both branches report failure with the same InvalidWorkingHours text, prefixed
        // by the row's Label.
        if (IsStay)
        {
            if (!TimeSpan.TryParse(CheckInTime, out _) || !TimeSpan.TryParse(CheckOutTime, out _))
                return Label + ": " + lang.InvalidWorkingHours;
            return null;
        }
        // Only the format is checked. "09:00" parses but "9am" does not, and nothing checks that
        // WorkStart comes before WorkEnd.
        if (!TimeSpan.TryParse(WorkStart, out _) || !TimeSpan.TryParse(WorkEnd, out _))
            return Label + ": " + lang.InvalidWorkingHours;
        return null;
    }


        /// <summary>
        /// True for the room type, whose check-in/check-out window replaces
        /// the work-hours slot layout.
        /// </summary>
        public bool IsRoom
        {
            get { return Key == "Room"; }
        }
}

public partial class BookingSettingsVM : ObservableObject
{
    /// <summary>
    /// The constructor fills this list with fixed Keys, and their order is the display and
    /// validation order. SaveAsync relies on it: First needs a Custom row, and ToDictionary throws
    /// if a Key repeats.
    /// </summary>
    public ObservableCollection<BookingTypeRow> TypeRows { get; }

    [ObservableProperty] private bool enabled = true;
    [ObservableProperty] private string tokenPrefix = "";
    [ObservableProperty] private bool resetTokenDaily = true;

    public BookingSettingsVM()
    {
        TypeRows = new ObservableCollection<BookingTypeRow>
        {
            new() { Key = "JobCard", Label = lang.JobcardBooking, ResourcePlaceholder = "Bay 1, Bay 2, ..." },
            new() { Key = "Table", Label = lang.TableBooking, ResourcePlaceholder = "Table 1, Table 2:60, ..." },
            new() { Key = "Room", Label = lang.RoomBooking, ResourcePlaceholder = "101, 102, 201, ..." },
            new() { Key = "Appointment", Label = lang.Appointment, ResourcePlaceholder = "Dr. A:5, Dr. B:10, ..." },
            new() { Key = "Equipment", Label = lang.EquipmentBooking, ResourcePlaceholder = "Unit 1:60, Unit 2, ..." },
            new() { Key = "Custom", Label = lang.CustomBookingType, ResourcePlaceholder = "..." },
            new() { Key = "Rental", Label = lang.RentalBooking, ResourcePlaceholder = "Item 1, Item 2, ..." },
        };
        // The task is discarded, so rows show their field defaults until loading finishes.
        // LoadAsync catches its own exceptions, so the discarded task does not fault.
        _ = LoadAsync();
    }

    /// <summary>
    /// Each read of this getter creates a new command object.
    /// </summary>
    [JsonIgnore]
    public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => await SaveAsync());
    [JsonIgnore]
    public IAsyncCommand ReloadBtn => new RelayCommandAsync(async _ => await LoadAsync());

    public async Task LoadAsync()
    {
        try
        {
            // A failure here only writes a debug message. If it happens partway through the loop,
            // earlier rows are already updated and later ones keep their old values.
            var s = await BookingSystemHelper.LoadSettingsAsync(force: true);
            Enabled = s.Enabled;
            TokenPrefix = s.TokenPrefix;
            ResetTokenDaily = s.ResetTokenDaily;
            foreach (var row in TypeRows)
            {
                row.LoadFrom(s.ConfigFor(row.Key));
                if (row.IsCustom) row.CustomName = s.CustomTypeName;
            }
        }
        catch (Exception ex) { MessageBox2.GetService().Debug("BookingSettingsVM.LoadAsync: " + ex.Message); }
    }

    public async Task<bool> SaveAsync()
    {
        try
        {
            foreach (var row in TypeRows)
            {
                // Validation runs in TypeRows order and shows only the first error. It returns
                // false before anything is written.
                var err = row.Validate();
                if (err != null)
                {
                    MessageBox2.GetService().ShowE(err);
                    return false;
                }
            }

            var s = new BookingSystemSettings
            {
                PreferGridView = BookingSystemHelper.Settings.PreferGridView,
                Enabled = Enabled,
                TokenPrefix = TokenPrefix ?? "",
                ResetTokenDaily = ResetTokenDaily,
                CustomTypeName = TypeRows.First(r => r.IsCustom).CustomName ?? "",
                TypeConfigs = TypeRows.ToDictionary(r => r.Key, r => r.ToConfig()),
            };
            // When the helper reports failure, the method returns false without showing the
            // success message.
            if (!await BookingSystemHelper.SaveSettingsAsync(s)) return false;
            MessageBox2.GetService().ShowS(lang.BookingSettingsSaved);
            return true;
        }
        catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message); return false; }
    }
}

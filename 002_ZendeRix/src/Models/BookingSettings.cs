/*
 * Holds the booking configuration, kept per booking type in TypeConfigs, and moves the older flat
 * single-type fields into it. ConfigFor creates a missing per-type entry on demand, so callers get
 * an instance they can edit in place. Normalize drops unknown type keys and fills every type's
 * config from the flat fields, but only when TypeConfigs starts empty. It then rebuilds
 * EnabledTypes from the configs, with Appointment as the fallback. Resources are comma-separated
 * "Name" or "Name:minutes" tokens, which ResourcesFor and DurationFor parse through
 * ParseResourceToken.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.Models
{
    /// <summary>Booking system settings (per-type configuration, resources, tokens).</summary>
    public class BookingSystemSettings
    {
        public Dictionary<string, BookingTypeConfig> TypeConfigs { get; set; } = new();

        // legacy fields
        public int DailyLimit { get; set; }
        public int PerSlotLimit { get; set; }
        public bool PreferGridView { get; set; }

        /// <summary>
        /// Reading this property goes through ConfigFor, so it can add a "Room" entry to
        /// TypeConfigs as a side effect.
        /// </summary>
        public bool IsRoomEnabled => ConfigFor("Room").Enabled;

        public BookingTypeConfig ConfigFor(string typeKey)
        {
            if (TypeConfigs == null) TypeConfigs = new Dictionary<string, BookingTypeConfig>();
            // A null key shares the "" entry, and a missing or null entry is replaced by a new
            // config that is stored, so later calls return the same instance and edits to it
            // persist.
            if (!TypeConfigs.TryGetValue(typeKey ?? "", out var c) || c == null) TypeConfigs[typeKey ?? ""] = c = new BookingTypeConfig();
            return c;
        }

        /// <summary>JobCard is an open-ended flow with no time slots. Everything else uses explicit intervals.</summary>
        public static bool IsOpenEnded(string typeKey) => typeKey == "JobCard";

        // legacy fields kept for back-compat and migration
        public bool Enabled { get; set; } = true;
        public string BookingTypeKey { get; set; } = "";
        public List<string> EnabledTypes { get; set; } = new();
        public Dictionary<string, string> ResourcesByType { get; set; } = new();
        public string CustomTypeName { get; set; } = "";
        public string TokenPrefix { get; set; } = "";
        public bool ResetTokenDaily { get; set; } = true;
        public int SlotDurationMin { get; set; } = 30;
        public string WorkStart { get; set; } = "09:00";
        public string WorkEnd { get; set; } = "21:00";
        public int AdvanceBookingDays { get; set; } = 30;
        public string CheckInTime { get; set; } = "12:00";
        public string CheckOutTime { get; set; } = "11:00";
        public string ResourcesCsv { get; set; } = "";

        public void Normalize()
        {
            EnabledTypes = (EnabledTypes ?? new List<string>()).Where(t => BookingTypes.All.Contains(t)).Distinct().ToList();
            ResourcesByType ??= new Dictionary<string, string>();
            TypeConfigs ??= new Dictionary<string, BookingTypeConfig>();

            // This must be read before the loop, because ConfigFor in the loop fills TypeConfigs
            // and the count would no longer be zero.
            bool needsMigration = TypeConfigs.Count == 0;
            // migrate legacy single-type config into the first enabled type so nothing is lost
            if (needsMigration && EnabledTypes.Count == 0)
                EnabledTypes.Add(BookingTypes.All.Contains(BookingTypeKey) ? BookingTypeKey : BookingTypes.Appointment);

            foreach (var t in BookingTypes.All)
            {
                var c = ConfigFor(t);
                if (needsMigration)
                {
                    c.Enabled = EnabledTypes.Contains(t);
                    // A non-blank per-type resource string wins; otherwise the shared ResourcesCsv
                    // is used.
                    c.ResourcesCsv = ResourcesByType.TryGetValue(t, out var r) && !string.IsNullOrWhiteSpace(r) ? r : (ResourcesCsv ?? "");
                    // A zero or negative legacy duration falls back to 30 minutes.
                    c.SlotDurationMin = SlotDurationMin > 0 ? SlotDurationMin : 30;
                    c.WorkStart = WorkStart; c.WorkEnd = WorkEnd;
                    c.DailyLimit = DailyLimit; c.PerSlotLimit = PerSlotLimit; c.AdvanceBookingDays = AdvanceBookingDays;
                    c.CheckInTime = CheckInTime; c.CheckOutTime = CheckOutTime;
                }
            }

            // keep legacy EnabledTypes in sync for any older code paths
            EnabledTypes = BookingTypes.All.Where(t => ConfigFor(t).Enabled).ToList();
            // At least one type is always enabled, so later code never sees an empty EnabledTypes.
            if (EnabledTypes.Count == 0) { ConfigFor(BookingTypes.Appointment).Enabled = true; EnabledTypes.Add(BookingTypes.Appointment); }
        }

        // ---------- helpers ----------

        public static (string Name, int? Dur) ParseResourceToken(string token)
        {
            token = (token ?? "").Trim();
            // Splitting at the last colon keeps earlier colons in the name, and c > 0 leaves a
            // token that starts with a colon whole.
            int c = token.LastIndexOf(':');
            // Only a positive integer counts as minutes: "Bay 2:45" gives ("Bay 2", 45), while
            // "Bay:0" and "Bay:x" come back whole with no duration.
            if (c > 0 && int.TryParse(token[(c + 1)..].Trim(), out int mn) && mn > 0)
                return (token[..c].Trim(), mn);
            return (token, null);
        }

        /// <summary>
        /// Blank tokens are dropped, so "A:20, ,B" yields [A, B].
        /// </summary>
        public List<string> ResourcesFor(string typeKey)
            => (ConfigFor(typeKey).ResourcesCsv ?? "").Split(',').Select(t => ParseResourceToken(t).Name).Where(x => x.Length > 0).ToList();

        /// <summary>Resolve booking duration in minutes: matching "Name:mins" token for a chosen resource, else the type-level Slot duration, else 30.
        /// Open-ended types (JobCard) always return 0 — no fixed length.</summary>
        public int DurationFor(string typeKey, string resource)
        {
            // This returns before ConfigFor, so asking about JobCard never adds an entry.
            if (IsOpenEnded(typeKey)) return 0;
            var c = ConfigFor(typeKey);
            resource = (resource ?? "").Trim();
            if (resource.Length > 0)
                foreach (var tok in (c.ResourcesCsv ?? "").Split(','))
                {
                    var (name, dur) = ParseResourceToken(tok);
                    // Only tokens that carry minutes can match, compared case-insensitively, and
                    // the first match wins: "bay 2" against "Bay 2:45" gives 45.
                    if (dur != null && string.Equals(name, resource, StringComparison.OrdinalIgnoreCase)) return dur.Value;
                }
            return c.SlotDurationMin > 0 ? c.SlotDurationMin : 30;
        }

        /// <summary>
        /// Custom shows CustomTypeName when it is not blank, and any unlisted key falls back to the
        /// generic bookings label.
        /// </summary>
        public string DisplayNameFor(string typeKey) => typeKey switch
        {
            BookingTypes.JobCard => ZendeRix.Properties.language.lang.JobcardBooking,
            BookingTypes.Table => ZendeRix.Properties.language.lang.TableBooking,
            BookingTypes.Appointment => ZendeRix.Properties.language.lang.Appointment,
            BookingTypes.Room => ZendeRix.Properties.language.lang.RoomBooking,
            BookingTypes.Equipment => ZendeRix.Properties.language.lang.EquipmentBooking,
            BookingTypes.Custom => string.IsNullOrWhiteSpace(CustomTypeName) ? ZendeRix.Properties.language.lang.CustomBookingType : CustomTypeName,
            BookingTypes.Rental => ZendeRix.Properties.language.lang.RentalBooking,
            _ => ZendeRix.Properties.language.lang.Bookings
        };

        /// <summary>Resource column header that matches the booking type.</summary>
        public string ResourceLabelFor(string typeKey) => typeKey switch
        {
            BookingTypes.JobCard      => ZendeRix.Properties.language.lang.ServiceBay,
            BookingTypes.Table        => ZendeRix.Properties.language.lang.TableNo,
            BookingTypes.Appointment  => ZendeRix.Properties.language.lang.StaffResource,
            BookingTypes.Room         => ZendeRix.Properties.language.lang.RoomNo,
            BookingTypes.Equipment    => ZendeRix.Properties.language.lang.EquipmentResource,
            _ => ZendeRix.Properties.language.lang.BookingResource
        };
        /// <summary>
        /// The prefix is joined directly, so prefix "T" and 7 give "T7", and an empty prefix gives
        /// "7".
        /// </summary>
        public string FormatToken(int tokenNo) => $"{TokenPrefix}{tokenNo}";
    }

    /// <summary>A line item in a booking; IsRental marks rented items.</summary>
    public sealed record BookingItemLine(string Uid, string Name, bool IsRental);
}

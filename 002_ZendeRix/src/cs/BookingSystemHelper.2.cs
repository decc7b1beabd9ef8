/*
 * Manages bookings stored in the service_booking table: it loads and caches the booking settings
 * JSON from pelbevan_pref, checks a new booking against date, capacity and resource-overlap rules,
 * gives it a queue token and a booking reference, and inserts one row per resource. The settings
 * live in a static field that all methods share, and the save, token and listing paths read it
 * through LoadSettingsAsync. Listing reads rows back and merges the rows that share a BookingNo
 * into one entry, while the month view counts distinct bookings per day. Status updates act
 * directly on row ids.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Properties.language;

namespace ZendeRix.cs
{
    /// <summary>
    /// Shared logic for the Booking System (Appointments / Venues / Rooms).
    /// Persists into the <c>service_booking</c> table.
    /// </summary>
    public static class BookingSystemHelper
    {
        /// <summary>Preference mode used in <c>pelbevan_pref</c>.</summary>
        public const string PrefMode = "BookingSettings";

        /// <summary>
        /// Process-wide settings cache. It stays null until LoadSettingsAsync, SaveSettingsAsync or
        /// Settings fills it. Settings returns a default instance when nothing has been loaded, and
        /// it neither reads the database nor calls Normalize.
        /// </summary>
        private static BookingSystemSettings _settings;
        public static BookingSystemSettings Settings => _settings ?? (_settings = new BookingSystemSettings());

        // ── Settings JSON ───────────────────────────────────────────
        public static async Task<BookingSystemSettings> LoadSettingsAsync(bool force = false)
        {
            // Without force, the cached instance is reused, so changes written to pelbevan_pref
            // outside SaveSettingsAsync are not seen until a forced reload.
            if (_settings != null && !force) return _settings;

            string json = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = '{PrefMode}';");

            // When the stored text is not valid JSON, _settings keeps whatever it held before, so
            // a forced reload over bad data leaves the previously cached settings in place.
            if (ZendeRixHelper.IsValidJson(json))
                _settings = Newtonsoft.Json.JsonConvert.DeserializeObject<BookingSystemSettings>(json);

            // The deserializer can return null, for example for the JSON literal null, so defaults
            // are substituted and normalized here.
            if (_settings == null) _settings = new BookingSystemSettings();
            _settings.Normalize();
            return _settings;
        }

        public static async Task<bool> SaveSettingsAsync(BookingSystemSettings settings)
        {
            // The cache is replaced before the write, so callers see the new values in memory even
            // when the database write fails. The method then returns false.
            _settings = settings ?? new BookingSystemSettings();
            _settings.Normalize();

            // The JSON is serialized from the normalized object, so what is stored matches the
            // cached settings.
            string json = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(_settings));
            return await PelbeVanDb.MySQLWorkAsync(
                PelbeVanDb.UpsertPelbevanPrefByMode(PrefMode, json));
        }

        // ── Booking numbers ──────────────────────────────────────────
        /// <summary>Next queue / token number for today (shown to staff &amp; the customer).</summary>
        public static async Task<int> GetNextTokenAsync()
        {
            var s = await LoadSettingsAsync();
            if (s.ResetTokenDaily)
            {
                // The count leaves out Appointments with a non-blank resource, because those take
                // per-resource tokens from GetNextResourceTokenAsync and never advance the shared
                // counter.
                string anyToday = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM `service_booking` WHERE DATE(`created_at`) = CURDATE() " +
                    "AND NOT (`BookingType` = 'Appointment' AND TRIM(`Resource`) <> '');");
                // The shared counter is zeroed only when no booking using the shared sequence has
                // been created today, so the first such booking of each day restarts the sequence. Any result other than "0",
                // including an empty one, skips the reset.
                if (anyToday == "0")
                {
                    // A null CounterPref becomes an empty string, so the reset targets the
                    // invoiceno row whose global_pref matches that value.
                    string cp = PelbeVanDb.MEs(SettingsModel._PelbevanSet.CounterPref ?? "");
                    await PelbeVanDb.MySQLWorkAsync(
                        $"UPDATE `invoiceno` SET `bookingtoken` = 0 WHERE `global_pref` = '{cp}';");
                }
            }

            // Takes the next token from the `invoiceno.bookingtoken` counter.
            if (int.TryParse(await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.bookingtoken, true), out int next)
                && next > 0)
                return next;

            // Fallback (counter unavailable)
            int.TryParse(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(MAX(`TokenNo`),0) FROM `service_booking` WHERE DATE(`created_at`) = CURDATE();"), out int max);
            // This fallback is reached when the counter returns a non-number or a value of 0 or
            // less. For example, if today's highest TokenNo is 7, the result is 8, and with no
            // rows today it is 0 + 1 = 1. Per-resource appointment tokens are included in this
            // MAX.
            return max + 1;
        }

        /// <summary>
        /// Next queue number <i>for this staff member</i>, today. Booking numbers reset per resource
        /// so each counter has its own queue.
        /// </summary>
        private static async Task<int> GetNextResourceTokenAsync(string typeKey, string resource, DateTime date)
        {
            // The scope is booking type, trimmed resource and the booked day, taken from
            // BookingTime rather than created_at. Each resource therefore numbers its own queue
            // per appointment day. For example, tokens 1 and 2 already on that date for the
            // resource give 3. A non-numeric result parses as 0, which gives 1.
            int.TryParse(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(MAX(`TokenNo`),0) FROM `service_booking` " +
                "WHERE `BookingType` = @Type AND `Resource` = @Res AND `BookingTime` >= @D AND `BookingTime` < DATE_ADD(@D, INTERVAL 1 DAY);",
                new Dictionary<string, object> { ["@Type"] = typeKey ?? "", ["@Res"] = (resource ?? "").Trim(), ["@D"] = date.ToString("yyyy-MM-dd") }), out int max);
            return max + 1;
        }

        /// <summary>Next invoice-style booking reference.</summary>
        public static async Task<string> GetNextBookingNoAsync()
        {
            // The booking counter is tried first. An empty result means no counter value was
            // produced.
            string bookRef = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.booking, true);
            // The row-count fallback yields, for example, "42" when 41 rows exist. A
            // multi-resource booking stores several rows, so it adds more than one to this count.
            if (string.IsNullOrEmpty(bookRef))
                // Fall back to counting rows when the counter is not configured.
                bookRef = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*)+1 FROM `service_booking`;");
            // The prefix and suffix are applied to whichever source produced the number.
            return ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.booking, bookRef);
        }

        /// <summary>
        /// Checks whether the given resource is already booked in an overlapping slot.
        /// </summary>
        private static async Task<bool> HasResourceConflictAsync(string resource, DateTime start, DateTime end)
        {
            // A blank resource never conflicts, so bookings without a resource are limited only by
            // the slot and daily capacity checks.
            if (string.IsNullOrWhiteSpace(resource)) return false;

            // The overlap test is half-open: existing start < new end and existing end > new
            // start. A booking ending at 10:00 and one starting at 10:00 do not clash. For a
            // zero-length booking at time t, only existing rows spanning strictly across t count,
            // so two zero-length bookings at the same t never clash. Cancelled and NoShow rows are
            // ignored, and Resource must match one stored row's value exactly.
            int.TryParse(await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM `service_booking` WHERE `Resource` = @Res " +
                "AND `BookingTime` < @End AND `EndTime` > @Start " +
                "AND `Status` NOT IN ('Cancelled','NoShow');",
                new Dictionary<string, object>
                {
                    ["@Res"]   = resource.Trim(),
                    ["@Start"] = start.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["@End"]   = end.ToString("yyyy-MM-dd HH:mm:ss"),
                }), out int count);
            return count > 0;
        }

        /// <summary>
        /// TimeSpan.TryParse accepts values such as "14:00". Null, empty or unparsable text returns
        /// the fallback.
        /// </summary>
        public static TimeSpan ParseHm(string value, TimeSpan fallback)
            => TimeSpan.TryParse(value, out var t) ? t : fallback;

        /// <summary>
        /// All active bookings overlapping the range, as (resource, start, end).
        /// </summary>
        public static async Task<List<(string resource, DateTime start, DateTime end)>> GetResourceBusyAsync(
            DateTime start, DateTime end)
        {
            // The same half-open overlap and status rules apply as in HasResourceConflictAsync,
            // but rows with an empty Resource are excluded.
            var list = new List<(string, DateTime, DateTime)>();
            const string sql =
                "SELECT `Resource`,`BookingTime`,`EndTime` FROM `service_booking` " +
                "WHERE `Resource` <> '' AND `BookingTime` < @End AND `EndTime` > @Start " +
                "AND `Status` NOT IN ('Cancelled','NoShow');";
            // Rows are streamed and copied into the list one by one, in the order the database
            // returns them.
            await foreach (var (res, s, e) in PelbeVanDb.MySQLStreamAsync(sql, r => (
                           r.GetString(r.GetOrdinal("Resource")),
                           r.GetDateTime(r.GetOrdinal("BookingTime")),
                           r.GetDateTime(r.GetOrdinal("EndTime"))),
                           "", new Dictionary<string, object>
                           {
                               ["@Start"] = start.ToString("yyyy-MM-dd HH:mm:ss"),
                               ["@End"]   = end.ToString("yyyy-MM-dd HH:mm:ss"),
                           }))
                list.Add((res, s, e));
            return list;
        }

        /// <summary>
        /// With a time, only bookings starting at exactly that date and time are counted. Without
        /// one, every booking whose BookingTime falls on that date is counted, so a multi-day stay
        /// counts only on its first day. COUNT(DISTINCT BookingNo) makes a multi-resource booking
        /// count once.
        /// </summary>
        private static async Task<int> CountActiveAsync(string typeKey, DateTime date, TimeSpan? time = null)
        {
            string where = time.HasValue
                ? $"SELECT COUNT(DISTINCT `BookingNo`) FROM `service_booking` WHERE `BookingType` = @Type AND `BookingTime` = '{date:yyyy-MM-dd} {time.Value:hh\\:mm\\:ss}' AND `Status` NOT IN ('Cancelled','NoShow')"
                : $"SELECT COUNT(DISTINCT `BookingNo`) FROM `service_booking` WHERE `BookingType` = @Type AND `BookingTime` >= '{date:yyyy-MM-dd}' AND `BookingTime` < DATE_ADD('{date:yyyy-MM-dd}', INTERVAL 1 DAY) AND `Status` NOT IN ('Cancelled','NoShow')";

            // A non-numeric result parses as 0, which lets the capacity check pass.
            int.TryParse(await PelbeVanDb.MySQLStringAsync($"{where};",
                new Dictionary<string, object> { ["@Type"] = typeKey ?? "" }), out int n);
            return n;
        }

        // ── Save ─────────────────────────────────────────────────────
        /// <summary>Creates a booking (or several bookings, one per assigned resource).</summary>
        public static async Task<(bool ok, string message)> SaveBookingAsync(
            ServiceBookingModel b,
            List<string> tables = null,
            string floorId = "")
        {
            // Checks run in this order: system enabled, customer name, not in the past, then the
            // type's advance window.
            var s = await LoadSettingsAsync();
            if (!s.Enabled)
                return (false, lang.BookingSystemDisabled);
            // The null-conditional covers a null booking here, so the later member accesses on b
            // never see null.
            if (string.IsNullOrWhiteSpace(b?.CustomerName))
                return (false, lang.EnterCustomerName);
            if (b.BookingDate.Date < DateTime.Today)
                return (false, lang.BookingPastDate);

            // A missing type becomes the first enabled type, or "Appointment" when none are
            // enabled.
            if (string.IsNullOrEmpty(b.BookingType))
                b.BookingType = s.EnabledTypes.FirstOrDefault() ?? "Appointment";

            var cfg = s.ConfigFor(b.BookingType);

            // For example, with 30 days set, today plus 30 is accepted and today plus 31 is
            // rejected. A value of 0 or less disables the check.
            if (cfg.AdvanceBookingDays > 0 && b.BookingDate.Date > DateTime.Today.AddDays(cfg.AdvanceBookingDays))
                return (false, string.Format(lang.BookingTooFarAhead, cfg.AdvanceBookingDays));

            DateTime start, end;

            if (b.BookingType == "Room")
            {
                // Room = stay from BookingDate to EndDate, with fixed check-in / check-out.
                if (b.EndDate.Date <= b.BookingDate.Date)
                    return (false, lang.InvalidCheckOut);
                // The check-in time defaults to 12:00 and the check-out time to 11:00 when the
                // settings text does not parse.
                b.BookingTime = ParseHm(cfg.CheckInTime, new TimeSpan(12, 0, 0));
                start = b.BookingDate.Date + b.BookingTime;
                end   = b.EndDate.Date + ParseHm(cfg.CheckOutTime, new TimeSpan(11, 0, 0));
                // For example, with defaults, a stay from day 1 to day 3 runs from day 1 12:00 to
                // day 3 11:00, which is 47 hours, so DurationMin = 2820. Rooms skip the per-slot
                // limit and are bounded only by the daily limit and resource overlap.
                b.DurationMin = (int)(end - start).TotalMinutes;
            }
            else if (BookingSystemSettings.IsOpenEnded(b.BookingType))
            {
                // Table / Restaurant = a reservation with no fixed length (one point in time).
                b.EndDate = b.BookingDate.Date;
                // Start and end are the same instant, so the overlap check flags only existing
                // bookings that span strictly across that moment.
                b.DurationMin = 0;
                start = b.BookingAt;
                end   = start;

                // The per-slot count uses the exact BookingTime, so bookings at 19:00 and 19:15
                // fall into different slots.
                if (cfg.PerSlotLimit > 0 && await CountActiveAsync(b.BookingType, b.BookingDate, b.BookingTime)
                        >= cfg.PerSlotLimit)
                    return (false, lang.BookingSlotFull);
            }
            else
            {
                b.EndDate = b.BookingDate.Date;
                // The duration is looked up with b.Resource as passed in, before any table list is
                // applied below.
                b.DurationMin = s.DurationFor(b.BookingType, b.Resource);
                start = b.BookingAt;
                end   = start.AddMinutes(b.DurationMin);

                // Slot capacity applies to every booking type, including Appointments, so a
                // "PerSlotLimit" of N never lets an (N+1)th appointment into the same slot.
                if (cfg.PerSlotLimit > 0 && await CountActiveAsync(b.BookingType, b.BookingDate, b.BookingTime)
                        >= cfg.PerSlotLimit)
                    return (false, lang.BookingSlotFull);
            }

            // Daily capacity for the whole day
            if (cfg.DailyLimit > 0 && await CountActiveAsync(b.BookingType, b.BookingDate) >= cfg.DailyLimit)
                return (false, lang.BookingDayFull);

            // ── Resources: one booking per assigned resource ──
            // For Tables / Rooms the caller may pass the selected tables explicitly.
            var resources = (tables != null && (b.BookingType == "Table" || b.BookingType == "Room"))
                ? tables.Select(t => (t ?? "").Trim()).Where(t => t.Length > 0).Distinct().ToList()
                : new List<string>();
            // When no usable tables are given, the list holds b.Resource, possibly an empty
            // string. The conflict loop and the insert loop therefore always run at least once.
            // Tables are only used for Table and Room types, and they are trimmed, blanks dropped
            // and duplicates removed.
            if (resources.Count == 0)
                resources = new List<string> { b.Resource ?? "" };

            // Every resource is checked before anything is inserted. The first conflict ends the
            // save with no rows written.
            foreach (var res in resources)
                if (await HasResourceConflictAsync(res, start, end))
                    return (false, res + ": " + lang.RoomNotAvailable);

            // For example, tables "T1" and "T2" become "T1, T2". This joined value feeds the
            // per-resource token key, while each row stores only its own resource.
            b.Resource = string.Join(", ", resources.Where(r => r.Length > 0));

            // Each booking has TWO distinct identities:
            //   • BookingNo — a unique receipt reference for the whole booking.
            //   • TokenNo   — the queue the staff and the customer read off the screen.
            // For appointments with a resource the queue is per-resource; everything else
            // uses the shared token sequence.
            if (b.BookingType == "Appointment" && !string.IsNullOrWhiteSpace(b.Resource))
                b.TokenNo = await GetNextResourceTokenAsync(b.BookingType, b.Resource, b.BookingDate);
            else
                b.TokenNo = await GetNextTokenAsync();

            // One BookingNo is shared by every row of this booking, which is what
            // LoadBookingsAsync and GetMonthCountsAsync group on.
            b.BookingNo = await GetNextBookingNoAsync();
            // TokenPrefix is set on the model only and is not part of the insert.
            // LoadBookingsAsync applies the current settings' prefix when reading rows back.
            b.TokenPrefix = s.TokenPrefix ?? "";

            // CustomerId is stored in moredetails JSON. LoadBookingsAsync extracts it with
            // ->>'$.CustomerId'.
            string more = Newtonsoft.Json.JsonConvert.SerializeObject(new { CustomerId = b.CustomerId ?? "", FloorId = floorId ?? "" });
            const string sql =
                "INSERT INTO `service_booking` (`BookingNo`,`TokenNo`,`BookingType`,`CustomerName`," +
                "`CustomerPhone`,`BookingTime`,`EndTime`,`DurationMin`,`Resource`,`Status`,`Notes`,`moredetails`) " +
                "VALUES (@BookingNo,@TokenNo,@BookingType,@CustomerName,@CustomerPhone,@BookingTime," +
                "@EndTime,@DurationMin,@Resource,@Status,@Notes,@More);";

            // With &=, a failed insert does not stop the remaining ones. The result is false if
            // any insert failed, and rows already inserted stay.
            bool ok = true;
            foreach (var res in resources)
                ok &= await PelbeVanDb.MySQLWorkAsync(sql, new Dictionary<string, object>
                {
                    ["@BookingNo"]     = b.BookingNo,
                    ["@TokenNo"]       = b.TokenNo,
                    ["@BookingType"]   = b.BookingType,
                    ["@CustomerName"]  = b.CustomerName.Trim(),
                    ["@CustomerPhone"] = b.CustomerPhone ?? "",
                    ["@BookingTime"]   = start.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["@EndTime"]       = end.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["@DurationMin"]   = b.DurationMin,
                    ["@Resource"]      = res,
                    ["@Status"]        = string.IsNullOrEmpty(b.Status) ? "Pending" : b.Status,
                    ["@Notes"]         = b.Notes ?? "",
                    ["@More"]          = more,
                });

            // The success message is empty, and any failed insert maps to the generic error text.
            return ok ? (true, "") : (false, lang.SomethingWentWrong);
        }

        // ── List ─────────────────────────────────────────────────────
        public static async Task<bool> SetStatusAsync(int id, string status) =>
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `service_booking` SET `Status` = @Status WHERE `id` = @Id;",
                new Dictionary<string, object> { ["@Status"] = status, ["@Id"] = id });

        /// <summary>
        /// This overload updates several rows at once, such as the GroupIds that LoadBookingsAsync
        /// collects for one merged booking.
        /// </summary>
        public static async Task<bool> SetStatusAsync(List<int> ids, string status)
        {
            // Null or empty input returns false without touching the database.
            if (ids == null || ids.Count == 0) return false;
            // A single id uses the parameterized single-row overload.
            if (ids.Count == 1) return await SetStatusAsync(ids[0], status);

            // The ids are integers joined as, for example, "3,7,9" to form the IN list.
            string inList = string.Join(",", ids);
            return await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `service_booking` SET `Status` = @Status WHERE `id` IN (" + inList + ");",
                new Dictionary<string, object> { ["@Status"] = status });
        }

        public static async Task<List<ServiceBookingModel>> LoadBookingsAsync(
            DateTime? from, DateTime? to, string search = "", string status = "")
        {
            // Settings supply the token prefix and the type display name for every row.
            var s = await LoadSettingsAsync();
            var rows = new List<ServiceBookingModel>();

            // "1=1" lets each optional filter be appended with a leading AND.
            string where = "WHERE 1=1";
            var p = new Dictionary<string, object>();
            if (from.HasValue)
            {
                // Overlap, not just start: a multi-week stay must appear in every week it covers.
                where += " AND `EndTime` > @From";
                // The filter uses the date only, so it compares against midnight. A booking ending
                // exactly at midnight on the from date is left out.
                p["@From"] = from.Value.ToString("yyyy-MM-dd");
            }
            if (to.HasValue)
            {
                where += " AND `BookingTime` < DATE_ADD(@To, INTERVAL 1 DAY)";
                // Adding one day makes the to date inclusive of its whole day.
                p["@To"] = to.Value.ToString("yyyy-MM-dd");
            }
            // A blank value or "All" means no status filter.
            if (!string.IsNullOrWhiteSpace(status) && status != "All")
            {
                where += " AND `Status` = @Status";
                p["@Status"] = status;
            }
            if (!string.IsNullOrWhiteSpace(search))
            {
                where += " AND (`BookingNo` LIKE @Search OR `CustomerName` LIKE @Search " +
                         "OR `CustomerPhone` LIKE @Search OR `Resource` LIKE @Search OR `Notes` LIKE @Search " +
                         "OR CAST(`TokenNo` AS CHAR) LIKE @Search)";
                // The term is wrapped in % for substring matching. TokenNo is cast to text in the
                // SQL so a numeric search can match it.
                p["@Search"] = "%" + search.Trim() + "%";
            }

            // Ordering by BookingTime and then TokenNo puts each day's queue in token order. A
            // missing CustomerId in the JSON yields ''.
            string sql =
                "SELECT `id`,`BookingNo`,`TokenNo`,`BookingType`,`CustomerName`,`CustomerPhone`," +
                "`BookingTime`,`EndTime`,`DurationMin`,`Resource`,`Status`,`Notes`,`created_at`, " +
                "COALESCE(`moredetails`->>'$.CustomerId','') AS `CustomerId` " +
                $"FROM `service_booking` {where} ORDER BY `BookingTime` ASC, `TokenNo` ASC;";

            await foreach (var m in PelbeVanDb.MySQLStreamAsync(sql, r =>
            {
                // BookingTime is split into BookingDate and BookingTime, and EndTime supplies
                // EndDate.
                var at = r.GetDateTime(r.GetOrdinal("BookingTime"));
                var end = r.GetDateTime(r.GetOrdinal("EndTime"));
                return new ServiceBookingModel
                {
                    Id = r.GetInt32(r.GetOrdinal("id")),
                    BookingNo = r.GetString(r.GetOrdinal("BookingNo")),
                    TokenNo = r.GetInt32(r.GetOrdinal("TokenNo")),
                    TokenPrefix = s.TokenPrefix ?? "",
                    BookingType = r.GetString(r.GetOrdinal("BookingType")),
                    TypeDisplay = s.DisplayNameFor(r.GetString(r.GetOrdinal("BookingType"))),
                    CustomerName = r.GetString(r.GetOrdinal("CustomerName")),
                    CustomerPhone = r.GetString(r.GetOrdinal("CustomerPhone")),
                    CustomerId = r.GetString(r.GetOrdinal("CustomerId")),
                    BookingDate = at.Date,
                    BookingTime = at.TimeOfDay,
                    EndDate = end.Date,
                    DurationMin = r.GetInt32(r.GetOrdinal("DurationMin")),
                    Resource = r.GetString(r.GetOrdinal("Resource")),
                    Status = r.GetString(r.GetOrdinal("Status")),
                    Notes = r.GetString(r.GetOrdinal("Notes")),
                    CreatedAt = r.GetDateTime(r.GetOrdinal("created_at")),
                };
            }, "", p))
                rows.Add(m);

            // A multi-resource booking is stored as one row per resource sharing one booking
            // number. Collapse those siblings back into one entry for display, merging their
            // resources. Rows without a booking number stay on their own.
            var merged = new List<ServiceBookingModel>();
            // Rows with an empty BookingNo get a unique "#row{id}" key so they never merge with
            // each other. GroupBy keeps the first-seen order, so the sorted order is preserved.
            foreach (var group in rows.GroupBy(r => string.IsNullOrEmpty(r.BookingNo) ? $"#row{r.Id}" : r.BookingNo))
            {
                // The first row of each group represents the booking. All fields except Resource
                // and GroupIds come from it.
                var first = group.First();
                first.GroupIds = group.Select(r => r.Id).ToList();

                // Resources are merged only for groups of two or more rows, and blanks and
                // duplicates are removed.
                if (first.GroupIds.Count > 1)
                    first.Resource = string.Join(", ", group
                        .Select(r => (r.Resource ?? "").Trim())
                        .Where(x => x.Length > 0)
                        .Distinct());

                merged.Add(first);
            }

            return merged;
        }

        /// <summary>Bookings per day for the given month (for the month-view indicators).</summary>
        public static async Task<Dictionary<DateTime, int>> GetMonthCountsAsync(DateTime month)
        {
            // The month is the half-open range [first of month, first of next month).
            var first = new DateTime(month.Year, month.Month, 1);
            var next = first.AddMonths(1);

            // One booking can span several days (a multi-week stay), and a multi-resource booking
            // is stored as one row per resource, so count distinct bookings (by BookingNo) per day.
            var groupsPerDay = new Dictionary<DateTime, HashSet<string>>();

            // Any booking that overlaps the month is read. Cancelled and NoShow rows are excluded.
            string sql = "SELECT `id`, `BookingNo`, `BookingTime`, `EndTime`, `BookingType` FROM `service_booking` " +
                         $"WHERE `BookingTime` < '{next:yyyy-MM-dd}' AND `EndTime` > '{first:yyyy-MM-dd}' AND `Status` NOT IN ('Cancelled','NoShow');";

            await foreach (var (id, no, start, end, type) in PelbeVanDb.MySQLStreamAsync(sql, r =>
                               (r.GetInt32(r.GetOrdinal("id")),
                                r.GetString(r.GetOrdinal("BookingNo")),
                                r.GetDateTime(r.GetOrdinal("BookingTime")),
                                r.GetDateTime(r.GetOrdinal("EndTime")),
                                r.GetString(r.GetOrdinal("BookingType")))))
            {
                // The key is the BookingNo, or the row id when the number is empty, matching
                // LoadBookingsAsync.
                string key = string.IsNullOrEmpty(no) ? $"#row{id}" : no;

                DateTime cursor = start.Date;
                // A room stay fills every night it occupies but not the checkout day.
                DateTime until = type == "Room" && end.Date > cursor ? end.Date : cursor.AddDays(1);

                for (var d = cursor; d < until; d = d.AddDays(1))
                {
                    // Days outside the requested month are skipped, such as Feb 1 when viewing
                    // January.
                    if (d < first || d >= next) continue;
                    if (!groupsPerDay.TryGetValue(d, out var keys))
                        groupsPerDay[d] = keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    keys.Add(key);
                }
            }

            // Only days with at least one booking appear, and days with none are absent rather
            // than 0.
            return groupsPerDay.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
        }
    }
}

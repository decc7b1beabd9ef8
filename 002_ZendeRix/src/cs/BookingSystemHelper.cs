using System.Data.Common;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Properties.language;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.Models.SettingsModel;

namespace ZendeRix.cs
{
    public static class BookingSystemHelper
    {
        /// <summary>
        /// This is the same mode key that LoadSettingsAsync queries as a literal. Both must stay
        /// equal.
        /// </summary>
        public const string PrefMode = "BookingSettings";

        private static BookingSystemSettings _settings;
        public static BookingSystemSettings Settings
        {
            // Until a load runs, callers get default settings, not the stored ones.
            get { return _settings ?? (_settings = new BookingSystemSettings()); }
        }

        // acctransaction.PelbevanRef for the automatic receipt that records a booking's advance. One per booking.
        public const string AdvancePelbevanRef = "Booking";

        public static async Task<BookingSystemSettings> LoadSettingsAsync(bool force = false)
        {
            if (_settings != null && !force) return _settings;

            string json = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'BookingSettings';");
            // Missing or invalid JSON leaves the default settings in place. Normalize runs on
            // every load path.
            if (ZendeRixHelper.IsValidJson(json))
                _settings = JsonConvert.DeserializeObject<BookingSystemSettings>(json);
            if (_settings == null) _settings = new BookingSystemSettings();
            _settings.Normalize();
            return _settings;
        }

        public static async Task<bool> SaveSettingsAsync(BookingSystemSettings settings)
        {
            // A null argument is saved as the default settings. The cached copy is replaced before
            // the write.
            _settings = settings ?? new BookingSystemSettings();
            _settings.Normalize();
            return await PelbeVanDb.MySQLWorkAsync(
                PelbeVanDb.UpsertPelbevanPrefByMode(PrefMode, PelbeVanDb.MEs(JsonConvert.SerializeObject(_settings))));
        }

        // The day token. With the daily reset on, the counter goes back to 0 before the day's first booking.
        // Uses the voucher counter (bookingtoken); falls back to the day's MAX when the counter gives nothing.
        public static async Task<int> GetNextTokenAsync()
        {
            var s = await LoadSettingsAsync();
            // The counter is reset only while this branch has no day-token booking created today,
            // so the reset happens at most before the day's first such booking.
            if (s.ResetTokenDaily &&
                (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `service_booking` " +
                    "WHERE DATE(`created_at`) = CURDATE() " +
                    "AND NOT (`BookingType` = 'Appointment' AND TRIM(COALESCE(`Resource`,'')) <> '')" + PelbeVanBranchScope.And("`outlet_id`") + ";")) == "0")
                await PelbeVanDb.MySQLWorkAsync("UPDATE `invoiceno` SET `bookingtoken` = 0 WHERE `global_pref` = @Pref;",
                    new Dictionary<string, object> { ["@Pref"] = PelbeVanBranchScope.CounterPref(VoucherRefMode.bookingtoken) });

            // The counter's value is used only when it parses to a positive number. Otherwise the
            // next token comes from the day's highest token.
            if (int.TryParse(await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.bookingtoken, true), out int token) && token > 0)
                return token;

            // If today's highest token in this branch is 7, this returns 8. With no bookings
            // today, it returns 1.
            int.TryParse(await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`TokenNo`),0) FROM `service_booking` " +
                "WHERE DATE(`created_at`) = CURDATE()" + PelbeVanBranchScope.And("`outlet_id`") + ";"), out int last);
            return last + 1;
        }

        // Per-resource token (Appointment): each resource gets its own queue — next token for this
        // resource, day and branch. Independent of the day counter.
        private static async Task<int> GetNextResourceTokenAsync(string typeKey, string resource, DateTime date)
        {
            // The window runs from midnight to the next midnight of the booking date, in this
            // branch. If the resource already has tokens 1 to 3, the next one is 4.
            int.TryParse(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(MAX(`TokenNo`),0) FROM `service_booking` " +
                "WHERE `BookingType` = @Type AND `Resource` = @Res " +
                "AND `BookingTime` >= @D AND `BookingTime` < DATE_ADD(@D, INTERVAL 1 DAY)" + PelbeVanBranchScope.And("`outlet_id`") + ";",
                new Dictionary<string, object> { ["@Type"] = typeKey ?? "", ["@Res"] = (resource ?? "").Trim(), ["@D"] = date.ToString("yyyy-MM-dd") }), out int last);
            return last + 1;
        }

        // Voucher counter (bookingno). Not reset by the token's daily-reset option — a ticket number never repeats.
        public static async Task<string> GetNextBookingNoAsync()
        {
            string invNo = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.booking, true);
            // Both the allocated number and the row-count fallback get the configured prefix and
            // suffix.
            if (string.IsNullOrEmpty(invNo))
                invNo = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*)+1 FROM `service_booking` WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + ";");
            return ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.booking, invNo);
        }

        // Same branch, same resource, overlapping window, still active. exceptNo excludes the booking being edited.
        private static async Task<bool> HasResourceConflictAsync(string resource, DateTime start, DateTime end, string floorId = "", string exceptNo = "")
        {
            // A blank resource never clashes, so bookings with no resource are never blocked here.
            if (string.IsNullOrWhiteSpace(resource)) return false;

            // Overlap is half-open: a booking ending at 10:00 does not clash with one starting at
            // 10:00. An empty floorId matches every floor, and a row with no recorded floor
            // matches any floorId. Completed bookings free the resource.
            int.TryParse(await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM `service_booking` " +
                "WHERE `Resource` = @Res " +
				"AND `BookingTime` < @End AND `EndTime` > @Start " +
                "AND (@Flr = '' OR COALESCE(`moredetails`->>'$.FloorId','') IN ('', @Flr)) " +
                "AND `BookingNo` <> @Except AND `Status` NOT IN ('Cancelled','NoShow','Completed')" +
                PelbeVanBranchScope.And("`outlet_id`") + ";",
                new Dictionary<string, object>
                {
                    ["@Res"] = resource.Trim(), ["@Flr"] = (floorId ?? "").Trim(), ["@Except"] = exceptNo ?? "",
                    ["@Start"] = start.ToString("yyyy-MM-dd HH:mm:ss"), ["@End"] = end.ToString("yyyy-MM-dd HH:mm:ss")
                }), out int conflicts);
            return conflicts > 0;
        }

        // Stock available for a rental, per item: the live stock (GetLiveAvailableByUid) minus
        // rental lines that went out and are not yet marked returned, in this branch.
        public static async Task<Dictionary<string, double>> GetStockForBookingAsync(IEnumerable<string> uids)
        {
            // Empty uids are dropped, and duplicates that differ only in letter case are merged.
            var ids = uids.Where(u => !string.IsNullOrEmpty(u)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var stock = await PelbeVanItemHelper.GetLiveAvailableByUid(ids);   // current #1 of 2
            // With no ids, the live-stock result is returned as it came, and no rental query is
            // run.
            if (ids.Count == 0) return stock;

			// #2 of 2: rental lines out but not yet returned count against #1.
            var inPars = new Dictionary<string, object>();
            // Each uid gets its own parameter (@u0, @u1, …), and the IN list is built from those
            // names only.
            for (int i = 0; i < ids.Count; i++) inPars["@u" + i] = ids[i];
            string uIn = string.Join(",", inPars.Keys);
            string sqlOut =
                "SELECT s.`ItemID` AS `UID`, SUM(s.`Qty` * s.`Bundle`) AS `OutQty` " +
                "FROM `sales_items` s " +
                "WHERE s.`BillStatus` != 'Disable' AND s.`invoicetype` != 'Return' " +
                "AND (CASE WHEN JSON_VALID(s.`moredetails`) THEN COALESCE(s.`moredetails`->>'$.porc','') ELSE '' END) = 'Rental' " +
                "AND (CASE WHEN JSON_VALID(s.`moredetails`) THEN COALESCE(s.`moredetails`->>'$.RentalReturned','false') ELSE 'false' END) != 'true' " +
                "AND COALESCE(s.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(s.`Ref`,'') NOT IN ('delete','delete1') " +
                "AND s.`ItemID` IN (" + uIn + ")" + PelbeVanBranchScope.And("s.`outlet_id`") + " " +
                "GROUP BY s.`ItemID`;";
            // Units out are Qty × Bundle. Only items already present in the live stock are
            // reduced. With 10 in stock and 3 out, the result is 7.
            await foreach (var (uid, outQty) in PelbeVanDb.MySQLStreamAsync(sqlOut, r => (r.GetString("UID"), ZendeRixHelper.ToDouble(r["OutQty"]?.ToString() ?? "0")), "", inPars))
                if (stock.ContainsKey(uid)) stock[uid] = Math.Round(stock[uid] - outQty, 3);
            return stock;    // net of out-but-not-returned
        }

        /// <summary>Active rental bookings per item that overlap the given window.
        /// Counts saved bookings only; exceptNo excludes the booking being edited.</summary>
        public static async Task<Dictionary<string, int>> RentalBookedCountsAsync(IEnumerable<string> uids, DateTime start, DateTime end, string exceptNo = "")
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var wanted = uids.Where(u => !string.IsNullOrEmpty(u)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An empty window or an empty uid list returns no counts, and no query is run.
            if (wanted.Count == 0 || end <= start) return counts;

            string sql =
                "SELECT `BookingNo`, COALESCE(`moredetails`->>'$.Items','') AS `Items`, COALESCE(`moredetails`->>'$.ItemUid','') AS `ItemUid`, COALESCE(`moredetails`->>'$.ItemName','') AS `ItemName` " +
                "FROM `service_booking` WHERE `BookingType` = @Type " +
                "AND `BookingTime` < @End AND `EndTime` > @Start AND `Status` NOT IN ('Completed','Cancelled','NoShow') " +
                "AND `BookingNo` <> @Except" + PelbeVanBranchScope.And("`outlet_id`") + ";";

            // A booking over several resources lands on one row per resource with the same BookingNo — count it once.
            var seen = new HashSet<(string No, string Uid)>();

            await foreach (var b in PelbeVanDb.MySQLStreamAsync(sql,
                r => (No: r.GetString(r.GetOrdinal("BookingNo")),
                      Items: ParseBookingItems(r.GetString(r.GetOrdinal("Items")), r.GetString(r.GetOrdinal("ItemUid")), r.GetString(r.GetOrdinal("ItemName")))),
                "",
                new Dictionary<string, object> { ["@Type"] = "Rental", ["@Start"] = start.ToString("yyyy-MM-dd HH:mm:ss"), ["@End"] = end.ToString("yyyy-MM-dd HH:mm:ss"), ["@Except"] = exceptNo ?? "" }))
            {
                // Each booking counts once per item it holds.
                foreach (var ln in b.Items)
                    if (wanted.Contains(ln.Uid) && seen.Add((b.No, ln.Uid)))
                        counts[ln.Uid] = counts.GetValueOrDefault(ln.Uid) + 1;
            }
            return counts;
        }
        /// <summary>
        /// Any text that TimeSpan cannot parse, including null, gives the fallback.
        /// </summary>
        public static TimeSpan ParseHm(string value, TimeSpan fallback) => TimeSpan.TryParse(value, out var ts) ? ts : fallback;
		
		// Every (booking resource AND the floor it sits on) inside a window, for the panel map.
        // The partition is part of the pair: the same name on two floors is two different resources.
        // Bookings without a recorded floor come back with an empty FloorId.
        public static async Task<List<(string Resource, DateTime From, DateTime To, string FloorId)>> GetResourceBusyAsync(DateTime start, DateTime end, string exceptNo = "")
        {
            // Each (Resource, FloorId) pair is one resource, so the same name on two floors is
            // listed separately.
            var list = new List<(string, DateTime, DateTime, string)>();
            string sql =
                "SELECT `Resource`,`BookingTime`,`EndTime`,COALESCE(`moredetails`->>'$.FloorId','') AS `FloorId` FROM `service_booking` " +
                "WHERE `Resource` <> '' AND `BookingTime` < @End AND `EndTime` > @Start " +
                "AND `BookingNo` <> @Except AND `Status` NOT IN ('Cancelled','NoShow','Completed')" +
                PelbeVanBranchScope.And("`outlet_id`") + ";";
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql,
                r => (r.GetString(r.GetOrdinal("Resource")), r.GetDateTime(r.GetOrdinal("BookingTime")), r.GetDateTime(r.GetOrdinal("EndTime")), r["FloorId"] is DBNull ? "" : r["FloorId"].ToString() ?? ""),
                "",
                new Dictionary<string, object> { ["@Start"] = start.ToString("yyyy-MM-dd HH:mm:ss"), ["@End"] = end.ToString("yyyy-MM-dd HH:mm:ss"), ["@Except"] = exceptNo ?? "" }))
                list.Add(row);
            return list;
        }

        // Active bookings of one type on one day.
        // With a time: only those starting at exactly that time (the slot limit).
        // Without: every booking of that day regardless of time (the day limit).
        private static async Task<int> CountActiveAsync(string typeKey, DateTime date, TimeSpan? time = null, string exceptNo = "")
        {
            // With a time, only an exact BookingTime match counts, so a 10:15 booking does not
            // fill the 10:00 slot. Unlike the resource check, Completed bookings still count here.
            string sql = time.HasValue
                ? $"SELECT COUNT(DISTINCT `BookingNo`) FROM `service_booking` WHERE `BookingType` = @Type " +
                  $"AND `BookingTime` = '{date:yyyy-MM-dd} {time.Value.ToString(@"hh\:mm\:ss")}' AND `Status` NOT IN ('Cancelled','NoShow') " +
                  $"AND `BookingNo` <> @Except{PelbeVanBranchScope.And("`outlet_id`")}"
                : $"SELECT COUNT(DISTINCT `BookingNo`) FROM `service_booking` WHERE `BookingType` = @Type " +
                  $"AND `BookingTime` >= '{date:yyyy-MM-dd}' AND `BookingTime` < DATE_ADD('{date:yyyy-MM-dd}', INTERVAL 1 DAY) " +
                  $"AND `Status` NOT IN ('Cancelled','NoShow') AND `BookingNo` <> @Except{PelbeVanBranchScope.And("`outlet_id`")}";

            int.TryParse(await PelbeVanDb.MySQLStringAsync(sql + ";",
                new Dictionary<string, object> { ["@Type"] = typeKey ?? "", ["@Except"] = exceptNo ?? "" }), out int n);
            return n;
        }

        public static Task<(bool Ok, string Message)> SaveBookingAsync(ServiceBookingModel b, List<string> tables = null, string floorId = "", int guests = 0)
            => SaveCoreAsync(b, tables, floorId, guests, oldIds: null);

        public static Task<(bool Ok, string Message)> UpdateBookingAsync(ServiceBookingModel b, List<int> oldIds, List<string> tables = null, string floorId = "", int guests = 0)
            => SaveCoreAsync(b, tables, floorId, guests, oldIds);

        private static async Task<(bool Ok, string Message)> SaveCoreAsync(ServiceBookingModel b, List<string> tables, string floorId, int guests, List<int> oldIds)
        {
            var s = await LoadSettingsAsync();
            bool editing = oldIds != null && oldIds.Count > 0;
            // Excluding by BookingNo covers every row of a split booking.
            string exceptNo = editing ? b.BookingNo : ""; // editing: the booking must not compare against itself

            if (!s.Enabled) return (false, lang.BookingSystemDisabled);
            if (string.IsNullOrWhiteSpace(b?.CustomerName)) return (false, lang.EnterCustomerName);
            // Today is allowed, with no check on the time of day. Only earlier dates are rejected.
            if (b.BookingDate.Date < DateTime.Today) return (false, lang.BookingPastDate);

            // Advance — round first so the "> 0" checks below can't be tricked by a leftover fraction.
            b.AdvanceAmount = Math.Round(b.AdvanceAmount, 2);
            // The amount is rounded before the checks, so a value like -0.001 becomes 0 and
            // passes.
            if (b.AdvanceAmount < 0) return (false, "The advance cannot be negative.");
            // This matches the receipt rule: an advance with no customer would have no account to
            // post to.
            if (b.AdvanceAmount > 0 && string.IsNullOrEmpty(b.CustomerId))
                return (false, "Select a saved customer to take an advance.");

            if (string.IsNullOrEmpty(b.BookingType))
                b.BookingType = s.EnabledTypes.FirstOrDefault() ?? "Appointment";
            var cfg = s.ConfigFor(b.BookingType);

            // 0 means no limit. With 30 days, a booking exactly 30 days ahead is accepted, and 31
            // days ahead is rejected.
            if (cfg.AdvanceBookingDays > 0 && b.BookingDate.Date > DateTime.Today.AddDays(cfg.AdvanceBookingDays))
                return (false, string.Format(lang.BookingTooFarAhead, cfg.AdvanceBookingDays));

            DateTime start, end;
            if (BookingTypes.IsStay(b.BookingType))
            {
                // A stay spans whole dates: wall-clock times from the settings, not a flat stopwatch
                // — a two-day room crosses midnight, so "start + minutes" would be wrong.
                if (b.EndDate.Date <= b.BookingDate.Date) return (false, lang.InvalidCheckOut);
                b.BookingTime = ParseHm(cfg.CheckInTime, new TimeSpan(12, 0, 0));     // CheckIn is always the first day
                start = b.BookingDate.Date + b.BookingTime;
                end = b.EndDate.Date + ParseHm(cfg.CheckOutTime, new TimeSpan(11, 0, 0)); // CheckOut is always the last
                // With check-in at 12:00 on the 1st and check-out at 11:00 on the 3rd, the stay is
                // 47 hours, which gives 2820 minutes.
                b.DurationMin = (int)(end - start).TotalMinutes;
            }
            else if (BookingSystemSettings.IsOpenEnded(b.BookingType))
            {
                // No end time: the booking starts and ends at the same moment on its day.
                b.EndDate = b.BookingDate.Date;
                b.DurationMin = 0;
                // A zero-length window still clashes with a booking that spans its instant, but
                // never with another zero-length booking.
                start = b.BookingAt; end = start;
                if (cfg.PerSlotLimit > 0 && await CountActiveAsync(b.BookingType, b.BookingDate, b.BookingTime, exceptNo) >= cfg.PerSlotLimit)
                    return (false, lang.BookingSlotFull);
            }
            else
            {
                b.EndDate = b.BookingDate.Date;
                b.DurationMin = s.DurationFor(b.BookingType, b.Resource);
                start = b.BookingAt; end = start.AddMinutes(b.DurationMin);
                if (cfg.PerSlotLimit > 0 && await CountActiveAsync(b.BookingType, b.BookingDate, b.BookingTime, exceptNo) >= cfg.PerSlotLimit)
                    return (false, lang.BookingSlotFull);
            }
            // The day limit counts bookings that start on this date, so for a stay only its
            // arrival day counts.
            if (cfg.DailyLimit > 0 && await CountActiveAsync(b.BookingType, b.BookingDate, exceptNo: exceptNo) >= cfg.DailyLimit)
                return (false, lang.BookingDayFull);

            // Tables and rooms can hold several resources on one ticket. When a list is handed over,
            // the booking's resources are exactly what is on it; otherwise the single resource stays.
            List<string> resources = null;
            // Only Table and Room take a list. An empty or all-blank list falls back to the single
            // b.Resource.
            if ((b.BookingType == "Table" || b.BookingType == "Room") && tables != null)
            {
                // Duplicates would be inserted — and counted — twice.
                resources = tables.Select(t => (t ?? "").Trim()).Where(t => t.Length > 0).Distinct().ToList();
            }
            if (resources == null || resources.Count == 0)
                resources = new List<string> { b.Resource ?? "" };
            // Every resource is checked before any row is written. The first clash stops the save
            // and names that resource.
            foreach (string res in resources)
            {
                // Rentals are checked against stock below instead of resource clashes.
                if (b.BookingType != "Rental" && await HasResourceConflictAsync(res, start, end, floorId, exceptNo))
                    return (false, res + ": " + lang.RoomNotAvailable);
            }
            // Blank resources are left out of the joined text, but each row still stores its own
            // resource.
            b.Resource = string.Join(", ", resources.Where(r => r.Length > 0));

            // The booking's item lines.
            var items = (b.Items ?? new List<BookingItemLine>()).Where(i => !string.IsNullOrEmpty(i.Uid)).ToList();
            // The first item is also stored as the ItemUid/ItemName pair. ParseBookingItems falls
            // back to that pair when Items is empty or unreadable.
            string firstUid = items.FirstOrDefault()?.Uid ?? "", firstName = items.FirstOrDefault()?.Name ?? "";

            // A rental ties stock up for its whole range: with the out-of-stock control on, each item
            // needs at least one unit free after the overlapping bookings are taken off the stock.
            if (b.BookingType == "Rental" && items.Count > 0)
            {
                var booked = await RentalBookedCountsAsync(items.Select(i => i.Uid), start, end, exceptNo);
                var stock = await GetStockForBookingAsync(items.Select(i => i.Uid));
                bool gate = _PelbevanSet.outofstock;
                foreach (var line in items)
                {
                    double n = stock.GetValueOrDefault(line.Uid);
                    // Each overlapping booking holds one unit per item. With 3 units free, 2
                    // overlapping bookings leave 1, so the save passes. A third booking leaves 0
                    // and is rejected. With the out-of-stock control off, nothing is checked.
                    if (gate && n - booked.GetValueOrDefault(line.Uid) < 1)
                        return (false, "'" + line.Name + "' has no stock free for those dates.");
                }
            }

            // An edit keeps its token and booking number. New numbers are drawn only after every
            // check has passed.
            if (!editing)
            {
                // Appointment tokens follow each resource's own queue; everything else uses the day token.
                b.TokenNo = b.BookingType == "Appointment" && !string.IsNullOrWhiteSpace(b.Resource)
                    ? await GetNextResourceTokenAsync(b.BookingType, b.Resource, b.BookingDate)
                    : await GetNextTokenAsync();
                b.BookingNo = await GetNextBookingNoAsync();
            }
            // Rows store the token prefix set at save time. The list view shows the current
            // setting instead.
            b.TokenPrefix = s.TokenPrefix ?? ""; // stamp the currently configured prefix onto the saved row

            // moredetails: what the columns can't hold — who the booking is for, on which floor,
            // how big the party is, the items, the rent and the advance.
            string more = JsonConvert.SerializeObject(new
            {
                CustomerId = b.CustomerId ?? "",
                FloorId = floorId ?? "", Guests = Math.Max(0, guests),
                Notes = new { Text = (b.Notes ?? "").Trim() },
                ItemUid = firstUid, ItemName = firstName,
                Items = JsonConvert.SerializeObject(items.Select(i => new { Uid = i.Uid, Name = i.Name })),
                RentPer = b.RentPer ?? "", RentUnits = b.RentUnits,
                Advance = b.AdvanceAmount
            });

            bool ok = true;
            // Every resource gets its own row carrying the same BookingNo, token and moredetails.
            // `&=` still runs each insert after an earlier one fails, and the result is false if
            // any insert failed.
            foreach (var res in resources)
                ok &= await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `service_booking` (`BookingNo`,`TokenNo`,`BookingType`,`CustomerName`,`CustomerPhone`,`BookingTime`,`EndTime`,`DurationMin`,`Resource`,`Status`,`Notes`,`moredetails`) " +
                    "VALUES (@BookingNo,@TokenNo,@BookingType,@CustomerName,@CustomerPhone,@BookingTime,@EndTime,@DurationMin,@Resource,@Status,@Notes,@More);",
                    new Dictionary<string, object>
                    {
                        ["@More"] = more, ["@BookingNo"] = b.BookingNo, ["@TokenNo"] = b.TokenNo, ["@BookingType"] = b.BookingType,
                        ["@CustomerName"] = b.CustomerName.Trim(), ["@CustomerPhone"] = b.CustomerPhone ?? "",
                        ["@BookingTime"] = start.ToString("yyyy-MM-dd HH:mm:ss"), ["@EndTime"] = end.ToString("yyyy-MM-dd HH:mm:ss"),
                        ["@DurationMin"] = b.DurationMin, ["@Resource"] = res, ["@Status"] = string.IsNullOrEmpty(b.Status) ? "Pending" : b.Status,
                        ["@Notes"] = b.Notes ?? ""
                    });
            // The old rows are deleted only after the new rows are in. The checks above skipped
            // them through exceptNo, which works because they share the booking's BookingNo.
            if (ok && editing)
                ok = await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `service_booking` WHERE `id` IN ({string.Join(",", oldIds)});");
            if (!ok) return (false, lang.SomethingWentWrong);
			
			// Record the advance as an entry in the finance ledger once the booking is in place.
            // Re-saving brings the same entry up to date instead of adding a second one.
            if (!await SyncAdvanceReceiptAsync(b))
                return (false, "Booking " + b.BookingNo + " is saved, but its advance could not be posted. Edit the booking and save it again.");

            return (true, "");
        }

        // The advance, as one Receipt row in `acctransaction` (AccountDr = the customer, AccountCr = '0').
        // Keyed by PelbevanRef='Booking' + the booking number, so it is found again on a later save and
        // edited in place rather than duplicated. The receipt is wanted exactly when there is an
        // advance and a customer to attribute it to.
        private static async Task<bool> SyncAdvanceReceiptAsync(ServiceBookingModel b)
        {
            // Without a booking number, there is no key to find a receipt by, so nothing is done.
            if (string.IsNullOrEmpty(b?.BookingNo)) return true;

            var pars = new Dictionary<string, object> { ["@No"] = b.BookingNo, ["@Ref"] = AdvancePelbevanRef };
            const string where = "WHERE `Type` = 'Receipt' AND `PelbevanRef` = @Ref AND `Reference` = @No";

            int existingId = 0; string existingPayee = ""; double existingAmount = 0;
            // If several receipts match, only the lowest id is read and updated.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                "SELECT `id`, `AccountDr`, `Amount` FROM `acctransaction` " + where + " ORDER BY `id` LIMIT 1;",
                r => (Id: Convert.ToInt32(r["id"]), Payee: PelbeVanDb.SafeStr(r, "AccountDr"), Amount: PelbeVanDb.SafeDouble(r, "Amount")), "", pars))
            { existingId = r.Id; existingPayee = r.Payee; existingAmount = r.Amount; }

            double amount = Math.Round(b.AdvanceAmount, 2);
            string payee = b.CustomerId ?? "";

            // No advance, or no customer: there is no receipt to hold — take one away if there was one.
            if (amount <= 0 || string.IsNullOrEmpty(payee))
                return existingId == 0 || await PelbeVanDb.MySQLWorkAsync("DELETE FROM `acctransaction` " + where + ";", pars);

            string particular = "Advance for booking " + b.BookingNo;
            if (existingId != 0)
            {
                // If the customer is the same and the amount differs by less than half a cent,
                // nothing is written. An update leaves the receipt's date and entry number as they
                // were.
                if (existingPayee == payee && Math.Abs(existingAmount - amount) < 0.005) return true;
                return await PelbeVanDb.MySQLWorkAsync("UPDATE `acctransaction` SET `Amount` = @Amt, `AccountDr` = @Payee, `Particular` = @Part WHERE `id` = @Id;",
                    new Dictionary<string, object> { ["@Amt"] = amount, ["@Payee"] = payee, ["@Part"] = particular, ["@Id"] = existingId });
            }

            // New entry — next receipt number, or the highest receipt number + 1 when none is allocated.
			string entryNo = await ZendeRixHelper.AllocateVoucherEntryNoAsync(VoucherRefMode.receipt);
            // With no allocated number, the next receipt number is the highest numeric entryno
            // plus one. If there are no receipts yet, it starts at 1001.
            if (string.IsNullOrEmpty(entryNo))
                entryNo = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`entryno`, SIGNED)), 1000) + 1 FROM `acctransaction` WHERE `Type` = 'Receipt';");

            var more = new AccTransMoreDetails { user = PelbevanPref._runtime.LoginData.userId, from = "finance" };
            return await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `acctransaction` (`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `ref`, `location`, `ccc`, `chqdate`, `PelbevanRef`, `perfix`, `moredetails`, `entryno`) " +
                "VALUES (@Date, @No, '0', @Payee, @Part, 'Receipt', @Amt, @No, '', 'Cash', '', @Ref, 'REC ', @More, @Entry);",
                new Dictionary<string, object>
                {
                    ["@Date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["@No"] = b.BookingNo, ["@Payee"] = payee,
                    ["@Part"] = particular, ["@Amt"] = amount, ["@Ref"] = AdvancePelbevanRef,
                    ["@More"] = JsonConvert.SerializeObject(more, ZendeRixHelper.JsonSettings), ["@Entry"] = entryNo
                });
        }

        /// <summary>
        /// This changes one row only. For a booking split over several rows, use
        /// SetStatusByBookingNoAsync.
        /// </summary>
        public static async Task<bool> SetStatusAsync(int id, string status)
            => await PelbeVanDb.MySQLWorkAsync("UPDATE `service_booking` SET `Status` = @Status WHERE `id` = @Id;",
                new Dictionary<string, object> { ["@Status"] = status, ["@Id"] = id });

        // Keyed by BookingNo rather than row id: a booking may be split into several rows (one per
        // selected resource), all carrying the same BookingNo, and a status change must
        // cover every one of those rows.
        public static async Task<bool> SetStatusByBookingNoAsync(string bookingNo, string status)
            => await PelbeVanDb.MySQLWorkAsync("UPDATE `service_booking` SET `Status` = @Status WHERE `BookingNo` = @No;",
                new Dictionary<string, object> { ["@Status"] = status, ["@No"] = bookingNo ?? "" });
        public static async Task<bool> SetStatusAsync(List<int> ids, string status)
        {
            // One UPDATE ... WHERE id IN (...) rather than one round-trip per row.
            if (ids == null || ids.Count == 0) return false;
            // An empty list returns false without touching the table. A single id uses the one-row
            // update.
            if (ids.Count == 1) return await SetStatusAsync(ids[0], status);
            string idList = string.Join(",", ids);
            return await PelbeVanDb.MySQLWorkAsync(
                $"UPDATE `service_booking` SET `Status` = @Status WHERE `id` IN ({idList});",
                new Dictionary<string, object> { ["@Status"] = status });
        }

        // The multi-line payload moredetails.Items, with the single ItemUid/ItemName pair as a
        // fallback. Rows saved with only the pair get it as their one line.
        private static List<BookingItemLine> ParseBookingItems(string itemsJson, string uid, string name)
        {
            var lines = new List<BookingItemLine>();
            if (!string.IsNullOrWhiteSpace(itemsJson))
                try
                {
                    foreach (var it in JsonConvert.DeserializeObject<List<StoredBookingItem>>(itemsJson) ?? new List<StoredBookingItem>())
                        if (!string.IsNullOrEmpty(it.Uid))
                            lines.Add(new BookingItemLine(it.Uid, it.Name ?? "", false));
                }
                catch (JsonException) { }
            if (lines.Count == 0 && !string.IsNullOrEmpty(uid))
                lines.Add(new BookingItemLine(uid, name ?? "", false));
            return lines;
        }

        // {Uid, Name} per line in moredetails.Items.
        private sealed class StoredBookingItem { public string Uid { get; set; } = ""; public string Name { get; set; } = ""; }
		
		// Bookings in a window. A booking split over several resources arrives as several rows
        // sharing one BookingNo; those are grouped back into one booking below.
        public static async Task<List<ServiceBookingModel>> LoadBookingsAsync(DateTime? from, DateTime? to, string search = "", string status = "")
        {
            var s = await LoadSettingsAsync();
            var list = new List<ServiceBookingModel>();
            string where = "WHERE " + PelbeVanBranchScope.Cond("`outlet_id`");
            var pars = new Dictionary<string, object>();
            // The window matches bookings that overlap it. A booking ending exactly at midnight of
            // `from` is left out. `to` includes that whole day.
            if (from.HasValue) { where += " AND `EndTime` > @From"; pars["@From"] = from.Value.ToString("yyyy-MM-dd"); }
            if (to.HasValue) { where += " AND `BookingTime` < DATE_ADD(@To, INTERVAL 1 DAY)"; pars["@To"] = to.Value.ToString("yyyy-MM-dd"); }
            if (!string.IsNullOrWhiteSpace(status) && status != "All") { where += " AND `Status` = @Status"; pars["@Status"] = status; }
            if (!string.IsNullOrWhiteSpace(search))
            {
                where += " AND (`BookingNo` LIKE @Search OR `CustomerName` LIKE @Search OR `CustomerPhone` LIKE @Search OR `Resource` LIKE @Search OR `Notes` LIKE @Search OR CAST(`TokenNo` AS CHAR) LIKE @Search)";
                // The search matches anywhere in each field. A % or _ typed by the user also acts
                // as a LIKE wildcard.
                pars["@Search"] = "%" + search.Trim() + "%";
            }

            string sql = "SELECT `id`,`BookingNo`,`TokenNo`,`BookingType`,`CustomerName`,`CustomerPhone`,`BookingTime`,`EndTime`,`DurationMin`,`Resource`,`Status`,`Notes`,`created_at`, " +
                "COALESCE(`moredetails`->>'$.CustomerId','') AS `CustomerId`, COALESCE(`moredetails`->>'$.ItemUid','') AS `ItemUid`, COALESCE(`moredetails`->>'$.ItemName','') AS `ItemName`, COALESCE(`moredetails`->>'$.Items','') AS `Items`, " +
                "COALESCE(`moredetails`->>'$.FloorId','') AS `FloorId`, " +
                "COALESCE(`moredetails`->>'$.RentPer','') AS `RentPer`, CAST(COALESCE(`moredetails`->>'$.RentUnits','0') AS SIGNED) AS `RentUnits`, CAST(COALESCE(`moredetails`->>'$.Advance','0') AS DECIMAL(18,2)) AS `Advance` " +
                "FROM `service_booking` " + where + " ORDER BY `BookingTime` ASC, `TokenNo` ASC;";

            await foreach (var m in PelbeVanDb.MySQLStreamAsync(sql, r =>
            {
                DateTime bt = r.GetDateTime(r.GetOrdinal("BookingTime")), et = r.GetDateTime(r.GetOrdinal("EndTime"));
                return new ServiceBookingModel
                {
                    Id = r.GetInt32(r.GetOrdinal("id")), BookingNo = r.GetString(r.GetOrdinal("BookingNo")), TokenNo = r.GetInt32(r.GetOrdinal("TokenNo")),
                    TokenPrefix = s.TokenPrefix ?? "",
                    BookingType = r.GetString(r.GetOrdinal("BookingType")), TypeDisplay = s.DisplayNameFor(r.GetString(r.GetOrdinal("BookingType"))),
                    CustomerName = r.GetString(r.GetOrdinal("CustomerName")), CustomerPhone = r.GetString(r.GetOrdinal("CustomerPhone")),
                    CustomerId = r.GetString(r.GetOrdinal("CustomerId")),
                    ItemUid = r.GetString(r.GetOrdinal("ItemUid")), ItemName = r.GetString(r.GetOrdinal("ItemName")),
                    Items = ParseBookingItems(r.GetString(r.GetOrdinal("Items")), r.GetString(r.GetOrdinal("ItemUid")), r.GetString(r.GetOrdinal("ItemName"))),
                    FloorId = r.GetString(r.GetOrdinal("FloorId")),
                    RentPer = r.GetString(r.GetOrdinal("RentPer")), RentUnits = r.GetInt32(r.GetOrdinal("RentUnits")), AdvanceAmount = PelbeVanDb.SafeDouble(r, "Advance"),
                    BookingDate = bt.Date, BookingTime = bt.TimeOfDay, EndDate = et.Date, DurationMin = r.GetInt32(r.GetOrdinal("DurationMin")),
                    Resource = r.GetString(r.GetOrdinal("Resource")), Status = r.GetString(r.GetOrdinal("Status")),
                    Notes = r.GetString(r.GetOrdinal("Notes")), CreatedAt = r.GetDateTime(r.GetOrdinal("created_at"))
                };
            }, "", pars))
                list.Add(m);

            // ---- Group split multi-resource bookings back into one Booking per BookingNo. ----
            // One ticket = one booking, whatever number of resources it touches.
            var grouped = new List<ServiceBookingModel>();
            // Rows with no BookingNo are keyed by their row id, so they never merge with each
            // other.
            foreach (var g in list.GroupBy(r => string.IsNullOrEmpty(r.BookingNo) ? $"#row{r.Id}" : r.BookingNo))
            {
                // The earliest row by time and token supplies the booking's fields. The other rows
                // add only their ids and resources.
                var first = g.First();
                first.GroupIds = g.Select(x => x.Id).ToList();
                if (first.GroupIds.Count > 1)
                    first.Resource = string.Join(", ", g.Select(x => (x.Resource ?? "").Trim()).Where(x => x.Length > 0).Distinct());
                grouped.Add(first);
            }
            return grouped;
        }
		
		// The month heat strip — a stay counts on every day it occupies, anything else on the day
        // it starts. Multi-resource bookings split into one row per resource, so COUNT(*) would
        // double-count a ticket; dedupe by BookingNo per day instead.
        public static async Task<Dictionary<DateTime, int>> GetMonthCountsAsync(DateTime month)
        {
            // Counts cover only the month's first day up to, but not including, the first day of
            // the next month.
            var first = new DateTime(month.Year, month.Month, 1);
            var next = first.AddMonths(1);

            var groupsPerDay = new Dictionary<DateTime, HashSet<string>>();
            string sql =
                "SELECT `id`, `BookingNo`, `BookingTime`, `EndTime`, `BookingType` FROM `service_booking` " +
                $"WHERE `BookingTime` < '{next:yyyy-MM-dd}' AND `EndTime` > '{first:yyyy-MM-dd}' AND `Status` NOT IN ('Cancelled','NoShow')" +
                $"{PelbeVanBranchScope.And("`outlet_id`")};";

            await foreach (var (rowId, bookingNo, bt, et, type) in PelbeVanDb.MySQLStreamAsync(sql,
                r => (Id: r.GetInt32(r.GetOrdinal("id")), BookingNo: r.GetString(r.GetOrdinal("BookingNo")), BookingTime: r.GetDateTime(r.GetOrdinal("BookingTime")), EndTime: r.GetDateTime(r.GetOrdinal("EndTime")), Type: r.GetString(r.GetOrdinal("BookingType")))))
            {
                string groupKey = string.IsNullOrEmpty(bookingNo) ? "#row" + rowId : bookingNo;

                // A stay counts on its arrival day and every day up to, but not including, its
                // departure date. A stay from the 3rd to the 5th counts on the 3rd and 4th.
                DateTime st = bt.Date, end = BookingTypes.IsStay(type)
                    ? (et.Date > st ? et.Date : st.AddDays(1)) // a stay ending on its arrival day counts just the arrival day
                    : st.AddDays(1);

                for (DateTime d = st; d < end; d = d.AddDays(1))
                {
                    // This skips the days of a stay that fall in the previous or next month.
                    if (d < first || d >= next) continue;
                    // BookingNo keys compare regardless of case, so the same ticket on one day
                    // counts once.
                    if (!groupsPerDay.TryGetValue(d, out var groups)) groupsPerDay[d] = groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    groups.Add(groupKey);
                }
            }
            return groupsPerDay.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
        }
}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper;

/// <summary>
/// Dine-in table reservations: table bookings of the booking system (`service_booking`, type "Table",
/// one row per table, the floor in moredetails.FloorId), as the floor plans show and change them.
/// </summary>
public static class TableReservationHelper
{
    const string TableType = "Table";

    /// <summary>Told (what changed, user id) after every change, for the event bus to reach other PCs.</summary>
    public static Func<string, string, Task> Publisher { get; set; }

    /// <summary>Raised after every change on this PC.</summary>
    public static event Action Changed;

    public sealed class TableReservation
    {
        public int Id { get; set; }
        public string BookingNo { get; set; } = "";
        public string TokenDisplay { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public string CustomerId { get; set; } = "";
        public int Guests { get; set; }
        public string Status { get; set; } = "";
        public string Remarks { get; set; } = "";
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string FloorId { get; set; } = "";
        public string TableId { get; set; } = "";
        public bool RunningNow => Start <= DateTime.Now && DateTime.Now < End;
        public bool IsSeated => Status == "CheckedIn";
    }

    /// <summary>Table bookings not cancelled, missed or completed that have not ended and start today or earlier.</summary>
    public static async Task<List<TableReservation>> LoadActiveAsync(string cs = "")
    {
        var list = new List<TableReservation>();
        try
        {
            string prefix = (await BookingSystemHelper.LoadSettingsAsync())?.TokenPrefix ?? "";
            list = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`,`BookingNo`,`TokenNo`,`CustomerName`,`CustomerPhone`,`BookingTime`,`EndTime`,`Resource`,`Status`,`Notes`," +
                "COALESCE(`moredetails`->>'$.FloorId','') AS `FloorId`, COALESCE(`moredetails`->>'$.CustomerId','') AS `CustomerId`," +
                "CAST(COALESCE(`moredetails`->>'$.Guests','0') AS SIGNED) AS `Guests` FROM `service_booking` " +
                "WHERE `BookingType`=@Type AND `Status` NOT IN ('Cancelled','NoShow','Completed') " +
                "AND `EndTime` > @Now AND `BookingTime` < @Tomorrow" + PelbeVanBranchScope.And("`outlet_id`") +
                " ORDER BY `BookingTime`, `TokenNo`;",
                r => new TableReservation
                {
                    Id = r.SafeInt("id"),
                    BookingNo = r.SafeStr("BookingNo"),
                    TokenDisplay = prefix + r.SafeStr("TokenNo"),
                    CustomerName = r.SafeStr("CustomerName"),
                    CustomerPhone = r.SafeStr("CustomerPhone"),
                    CustomerId = r.SafeStr("CustomerId"),
                    Guests = r.SafeInt("Guests"),
                    Status = r.SafeStr("Status"),
                    Remarks = r.SafeStr("Notes"),
                    Start = PelbeVanDb.MyGetDateTime(r, "BookingTime") ?? DateTime.MinValue,
                    End = PelbeVanDb.MyGetDateTime(r, "EndTime") ?? DateTime.MinValue,
                    FloorId = r.SafeStr("FloorId"),
                    TableId = r.SafeStr("Resource").Trim(),
                },
                cs,
                new Dictionary<string, object?>
                {
                    ["@Type"] = TableType,
                    ["@Now"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["@Tomorrow"] = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"),
                });
        }
        catch { }
        return list;
    }

    /// <summary>
    /// The table's reservation: one running now first, else the next to start. A booking made before
    /// floors were recorded (no floor) matches any floor; the table is matched by id or by name.
    /// </summary>
    public static TableReservation ForTable(IEnumerable<TableReservation> reservations, string floorId, string tableId, string tableName)
    {
        var mine = (reservations ?? Enumerable.Empty<TableReservation>())
            .Where(r => (r.FloorId.Length == 0 || r.FloorId == floorId)
                && (string.Equals(r.TableId, tableId, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrEmpty(tableName) && string.Equals(r.TableId, tableName, StringComparison.OrdinalIgnoreCase))))
            .ToList();
        return mine.FirstOrDefault(r => r.RunningNow) ?? mine.OrderBy(r => r.Start).FirstOrDefault();
    }

    static async Task<TableReservation> ActiveForAsync(string floor, string table, string cs) =>
        ForTable(await LoadActiveAsync(cs), floor, table, table);

    /// <summary>The remarks of the table's reservation, or "".</summary>
    public static async Task<string> RemarksForTableAsync(string floor, string table, string cs = "")
    {
        var r = await ActiveForAsync(floor, table, cs);
        return r?.Remarks ?? "";
    }

    /// <summary>
    /// Books the table for <paramref name="customerName"/> from <paramref name="from"/> (now when null)
    /// through the booking system, with its rules (enabled, clashes, advance days). Seated: the guests
    /// are already at the table (checked in). Returns the booking number.
    /// </summary>
    public static async Task<(bool Ok, string Error, string BookingNo)> ReserveAsync(string floor, string table, string customerName,
        DateTime? from, int guests, string phone, string customerId, string notes, bool seated)
    {
        DateTime at = from ?? DateTime.Now;
        var booking = new ServiceBookingModel
        {
            BookingType = TableType,
            CustomerName = customerName ?? "",
            CustomerPhone = phone ?? "",
            CustomerId = customerId ?? "",
            BookingDate = at.Date,
            BookingTime = new TimeSpan(at.Hour, at.Minute, 0),
            EndDate = at.Date,
            Resource = table ?? "",
            Notes = notes ?? "",
            Status = seated ? "CheckedIn" : "Confirmed",
        };
        var (ok, message) = await BookingSystemHelper.SaveBookingAsync(booking, new List<string> { table ?? "" }, floor ?? "", guests);
        if (!ok)
            return (false, message, "");
        await NotifyAsync(floor + ":" + table);
        return (true, null, booking.BookingNo ?? "");
    }

    /// <summary>Cancels the table's reservation. An error when it has none.</summary>
    public static async Task<(bool Ok, string Error)> ReleaseAsync(string floor, string table, string cs = "")
    {
        var r = await ActiveForAsync(floor, table, cs);
        if (r == null)
            return (false, "Table " + table + " has no reservation to release.");
        if (!await BookingSystemHelper.SetStatusByBookingNoAsync(r.BookingNo, "Cancelled"))
            return (false, "The reservation could not be released.");
        await NotifyAsync(floor + ":" + table);
        return (true, null);
    }

    /// <summary>Marks the table's reservation as seated (checked in); nothing when it has none.</summary>
    public static async Task CheckInAsync(string floor, string table, string cs = "")
    {
        var r = await ActiveForAsync(floor, table, cs);
        if (r == null || r.IsSeated)
            return;
        await BookingSystemHelper.SetStatusByBookingNoAsync(r.BookingNo, "CheckedIn");
        await NotifyAsync(floor + ":" + table);
    }

    const string LegacyHoldMode = "PwaTableHold";

    static async Task<List<string>> LegacyHoldsAsync()
    {
        string raw = await PelbeVanDb.MySQLStringAsync(
            "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`=@Mode ORDER BY `id` DESC LIMIT 1;",
            new Dictionary<string, object?> { ["@Mode"] = LegacyHoldMode });
        try
        {
            return string.IsNullOrWhiteSpace(raw) ? new List<string>()
                : (Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(raw) ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Tables the PWA once held as "Reserved" (a "floor:table" list in pelbevan_pref 'PwaTableHold')
    /// become table bookings from now; the ones moved (or already booked) leave the list.
    /// </summary>
    public static async Task MigrateLegacyPwaHoldsAsync()
    {
        try
        {
            var holds = await LegacyHoldsAsync();
            if (holds.Count == 0) return;
            var active = await LoadActiveAsync();
            var left = new List<string>();
            foreach (string key in holds)
            {
                int colon = key.IndexOf(':');
                if (colon <= 0 || colon == key.Length - 1) continue;
                string floor = key[..colon], table = key[(colon + 1)..];
                if (ForTable(active, floor, table, table) != null) continue;
                var (ok, _, _) = await ReserveAsync(floor, table, "PWA hold", DateTime.Now, 0, "", "", "Reserved from the PWA before table bookings", false);
                if (!ok) left.Add(key);
            }
            await PelbeVanDb.MySQLWorkAsync("UPDATE `pelbevan_pref` SET `moredetails`=@List WHERE `mode`=@Mode;",
                new Dictionary<string, object?> { ["@List"] = Newtonsoft.Json.JsonConvert.SerializeObject(left), ["@Mode"] = LegacyHoldMode });
        }
        catch { }
    }

    /// <summary>Deletes the old PWA hold rows once nothing is left in them to move.</summary>
    public static async Task PurgeLegacyTableStatusRowsAsync()
    {
        try
        {
            if ((await LegacyHoldsAsync()).Count == 0)
                await PelbeVanDb.MySQLWorkAsync("DELETE FROM `pelbevan_pref` WHERE `mode`=@Mode;",
                    new Dictionary<string, object?> { ["@Mode"] = LegacyHoldMode });
        }
        catch { }
    }

    static async Task NotifyAsync(string what)
    {
        try { Changed?.Invoke(); } catch { }
        try
        {
            if (Publisher != null)
                await Publisher(what, PelbevanPref._runtime?.LoginData?.userId ?? "");
        }
        catch { }
    }
}

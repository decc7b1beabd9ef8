using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;

namespace ZendeRix.Helper;

/// <summary>
/// The service status of a dine-in table ("Booked", "Served", "NeedsCleaning", "Cleaning"), shared by
/// the desktop floor plan and the PWA: who set it, when, with a note, and a short history per table.
/// Tables are keyed "floor:table". A table with no status set is plain available.
/// </summary>
public static class TableServiceHelper
{
    const string Table = "pwa_table_service";
    const int HistoryCap = 100;

    /// <summary>Told (table key, user id) after every change, for the event bus to reach other PCs.</summary>
    public static Func<string, string, Task> Publisher { get; set; }

    /// <summary>Raised after every change on this PC.</summary>
    public static event Action Changed;

    public sealed class TableServiceState
    {
        public string TableKey { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime? Since { get; set; }
        public string By { get; set; } = "";
        public string ByName { get; set; } = "";
        public string Note { get; set; } = "";
        public bool IsSet => !string.IsNullOrEmpty(Status);
    }

    /// <summary>What a user may do to a table: take orders, clean tables, manage (order) cleaning.</summary>
    public sealed record TableServicePowers(bool TakeOrders, bool CleanTables, bool ManageCleaning)
    {
        public static TableServicePowers All { get; } = new(true, true, true);
    }

    /// <summary>The customer details of a "Reserve" action.</summary>
    public sealed class BookingInput
    {
        public string CustomerName { get; set; } = "";
        public string CustomerId { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public string Remarks { get; set; } = "";
        public DateTime? From { get; set; }
        public int Guests { get; set; }
    }

    public static string TableKey(string floor, string table) => (floor ?? "").Trim() + ":" + (table ?? "").Trim();

    static bool _ensured;

    static async Task EnsureTableAsync()
    {
        if (_ensured)
            return;
        await PelbeVanDb.MySQLWorkAsync(
            "CREATE TABLE IF NOT EXISTS `" + Table + "` (" +
            "`table_key` VARCHAR(64) NOT NULL PRIMARY KEY, `status` VARCHAR(32) NOT NULL DEFAULT '', " +
            "`since` DATETIME NULL, `by_id` VARCHAR(64) NOT NULL DEFAULT '', `by_name` VARCHAR(128) NOT NULL DEFAULT '', " +
            "`note` VARCHAR(500) NOT NULL DEFAULT '', `history` MEDIUMTEXT NULL) DEFAULT CHARSET=utf8mb4;",
            (Dictionary<string, object?>)null);
        _ensured = true;
    }

    /// <summary>Every table that has a status set, by table key.</summary>
    public static async Task<Dictionary<string, TableServiceState>> LoadAllAsync()
    {
        var map = new Dictionary<string, TableServiceState>(StringComparer.Ordinal);
        try
        {
            await EnsureTableAsync();
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `table_key`,`status`,`since`,`by_id`,`by_name`,`note` FROM `" + Table + "` WHERE `status` <> '';",
                r => new TableServiceState
                {
                    TableKey = r.SafeStr("table_key"),
                    Status = r.SafeStr("status"),
                    Since = PelbeVanDb.MyGetDateTime(r, "since"),
                    By = r.SafeStr("by_id"),
                    ByName = r.SafeStr("by_name"),
                    Note = r.SafeStr("note"),
                });
            foreach (var s in rows)
                map[s.TableKey] = s;
        }
        catch { }
        return map;
    }

    /// <summary>The newest history entries of one table, newest first: time, status, action, from, user, UserName, note.</summary>
    public static async Task<List<JObject>> LoadHistoryAsync(string tableKey, int max)
    {
        await EnsureTableAsync();
        string json = await PelbeVanDb.MySQLStringAsync(
            "SELECT `history` FROM `" + Table + "` WHERE `table_key`=@Key;",
            new Dictionary<string, object?> { ["@Key"] = tableKey ?? "" });
        return ParseHistory(json).AsEnumerable().Reverse().Take(Math.Max(0, max)).ToList();
    }

    static List<JObject> ParseHistory(string json)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(json) && JToken.Parse(json) is JArray a)
                return a.OfType<JObject>().ToList();
        }
        catch { }
        return new List<JObject>();
    }

    static async Task<TableServiceState> LoadAsync(string tableKey)
    {
        var all = await LoadAllAsync();
        return all.TryGetValue(tableKey, out var s) ? s : null;
    }

    /// <summary>
    /// A status set by the program itself (an order opened: "Booked"; its food served: "Served").
    /// It is not refused; it does not replace a cleaning status.
    /// </summary>
    public static async Task SetAutomaticAsync(string tableKey, string status, string actorId, string actorName)
    {
        try
        {
            var current = await LoadAsync(tableKey);
            if (current != null && (current.Status == "NeedsCleaning" || current.Status == "Cleaning"))
                return;
            if (current?.Status == status)
                return;
            await WriteAsync(tableKey, status, "auto", current?.Status ?? "", actorId, actorName, "");
        }
        catch { }
    }

    /// <summary>
    /// A user's action on a table. "Booked" and "Served" need the take-orders power, "Reserve" books the
    /// table (take-orders power and the booking details), "NeedsCleaning" needs the manage-cleaning power,
    /// "Cleaning" and "Cleaned"/"Clear" (status cleared) need the clean-tables or manage-cleaning power.
    /// Returns the table's new state (null when cleared), or an error and no change.
    /// </summary>
    public static async Task<(TableServiceState State, string Error)> ApplyAsync(string tableKey, string action,
        TableServicePowers powers, string actorId, string actorName, string note = "", BookingInput booking = null)
    {
        if (string.IsNullOrWhiteSpace(tableKey) || !tableKey.Contains(':'))
            return (null, "'" + tableKey + "' is not a valid table.");
        powers ??= new TableServicePowers(false, false, false);
        string a = (action ?? "").Trim();
        string status;
        switch (a.ToLowerInvariant())
        {
            case "booked":
            case "served":
                if (!powers.TakeOrders) return (null, "You don't have permission to take orders.");
                status = a.ToLowerInvariant() == "booked" ? "Booked" : "Served";
                break;
            case "reserve":
                {
                    if (!powers.TakeOrders) return (null, "You don't have permission to take orders.");
                    if (booking == null || string.IsNullOrWhiteSpace(booking.CustomerName))
                        return (null, "Enter the customer's name to reserve the table.");
                    int colon = tableKey.IndexOf(':');
                    var (ok, err, _) = await TableReservationHelper.ReserveAsync(tableKey.Substring(0, colon), tableKey.Substring(colon + 1),
                        booking.CustomerName, booking.From, booking.Guests, booking.CustomerPhone, booking.CustomerId, booking.Remarks, false);
                    if (!ok) return (null, err);
                    await NotifyAsync(tableKey, actorId);
                    return (await LoadAsync(tableKey), null);
                }
            case "needscleaning":
                if (!powers.ManageCleaning) return (null, "You don't have permission to send tables for cleaning.");
                status = "NeedsCleaning";
                break;
            case "cleaning":
                if (!powers.CleanTables && !powers.ManageCleaning) return (null, "You don't have permission to clean tables.");
                status = "Cleaning";
                break;
            case "cleaned":
            case "clear":
                if (!powers.CleanTables && !powers.ManageCleaning) return (null, "You don't have permission to clean tables.");
                status = "";
                break;
            default:
                return (null, "Unknown table action '" + a + "'.");
        }
        try
        {
            var current = await LoadAsync(tableKey);
            await WriteAsync(tableKey, status, a, current?.Status ?? "", actorId, actorName, note ?? "");
            return (status.Length == 0 ? null : await LoadAsync(tableKey), null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    static async Task WriteAsync(string tableKey, string status, string action, string from, string actorId, string actorName, string note)
    {
        await EnsureTableAsync();
        var pars = new Dictionary<string, object?> { ["@Key"] = tableKey };
        var history = ParseHistory(await PelbeVanDb.MySQLStringAsync(
            "SELECT `history` FROM `" + Table + "` WHERE `table_key`=@Key;", pars));
        DateTime now = DateTime.Now;
        history.Add(new JObject
        {
            ["time"] = now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            ["status"] = status,
            ["action"] = action,
            ["from"] = from,
            ["user"] = actorId ?? "",
            ["UserName"] = actorName ?? "",
            ["note"] = note ?? "",
        });
        if (history.Count > HistoryCap)
            history = history.Skip(history.Count - HistoryCap).ToList();
        var write = new Dictionary<string, object?>
        {
            ["@Key"] = tableKey,
            ["@Status"] = status,
            ["@Since"] = status.Length == 0 ? null : now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["@By"] = actorId ?? "",
            ["@ByName"] = actorName ?? "",
            ["@Note"] = note ?? "",
            ["@History"] = JsonConvert.SerializeObject(history),
        };
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `" + Table + "` (`table_key`,`status`,`since`,`by_id`,`by_name`,`note`,`history`) " +
            "VALUES (@Key,@Status,@Since,@By,@ByName,@Note,@History) ON DUPLICATE KEY UPDATE " +
            "`status`=@Status,`since`=@Since,`by_id`=@By,`by_name`=@ByName,`note`=@Note,`history`=@History;", write);
        await NotifyAsync(tableKey, actorId);
    }

    internal static async Task NotifyAsync(string tableKey, string actorId)
    {
        try { Changed?.Invoke(); } catch { }
        try
        {
            if (Publisher != null)
                await Publisher(tableKey, actorId ?? "");
        }
        catch { }
    }
}

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.cs
{
    /// <summary>One property whose value differs between two copies of an object (see <see cref="PelbeVanHelper1.FindChanges"/>).</summary>
    public class ChangesInModel
    {
        public string propertyName { get; set; } = "";
        public object? oldValue { get; set; }
        public object? newValue { get; set; }
    }

    /// <summary>
    /// Small shared helpers of the library: epoch times, text to date/number, Base64, property
    /// reading by name for print templates, the logged-in staff id, UPI links, translation, and the
    /// loaders of the restaurant floors and reward-point settings.
    /// </summary>
    public static class PelbeVanHelper1
    {
        #region time and text

        /// <summary>Seconds since 1970-01-01 UTC for the given time (a local time is converted first).</summary>
        public static int TimeToEpoch(DateTime time) => (int)new DateTimeOffset(time).ToUnixTimeSeconds();

        /// <summary>The local time of an epoch in seconds (the inverse of <see cref="TimeToEpoch"/>).</summary>
        public static DateTime EpochToTime(long epoch) => DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;

        /// <summary>
        /// Reads a date written in the current culture, the invariant culture or one of the stored
        /// forms (yyyy-MM-dd, yyyy-MM-dd HH:mm:ss, dd-MM-yyyy, dd/MM/yyyy). Text that is none of these
        /// gives DateTime.MinValue, so an unreadable expiry date reads as long past. With logFailure
        /// the failure is written to the debug output.
        /// </summary>
        public static DateTime StringToDate(this string? value, bool logFailure = true)
        {
            var text = (value ?? "").Trim();
            if (text.Length == 0) return DateTime.MinValue;
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var d)) return d;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            string[] formats = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "dd-MM-yyyy", "dd/MM/yyyy", "dd-MM-yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss" };
            if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            if (logFailure) Debug.WriteLine("StringToDate: not a date: " + text);
            return DateTime.MinValue;
        }

        /// <summary>A number from text; anything unreadable is 0 (see ZendeRixHelper.ToDouble).</summary>
        public static double StringToDouble(string? value) => ZendeRixHelper.ToDouble(value);

        /// <summary>UTF-8 text as Base64; null is treated as "".</summary>
        public static string StringToBase64(string? value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));

        /// <summary>The UTF-8 text a Base64 string holds; "" when it is not valid Base64.</summary>
        public static string DecodeBase64(string? value)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? "")); }
            catch (FormatException) { return ""; }
        }

        #endregion

        #region reflection

        /// <summary>
        /// The text of a property of <paramref name="source"/>, as a print template names it. A
        /// dotted name walks into nested objects ("Customer.Name"). Without caseSensitive the name
        /// matches whatever its case. A missing property or a null value gives "".
        /// </summary>
        public static string GetPropertyValue(object? source, string propertyName, bool caseSensitive)
        {
            if (source == null || string.IsNullOrWhiteSpace(propertyName)) return "";
            object? current = source;
            foreach (var part in propertyName.Trim().Split('.'))
            {
                if (current == null) return "";
                var flags = BindingFlags.Public | BindingFlags.Instance;
                if (!caseSensitive) flags |= BindingFlags.IgnoreCase;
                var prop = current.GetType().GetProperty(part, flags);
                if (prop != null && prop.GetIndexParameters().Length == 0)
                {
                    current = prop.GetValue(current);
                    continue;
                }
                var field = current.GetType().GetField(part, flags);
                if (field == null) return "";
                current = field.GetValue(current);
            }
            return current switch
            {
                null => "",
                IFormattable f => f.ToString(null, CultureInfo.CurrentCulture),
                _ => current.ToString() ?? ""
            };
        }

        /// <summary>
        /// The readable public properties of simple type (text, numbers, dates, booleans, enums)
        /// whose values differ between <paramref name="before"/> and <paramref name="after"/>.
        /// </summary>
        public static List<ChangesInModel> FindChanges<T>(T before, T after)
        {
            var list = new List<ChangesInModel>();
            if (before == null || after == null) return list;
            foreach (var prop in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!prop.CanRead || prop.GetIndexParameters().Length > 0) continue;
                var t = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                if (!(t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime))) continue;
                object? oldValue, newValue;
                try
                {
                    oldValue = prop.GetValue(before);
                    newValue = prop.GetValue(after);
                }
                catch
                {
                    continue;
                }
                if (!Equals(oldValue, newValue))
                    list.Add(new ChangesInModel { propertyName = prop.Name, oldValue = oldValue, newValue = newValue });
            }
            return list;
        }

        #endregion

        #region login

        private static readonly ConcurrentDictionary<string, string> _staffIdByLogin = new();

        /// <summary>
        /// The staff id (login.staff_id) of the signed-in user; "" when the login has no staff member
        /// or nobody is signed in. Read once per login id and then kept.
        /// </summary>
        public static string LoginStaffId()
        {
            var userId = PelbevanPref._runtime?.LoginData?.userId ?? "";
            if (string.IsNullOrEmpty(userId)) return "";
            return _staffIdByLogin.GetOrAdd(userId, id =>
            {
                try
                {
                    return PelbeVanDb.MySQLStringAsync(
                        "SELECT COALESCE(`staff_id`,'') FROM `login` WHERE `id` = @id LIMIT 1;",
                        new Dictionary<string, object?> { ["@id"] = id }, "").GetAwaiter().GetResult() ?? "";
                }
                catch
                {
                    return "";
                }
            });
        }

        #endregion

        #region UPI

        /// <summary>
        /// A UPI payment link for the shop's UPI id (settings UpiVpa): upi://pay with the payee
        /// address, the shop name, the amount in two decimals, INR and the note. "" when no UPI id
        /// is set.
        /// </summary>
        public static string GenerateShopUpiData(double amount, string note, string transactionRef = "")
        {
            var vpa = SettingsModel._PelbevanSet?.UpiVpa ?? "";
            if (string.IsNullOrWhiteSpace(vpa)) return "";
            var name = SettingsModel._PelbevanSet?.ShopName ?? "";
            var sb = new StringBuilder("upi://pay?pa=").Append(Uri.EscapeDataString(vpa.Trim()));
            if (!string.IsNullOrWhiteSpace(name)) sb.Append("&pn=").Append(Uri.EscapeDataString(name.Trim()));
            if (amount > 0) sb.Append("&am=").Append(Math.Round(amount, 2).ToString("0.00", CultureInfo.InvariantCulture));
            sb.Append("&cu=INR");
            if (!string.IsNullOrWhiteSpace(note)) sb.Append("&tn=").Append(Uri.EscapeDataString(note.Trim()));
            if (!string.IsNullOrWhiteSpace(transactionRef)) sb.Append("&tr=").Append(Uri.EscapeDataString(transactionRef.Trim()));
            return sb.ToString();
        }

        #endregion

        #region web

        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Opens the address in the default browser; a blank address does nothing.</summary>
        public static void OpenInBrowser(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try { Process.Start(new ProcessStartInfo(url.Trim()) { UseShellExecute = true }); }
            catch (Exception ex) { Debug.WriteLine("OpenInBrowser: " + ex.Message); }
        }

        /// <summary>The bytes at the address; null when it cannot be fetched.</summary>
        public static async Task<byte[]?> DownloadImageAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            try { return await _http.GetByteArrayAsync(url.Trim()).ConfigureAwait(false); }
            catch (Exception ex)
            {
                Debug.WriteLine("DownloadImageAsync: " + ex.Message);
                return null;
            }
        }

        /// <summary>Why the last <see cref="TranslateText"/> call gave no text; "" after a success.</summary>
        public static string LastTranslateError { get; private set; } = "";

        /// <summary>
        /// Text translated by the program's web service ("translate", through ZendeRixHelper.RestPost):
        /// from is a language code or "auto". Blank text, a same-language request or a failure give
        /// "" (failure text in <see cref="LastTranslateError"/>). Every call is recorded by
        /// PelbevanTranslateLog under the caller's name.
        /// </summary>
        public static async Task<string> TranslateText(string text, string from, string to, string caller = "")
        {
            LastTranslateError = "";
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(to)) return "";
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return text;
            var watch = Stopwatch.StartNew();
            string result = "", error = "";
            try
            {
                var reply = await ZendeRixHelper.RestPost("translate", new { text, from, to });
                if (reply != null && reply.success)
                {
                    result = reply.data ?? "";
                    if (result.Length == 0) error = "empty result";
                }
                else
                {
                    error = reply == null ? "no reply" : (string.IsNullOrEmpty(reply.message) ? "refused" : reply.message);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            watch.Stop();
            if (PelbevanTranslateLog.Active)
                PelbevanTranslateLog.Record(string.IsNullOrEmpty(caller) ? "TranslateText" : caller, text, from, to, "translate", result, error, watch.Elapsed.TotalMilliseconds);
            LastTranslateError = error;
            return error.Length == 0 ? result : "";
        }

        #endregion

        #region shared preferences

        /// <summary>
        /// Loads this outlet's floor plan (pelbevan_pref row of OutletFloors.Mode) into
        /// PelbevanPref._FloorList. Without reload a plan already loaded is kept. When nothing is
        /// saved one floor is made up and IsAutoGenerated is set. The selected floor is the one
        /// flagged selected, else the first.
        /// </summary>
        public static async Task LoadRestaurantFloors(bool reload = false)
        {
            var list = PelbevanPref._FloorList;
            if (!reload && list.Data.Count > 0) return;

            string raw = "";
            try { raw = await PelbeVanDb.MySQLStringAsync(OutletFloors.SelectSql(), "", false); }
            catch { /* an unreadable plan is an empty one */ }
            var floors = ZendeRixHelper.IsValidJson(raw)
                ? JsonConvert.DeserializeObject<List<SingleFloor>>(raw) ?? new List<SingleFloor>()
                : new List<SingleFloor>();

            list.Data.Clear();
            list.IsAutoGenerated = floors.Count == 0;
            if (floors.Count == 0)
                floors.Add(new SingleFloor { Id = 1, FloorName = "1", isSelected = true });
            foreach (var floor in floors)
            {
                floor.ApplyTableNames();
                list.AddData(floor);
            }
            list.SelectedFloor = list.Data.FirstOrDefault(x => x.isSelected) ?? list.Data.FirstOrDefault();
        }

        /// <summary>Re-reads the reward point settings (pelbevan_pref 'RewardPoints') into PelbevanPref._SalesPoint.</summary>
        public static async Task LoadRewardsPointInfo()
        {
            string json = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'RewardPoints';", "", false);
            if (ZendeRixHelper.IsValidJson(json))
                JsonConvert.PopulateObject(json, PelbevanPref._SalesPoint);
        }

        /// <summary>Reloads the shared preferences other screens read after a settings change (the reward points).</summary>
        public static void PelbeVanPrefLoad() => _ = LoadRewardsPointInfo();

        #endregion

        #region paper

        /// <summary>The paper sizes offered by print preview and page setup, in millimetres.</summary>
        public static List<PelbeVanPaperSize> PaperSizes() => new()
        {
            new PelbeVanPaperSize { PaperName = "A3", Width = 297, Height = 420 },
            new PelbeVanPaperSize { PaperName = "A4", Width = 210, Height = 297 },
            new PelbeVanPaperSize { PaperName = "A5", Width = 148, Height = 210 },
            new PelbeVanPaperSize { PaperName = "A6", Width = 105, Height = 148 },
            new PelbeVanPaperSize { PaperName = "Letter", Width = 216, Height = 279 },
            new PelbeVanPaperSize { PaperName = "Legal", Width = 216, Height = 356 },
            new PelbeVanPaperSize { PaperName = "80mm Roll", Width = 80, Height = 297 },
            new PelbeVanPaperSize { PaperName = "58mm Roll", Width = 58, Height = 297 },
        };

        #endregion
    }
}

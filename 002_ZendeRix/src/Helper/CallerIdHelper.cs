using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;

namespace ZendeRix.Helper;

/// <summary>A call or SMS the PelbeVan Caller ID phone app forwarded.</summary>
public sealed class CallerIdEvent
{
    /// <summary>"call" or "sms".</summary>
    public string Type { get; set; } = "call";
    /// <summary>For a call: "ringing", "answered", "missed" or "ended".</summary>
    public string State { get; set; } = "";
    public string Number { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string Device { get; set; } = "";
    public string Message { get; set; } = "";
    public bool IsSms => string.Equals(Type, "sms", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A saved customer found for a caller's number.</summary>
public sealed record CallerIdCustomer(string Id, string Name);

/// <summary>
/// The Caller ID phone app link: the phone (paired by scanning a QR with this PC's key) posts each
/// call and SMS to the Caller ID listener (<see cref="PwaHostServer.CallerId"/>), which raises
/// <see cref="EventReceived"/>.
/// </summary>
public static class CallerIdHelper
{
    const string KeyHeader = "X-PelbeVan-Key";
    static readonly object _keyLock = new();

    public static event Action<CallerIdEvent> EventReceived;

    public static DateTime? LastSeenAt { get; private set; }
    public static string LastDevice { get; private set; } = "";
    public static string ListenError { get; private set; } = "";

    static string KeyFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "callerid.key");

    /// <summary>This PC's pairing key, made on first use.</summary>
    public static string Key
    {
        get
        {
            lock (_keyLock)
            {
                try
                {
                    if (File.Exists(KeyFile))
                    {
                        string k = File.ReadAllText(KeyFile).Trim();
                        if (k.Length >= 16) return k;
                    }
                }
                catch { }
                return WriteNewKey();
            }
        }
    }

    static string WriteNewKey()
    {
        string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile));
            File.WriteAllText(KeyFile, key);
        }
        catch { }
        return key;
    }

    /// <summary>A new pairing key: every paired phone must scan the new QR.</summary>
    public static void RegenerateKey()
    {
        lock (_keyLock)
            WriteNewKey();
    }

    /// <summary>The listener, started on its saved port when not running; null (with <see cref="ListenError"/>) when the port can't be opened.</summary>
    public static PwaHostServer EnsureListening()
    {
        var host = PwaHostServer.CallerId;
        if (host.IsRunning)
            return host;
        if (host.Start(host.AutoStartPort(), null))
        {
            ListenError = "";
            return host;
        }
        ListenError = host.LastError;
        return null;
    }

    /// <summary>Moves the listener to another port and keeps it for next time. Null when done, else why not (the old port stays).</summary>
    public static string ChangePort(int port)
    {
        if (port < 1 || port > 65535)
            return "A port is a number from 1 to 65535.";
        var host = PwaHostServer.CallerId;
        int old = host.IsRunning ? host.Port : host.AutoStartPort();
        if (host.IsRunning && host.Port == port)
            return null;
        if (!host.Start(port, null))
        {
            string error = "Port " + port + " could not be opened: " + host.LastError;
            host.Start(old, null);
            return error;
        }
        host.SetAutoStart(true, port);
        return null;
    }

    /// <summary>The page the phone opens from the QR: pairing details and the app download.</summary>
    public static string PairingPageUrl(string address, int port) =>
        $"http://{address}:{port}/pair?k={Uri.EscapeDataString(Key)}";

    /// <summary>The phone app's installer beside the program (CallerIdApp\PelbeVanCallerId.apk), or null.</summary>
    public static string FindApk()
    {
        string apk = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CallerIdApp", "PelbeVanCallerId.apk");
        return File.Exists(apk) ? apk : null;
    }

    /// <summary>The digits of a phone number.</summary>
    public static string Digits(string number) => new string((number ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Whether two numbers are the same phone: the same last 10 digits (so "+91 90000 12345" and
    /// "09000012345" match), or the same digits when either is shorter.
    /// </summary>
    public static bool SamePhone(string a, string b)
    {
        string x = Digits(a), y = Digits(b);
        if (x.Length == 0 || y.Length == 0) return false;
        if (x.Length >= 10 && y.Length >= 10) return x[^10..] == y[^10..];
        return x == y;
    }

    /// <summary>The first active customer whose mobile number is the caller's phone, or null.</summary>
    public static async Task<CallerIdCustomer> FindCustomerByPhoneAsync(string number)
    {
        string digits = Digits(number);
        if (digits.Length < 6) return null;
        string tail = digits.Length > 10 ? digits[^10..] : digits;
        var rows = await PelbeVanDb.MySQLSelectTAsync(
            "SELECT `id`,`Name`,`MobNo` FROM `customer` WHERE `status`='Active' AND `MobNo` LIKE @Tail ORDER BY `slno`;",
            r => (Id: r.SafeStr("id"), Name: r.SafeStr("Name"), Mob: r.SafeStr("MobNo")),
            "", new Dictionary<string, object> { ["@Tail"] = "%" + tail });
        var hit = rows.FirstOrDefault(r => SamePhone(r.Mob, number));
        return hit.Id is { Length: > 0 } ? new CallerIdCustomer(hit.Id, hit.Name) : null;
    }

    /// <summary>Saves a customer with this name and number the way the POS apps do; its id, or null when it failed.</summary>
    public static async Task<string> SaveCustomerAsync(string name, string number)
    {
        try
        {
            var (status, json) = await PwaApiServer.CustomerCreate(JsonConvert.SerializeObject(new { name, phone = number }));
            return status == 200 ? (string)JObject.Parse(json)["id"] : null;
        }
        catch { return null; }
    }

    static string Page(string key)
    {
        bool apk = FindApk() != null;
        return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
               "<title>PelbeVan Caller ID</title></head><body style=\"font-family:sans-serif;margin:2em\">" +
               "<h2>PelbeVan Caller ID</h2><p>Open the PelbeVan Caller ID app on this phone and scan the QR on the PC, or enter:</p>" +
               "<p>Key: <b>" + System.Net.WebUtility.HtmlEncode(key) + "</b></p>" +
               (apk ? "<p><a href=\"/app.apk\">Download the app</a></p>" : "<p>The app is not deployed on this PC.</p>") +
               "</body></html>";
    }

    /// <summary>
    /// The Caller ID listener's routes: GET /pair (the page the QR opens; the key must match),
    /// GET /app.apk, POST /event (one call or SMS, JSON; key in the X-PelbeVan-Key header or the body)
    /// and GET /ping (a paired phone checking the link).
    /// </summary>
    internal static (int Status, string ContentType, byte[] Body) Route(string method, string path, string query, string body, string headerKey)
    {
        const string json = "application/json; charset=utf-8";
        string key = Key;
        if (method == "GET" && path == "/app.apk")
        {
            string apk = FindApk();
            return apk == null
                ? (404, json, Encoding.UTF8.GetBytes("{\"error\":\"The app is not deployed on this PC\"}"))
                : (200, "application/vnd.android.package-archive", File.ReadAllBytes(apk));
        }
        string given = headerKey ?? System.Web.HttpUtility.ParseQueryString(query ?? "")["k"];
        JObject evt = null;
        if (method == "POST" && path == "/event")
        {
            try { evt = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body); }
            catch { return (400, json, Encoding.UTF8.GetBytes("{\"error\":\"Bad request\"}")); }
            given ??= (string)evt["key"];
        }
        if (!string.Equals(given ?? "", key, StringComparison.Ordinal))
            return (401, json, Encoding.UTF8.GetBytes("{\"error\":\"Not paired with this PC — scan the QR again\"}"));

        if (method == "GET" && path == "/pair")
            return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Page(key)));
        if (method == "GET" && path == "/ping")
        {
            LastSeenAt = DateTime.Now;
            return (200, json, Encoding.UTF8.GetBytes("{\"ok\":true}"));
        }
        if (evt != null)
        {
            var e = new CallerIdEvent
            {
                Type = ((string)evt["type"] ?? "call").Trim().ToLowerInvariant(),
                State = ((string)evt["state"] ?? "").Trim().ToLowerInvariant(),
                Number = ((string)evt["number"] ?? "").Trim(),
                ContactName = ((string)evt["contactName"] ?? "").Trim(),
                Device = ((string)evt["device"] ?? "").Trim(),
                Message = (string)evt["message"] ?? "",
            };
            LastSeenAt = DateTime.Now;
            if (e.Device.Length > 0) LastDevice = e.Device;
            try { EventReceived?.Invoke(e); } catch { }
            return (204, json, Array.Empty<byte>());
        }
        return (404, json, Encoding.UTF8.GetBytes("{\"error\":\"Not found\"}"));
    }
}

/// <summary>A UPI payment received, read from the bank's SMS.</summary>
public sealed class UpiCredit
{
    public double Amount { get; set; }
    /// <summary>The 12-digit UPI reference (RRN), "" when the SMS had none.</summary>
    public string Rrn { get; set; } = "";
    /// <summary>The payer's UPI id, "" when the SMS had none.</summary>
    public string PayerVpa { get; set; } = "";
}

/// <summary>Reads a bank's UPI credit SMS.</summary>
public static class UpiSmsParser
{
    static readonly Regex Amount = new(@"(?:rs\.?|inr|₹)\s*([0-9][0-9,]*(?:\.[0-9]{1,2})?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex Rrn = new(@"(?:rrn|ref(?:erence)?(?:\s*no)?|upi(?:\s*ref)?)\D{0,12}(\d{12})\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex Vpa = new(@"\b([a-z0-9][a-z0-9._-]{1,255}@[a-z][a-z0-9]{1,63})\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A credit when the SMS is about UPI, says money was credited/received (not debited) and names an
    /// amount above zero; null otherwise. The sender is not trusted for anything.
    /// </summary>
    public static UpiCredit Parse(string sender, string sms)
    {
        string text = sms ?? "";
        if (text.IndexOf("upi", StringComparison.OrdinalIgnoreCase) < 0) return null;
        bool credited = Regex.IsMatch(text, @"\b(credited|received|credit(ed)?\s+with|deposited)\b", RegexOptions.IgnoreCase);
        bool debited = Regex.IsMatch(text, @"\b(debited|paid|sent|withdrawn)\b", RegexOptions.IgnoreCase);
        if (!credited || debited) return null;
        var m = Amount.Match(text);
        if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(",", ""), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double amount) || amount <= 0)
            return null;
        var rrn = Rrn.Match(text);
        var vpa = Vpa.Match(text);
        return new UpiCredit
        {
            Amount = Math.Round(amount, 2),
            Rrn = rrn.Success ? rrn.Groups[1].Value : "",
            PayerVpa = vpa.Success ? vpa.Groups[1].Value : "",
        };
    }
}

/// <summary>UPI credits read from SMS, kept so one payment shows once and its outcome is recorded.</summary>
public static class UpiReceiptStore
{
    const string Table = "upi_sms_receipt";
    static bool _ensured;

    static async Task EnsureTableAsync()
    {
        if (_ensured) return;
        await PelbeVanDb.MySQLWorkAsync(
            "CREATE TABLE IF NOT EXISTS `" + Table + "` (`id` INT NOT NULL AUTO_INCREMENT PRIMARY KEY, " +
            "`rrn` VARCHAR(32) NOT NULL DEFAULT '', `amount` DOUBLE NOT NULL DEFAULT 0, `payer_vpa` VARCHAR(255) NOT NULL DEFAULT '', " +
            "`sms` TEXT NULL, `device` VARCHAR(128) NOT NULL DEFAULT '', `status` VARCHAR(16) NOT NULL DEFAULT 'new', " +
            "`invoice_no` VARCHAR(64) NOT NULL DEFAULT '', `user` VARCHAR(128) NOT NULL DEFAULT '', " +
            "`created_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, `updated_at` DATETIME NULL, KEY `idx_rrn` (`rrn`)) DEFAULT CHARSET=utf8mb4;",
            (Dictionary<string, object>)null);
        _ensured = true;
    }

    /// <summary>Records a credit; its id, or 0 when a credit with the same UPI reference is already recorded.</summary>
    public static async Task<int> AddAsync(UpiCredit credit, string sms, string device)
    {
        await EnsureTableAsync();
        var pars = new Dictionary<string, object>
        {
            ["@Rrn"] = credit.Rrn ?? "",
            ["@Amount"] = credit.Amount,
            ["@Vpa"] = credit.PayerVpa ?? "",
            ["@Sms"] = sms ?? "",
            ["@Device"] = device ?? "",
        };
        if (!string.IsNullOrEmpty(credit.Rrn)
            && int.TryParse(await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `" + Table + "` WHERE `rrn`=@Rrn;", pars), out int n) && n > 0)
            return 0;
        string id = await PelbeVanDb.MySQLStringAsync(
            "INSERT INTO `" + Table + "` (`rrn`,`amount`,`payer_vpa`,`sms`,`device`) VALUES (@Rrn,@Amount,@Vpa,@Sms,@Device); SELECT LAST_INSERT_ID();", pars);
        return int.TryParse(id, out int newId) ? newId : -1;
    }

    /// <summary>Records what became of a credit: "confirmed" against an invoice, or "ignored".</summary>
    public static async Task SetStatusAsync(int id, string status, string invoiceNo, string user)
    {
        if (id <= 0) return;
        await EnsureTableAsync();
        await PelbeVanDb.MySQLWorkAsync(
            "UPDATE `" + Table + "` SET `status`=@Status,`invoice_no`=@Invoice,`user`=@User,`updated_at`=NOW() WHERE `id`=@Id;",
            new Dictionary<string, object> { ["@Status"] = status ?? "", ["@Invoice"] = invoiceNo ?? "", ["@User"] = user ?? "", ["@Id"] = id });
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace ZendeRix.cs;

/// <summary>
/// Phone side for a driver. Each trip has its own link: a token with its own
/// expiry and an optional PIN, no login and no account. Through it the driver
/// stamps the start, the arrival, the departure and the end, records the
/// delivery with a photo, and adds trip expenses. The trip's files are kept
/// here too, in the database or in a folder on this computer.
/// </summary>
public static class PelbeVanTransportDriver
{
    public const string FileTable = "transport_file";

    /// <summary>
    /// The reference for a file row in the database — "db:5". Outside that
    /// prefix a reference names a file on disk.
    /// </summary>
    public const string DbFilePrefix = "db:";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// 4 × 1,048,576 bytes (4 MiB), measured on the decoded bytes, not on the base64 text.
    /// </summary>
    private const int MaxPhotoBytes = 4_194_304;

    /// <summary>
    /// The mediumblob column holds up to 16 MiB, enough for MaxStoredFileBytes (15 MiB). The
    /// (trip_no, kind) key serves the list, count and delete-by-owner queries.
    /// </summary>
    public const string CreateTableSql = "CREATE TABLE IF NOT EXISTS `transport_file` (  `id` int NOT NULL AUTO_INCREMENT,  `trip_no` varchar(30) NOT NULL DEFAULT '',  `kind` varchar(20) NOT NULL DEFAULT '',  `file_name` varchar(150) NOT NULL DEFAULT '',  `content_type` varchar(60) NOT NULL DEFAULT '',  `size` int NOT NULL DEFAULT 0,  `content` mediumblob NULL,  `stored_file` varchar(200) NOT NULL DEFAULT '',  `stored_on` varchar(64) NOT NULL DEFAULT '',  `added_by` varchar(100) NOT NULL DEFAULT '',  `outlet_id` int NOT NULL DEFAULT 0,  `created_by` int NULL,  `updated_by` int NULL,  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,  PRIMARY KEY (`id`),  KEY `ix_tf_trip` (`trip_no`, `kind`)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

    /// <summary>
    /// The most wrong PINs one trip's link takes before it locks. Each lockout
    /// lasts the next time in <see cref="PinLocks"/>; past the end the last
    /// one repeats.
    /// </summary>
    public const int PinTries = 5;

    /// <summary>
    /// RandomPin's upper bound of 1,000,000 and the page's maxlength of 6 both assume this value.
    /// </summary>
    public const int PinDigits = 6;

    /// <summary>
    /// Marks a sealed database part in a token. It is a URL-safe character, so the token needs no
    /// escaping in a query string.
    /// </summary>
    private const string SealedMark = "-";

    public const string NoAddressText = "There is no address for the link: start the PWA server on this PC (PWA window ▸ Drivers) for a local link, or keep the database on PelbeVan cloud (dbN.torlenor.com) or enter the PelbeVan Web driver address in Transport settings for a public one.";

    public const string DefaultAppUrl = "https://trip.pelbevan.in";

    private const string InvalidLinkText = "This link is not valid. Ask the office to send it again.";

    /// <summary>
    /// How long the link locks after each run of wrong PINs — the first
    /// lockout, the second, and so on.
    /// </summary>
    public static readonly TimeSpan[] PinLocks =
    {
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1), TimeSpan.FromHours(2), TimeSpan.FromDays(1),
        TimeSpan.FromDays(2), TimeSpan.FromDays(5), TimeSpan.FromDays(10)
    };

    /// <summary>The lock after the given number of earlier lockouts; the last entry repeats.</summary>
    public static TimeSpan LockFor(int lockouts)
        => PinLocks[Math.Clamp(lockouts, 0, PinLocks.Length - 1)];

    /// <summary>"30 seconds", "2 minutes" or "1 day" — a lock length in words.</summary>
    public static string LockLength(TimeSpan t)
    {
        // Examples: 30 s gives "30 seconds", 5 min gives "5 minutes", 2 h gives "2 hours", 10 days
        // gives "10 days". Every PinLocks entry is a whole number of its unit, so the ":0"
        // rounding never shows.
        if (t.TotalMinutes < 1) return $"{t.TotalSeconds:0} seconds";
        if (t.TotalHours < 1) return t.TotalMinutes == 1 ? "1 minute" : $"{t.TotalMinutes:0} minutes";
        if (t.TotalDays < 1) return t.TotalHours == 1 ? "1 hour" : $"{t.TotalHours:0} hours";
        return t.TotalDays == 1 ? "1 day" : $"{t.TotalDays:0} days";
    }

    /// <summary>"in 20 seconds", "in 20 minutes", "after 14:20" or "after 30-06-2025 14:20".</summary>
    public static string UnlockText(long lockedUntil, long now)
    {
        // At least 1, so a lock ending this second never reads "in 0 seconds".
        var s = Math.Max(1, lockedUntil - now);
        if (s < 120) return $"in {s} seconds";
        // Rounds up: 121 seconds left gives (121 + 59) / 60 = 3, so "in 3 minutes".
        if (s < 3600) return $"in {(s + 59) / 60} minutes";
        // From an hour on, the local clock time is shown instead of a count, with the date only
        // when it is not today.
        var at = DateTimeOffset.FromUnixTimeSeconds(lockedUntil).LocalDateTime;
        return at.Date == DateTime.Today
            ? "after " + at.ToString("HH:mm", Inv)
            : "after " + at.ToString("dd-MM-yyyy HH:mm", Inv);
    }

    /// <summary>Counts a wrong PIN and locks the link after <see cref="PinTries"/> of them; the message for the driver.</summary>
    internal static string WrongPin(ref int fails, ref long locked, ref int lockouts, long now)
    {
        fails++;
        var left = PinTries - fails;
        if (fails < PinTries)
            return $"Wrong PIN. {left} {(left == 1 ? "try" : "tries")} left.";
        // Read before lockouts is raised, so the first lockout uses PinLocks[0] (30 seconds).
        // Example: fails going from 4 to 5 with lockouts 0 locks until now + 30 and sets lockouts
        // to 1. The next run of five wrong PINs locks for 1 minute.
        var lockFor = LockFor(lockouts);
        // The count starts again after a lockout, so each run gets the full PinTries.
        fails = 0;
        locked = now + (long)lockFor.TotalSeconds;
        lockouts++;
        return $"Wrong PIN {PinTries} times. The link is locked for {LockLength(lockFor)}. Each time it is locked for longer: ask the office for the PIN.";
    }

    // ----- The link itself ------------------------------------------------

    internal static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static byte[] UnB64(string s)
    {
        // The reverse of B64: back to the standard alphabet, then the '=' padding restored. A
        // length of 2 mod 4 needs "==" and 3 mod 4 needs "=". A 16-byte key is 22 characters, so
        // it takes "==".
        s = s.Replace('-', '+').Replace('_', '/');
        s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => "" };
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Unix seconds, UTC. Expires and Locked are kept in this form.
    /// </summary>
    private static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Zero or below means "not set" (a revoked link, no lock), which the office screen shows as
    /// nothing.
    /// </summary>
    private static DateTime? FromUnix(long s) => s <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(s).LocalDateTime;

    /// <summary>
    /// Which database a link points at, sealed into the link itself with the
    /// link's own key (AES-GCM), so a link can name its database but the name
    /// can be neither read nor changed by whoever holds the link.
    /// </summary>
    internal static string SealDb(string db, string linkKey)
    {
        // The nonce comes from an HMAC of the link key and the name rather than from random bytes.
        // The same key and database always seal to the same text. Each new link has a fresh random
        // key, so the nonce differs between links under the one shared AES key.
        var nonce = HMACSHA256.HashData(LinkDbKey, Encoding.UTF8.GetBytes(linkKey + "\n" + db))[..12];
        var plain = Encoding.UTF8.GetBytes(db ?? "");
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        // A 16-byte tag. OpenDb reads the last 16 bytes as the tag, so the two must match.
        using (var aes = new AesGcm(LinkDbKey, 16))
            aes.Encrypt(nonce, plain, cipher, tag, Encoding.ASCII.GetBytes(linkKey ?? ""));
        // Layout after the mark: 12-byte nonce, then the ciphertext (as long as the name's UTF-8
        // bytes), then the 16-byte tag, all in URL-safe base64.
        return SealedMark + B64(nonce.Concat(cipher).Concat(tag).ToArray());
    }

    /// <summary>The other half of <see cref="SealDb"/>; "" when it doesn't open.</summary>
    internal static string OpenDb(string part, string linkKey)
    {
        try
        {
            part = (part ?? "").Trim();
            // A part without the mark is read as the name in plain base64, unsealed.
            if (!part.StartsWith(SealedMark, StringComparison.Ordinal))
                return Encoding.UTF8.GetString(UnB64(part));
            var all = UnB64(part.Substring(SealedMark.Length));
            // 28 = 12-byte nonce + 16-byte tag, the least a sealed part can hold.
            if (all.Length < 28) return "";
            var cipher = all[12..^16];
            var plain = new byte[cipher.Length];
            using (var aes = new AesGcm(LinkDbKey, 16))
                aes.Decrypt(all[..12], cipher, all[^16..], plain, Encoding.ASCII.GetBytes(linkKey ?? ""));
            return Encoding.UTF8.GetString(plain);
        }
        catch { return ""; }
    }

    private static (string Key, string Db) Split(string token)
    {
        var p = (token ?? "").Trim().Split('.');
        // Only a trip's 22-character key (16 random bytes in B64) passes here. A job's
        // 23-character key is refused, since HandleAsync sends job tokens elsewhere before
        // VerifyAsync.
        if (p.Length != 2 || p[0].Length != 22) return ("", "");
        var db = OpenDb(p[1], p[0]);
        // A database name that can't be opened voids the whole token, key included.
        return db.Length == 0 ? ("", "") : (p[0], db);
    }

    /// <summary>
    /// The database a link token names — a trip's 22-character key, or a
    /// job's 23-character one starting with J; "" when it names none.
    /// </summary>
    public static string DatabaseOf(string token)
    {
        var p = (token ?? "").Trim().Split('.');
        if (p.Length != 2) return "";
        // Same as Split, but it also accepts a job key ('J' plus 22 characters), for callers that
        // only need to route a token to its database.
        if (p[0].Length != 22 && !(p[0].Length == 23 && p[0][0] == 'J')) return "";
        return OpenDb(p[1], p[0]);
    }

    /// <summary>
    /// Kept as JSON under $.DriverLink in the trip's moredetails column. The key itself sits in its
    /// own driver_key column.
    /// </summary>
    private sealed class LinkState
    {
        public string Pin { get; set; } = "";
        /// <summary>
        /// Unix seconds. Zero or below, or anything up to now, means the link has expired.
        /// </summary>
        public long Expires { get; set; }
        /// <summary>Wrong PINs since the last lockout.</summary>
        public int Fails { get; set; }
        /// <summary>
        /// Unix seconds until which PINs are refused. 0 means no lock.
        /// </summary>
        public long Locked { get; set; }
        /// <summary>How many lockouts this PIN has had — which of <see cref="PinLocks"/> is next.</summary>
        public int Lockouts { get; set; }
    }

    /// <summary>
    /// SHA-256 gives exactly 32 bytes, which serves as both the AES-256 key and the HMAC key for
    /// the nonce.
    /// </summary>
    private static readonly byte[] LinkDbKey = SHA256.HashData(Encoding.UTF8.GetBytes("PelbeVan driver link database v1 LINK_DB_SECRET_PLACEHOLDER"));
    /// <summary>
    /// Zero counters are written out too, so the stored object always carries every field.
    /// </summary>
    private static readonly JsonSerializerSettings StateJson = new() { DefaultValueHandling = DefaultValueHandling.Include };
    /// <summary>
    /// Anchored, so only "db" + digits + ".torlenor.com" matches, with nothing before or after.
    /// </summary>
    private static readonly Regex TorlenorCloudHost = new(@"^db\d+\.torlenor\.com$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private sealed record LinkRow(string TripNo, string Key, LinkState State);

    /// <summary>
    /// The column name goes into the SQL text. Every caller here passes only "trip_no" or
    /// "driver_key".
    /// </summary>
    private static async Task<LinkRow?> ReadStateAsync(string column, string value, string cs)
    {
        await PelbeVanTransport.EnsureTablesAsync(cs);
        // LIMIT 1: a driver_key value shared by two trips would return only one of them.
        var rows = await PelbeVanDb.MySQLSelectTAsync(
            $"SELECT `trip_no`, `driver_key`, COALESCE(`moredetails`->>'$.DriverLink', '') AS dl FROM `transport_trip` WHERE `{column}` = @v LIMIT 1;",
            r => new LinkRow(PelbeVanDb.SafeStr(r, "trip_no"), PelbeVanDb.SafeStr(r, "driver_key"), ParseState(PelbeVanDb.SafeStr(r, "dl"))),
            cs, new Dictionary<string, object> { ["@v"] = value });
        return rows?.FirstOrDefault();
    }

    /// <summary>
    /// Empty or unreadable JSON gives a blank state (no PIN, expired), so the trip simply has no
    /// working link.
    /// </summary>
    private static LinkState ParseState(string json)
    {
        try
        {
            return json.Length > 0 ? JsonConvert.DeserializeObject<LinkState>(json) ?? new LinkState() : new LinkState();
        }
        catch { return new LinkState(); }
    }

    /// <summary>
    /// Only the DriverLink member of moredetails is replaced. Other members stay.
    /// </summary>
    private static async Task<string> WriteStateAsync(string tripNo, string key, LinkState st, string cs)
    {
        // Where moredetails is not valid JSON, a fresh object is used so JSON_SET can't fail. CAST
        // AS JSON stores the state as an object, not as a quoted string.
        var ok = await PelbeVanDb.MySQLWorkAsync(
            "UPDATE `transport_trip` SET `driver_key` = @k, `moredetails` = JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.DriverLink', CAST(@j AS JSON)) WHERE `trip_no` = @t;",
            new Dictionary<string, object> { ["@t"] = tripNo, ["@k"] = key, ["@j"] = JsonConvert.SerializeObject(st, StateJson) }, "", cs);
        return ok ? "" : $"The link for trip {tripNo} could not be saved.";
    }

    // ----- For the office screen ------------------------------------------

    public sealed record DriverLinkInfo(bool HasLink, string Pin, DateTime? Expires, DateTime? LockedUntil);

    public sealed record DriverAccess(string TripNo, string Error, bool NeedPin, DateTime? Expires);

    /// <summary>What is shown and sent for this trip, for the trip screen.</summary>
    public static async Task<DriverLinkInfo> InfoAsync(string tripNo, string cs = "")
    {
        var r = await ReadStateAsync("trip_no", tripNo, cs);
        if (r == null) return new DriverLinkInfo(false, "", null, null);
        // A key alone is not enough: the link counts only while it has not expired.
        var has = !string.IsNullOrEmpty(r.Key) && r.State.Expires > UnixNow;
        return new DriverLinkInfo(has, r.State.Pin, has ? FromUnix(r.State.Expires) : null, r.State.Locked > UnixNow ? FromUnix(r.State.Locked) : null);
    }

    /// <summary>Blank clears the PIN; anything but exactly <see cref="PinDigits"/> digits is refused.</summary>
    public static string CheckPin(string pin)
    {
        var p = (pin ?? "").Trim();
        // char.IsAsciiDigit accepts only '0'–'9', so other scripts' digits are refused.
        return p.Length == 0 || (p.Length == PinDigits && p.All(char.IsAsciiDigit)) ? "" : $"The PIN is {PinDigits} digits (or blank for none).";
    }

    /// <summary>A fresh <see cref="PinDigits"/> digit PIN, from the platform's cryptographic random (uniform on the whole range).</summary>
    public static string RandomPin() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString($"D{PinDigits}", Inv);

    public static async Task<string> SetPinAsync(string tripNo, string pin, string cs = "")
    {
        // Trimmed before both the check and the save, so " 123456 " is stored as "123456".
        pin = (pin ?? "").Trim();
        var bad = CheckPin(pin);
        if (bad.Length > 0) return bad;
        var r = await ReadStateAsync("trip_no", tripNo, cs);
        if (r == null) return $"Trip {tripNo} was not found.";
        // A new PIN starts over at the first, 30-second lockout.
        r.State.Pin = pin; r.State.Fails = 0; r.State.Locked = 0; r.State.Lockouts = 0;
        return await WriteStateAsync(tripNo, r.Key, r.State, cs);
    }

    /// <summary>Ends the link. The PIN stays, for the next one.</summary>
    public static async Task<string> RevokeAsync(string tripNo, string cs = "")
    {
        var r = await ReadStateAsync("trip_no", tripNo, cs);
        if (r == null) return $"Trip {tripNo} was not found.";
        // Expires 0 and an empty key, so no token can match this trip any more. The PIN is kept,
        // so TokenAsync can reuse it.
        r.State.Expires = 0; r.State.Fails = 0; r.State.Locked = 0; r.State.Lockouts = 0;
        return await WriteStateAsync(tripNo, "", r.State, cs);
    }

    /// <summary>
    /// The token for a trip's link: a new one when asked for, missing or
    /// expired, and its expiry moved on each time. With the setting on, a link
    /// without a PIN gets one.
    /// </summary>
    public static async Task<string> TokenAsync(string tripNo, bool renew = false, string cs = "", bool autoPin = true)
    {
        var s = await PelbeVanTransport.LoadSettingsAsync(cs);
        var r = await ReadStateAsync("trip_no", tripNo, cs) ?? throw new InvalidOperationException($"Trip {tripNo} was not found.");
        var key = r.Key;
        var st = r.State;
        // A new key also clears the lock counters. The PIN is kept across keys.
        if (renew || key.Length == 0 || st.Expires <= UnixNow)
        {
            // 16 random bytes give a 22-character key, the length Split insists on.
            key = B64(RandomNumberGenerator.GetBytes(16));
            st.Fails = 0; st.Locked = 0; st.Lockouts = 0;
        }
        // Only when the trip has no PIN. An existing PIN is never replaced here.
        if (autoPin && s.DriverPinAlways && st.Pin.Length == 0) st.Pin = RandomPin();
        // The expiry moves on with every call, even when the key is kept. A setting of 0 or below
        // means 72 hours, and 24 gives now + 86,400 seconds.
        st.Expires = UnixNow + 3600L * (s.DriverLinkHours > 0 ? s.DriverLinkHours : 72);
        var save = await WriteStateAsync(tripNo, key, st, cs);
        // Throws rather than hand out a token whose key was never saved, because VerifyAsync would
        // never find it.
        if (save.Length > 0) throw new InvalidOperationException(save);
        // SELECT DATABASE() is null with no default database, which gives "" here.
        var db = await PelbeVanDb.MySQLStringAsync("SELECT DATABASE();", null, cs) ?? "";
        return key + "." + SealDb(db, key);
    }

    /// <summary>
    /// Checks a link token and, where the trip has one, the PIN: the trip,
    /// or the error and whether a PIN is needed. A link that names another
    /// database than the one open here is refused.
    /// </summary>
    public static async Task<DriverAccess> VerifyAsync(string token, string pin = "", string cs = "")
    {
        // The database check comes before any lookup, so a token made for another database never
        // reaches this one's trip table.
        var (key, claimDb) = Split(token);
        if (key.Length == 0) return new DriverAccess("", InvalidLinkText, false, null);
        var here = await PelbeVanDb.MySQLStringAsync("SELECT DATABASE();", null, cs) ?? "";
        if (!string.Equals(here, claimDb, StringComparison.OrdinalIgnoreCase))
            return new DriverAccess("", InvalidLinkText, false, null);
        var r = await ReadStateAsync("driver_key", key, cs);
        // The SQL match depends on the column's collation. This byte-for-byte compare lets only
        // the exact key through.
        if (r == null || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(r.Key), Encoding.ASCII.GetBytes(key)))
            return new DriverAccess("", InvalidLinkText, false, null);
        var st = r.State;
        var now = UnixNow;
        if (st.Expires <= now) return new DriverAccess("", "This link has expired. Ask the office for a new one.", false, null);
        var expires = FromUnix(st.Expires);
        // Without a PIN the link alone opens the trip, and lock state is ignored.
        if (st.Pin.Length == 0) return new DriverAccess(r.TripNo, "", false, expires);
        // The lock is checked before the PIN, so no guess is even compared while it lasts.
        if (st.Locked > now)
            return new DriverAccess("", $"Too many wrong PINs. Try again {UnlockText(st.Locked, now)}, or call the office.", true, null);
        pin = (pin ?? "").Trim();
        // An empty PIN asks for one without counting as a wrong try.
        if (pin.Length == 0) return new DriverAccess("", "Enter the trip PIN the office gave you.", true, null);
        if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(pin), Encoding.ASCII.GetBytes(st.Pin)))
        {
            // Written only when there is something to reset, so ordinary opens cost no write.
            // Locked is left as is, since it is already in the past here.
            if (st.Fails > 0 || st.Lockouts > 0) { st.Fails = 0; st.Lockouts = 0; await WriteStateAsync(r.TripNo, r.Key, st, cs); }
            return new DriverAccess(r.TripNo, "", false, expires);
        }
        var fails = st.Fails;
        var lockouts = st.Lockouts;
        var locked = st.Locked;
        // A copy of the counters goes through WrongPin and is written back. The save's result is
        // not checked, and the message is returned either way.
        var msg = WrongPin(ref fails, ref locked, ref lockouts, now);
        st.Fails = fails;
        st.Locked = locked;
        st.Lockouts = lockouts;
        await WriteStateAsync(r.TripNo, r.Key, st, cs);
        return new DriverAccess("", msg, true, null);
    }

    /// <summary>
    /// The link for a trip, made if there isn't one; "" when no part of this
    /// install can be reached from the driver's phone. The bool is whether
    /// what came back is the local link — the Wi-Fi-only one.
    /// </summary>
    public static async Task<(string Url, bool Lan)> LinkAsync(string tripNo, bool renew = false, string cs = "")
    {
        var (app, api, lan) = await AddressesAsync(cs);
        // With no API address there is no link. The true only mirrors the local case and means
        // nothing here.
        if (api.Length == 0) return ("", true);
        return (ComposeLink(app, api, await TokenAsync(tripNo, renew, cs)), lan);
    }

    /// <summary>
    /// The link in both forms, from one token: the local one on the Wi-Fi,
    /// and the public one over the internet, each only where it has an address.
    /// </summary>
    public static async Task<DriverLinkPair> LinksAsync(string tripNo, bool renew = false, string cs = "")
    {
        var a = await BothAddressesAsync(cs);
        // Neither address known: both links stay "" and no token is made or renewed.
        if (!a.Any) return new DriverLinkPair("", "");
        return a.Compose(await TokenAsync(tripNo, renew, cs));
    }

    /// <summary>
    /// The public driver API: PELBEVAN_API_URL when it is set, otherwise the
    /// default address, with /api/driver after it.
    /// </summary>
    public static string PublicApiBase
    {
        get
        {
            var o = Environment.GetEnvironmentVariable("PELBEVAN_API_URL");
            return (string.IsNullOrEmpty(o) ? "https://api.pelbevan.wa-api.com" : o).TrimEnd('/') + "/api/driver";
        }
    }

    /// <summary>Whether the database open is on PelbeVan cloud (dbN.torlenor.com).</summary>
    public static bool IsTorlenorCloudDatabase(string cs = "")
    {
        // An unreadable connection string counts as not on the cloud.
        try { return IsTorlenorCloudHost(new MySqlConnectionStringBuilder(PelbeVanDb.ResolveConnectionString(cs)).Server); }
        catch { return false; }
    }

    /// <summary>Whether a server name — a port after a comma left out — is a PelbeVan cloud host, dbN.torlenor.com.</summary>
    public static bool IsTorlenorCloudHost(string server)
        => TorlenorCloudHost.IsMatch((server ?? "").Split(',')[0].Trim());

    /// <summary>
    /// The addresses a driver's phone can reach this install on. The local
    /// one comes from the PWA server running on this PC, with the app address
    /// only when it is https and the certificate is set up. The public one
    /// comes from the driver link address in the settings, or the public API
    /// for a PelbeVan cloud database, with the app address or the default one.
    /// </summary>
    public static async Task<DriverAddresses> BothAddressesAsync(string cs = "")
    {
        var s = await PelbeVanTransport.LoadSettingsAsync(cs);
        var b = (s.DriverAppUrl ?? "").Trim().TrimEnd('/');
        // The local link points at the app only when the app address is https and this PC's
        // certificate is set up. Otherwise it uses the PWA server's own page.
        var pwaLocal = b.StartsWith("https:", StringComparison.OrdinalIgnoreCase) && PwaHttpsCertificate.IsConfigured;
        var local = LocalBase(pwaLocal);
        var publicApi = (s.DriverLinkBase ?? "").Trim().TrimEnd('/');
        // A driver link address in the settings wins over the cloud default.
        if (publicApi.Length == 0 && IsTorlenorCloudDatabase(cs)) publicApi = PublicApiBase;
        // The public app falls back to DefaultAppUrl only when there is a public API to pair it
        // with.
        return new DriverAddresses(pwaLocal ? b : "", local, publicApi.Length > 0 ? (b.Length > 0 ? b : DefaultAppUrl) : "", publicApi);
    }

    internal static async Task<(string App, string Api, bool Lan)> AddressesAsync(string cs)
    {
        var both = await BothAddressesAsync(cs);
        // Public first. The local pair, which may be empty, is the fallback.
        return both.PublicApi.Length > 0 ? (both.PublicApp, both.PublicApi, false) : (both.LocalApp, both.LocalApi, true);
    }

    /// <summary>The link on the local network and on the internet; either may be "".</summary>
    public sealed record DriverLinkPair(string Local, string Public)
    {
        /// <summary>What goes to a driver by default: the public one when there is one, else the local one.</summary>
        public string Preferred => Public.Length > 0 ? Public : Local;
    }

    /// <summary>The app and API addresses, local and public — either, or both, may be empty.</summary>
    public sealed record DriverAddresses(string LocalApp, string LocalApi, string PublicApp, string PublicApi)
    {
        /// <summary>
        /// A link needs an API address. An app address alone is not enough.
        /// </summary>
        public bool Any => LocalApi.Length > 0 || PublicApi.Length > 0;

        /// <summary>The link in both forms from one token, each only where its API address is known.</summary>
        public DriverLinkPair Compose(string token)
            => new(LocalApi.Length > 0 ? ComposeLink(LocalApp, LocalApi, token) : "",
                   PublicApi.Length > 0 ? ComposeLink(PublicApp, PublicApi, token) : "");
    }

    /// <summary>The link: the app with the token and the API address, or the API's own page with the token.</summary>
    public static string ComposeLink(string app, string api, string token)
    {
        // Trailing '/' removed so the joins below never give "//".
        app = (app ?? "").Trim().TrimEnd('/');
        api = (api ?? "").Trim().TrimEnd('/');
        // The token is not escaped: B64's alphabet, '.' and '-' are all safe in a query. The API
        // address is escaped whole, so its ':' and '/' stay inside the s value.
        return app.Length > 0
            ? $"{app}/?t={token}&s={Uri.EscapeDataString(api)}"
            : $"{api}/?t={token}";
    }

    private static string LocalBase(bool secure = false)
    {
        // The trip host first, otherwise any running host. The port comes from whichever is used.
        var host = PwaHostServer.Trip.IsRunning ? PwaHostServer.Trip : PwaHostServer.All.FirstOrDefault(h => h.IsRunning);
        if (host == null) return "";
        // The first IPv4 address on an interface that is up and has a gateway.
        var ip = "";
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up and not loopback, since a phone can't reach
                // 127.0.0.1.
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var props = nic.GetIPProperties();
                // Without a gateway the interface is taken as not on the shop's network and
                // skipped.
                if (props.GatewayAddresses.Count == 0) continue;
                // IPv4 only. The first such address on the first interface that qualifies is used.
                var a = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                if (a != null) { ip = a.Address.ToString(); break; }
            }
        }
        catch { }
        // No running host or no address means no local link: "".
        return ip.Length > 0 ? $"{(secure ? "https" : "http")}://{ip}:{host.Port}/driver" : "";
    }

    /// <summary>
    /// Sends the trip's link to the driver's mobile on WhatsApp. "" when
    /// sent; otherwise what went wrong, with the link when there is one so the
    /// office can still pass it on.
    /// </summary>
    public static async Task<(string Error, string Url)> SendAsync(string tripNo, bool renew = false, string cs = "")
    {
        var t = await PelbeVanTransport.GetTripAsync(tripNo, cs);
        if (t == null) return ($"Trip {tripNo} was not found.", "");
        // Only an Open trip gets a link, and it is checked before any token is made or renewed.
        if (t.Status != "Open") return ("Only an open trip gets a driver link.", "");
        var (url, local) = await LinkAsync(tripNo, renew, cs);
        if (url.Length == 0) return (NoAddressText, "");
        var drivers = await PelbeVanTransport.DriversAsync(cs);
        var mobile = drivers.FirstOrDefault(d => d.Id == t.DriverId)?.Phone ?? "";
        // Fewer than 8 characters counts as no number. The link is still returned so the office
        // can pass it on by hand.
        if (mobile.Trim().Length < 8) return ((t.DriverName.Length > 0 ? t.DriverName : "The driver") + " has no mobile number.", url);
        var shop = SettingsModel._PelbevanSet?.ShopName ?? "";
        var head = $"{shop}\nTrip {t.TripNo} · {t.VehicleNo} · {t.TripDate:dd-MM-yyyy}\n";
        var desc = string.Join(" · ", new[] { t.CustomerName, t.ProjectSite, t.Route }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var url2 = url;
        var note = local ? "\n(Works on the shop's Wi-Fi.)" : "";
        var body = head + desc + "\nOpen to mark the start, arrival, departure and delivery (photo), and to add trip expenses:\n" + url2 + note
            + ((await InfoAsync(tripNo, cs)).Pin.Length > 0 ? "\nThe office will give you the trip PIN." : "");
        var r = await WhatsappHelper.SendmsgAsync(mobile.Trim(), body);
        // A null answer from WhatsApp reads as "no answer".
        return r != null && r.IsSuccess ? ("", url) : ("The link was not sent: " + (r?.Message ?? "no answer"), url);
    }

    // ----- Files ----------------------------------------------------------

    /// <summary>
    /// The folder a database's trip files are kept in:
    ///
    ///   &lt;Local data&gt;\PelbeVan\transport\&lt;database&gt;
    ///
    /// with any character of the name other than a letter, a digit, '-' or
    /// '_' made '_'. Each file in it has a random name and keeps only the
    /// original extension.
    /// </summary>
    public static string FilesFolder(string database)
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelbeVan", "transport",
            new string((database.Length > 0 ? database : "default").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()));

    private static async Task<string> FolderForAsync(string cs)
        => FilesFolder(await PelbeVanDb.MySQLStringAsync("SELECT DATABASE();", null, cs) ?? "");

    /// <summary>
    /// Only the file-name part of the stored value is used, so the path always falls directly in
    /// the folder.
    /// </summary>
    private static string? PathIn(string folder, string stored)
    {
        var name = Path.GetFileName((stored ?? "").Trim());
        return name.Length == 0 ? null : Path.Combine(folder, name);
    }

    private static async Task<string> WriteToFolderAsync(string folder, string name, byte[] bytes)
    {
        Directory.CreateDirectory(folder);
        var ext = Path.GetExtension(name ?? "");
        // The extension is kept only when it has up to 10 characters, all letters, digits or dots.
        // Example: "bill.JPG" is stored as 32 hex characters + ".jpg", and "x.p*f" as the hex
        // alone.
        if (ext.Length > 10 || ext.Any(c => !char.IsLetterOrDigit(c) && c != '.')) ext = "";
        var stored = Guid.NewGuid().ToString("N") + ext.ToLowerInvariant();
        var path = Path.Combine(folder, stored);
        // Written under ".part" and then moved into place, so the final name never points at a
        // half-written file.
        var tmp = path + ".part";
        await File.WriteAllBytesAsync(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
        return stored;
    }

    /// <summary>
    /// Stores the bytes and returns the reference, "db:7". The row says what
    /// the file is and its size; the bytes go into the folder for the default
    /// database and into the row for any other.
    /// </summary>
    public static async Task<string> SaveFileAsync(string tripNo, string kind, byte[] bytes, string contentType, string name, string by, string cs = "")
    {
        await PelbeVanTransport.EnsureTablesAsync(cs);
        // An empty connection string means the default database, whose files go to this PC's
        // folder. Any other database keeps the bytes in the row.
        var inFolder = cs.Length == 0;
        var folder = inFolder ? await FolderForAsync(cs) : "";
        // The file is written before the row, so a saved row never names a file that was not
        // written.
        var stored = inFolder ? await WriteToFolderAsync(folder, name, bytes) : "";
        try
        {
            await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO `transport_file` (`trip_no`,`kind`,`file_name`,`content_type`,`size`,`content`,`stored_file`,`stored_on`,`added_by`) " +
                "VALUES (@t,@k,@n,@c,@s,@b,@sf,@so,@by); SELECT LAST_INSERT_ID();";
            // Each Cut matches its column's width in CreateTableSql (30, 20, 150, 60, 100, 64).
            cmd.Parameters.AddWithValue("@t", PelbeVanTransport.Cut(tripNo, 30));
            cmd.Parameters.AddWithValue("@k", PelbeVanTransport.Cut(kind, 20));
            cmd.Parameters.AddWithValue("@n", PelbeVanTransport.Cut(name, 150));
            cmd.Parameters.AddWithValue("@c", PelbeVanTransport.Cut(contentType, 60));
            cmd.Parameters.AddWithValue("@s", bytes.Length);
            cmd.Parameters.AddWithValue("@b", inFolder ? (object)DBNull.Value : bytes);
            cmd.Parameters.AddWithValue("@sf", stored);
            // The machine name lets WhereIsAsync tell another PC that the bytes live elsewhere.
            cmd.Parameters.AddWithValue("@so", inFolder ? PelbeVanTransport.Cut(Environment.MachineName, 64) : "");
            cmd.Parameters.AddWithValue("@by", PelbeVanTransport.Cut(by, 100));
            var id = Convert.ToInt64(await cmd.ExecuteScalarAsync(), Inv);
            if (inFolder) LanFileServer.PushFileAsync(Path.Combine(folder, stored));
            return DbFilePrefix + id.ToString(Inv);
        }
        catch
        {
            // The insert failed, so the file written for it is removed before the exception goes
            // on.
            if (inFolder) try { File.Delete(Path.Combine(folder, stored)); } catch { }
            throw;
        }
    }

    /// <summary>
    /// "db:7" gives 7. A missing prefix or a non-number after it is false.
    /// </summary>
    private static bool TryId(string reference, out long id)
    {
        id = 0;
        return (reference ?? "").StartsWith(DbFilePrefix, StringComparison.Ordinal)
            && long.TryParse(reference.Substring(DbFilePrefix.Length), NumberStyles.Integer, Inv, out id);
    }

    /// <summary>
    /// The bytes behind a reference, with the file's type and name: from the
    /// row, or else from the folder or a copy the LAN file server finds. Null
    /// bytes for an unknown reference or a file that can't be found.
    /// </summary>
    public static async Task<(byte[]? Bytes, string ContentType, string Name)> ReadFileAsync(string reference, string cs = "")
    {
        if (!TryId(reference, out var id)) return (null, "", "");
        await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT `content`, `content_type`, `file_name`, `stored_file` FROM `transport_file` WHERE `id` = @id;";
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return (null, "", "");
        var bytes = r.IsDBNull(0) ? null : (byte[])r[0];
        var contentType = r.GetString(1);
        var name = r.GetString(2);
        var stored = r.GetString(3);
        // Bytes in the row win over any folder copy.
        if (bytes != null) return (bytes, contentType, name);
        // No bytes in the row: the file in the folder, or a copy the LAN file server finds.
        var folder = await FolderForAsync(cs);
        var path = PathIn(folder, stored);
        // When the file is not in this PC's folder, the LAN file server may find a copy. Otherwise
        // the original path is checked again and comes back null.
        if (path != null && !File.Exists(path)) path = await LanFileServer.ResolveLocalAsync(path) ?? path;
        return ((path != null && File.Exists(path)) ? await File.ReadAllBytesAsync(path) : null, contentType, name);
    }

    /// <summary>
    /// Where these bytes are kept — "" where that is here (or unknown),
    /// otherwise a sentence for someone who can't open the file from here.
    /// </summary>
    public static async Task<string> WhereIsAsync(string reference, string cs = "")
    {
        if (!TryId(reference, out var id)) return "";
        // Only rows without bytes have a place on disk, so a row that still holds its bytes gives
        // "".
        var on = await PelbeVanDb.MySQLStringAsync("SELECT `stored_on` FROM `transport_file` WHERE `id` = @id AND `content` IS NULL;", new Dictionary<string, object> { ["@id"] = id }, cs) ?? "";
        // An empty stored_on, or this PC's own name, means the file can be opened here.
        if (on.Length == 0 || String.Equals(on, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return "";
        return $"The file is kept on the computer {on}: open it there.";
    }

    /// <summary>
    /// Moves each file whose bytes are still in the database into the folder,
    /// twenty at a time, and clears the bytes in its row; then optimizes the
    /// table to give back the room. Only on the database's own computer unless
    /// told otherwise, and never in view-only mode. The number moved.
    /// </summary>
    public static async Task<int> MoveFilesOutOfDatabaseAsync(bool onlyOnDatabaseHost = true)
    {
        // Only the default database's files are moved, into this PC's folder.
        if (PelbeVanDb.IsViewOnlyMode || (onlyOnDatabaseHost && !DatabaseIsOnThisPc())) return 0;
        var moved = 0;
        try
        {
            var folder = await FolderForAsync("");
            while (true)
            {
                // Rows cleared in a batch drop out of this select, so each pass takes the next 20,
                // and an empty result ends the loop.
                var held = await PelbeVanDb.MySQLSelectTAsync("SELECT `id`, `file_name` FROM `transport_file` WHERE `content` IS NOT NULL ORDER BY `id` LIMIT 20;",
                    r => new HeldFile((long)PelbeVanTransport.D(r["id"]), PelbeVanDb.SafeStr(r, "file_name")), "", null) ?? new List<HeldFile>();
                if (held.Count == 0) break;
                foreach (var (fid, fname) in held.Select(x => (x.Id, x.Name)))
                {
                    // ReadFileAsync goes through the default database too, and returns the row's
                    // bytes while content is still set.
                    var (bytes, _, _) = await ReadFileAsync(DbFilePrefix + fid.ToString(Inv), "");
                    if (bytes == null) continue;              // already out
                    // A row that can't be cleared stops the run and its file is removed again.
                    var stored = await WriteToFolderAsync(folder, fname, bytes);
                    // The file is on disk before its bytes are cleared from the row, so there is
                    // no moment where neither holds it.
                    var cleared = await PelbeVanDb.MySQLWorkAsync("UPDATE `transport_file` SET `content` = NULL, `stored_file` = @sf, `stored_on` = @so WHERE `id` = @id;",
                        new Dictionary<string, object> { ["@sf"] = stored, ["@so"] = PelbeVanTransport.Cut(Environment.MachineName, 64), ["@id"] = fid }, "", "");
                    if (cleared) moved++;
                    else { try { File.Delete(Path.Combine(folder, stored)); } catch { } return moved; }
                }
            }
        }
        catch (Exception ex) { MessageBox2.GetService().Debug($"transport files to folder: {ex.Message}", "Transport"); }
        if (moved > 0)
            // MySQL keeps a table's file at its largest size until it is optimized.
            try { await using var c = new MySqlConnection(PelbeVanDb.ResolveConnectionString("")); await c.OpenAsync(); await using var co = c.CreateCommand(); co.CommandText = "OPTIMIZE TABLE `transport_file`;"; co.CommandTimeout = 600; await co.ExecuteNonQueryAsync(); }
            catch (Exception ox) { MessageBox2.GetService().Debug($"transport files optimize: {ox.Message}", "Transport"); }
        return moved;
    }

    /// <summary>
    /// Whether the database server is this computer: a local host name, this
    /// computer's name, or one of its own addresses.
    /// </summary>
    private static bool DatabaseIsOnThisPc()
    {
        try
        {
            // The part after a comma (a port) is dropped. Example: "LOCALHOST,3306" becomes
            // "localhost".
            var host = new MySqlConnectionStringBuilder(PelbeVanDb.ResolveConnectionString("")).Server?.Split(',')[0].Trim().ToLowerInvariant() ?? "";
            // An empty server counts as this PC.
            if (host is "" or "localhost" or "." or "127.0.0.1" or "::1") return true;
            if (string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(a => string.Equals(a.Address.ToString(), host, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>ref + name + "KB"/"MB" + the day it was added, for the list and the screen.</summary>
    public sealed record StoredFile(string Ref, string Name, string ContentType, long Size, DateTime AddedOn)
    {
        /// <summary>
        /// Under 1 MiB: whole KB, at least 1, so 500 bytes reads "1 KB". From 1 MiB: MB with one
        /// decimal, so 1,572,864 reads "1.5 MB" and 2,097,152 reads "2 MB".
        /// </summary>
        public string SizeText => Size < 1_048_576 ? $"{Math.Max(1, Size / 1024)} KB" : $"{Size / 1_048_576.0:0.#} MB";
    }

    /// <summary>A file row whose bytes are still in the database.</summary>
    private sealed record HeldFile(long Id, string Name);

    public static async Task<List<StoredFile>> ListFilesAsync(string owner, string kind, string cs = "")
    {
        await PelbeVanTransport.EnsureTablesAsync(cs);
        var rows = await PelbeVanDb.MySQLSelectTAsync(
            "SELECT `id`, `file_name`, `content_type`, `size`, `created_at` FROM `transport_file` WHERE `trip_no` = @o AND `kind` = @k ORDER BY `id`;",
            r => new StoredFile(DbFilePrefix + PelbeVanDb.SafeStr(r, "id"), PelbeVanDb.SafeStr(r, "file_name"), PelbeVanDb.SafeStr(r, "content_type"),
                (long)PelbeVanTransport.D(r["size"]), Convert.ToDateTime(r["created_at"], Inv)),
            cs, new Dictionary<string, object> { ["@o"] = owner ?? "", ["@k"] = kind ?? "" });
        return rows ?? new List<StoredFile>();
    }

    /// <summary>How many files each of a set of owners holds of one kind — one query, for a register asking once.</summary>
    public static async Task<Dictionary<string, int>> CountFilesAsync(IEnumerable<string> owners, string kind, string cs = "")
    {
        // Blank and repeated owners are dropped. With none left there is no query and the result
        // is an empty dictionary.
        var owns = owners.Where(o => !string.IsNullOrEmpty(o)).Distinct().ToList();
        if (owns.Count == 0) return new Dictionary<string, int>();
        await PelbeVanTransport.EnsureTablesAsync(cs);
        var pars = new Dictionary<string, object> { ["@k"] = kind ?? "" };
        var named = new List<string>();
        // One parameter per owner (@o0, @o1, …), so no owner text goes into the SQL.
        for (var i = 0; i < owns.Count; i++) { named.Add("@o" + i); pars["@o" + i] = owns[i]; }
        var rows = await PelbeVanDb.MySQLSelectTAsync(
            $"SELECT `trip_no` AS o, COUNT(*) AS n FROM `transport_file` WHERE `kind` = @k AND `trip_no` IN ({string.Join(",", named)}) GROUP BY `trip_no`;",
            r => new OwnerCount(PelbeVanDb.SafeStr(r, "o"), (int)PelbeVanTransport.D(r["n"])), cs, pars);
        // An owner with no files of the kind is missing from the dictionary rather than present
        // with 0.
        return (rows ?? new List<OwnerCount>()).ToDictionary(x => x.Owner, x => x.Count);
    }

    private sealed record OwnerCount(string Owner, int Count);

    public static async Task<bool> DeleteFileAsync(string reference, string cs = "")
    {
        if (!TryId(reference, out var id)) return false;
        // The stored name is read first, because the row that holds it is deleted next.
        var stored = await PelbeVanDb.MySQLStringAsync("SELECT `stored_file` FROM `transport_file` WHERE `id` = @id;", new Dictionary<string, object> { ["@id"] = id }, cs) ?? "";
        // When the row delete fails, the file on disk stays, so the row never points at a removed
        // file.
        if (!await PelbeVanDb.MySQLWorkAsync("DELETE FROM `transport_file` WHERE `id` = @id;", new Dictionary<string, object> { ["@id"] = id }, "", cs)) return false;
        await DeleteFromFolderAsync(new[] { stored }, cs);
        return true;
    }

    /// <summary>Deletes every file an owner has of one kind.</summary>
    public static async Task<bool> DeleteFilesOfAsync(string owner, string kind, string cs = "")
    {
        var p = new Dictionary<string, object> { ["@o"] = owner ?? "", ["@k"] = kind ?? "" };
        var stored = await PelbeVanDb.MySQLSelectTAsync("SELECT `stored_file` FROM `transport_file` WHERE `trip_no` = @o AND `kind` = @k;",
            r => PelbeVanDb.SafeStr(r, "stored_file"), cs, p) ?? new List<string>();
        // As in DeleteFileAsync, files go only after their rows are gone.
        if (!await PelbeVanDb.MySQLWorkAsync("DELETE FROM `transport_file` WHERE `trip_no` = @o AND `kind` = @k;", p, "", cs)) return false;
        await DeleteFromFolderAsync(stored, cs);
        return true;
    }

    private static async Task DeleteFromFolderAsync(IEnumerable<string> stored, string cs)
    {
        var names = stored.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (names.Count == 0) return;
        var folder = await FolderForAsync(cs);
        foreach (var name in names)
        {
            // A failure on one file is ignored, so the rest are still removed. The LAN file server
            // is asked to drop its copy as well.
            try { var p = PathIn(folder, name); if (p != null) { if (File.Exists(p)) File.Delete(p); await LanFileServer.DeleteFileAsync(p); } } catch { }
        }
    }

    /// <summary>
    /// Attaches files from disk to the owner under one kind. One that is
    /// missing, empty, over 15 MB or can't be read is skipped and named in the
    /// second list with the reason; the rest still attach.
    /// </summary>
    public static async Task<(int Saved, List<string> Skipped)> AttachFilesAsync(string owner, string kind, IEnumerable<string> paths, string by, string cs = "")
    {
        int saved = 0;
        var skipped = new List<string>();
        foreach (var p in (paths ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            var name = Path.GetFileName(p);
            try
            {
                var fi = new FileInfo(p);
                if (!fi.Exists) { skipped.Add(name + ": not found"); continue; }
                if (fi.Length == 0) { skipped.Add(name + ": empty"); continue; }
                // The "15 MB" in the message matches MaxStoredFileBytes, 15 × 1,048,576 bytes.
                if (fi.Length > MaxStoredFileBytes) { skipped.Add(name + ": larger than 15 MB"); continue; }
                await SaveFileAsync(owner, kind, await File.ReadAllBytesAsync(p), ContentTypeOf(name), name, by, cs);
                saved++;
            }
            catch (Exception ex) { skipped.Add(name + ": " + ex.Message); }
        }
        return (saved, skipped);
    }

    public const int MaxStoredFileBytes = 15_728_640;

    public static string ContentTypeOf(string name)
        => Path.GetExtension(name ?? "").ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf", ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png",
            ".webp" => "image/webp", ".gif" => "image/gif", ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".txt" => "text/plain", _ => "application/octet-stream"
        };

    // ----- Local handover to a receiving application ----------------------

    /// <summary>
    /// A local path for a reference: a path as given (or as the LAN file
    /// server finds it), or a copy of the database's file in the temp folder,
    /// left there to be opened; "" when there is none.
    /// </summary>
    public static async Task<string> LocalPathAsync(string reference, string cs = "")
    {
        if (!(reference ?? "").StartsWith(DbFilePrefix, StringComparison.Ordinal))
        {
            var given = reference ?? "";
            return given.Length > 0 && !File.Exists(given) ? (await LanFileServer.ResolveLocalAsync(given) ?? given) : given;
        }
        var (bytes, contentType, name) = await ReadFileAsync(reference, cs);
        if (bytes == null) return "";
        var folder = Path.Combine(Path.GetTempPath(), "PelbeVan", "Transport");
        Directory.CreateDirectory(folder);
        // Example: "db:7" with the name "bill.pdf" becomes "db-7-bill.pdf", since ':' is not
        // allowed in a file name. A nameless file uses "photo.jpg". The same reference writes over
        // its earlier copy.
        var file = Path.Combine(folder, $"{reference.Replace(':', '-')}-{new string((name.Length > 0 ? name : "photo.jpg").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray())}");
        await File.WriteAllBytesAsync(file, bytes);
        return file;
    }

    // ----- The driver's page ----------------------------------------------

    internal static bool UsesHourMeter(TransportTrip t) => t.ContractId > 0 || t.BillingBasis == "Hour" || t.HasHourMeter;

    /// <summary>
    /// The driver's photo, from a data URL or plain base64: the bytes, their
    /// type, and "" or why they could not be taken as a photo.
    /// </summary>
    internal static (byte[]? Bytes, string ContentType, string Problem) DecodePhoto(string? data)
    {
        if (string.IsNullOrWhiteSpace(data)) return (null, "", "");
        var raw = data!;
        var cut = raw.IndexOf(',');
        // Only the part after the first comma of a data URL is kept. Its declared type is ignored,
        // and the bytes decide.
        if (raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && cut > 0) raw = raw.Substring(cut + 1);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(raw.Trim()); }
        catch { return (null, "", "The photo could not be read."); }
        // The page scales photos to at most 1280 px and shrinks them below about 700,000
        // characters of data URL, well inside this limit.
        if (bytes.Length > MaxPhotoBytes) return (null, "", "The photo is too large.");
        // The type comes from the leading signature bytes of JPEG, PNG or WebP, never from a name
        // or a header.
        if (bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return (bytes, "image/jpeg", "");
        if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return (bytes, "image/png", "");
        if (bytes.Length > 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP") return (bytes, "image/webp", "");
        return (null, "", "Only a photo (JPEG, PNG or WebP) can be attached.");
    }

    private static string Hm(DateTime? d) => d?.ToString("dd-MM HH:mm", Inv) ?? "";

    /// <summary>
    /// What the driver's page can see and touch: the trip, its steps, the
    /// delivery and, for a staff driver, the expenses entered for it. Rates
    /// and totals of the trip stay on the office's side.
    /// </summary>
    public static async Task<DriverTripView> ViewAsync(TransportTrip t, DateTime? expires, string cs = "")
    {
        var s = await PelbeVanTransport.LoadSettingsAsync(cs);
        // A driver id starting with "AG:" is not staff, and neither is an empty one. Only staff
        // see and add expenses.
        var staff = t.DriverId.Length > 0 && !t.DriverId.StartsWith("AG:", StringComparison.Ordinal);
        var v = new DriverTripView
        {
            Shop = SettingsModel._PelbevanSet?.ShopName ?? "", TripNo = t.TripNo, Date = t.TripDate.ToString("dd-MM-yyyy", Inv),
            VehicleNo = t.VehicleNo, DriverName = t.DriverName, Customer = t.CustomerName, Site = t.ProjectSite,
            From = t.LoadingLocation, To = t.UnloadingLocation, Status = t.Status,
            Goods = t.Items.Where(i => i.Qty > 0).Select(i => $"{i.ItemName} · {i.Qty:0.###} {i.Unit}").ToList(),
            Started = Hm(t.StartTime), Ended = Hm(t.EndTime), Arrived = Hm(t.SiteArrival), Departed = Hm(t.SiteDeparture),
            ReadingLabel = UsesHourMeter(t) ? "Hour meter" : "Odometer (" + s.DistanceUnit + ")",
            StartReading = UsesHourMeter(t) ? t.HmrStart : t.StartOdo,
            EndReading = UsesHourMeter(t) ? t.HmrEnd : t.EndOdo,
            ArriveReading = t.ArriveReading, DepartReading = t.DepartReading, LocationRequired = s.DriverLocationRequired,
            PodReceived = t.PodReceived, PodBy = t.PodBy, PodByRequired = s.PodReceivedByRequired,
            PodWhen = Hm(t.PodDate), PodPhoto = t.PodFile.Length > 0,
            UnloadedQty = t.UnloadedQty, UnloadedUnit = PelbeVanTransportPapers.ShortageUnit(t, s),
            CanEdit = t.Status == "Open", CanExpense = staff && t.Status == "Open",
            Categories = s.ExpenseCategories.Where(c => !c.Hidden).Select(c => new DriverCategory(c.Key, c.Name, c.TracksLitres)).ToList(),
            Currency = "",
            Expires = expires?.ToString("dd-MM-yyyy HH:mm", Inv) ?? ""
        };
        // Only the staff driver's own lines for this trip: account equal to the driver id and the
        // trip number matching.
        if (staff)
        {
            // A category key no longer in the settings shows as its raw key.
            var names = s.ExpenseCategories.ToDictionary(c => c.Key, c => c.Name, StringComparer.OrdinalIgnoreCase);
            var rows = await PelbeVanDb.MySQLSelectTAsync($"SELECT {PelbeVanTransportExpense.Field("e", "Category")} AS cat, e.`Amount` AS amt, {PelbeVanTransportExpense.Field("e", "Litres")} AS l, {PelbeVanTransportExpense.Field("e", "Notes")} AS n " +
                $"FROM `expence` e WHERE e.`account` = @d AND {PelbeVanTransportExpense.ActiveSql("e")} " +
                $"AND {PelbeVanTransportExpense.Field("e", "TripNo")} = @t ORDER BY e.`id`;",
                r => new DriverExpenseLine(names.TryGetValue(PelbeVanDb.SafeStr(r, "cat"), out var n) ? n : PelbeVanDb.SafeStr(r, "cat"), PelbeVanTransport.D(r["amt"]), PelbeVanTransport.D(r["l"]), PelbeVanDb.SafeStr(r, "n")),
                cs, new Dictionary<string, object> { ["@d"] = t.DriverId, ["@t"] = t.TripNo });
            v.Expenses = rows ?? new List<DriverExpenseLine>();
        }
        return v;
    }

    /// <summary>
    /// Stamps a step of the trip — start, arrive, depart or end — with the
    /// time and, when given, the reading and the phone's location. "" when
    /// saved; otherwise what the driver should read.
    /// </summary>
    public static async Task<string> StampAsync(TransportTrip t, string what, double reading, DateTime now, string cs = "", TransportStepPoint? point = null)
    {
        if (t.Status != "Open") return "The office has closed this trip.";
        if (point == null && (await PelbeVanTransport.LoadSettingsAsync(cs)).DriverLocationRequired)
            return "The office asks for your location with every step: turn on the phone's location (GPS), allow PelbeVan Trip to use it, and tap again.";
        var hour = UsesHourMeter(t);
        switch ((what ?? "").ToLowerInvariant())
        {
            case "start":
                t.StartTime = now;
                // A reading of 0 or less means none given, and the stored reading stays.
                if (reading > 0) { if (hour) t.HmrStart = reading; else t.StartOdo = reading; }
                break;
            case "arrive":
                t.SiteArrival = now;
                if (reading > 0) t.ArriveReading = reading;
                break;
            case "depart":
                // Checked only when the arrival is stamped. A departure with no arrival is taken
                // as is.
                if (t.SiteArrival is { } a && now < a) return "Leaving the site can't be before reaching it.";
                t.SiteDeparture = now;
                if (reading > 0) t.DepartReading = reading;
                break;
            case "end":
                if (reading > 0)
                {
                    // Example: start 1000, site 1040, end 1030 is refused, naming 1040. The site
                    // reading is checked only when it is above the start.
                    var from = hour ? t.HmrStart : t.StartOdo;
                    var back = Math.Max(t.ArriveReading, t.DepartReading);
                    if (back > from && reading < back) return $"The end reading is below the reading at the site ({back:0.##}).";
                    if (from > 0 && reading < from) return $"The end reading is below the start reading ({from:0.##}).";
                    if (hour) t.HmrEnd = reading; else t.EndOdo = reading;
                }
                // Any step can be stamped again, and the new time replaces the old one.
                t.EndTime = now;
                break;
            default:
                return "Unknown step.";
        }
        var err = (await PelbeVanTransport.SaveTripAsync(t, "Driver link", "", cs)).Item1;
        // The phone's location is saved only after the trip itself saved.
        if (err.Length == 0 && point != null) await TransportStepPoint.SaveAsync(t.TripNo, what.ToLowerInvariant(), point, cs);
        // A job's trip is closed as Completed when its driver ends it.
        if (err.Length == 0 && what.Equals("end", StringComparison.OrdinalIgnoreCase) && await PelbeVanTransportJobs.IsJobTripAsync(t.TripNo, cs))
            await PelbeVanTransport.SetTripStatusAsync(t.TripNo, "Completed", "", false, cs);
        return err;
    }

    public static async Task<string> PodAsync(TransportTrip t, string receivedBy, double unloadedQty, string? photo, DateTime now, string cs = "")
    {
        // Unlike the steps, a delivery can still be recorded on a trip that is no longer Open,
        // unless it is cancelled or settled.
        if (t.Status == "Cancelled") return "This trip is cancelled.";
        if (t.IsSettled) return "The office has settled this trip.";
        var (bytes, ct, problem) = DecodePhoto(photo);
        if (problem.Length > 0) return problem;
        // Without a new photo, the earlier photo reference is kept.
        var file = t.PodFile;
        // The extension comes from the type: "image/jpeg" gives "T12-POD.jpeg" for trip T12.
        if (bytes != null) file = await SaveFileAsync(t.TripNo, "pod", bytes, ct, t.TripNo + "-POD." + ct.Substring(ct.IndexOf('/') + 1), t.DriverName, cs);
        return await PelbeVanTransportPapers.SetPodAsync(t.TripNo, true, now, (receivedBy ?? "").Trim(), file, unloadedQty, cs);
    }

    /// <summary>
    /// A trip expense entered by a staff driver, from the office's own list of
    /// categories, saved like one from the office's screen. A bill photo is
    /// stored and its reference noted on the expense.
    /// </summary>
    public static async Task<string> ExpenseAsync(TransportTrip t, string category, double amount, double litres, double odometer, string note, string? photo, DateTime now, IPelbeVanTransportNumbers numbers, string cs = "")
    {
        if (t.Status != "Open") return "The office has closed this trip.";
        if (t.DriverId.Length == 0 || t.DriverId.StartsWith("AG:", StringComparison.Ordinal))
            return "Expenses can be added here only by a staff driver. Give the bills to the office.";
        var s = await PelbeVanTransport.LoadSettingsAsync(cs);
        // Only a category that is not hidden, matched by key, ignoring case.
        var cat = s.ExpenseCategories.FirstOrDefault(c => !c.Hidden && c.Key.Equals(category ?? "", StringComparison.OrdinalIgnoreCase));
        if (cat == null) return "Pick what the expense was for.";
        if (amount <= 0) return "Enter the amount.";
        if (litres < 0 || odometer < 0) return "Litres and the reading can't be negative.";
        var (bytes, ct, problem) = DecodePhoto(photo);
        if (problem.Length > 0) return problem;
        var file = bytes == null ? "" : await SaveFileAsync(t.TripNo, "receipt", bytes, ct, $"{t.TripNo}-{cat.Key}.{ct.Substring(ct.IndexOf('/') + 1)}", t.DriverName, cs);
        var input = new TransportExpenseInput
        {
            Date = now.Date, VehicleId = t.VehicleId, TripNo = t.TripNo, Category = cat.Key,
            Amount = Math.Round(amount, 2), PaidFromId = t.DriverId, PaidFromName = t.DriverName,
            Litres = cat.TracksLitres ? litres : 0, Odometer = odometer, DriverId = t.DriverId,
            Notes = PelbeVanTransport.Cut(string.Join(" · ", new[] { "Driver link", (note ?? "").Trim(), file.Length > 0 ? "receipt " + file : "" }.Where(n => n.Length > 0)), 200)
        };
        return (await PelbeVanTransportExpense.SaveAsync(input, "0", numbers, cs)).Item1;
    }

    /// <summary>
    /// One call from the driver's page: the status code and the JSON answer.
    /// A missing or wrong PIN is 401 with needPin, so the page asks for it;
    /// any other refusal of the link is 403.
    /// </summary>
    public static async Task<(int Code, string Body)> HandleAsync(string method, string action, string query, string body, IPelbeVanTransportNumbers numbers, DateTime? now = null, string cs = "")
    {
        try
        {
            string token;
            JObject? b = null;
            // A GET carries only the token. The PIN comes from a POST body alone, so a GET to a
            // PIN-guarded link always gets 401.
            if (method == "GET") token = HttpUtility.ParseQueryString(query ?? "")["t"] ?? "";
            else
            {
                // An empty body counts as {}. Text that is not JSON is 400 before any token check.
                try { b = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body); }
                catch { return (400, Msg("Bad request.")); }
                token = (string?)b["t"] ?? "";
            }
            // A job's own link goes to the jobs' handler.
            if (PelbeVanTransportJobs.IsJobToken(token))
            {
                var jn = now ?? DateTime.Now;
                var (jCode, jBody) = await PelbeVanTransportJobs.HandleAsync(method, action, b, token,
                    jn.AddTicks(-(jn.Ticks % TimeSpan.TicksPerSecond)), cs);
                if (method == "POST" && jCode == 200) PelbeVanTransportLive.Raise("");
                return (jCode, jBody);
            }
            var access = await VerifyAsync(token, (string?)b?["pin"] ?? "", cs);
            // The needPin flag tells the page to show the PIN box instead of the error line.
            if (access.NeedPin) return (401, JsonConvert.SerializeObject(new { error = access.Error, needPin = true }, PageJson));
            if (access.Error.Length > 0) return (403, Msg(access.Error));
            var tripNo = access.TripNo;
            var t = await PelbeVanTransport.GetTripAsync(tripNo, cs);
            if (t == null) return (404, Msg("This trip no longer exists."));
            var n = (now ?? DateTime.Now);
            // Whole seconds, so 14:20:05.700 is stored as 14:20:05.
            n = n.AddTicks(-(n.Ticks % TimeSpan.TicksPerSecond));
            string err = "";
            var action2 = (action ?? "").Trim('/').ToLowerInvariant();
            switch (method)
            {
                // The "when" covers both methods: only "trip" is read with GET, and any other GET
                // is 404.
                case "GET" or "POST" when action2 == "trip": break;
                case "POST" when action2 == "stamp":
                    err = await StampAsync(t, Arg("what"), Num("reading"), n, cs, TransportStepPoint.From(b!, n)); break;
                case "POST" when action2 == "pod":
                    err = await PodAsync(t, Arg("by"), Num("qty"), Arg("photo"), n, cs); break;
                case "POST" when action2 == "expense":
                    err = await ExpenseAsync(t, Arg("category"), Num("amount"), Num("litres"), Num("odometer"), Arg("note"), Arg("photo"), n, numbers, cs); break;
                default: return (404, Msg("Not found."));
            }
            // 409 for a refusal the driver can act on. The trip is left as it was.
            if (err.Length > 0) return (409, Msg(err));
            if (method == "POST")
            {
                // Re-read after a change, so the page shows what was saved, not the object as
                // edited in memory.
                t = await PelbeVanTransport.GetTripAsync(tripNo, cs) ?? t;
                PelbeVanTransportLive.Raise(tripNo);
            }
            var view = await ViewAsync(t, access.Expires, cs);
            return (200, JsonConvert.SerializeObject(view, PageJson));
            // A missing or non-numeric value is 0. Invariant culture reads "12.5", not "12,5".
            double Num(string k)
            {
                var tok = b?[k];
                return tok != null && double.TryParse((tok as JValue)?.ToString(Inv), NumberStyles.Float, Inv, out var d) ? d : 0;
            }
            string Arg(string k) => (string?)b?[k] ?? "";
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message, "Transport.DriverLink");
            return (500, Msg("Something went wrong. Try again, or call the office."));
        }
    }

    /// <summary>
    /// camelCase names, so the page reads view fields as v.vehicleNo, v.canEdit and the like.
    /// </summary>
    internal static readonly JsonSerializerSettings PageJson = new()
    { ContractResolver = new CamelCasePropertyNamesContractResolver(), DefaultValueHandling = DefaultValueHandling.Include, NullValueHandling = NullValueHandling.Include };
    internal static string Msg(string m) => JsonConvert.SerializeObject(new { error = m }, PageJson);

    // ----- The trip screen ------------------------------------------------

    /// <summary>
    /// The folder of the trip app's built files: the TripPWA copy beside the
    /// program, or the project's dist folder found above it, whichever has the
    /// newer index.html. Null when neither is there.
    /// </summary>
    public static string? AppFolder()
    {
        var exe = AppDomain.CurrentDomain.BaseDirectory;
        var staging = Path.Combine(exe, "TripPWA");
        string? project = null;
        // Walks up from the program folder to the root and stops at the first dist folder with an
        // index.html.
        for (var d = new DirectoryInfo(exe); d != null && project == null; d = d.Parent)
        {
            var p = Path.Combine(d.FullName, "Micro_Services", "PelbeVan_Trip_PWA", "dist");
            if (File.Exists(Path.Combine(p, "index.html"))) project = p;
        }
        var hasStaging = File.Exists(Path.Combine(staging, "index.html"));
        if (hasStaging && project != null)
            return File.GetLastWriteTimeUtc(Path.Combine(project, "index.html")) > File.GetLastWriteTimeUtc(Path.Combine(staging, "index.html")) ? project : staging;
        return hasStaging ? staging : project;
    }

    /// <summary>
    /// The driver's page: one self-contained HTML file that reads the token
    /// from its address, asks for the PIN when needed, and calls the driver
    /// API beside it. No login: the link is the credential.
    /// </summary>
    public static string PageHtml()
    // Text from the server goes through esc before it reaches innerHTML.
        => """
<!doctype html>
<html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>Trip</title>
<style>
:root{--bg:#f4f6f9;--card:#fff;--ink:#1d2433;--muted:#6b7280;--line:#e3e7ee;--accent:#1f6fb2;--ok:#1a7f4b;--warn:#b42318}
@media (prefers-color-scheme:dark){:root{--bg:#11151c;--card:#1a2029;--ink:#e8ecf2;--muted:#9aa4b2;--line:#2a323e;--accent:#5aa7e6;--ok:#4cc38a;--warn:#ff8a7a}}
*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--ink);font:15px/1.4 system-ui,-apple-system,Segoe UI,Roboto,sans-serif}
main{max-width:560px;margin:0 auto;padding:16px 16px 40px}
h1{font-size:20px;margin:0}h2{font-size:13px;letter-spacing:.06em;text-transform:uppercase;color:var(--muted);margin:0 0 10px}
.card{background:var(--card);border:1px solid var(--line);border-radius:14px;padding:14px;margin:12px 0}
.muted{color:var(--muted)}.row{display:flex;gap:8px;align-items:center}.grow{flex:1}
.pill{display:inline-block;padding:2px 10px;border-radius:99px;background:var(--line);font-size:12px}
.steps{display:grid;grid-template-columns:1fr 1fr;gap:8px}
button{font:inherit;border:0;border-radius:10px;padding:12px;background:var(--accent);color:#fff;font-weight:600;width:100%}
button.sec{background:var(--line);color:var(--ink)}button:disabled{opacity:.5}
.done{background:var(--ok)}
input,select{font:inherit;width:100%;padding:10px;border:1px solid var(--line);border-radius:10px;background:var(--card);color:var(--ink)}
label{display:block;font-size:12px;color:var(--muted);margin:8px 0 4px}
.msg{padding:10px;border-radius:10px;margin:10px 0;display:none}.msg.err{display:block;background:#fde8e6;color:#8a1c12}.msg.ok{display:block;background:#e3f4ea;color:#14593a}
ul{margin:6px 0 0;padding-left:18px}.list div{display:flex;justify-content:space-between;border-top:1px solid var(--line);padding:6px 0}
</style></head><body><main>
<div id="msg" class="msg"></div>
<div id="app" class="muted">Loading…</div>
</main>
<script>
const qs=new URLSearchParams(location.search),T=qs.get('t')||'',B=location.pathname.replace(/\/(index\.html)?$/,'').replace(/\/+$/,'');
let V=null;const $=s=>document.querySelector(s);
const PK='pelbevan-trip-pin:'+T;let P='';try{P=sessionStorage.getItem(PK)||''}catch(e){}
const esc=s=>String(s??'').replace(/[&<>"]/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;'}[c]));
function say(t,ok){const m=$('#msg');m.textContent=t;m.className='msg '+(ok?'ok':'err');if(ok)setTimeout(()=>m.className='msg',2500)}
async function call(path,body){
 const r=await fetch(B+path,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(Object.assign({t:T,pin:P},body||{}))});
 let j={};try{j=await r.json()}catch(e){}
 if(!r.ok){const x=new Error(j.error||('Error '+r.status));x.needPin=!!j.needPin;throw x}return j}
function askPin(m){$('#app').className='';$('#app').innerHTML=`<div class="card"><h2>Trip PIN</h2><div class="muted">${esc(m)}</div>
 <input id="pin" inputmode="numeric" autocomplete="one-time-code" maxlength="6" style="font-size:24px;letter-spacing:.3em;text-align:center;margin-top:10px">
 <div style="margin-top:10px"><button onclick="usePin()">Open trip</button></div></div>`;$('#pin').focus()}
function usePin(){P=($('#pin').value||'').trim();try{sessionStorage.setItem(PK,P)}catch(e){}load()}
async function load(){try{V=await call('/trip');render()}catch(e){if(e.needPin){askPin(e.message);return}$('#app').textContent='';say(e.message)}}
async function photo(input){
 const f=input.files&&input.files[0];if(!f)return '';
 const img=await new Promise((ok,no)=>{const i=new Image();i.onload=()=>ok(i);i.onerror=no;i.src=URL.createObjectURL(f)});
 const max=1280,k=Math.min(1,max/Math.max(img.width,img.height)),c=document.createElement('canvas');
 c.width=Math.round(img.width*k);c.height=Math.round(img.height*k);c.getContext('2d').drawImage(img,0,0,c.width,c.height);
 let q=.75,d=c.toDataURL('image/jpeg',q);while(d.length>700000&&q>.3){q-=.1;d=c.toDataURL('image/jpeg',q)}return d}
function step(key,label,val,reading){
 const done=!!val;return `<div><button class="${done?'done':''}" ${V.canEdit?'':'disabled'} onclick="stamp('${key}',${reading})">${label}</button>
 <div class="muted" style="font-size:12px;margin-top:4px">${done?'Done '+esc(val):'&nbsp;'}</div></div>`}
function render(){
 const v=V;let h=`<div class="card"><div class="row"><div class="grow"><div class="muted">${esc(v.shop)}</div><h1>${esc(v.vehicleNo)}</h1>
 <div class="muted">Trip ${esc(v.tripNo)} · ${esc(v.date)}</div></div><span class="pill">${esc(v.status)}</span></div>
 <div style="margin-top:8px"><b>${esc(v.customer)}</b>${v.site?' · '+esc(v.site):''}</div>
 ${(v.from||v.to)?`<div class="muted">${esc(v.from||'…')} → ${esc(v.to||'…')}</div>`:''}
 ${v.goods.length?'<ul>'+v.goods.map(g=>'<li>'+esc(g)+'</li>').join('')+'</ul>':''}</div>`;
 h+=`<div class="card"><h2>Trip</h2><label>${esc(v.readingLabel)} (optional, for start and end)</label><input id="rd" inputmode="decimal" placeholder="${v.endReading||v.startReading||''}">
 <div class="steps" style="margin-top:10px">${step('start','Start trip',v.started,1)}${step('arrive','Reached site',v.arrived,0)}${step('depart','Left site',v.departed,0)}${step('end','End trip',v.ended,1)}</div></div>`;
 h+=`<div class="card"><h2>Delivery (POD)</h2>${v.podReceived?`<div class="pill" style="background:var(--ok);color:#fff">Received by ${esc(v.podBy)} · ${esc(v.podWhen)}${v.podPhoto?' · photo':''}</div>`:''}
 <label>Received by</label><input id="pby" value="${esc(v.podBy)}"><label>Unloaded quantity${v.unloadedUnit?' ('+esc(v.unloadedUnit)+')':''}</label><input id="pqty" inputmode="decimal" value="${v.unloadedQty||''}">
 <label>Photo of the signed delivery note</label><input id="pph" type="file" accept="image/*" capture="environment">
 <div style="margin-top:10px"><button onclick="pod()">Save delivery</button></div></div>`;
 if(v.canExpense){h+=`<div class="card"><h2>Trip expenses</h2><label>For</label><select id="ecat" onchange="lit()">${v.categories.map(c=>`<option value="${esc(c.key)}" data-l="${c.litres?1:0}">${esc(c.name)}</option>`).join('')}</select>
 <div class="row"><div class="grow"><label>Amount ${esc(v.currency)}</label><input id="eamt" inputmode="decimal"></div><div class="grow" id="elw"><label>Litres</label><input id="elit" inputmode="decimal"></div></div>
 <label>Note</label><input id="enote"><label>Bill photo</label><input id="eph" type="file" accept="image/*" capture="environment">
 <div style="margin-top:10px"><button onclick="exp()">Add expense</button></div>
 ${v.expenses.length?'<div class="list" style="margin-top:10px">'+v.expenses.map(e=>`<div><span>${esc(e.category)}${e.litres?' · '+e.litres+' L':''}</span><b>${e.amount.toFixed(2)}</b></div>`).join('')+`<div><span>Total</span><b>${v.expenses.reduce((a,e)=>a+e.amount,0).toFixed(2)}</b></div></div>`:''}</div>`}
 h+=`<div class="muted" style="text-align:center;font-size:12px">Link works until ${esc(v.expires)}</div>`;
 $('#app').className='';$('#app').innerHTML=h;if(v.canExpense)lit()}
function lit(){const o=$('#ecat').selectedOptions[0];$('#elw').style.display=o&&o.dataset.l==='1'?'':'none'}
async function run(btn,fn){const b=btn||event.target;b.disabled=true;try{V=await fn();render();say('Saved',true)}catch(e){if(e.needPin){askPin(e.message);return}say(e.message)}finally{b.disabled=false}}
function stamp(what,useReading){const r=useReading?parseFloat($('#rd').value||'0'):0;run(event.target,()=>call('/stamp',{what,reading:r}))}
function pod(){const btn=event.target;run(btn,async()=>call('/pod',{by:$('#pby').value,qty:parseFloat($('#pqty').value||'0'),photo:await photo($('#pph'))}))}
function exp(){const btn=event.target;run(btn,async()=>call('/expense',{category:$('#ecat').value,amount:parseFloat($('#eamt').value||'0'),litres:parseFloat(($('#elit')||{}).value||'0'),odometer:0,note:$('#enote').value,photo:await photo($('#eph'))}))}
load();
</script></body></html>
""";
}

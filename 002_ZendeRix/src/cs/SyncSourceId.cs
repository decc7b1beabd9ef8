using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Identity of this PC's MySQL server, resolved once per app session and cached.
    /// </summary>
    public static class SyncSourceId
    {
        /// <summary>
        /// The cache is tied to the provider string; a different connection string recomputes both
        /// values.
        /// </summary>
        private static string _id = "", _label = "";
        private static string? _forProvider;

        public static string Label => _label;

        public static async Task<string> GetAsync()
        {
            var provider = PelbeVanDb.strProvider;
            // Reuse the cached id only when it was built for the current provider and is not
            // empty.
            if (_forProvider == provider && _id.Length > 0) return _id;

            var uuid = (await PelbeVanDb.MySQLStringAsync("SELECT @@server_uuid")).Trim();
            var host = (await PelbeVanDb.MySQLStringAsync("SELECT @@hostname")).Trim();
            if (uuid.Length == 0 && host.Length == 0) return "";   // server unreachable — don't cache "", retry next pass

            // Hashes the uuid and the lower-cased host into 64 lowercase hex characters; the same
            // server gives the same id in every session.
            _id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                "pelbevan-sync-source|" + uuid + "|" + host.ToLowerInvariant()))).ToLowerInvariant();
            _label = SettingsModel._PelbevanSet.ShopName + " — MySQL on " + (host.Length > 0 ? host : "this server");
            _forProvider = provider;
            return _id;
        }

        private static string _locId = "", _locForProvider = "";

        /// <summary>Identity of the current database (schema name) as seen from this
        /// server. Empty when unreachable — retried on the next pass.</summary>
        public static async Task<string> LocationAsync()
        {
            var provider = PelbeVanDb.strProvider;
            if (_locForProvider == provider && _locId.Length > 0) return _locId;

            var uuid = (await PelbeVanDb.MySQLStringAsync("SELECT @@server_uuid")).Trim();
            var host = (await PelbeVanDb.MySQLStringAsync("SELECT @@hostname")).Trim();
            var db = (await PelbeVanDb.MySQLStringAsync("SELECT DATABASE()")).Trim();
            // Both server fields empty, or no schema selected, is treated as unreachable.
            if ((uuid.Length == 0 && host.Length == 0) || db.Length == 0) return "";   // don't cache partial identity — retry next pass

            // A different prefix from GetAsync, so a location id never equals a source id for the
            // same server.
            _locId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"pelbevan-location|{uuid}|{host.ToLowerInvariant()}|{db.ToLowerInvariant()}"))).ToLowerInvariant();
            _locForProvider = provider;
            return _locId;
        }

        /// <summary>Human-readable list of the locations in the "others" array of
        /// <paramref name="json"/>, one bullet per line.</summary>
        public static string DescribeOthers(string json)
        {
            try
            {
                // An empty or whitespace input is parsed as an empty object; malformed JSON falls
                // to the catch below.
                var root = Newtonsoft.Json.Linq.JObject.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
                var others = root["others"] as Newtonsoft.Json.Linq.JArray;
                // A missing, non-array or empty "others" gives one generic bullet.
                if (others == null || others.Count == 0) return "    • another location";
                return string.Join("\n", System.Linq.Enumerable.Select(others, o =>
                    $"    • {(string?)o["label"] ?? "another location"} (last sync {(string?)o["last_at"] ?? "?"})"));
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return "    • another location";
            }
        }
    }
}

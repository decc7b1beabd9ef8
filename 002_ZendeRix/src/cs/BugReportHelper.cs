/*
 * Sends customer bug reports and screenshots to a remote endpoint over HTTP, fetches the
 * customer's own reports, and turns each reply into a small result object. Every request is built
 * by Signed, which adds three headers taken from the runtime's version-file data through
 * DeviceIdentity. CanReport checks those same values before any network work. AttachAsync takes a
 * reference, such as the one in a ReportAsync result, and puts it in its URL path. All three
 * network methods catch every exception and return a failure object or an empty list instead of
 * throwing.
 */
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// Shared customer side of bug reporting: how a report is sent and what comes back.
    /// </summary>
    public static class BugReportHelper
    {
        /// <summary>
        /// Each call builds a new RestClient from this mutable static, so changing it redirects
        /// every later request, and the resources "", "mine" and "{reference}/attachments" are
        /// resolved against it.
        /// </summary>
        public static string AdminBaseUrl = "https://bugdesk.example/api/bugs/customer/";

        private const string ConnectionError =
            "This could not be sent just now. Please check your internet connection and try again, or tell the support team.";

        /// <summary>
        /// Who to sign a request as.
        /// </summary>
        private static (int id, string key, string secret) DeviceIdentity()
        {
            // If the runtime or its data is missing, the fallbacks give id 0 and empty strings,
            // which CanReport then rejects.
            var c = PelbevanPref._runtime?._pelbevanVersionFileData;
            return (c?.id ?? 0, c?.api_key ?? "", c?.api_secret ?? "");
        }

        /// <summary>Whether this copy of PelbeVan is registered closely enough to identify itself.</summary>
        public static bool CanReport
        {
            get
            {
                var (id, key, secret) = DeviceIdentity();
                // All three parts must be usable: id 5 with a blank secret still returns false,
                // and so does id 0 with a key and secret.
                return id > 0 && !string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(secret);
            }
        }

        /// <summary>
        /// The identity is read again on every request, so the headers always reflect the runtime's
        /// current values.
        /// </summary>
        private static RestRequest Signed(string resource, Method method)
        {
            var (id, key, secret) = DeviceIdentity();
            var r = new RestRequest(resource, method);
            r.AddHeader("x-pelbevan-id", id.ToString());
            r.AddHeader("x-pelbevan-key", key);
            r.AddHeader("x-pelbevan-secret", secret);
            return r;
        }

        private static string AppVersion()
        {
            try { return PelbevanPref._runtime?.version ?? ""; } catch { return ""; }
        }

        public class BugReportResult
        {
            [JsonProperty("ok")] public bool ok { get; set; }
            [JsonProperty("reference")] public string reference { get; set; } = "";
            [JsonProperty("status")] public string status { get; set; } = "";
            [JsonProperty("message")] public string message { get; set; } = "";
            [JsonProperty("error")] public string error { get; set; } = "";
        }

        public static async Task<BugReportResult> ReportAsync(string description, string steps = "",
            string module = "", string area = "")
        {
            // Null becomes "", and a whitespace-only description like "   " trims to length 0, so
            // it is refused before anything is sent.
            description = (description ?? "").Trim();
            if (description.Length == 0)
                return new BugReportResult { ok = false, error = "Please describe what went wrong." };
            if (!CanReport)
                return new BugReportResult { ok = false, error = "This copy of PelbeVan is not registered yet, so a report cannot be sent from here. Please tell the support team instead." };

            try
            {
                var client = new RestClient(AdminBaseUrl);
                var req = Signed("", Method.Post);
                req.AddHeader("Content-Type", "application/json");
                // The fields are renamed for the server: the description is sent as title, the
                // steps as description, and the area as screen.
                req.AddJsonBody(new
                {
                    title = description,
                    description = (steps ?? "").Trim(),
                    module = (module ?? "").Trim(),
                    screen = (area ?? "").Trim(),
                    app_version = AppVersion(),
                    user_name = SafeUser(),
                });
                var res = await client.ExecutePostAsync(req);
                // A null from Read, meaning the body was not valid JSON, is reported as a
                // connection problem. A valid JSON body is returned as sent, including a
                // server-side ok of false and its error text.
                return Read<BugReportResult>(res) ?? new BugReportResult { ok = false, error = ConnectionError };
            }
            catch { return new BugReportResult { ok = false, error = ConnectionError }; }
        }

        public class BugAttachResult
        {
            [JsonProperty("ok")] public bool ok { get; set; }
            [JsonProperty("attached")] public int attached { get; set; }
            [JsonProperty("rejected")] public int rejected { get; set; }
            [JsonProperty("message")] public string message { get; set; } = "";
            [JsonProperty("error")] public string error { get; set; } = "";
        }

        public static async Task<BugAttachResult> AttachAsync(string reference, params string[] files)
        {
            // Blank or nonexistent paths are dropped without notice, so three paths with one
            // missing file upload two images.
            var present = (files ?? Array.Empty<string>())
                .Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f)).ToArray();
            // The same message covers both a blank reference and having no existing files.
            if (string.IsNullOrWhiteSpace(reference) || present.Length == 0)
                return new BugAttachResult { ok = false, error = "There was no screenshot to send." };

            try
            {
                var client = new RestClient(AdminBaseUrl);
                var req = Signed($"{reference}/attachments", Method.Post);
                req.AlwaysMultipartFormData = true;
                foreach (var file in present)
                    req.AddFile("images", file, MimeFor(file));
                var res = await client.ExecutePostAsync(req);
                return Read<BugAttachResult>(res) ?? new BugAttachResult { ok = false, error = ConnectionError };
            }
            catch { return new BugAttachResult { ok = false, error = ConnectionError }; }
        }

        /// <summary>
        /// The extension is lowercased first, so ".JPG" gives image/jpeg. An unknown or missing
        /// extension falls back to image/png.
        /// </summary>
        private static string MimeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "image/png",
        };

        public class CustomerBug
        {
            [JsonProperty("reference")] public string reference { get; set; } = "";
            [JsonProperty("title")] public string title { get; set; } = "";
            [JsonProperty("open")] public bool open { get; set; }
            [JsonProperty("status")] public string status { get; set; } = "";
            [JsonProperty("statusLabel")] public string statusLabel { get; set; } = "";
            [JsonProperty("createdAt")] public DateTime? createdAt { get; set; }
            [JsonProperty("fixVersion")] public string fixVersion { get; set; } = "";
        }

        public class CustomerBugList
        {
            [JsonProperty("ok")] public bool ok { get; set; }
            [JsonProperty("bugs")] public List<CustomerBug> bugs { get; set; } = new();
            [JsonProperty("error")] public string error { get; set; } = "";
        }

        /// <summary>
        /// An unregistered copy, a failed call and an account with no reports all give an empty
        /// list, and the wrapper's ok and error are discarded.
        /// </summary>
        public static async Task<List<CustomerBug>> MyReportsAsync()
        {
            if (!CanReport) return new List<CustomerBug>();
            try
            {
                var client = new RestClient(AdminBaseUrl);
                var req = Signed("mine", Method.Get);
                var list = Read<CustomerBugList>(await client.ExecuteGetAsync(req));
                return list?.bugs ?? new List<CustomerBug>();
            }
            catch { return new List<CustomerBug>(); }
        }

        /// <summary>
        /// The HTTP status is not checked here; only content accepted by ZendeRixHelper.IsValidJson
        /// is deserialized. Fields absent from the JSON keep their defaults, such as empty strings.
        /// </summary>
        private static T Read<T>(RestResponse res) where T : class
        {
            if (!ZendeRixHelper.IsValidJson(res?.Content)) return null;
            return JsonConvert.DeserializeObject<T>(res.Content);
        }

        private static string SafeUser()
        {
            // Like AppVersion, this gives an empty string if the value is missing or the getter
            // throws, so the report body is still built.
            try { return PelbevanPref._runtime?.loginUserName ?? ""; } catch { return ""; }
        }
    }
}

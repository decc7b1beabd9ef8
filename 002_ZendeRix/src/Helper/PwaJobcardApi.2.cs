/*
 * Serves the job-card HTTP API for a web client over MySQL tables shared with a desktop
 * application. HandleAsync routes each request to an endpoint that returns a status code and a
 * JSON body. Reads join each card's JSON row with its billing document and customer in
 * CardRowsAsync, and MapCard reshapes the result. Every change to a saved card is a
 * read-modify-write through PatchCardAsync, and AddEvent keeps a capped log in the card. Creation
 * draws a job number, then a document number, writes the billing document and only then inserts
 * the card; PromoteAsync moves billing forward only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Holds no instance state. Apart from constants, the only static field is the ImageTypes
    /// table, so each request reads types, statuses, staff and cards from MySQL again, and a change
    /// saved on the desktop shows on the next call.
    /// </summary>
    public static class PwaJobcardApi
    {
        /// <summary>
        /// Changes that reach into the billing pipeline (ledgers, payments, refunds, cancels)
        /// are not available from the PWA — those routes answer 501 with this message.
        /// </summary>
        private const string DesktopOnly = "This changes the job card's billing document (estimate/order) and its ledger entries — do it on PelbeVan desktop.";

        /// <summary>
        /// Shared by CustomersEndpoint, CustomerByIdAsync and SyncPull. MapCustomer reads each of
        /// these columns by name, so every customer read that goes through it depends on the full
        /// list.
        /// </summary>
        private const string CustomerCols = "`id`,`Name`,`MobNo`,`address`,`GSTIN`,`Credit`,`moredetails`,`updated_at`";

        // --------------------------------------------------------- json/query boxing

        private static JObject? ParseJson(string raw)
        {
            // DateParseHandling.None keeps date-looking strings such as `date` or `pwa.updatedAt`
            // as plain strings. A card that is read, patched and written back therefore keeps its
            // stored text instead of being turned into DateTime values and re-serialized.
            using var reader = new JsonTextReader(new StringReader(raw)) { DateParseHandling = DateParseHandling.None };
            // JObject.Load throws when the text is not valid JSON or its root is not an object.
            // Most callers wrap ParseJson in try/catch and fall back to an empty object.
            return JObject.Load(reader);
        }

        /// <summary>
        /// A blank body becomes an empty object, so endpoints can index any field and get null. A
        /// non-blank body that fails to parse throws out of ParseBody to the endpoint.
        /// </summary>
        private static JObject ParseBody(string body) =>
            string.IsNullOrWhiteSpace(body) ? new JObject() : ParseJson(body) ?? new JObject();

        // ------------------------------------------------------------------ router

        public static async Task<(int Code, string Body)> HandleAsync(
            string method, string path, string[] seg, string query, string body,
            string actorId, string actorName)
        {
            // The fixed paths are tested before the segment-based block, so a request for the
            // catalogue is never taken as GetEndpoint for a card whose id is "catalog".
            if (method == "GET" && path == "/v1/jobcards/catalog") return await CatalogEndpoint();
            if (method == "GET" && path == "/v1/jobcards") return await ListEndpoint(query, actorId);
            if (method == "POST" && path == "/v1/jobcards") return await CreateEndpoint(body, actorId, actorName);

            // Index 1 is the resource name, index 2 the card id, index 3 the sub-resource and
            // index 4 an attachment id. For DELETE /v1/jobcards/J17/attachments/ph1 that gives id
            // "J17", sub "attachments" and attachment "ph1".
            if (seg.Length >= 3 && seg[1] == "jobcards")
            {
                // The id is URL-decoded because it is matched as text against the stored job
                // number or the client's local id.
                var id = Uri.UnescapeDataString(seg[2]);
                // sub is "" when the path stops at the card id, which separates the plain GET and
                // PATCH on a card from the sub-resource routes.
                var sub = seg.Length > 3 ? seg[3] : "";
                if (method == "GET" && sub == "") return await GetEndpoint(id);
                if (method == "PATCH" && sub == "") return await UpdateEndpoint(id, body, actorId, actorName);
                if (method == "PATCH" && sub == "status") return await StatusEndpoint(id, body, actorId, actorName);
                if (method == "PATCH" && sub == "technician") return await TechnicianEndpoint(id, body, actorId, actorName);
                // The attachment delete needs a fifth segment; with only four, the request falls
                // through to the 404 at the end of this block.
                if (method == "DELETE" && sub == "attachments" && seg.Length > 4)
                    return await DeleteAttachmentEndpoint(id, Uri.UnescapeDataString(seg[4]));
                // Changes that reach into the billing pipeline — refused, see DesktopOnly.
                if (sub == "payments" || sub == "cancel") return PwaApiServer.Err(501, DesktopOnly);
                // Only PUT replaces the item lines. Any other method or sub-resource under a card
                // falls to the 404 below and never reaches the generic routes after this block.
                if (method == "PUT" && sub == "items")
                    return await ItemsEndpoint(id, body, actorId, actorName);
                return PwaApiServer.Err(404, "Unknown job-card endpoint " + path);
            }

            if (method == "GET" && path == "/v1/items")
                return await ItemSearchEndpoint(PwaApiServer.GetQueryParam(query, "q"));
            // Both search endpoints treat a blank or missing q as no filter.
            if (method == "GET" && path == "/v1/customers")
                return await CustomersEndpoint(PwaApiServer.GetQueryParam(query, "q"));
            if (method == "POST" && path == "/v1/customers")
                return await CustomerCreateEndpoint(body);
            // A customer update needs exactly the id after "customers"; a longer path is not
            // matched here and ends in the final 404.
            if (method == "PATCH" && seg.Length == 3 && seg[1] == "customers")
                return await CustomerUpdateEndpoint(Uri.UnescapeDataString(seg[2]), body);
            if (method == "GET" && path == "/v1/settings")
                return await SettingsEndpoint();
            if (method == "PATCH" && path == "/v1/settings")
                return PwaApiServer.Err(501, "Service-centre settings are managed on PelbeVan desktop.");
            // Notifications are stubs: the list is always empty, and a POST under notifications
            // returns 204 without doing anything.
            if (method == "GET" && path == "/v1/notifications")
                return PwaApiServer.Ok(Array.Empty<object>());
            if (method == "POST" && seg.Length >= 3 && seg[1] == "notifications")
                return (204, "");
            // Pull returns a full snapshot. Push replays queued offline changes through the same
            // endpoint methods.
            if (method == "GET" && path == "/v1/sync/pull")
                return await SyncPull(actorId);
            if (method == "POST" && path == "/v1/sync/push")
                return await SyncPush(body, actorId, actorName);

            return PwaApiServer.Err(404, "Unknown endpoint " + path);
        }

        // ------------------------------------------------------------------ types

        private sealed class TypeRow
        {
            /// <summary>
            /// Id is the preference row's id as text. Name is the `jobcardtype` value from its
            /// JSON, or "" when that value is missing or the JSON is invalid.
            /// </summary>
            public string Id = "";
            public string Name = "";
            /// <summary>
            /// More holds the whole parsed type definition. MapType reads its Data field list and
            /// Intake flags, and CreateEndpoint clones Data into each new card.
            /// </summary>
            public JObject More = new JObject();
        }

        /// <summary>
        /// Maps the desktop's field vocabulary ("Text","TextArea","Multi Line","Number","ComboBox",
        /// "Nested ComboBox","Date","Time","CheckBox","Radio","File Upload") onto the PWA's;
        /// anything unknown becomes Text.
        /// </summary>
        private static string MapUiType(string desktop) => desktop switch
        {
            "Text" => "Text",
            "TextArea" or "Multi Line" => "TextArea",
            "Number" => "Number",
            "ComboBox" => "ComboBox",
            "Nested ComboBox" => "NestedComboBox",
            "Date" => "Date",
            "Time" => "Time",
            "CheckBox" => "CheckBox",
            "Radio" => "Radio",
            "File Upload" => "FileUpload",
            _ => "Text"
        };

        /// <summary>Maps a free-text desktop status onto a fixed category — raw statuses live on unchanged.</summary>
        private static string StatusCategory(string name, int index, int count)
        {
            // Each test is a lowercase substring match and the first match wins, so the order of
            // the tests settles overlaps. For example, "Delivered (cancelled)" becomes Cancelled
            // because the cancel words are checked first.
            var n = (name ?? "").ToLowerInvariant();
            if (n.Contains("cancel") || n.Contains("reject") || n.Contains("void")) return "Cancelled";
            if (n.Contains("deliver") || n.Contains("closed") || n.Contains("complete") || n.Contains("handover") || n.Contains("handed"))
                return "Closed";
            // The first status in the list is the intake state — checked before the remaining word tests.
            if (index == 0) return "Intake";
            // With the default list, "Ready" at index 3 lands here. A name like "Service done"
            // also becomes Ready, because this test runs before the "service" test below.
            if (n.Contains("ready") || n.Contains("done") || n.Contains("finish")) return "Ready";
            // Example: "Waiting for spares" at index 2 matches "wait" and becomes Hold.
            if (n.Contains("hold") || n.Contains("wait") || n.Contains("pending") || n.Contains("spare")
                || n.Contains("part") || n.Contains("approval"))
                return "Hold";
            if (n.Contains("progress") || n.Contains("ongoing") || n.Contains("work") || n.Contains("repair")
                || n.Contains("service") || n.Contains("diagnos") || n.Contains("assign"))
                return "InProgress";
            // These intake words only matter past index 0, because index 0 has already returned
            // Intake above.
            if (n.Contains("receiv") || n.Contains("open") || n.Contains("new") || n.Contains("intake") || n.Contains("book"))
                return "Intake";
            // A name that no word test recognizes is Closed only when it is the last status;
            // otherwise it is InProgress. "QC" at index 3 of 6 gives InProgress, and at index 5 of
            // 6 gives Closed.
            return index == count - 1 ? "Closed" : "InProgress";
        }

        private static async Task<List<TypeRow>> TypeRowsAsync()
        {
            // Rows come back in ascending id order. CatalogAsync uses this position as each type's
            // sortOrder, and LookupsAsync lets the later row win when two types share a name.
            return await PwaApiServer.QueryAsync(
                "SELECT `id`,`moredetails` FROM `pelbevan_pref` WHERE `mode`='jobcard' ORDER BY `id`;",
                r =>
                {
                    var row = new TypeRow { Id = PwaApiServer.S(r, "id") };
                    var more = PwaApiServer.S(r, "moredetails");
                    // IsValidJson is checked first and the parse is still guarded. A row with bad
                    // JSON yields a type with an empty definition and does not fail the whole
                    // catalogue.
                    if (ZendeRixHelper.IsValidJson(more))
                    {
                        try { row.More = ParseJson(more) ?? new JObject(); } catch { }
                    }
                    // A type without `jobcardtype` gets Name "", so CreateEndpoint can match it
                    // only by id.
                    row.Name = (string?)row.More["jobcardtype"] ?? "";
                    return row;
                });
        }

        /// <summary>
        /// Turns one stored type definition into the catalogue shape. Each Data entry becomes a
        /// field and the Intake object becomes the capture flags. Description, branch and counter
        /// are always null, and every type is reported active.
        /// </summary>
        private static object MapType(TypeRow row, int sortOrder)
        {
            var fields = new List<object>();
            if (row.More["Data"] is JArray data)
            {
                // index counts only the object entries of Data. It serves both as the field's
                // sortOrder and, when an entry lacks UniqueID, as part of the fallback id such as
                // "field-2".
                var index = 0;
                foreach (var f in data.OfType<JObject>())
                {
                    var ui = MapUiType((string?)f["UiType"] ?? "");
                    var listItemsSrc = new List<(string name, string parent, int level)>();
                    if (f["Listitems"] is JArray items)
                    {
                        foreach (var li in items.OfType<JObject>())
                        {
                            var name = (string?)li["Name"];
                            // List items without a usable Name are dropped, so options never
                            // contain blank entries.
                            if (string.IsNullOrWhiteSpace(name)) continue;
                            listItemsSrc.Add((name, (string?)li["parent"] ?? "", (int?)li["level"] ?? 0));
                        }
                    }
                    var nested = ui == "NestedComboBox";
                    // For a nested combo, only items without a parent become options, while
                    // nestedItems carries the full tree for the client to build the lower levels.
                    // For every other type, all names become options and nestedItems is empty.
                    // Example: items A (no parent) and A1 (parent A) give options [A] and both
                    // entries in nestedItems.
                    var roots = listItemsSrc.Where(n => !nested || n.parent.Length == 0).Select(n => n.name).ToList();
                    var nestedItems = nested
                        ? listItemsSrc.Select(n => (object)new { name = n.name, parent = n.parent, level = n.level }).ToList()
                        : new List<object>();
                    // The desktop Size is scaled by 3 onto a 12-column grid and clamped. Size 4
                    // gives 12, Size 2 gives 6 and no Size gives 9; Size 5 would give 15 and
                    // becomes 12, and Size 0 becomes 1.
                    var grid = ((int?)f["Size"] ?? 3) * 3;
                    grid = Math.Clamp(grid, 1, 12);
                    fields.Add(new
                    {
                        id = (string?)f["UniqueID"] ?? "field-" + index,
                        label = (string?)f["Head"] ?? "",
                        uiType = ui,
                        placeholder = (string?)f["Description"],
                        defaultValue = (string?)f["Default"],
                        required = (bool?)f["Mandatory"] ?? false,
                        options = roots,
                        nestedItems = nestedItems,
                        gridColumns = grid,
                        sortOrder = index
                    });
                    index++;
                }
            }

            // A missing or non-object Intake leaves every capture flag false.
            var intake = row.More["Intake"] as JObject ?? new JObject();
            bool Wants(string key) => (bool?)intake[key] ?? false;
            return new
            {
                id = row.Id,
                name = row.Name,
                description = (string?)null,
                branchId = (string?)null,
                counterId = (string?)null,
                fields = fields,
                captureSettings = new
                {
                    captureAsset = Wants("Asset"),
                    capturePromisedAt = Wants("PromisedAt"),
                    captureComplaint = Wants("Complaint"),
                    capturePriority = Wants("Priority"),
                    captureTechnician = Wants("Technician"),
                    captureDiagnosis = Wants("Diagnosis"),
                    captureResolution = Wants("Resolution"),
                    captureFindings = Wants("Findings")
                },
                isActive = true,
                sortOrder = sortOrder
            };
        }

        // ------------------------------------------------------------------ statuses

        /// <summary>
        /// The saved status list (`pelbevan_pref` mode "jobcardstatus"); when nothing usable is
        /// saved, a default list is used instead.
        /// </summary>
        private static async Task<List<object>> StatusesAsync()
        {
            // Only the newest `jobcardstatus` row (highest id) is used; older saved lists are
            // ignored.
            var json = await PwaApiServer.ScalarAsync(
                "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='jobcardstatus' ORDER BY `id` DESC LIMIT 1;");
            var pairs = new List<(string Name, int Ord, bool IsActive)>();
            if (ZendeRixHelper.IsValidJson(json))
            {
                try
                {
                    var root = ParseJson(json);
                    if (root?["Data"] is JArray data)
                    {
                        foreach (var s in data.OfType<JObject>())
                        {
                            // Entries with a blank Status are skipped.
                            var name = (string?)s["Status"] ?? "";
                            if (string.IsNullOrWhiteSpace(name)) continue;
                            // A missing Ord falls back to the number of entries accepted so far,
                            // so an unnumbered list keeps its saved order. A missing isActive
                            // counts as active.
                            pairs.Add((name, (int?)s["Ord"] ?? pairs.Count, (bool?)s["isActive"] ?? true));
                        }
                    }
                }
                catch { }
            }
            // These six statuses apply only when nothing usable was read. If a parse error happens
            // partway through, the entries read before it are kept instead.
            if (pairs.Count == 0)
                pairs = new List<(string, int, bool)>
                {
                    ("Received", 0, true), ("In Progress", 1, true), ("On Hold", 2, true),
                    ("Ready", 3, true), ("Delivered", 4, true), ("Cancelled", 5, true)
                };
            // OrderBy is a stable sort, so statuses with equal Ord stay in their saved order.
            pairs = pairs.OrderBy(p => p.Ord).ToList();

            var result = new List<object>();
            for (var i = 0; i < pairs.Count; i++)
            {
                var (name, ord, isActive) = pairs[i];
                // The category comes from the position after sorting, not from Ord. With the
                // default list this gives Intake, InProgress, Hold, Ready, Closed and Cancelled,
                // in that order.
                var category = StatusCategory(name, i, pairs.Count);
                result.Add(new
                {
                    name = name,
                    label = name,
                    sortOrder = ord,
                    category = category,
                    isActive = isActive
                });
            }
            return result;
        }

        // ------------------------------------------------------------------ staff

        /// <summary>
        /// Technicians — the active staff (`staff_register`); the role comes from `job_staff`.
        /// </summary>
        private sealed class StaffRow
        {
            public string Id = "";
            public string Name = "";
            public string Role = "";
        }

        private static async Task<List<StaffRow>> StaffAsync()
        {
            // Only staff whose status is 'Active' are listed, ordered by first name. The display
            // name is first and last name joined and trimmed, so someone without a last name has
            // no trailing space; LookupsAsync, CreateEndpoint and TechnicianEndpoint all compare
            // against this exact form.
            var rows = await PwaApiServer.QueryAsync(
                "SELECT `idstaff_register`,`fname_staff`,`lname_staff`,`job_staff` FROM `staff_register` WHERE `status`='Active' ORDER BY `fname_staff`;",
                r => new StaffRow
                {
                    Id = PwaApiServer.S(r, "idstaff_register"),
                    Name = (PwaApiServer.S(r, "fname_staff") + " " + PwaApiServer.S(r, "lname_staff")).Trim(),
                    Role = PwaApiServer.MapRole("", PwaApiServer.S(r, "job_staff"))
                });
            return rows;
        }

        /// <summary>
        /// The client sees staff ids with a "user-" prefix. CreateEndpoint and TechnicianEndpoint
        /// strip it off, MapCard and AddEvent add it back, and the database holds the bare id.
        /// Contact fields are always empty here.
        /// </summary>
        private static object MapStaff(StaffRow s) => new
        {
            id = "user-" + s.Id,
            name = s.Name,
            role = s.Role,
            phone = "",
            gstNumber = "",
            address = "",
            email = "",
            isActive = true
        };

        // ------------------------------------------------------------------ catalogue

        private static async Task<object> CatalogAsync()
        {
            // Types keep their id order, statuses their Ord order and technicians their first-name
            // order from the queries.
            var types = await TypeRowsAsync();
            var statuses = await StatusesAsync();
            var staff = await StaffAsync();
            return new
            {
                types = types.Select((t, i) => MapType(t, i)).ToList(),
                statuses,
                technicians = staff.Select(MapStaff).ToList()
            };
        }

        private static async Task<(int, string)> CatalogEndpoint() =>
            PwaApiServer.Ok(await CatalogAsync());

        /// <summary>
        /// Builds an SQL expression that reads one JSON path from the `jobcard` row, which must be
        /// aliased j. Invalid JSON yields NULL instead of an error. The key goes into the path
        /// verbatim, so JCard("pwa.localId") reads `$.pwa.localId`.
        /// </summary>
        internal static string JCard(string key) =>
            $"(CASE WHEN JSON_VALID(j.`moredetails`) THEN j.`moredetails`->>'$.{key}' ELSE NULL END)";

        /// <summary>
        /// The same expression for the billing `moredetails` row aliased m, whose JSON column is
        /// `MoreDetails`. CardRowsAsync uses it for the PayX and Orderx values.
        /// </summary>
        private static string MDet(string key) =>
            $"(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.{key}' ELSE NULL END)";

        private sealed class CardRow
        {
            /// <summary>
            /// More is the card's own JSON. The other fields come from the joined billing and
            /// customer rows and stay 0 or "" when the LEFT JOIN finds no row.
            /// </summary>
            public JObject More = new JObject();
            public double InvTotal;
            /// <summary>
            /// Paid is either the paid amount or the advance, whichever the billing JSON holds;
            /// orders record an advance.
            /// </summary>
            public double Paid;
            public string Mobile = "";
            public string CustomerName = "";
            /// <summary>
            /// Reminder is the billing document's Orderx.RemDate, which MapCard uses as the last
            /// fallback for promisedAt.
            /// </summary>
            public string Reminder = "";
        }

        private static async Task<List<CardRow>> CardRowsAsync(string where, int limit)
        {
            // Picks the billing reference: the job number for an order, otherwise invNo.
            // CreateEndpoint and PromoteAsync give an order the job number as its document number,
            // so for orders both keys hold the same value.
            var invRef = $"(CASE WHEN {JCard("table")} = 'orders' THEN {JCard("jobNo")} ELSE {JCard("invNo")} END)";
            // `where` is appended after JSON_VALID and must be empty or start with " AND"; `limit`
            // caps the rows after sorting by card date, newest first, with row id breaking ties.
            // Paid prefers PayX.TPaid and falls back to PayX.TAdv, the keys WriteDocumentAsync
            // writes for sales and orders respectively.
            return await PwaApiServer.QueryAsync(
                "SELECT j.`moredetails` AS Card, " +
                $"COALESCE({MDet("PayX.invTotal")}, 0) AS InvTotal, " +
                $"COALESCE({MDet("PayX.TPaid")}, {MDet("PayX.TAdv")}, 0) AS Paid, " +
                $"COALESCE({MDet("Orderx.RemDate")}, '') AS Reminder, " +
                "COALESCE(c.`MobNo`, '') AS Mobile, COALESCE(c.`Name`, '') AS CustomerName " +
                "FROM `jobcard` j " +
                $"LEFT JOIN `moredetails` m ON m.`RefNo` = {invRef} " +
                $"  AND m.`Table` = {JCard("table")} AND m.`mode` = 'JobCard' " +
                $"LEFT JOIN `customer` c ON c.`id` = {JCard("cusid")} " +
                $"WHERE JSON_VALID(j.`moredetails`) {where} " +
                $"ORDER BY {JCard("date")} DESC, j.`id` DESC LIMIT {limit};",
                r =>
                {
                    var row = new CardRow
                    {
                        InvTotal = PwaApiServer.D(r, "InvTotal"),
                        Paid = PwaApiServer.D(r, "Paid"),
                        Mobile = PwaApiServer.S(r, "Mobile"),
                        CustomerName = PwaApiServer.S(r, "CustomerName"),
                        Reminder = PwaApiServer.S(r, "Reminder")
                    };
                    var json = PwaApiServer.S(r, "Card");
                    // The query returns only rows MySQL sees as valid JSON. The empty-object
                    // fallback covers text that Json.NET cannot load, such as a root that is not
                    // an object.
                    try { row.More = ParseJson(json) ?? new JObject(); } catch { }
                    return row;
                });
        }

        /// <summary>Desktop meta-field heads are free text — find one by the words they use for it.</summary>
        private static string FieldLike(JArray? data, params string[] words)
        {
            // Walks the meta fields in stored order and returns the first non-blank val whose Head
            // contains any of the words, so field order decides, not word order. Example: if
            // "Remarks" = "noisy" is stored before "Complaint" = "no start", the complaint search
            // returns "noisy".
            if (data == null) return "";
            foreach (var f in data.OfType<JObject>())
            {
                var head = ((string?)f["Head"] ?? "").ToLowerInvariant();
                var val = (string?)f["val"] ?? "";
                if (string.IsNullOrWhiteSpace(val)) continue;
                if (words.Any(w => head.Contains(w))) return val;
            }
            return "";
        }

        /// <summary>Normalizes a stored date to ISO-8601 (`T` separator, no offset, no sub-second);
        /// empty when it can't be parsed.</summary>
        private static string IsoDate(string? raw)
        {
            // DateTime.TryParse uses the current culture. A date-only value comes back with a
            // T00:00:00 time, and a value carrying an offset is converted to local time and
            // written without the offset.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            if (!DateTime.TryParse(raw, out var d)) return "";
            return d.ToString("yyyy-MM-dd'T'HH:mm:ss");
        }

        private static object MapCard(CardRow row,
            IReadOnlyDictionary<string, string> typeIdByName,
            IReadOnlyDictionary<string, string> staffIdByName)
        {
            var more = row.More;
            // The card's type name and meta-field list live under JobCardMd. A card without it
            // maps with no meta fields and an empty type name.
            var md = more["JobCardMd"] as JObject ?? new JObject();
            var data = md["Data"] as JArray ?? new JArray();
            // `pwa` holds what only this API writes: localId, updatedAt, events, attachments,
            // cancelReason and older copies of edited fields.
            var pwa = more["pwa"] as JObject ?? new JObject();

            var jobNo = (string?)more["jobNo"] ?? "";
            var table = (string?)more["table"] ?? "";
            var typeName = (string?)md["jobcardtype"] ?? "";
            // `TechnisionName` is the technician key as stored, and every read and write in this
            // class uses that spelling.
            var technicianName = (string?)more["TechnisionName"] ?? "";

            var date = IsoDate((string?)more["date"]);
            // A card without a parseable date is shown as created now, so its createdAt changes on
            // every read until a date is saved.
            if (date.Length == 0) date = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");

            var meta = data.OfType<JObject>().Select(f =>
            {
                var ui = MapUiType((string?)f["UiType"] ?? "");
                var val = (string?)f["val"] ?? "";
                // File Upload values are stored as file paths, and the client gets bare attachment
                // ids. Example: "pics/staff/ph1.jpg,ph2" becomes "ph1,ph2", matching the photo ids
                // that PhotosOf reports.
                if (ui == "FileUpload")
                    val = string.Join(",", val.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(AttachmentIdOf).Where(v => v.Length > 0));
                return new
                {
                    fieldId = (string?)f["UniqueID"] ?? "",
                    label = (string?)f["Head"] ?? "",
                    uiType = ui,
                    value = val
                };
            }).ToList();

            // The card's own value wins, then the older pwa copy, then a matching meta field. An
            // empty string on the card is not null, so it ends the ?? chain before the pwa copy
            // but still reaches FieldLike.
            var complaint = (string?)more["complaint"] ?? (string?)pwa["complaint"] ?? "";
            if (complaint.Length == 0)
                complaint = FieldLike(data, "complaint", "problem", "issue", "fault", "work", "job detail", "remark");
            var asset = (string?)more["asset"] ?? (string?)pwa["asset"] ?? "";
            // The asset follows the same order, searching meta fields for vehicle and device
            // words.
            if (asset.Length == 0)
                asset = FieldLike(data, "vehicle", "imei", "serial", "asset", "model", "device", "reg no", "chassis");
            // The card's own vehicle value is the fallback "asset" when no matching meta field exists.
            if (asset.Length == 0)
                asset = (string?)more["VehicleSerialized"] ?? "";

            var disabled = (bool?)more["disable"] ?? false;

            var paid = Math.Round(row.Paid, 2);
            // Without a pwa.updatedAt stamp, localUpdatedAt falls back to the created date.
            var updatedAt = IsoDate((string?)pwa["updatedAt"]);
            if (updatedAt.Length == 0) updatedAt = date;

            // A Created event built from the card's date always comes first, ahead of the events
            // stored under pwa.
            var events = new List<object>
            {
                new
                {
                    id = "ev-created-" + jobNo,
                    jobCardId = jobNo,
                    action = "Created",
                    at = date
                }
            };
            // Stored events are passed through in stored order. An event without an id gets a new
            // Guid on every mapping, so that id is not stable between reads, and an event without
            // a time takes the card's date.
            if (pwa["events"] is JArray ev)
                events.AddRange(ev.OfType<JObject>().Select(e => new
                {
                    id = (string?)e["id"] ?? Guid.NewGuid().ToString("N"),
                    jobCardId = jobNo,
                    action = (string?)e["action"] ?? "Updated",
                    fromStatus = (string?)e["fromStatus"],
                    toStatus = (string?)e["toStatus"],
                    userId = (string?)e["userId"],
                    userName = (string?)e["userName"],
                    at = (string?)e["at"] ?? date,
                    note = (string?)e["note"]
                }));

            // typeId comes from the trimmed, lowercased type name and falls back to the raw name
            // when no type matches. technicianId needs an active staff member with exactly that
            // name and is otherwise null, while technicianName still shows. promisedAt tries the
            // card, then pwa, then the billing reminder, and is null unless one of them parses.
            // Parts and payments are always empty, and isClosed mirrors the `disable` flag.
            return new
            {
                id = jobNo,
                jobNo = jobNo,
                typeId = typeIdByName.TryGetValue(typeName.Trim().ToLowerInvariant(), out var tid) ? tid : typeName,
                typeName = typeName,
                status = (string?)more["status"] ?? "",
                createdAt = date,
                promisedAt = IsoDate((string?)more["promisedAt"] ?? (string?)pwa["promisedAt"] ?? row.Reminder) is { Length: > 0 } prom ? prom : null,
                completedAt = (string?)null,
                customerId = (string?)more["cusid"] ?? "",
                customerName = string.IsNullOrWhiteSpace((string?)more["cusName"]) ? row.CustomerName : (string?)more["cusName"] ?? "",
                customerPhone = row.Mobile,
                asset = asset,
                technicianId = staffIdByName.TryGetValue(technicianName.Trim().ToLowerInvariant(), out var uid) ? "user-" + uid : null,
                technicianName = string.IsNullOrWhiteSpace(technicianName) ? null : technicianName,
                priority = (string?)more["priority"] ?? (string?)pwa["priority"] ?? "Normal",
                complaint = complaint,
                diagnosis = (string?)more["diagnosis"] ?? (string?)pwa["diagnosis"],
                resolution = (string?)more["resolution"] ?? (string?)pwa["resolution"],
                findings = (more["findings"] as JArray ?? new JArray()).OfType<JObject>().Select(f => new
                {
                    note = (string?)f["note"] ?? "",
                    at = (string?)f["at"] ?? "",
                    by = (string?)f["by"] ?? ""
                }).ToList(),
                meta = meta,
                partsUsed = Array.Empty<object>(),
                photos = PhotosOf(more, data, jobNo, date),
                totalAmount = Math.Round(row.InvTotal, 2),
                totalPaid = paid,
                payments = Array.Empty<object>(),
                estimateOrInvoice = table == "sales_items" ? "Sale" : table == "orders" ? "Order" : "Estimate",
                invoiceNo = (string?)more["invNo"] ?? "",
                events,
                isClosed = disabled,
                cancellationReason = (string?)pwa["cancelReason"],
                syncStatus = "Synced",
                localCreatedAt = date,
                localUpdatedAt = updatedAt
            };
        }

        private static List<object> PhotosOf(JObject more, JArray data, string jobNo, string date)
        {
            var photos = new List<object>();
            // One case-insensitive id set spans both sources. A photo recorded in pwa.attachments
            // is therefore listed once, with its recorded name, type and size, even when a field
            // val also names it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (more["pwa"]?["attachments"] is JArray att)
            {
                foreach (var a in att.OfType<JObject>())
                {
                    var id = (string?)a["id"] ?? "";
                    // Records without an id, or with an id already seen, are skipped.
                    if (id.Length == 0 || !seen.Add(id)) continue;
                    // A record without a url is served at /v1/attachments/{id}. A missing type
                    // defaults to image/jpeg and a missing time to the card's date.
                    photos.Add(new
                    {
                        id = id,
                        jobCardId = jobNo,
                        fieldId = (string?)a["fieldId"] ?? "",
                        fileName = (string?)a["name"] ?? "",
                        mimeType = (string?)a["mimeType"] ?? "image/jpeg",
                        size = (long?)a["size"] ?? 0L,
                        remoteUrl = (string?)a["url"] ?? ("/v1/attachments/" + id),
                        uploadStatus = "Uploaded",
                        capturedAt = (string?)a["at"] ?? date
                    });
                }
            }
            // Photos recorded only in the File Upload fields (`val` = path, several joined by ",")
            // that exist on disk are listed too, under their `/v1/attachments/{id}` URL.
            foreach (var f in data.OfType<JObject>())
            {
                // Only File Upload fields are scanned, using the same type mapping as the
                // catalogue.
                if (MapUiType((string?)f["UiType"] ?? "") != "FileUpload") continue;
                var fieldId = (string?)f["UniqueID"] ?? "";
                foreach (var entry in ((string?)f["val"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // An entry may be a full path or a bare id; both reduce to the file name
                    // without extension.
                    var id = AttachmentIdOf(entry);
                    if (id.Length == 0 || !seen.Add(id)) continue;
                    var path = AttachmentPath(id);
                    if (path.Length == 0) continue;   // metadata without a file — nothing to show
                    var ext = Path.GetExtension(path);
                    // The MIME type is found by looking up the file's extension among the
                    // ImageTypes values. An extension not in the table, such as ".bin", is
                    // reported as image/jpeg.
                    var mime = ImageTypes.FirstOrDefault(kv => string.Equals(kv.Value, ext, StringComparison.OrdinalIgnoreCase)).Key ?? "image/jpeg";
                    long size = 0;
                    // A file that vanishes or cannot be read is reported with size 0 instead of
                    // being dropped.
                    try { size = new FileInfo(path).Length; } catch { }
                    photos.Add(new
                    {
                        id = id,
                        jobCardId = jobNo,
                        fieldId = fieldId,
                        fileName = Path.GetFileName(path),
                        mimeType = mime,
                        size = size,
                        remoteUrl = "/v1/attachments/" + id,
                        uploadStatus = "Uploaded",
                        capturedAt = date
                    });
                }
            }
            return photos;
        }

        /// <summary>Every type and staff id the PWA can reference — id straight from the database.</summary>
        private static async Task<(Dictionary<string, string> typeIds, Dictionary<string, string> staffIds)> LookupsAsync()
        {
            var types = await TypeRowsAsync();
            var staff = await StaffAsync();
            var typeIds = new Dictionary<string, string>();
            // Keys are trimmed and lowercased, the same form MapCard uses for its lookups. When
            // two rows share a name, the later row overwrites the earlier one.
            foreach (var t in types) typeIds[t.Name.Trim().ToLowerInvariant()] = t.Id;
            var staffIds = new Dictionary<string, string>();
            // Staff names are keyed the same way, so the last of two same-named staff in
            // first-name order wins.
            foreach (var s in staff) staffIds[s.Name.Trim().ToLowerInvariant()] = s.Id;
            return (typeIds, staffIds);
        }

        /// <summary>
        /// The second parameter is the actor id, which listing does not use.
        /// </summary>
        private static async Task<(int, string)> ListEndpoint(string query, string _)
        {
            var where = "";
            var status = PwaApiServer.GetQueryParam(query, "status");
            if (!string.IsNullOrWhiteSpace(status))
            {
                // A comma list of statuses becomes an SQL IN list of trimmed, quoted names:
                // "Ready, Delivered" gives IN ('Ready','Delivered'). A value made only of commas
                // yields no entries and therefore no filter.
                var list = string.Join(",", status.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => "'" + PwaApiServer.Es(s.Trim()) + "'"));
                if (list.Length > 0) where += $" AND COALESCE({JCard("status")},'') IN ({list})";
            }
            var customer = PwaApiServer.GetQueryParam(query, "customerId");
            // The customer filter compares the card's `cusid` text exactly.
            if (!string.IsNullOrWhiteSpace(customer))
                where += $" AND COALESCE({JCard("cusid")},'') = '{PwaApiServer.Es(customer)}'";
            var from = PwaApiServer.GetQueryParam(query, "dateFrom");
            // Only the first ten characters of dateFrom and dateTo are used, compared as strings
            // with the stored `date`. Cards store that date as yyyy-MM-dd, so a full ISO timestamp
            // is cut to its day and string order matches date order; dateTo includes its own day.
            if (!string.IsNullOrWhiteSpace(from))
                where += $" AND COALESCE({JCard("date")},'') >= '{PwaApiServer.Es(from.Substring(0, Math.Min(10, from.Length)))}'";
            var to = PwaApiServer.GetQueryParam(query, "dateTo");
            if (!string.IsNullOrWhiteSpace(to))
                where += $" AND COALESCE({JCard("date")},'') <= '{PwaApiServer.Es(to.Substring(0, Math.Min(10, to.Length)))}'";

            // The 2000-row cap applies before the type and technician filters below, so those
            // filters only see the newest 2000 cards that pass the SQL filters.
            var rows = await CardRowsAsync(where, 2000);
            var (typeIds, staffIds) = await LookupsAsync();
            var items = rows.Select(r => MapCard(r, typeIds, staffIds)).ToList();
            // Type/technician are resolved after mapping, so they are filtered here rather than in SQL.
            var typeId = PwaApiServer.GetQueryParam(query, "typeId");
            var techId = PwaApiServer.GetQueryParam(query, "technicianId");
            if (!string.IsNullOrWhiteSpace(typeId) || !string.IsNullOrWhiteSpace(techId))
                items = items.Where(c =>
                {
                    // Each mapped card is an anonymous object, so JObject.FromObject is used to
                    // read typeId and technicianId by name. The match is exact against the mapped
                    // values; a technician filter, for example, must include the "user-" prefix.
                    var jo = Newtonsoft.Json.Linq.JObject.FromObject(c);
                    if (!string.IsNullOrWhiteSpace(typeId) && (string?)jo["typeId"] != typeId) return false;
                    if (!string.IsNullOrWhiteSpace(techId) && (string?)jo["technicianId"] != techId) return false;
                    return true;
                }).ToList();
            return PwaApiServer.Ok(items);
        }

        /// <summary>
        /// Matches the job number or the client's local id and returns at most one row, the newest
        /// by card date and row id. Callers read jobNo from it before patching, because
        /// PatchCardAsync matches by jobNo only.
        /// </summary>
        private static async Task<List<CardRow>> FindCardAsync(string id) =>
            // A card created offline is also found by the client's `localId` stored in `pwa.localId`.
            await CardRowsAsync($" AND (COALESCE({JCard("jobNo")},'') = '{PwaApiServer.Es(id)}' OR COALESCE({JCard("pwa.localId")},'') = '{PwaApiServer.Es(id)}')", 1);

        /// <summary>
        /// Returns 404 when neither key matches; otherwise it maps the card with freshly read type
        /// and staff lookups. The create, promote, status, technician, update and items endpoints
        /// all end here, so their responses show the row as stored.
        /// </summary>
        private static async Task<(int, string)> GetEndpoint(string id)
        {
            var rows = await FindCardAsync(id);
            if (rows.Count == 0) return PwaApiServer.Err(404, "Job card '" + id + "' not found");
            var (typeIds, staffIds) = await LookupsAsync();
            return PwaApiServer.Ok(MapCard(rows[0], typeIds, staffIds));
        }

        // ------------------------------------------------------------------ create / edit

        /// <summary>Billing stage index: Estimate = 0, Order = 1, Sale = 2, anything else -1.</summary>
        private static int StageOf(string docType) => docType switch
        {
            "Estimate" => 0,
            "Order" => 1,
            "Sale" => 2,
            _ => -1
        };

        /// <summary>
        /// Display names used in messages and event notes, e.g. "Sales Order → Final Invoice (88)".
        /// </summary>
        private static string StageName(int stage) => stage switch
        {
            0 => "Estimate",
            1 => "Sales Order",
            2 => "Final Invoice",
            _ => "unknown"
        };

        /// <summary>The table each stage's document is written to.</summary>
        private static string TableFor(int stage) => stage switch
        {
            1 => "orders",
            2 => "sales_items",
            _ => "estimate"
        };

        /// <summary>
        /// Inverse of TableFor for the card's stored `table`. Anything other than the order or sale
        /// table, including "", counts as an estimate, so a card without a table is at stage 0.
        /// </summary>
        private static string DocTypeOfTable(string table) => table switch
        {
            "sales_items" => "Sale",
            "orders" => "Order",
            _ => "Estimate"
        };

        /// <summary>`Orderx.BillJson` for a stage's document.</summary>
        private static string BillJsonFor(int stage) => stage switch
        {
            1 => "JobCardOrder",
            2 => "JobCardSale",
            _ => "JobCardEstimate"
        };

        /// <summary>One billable row of the job's working document.</summary>
        private sealed class DocLine
        {
            /// <summary>
            /// Name goes into the `Item` column and Notes into `Tx`; DocLinesAsync reads the same
            /// two columns back.
            /// </summary>
            public string Name = "";
            /// <summary>
            /// Qty defaults to 1, so a line built with only a name and a rate bills once.
            /// </summary>
            public double Qty = 1;
            public double Rate;
            public string Notes = "";
            /// <summary>
            /// Computed on each access, never stored on the object: Qty 2 × Rate 150 gives 300,
            /// rounded to two decimals before WriteDocumentAsync sums the lines.
            /// </summary>
            public double Amount => Math.Round(Qty * Rate, 2);
        }

        /// <summary>
        /// Document lines from the PWA's item format (`name`/`qty`/`rate`/`notes`). A job with no
        /// items still bills as a single zero-rated line named after the job.
        /// </summary>
        private static List<DocLine> LinesFrom(JToken? items, string fallbackName)
        {
            var lines = new List<DocLine>();
            // A missing or non-array items token gives no lines.
            foreach (var it in (items as JArray ?? new JArray()).OfType<JObject>())
            {
                var name = (string?)it["name"] ?? "";
                // Entries without a name are skipped.
                if (string.IsNullOrWhiteSpace(name)) continue;
                // A missing qty counts as 1 and a missing rate as 0.
                lines.Add(new DocLine { Name = name, Qty = (double?)it["qty"] ?? 1, Rate = (double?)it["rate"] ?? 0, Notes = (string?)it["notes"] ?? "" });
            }
            // The fallback line uses the given name, or "Job Card" when that is blank, at quantity
            // 1 and rate 0. Every written document therefore has at least one row.
            if (lines.Count == 0)
                lines.Add(new DocLine { Name = string.IsNullOrWhiteSpace(fallbackName) ? "Job Card" : fallbackName, Qty = 1, Rate = 0 });
            return lines;
        }

        /// <summary>
        /// `invoiceno.jobcard` is the branch's job-card number counter; it is kept in step with
        /// `invoicenoOrder`, so the job number and the order number are one sequence.
        /// Each allocation advances the counter and retries until its number has no matching
        /// `orders` row.
        /// </summary>
        private static async Task<string> AllocateJobNoAsync()
        {
            // pref is the branch key from the settings; "" selects the counter row whose
            // global_pref is empty.
            var pref = PwaApiServer.Es(CounterPrefOf());
            // Up to five numbers are tried. After that "" is returned and CreateEndpoint answers
            // 500.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                // One batch: the UPDATE raises `jobcard` past both counters and stores the result
                // with LAST_INSERT_ID(expr), and the SELECT returns that value when a row was
                // changed. LAST_INSERT_ID is kept per connection in MySQL. Example: jobcard 40 and
                // invoicenoOrder 52 give 53.
                var jobNo = await PwaApiServer.ScalarAsync("UPDATE `invoiceno` SET " +
                                                           "`jobcard` = LAST_INSERT_ID(GREATEST(`jobcard`, `invoicenoOrder`) + 1) " +
                                                           $"WHERE `global_pref`='{pref}'; " +
                                                           "SELECT IF(ROW_COUNT() > 0, LAST_INSERT_ID(), '');");
                // An empty result means no counter row matched the branch key, and no number is
                // handed out.
                if (string.IsNullOrEmpty(jobNo)) return "";   // no row for this branch
                // The same counter step is passed to LogToSyncAsync in plain form, without
                // LAST_INSERT_ID.
                await PelbeVanDb.LogToSyncAsync("UPDATE `invoiceno` SET " +
                                                "`jobcard` = GREATEST(`jobcard`, `invoicenoOrder`) + 1 " +
                                                $"WHERE `global_pref`='{pref}';");
                // The order counter is then raised to at least the new job number (52 becomes 53
                // in the example), so the next order number cannot repeat it.
                await PwaApiServer.ExecAsync("UPDATE `invoiceno` SET " +
                                             "`invoicenoOrder` = GREATEST(`invoicenoOrder`, `jobcard`) " +
                                             $"WHERE `global_pref`='{pref}';");
                // A number that already names an `orders` row is skipped, and the loop draws the
                // next one.
                if (string.IsNullOrEmpty(await PwaApiServer.ScalarAsync(
                        $"SELECT `InvoiceNo` FROM `orders` WHERE `InvoiceNo`='{PwaApiServer.Es(jobNo)}' LIMIT 1;")))
                    return jobNo;
            }
            return "";
        }

        /// <summary>Which branch's `invoiceno` row to use — `SettingsModel._PelbevanSet.CounterPref`;
        /// empty = unscoped.</summary>
        private static string CounterPrefOf()
        {
            // Any exception while reading the settings falls back to "".
            try { return SettingsModel._PelbevanSet.CounterPref ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Bill numbers — estimates on the `invoicenoEstimate` counter, sales on `invoiceno`;
        /// an Order's number IS the job card's.
        /// </summary>
        private static async Task<string> AllocateDocNoAsync(int stage, string jobNo)
        {
            if (stage == 1) return jobNo;   // an Order is numbered from the job card itself
            var counter = stage == 2 ? "invoiceno" : "invoicenoEstimate";
            // Estimates draw from `invoicenoEstimate` and sales from `invoiceno`.
            var no = await PwaApiServer.NextCounterAsync(counter);
            // An empty counter result throws. Neither CreateEndpoint nor PromoteAsync catches it,
            // so the exception leaves through the caller.
            if (string.IsNullOrEmpty(no))
                throw new InvalidOperationException(
                    "Document number generation failed — no `invoiceno` counter row for this branch (column `" + counter + "`).");
            return no;
        }

        /// <summary>
        /// Create the job's working billing document in the stage's own table, marked
        /// `invoicetype` = "JobCard" and tied back to the card by `moredetails` (`Orderx.JC`).
        /// A sale also gets its `acctransaction` entry. A later stage records the prior stage's
        /// document (`PrevInvno`/`PrevTable`) and disables its rows, history preserved.
        /// </summary>
        private static async Task WriteDocumentAsync(int stage, string jobNo, string docNo, List<DocLine> lines,
            string customerId, string customerName, double paid, string payMethod,
            string actorId, string actorName, string prevDocNo, string prevTable)
        {
            // Estimates go to `estimate`, orders to `orders` and sales to `sales_items`.
            var table = TableFor(stage);
            // A separate number from the `invoicenoC` counter goes into each row's `invvid` column
            // and into Orderx.KotNo.
            var bill = await PwaApiServer.NextCounterAsync("invoicenoC");
            var now = DateTime.Now;
            var date = now.ToString("yyyy-MM-dd");
            var billTime = now.ToString("HH:mm");
            // The total is the sum of the already-rounded line amounts, rounded again.
            var total = Math.Round(lines.Sum(l => l.Amount), 2);
            if (stage == 0) paid = 0;   // an estimate carries no money against it
            // Paid is capped at the total: a job totalling 500 with an 800 advance records 500
            // paid and a Balance of 0.
            paid = Math.Round(Math.Min(paid, total), 2);
            // A blank payment method is recorded as Cash.
            var method = string.IsNullOrWhiteSpace(payMethod) ? "Cash" : payMethod;
            // Only a sale paid in full with a positive total gets BillStatus "paid".
            var flag = stage == 2 && paid >= total && total > 0 ? "paid" : "";
            // A card without a customer name is billed to "Guest".
            var name = string.IsNullOrWhiteSpace(customerName) ? "Guest" : customerName;
            var rows = new List<string>();
            var slno = 1;
            foreach (var line in lines)
            {
                var lineTotal = line.Amount;
                // On a sale, the whole paid amount goes into the `payment` column of the first row
                // only. Summing that column over the document's rows therefore counts the payment
                // once.
                var lineAdv = stage == 2 && slno == 1 ? paid : 0;
                // Values follow the INSERT's column list one for one. The item name goes to
                // `Item`, qty and rate to `Qty` and `Price`, and the line total to both `GTotal`
                // and `Total`. The document number fills both invoice columns, the actor id
                // `Biller`, the flag `BillStatus` and the notes `Tx`. Tax columns are always 0.
                rows.Add("('" + slno + "','','" + PwaApiServer.Es(line.Name) + "','" + line.Qty + "','" + line.Rate + "','0','0','" + lineTotal + "','" + date + "'," +
                         "'" + PwaApiServer.Es(docNo) + "','" + PwaApiServer.Es(docNo) + "','" + PwaApiServer.Es(name) + "','" + PwaApiServer.Es(customerId) + "','0','" + lineTotal + "','JobCard','0','" + PwaApiServer.Es(actorId) + "'," +
                         "'" + flag + "','','" + PwaApiServer.Es(bill) + "','" + billTime + "','1','NOS','" + PwaApiServer.Es(line.Notes) + "','','0','0','" + PwaApiServer.Es(method) + "','','0'," +
                         "'" + lineAdv + "','','0','','0','{\"porc\": \"service\", \"HasUOM\": true}','','0','0','0','0','','','0','')");
                slno++;
            }
            // invTotal is what CardRowsAsync later reports as the card's totalAmount. XCash is
            // true only when the method is exactly "Cash".
            var payX = new JObject { ["ccc"] = method, ["XCash"] = method == "Cash", ["invTotal"] = total, ["ConvTotal"] = total, ["AccBalance"] = 0d, ["BaseCurrency"] = "INR", ["ConvCurrency"] = "INR" };
            if (paid > 0)
            {
                // An order records the money as an advance (TAdv) and a sale as paid (TPaid).
                // CardRowsAsync reads TPaid first, then TAdv.
                payX[stage == 1 ? "TAdv" : "TPaid"] = paid;
                if (method == "Cash") { payX["cash"] = paid; payX["TCash"] = paid; }
            }
            // Orderx.JC links the document back to the job number, and Balance is the total minus
            // the capped paid amount.
            var orderx = new JObject
            {
                ["JC"] = jobNo,
                ["Via"] = "PelbeVan Jobcards PWA",
                ["KotNo"] = bill,
                ["Total"] = total,
                ["Balance"] = Math.Round(total - paid, 2),
                ["History"] = new JArray(new JObject
                {
                    ["mode"] = "JobCard",
                    ["time"] = now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["user"] = actorId,
                    ["UserName"] = actorName
                }),
                ["BillJson"] = BillJsonFor(stage),
                ["PrevMode"] = 999,
                ["SplitMode"] = 999,
                ["OrderDate"] = date,
                ["OrderTime"] = billTime,
                ["orderType"] = "Table Order",
                ["BookingDatetxt"] = ""
            };
            // Only a promotion passes a previous document; a new or rewritten estimate has none.
            if (!string.IsNullOrEmpty(prevDocNo))
            {
                orderx["PrevInvno"] = prevDocNo;
                orderx["PrevTable"] = prevTable;
            }
            var moredetails = PwaApiServer.Es(new JObject { ["PayX"] = payX, ["Orderx"] = orderx }.ToString(Newtonsoft.Json.Formatting.None));

            // Everything is written in one batch: the line rows, one `moredetails` row keyed by
            // table, document number and mode 'JobCard' (the keys CardRowsAsync joins on), and a
            // `poslog` line naming the stage and amount.
            var sql =
                "INSERT INTO `" + table + "` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`moredetails`,`cusstate`,`CGST`,`SGST`,`IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`) VALUES " +
                string.Join(", ", rows) + "; " +
                $"INSERT INTO `moredetails` (`MoreDetails`,`Table`,`RefNo`,`mode`) VALUES ('{moredetails}','{table}','{PwaApiServer.Es(docNo)}','JobCard'); " +
                $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Job Card {PwaApiServer.Es(StageName(stage))}'," +
                $"'{PwaApiServer.Es(docNo)} amount : {total}','{now:yyyy-MM-dd HH:mm:ss}');";
            if (stage == 2)
            {
                // A sale also gets one `acctransaction` row of type Invoice for the full total.
                sql += " INSERT INTO `acctransaction` (`date`,`Reference`,`AccountCr`,`AccountDr`,`Particular`,`Type`,`Amount`," +
                       $"`ref`,`location`,`ccc`,`PelbevanRef`,`perfix`,`moredetails`,`entryno`) VALUES ('{date}','{PwaApiServer.Es(docNo)}','0','','',"  +
                       $"'Invoice','{total}','','','{PwaApiServer.Es(method)}','Invoice','','{{\"ver\": \"v1\", \"user\": \"{PwaApiServer.Es(actorId)}\"}}','');";
            }
            await PwaApiServer.ExecAsync(sql);
            if (!string.IsNullOrEmpty(prevDocNo) && !string.IsNullOrEmpty(prevTable))
            {
                // The previous document is marked 'Disable' only after the new one exists, and
                // only its rows with invoicetype 'JobCard'. DocLinesAsync skips disabled rows, so
                // only the newest document's lines are read back.
                await PwaApiServer.ExecAsync($"UPDATE `{prevTable}` SET `BillStatus`='Disable' " +
                                             $"WHERE `InvoiceNo`='{PwaApiServer.Es(prevDocNo)}' AND `invoicetype`='JobCard';");
            }
        }

        /// <summary>
        /// Order of work: return an existing card for the same local id, check the type and
        /// customer, draw the job number, then the document number, write the billing document and
        /// finally insert the card. A failed check returns before any number is drawn.
        /// </summary>
        private static async Task<(int, string)> CreateEndpoint(string body, string actorId, string actorName)
        {
            var req = ParseBody(body);
            // The client's id may arrive as localId or as id; SyncPush sets localId explicitly.
            var localId = (string?)req["localId"] ?? (string?)req["id"] ?? "";

            // Idempotent by client-generated id — a retried offline create must not make a second job.
            if (!string.IsNullOrEmpty(localId))
            {
                var existing = await FindCardAsync(localId);
                // A retried create returns the existing card the same way as a new one.
                if (existing.Count > 0)
                {
                    var (existingTypes, existingStaff) = await LookupsAsync();
                    return PwaApiServer.Ok(MapCard(existing[0], existingTypes, existingStaff));
                }
            }

            // A missing or unknown docType gives -1.
            var stage = StageOf((string?)req["docType"]);
            if (stage < 0) stage = 0;   // Estimate is the only stage that needs no money — default to it.

            var types = await TypeRowsAsync();
            var typeId = (string?)req["typeId"] ?? "";
            // typeId is matched against a type's id first, then against its name ignoring case, so
            // the client may send either.
            var type = types.FirstOrDefault(t => t.Id == typeId) ??
                       types.FirstOrDefault(t => string.Equals(t.Name, typeId, StringComparison.OrdinalIgnoreCase));
            if (type == null) return PwaApiServer.Err(400, "Unknown job-card type '" + typeId + "'");

            var customerId = (string?)req["customerId"] ?? "";
            var customerName = "";
            // A given customer id must exist and have a non-empty Name. An empty customerId
            // creates a card without a customer.
            if (!string.IsNullOrWhiteSpace(customerId))
            {
                customerName = await PwaApiServer.ScalarAsync(
                    $"SELECT `Name` FROM `customer` WHERE `id`='{PwaApiServer.Es(customerId)}' LIMIT 1;");
                if (string.IsNullOrEmpty(customerName))
                    return PwaApiServer.Err(400, "Unknown customer '" + customerId + "'");
            }

            // The "user-" prefix is removed before matching. An unknown technician id leaves the
            // card unassigned without an error.
            var technicianId = ((string?)req["technicianId"] ?? "").Replace("user-", "");
            var technicianName = "";
            if (!string.IsNullOrWhiteSpace(technicianId))
            {
                var staff = await StaffAsync();
                technicianName = staff.FirstOrDefault(s => s.Id == technicianId)?.Name ?? "";
            }

            var statuses = await StatusesAsync();
            // The first status in Ord order becomes the opening status of every new card.
            var openStatus = statuses.Count > 0 ? (string?)Newtonsoft.Json.Linq.JObject.FromObject(statuses[0])["name"] : "PENDING";

            // Numbers are drawn only after the type and customer checks.
            var jobNo = await AllocateJobNoAsync();
            if (string.IsNullOrEmpty(jobNo))
                return PwaApiServer.Err(500, "Job number generation failed — no usable `invoiceno` counter row for this branch.");

            var lines = LinesFrom(req["items"], type.Name);
            var advance = 0.0;
            var payMethod = "Cash";
            // An advance object supplies the amount and method; for an estimate,
            // WriteDocumentAsync sets the amount to zero.
            if (req["advance"] is JObject adv)
            {
                advance = (double?)adv["amount"] ?? 0;
                payMethod = (string?)adv["method"] ?? "Cash";
            }

            // The stage's bill number is allocated before anything is written.
            var docNo = await AllocateDocNoAsync(stage, jobNo);
            // A new card never has a previous document.
            await WriteDocumentAsync(stage, jobNo, docNo, lines, customerId, customerName, advance, payMethod, actorId, actorName, "", "");

            var data = (type.More["Data"] as JArray);
            // The type's field list is deep-cloned, so filling in values here leaves the loaded
            // type definition untouched.
            var fields = data != null ? (JArray)data.DeepClone() : new JArray();
            var sentFields = new Dictionary<string, string>();
            // Submitted values are keyed by fieldId, and a later duplicate overrides an earlier
            // one.
            foreach (var f in (req["fields"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var fid = (string?)f["fieldId"] ?? "";
                if (fid.Length > 0) sentFields[fid] = (string?)f["value"] ?? "";
            }
            foreach (var f in fields.OfType<JObject>())
            {
                var uid = (string?)f["UniqueID"] ?? "";
                // Only fields that exist on the type take a value. Submitted ids unknown to the
                // type are ignored, and unsent fields keep the type's template val.
                if (sentFields.TryGetValue(uid, out var v)) f["val"] = v;
            }

            // pwa.localId is what FindCardAsync later matches for a card addressed by its offline
            // id.
            var pwa = new JObject
            {
                ["localId"] = localId,
                ["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss")
            };

            // `table` and `invNo` point at the billing document just written, which CardRowsAsync
            // joins for totals; `date` holds the day only.
            var more = new JObject
            {
                ["date"] = DateTime.Now.ToString("yyyy-MM-dd"),
                ["mode"] = "JobCard",
                ["table"] = TableFor(stage),
                ["invNo"] = docNo,
                ["jobNo"] = jobNo,
                ["status"] = openStatus,
                ["cusid"] = customerId,
                ["cusName"] = customerName,
                ["TechnisionName"] = technicianName,
                ["complaint"] = (string?)req["complaint"] ?? "",
                ["asset"] = (string?)req["asset"] ?? "",
                ["priority"] = (string?)req["priority"] ?? "Normal",
                ["JobCardMd"] = new JObject { ["jobcardtype"] = type.Name, ["Data"] = fields },
                ["pwa"] = pwa
            };
            var promised = IsoDate((string?)req["promisedAt"]);
            // promisedAt is stored only when it parses.
            if (promised.Length > 0) more["promisedAt"] = promised;
            // The note names the stage and the document, e.g. "Estimate 17".
            AddEvent(more, "Created", actorId, actorName, StageName(stage) + " " + docNo);

            // The new row does not pass through PatchCardAsync, so File Upload values stay as sent
            // until a later patch normalizes them.
            var sql = "INSERT INTO `jobcard` (`moredetails`) VALUES ('" + PwaApiServer.Es(more.ToString(Newtonsoft.Json.Formatting.None)) + "');";
            await PwaApiServer.ExecAsync(sql);
            // The response is read back from the database by job number.
            return await GetEndpoint(jobNo);
        }

        /// <summary>
        /// Estimate → Sales Order → Final Invoice — each later stage writes its document with
        /// the previous stage's lines, then disables the previous stage's document so exactly
        /// one bill is live for the job. Going backwards is not allowed.
        /// </summary>
        private static async Task<(int, string)> PromoteAsync(string id, string toDocType,
            string actorId, string actorName)
        {
            var rows = await FindCardAsync(id);
            if (rows.Count == 0) return PwaApiServer.Err(404, "Job card '" + id + "' not found");
            var more = rows[0].More;
            var jobNo = (string?)more["jobNo"] ?? "";
            // The current stage comes from the card's stored table.
            var from = StageOf(DocTypeOfTable((string?)more["table"] ?? ""));
            var to = StageOf(toDocType);
            if (to < 0) return PwaApiServer.Err(400, "'" + toDocType + "' is not a billing type — use Estimate, Order or Sale.");
            // Asking for the current stage changes nothing and returns the card.
            if (to == from) return await GetEndpoint(jobNo);
            if (to < from)
                return PwaApiServer.Err(400,
                    $"This job card is already at the {StageName(from)} stage; it cannot go back to {StageName(to)}. " +
                    "Billing moves Estimate → Sales Order → Final Invoice only.");
            // A card with `disable` set is not re-billed.
            if ((bool?)more["disable"] ?? false) return PwaApiServer.Err(400, "This job card is cancelled — reopen it on PelbeVan desktop first.");

            var prevDocNo = (string?)more["invNo"] ?? "";
            var prevTable = (string?)more["table"] ?? "";
            // The new document copies the live rows of the previous one. When none are found, a
            // single zero-rated "Job Card" line is used.
            var lines = await DocLinesAsync(prevTable, prevDocNo);
            // Money already on the previous document is carried forward, capped at the new total
            // and always recorded as Cash. An order with a 200 advance becomes a sale with 200
            // paid.
            var paid = rows[0].Paid;
            // For an order this is the job number; for a sale it is a fresh invoice number.
            var docNo = await AllocateDocNoAsync(to, jobNo);
            await WriteDocumentAsync(to, jobNo, docNo, lines, (string?)more["cusid"] ?? "",
                (string?)more["cusName"] ?? "", paid, "Cash", actorId, actorName, prevDocNo, prevTable);

            // The card is pointed at the new document, so later reads join its totals.
            var patched = await PatchCardAsync(jobNo, c =>
            {
                c["table"] = TableFor(to);
                c["invNo"] = docNo;
                AddEvent(c, "BillingChanged", actorId, actorName, $"{StageName(from)} → {StageName(to)} ({docNo})");
            });
            // Null means the card could not be read back by job number or its JSON was invalid at
            // patch time; the new document has already been written.
            if (patched == null) return PwaApiServer.Err(404, "Job card '" + jobNo + "' not found");
            return await GetEndpoint(jobNo);
        }

        /// <summary>The stage's own document lines — kept when a bill moves from Estimate to
        /// Sales Order to Final Invoice.</summary>
        private static async Task<List<DocLine>> DocLinesAsync(string table, string docNo)
        {
            // Without a table or a document number there is nothing to read, so the single
            // fallback line is returned.
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(docNo)) return LinesFrom(null, "Job Card");
            // Only live JobCard rows are read, in slno order. GTotal is selected, but Amount is
            // recomputed from Qty and Price.
            var rows = await PwaApiServer.QueryAsync<DocLine>(
                $"SELECT `Item`,`Qty`,`Price`,`GTotal`,`Tx` FROM `{table}` " +
                $"WHERE `InvoiceNo`='{PwaApiServer.Es(docNo)}' " +
                "AND `invoicetype`='JobCard' AND COALESCE(`BillStatus`,'') != 'Disable' ORDER BY `slno`;",
                r => new DocLine { Name = PwaApiServer.S(r, "Item"), Qty = PwaApiServer.D(r, "Qty"), Rate = PwaApiServer.D(r, "Price"), Notes = PwaApiServer.S(r, "Tx") });
            return rows.Count > 0 ? rows : LinesFrom(null, "Job Card");
        }

        private static async Task<(int, string)> ItemsEndpoint(string id, string body, string actorId, string actorName)
        {
            var rows = await FindCardAsync(id);
            if (rows.Count == 0) return PwaApiServer.Err(404, "Job card '" + id + "' not found");
            var more = rows[0].More;
            // Only a card still at the estimate stage can have its lines replaced; an order or
            // sale answers 501.
            var stage = StageOf(DocTypeOfTable((string?)more["table"] ?? ""));
            if (stage != 0)
                return PwaApiServer.Err(501,
                    "This job card is a " + StageName(stage) + " — change what it bills on PelbeVan desktop.");

            var jobNo = (string?)more["jobNo"] ?? "";
            var docNo = (string?)more["invNo"] ?? "";
            var req = ParseBody(body);
            // If no items are sent, the estimate is rewritten as one zero-rated line named after
            // the type.
            var lines = LinesFrom(req["items"], (string?)more["JobCardMd"]?["jobcardtype"] ?? "Job Card");

            // Re-write the estimate rows in place: delete by the job's own bill number, re-insert.
            await PwaApiServer.ExecAsync(
                $"DELETE FROM `estimate` WHERE `InvoiceNo`='{PwaApiServer.Es(docNo)}' AND `invoicetype`='JobCard'; " +
                $"DELETE FROM `moredetails` WHERE `Table`='estimate' AND `RefNo`='{PwaApiServer.Es(docNo)}' AND `mode`='JobCard';");
            // The estimate is written again under the same document number after the delete above.
            // Each rewrite draws a new `invoicenoC` number and adds a `poslog` line, and the paid
            // amount passed in is zeroed for stage 0.
            await WriteDocumentAsync(0, jobNo, docNo, lines, (string?)more["cusid"] ?? "",
                (string?)more["cusName"] ?? "", rows[0].Paid, "Cash", actorId, actorName, "", "");
            // Logs an EstimateUpdated event on the card.
            await PatchCardAsync(jobNo, c => AddEvent(c, "EstimateUpdated", actorId, actorName));
            return await GetEndpoint(jobNo);
        }

        // ------------------------------------------------------------------ attachments

        /// <summary>The photos folder — `pics/staff` under the current working directory.</summary>
        private static string AttachmentsRoot => Path.Combine(Directory.GetCurrentDirectory(), "pics", "staff");
        /// <summary>The old folder — still read/cleaned so attachments stored there keep resolving.</summary>
        private static string LegacyAttachmentsRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "pwa-attachments");
        /// <summary>
        /// The current folder is searched first, then the old one. Uploads are always written to
        /// the current folder.
        /// </summary>
        private static IEnumerable<string> AttachmentRoots { get { yield return AttachmentsRoot; yield return LegacyAttachmentsRoot; } }

        /// <summary>A val entry is either a full path or a bare id; the id is the file name either way.</summary>
        private static string AttachmentIdOf(string? value)
        {
            // Blank input gives "".
            var v = (value ?? "").Trim();
            if (v.Length == 0) return "";
            // A value with a separator or an extension is cut to its file name without extension;
            // anything else is taken as the id. "pics/staff/ph1.jpg" and "ph1.jpg" both give
            // "ph1", and "ph1" stays "ph1".
            return v.Contains('\\') || v.Contains('/') || Path.HasExtension(v)
                ? Path.GetFileNameWithoutExtension(v)
                : v;
        }

        /// <summary>
        /// Before any card JSON is written: a File Upload entry that is a bare id of a file on
        /// disk is promoted to its full path.
        /// </summary>
        private static void NormalizePhotoFields(JObject more)
        {
            // Runs inside PatchCardAsync on every patch, after the caller's change.
            foreach (var f in (more["JobCardMd"]?["Data"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if (MapUiType((string?)f["UiType"] ?? "") != "FileUpload") continue;
                var val = (string?)f["val"] ?? "";
                if (val.Length == 0) continue;
                var entries = val.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToList();
                var changed = false;
                for (var i = 0; i < entries.Count; i++)
                {
                    // Entries that already hold a path are left alone.
                    if (entries[i].Contains('\\') || entries[i].Contains('/')) continue;
                    var path = AttachmentPath(entries[i]);
                    // A bare id with no file on disk stays as it is.
                    if (path.Length == 0) continue;
                    entries[i] = path;
                    changed = true;
                }
                // The value is rewritten, trimmed, only when some entry changed. With ph1.jpg in
                // the current folder, "ph1, /x/ph2.png" becomes "<current
                // folder>/ph1.jpg,/x/ph2.png".
                if (changed) f["val"] = string.Join(",", entries);
            }
        }

        private static string AttachmentPath(string id)
        {
            // An id that fails IsSafeId never reaches the file system.
            if (!IsSafeId(id)) return "";
            foreach (var dir in AttachmentRoots)
            {
                try
                {
                    // A folder that is missing or cannot be listed is skipped instead of failing
                    // the lookup.
                    if (!Directory.Exists(dir)) continue;
                    // The search pattern is the id, a dot and any extension. If several extensions
                    // exist, the first one the enumeration returns is used.
                    var file = Directory.EnumerateFiles(dir, id + ".*").FirstOrDefault();
                    if (file != null) return file;
                }
                catch { }
            }
            return "";
        }

        /// <summary>
        /// Keep the owning File Upload field's `val` in step with `pwa.attachments`: entries
        /// recorded there are rewritten to their current paths; other entries stay as long as
        /// their file exists.
        /// </summary>
        private static void SyncFieldPaths(JObject more, string fieldId)
        {
            // Without a field id, or when the card lacks that field, nothing changes.
            if (string.IsNullOrEmpty(fieldId)) return;
            var md = more["JobCardMd"] as JObject ?? new JObject();
            var data = md["Data"] as JArray ?? new JArray();
            var field = data.OfType<JObject>().FirstOrDefault(f => (string?)f["UniqueID"] == fieldId);
            if (field == null) return;
            // managed lists the ids recorded in pwa.attachments for this field, in record order.
            var managed = ((more["pwa"]?["attachments"] as JArray) ?? new JArray()).OfType<JObject>()
                .Where(a => (string?)a["fieldId"] == fieldId)
                .Select(a => (string?)a["id"] ?? "").Where(id => id.Length > 0).ToList();
            // Other entries are kept, trimmed, only while their file still exists. Managed ids are
            // filtered out here so they are not listed twice.
            var entries = ((string?)field["val"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Trim())
                .Where(entry => entry.Length > 0 &&
                                !managed.Contains(AttachmentIdOf(entry)) &&
                                AttachmentPath(AttachmentIdOf(entry)).Length > 0).ToList();
            // Managed ids are appended as their current paths, and those without a file are
            // dropped. Example: val "/a/old1.jpg,ph1" with ph1 recorded and both files present
            // becomes "/a/old1.jpg,<current folder>/ph1.jpg".
            entries.AddRange(managed.Select(AttachmentPath).Where(p => p.Length > 0));
            field["val"] = string.Join(",", entries);
            // md and data may be new objects when the card lacked them, so they are attached back
            // to the card.
            md["Data"] = data;
            more["JobCardMd"] = md;
        }

        private static bool IsSafeId(string id)
        {
            // Accepts 1 to 80 characters, each a letter, digit, '_' or '-'; char.IsLetterOrDigit
            // also accepts non-ASCII letters. With no dots or slashes allowed, the id plus ".*"
            // always names files directly inside the searched folder.
            var n = id.Length;
            return n > 0 && n <= 80 && id.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');
        }

        /// <summary>Bytes + content type for an attachment id — null if unknown or unsafe.</summary>
        public static (byte[] Data, string ContentType)? ReadAttachment(string id)
        {
            // Any failure, including an unreadable file, returns null.
            try
            {
                var path = AttachmentPath(id);
                if (path.Length == 0) return null;
                var ext = Path.GetExtension(path);
                // The content type comes from the file's extension via ImageTypes; any other
                // extension is served as application/octet-stream.
                var contentType = ImageTypes.FirstOrDefault(kv => string.Equals(kv.Value, ext, StringComparison.OrdinalIgnoreCase)).Key
                                  ?? "application/octet-stream";
                return (File.ReadAllBytes(path), contentType);
            }
            catch { return null; }
        }

        /// <summary>
        /// Maps each MIME type to one extension, with keys compared ignoring case. It turns an
        /// upload's type into an extension, and it is searched by value to turn an extension back
        /// into a type.
        /// </summary>
        private static readonly Dictionary<string, string> ImageTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["image/jpeg"] = ".jpg", ["image/png"] = ".png", ["image/webp"] = ".webp",
            ["image/gif"] = ".gif", ["image/heic"] = ".heic", ["image/heif"] = ".heif"
        };

        /// <summary>
        /// Called with the raw request outside HandleAsync, so it checks the access token itself
        /// and turns any exception into a 500 carrying the exception message.
        /// </summary>
        public static async Task<(int Code, string Body)> UploadAttachmentAsync(
            string path, string contentType, byte[] body, string authorization)
        {
            try
            {
                if (!PwaApiServer.IsAccessTokenValid(authorization, out var actorId, out var actorName))
                    return (401, JsonConvert.SerializeObject(new { message = "Unauthorized" }));

                // Only the number of parts is checked: "/v1/jobcards/J17/attachments" gives four
                // parts and card id "J17", and the other part names are not compared.
                var parts = path.Trim('/').Split('/');   // v1/jobcards/{cardId}/attachments
                if (parts.Length < 4)
                    return (400, JsonConvert.SerializeObject(new { message = "Bad upload path" }));
                var cardId = Uri.UnescapeDataString(parts[2]);

                // The form needs a non-empty "file" part and a valid "id"; "fieldId" and
                // "mimeType" are optional.
                var multipart = ParseMultipart(body, contentType);
                var id = TextPart(multipart, "id");
                var fieldId = TextPart(multipart, "fieldId");
                var mimeType = TextPart(multipart, "mimeType");
                var file = multipart.FirstOrDefault(p => p.Name == "file");
                if (file == null || file.Data.Length == 0)
                    return (400, JsonConvert.SerializeObject(new { message = "No file in the upload" }));
                if (!IsSafeId(id))
                    return (400, JsonConvert.SerializeObject(new { message = "Bad attachment id" }));
                // Without a mimeType field, the file part's own Content-Type is used. That
                // defaults to application/octet-stream, which leads to the ".bin" extension.
                if (string.IsNullOrWhiteSpace(mimeType)) mimeType = file.ContentType;

                var rows = await FindCardAsync(cardId);
                if (rows.Count == 0)
                    return (404, JsonConvert.SerializeObject(new { message = "Job card '" + cardId + "' not found" }));
                // The card may have been addressed by its local id, and the patch below needs its
                // job number.
                var jobNo = (string?)rows[0].More["jobNo"] ?? cardId;

                // Types not listed in ImageTypes are stored with ".bin".
                var ext = ImageTypes.TryGetValue(mimeType, out var e) ? e : ".bin";
                // The current folder is created if needed. Any file with the same id and any
                // extension is then removed from both folders, so re-uploading as PNG does not
                // leave the earlier JPEG behind.
                Directory.CreateDirectory(AttachmentsRoot);
                // Re-uploading the same id replaces the file, never leaves a second one.
                foreach (var dir in AttachmentRoots)
                    if (Directory.Exists(dir))
                        foreach (var old in Directory.EnumerateFiles(dir, id + ".*"))
                            try { File.Delete(old); } catch { }
                var stored = Path.Combine(AttachmentsRoot, id + ext);
                await File.WriteAllBytesAsync(stored, file.Data);
                var url = "/v1/attachments/" + id;

                // The patch result is not checked, so the file stays on disk even when the card
                // could not be updated.
                await PatchCardAsync(jobNo, more =>
                {
                    var pwa = more["pwa"] as JObject ?? new JObject();
                    var list = pwa["attachments"] as JArray ?? new JArray();
                    var existing = list.OfType<JObject>().FirstOrDefault(a => (string?)a["id"] == id);
                    // A record with the same id is replaced, so PhotoAdded is logged only the
                    // first time an id is uploaded.
                    if (existing != null) list.Remove(existing);
                    list.Add(new JObject
                    {
                        ["id"] = id,
                        ["fieldId"] = fieldId,
                        ["name"] = string.IsNullOrWhiteSpace(file.FileName) ? id + ext : file.FileName,
                        ["mimeType"] = mimeType,
                        ["size"] = file.Data.Length,
                        ["url"] = url,
                        ["path"] = stored,
                        ["at"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss")
                    });
                    pwa["attachments"] = list;
                    more["pwa"] = pwa;
                    // The owning field's val is brought in line with the records, so MapCard and
                    // PhotosOf see the new path.
                    SyncFieldPaths(more, fieldId);
                    if (existing == null) AddEvent(more, "PhotoAdded", actorId, actorName, fieldId);
                });

                // The client gets the id back together with the URL that ReadAttachment serves.
                return (200, JsonConvert.SerializeObject(new { id = id, remoteUrl = url }));
            }
            catch (Exception ex)
            {
                return (500, JsonConvert.SerializeObject(new { message = ex.Message }));
            }
        }

        private static async Task<(int, string)> DeleteAttachmentEndpoint(string cardId, string attachmentId)
        {
            // An invalid id is refused before any lookup.
            if (!IsSafeId(attachmentId)) return PwaApiServer.Err(400, "Bad attachment id");
            var rows = await FindCardAsync(cardId);
            if (rows.Count == 0) return PwaApiServer.Err(404, "Job card '" + cardId + "' not found");
            var jobNo = (string?)rows[0].More["jobNo"] ?? cardId;
            try
            {
                // Matching files are removed from both folders. Deletion errors are swallowed, and
                // the card is updated anyway.
                foreach (var dir in AttachmentRoots)
                    if (Directory.Exists(dir))
                        foreach (var f in Directory.EnumerateFiles(dir, attachmentId + ".*")) File.Delete(f);
            }
            catch { }
            // The field id is taken from the attachment record. When there is no record,
            // SyncFieldPaths returns at once and field values stay as they are.
            await PatchCardAsync(jobNo, more =>
            {
                var pwa = more["pwa"] as JObject ?? new JObject();
                var fieldId = "";
                if (pwa["attachments"] is JArray list)
                {
                    var entry = list.OfType<JObject>().FirstOrDefault(a => (string?)a["id"] == attachmentId);
                    if (entry != null)
                    {
                        fieldId = (string?)entry["fieldId"] ?? "";
                        list.Remove(entry);
                    }
                    pwa["attachments"] = list;
                }
                more["pwa"] = pwa;
                SyncFieldPaths(more, fieldId);
            });
            // 204 is returned whether or not anything was found.
            return (204, "");
        }

        /// <summary>
        /// A queued attachment delete without a known card: the card is found by the
        /// attachment id appearing in its JSON.
        /// </summary>
        private static async Task DeleteAttachmentAnywhereAsync(string attachmentId)
        {
            if (!IsSafeId(attachmentId)) return;
            // Takes the newest card whose JSON text contains the id in double quotes, such as the
            // `"id":"ph1"` of an attachment record.
            var jobNo = await PwaApiServer.ScalarAsync(
                "SELECT COALESCE(`moredetails`->>'$.jobNo','') FROM `jobcard` WHERE JSON_VALID(`moredetails`) " +
                $"AND `moredetails` LIKE '%\"{PwaApiServer.Es(attachmentId)}\"%' ORDER BY `id` DESC LIMIT 1;");
            if (string.IsNullOrEmpty(jobNo)) return;
            // Reuses the normal delete with that card's job number.
            await DeleteAttachmentEndpoint(jobNo, attachmentId);
        }

        // ---- minimal multipart/form-data reader (one part per named field) ----

        private static string TextPart(List<MultipartPart> parts, string name)
        {
            // Takes the first part with that name, decoded as UTF-8 and trimmed; a missing part
            // gives "".
            var p = parts.FirstOrDefault(x => x.Name == name);
            return p != null ? Encoding.UTF8.GetString(p.Data).Trim() : "";
        }

        private static List<MultipartPart> ParseMultipart(byte[] body, string contentType)
        {
            var parts = new List<MultipartPart>();
            // Reads the boundary from the Content-Type: "multipart/form-data; boundary=xyz;
            // charset=utf-8" gives "xyz". Without a boundary, no parts are returned.
            var marker = "boundary=";
            var idx = contentType.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return parts;
            var boundary = contentType.Substring(idx + marker.Length).Trim().Trim('"');
            var semi = boundary.IndexOf(';');
            if (semi >= 0) boundary = boundary.Substring(0, semi).Trim();
            var delim = Encoding.ASCII.GetBytes("--" + boundary);

            // Every offset where "--boundary" appears is collected. The closing "--boundary--"
            // starts with the same bytes, so the last offset closes the final part, and each part
            // lies between two consecutive offsets.
            var positions = new List<int>();
            for (var i = 0; i + delim.Length <= body.Length; i++)
                if (Matches(body, i, delim)) positions.Add(i);

            for (var p = 0; p + 1 < positions.Count; p++)
            {
                var start = positions[p] + delim.Length;
                var end = positions[p + 1];
                // The CR LF after a delimiter and the CR LF before the next delimiter belong to
                // the framing and are trimmed off.
                if (start + 2 <= body.Length && body[start] == 13 && body[start + 1] == 10) start += 2;
                if (end - 2 >= start && body[end - 2] == 13 && body[end - 1] == 10) end -= 2;
                if (end <= start) continue;

                // Headers run to the first blank line (CRLFCRLF).
                var headerEnd = -1;
                for (var i = start; i + 3 < end; i++)
                    if (body[i] == 13 && body[i + 1] == 10 && body[i + 2] == 13 && body[i + 3] == 10)
                    { headerEnd = i; break; }
                // A part without a blank line after its headers is skipped.
                if (headerEnd < 0) continue;

                var part = new MultipartPart();
                var headers = Encoding.UTF8.GetString(body, start, headerEnd - start).Split("\r\n");
                foreach (var h in headers)
                {
                    if (h.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                    {
                        // name and filename are read from the Content-Disposition parameters.
                        part.Name = HeaderValue(h, "name") ?? "";
                        part.FileName = HeaderValue(h, "filename") ?? "";
                    }
                    else if (h.StartsWith("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        var c = h.IndexOf(':');
                        // Everything after the first colon, trimmed, becomes the part's content
                        // type.
                        if (c > 0) part.ContentType = h.Substring(c + 1).Trim();
                    }
                }
                // The data starts after the four bytes of the blank line and runs to the trimmed
                // end of the part.
                var dataStart = headerEnd + 4;
                part.Data = new byte[Math.Max(0, end - dataStart)];
                if (part.Data.Length > 0) Buffer.BlockCopy(body, dataStart, part.Data, 0, part.Data.Length);
                parts.Add(part);
            }
            return parts;
        }

        private static bool Matches(byte[] data, int at, byte[] pattern)
        {
            // The caller's loop bound keeps at + pattern.Length within data.
            for (var i = 0; i < pattern.Length; i++)
                if (data[at + i] != pattern[i]) return false;
            return true;
        }

        private static string? HeaderValue(string line, string key)
        {
            // Parameters follow the first ';'. Each is split at '=' and its whole key is compared
            // ignoring case, so a lookup of "name" does not match "filename". `form-data;
            // name="file"; filename="a.jpg"` gives "file" for name and "a.jpg" for filename. A
            // header without parameters gives null.
            var semi = line.IndexOf(';');
            if (semi < 0) return null;
            foreach (var part in line.Substring(semi + 1).Split(';'))
            {
                var eq = part.IndexOf('=');
                if (eq < 0) continue;
                if (!part.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                var v = part.Substring(eq + 1).Trim();
                if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"') v = v.Substring(1, v.Length - 2);
                return v;
            }
            return null;
        }

        private sealed class MultipartPart
        {
            public string Name = "";
            public string FileName = "";
            /// <summary>
            /// A part without a Content-Type header keeps application/octet-stream.
            /// </summary>
            public string ContentType = "application/octet-stream";
            public byte[] Data = Array.Empty<byte>();
        }

        // ------------------------------------------------------------------ writes

        /// <summary>
        /// Read-modify-write one saved job: the whole row JSON comes back from MySQL, the patch
        /// is applied, photo fields are normalized, `pwa.updatedAt` is stamped and the row is
        /// written back. Null when the card isn't found or isn't valid JSON.
        /// </summary>
        private static async Task<JObject?> PatchCardAsync(string jobNo, Action<JObject> patch)
        {
            // Reads the newest row whose JSON jobNo matches. It does not match by local id, so
            // callers pass the job number taken from FindCardAsync.
            var json = await PwaApiServer.ScalarAsync(
                "SELECT `moredetails` FROM `jobcard` WHERE " +
                $"COALESCE(`moredetails`->>'$.jobNo','') = '{PwaApiServer.Es(jobNo)}' ORDER BY `id` DESC LIMIT 1;");
            if (!ZendeRixHelper.IsValidJson(json)) return null;
            JObject more;
            try { more = ParseJson(json) ?? new JObject(); } catch { return null; }
            // The caller's change runs first, then photo normalization, then the timestamp, so
            // every patch leaves pwa.updatedAt at the time of writing.
            patch(more);
            NormalizePhotoFields(more);
            var pwa = more["pwa"] as JObject ?? new JObject();
            pwa["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
            more["pwa"] = pwa;
            // The UPDATE targets every row whose jobNo matches, not only the row that was read.
            await PwaApiServer.ExecAsync(
                "UPDATE `jobcard` SET `moredetails` = '" + PwaApiServer.Es(more.ToString(Newtonsoft.Json.Formatting.None)) + "' " +
                $"WHERE COALESCE(`moredetails`->>'$.jobNo','') = '{PwaApiServer.Es(jobNo)}';");
            // Returns the object as it was written.
            return more;
        }

        /// <summary>
        /// Appends to pwa.events, which MapCard lists after its synthetic Created event; the note
        /// and status names are optional.
        /// </summary>
        private static void AddEvent(JObject more, string action, string userId, string userName, string? note = null,
            string? from = null, string? to = null)
        {
            var pwa = more["pwa"] as JObject ?? new JObject();
            var list = pwa["events"] as JArray ?? new JArray();
            // The user id gets the same "user-" prefix as MapStaff ids, and an empty id is stored
            // as null. Times are local, to the second.
            list.Add(new JObject
            {
                ["id"] = Guid.NewGuid().ToString("N"),
                ["action"] = action,
                ["fromStatus"] = from,
                ["toStatus"] = to,
                ["userId"] = string.IsNullOrEmpty(userId) ? null : "user-" + userId,
                ["userName"] = userName,
                ["at"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                ["note"] = note
            });
            while (list.Count > 100) list.RemoveAt(0);   // bounded history
            pwa["events"] = list;
            more["pwa"] = pwa;
        }

        private static async Task<(int, string)> StatusEndpoint(string jobNo, string body, string actorId, string actorName)
        {
            var req = ParseBody(body);
            // Any non-blank status is accepted; it is not checked against the configured list.
            var status = (string?)req["status"] ?? "";
            if (string.IsNullOrWhiteSpace(status)) return PwaApiServer.Err(400, "A status is required");
            var note = (string?)req["note"] ?? "";
            // The path id is used directly as the job number, so a card addressed here by its
            // local id gives 404. The previous and the new status both go into the event.
            var patched = await PatchCardAsync(jobNo, more =>
            {
                var from = (string?)more["status"] ?? "";
                more["status"] = status;
                AddEvent(more, "StatusChanged", actorId, actorName, string.IsNullOrWhiteSpace(note) ? null : note, from, status);
            });
            if (patched == null) return PwaApiServer.Err(404, "Job card '" + jobNo + "' not found");
            return await GetEndpoint(jobNo);
        }

        private static async Task<(int, string)> TechnicianEndpoint(string jobNo, string body, string actorId, string actorName)
        {
            var req = ParseBody(body);
            // An empty technicianId unassigns the card. A non-empty id must belong to an active
            // staff member, otherwise the request fails with 400.
            var technicianId = ((string?)req["technicianId"] ?? "").Replace("user-", "");
            var name = "";
            if (!string.IsNullOrWhiteSpace(technicianId))
            {
                var staff = await StaffAsync();
                name = staff.FirstOrDefault(s => s.Id == technicianId)?.Name ?? "";
                if (name.Length == 0) return PwaApiServer.Err(400, "Unknown technician '" + technicianId + "'");
            }
            var patched = await PatchCardAsync(jobNo, more =>
            {
                more["TechnisionName"] = name;
                // The event is Assigned with the name as its note, or Unassigned.
                AddEvent(more, name.Length == 0 ? "Unassigned" : "Assigned", actorId, actorName, name.Length == 0 ? null : name);
            });
            if (patched == null) return PwaApiServer.Err(404, "Job card '" + jobNo + "' not found");
            return await GetEndpoint(jobNo);
        }

        private static async Task<(int, string)> UpdateEndpoint(string id, string body, string actorId, string actorName)
        {
            var req = ParseBody(body);

            // Billing-document transfer on save: Estimate → Sales Order → Final Invoice.
            // Going backwards is refused inside PromoteAsync.
            if (req["docType"] != null)
            {
                // A docType in the body re-bills first. Any failure, including a backwards move,
                // returns before the other edits are applied.
                var (pstatus, pout) = await PromoteAsync(id, (string?)req["docType"] ?? "", actorId, actorName);
                if (pstatus != 200) return (pstatus, pout);
            }

            // The card is looked up again after a possible promotion, and its jobNo is used for
            // the patch, so a local id in the path works here.
            var rows = await FindCardAsync(id);
            if (rows.Count == 0) return PwaApiServer.Err(404, "Job card '" + id + "' not found");
            var jobNo = (string?)rows[0].More["jobNo"] ?? id;
            var patched = await PatchCardAsync(jobNo, more => ApplyEditable(more, req, actorId, actorName));
            if (patched == null) return PwaApiServer.Err(404, "Job card '" + jobNo + "' not found");
            return await GetEndpoint(jobNo);
        }

        private static void ApplyEditable(JObject more, JObject req, string actorId, string actorName)
        {
            // cancelReason is kept only under pwa; sending it as null stores a null.
            var pwa = more["pwa"] as JObject ?? new JObject();
            if (req["cancelReason"] != null) pwa["cancelReason"] = (string?)req["cancelReason"];
            more["pwa"] = pwa;

            // These are stored on the card itself; any older copy under "pwa" is dropped.
            foreach (var key in new[] { "diagnosis", "resolution", "asset", "complaint", "priority" })
            {
                // A key present in the request, even as null, overwrites the card value (null
                // becomes ""). It also removes the older pwa copy, so MapCard no longer falls back
                // to it.
                if (req[key] != null)
                {
                    more[key] = (string?)req[key] ?? "";
                    pwa.Remove(key);
                }
            }
            if (req["promisedAt"] != null)
            {
                // An unparseable promisedAt is stored as "", which MapCard shows as no promised
                // date; the empty string also stops the fallback to the billing reminder.
                more["promisedAt"] = IsoDate((string?)req["promisedAt"]);
                pwa.Remove("promisedAt");
            }

            // Only fields the card already has are updated. Unknown field ids are skipped, and
            // fields not sent keep their values.
            if (req["fields"] is JArray incoming)
            {
                var md = more["JobCardMd"] as JObject ?? new JObject();
                var data = md["Data"] as JArray ?? new JArray();
                foreach (var inc in incoming.OfType<JObject>())
                {
                    var fieldId = (string?)inc["fieldId"] ?? "";
                    if (fieldId.Length == 0) continue;
                    var f = data.OfType<JObject>().FirstOrDefault(x => (string?)x["UniqueID"] == fieldId);
                    if (f == null) continue;
                    if (MapUiType((string?)f["UiType"] ?? "") == "FileUpload")
                    {
                        // The value is a set of photo ids; val keeps them as file paths.
                        // Detaching a photo removes its attachment record.
                        var ids = ((string?)inc["value"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(AttachmentIdOf).ToArray();
                        // Records for this field whose id is no longer in the new set are removed
                        // from pwa.attachments; their files stay on disk.
                        if (more["pwa"] is JObject attRoot && attRoot["attachments"] is JArray attList)
                        {
                            foreach (var a in attList.OfType<JObject>()
                                         .Where(a => (string?)a["fieldId"] == fieldId && !ids.Contains((string?)a["id"] ?? ""))
                                         .ToList())
                                attList.Remove(a);
                            attRoot["attachments"] = attList;
                        }
                        // The stored val lists the paths of the ids whose files exist. Sending
                        // "ph1,ph2" when only ph1.jpg is on disk stores just ph1's path.
                        f["val"] = string.Join(",", ids.Select(AttachmentPath).Where(p => p.Length > 0));
                    }
                    else
                        f["val"] = (string?)inc["value"] ?? "";
                }
                md["Data"] = data;
                more["JobCardMd"] = md;
            }

            // Logged on every call, even when the request changed nothing.
            AddEvent(more, "Updated", actorId, actorName);
        }

        // ------------------------------------------------------------------ customers

        /// <summary>
        /// Per-customer extras live under `moredetails.cusmores` (VehDet, Remarks, dob, …;
        /// a `dob` starting "0001" means no date set).
        /// </summary>
        private static JObject CusMore(string? moredetails)
        {
            // Invalid JSON or a missing cusmores object gives an empty object.
            if (!ZendeRixHelper.IsValidJson(moredetails)) return new JObject();
            try { return (ParseJson(moredetails) ?? new JObject())["cusmores"] as JObject ?? new JObject(); } catch { return new JObject(); }
        }

        private static List<string> Vehicles(JObject cusmores)
        {
            var list = new List<string>();
            // Only vehicles with a non-blank VehicleNo are listed, and only their numbers are
            // sent.
            if (!(cusmores["VehDet"] is JArray veh)) return list;
            foreach (var v in veh.OfType<JObject>())
            {
                var no = (string?)v["VehicleNo"] ?? "";
                if (!string.IsNullOrWhiteSpace(no)) list.Add(no);
            }
            return list;
        }

        private static object MapCustomer(MySqlDataReader r)
        {
            var cusmores = CusMore(PwaApiServer.S(r, "moredetails"));
            var dob = (string?)cusmores["dob"] ?? "";
            if (dob.StartsWith("0001", StringComparison.Ordinal)) dob = "";   // "no date set"
            // Address and GST number are null when blank, birthday is cut to its first ten
            // characters, and balance is the customer's `Credit`.
            return new
            {
                id = PwaApiServer.S(r, "id"),
                name = PwaApiServer.S(r, "Name"),
                phone = PwaApiServer.S(r, "MobNo"),
                address = string.IsNullOrWhiteSpace(PwaApiServer.S(r, "address")) ? null : PwaApiServer.S(r, "address"),
                gstNumber = string.IsNullOrWhiteSpace(PwaApiServer.S(r, "GSTIN")) ? null : PwaApiServer.S(r, "GSTIN"),
                birthday = dob.Length == 0 ? null : dob.Substring(0, Math.Min(10, dob.Length)),
                remarks = (string?)cusmores["Remarks"],
                vehicles = Vehicles(cusmores),
                balance = PwaApiServer.D(r, "Credit"),
                updatedAt = PwaApiServer.ParseDbDate(PwaApiServer.S(r, "updated_at"))
            };
        }

        /// <summary>
        /// Item search over `items`; rows whose `isSale` is the literal 'false' are not for sale.
        /// </summary>
        private static async Task<(int, string)> ItemSearchEndpoint(string? q)
        {
            // A NULL `isSale` also fails `<> 'false'` in SQL, so those items are not listed
            // either.
            var where = "`isSale` <> 'false'";
            if (!string.IsNullOrWhiteSpace(q))
            {
                // The trimmed query is matched as a substring of name, code or PLU, or exactly
                // against UID. At most 30 items are returned, ordered by name.
                var e = PwaApiServer.Es(q.Trim());
                where += $" AND (`Name` LIKE '%{e}%' OR `code` LIKE '%{e}%' OR `plu` LIKE '%{e}%' OR `UID`='{e}')";
            }
            var rows = await PwaApiServer.QueryAsync<object>(
                "SELECT `UID`,`Name`,`SellingPrice`,`VAT`,`i`,`porc`,`code`,`plu` FROM `items` WHERE " + where +
                " ORDER BY `Name` LIMIT 30;",
                r =>
                {
                    var sellingPrice = PwaApiServer.D(r, "SellingPrice");
                    // Example: SellingPrice 100 with VAT 18 gives a default price of 118, while
                    // the same item with "sp" in `i` gives 100.
                    var vat = PwaApiServer.D(r, "VAT");
                    // VAT is added to the price unless the `i` column contains "sp" or there is no VAT.
                    var price = PwaApiServer.S(r, "i").Contains("sp", StringComparison.OrdinalIgnoreCase) || vat <= 0
                        ? sellingPrice
                        : sellingPrice * (1 + vat / 100.0);
                    var code = PwaApiServer.S(r, "code");
                    var plu = PwaApiServer.S(r, "plu");
                    return new
                    {
                        id = PwaApiServer.S(r, "UID"),
                        name = PwaApiServer.S(r, "Name"),
                        // Anything whose `porc` doesn't mention "service", including an empty field, is a Part.
                        type = PwaApiServer.S(r, "porc").Contains("service", StringComparison.OrdinalIgnoreCase) ? "Service" : "Part",
                        defaultPrice = Math.Round(price, 2),
                        barcode = string.IsNullOrWhiteSpace(code) ? null : code,
                        sku = string.IsNullOrWhiteSpace(plu) ? null : plu
                    };
                });
            return PwaApiServer.Ok(rows);
        }

        private static async Task<(int, string)> CustomersEndpoint(string? q)
        {
            // A NULL status also fails `!= 'Disabled'`, so those customers are excluded too.
            var where = "`status` != 'Disabled'";
            if (!string.IsNullOrWhiteSpace(q))
            {
                // The search also looks inside the stored vehicle-list text, so a vehicle number
                // finds its owner. Unlike the item search, the query is not trimmed.
                var e = PwaApiServer.Es(q);
                where += $" AND (`Name` LIKE '%{e}%' OR `MobNo` LIKE '%{e}%' " +
                         "OR COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.cusmores.VehDet' ELSE NULL END, '') LIKE '%" + e + "%')";
            }
            var rows = await PwaApiServer.QueryAsync<object>(
                $"SELECT {CustomerCols} FROM `customer` WHERE {where} ORDER BY `Name` LIMIT 2000;", MapCustomer);
            return PwaApiServer.Ok(rows);
        }

        private static async Task<(int, string)> CustomerCreateEndpoint(string body)
        {
            var req = ParseBody(body);
            // Only the name is required.
            var name = (string?)req["name"] ?? "";
            if (string.IsNullOrWhiteSpace(name)) return PwaApiServer.Err(400, "Customer name is required");
            // idSource "random" gives a timestamp id; anything else tries the AccNo counter.
            var id = await NewCustomerIdAsync((string?)req["idSource"]);
            // Phone, address and GST number come from the request, the other columns get fixed
            // starting values with status Active, and the extras JSON is built from vehicles,
            // birthday and remarks.
            var sql =
                "INSERT INTO `customer` (`id`,`Name`,`MobNo`,`UID`,`address`,`place`,`DueDate`,`state`,`statecode`,`GSTIN`,`group`,`opening`,`openingDate`,`code`,`Credit`,`Giftcard`,`status`,`Point`,`moredetails`) VALUES " +
                $"('{PwaApiServer.Es(id)}','{PwaApiServer.Es(name)}','{PwaApiServer.Es((string?)req["phone"])}','','{PwaApiServer.Es((string?)req["address"])}','','{DateTime.Now:yyyy-MM-dd}','','','{PwaApiServer.Es((string?)req["gstNumber"])}','','0','{DateTime.Now:yyyy-MM-dd}','','0','','Active','0','{PwaApiServer.Es(CustomerMore(new JObject(), req).ToString(Newtonsoft.Json.Formatting.None))}');";
            await PwaApiServer.ExecAsync(sql);
            // Answers with the row as read back.
            return await CustomerByIdAsync(id);
        }

        private static async Task<(int, string)> CustomerUpdateEndpoint(string id, string body)
        {
            var req = ParseBody(body);
            var sets = new List<string>();
            // Only keys present in the body are changed.
            if (req["name"] != null) sets.Add("`Name`='" + PwaApiServer.Es((string?)req["name"]) + "'");
            if (req["phone"] != null) sets.Add("`MobNo`='" + PwaApiServer.Es((string?)req["phone"]) + "'");
            if (req["address"] != null) sets.Add("`address`='" + PwaApiServer.Es((string?)req["address"]) + "'");
            if (req["gstNumber"] != null) sets.Add("`GSTIN`='" + PwaApiServer.Es((string?)req["gstNumber"]) + "'");
            // The extras JSON is read, changed and written back whole.
            if (req["vehicles"] != null || req["birthday"] != null || req["remarks"] != null)
            {
                // Read-modify-write the whole JSON so the existing cusmores keys survive.
                var json = await PwaApiServer.ScalarAsync(
                    $"SELECT `moredetails` FROM `customer` WHERE `id`='{PwaApiServer.Es(id)}' LIMIT 1;");
                var more = ZendeRixHelper.IsValidJson(json) ? ParseJson(json) ?? new JObject() : new JObject();
                sets.Add("`moredetails`='" + PwaApiServer.Es(CustomerMore(more, req).ToString(Newtonsoft.Json.Formatting.None)) + "'");
            }
            // With nothing to change, no UPDATE runs and the current row is returned; an unknown
            // id gives 404.
            if (sets.Count > 0)
                await PwaApiServer.ExecAsync($"UPDATE `customer` SET {string.Join(", ", sets)} WHERE `id`='{PwaApiServer.Es(id)}';");
            return await CustomerByIdAsync(id);
        }

        private static JObject CustomerMore(JObject existing, JObject req)
        {
            // A missing cusmores is created, and its other keys are kept.
            var cusmores = existing["cusmores"] as JObject ?? new JObject();
            // A sent vehicle list replaces the stored one in the order sent, skipping blanks. A
            // number already stored (ignoring case) keeps its stored entry: stored [{AB12, "Van"}]
            // and sent ["ab12","CD34"] give [{AB12,"Van"},{CD34,""}].
            if (req["vehicles"] is JArray vehicles)
            {
                var current = cusmores["VehDet"] as JArray ?? new JArray();
                var list = new JArray();
                foreach (var v in vehicles.Select(v => (string?)v).Where(v => !string.IsNullOrWhiteSpace(v)))
                {
                    var existingVeh = current.OfType<JObject>().FirstOrDefault(e => string.Equals((string?)e["VehicleNo"], v, StringComparison.OrdinalIgnoreCase));
                    list.Add(existingVeh ?? new JObject { ["VehicleNo"] = v, ["VehicleName"] = "" });
                }
                cusmores["VehDet"] = list;
            }
            // birthday and remarks are stored as sent, null included.
            if (req["birthday"] != null) cusmores["dob"] = (string?)req["birthday"];
            if (req["remarks"] != null) cusmores["Remarks"] = (string?)req["remarks"];
            existing["cusmores"] = cusmores;
            return existing;
        }

        private static async Task<string> NewCustomerIdAsync(string? idSource)
        {
            // The fallback id is "PWA" followed by the current Unix time in milliseconds.
            var id = "PWA" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // idSource is compared ignoring case and defaults to the counter path.
            if ((idSource ?? "accno").ToLowerInvariant() == "random") return id;
            // `AccNo` is the customer number counter; the timestamp id is the fallback.
            try
            {
                var next = await PwaApiServer.NextCounterAsync("AccNo");
                // An empty counter value or an exception keeps the timestamp id.
                if (!string.IsNullOrWhiteSpace(next)) id = next;
            }
            catch { }
            return id;
        }

        private static async Task<(int, string)> CustomerByIdAsync(string id)
        {
            // Shared by create and update to answer with the stored row.
            var rows = await PwaApiServer.QueryAsync<object>(
                $"SELECT {CustomerCols} FROM `customer` WHERE `id`='{PwaApiServer.Es(id)}' LIMIT 1;", MapCustomer);
            return rows.Count > 0 ? PwaApiServer.Ok(rows[0]) : PwaApiServer.Err(404, "Customer '" + id + "' not found");
        }

        // ------------------------------------------------------------------ settings

        /// <summary>
        /// `company.company` holds the business as JSON; a short non-JSON value is taken as the
        /// name itself.
        /// </summary>
        public static async Task<(int Code, string Body)> SettingsEndpoint()
        {
            // The newest company row is used.
            var json = await PwaApiServer.ScalarAsync("SELECT `company` FROM `company` ORDER BY `id` DESC LIMIT 1;");
            var name = "PelbeVan Service";
            string? address = null;
            string? phone = null;
            string? gst = null;
            try
            {
                // A null or non-JSON value throws here and is handled in the catch.
                var c = ParseJson(json);
                // Several key spellings are tried in turn; the default name stays when none is
                // present.
                name = (string?)c?["Name"] ?? (string?)c?["name"] ?? (string?)c?["company"] ?? name;
                address = (string?)c?["Address"] ?? (string?)c?["address"];
                phone = (string?)c?["Mobile"] ?? (string?)c?["Phone"] ?? (string?)c?["mobile"];
                gst = (string?)c?["GSTIN"] ?? (string?)c?["gstin"];
            }
            catch
            {
                // A short plain value (under 100 characters) is taken as the name; a longer one is
                // ignored.
                if (!string.IsNullOrWhiteSpace(json) && json.Length < 100) name = json;
            }
            // Everything except name, address, phone and GSTIN is fixed.
            return PwaApiServer.Ok(new
            {
                id = "settings",
                serviceCentreName = name,
                serviceCentreCode = "PELBEVAN-SVC",
                address = address,
                phone = phone,
                gstin = gst,
                currencySymbol = "₹",
                defaultTaxRatePermille = 0,
                defaultTurnaroundHours = 48,
                businessHoursStart = "09:00",
                businessHoursEnd = "20:00"
            });
        }

        // ------------------------------------------------------------------ sync

        /// <summary>Full snapshot: catalogue, customers and job cards, with the server's own
        /// clock as `serverTime`.</summary>
        private static async Task<(int, string)> SyncPull(string actorId)
        {
            // The snapshot holds the newest 2000 cards and up to 2000 non-disabled customers,
            // ordered by name. actorId is not used, and the attachments list is always empty.
            var rows = await CardRowsAsync("", 2000);
            var (typeIds, staffIds) = await LookupsAsync();
            var jobcards = rows.Select(r => MapCard(r, typeIds, staffIds)).ToList();
            var customers = await PwaApiServer.QueryAsync<object>(
                $"SELECT {CustomerCols} FROM `customer` WHERE `status` != 'Disabled' ORDER BY `Name` LIMIT 2000;", MapCustomer);
            return PwaApiServer.Ok(new
            {
                catalog = await CatalogAsync(),
                customers,
                jobcards,
                attachments = Array.Empty<object>(),
                serverTime = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss")
            });
        }

        private static async Task<(int, string)> SyncPush(string body, string actorId, string actorName)
        {
            // Items are handled in order and one by one. An item's error becomes its own rejection
            // and neither undoes nor stops the others.
            var req = ParseBody(body);
            var items = req["items"] as JArray ?? new JArray();
            var accepted = new List<string>();
            var rejected = new List<object>();
            var mappings = new List<object>();

            foreach (var item in items.OfType<JObject>())
            {
                var itemId = (string?)item["id"] ?? "";
                var entity = (string?)item["entity"] ?? "";
                var op = (string?)item["operation"] ?? "";
                var payload = item["payload"] as JObject ?? new JObject();
                try
                {
                    switch (entity)
                    {
                        case "jobcard":
                            if (op == "create")
                            {
                                var localId = (string?)payload["id"] ?? "";
                                // Payments queued offline become the advance: their amounts are
                                // summed and the first payment's method is used. For example, 300
                                // by Card and 200 Cash give an advance of 500 by Card.
                                var paymentsSent = (payload["payments"] as JArray ?? new JArray()).OfType<JObject>()
                                    .Sum(p => (double?)p["amount"] ?? 0);
                                var p = (JObject)payload.DeepClone();
                                p["localId"] = localId;
                                if (paymentsSent > 0) p["advance"] = new JObject { ["amount"] = paymentsSent, ["method"] = (string?)(payload["payments"] as JArray)?.First?["method"] ?? "Cash" };
                                // Goes through CreateEndpoint, so a replayed create finds the card
                                // by localId and returns it instead of creating another.
                                var (status, res) = await CreateEndpoint(p.ToString(Newtonsoft.Json.Formatting.None), actorId, actorName);
                                if (status != 200) { rejected.Add(new { itemId = itemId, message = ErrorTextOf(res) }); break; }
                                accepted.Add(itemId);
                                // remoteId is the job number the card received.
                                mappings.Add(new { itemId, entity, localId = localId, remoteId = (string?)ParseJson(res)?["id"] ?? "" });
                            }
                            else if (op == "update")
                            {
                                var localId = (string?)payload["id"] ?? "";
                                // An update finds the card by local id or job number.
                                var rows = await FindCardAsync(localId);
                                if (rows.Count == 0) { rejected.Add(new { itemId = itemId, message = "Job card '" + localId + "' is not on the server" }); break; }
                                var jobNo = (string?)rows[0].More["jobNo"] ?? localId;
                                // A queued move to a later billing stage re-bills before the card is patched.
                                var toDocType = (string?)payload["docType"];
                                // Only a forward move re-bills; an equal or earlier docType is
                                // ignored here rather than rejected.
                                if (toDocType != null && StageOf(toDocType) > StageOf(DocTypeOfTable((string?)rows[0].More["table"] ?? "")))
                                {
                                    var (ps, pr) = await PromoteAsync(jobNo, toDocType, actorId, actorName);
                                    if (ps != 200) { rejected.Add(new { itemId = itemId, message = ErrorTextOf(pr) }); break; }
                                }
                                var patched = await PatchCardAsync(jobNo, more =>
                                {
                                    // Status and technician name are written as sent, without the
                                    // checks in StatusEndpoint and TechnicianEndpoint. A null
                                    // technicianName leaves the technician as is, and "" clears
                                    // it.
                                    var pStatus = (string?)payload["status"];
                                    if (!string.IsNullOrWhiteSpace(pStatus)) more["status"] = pStatus;
                                    var pTech = (string?)payload["technicianName"];
                                    if (pTech != null) more["TechnisionName"] = pTech;
                                    // The shared editable fields are applied after status and
                                    // technician.
                                    ApplyEditable(more, payload, actorId, actorName);
                                });
                                if (patched == null) { rejected.Add(new { itemId = itemId, message = "Job card '" + jobNo + "' is not on the server" }); break; }
                                accepted.Add(itemId);
                                // A mapping is reported only when the client's id differs from the
                                // job number.
                                if (localId != jobNo) mappings.Add(new { itemId, entity, localId = localId, remoteId = jobNo });
                            }
                            else rejected.Add(new { itemId = itemId, message = DesktopOnly });
                            break;

                        case "customer":
                            if (op == "create")
                            {
                                var localId = (string?)payload["id"] ?? "";
                                var (status, res) = await CustomerCreateEndpoint(payload.ToString(Newtonsoft.Json.Formatting.None));
                                if (status != 200) { rejected.Add(new { itemId = itemId, message = ErrorTextOf(res) }); break; }
                                accepted.Add(itemId);
                                var remoteId = (string?)ParseJson(res)?["id"] ?? "";
                                // A mapping is added only when the server chose a different id.
                                if (remoteId.Length > 0 && remoteId != localId) mappings.Add(new { itemId, entity, localId = localId, remoteId = remoteId });
                            }
                            else if (op == "update")
                            {
                                // The update result is not inspected; the item is accepted
                                // whatever it returned.
                                await CustomerUpdateEndpoint((string?)payload["id"] ?? "", payload.ToString(Newtonsoft.Json.Formatting.None));
                                accepted.Add(itemId);
                            }
                            else rejected.Add(new { itemId = itemId, message = $"'{entity}' {op} is not accepted from the PWA — use PelbeVan desktop." });
                            break;

                        case "attachment":
                            if (op == "delete")
                            {
                                // Accepted even when no card holds the attachment.
                                await DeleteAttachmentAnywhereAsync((string?)payload["id"] ?? "");
                                accepted.Add(itemId);
                            }
                            else rejected.Add(new { itemId = itemId, message = $"'{entity}' {op} is not accepted from the PWA — use PelbeVan desktop." });
                            break;

                        default:
                            rejected.Add(new { itemId = itemId, message = $"'{entity}' {op} is not accepted from the PWA — use PelbeVan desktop." });
                            break;
                    }
                }
                catch (Exception ex)
                {
                    rejected.Add(new { itemId = itemId, message = ex.Message });
                }
            }

            // Rejected items carry their error message. serverJobCards is always empty, so clients
            // get server-side changes through SyncPull.
            return PwaApiServer.Ok(new { acceptedItemIds = accepted, rejectedItems = rejected, serverJobCards = Array.Empty<object>(), idMappings = mappings });
        }

        private static string ErrorTextOf(string json)
        {
            // Returns the message property when the body parses as an object that has one,
            // otherwise the body unchanged.
            try { return (string?)ParseJson(json)?["message"] ?? json; }
            catch { return json; }
        }
    }
}

/*
 * Serves the job-card web app's routes from the desktop database. HandleAsync sends each method
 * and path to an endpoint. Reads load card JSON from `jobcard.moredetails`, join the bill's PayX
 * totals and live bill lines, and map each row to the app's card shape. Billing writes (create,
 * promotion, re-lining an estimate) take numbers from the `invoiceno` counters, insert line,
 * moredetails and poslog rows, and disable the superseded document. Card edits all go through
 * PatchCardAsync, which re-reads the newest card JSON, applies the change, turns photo field
 * entries into paths, stamps pwa.updatedAt and writes it back. Photos are stored as files and
 * tracked both in pwa.attachments and in File Upload field values, and SyncPush replays offline
 * changes through the same endpoint methods.
 */
using ZendeRix.Models;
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

namespace ZendeRix.Helper
{
    /// <summary>
    /// Desktop side of the PelbeVan Job Cards PWA — the /v1/jobcards, /v1/customers and /v1/settings
    /// endpoints on the same local API server the staff POS PWA uses.
    ///
    /// A job card is a row in `jobcard` (its JSON in `moredetails`); its billing document is an
    /// estimate, a sales order or a final invoice written into `estimate`, `orders` or
    /// `sales_items`, with the bill's totals in `moredetails`. The PWA keeps its own fields under
    /// a "pwa" key inside the card's JSON.
    ///
    /// Billing moves Estimate → Sales Order → Final Invoice only. Each promotion writes the new
    /// document and disables the previous one (BillStatus='Disable'), and the card points at the
    /// newest document.
    /// </summary>
    public static class PwaJobcardApi
    {
        /// <summary>
        /// Shared refusal text. It is returned with 501 for the payments and cancel sub-routes, and
        /// it is the rejection reason SyncPush gives for any job-card operation other than create
        /// or update.
        /// </summary>
        private const string DesktopOnly =
            "This changes the job card's billing document (estimate/order) and its ledger entries — do it on PelbeVan desktop.";
        /// <summary>
        /// Returned with 400 whenever a final invoice would be written with no lines, both when a
        /// card is created as a Sale and when a card is promoted to Sale.
        /// </summary>
        private const string SaleNeedsItems =
            "A final invoice needs at least one item — add the work done, or raise it as an estimate or sales order instead.";

        /// <summary>CustomerCols read straight off the customer table, no join needed.</summary>
        private const string CustomerCols =
            "`id`,`Name`,`MobNo`,`address`,`GSTIN`,`Credit`,`moredetails`,`updated_at`";

        /// <summary>Document stages, in the order billing moves through them.</summary>
        private const int Estimate = 0;
        /// <summary>
        /// PromoteAsync, UpdateEndpoint and SyncPush compare these numbers with &lt; and &gt;, so
        /// they rely on Estimate &lt; Order &lt; Sale. StageOf returns -1 for any docType outside
        /// the three.
        /// </summary>
        private const int Order = 1;
        private const int Sale = 2;

        /// <summary>
        /// DbOptionSources — the database tables an "[Options] from [Database]" picker can be fed
        /// from, keyed by the field's "dbdatas" value: id column, name column and table.
        /// </summary>
        private static readonly Dictionary<string, (string Id, string Name, string Table)> DbOptionSources =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Customer"] = ("id", "Name", "customer"),
                ["Supplier"] = ("SupplierId", "Supplier", "supplier"),
                ["Staff"] = ("idstaff_register", "fname_staff", "staff_register"),
            };

        /// <summary>
        /// Image MIME types and the extension an uploaded photo is stored under. An upload whose
        /// MIME type is unknown is stored as ".bin".
        /// </summary>
        private static readonly Dictionary<string, string> ImageTypes =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["image/jpeg"] = ".jpg",
                ["image/png"] = ".png",
                ["image/webp"] = ".webp",
                ["image/gif"] = ".gif",
                ["image/heic"] = ".heic",
                ["image/heif"] = ".heif"
            };

        /// <summary>
        /// DateParseHandling.None keeps date-like strings such as date, updatedAt and event times
        /// as plain strings, so they are written back exactly as read rather than re-serialised as
        /// DateTime. Malformed text, or JSON that is an array rather than an object, throws;
        /// callers that want an empty object catch it themselves.
        /// </summary>
        private static JObject ParseJson(string raw)
        {
            using var jr = new JsonTextReader(new StringReader(raw))
            {
                DateParseHandling = DateParseHandling.None
            };
            return JObject.Load(jr);
        }

        /// <summary>
        /// An empty or whitespace body becomes an empty object, so every field reads as null and
        /// each endpoint falls back to its own defaults. A non-empty body that is not a JSON object
        /// throws out of the endpoint.
        /// </summary>
        private static JObject ParseBody(string body) => string.IsNullOrWhiteSpace(body) ? new JObject() : ParseJson(body);

        // ===== Routing ============================================================================

        public static async Task<(int, string)> HandleAsync(
            string method, string path, string[] seg, string query,
            string body, string actorId, string actorName)
        {
            // --- Catalog ------------------------------------------------------------------------
            if (method == "GET" && path == "/v1/jobcards/catalog")
                return await CatalogEndpoint();

            // --- Job cards ----------------------------------------------------------------------
            if (method == "GET" && path == "/v1/jobcards")
                return await ListEndpoint(query, actorId);
            // Creating a card also writes its first billing document, so this route allocates a
            // job number and a document number.
            if (method == "POST" && path == "/v1/jobcards")
                return await CreateEndpoint(body, actorId, actorName);
            // Fixed path — must come before every /v1/jobcards/{id} branch.
            if (method == "GET" && path == "/v1/jobcards/payment-methods")
                return await PaymentMethodsEndpoint(PwaApiServer.GetQueryParam(query, "customerId"), actorId);
            // Bank accounts for the PWA's Bank payment pickers — fixed path, read-only.
            if (method == "GET" && path == "/v1/payment/banks")
                return await PwaApiServer.PaymentBanksEndpoint();

            // Any path whose second segment is jobcards and that has a third segment lands here.
            // seg[2] is the card id (a jobNo, or for most routes the app's localId) and seg[3], if
            // present, is the sub-route. An unmatched sub-route returns 404 inside this block, so
            // no later branch sees such a path. For the same reason the fixed catalog and
            // payment-methods paths are matched above.
            if (seg.Length >= 3 && seg[1] == "jobcards")
            {
                // The id is URL-decoded before use, so a job number with reserved characters
                // arrives percent-encoded and is compared decoded.
                var id = Uri.UnescapeDataString(seg[2]);
                var sub = seg.Length > 3 ? seg[3] : "";

                // GET and the plain PATCH resolve the id through FindCardAsync, so a localId works
                // for them. The status and technician routes pass the id to PatchCardAsync, which
                // matches jobNo only.
                if (method == "GET" && sub == "") return await GetEndpoint(id);
                if (method == "PATCH" && sub == "") return await UpdateEndpoint(id, body, actorId, actorName);
                if (method == "PATCH" && sub == "status") return await StatusEndpoint(id, body, actorId, actorName);
                if (method == "PATCH" && sub == "technician") return await TechnicianEndpoint(id, body, actorId, actorName);

                // A DELETE needs the attachment id as a fifth segment. It is decoded here and
                // checked with IsSafeId inside the endpoint.
                if (method == "DELETE" && sub == "attachments" && seg.Length > 4)
                    return await DeleteAttachmentEndpoint(id, Uri.UnescapeDataString(seg[4]));

                // Payments and cancellation change the billing document — desktop only.
                if (sub == "payments" || sub == "cancel") return PwaApiServer.Err(501, DesktopOnly);

                // Only PUT replaces the bill lines; any other method on items falls through to the
                // 404 below.
                if (method == "PUT" && sub == "items") return await ItemsEndpoint(id, body, actorId, actorName);
                return PwaApiServer.Err(404, "Unknown job-card endpoint " + path);
            }

            // --- Job-card pickers ----------------------------------------------------------------
            if (method == "GET" && path == "/v1/items")
                return await ItemSearchEndpoint(PwaApiServer.GetQueryParam(query, "q"));
            // GET takes an optional q filter; with none, it lists every customer that is not
            // disabled, up to 2000.
            if (method == "GET" && path == "/v1/customers")
                return await CustomersEndpoint(PwaApiServer.GetQueryParam(query, "q"));
            if (method == "POST" && path == "/v1/customers")
                return await CustomerCreateEndpoint(body);
            // seg.Length == 3 limits this to /v1/customers/{id}; deeper customer paths fall
            // through to the final 404.
            if (method == "PATCH" && seg.Length == 3 && seg[1] == "customers")
                return await CustomerUpdateEndpoint(Uri.UnescapeDataString(seg[2]), body);

            // --- Service-centre settings ----------------------------------------------------------
            if (method == "GET" && path == "/v1/settings")
                return await SettingsEndpoint();
            // The app can read the settings but not change them; every PATCH is refused with 501.
            if (method == "PATCH" && path == "/v1/settings")
                return PwaApiServer.Err(501, "Service-centre settings are managed on PelbeVan desktop.");

            // --- Noops kept so older app builds do not log errors --------------------------------
            if (method == "GET" && path == "/v1/notifications")
                return PwaApiServer.Ok(Array.Empty<object>());
            // Any POST under notifications is answered with an empty 204 and nothing is stored.
            if (method == "POST" && seg.Length >= 3 && seg[1] == "notifications")
                return (204, "");

            // --- Sync (whole-list pull + idempotent push) ------------------------------------------
            if (method == "GET" && path == "/v1/sync/pull")
                return await SyncPull(actorId);
            // A push carries an items array of queued operations and is answered with accepted,
            // rejected and mapping lists.
            if (method == "POST" && path == "/v1/sync/push")
                return await SyncPush(body, actorId, actorName);

            // Anything not matched above, including unknown methods on known paths outside the
            // jobcards block, ends here.
            return PwaApiServer.Err(404, "Unknown endpoint " + path);
        }

        // ===== Catalog ============================================================================

        /// <summary>Desktop fieldmaker "UiType" → the PWA fields/* widget set.</summary>
        private static string MapUiType(string desktop)
        {
            // An unknown desktop widget name, including an empty one, falls back to a plain text
            // box. The FileUpload, ComboBox and NestedComboBox results are tested by name
            // elsewhere, so changing those spellings changes photo handling and option feeding.
            return desktop switch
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
                "Lock Pattern" => "LockPattern",
                _ => "Text"
            };
        }

        /// <summary>
        /// Classify a desktop status name into one of the six workflow buckets. The desktop has no
        /// category field, so map by name keyword: cancel/reject/void = Cancelled,
        /// deliver/close/complete/handover = Closed, the first status = Intake, ready/done/finish =
        /// Ready, hold/wait/pending = Hold, work keywords = InProgress, received/open/new = Intake,
        /// the last status = Closed, otherwise InProgress.
        /// </summary>
        private static string StatusCategory(string name, int index, int count)
        {
            // The checks run in a fixed order and the first match wins, so cancel and close words
            // beat position: a first status named Cancelled is Cancelled, not Intake. With the
            // default workflow, Received (index 0) is Intake, In Progress InProgress, On Hold
            // Hold, Ready Ready, Delivered Closed and Cancelled Cancelled.
            var n = (name ?? "").ToLowerInvariant();
            if (n.Contains("cancel") || n.Contains("reject") || n.Contains("void")) return "Cancelled";
            if (n.Contains("deliver") || n.Contains("closed") || n.Contains("complete") ||
                n.Contains("handover") || n.Contains("handed")) return "Closed";
            if (index == 0) return "Intake";
            // Ready words are tested before work words, so Service Done becomes Ready, not
            // InProgress. The hold test matches part anywhere, so Parts Ordered becomes Hold.
            if (n.Contains("ready") || n.Contains("done") || n.Contains("finish")) return "Ready";
            if (n.Contains("hold") || n.Contains("wait") || n.Contains("pending") ||
                n.Contains("spare") || n.Contains("part") || n.Contains("approval")) return "Hold";
            if (n.Contains("progress") || n.Contains("ongoing") || n.Contains("work") ||
                n.Contains("repair") || n.Contains("service") || n.Contains("diagnos") ||
                n.Contains("assign")) return "InProgress";
            if (n.Contains("receiv") || n.Contains("open") || n.Contains("new") ||
                n.Contains("intake") || n.Contains("book")) return "Intake";
            // A name with no keyword falls back on its position in the sorted list: the last
            // status is Closed, and any middle one is InProgress.
            if (index == count - 1) return "Closed";
            return "InProgress";
        }

        /// <summary>
        /// One job-card type from pelbevan_pref. Id is the row id, More is its parsed JSON (the
        /// Data field template and the Intake flags), and Name is the jobcardtype inside that JSON.
        /// </summary>
        private sealed class TypeRow { public string Id = ""; public string Name = ""; public JObject More = new(); }

        /// <summary>
        /// The bill resolved from the PWA's payment request. Method is the bill's single mode
        /// (cash/card/upi/bank/due) or "part" for a split; Due is the part left on the customer's
        /// account.
        /// </summary>
        private sealed class JobBill
        {
            /// <summary>
            /// Paid is the amount the invoice records as settled, including anything paid earlier.
            /// Due is the part left on the customer's account, and it is the value
            /// CreditProblemAsync checks.
            /// </summary>
            public double Paid;
            public double Due;
            /// <summary>
            /// Holds the parsed bank line or split lines. It stays null for cash, card, upi and due
            /// bills, and ApplyBill reads it only for bank and part.
            /// </summary>
            public PwaApiServer.BillPaymentDetails Details;
            /// <summary>The bill's single mode (cash/card/upi/bank/due) or "part" for a multi-method bill.</summary>
            public string Method = "";
        }

        /// <summary>
        /// Rows come in id order, and that order becomes each type's sortOrder in the catalog. A
        /// row whose moredetails is not valid JSON still appears, with an empty More and an empty
        /// name.
        /// </summary>
        private static async Task<List<TypeRow>> TypeRowsAsync()
        {
            return await PwaApiServer.QueryAsync("SELECT `id`,`moredetails` FROM `pelbevan_pref` WHERE `mode`='jobcard' ORDER BY `id`;",
                r =>
                {
                    var t = new TypeRow { Id = PwaApiServer.S(r, "id") };
                    var more = PwaApiServer.S(r, "moredetails");
                    if (ZendeRixHelper.IsValidJson(more))
                    {
                        try { t.More = ParseJson(more); } catch { /* keep empty */ }
                    }
                    // Cards store this same name in JobCardMd.jobcardtype, so LookupsAsync and
                    // CreateEndpoint match types on it.
                    t.Name = (string?)t.More["jobcardtype"] ?? "";
                    return t;
                });
        }

        /// <summary>
        /// A field is fed from a table only when it maps to ComboBox and its datafrom is Database
        /// (case-insensitive). A nested combo never qualifies.
        /// </summary>
        private static bool IsDbCombo(JObject f) =>
            MapUiType((string?)f["UiType"] ?? "") == "ComboBox" &&
            string.Equals((string?)f["datafrom"], "Database", StringComparison.OrdinalIgnoreCase);

        private static string DbComboSource(JObject f) => (string?)f["dbdatas"] ?? "";

        /// <summary>
        /// Read the option lists of the distinct database tables "[Options] from [Database]"
        /// fields (across all job-card types) point at, keyed by the dbdatas source name,
        /// restricted to non-disabled rows.
        /// </summary>
        private static async Task<Dictionary<string, List<object>>> DbOptionListsAsync(IEnumerable<TypeRow> types)
        {
            // Sources go into a case-insensitive set first, so any number of fields pointing at
            // Customer still cost one query. A source name not in DbOptionSources is dropped here,
            // and that field gets an empty option list.
            var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in types)
            {
                if (t.More["Data"] is JArray data)
                    foreach (var f in data.OfType<JObject>())
                    {
                        if (!IsDbCombo(f)) continue;
                        var src = DbComboSource(f);
                        if (src.Length > 0 && DbOptionSources.ContainsKey(src))
                            needed.Add(src);
                    }
            }

            var lists = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var src in needed)
            {
                // Table and column names in this SQL come only from DbOptionSources, because
                // needed holds only keys found in that dictionary; nothing from the field JSON
                // reaches the statement.
                var qd = DbOptionSources[src];
                var opts = await PwaApiServer.QueryAsync(
                    $"SELECT `{qd.Id}`,`{qd.Name}` FROM `{qd.Table}` WHERE `status` <> 'Disabled' ORDER BY `{qd.Name}` ASC;",
                    r => (object)new { id = PwaApiServer.S(r, qd.Id), name = PwaApiServer.S(r, qd.Name) });
                lists[src] = opts;
            }
            return lists;
        }

        /// <summary>
        /// Builds one catalog type. sortOrder is the type's position in TypeRowsAsync's id order,
        /// and dbOptions is the shared map from DbOptionListsAsync, looked up per field.
        /// </summary>
        private static object MapType(TypeRow row, int sortOrder,
                                      IReadOnlyDictionary<string, List<object>> dbOptions)
        {
            var fields = new List<object>();
            if (row.More["Data"] is JArray data)
            {
                int i = 0;
                foreach (var f in data.OfType<JObject>())
                {
                    // Each field is classified once, and that result decides nested handling, the
                    // option source and the widget type the app renders.
                    var ui = MapUiType((string?)f["UiType"] ?? "");

                    var listitems = new List<(string Name, string Parent, int Level)>();
                    if (f["Listitems"] is JArray items)
                        foreach (var li in items.OfType<JObject>())
                        {
                            // List entries without a name are dropped; a missing parent becomes
                            // empty and a missing level becomes 0, which mark a top-level entry.
                            var name = (string?)li["Name"];
                            if (!string.IsNullOrWhiteSpace(name))
                                listitems.Add((name, (string?)li["parent"] ?? "", (int?)li["level"] ?? 0));
                        }

                    // For a nested combo, options lists only the top-level names (empty parent)
                    // and tree carries every entry with its parent and level, so the app can build
                    // the cascade. A flat combo sends all names as options and an empty tree.
                    bool nested = ui == "NestedComboBox";
                    var options = listitems.Where(n => !nested || n.Parent.Length == 0).Select(n => n.Name).ToList();
                    var tree = nested
                        ? listitems.Select(n => (object)new { value = n.Name, parent = n.Parent, level = n.Level }).ToList()
                        : new List<object>();

                    // Options-from-Database combos carry their option list (id + name rows read
                    // off the target table) plus the table name.
                    var dbOptionsList = IsDbCombo(f) && dbOptions.TryGetValue(DbComboSource(f), out var opts) ? opts : new List<object>();

                    // Size is multiplied by three and clamped into a 12-column grid. Size 3 or
                    // absent gives 9, Size 2 gives 6, Size 5 gives 15 and becomes 12, and Size 0
                    // gives 0 and becomes 1.
                    var size = (int?)f["Size"] ?? 3;
                    size = Math.Clamp(size * 3, 1, 12);

                    fields.Add(new
                    {
                        id = (string?)f["UniqueID"] ?? ("field-" + i),
                        label = (string?)f["Head"] ?? "",
                        type = ui,
                        placeholder = (string?)f["Description"],
                        defaultValue = (string?)f["Default"],
                        required = (bool?)f["Mandatory"] ?? false,
                        options,
                        tree,
                        dbOptions = dbOptionsList,
                        dbTable = IsDbCombo(f) ? DbComboSource(f) : null,   // desktop "datafrom Database": the target table
                        columns = size,
                        sortOrder = i
                    });
                    // i counts every field object, so sortOrder and the field-i fallback id follow
                    // the field's position in Data.
                    i++;
                }
            }

            // A type without an Intake object asks for none of the optional intake inputs, because
            // Wants defaults each flag to false.
            var intake = row.More["Intake"] as JObject ?? new JObject();
            bool Wants(string key) => (bool?)intake[key] ?? false;

            return new
            {
                id = row.Id,
                name = row.Name,
                description = (string?)null,
                icon = (string?)null,
                category = (string?)null,
                fields,
                intake = new
                {
                    asset = Wants("Asset"),
                    promisedAt = Wants("PromisedAt"),
                    complaint = Wants("Complaint"),
                    priority = Wants("Priority"),
                    technician = Wants("Technician"),
                    diagnosis = Wants("Diagnosis"),
                    resolution = Wants("Resolution"),
                    findings = Wants("Findings")
                },
                active = true,
                sortOrder
            };
        }

        /// <summary>
        /// Reads the status workflow and returns it sorted by Ord, with each status's category and
        /// terminal flag attached.
        /// </summary>
        private static async Task<List<object>> StatusesAsync()
        {
            // The newest pelbevan_pref row wins when several exist.
            var raw = await PwaApiServer.ScalarAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='jobcardstatus' ORDER BY `id` DESC LIMIT 1;");

            // A status without an Ord takes its position among the statuses parsed so far; one
            // without isActive counts as active. Entries with a blank Status name are skipped.
            var parsed = new List<(string Name, int Ord, bool Active)>();
            if (ZendeRixHelper.IsValidJson(raw))
            {
                try
                {
                    if (ParseJson(raw)["Data"] is JArray data)
                        foreach (var o in data.OfType<JObject>())
                        {
                            var n = (string?)o["Status"] ?? "";
                            if (!string.IsNullOrWhiteSpace(n))
                                parsed.Add((n, (int?)o["Ord"] ?? parsed.Count, (bool?)o["isActive"] ?? true));
                        }
                }
                catch { /* fall through to the default workflow */ }
            }

            // An empty or unreadable workflow falls back to a fixed six-step list, so the catalog
            // always has at least one status and CreateEndpoint always has an opening status.
            if (parsed.Count == 0)
            {
                parsed = new List<(string, int, bool)>
                {
                    ("Received", 0, true), ("In Progress", 1, true), ("On Hold", 2, true),
                    ("Ready", 3, true), ("Delivered", 4, true), ("Cancelled", 5, true)
                };
            }

            // OrderBy is stable, so statuses with equal Ord keep their JSON order.
            // StatusCategory's first and last checks use this sorted index.
            parsed = parsed.OrderBy(p => p.Ord).ToList();
            var result = new List<object>();
            for (int i = 0; i < parsed.Count; i++)
            {
                // The status name doubles as its id. Cards store the name, and ListEndpoint
                // filters on it, so the name is the value that joins cards to the catalog.
                result.Add(new
                {
                    id = parsed[i].Name,
                    name = parsed[i].Name,
                    sortOrder = parsed[i].Ord,
                    category = StatusCategory(parsed[i].Name, i, parsed.Count),
                    isTerminal = StatusCategory(parsed[i].Name, i, parsed.Count) is "Closed" or "Cancelled"
                });
            }
            return result;
        }

        /// <summary>
        /// One active staff member: the register id, first and last name joined and trimmed, and
        /// the role from PwaApiServer.MapRole.
        /// </summary>
        private sealed class StaffRow { public string Id = ""; public string Name = ""; public string Role = ""; }

        /// <summary>
        /// Active staff. pickerOnly limits the list to the staff the branch scope makes visible for
        /// the technician picker; name lookups pass false so any active technician resolves.
        /// </summary>
        private static async Task<List<StaffRow>> StaffAsync(bool pickerOnly = false) =>
            await PwaApiServer.QueryAsync(
                "SELECT `idstaff_register`,`fname_staff`,`lname_staff`,`job_staff` FROM `staff_register` WHERE `status`='Active'"
                + (pickerOnly ? PelbeVanBranchScope.MasterAnd("staff", "`outlet_id`") : "") + " ORDER BY `fname_staff`;",
                r => new StaffRow
                {
                    Id = PwaApiServer.S(r, "idstaff_register"),
                    Name = (PwaApiServer.S(r, "fname_staff") + " " + PwaApiServer.S(r, "lname_staff")).Trim(),
                    Role = PwaApiServer.MapRole("", PwaApiServer.S(r, "job_staff"))
                });

        /// <summary>
        /// The user- prefix is the form staff ids take on the wire. CreateEndpoint and
        /// TechnicianEndpoint strip it before matching idstaff_register, and MapCard and AddEvent
        /// add it back.
        /// </summary>
        private static object MapStaff(StaffRow s) => new
        {
            id = "user-" + s.Id,
            name = s.Name,
            role = s.Role,
            username = "",
            email = "",
            phone = "",
            avatar = "",
            active = true
        };

        /// <summary>
        /// The picker uses branch-scoped staff, while card name lookups use the parameterless
        /// StaffAsync, which is not scoped. A card can therefore show a technician who is not in
        /// the picker.
        /// </summary>
        private static async Task<object> CatalogAsync()
        {
            var types = await TypeRowsAsync();
            var statuses = await StatusesAsync();
            var staff = (await StaffAsync(pickerOnly: true)).Select(MapStaff).ToList();
            // Option lists are read after the types, because only the sources their fields name
            // are queried.
            var dbOptions = await DbOptionListsAsync(types);
            return new
            {
                types = types.Select((t, i) => MapType(t, i, dbOptions)).ToList(),
                statuses,
                staff
            };
        }

        /// <summary>
        /// Same catalog that SyncPull embeds under catalog, returned on its own.
        /// </summary>
        private static async Task<(int, string)> CatalogEndpoint() => PwaApiServer.Ok(await CatalogAsync());

        // ===== Job cards ==========================================================================

        private sealed class CardRow
        {
            /// <summary>
            /// InvTotal and Paid come from the bill's moredetails PayX, Reminder from
            /// Orderx.RemDate, and Mobile and CustomerName from the customer row. Each is 0 or
            /// empty when its join finds nothing.
            /// </summary>
            public double InvTotal;
            public double Paid;
            public JObject More = new();
            public string Mobile = "";
            public string CustomerName = "";
            public string Reminder = "";
            /// <summary>
            /// Filled by AttachLinesAsync after the query. It stays empty for a card with no
            /// document number, an unknown table, or no live lines.
            /// </summary>
            public List<object> Items = new();
        }

        /// <summary>
        /// The document number the job card's bill lines are stored under: a sales order keeps
        /// the job number, an estimate or final invoice its own document number.
        /// </summary>
        private static string DocRefOf(JObject more)
        {
            // For a card whose table is orders and whose jobNo is 46, the lines sit under 46; for
            // an estimate with invNo E12 they sit under E12. CardRowsAsync's docRefSql makes the
            // same choice in SQL, and the two must agree for totals and lines to belong to the
            // same bill.
            var table = ((string?)more["table"] ?? "").Trim();
            var no = string.Equals(table, "orders", StringComparison.OrdinalIgnoreCase)
                ? (string?)more["jobNo"] ?? ""
                : (string?)more["invNo"] ?? "";
            return no.Trim();
        }

        /// <summary>
        /// The job card's document table: "sales_items" (a final invoice), "orders" (a sales
        /// order) or "estimate" (a quote); anything else yields "".
        /// </summary>
        private static string DocTableOf(JObject more)
        {
            // Only the three known table names pass, because AttachLinesAsync splices the result
            // into SQL as a table name. The comparison is case-sensitive, unlike DocRefOf's orders
            // test.
            var table = ((string?)more["table"] ?? "").Trim();
            return table == "estimate" || table == "orders" || table == "sales_items" ? table : "";
        }

        /// <summary>
        /// Reads JobCardMd.jobcardtype; MapLines and DocLinesAsync use it to recognise a line that
        /// only repeats the type's name.
        /// </summary>
        private static string TypeNameOf(JObject more) =>
            (string?)(more["JobCardMd"] as JObject)?["jobcardtype"] ?? "";

        /// <summary>
        /// Read one key out of the card's own moredetails JSON server side. The CASE guard makes a
        /// row whose moredetails is not valid JSON yield NULL for that key instead of failing the
        /// whole query.
        /// </summary>
        internal static string JCard(string key) =>
            "(CASE WHEN JSON_VALID(j.`moredetails`) THEN j.`moredetails`->>'$." + key + "' ELSE NULL END)";

        /// <summary>Same read over `moredetails` — it holds the bill's own "PayX" totals.</summary>
        private static string MDet(string key) =>
            "(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$." + key + "' ELSE NULL END)";

        /// <summary>
        /// Fetch the job card rows matching a SQL predicate, with the bill's totals and the
        /// customer's mobile and name joined in.
        /// </summary>
        private static async Task<List<CardRow>> CardRowsAsync(string where, int limit)
        {
            // docRefSql repeats DocRefOf in SQL: a sales order's moredetails row is keyed by
            // jobNo, and the other stages by invNo.
            var docRefSql = $"(CASE WHEN {JCard("table")} = 'orders' THEN {JCard("jobNo")} ELSE {JCard("invNo")} END)";
            // Paid prefers PayX.TPaid and falls back to TAdv, the key an order's advance goes to,
            // so an advance on a sales order shows as paid. where is appended right after
            // JSON_VALID, so callers pass a predicate starting with AND, or nothing. Rows come
            // newest first by the card's date string, then by row id, capped at limit.
            var cards = await PwaApiServer.QueryAsync(
                "SELECT j.`moredetails` AS Card, "
                + "COALESCE(" + MDet("PayX.invTotal") + ", 0) AS InvTotal, "
                + $"COALESCE({MDet("PayX.TPaid")}, {MDet("PayX.TAdv")}, 0) AS Paid, "
                + "COALESCE(" + MDet("Orderx.RemDate") + ", '') AS Reminder, "
                + "COALESCE(c.`MobNo`, '') AS Mobile, COALESCE(c.`Name`, '') AS CustomerName "
                + "FROM `jobcard` j "
                + "LEFT JOIN `moredetails` m ON m.`RefNo` = " + docRefSql
                + "   AND m.`Table` = " + JCard("table") + " AND m.`mode` = 'JobCard' LEFT JOIN `customer` c ON c.`id` = " + JCard("cusid")
                + " WHERE JSON_VALID(j.`moredetails`) " + where
                + " " + $"ORDER BY {JCard("date")} DESC, j.`id` DESC LIMIT {limit};",
                r =>
                {
                    // Numbers and strings are read through PwaApiServer.D and S; a null join
                    // column arrives already COALESCEd to 0 or an empty string.
                    var row = new CardRow
                    {
                        InvTotal = PwaApiServer.D(r, "InvTotal"),
                        Paid = PwaApiServer.D(r, "Paid"),
                        Mobile = PwaApiServer.S(r, "Mobile"),
                        CustomerName = PwaApiServer.S(r, "CustomerName"),
                        Reminder = PwaApiServer.S(r, "Reminder")
                    };
                    var json = PwaApiServer.S(r, "Card");
                    // JSON_VALID already filters out rows that are not JSON, so this catch only
                    // covers valid JSON that is not an object; such a card keeps an empty More.
                    try { row.More = ParseJson(json); } catch { /* keep empty */ }
                    return row;
                });

            // Lines are attached after all rows are read, so one query serves every card in the
            // list.
            await AttachLinesAsync(cards);
            return cards;
        }

        /// <summary>
        /// One bill line exactly as stored, before placeholder filtering and before mapping to the
        /// app's shape.
        /// </summary>
        private sealed class RawLine
        {
            // Which table a row came from — the lines of all three bill tables are pooled in one query.
            public string Table = "";
            public string DocNo = "", ItemId = "", Name = "", Notes = "", More = "";
            public int Slno;
            /// <summary>
            /// Disc is the stored discount amount, not a percentage; MapLines converts it.
            /// </summary>
            public double Qty, Rate, Disc;
        }

        /// <summary>
        /// One bill line as it is written or carried forward. Quantity, rate and a percentage
        /// discount are stored, and the amounts are derived from them.
        /// </summary>
        private sealed class DocLine
        {
            public string Name = "", ItemId = "", Notes = "";
            public bool IsService = true;
            public double Qty = 1, Rate;
            /// <summary>Percentage off the line, typed by the user.</summary>
            public double DiscountPercent;
            /// <summary>Placeholder row of the bill, not real work.</summary>
            public bool Placeholder;
            /// <summary>Complimentary/FOC part.</summary>
            public bool Foc;
            /// <summary>
            /// Gross line value, rounded to cents. Foc does not zero it, so a free-of-charge line
            /// still counts its rate here.
            /// </summary>
            public double Amount => Math.Round(Qty * Rate, 2);
            /// <summary>
            /// The amount and the discount are each rounded in turn. Qty 3 at 33.333 gives 99.999,
            /// which rounds to 100.00; a 12.5 percent discount takes 12.50, leaving 87.50.
            /// </summary>
            public double NetAmount => Math.Round(Amount - Math.Round(Amount * DiscountPercent / 100.0, 2), 2);
        }

        /// <summary>Attach each card's own bill lines, fetching every bill in one query.</summary>
        private static async Task AttachLinesAsync(List<CardRow> cards)
        {
            // Document numbers are grouped by table, so each table gets one SELECT with an IN
            // list. Cards with no known table or no number are skipped and keep an empty Items.
            var billNos = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var c in cards)
            {
                var table = DocTableOf(c.More);
                var no = DocRefOf(c.More);
                if (table.Length == 0 || no.Length == 0) continue;
                if (!billNos.TryGetValue(table, out var set)) billNos[table] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(no);
            }
            // With no documents no query is made, which also avoids building a UNION from zero
            // SELECTs.
            if (billNos.Count == 0) return;

            // One SELECT per bill table, disabled documents left out.
            var selects = billNos.Select(p =>
                $"SELECT '{p.Key}' AS `SrcTable`,`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Disc`,`Tx`,`moredetails`,`InvoiceNo` "
                + $"FROM `{p.Key}` WHERE `invoicetype`='JobCard' AND COALESCE(`BillStatus`,'') != 'Disable' "
                + $"AND `InvoiceNo` IN ({string.Join(",", p.Value.Select(d => "'" + PwaApiServer.Es(d) + "'"))})");

            // Each SELECT tags its rows with a literal SrcTable, so rows from the UNION ALL can be
            // told apart. The table name spliced into each SELECT is one of the three names
            // DocTableOf admits.
            var rows = await PwaApiServer.QueryAsync($"{string.Join(" UNION ALL ", selects)};", r =>
            {
                // A slno that is not numeric becomes 0 and sorts ahead of the numbered lines.
                int.TryParse(PwaApiServer.S(r, "slno"), out var slno);
                return new RawLine
                {
                    Table = PwaApiServer.S(r, "SrcTable"),
                    DocNo = PwaApiServer.S(r, "InvoiceNo"),
                    Slno = slno,
                    ItemId = PwaApiServer.S(r, "ItemID"),
                    Name = PwaApiServer.S(r, "Item"),
                    Qty = PwaApiServer.D(r, "Qty"),
                    Rate = PwaApiServer.D(r, "Price"),
                    Disc = PwaApiServer.D(r, "Disc"),
                    Notes = PwaApiServer.S(r, "Tx"),
                    More = PwaApiServer.S(r, "moredetails")
                };
            });

            // Keys look like orders :: 46. The separator keeps table and number apart, and the
            // lines within one bill are ordered by slno.
            var byBill = rows.GroupBy(l => l.Table + " :: " + l.DocNo)
                             .ToDictionary(g => g.Key, g => g.OrderBy(l => l.Slno).ToList(), StringComparer.Ordinal);
            foreach (var c in cards)
            {
                var table = DocTableOf(c.More);
                var no = DocRefOf(c.More);
                // The key is rebuilt with DocTableOf and DocRefOf, so it matches only when the
                // card points at the same table and number the lines were grouped under.
                if (table.Length != 0 && no.Length != 0 && byBill.TryGetValue(table + " :: " + no, out var lines))
                    c.Items = MapLines(lines, TypeNameOf(c.More));
            }
        }

        /// <summary>
        /// Map raw bill lines to the PWA's line shape. A zero-priced placeholder line, or one that
        /// only repeats the job card type's name, is not real work and is skipped.
        /// </summary>
        private static List<object> MapLines(List<RawLine> lines, string typeName)
        {
            // A zero-rate line that is not free of charge is dropped when its moredetails flags it
            // as placeholder, or when it has no notes and its name equals the type name (Job Card
            // if the type has none). DocLinesAsync filters on similar tests, so the lines the app
            // sees are the ones a promotion carries forward.
            var standIn = string.IsNullOrWhiteSpace(typeName) ? "Job Card" : typeName;
            var mapped = new List<object>();
            foreach (var l in lines)
            {
                // foc is found by searching the raw moredetails text for both the spaced and
                // compact JSON spellings, not by parsing it.
                var foc = l.More.Contains("\"foc\": true", StringComparison.OrdinalIgnoreCase) ||
                          l.More.Contains("\"foc\":true", StringComparison.OrdinalIgnoreCase);
                if (l.Rate == 0 && !foc && l.More.Contains("\"placeholder\": true", StringComparison.OrdinalIgnoreCase)) continue;
                if (l.Rate == 0 && !foc && string.IsNullOrWhiteSpace(l.Notes) &&
                    string.Equals(l.Name.Trim(), standIn.Trim(), StringComparison.OrdinalIgnoreCase)) continue;

                // discPerc turns the stored discount amount back into a percentage: qty 2 at 150
                // is 300, and a Disc of 30 gives 10. A zero amount gives 0 instead of dividing by
                // zero.
                var amount = Math.Round(l.Qty * l.Rate, 2);
                var discPerc = amount > 0 ? Math.Round((l.Disc / amount) * 100, 2) : 0;
                // kind is Service when the line's moredetails text contains service anywhere,
                // which is how WriteDocumentAsync's porc value is read back. The id docNo#slno is
                // unique within one bill.
                mapped.Add(new
                {
                    id = $"{l.DocNo}#{l.Slno}",
                    itemId = string.IsNullOrWhiteSpace(l.ItemId) ? null : l.ItemId,
                    kind = l.More.Contains("service", StringComparison.OrdinalIgnoreCase) ? "Service" : "Part",
                    name = l.Name,
                    qty = l.Qty,
                    rate = l.Rate,
                    amount,
                    discPerc,
                    notes = l.Notes,
                    foc
                });
            }
            return mapped;
        }

        /// <summary>First value whose field label contains any of the given (lowercase) words.</summary>
        private static string FieldLike(JArray? data, params string[] words)
        {
            // Fields are scanned in Data order, and the first with a non-empty value and any
            // matching word wins. Field order, not word order, therefore decides: with a Model
            // field listed before Vehicle No, the model value becomes the asset.
            if (data == null) return "";
            foreach (var f in data.OfType<JObject>())
            {
                var head = ((string?)f["Head"] ?? "").ToLowerInvariant();
                var value = (string?)f["val"] ?? "";
                if (!string.IsNullOrWhiteSpace(value) && words.Any(w => head.Contains(w))) return value;
            }
            return "";
        }

        /// <summary>
        /// DateTime.TryParse uses the current culture, and the result is formatted without an
        /// offset. An empty or unparseable value gives an empty string, which callers treat as
        /// absent.
        /// </summary>
        private static string IsoDate(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            if (!DateTime.TryParse(raw, out var parsed)) return "";
            return parsed.ToString("yyyy-MM-dd'T'HH:mm:ss");
        }

        /// <summary>
        /// Builds the app's card from one row. Most values are read from the card's top-level keys
        /// first, then the pwa sub-object, then labelled form fields. ApplyEditable writes the
        /// top-level key and removes the pwa copy, so an edit from the app always wins.
        /// </summary>
        private static object MapCard(CardRow row,
                                      IReadOnlyDictionary<string, string> typeIdByName,
                                      IReadOnlyDictionary<string, string> staffIdByName)
        {
            var d = row.More;
            var md = d["JobCardMd"] as JObject ?? new JObject();
            var data = md["Data"] as JArray ?? new JArray();
            var pwa = d["pwa"] as JObject ?? new JObject();

            var jobNo = (string?)d["jobNo"] ?? "";
            var tableName = (string?)d["table"] ?? "";             // estimate | orders | sales_items
            var typeName = (string?)md["jobcardtype"] ?? "";
            var technician = (string?)d["TechnisionName"] ?? "";

            // A card with no parseable date shows the current time as createdAt. That same value
            // seeds the synthetic created event and any stored event without a time.
            var date = IsoDate((string?)d["date"]);
            if (date.Length == 0) date = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");

            var fields = data.OfType<JObject>().Select(f =>
            {
                var ui = MapUiType((string?)f["UiType"] ?? "");
                var value = (string?)f["val"] ?? "";

                // File-upload fields store paths; the PWA works with attachment ids.
                if (ui == "FileUpload")
                {
                    // Stored paths become ids (the file name without its extension), so a path and
                    // a bare id show as the same id. Entries that reduce to nothing are dropped.
                    value = string.Join(",", value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(AttachmentIdOf)
                        .Where(v => v.Length > 0));
                }

                return new
                {
                    fieldId = (string?)f["UniqueID"] ?? "",
                    label = (string?)f["Head"] ?? "",
                    type = ui,
                    value
                };
            }).ToList();

            // The complaint comes from the card's key or its pwa copy. If both are absent, it
            // comes from the first form field whose label suggests a complaint.
            var complaint = (string?)d["complaint"] ?? (string?)pwa["complaint"] ?? "";
            if (complaint.Length == 0) complaint = FieldLike(data, "complaint", "problem", "issue", "fault", "work", "job detail", "remark");

            var asset = (string?)d["asset"] ?? (string?)pwa["asset"] ?? "";
            // The asset falls back through the card's key, the pwa copy, a form field whose label
            // names a vehicle or device word, and finally VehicleSerialized.
            if (asset.Length == 0) asset = FieldLike(data, "vehicle", "imei", "serial", "asset", "model", "device", "reg no", "chassis");
            if (asset.Length == 0) asset = (string?)d["VehicleSerialized"] ?? "";

            // disable is the card's own cancelled flag; PromoteAsync refuses a card that has it
            // set.
            var disable = (bool?)d["disable"] ?? false;

            // The settled amount comes from the bill's PayX totals (TPaid, else TAdv).
            var paid = Math.Round(row.Paid, 2);

            // updatedAt comes only from pwa.updatedAt, which PatchCardAsync stamps on every write.
            // A card that was never patched shows its creation date.
            var updatedAt = IsoDate((string?)pwa["updatedAt"]);
            if (updatedAt.Length == 0) updatedAt = date;

            // A synthetic Created event is always first, built from jobNo and date rather than
            // read from storage; stored events follow in the order AddEvent appended them. A
            // stored event without an id gets a new GUID on every read, so its id differs between
            // reads.
            var events = new List<object> { new { id = "ev-created-" + jobNo, jobNo, action = "Created", at = date } };
            if (pwa["events"] is JArray evArr)
            {
                events.AddRange(evArr.OfType<JObject>().Select(e => (object)new
                {
                    id = (string?)e["id"] ?? Guid.NewGuid().ToString("N"),
                    jobNo,
                    action = (string?)e["action"] ?? "Updated",
                    fromStatus = (string?)e["fromStatus"],
                    toStatus = (string?)e["toStatus"],
                    userId = (string?)e["userId"],
                    userName = (string?)e["userName"],
                    at = (string?)e["at"] ?? date,
                    note = (string?)e["note"]
                }));
            }

            // Type and technician names are matched trimmed and lowercased against LookupsAsync's
            // maps. An unknown type name is sent as its own typeId, so the card still groups by
            // type. An unknown technician gives a null technicianId, while technicianName still
            // shows the stored text.
            string? typeId = typeIdByName.TryGetValue(typeName.Trim().ToLowerInvariant(), out var resolved) ? resolved : typeName;
            string? techId = staffIdByName.TryGetValue(technician.Trim().ToLowerInvariant(), out var staffId) ? "user-" + staffId : null;

            return new
            {
                id = jobNo,
                jobNo,
                typeId,
                typeName,
                status = (string?)d["status"] ?? "",
                createdAt = date,
                promisedAt = IsoDate((string?)d["promisedAt"] ?? (string?)pwa["promisedAt"] ?? row.Reminder) is { Length: > 0 } promised ? promised : null,
                completedAt = (string?)null,
                customerId = (string?)d["cusid"] ?? "",
                customerName = string.IsNullOrWhiteSpace((string?)d["cusName"]) ? row.CustomerName : (string?)d["cusName"],
                customerMobile = row.Mobile,
                asset,
                technicianId = techId,
                technicianName = string.IsNullOrWhiteSpace(technician) ? null : technician,
                priority = (string?)d["priority"] ?? (string?)pwa["priority"] ?? "Normal",
                complaint,
                diagnosis = (string?)d["diagnosis"] ?? (string?)pwa["diagnosis"],
                resolution = (string?)d["resolution"] ?? (string?)pwa["resolution"],
                findings = (d["findings"] as JArray ?? new JArray()).OfType<JObject>().Select(f => new
                {
                    note = (string?)f["note"] ?? "",
                    at = (string?)f["at"] ?? "",
                    by = (string?)f["by"] ?? ""
                }).ToList(),
                fields,
                items = row.Items,
                photos = PhotosOf(d, data, jobNo, date),
                invoiceTotal = Math.Round(row.InvTotal, 2),
                paid,
                payments = Array.Empty<object>(),
                docType = tableName == "sales_items" ? "Sale" : tableName == "orders" ? "Order" : "Estimate",
                docNumber = (string?)d["invNo"] ?? "",
                events,
                disabled = disable,
                cancelReason = (string?)pwa["cancelReason"],
                syncState = "Synced",
                createdLocally = date,
                modifiedLocally = updatedAt
            };
        }

        /// <summary>
        /// Photos on the card, from both storages: the PWA's own uploads (moredetails.pwa
        /// .attachments) and files attached through a "File Upload" field of JobCardMd.Data.
        /// An id is listed once.
        /// </summary>
        private static List<object> PhotosOf(JObject more, JArray data, string jobNo, string date)
        {
            // known is case-insensitive, so a photo listed in pwa.attachments is not repeated from
            // a File Upload field even under another casing. The pwa entries are read first, so
            // their recorded metadata is used when both sources list the same photo.
            var photos = new List<object>();
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pwa = more["pwa"] as JObject;
            var atts = pwa?["attachments"] as JArray ?? new JArray();

            foreach (var a in atts.OfType<JObject>())
            {
                var aid = (string?)a["id"] ?? "";
                if (aid.Length == 0 || !known.Add(aid)) continue;
                photos.Add(new
                {
                    id = aid,
                    jobNo,
                    fieldId = (string?)a["fieldId"] ?? "",
                    filePath = (string?)a["name"] ?? "",
                    mimeType = (string?)a["mimeType"] ?? "image/jpeg",
                    size = (long?)a["size"] ?? 0,
                    remoteUrl = (string?)a["url"] ?? "/v1/attachments/" + aid,
                    syncState = "Uploaded",
                    createdLocally = (string?)a["at"] ?? date
                });
            }

            foreach (var f in data.OfType<JObject>())
            {
                if (MapUiType((string?)f["UiType"] ?? "") != "FileUpload") continue;
                var fid = (string?)f["UniqueID"] ?? "";
                var value = (string?)f["val"] ?? "";
                foreach (var entry in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var aid = AttachmentIdOf(entry);
                    // Field entries must also pass IsSafeId, because their ids feed the file
                    // search on disk; entries from pwa.attachments are listed without that check.
                    if (aid.Length == 0 || !IsSafeId(aid)) continue;
                    if (!known.Add(aid)) continue;
                    // The file is looked up on disk for its extension and size. When no file is
                    // found, the extension comes from the entry text and size stays 0. The MIME
                    // type is a reverse lookup of the extension in ImageTypes, and .bin or any
                    // unknown extension shows as image/jpeg.
                    var path = AttachmentPath(aid);
                    var ext = Path.GetExtension(path.Length > 0 ? path : entry.Trim());
                    long size = 0;
                    if (path.Length > 0)
                    {
                        try { size = new FileInfo(path).Length; } catch { /* photo vanished — still show it */ }
                    }
                    photos.Add(new
                    {
                        id = aid,
                        jobNo,
                        fieldId = fid,
                        filePath = path.Length > 0 ? Path.GetFileName(path) : JobcardPhotoSync.NameOf(entry),
                        mimeType = ImageTypes.FirstOrDefault(kv => string.Equals(kv.Value, ext, StringComparison.OrdinalIgnoreCase)).Key ?? "image/jpeg",
                        size,
                        remoteUrl = "/v1/attachments/" + aid,
                        syncState = "Uploaded",
                        createdLocally = date
                    });
                }
            }
            return photos;
        }

        /// <summary>
        /// The lookups every card needs for typeId/technicianId ↔ name resolution.
        /// </summary>
        private static async Task<(Dictionary<string, string> TypeIds, Dictionary<string, string> StaffIds)> LookupsAsync()
        {
            // Both maps key on trimmed, lowercased names; when two types or two staff share a
            // name, the later row overwrites the earlier one. StaffAsync() here binds to the
            // parameterless overload, which has no branch scope, so any active staff name
            // resolves.
            var types = await TypeRowsAsync();
            var staff = await StaffAsync();
            var typeIds = new Dictionary<string, string>();
            foreach (var t in types) typeIds[t.Name.Trim().ToLowerInvariant()] = t.Id;
            var staffIds = new Dictionary<string, string>();
            foreach (var s in staff) staffIds[s.Name.Trim().ToLowerInvariant()] = s.Id;
            return (typeIds, staffIds);
        }

        private static async Task<(int, string)> ListEndpoint(string query, string actorId)
        {
            // Each filter is a SQL predicate over the card JSON that starts with AND, as
            // CardRowsAsync expects. status accepts a comma list, so status=Ready,Delivered
            // becomes IN ('Ready','Delivered'); blank entries are skipped.
            var filter = "";
            var status = PwaApiServer.GetQueryParam(query, "status");
            if (!string.IsNullOrWhiteSpace(status))
            {
                var list = string.Join(",", status.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => "'" + PwaApiServer.Es(s.Trim()) + "'"));
                if (list.Length > 0) filter += $" AND COALESCE({JCard("status")},'') IN ({list})";
            }
            var customerId = PwaApiServer.GetQueryParam(query, "customerId");
            if (!string.IsNullOrWhiteSpace(customerId))
                filter += $" AND COALESCE({JCard("cusid")},'') = '{PwaApiServer.Es(customerId)}'";
            // dateFrom and dateTo are cut to their first ten characters, the yyyy-MM-dd part, and
            // compared as text with the card's stored date string.
            var from = PwaApiServer.GetQueryParam(query, "dateFrom");
            if (!string.IsNullOrWhiteSpace(from))
                filter += $" AND COALESCE({JCard("date")},'') >= '{PwaApiServer.Es(from[..Math.Min(10, from.Length)])}'";
            var to = PwaApiServer.GetQueryParam(query, "dateTo");
            if (!string.IsNullOrWhiteSpace(to))
                filter += $" AND COALESCE({JCard("date")},'') <= '{PwaApiServer.Es(to[..Math.Min(10, to.Length)])}'";

            // At most 2000 cards are read, newest first, with the branch-scope predicate on
            // j.outlet_id appended after the request's filters.
            var rows = await CardRowsAsync(filter + PelbeVanBranchScope.And("j.`outlet_id`"), 2000);
            var (typeIds, staffIds) = await LookupsAsync();
            var items = rows.Select(r => MapCard(r, typeIds, staffIds)).ToList();

            // typeId/technicianId filter on the mapped values the client sees.
            var typeId = PwaApiServer.GetQueryParam(query, "typeId");
            var technicianId = PwaApiServer.GetQueryParam(query, "technicianId");
            // typeId and technicianId are filtered after mapping because both come from name
            // lookups rather than from stored columns. Each card is re-serialised to a JObject to
            // read the anonymous object's properties. These filters run after the 2000-row cap, so
            // they narrow only the cards already read.
            if (!string.IsNullOrWhiteSpace(typeId) || !string.IsNullOrWhiteSpace(technicianId))
            {
                items = items.Where(c =>
                {
                    var o = JObject.FromObject(c);
                    if (!string.IsNullOrWhiteSpace(typeId) && (string?)o["typeId"] != typeId) return false;
                    if (!string.IsNullOrWhiteSpace(technicianId) && (string?)o["technicianId"] != technicianId) return false;
                    return true;
                }).ToList();
            }

            return PwaApiServer.Ok(items);
        }

        /// <summary>Find a card by its jobNo or by the PWA's localId.</summary>
        private static async Task<List<CardRow>> FindCardAsync(string id)
        {
            // Matches the card's jobNo or its pwa.localId, so the app can address a card by either
            // id before and after sync. With CardRowsAsync's newest-first order and a limit of 1,
            // the newest match is returned.
            return await CardRowsAsync(
                $" AND (COALESCE({JCard("jobNo")},'') = '{PwaApiServer.Es(id)}' OR COALESCE({JCard("pwa.localId")},'') = '{PwaApiServer.Es(id)}')", 1);
        }

        private static async Task<(int, string)> GetEndpoint(string id)
        {
            // Every write endpoint ends by calling this, so its response is the card as read back
            // from the database, with joined totals and lines.
            var rows = await FindCardAsync(id);
            if (rows.Count == 0) return PwaApiServer.Err(404, "Job card '" + id + "' not found");
            var (typeIds, staffIds) = await LookupsAsync();
            return PwaApiServer.Ok(MapCard(rows[0], typeIds, staffIds));
        }

        // --- The job card's billing document ------------------------------------------------
        // Flow: Estimate → Sales Order → Final Invoice.

        /// <summary>Document stage from the PWA's docType.</summary>
        private static int StageOf(string docType) => docType switch
        {
            "Estimate" => Estimate,
            "Order" => Order,
            "Sale" => Sale,
            _ => -1
        };

        /// <summary>
        /// Display names used in error texts, events and poslog entries; -1 shows as unknown.
        /// </summary>
        private static string StageName(int stage) => stage switch
        {
            Estimate => "Estimate",
            Order => "Sales Order",
            Sale => "Final Invoice",
            _ => "unknown"
        };

        /// <summary>
        /// Any stage other than Order or Sale, including -1, maps to the estimate table.
        /// </summary>
        private static string TableFor(int stage) => stage switch
        {
            Order => "orders",
            Sale => "sales_items",
            _ => "estimate"
        };

        /// <summary>
        /// An unknown or empty table counts as Estimate, so such a card is treated as stage 0 by
        /// promotion and by the items endpoints.
        /// </summary>
        private static string DocTypeOfTable(string table) => table switch
        {
            "sales_items" => "Sale",
            "orders" => "Order",
            _ => "Estimate"
        };

        /// <summary>
        /// The format name stored in Orderx.BillJson and passed to the print handler for that
        /// stage.
        /// </summary>
        private static string BillJsonFor(int stage) => stage switch
        {
            Order => "JobCardOrder",
            Sale => "JobCardSale",
            _ => "JobCardEstimate"
        };

        /// <summary>
        /// Items without a name are dropped. kind makes a line a service unless it is Part; qty
        /// defaults to 1 and rate to 0; discountPercent is clamped to 0..100, so -5 becomes 0 and
        /// 150 becomes 100.
        /// </summary>
        private static List<DocLine> LinesFrom(JToken? items)
        {
            var lines = new List<DocLine>();
            foreach (var it in items as JArray ?? new JArray())
            {
                var o = it as JObject;
                if (o == null) continue;
                var name = (string?)o["name"] ?? "";
                if (string.IsNullOrWhiteSpace(name)) continue;
                lines.Add(new DocLine
                {
                    Name = name,
                    ItemId = (string?)o["itemId"] ?? "",
                    IsService = !string.Equals((string?)o["kind"], "Part", StringComparison.OrdinalIgnoreCase),
                    Qty = (double?)o["qty"] ?? 1,
                    Rate = (double?)o["rate"] ?? 0,
                    DiscountPercent = Math.Clamp((double?)o["discountPercent"] ?? 0, 0, 100),
                    Notes = (string?)o["notes"] ?? "",
                    Foc = (bool?)o["foc"] ?? false
                });
            }
            return lines;
        }

        /// <summary>
        /// The next job number: the `jobcard` counter of invoiceno, kept at or above
        /// invoicenoOrder, skipping any number a sales order already uses.
        /// </summary>
        private static async Task<string> AllocateJobNoAsync()
        {
            // The counter row is chosen by CounterPrefOf("jobcard"). If no row matches, ROW_COUNT
            // is 0, the SELECT yields an empty string, and the method returns empty, which
            // CreateEndpoint turns into a 500.
            var pref = PwaApiServer.Es(CounterPrefOf("jobcard"));
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // LAST_INSERT_ID(expr) both stores the new value and makes it readable by the
                // following SELECT, so the increment and the read form one step. With jobcard 41
                // and invoicenoOrder 45, the job number is GREATEST(41, 45) + 1 = 46.
                var jobNo = await PwaApiServer.ScalarAsync("UPDATE `invoiceno` SET `jobcard` = LAST_INSERT_ID(GREATEST(`jobcard`, `invoicenoOrder`) + 1) WHERE `global_pref`='" + pref + "'; SELECT IF(ROW_COUNT() > 0, LAST_INSERT_ID(), '');");
                if (string.IsNullOrEmpty(jobNo)) return "";
                // The same increment, without LAST_INSERT_ID, is also passed to
                // PelbeVanDb.LogToSyncAsync.
                await PelbeVanDb.LogToSyncAsync("UPDATE `invoiceno` SET `jobcard` = GREATEST(`jobcard`, `invoicenoOrder`) + 1 WHERE `global_pref`='" + pref + "';");
                // invoicenoOrder is raised to at least the new job number, so the next call again
                // starts above both columns; in the example it becomes 46.
                await PwaApiServer.ExecAsync("UPDATE `invoiceno` SET `invoicenoOrder` = GREATEST(`invoicenoOrder`, `jobcard`) WHERE `global_pref`='" + pref + "';", true);

                // Never hand out a number a sales order already wears.
                var taken = await PwaApiServer.ScalarAsync("SELECT `InvoiceNo` FROM `orders` WHERE `InvoiceNo`='" + PwaApiServer.Es(jobNo) + "' LIMIT 1;");
                if (string.IsNullOrEmpty(taken)) return jobNo;
            }
            return "";
        }

        /// <summary>The global_pref row a counter column is read from for this outlet.</summary>
        private static string CounterPrefOf(string column)
        {
            // Any exception from the branch scope gives the empty string, which the counter UPDATE
            // then matches literally against global_pref.
            try { return PelbeVanBranchScope.CounterPref(column); }
            catch { return ""; }   // no branch scope to read
        }

        /// <summary>
        /// The number a document of the given stage is issued under: an Estimate takes the next
        /// estimate number, a Final Invoice the next invoice number, and a Sales Order carries the
        /// job number.
        /// </summary>
        private static async Task<string> AllocateDocNoAsync(int stage, string jobNo)
        {
            // An order reuses the job number, which is why DocRefOf reads jobNo for orders.
            // Estimates and invoices draw from their own counters; an empty counter throws, and
            // the exception propagates out of the calling endpoint.
            if (stage == Order) return jobNo;
            var counter = stage == Sale ? "invoiceno" : "invoicenoEstimate";
            var number = await PwaApiServer.NextCounterAsync(counter);
            if (string.IsNullOrEmpty(number))
                throw new InvalidOperationException(
                    "Document number generation failed — no `invoiceno` counter row for this outlet (column `" + counter + "`).");
            return number;
        }

        /// <summary>The PWA's payment method key → the ccc spelling the bill rows use.</summary>
        private static string CccOf(string method) => method switch
        {
            "cash" => "Cash",
            "card" => "Card",
            "upi" => "UPI",
            "bank" => "Bank",
            "wallet" => "Wallet",
            "due" => "Due",
            "part" => "Part",
            _ => method
        };

        /// <summary>
        /// Payment methods a job-card bill may use for this customer: no wallet, and "part" only
        /// when at least one method can be a split line.
        /// </summary>
        private static async Task<List<string>> JobMethodsAsync(string customerId)
        {
            // wallet is never offered for job cards. part is kept only when at least one other
            // remaining method can be a split line, since a split with no usable line method
            // cannot be entered.
            var methods = (await PwaApiServer.BillMethodsForCustomerAsync(customerId)).Where(m => m != "wallet").ToList();
            if (!methods.Any(m => m != "part" && PwaApiServer.PartLineMethods.Contains(m)))
                methods.Remove("part");
            return methods;
        }

        private static async Task<(int, string)> PaymentMethodsEndpoint(string customerId, string actorId)
        {
            // Credit limit and outstanding are always returned. methods is empty for an actor who
            // cannot take payments, matching ResolveBillAsync, which bills such users as due.
            var canPay = await PwaApiServer.CanTakePaymentAsync(actorId);
            var (limit, outstanding) = await PwaApiServer.CreditOfAsync(customerId);
            var methods = canPay ? await JobMethodsAsync(customerId) : new List<string>();
            return PwaApiServer.Ok(new
            {
                methods,
                canTakePayment = canPay,
                credit = new { limit, outstanding }
            });
        }

        /// <summary>
        /// Resolve the PWA's bill payment request for a final invoice of the given total, of which
        /// prior was already paid. A user who may not take payments bills on account ("due").
        /// Returns the bill, or an error text for the client.
        /// </summary>
        private static async Task<(JobBill? Bill, string? Error)> ResolveBillAsync(JObject? raw, double total, double prior,
                                                                                  string customerId, string actorId)
        {
            // A user without payment rights always bills as due, and the availability check below
            // is skipped for them. For a user with rights, an empty method returns neither bill
            // nor error; the caller then uses its own paid amount and Cash.
            var canPay = await PwaApiServer.CanTakePaymentAsync(actorId);
            var method = ((string?)raw?["method"] ?? "").Trim().ToLowerInvariant();
            if (!canPay) method = "due";
            if (method.Length == 0) return (null, null);

            // prior is clamped to 0..total before the balance is taken. With total 1000 and prior
            // 300 the balance is 700; a prior of 1200 is cut to 1000 and leaves 0.
            total = Math.Round(total, 2);
            prior = Math.Round(Math.Min(Math.Max(prior, 0), total), 2);
            var balance = Math.Round(total - prior, 2);

            // The method must be one JobMethodsAsync offers this customer right now; otherwise the
            // client is told to choose again.
            if (canPay && !(await JobMethodsAsync(customerId)).Contains(method))
                return (null, "'" + method + "' is not available for this job card — reopen the payment and pick again.");

            var bill = new JobBill { Method = method };
            switch (method)
            {
                // A due bill keeps what was already paid and leaves the whole balance on account.
                case "due":
                    bill.Paid = prior;
                    bill.Due = balance;
                    break;

                // A bank payment settles the full total in one line. Any text BankLineProblem
                // returns about the bank details is sent back as the error.
                case "bank":
                {
                    var details = PwaApiServer.ParseBillPayment(raw ?? new JObject(), "bank");
                    var problem = PwaApiServer.BankLineProblem(details?.Bank);
                    if (problem != null) return (null, problem);
                    bill.Details = details;
                    bill.Paid = total;
                    break;
                }

                // Every split line must use a split-capable method other than wallet and have a
                // positive amount. Bank lines also pass the same bank check as a single bank
                // payment.
                case "part":
                {
                    var split = PwaApiServer.ParseBillPayment(raw ?? new JObject(), "part");
                    if (split.Lines.Count == 0) return (null, "Add at least one payment before saving.");
                    foreach (var line in split.Lines)
                    {
                        if (line.Method == "wallet" || !PwaApiServer.PartLineMethods.Contains(line.Method))
                            return (null, "'" + line.Method + "' cannot be one of the split payments.");
                        if (line.Amount <= 0)
                            return (null, "Every payment in the split needs an amount.");
                        if (line.Method == "bank")
                        {
                            var problem = PwaApiServer.BankLineProblem(line.Bank);
                            if (problem != null) return (null, problem);
                        }
                    }
                    // In the example, lines totalling 500 leave 200. That remainder is accepted
                    // only when the request asks to leave it on account, giving Due 200 and Paid
                    // min(1000, 300 + 500) = 800. A zero or negative remainder counts as covered
                    // and clears UsePartDue.
                    var rest = Math.Round(balance - split.LinesTotal, 2);
                    if (rest > 0.009)
                    {
                        if (!split.UsePartDue)
                            return (null, $"The split covers {split.LinesTotal:0.00} of {balance:0.00} — add the rest, or leave the balance on the customer's account.");
                        bill.Due = rest;
                    }
                    else
                    {
                        split.UsePartDue = false;
                    }
                    bill.Details = split;
                    bill.Paid = Math.Round(Math.Min(total, prior + split.LinesTotal), 2);
                    break;
                }

                // cash, card and upi settle the full total, so the new invoice records the whole
                // amount as paid.
                default:
                    bill.Paid = total;
                    break;
            }

            // The credit check runs last, on the final Due. Any text CreditProblemAsync returns
            // refuses the bill with that text.
            var creditProblem = await PwaApiServer.CreditProblemAsync(customerId, bill.Due);
            return creditProblem != null ? (null, creditProblem) : (bill, null);
        }

        private static JToken DayOrNull(string? day)
        {
            // Appends midnight to a day string without validating it; a blank day becomes a JSON
            // null.
            if (!string.IsNullOrWhiteSpace(day)) return day + "T00:00:00";
            return JValue.CreateNull();
        }

        /// <summary>Write the resolved bill's mode flags and per-mode totals into the bill's PayX.</summary>
        private static void ApplyBill(JObject payX, JobBill bill, double paid)
        {
            // For a single-method bill exactly one X flag is true; a split sets XPart. XWallet is
            // always false, because wallet is never offered.
            var method = bill.Method;
            payX["XCash"] = method == "cash";
            payX["XCard"] = method == "card";
            payX["XUPI"] = method == "upi";
            payX["XBank"] = method == "bank";
            payX["XWallet"] = false;
            payX["XDue"] = method == "due";
            payX["XPart"] = method == "part";
            // UsePartDue is set only when a split actually leaves something due.
            payX["UsePartDue"] = (bill.Details?.UsePartDue ?? false) && bill.Due > 0;
            payX["TPaid"] = paid;
            payX["TDue"] = Math.Round(bill.Due, 2);
            payX["TBal"] = 0d;

            switch (method)
            {
                case "cash":
                    payX["cash"] = paid;
                    payX["TCash"] = paid;
                    break;
                case "card":
                    payX["TCard"] = paid;
                    break;
                case "upi":
                    payX["TUPI"] = paid;
                    break;
                case "bank":
                {
                    var bank = bill.Details!.Bank;
                    // A cheque records its number and date and blanks the transaction fields; any
                    // other bank method records transaction number and date and blanks the cheque
                    // fields.
                    var cheque = bank.Method == "Cheque";
                    payX["BankId"] = bank.Id;
                    payX["BankName"] = bank.Name;
                    payX["PaymentMethod"] = bank.Method;
                    payX["BankRemarks"] = bank.Remarks;
                    payX["ChequeNumber"] = cheque ? bank.ChequeNo : "";
                    payX["ChequeDate"] = cheque ? DayOrNull(bank.ChequeDate) : JValue.CreateNull();
                    payX["TrxNo"] = cheque ? "" : bank.TrxNo;
                    payX["TrxDate"] = cheque ? JValue.CreateNull() : DayOrNull(bank.TrxDate);
                    payX["BankPay"] = paid;
                    payX["TBank"] = paid;
                    break;
                }
                case "part":
                {
                    // Each split line becomes an addPay entry with its desktop spelling from CccOf
                    // and its amount. The per-method totals below are sums over the lines, so cash
                    // lines of 100 and 50 give TCash 150; the single-payment cash key is zeroed
                    // for a split.
                    var addPay = new JArray();
                    foreach (var line in bill.Details!.Lines)
                    {
                        var entry = new JObject { ["ccc"] = CccOf(line.Method), ["amt"] = line.Amount };
                        if (line.Method == "bank" && line.Bank != null)
                        {
                            entry["bankId"] = line.Bank.Id;
                            entry["bankName"] = line.Bank.Name;
                            entry["paymentMethod"] = line.Bank.Method;
                            entry["bankRemarks"] = line.Bank.Remarks;
                            if (line.Bank.Method == "Cheque")
                            {
                                entry["chequeNumber"] = line.Bank.ChequeNo;
                                entry["chequeDate"] = DayOrNull(line.Bank.ChequeDate);
                                entry["chequeStatus"] = string.IsNullOrWhiteSpace(line.Bank.ChequeStatus) ? "Issued" : line.Bank.ChequeStatus;
                            }
                            else
                            {
                                entry["trxNo"] = line.Bank.TrxNo;
                                entry["trxDate"] = DayOrNull(line.Bank.TrxDate);
                            }
                        }
                        addPay.Add(entry);
                    }
                    payX["addPay"] = addPay;
                    payX["cash"] = 0d;
                    payX["TCash"] = TotalOf("cash");
                    payX["TCard"] = TotalOf("card");
                    payX["TUPI"] = TotalOf("upi");
                    payX["TBank"] = TotalOf("bank");
                    break;
                }
            }

            // Sums the split lines of one method; with no Details it yields 0.
            double TotalOf(string lineMethod)
            {
                var details = bill.Details;
                if (details == null) return 0;
                return details.Lines.Where(l => l.Method == lineMethod).Sum(l => l.Amount);
            }
        }

        /// <summary>Item UID → porc ("service"/"goods"), one query for all the lines.</summary>
        private static async Task<Dictionary<string, string>> PorcMapAsync(List<DocLine> lines)
        {
            // Item ids are deduplicated and looked up in one query. Lines without an item id are
            // not looked up, and WriteDocumentAsync falls back to their kind.
            var ids = lines.Select(l => l.ItemId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
            if (ids.Count == 0) return new Dictionary<string, string>(StringComparer.Ordinal);
            var inList = string.Join(",", ids.Select(id => "'" + PwaApiServer.Es(id) + "'"));
            var rows = await PwaApiServer.QueryAsync($"SELECT `UID`,`porc` FROM `items` WHERE `UID` IN ({inList});",
                r => (uid: PwaApiServer.S(r, "UID"), porc: PwaApiServer.S(r, "porc")));
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var row in rows) if (!string.IsNullOrEmpty(row.uid)) map[row.uid] = row.porc;
            return map;
        }

        /// <summary>
        /// Write a billing document (stage: 0 estimate, 1 order, 2 sale) for a job card: its line
        /// rows, its moredetails (PayX totals + Orderx header) and a poslog entry; a final invoice
        /// also gets its acctransaction row. prevDocNo/prevTable name the document being
        /// superseded: it is disabled (BillStatus='Disable') after the new one is written.
        /// bill != null (final invoice only) decides the paid amount and the payment mode.
        /// </summary>
        private static async Task WriteDocumentAsync(int stage, string jobNo, string docNo, List<DocLine> lines,
                                                     string customerId, string customerName,
                                                     double paid, string payMethod,
                                                     string actorId, string actorName,
                                                     string prevDocNo, string prevTable,
                                                     JobBill? bill = null)
        {
            // uniqueCol is drawn from the invoicenoC counter for every document. It is stored as
            // each line's invvid and as Orderx.KotNo.
            var table = TableFor(stage);
            var uniqueCol = await PwaApiServer.NextCounterAsync("invoicenoC");
            var now = DateTime.Now;
            var date = now.ToString("yyyy-MM-dd");
            var time = now.ToString("HH:mm");

            // The document total sums the lines' discounted NetAmount, so discounts are already
            // inside invTotal and the acctransaction amount.
            var total = Math.Round(lines.Sum(l => l.NetAmount), 2);

            // A bill payment only applies to a final invoice.
            if (stage != Sale)
                bill = null;

            // For a final invoice with a resolved bill, the bill replaces the paid and payMethod
            // arguments.
            if (bill != null)
            {
                paid = bill.Paid;
                payMethod = CccOf(bill.Method);
            }

            // An estimate never records money, and paid is capped at the total: an advance of 500
            // on an order worth 300 records 300.
            if (stage == Estimate) paid = 0;
            paid = Math.Round(Math.Min(paid, total), 2);

            var ccc = string.IsNullOrWhiteSpace(payMethod) ? "Cash" : payMethod;
            // payment is 'paid' only for a final invoice settled in full with a positive total. By
            // its position in the VALUES list it lands in the BillStatus column, the column the
            // Disable update later overwrites.
            var payment = stage == Sale && paid >= total && total > 0 ? "paid" : "";
            var customer = string.IsNullOrWhiteSpace(customerName) ? "Guest" : customerName;
            var porcByItemId = await PorcMapAsync(lines);

            var rows = new List<string>();
            int slno = 1;
            foreach (var l in lines)
            {
                var disc = Math.Round(l.Amount * l.DiscountPercent / 100.0, 2);
                var netAmount = Math.Round(l.Amount - disc, 2);
                // Only the first line carries the amount paid now, in the payment column by
                // position; every other line carries 0, so the payment is not counted once per
                // line.
                var billedNow = stage == Sale && slno == 1 ? paid : 0d;
                // porc comes from the items table when the line's item id has a non-empty value
                // there, otherwise from the line's kind. A free-of-charge line also gets foc true
                // in its moredetails, which MapLines and DocLinesAsync read back.
                var item = porcByItemId.TryGetValue(l.ItemId, out var hit) && hit.Length > 0
                    ? hit
                    : (l.IsService ? "service" : "goods");
                var lineMore = l.Foc ? "{\"porc\": \"" + item + "\", \"HasUOM\": true, \"foc\": true}"
                                     : "{\"porc\": \"" + item + "\", \"HasUOM\": true}";
                // Values follow the column order of the INSERT below, 46 per row. disc is the
                // line's discount amount, and netAmount fills both GTotal and Total.
                rows.Add($"('{slno}','{PwaApiServer.Es(l.ItemId)}','{PwaApiServer.Es(l.Name)}','{l.Qty}','{l.Rate}','0','{disc}','{netAmount}','{date}',"
                         + $"'{PwaApiServer.Es(docNo)}','{PwaApiServer.Es(docNo)}','{PwaApiServer.Es(customer)}','{PwaApiServer.Es(customerId)}','0','{netAmount}','JobCard','0','{PwaApiServer.Es(actorId)}',"
                         + $"'{payment}','','{PwaApiServer.Es(uniqueCol)}','{time}','1','NOS','{PwaApiServer.Es(l.Notes)}','','0','0','{PwaApiServer.Es(ccc)}','','0',"
                         + $"'{billedNow}','','0','','0','{PwaApiServer.Es(lineMore)}','','0','0','0','0','','','0','')");
                slno++;
            }

            // PayX starts with both currencies fixed to INR and XCash taken from ccc; the branches
            // below add the payment fields.
            var payx = new JObject
            {
                ["ccc"] = ccc,
                ["XCash"] = ccc == "Cash",
                ["invTotal"] = total,
                ["ConvTotal"] = total,
                ["AccBalance"] = 0d,
                ["BaseCurrency"] = "INR",
                ["ConvCurrency"] = "INR"
            };

            // With a bill, ApplyBill writes all payment fields. Without one, a paid amount goes to
            // TAdv on an order and TPaid otherwise, and CardRowsAsync reads TPaid first and TAdv
            // second. Only a Cash payment also fills the cash totals.
            if (bill != null)
            {
                ApplyBill(payx, bill, paid);
            }
            else if (paid > 0)
            {
                payx[stage == Order ? "TAdv" : "TPaid"] = paid;
                if (ccc == "Cash")
                {
                    payx["cash"] = paid;
                    payx["TCash"] = paid;
                }
            }

            // JC ties the document back to its job number, and Balance is total minus paid: an
            // order of 1000 with a 300 advance has a balance of 700.
            var orderx = new JObject
            {
                ["JC"] = jobNo,
                ["Via"] = "PelbeVan Jobcards PWA",
                ["KotNo"] = uniqueCol,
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
                ["OrderTime"] = time,
                ["orderType"] = "Table Order",
                ["BookingDatetxt"] = ""
            };
            // The new document's header records the document it supersedes.
            if (!string.IsNullOrEmpty(prevDocNo))
            {
                orderx["PrevInvno"] = prevDocNo;
                orderx["PrevTable"] = prevTable;
            }

            var moreJson = PwaApiServer.Es(new JObject { ["PayX"] = payx, ["Orderx"] = orderx }.ToString(Formatting.None));
            // With no lines the line INSERT is left out, so an estimate raised without items still
            // gets its moredetails and poslog rows. All statements go to the database in one
            // ExecAsync call.
            var sql = (rows.Count == 0 ? "" :
                "INSERT INTO `" + table + "` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`moredetails`,`cusstate`,`CGST`,`SGST`,`IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`) VALUES " + string.Join(", ", rows) + "; ")
                + "INSERT INTO `moredetails` (`MoreDetails`,`Table`,`RefNo`,`mode`) VALUES ('" + moreJson
                + "','" + table + "','" + PwaApiServer.Es(docNo) + "','JobCard'); "
                + "INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Job Card " + PwaApiServer.Es(StageName(stage)) + "',"
                + "'" + PwaApiServer.Es(docNo) + " amount : " + total + "','" + now.ToString("yyyy-MM-dd HH:mm:ss") + "');";

            // Only a final invoice posts an acctransaction row, and it posts the full total
            // whatever was paid.
            if (stage == Sale)
                sql += " INSERT INTO `acctransaction` (`date`,`Reference`,`AccountCr`,`AccountDr`,`Particular`,`Type`,`Amount`,"
                     + $"`ref`,`location`,`ccc`,`PelbevanRef`,`perfix`,`moredetails`,`entryno`) VALUES ('{date}','{PwaApiServer.Es(docNo)}','0','','',"
                     + $"'Invoice','{total}','','','{PwaApiServer.Es(ccc)}','Invoice','','{{\"ver\": \"v1\", \"user\": \"{PwaApiServer.Es(actorId)}\"}}','');";

            // The previous document is disabled only after the new one is written, so a failed
            // write leaves the old document live. Once disabled, its lines drop out of
            // AttachLinesAsync and DocLinesAsync, which both skip Disable rows.
            await PwaApiServer.ExecAsync(sql, true);

            // Promotion: the superseded document steps out of every report.
            if (!string.IsNullOrEmpty(prevDocNo) && !string.IsNullOrEmpty(prevTable))
                await PwaApiServer.ExecAsync(
                    $"UPDATE `{prevTable}` SET `BillStatus`='Disable' WHERE `InvoiceNo`='{PwaApiServer.Es(prevDocNo)}' AND `invoicetype`='JobCard';", true);
        }

        /// <summary>Print the document through the desktop's local print handler, without waiting for it.</summary>
        private static void FireDocumentPrintDetached(string docNo, int stage)
        {
            // With no handler registered or no document number, nothing is printed. The print runs
            // on a pool thread and is not awaited, so the response returns first and any print
            // error is swallowed.
            var handler = PwaApiServer.LocalBillPrintHandler;
            if (handler == null || string.IsNullOrEmpty(docNo)) return;
            var table = TableFor(stage);
            var format = BillJsonFor(stage);
            _ = Task.Run(async () =>
            {
                try { await handler(docNo, table, format); }
                catch { /* printing is best effort */ }
            });
        }

        private static async Task<(int, string)> CreateEndpoint(string body, string actorId, string actorName)
        {
            // A create builds the bill first, then the card row, and finally returns the card as
            // re-read.
            var raw = ParseBody(body);

            // Idempotency: a duplicate create returns the existing card.
            var localId = (string?)raw["localId"] ?? (string?)raw["id"] ?? "";
            // A replayed create is recognised by localId (or id) and answered with the existing
            // card, so SyncPush can resend it without making a second card or bill. FindCardAsync
            // also matches jobNo, so an id equal to an existing job number returns that card too.
            if (!string.IsNullOrEmpty(localId))
            {
                var existing = await FindCardAsync(localId);
                if (existing.Count > 0)
                {
                    var (typeIds, staffIds) = await LookupsAsync();
                    return PwaApiServer.Ok(MapCard(existing[0], typeIds, staffIds));
                }
            }

            // A card without a docType is raised as an estimate.
            var stage = StageOf((string?)raw["docType"] ?? "");
            // A docType that is unknown, like one that is absent, starts the card at Estimate.
            if (stage < 0) stage = Estimate;

            var typeId = (string?)raw["typeId"] ?? "";
            var types = await TypeRowsAsync();
            // The type is matched by id first, then by name case-insensitively, so a client
            // sending a type name instead of an id still resolves.
            var type = types.FirstOrDefault(t => t.Id == typeId)
                    ?? types.FirstOrDefault(t => string.Equals(t.Name, typeId, StringComparison.OrdinalIgnoreCase));
            if (type == null) return PwaApiServer.Err(400, "Unknown job-card type '" + typeId + "'");

            var customerId = (string?)raw["customerId"] ?? "";
            var customerName = "";
            // A given customer id must exist. An empty id creates a card without a customer,
            // billed as Guest.
            if (!string.IsNullOrWhiteSpace(customerId))
            {
                customerName = await PwaApiServer.ScalarAsync($"SELECT `Name` FROM `customer` WHERE `id`='{PwaApiServer.Es(customerId)}' LIMIT 1;");
                if (string.IsNullOrEmpty(customerName))
                    return PwaApiServer.Err(400, "Unknown customer '" + customerId + "'");
            }

            var technicianName = "";
            var technicianId = ((string?)raw["technicianId"] ?? "").Replace("user-", "");
            // An unknown technician id is not an error here; the card is created unassigned.
            // TechnicianEndpoint, by contrast, rejects one.
            if (!string.IsNullOrWhiteSpace(technicianId))
            {
                var staff = await StaffAsync();
                technicianName = staff.FirstOrDefault(s => s.Id == technicianId)?.Name ?? "";
            }

            var statuses = await StatusesAsync();
            // The opening status is the first status in catalog order. StatusesAsync always
            // returns at least the default workflow, so its first name is used.
            var openStatus = statuses.Count > 0 ? (string?)JObject.FromObject(statuses[0])["name"] : "PENDING";
            var jobNo = await AllocateJobNoAsync();
            if (string.IsNullOrEmpty(jobNo)) return PwaApiServer.Err(500, "Job number generation failed — no usable `invoiceno` counter row for this outlet.");
            var lines = LinesFrom(raw["items"]);
            if (stage == Sale && lines.Count == 0)
                return PwaApiServer.Err(400, SaleNeedsItems);

            // An advance is kept only for a user allowed to take payments; otherwise it is zeroed
            // without an error. WriteDocumentAsync then drops it on an estimate and records it as
            // TAdv on an order.
            double advance = 0;
            var payMethod = "Cash";
            if (raw["advance"] is JObject adv)
            {
                advance = (double?)adv["amount"] ?? 0;
                payMethod = (string?)adv["method"] ?? "Cash";
            }
            if (advance > 0 && !await PwaApiServer.CanTakePaymentAsync(actorId)) advance = 0;
            JobBill? bill = null;

            // Final invoice: the payment the customer settles with decides the bill.
            if (stage == Sale)
            {
                // A new invoice has nothing paid before it, so prior is 0.
                var resolved = await ResolveBillAsync(raw["billPayment"] as JObject,
                    lines.Sum(l => l.NetAmount), 0, customerId, actorId);
                if (resolved.Error != null) return PwaApiServer.Err(409, resolved.Error);
                bill = resolved.Bill;
            }

            // The document is written before the card row, so the card row is inserted only once
            // its bill is in place.
            var docNo = await AllocateDocNoAsync(stage, jobNo);
            await WriteDocumentAsync(stage, jobNo, docNo, lines, customerId, customerName, advance,
                payMethod, actorId, actorName, "", "", bill);

            // The type's field template is deep-cloned, so the values are filled into a copy
            // rather than into the type row's own Data.
            var jcArr = (type.More["Data"] as JArray);
            var jcData = jcArr != null ? (JArray)jcArr.DeepClone() : new JArray();
            var incoming = raw["fields"] as JArray ?? new JArray();

            // Incoming values are matched by fieldId to the template's UniqueID. Unknown ids are
            // ignored, and fields not sent keep the template's val.
            var values = new Dictionary<string, string>();
            foreach (var f in incoming.OfType<JObject>())
            {
                var fid = (string?)f["fieldId"] ?? "";
                if (fid.Length > 0) values[fid] = (string?)f["value"] ?? "";
            }
            foreach (var f in jcData.OfType<JObject>())
            {
                var fid = (string?)f["UniqueID"] ?? "";
                if (values.TryGetValue(fid, out var v)) f["val"] = v;
            }

            // localId is stored so that FindCardAsync, and with it later pushes, can reach the
            // card by the app's id.
            var pwa = new JObject { ["localId"] = localId, ["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") };
            // table and invNo are what DocTableOf, DocRefOf and PromoteAsync read back; for an
            // order, invNo equals jobNo.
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
                ["complaint"] = (string?)raw["complaint"] ?? "",
                ["asset"] = (string?)raw["asset"] ?? "",
                ["priority"] = (string?)raw["priority"] ?? "Normal",
                ["JobCardMd"] = new JObject
                {
                    ["jobcardtype"] = type.Name,
                    ["Data"] = jcData
                },
                ["pwa"] = pwa
            };

            var promised = IsoDate((string?)raw["promisedAt"]);
            if (promised.Length > 0) more["promisedAt"] = promised;

            // The created event's note names the stage and document number, such as Estimate E12.
            AddEvent(more, "Created", actorId, actorName, StageName(stage) + " " + docNo);

            // The row is inserted with only moredetails set; everything the endpoints read about a
            // card lives in that JSON.
            await PwaApiServer.ExecAsync("INSERT INTO `jobcard` (`moredetails`) VALUES ('" + PwaApiServer.Es(more.ToString(Formatting.None)) + "');", true);

            if (((bool?)raw["print"]) ?? false)
                FireDocumentPrintDetached(docNo, stage);

            // The response is the card re-read by job number, with its joined totals and lines.
            return await GetEndpoint(jobNo);
        }

        // ===== Promotion: estimate → order → invoice =======================================

        /// <summary>
        /// Move a job card's billing document forward along estimate → order → invoice, and record
        /// the receipt when the target is a Final Invoice. The target is the PWA's docType
        /// ("Estimate" / "Order" / "Sale"). Re-asking for the stage the card is already at is a
        /// no-op; going backwards is refused.
        /// </summary>
        private static async Task<(int, string)> PromoteAsync(string id, string toDocType, string actorId, string actorName, bool print = false, JObject? billPayment = null)
        {
            // The current stage comes from the card's table: estimate 0, orders 1, sales_items 2.
            var rows = await FindCardAsync(id);
            if (rows.Count == 0) return PwaApiServer.Err(404, "Job card '" + id + "' not found");
            var more = rows[0].More;

            var jobNo = (string?)more["jobNo"] ?? "";
            // Estimate to Sale skips the order stage entirely; only backward moves are refused.
            var from = StageOf(DocTypeOfTable((string?)more["table"] ?? ""));
            var to = StageOf(toDocType);
            if (to < 0) return PwaApiServer.Err(400, "'" + toDocType + "' is not a billing type — use Estimate, Order or Sale.");
            // Asking for the current stage returns the card unchanged, without writing anything.
            if (to == from) return await GetEndpoint(jobNo);
            if (to < from)
                return PwaApiServer.Err(400,
                    $"This job card is already at the {StageName(from)} stage; it cannot go back to {StageName(to)}. "
                    + "Billing moves Estimate → Sales Order → Final Invoice only.");
            // A card flagged disable cannot be promoted until it is reopened on the desktop.
            if ((bool?)more["disable"] == true)
                return PwaApiServer.Err(400, "This job card is cancelled — reopen it on PelbeVan desktop first.");

            var prevDocNo = (string?)more["invNo"] ?? "";
            var prevTable = (string?)more["table"] ?? "";
            var typeName = (string?)more["JobCardMd"]?["jobcardtype"] ?? "Job Card";
            // Lines are read from the live document, so the promotion carries the same items,
            // quantities and percentage discounts forward.
            var lines = await DocLinesAsync(prevTable, prevDocNo, typeName);

            if (to == Sale && lines.Count == 0)
                return PwaApiServer.Err(400, SaleNeedsItems);

            // paid is what the current document records (TPaid, else TAdv). It becomes prior for
            // an invoice and the carried amount for an order.
            var paid = rows[0].Paid;
            var customerId = (string?)more["cusid"] ?? "";
            JobBill? bill = null;

            // Final invoice: the payment the customer settles with now decides the bill.
            if (to == Sale)
            {
                var resolved = await ResolveBillAsync(billPayment, lines.Sum(l => l.NetAmount), paid, customerId, actorId);
                if (resolved.Error != null) return PwaApiServer.Err(409, resolved.Error);
                bill = resolved.Bill;
            }

            var docNo = await AllocateDocNoAsync(to, jobNo);
            // Cash is passed as the mode; it matters only when no bill was resolved and something
            // was already paid.
            await WriteDocumentAsync(to, jobNo, docNo, lines, customerId, (string?)more["cusName"] ?? "", paid, "Cash", actorId, actorName, prevDocNo, prevTable, bill);

            // The card is re-pointed only after the new document is written and the old one
            // disabled. A null result means the card row could not be re-read by jobNo.
            var moved = await PatchCardAsync(jobNo, c =>
            {
                c["table"] = TableFor(to);
                c["invNo"] = docNo;
                AddEvent(c, "BillingChanged", actorId, actorName, $"{StageName(from)} → {StageName(to)} ({docNo})");
            });
            if (moved == null) return PwaApiServer.Err(404, "Job card '" + jobNo + "' not found");
            // Printing is requested only after the card points at the new document.
            if (print) FireDocumentPrintDetached(docNo, to);
            return await GetEndpoint(jobNo);
        }

        /// <summary>A bill's own lines, straight off its billing table, placeholder rows left out.</summary>
        private static async Task<List<DocLine>> DocLinesAsync(string table, string docNo, string fallbackName)
        {
            // No table or number gives no lines, and promotion to Sale is then refused with
            // SaleNeedsItems.
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(docNo)) return new List<DocLine>();
            var standIn = string.IsNullOrWhiteSpace(fallbackName) ? "Job Card" : fallbackName;
            // A line is kept if it has a rate or is free of charge, or if it is not flagged
            // placeholder and either has notes or is named differently from the type. Disc is
            // turned back into a percentage so WriteDocumentAsync recomputes the same amount: qty
            // 1 at 200 with Disc 20 gives 10. porc goods marks a part; anything else is a service.
            return (await PwaApiServer.QueryAsync(
                $"SELECT `ItemID`,`Item`,`Qty`,`Price`,`Disc`,`GTotal`,`Tx`,`moredetails` FROM `{table}` WHERE `InvoiceNo`='{PwaApiServer.Es(docNo)}' "
                + "AND `invoicetype`='JobCard' AND COALESCE(`BillStatus`,'') != 'Disable' ORDER BY `slno`;",
                r => new DocLine
                {
                    Name = PwaApiServer.S(r, "Item"),
                    ItemId = PwaApiServer.S(r, "ItemID"),
                    IsService = !PwaApiServer.S(r, "moredetails").Contains("\"porc\": \"goods\"", StringComparison.OrdinalIgnoreCase),
                    Qty = PwaApiServer.D(r, "Qty"),
                    Rate = PwaApiServer.D(r, "Price"),
                    // lines keep their discount as a percentage of the line amount
                    DiscountPercent = PwaApiServer.D(r, "Qty") * PwaApiServer.D(r, "Price") > 0
                        ? Math.Round(PwaApiServer.D(r, "Disc") / (PwaApiServer.D(r, "Qty") * PwaApiServer.D(r, "Price")) * 100.0, 2) : 0,
                    Notes = PwaApiServer.S(r, "Tx"),
                    Placeholder = PwaApiServer.S(r, "moredetails").Contains("\"placeholder\": true"),
                    Foc = PwaApiServer.S(r, "moredetails").Contains("\"foc\": true")
                        || PwaApiServer.S(r, "moredetails").Contains("\"foc\":true")
                })).Where(l => l.Rate != 0 || l.Foc || (!l.Placeholder && (!string.IsNullOrWhiteSpace(l.Notes) ||
                    !string.Equals(l.Name.Trim(), standIn.Trim(), StringComparison.OrdinalIgnoreCase)))).ToList();
        }

        // ===== Bill items ==========================================================================

        private static async Task<(int, string)> ItemsEndpoint(string id, string body, string actorId, string actorName)
        {
            // Lines can be replaced only while the bill is an estimate; orders and invoices get a
            // 501.
            var cards = await FindCardAsync(id);
            if (cards.Count == 0) return PwaApiServer.Err(404, "Job card '" + id + "' not found");
            var more = cards[0].More;

            var stage = StageOf(DocTypeOfTable((string?)more["table"] ?? ""));
            if (stage != Estimate)
                return PwaApiServer.Err(501, "This job card is a " + StageName(stage) + " — change what it bills on PelbeVan desktop.");

            var jobNo = (string?)more["jobNo"] ?? "";
            var raw = ParseBody(body);
            // The estimate is rewritten in place under the same document number, and the event is
            // then recorded in a separate patch.
            await RewriteEstimateLinesAsync(cards[0], LinesFrom(raw["items"]), actorId, actorName);
            await PatchCardAsync(jobNo, c => AddEvent(c, "EstimateUpdated", actorId, actorName));

            return await GetEndpoint(jobNo);
        }

        /// <summary>
        /// Delete the estimate's rows and its moredetails, then write the new lines through
        /// WriteDocumentAsync so totals and all derived fields stay consistent.
        /// </summary>
        private static async Task RewriteEstimateLinesAsync(CardRow card, List<DocLine> lines, string actorId, string actorName)
        {
            // Deleting before writing leaves the document number with exactly one set of line rows
            // and one moredetails row.
            var more = card.More;
            var jobNo = (string?)more["jobNo"] ?? "";
            var docNo = (string?)more["invNo"] ?? "";

            await PwaApiServer.ExecAsync(
                $"DELETE FROM `estimate` WHERE `InvoiceNo`='{PwaApiServer.Es(docNo)}' AND `invoicetype`='JobCard'; "
                + $"DELETE FROM `moredetails` WHERE `Table`='estimate' AND `RefNo`='{PwaApiServer.Es(docNo)}' AND `mode`='JobCard';", true);

            // This call passes twelve arguments and no bill. C# prefers a candidate that needs no
            // default arguments, so it binds to the twelve-parameter WriteDocumentAsync, which
            // writes each row with an empty ItemID, a service porc and no discount.
            await WriteDocumentAsync(Estimate, jobNo, docNo, lines,
                (string?)more["cusid"] ?? "", (string?)more["cusName"] ?? "", card.Paid, "Cash", actorId, actorName,
                "", "");
        }

        /// <summary>True when two line lists bill the same thing, line by line.</summary>
        private static bool SameLines(List<DocLine> a, List<DocLine> b)
        {
            // Lines compare in order, so the same items reordered count as a change. Names are
            // compared trimmed but case-sensitively, quantities to three decimals, and rates and
            // discount amounts to cents.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i].Name.Trim(), b[i].Name.Trim(), StringComparison.Ordinal)) return false;
                if (!string.Equals(a[i].ItemId, b[i].ItemId, StringComparison.Ordinal)) return false;
                if (!string.Equals(a[i].Notes ?? "", b[i].Notes ?? "", StringComparison.Ordinal)) return false;
                if (a[i].Foc != b[i].Foc) return false;
                if (Math.Round(a[i].Qty, 3) != Math.Round(b[i].Qty, 3)) return false;
                if (Math.Round(a[i].Rate, 2) != Math.Round(b[i].Rate, 2)) return false;
                if (Math.Round(a[i].Amount * a[i].DiscountPercent / 100.0, 2) != Math.Round(b[i].Amount * b[i].DiscountPercent / 100.0, 2)) return false;
            }
            return true;
        }

        /// <summary>
        /// Apply the items array of a pushed update: only when the PWA sent one and it differs from
        /// the card's current bill, and only while the bill is still an estimate. Returns an error
        /// text, or null.
        /// </summary>
        private static async Task<string?> ApplyPushedItemsAsync(CardRow card, JObject payload, string actorId, string actorName)
        {
            // A push without an items array leaves the bill alone. Unchanged lines are accepted at
            // any stage, so resending an invoice's current lines is not rejected; only an actual
            // change to a bill past the estimate stage is.
            if (!(payload["items"] is JArray)) return null;
            var more = card.More;
            var table = DocTableOf(more);
            var docNo = DocRefOf(more);
            if (table.Length == 0 || docNo.Length == 0) return null;

            var wanted = LinesFrom(payload["items"]);
            var current = await DocLinesAsync(table, docNo, TypeNameOf(more));
            if (SameLines(current, wanted)) return null;

            // Only an estimate is re-lined; a later stage is changed on the desktop.
            var stage = StageOf(DocTypeOfTable(table));
            if (stage != Estimate)
                return "This job card is a " + StageName(stage) + " — change what it bills on PelbeVan desktop.";
            await RewriteEstimateLinesAsync(card, wanted, actorId, actorName);
            return null;
        }

        // ===== Job-card attachments ====================================================================

        /// <summary>Where uploaded job-card attachments are kept: pics\staff under the working directory.</summary>
        private static string AttachmentsRoot =>
            Path.Combine(Directory.GetCurrentDirectory(), "pics", "staff");

        /// <summary>
        /// Where an earlier build left attachments. Still read so files already on disk keep
        /// resolving; new uploads always go to AttachmentsRoot.
        /// </summary>
        private static string LegacyAttachmentsRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "pwa-attachments");

        /// <summary>
        /// AttachmentsRoot is searched first, so when both roots hold a file for the same id, the
        /// file under pics\staff is used.
        /// </summary>
        private static IEnumerable<string> AttachmentRoots
        {
            get
            {
                yield return AttachmentsRoot;
                yield return LegacyAttachmentsRoot;
            }
        }

        /// <summary>
        /// A "File Upload" field stores either a full file path or a bare attachment id. Either
        /// way the id is the filename without its extension; "jc-x-y-0.jpg" and "jc-x-y-0"
        /// resolve to the same thing.
        /// </summary>
        private static string AttachmentIdOf(string value)
        {
            // A value containing a slash or backslash, or having an extension, is treated as a
            // path; otherwise it is already an id. An id with a dot, such as jc.1, counts as
            // having an extension and is cut to jc.
            var v = (value ?? "").Trim();
            if (v.Length == 0) return "";
            return v.Contains('\\') || v.Contains('/') || Path.HasExtension(v)
                ? Path.GetFileNameWithoutExtension(v)
                : v;
        }

        /// <summary>
        /// Rewrite bare attachment ids in every "File Upload" field to the stored file's path;
        /// entries that already are paths, or whose file is not on disk, stay as they are.
        /// </summary>
        private static void NormalizePhotoFields(JObject more)
        {
            // Runs on every PatchCardAsync write. Entries that already contain a slash or
            // backslash are left alone, and a bare id whose file is not found stays a bare id.
            foreach (var f in more["JobCardMd"]?["Data"] as JArray ?? new JArray())
            {
                if (f is not JObject o) continue;
                if (MapUiType((string?)o["UiType"] ?? "") != "FileUpload") continue;
                var value = (string?)o["val"] ?? "";
                if (value.Length == 0) continue;
                var entries = value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToList();
                var changed = false;
                for (var i = 0; i < entries.Count; i++)
                {
                    if (entries[i].Contains('\\') || entries[i].Contains('/')) continue;
                    var path = AttachmentPath(entries[i]);
                    if (path.Length > 0) { entries[i] = path; changed = true; }
                }
                if (changed) o["val"] = string.Join(",", entries);
            }
        }

        private static string AttachmentPath(string id)
        {
            // IsSafeId runs first because the id becomes part of the EnumerateFiles pattern, and
            // wildcard or path characters fail it. The pattern id.* returns the first file with
            // that stem and any extension. A root that cannot be read is skipped.
            if (!IsSafeId(id)) return "";
            foreach (var root in AttachmentRoots)
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    var found = Directory.EnumerateFiles(root, id + ".*").FirstOrDefault();
                    if (found != null) return found;
                }
                catch { /* missing root */ }
            }
            return "";
        }

        /// <summary>
        /// Rebuild a "File Upload" field's value from the PWA's attachment list for that field:
        /// entries not managed by the PWA stay, the PWA's attachments are written as their stored
        /// paths, and removedId is dropped.
        /// </summary>
        private static void SyncFieldPaths(JObject more, string fieldId, string? removedId = null)
        {
            // Entries whose ids pwa.attachments lists under this field are replaced by current
            // paths; other entries are kept unless they carry removedId. A listed photo whose file
            // is not found keeps its existing entry, and with neither file nor entry it is left
            // out.
            if (string.IsNullOrEmpty(fieldId)) return;
            var data = more["JobCardMd"] as JObject ?? new JObject();
            var fields = data["Data"] as JArray ?? new JArray();
            var target = fields.OfType<JObject>().FirstOrDefault(f => (string?)f["UniqueID"] == fieldId);
            if (target == null) return;

            var managed = (more["pwa"]?["attachments"] as JArray ?? new JArray())
                .OfType<JObject>()
                .Where(a => (string?)a["fieldId"] == fieldId)
                .Select(a => (string?)a["id"] ?? "")
                .Where(id => id.Length > 0)
                .ToList();
            var current = ((string?)target["val"] ?? "")
                .Split(",", StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Trim())
                .Where(entry => entry.Length > 0)
                .ToList();

            var next = current
                .Where(entry => !managed.Contains(AttachmentIdOf(entry)) &&
                                !string.Equals(AttachmentIdOf(entry), removedId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var id in managed)
            {
                var path = AttachmentPath(id);
                if (path.Length == 0)
                    path = current.FirstOrDefault(entry => AttachmentIdOf(entry) == id) ?? "";
                if (path.Length > 0) next.Add(path);
            }

            target["val"] = string.Join(",", next);
            data["Data"] = fields;
            more["JobCardMd"] = data;
        }

        /// <summary>
        /// Allows 1 to 80 characters of letters, digits, underscore or hyphen. char.IsLetterOrDigit
        /// also admits non-ASCII letters and digits.
        /// </summary>
        private static bool IsSafeId(string id) =>
            id.Length > 0 && id.Length <= 80 && id.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-');

        /// <summary>
        /// GET /v1/attachments/{id}: the photo's bytes and content type, or null when it is not
        /// found.
        /// </summary>
        public static async Task<(byte[] Data, string ContentType)?> ReadAttachmentAsync(string id)
        {
            try
            {
                // An id that is not found locally but passes IsSafeId is requested through
                // JobcardPhotoSync.FetchByStemAsync, and a non-null result leads to a second
                // search on disk.
                var path = AttachmentPath(id);

                // A photo not on this install yet is fetched through the photo sync first.
                if (path.Length == 0 && IsSafeId(id) && await JobcardPhotoSync.FetchByStemAsync(id) != null)
                    path = AttachmentPath(id);

                if (path.Length == 0) return null;
                var ext = Path.GetExtension(path);
                // The content type is a reverse lookup of the extension, so a .bin file is served
                // as application/octet-stream. Any error, including a failed read, returns null.
                var mediaType = ImageTypes.FirstOrDefault(kv => string.Equals(kv.Value, ext, StringComparison.OrdinalIgnoreCase)).Key
                                ?? "application/octet-stream";
                return (File.ReadAllBytes(path), mediaType);
            }
            catch { return null; }
        }

        /// <summary>
        /// POST /v1/attachments/{jobNo}/{field} uploads a photo for a job card. The file is kept
        /// on disk, and moredetails.pwa.attachments records its id, size and URL. A second upload
        /// with the same id replaces the first.
        /// </summary>
        public static async Task<(int, string)> UploadAttachmentAsync(string path, string contentType, byte[] body, string authorization)
        {
            try
            {
                // This route authenticates itself from the Authorization header. The audit and
                // branch scopes are disposables that stay in force until the method returns.
                if (!PwaApiServer.IsAccessTokenValid(authorization, out var actorId, out var actorName))
                    return (401, JsonConvert.SerializeObject(new { error = "Unauthorized" }));
                var (branchId, branchUserId) = await PwaApiServer.AuditIdentityAsync(PwaApiServer.ReadAccessToken(authorization));
                using var audit = PelbeVanAuditContext.Push(branchId, branchUserId);
                using var branchScope = PelbeVanBranchScope.PushReport(-1, new[] { branchUserId });
                await PelbeVanBranchScope.EnsureWarmAsync("");

                // For /v1/attachments/{jobNo}/{field} the trimmed path splits into four parts, and
                // parts[2] is the card id. The field id actually used comes from the form, not
                // from the path.
                var parts = path.Trim('/').Split('/');
                if (parts.Length < 4) return (400, JsonConvert.SerializeObject(new { error = "Bad upload path" }));
                var cardId = Uri.UnescapeDataString(parts[2]);

                // Reads the text parts id, fieldId and mimeType and the file part named file. An
                // empty file or an id failing IsSafeId is a 400, and a blank mimeType falls back
                // to the file part's own Content-Type.
                var fields = ParseMultipart(body, contentType);
                var id = TextPart(fields, "id");
                var fieldId = TextPart(fields, "fieldId");
                var mimeType = TextPart(fields, "mimeType");
                var file = fields.FirstOrDefault(p => p.Name == "file");
                if (file == null || file.Data.Length == 0)
                    return (400, JsonConvert.SerializeObject(new { error = "No file in the upload" }));
                if (!IsSafeId(id)) return (400, JsonConvert.SerializeObject(new { error = "Bad attachment id" }));
                if (string.IsNullOrWhiteSpace(mimeType)) mimeType = file.ContentType;

                var cards = await FindCardAsync(cardId);
                if (cards.Count == 0) return (404, JsonConvert.SerializeObject(new { error = "Job card '" + cardId + "' not found" }));
                var jobNo = (string?)cards[0].More["jobNo"] ?? cardId;

                // An unknown MIME type is stored as .bin. Earlier files with this id are deleted
                // from both roots first, so re-uploading as png after jpg leaves one file and
                // AttachmentPath finds the new one.
                var ext = ImageTypes.TryGetValue(mimeType, out var known) ? known : ".bin";
                Directory.CreateDirectory(AttachmentsRoot);
                // Any earlier file stored under this id is replaced.
                foreach (var root in AttachmentRoots)
                    if (Directory.Exists(root))
                        foreach (var old in Directory.EnumerateFiles(root, id + ".*"))
                        {
                            try { File.Delete(old); } catch { /* locked right now */ }
                        }
                var stored = Path.Combine(AttachmentsRoot, id + ext);
                // The file is fully written before JobcardPhotoSync.UploadAsync is called. That
                // call is not awaited, so the response does not wait for it.
                await File.WriteAllBytesAsync(stored, file.Data);

                // Hand the file to the photo sync.
                JobcardPhotoSync.UploadAsync(stored);
                var url = "/v1/attachments/" + id;
                // The patch replaces any entry with the same id and records the size, URL, stored
                // path and time. It then rewrites the field's value, and it adds an event only for
                // a new id. The two-argument SyncFieldPaths call binds to the two-parameter
                // overload, which also drops unlisted entries whose file is not found.
                await PatchCardAsync(jobNo, more =>
                {
                    var pwa = more["pwa"] as JObject ?? new JObject();
                    var list = pwa["attachments"] as JArray ?? new JArray();
                    var existing = list.OfType<JObject>().FirstOrDefault(a => (string?)a["id"] == id);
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
                    // Point the field's value at the stored photo paths.
                    SyncFieldPaths(more, fieldId);
                    if (existing == null)
                        AddEvent(more, "PhotoAdded", actorId, actorName, fieldId);
                });

                // The response carries the id and the URL that GET /v1/attachments/{id} serves.
                return (200, JsonConvert.SerializeObject(new { id, url }));
            }
            catch (Exception ex)
            {
                // Any exception, including one from the file write, becomes a 500 carrying its
                // message.
                return (500, JsonConvert.SerializeObject(new { error = ex.Message }));
            }
        }

        /// <summary>
        /// Delete one job-card photo: the file on disk, its entry in moredetails.pwa.attachments,
        /// and its path in the "File Upload" field it belonged to.
        /// </summary>
        private static async Task<(int, string)> DeleteAttachmentEndpoint(string cardId, string attachmentId)
        {
            // The id is checked before it is used in a file pattern. An error while deleting files
            // stops the deletions and is ignored; the card is updated either way.
            if (!IsSafeId(attachmentId)) return PwaApiServer.Err(400, "Bad attachment id");
            var cards = await FindCardAsync(cardId);
            if (cards.Count == 0) return PwaApiServer.Err(404, "Job card '" + cardId + "' not found");
            var jobNo = (string?)cards[0].More["jobNo"] ?? cardId;

            try
            {
                foreach (var root in AttachmentRoots)
                    if (Directory.Exists(root))
                        foreach (var file in Directory.EnumerateFiles(root, attachmentId + ".*"))
                            File.Delete(file);
            }
            catch { /* already gone */ }

            // The field to clear is the one named by the removed attachment entry. If the id is
            // not in pwa.attachments, cleared stays empty and SyncFieldPaths changes no field.
            await PatchCardAsync(jobNo, more =>
            {
                var pwa = more["pwa"] as JObject ?? new JObject();
                var cleared = "";
                if (pwa["attachments"] is JArray list)
                {
                    var removed = list.OfType<JObject>().FirstOrDefault(a => (string?)a["id"] == attachmentId);
                    if (removed != null)
                    {
                        cleared = (string?)removed["fieldId"] ?? "";
                        list.Remove(removed);
                    }
                    pwa["attachments"] = list;
                }
                more["pwa"] = pwa;
                SyncFieldPaths(more, cleared, attachmentId);
            });

            // Answers 204 whether or not the card's JSON could be re-read.
            return (204, "");
        }

        /// <summary>
        /// Remove one photo id from whichever card holds it — found by the id alone. Does nothing
        /// when no card matches.
        /// </summary>
        private static async Task DeleteAttachmentAnywhereAsync(string attachmentId)
        {
            // The card is found by a LIKE search for the id in double quotes anywhere in the JSON
            // text, newest row first. Any card that has the quoted id somewhere in its JSON
            // matches, not only one listing it as an attachment.
            if (!IsSafeId(attachmentId)) return;
            var jobNo = await PwaApiServer.ScalarAsync(
                "SELECT COALESCE(`moredetails`->>'$.jobNo','') FROM `jobcard` WHERE JSON_VALID(`moredetails`)"
                + " AND `moredetails` LIKE '%\"" + PwaApiServer.Es(attachmentId) + "\"%'"
                + " ORDER BY `id` DESC LIMIT 1;");
            if (string.IsNullOrEmpty(jobNo)) return;
            await DeleteAttachmentEndpoint(jobNo, attachmentId);
        }

        /// <summary>
        /// One part of a multipart body: its form name, optional filename, Content-Type
        /// (octet-stream unless given) and raw bytes.
        /// </summary>
        private sealed class MultipartPart
        {
            public string Name = "";
            public string FileName = "";
            public string ContentType = "application/octet-stream";
            public byte[] Data = Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the first part with that name, decoded as UTF-8 and trimmed; a missing part
        /// gives an empty string.
        /// </summary>
        private static string TextPart(List<MultipartPart> parts, string name)
        {
            var p = parts.FirstOrDefault(x => x.Name == name);
            return p != null ? Encoding.UTF8.GetString(p.Data).Trim() : "";
        }

        /// <summary>
        /// Parse a multipart/form-data body into its fields and files, byte-wise so an embedded
        /// image survives intact. Pure string splitting corrupts binary bodies because the
        /// boundary and the surrounding CRLFs are the only safe separators.
        /// </summary>
        private static List<MultipartPart> ParseMultipart(byte[] body, string contentType)
        {
            // The boundary is read from the Content-Type parameter, unquoted and cut at any
            // following parameter; without one, no parts come back. For example boundary=XYZ gives
            // the separator --XYZ.
            var parts = new List<MultipartPart>();
            const string marker = "boundary=";
            var at = contentType.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return parts;

            var boundary = contentType.Substring(at + marker.Length).Trim().Trim('"');
            var semicolon = boundary.IndexOf(';');
            if (semicolon >= 0) boundary = boundary.Substring(0, semicolon).Trim();

            var sep = Encoding.ASCII.GetBytes("--" + boundary);
            var starts = new List<int>();
            // Every occurrence of the separator is recorded, including the closing --XYZ--. Each
            // part lies between two consecutive occurrences, so the closing marker ends the last
            // part.
            for (int i = 0; i + sep.Length <= body.Length; i++)
                if (Matches(body, i, sep)) starts.Add(i);

            for (int i = 0; i + 1 < starts.Count; i++)
            {
                // The CRLF after a separator and the CRLF before the next one are trimmed, so the
                // data length is exact.
                int from = starts[i] + sep.Length, to = starts[i + 1];
                if (from + 2 <= body.Length && body[from] == '\r' && body[from + 1] == '\n') from += 2;
                if (to - 2 >= from && body[to - 2] == '\r' && body[to - 1] == '\n') to -= 2;
                if (to <= from) continue;

                int split = -1;
                // Headers end at the first blank line (CRLF CRLF); a part without one is skipped.
                for (int k = from; k + 3 < to; k++)
                    if (body[k] == '\r' && body[k + 1] == '\n' && body[k + 2] == '\r' && body[k + 3] == '\n') { split = k; break; }
                if (split < 0) continue;

                var part = new MultipartPart();
                // Only Content-Disposition and Content-Type are read. Headers are decoded as
                // UTF-8, so non-ASCII filenames survive.
                foreach (var line in Encoding.UTF8.GetString(body, from, split - from).Split("\r\n"))
                {
                    if (line.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                    {
                        part.Name = HeaderValue(line, "name") ?? "";
                        part.FileName = HeaderValue(line, "filename") ?? "";
                    }
                    else if (line.StartsWith("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        var colon = line.IndexOf(':');
                        if (colon > 0) part.ContentType = line.Substring(colon + 1).Trim();
                    }
                }

                // The data starts after the four bytes of the blank line and runs to the trimmed
                // end; the bytes are copied, so the part does not depend on the body array.
                int dataFrom = split + 4;
                part.Data = new byte[Math.Max(0, to - dataFrom)];
                if (part.Data.Length > 0) Buffer.BlockCopy(body, dataFrom, part.Data, 0, part.Data.Length);
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>
        /// The caller's loop bound keeps at + pattern.Length within data, so no bounds check is
        /// needed here.
        /// </summary>
        private static bool Matches(byte[] data, int at, byte[] pattern)
        {
            for (int i = 0; i < pattern.Length; i++)
                if (data[at + i] != pattern[i]) return false;
            return true;
        }

        /// <summary>Pull a quoted attribute out of a Content-Disposition / filename clause.</summary>
        private static string? HeaderValue(string line, string key)
        {
            // Attributes after the first semicolon are split on semicolons and matched by exact
            // key, so asking for name does not pick up filename. In form-data; name="file";
            // filename="a.jpg", name is file and filename is a.jpg.
            var at = line.IndexOf(';');
            if (at < 0) return null;
            foreach (var segment in line.Substring(at + 1).Split(';'))
            {
                var eq = segment.IndexOf('=');
                if (eq < 0) continue;
                if (!segment.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                var v = segment.Substring(eq + 1).Trim();
                if (v.Length >= 2 && v[0] == '"' && v[^1] == '"') v = v.Substring(1, v.Length - 2);
                return v;
            }
            return null;
        }

        /// <summary>
        /// Read the card's moredetails JSON, apply a change, write it back. Returns the parsed
        /// object so callers can build a response without reading twice.
        /// </summary>
        private static async Task<JObject?> PatchCardAsync(string jobNo, Action<JObject> patch)
        {
            // The newest row with this jobNo is read, but the UPDATE writes every row carrying
            // that jobNo, so all such rows end up with the same JSON. Only jobNo is matched, never
            // localId.
            var raw = await PwaApiServer.ScalarAsync(
                "SELECT `moredetails` FROM `jobcard` WHERE COALESCE(`moredetails`->>'$.jobNo','') = '" + PwaApiServer.Es(jobNo) + "' ORDER BY `id` DESC LIMIT 1;");
            // Null means no card or invalid JSON; every caller turns it into a 404, or ignores it.
            if (!ZendeRixHelper.IsValidJson(raw)) return null;

            JObject more;
            try { more = ParseJson(raw); } catch { return null; }

            // The caller's change runs first; photo fields are then turned into paths and
            // updatedAt is stamped, so every patch gets both.
            patch(more);
            // Every write keeps photo fields path-shaped.
            NormalizePhotoFields(more);

            var pwa = more["pwa"] as JObject ?? new JObject();
            pwa["updatedAt"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
            more["pwa"] = pwa;

            await PwaApiServer.ExecAsync(
                $"UPDATE `jobcard` SET `moredetails` = '{PwaApiServer.Es(more.ToString(Formatting.None))}' "
                + $"WHERE COALESCE(`moredetails`->>'$.jobNo','') = '{PwaApiServer.Es(jobNo)}';", true);
            return more;
        }

        /// <summary>Append an entry to the card's own event history (kept to the latest 100).</summary>
        private static void AddEvent(JObject more, string action, string userId, string userName,
                                     string? note = null, string? from = null, string? to = null)
        {
            // Events are capped at 100 by dropping the oldest. Times are local with no offset, and
            // a user id gets the user- prefix to match the staff ids sent to the app.
            var pwa = more["pwa"] as JObject ?? new JObject();
            var events = pwa["events"] as JArray ?? new JArray();
            events.Add(new JObject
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
            while (events.Count > 100) events.RemoveAt(0);
            pwa["events"] = events;
            more["pwa"] = pwa;
        }

        /// <summary>
        /// Any non-empty status is stored as given, without checking it against the catalog. The
        /// path id is used directly as jobNo, so a localId does not find the card here.
        /// </summary>
        private static async Task<(int, string)> StatusEndpoint(string jobNo, string body, string actorId, string actorName)
        {
            var raw = ParseBody(body);
            var status = (string?)raw["status"] ?? "";
            if (string.IsNullOrWhiteSpace(status)) return PwaApiServer.Err(400, "A status is required");
            var note = (string?)raw["note"] ?? "";

            var moved = await PatchCardAsync(jobNo, more =>
            {
                var from = (string?)more["status"] ?? "";
                more["status"] = status;
                AddEvent(more, "StatusChanged", actorId, actorName, string.IsNullOrWhiteSpace(note) ? null : note, from, status);
            });
            if (moved == null) return PwaApiServer.Err(404, "Job card '" + jobNo + "' not found");
            return await GetEndpoint(jobNo);
        }

        /// <summary>
        /// An empty technicianId unassigns the card. A non-empty one must match an active staff id
        /// once the user- prefix is removed. The card stores the technician's name, not the id, in
        /// TechnisionName.
        /// </summary>
        private static async Task<(int, string)> TechnicianEndpoint(string jobNo, string body, string actorId, string actorName)
        {
            var raw = ParseBody(body);
            var technicianId = ((string?)raw["technicianId"] ?? "").Replace("user-", "");
            var name = "";
            if (!string.IsNullOrWhiteSpace(technicianId))
            {
                var staff = await StaffAsync();
                name = staff.FirstOrDefault(s => s.Id == technicianId)?.Name ?? "";
                if (name.Length == 0) return PwaApiServer.Err(400, "Unknown technician '" + technicianId + "'");
            }

            var moved = await PatchCardAsync(jobNo, more =>
            {
                more["TechnisionName"] = name;
                AddEvent(more, name.Length == 0 ? "Unassigned" : "Assigned", actorId, actorName, name.Length == 0 ? null : name);
            });
            if (moved == null) return PwaApiServer.Err(404, "Job card '" + jobNo + "' not found");
            return await GetEndpoint(jobNo);
        }

        /// <summary>
        /// A docType is applied first through PromoteAsync; if that fails, none of the other fields
        /// are saved. Repeating the card's current docType passes through unchanged.
        /// </summary>
        private static async Task<(int, string)> UpdateEndpoint(string id, string body, string actorId, string actorName)
        {
            var req = ParseBody(body);

            // A docType moves the billing document first; the card is looked up again afterwards.
            if (req["docType"] != null)
            {
                var (status, error) = await PromoteAsync(id, (string?)req["docType"] ?? "", actorId, actorName, (bool?)req["print"] ?? false, req["billPayment"] as JObject);
                if (status != 200) return (status, error);
            }

            // The card is looked up again after any promotion, so jobNo is read from fresh JSON.
            var rows = await FindCardAsync(id);
            if (rows.Count == 0) return PwaApiServer.Err(404, "Job card '" + id + "' not found");
            var jobNo = (string?)rows[0].More["jobNo"] ?? id;

            var moved = await PatchCardAsync(jobNo, more =>
            {
                ApplyEditable(more, req, actorId, actorName);
            });
            if (moved == null) return PwaApiServer.Err(404, "Job card '" + jobNo + "' not found");
            return await GetEndpoint(jobNo);
        }

        /// <summary>
        /// Apply editable fields into moredetails, shared by the single and batch endpoints so
        /// they stay identical.
        /// </summary>
        private static void ApplyEditable(JObject more, JObject req,
                                          string actorId, string actorName)
        {
            // Keys are applied only when present in the request, so a partial update leaves other
            // values alone; an explicit null writes an empty string.
            var pwa = more["pwa"] as JObject ?? new JObject();
            if (req["cancelReason"] != null) pwa["cancelReason"] = (string?)req["cancelReason"];
            more["pwa"] = pwa;

            foreach (var key in new[] { "diagnosis", "resolution", "asset", "complaint", "priority" })
            {
                if (req[key] != null)
                {
                    more[key] = (string?)req[key] ?? "";
                    pwa.Remove(key);   // the legacy shadow copy must not override the top-level field
                }
            }
            // An unparseable promisedAt is stored as an empty string, which MapCard shows as no
            // promised date.
            if (req["promisedAt"] != null)
            {
                more["promisedAt"] = IsoDate((string?)req["promisedAt"]);
                pwa.Remove("promisedAt");
            }

            if (req["fields"] is JArray fields)
            {
                var data = more["JobCardMd"] as JObject ?? new JObject();
                var jcData = data["Data"] as JArray ?? new JArray();
                foreach (var f in fields.OfType<JObject>())
                {
                    var fieldId = (string?)f["fieldId"] ?? "";
                    if (fieldId.Length == 0) continue;
                    var target = jcData.OfType<JObject>().FirstOrDefault(d => (string?)d["UniqueID"] == fieldId);
                    if (target == null) continue;

                    // File Upload fields carry photo ids: drop attachments no longer listed and
                    // store the remaining ones as their file paths.
                    if (MapUiType((string?)target["UiType"] ?? "") == "FileUpload")
                    {
                        // The submitted ids define the field. pwa entries under this field that
                        // are not listed are removed from the record, though their files stay on
                        // disk. The value becomes the paths of listed ids found on disk, so an id
                        // whose file is not found is dropped.
                        var ids = ((string?)f["value"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(AttachmentIdOf).ToArray();
                        if ((more["pwa"]?["attachments"] as JArray) is JArray attachments)
                            foreach (var a in attachments.OfType<JObject>()
                                .Where(a => (string?)a["fieldId"] == fieldId && !ids.Contains((string?)a["id"] ?? ""))
                                .ToList()) attachments.Remove(a);
                        target["val"] = string.Join(",", ids.Select(AttachmentPath).Where(p => p.Length > 0));
                    }
                    else target["val"] = (string?)f["value"] ?? "";
                }
                data["Data"] = jcData;
                more["JobCardMd"] = data;
            }

            // Every call appends an Updated event, even when the request changed nothing.
            AddEvent(more, "Updated", actorId, actorName);
        }

        // ===== Customers ==========================================================================

        /// <summary>
        /// Customer extras kept inside the customer row's own JSON: cusmores.VehDet (the vehicle
        /// list), cusmores.dob (the birthday) and cusmores.Remarks.
        /// </summary>
        private static JObject CusMore(string moredetails)
        {
            // Invalid or non-object JSON, or a row without cusmores, gives an empty object.
            if (!ZendeRixHelper.IsValidJson(moredetails)) return new JObject();
            try { return (ParseJson(moredetails)["cusmores"] as JObject) ?? new JObject(); }
            catch { return new JObject(); }
        }

        /// <summary>
        /// Only vehicle rows with a non-blank VehicleNo are listed; their other columns are not
        /// sent.
        /// </summary>
        private static List<string> Vehicles(JObject cusmores)
        {
            var vehicles = new List<string>();
            if (cusmores["VehDet"] is not JArray arr) return vehicles;
            foreach (var v in arr.OfType<JObject>())
            {
                var no = (string?)v["VehicleNo"] ?? "";
                if (!string.IsNullOrWhiteSpace(no)) vehicles.Add(no);
            }
            return vehicles;
        }

        private static object MapCustomer(MySqlDataReader r)
        {
            // The birthday is cut to its first ten characters, the day part. Empty address and
            // GSTIN become null, and updated_at goes through ParseDbDate.
            var more = CusMore(PwaApiServer.S(r, "moredetails"));
            var birthday = (string?)more["dob"] ?? "";
            if (birthday.StartsWith("0001", StringComparison.Ordinal)) birthday = "";   // empty-date sentinel
            return new
            {
                id = PwaApiServer.S(r, "id"),
                name = PwaApiServer.S(r, "Name"),
                phone = PwaApiServer.S(r, "MobNo"),
                address = string.IsNullOrWhiteSpace(PwaApiServer.S(r, "address")) ? null : PwaApiServer.S(r, "address"),
                gstNumber = string.IsNullOrWhiteSpace(PwaApiServer.S(r, "GSTIN")) ? null : PwaApiServer.S(r, "GSTIN"),
                birthday = birthday.Length == 0 ? null : birthday[..Math.Min(10, birthday.Length)],
                remarks = (string?)more["Remarks"],
                vehicles = Vehicles(more),
                balance = PwaApiServer.D(r, "Credit"),
                updatedAt = PwaApiServer.ParseDbDate(PwaApiServer.S(r, "updated_at"))
            };
        }

        /// <summary>Item search for the job-card picker — saleable, non-discontinued items only.</summary>
        private static async Task<(int, string)> ItemSearchEndpoint(string? q)
        {
            // Only saleable items not flagged dis are searched, within the branch scope MasterAnd
            // adds.
            var where = "`items`.`isSale` <> 'false' AND COALESCE(`items`.`v`,'') <> 'dis'"
                      + PelbeVanBranchScope.MasterAnd("items", "`items`.`outlet_id`");
            if (!string.IsNullOrWhiteSpace(q))
            {
                q = q.Trim();
                // Every whitespace-separated token must match name, code or plu, so oil filter
                // finds names with both words in any order. An exact UID match on the whole query
                // is also accepted.
                var tokens = q.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => { var e = PwaApiServer.Es(t); return $"(`Name` LIKE '%{e}%' OR `code` LIKE '%{e}%' OR `plu` LIKE '%{e}%')"; });
                where += $" AND (({string.Join(" AND ", tokens)}) OR `UID`='{PwaApiServer.Es(q)}')";
            }
            // The discount offered is the larger of the item's and its category's discount.
            var rows = await PwaApiServer.QueryAsync(
                "SELECT `items`.`UID`,`items`.`Name`,`items`.`SellingPrice`,`items`.`VAT`,`items`.`i`,`items`.`porc`,`items`.`code`,`items`.`plu`,`items`.`Disc`,"
                + "COALESCE(`category`.`Discount`,0) AS `CatDisc` FROM `items` LEFT JOIN `category` ON TRIM(`category`.`Category`) = TRIM(`items`.`Category`) WHERE " + where + " ORDER BY `items`.`Name` LIMIT 30;",
                r =>
                {
                    // SellingPrice is the net price; tax is added unless the item's flags mark
                    // the price as tax-inclusive or it has no tax.
                    var net = PwaApiServer.D(r, "SellingPrice");
                    var tax = PwaApiServer.D(r, "VAT");
                    // A net price of 100 with VAT 18 shows 118. When the i flags contain sp, or
                    // tax is 0 or less, 100 is shown unchanged.
                    var price = PwaApiServer.S(r, "i").Contains("sp", StringComparison.OrdinalIgnoreCase) || tax <= 0 ? net : net * (1 + tax / 100.0);
                    var code = PwaApiServer.S(r, "code");
                    var plu = PwaApiServer.S(r, "plu");

                    return (object)new
                    {
                        id = PwaApiServer.S(r, "UID"),
                        name = PwaApiServer.S(r, "Name"),
                        kind = PwaApiServer.S(r, "porc").Contains("service", StringComparison.OrdinalIgnoreCase) ? "Service" : "Part",
                        price = Math.Round(price, 2),
                        code = string.IsNullOrWhiteSpace(code) ? null : code,
                        plu = string.IsNullOrWhiteSpace(plu) ? null : plu,
                        discPerc = Math.Max(PwaApiServer.D(r, "Disc"), PwaApiServer.D(r, "CatDisc"))
                    };
                });
            return PwaApiServer.Ok(rows);
        }

        private static async Task<(int, string)> CustomersEndpoint(string? q)
        {
            // Excludes disabled customers and applies the branch scope before any search term.
            var where = "`status` != 'Disabled'" + PelbeVanBranchScope.MasterAnd("customers", "`outlet_id`");
            if (!string.IsNullOrWhiteSpace(q))
            {
                // The term also matches the vehicle list's JSON text, so a vehicle number finds
                // its owner.
                var esc = PwaApiServer.Es(q);
                where += $" AND (`Name` LIKE '%{esc}%' OR `MobNo` LIKE '%{esc}%' "
                      + "OR COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.cusmores.VehDet' ELSE NULL END, '') LIKE '%" + esc + "%')";
            }
            var rows = await PwaApiServer.QueryAsync(
                $"SELECT {CustomerCols} FROM `customer` WHERE {where} ORDER BY `Name` LIMIT 2000;", MapCustomer);
            return PwaApiServer.Ok(rows);
        }

        private static async Task<(int, string)> CustomerCreateEndpoint(string body)
        {
            // Only name is required. Columns not taken from the request are inserted empty or 0,
            // with status Active and DueDate and openingDate set to today.
            var raw = ParseBody(body);
            var name = (string?)raw["name"] ?? "";
            if (string.IsNullOrWhiteSpace(name)) return PwaApiServer.Err(400, "Customer name is required");

            var id = await NewCustomerIdAsync((string?)raw["idSource"]);
            var more = CustomerMore(new JObject(), raw);

            await PwaApiServer.ExecAsync(
                "INSERT INTO `customer` (`id`,`Name`,`MobNo`,`UID`,`address`,`place`,`DueDate`,`state`,`statecode`,`GSTIN`,`group`,`opening`,`openingDate`,`code`,`Credit`,`Giftcard`,`status`,`Point`,`moredetails`) VALUES "
                + $"('{PwaApiServer.Es(id)}','{PwaApiServer.Es(name)}','{PwaApiServer.Es((string?)raw["phone"])}','','{PwaApiServer.Es((string?)raw["address"])}','','{DateTime.Now:yyyy-MM-dd}','','',"
                + $"'{PwaApiServer.Es((string?)raw["gstNumber"])}','','0','{DateTime.Now:yyyy-MM-dd}','','0','','Active','0','{PwaApiServer.Es(more.ToString(Formatting.None))}');", true);

            return await CustomerByIdAsync(id);
        }

        private static async Task<(int, string)> CustomerUpdateEndpoint(string id, string body)
        {
            // moredetails is read and rewritten only when one of its three keys is sent. An
            // unknown id changes nothing, and the final read answers 404.
            var req = ParseBody(body);
            // Field presence is the contract: only the fields the PWA sent are written.
            var sets = new List<string>();
            if (req["name"] != null) sets.Add("`Name`='" + PwaApiServer.Es((string?)req["name"]) + "'");
            if (req["phone"] != null) sets.Add("`MobNo`='" + PwaApiServer.Es((string?)req["phone"]) + "'");
            if (req["address"] != null) sets.Add("`address`='" + PwaApiServer.Es((string?)req["address"]) + "'");
            if (req["gstNumber"] != null) sets.Add("`GSTIN`='" + PwaApiServer.Es((string?)req["gstNumber"]) + "'");
            if (req["vehicles"] != null || req["birthday"] != null || req["remarks"] != null)
            {
                var existing = await PwaApiServer.ScalarAsync("SELECT `moredetails` FROM `customer` WHERE `id`='" + PwaApiServer.Es(id) + "' LIMIT 1;");
                var more = ZendeRixHelper.IsValidJson(existing) ? ParseJson(existing) : new JObject();
                sets.Add("`moredetails`='" + PwaApiServer.Es(CustomerMore(more, req).ToString(Formatting.None)) + "'");
            }
            if (sets.Count > 0)
            {
                // Nothing is updated when no known key was sent; the current row is still
                // returned.
                await PwaApiServer.ExecAsync($"UPDATE `customer` SET {string.Join(", ", sets)} WHERE `id`='{PwaApiServer.Es(id)}';", true);
            }
            return await CustomerByIdAsync(id);
        }

        /// <summary>
        /// Write the PWA's edits into the customer's own moredetails JSON (cusmores.VehDet,
        /// cusmores.dob, cusmores.Remarks).
        /// </summary>
        private static JObject CustomerMore(JObject existing, JObject req)
        {
            // A vehicles array replaces the list in request order. Each number reuses the prior
            // row with the same number (case-insensitive), so its other columns survive. New
            // numbers get an empty VehicleName, and numbers not sent are removed.
            var cusmores = existing["cusmores"] as JObject ?? new JObject();

            if (req["vehicles"] is JArray vehicles)
            {
                var prior = cusmores["VehDet"] as JArray ?? new JArray();
                var rows = new JArray();
                foreach (var p in vehicles.Select(v => (string?)v).Where(v => !string.IsNullOrWhiteSpace(v)))
                {
                    // Keep an existing vehicle row whole (matched case-insensitively by number).
                    var match = prior.OfType<JObject>().FirstOrDefault(r => string.Equals((string?)r["VehicleNo"], p, StringComparison.OrdinalIgnoreCase));
                    rows.Add(match ?? new JObject { ["VehicleNo"] = p, ["VehicleName"] = "" });
                }
                cusmores["VehDet"] = rows;
            }
            if (req["birthday"] != null) cusmores["dob"] = (string?)req["birthday"];
            if (req["remarks"] != null) cusmores["Remarks"] = (string?)req["remarks"];

            existing["cusmores"] = cusmores;
            return existing;
        }

        /// <summary>
        /// A new customer id: the next AccNo counter value, or a "PWA" + timestamp id when the
        /// client asks for a random id or the counter is unavailable.
        /// </summary>
        private static async Task<string> NewCustomerIdAsync(string? idSource)
        {
            // The timestamp id is built first so it serves both the random choice and the
            // fallback; idSource is compared case-insensitively and defaults to accno.
            var id = "PWA" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if ((idSource ?? "accno").ToLowerInvariant() == "random") return id;
            try
            {
                var next = await PwaApiServer.NextCounterAsync("AccNo");
                if (!string.IsNullOrWhiteSpace(next)) return next;
            }
            catch { /* unavailable — keep the timestamp id rather than fail the save */ }
            return id;
        }

        private static async Task<(int, string)> CustomerByIdAsync(string id)
        {
            // Returns the customer as MapCustomer shapes it, or 404 when no row has that id.
            var rows = await PwaApiServer.QueryAsync(
                $"SELECT {CustomerCols} FROM `customer` WHERE `id`='{PwaApiServer.Es(id)}' LIMIT 1;", MapCustomer);
            return rows.Count > 0 ? PwaApiServer.Ok(rows[0]) : PwaApiServer.Err(404, "Customer '" + id + "' not found");
        }

        // ===== Settings ===========================================================================

        public static async Task<(int, string)> SettingsEndpoint()
        {
            // The company record may be plain text rather than JSON — try structured fields
            // first, fall back to the raw name.
            var raw = await PwaApiServer.ScalarAsync("SELECT `company` FROM `company` ORDER BY `id` DESC LIMIT 1;");
            // These defaults stand when the company row is absent or unreadable.
            var name = "PelbeVan Service";
            string? address = null, phone = null, gst = null;
            try
            {
                // ParseJson throws on plain text or null, which sends control to the catch below.
                var o = ParseJson(raw);
                name = (string?)o["Name"] ?? (string?)o["name"] ?? (string?)o["company"] ?? name;
                address = (string?)o["Address"] ?? (string?)o["address"];
                phone = (string?)o["Mobile"] ?? (string?)o["Phone"] ?? (string?)o["mobile"];
                gst = (string?)o["GSTIN"] ?? (string?)o["gstin"];
            }
            catch
            {
                // Plain text under 100 characters is taken as the company name; longer text is
                // ignored.
                if (!string.IsNullOrWhiteSpace(raw) && raw.Length < 100) name = raw;
            }

            // Symbol, code and decimals come from the desktop preferences; the other settings
            // below are fixed values.
            var (symbol, code, decimals) = await PwaApiServer.CurrencyFromPrefAsync();

            return PwaApiServer.Ok(new
            {
                id = "settings",
                name,
                prefix = "PELBEVAN-SVC",
                address,
                phone,
                gstNumber = gst,
                currencySymbol = symbol,
                currencyCode = code,
                decimals,
                tokenRetentionDays = 0,
                photoRetentionDays = 48,
                openingTime = "09:00",
                closingTime = "20:00"
            });
        }

        // ===== Sync ==============================================================================

        /// <summary>
        /// Everything the job-card PWA works off, in one round trip: catalog, customers and job
        /// cards.
        /// </summary>
        private static async Task<(int, string)> SyncPull(string actorId)
        {
            // The same 2000-card, branch-scoped, newest-first read as the list endpoint, without
            // its filters. Customers are capped at 2000 as well, and the catalog is built inside
            // the response.
            var cards = await CardRowsAsync(PelbeVanBranchScope.And("j.`outlet_id`"), 2000);
            var (typeIds, staffIds) = await LookupsAsync();

            var customers = await PwaApiServer.QueryAsync(
                $"SELECT {CustomerCols} FROM `customer` WHERE `status` != 'Disabled'{PelbeVanBranchScope.MasterAnd("customers", "`outlet_id`")} ORDER BY `Name` LIMIT 2000;", MapCustomer);

            return PwaApiServer.Ok(new
            {
                catalog = await CatalogAsync(),
                customers,
                jobCards = cards.Select(r => MapCard(r, typeIds, staffIds)).ToList(),
                notifications = Array.Empty<object>(),
                serverTime = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss")
            });
        }

        /// <summary>
        /// Apply outbox mutations the PWA queued while offline, in order, per item. Job cards and
        /// customers can be created and updated, attachments deleted; a create that was already
        /// applied (same localId) returns the existing card. Created records are reported back as
        /// localId → serverId mappings.
        /// </summary>
        private static async Task<(int, string)> SyncPush(string body, string actorId, string actorName)
        {
            // Items are applied one by one in array order. A failure on one item, thrown or
            // returned, rejects only that item, and the rest continue.
            var envelope = ParseBody(body);
            var items = envelope["items"] as JArray ?? new JArray();
            var accepted = new List<string>();
            var rejected = new List<object>();
            var mappings = new List<object>();

            foreach (var item in items.OfType<JObject>())
            {
                var id = (string?)item["id"] ?? "";
                var entity = (string?)item["entity"] ?? "";
                var operation = (string?)item["operation"] ?? "";
                var payload = item["payload"] as JObject ?? new JObject();

                try
                {
                    switch (entity)
                    {
                        case "jobcard":
                            if (operation == "create")
                            {
                                var localId = (string?)payload["id"] ?? "";

                                // Payments queued with an offline create are summed into one
                                // advance, using the first payment's method. CreateEndpoint keeps
                                // it only for a user who may take payments.
                                var prepaid = (payload["payments"] as JArray ?? new JArray())
                                    .OfType<JObject>().Sum(p => (double?)p["amount"] ?? 0);

                                var enriched = (JObject)payload.DeepClone();    // keep the PWA's own localId in the new card
                                enriched["localId"] = localId;
                                if (prepaid > 0)
                                    enriched["advance"] = new JObject
                                    {
                                        ["amount"] = prepaid,
                                        ["method"] = (string?)(payload["payments"] as JArray)?.OfType<JObject>().First()["method"] ?? "Cash"
                                    };

                                // Creation goes through CreateEndpoint, so localId idempotency
                                // applies: a resent create returns the same card and is accepted
                                // again.
                                var (status, resBody) = await CreateEndpoint(enriched.ToString(Formatting.None), actorId, actorName);
                                if (status != 200) { rejected.Add(new { id, reason = ErrorTextOf(resBody) }); continue; }

                                accepted.Add(id);
                                // serverId is the id from the create response, which MapCard sets
                                // to the job number.
                                mappings.Add(new { operationId = id, entity, localId, serverId = (string?)ParseJson(resBody)["id"] ?? "" });
                            }
                            else if (operation == "update")
                            {
                                // The payload id may still be the app's localId; FindCardAsync
                                // resolves either form.
                                var localId = (string?)payload["id"] ?? "";
                                var cards = await FindCardAsync(localId);
                                if (cards.Count == 0)
                                {
                                    rejected.Add(new { id, reason = "Job card '" + localId + "' is not on the server" });
                                    continue;
                                }
                                var jobNo = (string?)cards[0].More["jobNo"] ?? localId;

                                // Steps run in order: bill lines, then promotion, then status,
                                // technician and editable fields. A failure at either billing step
                                // rejects the item before any field is patched.
                                var linesErr = await ApplyPushedItemsAsync(cards[0], payload, actorId, actorName);
                                if (linesErr != null) { rejected.Add(new { id, reason = linesErr }); continue; }

                                // A later docType than the card's current one promotes the bill.
                                var docType = (string?)payload["docType"];
                                // Only a later docType promotes; an equal or earlier one is
                                // ignored here rather than rejected.
                                if (docType != null
                                    && StageOf(docType) > StageOf(DocTypeOfTable((string?)cards[0].More["table"] ?? "")))
                                {
                                    var (promoted, promotedBody) = await PromoteAsync(jobNo, docType, actorId, actorName,
                                        (bool?)payload["print"] ?? false, payload["billPayment"] as JObject);
                                    if (promoted != 200) { rejected.Add(new { id, reason = ErrorTextOf(promotedBody) }); continue; }
                                }

                                // technicianName is written as given, without checking it against
                                // staff; status is written only when non-blank.
                                var moved = await PatchCardAsync(jobNo, p =>
                                {
                                    var status = (string?)payload["status"];
                                    if (!string.IsNullOrWhiteSpace(status)) p["status"] = status;
                                    var tech = (string?)payload["technicianName"];
                                    if (tech != null) p["TechnisionName"] = tech;
                                    ApplyEditable(p, payload, actorId, actorName);
                                });
                                if (moved == null) { rejected.Add(new { id, reason = "Job card '" + jobNo + "' is not on the server" }); continue; }
                                accepted.Add(id);
                                // A mapping is reported only when the client still addressed the
                                // card by its localId.
                                if (localId != jobNo) mappings.Add(new { operationId = id, entity, localId, serverId = jobNo });
                            }
                            else
                            {
                                rejected.Add(new { id, reason = DesktopOnly });
                            }
                            break;

                        case "customer":
                            if (operation == "create")
                            {
                                var localId = (string?)payload["id"] ?? "";
                                // A mapping is reported only when the server's id differs from the
                                // client's, as it does for a counter-numbered id.
                                var (status, resBody) = await CustomerCreateEndpoint(payload.ToString(Formatting.None));
                                if (status != 200) { rejected.Add(new { id, reason = ErrorTextOf(resBody) }); continue; }
                                accepted.Add(id);
                                var serverId = (string?)ParseJson(resBody)["id"] ?? "";
                                if (serverId.Length > 0 && serverId != localId)
                                    mappings.Add(new { operationId = id, entity, localId, serverId });
                            }
                            else if (operation == "update")
                            {
                                // The update is accepted whatever CustomerUpdateEndpoint returns,
                                // including a 404 for an unknown id.
                                await CustomerUpdateEndpoint((string?)payload["id"] ?? "", payload.ToString(Formatting.None));
                                accepted.Add(id);
                            }
                            else
                            {
                                rejected.Add(new { id, reason = "'" + entity + "' " + operation + " is not accepted from the PWA — use PelbeVan desktop." });
                            }
                            break;

                        case "attachment":
                            if (operation == "delete")
                            {
                                // Accepted even when no card holds the photo.
                                await DeleteAttachmentAnywhereAsync((string?)payload["id"] ?? "");
                                accepted.Add(id);
                            }
                            else
                            {
                                rejected.Add(new { id, reason = "'" + entity + "' " + operation + " is not accepted from the PWA — use PelbeVan desktop." });
                            }
                            break;

                        default:
                            rejected.Add(new { id, reason = "'" + entity + "' " + operation + " is not accepted from the PWA — use PelbeVan desktop." });
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A thrown exception rejects the item with its message, and processing moves
                    // to the next item.
                    rejected.Add(new { id, reason = ex.Message });
                }
            }

            return PwaApiServer.Ok(new
            {
                accepted,
                rejected,
                conflicts = Array.Empty<object>(),
                mappings
            });
        }

        /// <summary>
        /// Takes message from an error body; a body without it, or one that is not JSON, is
        /// returned as it stands.
        /// </summary>
        private static string ErrorTextOf(string? json)
        {
            try { return (string?)ParseJson(json!)["message"] ?? json!; }
            catch { return json!; }
        }
    

        private static object MapType(TypeRow row, int sortOrder)
        {
            var fields = new List<object>();
            if (row.More["Data"] is JArray data)
            {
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
                            if (string.IsNullOrWhiteSpace(name)) continue;
                            listItemsSrc.Add((name, (string?)li["parent"] ?? "", (int?)li["level"] ?? 0));
                        }
                    }
                    var nested = ui == "NestedComboBox";
                    var roots = listItemsSrc.Where(n => !nested || n.parent.Length == 0).Select(n => n.name).ToList();
                    var nestedItems = nested
                        ? listItemsSrc.Select(n => (object)new { name = n.name, parent = n.parent, level = n.level }).ToList()
                        : new List<object>();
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


        /// <summary>
        /// calls written as StaffAsync() bind to this overload rather than to the one with an
        /// optional parameter. No branch scope is applied here, so every active staff member is
        /// returned.
        /// </summary>
        private static async Task<List<StaffRow>> StaffAsync()
        {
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
        /// Document lines from the PWA's item format (`name`/`qty`/`rate`/`notes`). A job with no
        /// items still bills as a single zero-rated line named after the job.
        /// </summary>
        private static List<DocLine> LinesFrom(JToken? items, string fallbackName)
        {
            // Unlike the one-argument overload, this never returns an empty list: with no named
            // items it yields one zero-rate line named after the job, or Job Card.
            var lines = new List<DocLine>();
            foreach (var it in (items as JArray ?? new JArray()).OfType<JObject>())
            {
                var name = (string?)it["name"] ?? "";
                if (string.IsNullOrWhiteSpace(name)) continue;
                lines.Add(new DocLine { Name = name, Qty = (double?)it["qty"] ?? 1, Rate = (double?)it["rate"] ?? 0, Notes = (string?)it["notes"] ?? "" });
            }
            if (lines.Count == 0)
                lines.Add(new DocLine { Name = string.IsNullOrWhiteSpace(fallbackName) ? "Job Card" : fallbackName, Qty = 1, Rate = 0 });
            return lines;
        }


        /// <summary>Which branch's `invoiceno` row to use — `SettingsModel._PelbevanSet.CounterPref`;
        /// empty = unscoped.</summary>
        private static string CounterPrefOf()
        {
            try { return SettingsModel._PelbevanSet.CounterPref ?? ""; } catch { return ""; }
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
            var table = TableFor(stage);
            var bill = await PwaApiServer.NextCounterAsync("invoicenoC");
            var now = DateTime.Now;
            var date = now.ToString("yyyy-MM-dd");
            var billTime = now.ToString("HH:mm");
            // Here the total sums gross Amount with no discount. Each row below is written with an
            // empty ItemID, zero Disc, GTotal and Total equal to the gross amount, and porc
            // service.
            var total = Math.Round(lines.Sum(l => l.Amount), 2);
            if (stage == Estimate) paid = 0;   // an estimate carries no money against it
            paid = Math.Round(Math.Min(paid, total), 2);
            var method = string.IsNullOrWhiteSpace(payMethod) ? "Cash" : payMethod;
            var flag = stage == Sale && paid >= total && total > 0 ? "paid" : "";
            var name = string.IsNullOrWhiteSpace(customerName) ? "Guest" : customerName;
            var rows = new List<string>();
            var slno = 1;
            foreach (var line in lines)
            {
                var lineTotal = line.Amount;
                // As in the other overload, only the first line carries the amount paid now, in
                // the payment column by position.
                var lineAdv = stage == Sale && slno == 1 ? paid : 0;
                rows.Add("('" + slno + "','','" + PwaApiServer.Es(line.Name) + "','" + line.Qty + "','" + line.Rate + "','0','0','" + lineTotal + "','" + date + "'," +
                         "'" + PwaApiServer.Es(docNo) + "','" + PwaApiServer.Es(docNo) + "','" + PwaApiServer.Es(name) + "','" + PwaApiServer.Es(customerId) + "','0','" + lineTotal + "','JobCard','0','" + PwaApiServer.Es(actorId) + "'," +
                         "'" + flag + "','','" + PwaApiServer.Es(bill) + "','" + billTime + "','1','NOS','" + PwaApiServer.Es(line.Notes) + "','','0','0','" + PwaApiServer.Es(method) + "','','0'," +
                         "'" + lineAdv + "','','0','','0','{\"porc\": \"service\", \"HasUOM\": true}','','0','0','0','0','','','0','')");
                slno++;
            }
            var payX = new JObject { ["ccc"] = method, ["XCash"] = method == "Cash", ["invTotal"] = total, ["ConvTotal"] = total, ["AccBalance"] = 0d, ["BaseCurrency"] = "INR", ["ConvCurrency"] = "INR" };
            if (paid > 0)
            {
                payX[stage == Order ? "TAdv" : "TPaid"] = paid;
                if (method == "Cash") { payX["cash"] = paid; payX["TCash"] = paid; }
            }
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
            if (!string.IsNullOrEmpty(prevDocNo))
            {
                orderx["PrevInvno"] = prevDocNo;
                orderx["PrevTable"] = prevTable;
            }
            var moredetails = PwaApiServer.Es(new JObject { ["PayX"] = payX, ["Orderx"] = orderx }.ToString(Newtonsoft.Json.Formatting.None));

            var sql =
                "INSERT INTO `" + table + "` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`moredetails`,`cusstate`,`CGST`,`SGST`,`IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`) VALUES " +
                string.Join(", ", rows) + "; " +
                $"INSERT INTO `moredetails` (`MoreDetails`,`Table`,`RefNo`,`mode`) VALUES ('{moredetails}','{table}','{PwaApiServer.Es(docNo)}','JobCard'); " +
                $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Job Card {PwaApiServer.Es(StageName(stage))}'," +
                $"'{PwaApiServer.Es(docNo)} amount : {total}','{now:yyyy-MM-dd HH:mm:ss}');";
            if (stage == Sale)
            {
                sql += " INSERT INTO `acctransaction` (`date`,`Reference`,`AccountCr`,`AccountDr`,`Particular`,`Type`,`Amount`," +
                       $"`ref`,`location`,`ccc`,`PelbevanRef`,`perfix`,`moredetails`,`entryno`) VALUES ('{date}','{PwaApiServer.Es(docNo)}','0','','',"  +
                       $"'Invoice','{total}','','','{PwaApiServer.Es(method)}','Invoice','','{{\"ver\": \"v1\", \"user\": \"{PwaApiServer.Es(actorId)}\"}}','');";
            }
            await PwaApiServer.ExecAsync(sql);
            // The superseded document is disabled only after the new one is written.
            if (!string.IsNullOrEmpty(prevDocNo) && !string.IsNullOrEmpty(prevTable))
            {
                await PwaApiServer.ExecAsync($"UPDATE `{prevTable}` SET `BillStatus`='Disable' " +
                                             $"WHERE `InvoiceNo`='{PwaApiServer.Es(prevDocNo)}' AND `invoicetype`='JobCard';");
            }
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
            var from = StageOf(DocTypeOfTable((string?)more["table"] ?? ""));
            var to = StageOf(toDocType);
            if (to < 0) return PwaApiServer.Err(400, "'" + toDocType + "' is not a billing type — use Estimate, Order or Sale.");
            if (to == from) return await GetEndpoint(jobNo);
            if (to < from)
                return PwaApiServer.Err(400,
                    $"This job card is already at the {StageName(from)} stage; it cannot go back to {StageName(to)}. " +
                    "Billing moves Estimate → Sales Order → Final Invoice only.");
            if ((bool?)more["disable"] ?? false) return PwaApiServer.Err(400, "This job card is cancelled — reopen it on PelbeVan desktop first.");

            var prevDocNo = (string?)more["invNo"] ?? "";
            var prevTable = (string?)more["table"] ?? "";
            var lines = await DocLinesAsync(prevTable, prevDocNo);
            var paid = rows[0].Paid;
            var docNo = await AllocateDocNoAsync(to, jobNo);
            await WriteDocumentAsync(to, jobNo, docNo, lines, (string?)more["cusid"] ?? "",
                (string?)more["cusName"] ?? "", paid, "Cash", actorId, actorName, prevDocNo, prevTable);

            var patched = await PatchCardAsync(jobNo, c =>
            {
                c["table"] = TableFor(to);
                c["invNo"] = docNo;
                AddEvent(c, "BillingChanged", actorId, actorName, $"{StageName(from)} → {StageName(to)} ({docNo})");
            });
            if (patched == null) return PwaApiServer.Err(404, "Job card '" + jobNo + "' not found");
            return await GetEndpoint(jobNo);
        }


        /// <summary>The stage's own document lines — kept when a bill moves from Estimate to
        /// Sales Order to Final Invoice.</summary>
        private static async Task<List<DocLine>> DocLinesAsync(string table, string docNo)
        {
            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(docNo)) return LinesFrom(null, "Job Card");
            var rows = await PwaApiServer.QueryAsync<DocLine>(
                $"SELECT `Item`,`Qty`,`Price`,`GTotal`,`Tx` FROM `{table}` " +
                $"WHERE `InvoiceNo`='{PwaApiServer.Es(docNo)}' " +
                "AND `invoicetype`='JobCard' AND COALESCE(`BillStatus`,'') != 'Disable' ORDER BY `slno`;",
                r => new DocLine { Name = PwaApiServer.S(r, "Item"), Qty = PwaApiServer.D(r, "Qty"), Rate = PwaApiServer.D(r, "Price"), Notes = PwaApiServer.S(r, "Tx") });
            return rows.Count > 0 ? rows : LinesFrom(null, "Job Card");
        }


        /// <summary>
        /// Keep the owning File Upload field's `val` in step with `pwa.attachments`: entries
        /// recorded there are rewritten to their current paths; other entries stay as long as
        /// their file exists.
        /// </summary>
        private static void SyncFieldPaths(JObject more, string fieldId)
        {
            if (string.IsNullOrEmpty(fieldId)) return;
            var md = more["JobCardMd"] as JObject ?? new JObject();
            var data = md["Data"] as JArray ?? new JArray();
            var field = data.OfType<JObject>().FirstOrDefault(f => (string?)f["UniqueID"] == fieldId);
            if (field == null) return;
            var managed = ((more["pwa"]?["attachments"] as JArray) ?? new JArray()).OfType<JObject>()
                .Where(a => (string?)a["fieldId"] == fieldId)
                .Select(a => (string?)a["id"] ?? "").Where(id => id.Length > 0).ToList();
            // Unlike the three-argument overload, an entry not listed in pwa.attachments is kept
            // only while its file is found on disk, and a listed photo whose file is not found is
            // dropped.
            var entries = ((string?)field["val"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Trim())
                .Where(entry => entry.Length > 0 &&
                                !managed.Contains(AttachmentIdOf(entry)) &&
                                AttachmentPath(AttachmentIdOf(entry)).Length > 0).ToList();
            entries.AddRange(managed.Select(AttachmentPath).Where(p => p.Length > 0));
            field["val"] = string.Join(",", entries);
            md["Data"] = data;
            more["JobCardMd"] = md;
        }


        /// <summary>Bytes + content type for an attachment id — null if unknown or unsafe.</summary>
        public static (byte[] Data, string ContentType)? ReadAttachment(string id)
        {
            // Searches local disk only, without the photo-sync fetch ReadAttachmentAsync attempts.
            // Any error returns null.
            try
            {
                var path = AttachmentPath(id);
                if (path.Length == 0) return null;
                var ext = Path.GetExtension(path);
                var contentType = ImageTypes.FirstOrDefault(kv => string.Equals(kv.Value, ext, StringComparison.OrdinalIgnoreCase)).Key
                                  ?? "application/octet-stream";
                return (File.ReadAllBytes(path), contentType);
            }
            catch { return null; }
        }
}
}

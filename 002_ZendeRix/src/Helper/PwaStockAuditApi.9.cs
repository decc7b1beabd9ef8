/*
 * Builds the stock audit report list for the phone PWA and holds the shared state and row types
 * used by the audit endpoints. ReportListEndpoint reads a date window and a status filter from the
 * query string, loads up to 2000 audits within the branch scope, and looks up the caller's powers.
 * For each audit it takes the counters from the stored result object, or derives them from the
 * audit's line quantities when there is none. It then hides the counters and values the caller may
 * not see. The static fields below are process-wide caches, locks and settings, each keyed or
 * locked by ordinal string where a comparer is given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Stock audit endpoints for the phone PWA: blind stock counts per location,
    /// kept in `stock_audit` / `stock_audit_line`.
    /// </summary>
    public static partial class PwaStockAuditApi
    {
        private static async Task<(int, string)> ReportListEndpoint(string query, string actorId)
        {
            // `?from=` / `?to=` are inclusive local dates ("yyyy-MM-dd"); the default window
            // is the last 30 days.
            DateTime? fq = ParseDay(PwaApiServer.GetQueryParam(query, "from"));
            // A missing or malformed `from` becomes 30 days before today and a missing `to`
            // becomes today, so an empty query still yields a 31-day window.
            DateTime from = fq ?? DateTime.Today.AddDays(-30),
                     to   = ParseDay(PwaApiServer.GetQueryParam(query, "to")) ?? DateTime.Today;
            // Reversed bounds are swapped rather than rejected, so the window is never empty.
            if (to < from) (from, to) = (to, from);

            // Three buckets; any other value lists every status.
            string status = (PwaApiServer.GetQueryParam(query, "status") ?? "all").Trim().ToLowerInvariant();
            // "open" also matches audits in the Posting state.
            string statusSql = status switch
            {
                "open"      => " AND a.`status` IN ('Open','Posting')",
                "posted"    => " AND a.`status`='Posted'",
                "cancelled" => " AND a.`status`='Cancelled'",
                _           => ""
            };

            // The caller's powers decide which quantity and cost columns are visible.
            AuditPowers powers = await PowersForAsync(actorId);

            // Newest first, capped at 2000 rows.
            List<AuditRow> audits = await PwaApiServer.QueryAsync<AuditRow>(
                $"SELECT {AuditCols} FROM `stock_audit` a " +
                $"WHERE a.`created_at` >= '{from:yyyy-MM-dd}' AND a.`created_at` < '{to.AddDays(1):yyyy-MM-dd}'" +
                statusSql +
                PelbeVanBranchScope.ReportAnd("a.`outlet_id`") +
                " ORDER BY a.`id` DESC LIMIT 2000;",
                MapAudit);

            // Line quantities for every row without a recorded result, in one statement
            // and only when there is something to count.
            List<int> postedIds = audits.Where(a => a.Status != Posted || (a.More["result"] as JObject) == null).Select(a => a.Id).ToList();
            // The query is skipped when no ids qualify, because `IN ()` with an empty list is not
            // valid SQL.
            List<LineQty> lines = postedIds.Count == 0 ? new List<LineQty>()
                : await PwaApiServer.QueryAsync(
                    "SELECT `audit_id`,`uid`,`system_qty`,`counted_qty` FROM `stock_audit_line` " +
                    $"WHERE `audit_id` IN ({string.Join(",", postedIds)});",
                    r => new LineQty(Convert.ToInt32(r["audit_id"], CultureInfo.InvariantCulture),
                                     PwaApiServer.S(r, "uid"),
                                     PwaApiServer.D(r, "system_qty"), PwaApiServer.D(r, "counted_qty")));
            // Audits without any lines get no dictionary entry, which is why the lookup below
            // falls back to an empty list.
            var linesBy = lines.GroupBy(l => l.AuditId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Item lookup by uid, used to value the derived gains and losses.
            var items = ItemsByUid(SearchList());

            // One anonymous object per audit, in the newest-first order of the query.
            var rows = new List<object>();
            foreach (AuditRow a in audits)
            {
                // When hideSys is true, every counter, quantity and value in the row is sent as
                // null, and `costRedacted` tells the client why.
                bool hideSys = HideSystem(a, powers);
                // Same test as the one that chose the ids for the lines query, so an audit either
                // reads its stored result or has its lines fetched.
                bool hasResult = a.Status == Posted && (a.More["result"] as JObject) != null;
                // Only `zeroed` gets an initial value; the derived branch never sets it, so
                // derived rows always report 0 zeroed lines.
                int matched, over, @short, zeroed = 0;
                double qtyGain, qtyLoss, gain, loss;
                if (hasResult)
                {
                    // Posted with a recorded result: its counters and totals are read directly.
                    JObject o = (JObject)a.More["result"];
                    // Missing keys read as 0, the same rule as NumberOf.
                    double Num(string k) => o[k]?.Value<double>() ?? 0;
                    matched = (int)Num("matched"); over = (int)Num("over");
                    @short = (int)Num("short");    zeroed = (int)Num("zeroedLines");
                    qtyGain = Num("qtyGain"); qtyLoss = Num("qtyLoss");
                    gain = Num("valueGain"); loss = Num("valueLoss");
                }
                else
                {
                    // No recorded result: derive the counts from the lines query above.
                    List<LineQty> list = linesBy.GetValueOrDefault(a.Id) ?? new List<LineQty>();
                    // Eps sets the tolerance for counting a line as matched, over or short. For
                    // lines (system 10, counted 12), (5, 5) and (8, 6), this gives matched 1, over
                    // 1 and short 1.
                    matched  = list.Count(l => Math.Abs(l.Counted - l.System) < Eps);
                    over     = list.Count(l => l.Counted - l.System >  Eps);
                    @short   = list.Count(l => l.Counted - l.System < -Eps);
                    qtyGain  = list.Where(l => l.Counted >  l.System).Sum(l => l.Counted - l.System);
                    // Losses are summed as counted minus system, so qtyLoss is zero or negative;
                    // the example above gives qtyGain 2 and qtyLoss -2.
                    qtyLoss  = list.Where(l => l.Counted <  l.System).Sum(l => l.Counted - l.System);
                    gain     = Math.Round(list.Where(l => l.Counted >  l.System).Sum(l => LineValue(items, l)), 2);
                    loss     = Math.Round(list.Where(l => l.Counted <  l.System).Sum(l => LineValue(items, l)), 2);
                }
                // Values need both a visible system side and the cost power, so showCost is never
                // true when hideSys is.
                bool showCost = !hideSys && powers.ShowCost;
                rows.Add(new { id = a.Id, no = a.No, name = a.Name, locationId = a.LocationId,
                               locationName = a.LocationName, status = a.Status, blind = a.Blind, departments = a.Departments.OrderBy(d => d).ToList(),
                               created = a.CreatedAt, createdBy = a.CreatedByName, closed = a.ClosedAt, closedBy = a.ClosedByName,
                               adjNo = a.AdjNo, lines = a.Lines, items = a.Items, scans = a.Scans,
                               costRedacted = hideSys, finance = hasResult,
                               matched = hideSys ? (int?)null : matched, over = hideSys ? (int?)null : over, @short = hideSys ? (int?)null : @short,
                               zeroedLines = hideSys ? (int?)null : zeroed,
                               qtyGain = hideSys ? (double?)null : qtyGain, qtyLoss = hideSys ? (double?)null : qtyLoss,
                               gain = showCost ? gain : (double?)null, loss = showCost ? loss : (double?)null,
                               net = showCost ? Math.Round(gain + loss, 2) : (double?)null });
            }
            // Echoes the effective window after defaults and swapping, and `canViewCost` reflects
            // the caller's power even where single rows were redacted.
            return Ok(new { from = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), to = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            canViewCost = powers.ShowCost, rows });
        }

        /// <summary>Parses a "yyyy-MM-dd" day; null when absent or malformed.</summary>
        private static DateTime? ParseDay(string s)
        {
            // Input is trimmed and must match the format exactly; null input and an empty string
            // both give null.
            if (!DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
                return null;
            return day;
        }

        // --------------------------------------------------------------- sessions

        private static readonly ConcurrentDictionary<string, bool> _tablesReady = new(StringComparer.Ordinal);
        /// <summary>
        /// A single-slot semaphore, so at most one holder at a time.
        /// </summary>
        private static readonly SemaphoreSlim _ddlLock = new(1, 1);
        /// <summary>
        /// Holds one Task per ordinal string key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task> _postJobs = new(StringComparer.Ordinal);
        /// <summary>
        /// Serializer settings that write null-valued members instead of omitting them.
        /// </summary>
        private static readonly JsonSerializerSettings WithNulls = new() { NullValueHandling = NullValueHandling.Include };

        /// <summary>
        /// Cached stock snapshots per key, with their build time; `_bulkLocks` coalesce
        /// concurrent builds of the same key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime At, Dictionary<string, List<StockRow>> Map)> _bulkStock = new();
        /// <summary>
        /// One semaphore per key, so builds of different keys do not wait on each other.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _bulkLocks = new(StringComparer.Ordinal);
        /// <summary>
        /// A cached snapshot is treated as fresh for 60 seconds after its build time.
        /// </summary>
        private static readonly TimeSpan BulkStockTtl = TimeSpan.FromSeconds(60);

        /// <summary>Per-process token identifying this host and process.</summary>
        private static readonly string ThisHost = $"{Environment.MachineName}:{Environment.ProcessId}";

        // ---------------------------------------- result images

        private static readonly ConcurrentDictionary<string, (DateTime At, string Url)> _imageUrls = new(StringComparer.Ordinal);
        /// <summary>
        /// A cached URL is treated as fresh for 60 seconds after its stored time.
        /// </summary>
        private static readonly TimeSpan ImageUrlTtl = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The caller's audit powers for the current request; AsyncLocal flows into
        /// awaited child calls of the same request.
        /// </summary>
        private static readonly AsyncLocal<AuditPowers> _desktopPowers = new();

        /// <summary>Serialises GRN saves.</summary>
        private static readonly SemaphoreSlim _grnSaveLock = new(1, 1);

        /// <summary>Cached item lists per outlet; builds run under one lock.</summary>
        private static readonly ConcurrentDictionary<string, OutletItems> _outletItems = new(StringComparer.Ordinal);
        /// <summary>
        /// One lock for all outlets, so item list builds for different outlets run one after
        /// another.
        /// </summary>
        private static readonly SemaphoreSlim _outletItemsLock = new(1, 1);
        /// <summary>
        /// Thirty-second interval used with the cached outlet item lists.
        /// </summary>
        private static readonly TimeSpan OutletItemsRecheck = TimeSpan.FromSeconds(30);

        /// <summary>Numeric value of a key in a JSON object; 0 when the key is absent.</summary>
        internal static double NumberOf(JObject o, string k) => o[k]?.Value<double>() ?? 0;

        // --------------------------------------------------------------- shaping

        private sealed record AuditPowers(bool CanPost, bool ShowCost, bool NarrationMandatory, bool CanCreateItem = false);

        /// <summary>
        /// One quantity per variant and batch number pair.
        /// </summary>
        private sealed record StockRow(string VariantId, string BatchNo, double Qty);

        /// <summary>
        /// One `stock_audit` row as read for listing; flags such as `blind` and the stored `result`
        /// live in the More JSON object.
        /// </summary>
        private sealed class AuditRow
        {
            public int Id;
            public int Lines;
            public int Items;
            public double Scans;
            /// <summary>
            /// Read from More on each access; it is false when the key is absent or null.
            /// </summary>
            public bool Blind => More["blind"]?.Value<bool>() ?? false;
            public string No = "";
            public string Name = "";
            public string LocationId = "";
            public string LocationName = "";
            public string Status = "";
            public string CreatedBy = "";
            public string CreatedByName = "";
            public string ClosedBy = "";
            public string ClosedByName = "";
            public string CreatedAt = "";
            public string ClosedAt = "";
            public string UpdatedAt = "";
            public string AdjNo = "";
            public JObject More = new JObject();
            /// <summary>
            /// A set with ordinal comparison, so repeated department names are kept once.
            /// </summary>
            public HashSet<string> Departments = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One `stock_audit_line` row; SystemQty and CountedQty are the pair that the report
        /// compares.
        /// </summary>
        private sealed class LineRow
        {
            public int Id;
            public double SystemQty;
            public double CountedQty;
            public int Scans;
            public string Key = "";
            public string Uid = "";
            public string VariantId = "";
            public string BatchNo = "";
            public string ItemName = "";
            public string Label = "";
            public string Code = "";
            public string CountedBy = "";
            public string CountedByName = "";
            public string FirstAt = "";
            public string UpdatedAt = "";
            public JObject More = new JObject();
        }

        /// <summary>
        /// An exception type that carries only a message.
        /// </summary>
        private sealed class PostFailure : Exception
        {
            public PostFailure(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Supplier id, name and phone, as three strings.
        /// </summary>
        private sealed record GrnSupplierRow(string Id, string Name, string Phone);
    }
}

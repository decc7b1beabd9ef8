/*
 * Keeps a cached snapshot of branches (outlets) per database and turns the current outlet, the
 * report selection and the user's per-outlet rights into SQL filter fragments. WarmAsync loads the
 * branches and route owners, runs data repairs when needed, and stores the snapshot under the
 * resolved connection string; EnsureWarmAsync rebuilds it once it is missing or five minutes old,
 * and Invalidate drops it. Readers use the snapshot of the default connection, so until one is
 * loaded IsMultiBranch is false and every filter becomes a no-op. Branch id 1 is treated as main,
 * and outlet_id 0 marks rows shared by all outlets. Report selection, allowed outlets and rights
 * have desktop-wide values that PushReport and PushRights can override for one async flow until
 * their scope is disposed.
 */
using System.Collections.Concurrent;

namespace ZendeRix.cs
{
    public static class PelbeVanBranchScope
    {
        /// <summary>
        /// Entity names matched by Shares and MasterAnd; any other name counts as shared.
        /// </summary>
        public const string Items = "items";
        public const string Stock = "stock";
        public const string Customers = "customers";
        public const string Suppliers = "suppliers";
        public const string Staff = "staff";
        /// <summary>
        /// ReportSelection values: -1 means the current outlet, 0 means all allowed outlets, and a
        /// positive value names one branch id.
        /// </summary>
        public const int ReportThisOutlet = -1;
        public const int ReportAllOutlets = 0;

        /// <summary>
        /// Immutable snapshot for one database: branches by id, route name to owning outlet, and
        /// build time for the staleness check.
        /// </summary>
        private sealed class DbState
        {
            public Dictionary<int, PelbeVanBranch> ById { get; init; } = [];
            public Dictionary<string, int> RouteOwner { get; init; } = [];
            public DateTime At { get; init; } = DateTime.UtcNow;
            public bool IsMulti => ById.Count > 1;
        }

        /// <summary>
        /// Age after which EnsureWarmAsync rebuilds the snapshot.
        /// </summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Keyed by the resolved connection string, so each database keeps its own snapshot.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DbState> _state = new();

        public static async Task WarmAsync(string cs = "")
        {
            // Resolved before the try so the snapshot is stored under the same key that
            // EnsureWarmAsync and State look up.
            string dbKey = PelbeVanDb.ResolveConnectionString(cs);
            try
            {
                List<PelbeVanBranch> list = await PelbeVanBranches.ListAsync(true, cs);
                // The && short-circuits, so the location repair runs only when a non-main outlet
                // lacks a location, and the list is reloaded only when the repair reports a
                // change.
                if (list.Any(b => !b.IsMain && b.MainLocationId <= 0) && await PelbeVanBranches.GiveOutletsOwnLocationsAsync(list, cs))
                    list = await PelbeVanBranches.ListAsync(true, cs);
                // The else branch runs when no counter prefix is missing or the pin call reports
                // no change; only then, and only with more than one branch, are duplicate outlet
                // locations disabled.
                if (list.Any(b => b.CounterPref == null) && await PelbeVanBranches.PinLegacySeriesAsync(list, cs))
                    list = await PelbeVanBranches.ListAsync(true, cs);
                else if (list.Count > 1)
                    await PelbeVanBranches.DisableDuplicateOutletLocationsAsync(cs);
                // The whole snapshot is replaced in one assignment, so readers see either the old
                // state or the complete new one.
                _state[dbKey] = new DbState
                {
                    ById = list.ToDictionary(b => b.Id),
                    RouteOwner = await PelbeVanBranches.RouteOwnersAsync(cs),
                };
            }
            catch (Exception ex)
            {
                // Failures are only logged; the previous snapshot, if any, stays in place and is
                // retried once stale.
                MessageBox2.GetService().Debug(ex.Message, "PelbeVanBranchScope.Warm");
            }
        }

        /// <summary>
        /// A snapshot built 4 minutes ago is reused; at 5 minutes or more, or when none exists, a
        /// full warm runs.
        /// </summary>
        public static Task EnsureWarmAsync(string cs = "")
            => _state.TryGetValue(PelbeVanDb.ResolveConnectionString(cs), out var st) && DateTime.UtcNow - st.At < MaxAge
                ? Task.CompletedTask : WarmAsync(cs);

        /// <summary>
        /// Until the next warm, IsMultiBranch reads false for this database and filters are no-ops.
        /// </summary>
        public static void Invalidate(string cs = "")
            => _state.TryRemove(PelbeVanDb.ResolveConnectionString(cs), out _);

        /// <summary>
        /// Always the default connection's snapshot, whatever connection a caller warmed.
        /// </summary>
        private static DbState? State
            => _state.TryGetValue(PelbeVanDb.ResolveConnectionString(""), out DbState? st) ? st : null;

        /// <summary>True only when 2+ active outlets exist -> until then nothing is outlet-filtered.</summary>
        public static bool IsMultiBranch => State?.IsMulti ?? false;

        /// <summary>
        /// Without a branch in the audit context the main branch (1) is assumed.
        /// </summary>
        public static int CurrentBranchId => PelbeVanAuditContext.Current.branchId ?? 1;

        /// <summary>
        /// Null when no snapshot is loaded or the current id is not in it.
        /// </summary>
        public static PelbeVanBranch? Current
            => State is { } st && st.ById.TryGetValue(CurrentBranchId, out PelbeVanBranch? c) ? c : null;

        /// <summary>
        /// Single branch gives " "; otherwise " AND `outlet_id` ..." with exactly one leading
        /// space.
        /// </summary>
        public static string And(string column = "`outlet_id`") => " " + Cond(column, " AND ").TrimStart();

        public static string Cond(string column = "`outlet_id`") => Cond(column, "");

        /// <summary>
        /// With an empty lead the single-branch result is "1=1" so it can stand alone after WHERE.
        /// </summary>
        private static string Cond(string column, string lead)
        {
            if (!IsMultiBranch)
                return lead.Length == 0 ? "1=1" : "";

            int id = CurrentBranchId;
            // Main also sees shared rows: id 1 gives "`outlet_id` IN (0,1)", while outlet 3 gives
            // "`outlet_id` = 3".
            return lead + (id == 1 ? $"{column} IN (0,{id})" : $"{column} = {id}");
        }

        /// <summary>Shared counters use the lane code; other counters prefer this outlet's own series.</summary>
        public static string CounterPref(string column)
        {
            string mode = "";
            // Any failure reading the settings leaves the mode empty.
            try { mode = ZendeRix.Models.SettingsModel._PelbevanSet?.CounterPref ?? ""; } catch { }
            string lane = PelbeVanBaseLanes.CachedCode("");
            // An empty configured mode falls back to the lane code.
            if (mode.Length == 0)
                mode = lane;
            // Shared counters (case-insensitive list at the end) take the lane code, or the mode
            // when the lane is empty.
            if (SharedCounters.Contains(column ?? ""))
                return lane.Length > 0 ? lane : mode;

            PelbeVanBranch? cur = Current;
            // Other counters take the current outlet's non-empty prefix, else the mode.
            return cur is { CounterPref: { Length: > 0 } p } ? p : mode;
        }
        /// <summary>
        /// The enum member's name is matched against the shared-counter list.
        /// </summary>
        public static string CounterPref(ZendeRix.Constants.VoucherRefMode mode) => CounterPref(mode.ToString());

        /// <summary>
        /// Item entry pins every item to this outlet's own location.
        /// </summary>
        public static bool ForcesItemLocation
        {
            // True only for a known non-main outlet with a positive location id, the same test
            // ItemLocationId uses.
            get { PelbeVanBranch? b = Current; return b is not null && !b.IsMain && b.MainLocationId > 0; }
        }

        /// <summary>
        /// This outlet's own location when it is forced, otherwise the configured item location.
        /// </summary>
        public static string ItemLocationId
        {
            get
            {
                PelbeVanBranch? b = Current;
                if (b is not null && !b.IsMain && b.MainLocationId > 0)
                    return b.MainLocationId.ToString();
                // Null settings or a read failure give an empty id.
                try { return (ZendeRix.Models.SettingsModel._PelbevanSet?.ItemLocationId ?? "").Trim(); }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Stock is currently scoped by the same id as the current outlet.
        /// </summary>
        public static int StockBranchId => CurrentBranchId;

        /// <summary>
        /// Same shape as And: main includes shared rows (0), other outlets only their own.
        /// </summary>
        public static string StockAnd(string column = "`outlet_id`")
            => IsMultiBranch
                ? StockBranchId == 1 ? $" AND {column} IN (0,{StockBranchId})" : $" AND {column} = {StockBranchId}"
                : " ";

        /// <summary>Main and stock-sharing outlets see all stock; other outlets keep their own.</summary>
        public static bool SeesAllStock
        {
            get
            {
                // Single-branch, unknown and main branches see all stock; an outlet follows its
                // ShareStock flag.
                if (!IsMultiBranch)
                    return true;

                PelbeVanBranch? b = Current;
                if (b is null || b.IsMain)
                    return true;

                return b.ShareStock;
            }
        }

        /// <summary>Outlets a sub-main branch may view stock for; null means no extra restriction.</summary>
        public static IReadOnlyList<int>? ViewStockBranchIds
        {
            get
            {
                // Null means the caller adds no stock restriction.
                if (SeesAllStock)
                    return null;

                // Current outlet plus every outlet in the rights map, sorted: current 3 with
                // rights for {5,2} gives [2,3,5].
                HashSet<int> ids = [CurrentBranchId];
                if (ViewableIds is { } v)
                    foreach (int i in v) ids.Add(i);
                return ids.OrderBy(i => i).ToList();
            }
        }

        /// <summary>
        /// Extends <see cref="SeesAllStock"/> across the report selection: true when any chosen branch is
        /// main or shares stock.
        /// </summary>
        public static bool ReportSeesAllStock
        {
            get
            {
                IReadOnlyList<int>? ids = ReportBranchIds;
                // Null ids (all branches) give true; id 1 counts as main without a snapshot
                // lookup.
                return ids is null || ids.Any(id => id == 1
                    || (State is { } st && st.ById.TryGetValue(id, out PelbeVanBranch? b) && b.ShareStock));
            }
        }

        /// <summary>
        /// Narrows a report to the chosen branches' locations unless the selection sees all stock.
        /// </summary>
        public static string ReportStockViewLocAnd(string locIdColumn)
            => ReportSeesAllStock ? " " : ReportStockLocAnd(locIdColumn);

        /// <summary>
        /// The entities a branch keeps as its own; empty when the branch is unknown.
        /// </summary>
        public static string OwnEntitiesOf(int branchId)
            => State is { } st && st.ById.TryGetValue(branchId, out PelbeVanBranch? b) ? b.OwnEntities : "";

        /// <summary>
        /// Does this outlet share the entity type? Main and an unknown branch always answer true.
        /// </summary>
        public static bool Shares(string entity)
        {
            // Main or unknown branch shares everything; unknown entity names also answer true.
            PelbeVanBranch? b = Current;
            if (b is null || b.IsMain)
                return true;
            return entity switch
            {
                Items => b.ShareItems,
                Stock => b.ShareStock,
                Customers => b.ShareCustomers,
                Suppliers => b.ShareSuppliers,
                Staff => b.ShareStaff,
                _ => true,
            };
        }

        /// <summary>
        /// Row filter for master lists; shared entities also show the shared rows (outlet_id 0).
        /// </summary>
        public static string MasterAnd(string entity, string column = "`outlet_id`")
        {
            // Single-branch databases get no filter at all.
            if (!IsMultiBranch)
                return " ";
            int id = CurrentBranchId;
            // A shared entity also shows shared rows: outlet 3 gets "IN (0,3)", otherwise "= 3".
            string own = Shares(entity) ? $"{column} IN (0,{id})" : $"{column} = {id}";
            // Customers of an outlet also follow the owner of their Route.
            if (entity != Customers || Current is not { IsMain: false })
                return " AND " + own;
            // Only a non-main outlet's customers are adjusted by route ownership.
            return " AND " + WithRoutes(column, own, o => o == id);
        }

        /// <summary>Adds customers on routes the predicate shows and hides those on the other routes.</summary>
        private static string WithRoutes(string column, string own, Func<int, bool> shown)
        {
            // Without a snapshot or route owners the plain outlet filter is returned.
            DbState? s = State;
            if (s is null || s.RouteOwner.Count == 0)
                return own;
            // The route lives in the JSON column named by swapping outlet_id for moredetails, so a
            // table prefix is kept; a missing route becomes ''.
            string route = "COALESCE(" + column.Replace("outlet_id", "moredetails") + "->>'$.cusmores.Rout', '')";
            // Builds a quoted, escaped list of routes whose owner passes (mine true) or fails the
            // predicate.
            string list(bool mine) => string.Join(",", s.RouteOwner.Where(r => shown(r.Value) == mine)
                .Select(r => "'" + PelbeVanDb.MEs(r.Key) + "'"));
            string shared = list(true), hidden = list(false);
            // Routes A owned by 3 and B owned by 2, for outlet 3: ((own OR route IN ('A')) AND
            // route NOT IN ('B')); a customer on B is hidden even when its own outlet_id matches.
            string ok = shared.Length > 0 ? $"({own} OR {route} IN ({shared}))" : own;
            if (hidden.Length > 0)
                ok += $" AND {route} NOT IN ({hidden})";
            // Outer parentheses keep the OR grouped once the caller appends this after AND.
            return "(" + ok + ")";
        }

        /// <summary>Route outlet 0 = route visible to every outlet.</summary>
        public static bool RouteVisible(int routeOutlet)
            => !IsMultiBranch || routeOutlet <= 0 || routeOutlet == CurrentBranchId || Current is not { IsMain: false };

        /// <summary>
        /// Main or unknown branches edit any route; an outlet edits only its own, not shared (0)
        /// ones, though it can see them.
        /// </summary>
        public static bool RouteEditable(int routeOutlet)
            => !IsMultiBranch || Current is not { IsMain: false } || routeOutlet == CurrentBranchId;

        /// <summary>
        /// Routes created by a non-main outlet belong to it; otherwise they are shared (0).
        /// </summary>
        public static int NewRouteOutlet => IsMultiBranch && Current is { IsMain: false } c ? c.Id : 0;

        public static string MasterCond(string entity, string column = "`outlet_id`")
        {
            string s = MasterAnd(entity, column);
            // Trim gives "AND ...", and [4..] drops "AND " to leave a bare condition.
            return s.Trim().Length == 0 ? "1=1" : s.Trim()[4..];
        }

        /// <summary>
        /// Branch chosen for the next report.
        /// </summary>
        public static event Action? ReportSelectionChanged;

        /// <summary>
        /// Desktop-wide selection, starting at the current outlet.
        /// </summary>
        private static int _desktopReportSelection = ReportThisOutlet;
        public static int ReportSelection
        {
            // A pushed report context wins over the desktop value.
            get => _reportOverride.Value?.Selection ?? _desktopReportSelection;
            set
            {
                // The setter only changes the desktop value and raises the event only on an actual
                // change; inside a PushReport scope the getter keeps returning the pushed
                // selection.
                if (_desktopReportSelection == value)
                    return;
                _desktopReportSelection = value;
                ReportSelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Null means the user may report across every outlet.
        /// </summary>
        private static IReadOnlyCollection<int>? _desktopAllowed;

        /// <summary>
        /// Outlets THIS user may report across.
        /// </summary>
        public static void SetAllowed(IEnumerable<int>? ids)
        {
            // The ids are copied into a list; the selection resets to the current outlet and the
            // event fires even if nothing changed.
            _desktopAllowed = ids?.ToList();
            _desktopReportSelection = ReportThisOutlet;
            ReportSelectionChanged?.Invoke();
        }

        /// <summary>
        /// Raised when the user's per-outlet rights change.
        /// </summary>
        public static event Action? RightsChanged;

        /// <summary>
        /// Null means full rights everywhere (see RightsAt).
        /// </summary>
        private static Dictionary<int, OutletRight>? _desktopRights;

        public static void SetRights(Dictionary<int, OutletRight>? rights)
        {
            _desktopRights = rights;
            RightsChanged?.Invoke();
        }

        /// <summary>
        /// Restores both the override map and the pushed flag; a second Dispose does nothing.
        /// </summary>
        private sealed class RightsScope : IDisposable
        {
            private readonly Dictionary<int, OutletRight>? _restore;
            private readonly bool _restorePushed;
            private bool _disposed;

            public RightsScope(Dictionary<int, OutletRight>? restore, bool pushed)
            {
                _restore = restore;
                _restorePushed = pushed;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _rightsOverride.Value = _restore;
                _rightsPushed.Value = _restorePushed;
            }
        }

        /// <summary>
        /// AsyncLocal values flow into async work started later in the same flow, and changes made
        /// there do not flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<Dictionary<int, OutletRight>?> _rightsOverride = new();
        // Separate flag: a user with zero outlets leaves the override empty, which must not fall back.
        private static readonly AsyncLocal<bool> _rightsPushed = new();

        /// <summary>
        /// Once pushed, the override is used even when null, which RightsAt then treats as full
        /// rights.
        /// </summary>
        private static Dictionary<int, OutletRight>? RightsMap
            => _rightsPushed.Value ? _rightsOverride.Value : _desktopRights;

        /// <summary>
        /// Single branch or no map gives Full; an outlet absent from the map gives None.
        /// </summary>
        public static OutletRight RightsAt(int branchId)
        {
            if (!IsMultiBranch)
                return OutletRight.Full;
            Dictionary<int, OutletRight>? m = RightsMap;
            if (m is null)
                return OutletRight.Full;
            return m.TryGetValue(branchId, out OutletRight r) ? r : OutletRight.None;
        }

        /// <summary>
        /// True when the current outlet's rights share any bit with the requested ones.
        /// </summary>
        public static bool Can(OutletRight right) => (RightsAt(CurrentBranchId) & right) != 0;

        /// <summary>
        /// The outlets the user can see at all. null = unrestricted.
        /// </summary>
        public static IReadOnlyCollection<int>? ViewableIds
            => RightsMap is { } m ? m.Keys.ToList() : null;

        /// <summary>May a branch page default to showing this outlet? 0 counts as main.</summary>
        public static bool MayView(int branchId)
            => !IsMultiBranch || ViewableIds is not { } ids || ids.Contains(branchId == 0 ? 1 : branchId);

        /// <summary>
        /// Saves the previous map and flag so nested pushes unwind correctly when disposed in
        /// reverse order.
        /// </summary>
        public static IDisposable PushRights(Dictionary<int, OutletRight>? rights)
        {
            Dictionary<int, OutletRight>? prevMap = _rightsOverride.Value;
            bool prevPushed = _rightsPushed.Value;
            _rightsOverride.Value = rights;
            _rightsPushed.Value = true;
            return new RightsScope(prevMap, prevPushed);
        }

        /// <summary>
        /// Selection and allowed outlets for one pushed report flow.
        /// </summary>
        private sealed record ReportCtx(int Selection, IReadOnlyCollection<int>? Allowed);
        private static readonly AsyncLocal<ReportCtx?> _reportOverride = new();

        /// <summary>
        /// A pushed context's Allowed wins even when null, meaning unrestricted.
        /// </summary>
        private static IReadOnlyCollection<int>? AllowedIds => _reportOverride.Value is { } ro ? ro.Allowed : _desktopAllowed;

        private static bool MayUse(int id)
        {
            IReadOnlyCollection<int>? allowed = AllowedIds;
            return allowed is null || allowed.Contains(id);
        }

        /// <summary>What the branch filter offers -> only the outlets this user may see.</summary>
        public static IReadOnlyList<PelbeVanBranch> ReportChoices
            => State is not { } st
                ? (IReadOnlyList<PelbeVanBranch>)new List<PelbeVanBranch>()
                : st.ById.Values.Where(b => MayUse(b.Id)).OrderBy(b => b.Id).ToList();

        /// <summary>One outlet lane means there is nothing to choose.</summary>
        public static bool ShowReportFilter => IsMultiBranch && ReportChoices.Count > 1;

        /// <summary>Branches a report covers -> null means every branch with no grouping.</summary>
        public static IReadOnlyList<int>? ReportBranchIds
        {
            get
            {
                // Single-branch reports need no outlet filter.
                if (!IsMultiBranch)
                    return null;
                int sel = ReportSelection;
                if (sel == ReportAllOutlets)
                    return AllowedIds is null ? null : [.. AllowedIds.OrderBy(i => i)]; // null = every branch, incl. outlets created later
                // A permitted, loaded positive selection is used alone; -1, a disallowed id or an
                // unknown id falls back to the current outlet.
                return sel > 0 && MayUse(sel) && State!.ById.ContainsKey(sel) ? [sel] : [CurrentBranchId];
            }
        }

        /// <summary>True when the report covers every branch.</summary>
        public static bool ReportIsConsolidated => ReportBranchIds is null;

        /// <summary>
        /// Ids [3,1] with shared rows give "0,1,3"; duplicates are removed.
        /// </summary>
        private static string IdList(IEnumerable<int> ids, bool withShared)
            => string.Join(",", (withShared ? ids.Append(0) : ids).Distinct().OrderBy(i => i));

        /// <summary>Scopes a read to the chosen branch(es). Shared rows (outlet_id 0) ride along with main.</summary>
        public static string ReportAnd(string column = "`outlet_id`")
            => ReportBranchIds is { } ids ? $" AND {column} IN ({IdList(ids, ids.Contains(1))})" : " ";

        public static string ReportCond(string column = "`outlet_id`")
        {
            string s = ReportAnd(column);
            // Same stripping as MasterCond: a no-op filter becomes "1=1".
            return s.Trim().Length == 0 ? "1=1" : s.Trim()[4..];
        }

        /// <summary>Row visibility for report READS; shared rows always ride along.</summary>
        public static string ReportMasterAnd(string column = "`outlet_id`")
            => ReportBranchIds is { } ids ? $" AND {column} IN ({IdList(ids, true)})" : " ";

        /// <summary>Branches a report reads stock for. null = every branch.</summary>
        public static IReadOnlyList<int>? ReportStockBranchIds => ReportBranchIds;

        /// <summary>
        /// Locations are referenced as 'LC_' plus the location table id.
        /// </summary>
        public static string ReportStockLocAnd(string locIdColumn)
        {
            IReadOnlyList<int>? ids = ReportStockBranchIds;
            if (ids is null)
                return " ";
            // When main is chosen, rows with an empty or 'main' location and shared-outlet
            // locations are kept; ids [2] give only locations of outlet 2.
            bool limitShared = ids.Contains(1);
            string where = "SELECT CONCAT('LC_', `id`) FROM `location` WHERE `outlet_id` IN (" + IdList(ids, limitShared) + ")";
            return limitShared
                ? $" AND (COALESCE({locIdColumn},'') IN ('','main') OR {locIdColumn} IN ({where}))"
                : $" AND {locIdColumn} IN ({where})";
        }

        /// <summary>The chosen scope as text -> empty when no outlet filter applies.</summary>
        public static string ReportLabel
        {
            get
            {
                if (!IsMultiBranch)
                    return "";
                IReadOnlyList<int>? ids = ReportBranchIds;
                if (ids is null)
                    return "All outlets";
                // "All outlets" also shows when every offered choice is covered, by count.
                if (ReportSelection == ReportAllOutlets && ids.Count == ReportChoices.Count)
                    return "All outlets";
                // Ids missing from the snapshot show as "#" plus the id.
                return string.Join(", ", ids.Select(i => State!.ById.TryGetValue(i, out PelbeVanBranch? b) ? b.Name : "#" + i));
            }
        }

        public static IDisposable PushReport(int selection, IEnumerable<int>? allowed)
        {
            ReportCtx? prev = _reportOverride.Value;
            // The allowed ids are copied, so later changes to the caller's sequence do not affect
            // the scope.
            _reportOverride.Value = new ReportCtx(selection, allowed?.ToList());
            return new ReportScope(prev);
        }

        /// <summary>
        /// Restores the previous report context; a second Dispose does nothing.
        /// </summary>
        private sealed class ReportScope : IDisposable
        {
            private readonly ReportCtx? _restore;
            private bool _disposed;

            public ReportScope(ReportCtx? restore) => _restore = restore;

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _reportOverride.Value = _restore;
            }
        }

        /// <summary>
        /// Counters shared by all outlets; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> SharedCounters = new(StringComparer.OrdinalIgnoreCase) { "itemuid", "AccNo", "Od", "costcentre", "attendance" };
    }
}

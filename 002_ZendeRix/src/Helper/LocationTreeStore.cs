using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// The <c>location</c> table as a tree. <c>parent_id</c> lets a location live under another one.
    ///
    /// Only the rows get fetched, and the tree is built straight off the flat list. The branch
    /// scope is applied to every query.
    ///
    /// The columns are added by <see cref="EnsureColumnsAsync"/> instead of a migration script.
    /// </summary>
    public static class LocationTreeStore
    {
        /// <summary>Id 0 in <c>location</c> is "Main Stock" itself, not a row that can be renamed.</summary>
        public const int UnderMainStock = 0;

        public const string PathSeparator = " › ";

        /// <summary>
        /// Suggested tiers for <c>kind</c>. This is never enforced. It's a suggestion list, not a schema.
        /// </summary>
        public static readonly string[] Kinds = ["Area", "Block", "Floor", "Room", "Rack", "Shelf", "Bin", "Other"];

        /// <summary>
        /// Keyed by resolved connection string and set only after both columns are confirmed, so a
        /// failed ALTER is retried on the next call. Two concurrent first calls may both run the
        /// check.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _ready = new();

        /// <summary>Adds <c>parent_id</c> and <c>kind</c> to <c>location</c> if they aren't there yet.</summary>
        public static async Task EnsureColumnsAsync(string provider = "")
        {
            var key = PelbeVanDb.ResolveConnectionString(provider);
            if (_ready.ContainsKey(key)) return;

            // The count comes back as text, so a present column reads exactly "1".
            async Task<bool> HasColumn(string col) =>
                await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS " +
                                               "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'location' " +
                                               $"AND COLUMN_NAME = '{col}';", provider) == "1";

            // Missing columns are gathered into one ALTER. For example, both missing gives "ADD
            // COLUMN parent_id ..., ADD COLUMN kind ...".
            var alter = "";
            // A NULL parent_id means a top-level row, which is what every existing row becomes.
            if (!await HasColumn("parent_id")) alter += "ADD COLUMN `parent_id` int DEFAULT NULL";
            // NOT NULL with default '' gives existing rows an empty kind rather than NULL.
            if (!await HasColumn("kind")) alter += (alter.Length > 0 ? ", " : "") + "ADD COLUMN `kind` varchar(30) NOT NULL DEFAULT ''";

            // With nothing to add, no ALTER runs and the key is cached straight away.
            if (alter.Length > 0 && !await PelbeVanDb.MySQLWorkAsync($"ALTER TABLE `location` {alter};", "", provider))
                return; // don't cache - the next call tries again

            _ready[key] = true;
        }

        // ── Loading & building ───────────────────────────────────────────────

        /// <summary>Every row in scope, disabled ones included. This is the only thing the builder relies on the DB for.</summary>
        public static async Task<List<Row>> LoadRowsAsync(string provider = "")
        {
            await EnsureColumnsAsync(provider);

            var rows = new List<Row>();
            // CentralSync is read from the moredetails JSON. Invalid or missing JSON counts as
            // false. Rows come sorted by name, so siblings come out in that order.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                "SELECT `id`,`location`,`parent_id`,`kind`,`status`, " +
                "CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.CentralSync','false') ELSE 'false' END AS `central` " +
                "FROM `location` WHERE 1=1" + PelbeVanBranchScope.StockAnd("`outlet_id`") + " ORDER BY `location`;",
                r => new Row(
                    Id: Convert.ToInt32(r["id"]),
                    Name: r.SafeStr("location"),
                    ParentId: r["parent_id"] is System.DBNull || r["parent_id"] is null ? null : Convert.ToInt32(r["parent_id"]),
                    Kind: r.SafeStr("kind"),
                    CentralSync: r.SafeStr("central") == "true",
                    Disabled: string.Equals(r.SafeStr("status"), "Disable", StringComparison.OrdinalIgnoreCase)), provider))
                rows.Add(r);
            return rows;
        }

        /// <summary>
        /// Builds the tree for a picker. Disabled rows and Central Sync branches are dropped.
        /// </summary>
        public static async Task<ObservableCollection<LocationTreeNode>> LoadTreeAsync(string provider = "", string mainStockName = "Main Stock")
        {
            var rows = await LoadRowsAsync(provider);
            return BuildTree(rows, mainStockName);
        }

        /// <summary>The tree builder on its own, so it can be tested without a database.</summary>
        public static ObservableCollection<LocationTreeNode> BuildTree(List<Row> allRows, string mainStockName = "Main Stock")
        {
            // ids holds only visible rows, so a child of a disabled or Central Sync parent fails
            // the parent lookup below.
            var rows = allRows.Where(r => !r.Disabled && !r.CentralSync).ToList();
            var ids = rows.Select(r => r.Id).ToHashSet();
            var nodes = new ObservableCollection<LocationTreeNode>();

            // Main Stock only exists on the central database.
            var withMain = !PelbeVanBranchScope.IsMultiBranch || PelbeVanBranchScope.StockBranchId == 1;
            if (withMain)
            {
                var main = new LocationTreeNode { Id = UnderMainStock, Name = mainStockName, IsMainStock = true, IsExpanded = true };
                AddChildren(main, rows.Where(r => r.ParentId == UnderMainStock).ToList(), rows);
                nodes.Add(main);
            }

            // A row whose parent isn't in the list (disabled, or out of scope) is promoted to top
            // level rather than vanishing - a saved location has to stay reachable to be re-picked.
            foreach (var r in rows.Where(r => r.ParentId == null || (r.ParentId is 0 ? !withMain : !ids.Contains(r.ParentId.Value))))
            {
                var node = new LocationTreeNode { Id = r.Id, Name = r.Name, Kind = r.Kind, IsExpanded = true };
                AddChildren(node, rows.Where(x => x.ParentId == r.Id).ToList(), rows);
                nodes.Add(node);
            }
            return nodes;
        }

        private static void AddChildren(LocationTreeNode parent, List<Row> children, List<Row> rows)
        {
            foreach (var r in children)
            {
                var n = new LocationTreeNode { Id = r.Id, Name = r.Name, Kind = r.Kind, Parent = parent, IsExpanded = true };
                parent.Children.Add(n);
                // A node at depth 32 is still added, but its children aren't. This stops endless
                // recursion when parent_id values form a loop.
                if (n.Depth >= 32) continue; // cycle guard
                AddChildren(n, rows.Where(x => x.ParentId == r.Id).ToList(), rows);
            }
        }

        // ── CRUD ─────────────────────────────────────────────────────────────

        private static string ParentSql(int? parentId) => parentId == null ? "NULL" : parentId.Value.ToString();

        /// <summary>True when another live location with the same name already sits at the same level.</summary>
        private static async Task<bool> SiblingExistsAsync(int? parentId, string name, int exceptId, string provider)
        {
            // COALESCE to -1 lets NULL parents compare equal. NULL (top level) and 0 (under Main
            // Stock) count as different levels. Disabled rows are ignored, so their names can be
            // reused.
            var sql = "SELECT COUNT(*) FROM `location` WHERE `location` = '" + name.MEs() + "' " +
                      $"AND `status` <> 'Disable' AND `id` <> {exceptId} " +
                      $"AND COALESCE(`parent_id`, -1) = {parentId ?? -1}" + PelbeVanBranchScope.StockAnd("`outlet_id`") + ";";
            return (await PelbeVanDb.MySQLStringAsync(sql, provider)).ConvertToInt() > 0;
        }

        /// <summary>Creates a location under <paramref name="parentId"/> and returns its id.</summary>
        public static async Task<(int Id, string? Error)> AddAsync(int? parentId, string name, string kind, string provider = "")
        {
            // The trimmed name is used for the duplicate check, the insert and the id lookup
            // alike.
            name = (name ?? "").Trim();
            if (name.Length == 0) return (0, "Name is required.");
            await EnsureColumnsAsync(provider);
            if (await SiblingExistsAsync(parentId, name, 0, provider)) return (0, $"'{name}' already exists here.");

            // When the stock branch differs from the current branch, the new row is stamped as
            // belonging to the stock branch.
            var stamp = PelbeVanBranchScope.StockBranchId != PelbeVanBranchScope.CurrentBranchId;
            // Status '' counts as live, since only 'Disable' is treated as disabled. The
            // moredetails value '{}' is valid JSON, so CentralSync reads false.
            var sql = "INSERT INTO `location` (`location`,`system_id`,`moredetails`,`status`,`parent_id`,`kind`" +
                      (stamp ? ",`outlet_id`" : "") + ") VALUES " +
                      $"('{name.MEs()}', '', '{{}}', '', {ParentSql(parentId)}, '{(kind ?? "").Trim().MEs()}'" +
                      (stamp ? "," + PelbeVanBranchScope.StockBranchId : "") + ");";
            if (!await PelbeVanDb.MySQLWorkAsync(sql, "", provider)) return (0, "Could not add the location.");

            // The new id is found by name, level and scope, taking the highest id. This leans on
            // the sibling check above having kept the name unique at that level.
            var idSql = "SELECT `id` FROM `location` WHERE `location` = '" + name.MEs() + "' AND COALESCE(`parent_id`, -1) = " +
                        $"{parentId ?? -1}" + PelbeVanBranchScope.StockAnd("`outlet_id`") + " ORDER BY `id` DESC LIMIT 1;";
            var id = (await PelbeVanDb.MySQLStringAsync(idSql, provider)).ConvertToInt();

            await TouchAsync(provider);
            return (id, null);
        }

        public static async Task<string?> RenameAsync(int id, string name, string kind, string provider = "")
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return "Name is required.";

            // Disabled rows are included, so a disabled location can still be renamed. Rows
            // outside the branch scope come back as not found.
            var row = (await LoadRowsAsync(provider)).FirstOrDefault(r => r.Id == id);
            if (row == null) return "Location not found.";
            // The duplicate check runs at the row's current level. Passing id excludes the row
            // itself, so keeping the same name is allowed.
            if (await SiblingExistsAsync(row.ParentId, name, id, provider)) return $"'{name}' already exists here.";

            var ok = await PelbeVanDb.MySQLWorkAsync($"UPDATE `location` SET `location` = '{name.MEs()}', `kind` = '{(kind ?? "").Trim().MEs()}' WHERE `id` = {id};", "", provider);
            if (!ok) return "Could not rename the location.";

            await TouchAsync(provider);
            return null;
        }

        /// <summary>Moves a location and everything under it. Refuses a move that would create a cycle.</summary>
        public static async Task<string?> MoveAsync(int id, int? newParentId, string provider = "")
        {
            var rows = await LoadRowsAsync(provider);
            var row = rows.FirstOrDefault(r => r.Id == id);
            if (row == null) return "Location not found.";
            if (row.CentralSync) return "A Central Sync branch can't be placed in the tree.";

            // A NULL or 0 target skips the parent checks, because neither refers to a real row.
            if (newParentId is int np && np != UnderMainStock)
            {
                // Placing a row under one of its own descendants would create a loop.
                if (np == id || Descendants(rows, id).Contains(np))
                    return "A location can't be placed under itself.";
                var parent = rows.FirstOrDefault(r => r.Id == np);
                if (parent == null || parent.Disabled || parent.CentralSync) return "That parent location can't be used.";
            }

            if (await SiblingExistsAsync(newParentId, row.Name, id, provider))
                return $"'{row.Name}' already exists there.";

            // Only this row changes. Descendants follow because they still point at it.
            var ok = await PelbeVanDb.MySQLWorkAsync($"UPDATE `location` SET `parent_id` = {ParentSql(newParentId)} WHERE `id` = {id};", "", provider);
            if (!ok) return "Could not move the location.";

            await TouchAsync(provider);
            return null;
        }

        public static async Task<bool> DisableAsync(int id, string provider = "")
        {
            var rows = await LoadRowsAsync(provider);
            // The row and everything below it are disabled in a single UPDATE. An id that isn't
            // loaded still gets updated on its own.
            var ids = new List<int> { id };
            ids.AddRange(Descendants(rows, id));

            var ok = await PelbeVanDb.MySQLWorkAsync($"UPDATE `location` SET `status` = 'Disable' WHERE `id` IN ({string.Join(",", ids.Distinct())});", "", provider);
            if (ok) await TouchAsync(provider);
            return ok;
        }

        private static List<int> Descendants(List<Row> rows, int id)
        {
            var seen = new List<int>();
            var queue = new Queue<int>(new[] { id });
            // The 10000 cap bounds the walk even if parent_id data is very large or malformed.
            while (queue.Count > 0 && seen.Count < 10000)
            {
                var parent = queue.Dequeue();
                foreach (var child in rows.Where(r => r.ParentId == parent).Select(r => r.Id))
                    if (child != id && !seen.Contains(child)) { seen.Add(child); queue.Enqueue(child); }
            }
            return seen;
        }

        /// <summary>Bumps the <c>LocationUpdated</c> sync pref so the change gets picked up.</summary>
        public static Task<bool> TouchAsync(string provider = "") =>
            PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("LocationUpdated", PelbeVanHelper1.TimeToEpoch(DateTime.Now).ToString()), "", provider);

        public sealed record Row(int Id, string Name, int? ParentId, string Kind, bool CentralSync, bool Disabled);
    }
}

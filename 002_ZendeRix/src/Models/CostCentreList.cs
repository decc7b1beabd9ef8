using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The cost centres (PelbevanPref._CostCentreList), read from `cost_centres`: Data holds the
    /// top-level centres with their children, FlatData every centre in tree order. A load is
    /// skipped while the "CostCentreUpdated" watermark is unchanged since the last one.
    /// </summary>
    public class CostCentreList
    {
        private const string WatermarkMode = "CostCentreUpdated";

        public ObservableCollection<Costcentre> Data { get; } = new();
        public ObservableCollection<Costcentre> FlatData { get; } = new();

        private string _loadedWatermark;
        private bool _loaded;
        private bool _loading;

        /// <summary>
        /// Reads the cost centres and builds the tree. With force false the read is skipped when a
        /// load has been done and no centre was changed since (the watermark is the same).
        /// </summary>
        public async Task LoadCostCentre(bool force = true)
        {
            if (_loading) return;
            _loading = true;
            try
            {
                string watermark = await PelbevanPrefWatermarks.GetAsync(WatermarkMode) ?? "";
                if (!force && _loaded && watermark == _loadedWatermark)
                    return;

                List<Costcentre> rows = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `id`, `name`, `description`, `parent_id`, `status` FROM `cost_centres` ORDER BY `name`;",
                    r => new Costcentre
                    {
                        idx = r.SafeStr("id"),
                        CostCent = r.SafeStr("name"),
                        Description = r.SafeStr("description"),
                        ParentId = r.SafeStr("parent_id"),
                        Status = r.SafeStr("status")
                    });

                Build(rows);
                _loadedWatermark = watermark;
                _loaded = true;
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>Puts the rows into the tree: each under its parent, a row whose parent is unknown at the top.</summary>
        private void Build(List<Costcentre> rows)
        {
            var byId = new Dictionary<string, Costcentre>(StringComparer.Ordinal);
            foreach (var c in rows)
            {
                c.Children = new ObservableCollection<Costcentre>();
                if (!string.IsNullOrEmpty(c.idx))
                    byId[c.idx] = c;
            }

            Data.Clear();
            foreach (var c in rows)
            {
                if (!string.IsNullOrEmpty(c.ParentId) && c.ParentId != c.idx && byId.TryGetValue(c.ParentId, out var parent))
                    parent.Children.Add(c);
                else
                    Data.Add(c);
            }

            FlatData.Clear();
            var seen = new HashSet<Costcentre>();
            foreach (var c in Data)
                AddFlat(c, seen);
            // Rows caught in a parent loop are reachable from no top-level centre: list them too.
            foreach (var c in rows)
                if (!seen.Contains(c))
                    AddFlat(c, seen);
        }

        private void AddFlat(Costcentre c, HashSet<Costcentre> seen)
        {
            if (!seen.Add(c)) return;
            FlatData.Add(c);
            foreach (var child in c.Children)
                AddFlat(child, seen);
        }

        /// <summary>Records that the cost centres changed, so the next load on every computer reads them again.</summary>
        public async Task LastUpdated()
        {
            string now = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode(WatermarkMode, now));
            _loaded = false;
        }

        /// <summary>
        /// The ids of every centre below <paramref name="id"/> (children, their children ...), and
        /// <paramref name="id"/> itself first when includeSelf. Quotes around the id are ignored.
        /// </summary>
        public List<string> GetChildIds(string id, bool includeSelf = false)
        {
            var result = new List<string>();
            string key = (id ?? "").Trim().Trim('\'');
            if (string.IsNullOrEmpty(key)) return result;
            if (includeSelf) result.Add(key);

            var start = FlatData.FirstOrDefault(x => x.idx == key);
            if (start == null) return result;

            var seen = new HashSet<Costcentre> { start };
            var stack = new Stack<Costcentre>(start.Children);
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                if (!seen.Add(c)) continue;
                if (!string.IsNullOrEmpty(c.idx) && !result.Contains(c.idx)) result.Add(c.idx);
                foreach (var child in c.Children) stack.Push(child);
            }
            return result;
        }

        /// <summary>The ids of every cost centre.</summary>
        public List<string> GetAllIds() =>
            FlatData.Select(x => x.idx).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();

        /// <summary>
        /// The names from the top-level centre down to <paramref name="id"/>, joined by
        /// <paramref name="separator"/> (e.g. "Head Office -> Kitchen"); "" when the id is unknown.
        /// </summary>
        public string GetPath(string id, string separator = " / ")
        {
            var byId = FlatData.Where(x => !string.IsNullOrEmpty(x.idx)).GroupBy(x => x.idx).ToDictionary(g => g.Key, g => g.First());
            if (string.IsNullOrEmpty(id) || !byId.TryGetValue(id, out var c)) return "";

            var names = new List<string>();
            var seen = new HashSet<string>();
            while (c != null && seen.Add(c.idx))
            {
                names.Insert(0, c.CostCent);
                c = !string.IsNullOrEmpty(c.ParentId) && byId.TryGetValue(c.ParentId, out var p) ? p : null;
            }
            return string.Join(separator, names);
        }
    }
}

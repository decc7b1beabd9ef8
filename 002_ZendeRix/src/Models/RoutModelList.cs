using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The customer routes (PelbevanPref._RoutesList), stored as this object's JSON in the
    /// `pelbevan_pref` row of mode 'RoutCustomer'. Each route has an id, a name and the outlet it
    /// belongs to (0 = every outlet).
    /// </summary>
    public partial class RoutModelList : ObservableObject
    {
        private const string Mode = "RoutCustomer";

        [ObservableProperty]
        public partial ObservableCollection<RoutModelSingle> RouteListV2 { get; set; } = new();

        /// <summary>Reads the stored routes; the list is left as it is when none are stored or they can't be read.</summary>
        public async Task LoadFromDB()
        {
            string json = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = @m LIMIT 1;",
                new System.Collections.Generic.Dictionary<string, object> { ["@m"] = Mode });
            if (!ZendeRixHelper.IsValidJson(json)) return;
            RoutModelList stored;
            try { stored = JsonConvert.DeserializeObject<RoutModelList>(json); }
            catch (JsonException) { return; }
            RouteListV2 = stored?.RouteListV2 ?? new ObservableCollection<RoutModelSingle>();
        }

        /// <summary>
        /// Adds a route with a new id; null (nothing added) when the name is empty or a route has
        /// it already.
        /// </summary>
        public RoutModelSingle AddRouteListV2(string name, int outlet = 0)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0 || RouteListV2.Any(r => r.name == name)) return null;
            var route = new RoutModelSingle { id = Guid.NewGuid().ToString("N"), name = name, outlet = outlet };
            RouteListV2.Add(route);
            return route;
        }

        /// <summary>A copy with its own list holding the same routes.</summary>
        public RoutModelList ShallowCopy()
        {
            var copy = (RoutModelList)MemberwiseClone();
            copy.RouteListV2 = new ObservableCollection<RoutModelSingle>(RouteListV2);
            return copy;
        }

        /// <summary>One route.</summary>
        public partial class RoutModelSingle : ObservableObject
        {
            [ObservableProperty]
            public partial string id { get; set; } = "";

            [ObservableProperty]
            public partial string name { get; set; } = "";

            /// <summary>The outlet the route belongs to; 0 = every outlet.</summary>
            [ObservableProperty]
            public partial int outlet { get; set; }

            // Screen state, not stored.
            [ObservableProperty]
            [property: JsonIgnore]
            public partial bool CanEdit { get; set; } = true;

            [ObservableProperty]
            [property: JsonIgnore]
            public partial bool CanMove { get; set; }

            [ObservableProperty]
            [property: JsonIgnore]
            public partial bool IsEditing { get; set; }

            private string _nameBeforeEdit;

            /// <summary>Opens the name for editing; CancelEdit puts it back.</summary>
            public void BeginEdit()
            {
                _nameBeforeEdit = name;
                IsEditing = true;
            }

            public void CancelEdit()
            {
                if (IsEditing && _nameBeforeEdit != null)
                    name = _nameBeforeEdit;
                IsEditing = false;
            }

            public RoutModelSingle ShallowCopy() => (RoutModelSingle)MemberwiseClone();

            public override string ToString() => name;
        }
    }
}

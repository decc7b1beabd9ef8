using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One floor of the restaurant plan (element of PelbevanPref._FloorList.Data; the plan is stored
    /// as a JSON list in `pelbevan_pref`): its id and name, how many tables (T1..), majlis (M1..)
    /// and huts (H1..) it has, its named seat rows, and custom seat names (TableNames: seat id ->
    /// name). The seat lists are made from the counts.
    /// </summary>
    public partial class SingleFloor : ObservableObject
    {
        [ObservableProperty] public partial int Id { get; set; }
        [ObservableProperty] public partial string FloorName { get; set; } = "";
        [ObservableProperty] public partial bool isSelected { get; set; }
        [ObservableProperty] public partial int TableNo { get; set; }
        [ObservableProperty] public partial int MajlisNo { get; set; }
        [ObservableProperty] public partial int HutNo { get; set; }
        [ObservableProperty] public partial ObservableCollection<SeatRows> rows { get; set; } = new();
        /// <summary>Custom names of seats by seat id ("T3" -> "Window 3").</summary>
        [ObservableProperty] public partial Dictionary<string, string> TableNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>The GalnoRio QR label the floor is linked to ("" = none).</summary>
        [ObservableProperty] public partial string GalnorioQr { get; set; } = "";

        /// <summary>The row being entered in the floor editor.</summary>
        [JsonIgnore] public SeatRows tempRows { get; set; } = new();

        [JsonIgnore] public ObservableCollection<SingleTable> TableList { get; private set; } = new();
        [JsonIgnore] public ObservableCollection<SingleTable> MajlisList { get; private set; } = new();
        [JsonIgnore] public ObservableCollection<SingleTable> HutList { get; private set; } = new();
        /// <summary>Every seat placed on the floor itself: tables, then majlis, then huts (row seats are in rows).</summary>
        [JsonIgnore] public ObservableCollection<SingleTable> _listTable { get; private set; } = new();

        partial void OnTableNoChanged(int value) => RefreshTableLists();
        partial void OnMajlisNoChanged(int value) => RefreshTableLists();
        partial void OnHutNoChanged(int value) => RefreshTableLists();
        partial void OnIdChanged(int value) => RefreshTableLists();
        partial void OnrowsChanged(ObservableCollection<SeatRows> value) => RefreshTableLists();

        private static ObservableCollection<SingleTable> Build(string prefix, string type, int count, string floorId, Dictionary<string, SingleTable> old)
        {
            var list = new ObservableCollection<SingleTable>();
            for (int i = 1; i <= count; i++)
            {
                string id = prefix + i;
                if (!old.TryGetValue(id, out var t))
                    t = new SingleTable { TableId = id, TableType = type };
                t.FloorId = floorId;
                list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// Makes the seat lists again from the counts (a seat that stays keeps its state) and
        /// names them from TableNames.
        /// </summary>
        public void RefreshTableLists()
        {
            string floorId = Id.ToString();
            var old = new Dictionary<string, SingleTable>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in _listTable) old[t.TableId] = t;
            TableList = Build("T", "Table", Math.Max(0, TableNo), floorId, old);
            MajlisList = Build("M", "Majlis", Math.Max(0, MajlisNo), floorId, old);
            HutList = Build("H", "Hut", Math.Max(0, HutNo), floorId, old);
            _listTable = new ObservableCollection<SingleTable>(TableList.Concat(MajlisList).Concat(HutList));
            foreach (var r in rows ?? Enumerable.Empty<SeatRows>()) r.BuildTables(floorId);
            ApplyTableNames();
            OnPropertyChanged(nameof(TableList));
            OnPropertyChanged(nameof(MajlisList));
            OnPropertyChanged(nameof(HutList));
            OnPropertyChanged(nameof(_listTable));
        }

        /// <summary>
        /// Gives each seat its custom name from TableNames (none: the seat id is shown); seat
        /// lists not yet made for the counts (a floor just read from JSON) are made first.
        /// </summary>
        public void ApplyTableNames()
        {
            if (_listTable.Count != Math.Max(0, TableNo) + Math.Max(0, MajlisNo) + Math.Max(0, HutNo))
            {
                RefreshTableLists();
                return;
            }
            foreach (var r in rows ?? Enumerable.Empty<SeatRows>()) r.BuildTables(Id.ToString());
            TableNames ??= new(StringComparer.OrdinalIgnoreCase);
            foreach (var t in _listTable.Concat((rows ?? Enumerable.Empty<SeatRows>()).SelectMany(r => r._listTable)))
                t.TableName = TableNames.TryGetValue(t.TableId, out var name) && !string.IsNullOrWhiteSpace(name) ? name.Trim() : "";
        }

        /// <summary>The shown name of a seat id on this floor (its custom name, else the id).</summary>
        public string GetTableName(string tableId)
        {
            if (string.IsNullOrWhiteSpace(tableId)) return "";
            tableId = tableId.Trim();
            return TableNames != null && TableNames.TryGetValue(tableId, out var name) && !string.IsNullOrWhiteSpace(name) ? name.Trim() : tableId;
        }

        public void Addrows(SeatRows row)
        {
            if (row == null) return;
            row.BuildTables(Id.ToString());
            (rows ??= new()).Add(row);
            tempRows = new SeatRows();
            OnPropertyChanged(nameof(tempRows));
        }

        public void Removerows(SeatRows row)
        {
            if (row == null) return;
            rows?.Remove(row);
        }

        public SingleFloor ShallowCopy() => (SingleFloor)MemberwiseClone();

        public override string ToString() => FloorName;
    }
}

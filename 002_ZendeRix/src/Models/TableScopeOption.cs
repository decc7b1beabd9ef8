using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One table of a floor as an order type's table-scope picker lists it; ticking it adds
    /// "floor:table" to the order type's allowed tables, unticking removes it.
    /// </summary>
    public partial class TableScopeOption : ObservableObject
    {
        private readonly List<string> _allowed;

        public TableScopeOption(List<string> allowed, string floorId, string floorName, string tableId, string tableName)
        {
            _allowed = allowed;
            FloorId = floorId;
            TableId = tableId;
            Label = string.IsNullOrEmpty(floorName) ? tableName : floorName + " · " + tableName;
        }

        public string FloorId { get; }
        public string TableId { get; }
        public string Label { get; }
        public string Key => FloorId + ":" + TableId;

        public bool IsSelected
        {
            get => _allowed.Contains(Key, StringComparer.OrdinalIgnoreCase);
            set
            {
                if (value == IsSelected) return;
                if (value) _allowed.Add(Key); else _allowed.RemoveAll(k => string.Equals(k, Key, StringComparison.OrdinalIgnoreCase));
                OnPropertyChanged();
            }
        }

        /// <summary>The tables of <paramref name="floors"/> as options over <paramref name="allowed"/>.</summary>
        public static List<TableScopeOption> For(IEnumerable<SingleFloor> floors, List<string> allowed)
        {
            var list = new List<TableScopeOption>();
            foreach (var f in floors ?? Enumerable.Empty<SingleFloor>())
                foreach (var t in f._listTable)
                    list.Add(new TableScopeOption(allowed, f.Id.ToString(), f.FloorName, t.TableId, string.IsNullOrEmpty(t.TableName) ? t.TableId : t.TableName));
            return list;
        }
    }
}

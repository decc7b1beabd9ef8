using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    /// <summary>A named row of seats on a floor (nm) with its number of seats (no); its seats are made from them.</summary>
    public partial class SeatRows : ObservableObject
    {
        [ObservableProperty] public partial string nm { get; set; } = "";
        [ObservableProperty] public partial int no { get; set; }

        /// <summary>The row's seats, ids nm + 1 .. nm + no (not stored).</summary>
        [JsonIgnore] public ObservableCollection<SingleTable> _listTable { get; set; } = new();

        partial void OnnoChanged(int value) => BuildTables("");
        partial void OnnmChanged(string value) => BuildTables("");

        /// <summary>Makes the row's seats for its count, keeping the state of seats that stay.</summary>
        public void BuildTables(string floorId)
        {
            if (no < 0) no = 0;
            var old = _listTable.ToDictionary(t => t.TableId, StringComparer.OrdinalIgnoreCase);
            var list = new ObservableCollection<SingleTable>();
            for (int i = 1; i <= no; i++)
            {
                string id = (nm ?? "").Trim() + i;
                if (!old.TryGetValue(id, out var t))
                    t = new SingleTable { TableId = id, TableType = nm ?? "" };
                if (!string.IsNullOrEmpty(floorId)) t.FloorId = floorId;
                list.Add(t);
            }
            _listTable = list;
            OnPropertyChanged(nameof(_listTable));
        }

        public SeatRows ShallowCopy() => (SeatRows)MemberwiseClone();
    }
}

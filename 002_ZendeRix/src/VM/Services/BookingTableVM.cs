using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;

namespace ZendeRix.VM.Services
{
    /// <summary>
    /// The pick-a-table dialog of the booking page: the floors of the outlet's floor plan, the
    /// tables of the chosen floor with those another booking holds in From..To marked busy, and
    /// the tables ticked. SelectedTableIds and FloorId are what the page applies on OK.
    /// </summary>
    public partial class BookingTableVM : ObservableObject
    {
        public DateTime From { get; }
        public DateTime To { get; }
        public string WindowText => $"{From:dd-MM-yyyy HH:mm} - {To:dd-MM-yyyy HH:mm}";

        public ObservableCollection<SingleFloor> Floors { get; } = new();
        public ObservableCollection<BookingPickTable> Tables { get; } = new();

        [ObservableProperty] public partial SingleFloor SelectedFloor { get; set; }
        [ObservableProperty] public partial bool IsLoading { get; set; }

        readonly HashSet<string> _picked;
        List<(string Resource, DateTime From, DateTime To, string FloorId)> _busy = new();

        public BookingTableVM(DateTime from, DateTime to, IEnumerable<string> selected)
        {
            From = from;
            To = to;
            _picked = new HashSet<string>(selected ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _ = LoadAsync();
        }

        /// <summary>The floor the picked tables stand on ("" when no floor is chosen).</summary>
        public string FloorId => SelectedFloor?.Id.ToString() ?? "";

        /// <summary>The ids of the ticked tables of the chosen floor.</summary>
        public List<string> SelectedTableIds => Tables.Where(t => t.IsSelected).Select(t => t.Id).ToList();

        async Task LoadAsync()
        {
            IsLoading = true;
            try
            {
                await PelbeVanHelper1.LoadRestaurantFloors();
                _busy = await BookingSystemHelper.GetResourceBusyAsync(From, To);
                Floors.Clear();
                foreach (var f in PelbevanPref._FloorList.Data) Floors.Add(f);
                SelectedFloor = PelbevanPref._FloorList.SelectedFloor ?? Floors.FirstOrDefault();
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("BookingTableVM.Load: " + ex.Message, ""); }
            finally { IsLoading = false; }
        }

        partial void OnSelectedFloorChanged(SingleFloor value)
        {
            Tables.Clear();
            if (value == null) return;
            string floorId = value.Id.ToString();
            foreach (var t in value._listTable)
            {
                // A booking with no floor recorded holds the name on every floor.
                bool busy = _busy.Any(b => string.Equals(b.Resource, t.TableId, StringComparison.OrdinalIgnoreCase)
                                           && (b.FloorId == "" || b.FloorId == floorId));
                Tables.Add(new BookingPickTable
                {
                    Id = t.TableId,
                    Name = string.IsNullOrEmpty(t.TableName) ? t.TableId : t.TableName,
                    Floor = value.FloorName,
                    IsBusy = busy,
                    IsSelected = !busy && _picked.Contains(t.TableId),
                });
            }
            OnPropertyChanged(nameof(FloorId));
        }
    }
}

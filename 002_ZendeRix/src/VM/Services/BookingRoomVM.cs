/*
 * Loads the active rooms and the bookings that overlap the stay window, then builds one row per
 * room with its busy state. Rooms passed in the selection are pre-ticked unless busy. The
 * constructor starts the load without awaiting it. The view reads Rooms, and SelectedRoomNos once
 * OK is pressed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;

namespace ZendeRix.VM.Services
{
    /// <summary>
    /// The pick-a-room dialog of the booking page: the active rooms, those another booking holds
    /// in the stay window From..To marked busy, and the rooms ticked (SelectedRoomNos on OK).
    /// </summary>
    public partial class BookingRoomVM : ObservableObject
    {
        public DateTime From { get; }
        public DateTime To { get; }
        public string WindowText => $"{From:dd-MM-yyyy HH:mm} - {To:dd-MM-yyyy HH:mm}";

        public ObservableCollection<BookingPickTable> Rooms { get; } = new();
        [ObservableProperty] public partial bool IsLoading { get; set; }

        readonly HashSet<string> _picked;

        public BookingRoomVM(DateTime from, DateTime to, IEnumerable<string> selected)
        {
            From = from;
            To = to;
            // The set ignores case, so a passed "a101" ticks room "A101". A null selection gives
            // an empty set.
            _picked = new HashSet<string>(selected ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Not awaited: any error is caught inside LoadAsync and only logged, leaving Rooms
            // empty.
            _ = LoadAsync();
        }

        /// <summary>The numbers of the ticked rooms.</summary>
        public List<string> SelectedRoomNos => Rooms.Where(r => r.IsSelected).Select(r => r.Id).ToList();

        async Task LoadAsync()
        {
            IsLoading = true;
            try
            {
                var rooms = await RoomHelper.LoadActiveRoomsAsync();
                var busy = await BookingSystemHelper.GetResourceBusyAsync(From, To);
                Rooms.Clear();
                foreach (var r in rooms.OrderBy(x => x.Floor).ThenBy(x => x.RoomNo))
                {
                    // The busy list already covers From..To, so only the resource name is
                    // compared. A busy room is never pre-ticked, even if it was passed in as
                    // selected.
                    bool isBusy = busy.Any(b => string.Equals(b.Resource, r.RoomNo, StringComparison.OrdinalIgnoreCase));
                    Rooms.Add(new BookingPickTable
                    {
                        Id = r.RoomNo,
                        Name = r.RoomNo,
                        Floor = r.Floor,
                        Detail = r.Detail,
                        IsBusy = isBusy,
                        IsSelected = !isBusy && _picked.Contains(r.RoomNo),
                    });
                }
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("BookingRoomVM.Load: " + ex.Message, ""); }
            finally { IsLoading = false; }
        }
    }
}

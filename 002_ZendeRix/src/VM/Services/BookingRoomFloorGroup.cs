/*
 * Holds a named floor group and its room tables for a collapsible list, which starts expanded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace ZendeRix.VM.Services
{
    public partial class BookingRoomFloorGroup : ObservableObject
    {
        public string Name { get; init; } = "";
        public ObservableCollection<BookingPickTable> Rooms { get; } = new();

        [ObservableProperty]
        private bool isExpanded = true;
    }
}

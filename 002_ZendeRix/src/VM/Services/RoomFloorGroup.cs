/*
 * A named floor group that holds its rooms and starts expanded; IsExpanded is generated with
 * change notification, and Rooms notifies on add and remove.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using System.Collections.ObjectModel;

namespace ZendeRix.VM.Services
{
    public partial class RoomFloorGroup : ObservableObject
    {
        public string Name { get; init; } = "";
        [ObservableProperty]
        private bool isExpanded = true;
        public ObservableCollection<RoomModel> Rooms { get; } = new ObservableCollection<RoomModel>();
    }
}

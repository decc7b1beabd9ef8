/*
 * A selectable option with a key and display text; IsSelected is generated with change
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Services
{
    public partial class RoomBlockOption : ObservableObject
    {
        public string Key { get; init; } = "";
        public string Display { get; init; } = "";
        [ObservableProperty]
        private bool isSelected;
    }
}

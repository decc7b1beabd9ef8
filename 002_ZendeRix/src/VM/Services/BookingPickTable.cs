using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Services
{
    /// <summary>
    /// One table or room offered by the booking pickers: its id (what the booking stores as its
    /// resource), the name shown, the floor it stands on, whether another booking holds it in the
    /// window, and whether it is ticked.
    /// </summary>
    public partial class BookingPickTable : ObservableObject
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Floor { get; init; } = "";
        public string Detail { get; init; } = "";

        [ObservableProperty] public partial bool IsBusy { get; set; }
        [ObservableProperty] public partial bool IsSelected { get; set; }

        public override string ToString() => Name;
    }
}

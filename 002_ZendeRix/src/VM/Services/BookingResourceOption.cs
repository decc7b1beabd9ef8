using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Services
{
    /// <summary>
    /// One resource (table, room, chair ...) of the selected booking type, with its free/busy state
    /// for the chosen date and slot.
    /// </summary>
    public partial class BookingResourceOption : ObservableObject
    {
        public string Name { get; set; } = "";
        public string Detail { get; set; } = "";

        /// <summary>Re-set on every availability check; true until a check says otherwise.</summary>
        [ObservableProperty] private bool _isAvailable = true;

        public override string ToString() => Name;
    }
}

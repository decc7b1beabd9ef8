using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>A reply or note on a support ticket; AtUtc is a round-trip ("o") UTC timestamp.</summary>
    public partial class TicketComment : ObservableObject
    {
        [ObservableProperty] public partial string Body { get; set; } = "";
        [ObservableProperty] public partial string AuthorName { get; set; } = "";
        [ObservableProperty] public partial string StaffId { get; set; } = "";
        [ObservableProperty] public partial string AtUtc { get; set; } = "";
        /// <summary>An internal note, not shown to the requester.</summary>
        [ObservableProperty] public partial bool IsInternal { get; set; }
        /// <summary>Hidden by a user allowed to delete ticket activity.</summary>
        [ObservableProperty] public partial bool IsDisabled { get; set; }
    }
}

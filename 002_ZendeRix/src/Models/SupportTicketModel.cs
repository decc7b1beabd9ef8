using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// A ticket of the ticket desk, stored as the moredetails JSON of a `complaints` row
    /// (RecordType "TicketDesk"); Idx is the row id. Timestamps are round-trip ("o") UTC strings.
    /// Loaded and saved by SupportTicketHelper.
    /// </summary>
    public partial class SupportTicketModel : ObservableObject
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNew), nameof(DisplayNumber))]
        public partial string Idx { get; set; } = "";
        [ObservableProperty] public partial string RecordType { get; set; } = "";
        [ObservableProperty] public partial DateTime TicketDate { get; set; } = DateTime.Today;
        [ObservableProperty] public partial string Subject { get; set; } = "";
        [ObservableProperty] public partial string Description { get; set; } = "";
        [ObservableProperty] public partial string Status { get; set; } = "";
        [ObservableProperty] public partial string Priority { get; set; } = "";
        [ObservableProperty] public partial string Category { get; set; } = "";
        [ObservableProperty] public partial string CustId { get; set; } = "";
        [ObservableProperty] public partial string CustName { get; set; } = "";
        /// <summary>"Customer" or "Other".</summary>
        [ObservableProperty] public partial string RequesterType { get; set; } = "";
        [ObservableProperty] public partial string RequesterPhone { get; set; } = "";
        [ObservableProperty] public partial string RequesterEmail { get; set; } = "";
        [ObservableProperty] public partial string RequesterAddress { get; set; } = "";
        [ObservableProperty] public partial string PelbevanMobId { get; set; } = "";
        [ObservableProperty] public partial string Source { get; set; } = "";
        /// <summary>Comma-separated staff ids.</summary>
        [ObservableProperty] public partial string AssignedStaffId { get; set; } = "";
        [ObservableProperty] public partial string AssignedStaffName { get; set; } = "";
        [ObservableProperty] public partial string CreatedByName { get; set; } = "";
        [ObservableProperty] public partial string CreatedUtc { get; set; } = "";
        [ObservableProperty] public partial string ModifiedUtc { get; set; } = "";
        [ObservableProperty] public partial string StartTime { get; set; } = "";
        [ObservableProperty] public partial string EndTime { get; set; } = "";
        /// <summary>Start and end time follow the ticket's creation and last status change (RecomputeAutoTimes).</summary>
        [ObservableProperty] public partial bool IsTimeAuto { get; set; } = true;
        [ObservableProperty] public partial string Complaint { get; set; } = "";
        [ObservableProperty] public partial string Diagnosis { get; set; } = "";
        [ObservableProperty] public partial string Resolution { get; set; } = "";
        [ObservableProperty] public partial string Remarks { get; set; } = "";
        [ObservableProperty] public partial string Feedback { get; set; } = "";
        [ObservableProperty] public partial string ShopName { get; set; } = "";
        [ObservableProperty] public partial ObservableCollection<TicketComment> Comments { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<TicketStatusLog> StatusHistory { get; set; } = new();

        /// <summary>Not saved yet (no row id).</summary>
        [JsonIgnore] public bool IsNew => string.IsNullOrEmpty(Idx);
        [JsonIgnore] public string DisplayNumber => IsNew ? "" : "#" + Idx;

        /// <summary>
        /// With IsTimeAuto, the start time is when the ticket was created and the end time when
        /// its status last changed (the newest status-history entry); otherwise both stay as entered.
        /// </summary>
        public void RecomputeAutoTimes()
        {
            if (!IsTimeAuto) return;
            if (!string.IsNullOrWhiteSpace(CreatedUtc)) StartTime = CreatedUtc;
            var last = StatusHistory?.LastOrDefault(x => !string.IsNullOrWhiteSpace(x.AtUtc));
            if (last != null) EndTime = last.AtUtc;
        }

        /// <summary>A copy with its own comment and history lists, so edits to a draft leave the loaded row alone.</summary>
        public SupportTicketModel ShallowCopy()
        {
            var copy = (SupportTicketModel)MemberwiseClone();
            copy.Comments = new ObservableCollection<TicketComment>(Comments ?? new());
            copy.StatusHistory = new ObservableCollection<TicketStatusLog>(StatusHistory ?? new());
            return copy;
        }
    }
}

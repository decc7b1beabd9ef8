using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>One batch of loyalty cards as listed: its name, when and by whom it was made, its cards.</summary>
    public partial class LoyaltyCardBatchGroupModel : ObservableObject
    {
        [ObservableProperty] public partial string BatchName { get; set; } = "";
        [ObservableProperty] public partial DateTime CreatedAt { get; set; }
        [ObservableProperty] public partial string CreatedBy { get; set; } = "";
        [ObservableProperty] public partial bool IsAllSelected { get; set; }
        [ObservableProperty] public partial bool IsExpanded { get; set; }
        public ObservableCollection<LoyaltyCardRowModel> Cards { get; set; } = new();

        /// <summary>The cards shown for the batch.</summary>
        public IEnumerable<LoyaltyCardRowModel> DisplayCards => Cards;
        public int TotalCount => Cards.Count;
        public int AssignedCount => Cards.Count(c => c.IsAssigned);

        /// <summary>Raised after a card of the batch is assigned or released, so the counts refresh.</summary>
        public void NotifyStatsChanged()
        {
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(AssignedCount));
            OnPropertyChanged(nameof(DisplayCards));
        }
    }
}

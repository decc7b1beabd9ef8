using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One loyalty card (`loyalty_card` row): its batch, code, the customer it is linked to, its
    /// validity, and the picker state while a customer is being assigned.
    /// </summary>
    public partial class LoyaltyCardRowModel : ObservableObject
    {
        [ObservableProperty] public partial int Id { get; set; }
        [ObservableProperty] public partial string Batch { get; set; } = "";
        [ObservableProperty] public partial string LoyaltyCode { get; set; } = "";
        /// <summary>The customer id the card is linked to ("" while unassigned).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAssigned))]
        public partial string LinkTo { get; set; } = "";
        [ObservableProperty] public partial string Status { get; set; } = "";
        [ObservableProperty] public partial DateTime? ValidityStart { get; set; }
        [ObservableProperty] public partial DateTime? ValidityEnd { get; set; }
        [ObservableProperty] public partial bool HasValidity { get; set; }
        [ObservableProperty] public partial string CreatedBy { get; set; } = "";
        [ObservableProperty] public partial DateTime CreatedAt { get; set; }
        [ObservableProperty] public partial string CustomerName { get; set; } = "";
        [ObservableProperty] public partial bool IsSelected { get; set; }
        /// <summary>The customer picked to assign the card to.</summary>
        [ObservableProperty] public partial CustomerModel? AssignCustomer { get; set; }
        [ObservableProperty] public partial string CustomerSearchKey { get; set; } = "";

        public bool IsAssigned => !string.IsNullOrEmpty(LinkTo);
    }
}

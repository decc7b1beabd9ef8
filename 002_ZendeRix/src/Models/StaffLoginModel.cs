using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One `login` row: the user's id, the staff member it belongs to, its power (role) and the
    /// POS PIN kept in moredetails ($.pwaPin).
    /// </summary>
    public partial class StaffLoginModel : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial string Id { get; set; } = "";
        [ObservableProperty] public partial string StaffName { get; set; } = "";
        [ObservableProperty] public partial string StaffPower { get; set; } = "";
        [ObservableProperty] public partial string StaffId { get; set; } = "";
        [ObservableProperty] public partial string Name { get; set; } = "";
        [ObservableProperty] public partial string Username { get; set; } = "";
        /// <summary>The stored (encrypted) password.</summary>
        [ObservableProperty] public partial string Password { get; set; } = "";
        [ObservableProperty] public partial string Au { get; set; } = "";
        [ObservableProperty] public partial string Address { get; set; } = "";
        [ObservableProperty] public partial string PhoneNo { get; set; } = "";
        [ObservableProperty] public partial string PwaPin { get; set; } = "";
        /// <summary>The outlets this login may use, as shown in the login list.</summary>
        [ObservableProperty] public partial string BranchesText { get; set; } = "";
        /// <summary>Whether the row passes the list's search filter.</summary>
        [ObservableProperty] public partial bool IsVisible { get; set; } = true;
        /// <summary>Ticked in a staff picker (workflow assignees).</summary>
        [ObservableProperty] public partial bool isSelect { get; set; }

        public StaffLoginModel ShallowCopy() => (StaffLoginModel)MemberwiseClone();

        public void Dispose()
        {
            Id = StaffName = StaffPower = StaffId = Name = Username = Password = "";
            Au = Address = PhoneNo = PwaPin = BranchesText = "";
        }
    }
}

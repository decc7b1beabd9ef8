using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>Customers by price group (CrmStatic._CustomerGroup): the row type of the group screen.</summary>
    public partial class CustomerVM : ObservableObject
    {
        /// <summary>One customer on the customer group screen with the group it is in.</summary>
        public partial class CustomerGroupModel : ObservableObject
        {
            [ObservableProperty] public partial string Id { get; set; } = "";
            [ObservableProperty] public partial string CustName { get; set; } = "";
            [ObservableProperty] public partial string Mobile { get; set; } = "";
            [ObservableProperty] public partial string Place { get; set; } = "";
            /// <summary>The price group id the customer is in.</summary>
            [ObservableProperty] public partial string Group { get; set; } = "";
            [ObservableProperty] public partial string Groupname { get; set; } = "";
            [ObservableProperty] public partial bool IsSelected { get; set; }

            public CustomerGroupModel ShallowCopy() => (CustomerGroupModel)MemberwiseClone();
        }
    }
}

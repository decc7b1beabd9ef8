using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    /// <summary>The customers list screen: _result holds the customers the list shows.</summary>
    public partial class CustomerlistVM : ObservableObject
    {
        public List<CustomerModel> _result { get; set; } = new();
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    /// <summary>The customer report: the customers opened in Datef..Datet (CustomerMainListView).</summary>
    public partial class CusAdvReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime Datef { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime Datet { get; set; } = DateTime.Today;

        public List<CustomerModel> CustomerMainList { get; set; } = new();

        /// <summary>The customers whose opening date falls in Datef..Datet (whole days).</summary>
        public IEnumerable<CustomerModel> CustomerMainListView =>
            CustomerMainList.Where(x => x.openingDate.Date >= Datef.Date && x.openingDate.Date <= Datet.Date);
    }
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// The credits report: the accounts of one kind (CreditType, e.g. "Customer") that owe a balance
    /// on a date (_date), with their total.
    /// </summary>
    public partial class CreditReportsVM : ObservableObject
    {
        [ObservableProperty] public partial string CreditType { get; set; } = "";
        public DateTime _date { get; set; } = DateTime.Today;

        public ObservableCollection<CreditRow> ShowCreditList { get; set; } = new();

        public double TotalCredit => ShowCreditList.Sum(x => x.Balance);

        public class CreditRow
        {
            public string idx { get; set; } = "";
            public string Name { get; set; } = "";
            public string MobNo { get; set; } = "";
            public string Address { get; set; } = "";
            public double Balance { get; set; }
        }
    }
}

using System.Windows.Input;

namespace ZendeRix.VM
{
    public partial class DamageVM
    {
        public partial class DamageReportVM
        {
            /// <summary>Reads the damage entries of the search period again (Enter in the search box of 001 Pages/Stock/DamageReport).</summary>
            public ICommand SearchBtn => new ZendeRix.Models.RelayCommand(async _ => await LoadDamageData());
        }
    }
}

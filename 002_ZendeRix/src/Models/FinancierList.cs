using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    /// <summary>The financiers of the `pelbevan_pref` row of mode 'FinancierName' (a JSON list of <see cref="financierModel"/>).</summary>
    public partial class FinancierList
    {
        public ObservableCollection<financierModel> more { get; set; } = new();

        /// <summary>The financier being typed in the add window (001 Accounts/financieradd binds its name box to it).</summary>
        public financierModel temp { get; set; } = new();
    }
}

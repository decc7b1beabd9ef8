using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    /// <summary>The financiers of the `pelbevan_pref` row of mode 'FinancierName' (a JSON list of <see cref="financierModel"/>).</summary>
    public partial class FinancierList
    {
        public ObservableCollection<financierModel> more { get; set; } = new();
    }
}

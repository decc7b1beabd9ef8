using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// A financier (a finance company a bill can be paid through), kept as a JSON list in the
    /// `pelbevan_pref` row of mode 'FinancierName'.
    /// </summary>
    public partial class financierModel : ObservableObject
    {
        [ObservableProperty] public partial int idx { get; set; }
        [ObservableProperty] public partial string FinancierName { get; set; } = "";

        public financierModel ShallowCopy() => (financierModel)MemberwiseClone();

        public override string ToString() => FinancierName;
    }
}

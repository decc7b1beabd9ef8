using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class ExpenceEntryModel
    {
        /// <summary>The expense row's tax percent (`expence`.`tax`) and its amount with that tax, as the expense report lists them.</summary>
        [ObservableProperty] public partial double Tax { get; set; }
        [ObservableProperty] public partial double Total { get; set; }
        /// <summary>Set when the line was loaded from a saved voucher to be edited.</summary>
        [Newtonsoft.Json.JsonIgnore]
        [ObservableProperty] public partial bool IsEdit { get; set; }
    }
}

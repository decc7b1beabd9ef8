using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class ExpenceEntryModel
    {
        /// <summary>
        /// The entry's amount may be edited; false once the amount is taken from the ticked
        /// credit invoices (the invoices' paid total).
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [ObservableProperty] public partial bool IsEnabled { get; set; } = true;
        /// <summary>The amount and references are read-only while they come from the ticked credit invoices.</summary>
        [Newtonsoft.Json.JsonIgnore]
        [ObservableProperty] public partial bool IsReadOnly { get; set; }
        /// <summary>The credit invoices the expense settles (ticked in the invoice picker); RefNo keeps them joined by commas.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Collections.Generic.List<string> InvoiceNo { get; set; } = new();
    }
}

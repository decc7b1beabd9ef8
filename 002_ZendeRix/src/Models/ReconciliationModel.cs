using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One book entry on the bank reconciliation screen (a bank-side acctransaction or expence row):
    /// its date, party, amounts and bank reference. selectRow is null for a row already reconciled
    /// (a bank reference exists), which is then not enabled.
    /// </summary>
    public partial class ReconciliationModel : ObservableObject
    {
        [ObservableProperty] public partial string EntryDate { get; set; } = "";
        [ObservableProperty] public partial string Name { get; set; } = "";
        [ObservableProperty] public partial string reference { get; set; } = "";
        [ObservableProperty] public partial string SincAID { get; set; } = "";
        /// <summary>The entry type; "Expense" rows live in `expence`, the rest in `acctransaction`.</summary>
        [ObservableProperty] public partial string Type { get; set; } = "";
        [ObservableProperty] public partial string ccc { get; set; } = "";
        /// <summary>The id of the row in its table.</summary>
        [ObservableProperty] public partial string Trnx { get; set; } = "";
        [ObservableProperty] public partial string BankRef { get; set; } = "";
        [ObservableProperty] public partial double Debit { get; set; }
        [ObservableProperty] public partial double Credit { get; set; }
        [ObservableProperty] public partial bool? selectRow { get; set; }
        [ObservableProperty] public partial bool enabled { get; set; } = true;

        public ReconciliationModel ShallowCopy() => (ReconciliationModel)MemberwiseClone();
    }

    /// <summary>A reconciliation row as read from the database, before conversion.</summary>
    public class ReconciliationDataFlow
    {
        public DateTime? EntryDate { get; set; }
        public string? Name { get; set; } = "";
        public string? reference { get; set; } = "";
        public string? SincAID { get; set; } = "";
        public string? Type { get; set; } = "";
        public string? ccc { get; set; } = "";
        public string? Trnx { get; set; } = "";
        public string? BankRef { get; set; } = "";
        public string? Debit { get; set; } = "";
        public string? Credit { get; set; } = "";
    }
}

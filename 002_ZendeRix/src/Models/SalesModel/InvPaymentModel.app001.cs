namespace ZendeRix.Models.SalesModel;

public partial class AdditionalPayment
{
    /// <summary>The name of the bank account (bankId) a bank line of a part payment went to.</summary>
    public string bankName { get; set; } = "";
}

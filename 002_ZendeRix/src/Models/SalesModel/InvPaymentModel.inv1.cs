namespace ZendeRix.Models.SalesModel;

public partial class InvPaymentModel
{
    /// <summary>
    /// Readies the further payments (addPay) restored with a saved bill or order for the payment
    /// panel: a bank payment gets the name of the bank account it went to, then the balance is
    /// worked out again. A new bill has none, and only its balance is refreshed.
    /// </summary>
    public Task LoadAdditionalPaymentsAsync()
    {
        foreach (var payment in addPay)
        {
            if (string.IsNullOrEmpty(payment.bankId) || !string.IsNullOrEmpty(payment.bankName)) continue;
            var account = AccountsModel._allAccList.GetUsersListAccountById(payment.bankId);
            if (account != null) payment.bankName = account.Name;
        }
        CalcTotalBalance();
        OnPropertyChanged(nameof(addPay));
        return Task.CompletedTask;
    }
}

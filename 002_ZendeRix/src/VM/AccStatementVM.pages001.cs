using System.Windows.Input;
using ZendeRix.Models;

namespace ZendeRix.VM;

public partial class AccStatementVM
{
    /// <summary>
    /// An account picked in the search list (mouse up or Enter, 001 Pages/Finance/vmAccStatement):
    /// it becomes the statement's account, the search popup closes and the statement loads.
    /// </summary>
    public ICommand MouseUpBtn => new RelayCommand<AllAccounts>(async account =>
    {
        if (account == null) return;
        SelectedAccount = account;
        SearchPopup = false;
        await LoadStatement();
    });
}

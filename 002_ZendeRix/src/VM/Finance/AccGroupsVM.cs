using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance;

/// <summary>
/// Add an account group (`accgroupmain`, 001 Finance/Accgroup): its name under an account head
/// (`mainhead`) and its debit or credit side, the heads and sides offered being those already in
/// the table.
/// </summary>
public partial class AccGroupsVM : ObservableObject
{
    [ObservableProperty] private string _groupName = "";
    [ObservableProperty] private string _mainHead = "";
    [ObservableProperty] private string _debitOrCredit = "";
    [ObservableProperty] private bool _isSaving;

    public ObservableCollection<string> MainHeads { get; } = new();
    public ObservableCollection<string> DebitOrCreditList { get; } = new();

    /// <summary>Closes the window; set by the window.</summary>
    public Action? AccGroupCloseAction { get; set; }

    public AccGroupsVM()
    {
        _ = LoadListsAsync();
    }

    /// <summary>The account heads and the debit/credit sides used so far.</summary>
    public async Task LoadListsAsync()
    {
        var heads = await PelbeVanDb.MySQLStreamAsync("SELECT DISTINCT `mainhead` FROM `accgroupmain`;", r => PelbeVanDb.SafeStr(r, "mainhead"), "", _ => { });
        var sides = await PelbeVanDb.MySQLStreamAsync("SELECT DISTINCT `debitorcredit` FROM `accgroupmain`;", r => PelbeVanDb.SafeStr(r, "debitorcredit"), "", _ => { });
        MainHeads.Clear();
        foreach (var h in heads.Where(h => h.Length > 0)) MainHeads.Add(h);
        DebitOrCreditList.Clear();
        foreach (var s in sides.Where(s => s.Length > 0)) DebitOrCreditList.Add(s);
    }

    public ICommand SaveCommand => new RelayCommandAsync(async _ => await SaveAsync());
    public ICommand CancelCommand => new RelayCommand(_ => AccGroupCloseAction?.Invoke());

    /// <summary>Adds the group; the account head and the group name are needed. The form is emptied for the next one.</summary>
    public async Task<bool> SaveAsync()
    {
        if (IsSaving) return false;
        if (string.IsNullOrWhiteSpace(MainHead))
        {
            MessageBox2.GetService().Alert("Please Select Account Head", "Account group", MessageType.Notification);
            return false;
        }
        if (string.IsNullOrWhiteSpace(GroupName))
        {
            MessageBox2.GetService().Alert("Please Select Account Group", "Account group", MessageType.Notification);
            return false;
        }
        IsSaving = true;
        try
        {
            var parameters = new Dictionary<string, object?>
            {
                ["@group"] = GroupName.Trim(),
                ["@head"] = MainHead.Trim(),
                ["@side"] = DebitOrCredit ?? "",
            };
            if (!await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `accgroupmain` (`group`, `mainhead`, `debitorcredit`) VALUES (@group, @head, @side);",
                    parameters, "Added"))
                return false;
            GroupName = "";
            MainHead = "";
            DebitOrCredit = "";
            await AccountsModel._allAccList.LoadAccGoup();
            return true;
        }
        finally
        {
            IsSaving = false;
        }
    }
}

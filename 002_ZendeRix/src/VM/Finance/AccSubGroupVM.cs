using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance;

/// <summary>
/// Add or edit an account sub group (`accgroups`): its name and description under a main group
/// (`accgroupmain`). An empty id adds a new sub group.
/// </summary>
public partial class AccSubGroupVM : ObservableObject
{
    [ObservableProperty] private string _id = "";
    [ObservableProperty] private string _subGroup = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private AccGroupMain? _selectedMainGroup;
    [ObservableProperty] private bool _isSaving;

    /// <summary>Main group id (`gid`) the sub group belongs to; picked through <see cref="SelectedMainGroup"/>.</summary>
    public string Gid { get; set; } = "";

    public ObservableCollection<AccGroupMain> MainGroups { get; } = new();

    public bool IsEdit => !string.IsNullOrEmpty(Id);

    public Action? CloseAction { get; set; }

    public AccSubGroupVM() { }

    /// <summary>An editor for an existing sub group.</summary>
    public AccSubGroupVM(AccGroups group)
    {
        _id = group?.id ?? "";
        _subGroup = group?.subGroup ?? "";
        _description = group?.Description ?? "";
        Gid = group?.gid ?? "";
    }

    /// <summary>Copy for the dialog, so the caller's editor is untouched until saved.</summary>
    public AccSubGroupVM ShallowCopy()
    {
        return (AccSubGroupVM)MemberwiseClone();
    }

    /// <summary>Loads the main groups and selects the sub group's one.</summary>
    public async Task initialize()
    {
        await AccountsModel._allAccList.LoadAccGoup();
        MainGroups.Clear();
        foreach (var g in AccountsModel._allAccList.accMain)
            MainGroups.Add(g);
        SelectedMainGroup = MainGroups.FirstOrDefault(g => g.id == Gid);
    }

    partial void OnSelectedMainGroupChanged(AccGroupMain? value) => Gid = value?.id ?? "";

    public ICommand SaveCommand => new RelayCommandAsync(async _ => await SaveAsync());
    public ICommand CancelCommand => new RelayCommand(_ => CloseAction?.Invoke());

    /// <summary>
    /// Saves the sub group. The name is needed, a main group must be picked, and no other sub
    /// group may have the same name.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        if (IsSaving) return false;
        var name = (SubGroup ?? "").Trim();
        if (name.Length == 0)
        {
            MessageBox2.GetService().Alert("Enter the sub group name.", "Account sub group", MessageType.Notification);
            return false;
        }
        if (SelectedMainGroup == null)
        {
            MessageBox2.GetService().Alert("Choose the main group.", "Account sub group", MessageType.Notification);
            return false;
        }
        var taken = await PelbeVanDb.MySQLStringAsync(
            "SELECT COUNT(*) FROM `accgroups` WHERE `subGroup` = @name AND CAST(`id` AS CHAR) <> @id;",
            new Dictionary<string, object?> { ["@name"] = name, ["@id"] = Id ?? "" });
        if (taken != "" && taken != "0")
        {
            MessageBox2.GetService().Alert("A sub group named " + name + " already exists.", "Account sub group", MessageType.Notification);
            return false;
        }

        IsSaving = true;
        try
        {
            var parameters = new Dictionary<string, object?>
            {
                ["@id"] = Id ?? "",
                ["@gid"] = SelectedMainGroup.id,
                ["@group"] = SelectedMainGroup.group ?? "",
                ["@name"] = name,
                ["@desc"] = Description ?? "",
            };
            var sql = IsEdit
                ? "UPDATE `accgroups` SET `gid` = @gid, `Group` = @group, `subGroup` = @name, `Description` = @desc WHERE `id` = @id;"
                : "INSERT INTO `accgroups` (`gid`, `Group`, `subGroup`, `Description`) VALUES (@gid, @group, @name, @desc);";
            if (!await PelbeVanDb.MySQLWorkAsync(sql, parameters, "Sub group saved"))
                return false;
            await AccountsModel._allAccList.LoadAccSubGroup();
            CloseAction?.Invoke();
            return true;
        }
        finally
        {
            IsSaving = false;
        }
    }
}

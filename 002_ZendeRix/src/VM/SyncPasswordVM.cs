using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM;

/// <summary>
/// Asks for the sync password (Settings -> Database) before a sync; checked by
/// <see cref="SyncDB.VerifySyncPassword"/>. <see cref="DialogResult"/> is true once it matches.
/// </summary>
public partial class SyncPasswordVM : ObservableObject
{
    [ObservableProperty] public partial string Password { get; set; } = "";
    [ObservableProperty] public partial string SyncPassValid { get; set; } = "";

    /// <summary>True when the password matched, false when cancelled, null while open.</summary>
    public bool? DialogResult { get; private set; }

    [JsonIgnore] public Action? CloseFn { get; set; }
    [JsonIgnore] public Action? FocusFn { get; set; }
    [JsonIgnore] public Action? SelectAllFn { get; set; }

    [JsonIgnore] public ICommand SubmitBtn => new RelayCommand(_ => Submit());
    [JsonIgnore] public ICommand CancelBtn => new RelayCommand(_ => Cancel());

    private void Submit()
    {
        if (!SyncDB.VerifySyncPassword(Password ?? ""))
        {
            SyncPassValid = "Sync password is incorrect";
            FocusFn?.Invoke();
            SelectAllFn?.Invoke();
            return;
        }
        DialogResult = true;
        SyncPassValid = "";
        Password = "";
        CloseFn?.Invoke();
    }

    private void Cancel()
    {
        DialogResult = false;
        Password = "";
        CloseFn?.Invoke();
    }
}

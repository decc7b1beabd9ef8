using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM;

/// <summary>
/// The manager approval asked before a guarded bill action: the manager password of the
/// organisation rules (OrgRules.MngrPass, stored encrypted by the rules screen), or a card
/// allowed to approve. <see cref="DialogResult"/> is true once approved.
/// </summary>
public partial class ManagerPasswordVM : ObservableObject
{
    /// <summary>The key the organisation rules screen encrypts MngrPass with.</summary>
    private const string MngrPassKey = "ENCRYPTION_KEY_PLACEHOLDER";

    [ObservableProperty] public partial string Password { get; set; } = "";
    /// <summary>The message under the box (wrong password, card refused ...).</summary>
    [ObservableProperty] public partial string MngrPassValid { get; set; } = "";

    /// <summary>True when approved, false when cancelled, null while open.</summary>
    public bool? DialogResult { get; private set; }

    [JsonIgnore] public Action? CloseFn { get; set; }
    [JsonIgnore] public Action? FocusFn { get; set; }
    [JsonIgnore] public Action? SelectAllFn { get; set; }

    [JsonIgnore] public ICommand SubmitBtn => new RelayCommand(_ => Submit());
    [JsonIgnore] public ICommand CancelBtn => new RelayCommand(_ => Cancel());

    private void Submit()
    {
        if (string.IsNullOrEmpty(Password))
        {
            MngrPassValid = "Enter the manager password";
            FocusFn?.Invoke();
            return;
        }
        string stored = PelbevanPref._orgRules?.MngrPass ?? "";
        bool ok;
        try
        {
            ok = stored.Length > 0 && ZendeRixHelper.Decrypt(stored, MngrPassKey) == Password;
        }
        catch
        {
            ok = false;
        }
        if (!ok)
        {
            MngrPassValid = stored.Length == 0 ? "No manager password is set" : "Manager password is incorrect";
            FocusFn?.Invoke();
            SelectAllFn?.Invoke();
            return;
        }
        Approve();
    }

    /// <summary>Approves with a swiped card when it is an active card allowed to approve.</summary>
    public async Task ApproveWithCard(string raw)
    {
        var match = await PelbeVanCards.ResolveAsync(raw, "");
        if (match?.Card != null && !match.Blocked && match.Card.CanApprove)
        {
            Approve();
            return;
        }
        MngrPassValid = match == null ? "Card not recognised" : "This card cannot approve";
    }

    private void Approve()
    {
        DialogResult = true;
        MngrPassValid = "";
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

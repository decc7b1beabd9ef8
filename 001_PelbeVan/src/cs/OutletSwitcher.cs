using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.VM;
using System;
using System.Threading.Tasks;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.cs;

/// <summary>
/// Sidebar "switch outlet" flow. Asks for one confirm, lets the user pick the
/// target outlet, then tears down every per-login singleton and lets the UI run
/// its own FirstLoad so it lands like a fresh login's home screen.
/// </summary>
public static class OutletSwitcher
{
    public static async Task SwitchAsync(PelbeVanBranch outlet)
    {
        var login = PelbeVanNonRefHelper._loginData;
        // Picking the current outlet does nothing, not even a prompt.
        if (outlet.Id == login.branchId)
            return;

        var ok = await MessageBox2.GetService().ShowMD(
            $"Switch to {outlet.Name}? Open screens reload with {outlet.Name}'s bills, stock and day/counter status.",
            "Switch outlet", MessageBoxButton.YesNo, MessageBoxImage.None);
        if (ok != MessageBoxResult.Yes)
            return;

        var success = await LoginVM.ChooseBranchAsync(login.userId, outlet);
        // Go on only if the chooser really moved the login onto the target outlet; a true result
        // alone is not enough.
        if (!success || login.branchId != outlet.Id)
            return;

        // Save the branch before the reset wipes it, then set it again after.
        var sBranch = login.branchId;
        var sName = login.branchName;
        var sSwitch = login.canSwitchBranch;

        SessionResetHelper.ResetForDbSwitch();

        login.branchId = sBranch;
        login.branchName = sName;
        login.canSwitchBranch = sSwitch;

        // Not awaited, so SwitchAsync returns before FirstLoad runs. Background priority lets
        // pending UI work finish first.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Re-run the main frame's own load against the emptied caches.
                PelbeVan.cs.MainStatic.mainVM?.FirstLoad();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("[OutletSwitch.FirstLoad] " + ex.Message, "");
            }
            // Shown even when FirstLoad throws, since the catch only logs.
            MessageBox2.GetService().ShowS($"Now working in {sName}");
        }, System.Windows.Threading.DispatcherPriority.Background);
    }
}

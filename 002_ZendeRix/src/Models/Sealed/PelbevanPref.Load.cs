using System.Collections.Generic;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models.Sealed;

public sealed partial class PelbevanPref
{
    /// <summary>
    /// Reads the saved settings back into the holders after the login chose its outlet: the
    /// pelbevan_pref rows 'OrgRules', 'GovRules', 'Currency' and 'BookingSlots', the outlet's floors,
    /// the reward points and the user's powers (the `powers` row named by the login's `Au`). A
    /// missing row leaves the holder's default; holders a database switch nulled are made again
    /// (the lists behind them are read by their own loaders when a screen needs them).
    /// </summary>
    public static async Task LoadSavedAsync()
    {
        var saved = new Dictionary<string, string>();
        foreach (var (mode, json) in await PelbeVanDb.MySQLSelectTAsync(
            "SELECT `mode`, `moredetails` FROM `pelbevan_pref` WHERE `mode` IN (@o, @g, @c, @b) ORDER BY `id`;",
            r => (r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)), "",
            new Dictionary<string, object> { ["@o"] = "OrgRules", ["@g"] = "GovRules", ["@c"] = "Currency", ["@b"] = "BookingSlots" }))
            saved[mode] = json;
        string Saved(string mode) => saved.TryGetValue(mode, out string json) ? json : null;

        _orgRules = ZendeRixHelper.TryDeserialize<OrgRules>(Saved("OrgRules")) ?? _orgRules ?? new();
        _govRules = ZendeRixHelper.TryDeserialize<GovRules>(Saved("GovRules")) ?? _govRules ?? new();
        _CurrencyList = ZendeRixHelper.TryDeserialize<CurrencyList>(Saved("Currency")) ?? _CurrencyList ?? new();
        _bookingMain = ZendeRixHelper.TryDeserialize<BookingSlotMain>(Saved("BookingSlots")) ?? _bookingMain ?? new();

        _accessLimit = ZendeRixHelper.TryDeserialize<UserPowers>(await PelbeVanDb.MySQLStringAsync(
            "SELECT `moredetails` FROM `powers` WHERE `power` = @p ORDER BY `id` LIMIT 1;",
            new Dictionary<string, object> { ["@p"] = _runtime.LoginData?.userpower ?? "" })) ?? new UserPowers();
        _runtime.RefreshAccessLimit();

        _FloorList ??= new();
        await PelbeVanHelper1.LoadRestaurantFloors(true);
        _SalesPoint ??= new();
        await PelbeVanHelper1.LoadRewardsPointInfo();

        _hrmModel ??= new();
        _CostCentreList ??= new();
        _leadStatusList ??= new();
        _workflowStatus ??= new();
        _itemsVariants ??= new();
        _staffAttendenceList ??= new();
        _ShopDetailsList ??= new();
        _RoutesList ??= new();
        _userPowersMainList ??= new();
        _attributeList ??= new();
        _pelbevanServerComm ??= new();
    }
}

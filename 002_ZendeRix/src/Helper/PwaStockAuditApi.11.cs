using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Helper;

public static partial class PwaStockAuditApi
{
    /// <summary>
    /// Item list of the current outlet when the host works under another branch.
    /// Returns null for a single-branch host, inside an explicit host scope, or on the home branch.
    /// </summary>
    private static async Task<ZendeRix.Models.ItemsModel.ItemsMainList?> LoadOutletItemsAsync(bool force)
    {
        // Returns before any cache access, so these cases never create or touch a cache entry.
        if (PelbevanPref.HostScopeKey != null || !PelbeVanBranchScope.IsMultiBranch)
            return null;

        var login = PelbeVanNonRefHelper._loginData;
        // With no login data or a non-positive branch id, branch 1 counts as home.
        int homeBranchId = login != null && login.branchId > 0 ? login.branchId : 1;
        if (PelbeVanBranchScope.CurrentBranchId == homeBranchId)
            return null;

        string key = PelbeVanBranchScope.MasterAnd("items", "`outlet_id`").Trim();
        _outletItems.TryGetValue(key, out var hit);
        // Fast path without the lock; force always skips it.
        if (!force && hit != null && DateTime.UtcNow - hit.CheckedAtUtc < OutletItemsRecheck)
            return hit.Items;

        await _outletItemsLock.WaitAsync();
        try
        {
            // Checked again under the lock because another caller may have filled or refreshed the
            // entry while this one waited.
            _outletItems.TryGetValue(key, out hit);
            if (!force && hit != null && DateTime.UtcNow - hit.CheckedAtUtc < OutletItemsRecheck)
                return hit.Items;

            string watermark = await ItemWatermarkAsync();
            // An unchanged watermark keeps the cached list and only restarts the recheck interval;
            // the record copy leaves the old entry unchanged.
            if (!force && hit != null && hit.Watermark == watermark)
            {
                _outletItems[key] = hit with { CheckedAtUtc = DateTime.UtcNow };
                return hit.Items;
            }

            var items = new ZendeRix.Models.ItemsModel.ItemsMainList();
            var overrides = new PelbevanPref.HostOverrides();
            overrides.ItemList = items;
            overrides.ScopeKey = "outlet" + key;
            // The overrides apply only while the load runs inside this block.
            using (PelbevanPref.PushHostOverrides(overrides))
            {
                await PelbeVanItemHelper.LoadItemsForHostAsync();
            }

            // Stores the watermark read before the load, not after it.
            _outletItems[key] = new OutletItems(items, watermark, DateTime.UtcNow);
            return items;
        }
        finally
        {
            _outletItemsLock.Release();
        }
    }
}

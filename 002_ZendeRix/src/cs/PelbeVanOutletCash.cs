using System.Text;

namespace ZendeRix.cs;

/// <summary>
/// until an outlet has a cash ledger of its own, its cash sales land on account "0".
/// this type locates the ledgers outlets already have, and names a new ledger "&lt;outlet&gt; Cash".
/// </summary>
public static class PelbeVanOutletCash
{
    /// <summary>outlet id -> its cash ledger. 1 keeps account 0 and is never listed.</summary>
    public static async Task<IReadOnlyDictionary<int, OutletCashLedger>> MapAsync(string cs = "")
    {
        var map = new Dictionary<int, OutletCashLedger>();
        try
        {
            // without the branch tables the map stays empty, so Expr leaves every row alone.
            if (!await PelbeVanBranches.HasTablesAsync(cs)) return map;

            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT o.`id`, COALESCE(o.`moredetails`->>'$.cashAccount', ''), " +
                "COALESCE(o.`moredetails`->>'$.cashAccountFrom', ''), " +
                "DATE_FORMAT(COALESCE(a.`created_at`, o.`updated_at`, NOW()), '%Y-%m-%d %H:%i:%s') " +
                "FROM `outlet` o LEFT JOIN `accounts` a ON a.`id` = o.`moredetails`->>'$.cashAccount' " +
                "WHERE JSON_VALID(o.`moredetails`) AND COALESCE(o.`moredetails`->>'$.cashAccount', '') NOT IN ('', '0');",
                r => new OutletCashRow(Convert.ToInt32(r.GetValue(0)),
                    r.IsDBNull(1) ? "" : r.GetValue(1).ToString() ?? "",
                    r.IsDBNull(2) ? "" : r.GetValue(2).ToString() ?? "",
                    r.IsDBNull(3) ? "" : r.GetValue(3).ToString() ?? ""), cs);

            foreach (var row in rows)
            {
                // outlet 1 is skipped even when its moredetails names an account.
                if (row.Outlet == 1 || row.Account.Length == 0) continue;
                var from = row.From;
                if (from.Length == 0)
                {
                    //outlets keep their ledger in moredetails
                    from = row.Fallback;
                    // storing the date fixes the bound; a NOW() fallback would move on every call.
                    // The empty-value guard keeps a date saved meanwhile.
                    await PelbeVanDb.MySQLWorkAsync(
                        "UPDATE `outlet` SET `moredetails` = JSON_SET(`moredetails`, '$.cashAccountFrom', @f) " +
                        "WHERE `id` = @id AND COALESCE(`moredetails`->>'$.cashAccountFrom', '') = '';",
                        new Dictionary<string, object> { { "@f", from }, { "@id", row.Outlet } }, "", cs);
                }
                map[row.Outlet] = new OutletCashLedger(row.Account, from);
            }
        }
        catch (Exception e)
        { MessageBox2.GetService().Debug(e.Message, "PelbeVanOutletCash.Map"); }
        // on failure the error is logged and whatever was mapped so far is returned.
        return map;
    }

    private sealed record OutletCashRow(int Outlet, string Account, string From, string Fallback);

    /// <summary>
    /// A new outlet does not know its ledger yet: we build one in the Cash group named
    /// after the outlet first ("Northern Cash"). Returns the account to save and the name.
    /// </summary>
    public static async Task<(string Account, string Name)> CreateLedgerAsync(string? outletName, IPelbeVanNumberSource numbers, string cs = "")
    {
        var name = ((outletName ?? "").Trim() + " Cash").Trim();
        // a blank or whitespace-only name trims to just "Cash"; " Northern " gives "Northern
        // Cash".
        if (name == "Cash") throw new InvalidOperationException("Type the outlet name first.");

        var group = 3;
        var sub = 16;

        var g = await PelbeVanDb.MySQLSelectTAsync(
            "SELECT `Group`, `subGroup` FROM `accounts` WHERE `id` = '0' LIMIT 1;",
            r => new CashGroup(Convert.ToInt32(r.GetValue(0)), Convert.ToInt32(r.GetValue(1))), cs);
        // 3 and 16 stay when account 0 is missing or has no positive Group; a non-positive
        // subGroup keeps 16.
        if (g.Count > 0 && g[0].Group > 0) { group = g[0].Group; sub = g[0].SubGroup > 0 ? g[0].SubGroup : sub; }

        return (await PelbeVanBooks.EnsureLedgerAsync(name, group, sub, numbers, cs), name);
    }
    private sealed record CashGroup(int Group, int SubGroup);

    /// <summary>true when a ledger of this page could hold the sale</summary>
    public static bool Touches(string accId, IReadOnlyDictionary<int, OutletCashLedger> map) =>
        map.Count > 0 && (accId == "0" || map.Values.Any(v => v.Account == accId));

    /// <summary>
    /// a row stamped 0 that really belongs to a mapped ledger: give it the ledger.
    /// the date bound keeps the fallback history where it is. col is an accId expression.
    /// </summary>
    public static string Expr(string col, string outletCol, string createdCol, IReadOnlyDictionary<int, OutletCashLedger> map)
    {
        // with no ledgers mapped the column passes through without a CASE.
        if (map.Count == 0) return col;
        var sb = new StringBuilder("(CASE WHEN " + col + " = '0' THEN CASE");
        foreach (var (o, v) in map)
            sb.Append($" WHEN {outletCol} = {o} AND {createdCol} >= '{PelbeVanDb.MEs(v.From)}' THEN '{PelbeVanDb.MEs(v.Account)}'");
        sb.Append($" ELSE {col} END ELSE {col} END)");
        return sb.ToString();
    }
}

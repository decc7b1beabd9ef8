using System.Globalization;
using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>One side of a journal entry: which ledger it touches and by how much. A line carries
/// either a debit or a credit (the other zero).</summary>
public sealed record JournalLine(string AccountId, string AccountName, double Debit, double Credit,
    string Memo = "", string Centre = "");

/// <summary>PelbeVan books work: a journal voucher per operation, ledgers created on demand, and the
/// per-ledger running totals kept in <c>account_balance</c>.</summary>
public static class PelbeVanBooks
{
    /// <summary>The id of the named ledger, creating it under the given group and subgroup on first use.
    /// An existing ledger in the same group is preferred.</summary>
    public static async Task<string> EnsureLedgerAsync(string name, int gid, int sid,
        IPelbeVanNumberSource numbers, string cs = "")
    {
        // Disabled ledgers are ignored, so a disabled name gets a fresh ledger. A match in the
        // requested group sorts first, but a same-named active ledger in another group is still
        // returned before a new one is made.
        var existing = await PelbeVanDb.MySQLStringAsync(
            $"SELECT `id` FROM `accounts` WHERE `AccountName` = '{PelbeVanDb.MEs(name)}' AND `status` <> 'Disable' ORDER BY (`Group` = {gid}) DESC LIMIT 1;", cs, false);
        if (!string.IsNullOrEmpty(existing)) return existing;

        // The account number is drawn before the insert. A failed insert therefore throws rather
        // than returning an id with no ledger behind it.
        var id = await numbers.NextAccountIdAsync();
        var ok = await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `accounts` (`id`, `AccountName`, `Alias`, `Group`, `subGroup`, `Address`, `Address1`, `BankDetails`, `taxble`, `TaxRegNo`, `OpDate`, `Opening`, `status`, `moredetails`) " +
            $"VALUES ('{PelbeVanDb.MEs(id)}', '{PelbeVanDb.MEs(name)}', '', {gid}, {sid}, '', '', 'null', 0, '', '0001-01-01', 0, 'Active', '{{}}'); " +
            // The balance row the account_balance delta writes land on.
            $"INSERT IGNORE INTO `account_balance` (`acc_id`, `cost_centre`, `loc_id`, `debit_total`, `credit_total`) VALUES ('{PelbeVanDb.MEs(id)}', '', '', 0, 0);", "", cs);
        if (!ok) throw new InvalidOperationException($"Could not create the ledger \"{name}\".");

        // Stamps the change time for other readers of the account list. Only on the default
        // connection (empty cs) is the in-memory list's timestamp cleared as well.
        await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("FinanceAccountsUpdated", PelbeVanHelper1.TimeToEpoch(DateTime.Now).ToString()), "", cs);
        if (cs.Length == 0) Models.AccountsModel._financeAccounts.LastUpdatedTime = default;
        return id;
    }

    /// <summary>The name of a ledger id, for human-readable report lines — checks ordinary ledgers,
    /// then customers and suppliers.</summary>
    public static async Task<string> LedgerNameAsync(string id, string cs = "")
    {
        var e = PelbeVanDb.MEs(id);
        var v = await PelbeVanDb.MySQLStringAsync(
            $"SELECT n FROM (SELECT `AccountName` n, 1 o FROM `accounts` WHERE `id` = '{e}' " +
            $"UNION ALL SELECT `Name`, 2 FROM `customer` WHERE `id` = '{e}' " +
            $"UNION ALL SELECT `Supplier`, 3 FROM `supplier` WHERE `SupplierId` = '{e}') x ORDER BY o LIMIT 1;", cs, false);
        // No match in ledgers, customers or suppliers gives an empty string, not null.
        return v ?? "";
    }

    /// <summary>Write one balanced journal voucher. A journal whose lines don't balance is refused
    /// before anything is written.</summary>
    public static async Task<bool> PostJournalAsync(string jvno, DateTime date, string narration,
        IEnumerable<JournalLine> lines, string memo, string cs = "")
    {
        // Amounts are rounded to two places before filtering and summing. A line of 0.004 debit
        // rounds to zero and is dropped entirely.
        var all = lines.Where(l => Math.Round(l.Debit, 2) != 0 || Math.Round(l.Credit, 2) != 0)
            .Select(l => l with { Debit = Math.Round(l.Debit, 2), Credit = Math.Round(l.Credit, 2) }).ToList();
        // A journal with no surviving lines writes nothing and counts as success.
        if (all.Count == 0) return true;

        var dr = Math.Round(all.Sum(l => l.Debit), 2);
        var cr = Math.Round(all.Sum(l => l.Credit), 2);
        // Totals are compared after rounding. Debit 100.00 against credit 100.01 differs by 0.01
        // and is refused.
        if (Math.Abs(dr - cr) >= 0.005)
            throw new InvalidOperationException($"Journal {jvno} does not balance (debit {dr:0.00}, credit {cr:0.00}).");

        var d = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var values = all.Select(l =>
        {
            var more = JsonConvert.SerializeObject(new
            {
                drcr = l.Debit != 0 ? "Debit" : "Credit", tag = memo, id = l.Centre ?? "", sub = "", note = l.Memo
            });
            // Memo and account name are cut to 45 characters and narration to 250 before escaping.
            return $"('{d}', {Num(l.Debit)}, {Num(l.Credit)}, '{PelbeVanDb.MEs(Trim(memo, 45))}', '{PelbeVanDb.MEs(Trim(l.AccountName, 45))}', " +
                   $"'{PelbeVanDb.MEs(Trim(narration, 250))}', '{PelbeVanDb.MEs(jvno)}', '{PelbeVanDb.MEs(l.AccountId)}', '', '{PelbeVanDb.MEs(more)}')";
        });

        var ok = await PelbeVanDb.MySQLWorkAsync(
            $"INSERT INTO `journal` (`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`, `ParticulerId`, `ac`, `moredetails`) VALUES {string.Join(", ", values)};", "", cs);
        // Running totals move only when the insert succeeded, with sign +1. DeleteJournalAsync
        // applies the same lines with -1.
        if (ok)
            await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(
                all.Select(l => (l.AccountId, l.Debit, l.Credit, date)), +1, "", "", cs);
        return ok;
    }

    /// <summary>Remove every ledger row a journal voucher wrote, reversing its running totals —
    /// the inverse of <see cref="PostJournalAsync"/>.</summary>
    public static async Task<bool> DeleteJournalAsync(string jvno, string cs = "")
    {
        // The lines are read before the delete, because the reversal needs their amounts and dates
        // once the rows are gone.
        var old = await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(jvno, cs);
        var ok = await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `journal` WHERE `jvno` = '{PelbeVanDb.MEs(jvno)}';", "", cs);
        if (ok)
            await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(old, -1, "", "", cs);
        return ok;
    }

    private static string Trim(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

    /// <summary>The month the financial year starts in: April under GST, January otherwise.</summary>
    public static int YearStartMonth(string taxType) =>
        string.Equals(taxType, "GST", StringComparison.OrdinalIgnoreCase) ? 4 : 1;

    // At most two decimal places, culture-invariant — MySQL rejects a comma separator.
    internal static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}

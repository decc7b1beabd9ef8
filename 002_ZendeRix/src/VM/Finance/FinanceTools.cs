using ZendeRix.Models;
using System.IO;
using ZendeRix.cs;          // MessageBox2
using ZendeRix.Constants;   // AccountTypes, MessageType
using System.Linq;           // OrderBy/Where for the ledger picker

namespace ZendeRix.VM.Finance;

public static class FinanceTools
{
    /// <summary>
    /// With no login data this is false. Any userpower containing "admin" in any case counts.
    /// </summary>
    public static bool IsAdmin => (PelbeVanNonRefHelper._loginData?.userpower ?? "").Contains("admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// First month of the books' year (1=January … 12=December), derived from the statutory tax mode
    /// (PelbeVanBooks.YearStartMonth).
    /// </summary>
    public static int YearStartMonth => PelbeVanBooks.YearStartMonth(PelbevanPref._govRules?.TaxType ?? "");

    /// <summary>
    /// Surface a failed action to the user as a single message box: a period-lock failure shows the
    /// lock notice, argument / invalid-operation / invalid-data failures show their message as an
    /// information box, and anything else shows an error box with the exception's message.
    /// </summary>
    public static void Report(Exception ex, string title)
    {
        string msg = ex.Message ?? "";
        // This is checked before the exception type, so a lock failure of any type shows the lock
        // notice.
        if (msg.Contains("PelbeVan period lock", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox2.GetService().Alert("The books are locked for that date. Choose a later date, or unlock the books under Financial Year Closing.", title);
            return;
        }
        // Domain/data failures carry an actionable message — show a friendly single box instead of
        // the technical box. Anything else gets the real exception text in the error box.
        if (ex is ArgumentException or InvalidOperationException or InvalidDataException)
        {
            MessageBox2.GetService().Alert(msg, title);
            return;
        }
        MessageBox2.GetService().ShowE(msg, title);
    }

    /// <summary>Yes/No confirmation for a financial action; true only when the user chose Yes.</summary>
    public static async Task<bool> ConfirmAsync(
        string message,
        string title)
        => await MessageBox2.GetService().ShowMD(
            message,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.None,
            false) == MessageBoxResult.Yes;

    /// <summary>All ledger accounts, freshly loaded, as a snapshot list.</summary>
    public static async Task<List<AllAccounts>> AllLedgersAsync()
    {
        await AccountsModel._allAccList.LoadAllAccounts();
        return AccountsModel._allAccList.SnapshotUsersList();
    }

    /// <summary>The General Ledger source list: active accounts of the Account type that have an id,
    /// sorted by name case-insensitively.</summary>
    public static IEnumerable<AllAccounts> GeneralLedgers(IEnumerable<AllAccounts> all)
        => all.Where(a => a.AccType == AccountTypes.Account && a.isActive
                          && !string.IsNullOrEmpty(a.id))
              .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every posting for a party up to the given date, one per statement group. Opening
    /// groups (recognised by their ":Opening:" grouping key) supply the opening balance; groups
    /// with no real money are dropped. Debit and credit keep their summed values.</summary>
    public static async Task<List<PelbeVanForex.Posting>> ForexPostingsAsync(
        PelbeVanForex.Party party,
        DateTime to)
    {
        // Use the same bounded consolidated scope as reports while loading the statement.
        using IDisposable consolidated = PelbeVanBranchScope.PushReport(0, null);
        // The report scope stays pushed until the method returns.
        var large = new LargeQueryModel();
        // Starting at DateTime.MinValue loads the party's whole history. The time of day in "to"
        // is dropped.
        await large.LoadAccountStatement(DateTime.MinValue, to.Date, party.Id, true);
        var result = new List<PelbeVanForex.Posting>();
        double priorBalance = 0;
        // Rows are ordered by date, then by creation time, before grouping.
        foreach (var group in large.AccStatement
                     .OrderBy(x => x._date)
                     .ThenBy(x => x.CreatedAt)
                     .GroupBy(x => x.GroupingKey ?? ""))
        {
            // Within a group, rows are re-sorted by creation time. A group's date, reference and
            // mode come from its earliest-created rows, forecast rows included.
            var rows = group.OrderBy(x => x.CreatedAt).ToList();
            if (group.Key.Contains(":Opening:", StringComparison.Ordinal))
            {
                // Opening rows carry their balance in opening plus any debit less credit. For
                // example, opening 100, debit 20 and credit 50 give 70, which is shown as a debit
                // of 70.
                double opening = rows.Sum(x => x.opening + x.Debit - x.Credit);
                DateTime openingDate = rows[0]._date.Date;
                // The base opening and anything dated before the statement start roll into the
                // leading opening balance instead of getting a row of their own.
                if (group.Key.EndsWith(":Opening:0", StringComparison.Ordinal)
                    || openingDate < WebStatementStart)
                {
                    // The base opening (key ending ":Opening:0") and openings dated before 1
                    // January 1970 add into one leading balance. They do not get a row of their
                    // own.
                    priorBalance += opening;
                    continue;
                }
                if (Math.Abs(opening) >= 0.005)
                    result.Add(new PelbeVanForex.Posting(
                        openingDate, "", "Opening balance",
                        Math.Max(opening, 0), Math.Max(-opening, 0)));
                continue;
            }
            // Forecast rows are not balance movements: only the real rows of a group are summed,
            // and a group with nothing real left is skipped.
            var real = rows.Where(x => !x.IsForecastCheque).ToList();
            double debit = real.Sum(x => x.Debit), credit = real.Sum(x => x.Credit);
            // Amounts under 0.005 count as zero, so sub-cent rounding residue does not produce a
            // row.
            if (Math.Abs(debit) < 0.005 && Math.Abs(credit) < 0.005) continue;
            result.Add(new PelbeVanForex.Posting(
                rows[0]._date.Date, ReferenceOf(rows),
                rows.Select(x => x.mode).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m)) ?? "",
                debit, credit));
        }
        if (Math.Abs(priorBalance) >= 0.005)
            result.Insert(0, new PelbeVanForex.Posting(
                DateTime.MinValue, "Opening", "Opening balance",
                Math.Max(priorBalance, 0), Math.Max(-priorBalance, 0)));
        return result;
    }

    /// <summary>A group's source reference: the linked reference of the first row pointing to a
    /// document table (in table order), else any linked reference, else the first plain refNo.</summary>
    private static string ReferenceOf(List<LargeQueryModel.TBSingle> rows)
    {
        // The order of DocumentTables sets the priority, so a journal link wins over a sales_items
        // link in the same group.
        foreach (string table in DocumentTables)
            if (rows.FirstOrDefault(x => x.LinkTo?.Table == table && !string.IsNullOrEmpty(x.LinkTo.Ref)) is { } linked)
                return linked.LinkTo!.Ref;
        if (rows.FirstOrDefault(x => !string.IsNullOrEmpty(x.LinkTo?.Ref)) is { } anyDoc)
            return anyDoc.LinkTo!.Ref;
        return rows.Select(x => x.refNo).FirstOrDefault(r => !string.IsNullOrEmpty(r)) ?? "";
    }

    /// <summary>Statement start date: opening groups dated before it roll into the leading
    /// opening balance.</summary>
    private static readonly DateTime WebStatementStart = new(1970, 1, 1);

    /// <summary>Document tables whose code prints as the group's reference.</summary>
    private static readonly string[] DocumentTables =
        ["journal", "sales_items", "inventory", "expence", "stocktransfer"];
}

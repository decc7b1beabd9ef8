using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;

namespace ZendeRix.cs
{
    public static partial class PelbeVanFixedAssets
    {
        /// <summary>
        /// The depreciation of one asset from where it was last charged up to a date, cut at each
        /// accounting year, at the rate and on the cost that applies. Nothing is written; the register
        /// shows this so that the figure can be read before it is posted. Null when nothing is due.
        /// </summary>
        public static DepLine? Compute(Asset a, DateTime upTo, int yearStartMonth)
        {
            // Nothing is due for a disposed asset, a zero rate, or an asset with no date of use.
            if (a.Status != "active" || a.Rate <= 0 || a.UseDate == null) return null;
            // Start the day after the last posted run, or after the date the opening depreciation
            // runs to, so that neither is charged again.
            DateTime from = (a.DepreciatedTo ?? a.OpeningDepUpto)?.AddDays(1) ?? a.UseDate!.Value;
            if (from < a.UseDate!.Value) from = a.UseDate!.Value;
            DateTime end = upTo.Date;
            // A disposed asset is charged up to the day before disposal.
            if (a.DisposedOn is { } d && d.AddDays(-1) < end) end = d.AddDays(-1);
            if (end < from) return null;

            // Salvage is not taken off this starting value; the cap below stops each piece at it.
            double bookValue = a.BookValue;
            double depreciableOnStraightLine = Math.Max(0, a.Cost - a.Salvage);
            double amount = 0;
            DateTime day = from;
            while (day <= end)
            {
                // Accounting years run from yearStartMonth, so the year is cut at that date too.
                DateTime yearEnd = new DateTime(
                    day.Month >= yearStartMonth ? day.Year + 1 : day.Year, yearStartMonth, 1).AddDays(-1);
                // With yearStartMonth 4, a day of 15 January 2024 gives a year end of 31 March
                // 2024, and 10 April 2024 gives 31 March 2025.
                DateTime piece = yearEnd < end ? yearEnd : end;
                int daysInPiece = (int)(piece - day).TotalDays + 1;
                // The length of the accounting year that holds day. With yearStartMonth 4, 1 April
                // 2023 to 31 March 2024 has 366 days because it holds 29 February.
                int daysInYear = (int)(new DateTime(day.Year + (day >= new DateTime(day.Year, yearStartMonth, 1) ? 1 : 0), yearStartMonth, 1)
                    - new DateTime(day.Year + (day >= new DateTime(day.Year, yearStartMonth, 1) ? 1 : 0), yearStartMonth, 1).AddYears(-1)).TotalDays;
                double atStart = bookValue - amount;
                // WDV charges on the value left, SLM on cost less salvage. Example: under WDV,
                // 100000 at 15% over 183 of 365 days is 7520.55. Under SLM, cost 100000, salvage
                // 10000 and 10% give 9000 for a full year.
                double thisPiece = a.Method == "WDV"
                    ? atStart * a.Rate / 100.0 * daysInPiece / daysInYear
                    : depreciableOnStraightLine * a.Rate / 100.0 * daysInPiece / daysInYear;
                // The charge never takes the value below salvage; once a piece reaches salvage,
                // the pieces after it add nothing.
                amount += Math.Min(thisPiece, Math.Max(0, atStart - a.Salvage));
                day = piece.AddDays(1);
            }
            // Rounded once at the end, not per piece.
            amount = Math.Round(amount, 2);
            if (amount <= 0) return null;
            return new DepLine
            {
                AssetId = a.Id, Asset = a.Name, Method = a.Method, Rate = a.Rate,
                From = from, To = end, Days = (int)(end - from).TotalDays + 1,
                BookValueBefore = bookValue, Amount = amount
            };
        }

        public static async Task<List<DepLine>> PreviewAsync(DateTime upTo, int yearStartMonth, string cs = "")
        {
            var lines = new List<DepLine>();
            foreach (var a in await ListAsync(false, cs))
            {
                var l = Compute(a, upTo, yearStartMonth);
                if (l != null) lines.Add(l);
            }
            return lines;
        }

        /// <summary>
        /// Post the depreciation up to a date. One journal in total: the expense debited once per
        /// ledger that receives it, each asset credited to its own accumulated ledger, so the sheets
        /// under Fixed Assets still show the cost and the accumulated amount side by side. Run again
        /// over the same year and only what has not been charged is posted, because every line records
        /// how far it has been carried and <see cref="Compute"/> works from there.
        /// </summary>
        public static async Task<(string Jvno, List<DepLine> Lines)> PostRunAsync(
            DateTime upTo, int yearStartMonth, IPelbeVanNumberSource numbers,
            IReadOnlyCollection<int>? onlyAssets = null, string cs = "")
        {
            // Only active assets, narrowed to the ids given when there are any.
            var assets = (await ListAsync(false, cs)).Where(a => onlyAssets == null || onlyAssets.Contains(a.Id)).ToList();
            var lines = new List<(Asset Asset, DepLine Depreciation)>();
            foreach (var a in assets)
            {
                var l = Compute(a, upTo, yearStartMonth);
                if (l != null) lines.Add((a, l));
            }
            // When nothing is due, no journal number is drawn and an empty id is returned.
            if (lines.Count == 0) return ("", new List<DepLine>());

            string jvno = await numbers.NextJournalNoAsync();
            // The narration names the assets only when the group has a cost centre.
            var entry = new List<JournalLine>();
            // One debit per depreciation ledger rather than per asset. A ledger's assets may sit
            // in different cost centres, so the cost centre is part of the key.
            foreach (var g in lines.GroupBy(x => (x.Asset.DepAccountId, x.Asset.CostCentreId ?? "")))
                entry.Add(new JournalLine(g.Key.DepAccountId, g.First().Asset.DepAccount,
                    Math.Round(g.Sum(x => x.Depreciation.Amount), 2), 0,
                    g.Key.Item2 == "" ? DepreciationLedger : DepreciationLedger + " · " + string.Join(", ", g.Select(x => x.Asset.Name)), g.Key.Item2));
            foreach (var (a, l) in lines)
            {
                // An asset with no accumulated ledger of its own is credited to its cost ledger
                // instead.
                string accumId = a.AccumAccountId != "" ? a.AccumAccountId : a.AssetAccountId;
                string accumName = a.AccumAccountId != "" ? a.AccumAccount : a.AssetAccount;
                entry.Add(new JournalLine(accumId, accumName, 0, l.Amount, a.Name, ""));
            }
            // Dated on upTo, the last day charged.
            if (!await PelbeVanBooks.PostJournalAsync(jvno, upTo,
                $"Depreciation up to {upTo:dd-MM-yyyy}", entry, DepreciationLedger, cs))
                throw new InvalidOperationException(
                    "The depreciation journal could not be saved. If the books are locked for that date, choose a later date.");

            // Register lines are written after the journal. If they cannot be written, the journal
            // is deleted; if that fails as well, the error names the journal left behind.
            string insert = "INSERT INTO `" + DepTable + "` (`asset_id`, `from_date`, `to_date`, `amount`, `jvno`, `kind`) VALUES " +
                string.Join(", ", lines.Select(x =>
                    $"({x.Asset.Id}, '{x.Depreciation.From:yyyy-MM-dd}', '{x.Depreciation.To:yyyy-MM-dd}', " +
                    $"{N(x.Depreciation.Amount)}, '{PelbeVanDb.MEs(jvno)}', 'run')")) + ";";
            if (!await PelbeVanDb.MySQLWorkAsync(insert, "", cs))
            {
                if (!await PelbeVanBooks.DeleteJournalAsync(jvno, cs))
                    throw new InvalidOperationException("The depreciation run could not be recorded, and its journal " + jvno + " could not be removed. Delete that journal before posting again.");
                throw new InvalidOperationException("The depreciation run could not be recorded; its journal was removed again.");
            }
            return (jvno, lines.Select(x => x.Depreciation).ToList());
        }

        /// <summary>The depreciation runs posted, latest first; a run can be undone when no later run covers the same assets.</summary>
        public static async Task<List<(string Jvno, DateTime Date, int Assets, double Amount, bool Undoable)>> RunsAsync(string cs = "")
        {
            var runs = new List<(string Jvno, DateTime Date, int Assets, double Amount, bool Undoable)>();
            // Counts this run's lines that are followed by a later line for the same asset; the
            // run is undoable only when that count is zero. Only the latest 200 runs are listed.
            string sql =
                "SELECT d.`jvno`, DATE_FORMAT(MAX(d.`to_date`), '%Y-%m-%d'), COUNT(*), SUM(d.`amount`), " +
                "SUM(EXISTS(SELECT 1 FROM `" + DepTable + "` x WHERE x.`asset_id` = d.`asset_id` AND x.`to_date` > d.`to_date`)) " +
                "FROM `" + DepTable + "` d WHERE d.`kind` = 'run' " +
                "GROUP BY d.`jvno` ORDER BY MAX(d.`to_date`) DESC, MAX(d.`id`) DESC LIMIT 200;";
            await using var c = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
            await c.OpenAsync();
            await using var cmd = new MySqlCommand(sql, c);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                runs.Add((r.GetString(0), DateTime.ParseExact(r.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    r.GetInt32(2), Math.Round(Convert.ToDouble(r.GetValue(3), CultureInfo.InvariantCulture), 2),
                    Convert.ToInt32(r.GetValue(4)) == 0));
            return runs;
        }

        /// <summary>Undo a run: remove its journal and its register lines, so the same year can be posted again.</summary>
        public static async Task UndoRunAsync(string jvno, string cs = "")
        {
            var run = (await RunsAsync(cs)).FirstOrDefault(r => r.Jvno == jvno);
            // A run not found comes back as the default tuple, whose Jvno is null.
            if (run.Jvno == null) throw new InvalidOperationException("No such depreciation run.");
            if (!run.Undoable) throw new InvalidOperationException(
                "A later run depreciates the same assets. Undo that one first.");
            string asDisposed = await PelbeVanDb.MySQLStringAsync(
                $"SELECT COUNT(*) FROM `{AssetTable}` a JOIN `{DepTable}` d ON d.`asset_id` = a.`id` " +
                $"WHERE d.`jvno` = '{PelbeVanDb.MEs(jvno)}' AND a.`status` <> 'active';", cs);
            if (asDisposed != "0" && asDisposed != "")
                throw new InvalidOperationException("An asset in this run has been disposed of. Undo the disposal first.");
            // The journal goes first; if its period is locked, the register lines stay as well.
            if (!await PelbeVanBooks.DeleteJournalAsync(jvno, cs))
                throw new InvalidOperationException("The journal could not be removed. If the books are locked for that date, unlock them first.");
            if (!await PelbeVanDb.MySQLWorkAsync(
                $"DELETE FROM `{DepTable}` WHERE `jvno` = '{PelbeVanDb.MEs(jvno)}';", "", cs))
                throw new InvalidOperationException("The journal was removed, but the register lines of this run could not be deleted.");
        }
    }
}
